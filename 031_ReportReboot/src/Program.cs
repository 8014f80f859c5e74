/*
 * Checks whether the machine has booted since the boot time saved in settings, and reports the
 * result through a shared plugin object. Main reads the stored boot time, or seeds it with the
 * current one on first run, and then compares it with the current boot. A newer boot sets exit
 * code 2, adds metadata and a shutdown reason from GetLastRebootReason, and saves the new boot
 * time. The plugin's Exit call runs at the end on every path, including errors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using PluginHelper;

namespace ReportReboot
{
    class Program
    {
        /// <summary>
        /// Main sets the summary, exit code and metadata on this object before Exit is called.
        /// </summary>
        static PluginHelper.Plugin ReportReboot = new PluginHelper.Plugin { emptySummary = "No reboot found", CheckErrors = false };

        static void Main(string[] args)
        {
            try
            {
                if (PluginHelper.Settings.Load("RebootNotice", "Enabled") == "1")
                {
                    DateTime LastKnownBootTime;
                    DateTime nowBoot = Attributes.GetLastBoot();
                    string LastReason = "";
                    try
                    {
                        // The setting holds a FILETIME value as a decimal string, so a missing or
                        // non-numeric value lands in the catch.
                        LastKnownBootTime =
                            DateTime.FromFileTime(
                                long.Parse(Settings.Load("RebootNotice", "LastKnownBoot"))); //Fails if not created.
                    }
                    catch (Exception e)
                    {
                        Logger.Write("WARN","No previous last known boot found (normal if first run). " + e.Message);
                        // Seeding with the current boot makes the comparison below equal, so the
                        // first run raises no alert.
                        Settings.Update("RebootNotice", "LastKnownBoot", nowBoot.ToFileTime().ToString());
                        LastKnownBootTime = nowBoot;
                    }
                    ReportReboot.AddMetadata("prior_boot_time", LastKnownBootTime.ToStandardString());
                    ReportReboot.emptySummary = "Last System Boot Time: " + LastKnownBootTime.ToStandardString();

                    Logger.Write("DEBUG", "Last known reboot: " + LastKnownBootTime.ToStandardString());

                    // Only a strictly later boot counts, so equal times leave the exit code and
                    // summary unchanged.
                    if (LastKnownBootTime < nowBoot)
                    {
                        Logger.Write("INFO", "Newer reboot found: " + nowBoot.ToStandardString());
                        ReportReboot.ExitCode = 2;
                        ReportReboot.Summary = "[Alert] The system has been rebooted.  Previous recorded boot time: " +
                                               nowBoot.ToStandardString();
                        ReportReboot.Summary = ReportReboot.emptySummary;
                        LastReason = GetLastRebootReason(LastKnownBootTime);
                        ReportReboot.AddMetadata("reboot_time", nowBoot.ToStandardString());
                        ReportReboot.AddMetadata("last_shutdown_reason", LastReason);

                        // Saving the new boot time stops the next run from reporting the same
                        // reboot.
                        PluginHelper.Settings.Update("RebootNotice", "LastKnownBoot",nowBoot.ToFileTime().ToString());
                    }
                }
                else
                {
                    ReportReboot.ExitCode = 25;
                    ReportReboot.Summary = "Reboot Notice plugin is disabled.";
                    Logger.Write("INFO","Skipping RebootNotice plugin as it is disabled. Exit hidden (25)");
                }

            }
            catch (Exception e)
            {
                // The error is only logged, and control still reaches Exit below.
                Logger.Write("ERROR","Error in Reboot Notice plugin: " + e.Message);
            }
            ReportReboot.Exit();
        }


        public static string GetLastRebootReason(DateTime date)
        {
            string message = "";
            // Gets the System log records with this ID from the given date onward; the last
            // summary becomes the reason, or an empty string if there are none.
            List<EventRecord> ER = WindowsLog.GetRecords("System", date, "1074");

            if (ER.Count > 0)
            {
                message = WindowsLog.GetSummaries(ER).Last();
            }
            return message;
        }



    }


}
