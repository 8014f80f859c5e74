using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Security.Tests.Host
{
    /// <summary>PluginHelper (014) as the built plugins use it.</summary>
    public class PluginHelperTests
    {
        [Fact]
        public void APluginStillReportsWhenItsLogIsOverTheTrimSizeAndCannotBeWritten()
        {
            var machine = new Machine().Wmi("Win32_Processor",
                new { DeviceID = "CPU0", Name = "Xeon A", NumberOfCores = 4, MaxClockSpeed = 2400, Status = "OK" });
            // The plugin's folder as Watchman lays it out; its log is ..\..\log\plugin.log, over the
            // 11 MB trim limit and read-only.
            var plugin = Directory.CreateDirectory(Path.Combine(machine.Root, "agent", "plugins", "CPU")).FullName;
            foreach (var file in Directory.GetFiles(Programs.Built("Watchman/plugins/CPU")))
                File.Copy(file, Path.Combine(plugin, Path.GetFileName(file)));
            var log = Path.Combine(Directory.CreateDirectory(Path.Combine(machine.Root, "agent", "log")).FullName, "plugin.log");
            File.WriteAllText(log, new string('x', 12 * 1024 * 1024));
            Process.Start("chmod", "-R a+rwX \"" + machine.Root + "\"").WaitForExit();
            Process.Start("chmod", "444 \"" + log + "\"").WaitForExit();

            // root may write any file, so the plugin runs as nobody there.
            var asRoot = Environment.UserName == "root";
            var psi = new ProcessStartInfo(asRoot ? "setpriv" : "mono", (asRoot ? "--reuid=nobody --regid=nogroup --clear-groups mono " : "") + "CPU.exe")
            {
                UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = plugin
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            foreach (var kv in machine.Env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            using (var p = Process.Start(psi))
            {
                var output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(0, p.ExitCode);
                Assert.Contains("\"processor_name\":\"Xeon A\"", output);
            }
            Directory.Delete(machine.Root, true);
        }
    }
}
