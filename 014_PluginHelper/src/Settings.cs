/*
 * Reads and writes plugin settings in the local-machine registry, and derives values such as the
 * working directory and the last run time. Each access picks the Wow6432Node path when the process
 * is 64-bit, so 32-bit and 64-bit builds share the 32-bit registry view. Load, Delete and Update
 * work on a per-plugin subkey under the Plugins key. The interval and flag properties read the
 * client root or its antivirus subkey and fall back to defaults.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Reflection;

namespace PluginHelper
{
    public static class Settings
    {
        #region ConsoleKeys

        //Client Keys
        private const string pluginRoot = "HKEY_LOCAL_MACHINE\\Software\\MonitoringClient\\Plugins\\";


        private const string root = "HKEY_LOCAL_MACHINE\\Software\\MonitoringClient\\";
        #endregion

        #region Registry

        private const string SixtyFourPluginRoot = "HKEY_LOCAL_MACHINE\\Software\\Wow6432Node\\MonitoringClient\\Plugins\\";
        private const string SixtyFourRoot = "HKEY_LOCAL_MACHINE\\Software\\Wow6432Node\\MonitoringClient\\";


      private const string relativeRoot = @"Software\MonitoringClient\";
        private const string relativePluginRoot = @"Software\MonitoringClient\Plugins\";


      public static string Load(string pluginName, string valueName, object defaultReturnVal = null)
      {
        string returnedValue = defaultReturnVal.ToSafeString();
        try {
            // Registry.GetValue returns null when the key is missing and the default when only the
            // value is missing, so ?? covers both cases; any exception keeps the default's text.
            returnedValue = (Registry.GetValue((Environment.Is64BitProcess ? SixtyFourPluginRoot : pluginRoot) + pluginName, valueName, defaultReturnVal) ?? defaultReturnVal).ToSafeString();
            Logger.Write("DEBUG", "Plugin \"" + pluginName + "\" registry read => " + valueName + " => " + returnedValue);
        }
        catch
        {
            Logger.Write("WARN", "Plugin \"" + pluginName + "\" registry read => " + valueName + " => " + returnedValue + " - (Using default)");
        }

            return returnedValue;
        }


        public static bool Delete(string pluginName, string valueName, bool writeToLog = true)
        {
            var returnVal = true;
            try
            {
                if (writeToLog)
                {
                    Logger.Write("DEBUG", "Plugin \"" + pluginName + "\" registry delete => " + valueName);
                }
                if (Environment.Is64BitProcess)
                {
                   // Opening the 32-bit view with the relative path reaches the same place as the
                   // Wow6432Node path that Load and Update use.
                   RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                   var location = hive.OpenSubKey(Settings.relativePluginRoot);
                   var deleteLocation = location.OpenSubKey(pluginName, true);
                   // Passing true makes a missing value throw, so it is reported as false just
                   // like a missing key.
                   deleteLocation.DeleteValue(valueName, true);
                }
                else 
                {
                   Registry.LocalMachine.OpenSubKey(Settings.relativePluginRoot).OpenSubKey(pluginName, true).DeleteValue(valueName, true);
                }
            }
            catch (Exception e)
            {
                if (writeToLog)
                {
                    Logger.Write("ERROR", "Unable to delete registry key. Error: " + e.Message);
                }
                returnVal = false;
            }
            return returnVal;
        }

        public static bool Update(string pluginName, string key, string value)
        {
            var returnVal = true;
            try
            {
                Logger.Write("DEBUG", "Plugin \"" + pluginName + "\" registry write => " + key + " : " + value);
                // Registry.SetValue creates the plugin subkey if it does not exist yet.
                Registry.SetValue((Environment.Is64BitProcess ? SixtyFourPluginRoot : pluginRoot)  + pluginName, key, value);
            }
            catch (Exception e)
            {
                Logger.Write("ERROR", "Unable to read update registry key. Error: " + e.Message);
                returnVal = false;
            }
            return returnVal;
        }

        #endregion

        #region Statics

        public static string WorkingDirectory
        {
            // CodeBase is a file URI; its path is unescaped so spaces and other escaped characters
            // come out as plain text.
            get
                { UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase); 
                  return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
                }
        }

        public static string LastRun
        {
           get
            {
                string returnVal = "";

                returnVal = Registry.GetValue((Environment.Is64BitProcess ? SixtyFourRoot : root), "LastReport", "").ToSafeString();
                return returnVal;
            }
        }

        public static DateTime LastRunDateTime
        {
            get
            {
                DateTime returnVal;
                long timeStamp;
                // LastReport holds Unix seconds; a missing or non-numeric value falls back to
                // seven days before now.
                if (long.TryParse(LastRun, out timeStamp))
                {
                    returnVal = TimeStamp.UnixTimeStampToDateTime(timeStamp);
                }
                else
                {
                    Logger.Write("DEBUG", "Unable to get accurate last run time. Using default (7 days ago)");
                    returnVal = DateTime.Now.AddDays(-7);
                }
                return returnVal;
            }
        }

        public static bool MonitorBackups
        {
            get {
                return Registry.GetValue((Environment.Is64BitProcess ? SixtyFourRoot : root), "MonitorBackups", "1").ToSafeString().ToBool(); 
            }
        }

        public static int BackupWarnInterval
        {
            get {
                // There is no ?? here, so a missing root key gives Convert.ToInt16(null), which is
                // 0, while the antivirus intervals below fall back to 7. Values outside the Int16
                // range throw OverflowException.
                return Convert.ToInt16(Registry.GetValue((Environment.Is64BitProcess ? SixtyFourRoot : root), "BackupWarnInterval", 7));
             }
        }

        public static int ScanWarnInterval
        {
            get {
                return Convert.ToInt16(Registry.GetValue((Environment.Is64BitProcess ? SixtyFourPluginRoot : pluginRoot) + "antivirus", "ScanWarnInterval", 7) ?? 7);
            }
        }

        public static int DefinitionWarnInterval
        {
            get {
              return Convert.ToInt16(Registry.GetValue((Environment.Is64BitProcess ? SixtyFourPluginRoot : pluginRoot) + "antivirus", "DefinitionWarnInterval", 7) ?? 7);
            }
        }

        #endregion

    }
}
