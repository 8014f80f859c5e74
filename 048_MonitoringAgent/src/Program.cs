using System;
using System.IO;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using PluginHelper;

namespace MonitoringAgent
{
    class Program
    {
        /// <summary>
        /// Built once when the class is initialised: two folders above the working directory, then
        /// into the log folder.
        /// </summary>
        public static string LOG_PATH = Settings.WorkingDirectory + "\\..\\..\\log\\update.log";

        /// <summary>
        /// Shared by every check. CheckRegistry appends to emptySummary when auto-update is off, so
        /// that notice appears even when no other issue is reported.
        /// </summary>
        private static Plugin monitoringAgent = new Plugin() { emptySummary = "No issues found with Monitoring Client update" };

        static void Main(string[] args)
        {
            try
            {
                bool tracebackRun = false;
                string version;

                foreach (string arg in args)
                {
                    // The match is a case-insensitive substring test, so any argument containing
                    // "/traceback" turns on traceback mode. Exit code 25 is only the starting
                    // value, and later checks may replace it.
                    if (arg.ContainsIgnoreCase("/traceback"))
                    {
                        tracebackRun = true;
                        monitoringAgent.visible = false;
                        monitoringAgent.ExitCode = 25;
                    }
                }

                // This must run before the version test below, because it fills version. A
                // registry failure leaves it empty and skips the updater check.
                CheckRegistry(tracebackRun, out version);
                CheckLogs(tracebackRun);

                if (!string.IsNullOrWhiteSpace(version))
                {
                    // AtLeastMAUpdaterVersion also returns false when the version string cannot be
                    // parsed, so that case lands in the else branch too.
                    if (AtLeastMAUpdaterVersion(version))
                    {
                        CheckMAUpdater(tracebackRun);
                    }
                    else
                    {
                        Logger.Write("WARN", "Current version is older than 1.0.3.1 (before Monitoring Client Updater was added), skipping check");
                    }
                }
                else
                {
                    Logger.Write("DEBUG", "Skipping Monitoring Client Updater check as we were not able to get version number from registry");
                }

                ReportRunTime(tracebackRun);
            }
            catch (Exception e)
            {
                // Errors not caught inside the checks end up here, for example an I/O error
                // reading the log in CheckLogs. The full exception text becomes the summary, and
                // the run is marked Critical.
                Logger.Write("ERROR", "Unexpected error occurred while running update checker. " + e.ToString());
                monitoringAgent.Summary = "Unexpected error occurred while running update checker. " + e.ToString();
                monitoringAgent.ExitCode = (int)Plugin.ExitCodes.Critical;
            }

            monitoringAgent.Exit();
        }

        // Read the version and auto update settings of the client
        public static void CheckRegistry(bool tracebackRun, out string version)
        {
            bool autoUpdateEnabled = false;
            // The out parameter starts empty, so the caller sees "" if the key or value cannot be
            // read.
            version = "";

            try
            {
                // If the key is missing, OpenSubKey returns null and the GetValue call below
                // throws. The catch logs this, and version stays empty.
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\MonitoringClient"))
                {
                    version = regKey.GetValue("Version").ToSafeString();
                    if (!string.IsNullOrWhiteSpace(version))
                    {
                        monitoringAgent.AddMetadata("version", version, "", false);
                    }

                    // Auto-update counts as enabled only when the value's string form is exactly
                    // "1". Any other value, or a missing one, reports false.
                    autoUpdateEnabled = regKey.GetValue("AutoUpdateEnabled").ToSafeString() == "1";
                    monitoringAgent.AddMetadata("autoupdate_enabled", autoUpdateEnabled, "boolean", false);

                    if (!autoUpdateEnabled)
                    {
                        // This summary can be replaced by any later check that sets its own
                        // Summary.
                        monitoringAgent.Summary = "AutoUpdate is currently disabled";
                        monitoringAgent.emptySummary = monitoringAgent.emptySummary + "\r\nAutoUpdate is currently disabled";
                    }

                    // The SSL check applies only to servers running 2003 or earlier. It reuses the
                    // open key, so it must run inside this using block.
                    if (OS.Is2003OrPrior() && OS.IsServer())
                    {
                        Logger.Write("DEBUG", "System is 2003 server. Reporting SSL status");
                        ReportSSL(regKey, tracebackRun);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write("ERROR", "Unable to read regsitry settings. Error: " + e.Message);
            }
        }

        // Report the result of the last update and remove the log afterwards
        public static void CheckLogs(bool tracebackRun)
        {
            if (File.Exists(LOG_PATH))
            {
                Logger.Write("DEBUG", "Found updater log file. Reporting before deleting");

                // The whole log is read and trimmed, and only the first regex match is used.
                string logText = File.ReadAllText(LOG_PATH).Trim();
                Logger.Write("INFO", logText);

                // Group 1 is a timestamp shaped like m/d/yy h:mm:ss AM or PM, with up to five
                // extra digit or colon characters. Group 2 is the text after ": " up to the end of
                // that line. For "m/d/yy h:mm:ss PM: Updated successfully", group 2 is "Updated
                // successfully".
                Match match = new Regex("(\\d{1,2}\\/\\d{1,2}\\/\\d{2,4}\\s+\\d{1,2}:\\d{1,2}:\\d{1,2}[:\\d]{0,5}\\s+[AP]M):\\s(.+)").Match(logText);
                if (match.Success)
                {
                    monitoringAgent.AddMetadata("result_message", match.Groups[2].Value, "", false);
                    monitoringAgent.AddMetadata("last_update_time", match.Groups[1].Value, "", false);

                    if (!tracebackRun)
                    {
                        // On normal runs, any parsed log sets code 20 whether the update succeeded
                        // or failed. Traceback runs keep 25 unless the update failed.
                        monitoringAgent.ExitCode = 20;
                    }

                    if (match.Groups[2].Value.ContainsIgnoreCase("Updated successfully"))
                    {
                        monitoringAgent.Summary = "Monitoring Client has recently updated successfully";
                    }
                    else
                    {
                        monitoringAgent.Summary = "Monitoring Client update ran into an error";
                        if (tracebackRun)
                        {
                            monitoringAgent.ExitCode = (int)Plugin.ExitCodes.Critical;
                        }
                    }
                }

                // The log is deleted only on traceback runs, even when the regex did not match.
                // Normal runs leave it in place for the next run.
                if (tracebackRun)
                {
                    try
                    {
                        File.Delete(LOG_PATH);
                    }
                    catch (Exception e)
                    {
                        Logger.Write("ERROR", "Unable to delete update log. Error: " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// UseHTTP is converted with ToBool, and SSL is reported as its negation. With SSL off,
        /// normal runs get code 20 and traceback runs keep their code. With SSL on, the code is 20,
        /// or Critical on traceback runs. A missing value is only logged.
        /// </summary>
        public static void ReportSSL(RegistryKey regKey, bool tracebackRun)
        {
            string useHttp = regKey.GetValue("UseHTTP").ToSafeString();

            if (!string.IsNullOrWhiteSpace(useHttp))
            {
                bool usingSsl = !useHttp.ToBool();
                monitoringAgent.AddMetadata("using_ssl", usingSsl, "", false);

                if (!usingSsl)
                {
                    monitoringAgent.Summary = "SSL disabled for this and all Server 2003 systems";
                    if (!tracebackRun)
                    {
                        monitoringAgent.ExitCode = 20;
                    }
                }
                else
                {
                    monitoringAgent.Summary = "SSL should be disabled by user on all Server 2003 systems";
                    monitoringAgent.ExitCode = tracebackRun ? (int)Plugin.ExitCodes.Critical : 20;
                }
            }
            else
            {
                Logger.Write("ERROR", "Unexpected results from attempting to get SSL settings. Registry value for SSL does not exist");
            }
        }

        // Check that the updater service is running
        public static void CheckMAUpdater(bool tracebackRun)
        {
            try
            {
                ServiceController service = new ServiceController("MonitoringClientUpdater");
                // The constructor does not check that the service exists; reading Status is where
                // a missing service throws.
                ServiceControllerStatus status = service.Status;

                // Only Stopped and Paused are flagged. Other states, such as pending ones, are
                // only recorded in metadata.
                if (status == ServiceControllerStatus.Stopped || status == ServiceControllerStatus.Paused)
                {
                    monitoringAgent.Summary = "Monitoring Client Updater is currently not running";
                    if (!tracebackRun)
                    {
                        monitoringAgent.ExitCode = 20;
                    }
                }

                monitoringAgent.AddMetadata("mc_updater_service_status", status.ToString(), "", false);
            }
            catch (Exception e)
            {
                // The exit code is set for every failure. The message text then picks which
                // summary is used.
                monitoringAgent.ExitCode = tracebackRun ? (int)Plugin.ExitCodes.Critical : 20;

                if (e.Message.Contains("was not found on computer"))
                {
                    Logger.Write("ERROR", "Monitoring Client Updater was not found on the system: " + e.ToString());
                    monitoringAgent.Summary = "Monitoring Client Updater was not found on the system: " + e.ToString();
                }
                else
                {
                    Logger.Write("ERROR", "Monitoring Client Updater is experiencing a service error: " + e.ToString());
                    monitoringAgent.Summary = "Monitoring Client Updater is experiencing a service error: " + e.ToString();
                }
            }
        }

        // The updater service was added in version 1.0.3.1
        public static bool AtLeastMAUpdaterVersion(string version)
        {
            // This is the first version that includes the updater service.
            MonitoringVersion minimumVersion = new MonitoringVersion() { Release = 1, Major = 0, Minor = 3, Patch = 1 };
            bool result = false;

            try
            {
                // At least four dot-separated integers are needed. "1.0.3" throws an index error
                // and "1.x.3.1" a format error, and both give false. Parts after the fourth are
                // ignored.
                string[] parts = version.Split('.');
                MonitoringVersion currentVersion = new MonitoringVersion()
                {
                    Release = int.Parse(parts[0]),
                    Major = int.Parse(parts[1]),
                    Minor = int.Parse(parts[2]),
                    Patch = int.Parse(parts[3])
                };
                result = currentVersion.CompareVersions(minimumVersion) >= 0;
            }
            catch (Exception e)
            {
                Logger.Write("ERROR", "Unable to compare version numbers. Error: " + e.Message);
            }

            return result;
        }

        // Report how long the last full run of the agent took
        public static void ReportRunTime(bool tracebackRun)
        {
            try
            {
                // The key is opened again here. If it is missing, the null key throws and the
                // error is only logged.
                string runTime = Registry.LocalMachine.OpenSubKey("SOFTWARE\\MonitoringClient").GetValue("RunTime").ToSafeString();

                if (!string.IsNullOrWhiteSpace(runTime))
                {
                    string readable = Common.DateSubtractionAsReadable(runTime);

                    // The limit is applied only on traceback runs, and only when the readable
                    // duration text has an hour part.
                    if (tracebackRun && readable.Contains("hour(s)"))
                    {
                        monitoringAgent.ExitCode = (int)Plugin.ExitCodes.Critical;
                        monitoringAgent.Summary = "Agent took longer than an hour to run a single report";
                    }

                    // The run time is recorded even when the run was marked Critical above.
                    monitoringAgent.AddMetadata("full_run_time", readable, "", false);
                }
                else
                {
                    Logger.Write("WARN", "No timed run was found. This is normal if this is the first time this has ran");
                }
            }
            catch (Exception e)
            {
                Logger.Write("ERROR", "Unexpected error while trying to get run time. " + e.Message);
            }
        }

        /// <summary>
        /// A four-part version number, compared field by field in CompareVersions.
        /// </summary>
        public class MonitoringVersion
        {
            public int Release { get; set; }
            public int Major { get; set; }
            public int Minor { get; set; }
            public int Patch { get; set; }

            public int CompareVersions(MonitoringVersion otherVersion)
            {
                if (Release != otherVersion.Release)
                    return Release > otherVersion.Release ? 1 : -1;

                if (Major != otherVersion.Major)
                    return Major > otherVersion.Major ? 1 : -1;

                if (Minor != otherVersion.Minor)
                    return Minor > otherVersion.Minor ? 1 : -1;

                if (Patch != otherVersion.Patch)
                    return Patch > otherVersion.Patch ? 1 : -1;

                return 0;
            }
        }
    }
}
