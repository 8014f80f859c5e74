// Stand-in for WMI event notification (System.Management): WqlEventQuery and
// ManagementEventWatcher for RegistryValueChangeEvent, raised when the watched value of the
// registry (Mono's file-backed registry) changes. Other event classes are refused as WMI refuses
// an unknown class.
using System;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using WindowsHost;

namespace System.Management
{
    public partial class WqlEventQuery : ManagementQuery
    {
        public WqlEventQuery(string queryOrEventClassName) : base(queryOrEventClassName) { }
    }

    public partial class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs() { }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public partial class ManagementEventWatcher : IDisposable
    {
        /// <summary>How often the watched value is read.</summary>
        const int PollMilliseconds = 500;

        Timer timer;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            Query = query;
            Scope = new ManagementScope("root\\default");
        }

        public WqlEventQuery Query { get; }
        public ManagementScope Scope { get; set; }
        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            var wql = Wql.Parse(Query.QueryString);
            if (!wql.ClassName.Equals("RegistryValueChangeEvent", StringComparison.OrdinalIgnoreCase))
                throw new ManagementException("Invalid class ");
            wql.Conditions.TryGetValue("Hive", out var hive);
            wql.Conditions.TryGetValue("KeyPath", out var keyPath);
            wql.Conditions.TryGetValue("ValueName", out var valueName);
            if (hive == null || keyPath == null || valueName == null) throw new ManagementException("Unparsable query ");
            string last = Read(hive, keyPath, valueName);
            Stop();
            timer = new Timer(_ =>
            {
                var now = Read(hive, keyPath, valueName);
                if (now == last) return;
                last = now;
                var e = new JObject { ["Hive"] = hive, ["KeyPath"] = keyPath, ["ValueName"] = valueName };
                if (wql.Where(e)) EventArrived?.Invoke(this, new EventArrivedEventArgs());
            }, null, PollMilliseconds, PollMilliseconds);
        }

        /// <summary>Opens and closes the key each time: Mono reads a key's file again only once no
        /// handle to it is open (Registry.GetValue leaves its handle open).</summary>
        static string Read(string hive, string keyPath, string valueName)
        {
            var root = hive == "HKEY_CURRENT_USER" ? Registry.CurrentUser : hive == "HKEY_USERS" ? Registry.Users : Registry.LocalMachine;
            try
            {
                using (var key = root.OpenSubKey(keyPath)) return Convert.ToString(key?.GetValue(valueName));
            }
            catch (Exception) { return null; }
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }

        public void Dispose() => Stop();
    }
}
