using System;
using System.Security.Cryptography.X509Certificates;
using PluginHelper;

namespace Superfish
{
    internal class Program
    {
        static Plugin Superfish = new Plugin
        {
            emptySummary = "Superfish not found",
            ExitCode = 25,
            CheckErrors = false
        };

        
        private static void Main(string[] args)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(PluginHelper.Settings.Load("superfish", "foundBefore")))
                {
                    PluginHelper.Settings.Update("superfish", "foundBefore", "0");
                }

                if (PluginHelper.Settings.Load("superfish", "foundBefore") == "1")
                {
                    Superfish.ExitCode = (int)Plugin.ExitCodes.OK;
                    PluginHelper.Settings.Update("superfish", "foundBefore", "0");
                }

                var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                store.Open(OpenFlags.OpenExistingOnly);
                if (store.Certificates.Find(X509FindType.FindBySubjectName, "Superfish, Inc.", false).Count > 0)
                {
                    PluginHelper.Settings.Update("superfish", "foundBefore", "1");
                    Superfish.Summary = "Superfish certificate found";
                    Superfish.Summary = "https://www.us-cert.gov/ncas/alerts/TA15-051A";
                    Superfish.ExitCode = 2;
                }
                else
                {
                    PluginHelper.Settings.Update("superfish", "foundBefore", "0");
                }
                store.Close();
            }
            catch (Exception e)
            {
                Logger.Write("ERROR", $"Error checking for Superfish: {e.Message}");
            }

            
            Superfish.Exit();
        }
    }
}
