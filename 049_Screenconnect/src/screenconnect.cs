/*
 * Finds Windows services whose caption contains "ScreenConnect Client" and reports the host and
 * client ID taken from each service's command line as hidden plugin metadata. Main has TestWMI run
 * the query into a collection and passes it to ScreenConnectInstances, which reads each PathName.
 * Parse applies the shared regex to each path. Main then builds one metadata node with URL and
 * client ID children for every result that has both values. When no path names are found the
 * plugin sets exit code 25 and a not-found summary; unexpected exceptions are logged, and Exit is
 * then called.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Linq;
using System.Text.RegularExpressions;
using PluginHelper;

namespace Screenconnect
{
    class Program
    {
        static Plugin screenconnect = new Plugin
        {

            emptySummary = "No issues found with Screenconnect",
            visible = false
        };

        /// <summary>
        /// Group 1 is the text between "&amp;h=" and "&amp;p=", and group 2 is the text between
        /// "&amp;s=" and "&amp;k=". For "...&amp;h=host1&amp;p=443&amp;s=abc&amp;k=..." this gives
        /// host "host1" and ID "abc". The captures are greedy, so if a marker repeats, the match
        /// runs to its last occurrence.
        /// </summary>
        static Regex paramsRegex = new Regex("&h=(.*)&p=.*&s=(.*)&k=");
        static string WMI_QUERY = "SELECT caption, pathname FROM Win32_Service where caption like '%ScreenConnect Client%'";

        static void Main(string[] args)
        {
            try            
            {
                Logger.Write("DEBUG", "Checking WMI before attempting to run Screenconnect plugin");
                ManagementObjectCollection screenConnectCollection;
                screenconnect.TestWMI(out screenConnectCollection, WMI_QUERY, "", null);

                Logger.Write("DEBUG", "Passed test. Gathering instances of Screenconnect");

                var instances = new List<Instance>();
                var result = ScreenConnectInstances(ref screenConnectCollection);
                if (result.Count() > 0)
                {
                    Logger.Write("DEBUG", "Found at least one Screenconnect instance");
                    foreach (var res in result)
                    {
                        Instance i;

                        try
                        {
                            i = Parse(res);
                            // A failed match leaves Host and Id null, so this check drops it, as
                            // it does partial matches with an empty capture. Usable is not checked
                            // here.
                            if (!string.IsNullOrWhiteSpace(i.Host) && !string.IsNullOrWhiteSpace(i.Id)) 
                            {
                                instances.Add(i);
                            }
                            
                        }
                        catch (SystemException e)
                        {
                            // Only SystemException is caught here, so a bad entry is skipped and
                            // the remaining paths are still processed.
                            Logger.Write("ERROR", $"Could not parse Screenconnect instance: {e.Message}");
                        }

                    }

                    foreach (var item in instances)
                    {
                        // The client ID serves as both identifier and display name of the node,
                        // and the host and ID become its two children.
                        var instance = new Plugin.Metadata
                        {
                            identifier = item.Id,
                            name = item.Id,
                            datatype = "array",
                            visible = false
                        };

                        instance.children.Add(new Plugin.Metadata
                        {
                            identifier = "screen_connect_url",
                            name = "URL",
                            value = item.Host,
                            visible = false
                        });

                        instance.children.Add(new Plugin.Metadata
                        {
                            identifier = "screen_connect_client_id",
                            name = "Client ID",
                            value = item.Id,
                            visible = false
                        });

                        screenconnect.metadata.Add(instance);

                    }
                }

                else
                {
                    // This branch runs only when no non-blank PathName was read. If services were
                    // found but none parsed, the code takes the other branch, which adds no
                    // metadata and does not change the exit code.
                    screenconnect.ExitCode = 25;
                    screenconnect.Summary = "Screenconnect not found";
                    Logger.Write("INFO", "No screenconnect services found. Exiting hidden (25)");
                }
            }
            catch (Exception e)
            {
                // The outer catch covers failures from TestWMI and metadata building, so the code
                // still reaches Exit below.
                Logger.Write("ERROR", screenconnect.DefaultTraceback(e));
            }

            screenconnect.Exit();
        }

        /// <summary>
        /// Collects every non-blank PathName. When reading an object's property throws, that object
        /// is logged and skipped, so the remaining services are still returned.
        /// </summary>
        static List<string> ScreenConnectInstances(ref ManagementObjectCollection screenConnectCollection)
        {
            var screenConnectInstances = new List<string>();

            foreach (ManagementObject screenConnectObject in screenConnectCollection)
            {
                string result;

                try
                {
                    result = screenConnectObject["PathName"].ToSafeString();
                    if (!string.IsNullOrWhiteSpace(result))
                    {
                        screenConnectInstances.Add(result);
                    }
                }
                catch (Exception e)
                {
                    Logger.Write("ERROR", $"Error trying to get path name for screenconnect instance. Error: {e.Message}");
                }
            }
            return screenConnectInstances;
        }

        /// <summary>
        /// Always returns an Instance, even when the text does not match. On no match Host and Id
        /// stay null and Usable stays false, and Main's filter discards it.
        /// </summary>
        static Instance Parse (string paramaters)
        {
            var instance = new Instance();
            
            var match = paramsRegex.Match(paramaters);
            if (match.Success)
            {
                instance.Host = match.Groups[1].Value;
                instance.Id = match.Groups[2].Value;
                instance.Usable = true;

            }
            else
            {
                Logger.Write("WARN", $"Unable to parse Instance. Passed param: {paramaters}");

            }

            return instance;
        }
    }

    public class Instance
    {
        public string Host;
        public string Id;
        public bool Usable;
    }
}
