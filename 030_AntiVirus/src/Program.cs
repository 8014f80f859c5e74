/*
 * Reads antivirus products from the local Windows Security Center through WMI and reports each
 * product's name, enabled state, definition status and binary path into a shared plugin result
 * object. Main drives the whole check: it rejects servers, chooses the WMI namespace by OS
 * version, runs the query, and decodes each product's state code from hexadecimal. Any missing or
 * unhealthy antivirus sets exit code 20 with a summary. Failures are turned into that same exit
 * code instead of propagating.
 */
using System;
using System.Management;


namespace AntiVirus
{
    class Program
    {
        /// <summary>
        /// Collects metadata, summary and exit code across all of Main; emptySummary is set here
        /// for the case where no failing path writes its own summary.
        /// </summary>
        static PluginHelper.Plugin antivirus = new PluginHelper.Plugin
            {
                emptySummary = "An AntiVirus package is installed and up to date"
            };

        static readonly string WMI_STRING = "SELECT * FROM AntivirusProduct";

        static void Main(string[] args)
        {
            try
            {
                if (!PluginHelper.OS.IsServer())
                {
                    string queryTarget = Environment.OSVersion.Version.Major > 5 ? "SecurityCenter2" : "SecurityCenter";
                    string wmiLocation = string.Format(@"\\{0}\root\{1}", "127.0.0.1", queryTarget);

                    ConnectionOptions mgmtOptions = new ConnectionOptions
                    {
                        EnablePrivileges = true,
                        Impersonation = ImpersonationLevel.Impersonate
                    };

                    PluginHelper.Logger.Write("DEBUG", "Testing WMI for Antivirus plugin");
                    ManagementObjectCollection moc;
                    // Fills moc with the query results, which the count check below then reads.
                    antivirus.TestWMI(out moc, WMI_STRING, wmiLocation, mgmtOptions);

                    if (moc.Count > 0)
                    {
                        // This stays false unless at least one product's state decodes as enabled,
                        // and it drives the "none are enabled" result after the loop.
                        bool has_enabled_av = false;
                        foreach (ManagementObject mo in moc)
                        {
                            PluginHelper.Plugin.Metadata av_package = new PluginHelper.Plugin.Metadata
                            {
                                name = PluginHelper.Extensions.ToSafeString(mo["displayName"]),
                                datatype = "array"
                            };

                            PluginHelper.Logger.Write("DEBUG", "Reporting on Antivirus " + av_package.name);
                            PluginHelper.Plugin.Metadata is_update_part_of_quality_definitions = new PluginHelper.Plugin.Metadata
                            {                                
                                name = "update_status",
                            };
                            PluginHelper.Plugin.Metadata av_package_enabled = new PluginHelper.Plugin.Metadata
                            {
                                name = "enabled",
                                datatype = "boolean"
                            };
                            // The state is formatted as six hex digits: digits three and four give
                            // the enabled flag and digits five and six give the definition status.
                            // For example, "061000" has "10" in the middle, so it counts as
                            // enabled, and "00" at the end, so it is up to date.
                            try
                            {
                                // https://www.eventsentry.com/blog/2014/12/security-center-monitoring-part 3-evaluating-av-status.aspx
                                string state = PluginHelper.Extensions.ToHexadecimal(mo["productState"], "X6");
                                // Enabled/Disabled status
                                string last_two_of_four = state.Substring(2, 2);
                                if (last_two_of_four == "00" || last_two_of_four == "01")
                                {
                                    av_package_enabled.value = false;
                                }
                                else
                                {
                                    has_enabled_av = true;
                                    av_package_enabled.value = true;
                                }
                                // Up to date/out of date status
                                last_two_of_four = state.Substring(4, 2);
                                // Any code other than "00" or "10" leaves update_status without a
                                // value.
                                switch (last_two_of_four)
                                {
                                    case "00":
                                        is_update_part_of_quality_definitions.value = "Up to date";                                        
                                        break;
                                    case "10":
                                        is_update_part_of_quality_definitions.value = "Out of date";                                      
                                        // Each out-of-date product overwrites the summary, so the
                                        // last one in the loop is reported. The none-enabled check
                                        // below can still replace it.
                                        antivirus.Summary = av_package.name + "'s definitions are out of date";
                                        antivirus.ExitCode = 20;
                                        break;
                                }
                                // Both children are added only after decoding succeeds. If
                                // Substring throws, the catch adds a last_updated child instead,
                                // even if has_enabled_av was already set.
                                av_package.children.Add(av_package_enabled);
                                av_package.children.Add(is_update_part_of_quality_definitions);
                            }
                            catch (Exception ex)
                            {
                                PluginHelper.Logger.Write("DEBUG", "Unable to use product state to find the state of " + av_package.name + ". Using backup for last update. Error: " + ex.Message);
                                av_package.AddChildren("last_updated", PluginHelper.Extensions.ToSafeString(mo["productUptoDate"]), "", false);
                            }
                            try
                            {
                                // This runs separately from state decoding, so a missing binary
                                // path does not stop the package from being added.
                                av_package.AddChildren("binary", PluginHelper.Extensions.ToSafeString(mo["pathToSignedProductExe"]), "", false);
                            }
                            catch
                            {
                                PluginHelper.Logger.Write("DEBUG", "Unable to get path to signed exe for " + av_package.name);
                            }
                            antivirus.metadata.Add(av_package);
                        }
                        // If products exist but none decode as enabled, this result replaces any
                        // out-of-date summary.
                        if (!has_enabled_av)
                        {
                            antivirus.Summary = "At least one Antivirus found but none are enabled";
                            antivirus.ExitCode = 20;
                        }
                    }
                    else
                    {
                        PluginHelper.Logger.Write("INFO", "No AntiVirus found");
                        antivirus.Summary = "No AntiVirus found";
                        antivirus.ExitCode = 20;
                    }
                }
                else
                {
                    PluginHelper.Logger.Write("WARN", "System found to be server, Antivirus plugin not supported.");
                        antivirus.ExitCode = 20;
                        antivirus.Summary = "Antivirus plugin is not supported on server architecture.";
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the WMI connection or query, ends here with
                // code 20 and the full exception text in the summary.
                antivirus.ExitCode = 20;
                antivirus.Summary = "AntiVirus checking not yet supported on this system: " + ex.ToString();
            }
            // Exit is reached on every path because neither catch rethrows.
            antivirus.Exit();
        }
    }
}
