/*
 * Reports the state of a Webroot install found through the WRSVC service. Main reads status values
 * from the HKLM SOFTWARE\WRData\Status registry key into one static Antivirus report.
 * WebRootScanList then pulls scan results and recent threats from WRLog.log under the common
 * application data folder, and Main ends by calling Exit on the report after any exception has
 * been logged. The log is read incrementally: a PreviousRuns record, kept as JSON through Settings
 * under webroot/previousRun, holds the text of the last two scan lines already reported.
 * FillPreviousRunsInfo makes a first pass over the open log to find those lines and decide whether
 * newer scans exist. GetScans then rereads the same stream from the chosen line. Each check in
 * Main writes ExitCode and Summary directly, so when several fire, the one run last is what gets
 * reported.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using PluginHelper;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace WebRoot
{
    /// <summary>
    /// Holds one shared report object that the checks in Main fill in before it is emitted once by
    /// Exit.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Starts with every engine marked present and enabled. The registry checks in Main can
        /// only turn the enabled flags off, never on, so a missing or non-zero value leaves that
        /// protection reported as on.
        /// </summary>
        static Antivirus webroot = new Antivirus()
        {
            emptySummary = "No issues found with WebRoot",
            Name = "Webroot",
            HasAntivirusEngine = true,
            AntivirusEnabled = true,
            HasAntimalwareEngine = true,
            AntimalwareEnabled = true,
            HasFirewallEngine = true,
            FirewallEnabled = true
        };

        /// <summary>
        /// The service looked up first. Its presence decides whether anything else is read, and the
        /// name is also passed to ServiceWithinDelay in the stopped case.
        /// </summary>
        private static string SERVICE_NAME = "WRSVC";

        static void Main(string[] args)
        {
            try
            {
                //Make sure the webroot service is on this computer
                //If does not exist, "hide" and exit

                DateTime unixTime = TimeStamp.GetUnixTime();
                // A null status is treated as the service being absent, which leads to the code-25
                // branch at the end with no registry or log reading.
                ServiceControllerStatus? webrootServiceStatus = Common.GetServiceInfo(SERVICE_NAME);

                if (webrootServiceStatus != null)
                {
                    //It exists
                    Logger.Write("INFO", "Webroot service found. Reporting");
                    // OpenSubKey with one argument opens read-only. A null key sends the run to
                    // the FailedToRun branch below, even though the service exists.
                    RegistryKey webrootKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WRData\Status");
                    string webrootValue = null;
                    if (webrootKey != null)
                    {
                        // Only Stopped and Paused set a summary here. Running, and any other
                        // status such as a pending start or stop, falls through and leaves the
                        // later checks to decide.
                        switch (webrootServiceStatus)
                        {
                            case ServiceControllerStatus.Running:
                                break;
                            case ServiceControllerStatus.Stopped:
                                // A stopped service that ServiceWithinDelay accepts gets code 20
                                // and the delayed-start summary instead of code 2.
                                if (Common.ServiceWithinDelay(SERVICE_NAME))
                                {
                                    webroot.Summary = "Webroot service is currently stopped but set to automatically start on a delay";
                                    webroot.ExitCode = 20;
                                }
                                else
                                {
                                    webroot.Summary = "Webroot service is currently stopped";
                                    webroot.ExitCode = 2;
                                }
                                break;
                            case ServiceControllerStatus.Paused:
                                webroot.Summary = "Webroot service is currently paused";
                                webroot.ExitCode = 2;
                                break;
                        }

                        //Add version
                        webrootValue = webrootKey.GetValue("Version").ToSafeString();
                        // Blank or whitespace values add no version entry. Otherwise the text is
                        // stored with a lowercase v in front.
                        if (!string.IsNullOrWhiteSpace(webrootValue))
                        {
                            webroot.AddMetadata("version", "v" + webrootValue);
                        }

                        //Add expiration_date
                        webrootValue = webrootKey.GetValue("ExpirationDate").ToSafeString();
                        if (!string.IsNullOrWhiteSpace(webrootValue))
                        {
                            // TryParse leaves unixExpiration at 0 when the text is not an unsigned
                            // 32-bit number (negative, fractional or too large). The zero check
                            // below then skips it, so a bad value acts like no value.
                            UInt32.TryParse(webrootValue, out UInt32 unixExpiration);
                            if (unixExpiration != 0)
                            {
                                // The stored number is counted as seconds added to the base time
                                // from TimeStamp.GetUnixTime, then passed through ToLocalTime
                                // before being compared with today's local date.
                                DateTime Expiration = unixTime.AddSeconds(unixExpiration).ToLocalTime();
                                webroot.AddMetadata("expiration_date", Expiration.ToStandardString(true));
                                // Fires when expiry minus seven days falls before today's
                                // midnight. With expiry three days away, that is four days ago, so
                                // this fires and the inner test picks the week warning; a past
                                // expiry picks the expired text. Expiry seven days away at 10:00
                                // gives today at 10:00, which is not before midnight, so nothing
                                // is flagged.
                                if (Expiration.AddDays(-7) < DateTime.Today)
                                {
                                    webroot.ExitCode = 2;
                                    webroot.Summary = (Expiration < DateTime.Today) ? "Webroot has expired!" : "Webroot is expiring within a week";
                                }
                            }
                        }

                        //Check to make sure schedules are enabled
                        webrootValue = webrootKey.GetValue("ScheduledScansEnabled").ToSafeString();
                        if (!string.IsNullOrWhiteSpace(webrootValue))
                        {
                            // Only the exact text 0 counts as disabled, with no trimming, unlike
                            // the three protection checks below. When it fires it replaces any
                            // summary and code set by the service or expiry checks.
                            if (webrootValue == "0")
                            {
                                webroot.ExitCode = 20;
                                webroot.Summary = "Webroot scans are not scheduled";
                            }
                        }

                        //Parse when the last quick scan was completed
                        webrootValue = webrootKey.GetValue("LastScan").ToSafeString();
                        // A blank LastScan marks the product as never having scanned. A value that
                        // parses to 0, or fails to parse, leaves both HasScanned and
                        // DaysSinceLastScan untouched.
                        if (!string.IsNullOrWhiteSpace(webrootValue))
                        {
                            UInt32.TryParse(webrootValue, out UInt32 lastScan);
                            if (lastScan != 0)
                            {
                                // Whole days between today's midnight and the local scan time,
                                // truncated by TimeSpan.Days. A scan yesterday at 15:00 gives 9
                                // hours, so 0. A scan two days ago at 10:00 gives 1 day 14 hours,
                                // so 1. A scan earlier today gives a negative span under a day,
                                // also 0.
                                webroot.DaysSinceLastScan = (DateTime.Today - unixTime.AddSeconds(lastScan).ToLocalTime()).Days;
                            }
                        }
                        else
                        {
                            webroot.HasScanned = false;
                        }

                        //Parse when the last update found
                        webrootValue = webrootKey.GetValue("UpdateTime").ToSafeString();
                        // Same pattern as LastScan: blank sets HasUpdated to false, while
                        // unparsable or zero text leaves the update fields as they were.
                        if (!string.IsNullOrWhiteSpace(webrootValue))
                        {
                            UInt32.TryParse(webrootValue, out UInt32 lastUpdated);
                            if (lastUpdated != 0)
                            {
                                webroot.DaysSinceLastUpdate = (DateTime.Today - unixTime.AddSeconds(lastUpdated).ToLocalTime()).Days;
                            }
                        }
                        else
                        {
                            webroot.HasUpdated = false;
                        }

                        // Check for protection is off
                        webrootValue = webrootKey.GetValue("ProtectionEnabled").ToSafeString();
                        // The comparison is trimmed, so a value with spaces around 0 also turns
                        // the flag off. Any other value keeps the enabled default from the
                        // initializer.
                        if (!string.IsNullOrWhiteSpace(webrootValue) && webrootValue.Trim() == "0")
                        {
                            webroot.AntivirusEnabled = false;
                        }

                        //Rootkit Checks
                        webrootValue = webrootKey.GetValue("RootkitShieldEnabled").ToSafeString();
                        // RootkitShieldEnabled set to 0 is reported as the antimalware engine
                        // being off.
                        if (!string.IsNullOrWhiteSpace(webrootValue) && webrootValue.Trim() == "0")
                        {
                            webroot.AntimalwareEnabled = false;
                        }

                        //Firewall Checks
                        webrootValue = webrootKey.GetValue("FirewallEnabled").ToSafeString();
                        if (!string.IsNullOrWhiteSpace(webrootValue) && webrootValue.Trim() == "0")
                        {
                            webroot.FirewallEnabled = false;
                        }

                        //Get scans and threats from file
                        var wrscans = new WebRootScanList(true);

                        // With more than five scans since the stored marker, only the last five in
                        // file order are kept, and the summary and code are replaced.
                        if (wrscans.FoundScans.Count > 5)
                        {
                            Logger.Write("DEBUG", "Found more than 5 previous scans. Only reporting on latest 5. Count found: " + wrscans.FoundScans.Count);
                            int foundScanCount = wrscans.FoundScans.Count;
                            List<WebrootScan> newScanList = new List<WebrootScan>();
                            // i runs from 5 down to 1, taking indices Count-5 through Count-1 in
                            // their original order: with 8 scans it copies entries 3, 4, 5, 6 and
                            // 7.
                            for (int i = 5; i > 0; i--)
                            {
                                newScanList.Add(wrscans.FoundScans[wrscans.FoundScans.Count - i]);
                            }
                            wrscans.FoundScans = newScanList;
                            // Uses the count saved before FoundScans was replaced, and overwrites
                            // any summary and code set by the registry checks.
                            webroot.Summary = "Found " + foundScanCount + " scans since last run. Only reporting on latest 5";
                            webroot.ExitCode = 20;
                        }

                        foreach (WebrootScan scan in wrscans.FoundScans)
                        {
                            // Each kept scan becomes a nested metadata entry named by its scan
                            // time. Its three text fields are added as children exactly as they
                            // appeared in the log line.
                            Plugin.Metadata scanMetadata = new Plugin.Metadata()
                            {
                                name = scan.ScanTime.ToStandardString(),
                                datatype = "array"
                            };

                            scanMetadata.AddChildren("files_scanned", scan.FilesScanned);
                            scanMetadata.AddChildren("duration", scan.Duration);
                            scanMetadata.AddChildren("malicious_files_found", scan.MaliciousFiles);
                            webroot.metadata.Add(scanMetadata);
                        }
                        // This list holds only detections newer than seven days, filtered while
                        // the log was parsed.
                        webroot.Threats = wrscans.FoundThreats;
                    }
                    else
                    {
                        // The service exists but the Status key does not, so the run is marked
                        // failed and nothing else is read, including the log.
                        webroot.FailedToRun = true;
                        webroot.Summary = "Webroot service found in this system but necessary keys are missing.";
                        Logger.Write("ERROR", "Unable to get to registry path to read Webroot information. Setting run to failed.");
                        webroot.ExitCode = 25;
                    }
                }
                else
                {
                    //DOESNT EXIST
                    Logger.Write("INFO", "Webroot service not found on system. Exiting hidden (25)");
                    // No registry or log access happens on this path; the report still goes out
                    // through Exit below.
                    webroot.Summary = "Webroot service not found on system.";
                    webroot.ExitCode = 25;
                }
            }
            catch (Exception e)
            {
                // An exception from the checks above is only logged, so fields set before it are
                // still sent by Exit.
                Logger.Write("ERROR", webroot.DefaultTraceback(e));
            }
            webroot.Exit();
        }
    }

    /// <summary>
    /// Collects scan results and threat detections from the Webroot log, starting after the scan
    /// line saved by the previous run. GetScans updates that saved position as a side effect.
    /// </summary>
    public class WebRootScanList
    {

        public List<WebrootScan> FoundScans { get; set; }
        public List<Antivirus.Threat> FoundThreats { get; set; }

        /// <summary>
        /// With run false the lists start empty and the caller must call GetScans itself. Main
        /// passes true, so the log is read during construction.
        /// </summary>
        public WebRootScanList(bool run = true)
        {
            FoundScans = new List<WebrootScan>();
            FoundThreats = new List<Antivirus.Threat>();
            if (run)
            {
                GetScans();
            }
        }

        /// <summary>
        /// Reads the log in two passes over one open stream. FillPreviousRunsInfo finds where the
        /// saved markers sit, then this method skips to the chosen line and parses each later scan
        /// and threat line. The markers are saved back even when nothing changed. An exception in
        /// between skips that save and keeps whatever was added to the lists so far.
        /// </summary>
        public void GetScans()
        {
            //Check to make sure the file exists, then get the data in it.


            string windowsHistoryPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\WRData\WRLog.log";

            // A missing log leaves both lists empty and the saved markers as they were.
            if (File.Exists(windowsHistoryPath))
            {
                try
                {
                    /*Scan Found example
                      <2021-10-15 12:22:40.3748> >>> Scan Results: Files Scanned: 142, Duration: 00:46:10, Malicious Files: 0
                 */

                    /*Threat Found

                        <2022-02-14 20:10:37.8772>      Infection detected: YouTube Video Converter_1.1.151.229994100.exe Executed (C:\Users\Administrator\Desktop\YouTube Video Converter_1.1.151.229994100.exe) [Adware (Android) V (PUP.Optional.YouTubeConverter.PAM)]
                        <2022-02-14 20:09:46.8357>      Infection after remediation: YouTube Video Converter_1.1.151.229994100.exe Executed (C:\Users\Administrator\Desktop\YouTube Video Converter_1.1.151.229994100.exe) [Adware (Android) V (PUP.Optional.YouTubeConverter.PAM)]
                        <2022-02-14 20:09:46.8372>      Infection detected: YouTube Video Converter_1.1.151.229994100.exe (C:\Users\Administrator\Desktop\YouTube Video Converter_1.1.151.229994100.exe) [Adware (Android) V (PUP.Optional.YouTubeConverter.PAM)]
            */

                    PreviousRuns prevRun;

                    try
                    {
                        //get previous runs if exist (get lastLogTime)
                        prevRun = JsonConvert.DeserializeObject<PreviousRuns>(Settings.Load("webroot", "previousRun"));
                        // If deserializing yields null, calling ToString on it throws into the
                        // catch. A missing or empty setting therefore ends with a fresh
                        // PreviousRuns instead of a null reference later on.
                        prevRun.ToString();
                    }
                    catch (Exception e)
                    {
                        //Create new
                        Logger.Write("WARN", "Unable to get last read lines from registry. Normal if this is a first run. Error: " + e.Message);
                        prevRun = new PreviousRuns();
                    }


                    //Dates and index
                    string matchingTextForFound = prevRun.LastKnownRun;
                    int index = 0;
                    string line = "";

                    //Open file
                    using (FileStream logFile = File.Open(windowsHistoryPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        //if prevRun = 0 set new info, else run until prevRun = index
                        bool foundNewScans;

                        // Sets foundNewScans and the two line indices. The indices are JsonIgnore,
                        // so they stay 0 unless this pass finds the matching lines in the current
                        // file.
                        FillPreviousRunsInfo(logFile, ref prevRun, out foundNewScans);

                        Logger.Write("DEBUG", "Got index of previous lines, rereading file to parse info");

                        if (foundNewScans)
                        {
                            //If field with current last time == index read no change
                            Logger.Write("DEBUG", "New lines found since last check.");
                            // New scans: resume right after the last reported scan line, or from
                            // the top when that marker was not found and its index stayed 0.
                            index = prevRun.IndexOfLastRun;
                        }
                        else
                        {
                            //else reparse but just to find the info not to stop the file
                            Logger.Write("DEBUG", "No new lines found since last check. Reusing previous known backup to show latest metadata");
                            // No new scans: resume after the older marker, so the latest scan is
                            // read and reported again. When that marker is absent the index is 0
                            // and the whole file is parsed.
                            index = prevRun.IndexOfPLKR;
                        }


                        //Get in while loop until line = prev Index
                        using (CountingStreamReader sr = new CountingStreamReader(logFile))
                        {
                            // Discards lines until Counter reaches the value recorded in the first
                            // pass just after the marker line was read, so parsing begins after
                            // that line. With index 0 nothing is skipped.
                            while ((!sr.EndOfStream && index > sr.Counter))
                            {
                                sr.ReadLine();
                            }
                            Logger.Write("DEBUG", "Index found. Using: " + sr.Counter);
                            //While not end of file. if line has a scan info add
                            while (!sr.EndOfStream)
                            {
                                line = sr.ReadLine();

                                // Only lines with the detected wording are examined; infection
                                // lines worded otherwise are ignored here.
                                if (line.ContainsIgnoreCase("INFECTION DETECTED:"))
                                {
                                    try
                                    {
                                        // Group 1 is the text before the marker, parsed as the
                                        // detection time. Group 2 is the first space-free token
                                        // after the marker, taken as the file name. Group 3 is the
                                        // text from the last '[' to the final ']', taken as the
                                        // threat name. In the class, space-dash-colon is a range
                                        // from space to colon, which also admits digits, '.', '-',
                                        // '/' and ':'.
                                        var threatRegex = new Regex(@"([\w -:]+)\s+Infection detected: ([^ ]+) .+\[(.+)]");
                                        Match match = threatRegex.Match(line);
                                        if (match.Success)
                                        {
                                            try
                                            {
                                                var threat = new Antivirus.Threat()
                                                {
                                                    FileName = match.Groups[2].Value,
                                                    Name = match.Groups[3].Value,
                                                    DetectionTime = ConvertWebRootTime(match.Groups[1].Value)
                                                };

                                                // Detections older than seven days from now are
                                                // dropped. A time that fails to parse throws into
                                                // the catch below, so that line is logged and
                                                // skipped.
                                                if(threat.DetectionTime > DateTime.Now.AddDays(-7))
                                                {
                                                    FoundThreats.Add(threat);
                                                }
                                                
                                            }
                                            catch (Exception e)
                                            {
                                                Logger.Write("ERROR", "Unable to report on found threat. Error: " + e.Message);
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.Write("ERROR", "Error while trying to read a threat line. Line: \"" + line + "\". Error:" + e.Message);
                                    }
                                }
                                // Not an else, so each line is tested for both markers.
                                if (line.ContainsIgnoreCase("SCAN RESULTS:"))
                                {
                                    try
                                    {
                                        // Set before the regex runs, so the last scan line read
                                        // becomes the new marker even if it does not match the
                                        // pattern.
                                        matchingTextForFound = line;
                                        // Groups are time, files scanned, duration and malicious
                                        // files. The counts stay as text, and the duration part
                                        // may hold only word characters and spaces.
                                        var scanRegex = new Regex(@"([\w -:]+)\s+Scan Results: Files Scanned: (\d+), Duration: ([\w ]+), Malicious Files: (\d+)");
                                        Match match = scanRegex.Match(line);
                                        if (match.Success)
                                        {
                                            var scan = new WebrootScan()
                                            {
                                                ScanTime = ConvertWebRootTime(match.Groups[1].Value),
                                                FilesScanned = match.Groups[2].Value,
                                                Duration = match.Groups[3].Value,
                                                MaliciousFiles = match.Groups[4].Value
                                            };
                                            FoundScans.Add(scan);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.Write("ERROR", "Error while trying to read a scan. Line: \"" + line + "\". Error:" + e.Message);
                                    }
                                }
                            }
                            // The markers shift only when this pass started after a newer scan.
                            // When it reparsed from the older marker, the stored pair is kept, so
                            // runs with no new scans keep starting from the same place. Only the
                            // two marker strings reach Settings.Update, since the indices are
                            // JsonIgnore.
                            if (foundNewScans)
                            {
                                prevRun.UpdateLastKnownRun(matchingTextForFound);
                            }
                            sr.ResetStream();
                        }
                    }

                    //save at the end of the file read to the last lines from after that latest index
                    //Save File
                    Settings.Update("webroot", "previousRun", JsonConvert.SerializeObject(prevRun));
                }
                catch (Exception e)
                {
                    Logger.Write("ERROR", "Error while parsing file: " + e.ToString());
                }

            }
            else
            {
                Logger.Write("WARN", "File could not be parsed as it does not exist. File: " + windowsHistoryPath);
            }
        }

        /// <summary>
        /// First pass over the log: records Counter after each stored marker line and sets
        /// newScansInFile when a scan line follows the last known one. Markers are matched with
        /// case-sensitive Contains, while scan lines are detected ignoring case.
        /// </summary>
        private static void FillPreviousRunsInfo(FileStream historyFile, ref PreviousRuns lastInfo, out bool newScansInFile)
        {
            newScansInFile = false;
            // Each flag stays true only until its marker is seen, so if the same text appears more
            // than once, only the first occurrence sets the index.
            bool foundPLKR = !string.IsNullOrWhiteSpace(lastInfo.PreviousLastKnownRun);
            bool foundLKR = !string.IsNullOrWhiteSpace(lastInfo.LastKnownRun);

            // The same FileStream is read again by the second reader in GetScans, and ResetStream
            // is called on this reader before returning.
            CountingStreamReader sr = new CountingStreamReader(historyFile);
            while (!sr.EndOfStream && !newScansInFile)
            {
                string line = sr.ReadLine();
                // newScansInFile is set at the first scan line after the last known one, whether
                // or not the older marker is still in the log, and the loop stops there. With no
                // marker stored both indices stay 0, so the later pass parses the whole file.
                if (!foundLKR && line.ContainsIgnoreCase("SCAN RESULTS:"))
                {
                    newScansInFile = true;
                }
                // Checked after the scan test, so the marker line itself, seen while foundLKR is
                // still true, does not count as new. With markers A then B in the log followed by
                // scan C, B sets IndexOfLastRun, then C sets newScansInFile and ends the loop.
                if (foundLKR && line.Contains(lastInfo.LastKnownRun))
                {
                    lastInfo.IndexOfLastRun = sr.Counter;
                    foundLKR = false;
                }
                // The older marker is searched for independently. If it lies past the first new
                // scan line it is never reached, because the loop stops there.
                if (foundPLKR && line.Contains(lastInfo.PreviousLastKnownRun))
                {
                    lastInfo.IndexOfPLKR = sr.Counter;
                    foundPLKR = false;
                }
            }
            // A stored last marker that is no longer in the log means the log was rewritten, so
            // every scan in it is new and the later pass parses the whole file.
            if (foundLKR)
            {
                newScansInFile = true;
            }
            sr.ResetStream();
        }

        /// <summary>
        /// Parses the timestamp text from a log line with the en-US culture, so day abbreviations
        /// must be English. Text in any other shape throws FormatException, which both callers
        /// catch per line.
        /// </summary>
        private static DateTime ConvertWebRootTime(string input)
        {
            return DateTime.ParseExact(input.Trim(), "ddd yyyy-MM-dd HH:mm:ss.ffff", new CultureInfo("en-US"));
        }
    }

    /// <summary>
    /// Position record kept between runs: the text of the last two scan lines already reported.
    /// Only the strings are persisted; FillPreviousRunsInfo recomputes the indices in each run.
    /// </summary>
    public class PreviousRuns
    {
        public string LastKnownRun { get; set; }

        [JsonIgnore]
        public int IndexOfLastRun { get; set; }
        public string PreviousLastKnownRun { get; set; }

        [JsonIgnore]
        public int IndexOfPLKR { get; set; }

        /// <summary>
        /// A fresh record has empty markers, which FillPreviousRunsInfo treats as having no stored
        /// position, so the whole log is parsed.
        /// </summary>
        public PreviousRuns()
        {
            LastKnownRun = "";
            IndexOfLastRun = 0;
            PreviousLastKnownRun = "";
            IndexOfPLKR = 0;
        }

        /// <summary>
        /// Shifts the pair: with LastKnownRun A and input B, PreviousLastKnownRun becomes A and
        /// LastKnownRun becomes B. A blank input, or one equal to the current marker, changes
        /// nothing, so a repeat cannot overwrite the older marker.
        /// </summary>
        public void UpdateLastKnownRun(string input)
        {
            if (!string.IsNullOrWhiteSpace(input) && input != LastKnownRun)
            {
                PreviousLastKnownRun = LastKnownRun;
                LastKnownRun = input;
            }
        }
    }

    /// <summary>
    /// One parsed scan-result line; the fields keep the log's text and are copied into metadata
    /// without conversion.
    /// </summary>
    public class WebrootScan
    {
        public DateTime ScanTime { get; set; }
        public string FilesScanned { get; set; }
        public string Duration { get; set; }
        public string MaliciousFiles { get; set; }

        public WebrootScan()
        {
            ScanTime = DateTime.MinValue;
            FilesScanned = "";
            Duration = "";
            MaliciousFiles = "";
        }
    }
}
