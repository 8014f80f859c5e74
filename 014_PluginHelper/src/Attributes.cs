/*
 * Static lookups that describe the local machine for plugin reporting: computer name, MAC address,
 * time zone, OS caption and version, BIOS serial, last boot time and the current user's display
 * name. Most of them read WMI through System.Management. They catch failures, log them and return
 * an empty or fallback value instead of throwing. The MAC lookup filters adapters and addresses
 * through three private blacklists declared at the end of the class.
 */
namespace PluginHelper
{
    using System;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Management;
    using System.Text.RegularExpressions;
    using System.Linq;
    using System.DirectoryServices.AccountManagement;

    public static class Attributes
    {
        public static string GetComputerName()
        {
            return Environment.MachineName;
        }

        public static string GetActiveAddress()
        {
            string mac = "";
            // The pattern splits a twelve-character physical address into six two-character
            // groups, and the format joins them with colons so the result can be compared with the
            // colon-separated blacklist entries.
            string regEx = @"(.{2})(.{2})(.{2})(.{2})(.{2})(.{2})";
            string format = "$1:$2:$3:$4:$5:$6";
            bool foundIPAdapter = false;
            try
            {
                NetworkInterface[] nIList = NetworkInterface.GetAllNetworkInterfaces();
                // Both loops stop as soon as foundIPAdapter is set, so the first non-loopback,
                // non-blacklisted adapter with a qualifying IPv4 unicast address supplies the
                // result.
                for (int i = 0; !foundIPAdapter && i < nIList.Length; i++)
                {
                    // Adapters whose description contains any networkBlackList entry, ignoring
                    // case, are skipped entirely.
                    if ((nIList[i].NetworkInterfaceType != NetworkInterfaceType.Loopback) && !networkBlackList.Any(n => nIList[i].Description.ContainsIgnoreCase(n)))
                    {
                        //Get IP info and compare it here
                        UnicastIPAddressInformationCollection ips = nIList[i].GetIPProperties().UnicastAddresses;
                        for (int p = 0; !foundIPAdapter && p < ips.Count; p++)
                        {
                            if (ips[p].Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                string tempMac = nIList[i].GetPhysicalAddress().ToSafeString();
                                // Regex.Replace leaves a physical address that does not have
                                // twelve characters unchanged. An empty address is then rejected
                                // by the whitespace check.
                                string blChecker = Regex.Replace(tempMac, regEx, format);
                                // The address is rejected when it exactly matches an individual
                                // entry or starts with any prefix in companyMacBlackList. The
                                // loops then try the adapter's next IPv4 address and later
                                // adapters.
                                if (!string.IsNullOrWhiteSpace(blChecker) && !individualMacBlackList.Contains(blChecker) && !companyMacBlackList.Any(e => blChecker.StartsWith(e)))
                                {
                                    mac = blChecker;
                                    foundIPAdapter = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (SystemException e)
            {
                Logger.Write("ERROR", "Unable to get MAC address: " + e.ToString());
            }
            // Returns an empty string when no adapter qualifies or when enumeration threw before a
            // match was found.
            return mac;
        }

        public static string GetSystemAddress()
        {
            // Alias that returns the same value as GetActiveAddress.
            return GetActiveAddress();
        }

        public static string GetTimeZone()
        {
            return TimeZoneInfo.Local.Id;
        }

        public static string GetOSVersionFull()
        {
            string ret = "";
            string execCommand = "SELECT Caption FROM Win32_OperatingSystem";
            try
            {
                ManagementObjectSearcher dataSearch = new ManagementObjectSearcher(execCommand);
                ManagementObjectCollection searchResults = dataSearch.Get();
                if(searchResults.Count > 0)
                {
                    // If WMI returns several rows, the last row's Caption is kept.
                    foreach (ManagementBaseObject manObj in searchResults)
                    {
                        ret = ((ManagementObject) manObj)["Caption"].ToSafeString();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write("ERROR", "Error getting OS version: " + e.Message);
            }
            return ret;
        }

        public static string GetOSVersionNumber()
        {
            return Environment.OSVersion.ToSafeString();
        }

        public static string GetSerialNumber()
        {
            string ret = string.Empty;
            try
            {
                ManagementObjectSearcher dataSearch = new ManagementObjectSearcher("Select SerialNumber From Win32_BIOS");
                ManagementObjectCollection searchResults = dataSearch.Get();
                if(searchResults.Count > 0)
                {
                    foreach (ManagementBaseObject manObj in searchResults)
                    {
                        ret = ((ManagementObject) manObj)["SerialNumber"].ToSafeString();
                    }
                }
                // Placeholder firmware text is turned into an empty string, so callers see the
                // same value as for a missing serial.
                if(ret.ContainsIgnoreCase("To Be Filled By O.E.M."))
                {
                    ret = string.Empty;
                }
            }
            catch (SystemException e)
            {
                Logger.Write("ERROR", "Could not retrieve system serial " + e.ToString());
                // A failure yields the literal No Serial Found, which callers can tell apart from
                // the empty string returned for a missing or placeholder serial.
                ret = "No Serial Found";
            }
            return ret;
        }

        //See this page for more information on DateTime conversions: http://blogs.msdn.com/b/matt/archive/2008/11/03/using-net-system-datetime-to-work-with-wmi-datetime-fields.aspx
        //All WMI queries are in UTC by default
        public static DateTime GetLastBoot()
        {
            try
            {
                ManagementObject os = new ManagementObject(@"\\.\root\cimv2:Win32_OperatingSystem=@");
                // ManagementDateTimeConverter parses the CIM datetime string in LastBootUpTime
                // into a DateTime.
                return ManagementDateTimeConverter.ToDateTime(os["LastBootUpTime"].ToString());
            }
            catch
            {
                // Any failure, not only a missing API, falls back to subtracting
                // Environment.TickCount milliseconds from the current local time.
                Logger.Write("INFO", "Using legacy boot time detection due to lack of API on 2003 and prior");
                //Unable to connect to or read WMI, use legacy detection as we should be running 2003 or lower
                return DateTime.Now.AddMilliseconds(-(Environment.TickCount));
            }
        }

        public static string GetLongUsername()
        {
            string ret = "";
            try
            {
                // UserPrincipal.Current needs a directory context; any error is logged and an
                // empty string is returned.
                ret = UserPrincipal.Current.DisplayName;
            }
            catch(Exception e)
            {
                Logger.Write("ERROR", "Error with getting long username. " + e.Message);
            }
            return ret;
        }

        /// <summary>
        /// Exact matches, compared after GetActiveAddress has applied the colon formatting.
        /// </summary>
        private static string[] individualMacBlackList = {
                "02:50:41:00:00:01"    
            };

        /// <summary>
        /// Prefixes, checked with StartsWith against the formatted address.
        /// </summary>
        private static string[] companyMacBlackList = {
                "00:09:0F"
            };

        /// <summary>
        /// Substrings of adapter descriptions, matched without regard to case.
        /// </summary>
        private static string[] networkBlackList = {
                "Microsoft Wi-Fi Direct Virtual Adapter",
                "TAP-Windows Adapter"
            };
    }
}
