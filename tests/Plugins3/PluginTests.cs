using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests.Plugins3
{
    /// <summary>
    /// Plugins 047-065, 024, 048 and the tool 050, each run from its build output on a machine
    /// description. Some plugins read %ProgramData%, which Mono places at /usr/share, and the
    /// machine's certificate store: those tests share one collection so they do not overlap.
    /// </summary>
    [Collection("Plugins3 machine folders")]
    public class PluginTests
    {
        static readonly string ProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        const string Plugins = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\MonitoringClient\Plugins\";

        /// <summary>Lays the built plugin out as Watchman does (plugins\Name beside log\) in the
        /// machine's folder, so its status and log files are its own, and runs it there.</summary>
        static (int Code, JObject Json) Run(Machine m, string name, string args = "", params (string, string)[] env)
        {
            var dir = Path.Combine(m.Root, "Watchman", "plugins", name);
            Directory.CreateDirectory(dir);
            Directory.CreateDirectory(Path.Combine(m.Root, "Watchman", "log"));
            foreach (var f in Directory.GetFiles(Programs.Built("Watchman/plugins/" + name)))
                File.Copy(f, Path.Combine(dir, Path.GetFileName(f)), true);
            var vars = m.Env;
            foreach (var (k, v) in env) vars[k] = v;
            var r = Programs.Run(Path.Combine(dir, name + ".exe"), args, vars);
            return (r.ExitCode, JObject.Parse(r.Output));
        }

        static string Summary(JObject o) => ((string)o["Summary"]).Trim();

        static string Meta(JObject o, string name) => (string)o["metadata"].First(t => (string)t["name"] == name)["value"];

        static string RegistryValue(Machine m, string key, string name)
        {
            var file = Path.Combine(new[] { m.Root, "registry", "LocalMachine" }.Concat(key.ToLowerInvariant().Split('\\').Skip(1)).Concat(new[] { "values.xml" }).ToArray());
            return File.Exists(file) ? XDocument.Load(file).Root.Elements().Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault() : null;
        }

        static object Service(string name, string state = "Running") => new { Name = name, DisplayName = name, State = state, StartMode = "Auto", PathName = "" };

        static string Unix(DateTime t) => ((long)(t.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds).ToString();

        /// <summary>Writes files under %ProgramData%\folder for the test and removes the folder after.</summary>
        static void WithProgramData(string folder, Action<string> test)
        {
            var root = Path.Combine(ProgramData, folder);
            Assert.False(Directory.Exists(root), root + " exists already");
            try { test(root); }
            finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
        }

        static string Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void BeaconCheck_reporting_beacon_without_its_service_is_critical()
        {
            var m = new Machine().Wmi("Win32_Service", Service("Spooler"));
            Write(Path.Combine(m.Root, "Watchman", ".last_status"), "{\"beacon_reporting\":true,\"x\":1}");
            var (code, o) = Run(m, "BeaconCheck");
            Assert.Equal(1, code);
            Assert.Contains("Beacon Client was not found on the system", Summary(o));
        }

        [Fact]
        public void BeaconCheck_reporting_beacon_with_its_service_stopped_is_critical()
        {
            var m = new Machine().Wmi("Win32_Service", Service("MonitoringBeacon", "Stopped"));
            Write(Path.Combine(m.Root, "Watchman", ".last_status"), "{\"beacon_reporting\":true,\"x\":1}");
            var (code, o) = Run(m, "BeaconCheck");
            Assert.Equal(1, code);
            Assert.Equal("Beacon Client service is not running: Stopped", Summary(o));
        }

        [Fact]
        public void RAM_reports_banks_and_memory_diagnostics_errors()
        {
            var m = new Machine()
                .Wmi("Win32_PhysicalMemory", new { Name = "Physical Memory", Capacity = "8589934592", Manufacturer = "Samsung", MemoryType = 24, Speed = 1600, PositionInRow = 1 })
                .Event("System", 1102, "Microsoft-Windows-MemoryDiagnostics-Results", 2, DateTime.Now.AddDays(-1), "The memory diagnostic detected hardware errors.");
            var (code, o) = Run(m, "RAM");
            Assert.Equal(2, code);
            Assert.Contains("detected hardware errors", Summary(o));
            Assert.Equal("8GB", (string)o["metadata"][0]["children"].First(c => (string)c["name"] == "capacity")["value"]);
        }

        [Fact]
        public void MonitoringAgent_traceback_reports_failed_update_stopped_updater_and_long_run()
        {
            var m = new Machine().Wmi("Win32_Service", Service("MonitoringClientUpdater", "Stopped"))
                .Registry(@"HKEY_LOCAL_MACHINE\SOFTWARE\MonitoringClient", "Version", "1.2.0.4")
                .Registry(@"HKEY_LOCAL_MACHINE\SOFTWARE\MonitoringClient", "AutoUpdateEnabled", "1")
                .Registry(@"HKEY_LOCAL_MACHINE\SOFTWARE\MonitoringClient", "RunTime", "01:20:00");
            var log = Write(Path.Combine(m.Root, "Watchman", "log", "update.log"), "12/12/2026 3:04:05 AM: Update failed: no package\r\n");
            var (code, o) = Run(m, "MonitoringAgent", "/traceback");
            Assert.Equal(1, code);
            Assert.Equal("Update failed: no package", Meta(o, "result_message"));
            Assert.Equal("Stopped", Meta(o, "mc_updater_service_status"));
            Assert.Contains("longer than an hour", Summary(o));
            Assert.False(File.Exists(log));
        }

        [Fact]
        public void Screenconnect_reads_host_and_client_id_from_the_service_path()
        {
            var m = new Machine().Wmi("Win32_Service", new { Name = "ScreenConnect Client (1a2b)", Caption = "ScreenConnect Client (1a2b)", State = "Running",
                PathName = "\"C:\\SC\\ScreenConnect.ClientService.exe\" \"?e=Access&y=Guest&h=support.example.com&p=8041&s=6b1c8e2a-1234&k=BgIAAA&t=\"" });
            var (code, o) = Run(m, "Screenconnect");
            Assert.Equal(0, code);
            var children = o["metadata"][0]["children"];
            Assert.Equal("support.example.com", (string)children.First(c => (string)c["identifier"] == "screen_connect_url")["value"]);
            Assert.Equal("6b1c8e2a-1234", (string)children.First(c => (string)c["identifier"] == "screen_connect_client_id")["value"]);
        }

        [Fact]
        public void UpdateFQDNFromSubdomain_sets_the_report_address()
        {
            const string key = @"HKEY_LOCAL_MACHINE\Software\MonitoringClient";
            var m = new Machine().Registry(key, "Subdomain", "acme");
            var r = Programs.Run(Programs.Built("Tools/UpdateFQDNFromSubdomain/UpdateFQDNFromSubdomain.exe"), "", m.Env);
            Assert.Equal(0, r.ExitCode);
            Assert.Equal("acme.service-provider.example", RegistryValue(m, key, "ReportAddress"));
        }

        [Fact]
        public void UpdateFQDNFromSubdomain_with_an_empty_subdomain_keeps_the_report_address()
        {
            const string key = @"HKEY_LOCAL_MACHINE\Software\MonitoringClient";
            var m = new Machine().Registry(key, "Subdomain", "").Registry(key, "ReportAddress", "acme.service-provider.example");
            var r = Programs.Run(Programs.Built("Tools/UpdateFQDNFromSubdomain/UpdateFQDNFromSubdomain.exe"), "", m.Env);
            Assert.Equal(0, r.ExitCode);
            Assert.Equal("acme.service-provider.example", RegistryValue(m, key, "ReportAddress"));
        }

        [Theory]
        [InlineData("1")]
        [InlineData("10")]
        public void AVG_with_a_temporarily_disabled_file_shield_is_flagged(string temporaryDisabled)
        {
            WithProgramData("Avg", avg =>
            {
                var m = new Machine().Wmi("Win32_Service", Service("avgsvc"));
                Write(Path.Combine(avg, "Antivirus", "settings.ini"), "[SoftwareHealth]\r\nLastScan=" + Unix(DateTime.Now.AddDays(-1)) + "\r\n");
                Write(Path.Combine(avg, "Antivirus", "FileSystemShield.ini"), "ProviderEnabled=1\r\nTemporaryDisabled=" + temporaryDisabled + "\r\n");
                Write(Path.Combine(avg, "Persistent Data", "Antivirus", "Logs", "Update.log"), "ok");
                var (code, o) = Run(m, "AVG");
                Assert.Equal(2, code);
                Assert.Equal("AVG's has Antivirus capability but it is not enabled", Summary(o));
            });
        }

        [Fact]
        public void AVG_with_its_only_service_stopped_is_flagged()
        {
            WithProgramData("Avg", avg =>
            {
                var m = new Machine().Wmi("Win32_Service", new { Name = "avgsvc", DisplayName = "avgsvc", State = "Stopped", StartMode = "Manual", PathName = "" });
                Write(Path.Combine(avg, "Antivirus", "settings.ini"), "[SoftwareHealth]\r\nLastScan=" + Unix(DateTime.Now.AddDays(-1)) + "\r\n");
                Write(Path.Combine(avg, "Persistent Data", "Antivirus", "Logs", "Update.log"), "ok");
                var (code, o) = Run(m, "AVG");
                Assert.Equal(2, code);
                Assert.Contains("AVG service is currently not running", Summary(o));
            });
        }

        [Fact]
        public void SplashtopClient_reports_registry_state_and_flags_no_autostart()
        {
            const string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Splashtop Inc.\Splashtop Remote Server";
            var m = new Machine().Wmi("Win32_Service", Service("SplashtopRemoteService"), Service("SSUService"))
                .Registry(key, "AutoStart", "0").Registry(key, "ReqPassword", "4").Registry(key, "Version", "3.4.0.2").Registry(key, "NetworkMacAddr", "001122AABBCC");
            var (code, o) = Run(m, "SplashtopClient");
            Assert.Equal(20, code);
            Assert.Equal("Splashtop is not set to autostart", Summary(o));
            Assert.Equal("Requires additional security code", Meta(o, "require_password"));
        }

        [Fact]
        public void LocalIPAddressPl_flags_a_changed_primary_address_and_stores_the_new_one()
        {
            var m = new Machine().Registry(Plugins + "local_ip_address", "ReportIPChange", "1").Registry(Plugins + "local_ip_address", "KnownIP", "203.0.113.254")
                .Event("System", 7036, "Service Control Manager", 4, DateTime.Now.AddDays(-1), "The Print Spooler service entered the running state.");
            var (code, o) = Run(m, "LocalIPAddressPl");
            var ip = (string)o["Attributes"]["primary_ip"];
            Assert.Equal(2, code);
            Assert.Contains("IP Address has changed! Previously 203.0.113.254 is now " + ip, Summary(o));
            Assert.Equal(ip, RegistryValue(m, Plugins + "local_ip_address", "KnownIP"));
        }

        [Fact]
        public void Battery_wear_is_read_from_the_powercfg_report_and_WMI_fills_the_rest()
        {
            var m = new Machine().Wmi("Win32_PortableBattery")
                .Wmi("Win32_Battery", new { Name = "WMI battery", Availability = 2, Chemistry = 6, Status = "OK" });
            Write(Path.Combine(m.Root, "tools", "powercfg", "batteryreport.html"), "<p>Information about each currently installed battery</p><table>" +
                "<tr><td>NAME</td><td>DELL 4GVMP</td></tr><tr><td>CHEMISTRY</td><td></td></tr><tr><td>DESIGN CAPACITY</td><td>50000 mWh</td></tr>" +
                "<tr><td>FULL CHARGE CAPACITY</td><td>8000 mWh</td></tr><tr><td>CYCLE COUNT</td><td>12</td></tr></table><h2>Recent usage</h2>");
            var (code, o) = Run(m, "Battery");
            Assert.Equal(2, code);
            Assert.Equal("Warning! Degraded Battery.", Summary(o));
            Assert.Equal("16%", Meta(o, "current_capacity"));
            Assert.Equal("DELL 4GVMP", Meta(o, "name"));
            Assert.Equal("Lithium-ion", Meta(o, "battery_type"));
        }

        [Fact]
        public void Emsisoft_counts_update_age_from_the_last_update()
        {
            WithProgramData("Emsisoft", _ =>
            {
                var m = new Machine().Wmi("Win32_Service", Service("a2AntiMalware"));
                var files = Path.Combine(m.Root, "Program Files");
                Write(Path.Combine(files, "Emsisoft Anti-Malware", "a2settings.ini"), "[Guard]\r\nFileGuard=1\r\nSurfProtection=1\r\n[LastScan]\r\nDate=" + Unix(DateTime.Now.AddDays(-1)) +
                    "\r\n[LastUpdated]\r\nDate=" + Unix(DateTime.Now.AddDays(-20)) + "\r\n");
                var (code, o) = Run(m, "Emsisoft", "", ("ProgramW6432", files));
                Assert.Equal(20, code);
                Assert.Equal(20, (int)o["DaysSinceLastUpdate"]);
                Assert.Equal("Emsisoft has not updated in over 7 days", Summary(o));
            });
        }

        [Fact]
        public void HyperV_is_hidden_without_the_virtualization_v2_namespace()
        {
            var m = new Machine().Wmi("root\\virtualization", "Msvm_Dummy");
            Assert.Equal(25, Run(m, "HyperV").Code);
            m.Wmi("root\\virtualization\\v2", "Msvm_ComputerSystem");
            Assert.Equal(0, Run(m, "HyperV").Code);
        }

        [Fact]
        public void Superfish_root_certificate_is_found()
        {
            const string pem = "MIIBvTCCAWOgAwIBAgIUB2qY1jfnJW/9B6GqrH5ZMZm4mRkwCgYIKoZIzj0EAwIwNDEYMBYGA1UECgwPU3VwZXJmaXNoLCBJbmMuMRgwFgYDVQQDDA9TdXBlcmZpc2gs" +
                "IEluYy4wHhcNMjYxMjEzMTc0NzQ5WhcNNDYxMjA4MTc0NzQ5WjA0MRgwFgYDVQQKDA9TdXBlcmZpc2gsIEluYy4xGDAWBgNVBAMMD1N1cGVyZmlzaCwgSW5jLjBZMBMG" +
                "ByqGSM49AgEGCCqGSM49AwEHA0IABFzBpPYKdXkM3lCXBjt4MDtPJQHBaRaALTSVnaeqnEXKkiuvCkxYxgvAnagit/XOhXLW+Bagw6DME1pEfPL2Q+SjUzBRMB0GA1Ud" +
                "DgQWBBQWxdhn1qL2AqsZiQygUASPWtoETTAfBgNVHSMEGDAWgBQWxdhn1qL2AqsZiQygUASPWtoETTAPBgNVHRMBAf8EBTADAQH/MAoGCCqGSM49BAMCA0gAMEUCIHEh" +
                "xPHKsS0dGT4xnKPUDozNMJXn0UoVMy+JJsvrGKlYAiEA8MfH3frysK1BUDuO2MDgGvNwsLulWUBj+EfUmnPqJLo=";
            var cert = new X509Certificate2(Convert.FromBase64String(pem));
            var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
            try
            {
                var m = new Machine();
                var (code, o) = Run(m, "Superfish");
                Assert.Equal(2, code);
                Assert.Contains("Superfish certificate found", Summary(o));
                Assert.Equal("1", RegistryValue(m, Plugins + "superfish", "foundBefore"));
            }
            finally { store.Remove(cert); store.Close(); }
        }

        [Fact]
        public void Printer_with_a_stale_job_is_critical()
        {
            var submitted = DateTime.UtcNow.AddDays(-3).ToString("yyyyMMddHHmmss") + ".000000+000";
            var m = new Machine()
                .Wmi("Win32_Printer", new { Name = "HP LaserJet 400", PrinterStatus = 3, ExtendedPrinterStatus = 2, CapabilityDescriptions = new[] { "Copies", "Duplex" }, DetectedErrorState = 2, ExtendedDetectedErrorState = 0 })
                .Wmi("Win32_PrintJob", new { Name = "HP LaserJet 400, 9", Document = "invoice.pdf", Owner = "alice", TimeSubmitted = submitted });
            var (code, o) = Run(m, "Printer");
            Assert.Equal(1, code);
            Assert.Equal("1 old jobs found in printer HP LaserJet 400", Summary(o));
            Assert.Equal("invoice.pdf", (string)o["metadata"][0]["children"].Last()["name"]);
        }

        [Fact]
        public void Printer_does_not_count_the_jobs_of_a_printer_whose_name_it_begins()
        {
            var submitted = DateTime.UtcNow.AddDays(-3).ToString("yyyyMMddHHmmss") + ".000000+000";
            var m = new Machine()
                .Wmi("Win32_Printer", new { Name = "Office", PrinterStatus = 3, ExtendedPrinterStatus = 2, CapabilityDescriptions = new[] { "Copies" }, DetectedErrorState = 2, ExtendedDetectedErrorState = 0 },
                    new { Name = "Office 2", PrinterStatus = 3, ExtendedPrinterStatus = 2, CapabilityDescriptions = new[] { "Copies" }, DetectedErrorState = 2, ExtendedDetectedErrorState = 0 })
                .Wmi("Win32_PrintJob", new { Name = "Office 2, 9", Document = "invoice.pdf", Owner = "alice", TimeSubmitted = submitted });
            var (code, o) = Run(m, "Printer");
            Assert.Equal(1, code);
            Assert.Equal("1 old jobs found in printer Office 2", Summary(o));
        }

        [Fact]
        public void Retrospect_reports_version_and_errors_in_new_script_history()
        {
            WithProgramData("Retrospect Client", dir =>
            {
                var m = new Machine().Wmi("Win32_Service", Service("Retrospect Client"));
                Write(Path.Combine(dir, "retroclient.log"), "12/1/2026 9:00:00 AM Client version is 17.5.0.123\r\n");
                string Line(DateTime t, string result) => t.ToString("M/d/yyyy h:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture) + ": Script \"Nightly\" backed up volume: C:\\Users, " + result + "\r\n";
                var history = Write(Path.Combine(dir, "retclhst.txt"), Line(DateTime.Now.AddDays(-1), "successful"));
                Assert.Equal(0, Run(m, "Retrospect").Code);
                File.AppendAllText(history, Line(DateTime.Now, "3 execution errors"));
                var (code, o) = Run(m, "Retrospect");
                Assert.Equal(2, code);
                Assert.Equal("v17.5.0.123", Meta(o, "version_number"));
                Assert.Equal("1", Meta(o, "error_count"));
            });
        }

        [Fact]
        public void Retrospect_takes_the_last_backup_time_from_history_ending_in_another_line()
        {
            WithProgramData("Retrospect Client", dir =>
            {
                var m = new Machine().Wmi("Win32_Service", Service("Retrospect Client"));
                string Time(DateTime t) => t.ToString("M/d/yyyy h:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture);
                Write(Path.Combine(dir, "retclhst.txt"), Time(DateTime.Now.AddHours(-2)) + ": Script \"Nightly\" backed up volume: C:\\Users, successful\r\n"
                    + Time(DateTime.Now.AddHours(-1)) + ": Retrospect Client started\r\n");
                var (code, o) = Run(m, "Retrospect");
                Assert.Equal(0, code);
                Assert.NotEqual("No last backup found", Meta(o, "last_backup"));
            });
        }

        [Fact]
        public void DiskIOErrors_marks_the_drive_behind_repeated_bad_blocks_dirty()
        {
            var m = new Machine()
                .Wmi("Win32_DiskDrive", new { DeviceID = @"\\.\PHYSICALDRIVE0", Model = "Samsung SSD 860 EVO", SerialNumber = "S3Z9" }, new { DeviceID = @"\\.\PHYSICALDRIVE1", Model = "WDC WD10", SerialNumber = "WD-1" })
                .Wmi("Win32_DiskPartition", new { DeviceID = "Disk #0, Partition #3" }, new { DeviceID = "Disk #1, Partition #1" })
                .Wmi("Win32_DiskDriveToDiskPartition", new { Antecedent = @"Win32_DiskDrive.DeviceID=\\.\PHYSICALDRIVE0", Dependent = "Win32_DiskPartition.DeviceID=Disk #0, Partition #3" },
                    new { Antecedent = @"Win32_DiskDrive.DeviceID=\\.\PHYSICALDRIVE1", Dependent = "Win32_DiskPartition.DeviceID=Disk #1, Partition #1" })
                .Registry(Plugins + "SMART", "SMARTDrives", "[{\"Name\":\"Samsung SSD 860 EVO\",\"Serial\":\"S3Z9\"},{\"Name\":\"WDC WD10\",\"Serial\":\"WD-1\"}]");
            for (int i = 0; i < 2; i++)
                m.Event("System", 7, "disk", 1, DateTime.Now.AddHours(-1), @"The device, \Device\Harddisk1\DR1, has a bad block.");
            var (code, o) = Run(m, "DiskIOErrors");
            Assert.Equal(2, code);
            Assert.Contains("has a bad block", Summary(o));
            var drives = JArray.Parse(RegistryValue(m, Plugins + "SMART", "SMARTDrives"));
            Assert.Equal(new[] { false, true }, drives.Select(d => (bool)d["Dirty"]));
        }

        [Fact]
        public void WindowsBackup_with_an_enabled_task_and_an_old_backup_is_flagged()
        {
            const string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsBackup";
            var m = new Machine().Wmi("Win32_OperatingSystem", new { Caption = "Microsoft Windows 10 Pro", Version = "10.0.19045" })
                .Registry(key, "ValidSystemImageBackup", "0")
                .Registry(key + @"\Status", "LastResultCode", "0")
                .Registry(key + @"\Status", "LastSuccess", DateTime.Now.AddDays(-20).ToFileTime().ToString());
            Write(Path.Combine(m.Root, "tasks", "Microsoft", "Windows", "WindowsBackup", "AutomaticBackup"),
                "<Task xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\"><Settings><Enabled>true</Enabled></Settings></Task>");
            var (code, o) = Run(m, "WindowsBackup");
            Assert.Equal(2, code);
            Assert.Contains("is over 7 days old (WB&R7)", Summary(o));
        }

        [Fact]
        public void Veeam_reports_the_registry_version_and_a_failed_job_session()
        {
            var logs = Path.Combine(Path.GetTempPath(), "veeam-" + Guid.NewGuid().ToString("N"));
            var m = new Machine().Wmi("Win32_Service", Service("VeeamEndpointBackupSvc"))
                .Registry(@"HKEY_LOCAL_MACHINE\SOFTWARE\Veeam\Veeam Endpoint Backup", "LogDirectory", logs)
                .Registry(@"HKEY_LOCAL_MACHINE\SOFTWARE\Veeam\Veeam Agent for Microsoft Windows", "Version", "4.0.1.2169");
            var d = DateTime.Now.ToString("dd.MM.yyyy");
            Write(Path.Combine(logs, "Backup_Job_PC1", "Job.Backup_Job_PC1.Backup.log"), string.Join("\n",
                $"[{d} 02:00:01] <01> Info     Starting new log",
                $"[{d} 02:00:02] <01> Info     Backup mode: [Entire computer]",
                $"[{d} 02:30:00] <01> Info     [JobSession] Completing session",
                $"[{d} 02:30:00] <01> Info     Job session 'e5f6-a7b8' has been completed, status: 'Failed', details: 'Disk full'",
                $"[{d} 02:30:01] <01> Info     Veeam Agent Job Stopped", ""));
            try
            {
                var (code, o) = Run(m, "Veeam");
                Assert.Equal(2, code);
                Assert.Equal("A recent backup completed with a reported status of \"Failed\"", Summary(o));
                Assert.Equal("v4.0.1.2169", Meta(o, "version"));
                Assert.Equal("Entire computer", (string)o["metadata"][0]["children"].First(c => (string)c["name"] == "backup_type")["value"]);
            }
            finally { Directory.Delete(logs, true); }
        }

        [Fact]
        public void VM_reports_the_hypervisor_and_ignores_memory_changes()
        {
            var m = new Machine().Wmi("Win32_ComputerSystem", new { Name = "PC1", Manufacturer = "VMware, Inc.", Model = "VMware Virtual Platform" });
            var (code, o) = Run(m, "VM");
            Assert.Equal(20, code);
            Assert.Equal("VMWare", Meta(o, "hypervisor"));
            Assert.Equal("true", (string)o["Settings"]["ignore_memory_changes"]);
        }

        [Fact]
        public void BitDefender_reads_its_data_file_scan_log_and_registry_state()
        {
            WithProgramData("BitDefender", bd =>
            {
                var m = new Machine().Wmi("Win32_Service", Service("vsservp")).Registry(@"HKEY_LOCAL_MACHINE\SOFTWARE\BitDefender", "amsistat", "0");
                Write(Path.Combine(bd, "Desktop", ".settings", "data", "7d3c1f00-1111-2222-3333-444455556666", ".data"),
                    "{\"product-version\": \"23.0.24.120\", \"settings\": {\"VShield\": {\"settings\": {\"enabled\": 1}}, \"RansomwareProtection\": {\"settings\": {\"enabled\": 1}}, \"Firewall\": {\"settings\": {\"enabled\": 1}}}}");
                Write(Path.Combine(bd, "DTrace", "version.log"), "23.0.24.120");
                Write(Path.Combine(bd, "Desktop", "Profiles", "Logs", "scan", "1", "scan.xml"),
                    "<ScanSession duration=\"1234567\" quickScan=\"1\" scanAdware=\"1\" scanFiles=\"1\">\n<ScanPaths>\n<Path>C:\\Users</Path>\n</ScanPaths>\n</ScanSession>\n");
                var (code, o) = Run(m, "BitDefender");
                Assert.Equal(2, code);
                Assert.Equal("BitDefender's has AntiMalware capability but it is not enabled", Summary(o));
                Assert.Equal("v23.0.24.120", Meta(o, "version"));
                Assert.Equal("Adware, Files", (string)o["metadata"].First(t => (string)t["datatype"] == "array")["children"][0]["value"]);
            });
        }

        [Fact]
        public void BitDefender_reads_the_scan_log_beside_an_empty_log_folder()
        {
            WithProgramData("BitDefender", bd =>
            {
                var m = new Machine().Wmi("Win32_Service", Service("vsservp"));
                Write(Path.Combine(bd, "Desktop", ".settings", "data", "7d3c1f00-1111-2222-3333-444455556666", ".data"),
                    "{\"product-version\": \"23.0.24.120\", \"settings\": {\"VShield\": {\"settings\": {\"enabled\": 1}}, \"RansomwareProtection\": {\"settings\": {\"enabled\": 1}}, \"Firewall\": {\"settings\": {\"enabled\": 1}}}}");
                Write(Path.Combine(bd, "Desktop", "Profiles", "Logs", "scan", "1", "scan.xml"),
                    "<ScanSession duration=\"1234567\" quickScan=\"1\" scanAdware=\"1\" scanFiles=\"1\">\n<ScanPaths>\n<Path>C:\\Users</Path>\n</ScanPaths>\n</ScanSession>\n");
                Directory.CreateDirectory(Path.Combine(bd, "Desktop", "Profiles", "Logs", "scan", "2"));
                var o = Run(m, "BitDefender").Json;
                Assert.Equal("Adware, Files", (string)o["metadata"].First(t => (string)t["datatype"] == "array")["children"][0]["value"]);
            });
        }
    }
}
