/*
 * Removes registry entries under the current user hive: one fixed key under
 * Software\Classes\CLSID, and every Uninstall entry whose Publisher value is "Monitoring Client".
 * DeleteOldReg runs the two removals in turn. Each removal logs what it deletes through Logger and
 * catches its own exceptions, logging them as warnings, so a failure in one step does not stop the
 * other or reach the caller.
 */
using Microsoft.Win32;

using Watchman;

namespace Control_Panel
{
    class Branding
    {
        private static string ControlFullKey = @"Software\Classes\CLSID\{3eef63ee-f08f-4fd2-b94f-151dcef8aca9}";
        private static string UninstallFullKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        public static void DeleteOldReg()
        {
            DeleteControlPanelReg();
            DeleteUninstallReg();
        }

        public static void DeleteControlPanelReg()
        {
            try
            {
                // OpenSubKey returns null when the key is absent, so a missing key is skipped
                // without logging anything.
                RegistryKey orgFP = Registry.CurrentUser.OpenSubKey(ControlFullKey);
                if (orgFP != null)
                {
                    Logger.Write("DEBUG", "Cleaning up old registry key: " + orgFP.Name);
                    Registry.CurrentUser.DeleteSubKeyTree(ControlFullKey);
                }
            }
            catch (System.Exception e)
            {
                Logger.Write("WARN", e.Message);
            }
        }

        public static void DeleteUninstallReg()
        {
            // Remove legacy Uninstall registry keys
            try
            {
                // Opened writable because DeleteSubKeyTree is called on this key. If the Uninstall
                // key is missing, the null result makes the foreach throw, and the outer catch
                // logs that as a warning.
                RegistryKey uninstallKeys = Registry.CurrentUser.OpenSubKey(UninstallFullKey, true);
                foreach (string uninstallKeyName in uninstallKeys.GetSubKeyNames())
                {
                    RegistryKey uninstallKey = uninstallKeys.OpenSubKey(uninstallKeyName);
                    // Each entry has its own try, so an entry that cannot be read or deleted is
                    // skipped and the loop goes on with the rest.
                    try
                    {
                        var value = uninstallKey.GetValue("Publisher");
                        string publisher = (value != null) ? value.ToString() : "";
                        // Only an exact, case-sensitive Publisher match deletes the entry. A
                        // missing value becomes "" and never matches.
                        if (false == string.IsNullOrWhiteSpace(publisher) && publisher == "Monitoring Client")
                        {
                            Logger.Write("DEBUG", "Cleaning up old registry key: " + uninstallKey.Name);
                            uninstallKey.Close();
                            uninstallKeys.DeleteSubKeyTree(uninstallKeyName);
                        }
                    }
                    catch (System.Exception e)
                    {
                        Logger.Write("WARN", "Error reading and deleting legacy keys: " + e.Message);
                    }
                }
            }
            catch (System.Exception e)
            {
                Logger.Write("WARN", "Exception thrown while trying to find legacy Uninstall keys: " + e.Message);
            }
        }
    }
}
