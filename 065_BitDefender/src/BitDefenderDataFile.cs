/*
 * Root of the settings data file: one Settings object under "settings".
 */
using Newtonsoft.Json;

namespace BitDefender
{
    public class BitDefenderDataFile
    {
        [JsonProperty("settings")]
        public Settings settings { get; set; }

    }
}
