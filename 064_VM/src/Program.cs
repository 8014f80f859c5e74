/*
 * Detects whether the system runs under a hypervisor and reports the result through one shared
 * plugin object. When a hypervisor is found, Main sets the summary, exit code 20 and a
 * "hypervisor" metadata entry on that object. Memory-change reporting is turned off inside a VM,
 * or when the "vm" setting ReportRAMChanges is "0".
 */
using System;

namespace VM
{
    internal class Program
    {
        /// <summary>
        /// Kept outside Main's try block so the catch block and the final Exit call can still reach
        /// it.
        /// </summary>
        private static PluginHelper.Plugin vm = new PluginHelper.Plugin() { emptySummary = "No hypervisor detected." };

        private static void Main(string[] args)
        {
            try
            {
                PluginHelper.Plugin.Metadata metadata = new PluginHelper.Plugin.Metadata();
                metadata.name = "hypervisor";

                bool IsRunningInVM = false;

                string hypervisor;
                if (PluginHelper.Common.SystemIsVM(out hypervisor))
                {
                    IsRunningInVM = true;
                    vm.Summary = $"The system is running in {hypervisor} virtualization.";
                    vm.ExitCode = 20;
                    vm.AddMetadata("hypervisor", hypervisor);
                }

                // reporting changes to memory size is pointless when running in
                // a VM.
                // when configured, disable reporting of these changes because
                // they would almost certainly be inaccurate.
                if (IsRunningInVM || PluginHelper.Settings.Load("vm", "ReportRAMChanges") == "0")
                {
                    vm.Settings.Add("ignore_memory_changes", "true");
                }
            }
            catch (Exception ex)
            {
                // The error is logged, not rethrown, so control still reaches vm.Exit below.
                PluginHelper.Logger.Write("ERROR", vm.DefaultTraceback(ex));
            }

            vm.Exit();
        }
    }
}
