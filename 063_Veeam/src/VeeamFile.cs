namespace Veeam
{
    /// <summary>
    ///     Veeam log file class that holds information about the log file including path to last known backup line and location
    ///     in the file
    /// </summary>
    public class VeeamFile
    {
        /// <summary>
        ///     Default constructor for object
        /// </summary>
        /// <param name="f">Optional parameter of full file path</param>
        public VeeamFile(string f = "")
        {
            FullFile = f;
            LastKnownBackup = "";
            PreviousLastKnownBackup = "";
        }

        /// <summary>
        ///     The full path and file name of the history file read
        /// </summary>
        public string FullFile { get; set; }

        /// <summary>
        ///     The last known full line read from the log file. From this location the location in the file is determined
        /// </summary>
        public string LastKnownBackup { get; set; }

        /// <summary>
        ///     The previous known backup to the last known, used for when the last known backup does not find any new location
        ///     info
        ///     indicating that no backup has run since the last check.
        /// </summary>
        public string PreviousLastKnownBackup { get; set; }

        /// <summary>
        ///     Method used to update the last known backup location regardless of whether the passed line was the same or not.
        /// </summary>
        /// <param name="line">Last known backup line to update the object</param>
        public void NewLastKnown(string line)
        {
            // Always shifts the values, even when line equals the current marker. After two runs
            // with the same line, both markers hold the same value.
            PreviousLastKnownBackup = LastKnownBackup;
            LastKnownBackup = line;
        }

        /// <summary>
        ///     Method used to return the name of the veeam backup log file place in the constructor or set later
        /// </summary>
        /// <returns>
        ///     The file name of the backup log file in the format timestamp@host.Backup.log
        /// </returns>
        public string GetFileName()
        {
            // Returns the text after the last backslash. With no backslash, LastIndexOf gives -1
            // and the whole string is returned.
            return FullFile.Substring(FullFile.LastIndexOf('\\') + 1, FullFile.Length - FullFile.LastIndexOf('\\') - 1);
        }
    }
}
