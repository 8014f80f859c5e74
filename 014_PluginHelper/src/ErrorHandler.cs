/*
 * Maps raw failure summaries from plugins onto a fixed set of exit codes and user-facing messages.
 * Handle tests the summary for known error phrases, without regard to case and in a fixed order.
 * The first match replaces both the code and the text, and an unmatched summary comes back
 * unchanged. Memory errors are the only case that keeps state: a counter stored through Settings
 * under Helper and MemoryErrorCount escalates repeated failures.
 */
namespace PluginHelper
{
    using System;
    using System.Management;
    using System.Xml.XPath;
    using System.Linq;

    public static class ErrorHandler
	{
        public static Tuple<int, string> Handle(int ExitCode, string Summary)
        {
            // The default result is the input pair, which is returned when no phrase matches.
            Tuple<int, string> newRet = new Tuple<int, string>(ExitCode, Summary);
            try
            {
                if(Summary.ContainsIgnoreCase("Out of memory") || Summary.ContainsIgnoreCase("OutOfMemoryException") || Summary.ContainsIgnoreCase("Insufficient system resources exist to complete the requested service") || Summary.ContainsIgnoreCase("Insufficient memory to continue the execution of the program"))
                {
                    //Indicates that they are out of memory
                    int outOfMemCheck;
                    // A missing or non-numeric stored count starts from 0.
                    if (!int.TryParse(Settings.Load("Helper", "MemoryErrorCount"), out outOfMemCheck))
                    {
                        Logger.Write("DEBUG", "Unable get MemoryErrorCount. Using default of 0");
                        outOfMemCheck = 0;
                    }
                    // Trace: stored counts of 0, 1 and 2 each increment the counter and return 20.
                    // The next failure finds 3, resets the counter to 0 and returns 2, and then
                    // the cycle repeats.
                    if (outOfMemCheck == 3)
                    {
                            //Yellow alert this to the user - they are unable to run this plugin
                        Settings.Update("Helper", "MemoryErrorCount", "0");
                        newRet = new Tuple<int, string>(2, "The system did not have enough memory to run this plugin.  This error has occurred two times prior to this notification.");
                    }
                    else
                    {
                        Settings.Update("Helper", "MemoryErrorCount", (++outOfMemCheck).ToString());
                        newRet = new Tuple<int, string>(20, "The system did not have enough memory to run this plugin.");
                    }
                }
                else if(Summary.ContainsIgnoreCase("A system shutdown is in progress") || Summary.ContainsIgnoreCase("Shutting down"))
                {
                    // Shutdown failures return exit code 0 together with an explanatory message.
                    newRet = new Tuple<int, string>(0, "The plugin could not be run due to the computer being in process of shutting down.");
                }
                else if(Summary.ContainsIgnoreCase("Invalid namespace") || Summary.ContainsIgnoreCase("Invalid class"))
                {
                    // Missing WMI namespaces or classes map to exit code 25.
                    newRet = new Tuple<int, string>(25, "This plugin is not supported on this system");
                }
                else if(Summary.ContainsIgnoreCase("Provider load failure"))
                {
                    newRet = new Tuple<int, string>(20, "Plugin failure due to WMI provider load failure. See the WMI plugin or run WMIdiag for more information.");
                }
                else if(Summary.ContainsIgnoreCase("Provider failure"))
                {
                    newRet = new Tuple<int, string>(20, "WMI Provider failure temporarily preventing this plugin from working. If problem persists, see the WMI plugin or run WMIdiag for more information.");
                }
                else if(Summary.ContainsIgnoreCase("Quota violation"))
                {
                    newRet = new Tuple<int, string>(20, "Quota limit reached for WMI queries. Contact support for more information");
                }
                else if(Summary.ContainsIgnoreCase("The service did not respond to the start or control request in a timely fashion"))
                {
                    newRet = new Tuple<int, string>(20, "The plugin was unable to complete a service request. If problem persists, please contact support");
                }
                else if(Summary.ContainsIgnoreCase("event log file is corrupted"))
                {
                    newRet = new Tuple<int, string>(2, "The event log file is corrupted. Unable to open/read");
                }
                else if(Summary.ContainsIgnoreCase("The paging file is too small for this operation to complete."))
                {
                    newRet = new Tuple<int, string>(2, "The plugin was unable to complete due to the paging file for the system being too small to complete the necessary operations");
                }
                else if (Summary.ContainsIgnoreCase("The RPC server is unavailable"))
                {
                    newRet = new Tuple<int, string>(20, "The RPC server is unavailable");
                }
            }
            catch(Exception e)
            {
                // A null Summary makes ContainsIgnoreCase throw. That exception, or a Settings
                // failure, is logged and the original code and summary are returned.
                Logger.Write("ERROR", "Generic plugin error handler could not trim plugin data: " + e.Message);
                newRet = new Tuple<int, string>(ExitCode, Summary);
            }
            return newRet;
        }
	}
}
