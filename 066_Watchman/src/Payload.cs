using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Watchman
{
    /// <summary>
    /// One report: who sends it and the result of each plugin that ran.
    /// </summary>
    public class Payload
    {
        public string client_id = Settings.Load("ClientID", "");
        public string client_group = Settings.Load("ClientGroup", "");
        public string asset_id = Settings.Load("AssetID", "");
        public string version = Settings.Load("Version", "");
        public string computer_name = Environment.MachineName;
        public int timestamp = TimeStamp.UnixTimeStampUTC();
        public List<PluginResult> plugins = new List<PluginResult>();

        /// <summary>
        /// output is the JSON the plugin printed; error is set instead when it could not be run or
        /// printed no JSON.
        /// </summary>
        public class PluginResult
        {
            public string name;
            public string version;
            public int exit_code;
            public JToken output;
            public string error;
        }
    }
}
