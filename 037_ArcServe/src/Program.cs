/*
 * Checks the health of an ArcServe backup agent on Windows and reports it through one Plugin
 * object's exit code, summary and metadata. Main first asks for the service status and treats a
 * null status as "not installed". Otherwise it loads the stored last-known-success time, reads the
 * version from the 64-bit registry view, and parses the newest file in the backup history folder
 * with ArcServeInfo.PopulateClass. The parsed fields become metadata and may raise warnings, and a
 * finished backup newer than the stored time moves that time forward. Last, the success time is
 * checked against the warning interval and saved back, and Plugin.Exit ends the run.
 */
namespace ArcServe
{
    using Newtonsoft.Json;
    using PluginHelper;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;

    class Program
    {
        /// <summary>
        /// Single shared result object that every check in Main writes to; each later assignment to
        /// ExitCode and Summary overwrites the earlier one, so the last check that fires decides
        /// what is reported.
        /// </summary>
        static private Plugin ArcServe = new Plugin() { emptySummary = "No issues found with ArcServe backups" };
        /// <summary>
        /// Windows service name whose status decides whether ArcServe is treated as installed at
        /// all.
        /// </summary>
        static private string SERVICE_NAME = "CASAD2DWebSvc";

        /// <summary>
        /// Holds what was read from one backup history file; empty strings, DateTime.MinValue and
        /// an empty drive list are the "not found" values that Main tests before reporting each
        /// field.
        /// </summary>
        public class ArcServeInfo
        {
            public DateTime CompletionTime { get; set; }
            public string ResultCode { get; set; }
            public string ResultString { get; set; }
            public string BackupDataSize { get; set; }
            public string BackupDestination { get; set; }
            public List<Drive> BackedupDrives { get; set; }

            public ArcServeInfo()
            {
                this.CompletionTime = DateTime.MinValue;
                this.ResultCode = "";
                this.ResultString = "";
                this.BackupDataSize = "";
                this.BackupDestination = "";
                this.BackedupDrives = new List<Drive>();
            }

            /// <summary>
            /// Runs each regex separately over the raw text instead of parsing XML, and adds to
            /// answers for every item found, so true means at least one item matched. Any
            /// exception, such as a date DateTime.Parse rejects, resets the count and returns
            /// false, but fields set before the throw keep their values. Example: a file holding
            /// only a BackupDest attribute gives answers 1 and returns true with every other field
            /// still at its default.
            /// </summary>
            public bool PopulateClass(string file)
            {
                int answers = 0;
                try
                {
                    // Define all regex's
                    Regex completionTimeRegex = new Regex("<BackupLocalTime>([^<]+)<");
                    // Only the first BackupStatus element is used; SessStatus goes to ResultCode
                    // and Status to ResultString, and both attributes must appear in this order.
                    Regex resultCodeRegex = new Regex("<BackupStatus SessStatus=\"([^\"]+)\" Status=\"([^\"]+)\">");
                    Regex backupDestinationRegex = new Regex("BackupDest=\"([^\"]+)\"");
                    // Matches only when the attributes appear in exactly this order, separated by
                    // single spaces; MountPoints may be empty, DisplayName is group 1 and
                    // VolumeDataSizeB is group 2.
                    Regex rootItemRegex = new Regex("RootItem Type=\"[^\"]+\" DisplayName=\"([^\"]+)\" MountPoints=\"[^\"]*\" GUID=\"[^\"]+\" VolumeDataSizeB=\"([^\"]+)\"");
                    Regex dataTotalRegex = new Regex("TotalRawDataSizeWritten=\"([^\"]+)\"");

                    // Get matches
                    Match cTRMatch = completionTimeRegex.Match(file);
                    if (cTRMatch.Success)
                    {
                        // Parsed with the current culture; text it cannot read throws and sends
                        // the whole method to the catch.
                        this.CompletionTime = DateTime.Parse(cTRMatch.Groups[1].Value);
                        ++answers;
                    }

                    cTRMatch = resultCodeRegex.Match(file);
                    if (cTRMatch.Success)
                    {
                        this.ResultCode = cTRMatch.Groups[1].Value;
                        this.ResultString = cTRMatch.Groups[2].Value;
                        ++answers;
                    }

                    cTRMatch = backupDestinationRegex.Match(file);
                    if (cTRMatch.Success)
                    {
                        this.BackupDestination = cTRMatch.Groups[1].Value;
                        ++answers;
                    }

                    MatchCollection cTRMatches = rootItemRegex.Matches(file);
                    if (cTRMatches.Count > 0)
                    {
                        // Every matching RootItem adds one drive and one answer, so a file listing
                        // two volumes counts as two answers.
                        foreach (Match match in cTRMatches)
                        {
                            // Drive is a struct, so setting both fields makes it usable without
                            // calling new.
                            Drive drive;
                            drive.Name = match.Groups[1].Value;
                            drive.Size = match.Groups[2].Value;
                            this.BackedupDrives.Add(drive);
                            ++answers;
                        }
                    }

                    cTRMatch = dataTotalRegex.Match(file);
                    if (cTRMatch.Success)
                    {
                        this.BackupDataSize = cTRMatch.Groups[1].Value;
                        ++answers;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write("ERROR", "Unexpected error while attempting to parse file. " + ex.Message);
                    // Forces a false return even if some fields were filled before the failure.
                    answers = 0;
                }

                return answers > 0;
            }
        }

        static void Main(string[] args)
        {
            // A null status is the only signal used here for "ArcServe not installed".
            System.ServiceProcess.ServiceControllerStatus? result = Common.GetServiceInfo(SERVICE_NAME);
            try
            {
                if (result != null)
                {
                    Logger.Write("DEBUG", "ArcServe installation found. Reporting on status of service");

                    // A stopped service still inside its delayed auto-start window gets exit code
                    // 20 instead of 2.
                    if (result == System.ServiceProcess.ServiceControllerStatus.Stopped)
                    {
                        if (Common.ServiceWithinDelay(SERVICE_NAME))
                        {
                            ArcServe.Summary = "ArcServe service is currently stopped but set to automatically start on a delay";
                            ArcServe.ExitCode = 20;
                        }
                        else
                        {
                            ArcServe.ExitCode = 2;
                            ArcServe.Summary = "ArcServe service is stopped.";
                        }
                    }
                    if (result == System.ServiceProcess.ServiceControllerStatus.Paused)
                    {
                        ArcServe.ExitCode = 2;
                        ArcServe.Summary = "ArcServe service is paused.";
                    }

                    Logger.Write("DEBUG", "Getting last known success");
                    DateTime LKS;
                    try
                    {
                        // Reads back the JSON that the end of Main writes with SerializeObject;
                        // Json.NET turns a date string into a DateTime by default, which the cast
                        // needs. Any failure falls back to MinValue, which later code treats as
                        // "no success known".
                        LKS = (DateTime)JsonConvert.DeserializeObject(Settings.Load("arcserve", "lastsuccess"));
                    }
                    catch(Exception ex)
                    {
                        LKS = DateTime.MinValue;
                        Logger.Write("WARN", "Not able to read last success time (ignore if first run of plugin). " + ex.Message);
                    }

                    // Get version number
                    try
                    {
                        // The explicit 64-bit view lets a 32-bit process read the engine's key
                        // rather than the redirected 32-bit location.
                        Microsoft.Win32.RegistryKey versionKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                            .OpenSubKey(@"SOFTWARE\ArcServe\Unified Data Protection\Engine\Version");
                        if (versionKey != null)
                        {
                            ArcServe.AddMetadata("version_number", "v" + versionKey.GetValue("DisplayVersion").ToSafeString());
                        }
                        else
                        {
                            Logger.Write("WARN", "Did not find expected path to version number (HK_LM\\SOFTWARE\\ArcServe\\Unified Data Protection\\Engine\\Version)");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("ERROR", "Unable to get the version # from registry: " + ex.Message);
                    }

                    Logger.Write("DEBUG", "Reading log files for ArcServe backup");
                    // A 32-bit process gets "C:\Program Files (x86)" for ProgramFiles; removing "
                    // (x86)" turns it into "C:\Program Files", where the engine's history is
                    // looked up.
                    String filePath = Removex86(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)) + @"\ArcServe\Unified Data Protection\Engine\BackupHistory\";
                    if (Directory.Exists(filePath) && (Directory.GetFiles(filePath).Length > 0))
                    {
                        DirectoryInfo di = new DirectoryInfo(filePath);
                        // Only the most recently written history file is parsed; older runs are
                        // ignored.
                        string file = File.ReadAllText(di.GetFiles()
                                        .OrderByDescending(f => f.LastWriteTime)
                                        .First().FullName);
                        ArcServeInfo _asi = new ArcServeInfo();
                        if (_asi.PopulateClass(file))
                        {
                            if (_asi.CompletionTime != DateTime.MinValue)
                            {
                                ArcServe.AddMetadata("last_run_time", _asi.CompletionTime.ToStandardString(true));
                            }

                            if (!string.IsNullOrEmpty(_asi.ResultString))
                            {
                                ArcServe.AddMetadata("result_message", _asi.ResultString);
                                // Any status text other than exactly "Finished" (case-sensitive)
                                // gives exit code 20.
                                if (_asi.ResultString != @"Finished")
                                {
                                    ArcServe.ExitCode = 20;
                                    ArcServe.Summary = "Last backup attempt did not exit cleanly.";
                                }
                            }

                            if (!string.IsNullOrEmpty(_asi.ResultCode))
                            {
                                ArcServe.AddMetadata("exit_code", _asi.ResultCode);
                                // The session status is compared as text, so only the string "0"
                                // counts as clean.
                                if (_asi.ResultCode != "0")
                                {
                                    ArcServe.ExitCode = 20;
                                    ArcServe.Summary = "Last backup attempt did not exit cleanly.";
                                }
                            }

                            // A size of "0" is not reported, and a value that is not a number is
                            // only logged, so the other fields are still reported.
                            if (!String.IsNullOrEmpty(_asi.BackupDataSize) && _asi.BackupDataSize != "0")
                            {
                                try
                                {
                                    ArcServe.AddMetadata("backup_size", SizeConvertion.ReadableSize(Int64.Parse(_asi.BackupDataSize), true));
                                }
                                catch (Exception ex)
                                {
                                    Logger.Write("ERROR", "Error when trying to convert backup data size. " + ex.Message);
                                }
                            }

                            if (!String.IsNullOrEmpty(_asi.BackupDestination))
                            {
                                ArcServe.AddMetadata("backup_destination", _asi.BackupDestination);
                            }

                            if (_asi.BackedupDrives.Count > 0)
                            {
                                Logger.Write("DEBUG", "Drives were backed up in last run. Reporting on them");
                                Plugin.Metadata metadata = new Plugin.Metadata();
                                metadata.name = "Backed-up Drives";
                                metadata.datatype = "array";
                                foreach (Drive drive in _asi.BackedupDrives)
                                {
                                    Plugin.Metadata child = new Plugin.Metadata();
                                    child.name = drive.Name;

                                    try
                                    {
                                        // A size that will not parse as Int64 is shown as its raw
                                        // text followed by "bytes".
                                        child.value = "Size: " + SizeConvertion.ReadableSize(Int64.Parse(drive.Size), true);
                                    }
                                    catch
                                    {
                                        child.value = "Size: " + drive.Size + " bytes";
                                    }

                                    metadata.children.Add(child);
                                }
                                ArcServe.metadata.Add(metadata);
                            }

                            // The success time only moves forward: it needs a parsed time, a
                            // "Finished" status and a time later than the stored one. A nonzero
                            // ResultCode does not stop the update. Example: stored 3 June, file
                            // finished 5 June, so LKS becomes 5 June.
                            if (_asi.CompletionTime != DateTime.MinValue && _asi.ResultString == @"Finished" && LKS < _asi.CompletionTime)
                            {
                                LKS = _asi.CompletionTime;
                                Logger.Write("INFO", "Updated last known success time " + LKS.ToStandardString(true));
                            }
                        }
                        else
                        {
                            Logger.Write("ERROR", "Failed to populate class. File for debugging: " + file);
                        }
                    }
                    else if (LKS != DateTime.MinValue) // latest backup was cleared from last state
                    {
                        // Reached when the folder is missing or empty but a success was recorded
                        // on an earlier run.
                        Logger.Write("INFO", "Backup history folder has been cleared. Unable to check latest backups.");
                        ArcServe.ExitCode = 20;
                        ArcServe.Summary = "Backup history folder has been cleared. Unable to check latest backups.";
                    }
                    else // otherwise, it's likely not finished with an initial run yet
                    {
                        // Reached when there is no history and no stored success, as on a machine
                        // that has not finished its first backup.
                        Logger.Write("INFO", "No initial backup exists.");
                        ArcServe.ExitCode = 20;
                        ArcServe.Summary = "ArcServe is installed but no initial backup exists.";
                    }

                    Logger.Write("DEBUG", "Checking newest results for alerts and warnings");
                    // The age check runs only when a success time is known; with MinValue nothing
                    // about age is reported.
                    if (LKS != DateTime.MinValue)
                    {
                        ArcServe.AddMetadata("last_known_successful_backup", LKS.ToStandardString(true));
                        if (Settings.MonitorBackups)
                        {
                            // The cutoff is midnight today minus the interval. Example: interval 3
                            // and today the 10th give a cutoff of the 7th at 00:00, so a success
                            // on the 6th at 23:00 raises exit code 2.
                            if (LKS < DateTime.Today.AddDays(0 - Settings.BackupWarnInterval))
                            {
                                ArcServe.ExitCode = 2;
                                ArcServe.Summary = "Last successful backup is older than " + Settings.BackupWarnInterval + " day(s) old";
                            }
                        }
                    }
                    // Saved on every run where the service was found, even when unchanged or still
                    // MinValue, so the next run can read it back.
                    Settings.Update("arcserve", "lastsuccess", JsonConvert.SerializeObject(LKS));
                }
                else
                {
                    Logger.Write("INFO", "Could not find ArcServe installation. Exiting 25 (hidden)");
                    ArcServe.ExitCode = 25;
                    ArcServe.Summary = "ArcServe is not installed";
                }
            }
            catch (Exception e)
            {
                // Errors not caught earlier are only logged, and Exit still runs with whatever
                // exit code and summary were set before the failure.
                Logger.Write("ERROR", ArcServe.DefaultTraceback(e));
            }

            ArcServe.Exit();
        }
        private static string Removex86(string full)
        {
            // Plain text replace; a path without " (x86)" is returned unchanged.
            return full.Replace(" (x86)", "");
        }

        /// <summary>
        /// Sizes stay as strings and are parsed only when Main formats them, so a bad value affects
        /// just that drive's text.
        /// </summary>
        public struct Drive
        {
            public string Name;
            public string Size;
        }
    }
}
