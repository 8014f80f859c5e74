/*
 * Reads, writes and deletes string values under one fixed HKEY_LOCAL_MACHINE key, and gives the
 * directory of the running assembly. Errors never reach the caller: reads return null on failure
 * and writes or deletes return false.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace Update__FQDN_From_Subdomain
{
    public static class Settings
    {
        #region Members
        /// <summary>
        /// The hive name is part of root because Registry.GetValue and SetValue take it from the
        /// path. relativeRoot names the same key relative to LocalMachine, so the two must change
        /// together.
        /// </summary>
        private const string root = @"HKEY_LOCAL_MACHINE\Software\MonitoringClient";
        private const string relativeRoot = @"Software\MonitoringClient";
        #endregion

        #region Methods
        public static string Load(string valueName, bool logAccess)
        {
            try
            {
                // A missing value gives the default "". A missing key makes GetValue return null,
                // so ToString throws NullReferenceException, a SystemException, and the result is
                // null.
                return Registry.GetValue(root, valueName, "").ToString();
            }
            catch (SystemException)
            {
                return null;
            }
        }

        public static string Load(string valueName)
        {
            return Load(valueName, true);
        }

        public static string Load(string subKey, string valueName)
        {
            try
            {
                // subKey is appended below root; for example, "Net" reads
                // HKLM\Software\MonitoringClient\Net.
                return Registry.GetValue(root + "\\" + subKey, valueName, "").ToString();
            }
            catch (SystemException)
            {
                return null;
            }
        }

        /// <summary>
        /// Failures are reported only as false; Program then exits with code 1.
        /// </summary>
        public static bool Update(string valueName, string value)
        {
            try
            {
                // SetValue creates the key when it is absent, and a string value is stored as a
                // string registry type.
                Registry.SetValue(root, valueName, value);
            }
            catch (System.Exception)
            {
                return false;
            }

            return true;
        }

        public static bool Update(string valueName, string value, string subKey)
        {
            try
            {
                Registry.SetValue(root + "\\" + subKey, valueName, value);
            }
            catch (System.Exception)
            {
                return false;
            }

            return true;
        }

        public static bool Delete(string valueName)
        {
            try
            {
                // CreateSubKey opens the key, or creates it if it is missing, with write access so
                // DeleteValue can run.
                RegistryKey key = Registry.LocalMachine.CreateSubKey(relativeRoot, RegistryKeyPermissionCheck.ReadWriteSubTree);

                if (key == null)
                {                    
                    return true;
                }

                // DeleteValue throws when the value does not exist, so deleting an absent value
                // returns false.
                key.DeleteValue(valueName);
            }
            catch (System.Exception)
            {
                return false;
            }

            return true;
        }
        #endregion

        #region Properties		
        public static string WorkingDirectory
        {
            get
            {
                // CodeBase is a file URI whose path keeps escapes such as %20. Unescaping it first
                // means directory names with spaces come out intact.
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }
        #endregion
    }
}
