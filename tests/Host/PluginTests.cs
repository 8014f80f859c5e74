using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests.Host
{
    /// <summary>The plugins 045 CPU, 026 Services and 046 DeviceManager run as built, on a machine description.</summary>
    public class PluginTests
    {
        const string Client = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\MonitoringClient";

        static (int code, JObject json) Run(string plugin, Machine machine)
        {
            var r = Programs.Run(Programs.Built("Watchman/plugins/" + plugin + "/" + plugin + ".exe"), "", machine.Env);
            return (r.ExitCode, JObject.Parse(r.Output));
        }

        [Fact]
        public void CpuReportsProcessorsAndTheErrorEventsSinceTheLastReport()
        {
            var machine = new Machine()
                .Registry(Client, "LastReport", DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeSeconds().ToString())
                .Wmi("Win32_Processor",
                    new { DeviceID = "CPU0", Name = "Xeon A", NumberOfCores = 4, MaxClockSpeed = 2400, Status = "OK" },
                    new { DeviceID = "CPU1", Name = "Xeon B", NumberOfCores = 6, MaxClockSpeed = 2400, Status = "OK" })
                .Event("System", 10400, "ACUConfig", 2, DateTime.UtcNow.AddDays(-2), "old machine check")
                .Event("System", 10400, "ACUConfig", 2, DateTime.UtcNow.AddHours(-1), "new machine check")
                .Event("System", 10400, "Other", 2, DateTime.UtcNow.AddHours(-1), "other source");

            var (code, json) = Run("CPU", machine);

            Assert.Equal(2, code);
            Assert.Equal("Xeon A", (string)json["Attributes"]["processor_name"]);
            Assert.Equal("10", (string)json["Attributes"]["processor_core_quantity"]);
            Assert.Equal(new[] { "Xeon A", "Xeon B" }, json["metadata"].Select(m => (string)m["name"]));
            Assert.Contains("new machine check", (string)json["Summary"]);
            Assert.DoesNotContain("old machine check", (string)json["Summary"]);
            Assert.DoesNotContain("other source", (string)json["Summary"]);
        }

        [Fact]
        public void ServicesReportsAMonitoredStoppedServiceOnce()
        {
            var machine = new Machine()
                .Registry(Client + @"\Plugins\services", "services", "[{\"Name\":\"Spooler\",\"Monitor\":true,\"Critical\":true,\"Reported\":false},{\"Name\":\"w32time\",\"Monitor\":true}]")
                .Wmi("Win32_Service",
                    new { Name = "Spooler", DisplayName = "Print Spooler", State = "Stopped", StartMode = "Auto" },
                    new { Name = "W32Time", DisplayName = "Windows Time", State = "Running", StartMode = "Manual" });

            var (code, json) = Run("Services", machine);

            Assert.Equal(200, code);
            Assert.Equal("Print Spooler is currently not running", ((string)json["Summary"]).Trim());
            var service = json["metadata"].Single(m => (string)m["name"] == "Print Spooler");
            Assert.Equal("Stopped", (string)service["children"].Single(c => (string)c["name"] == "current_status")["value"]);
            Assert.Equal("Auto", (string)service["children"].Single(c => (string)c["name"] == "startup_type")["value"]);
            Assert.Equal("Manual", (string)json["metadata"].Single(m => (string)m["name"] == "Windows Time")["children"].Single(c => (string)c["name"] == "startup_type")["value"]);
            Assert.Equal(20, Run("Services", machine).code); // reported already: a notice, no new ticket
        }

        [Fact]
        public void DeviceManagerReportsDevicesWithAConfigManagerError()
        {
            var machine = new Machine().Wmi("Win32_PnPEntity",
                new { DeviceID = "PCI\\VEN_8086", Name = "Ethernet Controller", ConfigManagerErrorCode = 28 },
                new { DeviceID = "USB\\ROOT", Name = "USB Root Hub", ConfigManagerErrorCode = 0 },
                new { DeviceID = "ACPI\\PNP0501", Name = "Serial Port", ConfigManagerErrorCode = 22 });

            var (code, json) = Run("DeviceManager", machine);

            Assert.Equal(20, code);
            var device = json["metadata"].Single();
            Assert.Equal("Ethernet Controller", (string)device["name"]);
            Assert.Equal("The drivers for this device are not installed.", (string)device["value"]);
        }

        [Fact]
        public void DeviceManagerReportsADeviceThatCannotStartAsNeedingAFix()
        {
            var machine = new Machine().Wmi("Win32_PnPEntity",
                new { DeviceID = "PCI\\VEN_10EC", Name = "Audio Device", ConfigManagerErrorCode = 10 });

            var (code, json) = Run("DeviceManager", machine);

            Assert.Equal(20, code);
            Assert.Equal("This device cannot start.", (string)json["metadata"].Single()["value"]);
        }
    }
}
