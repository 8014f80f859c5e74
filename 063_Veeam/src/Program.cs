/*
 * Checks the Veeam agent on this machine and reports its state and per-backup metadata through a
 * Plugin object. Main looks up the service, loads the persisted list of VeeamFile records from
 * settings, and reads the version and log directory from the 64-bit registry. It then scans the
 * Backup_Job_ folders for .Backup.log files and parses each one with BackupLog, which advances
 * that file's record. Exit code and summary are assigned in sequence by service state, failed
 * files, backup age and reported failures, so a later assignment, including one from a later log
 * file, replaces an earlier one. The updated record list is saved for the next run before
 * veeam.Exit is reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Newtonsoft.Json;
using PluginHelper;
using Settings = PluginHelper.Settings;

namespace Veeam
{
    /// <summary>
    ///     Main class for the plugin
    /// </summary>
    internal class Program
    {
        /// <summary>
        ///     <seealso cref="Plugin" /> object to configure and contains a list of metadata items found. This is read by
        ///     the monitoring agent
        /// </summary>
        private static Plugin veeam = new Plugin
        {
            //Default empty summary
            emptySummary = "No issues found with Veeam"
        };

        /// <summary>
        ///     Veeam Endpoint Backup service
        /// </summary>
        private static readonly string SERVICE_NAME = "VeeamEndpointBackupSvc";

        /// <summary>
        ///     Main method that contains calling methods, logged messages and file savings.
        /// </summary>
        private static void Main(string[] args)
        {
            try
            {
                // A null result sends control to the last else branch, which sets exit code 25 and
                // skips all log parsing.
                var serviceStatus = Common.GetServiceInfo(SERVICE_NAME);
                if (serviceStatus != null)
                {
                    //Stores list of known files/locations
                    Logger.Write("DEBUG", "Found service. Checking for information file");
                    List<VeeamFile> knownFiles = null;
                    try
                    {
                        knownFiles =
                            JsonConvert.DeserializeObject<List<VeeamFile>>(Settings.Load("veeam", "lastLineList"));
                        // Indexing element 0 throws for both a null and an empty deserialized
                        // list, so either case falls into the catch and starts from a fresh list.
                        var t = knownFiles[0];
                    }
                    catch (Exception e)
                    {
                        Logger.Write("WARN",
                            "Could not parse existing Veeam last line settings (disregard if first run) " + e.Message);
                        // With an empty list every log found is treated as new, so BackupLog reads
                        // only from the newest attempt in each file.
                        knownFiles = new List<VeeamFile>();
                    }

                    var version = "";
                    var logDirectory = "";
                    // The 64-bit registry view is requested explicitly so the Veeam keys are
                    // looked up in the same place regardless of the process bitness; OpenSubKey
                    // returns null when the key is missing.
                    var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                        .OpenSubKey(@"SOFTWARE\Veeam");
                    if (hklm != null)
                    {
                        var t = hklm.OpenSubKey("Veeam Agent for Microsoft Windows");
                        // When this subkey is absent, version stays empty and is later taken from
                        // the first parsed log that reports one.
                        if (t != null) version = t.GetValue("Version").ToSafeString();
                        //Allow for setting a log directory path different than % ProgramData % \Veeam\ Endpoint
                        t = hklm.OpenSubKey("Veeam Endpoint Backup");
                        if (t != null)
                        {
                            // A non-blank value here replaces the default log directory chosen
                            // below.
                            logDirectory = t.GetValue("LogDirectory").ToSafeString();
                            // Unboxing to long throws when the value is absent or not a 64-bit
                            // integer; the catch only logs, so the rest of the run continues
                            // without this metadata.
                            try
                            {
                                //Registry returns UTC time for update check
                                var time = DateTime.FromBinary((long) t.GetValue("LastCheckForUpdates"));
                                veeam.AddMetadata("last_update_check", time.ToStandardString());
                            }
                            catch (Exception e)
                            {
                                Logger.Write("WARN", "Unable to read last update check from registry: " + e.Message);
                            }
                        }
                    }
                    else
                    {
                        Logger.Write("WARN", "Could not find registry keys for Veeam version");
                    }

                    if (!string.IsNullOrWhiteSpace(logDirectory))
                    {
                        Logger.Write("DEBUG",
                            "Found LogDirectory registry key. Using as new path to Veeam. Path: " + logDirectory);
                    }
                    else
                    {
                        // Used whenever the registry gives no usable LogDirectory, whether the
                        // key, the value or the whole Veeam key is missing.
                        logDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                                       @"\Veeam\Endpoint";
                    }

                    //Check default installation paths
                    if (Directory.Exists(logDirectory))
                    {
                        //Veeam paths exists proceed
                        Logger.Write("INFO", "Veeam found installed on system. Reporting");

                        // Only Stopped and Paused set a result here; any other state leaves the
                        // plugin's default, and checks further down can still overwrite these
                        // values.
                        if (serviceStatus != null)
                            switch (serviceStatus)
                            {
                                case ServiceControllerStatus.Stopped:
                                    // A stopped service within its start delay gets exit code 20
                                    // instead of 2.
                                    if (Common.ServiceWithinDelay(SERVICE_NAME))
                                    {
                                        veeam.Summary =
                                            "Veeam service is currently stopped but set to automatically start on a delay";
                                        veeam.ExitCode = 20;
                                    }
                                    else
                                    {
                                        veeam.Summary = "Veeam service is currently stopped";
                                        veeam.ExitCode = 2;
                                    }

                                    break;
                                case ServiceControllerStatus.Paused:
                                    veeam.Summary = "Veeam service is currently paused";
                                    veeam.ExitCode = 2;
                                    break;
                            }

                        Logger.Write("DEBUG", "Checking Veeam backup log directory");
                        var logDir = new DirectoryInfo(logDirectory);
                        // Each job folder is expected to hold one or more .Backup.log files; every
                        // match is parsed and reported separately.
                        var innerFolders = logDir.GetDirectories().Where(e => e.Name.Contains("Backup_Job_"));
                        //Find most recent restore time via folder + \Logs file time creation (as these folders seem to persist after recovery)
                        var recoveries = logDir.GetDirectories().Where(e => e.Name.Contains("EndpointRecovery_"));
                        // recTime ends as the newest LastWriteTime of any file directly inside an
                        // EndpointRecovery_ folder, or stays MinValue when there is none, which
                        // later makes any real backup time count as newer than the restore.
                        var recTime = DateTime.MinValue;
                        foreach (var recovery in recoveries)
                            foreach (var file in recovery.GetFiles())
                                if (recTime < file.LastWriteTime)
                                    recTime = file.LastWriteTime;
                        if (recTime != DateTime.MinValue)
                            veeam.AddMetadata("last_restore_time", recTime.ToStandardString());

                        //Contains files that may throw unauthorized exceptions
                        foreach (var veeamDir in innerFolders)
                            try
                            {
                                Logger.Write("DEBUG", "Inner folder found: " + veeamDir);
                                // The try wraps each folder on its own, so an access error in one
                                // folder skips only that folder and the loop continues.
                                var files = Directory.GetFiles(veeamDir.FullName);
                                foreach (var file in files)
                                    if (file.ContainsIgnoreCase(".Backup.log"))
                                    {
                                        Logger.Write("DEBUG", "Backup file found. Searching for matching known file");
                                        var index = -1;
                                        // Exact, case-sensitive path comparison; the loop stops at
                                        // the first match, so duplicates later in the list are
                                        // never used.
                                        for (var i = 0; i < knownFiles.Count && index == -1; i++)
                                            if (knownFiles[i].FullFile == file)
                                                index = i;

                                        //No matches means this is a new file
                                        if (index == -1)
                                        {
                                            Logger.Write("DEBUG", "Non-recognized file found. Adding to known list");
                                            // The index is taken before Add so it points at the
                                            // new element.
                                            index = knownFiles.Count;
                                            knownFiles.Add(new VeeamFile(file));
                                        }

                                        Logger.Write("DEBUG", "Parsing file");
                                        //Match found found, check for new information
                                        var desiredFile = knownFiles[index];
                                        // desiredFile is the same object held in knownFiles, so
                                        // the last-known lines that ParseFile advances are also
                                        // seen through the list.
                                        var backupLog = new BackupLog(ref desiredFile);

                                        // Tracks failures across the recent attempts: a failed
                                        // status sets both flags, and a later-dated non-failed
                                        // attempt clears only the second. For example [ok at
                                        // 10:00, failed, ok at 12:00] ends with true/false and
                                        // exit code 20, while [ok at 10:00, failed] ends with
                                        // true/true and exit code 2.
                                        var backupFailedAwaitingSuccess = false;
                                        var backupFailedSuccessReported = false;
                                        // When parsing failed, nothing is reported for this file
                                        // and its record is left as it was.
                                        if (backupLog.Parsed)
                                        {
                                            //Only grab 5 last backups
                                            var recentAttempts = backupLog.BackupAttempt.Count > 5
                                                ? backupLog.BackupAttempt.GetRange(backupLog.BackupAttempt.Count - 5, 5)
                                                : backupLog.BackupAttempt;

                                            //Used to track most recent backup time
                                            DateTime lastTime = DateTime.MinValue;
                                            foreach (var backup in recentAttempts)
                                            {
                                                Logger.Write("DEBUG", "Reporting on found metadata");
                                                // Each attempt becomes its own group named after the
                                                // job, so one job can add up to five groups with the
                                                // same name.
                                                var dataGroup = new Plugin.Metadata();
                                                dataGroup.name = GetBackupFolderName(veeamDir.FullName);
                                                dataGroup.datatype = "array";

                                                // MinValue means no "Backup mode:" line was parsed
                                                // for this attempt, so the time child is omitted.
                                                if (backup.BackupTime != DateTime.MinValue)
                                                    dataGroup.AddChildren("backup_time", backup.BackupTime.ToStandardString());
                                                dataGroup.AddChildren("requester", backup.Requester);
                                                dataGroup.AddChildren("backup_type", backup.BackupType);
                                                if (backup.Files.Count > 0)
                                                {
                                                    // Builds "item, item, " and then cuts from the last
                                                    // comma to the end; for "C:\, D:\, " (length 10,
                                                    // last comma at 8) it removes 2 characters, leaving
                                                    // "C:\, D:\".
                                                    var stringBuilder = new StringBuilder();
                                                    foreach (var vols in backup.Files)
                                                    {
                                                        stringBuilder.Append(vols);
                                                        stringBuilder.Append(", ");
                                                    }

                                                    //Remove ending comma
                                                    stringBuilder.Remove(stringBuilder.ToString().LastIndexOf(','),
                                                        stringBuilder.Length -
                                                        stringBuilder.ToString().LastIndexOf(','));
                                                    dataGroup.AddChildren("back_up_targets", stringBuilder.ToString());
                                                }

                                                dataGroup.AddChildren("used_credentials", backup.UsedCredentials);
                                                dataGroup.AddChildren("compression", backup.Compression);
                                                dataGroup.AddChildren("destination", backup.Destination);
                                                if (backup.ErrorFiles.Count > 0)
                                                {
                                                    // Any failed file in any reported attempt sets this
                                                    // result, which the age and failed-status checks
                                                    // below may replace.
                                                    veeam.ExitCode = 20;
                                                    veeam.Summary = "Error(s) found in a recent backup on " +
                                                                    dataGroup.name +
                                                                    " attempt. Check metadata for details";
                                                    foreach (var errors in backup.ErrorFiles)
                                                        dataGroup.AddChildren("backup_failure", errors);
                                                }

                                                dataGroup.AddChildren("reported_status", backup.ReportedStatus);
                                                // The match is case-insensitive and by substring, so
                                                // "Failed" counts as a failure.
                                                if (!string.IsNullOrWhiteSpace(backup.ReportedStatus) &&
                                                    backup.ReportedStatus.ContainsIgnoreCase("FAILED"))
                                                {
                                                    backupFailedAwaitingSuccess = true;
                                                    backupFailedSuccessReported = true;
                                                }
                                                else if (backup.BackupTime != DateTime.MinValue &&
                                                         lastTime < backup.BackupTime)
                                                {
                                                    backupFailedSuccessReported = false;
                                                    lastTime = backup.BackupTime;
                                                }

                                                dataGroup.AddChildren("extended_info", backup.ExtendedInfo);

                                                veeam.metadata.Add(dataGroup);
                                            }

                                            //Check for time since most recent backup and determine if there was a recent restore
                                            if (Settings.MonitorBackups && lastTime != DateTime.MinValue)
                                            {
                                                // The cutoff is midnight today minus the interval;
                                                // with an interval of 3 a backup is late only if it
                                                // started before midnight three days ago.
                                                if (lastTime <
                                                    DateTime.Today.AddDays(-Settings.BackupWarnInterval))
                                                {
                                                    // A restore at or after the latest backup lowers the
                                                    // result to exit code 20; with no restore found
                                                    // recTime is MinValue and the stricter branch
                                                    // applies.
                                                    if (lastTime > recTime)
                                                    {
                                                        veeam.ExitCode = 2;
                                                        veeam.Summary =
                                                            "The latest backup is older than " +
                                                            Settings.BackupWarnInterval + " day(s) old";
                                                    }
                                                    else
                                                    {
                                                        veeam.ExitCode = 20;
                                                        veeam.Summary = "The latest backup is older than " +
                                                                        Settings.BackupWarnInterval + " day(s) old " +
                                                                        "but a more recent restore has occurred";
                                                    }
                                                }
                                            }

                                            //Failed message has precedence over any backup time errors
                                            if (backupFailedAwaitingSuccess)
                                            {
                                                // Placed after the age check so a reported failure
                                                // replaces any backup-age result for this file.
                                                veeam.ExitCode = backupFailedSuccessReported ? 2 : 20;
                                                veeam.Summary =
                                                    "A recent backup completed with a reported status of \"Failed\"";
                                            }

                                            //Update index list of last line locations
                                            knownFiles[index] = desiredFile;
                                            // The registry version takes priority; otherwise the
                                            // first parsed log that reports a non-blank version
                                            // supplies it.
                                            if (string.IsNullOrWhiteSpace(version)) version = backupLog.Version;
                                        }
                                    }
                            }
                            catch (Exception e)
                            {
                                Logger.Write("ERROR", "Error occurred while looking for backup log file in " +
                                                      veeamDir +
                                                      ": " + e.Message);
                            }

                        // The "v" prefix is added only here, so both the registry and the log
                        // sources report the same format.
                        if (!string.IsNullOrWhiteSpace(version))
                            veeam.AddMetadata("version", "v" + version);

                        //Save to file for next run
                        Settings.Update("veeam", "lastLineList", JsonConvert.SerializeObject(knownFiles));
                    }
                    else
                    {
                        Logger.Write("ERROR",
                            "Unable to find path to Veeam files despite finding the service for it. Exiting hidden");
                        Logger.Write("DEBUG", "Path not found: " + logDirectory);
                        // Same exit code as the missing-service branch, used when the service
                        // exists but its log folder does not.
                        veeam.ExitCode = 25;
                        veeam.Summary = "Unable to find path to Veeam files";
                    }
                }
                else
                {
                    Logger.Write("INFO", "Veeam service not found on system. Exiting hidden (25)");
                    veeam.ExitCode = 25;
                    veeam.Summary = "Veeam service not found on system";
                }
            }
            catch (Exception e)
            {
                // Catches anything not handled by the inner handlers; in that case the record list
                // is not saved, but Exit below is still reached.
                Logger.Write("ERROR", veeam.DefaultTraceback(e));
            }

            // Reached after both the normal path and the outer catch, so the plugin result is set
            // out on every run.
            veeam.Exit();
        }

        /// <summary>
        ///     Simple parse method to get the backup name from the folder it is stored in.
        ///     <p></p>
        ///     Veeam saves these folder names as Backup_Job_{BACKUP_NAME}
        /// </summary>
        /// <param name="folderName">The full folder path name</param>
        /// <returns>String of the backup name or the resulting string passed in the argument</returns>
        public static string GetBackupFolderName(string folderName)
        {
            // The greedy group captures everything after the first "Backup_Job_" in the full path,
            // e.g. "C:\ProgramData\Veeam\Endpoint\Backup_Job_Daily" gives "Daily"; with no match
            // the whole path is returned.
            var backupRegex = new Regex(@"Backup_Job_(.+)");
            var m = backupRegex.Match(folderName);
            return m.Success ? m.Groups[1].Value : folderName;
        }
    }
}
