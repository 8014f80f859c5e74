using System;
using System.Collections.Generic;

namespace Veeam
{
    /// <summary>
    ///     Class object for holding information about a backup attempt
    /// </summary>
    public class Backups
    {
        /// <summary>
        ///     Default constructor
        /// </summary>
        public Backups()
        {
            // MinValue stands for "no time parsed". The reporting code skips backup_time and
            // staleness checks for this value.
            BackupTime = DateTime.MinValue;
            Requester = "";
            BackupType = "";
            // The lists start empty and are never null, so callers can check Count without a null
            // test.
            Files = new List<string>();
            Destination = "";
            ErrorFiles = new List<string>();
            UsedCredentials = "";
            Compression = "";
            ReportedStatus = "";
            // Strings start empty rather than null, so they can be written straight into metadata.
            ExtendedInfo = "";
        }

        /// <summary>
        ///     The start of the backup attempt time based on the well formatted logs
        /// </summary>
        public DateTime BackupTime { get; set; }

        /// <summary>
        ///     Requester of the backup job started, ex: Task Scheduler, Local System
        /// </summary>
        public string Requester { get; set; }

        /// <summary>
        ///     Type of backup ran: Full vs Incremental
        /// </summary>
        public string BackupType { get; set; }

        /// <summary>
        ///     List of volumes that are set to be backed up
        /// </summary>
        public List<string> Files { get; set; }

        /// <summary>
        ///     Share location of backup file output
        /// </summary>
        public string Destination { get; set; }

        /// <summary>
        ///     List of any files that has a failure to back up from VSS, may indicate an issue with the host system
        /// </summary>
        public List<string> ErrorFiles { get; set; }

        /// <summary>
        ///     Authentication used when connecting to output share (as opposed to default credentials)
        /// </summary>
        public string UsedCredentials { get; set; }

        /// <summary>
        ///     Compression level of the backup file
        /// </summary>
        public string Compression { get; set; }

        /// <summary>
        ///     Reported status of the job from the backup log
        /// </summary>
        public string ReportedStatus { get; set; }

        /// <summary>
        ///     Gerneally contains bytes OK, bytes failed, and total bytes are reported here
        /// </summary>
        public string ExtendedInfo { get; set; }
    }
}
