/*
 * Starts, stops, checks and uninstalls Windows services through ServiceController, with nested
 * Beacon and MonitoringClient helpers that supply fixed service names. Start and Stop wait up to
 * five seconds for the target state and turn any exception into a logged false. Uninstall stops a
 * service, waiting up to a minute, and then removes it with a ServiceInstaller; problems go to the
 * console and to the "Monitoring Client" event log. UninstallAll removes the beacon, the updater
 * and the client in that order and stops at the first failure.
 */
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.ServiceProcess;
using static PluginHelper.Run;

namespace Watchman
{
    public static class ServiceControl
    {
        public static bool Start(string serviceName)
        {
            ServiceController sc = new ServiceController(serviceName);

            // WaitForStatus throws when the service has not reached Running within the timeout, so
            // a slow start also lands in the catch and returns false.
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(5000);
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                return true;
            }
            catch (Exception e)
            {
                Logger.Write("ERROR", "Could not start service " + sc + " : " + e.Message);
                return false;
            }

        }

        public static bool Stop(string serviceName)
        {
            ServiceController sc = new ServiceController(serviceName);
            // Same pattern as Start: a failed Stop call and a service still not Stopped after five
            // seconds both return false.
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(5000);
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                return true;
            }
            catch (Exception e)
            {
                Logger.Write("ERROR", "Could not stop Beacon " + e.Message);
                return false;
            }
        }

        public static bool Uninstall(string displayName, string serviceName)
        {
     
                // Stays true unless the service cannot be stopped or the removal throws; a service
                // that is already stopped goes straight to the uninstall step.
                bool success = true;
            using(EventLog eventLog = new EventLog("Monitoring Client", ".", "Monitoring Client")){
                try
                {
                    ServiceController sc = new ServiceController(serviceName);
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
                        // The status is checked again after the wait, so only a service that is
                        // still not stopped leaves success false and skips the uninstall.
                        if (sc.Status != ServiceControllerStatus.Stopped)
                        {
                            success = false;
                            Console.WriteLine("Error: Could not stop process " + serviceName);
                            eventLog.WriteEntry("Could not stop process " + serviceName, EventLogEntryType.Error);                        
                        }
                    }

                    if (success)
                    {
                        ServiceInstaller si = new ServiceInstaller();
                        InstallContext context = new InstallContext("<<log file path>>", null);
                        si.Context = context;
                        si.ServiceName = serviceName;
                        si.Uninstall(null);
                    }

                }
                catch (Exception ex)
                {
                    // An exception with this text is ignored and success stays true, so a service
                    // that is not installed counts as uninstalled.
                    if (!ex.Message.Contains("was not found on computer"))
                    {
                        Console.WriteLine("Error uninstalling " + displayName + " : " + ex.Message);
                        eventLog.WriteEntry("Error uninstalling " + displayName + " : " + ex.Message, EventLogEntryType.Error);
                        success = false;
                    }
                }
                }
            return success;
        }

        private static bool IsRunning(string serviceNmae)
        {
            // Matches on the exact ServiceName, so an absent service is logged as a warning and
            // reported as not running instead of throwing.
            var serviceController = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == serviceNmae);
            if (serviceController == null)
            {
                Logger.Write("WARN", serviceNmae + " service not Installed");
                return false;
            }
            if (serviceController.Status == ServiceControllerStatus.Running)
                return true;
            return false;
        }

        public static bool UninstallAll()
        {
            // Each step runs only if the one before succeeded, so a failure leaves the later
            // services installed and the result false.
            bool complete = false;
            using (EventLog eventLog = new EventLog("Monitoring Client", ".", "Monitoring Client")){

                if (Beacon.Uninstall())
                {
                    Console.WriteLine("BeaconClient is uninstalled.");
                    eventLog.WriteEntry("BeaconClient is uninstalled.", EventLogEntryType.Information);
                    if (Uninstall("Monitoring Client Updater", "MonitoringClientUpdater"))
                    {
                        Console.WriteLine("MonitoringClientUpdater is uninstalled.");
                        eventLog.WriteEntry("MonitoringClientUpdater is uninstalled.", EventLogEntryType.Information);
                        if (MonitoringClient.Uninstall())
                        {
                            Console.WriteLine("MonitoringClient is uninstalled");
                            eventLog.WriteEntry("MonitoringClient is uninstalled",EventLogEntryType.Information);
                            complete = true;
                        }
                    }
                }

            }
            return complete;
        }

        /// <summary>
        /// Thin wrappers that fix the beacon's display name and service name so callers need not
        /// repeat them.
        /// </summary>
        public static class Beacon
        {
            public static bool Uninstall()
            {
                return ServiceControl.Uninstall("Monitoring Client Beacon", "MonitoringBeacon");
            }
            public static bool IsRunning()
            {
                return ServiceControl.IsRunning("MonitoringBeacon");
            }
            public static bool Start()
            {
                var wasStarted = ServiceControl.Start("Monitoring Client Beacon");
                // After a failed start, one repair attempt is made: install_beacon.exe from the
                // Utilities folder is run, and then the start is tried again. The result of that
                // second start is returned.
                if (!wasStarted)
                {
                    Logger.Write("WARN", "Unable to start Beacon Client");
                    if (File.Exists(Settings.WorkingDirectory + "\\Utilities\\install_beacon.exe"))
                    {
                        Logger.Write("WARN", "Attempting to run install_beacon.exe");
                        var cmd = new Command(Settings.WorkingDirectory + "\\Utilities\\install_beacon.exe", "");
                        cmd.Execute();
                        wasStarted = ServiceControl.Start("Monitoring Client Beacon");
                    }
                    else
                    {
                        Logger.Write("ERROR", "install_beacon.exe could not be found... skipping attempted install");
                    }
                }
                return wasStarted;
            }
            public static bool Stop()
            {
                return ServiceControl.Stop("Monitoring Client Beacon");
            }
        }

        public static class MonitoringClient
        {
            public static bool Uninstall()
            {
                return ServiceControl.Uninstall("Monitoring Client", "MonitoringClient");
            }

            public static bool IsRunning()
            {
                return ServiceControl.IsRunning("MonitoringClient");
            }
        }
    }
}
