/*
 * Checks whether a Hyper-V WMI namespace exists and reports the outcome through a PluginHelper
 * plugin. Main calls TestInstallation, which lists the namespaces under root, goes into each one
 * whose name contains "virtualization", and looks there for a child namespace whose name contains
 * "v2". When none is found, Main sets a not-found summary and exit code 25. An exception that
 * reaches Main sets the Critical code instead, and Exit runs on every path once the summary and
 * code are settled.
 */
using System;
using System.Management;
using PluginHelper;
using Logger = PluginHelper.Logger;

namespace HyperV
{
    class Program
    {
        static void Main(string[] args)
        {
            // Summary is assigned only on the not-found and error paths below.
            var plugin = new PluginHelper.Plugin
            {
                emptySummary = "No issues detected with Hyper-V"
            };

            Logger.Write("WARN", "Testing Hyper-V WMI and installation");
            try
            {
                if (!TestInstallation())
                {
                    Logger.Write("DEBUG", "HyperV not found. Exiting Hidden (25).");

                    plugin.Summary = "No Hyper-V installations found";
                    plugin.ExitCode = 25;
                }
            }
            catch (Exception ex)
            {
                Logger.Write("ERROR", "Unexpected error encountered. " + ex);
                plugin.Summary = "Unexpected error encountered. " + ex;
                plugin.ExitCode = (int)PluginHelper.Plugin.ExitCodes.Critical;
            }
            plugin.Exit();
        }

        static bool TestInstallation()
        {
            var bReturn = false;
            try
            {
                Logger.Write("DEBUG", "Testing installation");

                // Instances of __namespace in a scope are its child namespaces, and their Name
                // holds the bare name that is joined to ROOT\ further down.
                var hypervMgmtScope = new ManagementScope("root");
                var hypervMgmtPath = new ManagementPath("__namespace");
                var hypervMgmtClass = new ManagementClass(hypervMgmtScope, hypervMgmtPath, null);
                var hypervMgmtCollection = hypervMgmtClass.GetInstances();

                if (hypervMgmtCollection.Count > 0)
                {
                    foreach (ManagementObject mgmtObj in hypervMgmtCollection)
                    {
                        // The match is case-insensitive and by substring, so any root namespace
                        // containing the word is searched.
                        if (mgmtObj["Name"].ToSafeString().ContainsIgnoreCase("virtualization"))
                        {
                            Logger.Write("DEBUG", "Found virtualization namespace, checking for v2");
                            var hypervMgmtScopeVirt = new ManagementScope("ROOT\\" + mgmtObj["Name"]);
                            var hypervMgmtPathVirt = new ManagementPath("__namespace");
                            var hypervMgmtClassVirt = new ManagementClass(hypervMgmtScopeVirt, hypervMgmtPathVirt, null);

                            var hypervMgmtCollectionVirt = hypervMgmtClassVirt.GetInstances();
                            foreach (var mgmtObjVirt in hypervMgmtCollectionVirt)
                            {
                                if (((ManagementObject)mgmtObjVirt)["Name"].ToSafeString().ContainsIgnoreCase("v2"))
                                {
                                    Logger.Write("DEBUG", "Confirmed existance of namespace path.");
                                    // The loops do not stop at the first match, so later matches
                                    // only set the flag again.
                                    bReturn = true;
                                }
                                    
                            }
                        }
                        
                    }
                }
            }
            catch(Exception ex)
            {
                // A WMI failure is logged here and returns false, so Main exits with 25 rather
                // than Critical.
                Logger.Write("ERROR", "Error while trying to find if Hyper-V was installed. " + ex.Message);
            }
            
            return bReturn;
        }

        
    }
}
