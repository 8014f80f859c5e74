/*
 * Checks the state of Windows Defender through WMI and reports it as a plugin result with
 * metadata, a summary and an exit code. Main runs only on Windows 8.1 or higher. CheckWMI must
 * succeed on both Defender queries before GatherDefenderInformation reads the computer status and
 * GatherThreats builds the list of recent or active threats. All findings go into the one static
 * WindowsDefender plugin, and each step overwrites its Summary and ExitCode, so the last finding
 * written is the one reported. Threats are handled after the status checks, so a threat's summary
 * and exit code replace any status finding.
 */
using System;
using System.Collections.Generic;
using System.Management;
using PluginHelper;
using static PluginHelper.WMI;

namespace Windows_Defender
{
    /// <summary>
    /// One Defender detection joined with its threat details from MSFT_MpThreat, filled in by
    /// GatherThreats and turned into plugin metadata by GetThreatAsMetadata.
    /// </summary>
    public class Threat
    {
        /// <summary>
        /// ThreatName from the MSFT_MpThreat lookup; it stays null when ThreatID is not numeric or
        /// no matching threat is found.
        /// </summary>
        public string Name;
        public string ThreatID;
        public bool IsActive;
        /// <summary>
        /// Decides the exit code in Main: an executed threat gives 2, otherwise 20.
        /// </summary>
        public bool DidExecute;
        public bool ActionSuccess;
        /// <summary>
        /// The first entry of the detection's Resources array.
        /// </summary>
        public string FileName;
        /// <summary>
        /// Raw mask from WMI; 0 when it could not be parsed.
        /// </summary>
        public int AdditionalActionsBitMask;
        /// <summary>
        /// Text form of AdditionalActionsBitMask produced by GetAdditionalActions.
        /// </summary>
        public string AdditionalAction;
        public int CurrentThreatExecutionStatusID;
        public string DomainUser;
        public DateTime InitialDetectionTime;
        public string ProcessName;
        /// <summary>
        /// Text form of ThreatStatusID produced by GetThreatStatus, "Unknown" for unlisted or blank
        /// ids.
        /// </summary>
        public string ThreatStatus;

        /// <summary>
        ///     Creates a new metadata object from the threat
        /// </summary>
        /// <returns></returns>
        public Plugin.Metadata GetThreatAsMetadata()
        {
            // The metadata entry is named after the threat and typed "array" so that each field
            // below becomes one child of it.
            var threatMetadata = new Plugin.Metadata
            {
                name = Name,
                datatype = "array"
            };

            // String fields are added with an empty type while the bool fields carry "boolean".
            threatMetadata.AddChildren("threat_id", ThreatID, string.Empty, false);
            threatMetadata.AddChildren("action_success", ActionSuccess, "boolean", false);
            threatMetadata.AddChildren("addtional_action", AdditionalAction, string.Empty, false);
            threatMetadata.AddChildren("domain_user", DomainUser, string.Empty, false);
            // The detection time is passed as formatted text rather than as a DateTime.
            threatMetadata.AddChildren("initial_detection_time", InitialDetectionTime.ToStandardString(true), string.Empty, false);
            threatMetadata.AddChildren("process_name", ProcessName, string.Empty, false);
            threatMetadata.AddChildren("file_name", FileName, string.Empty, false);
            threatMetadata.AddChildren("threat_status", ThreatStatus, string.Empty, false);
            threatMetadata.AddChildren("threat_executed", DidExecute, "boolean", false);
            threatMetadata.AddChildren("threat_is_active", IsActive, "boolean", false);

            // CurrentThreatExecutionStatusID and the raw bit mask are not part of the returned
            // metadata.
            return threatMetadata;
        }

        /// <summary>
        ///     Converts additional action bit mask into a string
        /// </summary>
        /// <param name="num">bit mask</param>
        /// <returns></returns>
        public static string GetAdditionalActions(int num)
        {
            // Any value not matched below, including 0 and negative numbers, stays "None".
            var result = "None";

            // Only exact combinations are matched, not individual bits. The listed values are sums
            // of the flags 4, 8, 16 and 32768, for example 12 = 4 + 8 gives "Full Scan And Reboot
            // Required" and 32772 = 32768 + 4 gives "Full Scan And Offline Scan Required". A mask
            // with any other bit set, such as 2 or 36, falls through to "None".
            switch (num)
            {
                case 4:
                    result = "Full Scan Required";
                    break;
                case 8:
                    result = "Reboot Required";
                    break;
                case 12:
                    result = "Full Scan And Reboot Required";
                    break;
                case 16:
                    result = "Manual Steps Required";
                    break;
                case 20:
                    result = "Full Scan And Manual Steps Required";
                    break;
                case 24:
                    result = "Reboot And Manual Steps Required";
                    break;
                case 28:
                    result = "Full Scan And Reboot And Manual Steps Required";
                    break;
                case 32768:
                    result = "Offline Scan Required";
                    break;
                case 32772:
                    result = "Full Scan And Offline Scan Required";
                    break;
                case 32776:
                    result = "Reboot And Offline Scan Required";
                    break;
                case 32780:
                    result = "Full Scan And Reboot And Offline Scan Required";
                    break;
                case 32784:
                    result = "Manual Steps And Offline Scan Required";
                    break;
                case 32788:
                    result = "Full Scan And Manual Steps And Offline Scan Required";
                    break;
                case 32792:
                    result = "Reboot And Manual Steps And Offline Scan Required";
                    break;
                case 32796:
                    result = "Full Scan And Reboot And Manual Steps And Offline Scan Required";
                    break;
            }

            // Returns exactly one label per input, so a mask combining flags gets the single
            // combined phrase.
            return result;
        }
        
        /// <summary>
        ///     Returns a string status from the status id
        /// </summary>
        /// <param name="num">current status id</param>
        /// <returns></returns>
        public static string GetThreatStatus(string num)
        {
            // Returned for null, blank or any id not listed, such as "0" or "106".
            var result = "Unknown";

            // The id is compared as text, so " 1" with a space or "01" does not match "1" and
            // yields "Unknown".
            if (!string.IsNullOrWhiteSpace(num))
                switch (num)
                {
                    case "1":
                        result = "Detected";
                        break;
                    case "2":
                        result = "Cleaned";
                        break;
                    case "3":
                        result = "Quarantined";
                        break;
                    case "4":
                        result = "Removed";
                        break;
                    case "5":
                        result = "Allowed";
                        break;
                    case "6":
                        result = "Blocked";
                        break;
                    case "101":
                        result = "CleanFailed";
                        break;
                    case "102":
                        result = "QuarantineFailed";
                        break;
                    case "103":
                        result = "RemoveFailed";
                        break;
                    case "104":
                        result = "AllowFailed";
                        break;
                    case "105":
                        result = "Abondoned";
                        break;
                    case "107":
                        result = "BlockedFailed";
                        break;
                }

            // The result is only a label and is never parsed back into a number.
            return result;
        }
    }


    internal static class Program
    {
        /// <summary>
        /// Scan ages at or above this many days are treated as meaning no scan was recorded.
        /// </summary>
        private static readonly uint UPPER_SCAN_LIMIT = 65000;
        /// <summary>
        /// Read by CheckWMI; only the first returned object is used by GatherDefenderInformation.
        /// </summary>
        private static readonly string computerStatusQuery = "Select * from MSFT_MpComputerStatus";
        /// <summary>
        /// Each returned detection becomes at most one Threat in GatherThreats.
        /// </summary>
        private static readonly string threatDetectionQuery = "Select * FROM MSFT_MpThreatDetection";
        /// <summary>
        /// Shared by both queries in CheckWMI and by the per-threat MSFT_MpThreat lookup in
        /// GatherThreats.
        /// </summary>
        private static readonly string rootNamespace = "root\\Microsoft\\Windows\\Defender";

        // default plugin
        private static Plugin WindowsDefender = new Plugin
        {
            emptySummary = "Windows Defender is enabled and no threats were found."
        };

        /// <summary>
        /// Every path, including an exception, ends in WindowsDefender.Exit, so the result reported
        /// is whatever state was set before the path finished.
        /// </summary>
        private static void Main(string[] args)
        {
            try
            {
                // Older systems exit with 25 without touching WMI.
                if (OS.IsWin81OrHigher())
                {
                    Logger.Write("DEBUG", "Checking WMI for Windows Defender plugin");
                    // only check if WMI passes
                    if (CheckWMI(out ManagementObjectCollection computerStatus,
                        out ManagementObjectCollection threatDetection))
                    {
                        // Both collections are non-null past this point, because CheckWMI assigns
                        // them only when both queries ran.
                        Logger.Write("DEBUG",
                            "System supports Windows Defender plugin and passed WMI. Starting status check.");
                        Logger.Write("DEBUG", "Gathering Windows Defender information");
                        // Runs before the threat scan so that any threat found can overwrite the
                        // summary and exit code set by these checks.
                        GatherDefenderInformation(ref computerStatus);
                        Logger.Write("DEBUG", "Checking for threats found by Windows Defender");

                        // The list holds only threats that are active or were first detected
                        // within the last seven days.
                        var threats = GatherThreats(ref threatDetection);
                        // When the list is empty, the summary and exit code from
                        // GatherDefenderInformation are left as they are.
                        if (threats.Count > 0)
                            foreach (var threat in threats)
                            {
                                // Overwritten on each pass, so with several threats only the last
                                // threat's text remains as the summary.
                                WindowsDefender.Summary =
                                    $"{threat.Name} was found under user {threat.DomainUser} in file {threat.FileName} at {threat.InitialDetectionTime.ToSafeString()}";
                                // Metadata is appended for every threat, unlike the summary, which
                                // keeps only one.
                                WindowsDefender.metadata.Add(threat.GetThreatAsMetadata());

                                // an executed threat is a red mark, otherwise amber
                                WindowsDefender.ExitCode = threat.DidExecute ? 2 : 20;
                            }
                    }
                    else
                    {
                        // 25 is logged by the OS branch as a hidden result; here it is used when
                        // either Defender WMI query fails.
                        WindowsDefender.ExitCode = 25;
                        WindowsDefender.Summary =
                            "Windows Defender WMI classes do not exist. Windows Defender is likely disabled.";

                        Logger.Write("DEBUG",
                            "Expected WMI classes did not exist. Windows Defender is likely disabled. Skipping plugin");
                    }
                }
                else
                {
                    WindowsDefender.ExitCode = 25;
                    // Replaces any summary left from before, since nothing else ran in this
                    // branch.
                    WindowsDefender.Summary = "The Windows Defender plugin is desinged for Windows 8.1 and higher.";

                    Logger.Write("INFO",
                        "System OS does not support this plugin. Exiting 25 (hidden)");
                }
            }
            catch (Exception ex)
            {
                // The exception is only logged; summary and exit code keep the values set before
                // it was thrown.
                Logger.Write("ERROR", WindowsDefender.DefaultTraceback(ex));
            }

            // Reached after both the normal path and the catch block.
            WindowsDefender.Exit();
        }

        /// <summary>
        ///     Test WMI
        /// </summary>
        /// <param name="computerStatusCollection">output result</param>
        /// <param name="threatDetectionCollection">output result</param>
        /// <returns></returns>
        private static bool CheckWMI(out ManagementObjectCollection computerStatusCollection,
            out ManagementObjectCollection threatDetectionCollection)
        {
            // Stays false unless both queries run.
            var result = false;

            // build connections
            var connectionComputerStatus = new Connection(computerStatusQuery, rootNamespace, null);
            // The two connections are built together but are only executed by the Run calls below.
            var connectionThreatDetection = new Connection(threatDetectionQuery, rootNamespace, null);

            // default to no result
            computerStatusCollection = null;
            // Out parameters must be assigned on every path, so both start as null and stay null
            // when either query fails.
            threatDetectionCollection = null;


            // try runs
            if (connectionComputerStatus.Run() && connectionThreatDetection.Run())
            {
                // The && short-circuits, so the threat query is not run when the computer status
                // query fails.
                result = true;
                // Results are handed to the caller only when both runs succeeded, never one
                // without the other.
                computerStatusCollection = connectionComputerStatus.ObjectResult;
                threatDetectionCollection = connectionThreatDetection.ObjectResult;
            }

            // Callers must check this before using the collections.
            return result;
        }

        /// <summary>
        ///     Reads the WMI and gets Windows Defender information
        /// </summary>
        /// <param name="computerStatusCollection">WMI output</param>
        private static void GatherDefenderInformation(ref ManagementObjectCollection computerStatusCollection)
        {
            // The loop body ends in a return, so only the first status object is read; an empty
            // collection leaves the plugin state unchanged. The checks below run in a fixed order,
            // each one overwriting Summary, so the last failing check sets the text while ExitCode
            // 20 stays from any earlier failure.
            foreach (ManagementObject obj in computerStatusCollection)
            {
                // Antivirus
                if (bool.TryParse(obj["AntivirusEnabled"].ToSafeString(), out var tmpBool))
                {
                    // The flag is recorded as metadata whether it is true or false.
                    WindowsDefender.AddMetadata("antivirus_enabled", tmpBool, "boolean", false);

                    if (tmpBool)
                    {
                        // The signature age is read only when antivirus is on; an age that fails
                        // to parse adds no metadata and raises no warning.
                        if (int.TryParse(obj["AntivirusSignatureAge"].ToSafeString(), out var tmpInt))
                        {
                            WindowsDefender.AddMetadata("antivirus_signature_age", tmpInt, "integer", false);
                            // The test is strictly greater than. With an interval of 7, an age of
                            // 8 days warns while exactly 7 does not.
                            if (tmpInt > Settings.DefinitionWarnInterval)
                            {
                                WindowsDefender.ExitCode = 20;
                                WindowsDefender.Summary = "AntiVirus defintions are more than " +
                                                          Settings.DefinitionWarnInterval + " days out of date.";
                            }
                        }
                    }
                    else
                    {
                        // A disabled engine gives the warning exit code 20 without reading its
                        // signature age.
                        WindowsDefender.ExitCode = 20;
                        WindowsDefender.Summary = "Antivirus protection is not enabled.";
                    }
                }
                else
                {
                    // An unreadable flag is treated as a warning rather than an error exit code,
                    // and the raw value is logged.
                    Logger.Write("ERROR",
                        "Unable to parse Antivirus Enabled status: " +
                        obj["AntivirusEnabled"].ToSafeString());
                    WindowsDefender.ExitCode = 20;
                    WindowsDefender.Summary = "Unable to read Antivirus enabled status";
                }

                // AntiSpyware
                if (bool.TryParse(obj["AntispywareEnabled"].ToSafeString(), out tmpBool))
                {
                    // Mirrors the antivirus block with the antispyware properties; note the
                    // metadata key for age below is "spyware_signature_age".
                    WindowsDefender.AddMetadata("antispyware_enabled", tmpBool, "boolean", false);

                    if (tmpBool)
                    {
                        if (int.TryParse(obj["AntispywareSignatureAge"].ToSafeString(), out var tmpInt))
                        {
                            WindowsDefender.AddMetadata("spyware_signature_age", tmpInt, "integer", false);
                            if (tmpInt > Settings.DefinitionWarnInterval)
                            {
                                WindowsDefender.ExitCode = 20;
                                WindowsDefender.Summary = "Spyware defintions are more than " +
                                                          Settings.DefinitionWarnInterval + " days out of date.";
                            }
                        }
                    }
                    else
                    {
                        WindowsDefender.ExitCode = 20;
                        WindowsDefender.Summary = "Spyware protection is not enabled.";
                    }
                }
                else
                {
                    Logger.Write("ERROR",
                        "Unable to parse AntiSpyware Enabled status: " +
                        obj["AntispywareEnabled"].ToSafeString());
                    WindowsDefender.ExitCode = 20;
                    WindowsDefender.Summary = "Unable to read AntiSpyware enabled status";
                }

                // behavior monitor
                if (bool.TryParse(obj["BehaviorMonitorEnabled"].ToSafeString(), out tmpBool))
                {
                    // This and the next three blocks share one pattern: record the flag, and give
                    // exit code 20 when it is false or unreadable.
                    WindowsDefender.AddMetadata("behavior_monitoring_status", tmpBool, "boolean", false);

                    if (!tmpBool)
                    {
                        WindowsDefender.ExitCode = 20;
                        WindowsDefender.Summary = "Behavior monitoring protection is not enabled.";
                    }
                }
                else
                {
                    Logger.Write("ERROR",
                        "Unable to parse Behavior monitoring protection Enabled status: " +
                        obj["BehaviorMonitorEnabled"].ToSafeString());
                    WindowsDefender.ExitCode = 20;
                    WindowsDefender.Summary = "Unable to read Behavior monitoring protection enabled status";
                }

                // OnAccessProtection
                if (bool.TryParse(obj["OnAccessProtectionEnabled"].ToSafeString(), out tmpBool))
                {
                    // Metadata key for the OnAccessProtectionEnabled flag.
                    WindowsDefender.AddMetadata("file_access_protection_status", tmpBool, "boolean", false);

                    if (!tmpBool)
                    {
                        WindowsDefender.ExitCode = 20;
                        WindowsDefender.Summary = "Realtime file access protection is not enabled.";
                    }
                }
                else
                {
                    Logger.Write("ERROR",
                        "Unable to parse Realtime file access protection enabled status: " +
                        obj["OnAccessProtectionEnabled"].ToSafeString());
                    WindowsDefender.ExitCode = 20;
                    WindowsDefender.Summary = "Unable to read Realtime file access protection enabled status";
                }

                // RealTimeProtection
                if (bool.TryParse(obj["RealTimeProtectionEnabled"].ToSafeString(), out tmpBool))
                {
                    // Metadata key for the RealTimeProtectionEnabled flag.
                    WindowsDefender.AddMetadata("realtime_access_protection_status", tmpBool, "boolean", false);

                    if (!tmpBool)
                    {
                        WindowsDefender.ExitCode = 20;
                        WindowsDefender.Summary = "Realtime access protection is not enabled";
                    }
                }
                else
                {
                    Logger.Write("ERROR",
                        "Unable to parse Realtime access protection enabled status: " +
                        obj["RealTimeProtectionEnabled"].ToSafeString());
                    WindowsDefender.ExitCode = 20;
                    WindowsDefender.Summary = "Unable to read Realtime access protection enabled status";
                }

                // IoavProtection
                if (bool.TryParse(obj["IoavProtectionEnabled"].ToSafeString(), out tmpBool))
                {
                    // Metadata key for the IoavProtectionEnabled flag.
                    WindowsDefender.AddMetadata("download_file_protection_status", tmpBool, "boolean", false);

                    if (!tmpBool)
                    {
                        WindowsDefender.ExitCode = 20;
                        WindowsDefender.Summary = "Download file protection is not enabled";
                    }
                }
                else
                {
                    Logger.Write("ERROR",
                        "Unable to parse Download file protection enabled status: " +
                        obj["IoavProtectionEnabled"].ToSafeString());
                    WindowsDefender.ExitCode = 20;
                    WindowsDefender.Summary = "Unable to read Download file protection enabled status";
                }

                // LastQuickScan
                if (uint.TryParse(obj["QuickScanAge"].ToSafeString(), out var age))
                {
                    // The raw age is logged before the range check, so an out-of-range value still
                    // appears in the log.
                    Logger.Write("DEBUG",
                        "Quick Scan Age found: " + age);

                    // Negating a uint gives a long in C#, so -age does not wrap around. An age of
                    // 3 gives the date three days before today.
                    if (age < UPPER_SCAN_LIMIT)
                    {
                        WindowsDefender.AddMetadata("last_quick_scan",
                            DateTime.Today.AddDays(-age).ToStandardString(true), string.Empty, false);

                        // A stale quick scan changes only the summary, not the exit code.
                        if (age > 30) WindowsDefender.Summary = "A quick scan has not completed in over 30 days.";
                    }
                    else
                    {
                        // An age of UPPER_SCAN_LIMIT or more is reported as no scan, with no
                        // metadata and no exit code change.
                        WindowsDefender.Summary = "No last quick scan was found";
                    }
                }
                else
                {
                    Logger.Write("ERROR",
                        "Unable to parse last quick scan time: " + obj["QuickScanAge"].ToSafeString());
                    WindowsDefender.ExitCode = 20;
                    // Unlike a stale or missing scan, a parse failure sets the warning exit code.
                    WindowsDefender.Summary = "Unable to get last quick scan time";
                }

                // LastFullScan
                if (uint.TryParse(obj["FullScanAge"].ToSafeString(), out age))
                {
                    // Same range handling as the quick scan block, with FullScanAge.
                    Logger.Write("DEBUG",
                        "Full Scan Age found: " + age);
                    if (age < UPPER_SCAN_LIMIT)
                    {
                        WindowsDefender.AddMetadata("last_full_scan",
                            DateTime.Today.AddDays(-age).ToStandardString(true), string.Empty, false);

                        if (age > 30)
                        {
                            WindowsDefender.Summary = "A full scan has not completed in over 30 days.";
                            // Ends the method early; the result is the same as the return below,
                            // since this is the last check.
                            return;
                        }
                    }
                    else
                    {
                        // Replaces any earlier summary, including a stale quick scan message.
                        WindowsDefender.Summary = "Last full scan date could not be found. May not exist.";
                    }
                }
                else
                {
                    Logger.Write("ERROR",
                        "Unable to parse last full scan time: " +
                        obj["FullScanAge"].ToSafeString());
                    WindowsDefender.ExitCode = 20;
                    // Exit code 20 is set only when the age text cannot be parsed, not when the
                    // scan is old.
                    WindowsDefender.Summary = "Unable to get last full scan time";
                }

                // Only the first status object is read.
                return; // just get first for now
            }
        }

        /// <summary>
        ///     Gathers threats from WMI
        /// </summary>
        /// <param name="threatDetectionCollection">WMI result</param>
        private static List<Threat> GatherThreats(ref ManagementObjectCollection threatDetectionCollection)
        {
            // Starts empty and is returned empty when no detection passes the filter.
            var threats = new List<Threat>();

            // Each detection has its own try block, so one unreadable record is logged and skipped
            // while the others are still processed.
            foreach (ManagementObject detectedThreat in threatDetectionCollection)
                try
                {
                    // InitialDetectionTime uses ToString rather than ToSafeString, so a missing
                    // value throws. ManagementDateTimeConverter parses the WMI datetime text. A
                    // Resources value that is null or an empty array also throws; in each case the
                    // catch block below drops the detection.
                    var threat = new Threat
                    {
                        ThreatID = detectedThreat["ThreatID"].ToSafeString(),
                        DomainUser = detectedThreat["DomainUser"].ToSafeString(),
                        ProcessName = detectedThreat["ProcessName"].ToSafeString(),
                        InitialDetectionTime =
                            ManagementDateTimeConverter.ToDateTime(detectedThreat["InitialDetectionTime"].ToString()),
                        FileName = ((string[]) detectedThreat["Resources"])[0],
                        ThreatStatus =
                            Threat.GetThreatStatus(detectedThreat["ThreatStatusID"].ToSafeString())
                    };
                    // TryParse sets its out value to false or 0 on failure, so unparseable fields
                    // read as not successful, status 0 and mask 0.
                    bool.TryParse(detectedThreat["ActionSuccess"].ToSafeString(), out threat.ActionSuccess);
                    int.TryParse(detectedThreat["CurrentThreatExecutionStatusID"].ToSafeString(),
                        out threat.CurrentThreatExecutionStatusID);
                    int.TryParse(detectedThreat["AdditionalActionsBitMask"].ToSafeString(),
                        out threat.AdditionalActionsBitMask);
                    // Runs after the mask is parsed, so a failed parse maps 0 to "None".
                    threat.AdditionalAction = Threat.GetAdditionalActions(threat.AdditionalActionsBitMask);

                    // The id must parse as a ulong before it is put into the WQL text, so only a
                    // plain number reaches the query string. A non-numeric id skips the lookup and
                    // leaves Name null and both flags false.
                    if (ulong.TryParse(threat.ThreatID, out var threatId))
                        using (var s = new ManagementObjectSearcher(rootNamespace,
                            $"Select * from MSFT_MpThreat where ThreatID = {threatId}"))
                        {
                            // The searcher is disposed by the using block once the details are
                            // read.
                            var threatDetails = s.Get();
                            // Each match overwrites the fields below, so with several matching
                            // threats the last one wins.
                            if (threatDetails.Count > 0)
                                foreach (ManagementObject t in threatDetails)
                                {
                                    threat.Name = t["ThreatName"].ToSafeString();
                                    // A value that fails to parse leaves the flag false.
                                    bool.TryParse(t["DidThreatExecute"].ToSafeString(), out threat.DidExecute);
                                    // The property name is passed exactly as it appears here.
                                    bool.TryParse(t["isActive"].ToSafeString(), out threat.IsActive);
                                }
                        }

                    // Keeps a threat that is still active or was first seen within the last seven
                    // days. An inactive threat detected ten days ago is dropped, while an active
                    // one is kept at any age.
                    if (threat.IsActive || threat.InitialDetectionTime > DateTime.Now.AddDays(-7)) threats.Add(threat);
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, without the stack trace, and the
                    // detection is left out of the list.
                    Logger.Write("ERROR", "Issue trying to read a detected threat. " + ex.Message);
                }

            // Main adds metadata for each returned threat and sets the exit code from the last
            // one.
            return threats;
        }
    }
}
