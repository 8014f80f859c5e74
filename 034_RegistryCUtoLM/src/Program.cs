/*
 * Creates an Add/Remove Programs entry for the client under the HKLM Uninstall key when no such
 * entry already exists there. Main first makes sure the event source exists. It then asks
 * LocalMachineExists whether any HKLM Uninstall subkey has a Publisher containing eventLogName. If
 * none does, GetCUKey looks for a matching HKCU Uninstall entry, and CopyKey clones it into HKLM
 * under the same leaf name. When HKCU has no match, AddDefaultKeysToLM writes fixed values instead
 * and LastBrandedAt is set. Each outcome goes to the event log; only Main's outer catch writes to
 * the console.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;
using System.Security.Principal;

namespace Registry_CU_to_LM
{
    class Program
    {
        /// <summary>
        /// Used both as the event source and log name and as the Publisher text that identifies the
        /// client's Uninstall entries.
        /// </summary>
        private const string eventLogName = "Monitoring Client";
        private const string path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        static void Main(string[] args)
        {
            try
            {
                // Opened writable because the later branches create subkeys under it. If the key
                // is absent this is null, so the later CreateSubKey throws and the inner catch
                // logs it.
                RegistryKey localMachineKey = Registry.LocalMachine.OpenSubKey(path, true);

                // Source and log share one name, so entries land in a log of that name rather than
                // in Application.
                if (!EventLog.SourceExists(eventLogName))
                {
                    EventLog.CreateEventSource(eventLogName, eventLogName);
                }

                using (EventLog eLog = new EventLog(eventLogName, ".", eventLogName))
                {
                    if (!LocalMachineExists(eLog))
                    {
                        RegistryKey currentUserKey = GetCUKey(eLog);

                        if (currentUserKey == null) // Value does not exist in HKCU
                        {
                            try // Try adding default keys to HKLM
                            {
                                localMachineKey.CreateSubKey("MonitoringClient");
                                // CreateSubKey's result is discarded; reopening writable reassigns
                                // localMachineKey to the new child, which then receives the
                                // default values.
                                localMachineKey = localMachineKey.OpenSubKey("MonitoringClient", true);
                                AddDefaultKeysToLM(localMachineKey);
                                eLog.WriteEntry("Successfully added to LocalMachine using default keys", EventLogEntryType.Information);
                            }
                            catch (Exception ex)
                            {
                                eLog.WriteEntry("Error using default keys. " + ex.Message);
                            }

                            try // Ensure branded version is same as default keys
                            {
                                // This is a different key from the Uninstall entry; if it is
                                // absent, OpenSubKey returns null and SetValue throws, which is
                                // logged below.
                                RegistryKey lastbrandedAt = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\MonitoringClient", true);
                                lastbrandedAt.SetValue("LastBrandedAt", "1", RegistryValueKind.String);
                            }
                            catch (Exception ex)
                            {
                                eLog.WriteEntry("Could not write LastBrandedAt to ensure branded parity. " + ex.Message);
                            }

                        }
                        else // Found something in HKCU
                        {
                            try // Try to copy from HKCU to HKLM
                            {
                                // The HKLM subkey takes the HKCU key's leaf name, so a key named
                                // ...\Uninstall\Abc becomes Uninstall\Abc under HKLM.
                                localMachineKey.CreateSubKey(LastPartOfName(currentUserKey.Name));
                                localMachineKey = localMachineKey.OpenSubKey(LastPartOfName(currentUserKey.Name), true);
                                CopyKey(currentUserKey, localMachineKey);
                                eLog.WriteEntry("Successfully added to Localmachine using found CurrentUser keys", EventLogEntryType.Information);
                            }
                            catch (Exception ex)
                            {
                                eLog.WriteEntry("Error trying to copy user key to local machine. " + ex.Message);
                            }

                        }
                    }
                    else
                    {
                        eLog.WriteEntry("LocalMachine keys exist", EventLogEntryType.Information);
                    }
                }
            }
            catch(Exception ex)
            {
                Console.Write("Unexpected error occurred. " + ex.Message);
            }

        }

        /// <summary>
        /// Scans every Uninstall subkey without stopping at the first match. A subkey counts when
        /// its Publisher contains eventLogName.
        /// </summary>
        public static bool LocalMachineExists(EventLog eLog)
        {
            bool localMachineKeyExists = false;

            string p;
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(path);
            if (rk != null)
            {
                foreach (string s in rk.GetSubKeyNames())
                {
                    try
                    {
                        // A missing Publisher makes GetValue return null, and ToString then throws
                        // a NullReferenceException.
                        p = rk.OpenSubKey(s, true).GetValue("Publisher").ToString();
                        if (!String.IsNullOrWhiteSpace(p) && p.Contains(eventLogName))
                        {
                            localMachineKeyExists = true;
                        }
                    }
                    catch (Exception e)
                    {
                        // Errors whose message contains "Object reference", such as a missing
                        // Publisher, are skipped silently; any other error is logged per subkey
                        // and the scan continues.
                        if (!e.Message.Contains("Object reference"))
                        {
                            eLog.WriteEntry("Unexpected error when reading publisher on registry: " + e.Message, EventLogEntryType.Error);
                        }
                    }
                }
            }


            return localMachineKeyExists;
        }

        /// <summary>
        /// Returns the matching HKCU subkey with the most values, or null when nothing matches or
        /// the lookup fails.
        /// </summary>
        public static RegistryKey GetCUKey(EventLog eLog)
        {
            RegistryKey currentUserKey = null;

            try
            {
                string p;
                RegistryKey rk = Registry.CurrentUser.OpenSubKey(path);
                if (rk != null)
                {
                    RegistryKey temp;
                    foreach (string s in rk.GetSubKeyNames())
                    {
                        try
                        {
                            temp = rk.OpenSubKey(s);
                            p = temp.GetValue("Publisher").ToString();
                            if (!String.IsNullOrWhiteSpace(p) && p.Contains(eventLogName))
                            {
                                if (currentUserKey == null)
                                {
                                    currentUserKey = temp;
                                }
                                else if (temp.GetValueNames().Length > currentUserKey.GetValueNames().Length)
                                {
                                    currentUserKey = temp;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            if (!e.Message.Contains("Object reference")) // Skip if value does not exist
                            {
                                eLog.WriteEntry("Unexpected error when reading publisher on registry: " + e.Message, EventLogEntryType.Error);
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // Returning null here sends Main down the default-keys branch.
                eLog.WriteEntry("Error getting Current User key. Using default. Error: " + ex.Message, EventLogEntryType.Error);
            }

            return currentUserKey;
        }

        /// <summary>
        /// Publisher is set to eventLogName, so a later run's LocalMachineExists finds this entry
        /// and does nothing.
        /// </summary>
        public static void AddDefaultKeysToLM(RegistryKey topKey)
        {
            // Paths are based on the parent of the working directory. For C:\App\bin, DisplayIcon
            // becomes C:\App\icon.ico.
            string p = GetParentFolder(Environment.CurrentDirectory);

            topKey.SetValue("Comments", "Branding update required to sync add/remove data", RegistryValueKind.String);
            topKey.SetValue("Contact", eventLogName, RegistryValueKind.String);
            topKey.SetValue("DisplayIcon", p + @"\icon.ico", RegistryValueKind.String);
            topKey.SetValue("DisplayName", eventLogName, RegistryValueKind.String);
            topKey.SetValue("DisplayVersion", @"1.0.0.0", RegistryValueKind.String);
            topKey.SetValue("HelpLink", "http://www.vendor-help.example", RegistryValueKind.String);
            topKey.SetValue("Publisher", eventLogName, RegistryValueKind.String);
            topKey.SetValue("UninstallString", p + @"\Uninstall.exe", RegistryValueKind.String);
            topKey.SetValue("URLUpdateInfo", "http://www.vendor-help.example", RegistryValueKind.String);
        }

        /// <summary>
        /// Copies each value with its original kind, overwriting same-named values in dst, then
        /// recurses depth-first into every subkey.
        /// </summary>
        public static void CopyKey(RegistryKey src, RegistryKey dst)
        {
            // Copy values
            foreach (var val in src.GetValueNames())
            {
                dst.SetValue(val, src.GetValue(val), src.GetValueKind(val));
            }
            // Copy subkeys recursively
            foreach (var key in src.GetSubKeyNames())
            {
                using (RegistryKey k = src.OpenSubKey(key, false))
                {
                    // Creating before opening makes sure the destination child exists, whether or
                    // not it was already there.
                    dst.CreateSubKey(key);
                    RegistryKey newDest = dst.OpenSubKey(key, true);
                    CopyKey(k, newDest);
                }
            }
        }

        /// <summary>
        /// Returns the text after the last backslash. With no backslash, LastIndexOf gives -1 and
        /// the whole string is returned.
        /// </summary>
        public static string LastPartOfName(string fullPath)
        {
            return fullPath.Substring(fullPath.LastIndexOf('\\') + 1, fullPath.Length - (fullPath.LastIndexOf('\\') + 1));
        }

        /// <summary>
        /// Cuts at the last backslash, so C:\A\B gives C:\A. A path without a backslash makes
        /// Substring throw ArgumentOutOfRangeException.
        /// </summary>
        public static string GetParentFolder(string path)
        {
            return path.Substring(0, path.LastIndexOf('\\'));
        }
    }
}
