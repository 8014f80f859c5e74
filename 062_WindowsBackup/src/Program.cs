/*
 * Checks whether Windows Backup is configured on the machine and reports its state through a
 * single static Plugin, whose summary and exit code are set along the way and sent once by Exit at
 * the end of Main. Main first looks for enabled Windows 7 Backup and Restore tasks in Task
 * Scheduler and, if it finds one, reads the WindowsBackup registry key for image backup,
 * configuration, destination drive, sources and the last result. On Windows 10 it also scans every
 * profile folder for File History configuration files and pulls their settings out with regular
 * expressions. The Windows 7 report functions all write into the shared windows7BackupAndRestore
 * node, so RunWindows7BackupReport must create it before calling them. Whichever check assigns
 * ExitCode and Summary last wins, so the order of the checks decides what is reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32.TaskScheduler;
using Microsoft.Win32;
using PluginHelper;

namespace WindowsBackup
{
    class Program
    {
        /// <summary>
        /// The one result object for the whole run; every check writes its Summary, ExitCode and
        /// metadata here, and emptySummary is its text for when no check sets a summary.
        /// </summary>
        static Plugin winBackup = new Plugin { emptySummary = "No issues with Windows Backup found" };
        /// <summary>
        /// Appended to each profile folder path, so it must start with a backslash; for example
        /// "C:\Users\Example" becomes "C:\Users\Example\AppData\Local\...\Configuration\".
        /// </summary>
        static readonly string CONFIGURATION_PATH = @"\AppData\Local\Microsoft\Windows\FileHistory\Configuration\";
        /// <summary>
        /// Each pattern captures from its opening tag up to the last '&lt;' on the same line,
        /// because '.' does not cross a newline and '+' is greedy; for
        /// "&lt;DPStatus&gt;ENABLED&lt;/DPStatus&gt;" group 1 is "ENABLED".
        /// </summary>
        static readonly Regex userFolderRegex = new Regex("<UserFolder>(.+)<");
        static readonly Regex excludedFolderRegex = new Regex("<FolderExclude>(.+)<");
        static readonly Regex policyTypeRegex = new Regex("<RetentionPolicyType>(.+)<");
        static readonly Regex minimumRetentionRegex = new Regex("<MinimumRetentionAge>(.+)<");
        static readonly Regex backupFrequencyRegex = new Regex("<DPFrequency>(.+)<");
        static readonly Regex backupEnabledRegex = new Regex("<DPStatus>(.+)<");
        static readonly Regex targetNameRegex = new Regex("<TargetName>(.+)<");
        static readonly Regex targetTypeRegex = new Regex("<TargetDriveType>(.+)<");
        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE; RunWindows7BackupReport opens it, and CheckParamKeys and
        /// GetSystemImageBackupInfo read subkeys of it.
        /// </summary>
        static readonly string winBackupKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsBackup";
        /// <summary>
        /// Created only inside RunWindows7BackupReport once the registry key opens, and filled by
        /// GetSystemImageBackupInfo and CheckParamKeys, which would fail on a null node if they
        /// were called first.
        /// </summary>
        static private Plugin.Metadata windows7BackupAndRestore;

        static void Main(string[] args)
        {
            // Any exception escaping the checks is logged here, so winBackup.Exit() below is still
            // reached and a result is always sent.
            try
            {
                // Both report paths are reached only on Windows 7 or later; older systems are
                // given exit code 25 with no metadata.
                if (OS.IsWin7OrHigher())
                {
                    bool foundABackup = false;
                    Logger.Write("DEBUG", "Checking if system has Windows Backup (7) enabled");
                    if (CheckWin7Backup())
                    {
                        foundABackup = true;
                        RunWindows7BackupReport();
                    }
                    else
                    {
                        Logger.Write("DEBUG", "No Windows Backup (7) found enabled on system");
                    }

                    // The Windows 10 scan runs whether or not a Windows 7 backup was found, so
                    // both reports can be added to the same result.
                    if (OS.IsWin10())
                    {
                        List<Tuple<string, string>> configsAndUser = CheckWin10Backup();
                        if (configsAndUser.Count > 0)
                        {
                            Logger.Write("INFO", "Found Windows 10 backup information. Reporting");
                            foundABackup = true;
                            RunWindows10BackupReport(configsAndUser);
                        }
                        else
                        {
                            Logger.Write("DEBUG", "No Windows Backup (10) found enabled on system");
                        }
                    }
                    else
                    {
                        Logger.Write("DEBUG", "System is too old to have Windows 10 Backup. Skipping");
                    }

                    // Exit code 25 is set only when neither path found anything; when a report did
                    // run, the exit code stays whatever that report left.
                    if (!foundABackup)
                    {
                        Logger.Write("INFO", "Windows backup is not set to run. Exiting 25 (hidden)");
                        winBackup.Summary = "Windows backup is not set to run";
                        winBackup.ExitCode = 25;
                    }
                }
                else
                {
                    Logger.Write("INFO", "System does not support Windows backup (older than Windows 7)");
                    winBackup.Summary = "System does not support Windows backup (older than Windows 7)";
                    winBackup.ExitCode = 25;
                }
            }
            catch (Exception e)
            {
                Logger.Write("ERROR", winBackup.DefaultTraceback(e));
            }
            winBackup.Exit();
        }

        /// <summary>
        /// Returns one (config file path, profile folder name) pair for each matching File History
        /// file; a profile with several matches yields several pairs, and any failure reading the
        /// users folder yields an empty list.
        /// </summary>
        public static List<Tuple<string,string>> CheckWin10Backup()
        {
            List<Tuple<string, string>> backupConfigsAndUser = new List<Tuple<string, string>>();

            try
            {
                //Going to windows\..\users
                string rootDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) + "\\..\\..";
                // rootDir climbs two levels up from the common desktop, so
                // "C:\Users\Public\Desktop" becomes the users folder "C:\Users", and every folder
                // under it is treated as a possible profile.
                foreach (string user in Directory.EnumerateDirectories(rootDir))
                {
                    try
                    {
                        // Profiles without a File History configuration folder are passed over
                        // silently; an exception for one profile, such as denied access, is caught
                        // below so the others are still scanned.
                        if (Directory.Exists(user + CONFIGURATION_PATH))
                        {
                            DirectoryInfo backupFolder = new DirectoryInfo(user + CONFIGURATION_PATH);
                            foreach (FileInfo file in backupFolder.GetFiles())
                            {
                                // The match is a substring test without regard to case, so any
                                // file whose name contains "config1" in any casing is taken.
                                if (file.Name.ContainsIgnoreCase("Config1"))
                                {
                                    backupConfigsAndUser.Add(new Tuple<string, string>(file.FullName,GetUser(user)));
                                }
                            }
                        }
                    }
                    catch
                    {
                        // The loop then carries on with the next profile folder.
                        Logger.Write("WARN", "No AppData or Crashplan folder found for " + user);
                    }
                }
            }
            catch(Exception e)
            {
                Logger.Write("ERROR","Problem getting to users folder: " + e.Message);
            }
            return backupConfigsAndUser;
        }

        /// <summary>
        /// Takes the last backslash-separated part of the path, so "C:\Users\Example" gives
        /// "Example"; a path ending in a backslash would give an empty string.
        /// </summary>
        static string GetUser(string user)
        {
            string[] split = user.Split('\\');
            return split[split.Length - 1];
        }

        /// <summary>
        /// Builds one child node per config file, named after the profile folder, under a "Windows
        /// Backup (WB10)" node; unlike the Windows 7 report it never changes ExitCode or Summary.
        /// </summary>
        static void RunWindows10BackupReport(List<Tuple<string, string>> configsAndUser)
        {
            Plugin.Metadata windows10BackupAndRestore = new Plugin.Metadata { name = "Windows Backup (WB10)", datatype="array" };
            foreach(Tuple<string,string> item in configsAndUser)
            {
                //Now iterate over the file and find backuped up folders  (Root folder which is UserProfile folder in XML`
                //and Excluded folder which is FolderExcluded  folder in XML under excludedFolders folder)
                //Will also have to get Policy Type, Minimum Retention Age, AutoBackupFrequency and DPStatus
                try 
                {
                    Logger.Write("DEBUG","Checking path '" + item.Item1 + "' belonging to user " + item.Item2);
                    // Only the keys whose tags were found are added, so a file with none of the
                    // tags still adds an empty node for its user.
                    Plugin.Metadata userBackup = new Plugin.Metadata { name = item.Item2, datatype="array"};
                    // The whole XML file is read as text and searched with the regexes rather than
                    // parsed, so a tag is found only when its opening tag, value and next '<' are
                    // on one line.
                    string file = File.ReadAllText(item.Item1);
                    MatchCollection userFolderMatches = userFolderRegex.Matches(file);
                    MatchCollection excludedFolderMatches = excludedFolderRegex.Matches(file);
                    Match policyTypeMatch = policyTypeRegex.Match(file);
                    Match minimumRetentionMatch = minimumRetentionRegex.Match(file);
                    Match backupFrequencyMatch = backupFrequencyRegex.Match(file);
                    Match backupEnabledMatch = backupEnabledRegex.Match(file);
                    Match targetNameMatch = targetNameRegex.Match(file);
                    Match targetTypeMatch = targetTypeRegex.Match(file);

                    // Every UserFolder and FolderExclude occurrence is collected, while each of
                    // the other settings uses only its first match.
                    if (userFolderMatches.Count > 0)
                    {
                        List<string> userFolders = new List<string>();
                        foreach(Match userFolder in userFolderMatches)
                        {
                            userFolders.Add(userFolder.Groups[1].Value);
                        }
                        userBackup.AddChildren("folders_backed_up", Common.ToMetadataList(userFolders),"",false);
                    }
                    if (excludedFolderMatches.Count > 0)
                    {
                        List<string> excludedFolders = new List<string>();
                        foreach (Match excludedFolder in excludedFolderMatches)
                        {
                            excludedFolders.Add(excludedFolder.Groups[1].Value);
                        }
                        userBackup.AddChildren("folders_excluded", Common.ToMetadataList(excludedFolders), "", false);
                    }
                    if (policyTypeMatch.Success)
                    {
                        string policyTypeReadable = GetPolicyTypeReadable(policyTypeMatch.Groups[1].Value);
                        userBackup.AddChildren("policy_type",policyTypeReadable,"",false);
                        // The retention age is reported only for the "AGE LIMIT" policy; with the
                        // other policies it would not describe a limit and is left out even when
                        // present.
                        if (minimumRetentionMatch.Success && policyTypeReadable == "Age limit")
                        {
                            userBackup.AddChildren("backup_retention_period", minimumRetentionMatch.Groups[1].Value + " month(s)", "", false);
                        }
                    }
                    if (backupEnabledMatch.Success)
                    {
                        // Any DPStatus value that does not contain "DISABLED" in any casing is
                        // reported as enabled, so "ENABLED" gives true and "DISABLED" gives false.
                        userBackup.AddChildren("autobackup_enabled", !backupEnabledMatch.Groups[1].Value.ContainsIgnoreCase("DISABLED"), "", false);
                    }
                    if(backupFrequencyMatch.Success)
                    {
                        userBackup.AddChildren("backup_frequency",ToReadableTime(backupFrequencyMatch.Groups[1].Value),"",false);
                    }
                    if(targetNameMatch.Success)
                    {
                        userBackup.AddChildren("backup_name", targetNameMatch.Groups[1].Value,"",false);
                    }
                    if(targetTypeMatch.Success)
                    {
                        // The drive type is lower-cased first so ToTitleCase gives, for example,
                        // "REMOVABLE" as "Removable".
                        userBackup.AddChildren("backup_type", targetTypeMatch.Groups[1].Value.ToLower().ToTitleCase(),"",false);
                    }
                    windows10BackupAndRestore.children.Add(userBackup);
                }
                catch(Exception e)
                {
                    Logger.Write("ERROR", "Error while trying to get backup information for user " + item.Item2 + ". Error: " + e.Message);
                }
                
            }
            // The node is added even if every file failed, leaving it with no children.
            winBackup.metadata.Add(windows10BackupAndRestore);
        }

        /// <summary>
        /// Matching is exact and case-sensitive: "AGE LIMIT" gives "Age limit", "DISABLED" gives
        /// "Unlimited", "NO LIMIT" gives "Until max size", and any other value, including
        /// lower-case forms, gives "None".
        /// </summary>
        static public string GetPolicyTypeReadable(string switchItem)
        {
            string readablePolicy = "None";
            switch (switchItem)
            {
                case "AGE LIMIT":
                    readablePolicy = "Age limit";
                    break;
                case "DISABLED":
                    readablePolicy = "Unlimited";
                    break;
                case "NO LIMIT":
                    readablePolicy = "Until max size";
                    break;
            }
            return readablePolicy;
        }

        /// <summary>
        /// The value is taken as seconds and integer division truncates it: "7200" gives "Every 2
        /// hour(s)", "5400" gives "Every 1 hour(s)", "3600" is not above 3600 so it gives "Every 60
        /// minute(s)", "45" gives "Every 45 seconds", and a non-numeric "abc" gives "Every abc
        /// seconds".
        /// </summary>
        static public string ToReadableTime(string switchItem)
        {
            string readableTime = "Every " + switchItem + " seconds";
            int time;
            if (int.TryParse(switchItem, out time))
            {
                if(time > 3600)
                {
                    readableTime = "Every " + (time / 3600) + " hour(s)";
                }
                else if(time > 60)
                {
                    readableTime = "Every " + (time / 60) + " minute(s)";
                }
            }

            return readableTime;
        }

        /// <summary>
        /// Returns true at the first enabled task in the WindowsBackup folder whose name contains
        /// neither "ConfigNotification" nor "Windows Backup Monitor"; if any folder on that path is
        /// missing, the exception is caught and false is returned.
        /// </summary>
        static private bool CheckWin7Backup()
        {
            bool enabled = false;
            try
            {
                using (TaskService ts = new TaskService())
                {
                    TaskFolder winBackupFolder = ts.RootFolder.SubFolders["Microsoft"].SubFolders["Windows"].SubFolders["WindowsBackup"];
                    // The enabled flag in the loop condition stops the scan once a qualifying task
                    // has been found, so only the first one is logged.
                    for (int t = 0; t < winBackupFolder.Tasks.Count && enabled == false; t++)
                    {
                        //ConfigNotification seems to be as default and as long as there is more than one other enabled backup task then it is running
                        if (winBackupFolder.Tasks[t].Enabled && !winBackupFolder.Tasks[t].Name.ContainsIgnoreCase("ConfigNotification") && !winBackupFolder.Tasks[t].Name.ContainsIgnoreCase("Windows Backup Monitor"))
                        {
                            Logger.Write("INFO", "Running WindowsBackup (Windows 7) after seeing task "+winBackupFolder.Tasks[t].Name+" is enabled");
                            enabled = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write("WARN", "Windows backup schedule not found. Error: " + e.Message);
            }
            return enabled;

        }

        /// <summary>
        /// Reads the Windows 7 backup registry key into windows7BackupAndRestore and sets ExitCode
        /// and Summary. The checks run in a fixed order: image backup, monitoring, valid config,
        /// schedule parameters, last result code and last success age. Each one overwrites the
        /// earlier values, so a later code 2 can replace an earlier 20 and the reverse.
        /// </summary>
        static private void RunWindows7BackupReport()
        {
            Logger.Write("DEBUG", "Looking for Windows Backup registry keys");

            // On 64-bit Windows the 64-bit view is opened explicitly so a 32-bit process reads the
            // real key and not the WOW6432Node copy.
            RegistryKey winSys64Key = Environment.Is64BitOperatingSystem ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(winBackupKey) : Registry.LocalMachine.OpenSubKey(winBackupKey);
            
            // A missing key sets exit code 20 but adds no metadata node.
            if (winSys64Key != null)
            {
                Logger.Write("DEBUG", "WindowsBackup registry keys found. Reporting");
                // The node has to exist before GetSystemImageBackupInfo and CheckParamKeys run,
                // because both add children to it.
                windows7BackupAndRestore = new Plugin.Metadata { name = "Windows Backup And Restore (WB&R7)", datatype="array"};
                Plugin.Metadata lastBackup = new Plugin.Metadata { name = "last_backup" };


                //check for Image Backup/System Restore
                if (Extensions.ToBool(winSys64Key.GetValue("ValidSystemImageBackup", 0).ToSafeString()))
                {
                    Logger.Write("DEBUG", "Checking status of image backup");
                    // GetSystemImageBackupInfo only logs a warning when the SystemImageBackup
                    // subkey is missing, so the flag can be set while no image details are added.
                    GetSystemImageBackupInfo(winSys64Key.OpenSubKey("SystemImageBackup"));
                }
                else
                {
                    Logger.Write("INFO","No image backup exists. Skipping check");
                    // Without an image backup the run still goes on and reads configuration and
                    // status, and later checks may replace this code and summary.
                    winBackup.ExitCode = 20;
                    winBackup.Summary = "No system image backup exists, additional boot media may be required to restore the backup. (WB&R7)";
                }

                // The defaults passed to GetValue decide what a missing value means:
                // DisableMonitoring is read as 0 and ValidConfig as 1.
                Logger.Write("DEBUG", "Assigning exit codes based on various registry settings");

                //exit code of 20 if user has disabled monitoring
                if (Extensions.ToBool(winSys64Key.GetValue("DisableMonitoring", 0).ToSafeString()))
                {
                    winBackup.ExitCode = 20;
                    winBackup.Summary = "Window's notifications regarding backup status are disabled (WB&R7)";
                }

                //exit code of 2 if user has no valid config
                if (!Extensions.ToBool(winSys64Key.GetValue("ValidConfig", 1).ToSafeString()))
                {
                    // Coming after the monitoring check, this code 2 replaces a 20 set by the two
                    // earlier checks.
                    winBackup.ExitCode = 2;
                    winBackup.Summary = "A valid configuration is not present for Windows Backup (WB&R7)";
                }

                // CheckParamKeys may set codes 20 or 2, and the status checks that follow can
                // still overwrite them.
                Logger.Write("DEBUG", "Checking ScheduleParams key for information");
                //Go into "ScheduleParams" and grab the bool for "IncludeFutureUsers", TargetDevice information and Rules (get a list)
                CheckParamKeys(winSys64Key.OpenSubKey("ScheduleParams"));

                Logger.Write("DEBUG", "Checking status subkey");
                //Go into key "Status" and grab the lastSuccess and lastResultCode values if they can exist at all
                using (RegistryKey lastBackupKey = winSys64Key.OpenSubKey("Status"))
                {
                    // When there is no Status subkey, last_backup is still added below but has no
                    // value assigned.
                    if (lastBackupKey != null)
                    {
                        //Go into "Status" then grab "LastResultCode" and "LastSuccess"
                        Logger.Write("DEBUG", "Checking last backup times");
                        
                        try
                        {
                            int lastResultCode;
                            // A missing LastResultCode is read as 0, which leaves the codes alone;
                            // a value that does not parse as an int only logs a warning, and the
                            // LastSuccess check still runs.
                            if(int.TryParse(lastBackupKey.GetValue("LastResultCode", 0).ToSafeString(), out lastResultCode))
                            {
                                // Codes 0, 1 and 3 change nothing, 2 and 5 give 20 with an "in
                                // progress" summary, and 4 and 6 give 2.
                                switch (lastResultCode)
                                {
                                    case 0:
                                        break;
                                    case 1:
                                        Logger.Write("DEBUG", "Found lastStatusCode 1");
                                        break;
                                    case 2:
                                        winBackup.ExitCode = 20;
                                        winBackup.Summary = "Backup is in progress [Code: " + lastResultCode + "] (WB&R7)";
                                        break;
                                    case 3:
                                        Logger.Write("DEBUG", "Found lastStatusCode 3");
                                        break;
                                    case 4:
                                        winBackup.ExitCode = 2;
                                        winBackup.Summary = "Last file backup was stopped before it could complete (WB&R7) [Code: " + lastResultCode + "]";
                                        break;
                                    case 5:
                                        winBackup.ExitCode = 20;
                                        winBackup.Summary = "Backup is in progress (WB&R7) [Code: " + lastResultCode + "]";
                                        break;
                                    case 6:
                                        winBackup.ExitCode = 2;
                                        winBackup.Summary = "The last backup did not complete successfully (WB&R7) [Code: " + lastResultCode + "]";
                                        break;
                                    default:
                                        // Any other code replaces only the summary; the exit code
                                        // keeps whatever an earlier check set.
                                        winBackup.Summary = "Last backup did not exit cleanly. Exit code (" + lastResultCode + ") (WB&R7)";
                                        break;
                                }
                            }
                            else
                            {
                                Logger.Write("WARN", "Unable to get the results of last backup");
                            }

                            string convertableLastSuccess = lastBackupKey.GetValue("LastSuccess", "").ToSafeString();
                            // When LastSuccess is missing or blank, the file start time is used as
                            // a marker, so the comparison below treats it the same as an
                            // unconverted value.
                            DateTime lastSuccessDate = !string.IsNullOrWhiteSpace(convertableLastSuccess) ? TimeStamp.ConvertFileTimeToDateTime(convertableLastSuccess) : TimeStamp.GetFileStartTime();

                            if (lastSuccessDate != TimeStamp.GetFileStartTime())
                            {
                                Logger.Write("INFO", "Able to get a valid last backup time. Checking vs BackWarnInterval");

                                // The warn interval is read before the MonitorBackups check but is
                                // used only inside it.
                                int backWarnInterval = Settings.BackupWarnInterval;
                                //If the backup was strayed too long according to BackupWarnInterval
                                if (Settings.MonitorBackups)
                                {
                                    // DateTime.Today is midnight, so with an interval of 7, a run
                                    // on the 15th flags any success before midnight on the 8th.
                                    if (lastSuccessDate < DateTime.Today.AddDays(-backWarnInterval))
                                    {
                                        Logger.Write("INFO", "Last Backup was older than given BackUpWarnInterval (" + backWarnInterval.ToString()+")");
                                        Logger.Write("DEBUG", lastSuccessDate.ToString("yyyy-MM-dd hh:mm") + " < " + DateTime.Today.AddDays(-backWarnInterval).ToString("yyyy-MM-dd hh:mm"));
                                        winBackup.ExitCode = 2;
                                        winBackup.Summary = "The last backup, completed on " + lastSuccessDate.ToString() + ", is over " + backWarnInterval + " days old (WB&R7)";
                                    }
                                }

                                // The date is reported whether or not it was flagged as too old.
                                lastBackup.value = lastSuccessDate.ToStandardString(true);
                            }
                            else
                            {
                                Logger.Write("INFO", "No last success found");
                                lastBackup.value = "No last successful backup exists";
                                // With no recorded success, exit code 2 replaces whatever the
                                // result-code switch set.
                                winBackup.ExitCode = 2;
                                winBackup.Summary = "No last successful backup exists (WB&R7)";
                            }
                        }
                        catch(Exception e)
                        {
                            // An exception here keeps any code already set by the switch; only the
                            // metadata value shows the error.
                            lastBackup.value = "Error getting last backup";
                            Logger.Write("ERROR",winBackup.DefaultTraceback(e));
                        }
                        
                    }
                    // Both adds come after every check, so the node also holds the children that
                    // GetSystemImageBackupInfo and CheckParamKeys added earlier.
                    windows7BackupAndRestore.children.Add(lastBackup);
                    winBackup.metadata.Add(windows7BackupAndRestore);
                }
                
            }
            else
            {
                Logger.Write("ERROR", "RegistryKey for WindowsBackup came back as null. Path used: " + winBackupKey);
                winBackup.Summary = "Unable to get Windows Backup information. Registry path did not exist (WB&R7)";
                winBackup.ExitCode = 20;
            }
        }

        /// <summary>
        /// Adds last_system_image_backup and last_system_image_backup_destination to
        /// windows7BackupAndRestore, and sets exit code 20 whenever the time or the drive cannot be
        /// read.
        /// </summary>
        static private void GetSystemImageBackupInfo(RegistryKey sibKey)
        {
            if (sibKey != null)
            {
                // Both nodes are added at the end even after a failure; the outer catch sets no
                // destination value, so that node can be added empty.
                Plugin.Metadata lastSystemImageBackup = new Plugin.Metadata { name = "last_system_image_backup" };
                Plugin.Metadata lastSystemImageDestination = new Plugin.Metadata { name = "last_system_image_backup_destination" };

                try
                {
                    //Last successful backup (metric)
                    DateTime lastSuccessfullSystemImageBackup = TimeStamp.ConvertFileTimeToDateTime(sibKey.GetValue("LastSuccessfulBackupTime", 0).ToSafeString());

                    // A converted time equal to TimeStamp.GetFileStartTime() is taken as no
                    // recorded backup; a missing value is passed to the converter as the default
                    // 0.
                    if (lastSuccessfullSystemImageBackup != TimeStamp.GetFileStartTime())
                    {
                        Logger.Write("INFO", "Able to get a valid last image backup time");
                        lastSystemImageBackup.value = lastSuccessfullSystemImageBackup.ToStandardString(true);

                        try
                        {
                            Logger.Write("DEBUG", "Attempting to read last successful backup drive");

                            //Last successful backup drive (metric)
                            string sibdestination = sibKey.GetValue("LastSuccessfulBackupDrive", "").ToSafeString().Trim();
                            // A blank or whitespace drive value is replaced with a readable
                            // message, not treated as an error.
                            lastSystemImageDestination.value = (!string.IsNullOrWhiteSpace(sibdestination)) ? sibdestination : "No last successful backup drive found";
                        }
                        catch (Exception e)
                        {
                            Logger.Write("ERROR", "Could not get destination of last successful backup. " + e.Message);
                            // Only a read error here sets code 20; the image time itself was
                            // valid.
                            winBackup.Summary = "Unable to get destination of image backup (WB&R7)";
                            lastSystemImageDestination.value = "Not found";
                            winBackup.ExitCode = 20;
                        }
                    }
                    else
                    {
                        Logger.Write("INFO", "Unable to get last image backup time");

                        //if the last successfull backup time doesnt exist or is out of range, then there is another problem
                        //even if windows is telling us that there is a last successful backup time.
                        winBackup.ExitCode = 20;
                        // The destination is not read in this case and is marked "Not found"
                        // together with the time.
                        winBackup.Summary = "No last successful image backup time found (WB&R7)";

                        lastSystemImageBackup.value = "Not found";
                        lastSystemImageDestination.value = "Not found";
                    }
                }
                catch (Exception e)
                {
                    Logger.Write("ERROR", "Could not get last successful backup time. " + e.Message);
                    lastSystemImageBackup.value = "Not able to get last successful backup time";
                    // The summary is not changed here, so it keeps whatever an earlier check set
                    // while the exit code becomes 20.
                    winBackup.ExitCode = 20;
                }
                windows7BackupAndRestore.children.Add(lastSystemImageBackup);
                windows7BackupAndRestore.children.Add(lastSystemImageDestination);
            }
            else
            {
                Logger.Write("WARN", "Unable to access SystemImageBackup subKey.");
            }
        }

        /// <summary>
        /// Reads the ScheduleParams subkey: the future-users flag, the TargetDevice label, drive
        /// and space (checked against a usage threshold), and the source folders from the Rules
        /// subkeys, each added to windows7BackupAndRestore.
        /// </summary>
        static private void CheckParamKeys(RegistryKey paramKey)
        {
            if (paramKey != null)
            {
                // A missing IncludeFutureUsers value is read as the default 1 and raises no
                // warning.
                if (!Extensions.ToBool(paramKey.GetValue("IncludeFutureUsers", 1).ToSafeString()))
                {
                    winBackup.ExitCode = 20;
                    winBackup.Summary = "Windows is not set to automatically add new users to the backup - users added after the backup was setup will not be backed up. (WB&R7)";
                }
                //Get Target Device subkey, then get label, drive Letter, freespace and TotalSize
                using (RegistryKey subParamKeys = paramKey.OpenSubKey("TargetDevice"))
                {
                    if (subParamKeys != null)
                    {
                        // The drive name is read once and reused in the metadata, the warning log
                        // and the threshold summary.
                        string drive = subParamKeys.GetValue("PresentableName", 0).ToSafeString();
                        windows7BackupAndRestore.AddChildren("destination_label", subParamKeys.GetValue("Label", "").ToSafeString(), "", false);
                        
                        windows7BackupAndRestore.AddChildren("destination_drive",drive, "", false);

                        Logger.Write("DEBUG", "Checking backup space used vs usageThreshold");

                        long freeSpace;
                        if (long.TryParse(subParamKeys.GetValue("Freespace", 0).ToSafeString(), out freeSpace))
                        {
                            //This freespace is free space in bytes, available on the drive you are trying to send the backup too.
                            windows7BackupAndRestore.AddChildren("destination_free_space",freeSpace.ReadableSize(true), "", false);
                        }
                        else
                        {
                            Logger.Write("WARN", "Unable to get accurate freespace for drive: " + drive);
                            // -1 marks free space as unknown, which keeps the usage check below
                            // from running.
                            freeSpace = -1;
                        }


                        //If monitor backup destination has been assigned (it is on by default)
                        //And the freespace is not -1 (meaning it got the freespace correctly)
                        //and the total size (the total size in bytes of your drive or flash) is not 0 (meaning it got the Total Size correctly)

                        long totalSize;
                        // The usage percentage is computed only when MonitorBackupDestination is
                        // on (default "1"), free space is known and TotalSize parses to a value
                        // above zero, so the division cannot be by zero.
                        if (Extensions.ToBool(Settings.Load("windowsbackup", "MonitorBackupDestination", "1")) && freeSpace != -1 && long.TryParse(subParamKeys.GetValue("TotalSize", 0).ToSafeString(), out totalSize) && totalSize > 0)
                        {
                            int usageThreshold;
                            // A setting that will not parse falls back to the same 90 used as the
                            // load default.
                            if (!int.TryParse(Settings.Load("windowsbackup", "WarningThreshold", 90).ToSafeString(), out usageThreshold))
                            {
                                usageThreshold = 90;
                            }
                                //Decimal used for better division, cast totalsize to decimal
                                //Threshold goes from 25 - 98 from GUI
                                decimal percentUsed = Math.Round(((decimal)(totalSize - freeSpace) / Convert.ToDecimal(totalSize) * 100), 2);
                                // The value is rounded to two places before the comparison: a
                                // total of 500,000,000,000 bytes with 40,000,000,000 free gives
                                // 92.00, which is above 90, so exit code 2 is set; exactly 90.00
                                // would not trip it.
                                if (percentUsed > usageThreshold)
                                {
                                    Logger.Write("INFO", "Usage treshold passed!");
                                    winBackup.ExitCode = 2;
                                    winBackup.Summary = "Destination drive " + drive + " is currently " + percentUsed.ToString() + "% full and is over the set threshold of " + usageThreshold.ToString() + "% full (WB&R7)";
                                }
                                // The used percentage is reported whether or not the threshold was
                                // passed.
                                windows7BackupAndRestore.AddChildren("used_destination_space",(percentUsed.ToString() + "%"), "", false);
                            
                        }
                        else
                        {
                            // This branch runs whenever any of the four conditions above fails,
                            // including when monitoring is off or free space is unknown, not only
                            // when the total size is zero.
                            Logger.Write("INFO", "Target Device is reporting having 0 total space. Skipping threshold check");
                            Logger.Write("INFO", "Freespace reported: " + freeSpace);
                        }
                    }
                    else
                    {
                        Logger.Write("WARN", "Unable to access TargetDevice subKey.");
                    }
                }


                //we now want to list all folders being backed up, need to access subkey rules, then get a list of objects
                Logger.Write("DEBUG", "Getting list of windows backup sources");
                // Each subkey under Rules stands for one source, and its Root value is the folder
                // path.
                List<string> backupSources = new List<string>();
                using (RegistryKey rulesKey = paramKey.OpenSubKey("Rules"))
                {
                    if (rulesKey != null)
                    {
                        //This gets the names of all the folders that are being backed up
                        foreach (string subKey in rulesKey.GetSubKeyNames())
                        {
                            try
                            {
                                // A subkey that cannot be opened throws on GetValue; the catch
                                // logs its name and moves on to the remaining rules.
                                string sourceFolder = rulesKey.OpenSubKey(subKey).GetValue("Root", null).ToSafeString();
                                //Prevents empty folder paths from being put into the list
                                if (!string.IsNullOrWhiteSpace(sourceFolder))
                                {
                                    backupSources.Add(sourceFolder);
                                }
                            }
                            catch
                            {
                                Logger.Write("ERROR", "Could not add source to the windows backup list: " + subKey);
                            }
                        }
                        // backup_sources is added only when at least one non-blank Root was found,
                        // so an empty Rules key adds nothing.
                        if (backupSources.Count > 0)
                        {
                            Logger.Write("DEBUG", "Adding found metadata to winBackup plugin");
                            windows7BackupAndRestore.AddChildren("backup_sources", Common.ToMetadataList(backupSources),"",false);
                        }
                    }
                    else
                    {
                        Logger.Write("WARN", "Unable to access Rules subKey.");
                    }
                }
            }
            else
            {
                Logger.Write("WARN", "Unable to access ScheduleParams subKey.");
            }
        }
    }
}
