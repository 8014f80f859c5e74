/*
 * Checks a Windows backup service and the HTML logs its backup and restore jobs leave in a shared
 * ProgramData folder and in each profile's AppData folders, then reports the result through one
 * shared Plugin object. Main first looks up the service state. It then loads per-schedule history
 * saved as JSON by an earlier run. For each folder from GetPath it parses backup logs with
 * ReadReflectLog, keeps the newest per schedule with OnlyKeepNewest, and reads the newest restore
 * log with ReadRestoreFile. It builds a metadata tree per folder, updates the saved history, and,
 * when backup monitoring is on, flags schedules whose last success or last sighting is too old
 * before writing the history back, with Exit called at the end of Main whatever happened before.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using PluginHelper;

namespace MacriumReflect
{
    class Program
    {
        /// <summary>
        /// Shared by every step of Main: checks set ExitCode and Summary on it, per-folder metadata
        /// is added to it, and Exit at the end of Main reports it. Several later checks assign
        /// ExitCode and Summary again, so which message remains depends on the order those checks
        /// run.
        /// </summary>
        private static Plugin macriumReflect = new Plugin()
        {
            emptySummary = "No issues found with Macrium Reflect",
        };

        /// <summary>
        /// Passed to Common.GetServiceInfo and Common.ServiceWithinDelay; Main treats a null status
        /// from the first as the service not being installed.
        /// </summary>
        private static string SERVICE_NAME = "MacriumService";

        /// <summary>
        /// Holds what was read from one log folder: the folder's label (the profile name, or "All
        /// Users" for the shared folder), the newest backup log per schedule and the newest restore
        /// log. Main creates one per folder returned by GetPath.
        /// </summary>
        private class ReflectAndRestoreLogs {
            public String User { get; set; }
            public List<ReflectLog> AllLogs { get; set; }
            public RestoreLog LatestRestoreLog { get; set; }
            
            public ReflectAndRestoreLogs() {
                User = "";
                AllLogs = new List<ReflectLog>();
                LatestRestoreLog = new RestoreLog();
            }
        }

        /// <summary>
        /// Fields parsed from one backup log. Defaults stay in place for anything the parser cannot
        /// find, so an empty BackupPath or a MinValue BackupDate means that part was missing from
        /// the log.
        /// </summary>
        private class ReflectLog
        {
            public enum BackupTypes { Image, FolderFile, Neither }

            public String BackupPath { get; set; }
            public String Destination { get; set; }
            public DateTime BackupDate { get; set; }
            public String ExitStatus { get; set; }
            public String ErrorString { get; set; }
            public BackupTypes Type { get; set; }
            
            public ReflectLog() {
                BackupPath = "";
                Destination = "";
                BackupDate = DateTime.MinValue;
                ExitStatus = "";
                ErrorString = "";
                Type = BackupTypes.Neither;
            }

            /// <summary>
            /// Takes the text after the last backslash of BackupPath, e.g. "c:\backups\daily.xml"
            /// gives "daily.xml"; a path with no backslash is returned whole. Used as the node name
            /// in metadata and in summary messages.
            /// </summary>
            public String GetXMLName() {
                var split = BackupPath.Split('\\');
                return split[split.Length - 1];
            }
        }

        /// <summary>
        /// Facts from the newest restore log of a folder. Usable starts false and is set true only
        /// by Main after ReadRestoreFile succeeds; it gates both the "Last Restore" metadata and
        /// the lastRestore value stored per schedule.
        /// </summary>
        private class RestoreLog {
            public bool Usable { get; set; }
            public DateTime LastRestore { get; set; }
            public String ImageType { get; set; }
            public String RestorePartition { get; set; }
            public String Duration { get; set; }
            public bool Success { get; set; }

            public RestoreLog() {
                Usable = false;
                LastRestore = DateTime.MinValue;
                ImageType = "";
                RestorePartition = "";
                Duration = "";
                Success = false;
            }
        }

        /// <summary>
        /// History persisted between runs as JSON through PluginHelper.Settings, under the same
        /// keys for Load and Update. Backups is keyed by the lowercased schedule definition path
        /// taken from the logs; public fields are used so Json.NET serializes them.
        /// </summary>
        public class Settings
        {
            /// <summary>
            /// MinValue in any field means "not known"; the monitoring pass in Main relies on that
            /// to tell a schedule never seen succeeding from one whose success is merely old.
            /// </summary>
            public class Backup
            {
                public DateTime lastSuccess;
                public DateTime lastSeen;
                public DateTime lastRestore;

                public Backup()
                {
                    lastSuccess = DateTime.MinValue;
                    lastSeen = DateTime.MinValue;
                    lastRestore = DateTime.MinValue;
                }
            }

            public Dictionary<String, Backup> Backups;

            public Settings()
            {
                Backups = new Dictionary<String, Backup>();
            }
        }

        /// <summary>
        /// Parses one backup log. The whole file is read once; the HTML-stripped pieces are scanned
        /// for labels whose value is the next piece, and the raw text is searched separately for
        /// the status tags. FileShare.ReadWrite lets a log still held open for writing be read. Any
        /// exception, such as a label being the last piece so that ++n runs past the list, is
        /// logged and the partly filled log is returned rather than thrown.
        /// </summary>
        private static ReflectLog ReadReflectLog(String fileName) {
            ReflectLog outLog = new ReflectLog();

            try {
                List<String> splitFile;
                String line;
                using (FileStream fs = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader readFile = new StreamReader(fs))
                {
                    line = readFile.ReadToEnd();

                    // Matching below assumes each label and its value are separate, consecutive
                    // entries of this list; steps that use ++n move past the value so it is not
                    // tested again as a label.
                    splitFile =Common.RemoveHTML(line);
                    for (int n = 0; n < splitFile.Count; n++)
                    {
                        if (splitFile[n].Contains("Backup Definition File:"))
                        {
                            // Lowercased because this path is the key for OnlyKeepNewest and for
                            // the saved Settings, so the same schedule written with different
                            // casing maps to one entry.
                            outLog.BackupPath = splitFile[++n].ToLower();
                        }

                        else if (splitFile[n].Contains("File Name:"))
                        {
                            // The piece after "File Name:" may be an append note instead of the
                            // destination; in that case the destination is the piece after the
                            // note.
                            n++;
                            if (splitFile[n].Contains("Append to recent image") || splitFile[n].Contains("Append to recent backup"))
                            {
                                outLog.Destination = splitFile[++n];
                            }
                            else {
                                outLog.Destination = splitFile[n];
                            }
                        }

                        else if (splitFile[n].Contains("Starting Image - "))
                        {
                            outLog.Type = ReflectLog.BackupTypes.Image;
                            DateTime ret;
                            // Splits on '-' and takes the second part, so "Starting Image -
                            // 10:15:00" yields "10:15:00". If the date text itself contains a dash
                            // only the part before it is parsed; when TryParse fails BackupDate
                            // stays MinValue and Main later falls back to the file's last write
                            // time.
                            if (DateTime.TryParse(splitFile[n].Split('-')[1].Trim(), out ret))
                            {
                                outLog.BackupDate = ret;
                            }
                        }

                        else if (splitFile[n].Contains("Starting Backup - "))
                        {
                            outLog.Type = ReflectLog.BackupTypes.FolderFile;
                            DateTime ret;
                            if (DateTime.TryParse(splitFile[n].Split('-')[1].Trim(), out ret))
                            {
                                outLog.BackupDate = ret;
                            }
                        }
                    }
                }

                // Searched in the raw text, not in splitFile, because the Status and ErrorString
                // tags would be removed along with the markup. "<Status>0" yields ExitStatus "0"
                // after splitting on '>'.
                Regex reStatus = new Regex(@"<Status>\w+");

                Match statusMatch = reStatus.Match(line);
                if (statusMatch.Success)
                {
                    outLog.ExitStatus = statusMatch.ToString().Split('>')[1];
                    // Only a status other than "0" looks for an error text; Main treats "0" as
                    // success.
                    if (outLog.ExitStatus != "0")
                    {
                        // [\w\s]+ stops at the first character that is neither a word character
                        // nor whitespace, so an error text is cut at its first punctuation mark.
                        Regex reError = new Regex(@"<ErrorString>[\w\s]+");
                        Match errorMatch = reError.Match(line);
                        if (errorMatch.Success)
                        {
                            outLog.ErrorString = errorMatch.ToString().Split('>')[1];

                        }
                    }
                }
            } catch (Exception e) {
                Logger.Write("ERROR", "Issue trying to compare log files to not create repeats: " + e.Message);
            }

            return outLog;
        }

        /// <summary>
        /// Adds newLog to the folder's list unless a log for the same BackupPath is already there;
        /// then the later BackupDate wins and an equal or older newLog is dropped. Because every
        /// log enters through here, the list holds at most one log per path, and logs with an empty
        /// BackupPath all share one slot. Example: stored date earlier than newLog's, so the stored
        /// log is removed and newLog appended at the end.
        /// </summary>
        private static void OnlyKeepNewest(ref ReflectAndRestoreLogs fullList, ReflectLog newLog) {
            bool found = false;

            try {
                // The !found condition ends the loop right after the matching entry, so the Remove
                // and Add below do not disturb further iteration.
                for (int n = 0; n < fullList.AllLogs.Count && !found; n++) {
                    if (fullList.AllLogs[n].BackupPath == newLog.BackupPath) {
                        found = true;
                        if (newLog.BackupDate > fullList.AllLogs[n].BackupDate) {
                            fullList.AllLogs.Remove(fullList.AllLogs[n]);
                            fullList.AllLogs.Add(newLog);
                        }
                    }
                }

                if (!found) {
                    fullList.AllLogs.Add(newLog);
                }
            } catch (Exception e) {
                Logger.Write("ERROR", "Exception thrown when attempting to keep newest of log files: " + e.Message);
            }
        }

        /// <summary>
        /// Reads one restore log into outLog and returns true, or logs the exception and returns
        /// false; outLog is always assigned, partly filled on failure. LastRestore is the file's
        /// last write time, not a time parsed from the content.
        /// </summary>
        private static bool ReadRestoreFile(System.IO.FileInfo restorePath, out RestoreLog outLog) {
            bool response = true;
            outLog = new RestoreLog();

            List<String> splitFile;

            Regex reDuration = new Regex(@"Restore completed in (.+)");

            try {
                outLog.LastRestore = restorePath.LastWriteTime;

                using (FileStream fs = File.Open(restorePath.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader readFile = new StreamReader(fs))
                {
                    splitFile = Common.RemoveHTML(readFile.ReadToEnd());
                
                    // The checks are separate ifs, not else-ifs, so after ++n moves to a value the
                    // remaining checks and the duration regex run on that value piece in the same
                    // pass.
                    for (int n = 0; n < splitFile.Count; n++) {
                        if (splitFile[n].Contains("Restore completed successfully"))
                        {
                            outLog.Success = true;
                        }
                        if (splitFile[n].Contains("Image Type:"))
                        {
                            outLog.ImageType = splitFile[++n];
                        }
                        if (splitFile[n].Contains("Restore Partition:"))
                        {
                            outLog.RestorePartition = splitFile[++n];
                        }
                        // Group 1 is everything after "Restore completed in " on that piece;
                        // turning it into readable text is left to
                        // Common.DateSubtractionAsReadable.
                        Match mDuration = reDuration.Match(splitFile[n]);
                        if (mDuration.Success) {
                            outLog.Duration = Common.DateSubtractionAsReadable(mDuration.Groups[1].Value);
                        }
                    }
                }
            } catch (Exception e) {
                Logger.Write("ERROR", "Unable to read restore file: " + e.Message);
                response = false;
            }

            return response;
        }

        /// <summary>
        /// The outer try sends any unhandled exception to the log as a traceback, after which Exit
        /// still runs.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                var status = Common.GetServiceInfo(SERVICE_NAME);
                if (status != null)
                {
                    Logger.Write("INFO", "Macrium service found. Running plugin");

                        // Only Stopped and Paused change the result here; any other status, such
                        // as Running, leaves the defaults for the checks below.
                        switch (status)
                        {
                            case ServiceControllerStatus.Stopped:
                                // A stopped service that Common.ServiceWithinDelay reports as
                                // still within its delayed start gets exit code 20 instead of 2.
                                if (Common.ServiceWithinDelay(SERVICE_NAME))
                                {
                                    macriumReflect.Summary =
                                        "Macrium Reflect service is currently stopped but set to automatically start on a delay";
                                    macriumReflect.ExitCode = 20;
                                }
                                else
                                {
                                    macriumReflect.ExitCode = 2;
                                    macriumReflect.Summary =
                                        "Macrium Reflect service was found on this system but is currently stopped.";
                                }
                                break;
                            case ServiceControllerStatus.Paused:
                                macriumReflect.ExitCode = 2;
                                macriumReflect.Summary =
                                    "Macrium Reflect service was found on this system but is currently paused.";
                                break;
                        }

                    List<ReflectAndRestoreLogs> allBackups = new List<ReflectAndRestoreLogs>();

                    // A number of days; used below with AddDays for both the success-age and the
                    // last-seen-age thresholds.
                    int queueWarnInterval = PluginHelper.Settings.BackupWarnInterval;
                    
                    Settings savedSettings;
                    Logger.Write("INFO", "Unpacking saved registry backup settings");
                    try {
                        savedSettings = Newtonsoft.Json.JsonConvert.DeserializeObject<Settings>(PluginHelper.Settings.Load("macrium", "backupSettings"));
                        // Touches Backups only to force an exception when deserialization gives
                        // null or a Settings without a dictionary, so the catch replaces it with a
                        // fresh Settings instead of the failure surfacing later.
                        var works = savedSettings.Backups.ContainsKey("test");
                    }
                    catch(Exception e) {
                        Logger.Write("INFO", "Could not parse existing Reflect backups (disregard if first run) " + e.Message);
                        savedSettings = new Settings();
                    }

                    Logger.Write("INFO", "Getting list of Macrium Reflect log folders");
                    foreach(var folder in GetPath())
                    {
                        try {
                            Logger.Write("INFO", "Reading Macrium Reflect folder for user " + folder.Item2);
                            ReflectAndRestoreLogs thisFolderSetOfLogs = new ReflectAndRestoreLogs();
                            thisFolderSetOfLogs.User = folder.Item2;
                            DirectoryInfo info = new DirectoryInfo(folder.Item1);

                            FileInfo[] files = info.GetFiles();
                            foreach (FileInfo file in files)
                            {
                                try {
                                    // Backup logs are the .html files whose name lacks "_Restore";
                                    // restore logs are handled separately below.
                                    if (file.Name.EndsWith(".html") && !file.Name.Contains("_Restore"))
                                    {
                                        ReflectLog newLog = ReadReflectLog(file.FullName);
                                        // Falls back to the file's last write time when no start
                                        // line parsed, so OnlyKeepNewest and the saved lastSuccess
                                        // get a usable date.
                                        if (newLog.BackupDate == DateTime.MinValue) {
                                            newLog.BackupDate = file.LastWriteTime;
                                        }
                                        OnlyKeepNewest(ref thisFolderSetOfLogs, newLog);
                                    }
                                }
                                catch (Exception e) {
                                    Logger.Write("ERROR", "Error trying to read file " + file + " in directory " + folder.Item1 + ": " + e.Message);
                                }
                            }

                            try {
                                // Only the restore log with the latest last write time is read; if
                                // it fails, LatestRestoreLog keeps its default with Usable false.
                                var restoreFiles = files.Where(e => e.Name.EndsWith(".html") && e.Name.Contains("_Restore"));

                                if (restoreFiles.Count() > 0) {
                                    RestoreLog newRestoreLog;
                                    if (ReadRestoreFile(restoreFiles.OrderBy(e => e.LastWriteTime).Last(), out newRestoreLog)) {
                                        thisFolderSetOfLogs.LatestRestoreLog = newRestoreLog;
                                        thisFolderSetOfLogs.LatestRestoreLog.Usable = true;
                                    }
                                }
                            } catch (Exception e) {
                                Logger.Write("ERROR", "Error trying to get files from directory " + folder.Item1 + ": " + e.Message);
                            }
                            
                            // Added even when no logs were found, so each folder still yields a
                            // metadata node named after its label.
                            allBackups.Add(thisFolderSetOfLogs);
                        }
                        catch(Exception e)
                        {
                            Logger.Write("ERROR", "Error trying to get files from directory " + folder.Item1 + ": " + e.Message);
                        }
                    }
                    foreach (var singleUserLogs in allBackups) {
                        Plugin.Metadata userData = new Plugin.Metadata
                        {
                            name = singleUserLogs.User,
                            datatype = "array"
                        };

                        foreach (var thisReflectLog in singleUserLogs.AllLogs) {
                            Plugin.Metadata timestamp;
                            Plugin.Metadata exitData;
                            Plugin.Metadata exitStatus;
                            Plugin.Metadata dateLog;

                            // Logs without a definition path are left out of the metadata and of
                            // the saved history.
                            if (!String.IsNullOrWhiteSpace(thisReflectLog.BackupPath))
                            {
                                Logger.Write("INFO",
                                    "Found backup '" + thisReflectLog.GetXMLName() +
                                    "'. Adding metadata and updating last seen");
                                bool logReadSuccess = true;
                                // A missing definition file marks the schedule as not currently
                                // seen and sets exit code 20 with that schedule named.
                                if (!File.Exists(thisReflectLog.BackupPath))
                                {
                                    logReadSuccess = false;

                                    Logger.Write("WARN",
                                        "Backup history found but backup path is no longer pointing to an existing xml. Scheduled backup might have been deleted");
                                    macriumReflect.Summary = "Backup schedule " + thisReflectLog.GetXMLName() +
                                                             " no longer exists in system or has been moved from known path";
                                    macriumReflect.ExitCode = 20;
                                }

                                timestamp = new Plugin.Metadata
                                {
                                    datatype = "array"
                                };

                                dateLog = new Plugin.Metadata()
                                {
                                    name = "type_of_backup"
                                };

                                // lastSeen becomes now when the definition file exists and
                                // MinValue when not; a MinValue lastSeen makes the monitoring pass
                                // below skip the age checks for that schedule.
                                if (savedSettings.Backups.ContainsKey(thisReflectLog.BackupPath))
                                {
                                    savedSettings.Backups[thisReflectLog.BackupPath].lastSeen =
                                        logReadSuccess ? DateTime.Now : DateTime.MinValue;
                                }
                                else
                                {
                                    Logger.Write("INFO", "No previously saved settings found for " +
                                                         thisReflectLog.BackupPath + ". Adding to settings");
                                    Settings.Backup newBackup = new Settings.Backup
                                    {
                                        lastSeen = (logReadSuccess ? DateTime.Now : DateTime.MinValue)
                                    };
                                    savedSettings.Backups.Add(thisReflectLog.BackupPath, newBackup);
                                }

                                // Every schedule in the folder gets the same lastRestore: the time
                                // of the folder's newest restore log, or MinValue when none was
                                // usable.
                                savedSettings.Backups[thisReflectLog.BackupPath].lastRestore =
                                    (singleUserLogs.LatestRestoreLog.Usable
                                        ? singleUserLogs.LatestRestoreLog.LastRestore
                                        : DateTime.MinValue);

                                // timestamp is the per-schedule node, named by definition file
                                // name, with the definition path, destination, status details and
                                // backup type as children.
                                timestamp.name = thisReflectLog.GetXMLName();
                                timestamp.AddChildren("backup_settings", thisReflectLog.BackupPath);
                                timestamp.AddChildren("backup_destination", thisReflectLog.Destination);

                                // Status nodes are added only when the log had a Status tag.
                                if (!String.IsNullOrWhiteSpace(thisReflectLog.ExitStatus))
                                {

                                    exitData = new Plugin.Metadata()
                                    {
                                        name = "exit_status"
                                    };

                                    exitStatus = new Plugin.Metadata()
                                    {
                                        name = "lastest_known_success_date"
                                    };

                                    // On "0" the schedule's lastSuccess is advanced to this log's
                                    // date, and that date is reported as the latest known success.
                                    if (thisReflectLog.ExitStatus == "0")
                                    {
                                        exitData.value = "No issues found";
                                        try
                                        {
                                            savedSettings.Backups[thisReflectLog.BackupPath].lastSuccess =
                                                thisReflectLog.BackupDate;
                                            exitStatus.value = (thisReflectLog.BackupDate != DateTime.MinValue
                                                ? thisReflectLog.BackupDate.ToStandardString()
                                                : savedSettings.Backups[thisReflectLog.BackupPath].lastSuccess
                                                    .ToStandardString());
                                        }
                                        catch (Exception e)
                                        {
                                            Logger.Write("WARN",
                                                "Could not assign last success time (ignore if first time): " +
                                                e.Message);
                                        }
                                    }
                                    else
                                    {
                                        // A non-zero status reports the stored lastSuccess, from
                                        // this or an earlier run, instead of this log's date, plus
                                        // the attempt date and error text.
                                        macriumReflect.ExitCode = 20;
                                        macriumReflect.Summary = "Backup '" + thisReflectLog.GetXMLName() +
                                                                 "' last exited with status " +
                                                                 thisReflectLog.ExitStatus;
                                        exitData.value = thisReflectLog.ExitStatus;
                                        exitStatus.value = (savedSettings.Backups[thisReflectLog.BackupPath].lastSuccess ==
                                                            DateTime.MinValue
                                            ? "No last successful backup found"
                                            : savedSettings.Backups[thisReflectLog.BackupPath].lastSuccess
                                                .ToStandardString());
                                        timestamp.AddChildren("last_backup_attempt", thisReflectLog.BackupDate);
                                        timestamp.AddChildren("error_message", thisReflectLog.ErrorString);
                                    }

                                    timestamp.children.Add(exitData);
                                    timestamp.children.Add(exitStatus);
                                }

                                // A log of type Neither still gets a type_of_backup node, with no
                                // value assigned.
                                switch (thisReflectLog.Type)
                                {
                                    case ReflectLog.BackupTypes.Image:
                                        dateLog.value = "Image";
                                        break;
                                    case ReflectLog.BackupTypes.FolderFile:
                                        dateLog.value = "Folder/File";
                                        break;
                                }

                                timestamp.children.Add(dateLog);
                                userData.children.Add(timestamp);
                            }
                        }
                        try {
                            // Restore details are reported once per folder, not per schedule.
                            if (singleUserLogs.LatestRestoreLog.Usable) {
                                Plugin.Metadata restoreLog = new Plugin.Metadata() {
                                    name = "Last Restore",
                                    datatype = "array"
                                };
                                restoreLog.AddChildren("restore_time", singleUserLogs.LatestRestoreLog.LastRestore.ToStandardString());
                                restoreLog.AddChildren("image_type", singleUserLogs.LatestRestoreLog.ImageType);
                                restoreLog.AddChildren("restore_partition", singleUserLogs.LatestRestoreLog.RestorePartition);
                                restoreLog.AddChildren("duration", singleUserLogs.LatestRestoreLog.Duration);
                                restoreLog.AddChildren("success", singleUserLogs.LatestRestoreLog.Success);
                                userData.children.Add(restoreLog);
                            }
                        } catch (Exception e) {
                            Logger.Write("ERROR", "Unable to report on found restore information: " + e.Message);
                        }
                        macriumReflect.metadata.Add(userData);
                    }
                    // The age checks and saving the history both happen only when MonitorBackups
                    // is on, so with it off the changes made above to savedSettings are not
                    // persisted.
                    if (PluginHelper.Settings.MonitorBackups)
                    {
                        Logger.Write("INFO",
                            "Checking for backups over " + queueWarnInterval +
                            " days old and possible missing backups");
                        // Covers every saved schedule, including ones from earlier runs not found
                        // in any log this time; their lastSeen keeps the stored value.
                        foreach (var backup in savedSettings.Backups)
                        {
                            if (backup.Value.lastSuccess == DateTime.MinValue)
                            {
                                macriumReflect.ExitCode = 20;
                                macriumReflect.Summary = "No last successful backup time found for " + backup.Key;

                            }
                            else if (backup.Value.lastSeen != DateTime.MinValue)
                            {
                                // Example with an interval of 7: a lastSuccess 10 days old passes
                                // this test. If lastRestore is 3 days old, lastSuccess is earlier,
                                // so code 20 with the restore note is set; with no restore
                                // (MinValue) lastSuccess is later and code 2 is set.
                                if (backup.Value.lastSuccess < DateTime.Now.AddDays(-queueWarnInterval))
                                {
                                    if (backup.Value.lastSuccess > backup.Value.lastRestore)
                                    {
                                        macriumReflect.ExitCode = 2;
                                        macriumReflect.Summary = backup.Key + " has not succesfully backed up since " + backup.Value.lastSuccess.ToString("yyyy-MM-dd");
                                    }
                                    else
                                    {
                                        macriumReflect.ExitCode = 20;
                                        macriumReflect.Summary = backup.Key + " has not succesfully backed up since " + backup.Value.lastSuccess.ToString("yyyy-MM-dd") + " but there has been a more recent restore since then";
                                    }
                                    if (backup.Value.lastSeen != DateTime.MinValue)
                                    {
                                        // Compared against today's midnight rather than the
                                        // current time; a lastSeen older than the interval
                                        // replaces the code and message set just above with code
                                        // 20.
                                        if (backup.Value.lastSeen < DateTime.Today.AddDays(-queueWarnInterval))
                                        {
                                            macriumReflect.ExitCode = 20;
                                            macriumReflect.Summary = backup.Key + " has not been seen since " +
                                                                     backup.Value.lastSeen.ToString("yyyy-MM-dd");
                                        }
                                    }
                                }
                            }
                        }
                        // Written back only here, so the next run reads the lastSeen, lastSuccess
                        // and lastRestore values updated above.
                        PluginHelper.Settings.Update("macrium", "backupSettings", Newtonsoft.Json.JsonConvert.SerializeObject(savedSettings).ToString());
                    }
                }
                else
                {
                    // A null status from GetServiceInfo sets exit code 25, and no log folders are
                    // read.
                    Logger.Write("INFO", "Macrium Service not installed on computer. Skipping plugin. (ExitCode: 25)");
                    macriumReflect.ExitCode = 25;
                    macriumReflect.Summary = "Macrium Reflect not found on machine";
                }
            }
            catch (Exception e)
            {
                Logger.Write("ERROR", macriumReflect.DefaultTraceback(e));
            }

            macriumReflect.Exit();
        }

        /// <summary>
        /// Lists log folders to scan as (path, label) pairs: the shared ProgramData folder labelled
        /// "All Users" if present, then each AppData subfolder of each profile that contains the
        /// tool's folder, labelled by profile name. A profile that throws, for example one with no
        /// AppData, is logged and skipped; a failure listing the profiles stops the search but
        /// keeps what was already found.
        /// </summary>
        public static List<Tuple<string, string>> GetPath()
        {
            List<Tuple<string, string>> pathList = new List<Tuple<string, string>>();
            string programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Macrium\Reflect";
            if (Directory.Exists(programDataPath)) //if exists, add to list to parse
            {
                pathList.Add(new Tuple<string, string>(programDataPath, "All Users"));
            }
            try
            {
                // Two levels above the shared desktop folder; on a standard Windows layout that is
                // the folder holding the profile directories.
                string userPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) + @"\..\..";
                foreach (string user in System.IO.Directory.EnumerateDirectories(userPath))
                {
                    try
                    {
                        // Each AppData child, such as Local or Roaming, is checked, so one profile
                        // can yield more than one entry.
                        foreach (string dir in System.IO.Directory.EnumerateDirectories(user + @"\AppData"))
                        {
                            if (Directory.Exists(dir + @"\Macrium\Reflect"))
                            {
                                pathList.Add(new Tuple<string, string>(dir + @"\Macrium\Reflect", GetUser(user)));
                            }
                        }
                    }
                    catch
                    {
                        Logger.Write("INFO", "No AppData or Macrium folder found for " + user);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write("ERROR", "Problem getting to users folder: " + e.Message);
            }
            return pathList;
        }

        /// <summary>
        /// Last backslash-separated segment of the profile directory path, used as the folder's
        /// label; e.g. "...\Desktop\..\..\profile1" gives "profile1".
        /// </summary>
        private static string GetUser(string user)
        {
            var split = user.Split('\\');
            return split[split.Length - 1];
        }
    }
}
