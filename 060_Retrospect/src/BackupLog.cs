using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Retrospect
{
    public class BackupLog
    {
        public List<Backup> Backups { get; set; }
        public DateTime LastestTime { get; set; }
        private bool NewLinesInFile { get; set; }

        /// <summary>
        /// Groups: 1 is the timestamp ending in AM or PM, 2 the quoted script name, 3 the text
        /// between the last ": " and the last ", ", 4 everything after the last ", ". The greedy
        /// ".+" runs push groups 3 and 4 to the final separators.
        /// </summary>
        public static Regex backupRegex = new System.Text.RegularExpressions.Regex(@"([ \d\/:]+ [PA]M): Script ""(.+)"" .+: (.+), (.+)");

        public BackupLog() 
        {
            Backups = new List<Backup>();
            LastestTime = DateTime.MinValue;
            NewLinesInFile = true;
        }

        public void ParseFile(string histFile)
        {
            // Create a new backup to place operations into. This will be compared to future lines to see if they are part of the backup or a new one
            Backup activeBackup = new Backup();
            Backup newBackup;

            // Read the entire history log file
            List<string> file = new List<string>();
            // ReadWrite sharing lets the client keep the log open for writing while it is read.
            using (FileStream fs = File.Open(histFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            using (StreamReader sr = new StreamReader(fs))
                while (!sr.EndOfStream)
                {
                    string line = sr.ReadLine();
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        file.Add(line);
                    }
                }

            if (file.Count > 0)
            {
                PluginHelper.Logger.Write("DEBUG", "File successfully read. Attempting to find point where we last left off");

                // Check that there is a memory of a last known backup from the last run
                string lastKnownBackup = PluginHelper.Settings.Load("retrospect", "lastKnownBackup");
                if (!string.IsNullOrWhiteSpace(lastKnownBackup))
                {
                    /// Read file line by line
                    /// Use last line as indicator of where to start again
                    /// If new backup / script, add current backup to list and create new one
                    /// If more information about script, add to current and keep going
                    int index = GetIndex(file, lastKnownBackup);
                    PluginHelper.Logger.Write("DEBUG", "Reading file line by line");
                    for (int i = index; i < file.Count; i++)
                    {
                        newBackup = new Backup();
                        // ParseLine returns null only when a matching line fails to parse. A
                        // non-matching line gives a Backup with an empty ScriptName, which closes
                        // the active backup here and is then dropped at the next add.
                        newBackup = ParseLine(file[i]);
                        if (newBackup == null)
                        {
                            continue;
                        }
                        // A line joins the active backup only with the same script name and a time
                        // from one minute before to ten minutes after the backup's first line. The
                        // window is measured from that first line, so a run logging for longer is
                        // split into several backups.
                        if (activeBackup.ScriptName == newBackup.ScriptName && activeBackup.Time.AddMinutes(-1) < newBackup.Time && newBackup.Time < activeBackup.Time.AddMinutes(10))
                        {
                            activeBackup.FilesInScript.AddRange(newBackup.FilesInScript);
                        }
                        else
                        {
                            if (!string.IsNullOrWhiteSpace(activeBackup.ScriptName))
                            {
                                Backups.Add(activeBackup);
                            }
                            activeBackup = newBackup;
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(activeBackup.ScriptName))
                    {
                        Backups.Add(activeBackup);
                    }
                }
                else
                {
                    // With no stored marker nothing is parsed on this run. The marker is still
                    // saved below, so the next run reads only lines written after now.
                    PluginHelper.Logger.Write("WARN", "Could not read lastKnownBackup from the registry. Normal if first run and will only read from the newest line in file");
                    lastKnownBackup = "";
                }

                // Update the last known backup to the latest line in the file as long as there are new lines
                if (NewLinesInFile)
                {
                    // Save last known and second to last known backups
                    PluginHelper.Settings.Update("retrospect", "previousLastKnownBackup", lastKnownBackup);
                    // Lines are matched later with Contains, so the whole last line is stored, not
                    // just its time. On the next run GetIndex starts right after it.
                    lastKnownBackup = file[file.Count-1];
                    PluginHelper.Settings.Update("retrospect", "lastKnownBackup", lastKnownBackup);
                }

                // Set the latest time in the file
                Match match = backupRegex.Match(file[file.Count - 1]);
                // The time comes from the last line that matches the regex. If no line matches,
                // LastestTime stays at MinValue.
                for (int j = file.Count - 2; !match.Success && j >= 0; j--)
                {
                    match = backupRegex.Match(file[j]);
                }
                if (match.Success)
                {
                    LastestTime = DateTime.Parse(match.Groups[1].Value);
                }
            }
            else
            {
                PluginHelper.Logger.Write("WARN", "History file did not contain any information. Skipping");
            }
        }

        private int GetIndex(List<string> historyFile, string lastMatch)
        {
            int index = 0;
            bool breaker = false;
            for (int i = 0; i < historyFile.Count && !breaker; i++)
            {
                // The first line containing the marker wins, so an identical earlier line would
                // restart the scan too early.
                if (historyFile[i].Contains(lastMatch))
                {
                    breaker = true;
                    index = i+1;
                }
            }
            // Index equals Count either when the marker is the last line or when it is not found
            // at all. A missing marker therefore also takes the fallback path.
            if (index == historyFile.Count)
            {
                // Most likely this is a delay between the script completing and the log. Fall back to the previous known backup.
                // If this still doesn't work and there are no parses, then so be it
                PluginHelper.Logger.Write("DEBUG", "No new lines found since last check. Reusing previous known backup to show latest metadata");
                // This stops ParseFile from overwriting the saved markers, so the same fallback
                // position is reused until new lines arrive.
                NewLinesInFile = false;
                string previousLastKnownBackup = PluginHelper.Settings.Load("retrospect", "previousLastKnownBackup");
                if (!string.IsNullOrWhiteSpace(previousLastKnownBackup))
                {
                    // The previous marker may also be the last line or missing. That recursion can
                    // return Count again, which yields no backups. The recursion ends because it
                    // is skipped when the previous marker equals the marker just searched.
                    if (previousLastKnownBackup != lastMatch)
                    {
                        index = GetIndex(historyFile, previousLastKnownBackup);
                    }
                }
                else
                {
                    index = 0;
                }
            }
            return index;
        }

        public Backup ParseLine(string backupLine)
        {
            Backup b = new Backup();
            if (!string.IsNullOrWhiteSpace(backupLine))
            {
                Match match = backupRegex.Match(backupLine);
                if (match.Success)
                {
                    try
                    {
                        b.Time = DateTime.Parse(match.Groups[1].Value);
                        b.ScriptName = match.Groups[2].Value;
                        b.FilesInScript.Add(new FolderFiles(match.Groups[3].Value, match.Groups[4].Value));
                    }
                    catch (Exception e)
                    {
                        PluginHelper.Logger.Write("WARN", "Error parsing backup line. " + e.Message);
                        PluginHelper.Logger.Write("DEBUG", backupLine);
                        b = null;
                    }
                }
            }
            return b;
        }
    }

    public class Backup
    {
        public DateTime Time { get; set; }
        public string ScriptName { get; set; }

        public List<FolderFiles> FilesInScript { get; set; }

        public Backup()
        {
            Time = DateTime.MinValue;
            ScriptName = "";
            FilesInScript = new List<FolderFiles>();
        }
    }

    public class FolderFiles
    {
        public string File { get; set; }
        public string ResultString { get; set; }
        public FolderFiles(string f = "", string rS = "")
        {
            File = f;
            ResultString = rS;
        }

        public bool ContainsErrorMessage()
        {
            // Matching is a case-insensitive substring test, so any result text containing
            // "error", for example "0 errors", counts.
            return ResultString.ToUpper().Contains("ERROR");
        }

        public bool ContainsStopMessage()
        {
            return ResultString.ToUpper().Contains("STOPPED");
        }
    }
}
