using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Watchman.WatchmanAPIClient;

namespace Watchman
{
    /// <summary>
    /// The Monitoring Client service. It runs each enabled plugin of plugins\* and customplugins\*
    /// (their manifest.json) on its interval and reports what the plugins print to the server.
    /// </summary>
    public class Watchman : ServiceBase
    {
        /// <summary>
        /// Seconds between checks of the plugin timers.
        /// </summary>
        private const int tick = 5;
        private const int defaultInterval = 3600;
        private static readonly object runLock = new object();
        private static IntervalManager intervals = new IntervalManager();
        private static DateTime lastUpdateCheck;
        private static System.Timers.Timer timer;

        public Watchman()
        {
            ServiceName = "MonitoringClient";
        }

        protected override void OnStart(string[] args)
        {
            Logger.Write("INFO", "Monitoring Client starting");
            intervals = LoadManifests();
            // The first run (with the update checks) happens at once, off the service's start.
            ThreadPool.QueueUserWorkItem(delegate { ForceRunAll(true); });
            Watch.RunKey.Start();
            timer = new System.Timers.Timer(tick * 1000);
            timer.Elapsed += delegate { Tick(); };
            timer.Start();
        }

        protected override void OnStop()
        {
            timer.Stop();
            Watch.RunKey.Stop();
            Logger.Write("INFO", "Monitoring Client stopping");
        }

        /// <summary>
        /// Runs every scheduled plugin now and restarts their timers. checkUpdates first checks for
        /// a client update and for new custom plugins.
        /// </summary>
        public static void ForceRunAll(bool checkUpdates)
        {
            lock (runLock)
            {
                if (checkUpdates)
                    CheckUpdates();
                List<Manifest> all = new List<Manifest>();
                foreach (RunInterval r in intervals.IntervalList)
                {
                    all.Add(r.PluginInfo);
                    r.TimeLeft = r.PluginInfo.ReportInterval;
                }
                Run(all);
            }
        }

        private static void Tick()
        {
            lock (runLock)
            {
                intervals.UpdateTimers(tick);
                if (DateTime.Now - lastUpdateCheck > TimeSpan.FromDays(1))
                    CheckUpdates();
                if (intervals.TimeToRun())
                    Run(intervals.GetItemsToRun());
            }
        }

        private static void CheckUpdates()
        {
            lastUpdateCheck = DateTime.Now;
            Updates.CheckAndUpdate();
            if (Updates.Plugins.UpdateNow())
                intervals = LoadManifests();
        }

        /// <summary>
        /// Reads manifest.json (an array of manifests) in each folder of plugins and customplugins
        /// and schedules the enabled ones.
        /// </summary>
        private static IntervalManager LoadManifests()
        {
            IntervalManager manager = new IntervalManager();
            foreach (string pluginsFolder in new[] { "plugins", "customplugins" })
            {
                string path = Path.Combine(Settings.WorkingDirectory, pluginsFolder);
                if (!Directory.Exists(path))
                    continue;
                foreach (string folder in Directory.GetDirectories(path))
                {
                    try
                    {
                        foreach (Manifest m in JsonConvert.DeserializeObject<List<Manifest>>(File.ReadAllText(Path.Combine(folder, "manifest.json"))))
                        {
                            m.directory = folder;
                            if (m.enabled)
                                manager.IntervalList.Add(RunInterval.CuratedInterval(m, Settings.Load("Version", ""), defaultInterval));
                            else
                                Logger.Write("INFO", m.name + " is disabled and will not run");
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Write("WARN", "Could not read plugin manifest in " + folder + ": " + e.Message);
                    }
                }
            }
            return manager;
        }

        /// <summary>
        /// Refreshes the status (branding, beacon), runs the plugins and sends their results as one
        /// report; records LastReport, LastFailed and RunTime.
        /// </summary>
        private static void Run(List<Manifest> plugins)
        {
            Stopwatch runTime = Stopwatch.StartNew();
            Status status = new Status(true);
            if (!status.Failed)
            {
                Branding.RunBrandingUpdates(status.BrandingUpdatedAt);
                if (status.BeaconEnabled && !ServiceControl.Beacon.IsRunning())
                    ServiceControl.Beacon.Start();
            }

            Payload payload = new Payload();
            foreach (Manifest m in plugins)
                payload.plugins.Add(RunPlugin(m));

            bool sent = Server.Post("/reports", JsonConvert.SerializeObject(new PayloadContainer { payload = payload }));
            Logger.Write(sent ? "INFO" : "ERROR", "Report of " + plugins.Count + " plugin(s) " + (sent ? "sent" : "failed"));
            Settings.Update("LastFailed", sent ? "0" : "1");
            if (sent)
                Settings.Update("LastReport", TimeStamp.UnixTimeStampUTC().ToString());
            Settings.Update("RunTime", runTime.Elapsed.ToString());
        }

        /// <summary>
        /// Runs toRun with args in the plugin's folder and keeps the JSON it prints.
        /// </summary>
        private static Payload.PluginResult RunPlugin(Manifest m)
        {
            Payload.PluginResult result = new Payload.PluginResult { name = m.name, version = m.version };
            try
            {
                Process process = new Process
                {
                    StartInfo =
                    {
                        FileName = Path.Combine(m.directory, m.toRun),
                        Arguments = m.args ?? "",
                        WorkingDirectory = m.directory,
                        UseShellExecute = false,
                        RedirectStandardOutput = true
                    }
                };
                process.Start();
                var output = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(PluginHelper.Run.TIMEOUT))
                {
                    process.Kill();
                    throw new System.TimeoutException("timed out");
                }
                result.exit_code = process.ExitCode;
                result.output = JToken.Parse(output.Result);
                Logger.Write("DEBUG", "Ran " + m.name + ", exit code " + result.exit_code);
            }
            catch (Exception e)
            {
                Logger.Write("ERROR", "Could not run plugin " + m.name + ": " + e.Message);
                result.error = e.Message;
            }
            return result;
        }
    }
}
