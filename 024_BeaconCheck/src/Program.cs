/*
 * Reports the health of the "MonitoringBeacon" Windows service to a sensor plugin, but only when a
 * status file left by the client says beacon reporting is on. Main first asks BeaconEnabled, which
 * reads that file with a regex and falls back to false on any failure, then reads the service
 * status. A stopped or paused service, or any exception while querying it, sets the exit code to
 * CRITICAL with a matching summary; otherwise the OK defaults stand when plugin.Exit is called.
 */
using System;
using System.Linq;
using PluginHelper;
using System.ServiceProcess;
using System.Dynamic;
using System.IO;
using System.Text.RegularExpressions;
namespace BeaconCheck
{
    class Program
    {
        static void Main(string[] args)
        {
            //set information for the sensor
            var plugin = new Plugin()
            {
                emptySummary = "No issues found with Beacon",
                ExitCode = ExitCode.OK,
                visible=false
            };
            try
            {
                if (BeaconEnabled())
                {
                    //get the service
                    ServiceController sc = new ServiceController("MonitoringBeacon");
                    var status = sc.Status; //may trigger the possible exception
                    // Only Stopped and Paused count as failures; pending states such as
                    // StartPending or StopPending leave the OK result in place.
                    if (status == ServiceControllerStatus.Stopped || status == ServiceControllerStatus.Paused)
                    {
                        plugin.ExitCode = ExitCode.CRITICAL;
                        Logger.Write("ERROR", "Beacon Client service is not running: " + status);
                        plugin.Summary = "Beacon Client service is not running: " + status;
                    }
                }
            }
            catch (Exception e)
            {
                plugin.ExitCode = ExitCode.CRITICAL;
                // The exception message decides the wording: text containing "was not found on
                // computer" gets the not-found summary, anything else the general service-error
                // one, and both include the full exception text.
                if (e.Message.Contains("was not found on computer"))
                {
                    Logger.Write("ERROR", "Beacon Client was not found on the system: " + e.ToString());
                    plugin.Summary = "Beacon Client was not found on the system: " + e.ToString();
                }
                else
                {
                    Logger.Write("ERROR", "Beacon Client is experiencing a service error: " + e.ToString());
                    plugin.Summary = "Beacon Client is experiencing a service error: " + e.ToString();
                }
            }

            //exit plugin
            plugin.Exit();
        }

        public static bool BeaconEnabled()
        {
            bool enabled = false;
            // The file is looked for two directories above the plugin's working directory.
            string statusfile = Settings.WorkingDirectory + @"\..\..\.last_status";
            try
            {
                if (File.Exists(statusfile))
                {
                    // Create a regular expression
                    Regex r = new Regex(@"beacon_reporting"":(\w+).");
                    Match m = r.Match(File.ReadAllText(statusfile));
                    if (m.Success)
                    {
                        // bool.Parse accepts only true or false in any letter case; any other
                        // value throws, is logged below, and leaves enabled false.
                        enabled = bool.Parse(m.Groups[1].Value);
                    }
                }
                else
                {
                    Logger.Write("WARN", "Last status file not found (normal if this is first run of Monitoring Client)");
                }
            }
            catch (Exception e) //catch any unexpected errors
            {
                Logger.Write("ERROR", "Unexpected error while trying to read beacon status: " + e.Message);
            }
            // True only when the file exists, the pattern matches and the value parses to true.
            return enabled;
        }
    }
}
