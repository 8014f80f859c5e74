/*
 * Reads System event log records with event ID 7 logged since the last run and turns them into a
 * plugin result with an exit code and a summary. When more than one record exists, each summary is
 * parsed for disk and partition numbers, which FindHardDrive resolves through WMI to a drive model
 * and serial. Occurrences are tallied per drive in ErrorCounter objects. Drives seen in two or
 * more summaries are flagged Dirty in the JSON drive list kept under the SMART settings, and that
 * list is written back. diskIO.Exit() runs on every path, including after an exception.
 */
using PluginHelper;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace DiskIOErrors
{
    class Program
    {
        /// <summary>
        /// The default empty summary is replaced on the no-records branch below.
        /// </summary>
        static Plugin diskIO = new() { emptySummary = "No Disk I/O issues found since last run" };

        static void Main(string[] args)
        {
            try
            {
                var records = WindowsLog.GetRecords("System", Settings.LastRunDateTime, "7", 1);
                if (records.Count() > 0)
                {
                    diskIO.ExitCode = 20;
                    List<string> summaries = WindowsLog.GetSummaries(records, noNewLines: true);
                    foreach (var summary in summaries)
                    {
                        diskIO.Summary = $"{summary}";
                    }
                    // The per-drive tally only runs with at least two records; a single record
                    // keeps exit code 20 and its summary.
                    if (records.Count() > 1)
                    {
                        diskIO.ExitCode = 2;
                        List<ErrorCounter> errorCounters = new();
                        // Matches a backslash path whose second and third segments end in digits,
                        // e.g. "\Dev\Disk3\Part1" gives group 1 "3" (disk) and group 2 "1"
                        // (partition).
                        Regex r = new("\\\\\\w+\\\\\\w+(\\d+)\\\\\\w+(\\d+)");
                        try
                        {
                            // A missing or unparsable stored drive list throws here and is caught
                            // below, which skips all tallying and the settings update.
                            List<SMARTDrives> drives = Newtonsoft.Json.JsonConvert.DeserializeObject<List<SMARTDrives>>(Settings.Load("SMART", "SMARTDrives"));
                            var Count = drives.Count;
                            foreach (var summary in summaries)
                            {
                                Match match = r.Match(summary);
                                if (match.Success)
                                {
                                    SMARTDrives hardDrive = FindHardDrive(match.Groups[1].Value, match.Groups[2].Value);
                                    // An empty result means the WMI lookup found no drive or
                                    // failed.
                                    if (!hardDrive.IsEmpty())
                                    {
                                        Logger.Write("DEBUG", $"Found Drive: {hardDrive.Name} - Serial: {hardDrive.Serial}");
                                        bool alreadyAdded = false;
                                        // Drives are identified by exact Name and Serial, so a
                                        // repeat summary increments the existing counter instead
                                        // of adding a second one.
                                        foreach (var error in errorCounters.Where(e => e.Drive.Name == hardDrive.Name && e.Drive.Serial == hardDrive.Serial))
                                        {
                                            error.Count++;
                                            alreadyAdded = true;
                                        }
                                        if (!alreadyAdded)
                                        {
                                            Logger.Write("DEBUG", "Not found previously. Adding to list");
                                            errorCounters.Add(new ErrorCounter(hardDrive));
                                        }
                                    }
                                    else
                                    {
                                        // A failed lookup marks the run critical but the loop
                                        // keeps processing the remaining summaries.
                                        diskIO.ExitCode = (int)Plugin.ExitCodes.Critical;
                                        diskIO.Summary = $"Unable to find harddrive based on summary given. Summary: {summary}";
                                        Logger.Write("ERROR", $"Unable to find harddrive based on summary given. Summary: {summary}");
                                    }
                                }
                                else
                                {
                                    diskIO.ExitCode = (int)Plugin.ExitCodes.Critical;
                                    diskIO.Summary = $"Unexpected summary found (did not contain path to a drive). Summary: {summary}";
                                    Logger.Write("ERROR", $"Unexpected summary found (did not contain path to a drive). Summary: {summary}");
                                }
                            }

                            // A counter starts at 1, so only drives named by two or more summaries
                            // are flagged; a drive seen once is left untouched.
                            foreach (var error in errorCounters.Where(e => e.Count > 1))
                            {
                                foreach (var drive in drives)
                                {
                                    // Matching is by case-insensitive containment, so a stored
                                    // name "Model X 1TB" matches a WMI model of "Model X".
                                    if (drive.Name.ContainsIgnoreCase(error.Drive.Name) && drive.Serial.ContainsIgnoreCase(error.Drive.Serial))
                                    {
                                        Logger.Write("DEBUG", $"Marking drive as dirty: {drive.Name}");
                                        drive.Dirty = true;
                                    }
                                }
                            }
                            // The list is saved even when no drive was flagged.
                            Settings.Update("SMART", "SMARTDrives", Newtonsoft.Json.JsonConvert.SerializeObject(drives));
                        }
                        catch (Exception ex)
                        {
                            Logger.Write("WARN", $"Unable to get list of DirtyDrives from SMART registry (Normal if this is a first run and this will be skipped until list is filled). Error: {ex.Message}");
                        }
                    }
                }
                else
                {
                    // Prefixes the message with today's date, e.g. "[2024-01-31]".
                    diskIO.emptySummary = $"{DateTime.Now.ToString("[yyyy-MM-dd]")} No disk I/O errors recorded since last run, check history for full details.";
                }
            }
            catch (Exception ex)
            {
                // Any unexpected failure is only logged; execution still falls through to Exit.
                Logger.Write("ERROR", diskIO.DefaultTraceback(ex));
            }
            diskIO.Exit();
        }

        /// <summary>
        /// Maps a disk and partition number to the model and serial of the physical drive holding
        /// that partition, returning a drive with empty Name and Serial if none is found or WMI
        /// throws.
        /// </summary>
        public static SMARTDrives FindHardDrive(string hardDrive, string postition)
        {
            SMARTDrives retValue = new("", "");
            try
            {
                string deviceid = $"Disk #{hardDrive}, Partition #{postition}";
                Logger.Write("DEBUG", $"Disk and partition replaced to be: {deviceid}");
                // Escapes backslashes and single quotes so the ID is valid inside the quoted WQL
                // string literal.
                string escapedDeviceId = deviceid.Replace("\\", "\\\\").Replace("'", "\\'");
                // ASSOCIATORS OF walks from the Win32_DiskPartition with this DeviceID to its
                // associated Win32_DiskDrive objects.
                using (var searcher = new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{escapedDeviceId}'}} WHERE ResultCLass=Win32_DiskDrive"))
                {
                    var results = searcher.Get();
                    if (results.Count > 0)
                    {
                        // If several drives come back, each overwrites the previous values, so the
                        // last one wins.
                        foreach (var mo in results)
                        {
                            retValue.Name = mo["Model"].ToSafeString();
                            retValue.Serial = mo["SerialNumber"].ToSafeString();
                            // Falls back to Caption when Model is blank.
                            if (string.IsNullOrWhiteSpace(retValue.Name))
                            {
                                retValue.Name = mo["Caption"].ToSafeString();
                            }
                        }
                    }
                }
                return retValue;
            }
            catch (Exception ex)
            {
                Logger.Write("ERROR", $"Encountered error when trying to get Hard Drive from summary. {ex.Message}");
                return retValue;
            }
        }
    }
}
