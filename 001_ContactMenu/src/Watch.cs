/*
 * Keeps the tray menu in step with outside changes through three separate watchers. Two
 * FileSystemWatcher setups, one on the offline status file and one on icon.ico beside the
 * executable, call TrayIcon.RefreshMenu when their file is created or changed. The third listens
 * for a WMI registry change under HKLM and, when the Close value reads "1", hides the menu and
 * closes the program. If WMI watching throws, it falls back to reading that value every five
 * seconds on the same background thread. Each Start logs setup failures instead of throwing, so
 * one watcher failing leaves the rest of the program running.
 */
using System;
using System.IO;
using System.Threading;
using System.Management;
using System.Reflection;
using System.Security.Permissions;

namespace Contact_Menu
{
    static class Watch
    {
        public static class StatusFile
        {
            // start watching the offline status file for changes
            public static void Start()
            {
                try
                {
                    // Setting Path throws if the status file's directory does not exist; that
                    // exception ends up logged here instead of reaching the caller.
                    Run();
                }
                catch (Exception e)
                {
                    Watchman.Logger.Write("ERROR", "Could not setup file watching: " + e.Message);
                }
            }

            // run actual watching process
            [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
            public static void Run()
            {
                // watch for changes to the monitoring status file
                var watcher = new FileSystemWatcher
                {
                    Path = Path.GetDirectoryName(Watchman.WatchmanAPIClient.Status.offlineStatusFile),
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite |
                                   NotifyFilters.LastAccess,
                    Filter = Path.GetFileName(Watchman.WatchmanAPIClient.Status.offlineStatusFile)
                };

                // add event handlers for file system events we're watching for
                watcher.Changed += OnChanged;
                // Created is hooked too, so a status file that is written fresh also refreshes the
                // menu; Deleted is not subscribed, so removing the file causes no refresh.
                watcher.Created += OnChanged;

                // start watching for events
                watcher.EnableRaisingEvents = true;
                Watchman.Logger.Write("INFO", "File watching started");
            }

            /// <summary>
            /// One save can raise several Changed events, so the menu may refresh more than once
            /// per edit; any exception is logged rather than escaping the event thread.
            /// </summary>
            private static void OnChanged(object source, FileSystemEventArgs e)
            {
                // the status file changed, update the menu
                try
                {
                    Watchman.Logger.Write("INFO", "Status file changed, refreshing menu");
                    TrayIcon.RefreshMenu();
                }
                catch (Exception exception)
                {
                    Watchman.Logger.Write("ERROR", "Failed to refresh the menu " + exception.Message);
                }
            }

        }

        // watch for the special registry key to close the menu gracefully
        public static class CloseKey
        {
            /// <summary>
            /// Matches only the Close value under that HKLM key; each backslash pair in the C#
            /// literal becomes one escaped backslash in the WQL text.
            /// </summary>
            private static readonly WqlEventQuery query =
                new WqlEventQuery(
                    "SELECT * FROM RegistryValueChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE'" +
                        "AND KeyPath = 'SOFTWARE\\\\MonitoringClient\\\\Contact Menu' AND ValueName='Close'");

            /// <summary>
            /// Shared by Start and Stop and created on first use of the class, so Stop works on the
            /// same instance that Start started.
            /// </summary>
            private static readonly ManagementEventWatcher watcher = new ManagementEventWatcher(query);

            public static void Stop()
            {
                Watchman.Logger.Write("DEBUG", "Close menu monitor stopped");
                watcher.Stop();
            }

            /// <summary>
            /// The event reports only that the value changed, not its new content, so CloseMenu
            /// reads the registry again.
            /// </summary>
            private static void HandleEvent(object sender, EventArrivedEventArgs e)
            {
                CloseMenu();
            }

            /// <summary>
            /// Called from both the WMI event and the polling loop; a missing value (null default)
            /// or anything other than "1" leaves the menu running.
            /// </summary>
            private static void CloseMenu()
            {
                // close the menu if the "close" registry key is set to 1
                if (Watchman.Settings.LoadSubKey("Contact Menu", "Close", null) == "1")
                {
                    Watchman.Logger.Write("INFO", "Graceful close detected");

                    // close down the menu
                    TrayIcon.HideMenu();
                    // The tray menu is hidden first, so it is gone before the program shuts down.
                    Program.Close();
                }
            }


            public static void Start()
            {
                try
                {
                    // start the loop to watch for the close registry key
                    var thread = new Thread(() =>
                    {
                        try
                        {
                            // Everything in this lambda runs on the new thread, so Start returns
                            // to its caller at once.
                            Watchman.Logger.Write("DEBUG", "Close menu monitor starting");

                            // watch for closes
                            if (Watchman.Settings.IsXP())
                            {
                                // XP uses root\default
                                watcher.Scope.Path.NamespacePath = "root\\default";
                            }

                            // watch for key changes for closing gracefully
                            watcher.EventArrived += HandleEvent;
                            watcher.Start();
                            // WMI raises events on its own threads after Start; this loop only
                            // keeps the thread alive, so the catch below is reached only if setup
                            // throws.
                            while (true)
                                Thread.Sleep(1000);
                        }
                        catch
                        {
                            // watching via ManagementEventWatcher does not work for HKEY_LOCAL_MACHINE key on 2012 R2 or before
                            // go back to polling instead using registry
                            Watchman.Logger.Write("INFO", "Issue watching registry using ManagmentEventWatcher, using less efficient legacy 5 second polling. This is normal on Server 2012 and before.");

                            // Only SystemException is caught here; when it fires, polling stops
                            // for good and registry closing no longer works.
                            try
                            {
                                while (true)
                                {
                                    // The wait comes before the check, so the first read happens
                                    // five seconds after falling back.
                                    Thread.Sleep(5000);
                                    CloseMenu();
                                }
                            }
                            catch (SystemException e)
                            {
                                Watchman.Logger.Write("ERROR",
                                    "Error with legacy registry contact menu close polling:" + e +
                                    ": registry control of the contact menu will not work");
                            }
                        }
                    })
                    {
                        // A background thread, so these endless loops do not keep the process
                        // alive after the foreground threads end.
                        IsBackground = true
                    };
                    thread.Start();
                }
                catch (SystemException e)
                {
                    Watchman.Logger.Write("ERROR", "Problem with watch thread " + e);
                }
            }
        }

        /// <summary>
        /// Same pattern as StatusFile, but it watches icon.ico in the executable's directory and
        /// also reacts to attribute and size changes.
        /// </summary>
        public static class IconChange
        {
            public static void Start()
            {
                try
                {
                    Run();
                }
                catch (Exception e)
                {
                    Watchman.Logger.Write("ERROR", "Could not setup file watching: " + e.Message);
                }
            }

            // run actual watching process
            [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
            public static void Run()
            {
                // watch for changes to the icon file beside the program
                var watcher = new FileSystemWatcher
                {
                    Path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes |
                                   NotifyFilters.Size | NotifyFilters.LastWrite |
                                   NotifyFilters.LastAccess,
                    Filter = Path.GetFileName("icon.ico")
                };

                // add event handlers for file system events we're watching for
                watcher.Changed += OnChanged;
                // Created catches an icon copied in fresh; deleting the icon triggers nothing.
                watcher.Created += OnChanged;

                // start watching for events
                watcher.EnableRaisingEvents = true;
                Watchman.Logger.Write("INFO", "Icon watching started");
            }

            /// <summary>
            /// Unlike the status handler, this catches only SystemException, so other exception
            /// types are not logged here.
            /// </summary>
            private static void OnChanged(object source, FileSystemEventArgs e)
            {
                // the icon file changed, update the menu
                try
                {
                    Watchman.Logger.Write("INFO", "New icon has been found. Updating Contact Menu icon.");
                    // The new icon is picked up through the same menu refresh that the status file
                    // watcher uses.
                    TrayIcon.RefreshMenu();
                }
                catch (SystemException exception)
                {
                    Watchman.Logger.Write("ERROR", "Failed to refresh the menu " + exception.Message);
                }
            }

        }
    }
}
