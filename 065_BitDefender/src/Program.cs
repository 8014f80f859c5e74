/*
 * Health-check plugin that reports on BitDefender. Main checks the service state, finds the newest
 * data folder, and reads its .data JSON for the antivirus, antimalware and firewall flags. It then
 * lets a registry value override the antimalware flag and derives days since the last update from
 * a log file's write time. GetLastRun finds the newest scan log and uses GetAttributes and
 * PathsAndThreatsScanned to build last-scan metadata and threats. Every method writes into one
 * static Antivirus object, which Main hands to Exit at the end, even after a caught exception.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using PluginHelper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;

namespace BitDefender
{
    class Program
    {
        /// <summary>
        /// Shared report object: Main and all helper methods set its fields, threats and metadata,
        /// and it is handed to Exit only at the end of Main.
        /// </summary>
        private static Antivirus BitDefender = new Antivirus() { emptySummary = "No issues found with BitDefender", Name = "BitDefender",
            HasAntivirusEngine = true, HasAntimalwareEngine = true, HasFirewallEngine = true}; // This variable assigns default values to the plugin file.
        private static string SERVICE_NAME = "vsservp";
        /// <summary>
        /// Base folder under the common application data folder; the data, DTrace and logs paths
        /// are all built from it.
        /// </summary>
        private static string BITDEFENDER_APPDATA_PATH = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\BitDefender";

        // This Main Method will run with an error catch-all.
        static void Main(string[] args)
        {
            try // If anything unexpected or unhandled causes an exception, it will be caught here and the plugin will exit with error code 1
            {
                ServiceControllerStatus? serviceStatus = PluginHelper.Common.GetServiceInfo(SERVICE_NAME);

                // Check if the service exists. Report on what is found wherever possible for different cases
                if(serviceStatus.HasValue) // If the service doesn't exist, .GetServiceInfo() will return null
                {
                    Logger.Write(LogLabel.DEBUG, "BitDefender found. Reporting.");
                    // Check if the BitDefender service is Paused, Running, or Stopped

                    // Switch for each possible state. Any 'Running' state just moves on, anything else should error and note that the Bitdefender service is stopped
                    if (serviceStatus.HasValue)
                    {
                        // Running and every other status fall to default and change nothing.
                        // Stopped or paused only set the summary and exit code; the folder checks
                        // below still run, and a later folder failure can overwrite those values.
                        switch (serviceStatus.GetValueOrDefault())
                        {
                            case ServiceControllerStatus.Stopped:
                                // When Common.ServiceWithinDelay returns true for this service,
                                // the stopped case reports exit code 20 instead of 2.
                                if(Common.ServiceWithinDelay(SERVICE_NAME))
                                {
                                    BitDefender.Summary = "BitDefender service is currently stopped but set to automatically start on a delay";
                                    BitDefender.ExitCode = 20;
                                }
                                else
                                {
                                    BitDefender.Summary = "BitDefender service is currently stopped";
                                    BitDefender.ExitCode = 2;
                                }
                                break;

                            case ServiceControllerStatus.Paused:
                                BitDefender.Summary = "BitDefender service is currently paused";
                                BitDefender.ExitCode = 2;
                                break;
                            default:
                                break;
                        }
                    }

                    // BitDefender checks

                    // Confirm an expected BitDefender folder exists, and if it doesn't exit early
                    string parentBitdefenderDataFolder = BITDEFENDER_APPDATA_PATH + @"\Desktop\.settings\data";
                    // Without this folder none of the settings, registry, scan or update checks
                    // run.
                    if(Directory.Exists(parentBitdefenderDataFolder))
                    {
                        // this code gets the most recent folder by write timestamp, which is usually the only folder in the directory set
                        // unless it is a new version of BitDefender
                        DirectoryInfo parentBitDefenderDataDirectory = new DirectoryInfo(parentBitdefenderDataFolder);

                        DirectoryInfo[] dataDirectories = parentBitDefenderDataDirectory.GetDirectories();
                        if (dataDirectories.Length != 0)
                        {
                            // Picks the newest subfolder by LastWriteTime, skipping any whose name
                            // contains the all-zero GUID text, and appends the .data file name. If
                            // every subfolder is filtered out, First throws and the outer catch
                            // marks the run failed.
                            string bitDefenderSettingsFile =
                                (from e in dataDirectories
                                 where !e.Name.Contains("00000000-0000-0000-0000-000000000000")
                                 orderby e.LastWriteTime descending
                                 select e).First().FullName + @"\.data";
                            // read the .data file of the latest modified folder

                            if (File.Exists(bitDefenderSettingsFile))
                            {
                                string rawSettings = File.ReadAllText(bitDefenderSettingsFile);

                                // The chained reads below need the root settings, each section and
                                // its inner settings to exist; a missing level throws a
                                // NullReferenceException that the outer catch turns into
                                // FailedToRun.
                                BitDefenderDataFile settings = JsonConvert.DeserializeObject<BitDefenderDataFile>(rawSettings);

                                // Searched in the raw text because the typed classes have no
                                // member for product-version; only the digits and dots after the
                                // key are captured, and "v" is prefixed.
                                Regex r = new Regex("product-version\": \"([\\d.]+)");
                                Match m = r.Match(rawSettings);
                                if (m.Success)
                                {
                                    BitDefender.AddMetadata("version", "v" + m.Groups[1].Value);
                                }

                                // Config checks for Antivirus, Firewall, and Antimalware
                                BitDefender.AntivirusEnabled = settings.settings.VShield.Settings.Enabled;
                                // Provisional: the registry value read below replaces this
                                // whenever it is present and non-blank.
                                BitDefender.AntimalwareEnabled = settings.settings.RansomwareProtection.Settings.Enabled;
                                BitDefender.FirewallEnabled = settings.settings.Firewall.Settings.Enabled;
                            }
                            else
                            {
                                Logger.Write(LogLabel.WARN, "Unexpected error when checking for settingsFile. File did not exist");
                                // Execution continues, so the registry, scan and update checks
                                // still run without the settings-file flags.
                                BitDefender.FailedToRun = true;
                            }

                            // get registry misc
                            RegistryKey HKLM_BITDEFENDER_ROOT = Registry.LocalMachine.OpenSubKey("SOFTWARE\\BitDefender");
                            if (HKLM_BITDEFENDER_ROOT != null)
                            {
                                // RegistryKey.GetValue returns null for a missing value; a blank
                                // result keeps the settings-file antimalware flag, so the registry
                                // only wins when it has content.
                                string localKey = HKLM_BITDEFENDER_ROOT.GetValue("amsistat").ToSafeString();
                                if (!string.IsNullOrWhiteSpace(localKey))
                                {
                                    BitDefender.AntimalwareEnabled = localKey.ToBool();
                                }
                            }
                            else
                            {
                                Logger.Write(LogLabel.WARN, "Unable to use registry key for Antimalware enabled check, using settings file results");
                            }

                            #region GetLatestRunInformation
                            Logger.Write(LogLabel.DEBUG, "Checking for last run and threats");

                            // GetLastRun catches its own exceptions, so a scan-log failure marks
                            // FailedToRun but does not skip the update check below.
                            GetLastRun();
                            #endregion GetLatestRunInformation

                            #region GetDaysSignaturesUpdated
                            string lastUpdatedFile = BITDEFENDER_APPDATA_PATH + @"\DTrace\version.log"; // version.log is written most often therefore is the best most up to date file for getting last write time

                            if (File.Exists(lastUpdatedFile))
                            {
                                // DateTime.Today is midnight and Days truncates: a file last
                                // written yesterday at 10:00 gives 14 hours and reports 0, and one
                                // written earlier today gives a negative fraction that also
                                // truncates to 0.
                                BitDefender.DaysSinceLastUpdate = (DateTime.Today - new FileInfo(lastUpdatedFile).LastWriteTime).Days;
                            }
                            else
                            {
                                // DaysSinceLastUpdate is left unset in this case.
                                BitDefender.HasUpdated = false;
                            }
                            #endregion GetDaysSignaturesUpdated
                        }
                        else
                        {
                            Logger.Write(LogLabel.INFO, "Crucial expected folder not found, no user folders found in BitDefender data file");
                            BitDefender.ExitCode = 25;
                            BitDefender.Summary =
                                "Crucial expected folder not found, no user folders found in BitDefender data file";
                            BitDefender.FailedToRun = true;
                        }
                    }
                    else
                    {
                        Logger.Write(LogLabel.INFO, "Crucial parent folder not found, is this a different version of BitDefender? (Not 'Total Security 2018')");
                        BitDefender.ExitCode = 25;
                        BitDefender.Summary =
                            "Crucial parent folder not found, is this a different version of BitDefender? (Not 'Total Security 2018')";
                        BitDefender.FailedToRun = true;
                    }

                }
                else
                {
                    Logger.Write(LogLabel.INFO, "BitDefender service was not found. Exiting 25 (hidden)");
                    BitDefender.ExitCode = 25;
                    BitDefender.Summary = "BitDefender Service not installed on system";
                    BitDefender.FailedToRun = true;
                }
            }

            catch (Exception e) // Catch all to exit and be reported as error, as well as help debug the plugin
            {
                // Reached from any exception in the checks above; the report keeps whatever fields
                // were already set.
                Logger.Write(LogLabel.ERROR, BitDefender.DefaultTraceback(e));
                BitDefender.FailedToRun = true;
            }
            // Runs on every path: after success, after a handled failure, or after a caught
            // exception.
            BitDefender.Exit();
        }

        // Get info of last scan
        public static void GetLastRun()
        {
            // Any exception, such as GetDirectories throwing for a missing Logs folder, is logged
            // and marks the run failed without stopping Main.
            try
            {
                // Get logs path and find the newest file for the latest scan
                DirectoryInfo logsDirectory = new DirectoryInfo(BITDEFENDER_APPDATA_PATH + @"\Desktop\Profiles\Logs");

                // Seeded with an empty path and DateTime.MinValue, so the first real file always
                // replaces it and a blank path afterwards means no file was found.
                Tuple<string, DateTime> latestFile = new Tuple<string, DateTime>("", DateTime.MinValue);

                // Only files exactly two folder levels below Logs are considered; files directly
                // in Logs or in its first-level folders are ignored.
                foreach (DirectoryInfo firstSubDirectory in logsDirectory.GetDirectories())
                {
                    foreach(DirectoryInfo SecondSubDirectory in firstSubDirectory.GetDirectories())
                    {
                        // A second-level folder with no files gives null and is skipped.
                        FileInfo lastFileInfo = (from f in SecondSubDirectory.GetFiles()
                         orderby f.LastWriteTime descending
                         select f).FirstOrDefault();
                        // Strictly newer only, so when write times are equal the first file found
                        // keeps the slot.
                        if (lastFileInfo != null && lastFileInfo.LastWriteTime > latestFile.Item2)
                        {
                            latestFile = new Tuple<string, DateTime>(lastFileInfo.FullName, lastFileInfo.LastWriteTime); // Set as new file with last write
                        }
                    }
                }

                // If a latest scan file is found, read it, if not fall back and guess that BitDefender did not scan yet
                if (!string.IsNullOrWhiteSpace(latestFile.Item1) && File.Exists(latestFile.Item1))
                {
                    // Read contents of latest file as lines
                    string[] fileAsLine = File.ReadAllLines(latestFile.Item1);

                    // StringBuilder then appends the lines into one "fileAsString" variable
                    StringBuilder fileAsString = new StringBuilder();
                    // Lines are joined with no separator, so the single-string regexes below see
                    // the whole log as one line; PathsAndThreatsScanned still gets the original
                    // line array because it works on tag lines.
                    foreach (string line in fileAsLine)
                    {
                        fileAsString.Append(line);
                    }
                    // adding data to the metadata object used for reporting

                    BitDefender.HasScanned = true;
                    BitDefender.DaysSinceLastScan = (DateTime.Today - latestFile.Item2).Days;

                    // The metadata entry is named after the log's write time and is filled with
                    // children before it is added to the report.
                    Plugin.Metadata lastScan = new Plugin.Metadata()
                    {
                        name = latestFile.Item2.ToStandardString(true),
                        datatype = "array",
                    };

                    lastScan.AddChildren("enabled_attributes", GetAttributes(fileAsString.ToString()));

                    // Only the first match of each pattern in the joined text is used.
                    Regex durationPattern = new Regex("duration=\"(\\d+)\""); // duration of scan
                    Regex quickScanPattern = new Regex("quickScan=\"(\\d+)\""); // quick scan, if is then 1, if not 0

                    Match mDuration = durationPattern.Match(fileAsString.ToString());
                    Match mQuickScan = quickScanPattern.Match(fileAsString.ToString());

                    if (mDuration.Success)
                    {
                        lastScan.AddChildren("duration_of_scan", Common.ConvertSecondsToReadableTime(mDuration.Groups[1].Value, true));
                    }

                    if (mQuickScan.Success)
                    {
                        // scan_is_quickscan
                        lastScan.AddChildren("scan_is_quickscan", mQuickScan.Groups[1].Value.ToBool(), "boolean");
                    }

                    // Also adds any detected threats to the report as a side effect, each stamped
                    // with this log's write time.
                    lastScan.AddChildren("paths_scanned", PathsAndThreatsScanned(fileAsLine, latestFile.Item2));

                    BitDefender.metadata.Add(lastScan);
                }

                else
                {
                    Logger.Write(LogLabel.WARN, "Not able to find a first scan, BitDefender scan on install might have been skipped or logs are not being written");
                    BitDefender.HasScanned = false;
                }


            }
            catch (Exception e)
            {
                Logger.Write(LogLabel.ERROR, "Error getting last run. Plugin will report as failed to run. Error: " + e.Message);
                BitDefender.FailedToRun = true;
            }
        }

        /// <summary>
        /// Builds the list of enabled scan options from flags such as scanAdware="1" in the joined
        /// log text. Each flag is checked once, in a fixed order, and its display name is added
        /// only when the captured digit converts to true. On an exception the error is logged and
        /// the list gathered so far is still returned.
        /// </summary>
        public static string GetAttributes(string fullFileAsLine)
        {
            List<string> attributes = new List<string>();
            try
            { 
            // Each pattern captures exactly one digit followed by a quote, so a multi-digit value
            // does not match.
            Regex adwarePattern = new Regex("scanAdware=\"(\\d)\"");
            Regex spywarePattern = new Regex("scanSpyware=\"(\\d)\"");
            Regex applicationsPattern = new Regex("scanApplications=\"(\\d)\"");
            Regex keyloggersPattern = new Regex("scanKeyloggers=\"(\\d)\"");
            Regex filesPattern = new Regex("scanFiles=\"(\\d)\"");
            Regex emailsPattern = new Regex("scanEmails=\"(\\d)\"");
            Regex rootkitsPattern = new Regex("scanRootkits=\"(\\d)\"");
            Regex bootPattern = new Regex("scanBoot=\"(\\d)\"");
            Regex memoryPattern = new Regex("scanMemory=\"(\\d)\"");
            Regex registryPattern = new Regex("scanRegistry=\"(\\d)\"");
            Regex cookiesPattern = new Regex("scanCookies=\"(\\d)\"");

            Match adwareMatch = adwarePattern.Match(fullFileAsLine);
            Match spywareMatch = spywarePattern.Match(fullFileAsLine);
            Match applicationsMatch = applicationsPattern.Match(fullFileAsLine);
            Match keyloggersMatch = keyloggersPattern.Match(fullFileAsLine);
            Match filesMatch = filesPattern.Match(fullFileAsLine);
            Match emailsMatch = emailsPattern.Match(fullFileAsLine);
            Match rootkitsMatch = rootkitsPattern.Match(fullFileAsLine);
            Match bootMatch = bootPattern.Match(fullFileAsLine);
            Match memoryMatch = memoryPattern.Match(fullFileAsLine);
            Match registryMatch = registryPattern.Match(fullFileAsLine);
            Match cookiesMatch = cookiesPattern.Match(fullFileAsLine);

            if (adwareMatch.Success && adwareMatch.Groups[1].Value.ToBool())
            {
                attributes.Add("Adware");
            }
            if (spywareMatch.Success && spywareMatch.Groups[1].Value.ToBool())
            {
                attributes.Add("Spyware");
            }
            if (applicationsMatch.Success && applicationsMatch.Groups[1].Value.ToBool())
            {
                attributes.Add("Application");
            }
            if (keyloggersMatch.Success && keyloggersMatch.Groups[1].Value.ToBool())
            {
                attributes.Add("Key Logger");
            }
            if (filesMatch.Success && filesMatch.Groups[1].Value.ToBool())
            {
                attributes.Add("Files");
            }
            if (emailsMatch.Success && emailsMatch.Groups[1].Value.ToBool())
            {
                attributes.Add("Email");
            }
            if (rootkitsMatch.Success && rootkitsMatch.Groups[1].Value.ToBool())
            {
                attributes.Add("Root Kit");
            }
            if (bootMatch.Success && bootMatch.Groups[1].Value.ToBool())
            {
                attributes.Add("Boot");
            }
            if (memoryMatch.Success && memoryMatch.Groups[1].Value.ToBool())
            {
                attributes.Add("Memory");
            }
            if (registryMatch.Success && registryMatch.Groups[1].Value.ToBool())
            {
                attributes.Add("Registry");
            }
            if (cookiesMatch.Success && cookiesMatch.Groups[1].Value.ToBool())
            {
                attributes.Add("Cookies");
            }
            }
            catch (Exception e)
            {
                Logger.Write(LogLabel.ERROR, "Error while trying to get attributes of scan: " + e.Message);
            }
            return attributes.ToMetadataList();
        }

        /// <summary>
        /// Walks the log lines with a single index. Lines containing &lt;ScanPaths&gt; or
        /// &lt;ResolvedDetails&gt; open blocks that run until their closing tag lines. It returns
        /// the scanned paths and records each matched threat on the shared report.
        /// </summary>
        public static string PathsAndThreatsScanned(string[] fileAsLines, DateTime runTime)
        {
            List<string> pathsAndThreats = new List<string>();
            // Captures the text between the first > and the next <, so <Path>C:\Data</Path> yields
            // C:\Data.
            Regex scanPathPattern = new Regex(">([^<]+)<");
            // Needs path="..." before threatName="..." on the same line; group 1 becomes the file
            // name and group 2 the threat name.
            Regex threatsPattern = new Regex("<.*path=\"([^ \"]+)\".* threatName=\"([^\\\"]+)");
            try
            {
                for (int i = 0; i < fileAsLines.Length; i++)
                {
                    if (fileAsLines[i].Contains("<ScanPaths>"))
                    {
                        // Steps past the opening tag line, so any text on that line is not
                        // collected.
                        i++;
                        // Stops on the closing tag line, which the outer loop's increment then
                        // skips; if no closing tag appears, the index runs to the end and the
                        // outer loop ends too.
                        while (i < fileAsLines.Length && !fileAsLines[i].Contains("</ScanPaths>"))
                        {
                            Match m = scanPathPattern.Match(fileAsLines[i]);

                            if (m.Success)
                            {
                                pathsAndThreats.Add(m.Groups[1].Value);
                            }
                            i++;
                        }
                    }
                    else if (fileAsLines[i].Contains("<ResolvedDetails>"))
                    {
                        i++;
                        while (i < fileAsLines.Length && !fileAsLines[i].Contains("</ResolvedDetails>"))
                        {
                            Match m = threatsPattern.Match(fileAsLines[i]);

                            if (m.Success)
                            {
                                // DetectionTime is the log file's write time passed in by
                                // GetLastRun, so every threat from one log gets the same time.
                                BitDefender.Threats.Add(new Antivirus.Threat()
                                {
                                    Name = m.Groups[2].Value,
                                    FileName = m.Groups[1].Value,
                                    DetectionTime = runTime
                                });
                            }
                            i++;
                        }
                    }
                }

            }
            catch (Exception e)
            {
                Logger.Write(LogLabel.ERROR, "Error while trying to get paths scanned and threats found: " + e.Message);
            }
            // Returned even after an exception, holding whatever paths were gathered before it.
            return pathsAndThreats.ToMetadataList();
        }
    }
}
