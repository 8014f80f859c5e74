/*
 * Windows version and edition checks that plugins use to choose their behaviour, plus conversion
 * of WMI dates into the shared display format. Some checks read Environment.OSVersion directly.
 * The Vista, 7, 8.1 and 10 checks go through Version, which reads the WMI Version property.
 * IsServer calls an ordinal export of shlwapi.
 */
namespace PluginHelper
{
    using System;
    using System.Security.Principal;
    using System.Security.Cryptography;
    using System.Management;
    using System.Runtime.InteropServices;

    public static class OS
    {
        private const int OS_ANYSERVER = 29;

        [DllImport("shlwapi.dll", SetLastError = true, EntryPoint = "#437")]
        private static extern bool IsOS(int os);

        public static bool Is2003OrPrior()
        {
            // True for major version 5 or lower.
            return (Environment.OSVersion.Version.Major <= 5 ? true : false);
        }

        public static bool IsXP()
        {
            OperatingSystem osInfo = Environment.OSVersion;
            return (osInfo.Platform == PlatformID.Win32NT && osInfo.Version.Major == 5 && osInfo.Version.Minor == 1) ? true : false;
        }

        public static bool IsWinVistaOrHigher()
        {
            // Version falls back to 0.0.0 on failure, so every OrHigher check and IsWin10 return
            // false when WMI cannot be read.
            Tuple<int, int, int> osVersion = Version();

            return (Environment.OSVersion.Platform == PlatformID.Win32NT && osVersion.Item1 >= 6) ? true : false;
        }

        public static bool IsWin7OrHigher()
        {
            Tuple<int, int, int> osVersion = Version();
            // Major version above 6, or 6 with a minor version of at least 1.
            return ((osVersion.Item1 > 6 || (osVersion.Item1 == 6 && osVersion.Item2 >= 1)) ? true : false);
        }

        public static bool IsWin81OrHigher()
        {
            Tuple<int, int, int> osVersion = Version();
            return ((osVersion.Item1 > 6 || (osVersion.Item1 == 6 && osVersion.Item2 >= 3)) ? true : false);
        }

        public static bool IsWin10()
        {
            return ((Version().Item1 == 10) ? true : false);
        }

        private static Tuple<int, int, int> Version()
        {
            try
            {
                ManagementObject os = new ManagementObject(@"root\CIMV2:Win32_OperatingSystem=@");
                // Expects at least three dot-separated integers; fewer parts or non-numeric text
                // throws and takes the fallback.
                string[] version = (os["Version"].ToSafeString()).Split('.');
                return new Tuple<int, int, int>(Convert.ToInt32(version[0]), Convert.ToInt32(version[1]), Convert.ToInt32(version[2]));
            }
            catch (SystemException e)
            {
                Logger.Write("ERROR", "Could not get OS string: " + e.Message);
                return new Tuple<int, int, int>(0, 0, 0);
            }
        }

        public static bool IsServer()
        {
            // OS_ANYSERVER is passed to the shlwapi ordinal entry point declared above.
            return IsOS(OS_ANYSERVER);
        }

        public static string ConvertWindowsDateString(DateTime inDate)
        {
            // Converts to local time and formats with the weekday name.
            return inDate.ToLocalTime().ToStandardString(true);
        }

        public static string ConvertWindowsDateString(string inDate, bool includeDateTime = false)
        {
            if (string.IsNullOrWhiteSpace(inDate))
            {
                // Null, empty or whitespace input is returned as is, so null stays null.
                return inDate;
            }
            else
            {
                // Parses a CIM datetime string; includeDateTime only controls whether the weekday
                // name is appended.
                return ManagementDateTimeConverter.ToDateTime(inDate).ToStandardString(includeDateTime);
            }
        }
    }
}
