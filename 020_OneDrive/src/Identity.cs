/*
 * Collects OneDrive accounts for every user hive under HKEY_USERS by reading three registry areas
 * per user: the Office 15.0 identities, the OneDrive\Accounts subkeys and the SkyDrive key for a
 * personal account. Each match becomes an Identity with a display name, last update, sync flag,
 * folder path and the byte total of that folder tree. SearchSubKeys supplies the Office identity
 * names, and CalculateDirectorySize recursively sums file lengths. GetFilesWithIllegalChars walks
 * a folder separately, collecting paths whose names hold a listed character. Failures are logged
 * and skipped at user, identity and folder level, so one bad entry does not stop the others.
 */
using Microsoft.Win32;
using PluginHelper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OneDrive
{
    internal class Identity
    {
        /// <summary>
        /// A file or folder name is reported if it contains any one of these as a substring.
        /// </summary>
        private static readonly string[] ILLEGAL_CHARS = new string[] {"~", "#", "%", "&", "{", "}" };
        /// <summary>
        /// Upper bound on the paths GetFilesWithIllegalChars puts into one list; once reached,
        /// nothing more is added.
        /// </summary>
        private static int MAX_REPORTED_FILES = 10;
        public DateTime LastUpdate;
        /// <summary>
        /// MinValue means no next sync time is known, and Program then omits next_auto_sync; only
        /// the OneDrive\Accounts branch sets it.
        /// </summary>
        public DateTime NextAutoSync = DateTime.MinValue;
        public bool SyncedOnce;
        public string DisplayName;
        public string DirectoryPath;
        public long DirectorySize;
        /// <summary>
        /// Set to true for Office identities and OneDrive\Accounts entries; stays false only for
        /// the SkyDrive personal entry.
        /// </summary>
        public bool Business;

        /// <summary>
        /// Opens HKEY_USERS in the 64-bit view and, for each user subkey with Software\Microsoft,
        /// tries all three sources independently, so one user can yield several identities. Returns
        /// an empty list when nothing matches.
        /// </summary>
        public static List<Identity> All()
        {
            List<Identity> identities = new List<Identity>();
            RegistryKey usersRegistry = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
            foreach (string user in usersRegistry.GetSubKeyNames())
            {
                try {
                    // When Software\Microsoft is absent the result is null and the user is skipped
                    // silently; an exception here goes to the outer catch instead.
                    RegistryKey userRegistry = usersRegistry.OpenSubKey($@"{user}\Software\Microsoft");
                    
                    if (userRegistry != null)
                    {
                        RegistryKey identitiesKey       = userRegistry.OpenSubKey(@"Office\15.0\Common\Identity\Identities");
                        RegistryKey onedriveVersionKey  = userRegistry.OpenSubKey(@"OneDrive\Accounts");                        
                        RegistryKey personalOnedriveKey = userRegistry.OpenSubKey(@"Windows\CurrentVersion\SkyDrive");
                        if (identitiesKey != null)
                        {
                            // Maps each identity subkey name to its FriendlyName value; subkeys
                            // without that value are left out.
                            Dictionary<string, string> resultGuids = SearchSubKeys(identitiesKey, "FriendlyName");
                            Logger.Write("DEBUG", $"Reading Identities from {identitiesKey.Name.ToSafeString()}");
                            if (resultGuids.Count > 0)
                            {
                                Logger.Write("DEBUG", "Found identities, starting additional information gathering");
                                foreach (KeyValuePair<string, string> resultGuid in resultGuids)
                                {
                                    try
                                    {
                                        Identity newIdentity = new Identity
                                        {
                                            DisplayName = resultGuid.Value,
                                            Business = true
                                        };

                                        Logger.Write("INFO", "Found a OneDrive profile for " + newIdentity.DisplayName);
                                        // If this subkey cannot be opened, the identity is dropped
                                        // without an error log.
                                        RegistryKey guidKey = identitiesKey.OpenSubKey(resultGuid.Key);
                                        
                                        if (guidKey != null)
                                        {
                                            try
                                            {
                                                string regOfficePath = @"Office\15.0\Common\Internet";
                                                // This folder is looked up per user rather than
                                                // per identity, so every Office identity of a user
                                                // gets the same folders and size.
                                                var officeKey = userRegistry.OpenSubKey(regOfficePath);
                                                if (officeKey != null)
                                                {
                                                    // A null value makes the foreach throw and a
                                                    // non-array value makes the cast throw; both land in
                                                    // the catch below, leaving size 0 and no path, but
                                                    // the identity is still added.
                                                    string[] directoryStrings = (string[])officeKey.GetValue("LocalSyncClientDiskLocation");                                                    
                                                    newIdentity.DirectorySize = 0;
                                                    foreach (string directoryString in directoryStrings)
                                                    {
                                                        Logger.Write("DEBUG", $"Calculating size of {directoryString} from {regOfficePath}");
                                                        DirectoryInfo directory = new DirectoryInfo(directoryString);
                                                        // Overwritten on each pass, so the path ends as the
                                                        // last location while the size sums all of them,
                                                        // e.g. locations of 3 MB and 5 MB give the second
                                                        // path and 8 MB.
                                                        newIdentity.DirectoryPath = directory.FullName;
                                                        newIdentity.DirectorySize += CalculateDirectorySize(directory, true);
                                                    }
                                                }
                                                else
                                                    Logger.Write("WARN", "Expected registry path not found. Skipping calculating directory size");
                                            }
                                            catch (Exception e)
                                            {
                                                Logger.Write("ERROR", "Could not calculate directory size for OneDrive user " + e);
                                            }

                                            Logger.Write("DEBUG", "Last update time: " + guidKey.GetValue("LastUpdate").ToSafeString());
                                            // If parsing fails the exception reaches the outer
                                            // catch and the identity is dropped, even though its
                                            // size was already computed.
                                            newIdentity.LastUpdate = DateTime.Parse(guidKey.GetValue("LastUpdate").ToSafeString());
                                            string sync = guidKey.GetValue("OnceSucceeded").ToSafeString();
                                            // Only the exact string "1" counts as synced.
                                            newIdentity.SyncedOnce = sync == "1";
                                            identities.Add(newIdentity);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Write("ERROR", $"Problem gathering onedrive information for {resultGuid.Value}: {ex}");
                                    }
                                }
                            }
                        }
                        if (onedriveVersionKey != null)
                        {
                            Logger.Write("DEBUG", "Found OneDrive key. Looking for useful information");
                            string[] subKeyNames = onedriveVersionKey.GetSubKeyNames();
                            foreach (string subKeyName in subKeyNames)
                            {
                                RegistryKey subKey = onedriveVersionKey.OpenSubKey(subKeyName);
                                if (subKey != null)
                                {
                                    var dsplyName = subKey.GetValue("DisplayName").ToSafeString();
                                    // This if governs the whole try block, so subkeys without a
                                    // non-blank DisplayName are skipped.
                                    if (!string.IsNullOrWhiteSpace(dsplyName))
                                    try {
                                        Logger.Write("INFO", $"Found a OneDrive profile for {dsplyName}");
                                        Identity newIdentity = new Identity {
                                            DisplayName = dsplyName,
                                            Business = true
                                        };


                                        // Read from the parent Accounts key, not from the account
                                        // subkey, so all accounts of one user get the same
                                        // LastUpdate.
                                        newIdentity.LastUpdate = TimeStamp.UnixTimeStampToDateTime(onedriveVersionKey.GetValue("LastUpdate").ToSafeString());
                                        newIdentity.SyncedOnce = subKey.GetValue("FirstRun").ToSafeString().ToBool();
                                        newIdentity.NextAutoSync = TimeStamp.UnixTimeStampToDateTime(subKey.GetValue("NextOneRmUpdateTime").ToSafeString());

                                        string userPath = subKey.GetValue("UserFolder").ToSafeString();                                       
                                        // A missing or nonexistent folder leaves path null and
                                        // size 0 but still adds the identity; an exception while
                                        // sizing drops it through the catch.
                                        if (!string.IsNullOrWhiteSpace(userPath) && Directory.Exists(userPath))
                                        {                                            
                                            newIdentity.DirectoryPath = userPath;                                           
                                            newIdentity.DirectorySize = CalculateDirectorySize(new DirectoryInfo(userPath), true);
                                        }
                                        identities.Add(newIdentity);
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Write("ERROR", "Found OneDrive profile but ran into unexpected error: " + ex.Message);
                                    }                                   
                                }
                            }
                        }

                        if (personalOnedriveKey != null)
                        {
                            try
                            {
                                // Resolves the hive's subkey name to an account name; names
                                // containing NT AUTHORITY are not reported.
                                var name = WindowsName.GetName(user);
                                if (!name.ContainsIgnoreCase("NT AUTHORITY"))
                                {
                                    Logger.Write("INFO", $"Found a personal OneDrive profile for {name}");
                                    Identity newIdentity = new Identity {
                                        DisplayName = name
                                    };

                                    //No last-update value in the registry...
                                    newIdentity.LastUpdate = DateTime.Now;

                                    // FirstRun from the SkyDrive key, converted with ToBool, is
                                    // used as the synced flag.
                                    newIdentity.SyncedOnce = personalOnedriveKey.GetValue("FirstRun").ToSafeString().ToBool();
                                    
                                    string userPath = personalOnedriveKey.GetValue("UserFolder").ToSafeString();                                    
                                    if (!string.IsNullOrWhiteSpace(userPath) && Directory.Exists(userPath))
                                    {                                        
                                        newIdentity.DirectoryPath = userPath;
                                        
                                        newIdentity.DirectorySize = CalculateDirectorySize(new DirectoryInfo(userPath), true);
                                    }
                                    identities.Add(newIdentity);
                                }
                            }
                            catch (Exception ex) {
                                Logger.Write("ERROR", "Found OneDrive personal profile but ran into unexpected error: " + ex.Message);
                            }
                            
                        }
                    }
                }
                catch
                {
                    // Any exception not caught deeper for this user ends up here and is logged
                    // only at DEBUG level.
                    Logger.Write("DEBUG", "No OneDrive identities found for " + user);
                }
            }
            return identities;
        }
        /// <summary>
        /// For each direct subkey of root, looks for a value whose name equals searchKey
        /// (case-sensitive ==) and maps the subkey name to that value as a string. A subkey that
        /// fails to open or read is logged and skipped, so the result holds only the readable
        /// matches.
        /// </summary>
        public static Dictionary<string, string> SearchSubKeys(RegistryKey root, string searchKey)
        {
            Dictionary<string, string> resultGuids = new Dictionary<string, string>();
            string[] subKeyNames = root.GetSubKeyNames();
            foreach (string subKeyName in subKeyNames)
            {
                try
                {
                    // Each subkey handle is disposed after its values are read.
                    using (var subkey = root.OpenSubKey(subKeyName))
                    {
                        string[] valueNames = subkey.GetValueNames();
                        foreach (string valueName in valueNames)
                        {
                            
                            if (valueName == searchKey)
                            {
                                Logger.Write("DEBUG", $"Adding value " + valueName);
                                resultGuids.Add(subKeyName, subkey.GetValue(valueName).ToSafeString());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write("ERROR", "Could not search key " + ex);
                }
            }
            Logger.Write("INFO", $"Ended search for {searchKey} in {root.Name.ToSafeString()} with {resultGuids.Count} results");
            return resultGuids;
        }

        /// <summary>
        /// Returns the total file length in bytes, e.g. a 100-byte file plus a subfolder with a
        /// 50-byte file gives 150. There is no try, so any access or IO error propagates to the
        /// caller, which then zeroes the size or drops the identity.
        /// </summary>
        private static long CalculateDirectorySize(DirectoryInfo directory, bool includeSubdirectories)
        {
            long dirSize = 0;
            foreach (FileInfo fileInfo in directory.GetFiles())
                dirSize += fileInfo.Length;
            if (includeSubdirectories)
            {
                foreach (DirectoryInfo subdirInfo in directory.GetDirectories())
                    dirSize += CalculateDirectorySize(subdirInfo, true);
            }
                
            return dirSize;
        }

        /// <summary>
        /// Depth-first walk that checks the folder's own name, then its files, then recurses into
        /// each subfolder, adding full paths to the shared ref list. Each recursive call catches
        /// its own errors, so an unreadable folder ends only its own branch and siblings continue.
        /// </summary>
        public static void GetFilesWithIllegalChars(string directory, ref List<string> illegalList)
        {
            try
            {
                
                // Checked on entry, so once the cap is reached every further call returns at once.
                if (illegalList.Count < MAX_REPORTED_FILES)
                {
                    DirectoryInfo dir = new DirectoryInfo(directory);
                    if (ILLEGAL_CHARS.Any(e => dir.Name.Contains(e)))
                    {
                        illegalList.Add(dir.FullName);
                    }

                    FileInfo[] files = dir.GetFiles();
                    foreach(FileInfo fi in files)
                    {
                        // The count is rechecked per file, so the list never exceeds the cap: with
                        // nine entries and three offending files only the first is added.
                        if (illegalList.Count < MAX_REPORTED_FILES && ILLEGAL_CHARS.Any(e => fi.Name.Contains(e)))
                        {
                            illegalList.Add(fi.FullName);
                        }
                    }

                    DirectoryInfo[] directories = dir.GetDirectories();
                    foreach (DirectoryInfo d in directories)
                    {
                        GetFilesWithIllegalChars(d.FullName, ref illegalList);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write("WARN", "Unexpected error while trying to read directory names when getting illegal characters: " + ex.Message);
            }
        }
    }
}
