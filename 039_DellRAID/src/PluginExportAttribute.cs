/*
 * Marks properties and fields for the reflection-based metadata export. DisplayName, inherited
 * from DisplayNameAttribute, renames the entry, and the flags skip it, hide nulls or flatten it.
 */
using System;
using System.ComponentModel;

namespace DellRAID
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public class PluginExportAttribute : DisplayNameAttribute
    {
        public bool IgnoreWhenNull { get; set; }

        public bool FlattenObject { get; set; }

        public bool Ignore { get; set; }

        public PluginExportAttribute()
        {
            
        }

        public PluginExportAttribute(string displayName)
            : base(displayName)
        {
            
        }
    }
}
