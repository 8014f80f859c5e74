/*
 * Entry point of a plugin that turns each identity from Identity.All into a Metadata entry with
 * drive type, sync flag, folder, readable size and, when known, next sync time. Each folder is
 * also scanned for names with sync-blocking characters, which sets a warning summary and exit
 * code. Exit runs at the end even after an exception.
 */
using Microsoft.Win32;
using PluginHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using static PluginHelper.Plugin;

namespace OneDrive
{
    class Program
    {
        /// <summary>
        /// Single plugin instance collecting metadata, summary and exit code for the whole run,
        /// finished by Exit in Main.
        /// </summary>
        static Plugin OneDrive = new Plugin { emptySummary = "All OneDrive users have sync'd recently", CheckErrors = false };
        static void Main(string[] args)
        {
            try
            {
                Logger.Write("DEBUG", "Gathering OneDrive users");
                List<Identity> users = Identity.All();
                if (users.Count > 0)
                {
                    foreach (Identity identity in users)
                    {
                        Metadata metadata = new Metadata
                        {
                            name = identity.DisplayName
                        };
                        metadata.AddChildren("drive_type", identity.Business ? "Business" : "Personal", "", false);
                        metadata.AddChildren("synced_once", identity.SyncedOnce, "", false);
                        metadata.AddChildren("directory", identity.DirectoryPath, "", false);
                        metadata.AddChildren("directory_size", SizeConvertion.ReadableSize(identity.DirectorySize, true), "", false);
                        // next_auto_sync is added only when synced once and a time is known;
                        // LastUpdate is only logged, never reported.
                        if (identity.SyncedOnce)
                        {
                            if (identity.NextAutoSync != DateTime.MinValue)
                            {
                                metadata.AddChildren("next_auto_sync", identity.NextAutoSync.ToStandardString(), "", false);
                            }
                            Logger.Write("DEBUG", "Last upate for " + identity.DisplayName + ": " + "" + identity.LastUpdate.ToStandardString());
                        }

                        if (!string.IsNullOrWhiteSpace(identity.DirectoryPath))
                        {
                            // A fresh list per identity, so the cap of ten applies to each account
                            // separately.
                            var illegalFiles = new List<string>();                            
                            Identity.GetFilesWithIllegalChars(identity.DirectoryPath, ref illegalFiles);
                            if (illegalFiles.Count > 0)
                            {
                                metadata.AddChildren("files_with_sync_blocking_characters", illegalFiles.ToMetadataList(), "string", true);
                                OneDrive.Summary = "Found folders/files containing characters that might prevent OneDrive from syncing correctly";
                                // Any single identity with offending names sets this; later
                                // identities never reset it.
                                OneDrive.ExitCode = 20;
                            }
                        }
                        
                        
                    
                    // Every identity is added, whether or not offending names were found.
                    OneDrive.metadata.Add(metadata);
                    }
                }
                else
                {
                    // Used only when Identity.All returns an empty list from all three sources.
                    OneDrive.ExitCode = 25;
                    OneDrive.Summary = "No OneDrive for Business users found";
                }

            }
            catch (Exception ex)
            {
                // An exception here ends the loop early; metadata already added is kept and Exit
                // still runs.
                Logger.Write("ERROR", "Could not read Registry.Users. " + ex);
            }
            OneDrive.Exit();
        }
    }
}
