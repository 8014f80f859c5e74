/*
 * Shared plugin helpers. They strip markup into text fragments, query Windows service status and
 * start mode, detect virtual machines from WMI, join lists into comma-separated metadata strings,
 * and turn second counts or date differences into readable English durations. Each WMI or service
 * call catches its own exceptions, logs them and returns a neutral value (null, false or empty)
 * instead of throwing. The two DateSubtractionAsReadable overloads form a pipeline: the DateTime
 * version formats a span as an hours:minutes:seconds string, and the string version splits it and
 * spells it out.
 */
namespace PluginHelper
{
    using System;
    using System.Linq;
    using System.ServiceProcess;
    using System.Text;
    using System.Collections.Generic;
    using System.Management;
    using System.Security.Cryptography;
    using System.Linq.Expressions;
    using System.Net.NetworkInformation;

    public static class Common
    {
        /// <summary>
        /// Model substrings that stop a machine from being labelled a VM when its manufacturer
        /// matches the first branch in SystemIsVM.
        /// </summary>
        public static readonly string[] blackListVMList = { "surface pro" };
        public static List<string> RemoveHTML(string fullText)
        {
            // Collects text outside angle brackets. At each '<', the buffered text, with CR and LF
            // removed and trimmed, is added as one entry if it is non-blank. Example: <p>Hi</p><b>
            // there </b> returns Hi and there.
            List<string> cachedString = new List<string>();
            StringBuilder removedTags = new StringBuilder();

            // Starts true so that text before the first tag is kept; each '<' turns collection off
            // until the next '>'.
            bool inQuotes = true;
            foreach (char c in fullText)
            {
                if (c == '<')
                {
                    inQuotes = false;
                    removedTags.Replace("\n", "");
                    removedTags.Replace("\r", "");
                    if (!string.IsNullOrWhiteSpace(removedTags.ToString().Trim()))
                    {
                        cachedString.Add(removedTags.ToString().Trim());
                        // The buffer is cleared only when something was added, so whitespace-only
                        // text between tags stays and is joined with the next run of text.
                        removedTags.Clear();
                    }
                 
                }
                else if(c == '>')
                {
                    inQuotes = true;
                }
                else if (inQuotes)
                {
                    removedTags.Append(c);
                }
            }
            return cachedString;
        }

        public static ServiceControllerStatus? GetServiceInfo(string service)
        {
            // Stays null when the ServiceController lookup or its Status read throws, for example
            // for an unknown service name. Callers can therefore tell a missing service from a
            // stopped one.
            ServiceControllerStatus? s = null;
            try
            {
                ServiceController c = new ServiceController(service);
                s = c.Status;
            }
            catch
            {
                Logger.Write("WARN", "Could not find " + service + " service");
            }
            return s;
        }

        public static bool ServiceWithinDelay(string service)
        {
            bool ret = false;
            try
            {
                // Backslashes and single quotes are escaped so the name can sit inside the quoted
                // WQL string literal; a null name becomes an empty string.
                string escapedService = (service ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                ManagementObjectSearcher dataSearch = new ManagementObjectSearcher("SELECT StartMode FROM Win32_Service WHERE Name='" + escapedService + "'");
                ManagementObjectCollection searchResults = dataSearch.Get();
                if (searchResults.Count > 0)
                {
                    foreach (ManagementBaseObject manObj in searchResults)
                    {
                        string s = ((ManagementObject) manObj)["StartMode"].ToSafeString();
                        // Any non-blank start mode other than Manual or Disabled counts, so an
                        // automatic service returns true. A missing service or a failed query
                        // returns false.
                        if(!string.IsNullOrWhiteSpace(s) && s != "Manual" && s != "Disabled")
                        {
                            ret = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write("ERROR", "Error while trying to get startup status of " + service + ". " + e.Message);
            }
            return ret;
        }

        public static string ToMetadataList<T>(this List<T> passedList)
        {
            StringBuilder ret = new StringBuilder("");
            if(passedList != null && passedList.Count > 0)
            {
                foreach(T item in passedList)
                {
                    ret.Append(item.ToString());
                    ret.Append(", ");
                }
                // Drops the trailing comma and space left by the loop, so a list of 1, 2 and 3
                // gives "1, 2, 3". Null or empty lists give an empty string.
                ret.Remove((ret.Length-2), 2);
            }
            return ret.ToString();
        }

        /// <summary>
        /// Array form, not an extension method; a null array returns an empty string instead of
        /// throwing.
        /// </summary>
        public static string ToMetadataList<T>(T[] passedArray)
        {
            string ret = "";
            if (passedArray != null)
            {
                ret = ToMetadataList(passedArray.ToList());
            }
            return ret;
        }

        public static bool SystemIsVM(out string vmType)
        {
            vmType = "";
            try
            {
                using (ManagementObjectSearcher baseboardSearcher = new ManagementObjectSearcher("Select Manufacturer, Model from Win32_ComputerSystem"))
                {
                    ManagementObjectCollection searchResults = baseboardSearcher.Get();
                    if (searchResults.Count > 0)
                    {
                        foreach (ManagementObject manufacturerBaseboard in searchResults)
                        {
                            try
                            {
                                string manufacturer = manufacturerBaseboard["Manufacturer"].ToSafeString();
                                string model = manufacturerBaseboard["Model"].ToSafeString();
                                // The branches are tested in order and the first match wins for a
                                // row. When WMI returns several rows, the last row that matched
                                // sets vmType. A manufacturer match whose model contains a
                                // blackListVMList entry leaves vmType unchanged.
                                if (manufacturer.ContainsIgnoreCase("microsoft corporation"))
                                {
                                    if (!blackListVMList.Any(e => model.ContainsIgnoreCase(e)))
                                    {
                                        vmType = "Hyper-V";
                                    }
                                }
                                else if (manufacturer.ContainsIgnoreCase("vmware"))
                                {
                                    vmType = "VMWare";
                                }
                                else if (manufacturer.ContainsIgnoreCase("parallels"))
                                {
                                    vmType = "Parallels";
                                }
                                else if (model.ContainsIgnoreCase("virtualbox"))
                                {
                                    vmType = "VirtualBox";
                                }
                            }
                            catch(Exception e)
                            {
                                Logger.Write("WARN", "Error while looping thorugh Win32_ComputerSystem: " + e.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write("ERROR", "Error getting if system is a VM. " + e.Message);
            }
            // True exactly when some branch assigned a label.
            return (!string.IsNullOrWhiteSpace(vmType)) ? true : false;
        }

        public static string ConvertSecondsToReadableTime(string secondsString, bool hasMilliseconds = false)
        {
            StringBuilder readableSeconds = new StringBuilder();

            if (hasMilliseconds)
            {
                // With hasMilliseconds, the last four characters are dropped before parsing, so
                // 123456789 becomes 12345. Input of four or fewer characters becomes 0.
                if (secondsString.Length > 4)
                {
                    secondsString = secondsString.Substring(0, secondsString.Length - 4);
                }
                else
                {
                    Logger.Write("DEBUG", "Passed seconds to Common is less than one second. Using 0 seconds as return. Original: " + secondsString);
                    secondsString = "0";
                }
            }
            int seconds;
            if (int.TryParse(secondsString, out seconds))
            {
                int hours = seconds / 3600;
                int remainder = seconds % 3600;
                int minutes = remainder / 60;
                // Equal to remainder % 60, the seconds left over below a full minute.
                int finalSeconds = remainder % 3600 % 60;

                // Worked example for 3725: hours 1, minutes 2 and seconds 5 give "1 hour(s), 2
                // minute(s), and 5 second(s)". 3660 gives "1 hour(s) and 1 minute(s)", and 0
                // reaches the empty-builder test below to give "0 second(s)".
                if (hours > 0)
                {
                    readableSeconds.Append(hours + " hour(s)");
                }

                if (minutes > 0)
                {
                    if (hours > 0)
                    {
                        if (finalSeconds > 0)
                        {
                            readableSeconds.Append(", ");
                        }
                        else
                        {
                            readableSeconds.Append(" and ");
                        }
                    }
                    readableSeconds.Append(minutes + " minute(s)");
                }

                if (finalSeconds > 0 || string.IsNullOrWhiteSpace(readableSeconds.ToString()))
                {
                    if (minutes > 0)
                    {
                        if (hours > 0)
                        {
                            readableSeconds.Append(',');
                        }
                        readableSeconds.Append(" and ");
                    }
                    readableSeconds.Append(finalSeconds + " second(s)");
                }
            }
            else
            {
                Logger.Write("WARN", "Unable to parse seconds. Found string: " + secondsString);
                // Unparseable input is echoed back with the unit appended instead of being
                // rejected.
                readableSeconds.Append(secondsString + " second(s)");
            }

            return readableSeconds.ToString();
        }

        public static string DateSubtractionAsReadable(DateTime olderDate, DateTime newerDate)
        {
            TimeSpan span = newerDate - olderDate;
            // When the span covers at least a day, total hours replace the day part, so 1 day
            // 2:03:04 becomes 26:03:04. Shorter spans use TimeSpan's default hh:mm:ss form, which
            // can carry a fractional part.
            return DateSubtractionAsReadable(span.Days != 0 ? ((int)span.TotalHours).ToString("00") + span.ToString(@"\:mm\:ss") : span.ToString());
        }

        public static string DateSubtractionAsReadable(string runTime)
        {
            // Any fraction after '.' is discarded, and the rest splits into hour, minute and
            // second fields. The input must therefore contain at least two colons.
            string[] timeSplit = runTime.Split('.')[0].Split(':');
            StringBuilder ret = new StringBuilder();
            // Zero hour and minute fields are left out, but seconds always appear: 26:03:04 gives
            // "26 hour(s) 03 minute(s) 04 second(s)" and 00:00:07 gives "07 second(s)".
            if (timeSplit[0] != "00")
            {
                ret.Append(timeSplit[0]);
                ret.Append(" hour(s) ");
            }
            if (timeSplit[1] != "00")
            {
                ret.Append(timeSplit[1]);
                ret.Append(" minute(s) ");
            }

            ret.Append(timeSplit[2]);
            ret.Append(" second(s)");

            return ret.ToString();
        }
    }
}
