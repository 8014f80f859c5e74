/*
 * Checks the Windows activation state and reports it through one shared Plugin object, which
 * collects an exit code, a summary and metadata and is finished with Exit. On 2003 or earlier it
 * reads the first Win32_WindowsProductActivation WMI row and sets its outcome from the activation,
 * evaluation and grace fields. On later systems Slmgr runs slmgr.vbs /dli through cscript and
 * parses labelled lines from its text, and Main maps the notification reason code to a readable
 * message. Any exception is logged, and Exit is still called at the end. SoftwareLicensingProduct
 * fills its fields from a SoftwareLicensingProduct WMI query when it is constructed.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Management;
using System.Text.RegularExpressions;
using PluginHelper;
using static PluginHelper.WMI;

namespace Activation
{
    internal class Program
    {
        private static Plugin activation = new Plugin {
            emptySummary = "No activation issues detected" // Set so if any metadata is found we'll act properly if none found
        };

        static void Main(string[] args)
        {
            try {
                // XP/2003 and earlier use a WMI call to read the activation state
                if (OS.Is2003OrPrior()) {
                    Logger.Write("DEBUG", "Running XP/2003 License Check");
                    ManagementObjectCollection results;
                    // TestWMI fills results through the out parameter, and the loop below reads at
                    // most one row.
                    activation.TestWMI(out results, @"SELECT * FROM Win32_WindowsProductActivation");
                    foreach (ManagementObject result in results){
                        Logger.Write("DEBUG", "Found License, reporting.");
                        var remainingEvaluationPeriod = result["RemainingEvaluationPeriod"].ToSafeString();
                        var remainingGracePeriod = result["RemainingGracePeriod"].ToSafeString();
                        // Convert.ToInt32 turns a null property into 0, so a missing
                        // ActivationRequired counts as not required; the evaluation and grace
                        // checks below may overwrite this exit code and summary, so the last
                        // condition that applies wins.
                        if (Convert.ToInt32(result["ActivationRequired"]) != 0) {
                            activation.ExitCode = 2;
                            activation.Summary = "Activation required";
                        }
                        // The comparison is on the string form, so only the exact text 2147483647
                        // (Int32.MaxValue) skips this block; any other value, including an empty
                        // one, enters it.
                        if (remainingEvaluationPeriod != "2147483647"){
                            activation.ExitCode = 20;
                            activation.Summary = "License is still in evaluation";

                            // More than 7 days gives exit 2 with the day count, and 7 or fewer
                            // keeps exit 20: 30 gives "License has 30 days left before
                            // expiration", while 5 stays "License is still in evaluation".
                            if (Convert.ToInt32(result["RemainingEvaluationPeriod"]) > 7){
                                activation.ExitCode = 2;
                                activation.Summary = "License has " + remainingEvaluationPeriod + " days left before expiration";
                            }
                            activation.AddMetadata("remaining_evaluation_period", remainingEvaluationPeriod, "", false);
                        }
                        // This runs after the evaluation check, so a non-default grace value
                        // replaces whatever exit code and summary that check set.
                        if (remainingGracePeriod != "2147483647"){
                            activation.ExitCode = 20;
                            activation.Summary = "License is still in grace period";

                            // The same 7-day split applies: 10 gives exit 2 with "out of grace
                            // period in 10 days", and 3 stays exit 20.
                            if (Convert.ToInt32(result["RemainingGracePeriod"]) > 7){
                                activation.ExitCode = 2;
                                activation.Summary = "License will be out of grace period in " + remainingGracePeriod + " days";
                            }
                            activation.AddMetadata("remaining_grace_period", remainingGracePeriod, "", false);
                        }
                        activation.AddMetadata("product_id", result["ProductID"].ToSafeString(), "", false);
                        activation.AddMetadata("caption", result["caption"].ToSafeString(), "", false);
                        activation.AddMetadata("activation_required", result["ActivationRequired"].ToSafeString(), "", false);
                        break; // We only go off of the first item found
                    }
                }
                // All other OS'es use slmgr
                else {
                    // Construction runs cscript synchronously and parses its output, so every
                    // field of license is already set on the next line.
                    Slmgr license = new Slmgr();

                    // IsEnglish is false only when the output lacks the English "License Status"
                    // label, because the parsing depends on English labels.
                    if (!license.IsEnglish) {
                        Logger.Write("DEBUG", "Non-English OS detected, skipping detailed activation checks.");
                        activation.emptySummary = "Non-english OS detected, skipping detailed activation checks.";
                        activation.Exit();
                    }

                    Logger.Write("DEBUG", "Activation license raw output: " + license.rawOutput);
                    // A label that is absent leaves its field as an empty string, so these checks
                    // add only the values that were actually found.
                    if (!String.IsNullOrWhiteSpace(license.licenseStatus)) {
                        activation.AddMetadata("license_status", license.licenseStatus, "", false);
                    }
                    if (!String.IsNullOrWhiteSpace(license.volumeExpiration)) {
                        activation.AddMetadata("volume_activation_expiration", license.volumeExpiration, "", false);
                    }
                    // Contains is case-sensitive, so output that shows only "Unlicensed" does not
                    // match "Licensed" and is flagged.
                    if (!license.rawOutput.Contains("Licensed")) {
                        activation.ExitCode = 2;
                        activation.Summary = "License issues detected";
                        if (!String.IsNullOrWhiteSpace(license.timeRemaining)) {
                            activation.AddMetadata("time_remaining", license.timeRemaining, "", false);
                        }
                        if (!String.IsNullOrWhiteSpace(license.notification)) {
                            // The notification is built by hand and added straight to the metadata
                            // list, unlike the AddMetadata calls used elsewhere.
                            Plugin.Metadata notification = new Plugin.Metadata {
                                name = "notification"
                            };
                            // The captured text runs to the end of the line, trailing period
                            // included, so the cases keep the period and the value is trimmed
                            // first. Matching is exact and case-sensitive, so "0x803F7001." would
                            // fall to the default case.
                            switch (license.notification.Trim()) {
                                case "0xC004F056.":
                                    notification.value = "License could not be activated through Microsoft KMS";
                                    break;
                                case "0xC004F057.":
                                    notification.value = "Windows is not a genuine copy";
                                    break;
                                case "0x803FA071.":
                                case "0xC004C770.":
                                case "0xC004C008.":
                                case "0xC004C020.":
                                    notification.value = "Key is being used in more computers than allowed";
                                    break;
                                case "0xC004F00F.":
                                case "0x8007232B.":
                                case "0xC004F074.":
                                case "0xC004F038.":
                                case "0x8007007B.":
                                case "0xC004F034.":
                                    notification.value = "Activated using a key that does not belong to this edition of Windows";
                                    break;
                                case "0x803f7001.":
                                    notification.value = "Invalid license entered";
                                    break;
                                default:
                                    // The default message includes the untrimmed code, so it shows
                                    // exactly what slmgr printed.
                                    notification.value = "Could not validate License. Please refer to the license troubleshooter (Error code: " + license.notification + ")";
                                    break;
                            }
                            activation.metadata.Add(notification);
                        }
                    }                    
                }
            }
            catch (Exception ex) {
                // Any failure in either branch is logged here, and control still reaches Exit, so
                // whatever was set before the exception is what gets reported.
                Logger.Write("ERROR", activation.DefaultTraceback(ex));
            }
            activation.Exit();
        }
    }

    /// <summary>
    /// Runs the slmgr query once in its constructor and exposes the raw text and the parsed labels
    /// as public fields.
    /// </summary>
    class Slmgr
    {
        public string rawOutput;
        public string licenseStatus;
        public string timeRemaining;
        public string notification;
        public string volumeExpiration;
        public bool IsEnglish = true;

        public Slmgr()
        {
            // Setup and start the process 
            Process license = new Process
            {
                StartInfo =
                   {
                       UseShellExecute = false,
                       RedirectStandardOutput = true,
                       ErrorDialog = false,
                       FileName = "cscript.exe",
                       Arguments = @"C:\Windows\System32\slmgr.vbs /dli"
                   }
            };
            license.Start();

            //Get the output into a string and wait for the application to finish
            rawOutput = license.StandardOutput.ReadToEnd();
            license.WaitForExit();

            // Each pattern takes everything after its label up to the line end, because . does not
            // match a newline; groups 1 and 2 capture the same text, and only group 1 is used.
            string licenseStatusRegex = "License Status: ((.*))";
            string timeRemainingRegex = "Time Remaining: ((.*))";
            string notificationRegex = "Notification Reason: ((.*))";
            string volumeExpirationRegex = "Volume activation expiration: ((.*))";
            
            // Only this one English label decides IsEnglish; parsing still runs, and on other
            // languages it gives empty fields.
            if  (!rawOutput.Contains("License Status")) {
                IsEnglish = false;
            }
            Regex licenseStatusPattern = new Regex(licenseStatusRegex, RegexOptions.Multiline);
            Match licenseStatusMatch = licenseStatusPattern.Match(rawOutput);
            // Match returns the first occurrence only; when there is no match, Groups[1].Value is
            // an empty string and not null.
            licenseStatus = licenseStatusMatch.Groups[1].Value;

            Regex timeRemainingPattern = new Regex(timeRemainingRegex, RegexOptions.Multiline);
            Match timeRemainingMatch = timeRemainingPattern.Match(rawOutput);
            timeRemaining = timeRemainingMatch.Groups[1].Value;

            Regex notificationPattern = new Regex(notificationRegex, RegexOptions.Multiline);
            Match notificationMatch = notificationPattern.Match(rawOutput);
            notification = notificationMatch.Groups[1].Value;

            Regex volumeExpirationPattern = new Regex(volumeExpirationRegex, RegexOptions.Multiline);
            Match volumeExpirationMatch = volumeExpirationPattern.Match(rawOutput);
            volumeExpiration = volumeExpirationMatch.Groups[1].Value;
        }
    }

    // http://social.technet.microsoft.com/wiki/contents/articles/6047.how-to-use-wmi-c-to-detect-anytune-windows-system-activation-status-non-genuine-internet-connectivity-or-expiration.aspx
    class SoftwareLicensingProduct
    {
        public int LicenseStatus;
        public int LicenseStatusReason;
        public DateTime EvaluationEndDate;
        public int ExtendedGrace;
        public int GenuineStatus;
        public int GracePeriodRemaining;
        public string KeyManagementServiceMachine;
        public string LicenseFamily;

        /// <summary>
        /// The query filters on a fixed ApplicationID, so only products with that ID fill the
        /// fields.
        /// </summary>
        private string query = 
            "SELECT * FROM SoftwareLicensingProduct WHERE ApplicationID = \"55c92734-d682-4d71-983e-d6ec3f16059f\"";

        public SoftwareLicensingProduct()
        {
            Query out_query = new Query(query);
            // When the query fails, every field keeps its default: 0, null, or DateTime.MinValue.
            if (out_query.Success)
            {
                // Each row overwrites every field, so after several matching rows the last row's
                // values remain.
                foreach (ManagementObject result in out_query.Results)
                {
                    // Convert.ToInt32 turns a null property into 0, so a missing numeric value
                    // reads as 0 here.
                    LicenseStatus = Convert.ToInt32(result["LicenseStatus"]);
                    LicenseStatusReason = Convert.ToInt32(result["LicenseStatusReason"]);
                    // EvaluationEndDate is read from its DMTF datetime text, so a value in a
                    // format the converter cannot read throws here.
                    EvaluationEndDate = ManagementDateTimeConverter.ToDateTime(result["EvaluationEndDate"].ToString());
                    GenuineStatus = Convert.ToInt32(result["GenuineStatus"]);
                    GracePeriodRemaining = Convert.ToInt32(result["GracePeriodRemaining"]);
                    ExtendedGrace = Convert.ToInt32(result["ExtendedGrace"]);
                    KeyManagementServiceMachine = result["KeyManagementServiceMachine"].ToSafeString();
                    // LicenseFamily uses ToString, unlike the ToSafeString call above, so this
                    // property must be non-null or the constructor throws.
                    LicenseFamily = result["LicenseFamily"].ToString();

                }
            }
        }
    }
}
