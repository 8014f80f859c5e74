/*
 * One physical disk row from the pdisk report, exported to metadata by reflection and checked by
 * Validate for predicted failure and for bad status or state.
 */
using System;
using System.Collections.Generic;
using PluginHelper;

namespace DellRAID
{
    public class PhysicalDisk
    {
        public string ID { get; set; }

        public string Name { get; set; }

        public string Status { get; set; }

        public string State { get; set; }

        public string Media { get; set; }

        public bool FailurePredicted { get; set; }

        public bool EncryptionCapable { get; set; }

        /// <summary>
        /// This and the next two properties are null when the report says Not Applicable, and are
        /// then left out of the metadata.
        /// </summary>
        [PluginExport(IgnoreWhenNull = true)]
        public bool? Encrypted { get; set; }

        [PluginExport(IgnoreWhenNull = true)]
        public string Progress { get; set; }

        [PluginExport(IgnoreWhenNull = true)]
        public string MirrorSetId { get; set; }

        public string Capacity { get; set; }

        /// <summary>
        /// Display names keep RAID spaced as a word, which SplitOnUpper alone would not do.
        /// </summary>
        [PluginExport("Used RAID Space")]
        public string UsedRAIDSpace { get; set; }

        [PluginExport("Available RAID Space")]
        public string AvailableRAIDSpace { get; set; }

        public bool HotSpare { get; set; }

        public string ProductId { get; set; }

        public string SerialNumber { get; set; }

        public List<Plugin.Metadata> Validate()
        {
            var result = new List<Plugin.Metadata>();

            // The value reads "True on " followed by the disk name, since the flag is always true
            // here.
            if (FailurePredicted)
            {
                result.Add(new Plugin.Metadata{ name = "Physical disk failure predicted", value = $"{FailurePredicted} on {Name}"});
            }

            // Only Ok and Non-Critical pass, compared case-insensitively; Status must be non-null,
            // or EqualsIgnoreCase throws.
            if (!Status.EqualsIgnoreCase("Non-Critical") && !Status.EqualsIgnoreCase("Ok"))
            {
                result.Add(new Plugin.Metadata {name = "Physical disk status error", value = $"{Status} on {Name}"});
            }

            // Only Ready and Online pass; any other state text is reported.
            if (!State.EqualsIgnoreCase("Ready") && !State.EqualsIgnoreCase("Online"))
            {
                result.Add(new Plugin.Metadata {name = "Physical disk state error", value = $"{State} on {Name}"});
            }

            return result;
        }
    }
}
