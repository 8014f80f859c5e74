using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests.Apps
{
    /// <summary>
    /// A temporary install folder holding the built programs of build/Watchman (the tray menu, the
    /// updater, the beacon service beside Watchman, Utilities\install_beacon.exe), on a machine
    /// description, run as their start commands run them.
    /// </summary>
    public class Install : IDisposable
    {
        public const string Client = @"HKEY_LOCAL_MACHINE\Software\MonitoringClient";
        public readonly Machine Machine = new Machine();
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "apps-" + Guid.NewGuid().ToString("N"));
        readonly List<Process> started = new List<Process>();

        public Install()
        {
            foreach (var dir in new[] { "", "log", "Utilities" })
            {
                Directory.CreateDirectory(Path.Combine(Dir, dir));
                foreach (var file in Directory.GetFiles(Programs.Built(Path.Combine("Watchman", dir))))
                    File.Copy(file, Path.Combine(Dir, dir, Path.GetFileName(file)));
            }
        }

        public string At(string name) => Path.Combine(Dir, name);

        public void Status(object status) => File.WriteAllText(At(".last_status"), JObject.FromObject(status).ToString());

        public Process Start(string file, string args = "", IDictionary<string, string> env = null)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = Dir };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["MONO_MANAGED_WATCHER"] = "1";
            foreach (var kv in Machine.Env.Concat(env ?? new Dictionary<string, string>())) psi.EnvironmentVariables[kv.Key] = kv.Value;
            var p = Process.Start(psi);
            started.Add(p);
            return p;
        }

        /// <summary>A value of the client's registry key, read from Mono's file registry.</summary>
        public string Value(string key, string name)
        {
            var file = Path.Combine(new[] { Machine.Root, "registry", "LocalMachine" }.Concat(key.ToLowerInvariant().Split('\\').Skip(1)).Concat(new[] { "values.xml" }).ToArray());
            for (int tries = 0; ; tries++)
            {
                try { return File.Exists(file) ? (string)XDocument.Load(file).Root.Elements().FirstOrDefault(v => (string)v.Attribute("name") == name) : null; }
                catch (Exception) when (tries < 20) { Thread.Sleep(100); } // being written
            }
        }

        public JToken Service(string name) =>
            JObject.Parse(File.ReadAllText(Path.Combine(Machine.Root, "wmi", "root.cimv2.json")))["Win32_Service"]?.FirstOrDefault(s => (string)s["Name"] == name);

        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
            foreach (var p in Enumerable.Reverse(started)) { try { p.Kill(); p.WaitForExit(5000); } catch (InvalidOperationException) { } }
        }
    }

    /// <summary>001 Contact Menu under Xvfb with trayer as the tray host, driven with xdotool.</summary>
    public class TrayMenuTests : IDisposable
    {
        readonly Install install = new Install();
        readonly string display;
        Process menu;

        public TrayMenuTests()
        {
            var n = Enumerable.Range(90, 100).First(i => !File.Exists("/tmp/.X11-unix/X" + i) && !File.Exists("/tmp/.X" + i + "-lock"));
            display = ":" + n;
            install.Start("Xvfb", display + " -screen 0 800x600x24 -nolisten tcp");
            Install.WaitFor(() => File.Exists("/tmp/.X11-unix/X" + n), 10);
            install.Start("trayer", "--edge top --align left --widthtype pixel --width 32 --height 32", new Dictionary<string, string> { ["DISPLAY"] = display });
            install.Machine.Registry(Install.Client, "ClientID", "client-42")
                .Wmi("Win32_Process").Wmi("Win32_ComputerSystem", new { UserName = "PC\\" + Environment.UserName });
            File.WriteAllBytes(install.At("icon.ico"), Icon16());
            install.Status(new
            {
                Branding_ContactMenu_Enabled = true, Branding_ContactMenu_Visibility = true,
                Branding_ContactMenu_Title = "Acme IT Support", Branding_ContactMenu_URL = "https://support.example.org",
                Branding_ContactMenu_Items = new object[]
                {
                    new { Title = "Open a ticket for {{ComputerName}}", URL = "https://support.example.org/tickets?client={{ClientID}}" },
                    new { Title = "-" },
                    new { Title = "Office hours 9-5" },
                }
            });
        }

        /// <summary>A 16x16 32-bit icon file, all blue.</summary>
        static byte[] Icon16()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write((short)0); w.Write((short)1); w.Write((short)1);                                  // ICONDIR
            w.Write((byte)16); w.Write((byte)16); w.Write((short)0); w.Write((short)1); w.Write((short)32);
            w.Write(40 + 16 * 16 * 4 + 16 * 4); w.Write(22);                                            // ICONDIRENTRY
            w.Write(40); w.Write(16); w.Write(32); w.Write((short)1); w.Write((short)32); w.Write(new byte[24]); // BITMAPINFOHEADER
            for (int i = 0; i < 16 * 16; i++) w.Write(unchecked((int)0xFF1E6FD9));
            w.Write(new byte[16 * 4]);                                                                  // AND mask
            return ms.ToArray();
        }

        string Log => File.Exists(install.At("log/contact_menu.log")) ? ReadShared(install.At("log/contact_menu.log")) : "";

        static string ReadShared(string file)
        {
            using (var s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(s).ReadToEnd();
        }

        /// <summary>Starts the menu (PATH first holds a stand-in browser that records what it opens) and waits for its icon.</summary>
        void StartMenu()
        {
            File.WriteAllText(install.At("iexplore.exe"), "#!/bin/sh\necho \"$@\" >> \"" + install.At("opened") + "\"\n");
            Process.Start("chmod", "+x \"" + install.At("iexplore.exe") + "\"").WaitForExit();
            menu = install.Start("mono", "\"" + install.At("ContactMenu.exe") + "\"", new Dictionary<string, string>
            {
                ["DISPLAY"] = display, ["PATH"] = install.Dir + Path.PathSeparator + install.Machine.Env["PATH"]
            });
            Install.WaitFor(() => Log.Contains("Menu and event handlers created"));
            Thread.Sleep(2000); // docked in the tray
        }

        void Xdotool(string args) => install.Start("xdotool", args, new Dictionary<string, string> { ["DISPLAY"] = display }).WaitForExit();

        [Fact]
        public void TheMenuShowsTheStatusItemsWithPlaceholdersFilledAndOpensALink()
        {
            StartMenu();
            Assert.Contains("Added URL: Open a ticket for " + Environment.MachineName + " / https://support.example.org/tickets%3fclient%3dclient-42", Log);
            Assert.Contains("Added divider", Log);
            Assert.Contains("Added title: Office hours 9-5", Log);
            // A left click opens the menu: the title, then the link.
            Xdotool("mousemove 13 13 click 1 sleep 1.5 key Down Down Return");
            Install.WaitFor(() => File.Exists(install.At("opened")), 10);
            Assert.Equal("https://support.example.org/tickets%3fclient%3dclient-42", File.ReadAllText(install.At("opened")).Trim());
        }

        [Fact]
        public void RunReportFromTheCtrlClickMenuSetsForceRun()
        {
            StartMenu();
            Assert.Null(install.Value(Install.Client, "ForceRun"));
            Xdotool("mousemove 13 13 keydown ctrl click 1 keyup ctrl sleep 1.5 key Down Return");
            Install.WaitFor(() => install.Value(Install.Client, "ForceRun") == "1", 10);
        }

        [Fact]
        public void OneRunReportClickAfterTwoMenuRefreshesSetsForceRunOnce()
        {
            StartMenu();
            for (int refreshes = 1; refreshes <= 2; refreshes++)
            {
                File.AppendAllText(install.At(".last_status"), " "); // a changed status rebuilds the menus
                Install.WaitFor(() => Log.Split('\n').Count(l => l.Contains("Status file changed")) >= refreshes, 15);
            }
            Xdotool("mousemove 13 13 keydown ctrl click 1 keyup ctrl sleep 1.5 key Down Return");
            Install.WaitFor(() => install.Value(Install.Client, "ForceRun") == "1", 10);
            Thread.Sleep(1000);
            Assert.Equal(1, Log.Split('\n').Count(l => l.Contains("ForceRun : 1")));
        }

        [Fact]
        public void CloseSetToOneEndsTheMenu()
        {
            StartMenu();
            install.Machine.Registry(Install.Client + @"\Contact Menu", "Close", "1");
            Assert.True(menu.WaitForExit(15000));
            Assert.Contains("Graceful close detected", Log);
        }

        [Fact]
        public void AStatusWithTheContactMenuDisabledEndsIt()
        {
            install.Status(new { Branding_ContactMenu_Enabled = false, Branding_ContactMenu_Visibility = true, Branding_ContactMenu_Title = "Acme" });
            var disabled = install.Start("mono", "\"" + install.At("ContactMenu.exe") + "\"", new Dictionary<string, string> { ["DISPLAY"] = display });
            Assert.True(disabled.WaitForExit(30000));
            Assert.Contains("Contact menu not enabled, shutting down", Log);
        }

        public void Dispose() => install.Dispose();
    }

    /// <summary>The updater (017), the beacon service (058) and install_beacon (040).</summary>
    public class ServiceTests
    {
        /// <summary>
        /// Runs the updater service's OnStart in an application domain based in the install folder
        /// (so Watchman's WorkingDirectory is there, with Update.exe), with its first check after
        /// checkDelay ms instead of 30 minutes (and the later ones every checkInterval ms instead
        /// of 12 hours), then OnStop.
        /// </summary>
        public class UpdaterHost : MarshalByRefObject
        {
            public void Run(double checkDelay, int runMs, double checkInterval)
            {
                var type = Assembly.Load("MonitoringClientUpdater").GetType("Monitoring_Client_Updater.Updater");
                type.GetField("initialDelay").SetValue(null, checkDelay);
                type.GetField("updateInterval").SetValue(null, checkInterval);
                var service = Activator.CreateInstance(type, true);
                type.GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, new object[] { new string[0] });
                Thread.Sleep(runMs);
                type.GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, null);
            }
        }

        /// <summary>
        /// Runs UpdaterHost for 3 s (first check after 200 ms, later ones every checkInterval ms)
        /// with the install's environment, and returns the update tool's "runs" file (null if it
        /// never ran).
        /// </summary>
        static string RunUpdater(Install install, double checkInterval = 43200000)
        {
            File.Copy(typeof(UpdaterHost).Assembly.Location, install.At("Tests.dll"));
            var saved = install.Machine.Env.Keys.ToDictionary(k => k, Environment.GetEnvironmentVariable);
            var domain = AppDomain.CreateDomain("updater", null, new AppDomainSetup { ApplicationBase = install.Dir });
            try
            {
                // The registry path and the machine (for Update.exe) come from the environment.
                foreach (var kv in install.Machine.Env) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
                var host = (UpdaterHost)domain.CreateInstanceAndUnwrap(typeof(UpdaterHost).Assembly.FullName, typeof(UpdaterHost).FullName);
                host.Run(200, 3000, checkInterval);
            }
            finally
            {
                foreach (var kv in saved) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
                AppDomain.Unload(domain);
            }
            var ran = Path.Combine(install.Machine.Root, "tools", "update", "runs");
            return File.Exists(ran) ? File.ReadAllText(ran) : null;
        }

        [Theory]
        [InlineData("1", true)]
        [InlineData("0", false)]
        public void TheUpdaterRunsTheUpdateToolOnlyWhenAutoUpdateIsEnabled(string autoUpdateEnabled, bool runs)
        {
            using (var install = new Install())
            {
                install.Machine.Registry(Install.Client, "AutoUpdateEnabled", autoUpdateEnabled);
                Assert.Equal(runs ? "/fromservice\n" : null, RunUpdater(install));
            }
        }

        [Fact]
        public void TheUpdaterKeepsCheckingAfterTheUpdateToolCouldNotBeStarted()
        {
            using (var install = new Install())
            {
                install.Machine.Registry(Install.Client, "AutoUpdateEnabled", "1");
                // Update.exe is missing at the first checks (0.2 s, 0.7 s, 1.2 s) and back at about 1.5 s.
                File.Move(install.At("Update.exe"), install.At("Update.exe.away"));
                new Thread(() => { Thread.Sleep(1500); File.Move(install.At("Update.exe.away"), install.At("Update.exe")); }).Start();
                Assert.StartsWith("/fromservice\n", RunUpdater(install, 500) ?? "");
            }
        }

        [Fact]
        public void TheBeaconServiceSendsABeaconToTheServerWhenTheStatusEnablesIt()
        {
            using (var install = new Install())
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                install.Machine.Registry(Install.Client, "ReportAddress", "127.0.0.1:" + port).Registry(Install.Client, "UseHTTP", "1")
                    .Registry(Install.Client, "ClientID", "client-42")
                    .Wmi("Win32_Service", new { Name = "MonitoringBeacon", DisplayName = "Monitoring Client Beacon", State = "Stopped", StartMode = "Manual", PathName = install.At("BeaconClient.exe") });
                install.Status(new { beacon_reporting = true });
                var server = install.At("server");
                install.Start("mono", "\"" + Programs.Built("stubs/MonitoringServer/MonitoringServer.exe") + "\" " + port + " \"" + server + "\"");
                var beacon = install.Start("mono", "\"" + install.At("BeaconClient.exe") + "\"");
                // The first beacon goes a minute after the start.
                Install.WaitFor(() => Directory.Exists(Path.Combine(server, "beacons")) && Directory.GetFiles(Path.Combine(server, "beacons"), "*.json").Any(), 90);
                var sent = JObject.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(server, "beacons"), "*.json")[0]));
                Assert.Equal("client-42", (string)sent["client_id"]);
                Assert.Equal("Running", (string)install.Service("MonitoringBeacon")["State"]);
                Assert.False(beacon.HasExited);
            }
        }

        [Fact]
        public void TheBeaconServiceStopsAtOnceWhenTheStatusDisablesIt()
        {
            using (var install = new Install())
            {
                install.Status(new { beacon_reporting = false });
                var beacon = install.Start("mono", "\"" + install.At("BeaconClient.exe") + "\"");
                Assert.True(beacon.WaitForExit(30000));
                Assert.Equal(0, beacon.ExitCode);
                Assert.Contains("BeaconService is disabled", File.ReadAllText(install.At("log/main.log")));
            }
        }

        [Fact]
        public void InstallBeaconRecreatesTheMonitoringBeaconService()
        {
            using (var install = new Install())
            {
                install.Machine.Wmi("Win32_Service", new { Name = "MonitoringBeacon", DisplayName = "Old Beacon", State = "Running", StartMode = "Auto", PathName = "", ProcessId = 0 });
                var run = install.Start("mono", "\"" + install.At("Utilities/install_beacon.exe") + "\"");
                Assert.True(run.WaitForExit(30000));
                Assert.Equal(0, run.ExitCode);
                var service = install.Service("MonitoringBeacon");
                Assert.Equal("Monitoring Client Beacon", (string)service["DisplayName"]);
                Assert.Equal("Manual", (string)service["StartMode"]);
                Assert.Equal("Stopped", (string)service["State"]);
                Assert.EndsWith(@"\Monitoring Client\BeaconClient.exe", (string)service["PathName"]);
            }
        }

        [Fact]
        public void InstallBeaconExitsWithOneWhenTheServiceIsNotCreated()
        {
            using (var install = new Install())
            {
                // An sc.exe first on PATH that fails, as sc.exe does while the old service is still marked for deletion.
                File.WriteAllText(install.At("sc.exe"), "#!/bin/sh\necho '[SC] CreateService FAILED 1072:'\nexit 1\n");
                Process.Start("chmod", "+x \"" + install.At("sc.exe") + "\"").WaitForExit();
                var run = install.Start("mono", "\"" + install.At("Utilities/install_beacon.exe") + "\"",
                    new Dictionary<string, string> { ["PATH"] = install.Dir + Path.PathSeparator + install.Machine.Env["PATH"] });
                Assert.True(run.WaitForExit(30000));
                Assert.Equal(1, run.ExitCode);
            }
        }
    }
}
