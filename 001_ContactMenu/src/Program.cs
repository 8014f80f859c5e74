/*
 * Starts the tray menu process. It picks a log file, exits when another copy is already running
 * for the same user, starts an hourly timer and the watchers, then runs the message loop with a
 * TrayIcon context. The duplicate check counts same-named processes through WMI and compares their
 * owners with the logged-on user. The timer is one-shot and is restarted after each
 * TrayIcon.RefreshMenu, so refreshes never overlap and each interval counts from the end of the
 * previous one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using Timer = System.Timers.Timer;
using Watchman;

namespace Contact_Menu
{
    static class Program
    {
        private static Timer timer;
        /// <summary>
        /// The value is in milliseconds and is read once, when Main builds the timer. Changing it
        /// later does not alter the running timer.
        /// </summary>
        public static double interval = 3.6e+6; //3.6e+6 = 1 hour

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                // Logs go to a log folder beside the executable. If the entry assembly's location
                // can't be resolved, the temp folder is used instead.
                Logger.logFile = Path.Combine((new FileInfo(Assembly.GetEntryAssembly().Location)).Directory + "\\log", "contact_menu.log");
            }
            catch
            {
                Logger.logFile = Path.GetTempPath() + @"\contact_menu.log";
            }
            Console.WriteLine("Using log file: " + Logger.logFile);

            // Both conditions must hold: a second process with this name exists, and at least two
            // of them are owned by this user. The message loop hasn't started yet, so Close takes
            // the Environment.Exit path and Main stops here.
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1 && MatchingOwner(Process.GetCurrentProcess().ProcessName + ".exe"))
            {
                Logger.Write("INFO", "Menu already running - exiting");
                Close();
            }
            Logger.Write("INFO", "=====================");
            Logger.Write("INFO", "Starting Contact Menu");
            Logger.Write("INFO", "=====================");
            timer = new Timer(interval) { AutoReset = false };
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
            Logger.Write("INFO", "Update service started");
            Watch.CloseKey.Start();
            Watch.StatusFile.Start();
            Watch.IconChange.Start();
            var t = new TrayIcon();
            Application.ApplicationExit += t.OnApplicationExit;
            Application.Run(t);
        }

        private static void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            TrayIcon.RefreshMenu();
            timer.Start();
        }
        public static void Close()
        {
            if (Application.MessageLoop)
            {
                // WinForms app
                Application.Exit();
            }
            else
            {
                // Console app
                Environment.Exit(0);
            }
        }
        /// <summary>
        /// Returns true when at least two processes named processName belong to the current user.
        /// Two copies owned by one user give a count of 2 and true; one copy owned by someone else
        /// plus this one give 1 and false. It also forces true, which blocks startup, when the WMI
        /// user differs from the process user or an unexpected error occurs. For a guest account it
        /// returns false without checking.
        /// </summary>
        private static bool MatchingOwner(string processName)
        {
            var count = 0;
            if(!WindowsIdentity.GetCurrent().IsGuest)
            {
                var owner = "";
                try
                {
                    try
                    {
                        // Ensures the owner is the current user. If this is not checked, then use of runas or css can prevent proper operation
                        // We need to know who WMI says the current username is to validate the outcome of GetOwner, since we can't launch without leaving an process handle behind (even running as hidden)                    
                        var otherObject = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");
                        foreach (var o in otherObject.Get())
                        {
                            try
                            {
                                // We only want the username -- the domain and/or computer name aren't always reported properly, so just match the end result
                                owner = o["UserName"].ToString().Split('\\')[1];
                            }
                            catch (Exception ex)
                            {
                                Logger.Write("DEBUG", "Error getting username: " + ex.Message);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("ERROR", "Unable to confirm user through WMI. Defaulting Environment.Username instead (forces success). Error: " + ex.Message);
                    }

                    if (String.IsNullOrWhiteSpace(owner))
                    {
                        Logger.Write("WARN", "Unable to find current username through WMI. Using Environment instead");
                        owner = Environment.UserName;
                    }
                    // This is an exact, case-sensitive comparison. When WMI found no user, owner
                    // already equals Environment.UserName, so this branch runs.
                    if (owner == Environment.UserName)
                    {
                        var processes = new ManagementObjectSearcher("Select * from Win32_Process Where Name = \"" + processName + "\"");
                        var processList = processes.Get();
                        if (processList.Count > 0)
                        {
                            foreach (ManagementObject o in processList)
                            {
                                try
                                {
                                    var processOwner = new string[2] { String.Empty, String.Empty };
                                    var returnCode = Convert.ToInt32(o.InvokeMethod("GetOwner", processOwner));
                                    // GetOwner fills the array with the user and the domain and
                                    // returns 0 on success. Only the user part is compared, as a
                                    // substring of owner.
                                    if (returnCode == 0 && owner.Contains(processOwner[0]))
                                    {
                                        count += 1;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Write("Error", "Unexpected error while getting process owner: " + ex.Message);
                                }
                            }
                        }
                    }
                    else
                    {
                        Logger.Write("WARN", "Username reported by WMI differs from username reported by current process. WMI: " + owner + " - Process: " + Environment.UserName);
                        Logger.Write("WARN", "Blocking Contact Menu from starting as this would create a duplicate under process username");
                        count = 2;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write("Error", "Unexpected error while verifying process is not a duplicate: " + ex.Message);
                    count = 2;
                }
            }
            else
            {
                Logger.Write("WARN", "Guest account encountered. Skipping duplicate check");
            }
            return (count > 1);
        }
    }
}
