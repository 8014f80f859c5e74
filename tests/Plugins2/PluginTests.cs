using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests.Plugins2
{
    /// <summary>The plugins 031-044 and the tool 034 run as built, on a machine description.</summary>
    public class PluginTests : IDisposable
    {
        const string Client = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\MonitoringClient";
        const string Plugins = Client + @"\Plugins\";

        // Mono answers CommonApplicationData with /usr/share and ProgramFiles with "", so a vendor's
        // folder under either is made there for the run and removed after it.
        readonly List<string> hostFolders = new List<string>();

        string HostFolder(Environment.SpecialFolder folder, string windowsPath)
        {
            var dir = (Environment.GetFolderPath(folder) + windowsPath).Replace('\\', '/');
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            hostFolders.Add(dir);
            return Directory.CreateDirectory(dir).FullName;
        }

        public void Dispose()
        {
            foreach (var dir in hostFolders.Where(Directory.Exists)) Directory.Delete(dir, true);
        }

        static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        static (int code, JObject json) Run(string plugin, Machine machine, string args = "")
        {
            Directory.CreateDirectory(Programs.Built("Watchman/log"));
            var r = Programs.Run(Programs.Built("Watchman/plugins/" + plugin + "/" + plugin + ".exe"), args, machine.Env);
            return (r.ExitCode, JObject.Parse(r.Output));
        }

        static string Meta(JObject json, string name) => (string)json["metadata"].First(m => (string)m["name"] == name)["value"];

        static string Dmtf(DateTime utc) => utc.ToString("yyyyMMddHHmmss") + ".000000+000";

        [Fact]
        public void ReportRebootAlertsANewBootWithTheShutdownReason()
        {
            var boot = DateTime.UtcNow.AddHours(-2);
            var machine = new Machine()
                .Registry(Plugins + "RebootNotice", "Enabled", "1")
                .Registry(Plugins + "RebootNotice", "LastKnownBoot", boot.AddDays(-3).ToFileTime().ToString())
                .Wmi("Win32_OperatingSystem", new { Version = "10.0.19045", LastBootUpTime = Dmtf(boot) })
                .Event("System", 1074, "User32", 4, boot.AddDays(-4), "restart before the known boot")
                .Event("System", 1074, "User32", 4, boot.AddMinutes(-3), "The process winlogon.exe has initiated the restart of computer PC1");

            var (code, json) = Run("ReportReboot", machine);

            Assert.Equal(2, code);
            Assert.Contains("winlogon.exe has initiated the restart", Meta(json, "last_shutdown_reason"));
            Assert.Equal(0, Run("ReportReboot", machine).code); // that boot is the known one now
        }

        [Fact]
        public void KasperskyReportsDisabledProtectionOldUpdatesAndThisWeeksThreats()
        {
            var data = HostFolder(Environment.SpecialFolder.CommonApplicationData, @"\Kaspersky Lab") + "/AVP21.3/Data/";
            var machine = new Machine()
                .Registry(@"HKEY_LOCAL_MACHINE\Software\KasperskyLab\AVP21.3\environment", "ProductVersion", "21.3.10.391")
                .Registry(@"HKEY_LOCAL_MACHINE\Software\KasperskyLab\AVP21.3\Data", "LastSuccessfulUpdate", DateTime.UtcNow.AddDays(-10).ToFileTimeUtc().ToString());
            // Mono's registry lists key names in lower case; this folder gives the key its Windows spelling.
            Directory.CreateDirectory(Path.Combine(machine.Root, "registry/LocalMachine/software/kasperskylab/AVP21.3"));
            Write(data + "profiles.xml", "<root><tPROFILE><tSTRING name=\"d\">File Monitoring</tSTRING>\n <tDWORD name=\"enabled\">0</tDWORD></tPROFILE>\n" +
                "<tPROFILE name=\"SW2\">\n <tDWORD name=\"enabled\">1</tDWORD></tPROFILE>\n" +
                "<tPROFILE><tSTRING name=\"d\">Traffic and web Monitoring</tSTRING>\n <tDWORD name=\"enabled\">1</tDWORD></tPROFILE></root>");
            var sqlite = Process.Start(new ProcessStartInfo("sqlite3", "\"" + data + "detects.db\"") { UseShellExecute = false, RedirectStandardInput = true });
            sqlite.StandardInput.Write(
                "create table threats(Id integer, ObjectInfoId integer, VerdictId integer);\ncreate table detects(ThreatId integer, Time integer);\n" +
                "create table objects_info(Id integer, ObjectId integer);\ncreate table objects(Id integer, Name text);\ncreate table verdicts(Id integer, Name text);\n" +
                ".parameter set @recent " + DateTime.UtcNow.AddDays(-2).ToFileTimeUtc() + "\n.parameter set @old " + DateTime.UtcNow.AddDays(-30).ToFileTimeUtc() + "\n" +
                "insert into objects values (1, 'C:\\Users\\a\\invoice.exe');\ninsert into objects_info values (7, 1);\n" +
                "insert into verdicts values (3, 'HEUR:Trojan.Win32.Generic'), (4, 'Old.Threat');\n" +
                "insert into threats values (5, 7, 3), (6, 7, 4);\ninsert into detects values (5, @recent), (6, @old);\n");
            sqlite.StandardInput.Close();
            sqlite.WaitForExit();

            var (code, json) = Run("Kaspersky", machine);

            Assert.Equal(2, code);
            Assert.Equal("v21.3.10.391", Meta(json, "version_number"));
            Assert.Equal("false", Meta(json, "antivirus_enabled"));
            Assert.Equal("true", Meta(json, "antimalware_enabled"));
            Assert.Equal("10", Meta(json, "days_since_last_update"));
            var threat = json["Threats"].Single();
            Assert.Equal("HEUR:Trojan.Win32.Generic", (string)threat["Name"]);
            Assert.Equal(@"C:\Users\a\invoice.exe", (string)threat["FileName"]);
        }

        [Fact]
        public void ActivationReportsTheNotificationOfAnUnlicensedCopy()
        {
            var machine = new Machine();
            Write(Path.Combine(machine.Root, "tools/slmgr/dli.txt"),
                "Name: Windows(R), Professional edition\r\nLicense Status: Notification\r\nNotification Reason: 0xC004F057.\r\n");

            var (code, json) = Run("Activation", machine);

            Assert.Equal(2, code);
            Assert.Equal("Notification", Meta(json, "license_status"));
            Assert.Equal("Windows is not a genuine copy", Meta(json, "notification"));
        }

        static XElement RegistryValues(string file) => XDocument.Load(file).Root;

        static string RegistryValue(XElement values, string name) => (string)values.Elements().Single(v => (string)v.Attribute("name") == name);

        [Fact]
        public void RegistryCUtoLMCopiesTheUserUninstallEntryAndLogsIt()
        {
            const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            var machine = new Machine()
                .Registry(@"HKEY_LOCAL_MACHINE\" + Uninstall + @"\Other", "Publisher", "Someone")
                .Registry(@"HKEY_CURRENT_USER\" + Uninstall + @"\{ABC-123}", "Publisher", "Monitoring Client")
                .Registry(@"HKEY_CURRENT_USER\" + Uninstall + @"\{ABC-123}", "EstimatedSize", 1234);
            var env = machine.Env;
            env["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(machine.Root, "classiclog");

            var r = Programs.Run(Programs.Built("Tools/RegistryCUtoLM/RegistryCUtoLM.exe"), "", env);

            Assert.Equal("", r.Output);
            var copied = RegistryValues(Path.Combine(machine.Root, "registry/LocalMachine/software/microsoft/windows/currentversion/uninstall/{abc-123}/values.xml"));
            Assert.Equal("Monitoring Client", RegistryValue(copied, "Publisher"));
            Assert.Equal("1234", RegistryValue(copied, "EstimatedSize"));
            var entry = File.ReadAllText(Directory.GetFiles(Path.Combine(machine.Root, "classiclog", "Monitoring Client")).Single());
            Assert.Contains("Successfully added to Localmachine using found CurrentUser keys", entry);
        }

        [Fact]
        public void RegistryCUtoLMWritesTheDefaultsBesideTheInstallFolderWhenNoUserEntryExists()
        {
            var machine = new Machine()
                .Registry(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Other", "Publisher", "Someone")
                .Registry(@"HKEY_LOCAL_MACHINE\SOFTWARE\MonitoringClient", "Version", "1");
            // The tool takes its parent folder by the last '\' of the current folder, as on Windows:
            // it runs in a folder so named, reached by a link (Mono's Process.Start turns '\' to '/').
            // mkdir, not Directory.CreateDirectory: under MONO_IOMAP the latter would make two folders.
            var tools = Path.Combine(machine.Root, "Monitoring Client\\Tools");
            Process.Start("mkdir", "\"" + tools + "\"").WaitForExit();
            Process.Start("ln", "-s \"" + tools + "\" \"" + machine.Root + "/tools-link\"").WaitForExit();
            var env = machine.Env;
            env["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(machine.Root, "classiclog");

            Programs.Run(Programs.Built("Tools/RegistryCUtoLM/RegistryCUtoLM.exe"), "", env, machine.Root + "/tools-link");

            var lm = Path.Combine(machine.Root, "registry/LocalMachine/software");
            var defaults = RegistryValues(Path.Combine(lm, "microsoft/windows/currentversion/uninstall/monitoringclient/values.xml"));
            Assert.Equal(Path.Combine(machine.Root, "Monitoring Client") + @"\Uninstall.exe", RegistryValue(defaults, "UninstallString"));
            Assert.Equal("Monitoring Client", RegistryValue(defaults, "Publisher"));
            Assert.Equal("1", RegistryValue(RegistryValues(Path.Combine(lm, "monitoringclient/values.xml")), "LastBrandedAt"));
        }

        [Fact]
        public void WmiTestsTheCimv2ConnectionAndListsEveryNamespace()
        {
            var unique = "ns" + Guid.NewGuid().ToString("N");
            var machine = new Machine()
                .Wmi("Win32_OperatingSystem", new { Version = "10.0.19045" })
                .Wmi(@"root\cimv2\" + unique, "Thing");

            var (code, json) = Run("WMI", machine, "-namespaces");

            Assert.Equal(0, code);
            Assert.Contains(@"DEBUG: root\cimv2\" + unique, File.ReadAllText(Programs.Built("Watchman/log/plugin.log")));
            var (broken, brokenJson) = Run("WMI", new Machine().Wmi(@"root\default", "Thing"));
            Assert.Equal(25, broken); // no root\cimv2: "Invalid namespace"
            Assert.Equal("This plugin is not supported on this system", ((string)brokenJson["Summary"]).Trim());
        }

        [Fact]
        public void BackblazeReportsFrozenExpiredStaleAndThenRemoved()
        {
            var bzdata = HostFolder(Environment.SpecialFolder.CommonApplicationData, @"\Backblaze") + "/bzdata/";
            Write(bzdata + "bzinfo.xml", "<bzinfo><myidentity online_hostname=\"PC1\" bzlogin=\"a@example.com\" />" +
                "<do_backup max_filesize_mb=\"0\" backup_schedule_type=\"continuously\" /><mountpoints mountpoints_to_watch=\"C:,D:\" /></bzinfo>");
            Write(bzdata + "bzreports/bzdc_synchostinfo.xml", "<content><response bzlicense=\"billing_active\" bzlicense_status=\"expired_" +
                DateTime.Today.AddDays(-2).ToString("yyyyMMdd") + "\" domain_license_unique_id=\"none\" safety_frozen=\"frozen_by_admin\" /></content>");
            Write(bzdata + "bzreports/bzstat_last_synchostinfo_serv.xml", "<contents><info last_backup_completed_gmt_millis=\"" +
                DateTimeOffset.UtcNow.AddDays(-10).ToUnixTimeMilliseconds() + "\" /></contents>");
            var machine = new Machine();

            var (code, json) = Run("checkbackblaze", machine);

            Assert.Equal(2, code);
            var summary = (string)json["Summary"];
            Assert.Contains("Backblaze frozen state is frozen_by_admin", summary);
            Assert.Contains("Backblaze has expired", summary);
            Assert.Contains("Backblaze has not completed a backup since", summary);
            Assert.Equal("C:, D:", Meta(json, "mount_points"));
            Directory.Delete(bzdata, true);
            var (removed, removedJson) = Run("checkbackblaze", machine);
            Assert.Equal(2, removed);
            Assert.Equal("Backblaze has been removed", ((string)removedJson["Summary"]).Trim());
        }

        [Fact]
        public void ArcServeReportsAStoppedServiceAFailedBackupAndAnOldLastSuccess()
        {
            var history = HostFolder(Environment.SpecialFolder.ProgramFiles, @"\ArcServe") + "/Unified Data Protection/Engine/BackupHistory/";
            Write(history + "BackupHistory_1.xml", "<BackupHistory><BackupLocalTime>" + DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss") +
                "</BackupLocalTime><BackupStatus SessStatus=\"1\" Status=\"Failed\"><BackupDetail BackupDest=\"\\\\nas\\b\" TotalRawDataSizeWritten=\"1073741824\" />" +
                "<RootItem Type=\"1\" DisplayName=\"C:\" MountPoints=\"\" GUID=\"{1}\" VolumeDataSizeB=\"53687091200\" /></BackupStatus></BackupHistory>");
            var machine = new Machine()
                .Wmi("Win32_Service", new { Name = "CASAD2DWebSvc", DisplayName = "Arcserve UDP Agent Service", State = "Stopped", StartMode = "Manual" })
                .Registry(@"HKEY_LOCAL_MACHINE\SOFTWARE\ArcServe\Unified Data Protection\Engine\Version", "DisplayVersion", "7.0.4455")
                .Registry(Plugins + "arcserve", "lastsuccess", JsonConvert.SerializeObject(DateTime.Now.AddDays(-12)));

            var (code, json) = Run("ArcServe", machine);

            Assert.Equal(2, code);
            var summary = (string)json["Summary"];
            Assert.Contains("ArcServe service is stopped.", summary);
            Assert.Contains("Last backup attempt did not exit cleanly.", summary);
            Assert.Contains("Last successful backup is older than 7 day(s) old", summary);
            Assert.Equal("v7.0.4455", Meta(json, "version_number"));
            Assert.Equal("1024MB", Meta(json, "backup_size"));
        }

        [Fact]
        public void WinSxSRecommendsACleanupFromDismButSkipsTheFirstRun()
        {
            var machine = new Machine().Wmi("Win32_OperatingSystem", new { Version = "10.0.19045" });
            Write(Path.Combine(machine.Root, "tools/dism/componentstore"), "actual=11.80 GB\nlastcleanup=2024-03-05 02:00:12\nreclaimable=6\nrecommended=Yes\n");

            Assert.Equal(25, Run("WinSxS", machine).code);
            machine.Registry(Client, "LastReport", "1797180000");
            var (code, json) = Run("WinSxS", machine);

            Assert.Equal(20, code);
            Assert.Equal("11.80 GB", Meta(json, "winsxs_folder_size"));
            Assert.Equal("Cleanup Recommended", Meta(json, "cleanup_recommendation"));
        }

        static string Ssv(int columns, params string[] values) =>
            string.Join(";", values.Concat(Enumerable.Repeat("Not Applicable", columns - values.Length)));

        static string Disk(int slot, string status, string state, string failurePredicted, string serial)
        {
            var row = Ssv(26, "0:1:" + slot, status, "Physical Disk 0:1:" + slot, state).Split(';');
            row[9] = failurePredicted; row[15] = "No"; row[22] = "No"; row[24] = "ST600MM0208"; row[25] = serial;
            return string.Join(";", row);
        }

        [Fact]
        public void DellRaidReportsErrorsAndDrivesAddedSinceTheLastRun()
        {
            var machine = new Machine();
            var omreport = Path.Combine(machine.Root, "tools/omreport/");
            Write(omreport + "controller", "ID;Status;Name\n" + Ssv(34, "0", "Ok", "PERC H730P Mini", "Embedded", "Ready") + "\n");
            Write(omreport + "vdisk_0", "ID;Status\n" + Ssv(11, "0", "Ok", "Virtual Disk 0", "Ready", "No", "No", "RAID-1", "558 GB", "No", "No", "Windows Disk 0") + "\n");
            Write(omreport + "battery", "ID;Status\n" + Ssv(4, "0", "Ok", "Battery", "Ready") + "\n");
            Write(omreport + "pdisk_0", "ID;Status\n" + Disk(0, "Ok", "Online", "No", "S0A1") + "\n");
            Assert.Equal(0, Run("DellRAID", machine).code);
            Write(omreport + "battery", "ID;Status\n" + Ssv(4, "0", "Degraded", "Battery", "Charging") + "\n");
            Write(omreport + "pdisk_0", "ID;Status\n" + Disk(0, "Critical", "Failed", "Yes", "S0A1") + "\n" + Disk(1, "Ok", "Online", "No", "S0B9") + "\n");

            var (code, json) = Run("DellRAID", machine);

            Assert.Equal(2, code);
            var summary = (string)json["Summary"];
            Assert.Contains("Battery status on PERC H730P Mini. Degraded", summary);
            Assert.Contains("Physical disk failure predicted. True on Physical Disk 0:1:0", summary);
            Assert.Contains("Physical disk state error. Failed on Physical Disk 0:1:0", summary);
            Assert.Equal("S0B9", Meta(json, "PERC H730P Mini : new physical drive detected."));
        }

        [Fact]
        public void DellRaidReportsAFailedDiskOnAControllerWithoutABattery()
        {
            var machine = new Machine();
            var omreport = Path.Combine(machine.Root, "tools/omreport/");
            Write(omreport + "controller", "ID;Status;Name\n" + Ssv(34, "0", "Ok", "PERC H330 Mini", "Embedded", "Ready") + "\n");
            Write(omreport + "vdisk_0", "ID;Status\n");
            Write(omreport + "battery", "ID;Status\n");
            Write(omreport + "pdisk_0", "ID;Status\n" + Disk(0, "Critical", "Failed", "No", "S0A1") + "\n");

            var (code, json) = Run("DellRAID", machine);

            Assert.Equal(2, code);
            Assert.Contains("Physical disk state error. Failed on Physical Disk 0:1:0", (string)json["Summary"]);
        }

        [Fact]
        public void FlashReportsTheInstalledPlayerVersionsPerBrowser()
        {
            var machine = new Machine()
                .Registry(@"HKEY_LOCAL_MACHINE\SOFTWARE\Macromedia\FlashPlayerActiveX", "Version", "32.0.0.465")
                .Registry(@"HKEY_LOCAL_MACHINE\SOFTWARE\Macromedia\FlashPlayerPepper", "Version", "32.0.0.445");

            var (code, json) = Run("Flash", machine);

            Assert.Equal(0, code);
            Assert.Equal("Flash installed for the following browsers: IE, ActiveX browsers, Opera and Chrome.", ((string)json["Summary"]).Trim());
            Assert.Equal("32.0.0.465", (string)json["Attributes"]["flash_version"]);
            Assert.Equal("32.0.0.445", Meta(json, "opera/chrome_flash_version"));
        }

        [Fact]
        public void WebRootReportsExpiryDisabledProtectionOldScansAndThreatsFromItsLog()
        {
            var now = DateTimeOffset.UtcNow;
            string Time(TimeSpan ago) => DateTime.Now.Subtract(ago).ToString("ddd yyyy-MM-dd HH:mm:ss.ffff", new System.Globalization.CultureInfo("en-US"));
            Write(HostFolder(Environment.SpecialFolder.CommonApplicationData, @"\WRData") + "/WRLog.log",
                Time(TimeSpan.FromDays(12)) + "\tScan Results: Files Scanned: 142311, Duration: 40m 2s, Malicious Files: 1\r\n" +
                Time(TimeSpan.FromDays(2)) + "\tInfection detected: setup.exe (C:\\Users\\a\\setup.exe) [Trojan (W32.Trojan.Gen)]\r\n");
            const string Status = @"HKEY_LOCAL_MACHINE\SOFTWARE\WRData\Status";
            var machine = new Machine()
                .Wmi("Win32_Service", new { Name = "WRSVC", DisplayName = "WRSVC", State = "Running", StartMode = "Auto" })
                .Registry(Status, "Version", "9.0.33.39")
                .Registry(Status, "ExpirationDate", (int)now.AddDays(-2).ToUnixTimeSeconds())
                .Registry(Status, "LastScan", (int)now.AddDays(-12).ToUnixTimeSeconds())
                .Registry(Status, "UpdateTime", (int)now.AddHours(-1).ToUnixTimeSeconds())
                .Registry(Status, "ProtectionEnabled", 0);

            var (code, json) = Run("WebRoot", machine);

            Assert.Equal(2, code);
            var summary = (string)json["Summary"];
            Assert.Contains("Webroot has expired!", summary);
            Assert.Contains("Webroot's has Antivirus capability but it is not enabled", summary);
            Assert.Contains("Webroot has not run a scan in over 7 days", summary);
            Assert.Equal("0", Meta(json, "days_since_last_update"));
            Assert.Equal("Trojan (W32.Trojan.Gen)", (string)json["Threats"].Single()["Name"]);
        }

        [Fact]
        public void WebRootReportsTheScansAfterItsLastKnownScanOnceTheOlderOneIsTrimmedFromItsLog()
        {
            string Scan(int hoursAgo, int files) => DateTime.Now.AddHours(-hoursAgo).ToString("ddd yyyy-MM-dd HH:mm:ss.ffff", new System.Globalization.CultureInfo("en-US")) +
                "\tScan Results: Files Scanned: " + files + ", Duration: 1m 1s, Malicious Files: 0";
            string Scans(JObject json) => string.Join(",", json["metadata"].Where(m => (string)m["datatype"] == "array").Select(m => (string)m["children"][0]["value"]));
            var log = HostFolder(Environment.SpecialFolder.CommonApplicationData, @"\WRData") + "/WRLog.log";
            string known = Scan(4, 400);
            Write(log, known + "\r\n" + Scan(3, 500) + "\r\n");
            const string Status = @"HKEY_LOCAL_MACHINE\SOFTWARE\WRData\Status";
            var machine = new Machine()
                .Wmi("Win32_Service", new { Name = "WRSVC", DisplayName = "WRSVC", State = "Running", StartMode = "Auto" })
                .Registry(Status, "Version", "9.0.33.39")
                .Registry(Plugins + "webroot", "previousRun", JsonConvert.SerializeObject(new { LastKnownRun = known, PreviousLastKnownRun = Scan(5, 300) }));

            Assert.Equal("500", Scans(Run("WebRoot", machine).json));
            File.AppendAllText(log, Scan(2, 600) + "\r\n");
            Assert.Equal("600", Scans(Run("WebRoot", machine).json));
        }

        [Fact]
        public void MacriumReflectReportsAFailedBackupWithItsError()
        {
            var machine = new Machine()
                .Wmi("Win32_Service", new { Name = "MacriumService", DisplayName = "Macrium Service", State = "Running", StartMode = "Auto" });
            Write(Path.Combine(machine.Root, "defs/dailyimage.xml"), "<backup_definition/>");
            Write(HostFolder(Environment.SpecialFolder.CommonApplicationData, @"\Macrium") + "/Reflect/A1B2-00-00.html",
                "<html><body><table><tr><td>Backup Definition File:</td><td>" + Path.Combine(machine.Root, "defs").Replace('/', '\\') + "\\DailyImage.xml</td></tr>" +
                "<tr><td>File Name:</td><td>\\\\nas\\images\\PC1-00-00.mrimg</td></tr></table><p>Starting Image - " + DateTime.Now.AddHours(-6).ToString("MM/dd/yyyy HH:mm:ss") +
                "</p><!-- <Status>23</Status><ErrorString>Write operation failed - disk full</ErrorString> --></body></html>");

            var (code, json) = Run("MacriumReflect", machine);

            Assert.Equal(20, code);
            Assert.Contains("Backup 'dailyimage.xml' last exited with status 23", (string)json["Summary"]);
            var backup = json["metadata"].Single(m => (string)m["name"] == "All Users")["children"].Single();
            Assert.Equal(@"\\nas\images\PC1-00-00.mrimg", (string)backup["children"].Single(c => (string)c["name"] == "backup_destination")["value"]);
            Assert.Equal("Write operation failed", (string)backup["children"].Single(c => (string)c["name"] == "error_message")["value"]);
        }
    }
}
