/*
 * Reports the state of a Kaspersky antivirus install through the PluginHelper Antivirus object.
 * Main looks under the Kaspersky registry key for subkeys containing "AVP" and reads version and
 * last-update values from each. It then checks the matching ProgramData folder, where profiles.xml
 * gives the engine on/off flags and detects.db gives the last-scan age. GetThreatList reads recent
 * detections from that SQLite database. All results collect in one shared static object, and Exit
 * is called once at the end whatever happened.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PluginHelper;

namespace Kaspersky
{
    class Program
    {
        /// <summary>
        /// Shared result object filled in by Main and GetThreatList and finally handed to Exit; the
        /// three engine flags start true and are only cleared when profiles.xml is missing.
        /// </summary>
        private static Antivirus kaspersky = new Antivirus()
        {
            emptySummary = "No issues found with Kaspersky",
            Name = "Kaspersky",
            HasAntivirusEngine = true,
            HasFirewallEngine = true,
            HasAntimalwareEngine = true
        };

        static void Main(string[] args)
        {
            try
            {
                // OpenSubKey returns null when the key is absent, in which case the loop is
                // skipped and installFound stays false.
                RegistryKey kasperskyKey = Registry.LocalMachine.OpenSubKey("Software\\KasperskyLab\\");
                bool installFound = false;

                if (kasperskyKey != null)
                {
                    // Every subkey whose name contains "AVP" is processed in turn, and all of them
                    // write to the same object, so with several installs the values from the last
                    // one processed win.
                    foreach (string subKey in kasperskyKey.GetSubKeyNames())
                    {
                        if (subKey.Contains("AVP"))
                        {
                            Logger.Write("DEBUG", "Found a Kaspersky AV installation: " + subKey + ". Checking last update and last scan");
                            RegistryKey updateAVP = kasperskyKey.OpenSubKey(subKey + "\\environment");
                            if(updateAVP != null)
                            {
                                kaspersky.AddMetadata("version_number", "v" + updateAVP.GetValue("ProductVersion").ToSafeString(), "", false);
                            }

                            RegistryKey dataAVP = kasperskyKey.OpenSubKey(subKey + "\\Data");
                            if (dataAVP != null)
                            {
                                long updateTime;
                                // LastSuccessfulUpdate is read as a Windows FILETIME count; a
                                // missing or non-numeric value fails TryParse and takes the else
                                // branch.
                                if(Int64.TryParse(dataAVP.GetValue("LastSuccessfulUpdate", null).ToSafeString(), out updateTime))
                                {
                                    DateTime kasperskyUpdateTime = DateTime.FromFileTimeUtc(updateTime).ToLocalTime();
                                    // TimeSpan.Days truncates, so an update 36 hours ago gives 1
                                    // and one 20 hours ago gives 0.
                                    kaspersky.DaysSinceLastUpdate = (DateTime.Now - kasperskyUpdateTime).Days;
                                }
                                else
                                {
                                    Logger.Write("WARN", "Unable to parse last successful update. Found: " + dataAVP.GetValue("LastSuccessfulUpdate", null).ToSafeString());
                                    // DaysSinceLastUpdate is left untouched here; only the
                                    // HasUpdated flag records the failure.
                                    kaspersky.HasUpdated = false;
                                }
                                
                            }

                            Logger.Write("DEBUG", "Getting the status of av, mw, and fw systems");
                            // The data folder name repeats the registry subkey name, so the path
                            // depends on that subkey matching the folder on disk.
                            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Kaspersky Lab\\" + subKey + "\\Data\\";

                            if (Directory.Exists(appDataPath))
                            {
                                // An install only counts once this folder exists; a registry entry
                                // alone still ends in the "not found" exit below.
                                installFound = true;

                                string filepath = appDataPath + "profiles.xml";

                                if (File.Exists(filepath))
                                {
                                    string kasperskyXml = File.ReadAllText(filepath);

                                    // Each pattern captures the single digit after the first
                                    // enabled tag that follows its marker text; an unmatched
                                    // pattern captures no digit, so that flag becomes false.
                                    var avRegex = new Regex(@"File Monitoring<\/tSTRING>[\s\w]+<tDWORD name=""enabled"">(\d)");
                                    var amRegex = new Regex(@"SW2"">[\w_\/""\s<>=]+<tDWORD name=""enabled"">(\d)");
                                    var fwRegex = new Regex(@"web Monitoring<\/tSTRING>[\s\w]+<tDWORD name=""enabled"">(\d)");

                                    Match avMatch = avRegex.Match(kasperskyXml);
                                    Match amMatch = amRegex.Match(kasperskyXml);
                                    Match fwMatch = fwRegex.Match(kasperskyXml);

                                    // Only the digit "1" means enabled; any other captured digit
                                    // counts as disabled.
                                    kaspersky.AntivirusEnabled = avMatch.Groups[1].Value == "1";
                                    kaspersky.AntimalwareEnabled = amMatch.Groups[1].Value == "1";
                                    kaspersky.FirewallEnabled = fwMatch.Groups[1].Value == "1";
                                }
                                else
                                {
                                    Logger.Write("WARN", "Unable to find profiles.xml file in kaspersky path. Setting AV, AM, and Firewall to non-existent");
                                    // Without profiles.xml the engines are reported as absent
                                    // rather than disabled, overriding the true values set in the
                                    // initializer.
                                    kaspersky.HasAntivirusEngine = false;
                                    kaspersky.HasAntimalwareEngine = false;
                                    kaspersky.HasFirewallEngine = false;
                                }

                                if (File.Exists(appDataPath + "detects.db"))
                                {
                                    FileInfo kasperskyDetectsDb = new FileInfo(appDataPath + "detects.db");
                                    // The last write time of detects.db stands in for the last
                                    // scan date; it is local time, compared against local Now.
                                    kaspersky.DaysSinceLastScan = (DateTime.Now - kasperskyDetectsDb.LastWriteTime).Days;

                                    Logger.Write("DEBUG", "Checking for previously found threats");
                                    // Replaces any threat list from an earlier install instead of
                                    // adding to it.
                                    kaspersky.Threats = GetThreatList(appDataPath);
                                }
                                else
                                {
                                    Logger.Write("WARN", "Unable to get last scan date and threats found as detects.db file does not exist");
                                    kaspersky.HasScanned = false;
                                }
                            }
                            else
                            {
                                Logger.Write("WARN", "Kaspersky dataapp folder not found. This might be an installation not supported by our plugin");
                            }
                        }
                    }
                }

                // Covers both the missing registry key and subkeys whose data folder was never
                // found.
                if (!installFound)
                {
                    Logger.Write("INFO", "No Kaspersky installation found. Exiting 25 (hidden)");
                    kaspersky.FailedToRun = true;
                    kaspersky.ExitCode = 25;
                    kaspersky.Summary = "No Kaspersky installation found";
                }
            }
            catch(Exception e)
            {
                // Any unexpected exception marks the run as failed, but values already stored on
                // the object are kept.
                Logger.Write("ERROR", kaspersky.DefaultTraceback(e));
                kaspersky.FailedToRun = true;
            }

            // Called after the try/catch, so it runs on success, on the not-found path and after
            // an error.
            kaspersky.Exit();
        }

        /// <summary>
        /// Builds the list of threats detected in the last seven days from detects.db in
        /// folderPath, which must end with a path separator. Each row of threats is looked up in
        /// detects for its latest time, then in objects_info and objects for a file name and in
        /// verdicts for a name. A failure on one row is logged and that row skipped. A failure
        /// opening or querying the database returns whatever was collected so far, possibly an
        /// empty list.
        /// </summary>
        public static List<Antivirus.Threat> GetThreatList(string folderPath)
        {
            var threatList = new List<Antivirus.Threat>();
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + folderPath + "detects.db;Version=3;"))
                {
                    conn.Open();
                    using (SQLiteCommand command = conn.CreateCommand())
                    {
                        command.CommandText = "SELECT Id, ObjectInfoId, VerdictId FROM threats";
                        command.CommandType = CommandType.Text;

                        SQLiteDataReader reader = command.ExecuteReader();

                        while (reader.Read())
                        {
                            try
                            {
                                using (SQLiteCommand timeCommand = conn.CreateCommand())
                                {
                                    // MAX always returns one row; for a threat with no detects the
                                    // Time is NULL, and the long cast below then throws, so the
                                    // per-row catch skips that threat.
                                    timeCommand.CommandText = "Select MAX(Time) as Time FROM detects WHERE ThreatId = @threatId";
                                    timeCommand.Parameters.AddWithValue("@threatId", reader["Id"]);
                                    timeCommand.CommandType = CommandType.Text;

                                    SQLiteDataReader timeReader = timeCommand.ExecuteReader();

                                    while (timeReader.Read())
                                    {
                                        // Time is stored as a FILETIME count, converted here to a
                                        // local DateTime.
                                        DateTime detectionTime = DateTime.FromFileTime((long)timeReader["Time"]).ToLocalTime();
                                        // Only detections newer than seven days back are kept; one
                                        // from 8 days ago is skipped, one from 6 days ago is
                                        // reported.
                                        if (DateTime.Now.AddDays(-7) < detectionTime)
                                        {
                                            Logger.Write("DEBUG", "Reportin on recently found threat");
                                            Antivirus.Threat threat = new Antivirus.Threat()
                                            {
                                                DetectionTime = detectionTime
                                            };

                                            using (SQLiteCommand objectInfoCommand = conn.CreateCommand())
                                            {
                                                // File name lookup takes two steps: objects_info
                                                // maps the threat's ObjectInfoId to an ObjectId, and
                                                // objects maps that to a Name.
                                                objectInfoCommand.CommandText = "Select ObjectId FROM objects_info where Id = @objectInfoId";
                                                objectInfoCommand.Parameters.AddWithValue("@objectInfoId", reader["ObjectInfoId"]);
                                                objectInfoCommand.CommandType = CommandType.Text;

                                                SQLiteDataReader objectInfoReader = objectInfoCommand.ExecuteReader();

                                                while (objectInfoReader.Read())
                                                {
                                                    using (SQLiteCommand filepathCommand = conn.CreateCommand())
                                                    {
                                                        filepathCommand.CommandText = "Select Name FROM objects where Id = @objectId";
                                                        filepathCommand.Parameters.AddWithValue("@objectId", objectInfoReader["ObjectId"]);
                                                        filepathCommand.CommandType = CommandType.Text;

                                                        SQLiteDataReader filepathReader = filepathCommand.ExecuteReader();
                                                        while (filepathReader.Read())
                                                        {
                                                            // If several rows match, the last one read sets
                                                            // FileName; if none match, FileName keeps its
                                                            // default.
                                                            threat.FileName = filepathReader["Name"].ToString();
                                                        }
                                                    }
                                                }
                                            }

                                            using (SQLiteCommand verdictsCommand = conn.CreateCommand())
                                            {
                                                verdictsCommand.CommandText = "Select Name FROM verdicts WHERE Id = @verdictId";
                                                verdictsCommand.Parameters.AddWithValue("@verdictId", reader["VerdictId"]);
                                                verdictsCommand.CommandType = CommandType.Text;

                                                SQLiteDataReader verdictsReader = verdictsCommand.ExecuteReader();

                                                while (verdictsReader.Read())
                                                {
                                                    // Same rule for the verdict: the last matching row
                                                    // sets Name, and none leaves it at its default.
                                                    threat.Name = verdictsReader["Name"].ToString();
                                                }
                                            }

                                            // The threat is added even if the file name or verdict
                                            // lookups found nothing.
                                            threatList.Add(threat);
                                        }
                                    }
                                }
                            }
                            catch(Exception e)
                            {
                                // Only this threat is dropped; the outer loop continues with the
                                // next threats row.
                                Logger.Write("ERROR", "Unable to read found threat. " + e.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write("ERROR", "Error trying to read database for found threats: " + e.Message);
            }

            return threatList;
        }
    }
}
