/*
 * Checks each process listed for monitoring in the stored settings and reports its state through
 * one shared Plugin object. Main loads the JSON list and looks up each monitored name among
 * running processes. It copies each found process's responding state and priority into its entry
 * and adds a metadata node for it. A process that stops responding or goes missing sets the
 * summary and exit code. A Reported flag, saved back into settings, stops a missing process from
 * raising the high code again on the next run.
 */
using System;
using System.Diagnostics;
using Newtonsoft.Json;
using PluginHelper;
using System.Linq;
using System.Collections.Generic;

namespace Processes
{
    class Program
    {
        /// <summary>
        /// Every step of Main shares this object: summary, exit code and metadata build up here
        /// until Exit at the end.
        /// </summary>
        static Plugin processes = new Plugin()
        {
            emptySummary = "No issues found with monitored processes"
        };
        static void Main(string[] args)
        {
            try
            {
                List<PluginHelper.Processes> processesList;
                try
                {
                    string processesString = Settings.Load("processes", "processes");
                    processesList = JsonConvert.DeserializeObject<List<PluginHelper.Processes>>(processesString);
                    // Reading element 0 throws on an empty list and on a null deserialization
                    // result, so both cases fall into the catch and become an empty list.
                    var tmp = processesList[0];
                }
                catch (Exception ex)
                {
                    Logger.Write("WARN", "No processes list found. This is normal if no process has yet been selected for monitoring from Control Panel. Error: " + ex.Message);
                    processesList = new List<PluginHelper.Processes>();
                }
                if (processesList.Count > 0) // if has found processes in list from Control Panel
                {
                    foreach (PluginHelper.Processes process in processesList)
                    {
                        Logger.Write("DEBUG", "Found the following process: " + process.Name);
                        if (process.Monitor)
                        {
                            Process p;
                            bool missing = false;
                            try
                            {
                                Logger.Write("DEBUG", "Finding current status of dynamic parts of process");
                                Process[] pArray = Process.GetProcessesByName(process.Name);
                                if (pArray.Length > 0)
                                { 
                                    // When several instances share the name, only the first one
                                    // returned is checked.
                                    p = pArray.FirstOrDefault();
                                    process.Responding = p.Responding;
                                    process.PriorityClass = p.PriorityClass.ToString();
                                    // Seeing the process again clears Reported, so a later
                                    // disappearance raises 200 once more.
                                    process.Reported = false;
                                }
                                else
                                {
                                    missing = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                // If the lookup throws, missing stays false and Responding and
                                // PriorityClass keep the values loaded from settings.
                                Logger.Write("ERROR", "Error occured while looking for process '" + process.Name + "': " + ex.Message);
                            }

                            Logger.Write("DEBUG", "Creating metadata for process");
                            Plugin.Metadata processObj = new Plugin.Metadata
                            {
                                datatype = "array",
                                name = process.Name
                            };

                            if (!process.Responding && !missing)
                            {
                                processes.Summary = process.Name + " is currently not responding";
                                // Reported was just cleared for a found process, so a critical one
                                // gives 200 and any other gives 20. Each later flagged process
                                // overwrites Summary and ExitCode, so the last one set wins.
                                processes.ExitCode = (process.Critical && !process.Reported) ? 200 : 20;
                            }
                            processObj.AddChildren("responding", process.Responding, "boolean");
                            processObj.AddChildren("priority_level", process.PriorityClass);
                            if (missing)
                            {
                                processes.Summary = processObj.name + " not found.";
                                // A process missing on consecutive runs gives 200 the first time
                                // and 20 afterwards, whatever its Critical setting. Missing
                                // entries get no metadata node.
                                processes.ExitCode = !process.Reported ? 200 : 20;
                                process.Reported = true;
                            }
                            else
                            {
                                processes.metadata.Add(processObj);
                            }

                        }
                        else
                        {
                            Logger.Write("DEBUG", process.Name + " was found in the Json but is set to not be monitored");
                        }

                    }
                }
                else //Hasn't found any process in list of processes from Control Panel
                {
                    processes.Summary = "No processes are set to be monitored.";
                    processes.ExitCode = 25;
                    Logger.Write("INFO", "Exiting hidden as there is no monitored processes to report on (exit 25)");
                }
                // Saving after the loop keeps the updated Reported flags for the next run; an
                // empty list is not saved back, so a list that failed to load stays as stored.
                if (processesList.Count > 0)
                    Settings.Update("processes", "processes", JsonConvert.SerializeObject(processesList));

            }
            catch (Exception ex)
            {
                // Any other failure is logged, and the run still ends through Exit below.
                Logger.Write("ERROR", processes.DefaultTraceback(ex));
            }

            processes.Exit();
        }
    }
}
