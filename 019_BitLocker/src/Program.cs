/*
 * Reads the BitLocker state of each encryptable volume through WMI and reports on the drives that
 * the volumes plugin's saved settings mark as monitored. Main runs the WMI query and loads the
 * saved drive list, then passes each volume object to BitlockerInfo.Populate, which turns raw
 * status codes into labels. For each monitored drive, Main builds a metadata entry and compares
 * its encryption state with the list of encrypted drives saved by the previous run. That
 * comparison decides the exit code and the summary. The static plugin object gathers the metadata,
 * exit code and summary across all drives until Exit is called at the end.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Text;
using Newtonsoft.Json;
using PluginHelper;


namespace BitLocker
{
    internal class Program
    {
        /// <summary>
        /// Shared by every step of Main. Its emptySummary is set here and replaced only when no
        /// encrypted monitored drive is found.
        /// </summary>
        static Plugin bitlocker = new Plugin() { emptySummary = "No bitlocker issues reported" };

        /// <summary>
        /// Holds one volume's decoded values. Strings start empty and numbers start at NOT_SET
        /// until Populate overwrites whatever it manages to read.
        /// </summary>
        public class BitlockerInfo
        {
            /// <summary>
            /// Sentinel for "not read". It lies outside the 0–100 range a percentage can take, so
            /// it cannot be mistaken for a real encryption percentage. Main also tests
            /// ProtectionStatus against it.
            /// </summary>
            public const uint NOT_SET = 101;

            public string Drive { get; set; }
            public uint ProtectionStatus { get; set; }
            public uint EncryptionPercentage { get; set; }
            public string EncryptionMethod { get; set; }
            public string KeyType { get; set; }

            public uint LockStatus { get; set; }

            /// <summary>
            /// These defaults survive for any field whose WMI lookup fails or is skipped, so
            /// callers must check for NOT_SET and empty strings.
            /// </summary>
            public BitlockerInfo()
            {
                Drive = "";
                ProtectionStatus = NOT_SET;
                EncryptionPercentage = NOT_SET;
                EncryptionMethod = "";
                KeyType = "";
                LockStatus = NOT_SET;
            }

            /// <summary>
            /// Always assigns a fresh object to the out parameter. It returns false only when the
            /// outer try catches, for example when DriveLetter is null and ToString throws.
            /// Failures while reading the percentage, method or key type are logged and leave those
            /// fields at their defaults, and the result is still true.
            /// </summary>
            public static bool Populate(ManagementObject wmiObject, out BitlockerInfo bitlockerInfo)
            {
                bool success = true;
                bitlockerInfo = new BitlockerInfo();
                try
                {
                    //Get the Drive Letter first
                    bitlockerInfo.Drive = wmiObject["DriveLetter"].ToString() + @"\";
                    ManagementBaseObject inParams;
                    ManagementBaseObject inParams2;

                    //Get Protection Status
                    uint protStatus;
                    // If the status cannot be parsed, ProtectionStatus stays NOT_SET and no other
                    // property is read. Main then reports "Unable to identify".
                    if (uint.TryParse(Extensions.ToSafeString(wmiObject["ProtectionStatus"]), out protStatus))
                    {
                        bitlockerInfo.ProtectionStatus = protStatus;
                        // Status 0 skips every further WMI call, so the method, percentage and key
                        // type keep their defaults for unencrypted drives.
                        if (protStatus == 1 || protStatus == 2)
                        {
                            //Encryption Percentage is only available on these statuses
                            try
                            {
                                // Calls the volume's GetConversionStatus method. A missing or
                                // unparseable EncryptionPercentage in the output falls back to
                                // NOT_SET, and Main then omits the percentage.
                                inParams = wmiObject.GetMethodParameters("GetConversionStatus");
                                ManagementBaseObject outParams = wmiObject.InvokeMethod("GetConversionStatus", inParams, null);
                                uint encPercent;
                                bitlockerInfo.EncryptionPercentage = uint.TryParse(Extensions.ToSafeString(outParams["EncryptionPercentage"]), out encPercent) ? encPercent : NOT_SET;
                            }
                            catch (Exception ex)
                            {
                                Logger.Write("WARN", "Error getting Encryption Percentage: " + ex.Message);
                                bitlockerInfo.EncryptionPercentage = NOT_SET;
                            }

                            //Now get the Encryption method
                            try
                            {
                                uint encMethod;
                                // If the value does not parse, EncryptionMethod stays an empty
                                // string rather than getting the fallback label used in the
                                // default case.
                                if (uint.TryParse(Extensions.ToSafeString(wmiObject["EncryptionMethod"]), out encMethod))
                                {
                                    // Maps the numeric method code to a readable label. Any code
                                    // above 7 gets the default label.
                                    switch (encMethod)
                                    {
                                        case 0:
                                            bitlockerInfo.EncryptionMethod = "None";
                                            break;
                                        case 1:
                                            bitlockerInfo.EncryptionMethod = "AES 128 w/ diffuser";
                                            break;
                                        case 2:
                                            bitlockerInfo.EncryptionMethod = "AES 256 w/ diffuser";
                                            break;
                                        case 3:
                                            bitlockerInfo.EncryptionMethod = "AES 128";
                                            break;
                                        case 4:
                                            bitlockerInfo.EncryptionMethod = "AES 256";
                                            break;
                                        case 5:
                                            bitlockerInfo.EncryptionMethod = "Hardware Encryption";
                                            break;
                                        case 6:
                                            bitlockerInfo.EncryptionMethod = "XTS AES 128";
                                            break;
                                        case 7:
                                            bitlockerInfo.EncryptionMethod = "XTS AES 256";
                                            break;
                                        default:
                                            bitlockerInfo.EncryptionMethod = "Unkown";
                                            break;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Write("WARN", "Error getting Encryption Method: " + ex.Message);
                            }

                            //Now get the Key/Protector type
                            try
                            {
                                // Lists the volume's key protector IDs and asks for the type of
                                // only the first one. With an empty array, indexing [0] throws,
                                // and the catch sets KeyType to "Unknown".
                                ManagementBaseObject protectors = wmiObject.InvokeMethod("GetKeyProtectors", wmiObject.GetMethodParameters("GetKeyProtectors"), null);
                                string[] protectorIds = (string[])protectors["VolumeKeyProtectorID"];
                                inParams2 = wmiObject.GetMethodParameters("GetKeyProtectorType");
                                inParams2["VolumeKeyProtectorID"] = protectorIds[0];
                                ManagementBaseObject outParams2 = wmiObject.InvokeMethod("GetKeyProtectorType", inParams2, null);
                                uint keyProtector;
                                //Unfortunately, this method of the Win32_EncryptableVolume is not well documented.
                                //https://docs.microsoft.com/en-us/windows/desktop/SecProv/getkeyprotectortype-win32-encryptablevolume 
                                //Discovered the ranges of options available from this link: https://social.msdn.microsoft.com/Forums/expression/en-US/0c2216dc-5487-405c-b124-c5d8c9a1d9e0/the-missing-msdn-documentation-of-one-method-of-win32encryptablevolume-getkeyprotectortype-in-csharp?forum=winforms
                                //So 0 doesn't have a meaning apparaently, disregarding.
                                if (uint.TryParse(Extensions.ToSafeString(outParams2["KeyProtectorType"]), out keyProtector))
                                {
                                    switch (keyProtector)
                                    {
                                        case 0:
                                            Logger.Write("DEBUG", "Key Protector type was unknown, skipping");
                                            break;
                                        case 1:
                                            bitlockerInfo.KeyType = "Trusted Platform Module (TPM)";
                                            break;
                                        case 2:
                                            bitlockerInfo.KeyType = "External Key";
                                            break;
                                        case 3:
                                            bitlockerInfo.KeyType = "Numerical Password";
                                            break;
                                        case 4:
                                            bitlockerInfo.KeyType = "TPM and PIN";
                                            break;
                                        case 5:
                                            bitlockerInfo.KeyType = "TPM and Startup Key";
                                            break;
                                        case 6:
                                            bitlockerInfo.KeyType = "TPM, PIN, and Startup Key";
                                            break;
                                        case 7:
                                            bitlockerInfo.KeyType = "Public Key";
                                            break;
                                        case 8:
                                            bitlockerInfo.KeyType = "Passphrase";
                                            break;
                                        case 9:
                                            bitlockerInfo.KeyType = "TPM Certificate";
                                            break;
                                        case 10:
                                            bitlockerInfo.KeyType = "CryptoAPI Next Generation (CNG) Protector";
                                            break;
                                        default:
                                            Logger.Write("ERROR", "Unexpected KeyType: " + outParams2["KeyProtectorType"].ToString());
                                            break;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Write("WARN", "Unable to get Key type used for encryption: " + ex.Message);
                                bitlockerInfo.KeyType = "Unknown";
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write("ERROR", "Error populating wmiObject: " + ex.Message);
                    success = false;
                }
                return success;
            }
        }

        /// <summary>
        /// Every path, including the outer catch, ends at bitlocker.Exit. The exit code and summary
        /// last assigned before that call are the ones left on the plugin.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                // Systems that fail this check get exit code 25 and a fixed summary without any
                // WMI query.
                if (OS.IsWinVistaOrHigher())
                {
                    // Win32_EncryptableVolume lives in this security namespace rather than in
                    // root\cimv2 itself.
                    string wmiPath = @"\ROOT\CIMV2\Security\MicrosoftVolumeEncryption";
                    string query = "Select * From Win32_EncryptableVolume";
                    List<Drives> systemDrives = null;
                    bool drivesExist = false;
                    Logger.Write("DEBUG", "Testing WMI on Bitlocker plugin");
                    ManagementObjectCollection wmiObjects;
                    // TestWMI returns the query results through its out parameter. Main iterates
                    // that collection later, only when a drive list exists.
                    bitlocker.TestWMI(out wmiObjects, query, wmiPath, null);
                    try
                    {
                        // Reads the drive list that the volumes plugin saved as JSON. If
                        // deserialization yields null, reading Count throws, so a null list takes
                        // the same catch path as a missing or malformed setting.
                        systemDrives = JsonConvert.DeserializeObject<List<Drives>>(Settings.Load("volumes", "SystemDrives"));
                        int count = systemDrives.Count;
                        drivesExist = true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("WARN", "Unable to get list of System Drives. Normal if Volumes drive has yet to run. " + ex.Message);
                        drivesExist = false;
                    }
                    if (drivesExist)
                    {
                        Logger.Write("DEBUG", "Monitored Drives found, attempting to get WMI object");
                        StringBuilder sb = new StringBuilder();
                        // Holds last run's comma-separated list of encrypted monitored drives,
                        // such as "C:\,D:\". The membership checks below use substring Contains on
                        // this text.
                        string oldDrivesTracked = Settings.Load("bitlocker", "TrackedDrives").ToSafeString();
                        // Each volume is handled inside its own try, so one failing volume is
                        // logged and the rest are still processed.
                        foreach (ManagementObject wmi in wmiObjects)
                        {
                            try
                            {
                                BitlockerInfo bitlockerInfo;
                                if (BitlockerInfo.Populate(wmi, out bitlockerInfo))
                                {
                                    // A result of -1 means the drive is not in the saved list.
                                    // Drives that are absent or unmonitored get no metadata and
                                    // are not appended to sb, so they drop off the tracked list.
                                    int index = Drives.GetIndexForDrive(bitlockerInfo.Drive, systemDrives);
                                    if (index != -1 && systemDrives[index].Monitored)
                                    {
                                        Logger.Write("DEBUG", "Reading information on Bitlocker status of drive " + bitlockerInfo.Drive);
                                        // One array-typed entry per drive, named by its drive
                                        // string. The status values are added to it as children.
                                        Plugin.Metadata newMeta = new Plugin.Metadata()
                                        {
                                            name = bitlockerInfo.Drive,
                                            datatype = "array"
                                        };
                                        Plugin.Metadata encryptionStatus = new Plugin.Metadata()
                                        {
                                            name = @"encryption_status"
                                        };
                                        Plugin.Metadata lockStatus = new Plugin.Metadata()
                                        {
                                            name = @"lock_status"
                                        };

                                        // Turns the protection code into text. 1 and 2 both count
                                        // as encrypted, NOT_SET means Populate could not read the
                                        // code, and any other value is logged as unexpected.
                                        switch (bitlockerInfo.ProtectionStatus)
                                        {
                                            case 0:
                                                encryptionStatus.value = "Not Bitlocker Encrypted";
                                                break;
                                            case 1:
                                            case 2:
                                                encryptionStatus.value = "Encrypted";
                                                break;
                                            case BitlockerInfo.NOT_SET:
                                                encryptionStatus.value = "Unable to identify";
                                                break;
                                            default:
                                                encryptionStatus.value = "Unknown";
                                                Logger.Write("WARN", "Unexpected ProtectionStatus reached: " + bitlockerInfo.ProtectionStatus);
                                                break;
                                        }
                                        newMeta.children.Add(encryptionStatus);

                                        // Only encrypted drives get method, lock status and key
                                        // type children, and only they are added to the new
                                        // tracked list.
                                        if (bitlockerInfo.ProtectionStatus == 1 || bitlockerInfo.ProtectionStatus == 2)
                                        {
                                            Logger.Write("INFO", "Drive is bitlocker enabled");
                                            newMeta.AddChildren("encryption_method", bitlockerInfo.EncryptionMethod);


                                            // Status 1 is reported as not locked and raises exit
                                            // code 20 with an unlocked summary. A later drive, or
                                            // the new-drive check below, can overwrite both
                                            // values.
                                            if (bitlockerInfo.ProtectionStatus == 1)
                                            {
                                                lockStatus.value = "Not Locked";
                                                // The percentage is shown only when
                                                // GetConversionStatus gave a usable value, for
                                                // example "100%".
                                                if (bitlockerInfo.EncryptionPercentage != BitlockerInfo.NOT_SET)
                                                {
                                                    newMeta.AddChildren("encryption_percentage", bitlockerInfo.EncryptionPercentage + "%");
                                                }

                                                bitlocker.ExitCode = 20;
                                                bitlocker.Summary = bitlockerInfo.Drive + " drive is currently unlocked.";
                                            }
                                            else if (bitlockerInfo.ProtectionStatus == 2)
                                            {
                                                lockStatus.value = "Locked";
                                            }
                                            else
                                            {
                                                Logger.Write("WARN", "Could not find the lock status of Bitlocker drive");
                                            }
                                            newMeta.children.Add(lockStatus);

                                            newMeta.AddChildren("key_type", bitlockerInfo.KeyType);

                                            // Each encrypted drive is appended with a trailing
                                            // comma, which is stripped after the loop.
                                            sb.Append(bitlockerInfo.Drive);
                                            sb.Append(',');

                                            // An encrypted drive missing from last run's list sets
                                            // exit code 20 and replaces any unlocked summary just
                                            // written for the same drive.
                                            if (!oldDrivesTracked.Contains(bitlockerInfo.Drive))
                                            {
                                                bitlocker.ExitCode = 20;
                                                bitlocker.Summary = "New monitored drive is now bitlocker enabled: " + bitlockerInfo.Drive;
                                            }
                                        }
                                        else
                                        {
                                            Logger.Write("INFO", "Drive is not bitlocker enabled");
                                            // A drive that was encrypted last run but is not
                                            // encrypted now sets exit code 2. This also covers a
                                            // drive whose status could not be read, since NOT_SET
                                            // falls into this branch.
                                            if (oldDrivesTracked.Contains(bitlockerInfo.Drive))
                                            {
                                                bitlocker.ExitCode = 2;
                                                bitlocker.Summary = bitlockerInfo.Drive + " is no longer bitlocker enabled";
                                            }
                                        }
                                        // Added for every monitored drive that was populated,
                                        // whether or not it is encrypted.
                                        bitlocker.metadata.Add(newMeta);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Write("ERROR", "Error populating WMI Bitlocker object: " + ex.Message);
                            }
                        }
                        // Drops the final comma, so "C:\,D:\," becomes "C:\,D:\". When nothing was
                        // appended, the result is an empty string.
                        string trackedDrives = sb.Length > 0 ? (sb.ToString()).Substring(0, sb.Length - 1) : "";
                        Logger.Write("INFO", "Old drives: " + oldDrivesTracked);
                        // Saved even when empty, so the next run compares against exactly this
                        // run's encrypted drives.
                        Settings.Update("bitlocker", "TrackedDrives", trackedDrives);
                        // Changes emptySummary only when no monitored drive is currently
                        // encrypted.
                        if (string.IsNullOrWhiteSpace(trackedDrives))
                        {
                            bitlocker.emptySummary = "No bitlocker enabled drives found/being monitored";
                        }
                    }
                    else
                    {
                        // Without a readable drive list no volume is examined, and the tracked
                        // list is left as it was.
                        bitlocker.Summary = "No drives are being tracked. Nothing to report on";
                        bitlocker.ExitCode = 25;
                    }
                }
                else
                {
                    Logger.Write("INFO", "WMI Bitlocker reading not available on this system");
                    bitlocker.Summary = "WMI Bitlocker reading not available on this system";
                    bitlocker.ExitCode = 25;
                }
            }
            catch (Exception ex)
            {
                // Any exception not caught further down, including a null query result, is logged
                // here before Exit still runs.
                Logger.Write("ERROR", bitlocker.DefaultTraceback(ex));
            }
            bitlocker.Exit();
        }
    }
}
