/*
 * Runs the external update.exe to check for and apply program updates, and separately refreshes
 * the custom plugins folder from a signed download. CheckAndUpdate records the check time, then
 * applies an update only when auto update is enabled and update.exe reports that one is available.
 * The plugin refresh is a chain of stages: Download, Verify, Unzip and Move. Each stage runs only
 * if the one before returned true and deletes the file it consumed. Paths are built from
 * Settings.WorkingDirectory when each class is first used.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Net;
using CalvoRia.Pgp;

namespace Watchman
{
    public static class Updates
    {
        public static string LOG_PATH = Settings.WorkingDirectory + @"\log\update.log";

        public static bool CheckAndUpdate()
        {
            // The check time is recorded before anything else, so it is written even when auto
            // update is off.
            Settings.Update("LastUpdateCheck", TimeStamp.UnixTimeStampUTC().ToString());
            //Check to make sure auto update is enabled
            if (Settings.Load("AutoUpdateEnabled", "") == "1"
                && Avaliable())
            {
                //Update is avaliable and start auto update is enabled
                Start();
                return true;
            }
            else
            {
                //Update not avaliable or auto update is disabled
                return false;
            }
        }

        private static bool Avaliable()
        {
            try
            {
                var handle = RunProcess("update.exe", "/quickcheck /justcheck /noerr");
                Logger.Write("DEBUG", "Checking for updates");
                // update.exe reports its result through the exit code: 0 means no update, 1 an
                // error and 2 an available update. Any other code falls through to false, like 0
                // and 1.
                switch (handle.ExitCode)
                {
                    case 0:
                        //None
                        Logger.Write("INFO", "No updates are found");
                        break;
                    case 1:
                        //Error
                        Logger.Write("ERROR", "Could not check for updates.");
                        break;
                    case 2:
                        //Avaliable
                        Logger.Write("DEBUG", "Update available.");
                        return true;
                }

            }
            catch (Exception e)
            {
                Logger.Write("ERROR", "Could not check for updates" + e.ToString());
            }
            return false;
        }

        private static void Start()
        {
            Logger.Write("INFO", "Starting update.");
            Settings.Update("LastUpdate", TimeStamp.UnixTimeStampUTC().ToString());
            // Deleting the previous log means the file passed to update.exe describes only this
            // run. Any running Control Panel process is killed before update.exe starts.
            if (File.Exists(LOG_PATH)) File.Delete(LOG_PATH);
            CloseControlPanel();
            RunProcess("update.exe", "/fromservice -logfile=\"" + LOG_PATH + "\"");
        }

        private static Process RunProcess(string uri, string args)
        {
            Process handle = new Process
            {
                StartInfo =
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    FileName = uri,
                    Arguments = args
                }
            };
            handle.Start();
            // Standard output is redirected, so it is read to the end before WaitForExit, because
            // waiting first can hang once the output buffer fills. The call blocks until the
            // process exits, and the output itself is discarded.
            handle.StandardOutput.ReadToEnd();
            handle.WaitForExit();
            return handle;
        }

        private static void CloseControlPanel()
        {
            try
            {
                // The try surrounds the whole loop, so the first process that cannot be read or
                // killed ends the scan and is logged. ProcessName is compared without an ".exe"
                // suffix.
                foreach (var process in Process.GetProcesses())
                {
                    if (process.ProcessName == "Control Panel")
                    {
                        process.Kill();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write("ERROR", "Unable to force close Control Panel. Error: " + e.Message);
            }
        }

        public static class Plugins
        {
            /// <summary>
            /// Like the path fields below, this is read once when Plugins is first used, so later
            /// settings changes are not picked up until the process restarts.
            /// </summary>
            private static string url = Settings.Load("CustomPluginsAddress", "https://downloads.example/SubscriberInstallers/");

            private static string newFolder = Settings.WorkingDirectory + "\\customplugins.new";
            private static string oldFolder = Settings.WorkingDirectory + "\\customplugins.old";
            private static string customPluginsFolder = Settings.WorkingDirectory + "\\customplugins";
            /// <summary>
            /// Verify reads the downloaded .gz.pgp file and writes its content to the .gz path.
            /// Unzip expands that file into customplugins.new. Move then swaps that folder into
            /// customplugins and keeps the current one as customplugins.old until the swap
            /// succeeds.
            /// </summary>
            private static string zipFile = Settings.WorkingDirectory + "\\.customplugins.gz";
            private static string encryptedzipFile = Settings.WorkingDirectory + "\\.customplugins.gz.pgp";
            private static string pgpFile = Settings.WorkingDirectory + "\\.pub.asc";

            public static bool UpdateNow()
            {
                // Short-circuit evaluation stops at the first stage that returns false, so later
                // stages do not run. A failed stage leaves the existing customplugins folder as it
                // was, except in the 404 case handled in Download.
                if (Download() && Verify() && Unzip() && Move())
                {
                    Logger.Write("INFO", "Custom plugins have been updated");
                    return true;
                }
                return false;
            }

            public static bool Download()
            {
                bool success = true;
                // BrandingDomain is used when it holds non-whitespace text; otherwise the
                // Subdomain setting is used.
                var subdomain = Settings.Load("BrandingDomain","");
                if (string.IsNullOrWhiteSpace(subdomain))
                    subdomain = Settings.Load("Subdomain", "");
                try
                {
                    var customPlugins = new WebClient();
                    customPlugins.DownloadFile(
                        Plugins.url + subdomain +"/customplugins.gz.enc",
                        Plugins.encryptedzipFile);
                }
                catch (Exception e)
                {
                    // A missing file is detected from the exception text. In that case the plugins
                    // folder is emptied by deleting and recreating it, and false is still returned
                    // so that UpdateNow stops.
                    if (e.Message.Contains("404"))
                    {
                        Logger.Write("INFO", "No custom plugins found");
                        //We must delete the folder if no custom plugins are found
                        //So no old custom plugins exist
                        if (Directory.Exists(customPluginsFolder))
                            Directory.Delete(customPluginsFolder, true);
                        Directory.CreateDirectory(customPluginsFolder);
                    }
                    else
                    {
                        Logger.Write("ERROR", "Could not download custom plugins: " + e.Message);
                    }
                    success = false;
                }
                return success;
            }

            public static bool Verify()
            {
                try
                {
                    var pgp = new PGPLib();
                    // The first path is the downloaded file and the second is the public key; the
                    // third is the file that Unzip later reads.
                    var verified = pgp.VerifyFile(
                        Plugins.encryptedzipFile,
                        Plugins.pgpFile,
                        Plugins.zipFile);

                    switch (verified)
                    {
                        // Only SignatureVerified returns true; the other listed results, and any
                        // result not listed, reach the return false below.
                        case var _ when verified == SignatureCheckResult.SignatureVerified:
                            Logger.Write("DEBUG", "Signature on customplugins is correct");
                            return true;

                        case var _ when verified == SignatureCheckResult.SignatureBroken:
                            Logger.Write("ERROR",
                                "Custom plugin signature of the message is either broken or forged");
                            break;

                        case var _ when verified == SignatureCheckResult.PublicKeyNotMatching:
                            Logger.Write("ERROR",
                                "The provided public key doesn't match the customplugins signature");
                            break;

                        case var _ when verified == SignatureCheckResult.NoSignatureFound:
                            Logger.Write("ERROR", "This customplugins file is not digitally signed");
                            break;
                    }
                    return false;
                }
                catch (Exception e)
                {
                    Logger.Write("ERROR", "Could not verify signature on customplugins.gz: " + e.Message);
                    return false;
                }
                finally
                {
                    //We should always delete the encrypted file, we don't care about it
                    File.Delete(Plugins.encryptedzipFile);
                }
            }

            public static bool Unzip()
            {
                try
                {
                    // customplugins.new is created if it is absent, so extraction always has a
                    // target folder.
                    if (!Directory.Exists(Plugins.newFolder))
                        Directory.CreateDirectory(Plugins.newFolder);
                    GZip.DecompressToDirectory(Plugins.zipFile, Plugins.newFolder);
                    return true;
                }
                catch (Exception e)
                {
                    Logger.Write("ERROR", "Could not decompress custom plugins: " + e.Message);
                    return false;
                }
                finally
                {
                    //Always delete the zip file
                    File.Delete(Plugins.zipFile);
                }
            }

            public static bool Move()
            {
                // Step one backs up the live folder. A leftover customplugins.old makes this move
                // fail, and the catch then deletes it along with the staged folder, so the next
                // run can start clean.
                try
                {
                    //Move old custom plugins
                    Directory.Move(Plugins.customPluginsFolder, Plugins.oldFolder);
                }
                catch (Exception e)
                {
                    //If we can't back up the custom plugins, do not update and delete staged update
                    if (Directory.Exists(Plugins.oldFolder))
                        Directory.Delete(Plugins.oldFolder, true);
                    if (Directory.Exists(Plugins.newFolder))
                        Directory.Delete(Plugins.newFolder, true);
                    Logger.Write("ERROR",
                        "Could not move existing plugins folder to backup folder customplugins.old: " + e.Message);
                    return false;
                }

                try
                {
                    //Move the new into place
                    Directory.Move(Plugins.newFolder, Plugins.customPluginsFolder);
                }
                catch (Exception e)
                {
                    Logger.Write("ERROR", "Could not move new folder to custom plugins folder: " + e.Message);
                    //If we can't move new custom plugins into place
                    //move the old ones back to attempt to restore functionality
                    Logger.Write("INFO", "Moving old custom plugins folder back into place due to new folder being unavailable");
                    // This restore is outside any try, so if it fails the exception propagates to
                    // the caller of Move and of UpdateNow.
                    Directory.Move(Plugins.oldFolder, Plugins.customPluginsFolder);
                    return false;
                }

                try
                {
                    //Delete old folder, not necessary to complete
                    Directory.Delete(Plugins.oldFolder, true);
                }
                catch (Exception e)
                {
                    Logger.Write("ERROR", "Could not remove old custom plugins folder: " + e.Message);
                    // The new plugins are already in place at this point, but a failed cleanup
                    // still makes Move return false.
                    return false;
                }

                //Final success
                return true;
            }
        }
    }
}
