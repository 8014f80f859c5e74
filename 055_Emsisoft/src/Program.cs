/*
 * Builds one status report for the Emsisoft product and ends the process with it. Main looks up
 * the a2AntiMalware service and stops early with exit code 25 if it is missing. Otherwise it maps
 * a paused or stopped state to an exit code and reads the product's a2settings.ini to fill in the
 * guard flags, scan and update ages, and license expiry. GetThreats then adds detections from
 * recent scan reports. Every path ends with emsisoft.Exit(), which reports the state gathered in
 * the shared static object.
 */
using PluginHelper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Emsisoft
{
    class Program
    {
        /// <summary>
        /// Shared report state: every step in Main writes into this object, and the single Exit
        /// call at the end reports whatever it holds.
        /// </summary>
        private static Antivirus emsisoft = new Antivirus() { emptySummary = "No issues found with Emsisoft", Name = "Emsisoft", HasAntivirusEngine = true, HasFirewallEngine = true, HasAntimalwareEngine = true };
        /// <summary>
        /// Used both for the status lookup and for the delayed-start check, so the two always refer
        /// to the same service.
        /// </summary>
        static string SERVICE_NAME = "a2AntiMalware";
        static void Main(string[] args)
        {
            try
            {
                var emsisoftService = Common.GetServiceInfo(SERVICE_NAME);

                if (emsisoftService != null)
                {
                    Logger.Write("INFO", "Emisoft service found. Reporting");

                    if (emsisoftService != null)
                    {
                        switch (emsisoftService.Value)
                        {
                            case System.ServiceProcess.ServiceControllerStatus.Paused:
                                emsisoft.ExitCode = 2;
                                emsisoft.Summary = "Emsisoft service was found on this system but is currently paused.";
                                break;
                            case System.ServiceProcess.ServiceControllerStatus.Stopped:
                                // A stopped service still gets code 20 rather than 2 when
                                // Common.ServiceWithinDelay reports a delayed automatic start for
                                // it.
                                if (Common.ServiceWithinDelay(SERVICE_NAME))
                                {
                                    emsisoft.Summary = "Emsisoft service is currently stopped but set to automatically start on a delay";
                                    emsisoft.ExitCode = 20;
                                }
                                else
                                {
                                    emsisoft.ExitCode = 2;
                                    emsisoft.Summary = "Emsisoft service was found on this system but is currently stopped.";
                                }
                                break;
                            default:
                                break;
                        }
                    }

                    // A missing or unreadable settings file throws to the outer catch, so the run
                    // is marked failed and no threats are collected.
                    string settings = File.ReadAllText(Environment.ExpandEnvironmentVariables("%ProgramW6432%") + "\\Emsisoft Anti-Malware\\a2settings.ini");

                    DateTime unixDateTime = PluginHelper.TimeStamp.GetUnixTime();

                    // Each pattern finds a section header and then a run of word characters, '=',
                    // '.', CR and LF before the key. For example, "[Guard]\r\nFileGuard=1"
                    // captures "1". A space or other character between the header and the key
                    // stops the match.
                    Regex amEnabled = new Regex(@"\[Guard\][.\r\n\w=]+FileGuard=(\d+)");
                    Regex wbEnabled = new Regex(@"\[Guard\][.\r\n\w=]+SurfProtection=(\d+)");

                    Regex lastScan = new Regex(@"\[LastScan\][.\r\n\w=]+Date=(\d+)");
                    Regex lastUpdate = new Regex(@"\[LastUpdated\][.\r\n\w=]+Date=(\d+)");

                    // Unlike the other patterns, this one also lets '-' appear between the header
                    // and the Ends key.
                    Regex expirationSearch = new Regex(@"\[LicenseDetails\][.\r\n\w=-]+Ends=(\d+)");

                    Match amSearch = amEnabled.Match(settings);
                    Match fwSearch = wbEnabled.Match(settings);
                    Match scanSearch = lastScan.Match(settings);
                    Match updatedSearch = lastUpdate.Match(settings);
                    Match expirationMatch = expirationSearch.Match(settings);

                    // Only the exact captured value "1" counts as enabled. A missing key or any
                    // other digit leaves the engine disabled.
                    emsisoft.AntivirusEnabled = amSearch.Success && amSearch.Groups[1].Value == "1";
                    emsisoft.AntimalwareEnabled = emsisoft.AntivirusEnabled;
                    // Firewall state is read from the SurfProtection key in the Guard section.
                    emsisoft.FirewallEnabled = fwSearch.Success && fwSearch.Groups[1].Value == "1";

                    try
                    {
                        // The stored value is treated as a count of seconds added to the
                        // TimeStamp.GetUnixTime base. If the key did not match, the group has no
                        // number, double.Parse throws, and HasScanned is set false instead. The
                        // day count is truncated, so a scan 36 hours ago gives 1.
                        DateTime scanTime = unixDateTime.AddSeconds(double.Parse(scanSearch.Groups[1].Value));
                        emsisoft.DaysSinceLastScan = (DateTime.Now - scanTime).Days;
                    }
                    catch (Exception)
                    {
                        emsisoft.HasScanned = false;
                    }

                    try
                    {
                        // Same parsing as the scan date. A missing or non-numeric update date sets
                        // HasUpdated false.
                        DateTime updateTime = unixDateTime.AddSeconds(double.Parse(updatedSearch.Groups[1].Value));
                        emsisoft.DaysSinceLastUpdate = (DateTime.Now - updateTime).Days;
                    }
                    catch (Exception)
                    {
                        emsisoft.HasUpdated = false;
                    }

                    // This block runs after the service-state switch, so a parsed license date
                    // replaces the summary and exit code set there. A date that fails to parse is
                    // only logged and leaves them unchanged.
                    if (expirationMatch.Success)
                        try
                        {
                            DateTime licenseExpiration = unixDateTime.AddSeconds(double.Parse(expirationMatch.Groups[1].Value));

                            emsisoft.AddMetadata("date_of_expiration", licenseExpiration.ToStandardString(true), "");

                            if (licenseExpiration < DateTime.Now)
                            {
                                emsisoft.Summary = "Emsisoft has expired";
                                emsisoft.ExitCode = 2;
                            }
                            else
                            {
                                emsisoft.AddMetadata("days_until_expiration", (licenseExpiration - DateTime.Now).Days, "integer");

                                // A license ending in 3 days gives an AddDays(-7) result 4 days in
                                // the past, so it takes the warning branch. One ending in 10 days
                                // does not, and gets code 20.
                                if (licenseExpiration.AddDays(-7) < DateTime.Now)
                                {
                                    emsisoft.Summary = "Emsisoft license will expire within the week";
                                    emsisoft.ExitCode = 2;
                                }
                                else
                                {
                                    // Days truncates the remaining span, so an expiry just under
                                    // 10 days away prints 9.
                                    emsisoft.Summary = "Emsisoft license will expire in " + (licenseExpiration - DateTime.Now).Days + " days";
                                    emsisoft.ExitCode = 20;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Write("WARN", "Unable to get expiration date. " + ex.Message);
                        }

                    Logger.Write("DEBUG", "Checking for found threats");
                    emsisoft.Threats = GetThreats();
                }
                else
                {
                    Logger.Write("INFO", "Emsisoft service was not found. Exiting 25 (hidden)");
                    emsisoft.ExitCode = 25;
                    emsisoft.Summary = "Emsisoft Service not installed on system";
                    emsisoft.FailedToRun = true;
                }
            }
            catch (Exception ex)
            {
                // Any unexpected exception marks the run failed, but execution still falls through
                // to Exit so a report is always produced.
                PluginHelper.Logger.Write("ERROR", emsisoft.DefaultTraceback(ex));
                emsisoft.FailedToRun = true;
            }

            emsisoft.Exit();
        }

        /// <summary>
        /// Uses scan files to get a list of threats found on the system
        /// </summary>
        /// <returns></returns>
        static List<Antivirus.Threat> GetThreats()
        {
            var threats = new List<Antivirus.Threat>();
            Antivirus.Threat threat;
            // Reports are read from the Emsisoft\Reports folder under the common application-data
            // folder.
            var path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Emsisoft\\Reports";
            try
            {
                DirectoryInfo info = new DirectoryInfo(path);

                foreach (var item in info.GetFiles())
                {
                    // Only files created within the last 7 days are parsed, and each detection is
                    // stamped with its file's creation time.
                    if (DateTime.Now.AddDays(-7) < item.CreationTime)
                    {
                        // The per-file try lets one malformed report be skipped without stopping
                        // the others. Threats already added from that file stay in the list.
                        try
                        {
                            PluginHelper.Logger.Write("INFO", "Scan file newer than 7 days found, looking for found threats");
                            var lines = File.ReadAllLines(item.FullName);
                            var detectionsBlock = false;

                            for (int i = 0; i < lines.Length; i++)
                            {
                                // Detection lines are the non-blank lines after a line containing
                                // "SCAN START:" (matched without regard to case). A blank line
                                // ends the block, and a later "SCAN START:" line starts a new one.
                                if (detectionsBlock)
                                {
                                    if (!String.IsNullOrWhiteSpace(lines[i]))
                                    {
                                        threat = new Antivirus.Threat() { DetectionTime = item.CreationTime };
                                        // The line is split on tabs into the file path and the
                                        // threat name. For example, "C:\a.exe\tTrojan.X" gives
                                        // FileName "C:\a.exe" and Name "Trojan.X". A line with no
                                        // tab throws, and the rest of that file is abandoned.
                                        string[] tabSeperatedSpace = lines[i].Split('\t');
                                        threat.FileName = tabSeperatedSpace[0].Trim();
                                        threat.Name = tabSeperatedSpace[1].Trim();
                                        threats.Add(threat);
                                    }
                                    else
                                    {
                                        detectionsBlock = false;
                                    }
                                }
                                else if (lines[i].ToUpper().Contains("SCAN START:"))
                                {
                                    detectionsBlock = true;
                                }
                            }
                            
                        }
                        catch (Exception ex)
                        {
                            PluginHelper.Logger.Write("ERROR", "Error parsing the scan log file " + item.Name + ". " + ex.Message);
                        }
                        
                    }
                }
            }
            catch (Exception ex)
            {
                // A missing or unreadable Reports folder is only logged, and an empty or partial
                // list is returned.
                PluginHelper.Logger.Write("ERROR", "Unable to read scan logs. " + ex.Message);
            }

            return threats;
        }
    }
}
