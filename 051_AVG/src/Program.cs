/*
 * Reports the state of an AVG installation through one shared Antivirus object that every step
 * writes into and that Main hands to Exit at the end. Main first requires at least one non-null
 * service status plus a settings.ini under the common application data Avg folder; otherwise it
 * records exit code 25 and a failure. It then reads three shield ini files, the registry version,
 * the Update.log write time, scan and update times from settings.ini through GetLastScanTime, and
 * recent quarantine entries from chest\index.xml. The later steps sit in their own try blocks or
 * existence checks, so an unreadable source mostly logs a warning instead of stopping the run. The
 * settings step must run after the Update.log step because it may raise DaysSinceLastUpdate and
 * set HasUpdated back to true.
 */
using PluginHelper;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;

namespace AVG
{
    class Program
    {
        /// <summary>
        /// Shared result object: Main, CheckServices and GetLastScanTime all write into this static
        /// instance, and Exit reports whatever it holds at that point.
        /// </summary>
        private static Antivirus AVG = new Antivirus() { emptySummary = "No issues found with AVG", Name = "AVG" };
        /// <summary>
        /// Both service names are queried; either one being found is enough to treat AVG as
        /// installed, provided settings.ini also exists.
        /// </summary>
        private static readonly string SERVICE_NAME_BUSINESS = "avgsvc";
        private static readonly string SERVICE_NAME_INTERNET = "AVG Antivirus";

        static void Main(string[] args)
        {
            try
            {
                // Both lookups run before either is tested; a null status is what the install
                // check below treats as a service that is not there.
                ServiceControllerStatus? serviceAs = Common.GetServiceInfo(SERVICE_NAME_BUSINESS);
                ServiceControllerStatus? serviceAa = Common.GetServiceInfo(SERVICE_NAME_INTERNET);

                // The trailing backslash lets every relative path below be appended by plain
                // string concatenation.
                string progDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Avg\";

                // Installed means at least one status is non-null and settings.ini exists; a
                // service without the settings file, or the file without either service, falls to
                // the exit-25 branch.
                if ((serviceAs != null || serviceAa != null) && File.Exists(progDataPath + @"Antivirus\settings.ini"))
                {
                    Logger.Write("INFO", "Found AVG service");
                    // CheckServices only writes Summary and ExitCode, so the shield, version,
                    // update, scan and threat checks below still run when it reports the service
                    // as not running.
                    CheckServices(serviceAs, serviceAa);

                    if (File.Exists(progDataPath + @"Antivirus\FileSystemShield.ini"))
                    {
                        //Check FilesystemShield.ini
                        string fileSysShield = File.ReadAllText(progDataPath + @"Antivirus\FileSystemShield.ini");
                        // Regex.Match returns only the first occurrence, so if the key appears
                        // more than once in the file only its first value counts.
                        Regex enabledReg = new Regex("ProviderEnabled=(\\d+)");
                        // The group holds the whole run of digits.
                        Regex disabledReg = new Regex("TemporaryDisabled=(\\d+)");
                        Match enabledMatch = enabledReg.Match(fileSysShield);
                        Match disabledMatch = disabledReg.Match(fileSysShield);
                        // The engine counts as present only when the first ProviderEnabled value
                        // is exactly "1"; "0", "10" or a missing key all give false.
                        AVG.HasAntivirusEngine = enabledMatch.Groups[1].Value == "1";
                        // Enabled unless a TemporaryDisabled value exists and ToBool reads it as
                        // true; a file without that key counts as enabled.
                        AVG.AntivirusEnabled = !disabledMatch.Success || !disabledMatch.Groups[1].Value.ToBool();
                    }
                    else
                    {
                        Logger.Write("DEBUG", "Antivirus file was not found, if service has never been disabled this is expected.");
                        // A missing shield file is taken as the default state, so both flags are
                        // set to true instead of being left at their defaults.
                        AVG.HasAntivirusEngine = true;
                        AVG.AntivirusEnabled = true;
                    }
                    if (File.Exists(progDataPath + @"Antivirus\BehaviorShield.ini"))
                    {
                        //Check BehaviorShield.ini
                        string behShield = File.ReadAllText(progDataPath + @"Antivirus\BehaviorShield.ini");
                        // Same parsing rules as the file system shield above; only the target
                        // properties on AVG differ.
                        Regex enabledReg = new Regex("ProviderEnabled=(\\d+)");
                        Regex disabledReg = new Regex("TemporaryDisabled=(\\d+)");
                        Match enabledMatch = enabledReg.Match(behShield);
                        Match disabledMatch = disabledReg.Match(behShield);
                        AVG.HasAntimalwareEngine = enabledMatch.Groups[1].Value == "1";
                        AVG.AntimalwareEnabled = !disabledMatch.Success || !disabledMatch.Groups[1].Value.ToBool();
                    }
                    else
                    {
                        Logger.Write("DEBUG", "Antimalware file was not found, if service has never been disabled this is expected.");
                        AVG.HasAntimalwareEngine = true;
                        AVG.AntimalwareEnabled = true;
                    }
                    if (File.Exists(progDataPath + @"Antivirus\Firewall.ini"))
                    {
                        //Check Firewall.ini
                        string firewall = File.ReadAllText(progDataPath + @"Antivirus\Firewall.ini");
                        Regex enabledReg = new Regex("ProviderEnabled=(\\d+)");
                        Regex disabledReg = new Regex("TemporaryDisabled=(\\d+)");
                        Match enabledMatch = enabledReg.Match(firewall);
                        Match disabledMatch = disabledReg.Match(firewall);
                        // The firewall follows the same rules: engine present only for exactly
                        // "1", enabled unless TemporaryDisabled reads as true.
                        AVG.HasFirewallEngine = enabledMatch.Groups[1].Value == "1";
                        AVG.FirewallEnabled = !disabledMatch.Success || !disabledMatch.Groups[1].Value.ToBool();
                    }
                    else
                    {
                        Logger.Write("DEBUG", "Firewall file was not found, if service has never been disabled this is expected.");
                        AVG.HasFirewallEngine = true;
                        AVG.FirewallEnabled = true;
                    }
                    //Get AVG version
                    try
                    {
                        // A missing key returns null and the version is skipped; a registry access
                        // error is caught below so the remaining checks still run.
                        RegistryKey key  = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\AVG\Antivirus");
                        if (key != null)
                        {
                            // GetValue yields null when the Version value is absent, so a plain
                            // ToString call here would throw.
                            AVG.AddMetadata("version", "v" + key.GetValue("Version").ToSafeString(), "", false);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Write("WARN", "Unable to get AVG version. " + e.Message);
                    }

                    //Check Update.log
                    Logger.Write("DEBUG", "Getting last update and last run times");
                    string updateLogPath = progDataPath + @"Persistent Data\Antivirus\Logs\Update.log";
                    if (File.Exists(updateLogPath))
                    {
                        FileInfo updateLog = new FileInfo(updateLogPath);
                        // Whole days from the log's last write to midnight today, truncated toward
                        // zero: written two days ago at 10:00 gives 1 day 14 hours, so 1; written
                        // today after midnight gives a small negative span, so 0.
                        AVG.DaysSinceLastUpdate = (DateTime.Today - updateLog.LastWriteTime).Days;
                    }
                    else
                    {
                        Logger.Write("WARN", "Unable to get last update time. Could not find update file");
                        // This false can be overridden later, because GetLastScanTime sets
                        // HasUpdated to true when settings.ini carries a LastUpdate value.
                        AVG.HasUpdated = false;
                    }

                    //Check settings
                    try
                    {
                        // GetLastScanTime also writes metadata and update fields into AVG as a
                        // side effect, and returns DateTime.MinValue when it found no scan time.
                        DateTime lastScan = GetLastScanTime(progDataPath + @"Antivirus\settings.ini");
                        // DateTime.MinValue is the no-scan sentinel; otherwise days count to
                        // midnight today, so a scan yesterday at 23:00 gives a one-hour span and 0
                        // days.
                        if (lastScan != DateTime.MinValue) AVG.DaysSinceLastScan = (DateTime.Today - lastScan).Days;
                        else AVG.HasScanned = false;
                    }
                    catch (Exception e)
                    {
                        Logger.Write("WARN", "Unable to read settings file. " + e.Message);
                        AVG.HasScanned = false;
                    }

                    //Check chest/index.xml
                    Logger.Write("DEBUG", "Attempting to get found threats");
                    try
                    {
                        string indexPath = progDataPath + @"Antivirus\chest\index.xml";
                        if (File.Exists(indexPath))
                        {
                            ThreatObjects.aswObject file = new ThreatObjects.aswObject();
                            XmlSerializer serializer = new XmlSerializer(typeof(ThreatObjects.aswObject));
                            StreamReader reader = new StreamReader(indexPath);
                            // XmlSerializer maps the root aswObject element and its ChestEntry
                            // children onto the ThreatObjects classes; a malformed file throws
                            // here, which the catch below logs before any threat is added.
                            file = (ThreatObjects.aswObject)serializer.Deserialize(reader);
                            if (file.ChestEntry != null)
                            {

                                foreach (ThreatObjects.aswObjectChestEntry thrt in file.ChestEntry)
                                {
                                    // The cutoff is recomputed for each entry, but it is the same
                                    // moment every time: seven days before now.
                                    DateTime weekAgo = DateTime.Now;
                                    weekAgo = weekAgo.AddDays(-7);

                                    // TransferTime is taken as seconds added to the local-time
                                    // value from TimeStamp.GetUnixTime; the same sum serves both
                                    // as the filter input and as DetectionTime.
                                    DateTime epoch = TimeStamp.GetUnixTime();
                                    epoch = epoch.ToLocalTime();
                                    // Only entries later than the cutoff are kept: with now at
                                    // noon, an entry from six days ago is added and one from eight
                                    // days ago is skipped.
                                    if (weekAgo < epoch.AddSeconds(thrt.TransferTime))
                                    {
                                        // FileName joins folder and file name with a backslash; a
                                        // null part becomes empty text in the string
                                        // concatenation.
                                        Antivirus.Threat threat = new Antivirus.Threat()
                                        {
                                            FileName = thrt.OrigFolder + @"\" + thrt.OrigFileName,
                                            Name = thrt.Virus,
                                            DetectionTime = epoch.AddSeconds(thrt.TransferTime)
                                        };
                                        AVG.Threats.Add(threat);
                                    }
                                }
                            }
                            else
                                Logger.Write("INFO", "No ChestEntry items found. App might have never found a threat");
                        }
                        else
                            Logger.Write("WARN", "Unable to find chest file in the following path: " + indexPath);
                    }
                    catch (Exception e)
                    {
                        Logger.Write("WARN", "Unable to check threats found. " + e.Message);
                    }
                }
                else
                {
                    //Service hasn't been found, so it's not installed
                    Logger.Write("INFO", "AVG service was not found. Exiting 25 (hidden)");
                    // Exit code 25 and FailedToRun are set together here, while CheckServices uses
                    // code 2 for an installed service that is not running.
                    AVG.ExitCode = 25;
                    AVG.Summary = "AVG Service not installed on system";
                    AVG.FailedToRun = true;
                }

            }
            catch (Exception e)
            {
                // Any exception not handled by an inner step lands here; the error is logged and
                // Exit below still runs.
                Logger.Write("ERROR", AVG.DefaultTraceback(e));
                AVG.FailedToRun = true;
            }
            // Reached on every path, so the fields set before an error are still reported.
            AVG.Exit();
        }

        /// <summary>
        /// Sets the not-running summary and exit code 2 only when neither status falls to the
        /// default branch and neither stopped service is within the delay; Paused and a null
        /// status never set the flag.
        /// </summary>
        private static void CheckServices(ServiceControllerStatus? serviceAs, ServiceControllerStatus? serviceAa)
        {
            // Becomes true when either service is in any state other than null, Paused or Stopped,
            // such as Running or StartPending, or is Stopped but passes Common.ServiceWithinDelay.
            bool allServicesNotRunning = false;

            switch (serviceAs)
            {
                case null:
                    break;
                case ServiceControllerStatus.Paused:
                    break;
                case ServiceControllerStatus.Stopped:
                    if (Common.ServiceWithinDelay(SERVICE_NAME_BUSINESS)) allServicesNotRunning = true;
                    break;
                default:
                    allServicesNotRunning = true;
                    break;
            }

            switch (serviceAa)
            {
                case null:
                    break;
                case ServiceControllerStatus.Paused:
                    break;
                case ServiceControllerStatus.Stopped:
                    if (Common.ServiceWithinDelay(SERVICE_NAME_INTERNET)) allServicesNotRunning = true;
                    break;
                default:
                    allServicesNotRunning = true;
                    break;
            }
            // Example: business service Stopped outside the delay and internet service null leave
            // the flag false, so the summary and code 2 are set; one Running service is enough to
            // skip them.
            if (!allServicesNotRunning)
            {
                AVG.Summary = "AVG service is currently not running";
                AVG.ExitCode = 2;
            }
        }

        /// <summary>
        /// Returns the latest of up to four scan times found in settings.ini, or DateTime.MinValue
        /// if none; it also adds metadata and update fields to AVG, and on error it logs and
        /// returns the latest time found so far.
        /// </summary>
        private static DateTime GetLastScanTime(string filePath)
        {
            DateTime lastScan = DateTime.MinValue;
            try
            {
                string[] settingsFile = File.ReadAllLines(filePath);
                // Collects every line of the file exactly once, so the regexes further down search
                // the whole file, not just the two sections.
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < settingsFile.Length; i++)
                {
                    sb.AppendLine(settingsFile[i]);
                    if (settingsFile[i].Contains("[SoftwareHealth]"))
                    {
                        //Read the section up to the next header
                        int j = i + 1;
                        // A section ends at the first line containing either bracket, or at the
                        // end of the file.
                        for (; j < settingsFile.Length && !settingsFile[j].Contains("[") && !settingsFile[j].Contains("]"); j++)
                        {
                            sb.AppendLine(settingsFile[j]);
                            // Contains also matches keys such as LastScanTime; every matching line
                            // is parsed and only the latest value is kept.
                            if (settingsFile[j].Contains("LastScan"))
                            {
                                // Takes the text after the first '='; a matching line with no '='
                                // throws IndexOutOfRangeException, which ends all parsing through
                                // the catch below.
                                DateTime tmpLastScan = TimeStamp.UnixTimeStampToDateTime(settingsFile[j].Split('=')[1]);
                                Logger.Write("DEBUG", "Found SoftwareHealth scan on: " + tmpLastScan);
                                if (lastScan < tmpLastScan) lastScan = tmpLastScan;
                            }
                        }
                        // Moves i to the line before the next header so the outer i++ lands on it:
                        // for [SoftwareHealth], LastScan=…, [SmartScan], the inner loop stops at j
                        // = 2, i becomes 1, and the SmartScan header is still handled without
                        // re-appending lines.
                        i = j - 1;
                    }
                    else if (settingsFile[i].Contains("[SmartScan]"))
                    {
                        //Read the section up to the next header
                        int j = i + 1;
                        for (; j < settingsFile.Length && !settingsFile[j].Contains("[") && !settingsFile[j].Contains("]"); j++)
                        {
                            sb.AppendLine(settingsFile[j]);
                            // The SmartScan section stores its time under LastRun rather than
                            // LastScan.
                            if (settingsFile[j].Contains("LastRun"))
                            {
                                DateTime tmpLastScan = TimeStamp.UnixTimeStampToDateTime(settingsFile[j].Split('=')[1]);
                                Logger.Write("DEBUG", "Found SmartScan scan on: " + tmpLastScan);
                                if (lastScan < tmpLastScan) lastScan = tmpLastScan;
                            }
                        }
                        i = j - 1;
                    }
                }
                Regex quickScanStartupReg = new Regex("LaunchQuickScanAtStartup=(\\d+)");
                Regex lastScanReg = new Regex("LastScanTime=(\\d+)");
                Regex updateReg = new Regex("ProgramUpdate=(\\w+)");
                Regex lastUpdateReg = new Regex("LastUpdate=(\\d+)");
                Match quickScanStartupMatch = quickScanStartupReg.Match(sb.ToString());
                Match lastScanMatch = lastScanReg.Match(sb.ToString());
                Match updateMatch = updateReg.Match(sb.ToString());
                Match lastUpdateMatch = lastUpdateReg.Match(sb.ToString());
                if (quickScanStartupMatch.Success)
                {
                    bool quickScan = quickScanStartupMatch.Groups[1].Value.ToBool();
                    AVG.AddMetadata("boot_time_scan", quickScan, "boolean", false);
                    if (quickScan)
                    {
                        // When startup quick scans are enabled, the time from
                        // Settings.LastRunDateTime counts as one more scan candidate.
                        DateTime tmpLastScan = Settings.LastRunDateTime;
                        Logger.Write("DEBUG", "Found BootTime scan on: " + tmpLastScan);
                        if (lastScan < tmpLastScan) lastScan = tmpLastScan;
                    }
                }
                if (lastScanMatch.Success)
                {
                    // The capture holds digits only, so double.Parse sees no sign or separator; a
                    // value too large makes AddSeconds throw, which the catch below logs.
                    double tm = double.Parse(lastScanMatch.Groups[1].Value);
                    DateTime allScan = TimeStamp.GetUnixTime();
                    allScan = allScan.AddSeconds(tm);
                    DateTime tmpLastScan = allScan.ToLocalTime();
                    Logger.Write("DEBUG", "Found generic scan on: " + tmpLastScan);
                    if (lastScan < tmpLastScan) lastScan = tmpLastScan;
                }
                if (updateMatch.Success)
                {
                    // \w+ keeps letters, digits and underscores, so the metadata holds the raw
                    // setting word as found.
                    AVG.AddMetadata("auto_update_settings", updateMatch.Groups[1].Value, "", false);
                }
                if (lastUpdateMatch.Success)
                {
                    Logger.Write("DEBUG", "Found last update time in settings.ini file: " + lastUpdateMatch.Groups[1].Value);
                    // Setting HasUpdated here overrides the false that Main sets when Update.log
                    // is missing.
                    AVG.HasUpdated = true;
                    DateTime tmpLastScan = TimeStamp.UnixTimeStampToDateTime(lastUpdateMatch.Groups[1].Value);
                    // Measured from DateTime.Now, and the larger day count wins: if Update.log
                    // gave 1 day and LastUpdate is 4 days back, DaysSinceLastUpdate becomes 4.
                    int daysSinceLastUpdate = (DateTime.Now - tmpLastScan).Days;
                    if (AVG.DaysSinceLastUpdate < daysSinceLastUpdate) AVG.DaysSinceLastUpdate = daysSinceLastUpdate;
                }
            }
            catch (Exception e)
            {
                Logger.Write("ERROR", "Error while trying to get last scan time: " + e.Message);
            }
            return lastScan;
        }
    }
}
