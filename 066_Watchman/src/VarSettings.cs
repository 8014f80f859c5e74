/*
 * Describes one plugin setting, as carried in a Manifest's VarSettings array, with its key, label
 * text, value, type, display width, choices and default.
 */
using System;

namespace Watchman
{
    public class VarSettings
    {
        public string RegKey { get; set; }
        public string Text { get; set; }
        public string Value { get; set; }
        public string Type { get; set; }
        public bool Enabled { get; set; }
        public int Width { get; set; }
        public string[] Values { get; set; }
        public object Default { get; set; }

        public VarSettings(int Width=50, string[] v=null)
        {
            Enabled = true;
            this.Width = Width;
            Values = v;
            // Default is typed object, so the empty string here can be replaced by a value of any
            // type.
            Default = "";
        }
    }
}
