/*
 * Runs an external program with redirected output, collecting each stdout and stderr line and the
 * exit status, and gives up after a timeout. Execute starts the process in the plugin's working
 * directory under a Windows error mode that suppresses system error dialogs, and ChangeErrorMode's
 * Dispose restores the old mode. Output lines arrive on event threads; null data marks the end of
 * each stream and releases a wait handle. Results are read only after the process and both streams
 * finish, while timeouts and start failures set Status to 1 and log the reason.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PluginHelper
{
    public class Run
    {
       public static int TIMEOUT = 270000; // The standard timeout time for running commands will be 4 minutes 30 seconds - since the script deletion timeout is 5 minutes.
       /// <summary>
       /// Results accumulate in outputStringList and errorStringList across Execute calls, because
       /// nothing here clears those lists.
       /// </summary>
       public class Command
       {
           public List<String> outputStringList = new List<String>();
           public List<String> errorStringList = new List<String>();

            /// <summary>
            /// SetErrorMode returns the previous mode, which Dispose puts back; it is used in a
            /// using block so the restore also happens when the command throws.
            /// </summary>
            public struct ChangeErrorMode : IDisposable
            {
                private readonly int _oldMode;

                [DllImport("kernel32.dll")]
                private static extern int SetErrorMode(int newMode);

                [Flags]
                public enum ErrorModes : int
                {
                    Default = 0x0,
                    FailCriticalErrors = 0x0001,
                    NoGpFaultErrorBox = 0x0002,
                    NoAlignmentFaultExcept = 0x0004,
                    NoOpenFileErrorBox = 0x8000
                }

                public ChangeErrorMode(ErrorModes mode)
                {
                    _oldMode = SetErrorMode((int)mode);
                }
                void IDisposable.Dispose()
                {
                    SetErrorMode(_oldMode);
                }
            } // Structure re-sets Error mode after command has been ran

            /// <summary>
            /// The process exit code, or 1 after a timeout or a start failure.
            /// </summary>
            public int Status; 
            /// <summary>
            /// Lines are concatenated without separators; the per-line form is in outputStringList.
            /// </summary>
            public string Output;
            public string Error;
            private string theCommand;
            public string Arguments;

            public Command(string command, string args = "")
            {
                theCommand = command;
                Arguments = args;        
            }
            public void Execute()
            {
                try {
                    Process process = new Process();
                    process.StartInfo.WorkingDirectory = Settings.WorkingDirectory;
                    // The child's PATH is the current PATH with doubled backslashes collapsed to
                    // single ones.
                    process.StartInfo.EnvironmentVariables["PATH"] = Environment.GetEnvironmentVariable("PATH").Replace(@"\\", @"\");
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.ErrorDialog = false;
                    process.StartInfo.FileName = theCommand;
                    
                    if (!string.IsNullOrWhiteSpace(Arguments))
                        process.StartInfo.Arguments = Arguments; // If there are arguments
                   
                    // The combined flags equal 0x8007.
                    using (new ChangeErrorMode(ChangeErrorMode.ErrorModes.FailCriticalErrors | ChangeErrorMode.ErrorModes.NoGpFaultErrorBox | ChangeErrorMode.ErrorModes.NoAlignmentFaultExcept | ChangeErrorMode.ErrorModes.NoOpenFileErrorBox ))
                    {
                        StringBuilder outputSB = new StringBuilder();
                        StringBuilder errorSB = new StringBuilder();

                        using (AutoResetEvent outputWaitHandle = new AutoResetEvent(false))
                        using (AutoResetEvent errorWaitHandle = new AutoResetEvent(false))
                        {

                            process.OutputDataReceived += (sender, e) =>
                            {
                                // Null data is the end-of-stream signal; without waiting for it,
                                // the last lines could still be unread after the process exits.
                                if (e.Data == null)
                                {
                                    outputWaitHandle.Set();
                                }
                                else
                                {
                                    outputSB.Append(e.Data);
                                    outputStringList.Add(e.Data);
                                }
                            };
                            process.ErrorDataReceived += (sender, e) =>
                            {
                                if (e.Data == null)
                                {
                                    errorWaitHandle.Set();
                                }
                                else
                                {
                                    errorSB.Append(e.Data);
                                    errorStringList.Add(e.Data);
                                }
                            };
                            process.Start();
                            process.BeginOutputReadLine();
                            process.BeginErrorReadLine();

                            // Each wait gets its own TIMEOUT, so the worst case is about three
                            // times TIMEOUT; the && skips the remaining waits once one fails.
                            if (process.WaitForExit(TIMEOUT) && outputWaitHandle.WaitOne(TIMEOUT) && errorWaitHandle.WaitOne(TIMEOUT))
                            {
                                // Process completed. 
                                Status = process.ExitCode;
                                Output = outputSB.ToString();
                                Error = errorSB.ToString();
                            }
                            else
                            {
                                // Timed out.  Stop running.
                                Logger.Write("ERROR", "Process " + theCommand + " has timed out. Killing process...");
                                try
                                {
                                    // On timeout, partial Output is kept while Error is left as it
                                    // was.
                                    Status = 1;
                                    Output = outputSB.ToString();
                                    process.Kill();
                                    process.WaitForExit();
                                    process.Dispose();

                                } catch (Exception e)
                                {
                                    Logger.Write("ERROR", "Error with kill " + e.Message);
                                }
                            }
                        }
                    }
                }
                catch (SystemException e)
                { 
                    // SystemException covers start failures such as a missing program; Output and
                    // Error stay unset in that case.
                    Status = 1;
                    Logger.Write("ERROR", "Error running command " + theCommand + " Details: " + e.Message);
                }
                
            }

        }
    }
}
