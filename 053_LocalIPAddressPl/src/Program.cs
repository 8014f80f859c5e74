/*
 * Collects the machine's primary IPv4 address, optional per-adapter details, a MAC address and
 * recent System event-log records into one static Plugin object, then exits. Main runs GetIPInfo,
 * the MAC lookup and CheckEventLogs in that order. All three write to the shared localip object,
 * so a later step can overwrite the Summary or ExitCode set by an earlier one. The primary address
 * is taken from the first qualifying interface. When ReportIPChange is on, the KnownIP setting
 * keeps the last address seen between runs.
 */
using PluginHelper;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;


namespace Local_IP_AddressPl {
    class Program {
        /// <summary>
        /// emptySummary starts with the no-address text and is replaced in GetIPInfo once an
        /// address is found.
        /// </summary>
        static Plugin localip = new Plugin() { emptySummary="No IP address found" };

        static void Main(string[] args) {
            try {
                Logger.Write("DEBUG", "Getting primary ip address and all network interfaces");
                GetIPInfo();

                Logger.Write("DEBUG", "Getting mac address attributes");
                string mac_address = Attributes.GetActiveAddress();
                // The same non-blank MAC value is stored under two attribute keys.
                if (!string.IsNullOrWhiteSpace( mac_address))
                    localip.Attributes.Add("active_mac_address", mac_address);
                if (!string.IsNullOrWhiteSpace(mac_address))
                    localip.Attributes.Add("system_mac_address", mac_address);

                // This runs last, so a summary it sets replaces the IP summary.
                CheckEventLogs();
            }
            catch(Exception excep) {
                Logger.Write("ERROR", localip.DefaultTraceback(excep));
            }
            // Exit is reached both after success and after a logged exception.
            localip.Exit();
        }

        private static void GetIPInfo() {
            bool reportAllAdapters = Settings.Load("local_ip_address", "ReportAllAdapters", "0").ToBool();
            string knownIP = Settings.Load("local_ip_address", "KnownIP");
            bool reportIPChanged = Settings.Load("local_ip_address", "ReportIPChange", "0").ToBool();

            List<IPAddresses> ips = new List<IPAddresses>();
            IPAddresses Address;            
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface ni in interfaces) {
                // Skips loopback interfaces, interfaces that are absent or down, and adapters
                // whose description matches a networkBlackList entry.
                if (ni.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    ni.OperationalStatus != OperationalStatus.NotPresent &&
                    ni.OperationalStatus != OperationalStatus.Down &&
                    !IPAddresses.networkBlackList.Any(n => ni.Description.ContainsIgnoreCase(n))) {

                    Address = new IPAddresses(ni.Name);
                    IPInterfaceProperties ipProps = ni.GetIPProperties();
                    // The DHCP lookup has its own try block, so a failure only logs a warning and
                    // leaves IsDHCP false; the interface's addresses are still read.
                    try {
                        IPv4InterfaceProperties ipv4Prop = ipProps.GetIPv4Properties();
                        if (ipv4Prop != null)
                            Address.IsDHCP = ipv4Prop.IsDhcpEnabled;
                    } catch(Exception e) {
                        Logger.Write("WARN", $"Unable to get DHCP setting for {ni.Name}. {e.Message}");
                    }
                    // Each unicast address overwrites the IPv4 or IPv6 slot, so the last address
                    // of each family is the one kept.
                    foreach (UnicastIPAddressInformation uniAddress in ipProps.UnicastAddresses) {
                        if (!IPAddresses.blackListedIPs.Contains(uniAddress.Address.ToSafeString()))
                            Address.SetAddress(uniAddress.Address.ToSafeString());
                    }
                    // Interfaces with only an IPv6 address are dropped.
                    if (!string.IsNullOrWhiteSpace(Address.IPv4))
                        ips.Add(Address);
                }
            }

            if(ips.Count > 0) {

                // ips[0] is the first kept interface in the order GetAllNetworkInterfaces returns
                // them.
                localip.Attributes.Add("primary_ip", ips[0].IPv4);
                localip.emptySummary = "Primary IP is " + ips[0].IPv4 + " (" + (ips[0].IsDHCP ? "DHCP" : "Static IP") + ") on " + ips[0].NetworkIntName;
                localip.Summary = "Primary IP is " + ips[0].IPv4 + " (" + (ips[0].IsDHCP ? "DHCP" : "Static IP") + ") on " + ips[0].NetworkIntName;

                if(reportIPChanged) {
                    if (!string.IsNullOrWhiteSpace(knownIP)) {
                        if(ips[0].IPv4 != knownIP) {
                            Logger.Write("INFO", $"Found IP has changed. New IP: {ips[0].IPv4}");
                            Settings.Update("local_ip_address", "KnownIP", ips[0].IPv4);
                            localip.ExitCode = 2;
                            localip.Summary = $"IP Address has changed! Previously {knownIP} is now {ips[0].IPv4}";
                        }
                    }
                    else {
                        Logger.Write("DEBUG", $"Writting found IP for first time: {ips[0].IPv4}");
                        Settings.Update("local_ip_address", "KnownIP", ips[0].IPv4);
                    }
                }
                if(reportAllAdapters) {
                    // Every kept adapter already has an IPv4 address, so each one gets a metadata
                    // entry with address_type added.
                    foreach(IPAddresses ip in ips) {
                        Plugin.Metadata ipInfo = new Plugin.Metadata() {
                            name = ip.NetworkIntName,
                            datatype = "array"
                        };

                        if (!string.IsNullOrWhiteSpace(ip.IPv4))
                            ipInfo.AddChildren("IPv4", ip.IPv4);
                        if (!string.IsNullOrWhiteSpace(ip.IPv6))
                            ipInfo.AddChildren("IPv6", ip.IPv6);
                        if (ipInfo.children.Count > 0) {
                            ipInfo.AddChildren("address_type", ip.IsDHCP ? "DHCP" : "Static IP");
                            localip.metadata.Add(ipInfo);
                        }
                    }
                }
            }
            else {
                Logger.Write("WARN", "No Primary IP found");
                // A missing address is flagged only when change reporting is on; knownIP may be
                // blank in this message.
                if(reportIPChanged) {
                    localip.Summary = $"No Primary IP found this run! Previously seen IP: {knownIP}";
                    localip.ExitCode = 2;
                }
            }
        }

        private static void CheckEventLogs() {
            List<EventRecord> records = WindowsLog.GetRecords("System", Settings.LastRunDateTime, new string[] { "40" }, new int[] { 1, 2 }, "E1000");
            // Records from the System log since the last run set ExitCode to 2.
            if(records.Count > 0) {
                localip.ExitCode = 2;
                // Each summary is assigned in turn, so only the last one remains.
                foreach (string summary in WindowsLog.GetSummaries(records, true))
                    localip.Summary = summary;
            }
        }

        #region IPAddresses 
        private class IPAddresses {
            public static string[] networkBlackList = new string[] { "Microsoft Wi-Fi Direct Virtual Adapter", "TAP-Windows Adapter" };
            public static string[] blackListedIPs = new string[] { "127.0.0.1", "::1"};
            private static Regex ipv4Regex = new Regex(@"^(([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\.){3}([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])$");

            public string IPv4 { get; set; }
            public string IPv6 { get; set; }
            public string NetworkIntName { get; set; }
            public bool IsDHCP { get; set; }

            public IPAddresses(string name = "") {
                IPv4 = "";
                IPv6 = "";
                NetworkIntName = name;
                IsDHCP = false;
            }

            public void SetAddress(string address) {
                // Blacklisted loopback addresses are ignored; every other non-matching string is
                // treated as IPv6.
                if (!IPAddresses.blackListedIPs.Contains(address)) {
                    if (IPAddresses.ipv4Regex.Match(address).Success)
                        IPv4 = address;
                    else
                        IPv6 = address;
                }
            }

            /// <summary>
            /// True when either address slot holds a non-blank value.
            /// </summary>
            public bool AtLeastOneAddress() {
                return !string.IsNullOrWhiteSpace(IPv4) || !string.IsNullOrWhiteSpace(IPv6);
            }
        }
        #endregion
    }
}
