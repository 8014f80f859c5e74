/*
 * One virtual disk row from the vdisk report; it is only exported as metadata, with RAIDType shown
 * as "RAID Type".
 */
using PluginHelper;

namespace DellRAID
{
    public class VirtualDisk
    {
        public string ID { get; set; }

        public string HotSparePolicy { get; set; }

        public bool DiskEncrypted { get; set; }

        [PluginExport("RAID Type")]
        public string RAIDType { get; set; }

        public string Size { get; set; }

        public string DeviceName { get; set; }
    }
}
