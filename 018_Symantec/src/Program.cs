/*
 * Reports the health of Symantec Endpoint Protection by filling one shared Antivirus result and
 * handing it to Exit. Main first checks the service status, then reads version, engine state and
 * scan and definition dates from the registry, and finally calls GetThreats to collect recent
 * quarantine entries. Missing service or registry keys set exit code 25 and FailedToRun, and any
 * exception also sets FailedToRun. Exit runs after every path, so a result is always reported.
 */
using Microsoft.Win32;
using PluginHelper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;

namespace Symantec
{
    class Program
    {
        /// <summary>
        /// Single result object that every branch of Main writes into; Name and emptySummary are
        /// fixed at construction, and the remaining fields are left at their defaults unless a
        /// check below sets them.
        /// </summary>
        static Antivirus symantec = new Antivirus { emptySummary = "No issues found with Symantec", Name = "Symantec" };
        private static string SERVICE_NAME = "SepMasterService";

        static void Main(string[] args)
        {
            try
            {
                // A null status sends control to the not-installed branch at the bottom of Main.
                ServiceControllerStatus? status = Common.GetServiceInfo(SERVICE_NAME);

                if (status != null)
                {
                    Logger.Write("DEBUG", "Symantec Endpoint Protection found. Reporting.");

                    if (status != null)
                    {
                        // Only Stopped and Paused set an exit code and summary here; any other
                        // status leaves them untouched, so the registry checks below shape the
                        // result.
                        switch (status)
                        {
                            case ServiceControllerStatus.Stopped:
                                // A stopped service that is still inside its delayed-start window
                                // gets exit code 20 instead of 2.
                                if (Common.ServiceWithinDelay(SERVICE_NAME))
                                {
                                    symantec.Summary = "Symantec service is currently stopped but set to automatically start on a delay";
                                    symantec.ExitCode = 20;
                                }
                                else
                                {
                                    symantec.ExitCode = 2;
                                    symantec.Summary = $"service was found on this system but is currently stopped.";
                                }
                                break;
                            case ServiceControllerStatus.Paused:
                                symantec.ExitCode = 2;
                                symantec.Summary = $"Symantec service was found on this system but is currently paused.";
                                break;
                            default:
                                break;
                        }
                    }

                    // The default view is tried first and the explicit 64-bit view second, so a
                    // 32-bit process still finds the key despite registry redirection.
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Symantec\Symantec Endpoint Protection\CurrentVersion");

                    if (key == null)
                    {
                        key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Symantec\Symantec Endpoint Protection\CurrentVersion");
                    }

                    if (key != null)
                    {
                        // The version is stored with a "v" prefix, so a ProductVersion of 14.3
                        // becomes "v14.3".
                        symantec.AddMetadata("version", "v" + key.GetValue("ProductVersion").ToSafeString());

                        // The key is replaced by its subkey; if that subkey is missing, engine and
                        // date checks are skipped but threats are still collected.
                        key = key.OpenSubKey("public-opstate");

                        if(key != null)
                        {
                            string regValue = key.GetValue("AVRunningStatus").ToSafeString();
                            // One AVRunningStatus value drives both the antivirus and antimalware
                            // flags, so the two always match.
                            if (regValue != null)
                            {
                                symantec.HasAntivirusEngine = true;
                                symantec.HasAntimalwareEngine = true;
                                symantec.AntivirusEnabled = regValue.Trim().ToBool();
                                symantec.AntimalwareEnabled = symantec.AntivirusEnabled;
                            }

                            regValue = key.GetValue("FWRunningStatus").ToSafeString();
                            if (regValue != null)
                            {
                                symantec.HasFirewallEngine = true;
                                symantec.FirewallEnabled = regValue.Trim().ToBool();
                            }

                            regValue = key.GetValue("LastSuccessfulScanDateTime").ToSafeString();
                            if (!String.IsNullOrWhiteSpace(regValue))
                            {
                                Logger.Write("DEBUG", "Last Scan: " + regValue);
                                // Days counts whole days from midnight today, so a scan at 18:00
                                // three days ago gives 2. A value DateTime.Parse cannot read
                                // throws, and the outer catch marks the run failed.
                                symantec.DaysSinceLastScan = (DateTime.Today - DateTime.Parse(regValue)).Days;

                            }
                            else
                            {
                                // With no scan time, DaysSinceLastScan is left unset and only
                                // HasScanned is cleared; the update date below follows the same
                                // pattern.
                                symantec.HasScanned = false;
                            }


                            regValue = key.GetValue("LatestVirusDefsDate").ToSafeString();
                            if (!String.IsNullOrWhiteSpace(regValue))
                            {
                                Logger.Write("DEBUG", "Last Update: " + regValue);
                                symantec.DaysSinceLastUpdate = (DateTime.Today - DateTime.Parse(regValue)).Days;
                            }
                            else
                            {
                                symantec.HasUpdated = false;

                            }

                        }

                        // Threats are gathered only when the CurrentVersion key was found.
                        symantec.Threats = GetThreats();
                    }
                    else
                    {
                        Logger.Write("INFO", "Symantec registry keys were not found. Unable to report");
                        symantec.ExitCode = 25;
                        symantec.Summary = "Symantec registry keys were not found. Unable to report";
                        symantec.FailedToRun = true;
                    }
                }
                else
                {
                    Logger.Write("INFO", "Symantec service was not found. Exiting 25 (hidden)");
                    symantec.ExitCode = 25;
                    symantec.Summary = "Symantec service not installed on system";
                    symantec.FailedToRun = true;
                }
            }
            catch (Exception ex)
            {
                // The exit code and summary set before the exception are kept; only FailedToRun is
                // forced.
                Logger.Write("ERROR", symantec.DefaultTraceback(ex));
                symantec.FailedToRun = true;
            }

            symantec.Exit();
        }


        /// <summary>
        /// Lists quarantine files under the common application data folder that were written in the
        /// last seven days, and turns each one into a threat from its comma-separated fields. Any
        /// error ends the scan, but the threats added before the error are still returned.
        /// </summary>
        public static List<Antivirus.Threat> GetThreats()
        {
            List<Antivirus.Threat> threatList = new List<Antivirus.Threat>();

            try
            {
                foreach (string file in Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Symantec\Symantec Endpoint Protection\CurrentVersion\Data\Quarantine\"))
                {
                    var info = new FileInfo(file);
                    // The cutoff is recomputed from the current time for each file.
                    if (DateTime.Now.AddDays(-7) < info.LastWriteTime)
                    {
                        Logger.Write("DEBUG", $"Found threat to report. File: {file}");
                        Antivirus.Threat threat = new Antivirus.Threat();

                        List<string> attributes = new List<string>();

                        using (StreamReader sr = new StreamReader(file))
                        {
                            var currentAttribute = new StringBuilder();
                            while (!sr.EndOfStream)
                            {
                                var character = (char)sr.Read();

                                // Commas end a field; other characters are kept only if they are
                                // letters, digits or punctuation, so "a b,c," yields the fields
                                // "ab" and "c". Text after the last comma is never added as a
                                // field.
                                if (character == ',')
                                {
                                    attributes.Add(currentAttribute.ToString());
                                    currentAttribute.Clear();
                                }
                                else if (char.IsLetterOrDigit(character) || char.IsPunctuation(character))
                                {
                                    currentAttribute.Append(character);
                                }
                            }
                        }


                        // A file with fewer than eight fields throws here, which stops the scan
                        // for all later files.
                        threat.User = attributes[5];
                        threat.Name = attributes[6];
                        threat.FileName = attributes[7];
                        threat.DetectionTime = info.LastWriteTime;

                        threatList.Add(threat);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write("ERROR", $"Unexpected error while looking for threats: {e.Message}");
            }

            return threatList;
        }
    }
}
