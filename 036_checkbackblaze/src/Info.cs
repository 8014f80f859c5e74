/*
 * Reads the local Backblaze client's data folder under the common application data directory and
 * fills read-only properties from several XML files in it. Each file is loaded in its own try
 * block, so a missing file or attribute only leaves the fields that file supplies at their
 * defaults and logs an error, while the other files still load. Installed reflects only whether
 * the folder exists; when it does not, no file is read and every string property stays null. The
 * Program class builds one instance and reads these properties to form its report.
 */
using System;
using PluginHelper;
using System.IO;
using System.Xml.Linq;

namespace check_backblaze
{
    class Info
    {
        public bool Installed { get; }
        public string Version { get; }
        public string Status { get; }
        public string License { get; }
        public string LicenseStatus { get; }
        public string LicenseUniqueID { get; set; }
        public string LastBackup { get; }
        public string OnlineName { get; }
        public string LoginName { get; }
        public string MaxFileSize { get; }
        public string ScheduleType { get; }
        public string SafetyFrozen { get; }
        public string[] MountPoints { get; }

        public Info()
        {
            // The path ends with a backslash so the file names below are appended directly, with
            // Windows-style separators.
            string backblazePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Backblaze\bzdata\";

            if (Directory.Exists(backblazePath))
            {
                Installed = true;
                // Empty-string defaults let callers test with IsNullOrWhiteSpace when a file could
                // not be read; LicenseUniqueID starts as "none", and MountPoints gets no default,
                // so it stays null if bzinfo.xml fails.
                Version = "";
                Status = "";
                License = "";
                LicenseStatus = "";
                LicenseUniqueID = "none";
                LastBackup = "";
                OnlineName = "";
                LoginName = "";
                MaxFileSize = "";
                ScheduleType = "";
                SafetyFrozen = "";

                try
                {
                    XDocument xDoc = XDocument.Load(backblazePath + "bzinfo.xml");
                    // A missing element or attribute anywhere in a chain throws and lands in the
                    // catch; properties assigned before the failing line keep their values. For
                    // example, if do_backup is absent, OnlineName and LoginName are set but
                    // MaxFileSize, ScheduleType and MountPoints are not.
                    OnlineName = xDoc.Element("bzinfo").Element("myidentity").Attribute("online_hostname").Value;
                    LoginName = xDoc.Element("bzinfo").Element("myidentity").Attribute("bzlogin").Value;
                    MaxFileSize = xDoc.Element("bzinfo").Element("do_backup").Attribute("max_filesize_mb").Value;
                    ScheduleType = xDoc.Element("bzinfo").Element("do_backup").Attribute("backup_schedule_type").Value;
                    // Splits on commas without trimming, so "C:, D:" yields "C:" and " D:".
                    MountPoints = xDoc.Element("bzinfo").Element("mountpoints").Attribute("mountpoints_to_watch").Value.Split(',');
                }
                catch (Exception e)
                {
                    Logger.Write("ERROR", "Could not read bzinfo file " + e);
                }

                try
                {
                    XDocument xDoc = XDocument.Load(backblazePath + @"bzreports\bzdc_synchostinfo.xml");
                    License = xDoc.Element("content").Element("response").Attribute("bzlicense").Value;
                    LicenseStatus = xDoc.Element("content").Element("response").Attribute("bzlicense_status").Value;
                    LicenseUniqueID = xDoc.Element("content").Element("response").Attribute("domain_license_unique_id").Value;
                    SafetyFrozen = xDoc.Element("content").Element("response").Attribute("safety_frozen").Value;
                }
                catch (Exception e)
                {
                    Logger.Write("ERROR", "Could not read bzdc_synchostinfo file " + e);
                }

                try
                {
                    XDocument xDoc = XDocument.Load(backblazePath + @"bzreports\bzstat_last_synchostinfo_serv.xml");
                    // Kept as raw text; Program parses it as a count of milliseconds and skips it
                    // when it is "0" or not numeric.
                    LastBackup = xDoc.Element("contents").Element("info").Attribute("last_backup_completed_gmt_millis").Value;
                }
                catch (Exception e)
                {
                    Logger.Write("ERROR", "Could not read bzstat_last_synchostinfo_serv file " + e);
                }

                try
                {
                    XDocument xDoc = XDocument.Load(backblazePath + @"bzupdates\clientversion.xml");
                    Version = xDoc.Element("clientversion").Attribute("popup_upgrade_dialog_version").Value;
                }
                catch (Exception e)
                {
                    Logger.Write("ERROR", "Could not read clientversion file " + e);
                }

                try
                {
                    XDocument xDoc = XDocument.Load(backblazePath + "overviewstatus.xml");
                    Status = xDoc.Element("status").Element("bztransmit").Attribute("cur_state").Value;
                }
                catch (Exception e)
                {
                    Logger.Write("ERROR", "Could not read overviewstatus file " + e);
                }
            }
            else
            {
                Installed = false;
                // Logged at DEBUG because a missing folder is an expected state that Program turns
                // into an install or removal report.
                Logger.Write("DEBUG", "Could not find backblaze folder. Assuming not installed. Path checked: " + backblazePath);
            }
        }
    }
}
