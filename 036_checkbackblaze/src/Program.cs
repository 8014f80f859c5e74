/*
 * Runs as a console check on the Backblaze client: it builds an Info snapshot, compares selected
 * values with those stored through Settings under the "backblaze" section by the previous run, and
 * sets Summary, ExitCode and metadata on one shared static Plugin. Later checks overwrite Summary
 * and ExitCode from earlier ones, so the last check that fires decides what is reported. The
 * stored Installed value moves from "Installed" to "Previously" so that a removal is reported
 * across runs. License details are gathered into an Expiration object that CheckExpirationItem
 * saves as JSON, and Backblaze.Exit() runs whether or not an exception occurred.
 */
using System;
using PluginHelper;
using Newtonsoft.Json;
using System.Linq;

namespace check_backblaze
{
    class Program
    {
        /// <summary>
        /// Static so every step of Main writes into the same result object that Exit reports.
        /// </summary>
        static Plugin Backblaze = new Plugin { emptySummary = "No issues with BackBlaze found" };

        static void Main(string[] args)
        {
            try
            {
                Logger.Write("DEBUG", "Gathering Backblaze info");
                // Read before Info is built; on a first run it defaults to "False", which matches
                // neither "Installed" nor "Previously", so a missing folder then reaches the
                // not-installed branch.
                string Installed = Settings.Load("backblaze", "Installed", "False");
                Info backblaze = new Info();

                if (backblaze.Installed)
                {
                    // renewable starts false and only becomes true once a license expiry date is
                    // parsed below.
                    Plugin.Expiration newExpiration = new Plugin.Expiration { vendor = "Backblaze", renewable = false };
                    // Stores "Installed", so a later removal matches the "Installed" branch.
                    if (!Installed.ContainsIgnoreCase("Installed")) { Settings.Update("backblaze", "Installed", "Installed"); }
                    Backblaze.AddMetadata("version", backblaze.Version);

                    // An empty value means the sync host file could not be read, so no frozen
                    // warning is raised in that case.
                    if (!string.IsNullOrWhiteSpace(backblaze.SafetyFrozen) && backblaze.SafetyFrozen != "not_frozen")
                    {
                        Backblaze.Summary = "WARNING: Backblaze frozen state is " + backblaze.SafetyFrozen;
                        Backblaze.ExitCode = 2;
                    }
                    Backblaze.AddMetadata("frozen_status", backblaze.SafetyFrozen);

                    Logger.Write("DEBUG", "Checking Backblaze online name");
                    string storedOnlineName = Settings.Load("backblaze", "OnlineName", null).ToSafeString();
                    // Only a non-empty current name is compared. On a first run the stored value
                    // is empty, so the name is saved without an alert; after a rename the alert
                    // fires once and the new name is stored, so later runs stay quiet.
                    if (!string.IsNullOrWhiteSpace(backblaze.OnlineName) && storedOnlineName != backblaze.OnlineName)
                    {
                        if (!string.IsNullOrWhiteSpace(storedOnlineName))
                        {
                            Backblaze.ExitCode = 2;
                            Backblaze.Summary = "Online name has changed from " + storedOnlineName + " to " + backblaze.OnlineName;
                        }
                        Settings.Update("backblaze", "OnlineName", backblaze.OnlineName);
                    }
                    Backblaze.AddMetadata("online_name", backblaze.OnlineName);

                    Logger.Write("DEBUG", "Checking Backblaze login name");
                    string storedLoginName = Settings.Load("backblaze", "LoginName", null).ToSafeString();
                    // Same pattern as the online name: a mismatch saves the new value, and exit
                    // code 20 is raised only when a stored online name already exists.
                    if (!string.IsNullOrWhiteSpace(backblaze.LoginName) && storedLoginName != backblaze.LoginName)
                    {
                        if (!string.IsNullOrWhiteSpace(storedOnlineName))
                        {
                            Backblaze.ExitCode = 20;
                            Backblaze.Summary = "Login name has changed from " + storedLoginName + " to " + backblaze.LoginName;
                        }
                        Settings.Update("backblaze", "LoginName", backblaze.LoginName);
                    }

                    // Using the login name as the license key lets CheckExpirationItem replace the
                    // stored item when the account changes.
                    newExpiration.license_key = backblaze.LoginName;
                    Backblaze.AddMetadata("login_name", backblaze.LoginName);

                    Logger.Write("DEBUG", "Checking Backblaze license status");
                    string storedLicenseStatus = Settings.Load("backblaze", "LicenseStatus", null).ToSafeString();
                    if (!string.IsNullOrWhiteSpace(backblaze.LicenseStatus) && storedLicenseStatus != backblaze.LicenseStatus)
                    {
                        if (!string.IsNullOrWhiteSpace(storedOnlineName))
                        {
                            Backblaze.ExitCode = 20;
                            Backblaze.Summary = "License status has changed from " + storedLicenseStatus + " to " + backblaze.LicenseStatus;
                        }
                        Settings.Update("backblaze", "LicenseStatus", backblaze.LicenseStatus);
                    }

                    try
                    {
                        // Expects a status shaped like "expires_" followed by a yyyyMMdd date; a
                        // value with no underscore throws on licenseParts[1] and is caught below,
                        // so no expiry data is reported.
                        string[] licenseParts = backblaze.LicenseStatus.Split('_');
                        Logger.Write("INFO", "Backblaze expiration found");

                        DateTime licenseExpiration = DateTime.ParseExact(Plugin.TruncateLongString(licenseParts[1], 8), "yyyyMMdd",
                                                       System.Globalization.CultureInfo.InvariantCulture);
                        // Both dates fall at midnight, so TotalDays is a whole number; an expiry
                        // ten days after today gives 10.
                        double daysToExpiration = (licenseExpiration - DateTime.Today).TotalDays;

                        if (licenseParts[0].Contains("expired") || licenseParts[0].Contains("expires"))
                        {
                            Logger.Write("DEBUG", "Reporting on license that is soon to expire");

                            // Traced: 5 days gives exit 20 "expiring soon"; 0 or a negative value
                            // gives exit 2 "expired"; exactly 1, or 20 and above, matches neither
                            // branch and only adds metadata.
                            if (daysToExpiration > 1 && daysToExpiration < 20)
                            {
                                Backblaze.ExitCode = 20;
                                Backblaze.Summary = "Backblaze is expiring soon on " + licenseExpiration.ToStandardString(true);
                            }
                            else if (daysToExpiration < 1)
                            {
                                Backblaze.ExitCode = 2;
                                Backblaze.Summary = "Backblaze has expired";
                            }

                            Backblaze.AddMetadata("license_status", licenseParts[0] + " " + licenseExpiration.ToStandardString(false));

                            // Set only when the date parsed and the status says expired or
                            // expires; otherwise expires_at keeps its default.
                            newExpiration.expires_at = TimeStamp.DatetimeToUTC(licenseExpiration).ToString();
                            newExpiration.renewable = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("ERROR", "Problem parsing license expiration: " + ex);
                    }

                    Backblaze.AddMetadata("mount_points", Common.ToMetadataList<string>(backblaze.MountPoints));
                    Backblaze.AddMetadata("max_file_size", SizeConvertion.ReadableSize(backblaze.MaxFileSize, true));
                    Backblaze.AddMetadata("schedule_type", backblaze.ScheduleType);

                    Logger.Write("DEBUG", "Checking Backblaze last backup time");
                    // "0", an empty string left by an unreadable file, or any non-numeric text
                    // skips this block and is only logged.
                    if (backblaze.LastBackup != "0" && long.TryParse(backblaze.LastBackup, out long milisec))
                    {
                        // The value is treated as milliseconds added to the base returned by
                        // TimeStamp.GetUnixTime, marked as UTC.
                        DateTime lastBackup = DateTime.SpecifyKind(TimeStamp.GetUnixTime(), DateTimeKind.Utc);
                        lastBackup = lastBackup.AddMilliseconds(milisec);

                        if (Settings.MonitorBackups)
                        {
                            // Compared with local DateTime.Now; with BackupWarnInterval of 7, a
                            // last backup 8 days ago raises exit 2.
                            if (lastBackup < DateTime.Now.AddDays(-Settings.BackupWarnInterval))
                            {
                                Backblaze.ExitCode = 2;
                                Backblaze.Summary = "Backblaze has not completed a backup since " + lastBackup.ToStandardString(false);
                            }
                        }

                        Backblaze.AddMetadata("last_backup", lastBackup.ToStandardString(true));
                    }
                    else
                    {
                        Logger.Write("DEBUG", "No usable last backup time was found. " + backblaze.LastBackup);
                    }

                    Plugin.Metadata statusData = new Plugin.Metadata { name = "status" };
                    // States other than these two leave value unset, but the entry is still added
                    // below.
                    switch (backblaze.Status)
                    {
                        case "transmitting":
                            statusData.value = "Transmitting";
                            break;
                        case "not_running":
                            statusData.value = "Idle";
                            break;
                    }
                    Backblaze.metadata.Add(statusData);

                    Plugin.Metadata licenseData = new Plugin.Metadata { name = "license" };
                    // current is set for the two billing kinds, delete for canceled, deleted and
                    // any unknown value, and the trial sets neither.
                    switch (backblaze.License)
                    {
                        case "trial_15_days_free":
                            newExpiration.product = "Trial";
                            licenseData.value = "15 Day Free Trial";
                            break;
                        case "unlimitedstorage_billing":
                            newExpiration.product = "Unlimited";
                            licenseData.value = "Unlimited Storage";
                            newExpiration.current = true;
                            break;
                        case "billing_canceled":
                            newExpiration.product = "BackBlaze";
                            licenseData.value = "Canceled";
                            newExpiration.delete = true;
                            break;
                        case "billing_active":
                            newExpiration.product = "BackBlaze";
                            licenseData.value = "Active";
                            newExpiration.current = true;
                            break;
                        case "deleted":
                            newExpiration.product = "BackBlaze";
                            licenseData.value = "Deleted";
                            newExpiration.delete = true;
                            break;
                        default:
                            newExpiration.product = "BackBlaze";
                            licenseData.value = backblaze.License;
                            newExpiration.delete = true;
                            Logger.Write("WARN", "Unexpected license value found: " + backblaze.License);
                            break;
                    }
                    Backblaze.metadata.Add(licenseData);

                    CheckExpirationItem(newExpiration);
                }
                else if (Installed.ContainsIgnoreCase("Installed"))
                {
                    Backblaze.Summary = "Backblaze has been removed";
                    Backblaze.ExitCode = 2;
                    Settings.Update("backblaze", "Installed", "Previously");
                }
                else if (Installed.ContainsIgnoreCase("Previously"))
                {
                    Backblaze.Summary = "Backblaze has been removed";
                    Backblaze.ExitCode = 20;

                    try
                    {
                        // Any failure to load or parse the stored item is swallowed so the removal
                        // report still goes out.
                        Plugin.Expiration oldExpiration = JsonConvert.DeserializeObject<Plugin.Expiration>(Settings.Load("backblaze", "Expiration", null));
                        oldExpiration.delete = true;
                    }
                    catch { }
                }
                else
                {
                    Logger.Write("INFO", "BackBlaze not installed. Exiting 25 (hidden)");
                    Backblaze.Summary = "BackBlaze not installed";
                    // Exit code 25 is the value the log line calls hidden.
                    Backblaze.ExitCode = 25;
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged, and execution still reaches Exit with whatever Summary
                // and ExitCode were set before it.
                Logger.Write("ERROR", Backblaze.DefaultTraceback(ex));
            }
            Backblaze.Exit();
        }

        /// <summary>
        /// Loads the previous Expiration JSON and keeps it unless its product or license_key differ
        /// from the new item, in which case the new item replaces it. When both match, the stored
        /// item is saved back unchanged, so fields such as expires_at from the new item are not
        /// persisted.
        /// </summary>
        public static void CheckExpirationItem(Plugin.Expiration newExpiration)
        {
            Plugin.Expiration oldExpiration;
            try
            {
                oldExpiration = JsonConvert.DeserializeObject<Plugin.Expiration>(Settings.Load("backblaze", "Expiration", null));

                // If deserialization yields null, this read throws and sends the call to the
                // catch, the same path as a missing setting.
                string _ = oldExpiration.product;

                if (oldExpiration.product != newExpiration.product || oldExpiration.license_key != newExpiration.license_key)
                {
                    oldExpiration.delete = true;
                    oldExpiration = newExpiration;
                }
            }
            catch (Exception e)
            {
                Logger.Write("WARN", "Unable to parse previous expiration item (ignore if first time running). Error: " + e.Message);
                // On a first run, or with unreadable stored JSON, the new item becomes the saved
                // one.
                oldExpiration = newExpiration;
            }

            // Whichever object remains after the comparison is serialized and stored for the next
            // run.
            Settings.Update("backblaze", "Expiration", JsonConvert.SerializeObject(oldExpiration));
        }
    }
}
