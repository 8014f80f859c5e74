/*
 * Runs DISM's component-store analysis as a plugin check and reports the results. The check only
 * runs when Settings.LastRun is non-blank and OS.IsWin81OrHigher() passes. Main calls
 * GetWinSxSSize to capture dism's standard output as lines, then ParseWinSxSOutput to pull out the
 * store size, the cleanup recommendation and the last cleanup date into a WinResults value. Main
 * turns that value into metadata, a summary and an exit code on the shared WinSxS plugin object.
 * Code 20 flags a recommended cleanup or an unusable result, and code 25 marks a skipped run.
 * Every path ends in WinSxS.Exit().
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using PluginHelper;

namespace WinSxS
{
    class Program
    {
        #region Constants

        /// <summary>
        /// In milliseconds, so 180000 is three minutes. GetWinSxSSize waits this long for the
        /// process to exit and then this long again for the end of its output, so a slow run can
        /// take close to six minutes before it counts as timed out.
        /// </summary>
        private static readonly int TIMEOUT = 180000;
        #endregion
        #region Structs
        /// <summary>
        /// ParseWinSxSOutput starts from default(WinResults), not this constructor, so any string
        /// field whose line never appears stays null rather than empty.
        /// </summary>
        public struct WinResults
        {
            public WinResults(string lastCleanUp = "", string sizeOfFolder = "", bool recommendClean = false)
            {
                LastCleanUp = lastCleanUp;
                SizeOfFolder = sizeOfFolder;
                RecommendClean = recommendClean;
            }
            
            public string LastCleanUp;
            public string SizeOfFolder;
            public bool RecommendClean;
        }
        #endregion

        #region Data Members
        /// <summary>
        /// Shared state for the whole run: Main sets Summary, ExitCode, emptySummary and metadata
        /// on it, then hands it to Exit().
        /// </summary>
        private static PluginHelper.Plugin WinSxS = new Plugin()
        {
            emptySummary = "Plugin ran successfully"
        };
        #endregion

        #region Methods
        static void Main(string[] args)
        {
            try
            {
                // A blank LastRun is treated as the first run, and the plugin exits with code 25
                // without calling dism.
                if (!String.IsNullOrWhiteSpace(Settings.LastRun))
                {
                    Logger.Write("INFO", "Running WinSxS plugin (extended run)");
                    if (OS.IsWin81OrHigher())
                    {
                        //Runs 'dism /Online /Cleanup-Image /AnalyzeComponentStore' for Win8.1 and higher
                        Logger.Write("DEBUG", "Gathering WinSxS information");
                        bool timedOut;
                        List<string> dismOutput = GetWinSxSSize(out timedOut);
                     

                        // Either an empty capture or a timeout falls to the else branch. For
                        // example, a dism that printed nothing gives a count of 0 and reports exit
                        // 20 rather than trying to parse.
                        if (dismOutput.Count > 0 && !timedOut)
                        {
                            try
                            {
                                Logger.Write("DEBUG", "Parsing WinSxS output");
                                WinResults winResults;

                                // Parsing succeeds if any one of the three expected lines matched,
                                // so the fields of winResults may be partly null here.
                                if (ParseWinSxSOutput(dismOutput, out winResults))
                                {
                                    Logger.Write("DEBUG", "Reporting on outputs");

                                    WinSxS.AddMetadata("last_cleanup_date", winResults.LastCleanUp);
                                    WinSxS.AddMetadata("winsxs_folder_size", winResults.SizeOfFolder);
                                    WinSxS.Summary = "WinSxS folder size: " + winResults.SizeOfFolder;

                                    Plugin.Metadata md = new Plugin.Metadata { name = "cleanup_recommendation" };
                                    if (winResults.RecommendClean)
                                    {
                                        md.value = "Cleanup Recommended";
                                        WinSxS.ExitCode = 20; //recommend cleanup                                    
                                        WinSxS.Summary = "WinSxS Folder Cleanup is recommended";
                                    }
                                    else
                                    {
                                        md.value = "No cleanup needed";
                                        WinSxS.emptySummary = "No cleanup is needed";
                                    }

                                    WinSxS.metadata.Add(md);

                                }
                                else
                                {
                                    //Something unexpected happened, report error, just show raw data
                                    WinSxS.Summary = "Unable to parse WinSxS output";
                                    WinSxS.ExitCode = 20; //recommend cleanup   
                                    // All captured lines are joined with newlines and logged, so
                                    // the unparsed dism text can still be inspected.
                                    StringBuilder sb = new StringBuilder();
                                    foreach (string s in dismOutput)
                                    {
                                        sb.AppendLine(s);
                                    }
                                    Logger.Write("INFO", sb.ToString());
                                }


                            }
                            catch (Exception ex)
                            {
                                // Only logged, so any Summary or metadata set before the exception
                                // is kept and reported by Exit().
                                Logger.Write("ERROR", "Unable to parse WinSxS results: " + ex.Message);
                            }
                        }
                        else
                        {
                            WinSxS.Summary = "The WinSxS folder is larger than can be determined during the run of this plugin.  Consider running System Cleanup for more information";
                            WinSxS.ExitCode = 20; //recommend cleanup                            
                        }


                    }
                    else
                    {
                        Logger.Write("INFO", "WinSxS not supported on this OS version. Exiting 25 (hidden)");
                        WinSxS.emptySummary = "WinSxS plugin not supported on this OS version";
                        WinSxS.ExitCode = 25; //WinSxS not supported on this OS, exit quietly
                    }
                    
                }
                else
                {
                    Logger.Write("INFO", "WindowsSxS plugin not running as this is the first run.");
                    WinSxS.ExitCode = 25;
                    WinSxS.Summary = "WindowsSxS plugin not running as this is the first run.";
                }
            }
            catch (Exception e)
            {
                // Anything thrown outside the inner handler is logged as a traceback, and control
                // still reaches Exit() below.
                Logger.Write("ERROR", WinSxS.DefaultTraceback(e));
            }

            WinSxS.Exit();
        }

        //Runs the "Dism /Online /Cleanup-Image /AnalyzeComponentStore" command
        private static List<string> GetWinSxSSize(out bool timedOut)
        {
            // Filled by the OutputDataReceived handler. It is returned even after a timeout,
            // holding whatever lines arrived, but Main discards it in that case.
            List<string> output = new List<string>();
            using (Process proc = new Process())
            {
                ProcessStartInfo pInfo = new ProcessStartInfo
                {
                    FileName = Environment.Is64BitOperatingSystem ? @"C:\WINDOWS\SYSNATIVE\dism.exe" : "dism.exe",
                    CreateNoWindow = true,
                    Arguments = "/Online /Cleanup-Image /AnalyzeComponentStore",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    Verb = "runas"
                };
                proc.StartInfo = pInfo;
                using (AutoResetEvent outputWaitHandle = new AutoResetEvent(false))
                {
                    proc.OutputDataReceived += (sender, e) =>
                    {

                        if (e.Data == null)
                        {
                            outputWaitHandle.Set();
                        }
                        else
                        {
                            output.Add(e.Data);
                        }
                    };
                    proc.Start();
                    // Asynchronous reading can only begin after Start(), and OutputDataReceived
                    // only fires once it has.
                    proc.BeginOutputReadLine();



                    // The short-circuit means the output wait runs only after the process exits.
                    // Both must succeed within their own TIMEOUT for the capture to count as
                    // complete.
                    if (proc.WaitForExit(TIMEOUT) && outputWaitHandle.WaitOne(TIMEOUT))
                    {
                        timedOut = false;
                    }
                    else
                    {
                        // Timed out.
                        Logger.Write("ERROR", "Process has timed out. Killing process...");
                        timedOut = true;
                        try
                        {
                            // Kill can throw, for example if the process has already exited, so
                            // the failure is caught and logged instead of ending the method.
                            proc.Kill();
                            proc.WaitForExit();
                            proc.Dispose();
                        }
                        catch(Exception e)
                        {
                            Logger.Write("ERROR", "Error with kill " + e.Message);
                        }
                    }
                }
                proc.Close();

            }

            return output;
        }

        //Parses the output of the GetWinSxSSize() and populates WinResults. Return true if successfully parsed, false otherwise
        private static bool ParseWinSxSOutput(List<string> output, out WinResults rtrnval)
        {
            rtrnval = default(WinResults);
            int index;
            bool parsed = false;
            // Every line is checked, so a later matching line overwrites an earlier value. The
            // else-if chain counts a line for only its first matching phrase.
            foreach (string s in output)
            {
                if (s.ContainsIgnoreCase("Actual Size of Component Store")) //size of folder parsing
                {
                    // This takes the text between the first and second colon. For "Actual Size of
                    // Component Store : 7.41 GB" it gives "7.41 GB". A line with no colon throws,
                    // which is caught by Main's inner handler.
                    rtrnval.SizeOfFolder = s.Split(':')[1].Trim();
                    parsed = true;
                }
                else if (s.ContainsIgnoreCase("Cleanup Recommended")) //Recommended cleanup parsing
                {
                    // Any "Yes" in the line sets the flag, and nothing resets it to false.
                    if (s.ContainsIgnoreCase("Yes"))
                    {
                        rtrnval.RecommendClean = true;
                    }
                    parsed = true;
                }
                else if (s.ContainsIgnoreCase("Date of Last"))
                {
                    try
                    {
                        index = s.IndexOf(':') + 2;
                        string temp = s.Substring(index, s.Length - index).Trim();
                        try
                        {
                            // A parseable date is reformatted with ToStandardString(true).
                            // Otherwise the catch below keeps the trimmed text unchanged.
                            rtrnval.LastCleanUp = DateTime.Parse(temp).ToStandardString(true);
                            parsed = true;
                        }
                        catch //cannot parse date, store it as-is
                        {
                            rtrnval.LastCleanUp = temp;
                            parsed = true;
                        }


                    }
                    catch (Exception e)
                    {
                        Logger.Write("ERROR", "Error parsing last use date: " + e.Message);
                    }


                }

            }
            // This is true when at least one recognised line was handled, even if the other fields
            // stayed unset.
            return parsed;
        }

        #endregion


    }
}
