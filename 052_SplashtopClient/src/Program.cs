using System;
using PluginHelper;
using Microsoft.Win32;
using System.ServiceProcess;

/// <summary>
/// Plugin to check Splashtop remote desktop parameters to ensure that the parameters we want are set
/// As of 8/1/2017 these parameters are: Autostart enabled, password enabled, 2FA enabled
/// </summary>
namespace SplashtopClient
{
    class Program
    {
        //Create the plugin object and setup a default fallback
        static PluginHelper.Plugin splashtop = new PluginHelper.Plugin { emptySummary = "No issues found with Splashtop" };

        private static readonly string SERVICE_NAME = "SplashtopRemoteService";
        private static readonly string SERVICE_UPDATER_NAME = "SSUService";

        //Helper class to load the splashtop information
        private class SplashtopItem
        {
            // required for certain operations
            public enum PasswordReq
            {
                NoPass = 0,
                ReqWindowsLogin = 1, //requires uac login
                ReqSecurityCode = 4, //requires a randomly generated 6-digit code to connect
            }

            public Boolean AutoStart { get; set; }
            public String Teamname { get; set; }
            public String Owner { get; set; }
            public String UUID { get; set; }
            public String MACAddress { get; set; }
            public int RequirePassword { get; set; }
            public String Version { get; set; }

            /// <summary>
            /// Constructor
            /// </summary>
            public SplashtopItem()
            {
                // AutoStart defaults to true so no autostart warning is raised unless the registry
                // is actually read.
                this.AutoStart = true;
                this.Teamname = "";
                this.Owner = "";
                this.UUID = "";
                this.MACAddress = "";
                // -1 is outside the PasswordReq values and marks "no value read".
                this.RequirePassword = -1;
                this.Version = "";
            }

            /// <summary>
            /// Load splashtop setting from registry and populate the object fields
            /// <para></para>
            /// Post condition: Class and fields are populated, or return will be false
            /// </summary>
            /// <returns>True on success, false on error</returns>
            public bool FillItem()
            {
                const string SmprefKey = @"SOFTWARE\Splashtop Inc.\Splashtop Remote Server";

                //Open splashtop registry key
                var spkey = Registry.LocalMachine.OpenSubKey(SmprefKey);
                // Stays false when the key does not exist, which Main reports with exit code 25.
                bool results = false;

                try
                {
                    //Check to see if splashtop pref values exist
                    if (spkey != null)
                    {
                        // Success is set before any value is read, so a later exception is what
                        // turns this back to false through the catch block.
                        results = true; //if splashtop registry exists, return success
                        // A missing AutoStart value becomes whatever ToBool makes of the safe
                        // string, which replaces the constructor default of true.
                        this.AutoStart       = spkey.GetValue("AutoStart")           .ToSafeString().ToBool();
                        this.Owner           = spkey.GetValue("CSRSOwner")           .ToSafeString();
                        this.Teamname        = spkey.GetValue("CSRSTeamName")        .ToSafeString();
                        this.UUID            = spkey.GetValue("SUUID")               .ToSafeString();
                        int val;
                        // TryParse leaves RequirePassword at -1 when the value is absent or not
                        // numeric, which the switch in Main treats as "not found".
                        if (int.TryParse(spkey.GetValue("ReqPassword").ToSafeString(), out val))
                        {
                            this.RequirePassword = val;
                        }
                        this.Version         = spkey.GetValue("Version")             .ToSafeString();
                        this.MACAddress      = spkey.GetValue("NetworkMacAddr")      .ToSafeString();

                        // An empty or whitespace-only MAC falls back to the active address, with
                        // colons stripped so both sources share one format.
                        if (string.IsNullOrWhiteSpace(this.MACAddress))
                        {
                            Logger.Write("WARN", "Not able to get network MAC address from registry. Using attribute MAC");
                            this.MACAddress = Attributes.GetActiveAddress().Replace(":", "");

                            Logger.Write("DEBUG", "Found: " + this.MACAddress);
                        }
                    }

                }
                catch (Exception ex)
                {
                    Logger.Write("ERROR", "Unexpected error while trying to get splashtop info: " + ex.Message);
                    results = false;
                }

                return results;
            }
        }

        /// <summary>
        /// Main method
        /// </summary>
        /// <param name="args">Array of command line arguments passed by DTX</param>
        static void Main(string[] args)
        {
            //Check to make sure that splashtop service is installed

            try
            {
                ServiceControllerStatus? serviceStatus = Common.GetServiceInfo(SERVICE_NAME);
                // A null status means the service is not installed; any status, including stopped,
                // counts as present.
                if (serviceStatus.HasValue) {
                    Logger.Write("DEBUG", "Splashtop service was found. Reporting");

                    //Check to see if updater is installed and running
                    serviceStatus = Common.GetServiceInfo(SERVICE_UPDATER_NAME);
                    // A missing updater is only logged and does not change the exit code.
                    if (serviceStatus.HasValue)
                    {
                        ServiceControllerStatus updaterStatus = serviceStatus.Value;
                        if (updaterStatus == ServiceControllerStatus.Stopped || updaterStatus == ServiceControllerStatus.Paused)
                        {
                            // A stopped or paused updater sets exit code 20, but later steps may
                            // overwrite Summary and ExitCode; only the last condition set
                            // survives.
                            splashtop.ExitCode = 20;
                            splashtop.Summary = "Splashtop Update service is currently not running";
                        }
                        else
                        {
                            Logger.Write("DEBUG", "Update service was found and is running without issue");
                        }
                    }
                    else
                    {
                        Logger.Write("WARN", "Update service was not found on system");
                    }

                    //Load registry items and report on values
                    SplashtopItem item = new SplashtopItem();

                    ////Load instance object and fill field values
                    if (item.FillItem())
                    {
                        //Output relevant splashtop pref items

                        splashtop.AddMetadata("version", "v" + item.Version);
                        splashtop.AddMetadata("team_name", item.Teamname);
                        splashtop.AddMetadata("owner", item.Owner);
                        // Identifiers are added with visible set to false, unlike the AddMetadata
                        // entries above.
                        splashtop.metadata.Add(new Plugin.Metadata { name = "uuid", identifier = "splashtop_uuid", value = item.UUID, visible = false });
                        splashtop.metadata.Add(new Plugin.Metadata { name = "mac_address", identifier = "splashtop_mac", value = item.MACAddress, visible = false });

                        //Convert numeric value to human readable version
                        string pstring = "";
                        // The -1 case is the constructor default, reached when ReqPassword is
                        // missing or not an integer; values other than 0, 1 and 4 are logged and
                        // reported as an empty string.
                        switch (item.RequirePassword)
                        {
                            //No RequirePassword value exists in registry, nothing to report
                            case -1: Logger.Write("DEBUG", "Didn't find RequirePassword value, skipping adding metadata"); break;
                            case (int)SplashtopItem.PasswordReq.NoPass: pstring = "No password required"; break;
                            case (int)SplashtopItem.PasswordReq.ReqWindowsLogin: pstring = "Requires Windows Authentication"; break;
                            case (int)SplashtopItem.PasswordReq.ReqSecurityCode: pstring = "Requires additional security code"; break; //Most secure
                            //For debugging purposes, this should never happen
                            default: Logger.Write("DEBUG", "Found unexpected Require Password value: " + item.RequirePassword); break;
                        }
                        // Added even when pstring is still empty, so the -1 and unexpected cases
                        // still produce a require_password entry with no text.
                        splashtop.AddMetadata("require_password", pstring);

                        //If autostart is disabled, report it
                        if (!item.AutoStart)
                        {
                            // This overwrites any updater warning set earlier, so when both
                            // autostart is off and the updater is stopped, only the autostart
                            // message is reported.
                            splashtop.ExitCode = 20;
                            splashtop.Summary = "Splashtop is not set to autostart";
                        }
                    }
                    else
                    {
                        Logger.Write("DEBUG", "Unable to get splashtop information");
                        splashtop.Summary = "Unable to get splashtop information";
                        // Exit code 25 is also used when the service is missing, so both cases
                        // share one outcome.
                        splashtop.ExitCode = 25;
                    }

                }
                else
                {
                    Logger.Write("DEBUG", "Splashtop was not found on this system");
                    splashtop.Summary = "Splashtop was not found on this system";
                    splashtop.ExitCode = 25; //Not found splashtop, report nothing (fail silently) 
                }

            }
            catch (Exception ex)
            {
                // An exception here leaves whatever summary and exit code were set before it, so
                // the plugin still exits through splashtop.Exit below.
                Logger.Write("ERROR", splashtop.DefaultTraceback(ex));
            }

            //Output information to DattoRMM
            splashtop.Exit();
        }
    }
}
