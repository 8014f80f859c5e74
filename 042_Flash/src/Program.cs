/*
 * Looks up the installed Flash Player versions in the local-machine registry for three plugin
 * kinds (ActiveX, browser plugin and Pepper). Each key is read first through the default registry
 * view, then through the explicit 64-bit view if nothing was found. Every version found is
 * recorded as metadata and as an attribute on the shared Plugin object. A readable summary is
 * stored in emptySummary, and Exit is called last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PluginHelper;
using Microsoft.Win32;


namespace Flash
{
    class Program
    {
        /// <summary>
        /// Shared by Main for every result. The initial emptySummary is replaced on each path
        /// through Main, whether versions are found, none are found, or an exception is caught.
        /// </summary>
        static Plugin flash = new Plugin() { emptySummary = "No issues with Flash.", CheckErrors = false };

        static void Main(string[] args)
        {
            try
            {
                Logger.Write("DEBUG", "Flash plugin is checking registry for flash versions installed");

                RegistryKey lm = Registry.LocalMachine;
                // Registry.LocalMachine follows the process bitness, so a 32-bit process sees
                // redirected keys. This explicit 64-bit view lets the fallback reach keys the
                // first lookup may miss.
                RegistryKey reg64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                RegistryKey flashKey;

                string baseKey = @"SOFTWARE\Macromedia\";
                string ieKey = "FlashPlayerActiveX";
                string firefoxKey = "FlashPlayerPlugin";
                string chromeKey = "FlashPlayerPepper";

                string ieVer = "";
                string firefoxVer = "";
                string chromeVer = "";

                flashKey = lm.OpenSubKey(baseKey + ieKey);
                // The "" default makes a missing Version value come back as an empty string, which
                // the checks below treat as not installed.
                if (flashKey != null) ieVer = flashKey.GetValue("Version", "").ToSafeString();
                flashKey = lm.OpenSubKey(baseKey + firefoxKey);
                if (flashKey != null) firefoxVer =  flashKey.GetValue("Version", "").ToSafeString();
                flashKey = lm.OpenSubKey(baseKey + chromeKey);
                if (flashKey != null) chromeVer = flashKey.GetValue("Version", "").ToSafeString();

                // The 64-bit view is tried only when the first lookup gave null, empty or
                // whitespace, so a version found first is never overwritten.
                if (string.IsNullOrWhiteSpace(ieVer))
                {
                    flashKey = reg64.OpenSubKey(baseKey + ieKey);
                    if (flashKey != null) ieVer = flashKey.GetValue("Version", "").ToSafeString();
                }
                if (string.IsNullOrWhiteSpace(firefoxVer))
                { 
                    flashKey = reg64.OpenSubKey(baseKey + firefoxKey);
                    if (flashKey != null) firefoxVer = flashKey.GetValue("Version", "").ToSafeString();
                }
                if (string.IsNullOrWhiteSpace(chromeVer))
                {
                    flashKey = reg64.OpenSubKey(baseKey + chromeKey);
                    if (flashKey != null) chromeVer = flashKey.GetValue("Version", "").ToSafeString();
                }
                
                // A summary is built only when at least one version was found.
                if (!string.IsNullOrWhiteSpace(ieVer) || !string.IsNullOrWhiteSpace(firefoxVer) || !string.IsNullOrWhiteSpace(chromeVer))
                {
                    StringBuilder summary = new StringBuilder();

                    summary.Append("Flash installed for the following browsers:");

                    if (!string.IsNullOrWhiteSpace(ieVer))
                    {
                        flash.AddMetadata("ie_flash_version", ieVer);
                        flash.Attributes.Add("flash_version", ieVer);
                        summary.Append(" IE, ActiveX browsers,");
                    }
                    if (!string.IsNullOrWhiteSpace(firefoxVer))
                    {
                        flash.AddMetadata("firefox/other_flash_version", firefoxVer);
                        flash.Attributes.Add("flash_version_firefox", firefoxVer);
                        summary.Append(" Firefox,");
                    }
                    if (!string.IsNullOrWhiteSpace(chromeVer))
                    {
                        flash.AddMetadata("opera/chrome_flash_version", chromeVer);
                        flash.Attributes.Add("flash_version_chrome", chromeVer);
                        summary.Append(" Opera and Chrome.");
                    }
                    else
                    {
                        // The IE and Firefox parts end with a comma and the Chrome part ends with
                        // a period. Without Chrome, the trailing comma is dropped: with IE alone
                        // the summary reads "Flash installed for the following browsers: IE,
                        // ActiveX browsers".
                        summary.Remove(summary.Length - 1, 1);
                    }

                    flash.emptySummary = summary.ToString();
                }
                else
                {
                    flash.emptySummary = "No flash version detected";
                }
            }
            catch (Exception ex)
            {
                Logger.Write("ERROR", "Unexpected error when checking Flash versions. " + ex);
                // The exception text is appended to the summary, so it shows up in the result as
                // well as the log.
                flash.emptySummary = "No flash version detected. " + ex;
            }

            // Runs after both the try and the catch, so the result is reported even when the
            // registry lookup fails.
            flash.Exit();           
        }
    }
}
