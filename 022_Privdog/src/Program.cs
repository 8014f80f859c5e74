/*
 * Looks in the local machine's trusted root certificate store for a certificate whose subject name
 * matches the PrivDog inspector CA, and reports the result through the Plugin object's exit code
 * and summary. A stored "foundBefore" setting records whether the previous run found it, so a run
 * after a detection that now finds nothing exits with OK instead of the default code. Errors are
 * logged, and the plugin exits either way.
 */
using PluginHelper;
using System;
using System.Security.Cryptography.X509Certificates;

namespace Privdog
{
    class Program
    {
        /// <summary>
        /// This exit code of 25 stays in effect only when there is neither a current nor a previous
        /// detection.
        /// </summary>
        private static Plugin Privdog = new Plugin
        {
            emptySummary = "Privdog not found",
            CheckErrors = false,
            ExitCode = 25
        };

        static void Main(string[] args)
        {
            try
            {
                // Seeds a missing or blank setting with "0" so the comparison below always reads a
                // defined value.
                if (string.IsNullOrWhiteSpace(PluginHelper.Settings.Load("Privdog", "foundBefore")))
                {
                    PluginHelper.Settings.Update("Privdog", "foundBefore", "0");
                }
                if (PluginHelper.Settings.Load("Privdog", "foundBefore") == "1") 
                {
                    Privdog.ExitCode = (int)Plugin.ExitCodes.OK;
                    PluginHelper.Settings.Update("Privdog", "foundBefore", "0");
                }

                // check if the trusted certificate is on the local machine
                X509Store localTrustedCertificates = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                localTrustedCertificates.Open(OpenFlags.OpenExistingOnly);
                // With validOnly set to false, expired or otherwise invalid certificates also
                // match, and any single match counts as found.
                if (localTrustedCertificates.Certificates.Find(X509FindType.FindBySubjectName, "P" + "rivDog Secure Connection Inspector CA", false).Count > 0)
                {
                    PluginHelper.Settings.Update("Privdog", "foundBefore", "1");
                    Privdog.Summary = "Privdog found";
                    Privdog.Summary = "https://www.kb.cert.org/vuls/id/366544";
                    Privdog.ExitCode = 2;
                }
                else
                {
                    PluginHelper.Settings.Update("Privdog", "foundBefore", "0");
                }
                localTrustedCertificates.Close();
            }
            catch (Exception e)
            {
                PluginHelper.Logger.Write("ERROR", "Error checking for Privdog: " + e);
            }

            // This runs after the catch, so the plugin still exits after an error.
            Privdog.Exit();
        }
    }
}
