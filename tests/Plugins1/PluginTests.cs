using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests.Plugins1
{
    /// <summary>The plugins 015-030 run as built, on a machine description.</summary>
    public class PluginTests : IDisposable
    {
        const string Plugins = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\MonitoringClient\Plugins\";
        static readonly string Sid = "S-1-5-21-1004336348-1177238915-682003330-";

        // Mono answers CommonApplicationData with /usr/share, so a vendor's folder there is made
        // for the run and removed after it.
        readonly List<string> hostFolders = new List<string>();

        string ProgramData(string vendor)
        {
            var dir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/" + vendor;
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            hostFolders.Add(dir);
            return Directory.CreateDirectory(dir).FullName + "/";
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

        static (int code, JObject json) Run(string plugin, Machine machine)
        {
            Directory.CreateDirectory(Programs.Built("Watchman/log"));
            var r = Programs.Run(Programs.Built("Watchman/plugins/" + plugin + "/" + plugin + ".exe"), "", machine.Env);
            return (r.ExitCode, JObject.Parse(r.Output));
        }

        static JToken Meta(JToken json, string name) => json["metadata"] != null
            ? json["metadata"].First(m => (string)m["name"] == name) : json["children"].First(m => (string)m["name"] == name);

        static string Value(JToken json, params string[] names) => (string)names.Aggregate(json, Meta)["value"];

        static string Dmtf(DateTime utc) => utc.ToString("yyyyMMddHHmmss") + ".000000+000";

        static Machine Windows10() => new Machine().Wmi("Win32_OperatingSystem", new { Version = "10.0.19045", ProductType = 1, LastBootUpTime = Dmtf(DateTime.UtcNow.AddHours(-5)) });

        /// <summary>What "smartctl -i -H -c -A -l error -l selftest" prints for an ATA disk.</summary>
        static string Smartctl(string model, string serial, string health) =>
            "=== START OF INFORMATION SECTION ===\nDevice Model:     " + model + "\nSerial Number:    " + serial +
            "\nSMART support is: Enabled\n\n=== START OF READ SMART DATA SECTION ===\nSMART overall-health self-assessment test result: " + health +
            "\nSelf-test execution status:      (   0)\tThe previous self-test routine completed\n" +
            "ID# ATTRIBUTE_NAME          FLAG     VALUE WORST THRESH TYPE      UPDATED  WHEN_FAILED RAW_VALUE\n" +
            "  5 Reallocated_Sector_Ct   0x0033   100   100   010    Pre-fail  Always       -       0\n\n" +
            "SMART Error Log Version: 1\nNo Errors Logged\n";

        [Fact]
        public void SmartReportsAFailingDiskWithItsDriveLettersAndPredictedFailureEvents()
        {
            var machine = Windows10()
                .Wmi("Win32_ComputerSystem", new { Manufacturer = "Dell Inc.", Model = "OptiPlex 7090" })
                .Wmi("Win32_DiskDrive", new { DeviceID = @"\\.\PHYSICALDRIVE1", SerialNumber = "WD-WCC4E1234567" })
                .Wmi("Win32_DiskPartition", new { DeviceID = "Disk #1, Partition #0" })
                .Wmi("Win32_LogicalDisk", new { DeviceID = "D:", Caption = "D:" })
                .Wmi("Win32_DiskDriveToDiskPartition", new { Antecedent = @"Win32_DiskDrive.DeviceID=\\.\PHYSICALDRIVE1", Dependent = "Win32_DiskPartition.DeviceID=Disk #1, Partition #0" })
                .Wmi("Win32_LogicalDiskToPartition", new { Antecedent = "Win32_DiskPartition.DeviceID=Disk #1, Partition #0", Dependent = "Win32_LogicalDisk.DeviceID=D:" })
                .Event("System", 52, "disk", 2, DateTime.UtcNow.AddHours(-1), @"The driver has detected that device \Device\Harddisk1\DR1 has predicted that it will fail.");
            Write(machine.Root + "/tools/smartctl/sda", Smartctl("Samsung SSD 860 EVO 500GB", "S3Z9NB0K123456", "PASSED"));
            Write(machine.Root + "/tools/smartctl/sdb", Smartctl("WDC WD10EZEX-08WN4A0", "WD-WCC4E1234567", "FAILED!"));

            var (code, json) = Run("SMART", machine);

            Assert.Equal(2, code);
            Assert.Equal("Healthy", Value(json, "Samsung SSD 860 EVO 500GB", "state"));
            Assert.Equal("Failed", Value(json, "WDC WD10EZEX-08WN4A0", "state"));
            Assert.Contains("WDC WD10EZEX-08WN4A0, which contains the drive(s) D:/, is failing", (string)json["Summary"]);
            Assert.Contains("has predicted that it will fail", (string)json["Summary"]);
            // The failed disk is kept in SMARTDrives and reported again while it is present.
            Assert.Contains("on a previous run and is still present", (string)Run("SMART", machine).json["Summary"]);
        }

        [Fact]
        public void SymantecReportsAStoppedServiceAndThisWeeksQuarantinedThreats()
        {
            const string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Symantec\Symantec Endpoint Protection\CurrentVersion";
            var quarantine = ProgramData("Symantec") + "Symantec Endpoint Protection/CurrentVersion/Data/Quarantine/";
            var machine = Windows10()
                .Wmi("Win32_Service", new { Name = "SepMasterService", DisplayName = "Symantec Endpoint Protection", State = "Stopped", StartMode = "Manual" })
                .Registry(key, "ProductVersion", "14.3.558.0000")
                .Registry(key + @"\public-opstate", "AVRunningStatus", "1")
                .Registry(key + @"\public-opstate", "FWRunningStatus", "0")
                .Registry(key + @"\public-opstate", "LastSuccessfulScanDateTime", DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd HH:mm:ss"))
                .Registry(key + @"\public-opstate", "LatestVirusDefsDate", DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"));
            Write(quarantine + "0A1B2C3D.vbn", @"1,2,3,4,5,PC\alice,Trojan.Gen.2,C:\Users\alice\Downloads\invoice.exe,9" + "\r\n");

            var (code, json) = Run("Symantec", machine);

            Assert.Equal(2, code);
            Assert.Contains("currently stopped", (string)json["Summary"]);
            Assert.Contains(@"Trojan.Gen.2 was found in C:\Users\alice\Downloads\invoice.exe", (string)json["Summary"]);
            Assert.Equal("v14.3.558.0000", Value(json, "version"));
            Assert.Equal("false", Value(json, "firewall_enabled"));
            Assert.Equal(@"PC\alice", Value(json, "Threats Found", "Trojan.Gen.2", "user_found_under"));
        }

        [Fact]
        public void BitLockerStopsAtTheWindowsVersionCheckUnderMono()
        {
            // OS.IsWinVistaOrHigher asks Environment.OSVersion.Platform for Win32NT; Mono answers Unix.
            var machine = Windows10()
                .Wmi(@"root\CIMV2\Security\MicrosoftVolumeEncryption", "Win32_EncryptableVolume", new { DriveLetter = "C:", ProtectionStatus = 1 })
                .Registry(Plugins + "volumes", "SystemDrives", "[{\"Label\":\"C:\\\\\",\"Monitored\":true}]");

            var (code, json) = Run("BitLocker", machine);

            Assert.Equal(25, code);
            Assert.Equal("WMI Bitlocker reading not available on this system", ((string)json["Summary"]).Trim());
        }

        [Fact]
        public void OneDriveReportsAnAccountsFolderAndItsSyncBlockingFileNames()
        {
            var machine = new Machine();
            var folder = Path.Combine(machine.Root, "OneDrive - Contoso");
            Write(folder + "/Docs/report.txt", new string('x', 2048));
            Write(folder + "/Docs/Q1 #2 budget.xlsx", "");
            var key = @"HKEY_USERS\" + Sid + @"1001\Software\Microsoft\OneDrive\Accounts";
            machine.Registry(key, "LastUpdate", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString())
                .Registry(key + @"\Business1", "DisplayName", "Contoso")
                .Registry(key + @"\Business1", "FirstRun", "1")
                .Registry(key + @"\Business1", "UserFolder", folder);

            var (code, json) = Run("OneDrive", machine);

            Assert.Equal(20, code);
            Assert.Equal("Business", Value(json, "Contoso", "drive_type"));
            Assert.Equal("2KB", Value(json, "Contoso", "directory_size"));
            Assert.Equal(folder + "/Docs/Q1 #2 budget.xlsx", Value(json, "Contoso", "files_with_sync_blocking_characters"));
        }

        [Fact]
        public void OneDriveSizesTheSyncFolderOfAnOfficeIdentity()
        {
            var machine = new Machine();
            var folder = Path.Combine(machine.Root, "Contoso Sync");
            Write(folder + "/report.txt", new string('x', 2048));
            var office = @"HKEY_USERS\" + Sid + @"1001\Software\Microsoft\Office\15.0\Common\";
            machine.Registry(office + @"Identity\Identities\1234_ADAL", "FriendlyName", "alice@contoso.com")
                .Registry(office + @"Identity\Identities\1234_ADAL", "LastUpdate", DateTime.Now.ToString("s"));
            // LocalSyncClientDiskLocation is a multi-string value.
            Write(Path.Combine(machine.Root, "registry/Users", (Sid + "1001").ToLowerInvariant(), "software/microsoft/office/15.0/common/internet/values.xml"),
                "<values><value name=\"LocalSyncClientDiskLocation\" type=\"string-array\"><string>" + folder + "</string></value></values>");

            var (code, json) = Run("OneDrive", machine);

            Assert.Equal(folder, Value(json, "alice@contoso.com", "directory"));
            Assert.Equal("2KB", Value(json, "alice@contoso.com", "directory_size"));
        }

        [Fact]
        public void ProcessesReportsARunningProcessAndAlertsAMissingOneOnce()
        {
            var machine = new Machine().Registry(Plugins + "processes", "processes",
                "[{\"Name\":\"sleep\",\"Monitor\":true},{\"Name\":\"nosuchprocess\",\"Monitor\":true},{\"Name\":\"ignored\",\"Monitor\":false}]");
            using (var sleep = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
            {
                try
                {
                    var (code, json) = Run("Processes", machine);

                    Assert.Equal(200, code);
                    Assert.Contains("nosuchprocess not found.", (string)json["Summary"]);
                    Assert.Equal("Normal", Value(json, "sleep", "priority_level"));
                    Assert.Single(json["metadata"]);
                    Assert.Equal(20, Run("Processes", machine).code); // the missing process was reported
                }
                finally { sleep.Kill(); }
            }
        }

        [Fact]
        public void ProcessesKeepsASavedListItCannotRead()
        {
            const string saved = "[{\"Name\":\"sleep\",\"Monitor\":\"yes\"}]";
            var machine = new Machine().Registry(Plugins + "processes", "processes", saved);

            Assert.Equal(25, Run("Processes", machine).code);
            Assert.Contains(saved, File.ReadAllText(Path.Combine(machine.Root, "registry/LocalMachine/software/monitoringclient/plugins/processes/values.xml")));
        }

        [Fact]
        public void PrivdogReportsItsRootCertificateAndThenItsRemoval()
        {
            // A self-signed certificate with PrivDog's subject, added to the machine's Root store
            // (Mono's store under /usr/share/.mono) for the run.
            var cert = new X509Certificate2(Convert.FromBase64String(PrivdogCertificate));
            var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            var machine = new Machine();
            try
            {
                store.Add(cert);
                var (code, json) = Run("Privdog", machine);
                Assert.Equal(2, code);
                Assert.Contains("Privdog found", (string)json["Summary"]);
            }
            finally { store.Remove(cert); store.Close(); }
            Assert.Equal(0, Run("Privdog", machine).code); // found on the last run, gone now
            Assert.Equal(25, Run("Privdog", machine).code);
        }

        const string PrivdogCertificate =
            "MIICPjCCAaegAwIBAgIUNQ1LadXPw1OtcoyJMqXgp6mlCnkwDQYJKoZIhvcNAQELBQAwMTEvMC0GA1UEAwwmUHJpdkRvZyBTZWN1" +
            "cmUgQ29ubmVjdGlvbiBJbnNwZWN0b3IgQ0EwHhcNMjYxMjEzMTc0NjA5WhcNMzYxMjEwMTc0NjA5WjAxMS8wLQYDVQQDDCZQcml2" +
            "RG9nIFNlY3VyZSBDb25uZWN0aW9uIEluc3BlY3RvciBDQTCBnzANBgkqhkiG9w0BAQEFAAOBjQAwgYkCgYEAxipLyy6+j7Cu5Gby" +
            "virjVuN7gjxSEEUU7HeMP1KzpDXJX8tB/yqWZWCzqCbP1RsfMS0QYTFa93kQ2tMGXHumz9VtAzjQWo7G/rZs3KPBJDhulrjs9/49" +
            "LUtob7MH7zCuv91kdsffoTWKTRPQSdOZ8XALaZAImj0+NkVM8+3aNBcCAwEAAaNTMFEwHQYDVR0OBBYEFApYm1llh9MfrUWO717K" +
            "/WG1P5q2MB8GA1UdIwQYMBaAFApYm1llh9MfrUWO717K/WG1P5q2MA8GA1UdEwEB/wQFMAMBAf8wDQYJKoZIhvcNAQELBQADgYEA" +
            "ZRMrstqUVRFLhA1H7W5jGFUFNJn/yEktX7qjgS9eAzBEP1yCWmVqSv6Cehu0GltUIK+GPU1EzyEWHgo6Ar18swa8kGYmIK/U/V1H" +
            "nzHyS0uluhnOQj9zxkyIk7uO6/N8B/tC+AVUsW3Dke5gXPR5qXyg5STToYP8sY5pBp/NzuE=";

        [Fact]
        public void UsersReportsAccountsALockoutAndTheLastRemoteDesktopUser()
        {
            var machine = Windows10()
                .Wmi("Win32_ComputerSystem", new { UserName = (string)null })
                .Wmi("Win32_SystemAccount", new { SID = "S-1-5-18", Name = "SYSTEM", Domain = "NT AUTHORITY" }, new { SID = "S-1-5-19", Name = "LOCAL SERVICE", Domain = "NT AUTHORITY" })
                .Wmi("Win32_UserAccount",
                    new { Name = "alice", Domain = "PC", SID = Sid + "1001", LocalAccount = true, Lockout = true, PasswordExpires = true, Disabled = false },
                    new { Name = "bob", Domain = "PC", SID = Sid + "1002", LocalAccount = true, Lockout = false, PasswordExpires = false, Disabled = false },
                    new { Name = "carol", Domain = "PC", SID = Sid + "1003" }, new { Name = "dave", Domain = "PC", SID = Sid + "1004" })
                .Wmi("Win32_UserProfile",
                    new { SID = "S-1-5-18", LastUseTime = Dmtf(DateTime.UtcNow.AddHours(-2)) },
                    new { SID = "S-1-5-19", LastUseTime = Dmtf(DateTime.UtcNow.AddDays(-2)) },
                    new { SID = Sid + "1001", LastUseTime = Dmtf(DateTime.UtcNow.AddHours(-1)) },
                    new { SID = Sid + "1002", LastUseTime = Dmtf(DateTime.UtcNow.AddDays(-3)) },
                    new { SID = Sid + "1004", LastUseTime = Dmtf(DateTime.UtcNow.AddDays(-30)) },
                    new { SID = Sid + "1003", LastUseTime = Dmtf(DateTime.UtcNow) })
                .Wmi("Win32_NetworkLoginProfile",
                    new { UserId = 1001, UserType = "Normal Account", FullName = "Alice Smith", Privileges = 2, BadPasswordCount = 0 },
                    new { UserId = 1002, UserType = "Normal Account", Privileges = 1, BadPasswordCount = 0, PasswordExpires = Dmtf(DateTime.UtcNow.AddDays(30)) })
                .Event("Security", 4624, "Microsoft-Windows-Security-Auditing", 0, DateTime.UtcNow.AddHours(-1), "An account was successfully logged on.",
                    "S-1-5-18", "PC$", "WORKGROUP", "0x3e7", Sid + "1002", "bob", "PC", "0x1d2f3", "10", "User32");

            var (code, json) = Run("Users", machine);

            Assert.Equal(20, code);
            Assert.Equal("A user account is locked out", ((string)json["Summary"]).Trim());
            Assert.Equal("bob / PC", (string)json["Attributes"]["last_user"]);
            Assert.Equal("Administrator", Value(json, "alice", "privilege_level"));
            Assert.Equal(new[] { "alice", "bob", "carol" }, json["metadata"].Select(m => (string)m["name"]).OrderBy(n => n));
        }

        [Fact]
        public void WindowsDefenderReportsDisabledProtectionAndAnExecutedThreat()
        {
            const string defender = @"root\Microsoft\Windows\Defender";
            var machine = Windows10()
                .Wmi(defender, "MSFT_MpComputerStatus", new
                {
                    AntivirusEnabled = true, AntivirusSignatureAge = 1, AntispywareEnabled = true, AntispywareSignatureAge = 1, BehaviorMonitorEnabled = true,
                    OnAccessProtectionEnabled = true, RealTimeProtectionEnabled = false, IoavProtectionEnabled = true, QuickScanAge = 2, FullScanAge = 10
                })
                .Wmi(defender, "MSFT_MpThreatDetection", new
                {
                    ThreatID = "2147519003", DomainUser = @"PC\alice", ProcessName = @"C:\Windows\explorer.exe", InitialDetectionTime = Dmtf(DateTime.UtcNow.AddHours(-2)),
                    Resources = new[] { @"file:_C:\Users\alice\Downloads\eicar.com" }, ThreatStatusID = 3, ActionSuccess = true, AdditionalActionsBitMask = 12
                })
                .Wmi(defender, "MSFT_MpThreat", new { ThreatID = 2147519003L, ThreatName = "Virus:DOS/EICAR_Test_File", DidThreatExecute = true, IsActive = false });

            var (code, json) = Run("WindowsDefender", machine);

            Assert.Equal(2, code);
            Assert.Contains("Realtime access protection is not enabled", (string)json["Summary"]);
            Assert.Contains(@"Virus:DOS/EICAR_Test_File was found under user PC\alice", (string)json["Summary"]);
            Assert.Equal("Quarantined", Value(json, "Virus:DOS/EICAR_Test_File", "threat_status"));
            Assert.Equal("Full Scan And Reboot Required", Value(json, "Virus:DOS/EICAR_Test_File", "addtional_action"));
        }

        [Fact]
        public void CrashplanReportsABackupOlderThanTheWarnInterval()
        {
            var log = ProgramData("CrashPlan") + "log/";
            var machine = Windows10().Wmi("Win32_Service", new { Name = "CrashPlanService", DisplayName = "Code42 CrashPlan", State = "Running", StartMode = "Auto" })
                .Registry(Plugins + "crashplan", "combinedSettings", "{not json"); // saved settings that cannot be parsed: a first run
            var cache = Path.Combine(machine.Root, "cache");
            Write(log + "app.log", "CPVERSION = 10.2.1 - 1525200006\nUSERS\n [41], alice@example.com, org=42-Acme\nCPGUID = 8123456789 (user)\n\n" +
                "DESTINATIONS\n [4200], CrashPlan PRO Online, manifest=Code42 Cloud, cache=" + cache + "\n dest=Code42 Cloud: 87.5%\n\n" +
                "ID [znkdcbrb010149802999566784.770], BACKUP SET Documents\n  totalSize = 12.4 GB\n----------------\n");
            Write(cache + "/cp.properties", "lastCompletedBackupTimestamp=" + DateTime.Now.AddDays(-10).ToString("yyyy-MM-dd") + "T02\\:00\\:00.000Z\n");

            var (code, json) = Run("Crashplan", machine);

            Assert.Equal(2, code);
            Assert.Contains("Backup to Code42 Cloud has not completed in over 7 days", (string)json["Summary"]);
            Assert.Contains("Backup to Code42 Cloud backup set Code42 Cloud is not complete. (87.5%)", (string)json["Summary"]);
            Assert.Equal("12.4 GB", Value(json, "All Users", "backup_set_Documents_size"));
            Assert.Equal("Acme", Value(json, "All Users", "organization"));
        }

        [Fact]
        public void AvastReportsADisabledShieldAndThisWeeksChestEntries()
        {
            var data = ProgramData("AVAST Software");
            var machine = Windows10()
                .Wmi("Win32_Service", new { Name = "avast! Antivirus", DisplayName = "Avast Antivirus", State = "Running", StartMode = "Auto" })
                .Registry(@"HKEY_LOCAL_MACHINE\SOFTWARE\Avast", "Version", "23.12.8700");
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Write(data + "Avast/FileSystemShield.ini", "[FileSystemShield]\r\nProviderEnabled=1\r\nTemporaryDisabled=1\r\n");
            Write(data + "Avast/avast5.ini", "[SoftwareHealth]\r\nLastScan=" + (now - 3 * 86400) + "\r\n[Update]\r\nVPSUpdate=auto\r\n");
            Write(data + "Persistent Data/Avast/Logs/Update.log", "ok");
            Write(data + "Avast/chest/index.xml", "<aswObject><NewId>3</NewId><Size>2</Size>" +
                "<ChestEntry><ChestId>1</ChestId><OrigFileName>old.exe</OrigFileName><OrigFolder>C:\\Temp</OrigFolder><Virus>Win32:Old</Virus><TransferTime>" + (now - 30 * 86400) + "</TransferTime></ChestEntry>" +
                "<ChestEntry><ChestId>2</ChestId><OrigFileName>invoice.exe</OrigFileName><OrigFolder>C:\\Users\\alice</OrigFolder><Virus>Win32:Malware-gen</Virus><TransferTime>" + (now - 3600) + "</TransferTime></ChestEntry></aswObject>");

            var (code, json) = Run("Avast", machine);

            Assert.Equal(2, code);
            Assert.Contains("Avast's has Antivirus capability but it is not enabled", (string)json["Summary"]);
            Assert.Equal("false", Value(json, "antivirus_enabled"));
            Assert.Equal("2", Value(json, "days_since_last_scan")); // whole days from midnight
            Assert.Equal(new[] { "Win32:Malware-gen" }, Meta(json, "Threats Found")["children"].Select(t => (string)t["name"]));
            Assert.Equal(@"C:\Users\alice\invoice.exe", Value(json, "Threats Found", "Win32:Malware-gen", "file_name"));
        }

        [Fact]
        public void AvastReadsChestEntriesOfFilesLargerThan255Bytes()
        {
            var data = ProgramData("AVAST Software");
            var machine = Windows10().Wmi("Win32_Service", new { Name = "avast! Antivirus", DisplayName = "Avast Antivirus", State = "Running", StartMode = "Auto" });
            Write(data + "Avast/chest/index.xml", "<aswObject><NewId>2</NewId><Size>1</Size><ChestEntry><ChestId>1</ChestId><OrigFileName>invoice.exe</OrigFileName>" +
                "<OrigFolder>C:\\Users\\alice</OrigFolder><Virus>Win32:Malware-gen</Virus><TransferTime>" + (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 3600) +
                "</TransferTime><FileSize>73728</FileSize></ChestEntry></aswObject>");

            var (code, json) = Run("Avast", machine);

            Assert.Equal(@"C:\Users\alice\invoice.exe", Value(json, "Threats Found", "Win32:Malware-gen", "file_name"));
        }

        [Fact]
        public void AntiVirusReportsProductsFromSecurityCenterAndOutOfDateDefinitions()
        {
            var machine = Windows10().Wmi(@"root\SecurityCenter2", "AntivirusProduct",
                new { displayName = "Windows Defender", productState = 0x060100, pathToSignedProductExe = "windowsdefender://" },
                new { displayName = "Old AV", productState = 0x041010, pathToSignedProductExe = @"C:\Program Files\OldAV\av.exe" });

            var (code, json) = Run("AntiVirus", machine);

            Assert.Equal(20, code);
            Assert.Equal("Old AV's definitions are out of date", ((string)json["Summary"]).Trim());
            Assert.Equal("false", Value(json, "Windows Defender", "enabled"));
            Assert.Equal("Up to date", Value(json, "Windows Defender", "update_status"));
            Assert.Equal("true", Value(json, "Old AV", "enabled"));
        }
    }
}
