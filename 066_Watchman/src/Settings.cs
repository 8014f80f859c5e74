using System;
using Microsoft.Win32;

namespace Watchman
{
    /// <summary>
    /// The client's settings in HKLM\Software\MonitoringClient, a plugin's under its Plugins\name
    /// subkey. Each read and write opens and closes the key, so changes made by other processes
    /// (ForceRun from the control panel) are seen.
    /// </summary>
    public static class Settings
    {
        private const string relativeRoot = @"Software\MonitoringClient";

        /// <summary>
        /// The install folder (beside plugins, customplugins, log and .last_status), where
        /// PluginHelper lies beside Watchman.
        /// </summary>
        public static string WorkingDirectory
        {
            get { return PluginHelper.Settings.WorkingDirectory; }
        }

        public static string Load(string valueName, string defaultReturnVal)
        {
            return Load(valueName, true, defaultReturnVal);
        }

        /// <summary>
        /// logAccess false leaves the read out of the log (values that are polled).
        /// </summary>
        public static string Load(string valueName, bool logAccess, string defaultReturnVal)
        {
            return Read(relativeRoot, valueName, defaultReturnVal, logAccess);
        }

        public static string LoadSubKey(string subKey, string valueName, string defaultReturnVal)
        {
            return Read(relativeRoot + @"\" + subKey, valueName, defaultReturnVal, true);
        }

        public static bool Update(string valueName, string value)
        {
            return Write(relativeRoot, valueName, value);
        }

        public static bool Update(string valueName, string value, string subKey)
        {
            return Write(relativeRoot + @"\" + subKey, valueName, value);
        }

        public static bool IsXP()
        {
            return PluginHelper.OS.IsXP();
        }

        public static string ToSafeString(object obj)
        {
            return PluginHelper.Extensions.ToSafeString(obj);
        }

        private static string Read(string subKey, string valueName, object defaultReturnVal, bool logAccess)
        {
            // A missing key or value, or a failed read, gives the default as a string.
            string returnedValue = ToSafeString(defaultReturnVal);
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
                {
                    if (key != null)
                        returnedValue = ToSafeString(key.GetValue(valueName, defaultReturnVal));
                }
                if (logAccess)
                    Logger.Write("DEBUG", "Registry read => " + subKey + " => " + valueName + " => " + returnedValue);
            }
            catch (Exception e)
            {
                Logger.Write("WARN", "Registry read => " + subKey + " => " + valueName + " failed, using default: " + e.Message);
            }
            return returnedValue;
        }

        private static bool Write(string subKey, string valueName, string value)
        {
            try
            {
                Logger.Write("DEBUG", "Registry write => " + subKey + " => " + valueName + " : " + value);
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(subKey))
                {
                    key.SetValue(valueName, value);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Write("ERROR", "Unable to update registry value " + valueName + ". Error: " + e.Message);
                return false;
            }
        }
    }
}
