/*
 * Holds one plugin's description: identity and version, what to launch with which arguments, its
 * setting entries and the interval it reports at.
 */
namespace Watchman
{
    public class Manifest
    {
        public string name { get; set; }
        public string author { get; set; }
        public string version { get; set; }
        public string toRun { get; set; }
        public string dotNet { get; set; }
        public string uuid { get; set; }
        public string directory { get; set; }
        public string args { get; set; }
        public bool enabled { get; set; }
        public VarSettings[] VarSettings { get; set; }
        public int ReportInterval { get; set; }

        public Manifest()
        {
            // Enabled starts true, so a plugin counts as enabled unless its loaded data sets it
            // false.
            enabled = true;
        }
    }
}
