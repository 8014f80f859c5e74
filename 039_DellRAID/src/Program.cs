/*
 * Entry point of the plugin. It loads the saved disk baseline, runs the OpenManage reports,
 * publishes metadata and reports hardware changes. It then sets the summary and exit code from the
 * validation findings. Exit code 2 marks findings, 20 or 25 a missing omreport.exe, and Critical
 * any other exception.
 */
using System;
using PluginHelper;
using System.Linq;
using System.Text;

namespace DellRAID
{
    class Program
    {
        private const string PluginName = @"DellRAID";
        private const string LineBreak = "\r\n";

        private static Plugin DellRAIDPlugin = new Plugin();

        static void Main(string[] args)
        {
            DellRAIDPlugin.emptySummary = "No errors were found";

            try
            {
                OpenManage openManage = new OpenManage(DellRAIDPlugin);
                // Loaded before the reports so PhysicalDisksMonitored is already set when the
                // handler below checks it.
                openManage.LoadSettings();

                try
                {
                    openManage.RunAllReports();
                    openManage.PopulatePluginMetaData();
                    // Runs after PopulatePluginMetaData, so change notices follow the inventory
                    // items in the metadata list.
                    openManage.DetectDriveChanges();

                    var errors = openManage.Validate();

                    if (errors.Any())
                    {
                        DellRAIDPlugin.ExitCode = 2;
                        // Starts with a header line, then adds one line per finding: its name, a
                        // period, a space and its value, each ending in CRLF.
                        DellRAIDPlugin.Summary = errors.Aggregate(new StringBuilder(@"Dell OpenManage reported some errors." + LineBreak), (sb, error) => sb.AppendFormat(@"{0}. {1}{2}", error.name, error.value, LineBreak), sb => sb.ToString());
                    }
                }
                catch (Exception e)
                {
                    // Process.Start reports a missing executable with this Windows message; any
                    // other exception goes to the outer handler.
                    if (e.Message.Contains(@"The system cannot find the file specified"))
                    {
                        if(openManage.PhysicalDisksMonitored == null)
                        {
                            DellRAIDPlugin.Summary = "Dell OpenManage is not installed.";
                            DellRAIDPlugin.ExitCode = 25;
                        }
                        else
                        {
                            DellRAIDPlugin.ExitCode = 20;
                            DellRAIDPlugin.Summary = "Dell OpenManage is no longer installed.";
                        }
                    }
                    else
                    {
                        // throw these back up
                        throw;
                    }
                }
            }
            catch(Exception e)
            {
                DellRAIDPlugin.Summary = @"An error has occurred: " + e.ToString();
                Logger.Write(@"ERROR", @"An error has occurred: " + e.ToString());

                DellRAIDPlugin.ExitCode = (int)Plugin.ExitCodes.Critical;
            }
            finally
            {
                // Runs even after a critical error, so LastReport records every attempt.
                Settings.Update(PluginName, @"LastReport", DateTime.Now.ToString());

                DellRAIDPlugin.Exit();
            }
        }
    }
}
