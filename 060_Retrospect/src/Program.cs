/*
 * Checks whether the Retrospect client service exists and builds a plugin report from the service
 * state, the client version in the client log, backups parsed from the history file, the last
 * backup time and an error count. Main sets Summary and ExitCode in a fixed order, so a later
 * check overwrites an earlier one: a stopped backup beats the error count, which beats an old or
 * missing last backup, which beats the service state. GetVersion and GetNewestBackupLogs catch
 * their own exceptions and return empty results. Any other exception is logged in Main, and Exit
 * still runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.ServiceProcess;

namespace Retrospect
{
    class Program
    {
        /// <summary>
        /// Shared report object that Main fills with summary, exit code and metadata before calling
        /// Exit.
        /// </summary>
        private static PluginHelper.Plugin retrospect = new PluginHelper.Plugin() 
        { 
            emptySummary = "No issues found with Retrospect"
        };
        static string SERVICE_NAME = "Retrospect Client";
        static void Main(string[] args) 
        {
            try
            {
                // Check if the service is installed
                ServiceControllerStatus? serviceStatus = PluginHelper.Common.GetServiceInfo(SERVICE_NAME);
                if (serviceStatus != null)
                {
                    PluginHelper.Logger.Write("INFO", "Retrospect service found. Reporting");

                    // Check the status and output as appropriate
                    if (serviceStatus != null)
                    {
                        // Only Stopped and Paused change the result here; any other state leaves
                        // Summary and ExitCode unset at this point.
                        switch (serviceStatus)
                        {
                            case ServiceControllerStatus.Stopped:
                                // A stopped service that is within its delayed start gets exit
                                // code 20 instead of 2.
                                if (PluginHelper.Common.ServiceWithinDelay(SERVICE_NAME))
                                {
                                    retrospect.Summary = "Retrospect service is currently stopped but set to automatically start on a delay";
                                    retrospect.ExitCode = 20;
                                }
                                else
                                {
                                    retrospect.Summary = "Service is installed but currently stopped";
                                    retrospect.ExitCode = 2;
                                }
                                break;
                            case ServiceControllerStatus.Paused:
                                retrospect.Summary = "Service is installed but currently paused";
                                retrospect.ExitCode = 2;
                                break;
                        }
                    }

                    // Report the metadata of the version number of Retrospect installed
                    retrospect.AddMetadata("version_number", "v" + GetVersion());

                    // Process the historical Retrospect log for the latest time, script, and folders/files
                    BackupLog backupsFound = GetNewestBackupLogs();

                    // Iterate thru the array of errors/stops/etc and format them for the plugin metadata
                    bool wasStoppedManually = false;
                    // Counts error results across all backups, after repeats of a path within one
                    // backup are skipped.
                    int errorCount = 0;
                    foreach (var b in backupsFound.Backups)
                    {
                        // Create a place to store the parsed values before output
                        PluginHelper.Plugin.Metadata script = new PluginHelper.Plugin.Metadata()
                        {
                            name = PluginHelper.Extensions.ToStandardString(b.Time) + "_" + b.ScriptName,
                            datatype = "array"
                        };
                        // Both are rebuilt for each backup, so the same path can still appear
                        // under different backups.
                        StringBuilder folders = new StringBuilder();
                        HashSet<string> seenFolders = new HashSet<string>();

                        foreach (var folder in b.FilesInScript)
                        {
                            PluginHelper.Plugin.Metadata file = new PluginHelper.Plugin.Metadata()
                            {
                                name = folder.File,
                                datatype = "array",
                            };
                            // Each path is checked against the set of paths already seen, so only
                            // an exact repeat of an earlier path is skipped as a duplicate.
                            if (seenFolders.Add(folder.File))
                            {
                                folders.Append(folder.File);
                                folders.Append(", ");
                                bool addToMetadata = false;
                                // Both checks upper-case the result text, so "error" or "Error"
                                // also match; one path can get both an error and a result_message
                                // child.
                                if (folder.ContainsErrorMessage())
                                {
                                    addToMetadata = true;
                                    errorCount++;
                                    file.AddChildren("error", folder.ResultString);
                                    retrospect.Summary = "Error occured with script " + b.ScriptName + " backing up " + folder.File + ". " + folder.ResultString;
                                }
                                if (folder.ContainsStopMessage())
                                {
                                    addToMetadata = true;
                                    wasStoppedManually = true;
                                    file.AddChildren("result_message", folder.ResultString);
                                }
                                // Only paths with an error or stop result become child entries,
                                // while every distinct path still goes into files_and_folders.
                                if (addToMetadata)
                                {
                                    script.children.Add(file);
                                }
                            }
                        }
                        // Drops the trailing separator, so "C:\A, C:\B, " becomes "C:\A, C:\B";
                        // the length check keeps Remove from getting a negative start on an empty
                        // builder.
                        if (folders.Length > 0)
                        {
                            folders.Remove(folders.Length-2, 2);
                        }
                        script.AddChildren("files_and_folders", folders.ToString());
                        retrospect.metadata.Add(script);
                    }    

                    // Create the backup_date metadata and define the return code based off config settings for warnings
                    PluginHelper.Plugin.Metadata last_backup = new PluginHelper.Plugin.Metadata()
                    {
                        name = "last_backup"
                    };
                    // LastestTime stays MinValue when the history file is missing, empty,
                    // unreadable or has no line matching the backup pattern.
                    if (backupsFound.LastestTime != DateTime.MinValue)
                    {
                        last_backup.value = PluginHelper.Extensions.ToStandardString(backupsFound.LastestTime, true);

                        // If the monitor backup setting is enabled, alert
                        if (PluginHelper.Settings.MonitorBackups)
                        {
                            // With an interval of 3, a backup from 4 days ago is earlier than now
                            // minus 3 days and raises the warning; one from 2 days ago does not.
                            if (DateTime.Now.AddDays(-PluginHelper.Settings.BackupWarnInterval) > backupsFound.LastestTime)
                            {
                                retrospect.ExitCode = 2;
                                retrospect.Summary = "Last known backup is older than " + PluginHelper.Settings.BackupWarnInterval + " day(s) old";
                            }
                        }
                    }
                    else
                    {
                        last_backup.value = "No last backup found";
                        retrospect.ExitCode = 2;
                        retrospect.Summary = "No last backup was found";
                    }
                    retrospect.metadata.Add(last_backup);

                    // Create the error count metadata and define the return code based off config settings
                    retrospect.AddMetadata("error_count", errorCount);
                    // Any error overrides the result of the last backup checks above.
                    if (errorCount > 0)
                    {
                        retrospect.ExitCode = 2;
                        retrospect.Summary = errorCount + " errors were found";
                    }

                    // Display if this was stopped manually
                    if (wasStoppedManually)
                    {
                        // A stopped backup overrides every earlier summary and exit code,
                        // including errors.
                        retrospect.ExitCode = 20;
                        retrospect.Summary = "A backup attempt was stopped. See metadata for details";
                    }
                }
                else
                {
                    PluginHelper.Logger.Write("INFO", "Retrospect not found on system. Exiting hidden (25)");
                    retrospect.Summary = "Retrospect not found on system";
                    retrospect.ExitCode = 25;
                }
            }
            catch (Exception e)
            {
                // After logging, control falls through to Exit with whatever summary and code were
                // set before the exception.
                PluginHelper.Logger.Write("ERROR", retrospect.DefaultTraceback(e));
            }
            retrospect.Exit();
        }

        /// <summary>
        /// Returns an empty string when the log is missing, holds no version line or cannot be
        /// read, so the metadata value is then just "v".
        /// </summary>
        private static string GetVersion()
        {
            string version = "";
            try
            {
                PluginHelper.Logger.Write("DEBUG", "Attempting to read retroclient log file");
                string retroclientLog = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Retrospect Client\retroclient.log";
                if (File.Exists(retroclientLog))
                {
                    // Read the entire file
                    string content = "";
                    // FileShare.ReadWrite lets the open succeed while another process still has
                    // the log open for writing.
                    using (FileStream fs = File.Open(retroclientLog, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                    using (StreamReader sr = new StreamReader(fs))
                        while (!sr.EndOfStream)
                            content = sr.ReadToEnd();

                    // Find the client version number
                    Regex versionRegex = new System.Text.RegularExpressions.Regex(@"Client version is ([\w\.]+)");
                    var matches = versionRegex.Matches(content);
                    if (matches.Count > 0)
                    {
                        // Takes the last match, so when the log records several versions the most
                        // recent line wins.
                        version = matches[matches.Count-1].Groups[1].Value;
                    }
                }
                else
                {
                    PluginHelper.Logger.Write("WARN", "Unable to find retroclient log file. Will not include version metadata");
                }
            }
            catch (Exception e)
            {
                PluginHelper.Logger.Write("ERROR", "Error while trying to get version number. " + e.Message);
            }
            return version;
        }

        /// <summary>
        /// Returns the same BackupLog whatever happens, so a missing file gives no backups and a
        /// MinValue time, and anything ParseFile added before an exception is kept.
        /// </summary>
        private static BackupLog GetNewestBackupLogs()
        {
            BackupLog backups = new BackupLog();
            try
            {
                PluginHelper.Logger.Write("DEBUG", "Attempting to read history log file");
                string retsptLog = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Retrospect Client\retclhst.txt";
                if (File.Exists(retsptLog))
                {
                    // ParseFile also saves the last line as a stored marker, so the next run only
                    // turns lines after it into backups.
                    backups.ParseFile(retsptLog);
                }
                else
                {
                    PluginHelper.Logger.Write("WARN", "Unable to find retroclient history log file. Will not include version metadata");
                }
            }
            catch (Exception e)
            {
                PluginHelper.Logger.Write("ERROR", "Error while trying to read retroclient history log file. " + e.Message);
            }
            return backups;
        }
    }
}
