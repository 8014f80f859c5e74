/*
 * Reports whether any uninstall entry in the local-machine registry has a DisplayName containing
 * the given text. It checks the native uninstall key first and the Wow6432Node one only when
 * nothing matched. The match is a case-sensitive substring test, so "Agent" also matches longer
 * names that include it.
 */
using System.Linq;
using Microsoft.Win32;

namespace PluginHelper
{
    internal static class Software
    {
        public static bool CheckInstallation(string c_name)
        {
            string displayName;
            bool returnValue = false;

            string displayRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            // A missing key skips that view and leaves the result unchanged.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(displayRoot);
            if (key != null)
            {
                // The loop keeps scanning after a match; the result only ever moves from false to
                // true.
                foreach (RegistryKey k in key.GetSubKeyNames().Select(keyName => key.OpenSubKey(keyName)))
                {
                    displayName = k.GetValue("DisplayName").ToSafeString();

                    if (!string.IsNullOrWhiteSpace(displayName) && displayName.Contains(c_name))
                    {
                        returnValue = true;
                    }
                }

                key.Close();
            }

            if (!returnValue)
            {
                displayRoot = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
                key = Registry.LocalMachine.OpenSubKey(displayRoot);
                if (key != null)
                {
                    foreach (RegistryKey k in key.GetSubKeyNames().Select(keyName => key.OpenSubKey(keyName)))
                    {
                        displayName = k.GetValue("DisplayName").ToSafeString();

                        if (!string.IsNullOrWhiteSpace(displayName) && displayName.Contains(c_name))
                        {
                            returnValue = true;
                        }
                    }

                    key.Close();
                }
            }

            return returnValue;
        }
    }
}
