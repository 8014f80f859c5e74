/*
 * Builds a RAM report for the plugin. It stores total physical memory as an attribute and adds one
 * metadata entry and one summary line for each memory module that the WMI query on
 * Win32_PhysicalMemory returns. It then checks the System event log for memory diagnostics results
 * since the last run, and any match sets exit code 2. All the gathering runs in one try block, so
 * an exception is logged and Exit still runs with whatever was collected up to that point.
 */
using PluginHelper;
using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography;
using System.Text;


namespace RAM
{
    class Program
    {
        /// <summary>
        /// emptySummary is the default text, replaced at the end of the bank loop only when at
        /// least one bank line was written.
        /// </summary>
        static Plugin ram = new Plugin()
        {
            emptySummary = "No issues with the RAM were detected."
        };

        static string WMI_QUERY_STRING = "SELECT * FROM Win32_PhysicalMemory";

        static void Main(string[] args)
        {
            try
            {
                //Get Total Physical ram
                var compInfo = new Microsoft.VisualBasic.Devices.ComputerInfo();
                // TotalPhysicalMemory is a byte count and is stored as the raw number, unlike the
                // bank capacities below, which go through ReadableSize.
                ram.Attributes.Add("ram", compInfo.TotalPhysicalMemory.ToString());
                //Gather Remaining Memory info
                Logger.Write("DEBUG", "RAM plugin is checking WMI before gathering information");
                ManagementObjectCollection collection;

                // The loop below enumerates the collection that this call returns through its out
                // parameter.
                ram.TestWMI(out collection, WMI_QUERY_STRING, "", null);

                StringBuilder sSummary = new StringBuilder();
                // i follows enumeration order, so "Bank 0" is the first module WMI returned and
                // not a physical slot; the slot comes from PositionInRow.
                int i = 0;
                foreach (ManagementObject memoryModule in collection)
                {
                    Logger.Write("DEBUG", "Reporting on RAM (bank" + i + ")");
                    Plugin.Metadata metadata = new Plugin.Metadata
                    {
                        name = "Bank " + i,
                        datatype = "array"
                    };

                    string item = "Bank " + i;
                    sSummary.Append(item);
                    sSummary.Append(": ");
                    metadata.AddChildren("name", memoryModule["name"].ToSafeString(), "", false);
                    string sTemp = memoryModule["Capacity"].ToSafeString();
                    long lCapacity;
                    // Capacity is used only when it parses as a long; otherwise both the capacity
                    // child and its summary text are left out.
                    if (!string.IsNullOrWhiteSpace(sTemp) && long.TryParse(sTemp, out lCapacity))
                    {
                        metadata.AddChildren("capacity", SizeConvertion.ReadableSize(lCapacity, true), "", false);
                        sSummary.Append(SizeConvertion.ReadableSize(lCapacity, true));
                        sSummary.Append(' ');
                    }
                    metadata.AddChildren("manufacturer", memoryModule["manufacturer"].ToSafeString(), "", false);

                    sTemp = ConvertRAMType(memoryModule["MemoryType"].ToSafeString());
                    metadata.AddChildren("type", sTemp, "", false);
                    // "Unknown" still goes into the metadata but not the summary. A code missing
                    // from ConvertRAMType, such as "23", yields an empty string, which passes this
                    // check and appends only a space.
                    if (sTemp != "Unknown")
                    {
                        sSummary.Append(sTemp);
                        sSummary.Append(' ');
                    }

                    sTemp = memoryModule["Speed"].ToSafeString();
                    metadata.AddChildren("speed", sTemp, "", false);
                    // Speed is appended even when empty, giving a line such as "Bank 0: <size>
                    // DDR-3 1600 MHz" or one ending in " MHz" alone.
                    sSummary.Append(sTemp);
                    sSummary.Append(" MHz");

                    metadata.AddChildren("install_date", memoryModule["InstallDate"].ToSafeString(), "", false);
                    metadata.AddChildren("slot_number", memoryModule["PositionInRow"].ToSafeString(), "", false);

                    ram.metadata.Add(metadata);
                    // Each bank ends with a newline, so the summary has one line per module.
                    sSummary.Append('\n');
                    i++;
                }
                // With no modules the builder stays empty and the default emptySummary is kept.
                if (!string.IsNullOrWhiteSpace(sSummary.ToString()))
                {
                    ram.emptySummary = sSummary.ToString();
                }

                //Look for errors in the system log for memory diagnostics.
                List<System.Diagnostics.Eventing.Reader.EventRecord> eventLog = WindowsLog.GetRecords("System", Settings.LastRunDateTime, new string[] { "1102" }, new int[] { 1, 2 }, "MemoryDiagnostics-Results");
                // The records come from the System log since Settings.LastRunDateTime, filtered by
                // event id 1102, levels 1 and 2 and the MemoryDiagnostics-Results source; any
                // match marks the run with exit code 2.
                if (eventLog.Count > 0)
                {
                    ram.ExitCode = 2;
                    // Each summary string is passed to the Summary property in turn.
                    foreach (string s in WindowsLog.GetSummaries(eventLog, true))
                    {
                        ram.Summary = s;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write("ERROR", ram.DefaultTraceback(ex));
            }
            // Exit runs after both the normal path and the catch, so the plugin always reports its
            // state.
            ram.Exit();
        }

        /// <summary>
        /// Maps the numeric MemoryType string from WMI to a label; any value not listed, including
        /// an empty string, returns "".
        /// </summary>
        private static string ConvertRAMType(string type)
        {
            string sType = "";
            switch (type)
            {
                case "0":
                    sType = "Unknown";
                    break;
                case "1":
                    sType = "Other";
                    break;
                case "2":
                    sType = "DRAM";
                    break;
                case "3":
                    sType = "Synchronous DRAM";
                    break;
                case "4":
                    sType = "Cache DRAM";
                    break;
                case "5":
                    sType = "EDO";
                    break;
                case "6":
                    sType = "EDRAM";
                    break;
                case "7":
                    sType = "VRAM";
                    break;
                case "8":
                    sType = "SRAM";
                    break;
                case "9":
                    sType = "RAM";
                    break;
                case "10":
                    sType = "ROM";
                    break;
                case "11":
                    sType = "Flash";
                    break;
                case "12":
                    sType = "EEPROM";
                    break;
                case "13":
                    sType = "FEPROM";
                    break;
                case "14":
                    sType = "EPROM";
                    break;
                case "15":
                    sType = "CDRAM";
                    break;
                case "16":
                    sType = "3DRAM";
                    break;
                case "17":
                    sType = "SDRAM";
                    break;
                case "18":
                    sType = "SGRAM";
                    break;
                case "19":
                    sType = "RDRAM";
                    break;
                case "20":
                    sType = "DDR";
                    break;
                case "21":
                    sType = "DDR-2";
                    break;
                case "22":
                    sType = "DDR-2 FB-DIMM";
                    break;
                case "24":
                    sType = "DDR-3";
                    break;
                case "25":
                    sType = "FBD2";
                    break;
            }
            return sType;
        }
    }
}
