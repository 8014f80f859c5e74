using System;
using System.Diagnostics.Eventing.Reader;
using System.Management;
using PluginHelper;

namespace CPU
{
    class Program
    {
        // Our main plugin object
        private static Plugin cpu = new Plugin
            {
                emptySummary = "The CPU is operating normally."
            };
        
        // Our WMI queries used to get properties later on
        private static readonly string WMI_QUERY = "SELECT * FROM Win32_Processor";

        
        /// <summary>
        /// The core driver of our plugin
        /// </summary>
        /// <param name="args"></param>
        static void Main(string[] args)
        {
            try
            {
                Logger.Write("DEBUG", "Testing WMI for CPU plugin");

                ManagementObjectCollection results;
                cpu.TestWMI(out results, WMI_QUERY, "", (ConnectionOptions)null);
                int coreCount = 0;
                string processorName = "";

                cpu.Attributes.Add("processor_quantity", Environment.ProcessorCount.ToString());

                try
                {
                    // Only the processor with DeviceID 'CPU0' is read here, so the name and speed
                    // attributes describe that one processor even on multi-socket machines.
                    using (ManagementObject obj = new ManagementObject("Win32_Processor.DeviceID='CPU0'"))
                    {
                        processorName = obj["name"].ToSafeString().Trim();
                        cpu.Attributes.Add("processor_speed", obj["MaxClockSpeed"].ToSafeString());
                        cpu.Attributes.Add("processor_name", processorName);
                    } 
                }
                catch (Exception ex)
                {
                    Logger.Write("WARN", "Error occured while getting processor speed and name. " + ex.Message);
                }

                Logger.Write("DEBUG", "Gathering processor information");

                var cpuId = 1;
                foreach (ManagementObject result in results)
                {
                    Plugin.Metadata root = new Plugin.Metadata
                        {
                            datatype = "array"
                        };

                    // Per-processor name falls back to DeviceID, then to "CPU" plus a 1-based
                    // counter, so every metadata entry gets a non-blank name.
                    var cpuName = result["Name"].ToSafeString();
                    if (String.IsNullOrWhiteSpace(cpuName))
                    {
                        cpuName = result["DeviceID"].ToSafeString();
                    }
                    if (String.IsNullOrWhiteSpace(cpuName))
                    {
                        cpuName = "CPU" + cpuId;
                    }
                    // Incremented for every processor, so the fallback number matches the
                    // processor's position in the results even when earlier ones had names.
                    cpuId++;

                    root.name = cpuName;

                    try
                    {
                        root.AddChildren("number_of_cores", int.Parse(result["NumberOfCores"].ToSafeString()), "",
                                         false);
                        // Total is the sum of NumberOfCores over every processor WMI reports, e.g.
                        // two sockets with 4 cores each give 8.
                        coreCount = coreCount + int.Parse(result["NumberOfCores"].ToSafeString());
                    }
                    catch
                    {
                        Logger.Write("INFO",
                                     "Processor core detection not available on this OS, using fallback detection");
                        // Replaces the running total rather than adding to it, so a single
                        // processor without NumberOfCores makes the reported total the logical
                        // processor count.
                        coreCount = Environment.ProcessorCount;
                    }

                    // This Metadata object handles the status at the time of the scan.  
                    var status = new Plugin.Metadata
                    {
                        name = "status"
                    };
                    // This Metadata object handles the last error as reported.  Not all OS's support this.
                    var errors = new Plugin.Metadata
                    {
                        name = "last_error"
                    };

                    status.value = result["Status"].ToSafeString();
                    root.children.Add(status);
                    // Any status other than the exact string "OK" is treated as critical,
                    // including degraded or unknown states.
                    if (status.value.ToString() != "OK")
                    {
                        // If the status returned by WMI is anything other than OK, something is definitely wrong.
                        // There are standard status codes, but we have opted to trigger on anything other than OK
                        cpu.ExitCode = 2;
                        // Add a summary string to the plugin that we can customize with the appropriate error messages.
                        cpu.Summary = "The CPU has reported a generic error.";
                    }
                    // This checks for existance of the error field
                    if (!Plugin.IsEmptyOrNull(result["ErrorCleared"]))
                    {
                        errors.value = result["ErrorCleared"].ToSafeString();
                        // If there is an error, we need to make sure that the error field isn't false first.
                        if (
                            !errors.value.ToSafeString().ContainsIgnoreCase("true") &&
                            !Plugin.IsEmptyOrNull(result["ErrorDescription"]))
                        {
                            // If there is an error and the description field is not empty, we have some kind of error.  
                            // We will list this ahead of any listed error control sets.
                            cpu.Summary =
                                "An error has been detected with the CPU.  If a specific error message has been given, it will be listed below.";
                            root.children.Add(errors);
                            cpu.ExitCode = 2;

                        }
                    }
                    cpu.metadata.Add(root);

                }
                
                cpu.Attributes.Add("processor_core_quantity", coreCount.ToString());

                // Reads System log entries with event ID 10400 from the ACUConfig source at levels
                // 1 and 2, written since the last run.
                var eventRecords = WindowsLog.GetRecords("System", Settings.LastRunDateTime, new string[] { "10400" },
                                                         new[] { 1, 2 }, "ACUConfig");
                if (eventRecords.Count > 0)
                {
                    cpu.ExitCode = 2;
                    // Each summary overwrites the previous one, so only the last event's summary
                    // is kept.
                    foreach (string error in WindowsLog.GetSummaries(eventRecords, true))
                    {
                        cpu.Summary = error;
                    }
                }

            }
            catch (Exception ex)
            {
                // Any failure is logged and the plugin still exits with whatever code and summary
                // were set before the failure.
                Logger.Write("ERROR", cpu.DefaultTraceback(ex));
            }
            cpu.Exit();
        }
    }
}
