/*
 * Holds one RAID controller's status, encryption and battery fields plus its disk lists, all
 * filled in by OpenManage, and gathers health findings from itself and its physical disks into
 * plugin metadata.
 */
using System.Collections.Generic;
using System.Linq;
using PluginHelper;

namespace DellRAID
{
    public class Controller
    {
        public string ControllerName { get; set; }

        public int ID { get; set; }

        public string BatteryStatus { get; set; }

        public string BatteryState { get; set; }

        public string ControllerStatus { get; set; }

        public string ControllerState { get; set; }

        public bool EncryptionCapable { get; set; }

        public bool EncryptionKeyPresent { get; set; }

        public string EncryptionMode { get; set; }

        /// <summary>
        /// Left out of the reflection export; PopulatePluginMetaData adds each disk as its own
        /// top-level item instead.
        /// </summary>
        [PluginExport(Ignore = true)]
        public List<PhysicalDisk> PhysicalDisks { get; set; }

        /// <summary>
        /// Also left out of the export, and Validate below does not check these, so virtual disks
        /// are only reported.
        /// </summary>
        [PluginExport(Ignore = true)]
        public List<VirtualDisk> VirtualDisks { get; set; }

        public List<Plugin.Metadata> Validate()
        {
            var result = new List<Plugin.Metadata>();

            // BatteryStatus stays null until LoadBattery fills it, so a controller missing from
            // the battery report skips this check.
            if (BatteryStatus != null && !BatteryStatus.EqualsIgnoreCase("Ok"))
            {
                result.Add(new Plugin.Metadata { name = $"Battery status on {ControllerName}", value = BatteryStatus });
            }

            // Null until LoadController runs for this controller; each disk adds its own failure,
            // status and state findings.
            if (PhysicalDisks != null && PhysicalDisks.Any())
            {
                foreach (var physicalDisk in PhysicalDisks)
                {
                    result.AddRange(physicalDisk.Validate());
                }
            }

            return result;
        }
    }
}
