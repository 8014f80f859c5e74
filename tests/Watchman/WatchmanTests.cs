using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Watchman;
using Xunit;

namespace Security.Tests.Watchman
{
    /// <summary>
    /// The built Watchman.exe, copied into a temporary install folder with script plugins, runs as
    /// its start command runs it, reporting to the monitoring server stand-in.
    /// </summary>
    public class WatchmanTests
    {
        const string Client = @"HKEY_LOCAL_MACHINE\Software\MonitoringClient";

        readonly Machine machine = new Machine();
        readonly string install = Path.Combine(Path.GetTempPath(), "watchman-" + Guid.NewGuid().ToString("N"));
        string Reports => Path.Combine(install, "server", "reports");

        /// <summary>A plugin folder whose toRun is a script printing json (and leaving a file "ran").</summary>
        void Plugin(string name, bool enabled, int interval, string json)
        {
            var dir = Path.Combine(install, "plugins", name);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "manifest.json"), new JArray(new JObject
            {
                ["name"] = name, ["toRun"] = name + ".exe", ["args"] = "a1", ["enabled"] = enabled, ["ReportInterval"] = interval
            }).ToString());
            File.WriteAllText(Path.Combine(dir, name + ".exe"), "#!/bin/sh\ntouch ran\necho '" + json + "'\nexit 20\n");
            Process.Start("chmod", "+x \"" + Path.Combine(dir, name + ".exe") + "\"").WaitForExit();
        }

        /// <summary>Starts the server stand-in and Watchman, runs check, then ends both.</summary>
        void Run(Action check)
        {
            foreach (var file in Directory.GetFiles(Programs.Built("Watchman")))
                File.Copy(file, Path.Combine(install, Path.GetFileName(file)));
            Directory.CreateDirectory(Path.Combine(install, "log"));
            Directory.CreateDirectory(Path.Combine(install, "server"));
            File.WriteAllText(Path.Combine(install, "server", "status.json"), "{\"beacon_reporting\":false}");
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            machine.Registry(Client, "ReportAddress", "127.0.0.1:" + port).Registry(Client, "UseHTTP", "1")
                .Registry(Client, "ClientID", "c-1").Registry(Client, "CustomPluginsAddress", "http://127.0.0.1:" + port + "/downloads/");

            var server = Start(Programs.Built("stubs/MonitoringServer/MonitoringServer.exe"), port + " \"" + Path.Combine(install, "server") + "\"");
            Thread.Sleep(500);
            var watchman = Start(Path.Combine(install, "Watchman.exe"), "");
            try { check(); }
            finally
            {
                foreach (var p in new[] { watchman, server }) { try { p.Kill(); p.WaitForExit(); } catch (InvalidOperationException) { } }
                Directory.Delete(install, true);
            }
        }

        Process Start(string exe, string args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            foreach (var kv in machine.Env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            return Process.Start(psi);
        }

        List<JObject> ReportsReceived() =>
            Directory.Exists(Reports) ? Directory.GetFiles(Reports, "*.json").OrderBy(f => f).Select(f => JObject.Parse(File.ReadAllText(f))).ToList() : new List<JObject>();

        /// <summary>A value of Watchman's registry key, read from Mono's file registry.</summary>
        string Value(string name)
        {
            var file = Path.Combine(machine.Root, "registry", "LocalMachine", "software", "monitoringclient", "values.xml");
            for (int tries = 0; ; tries++)
            {
                try { return (string)XDocument.Load(file).Root.Elements().FirstOrDefault(v => (string)v.Attribute("name") == name); }
                catch (Exception) when (tries < 20) { Thread.Sleep(100); } // being written
            }
        }

        static void WaitFor(Func<bool> condition)
        {
            var until = DateTime.UtcNow.AddSeconds(60);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                Thread.Sleep(250);
            }
        }

        [Fact]
        public void ReportReachesTheServerWithEachPluginsJsonAndTheRegistryIsUpdated()
        {
            Plugin("Alpha", true, 3600, "{\"Summary\":\"alpha ok\",\"ExitCode\":20}");
            Plugin("Beta", true, 3600, "{\"Summary\":\"beta ok\",\"ExitCode\":20}");
            var before = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            Run(() =>
            {
                WaitFor(() => ReportsReceived().Count > 0 && Value("RunTime") != null);
                var report = ReportsReceived()[0]["payload"];
                Assert.Equal("c-1", (string)report["client_id"]);
                var plugins = report["plugins"].ToDictionary(p => (string)p["name"]);
                Assert.Equal("alpha ok", (string)plugins["Alpha"]["output"]["Summary"]);
                Assert.Equal("beta ok", (string)plugins["Beta"]["output"]["Summary"]);
                Assert.Equal(20, (int)plugins["Beta"]["exit_code"]);
                Assert.InRange(long.Parse(Value("LastReport")), before, before + 60);
                Assert.InRange(long.Parse(Value("LastStatus")), before, before + 60);
                Assert.Equal("0", Value("LastFailed"));
                Assert.True(TimeSpan.Parse(Value("RunTime")) < TimeSpan.FromMinutes(1));
                Assert.Contains("\"beacon_reporting\":false", File.ReadAllText(Path.Combine(install, ".last_status")));
            });
        }

        [Fact]
        public void ForceRunSetToOneRunsThePluginsAndIsResetToZero()
        {
            Plugin("Alpha", true, 3600, "{\"Summary\":\"alpha ok\"}");

            Run(() =>
            {
                WaitFor(() => ReportsReceived().Count == 1 && Value("RunTime") != null);
                Thread.Sleep(1000);
                machine.Registry(Client, "ForceRun", "1");
                WaitFor(() => ReportsReceived().Count == 2 && Value("ForceRun") == "0");
                Assert.Equal("alpha ok", (string)ReportsReceived()[1]["payload"]["plugins"][0]["output"]["Summary"]);
            });
        }

        [Fact]
        public void AnUpdateCheckPrintingMoreThanAPipeHoldsDoesNotHoldUpTheReport()
        {
            Plugin("Alpha", true, 3600, "{\"Summary\":\"alpha ok\"}");
            machine.Registry(Client, "AutoUpdateEnabled", "1");
            Directory.CreateDirectory(Path.Combine(machine.Root, "tools", "update"));
            File.WriteAllText(Path.Combine(machine.Root, "tools", "update", "output"), new string('x', 200000));

            Run(() => WaitFor(() => ReportsReceived().Count > 0));
        }

        [Fact]
        public void AManifestWithEnabledFalseIsNotRun()
        {
            Plugin("Alpha", true, 2, "{\"Summary\":\"alpha ok\"}");
            Plugin("Off", false, 2, "{\"Summary\":\"off\"}");

            Run(() =>
            {
                WaitFor(() => ReportsReceived().Count >= 2);
                Assert.All(ReportsReceived(), r => Assert.Equal(new[] { "Alpha" }, r["payload"]["plugins"].Select(p => (string)p["name"])));
                Assert.True(File.Exists(Path.Combine(install, "plugins", "Alpha", "ran"))); // run in its folder
                Assert.False(File.Exists(Path.Combine(install, "plugins", "Off", "ran")));
            });
        }
    }

    /// <summary>The scheduling rules of IntervalManager and RunInterval.</summary>
    public class IntervalManagerTests
    {
        static RunInterval Interval(string name, int seconds) => new RunInterval(new Manifest { name = name, ReportInterval = seconds });

        [Fact]
        public void ItIsTimeToRunOnlyOnceATimerReachesZero()
        {
            var manager = new IntervalManager();
            manager.IntervalList.Add(Interval("a", 30));
            manager.IntervalList.Add(Interval("b", 60));

            manager.UpdateTimers(29);
            Assert.False(manager.TimeToRun());
            manager.UpdateTimers(1);
            Assert.True(manager.TimeToRun());
            Assert.False(new IntervalManager().TimeToRun());
        }

        [Fact]
        public void DuePluginsAreBundledWithThoseWithinThePoolMarginAndRestartTheirFullInterval()
        {
            if (DateTime.Now.Hour == 3) return; // the 3 a.m. rule runs everything
            var manager = new IntervalManager(5);
            RunInterval due = Interval("due", 30), near = Interval("near", 34), far = Interval("far", 37);
            manager.IntervalList.AddRange(new[] { due, near, far });

            manager.UpdateTimers(31);
            var run = manager.GetItemsToRun();

            Assert.Equal(new[] { "due", "near" }, run.Select(m => m.name));
            Assert.Equal(30, due.TimeLeft);
            Assert.Equal(34, near.TimeLeft);
            Assert.Equal(6, far.TimeLeft);
        }

        [Fact]
        public void CuratedIntervalFillsAMissingVersionAndANonPositiveInterval()
        {
            var r = RunInterval.CuratedInterval(new Manifest { name = "x", ReportInterval = -30 }, "2.0", 3600);

            Assert.Equal(3600, r.TimeLeft);
            Assert.Equal("2.0", r.PluginInfo.version);
            Assert.Equal(60, RunInterval.CuratedInterval(new Manifest { name = "y", version = "1", ReportInterval = 60 }, "2.0", 3600).TimeLeft);
        }
    }
}
