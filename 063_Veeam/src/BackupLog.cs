using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PluginHelper;

namespace Veeam
{
    /// <summary>
    ///     Reads a history file and parses the file into a useful structure
    /// </summary>
    public class BackupLog
    {
        /// <summary>
        ///     Regex used to read metadata lines
        /// </summary>
        private static readonly Regex dataRegex = new Regex(@".+Info(.+)");

        /// <summary>
        ///     Default constructor
        /// </summary>
        public BackupLog()
        {
            BackupAttempt = new List<Backups>();
            Version = "";
            Parsed = false;
        }

        /// <summary>
        ///     Constructor with <seealso cref="VeeamFile" /> object to parse on creation.
        /// </summary>
        /// <param name="file"><seealso cref="VeeamFile" /> object to pass into the backup file reader</param>
        public BackupLog(ref VeeamFile file)
        {
            BackupAttempt = new List<Backups>();
            Version = "";
            Parsed = false;
            ParseFile(ref file);
        }

        /// <summary>
        ///     List of backup attempts found in the log.
        /// </summary>
        public List<Backups> BackupAttempt { get; set; }

        /// <summary>
        ///     The version of Veeam running
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        ///     Tells wether a file has been parsed or not
        /// </summary>
        public bool Parsed { get; set; }


        /// <summary>
        ///     Parses a backup log file to find metadata about recent backups and about Veeam itself.
        ///     If a lastKnown line is set in the <seealso cref="VeeamFile" /> object that will be used to seek forward to
        ///     the point where new data has been entered, if there is not any new data this will resue the last known backup to
        ///     read and show data.
        ///     Use this method to recreate all backup data even if the Veeam has not changed since the last check.
        /// </summary>
        /// <param name="file"><seealso cref="VeeamFile" /> object that contains information about file with last known line</param>
        public void ParseFile(ref VeeamFile file)
        {
            // A missing file leaves Parsed false, so the caller skips reporting for it.
            if (File.Exists(file.FullFile))
                try
                {
                    var backup = new Backups();
                    var startIndex = 0;
                    var line = "";
                    var lastLine = "";
                    Match m;
                    using (var historyFile = File.Open(file.FullFile, FileMode.Open, FileAccess.ReadWrite,
                        FileShare.ReadWrite))
                    {
                        startIndex = GetIndex(historyFile, ref file, out var newLinesInFile);

                        using (var fileReader = new CountingStreamReader(historyFile))
                        {
                            // Skips lines already reported on a previous run. Counter counts lines
                            // read, so startIndex is a line number, not a byte offset. A
                            // startIndex of 0 reads the whole file.
                            while (!fileReader.EndOfStream && startIndex > fileReader.Counter)
                                fileReader.ReadLine();

                            while (!fileReader.EndOfStream)
                            {
                                line = fileReader.ReadLine();
                                //Skip null lines
                                if (!string.IsNullOrWhiteSpace(line)) lastLine = line;

                                //Check for exact last entry
                                if (line.Contains("Starting new log")) backup = new Backups();

                                if (line.Contains(", Assembly version: ["))
                                {
                                    var versionRegex = new Regex(@"File version: \[([\d.]+)]");
                                    var regMatch = versionRegex.Match(line);
                                    if (regMatch.Success) Version = regMatch.Groups[1].Value;
                                }

                                //Set destination creds
                                if (line.Contains("Target share creds:"))
                                {
                                    m = dataRegex.Match(line);
                                    if (m.Success) backup.UsedCredentials = m.Groups[1].Value;
                                }

                                //Set last backup time and type of backup
                                if (line.Contains("Backup mode:"))
                                {
                                    // Expects lines like "[dd.MM.yyyy HH:mm:ss] ... [Mode]".
                                    // temp[0] keeps its leading '[', which is why the format
                                    // string starts with '['. A line without that shape makes
                                    // ParseExact throw, and the catch below then marks the whole
                                    // file as unparsed.
                                    var temp = line.Split(']');
                                    backup.BackupTime = DateTime.ParseExact(temp[0], "[dd.MM.yyyy HH:mm:ss",
                                        new CultureInfo("en-US"));

                                    var tempSplit = temp[1].Split('[');
                                    // The backup type is the text after the last '[' in the rest
                                    // of the line, trimmed.
                                    backup.BackupType = tempSplit[tempSplit.Length - 1].Trim();
                                }

                                //Read files line by line unless it hits empty line
                                if (line.Contains("Included items:") && !fileReader.EndOfStream)
                                {
                                    // This consumes lines inside the main loop, so lines in the
                                    // included-items block are not checked by the other tests
                                    // below. Only the lines read here are matched against
                                    // dataRegex.
                                    line = fileReader.ReadLine();
                                    while (!fileReader.EndOfStream && !line.Contains("Destination ----------------"))
                                    {
                                        m = dataRegex.Match(line);
                                        if (m.Success) backup.Files.Add(m.Groups[1].Value.Trim());
                                        line = fileReader.ReadLine();
                                    }

                                    // The line after the "Destination ----" header holds the
                                    // destination. If the file ends first, Destination stays
                                    // empty.
                                    if (!fileReader.EndOfStream)
                                    {
                                        line = fileReader.ReadLine();
                                        m = dataRegex.Match(line);
                                        if (m.Success) backup.Destination = m.Groups[1].Value;
                                    }
                                }

                                //Get compression level
                                if (line.Contains("Compression level:"))
                                {
                                    m = dataRegex.Match(line);
                                    // Keeps only the text after the first ':' in the captured
                                    // group. A value with no ':' makes index 1 out of range and
                                    // throws.
                                    if (m.Success) backup.Compression = m.Groups[1].Value.Split(':')[1].Trim();
                                }

                                //Read failed backups
                                if (line.Contains("warning: Failed to backup"))
                                {
                                    m = dataRegex.Match(line);
                                    if (m.Success)
                                        backup.ErrorFiles.Add(m.Groups[1].Value.Trim());
                                }

                                //Check job execution completed
                                if (line.Contains("Veeam Agent Job Stopped")) BackupAttempt.Add(backup);

                                //Read reported status from job completion
                                if (line.Contains("[JobSession] Completing session") && !fileReader.EndOfStream)
                                {
                                    // The status is expected on the line right after "Completing
                                    // session". Group 1 is the status word, and group 2 is the
                                    // trailing key: 'value' list.
                                    line = fileReader.ReadLine();
                                    var jobCompletedRegex =
                                        new Regex(
                                            @"\[[\d.\] :<]+>\s+Info\s+Job session '[\w-]+' has been completed, status: '(\w+)', ([\'\w.\s,]+: \'[\w\s]*\')");
                                    m = jobCompletedRegex.Match(line);
                                    if (m.Success)
                                    {
                                        backup.ReportedStatus = m.Groups[1].Value;
                                        backup.ExtendedInfo = m.Groups[2].Value;
                                    }
                                }
                            }

                            // The resume marker moves only when GetIndex found unread lines. When
                            // GetIndex fell back to re-reading an older section, the stored
                            // markers stay as they are, so the next run can fall back again.
                            if (newLinesInFile) file.NewLastKnown(lastLine);
                            Parsed = true;
                            // Rewinds the shared stream and clears the reader's buffer, so a later
                            // reader on the same stream starts from the beginning.
                            historyFile.Position = 0;
                            fileReader.DiscardBufferedData();
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Write("ERROR", "Error while parsing file: " + e);
                    Parsed = false;
                }
            else
                Logger.Write("WARN", "File could not be parsed as it does not exist. File: " + file.FullFile);
        }

        /// <summary>
        ///     Gets the position of the last known backup location in the file to start reading after
        ///     <p></p>
        ///     Orders of operation:<p></p>
        ///     1. Look for known last backup location and return position after that line.<p></p>
        ///     2. Look for previous backup location if final has no new data (Veeam hasn't run yet).<p></p>
        ///     3. If no previous known backup exists read entire file and return the position of the last backup attempt found.
        /// </summary>
        /// <param name="historyFile">The <seealso cref="FileStream" /> object of the file that is being read</param>
        /// <param name="lastInfo">
        ///     <seealso cref="VeeamFile" /> object with the last known backup and last known previous backup
        ///     info
        /// </param>
        /// <param name="newLinesInFile">Value that represents whether the method expects their to be new lines in the file read</param>
        /// <returns>Position of last backup to read after location</returns>
        private static int GetIndex(FileStream historyFile, ref VeeamFile lastInfo, out bool newLinesInFile)
        {
            // Returns a line count to skip. newLinesInFile is false only when the last marker is
            // at the end of the file, meaning nothing new was written.
            var startIndex = 0;
            newLinesInFile = true;

            if (!string.IsNullOrWhiteSpace(lastInfo.LastKnownBackup))
            {
                startIndex = FindLineAfterMatch(historyFile, lastInfo.LastKnownBackup);

                // FindLineAfterMatch returns the matching line plus one. If that is beyond the
                // file's length, the marker was the final line and nothing new exists. A marker
                // that is no longer in the file gives 0, so the whole file is read again.
                if (startIndex > CountingStreamReader.GetLength(historyFile))
                {
                    Logger.Write("DEBUG",
                        "No new lines found since last check. Reusing previous known backup to show latest metadata");
                    newLinesInFile = false;
                    if (!string.IsNullOrWhiteSpace(lastInfo.PreviousLastKnownBackup))
                        startIndex = FindLineAfterMatch(historyFile, lastInfo.PreviousLastKnownBackup);
                    else
                        startIndex = GetLastBackupAttempt(historyFile);
                }
            }
            else
            {
                Logger.Write("WARN", "No previous last known backup exists. Only reading newest backup");
                startIndex = GetLastBackupAttempt(historyFile);
            }

            return startIndex;
        }

        /// <summary>
        ///     Finds the line after a matching line in a file
        ///     <p></p>
        ///     <code>
        /// while File.EOF
        /// {
        ///   if matching line
        ///   {
        ///     found = true;
        ///     start position of veeam log = currentlocation + 1
        ///   }
        /// }
        /// </code>
        ///     <p></p>
        ///     If none are found the start position is 0
        /// </summary>
        /// <param name="historyFile">The <seealso cref="FileStream" /> object of the file that is being read</param>
        /// <param name="matchingLine">The last known line that was read from a backup log</param>
        /// <returns>Position after matching line or 0</returns>
        private static int FindLineAfterMatch(FileStream historyFile, string matchingLine)
        {
            var startIndex = 0;
            if (!string.IsNullOrWhiteSpace(matchingLine))
            {
                var found = false;
                var fileReader = new CountingStreamReader(historyFile);
                while (!fileReader.EndOfStream && !found)
                    if (fileReader.ReadLine().Contains(matchingLine))
                    {
                        found = true;
                        // Stops at the first match. If the same marker text appears more than
                        // once, the earliest position is used.
                        startIndex = fileReader.Counter + 1;
                    }

                // Rewinds so the caller's next reader starts from the first line.
                fileReader.ResetStream();
            }

            return startIndex;
        }

        /// <summary>
        ///     Gets the last backup attempt in a history file
        ///     <p></p>
        ///     <code>
        /// while File.EOF
        /// {
        ///   if "Veeam Agent Job Stopped"
        ///   {
        ///     backupFound = true
        ///     lastAttemptLocation = lastFoundLocation
        ///     lastFoundLocation = currentLocation + 1
        ///   }
        /// }
        /// </code>
        ///     <p></p>
        ///     This method does need to read the entire file as some Veeam log files (limit is unknown) can have junk text after
        ///     the last backup which will skew the end of file marker.
        /// </summary>
        /// <param name="historyFile">The <seealso cref="FileStream" /> object of the file that is being read</param>
        /// <returns>Position after last backup found</returns>
        private static int GetLastBackupAttempt(FileStream historyFile)
        {
            var startIndex = 0;
            var lastWorkingStart = 0;
            var fileReader = new CountingStreamReader(historyFile);
            while (!fileReader.EndOfStream)
                if (fileReader.ReadLine().Contains("Veeam Agent Job Stopped"))
                {
                    // Keeps the position after the second-to-last stop line, which is where the
                    // last attempt begins. With a single stop line the result is 0. With none, it
                    // is also 0, and the whole file is read.
                    startIndex = lastWorkingStart;
                    lastWorkingStart = fileReader.Counter + 1;
                }

            fileReader.ResetStream();
            return startIndex;
        }
    }
}
