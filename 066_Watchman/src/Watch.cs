/*
 * Watches the ForceRun registry value and, when it reads "1", runs every job through
 * Watchman.ForceRunAll(false) and then resets the value to "0". Start launches a background thread
 * that subscribes a WMI registry event watcher. If that setup throws, the same thread falls back
 * to polling every 5 seconds. Both paths go through RunIfSet.
 */
using System;
using System.Management;
using System.IO;
using System.Threading;
using LogLib;


namespace Watchman
{      
    static class Watch
    {
        public static class RunKey
        {
            /// <summary>
            /// The doubled backslashes in the C# literal become an escaped backslash in the WQL
            /// text, which the query language requires inside key paths.
            /// </summary>
            private static WqlEventQuery query = new WqlEventQuery("SELECT * FROM RegistryValueChangeEvent " +
                       "WHERE Hive = 'HKEY_LOCAL_MACHINE'" +
                       "AND KeyPath = 'SOFTWARE\\\\MonitoringClient' " +
                       "AND ValueName='ForceRun'"); 

            private static ManagementEventWatcher watcher = new ManagementEventWatcher(query);

            public static void Start()
            {
                try
                {
                    Thread t = new System.Threading.Thread(() =>
                    {
                        try
                        {
                            Logger.Write(LogType.DEBUG, "Registry monitor starting");
                            // Special case for XP
                            if (Settings.IsXP())
                            {
                                // On XP the watcher's namespace is switched to root\default, where
                                // the registry event classes live.
                                watcher.Scope.Path.NamespacePath = "root\\default";
                                
                            }
                            watcher.EventArrived += HandleEvent;
                            watcher.Start();
                            // Keeps the thread alive while events arrive on the watcher's
                            // callbacks; an exception from the setup above lands in the polling
                            // fallback instead.
                            while (true) { Thread.Sleep(1000); }
                        }
                        catch
                        {                            
                            Logger.Write(LogType.INFO, "Issue watching registry using ManagmentEventWatcher, using less efficient legacy 5 second polling. This is normal on Server 2012 and before.");
                            try
                            {
                                // A run request can wait up to about 5 seconds here, and this loop
                                // ends only on an exception.
                                while (true) { Thread.Sleep(5000); RunIfSet(); }
                            }
                            catch(Exception e) {
                                Logger.Write(LogType.ERROR, "Error with legacy registry runkey polling:"+e+". RunNow will not work");
                            }
                        }

                    });
                    // Marked background so this endless loop does not keep the process alive at
                    // exit.
                    t.IsBackground = true;
                    t.Start();
                }
                catch (Exception ex)
                {
                    Logger.Write( LogType.ERROR, "Problem with report thread: " + ex.ToString());
                }
            }

            public static void Stop()
            {
                
                Logger.Write( LogType.DEBUG, "ForceRun monitor stopped" );
                watcher.Stop(); 
            }

            static void HandleEvent(Object sender, EventArrivedEventArgs e)
            {
                // The event's contents are not used; the handler rereads the stored value.
                RunIfSet();
            }

            static void RunIfSet()
            {
                // Only the exact string "1" triggers a run, and resetting to "0" afterwards keeps
                // the next event or poll from running again.
                if (Settings.Load("ForceRun", false, "") == "1")
                {
                    Logger.Write(LogType.INFO, "Manual run detected - running now");
                    Watchman.ForceRunAll(false);
                    Settings.Update("ForceRun", "0");
                }
            }
        }
    }   
}
