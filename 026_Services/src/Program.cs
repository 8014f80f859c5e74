/*
 * Checks a saved list of Windows services and reports those that are stopped, paused or gone. Main
 * first runs the WMI query for every service's name and start mode, then reads the list from
 * settings as JSON. For each entry marked Monitor, it fills in the display name and status from
 * ServiceController and the start mode from the matching WMI row. It then builds a metadata record
 * and sets the plugin's summary and exit code. The list, with each entry's Reported flag, is
 * written back at the end, so a critical stopped service is reported as new only once until it is
 * seen running again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using PluginHelper;
using Newtonsoft.Json;
using System.Management;

namespace Services
{
    class Program
    {
        /// <summary>
        /// Shared plugin state: the summary, exit code and metadata set in Main are held here until
        /// Exit is called at the end.
        /// </summary>
        static Plugin services = new Plugin()
            {emptySummary = "No issues found with monitored services"};
        static string WMI_String = "SELECT Name, StartMode FROM Win32_Service";

        static void Main(string[] args)
        {
            try
            {
                Logger.Write("INFO", "Testing WMI before starting services plugin");
                ManagementObjectCollection wmi;
                // The collection returned here is enumerated again for each monitored service
                // rather than queried anew.
                services.TestWMI(out wmi, WMI_String);

                Logger.Write("DEBUG", "Passed WMI test. Gathering list of monitored services");
                List<PluginHelper.Services> list;
                try
                {
                    list = JsonConvert.DeserializeObject<List<PluginHelper.Services>>(Settings.Load("services", "services"));
                    // Indexing the first element throws on a null or empty list, so both cases
                    // fall into the catch and end up as an empty list.
                    var junk = list[0];
                }
                catch (Exception ex) //Start from an empty list so it can still be saved back; with no services nothing is reported
                {
                    Logger.Write("WARN", "No service found. This is normal if no service has yet been selected for monitoring from Control Panel. Error: " + ex.Message);
                    list = new List<PluginHelper.Services>();
                }
               
                if (list.Count > 0)
                {
                    foreach (PluginHelper.Services monitoredService in list)
                    {
                        Logger.Write("DEBUG", "Found the following service: " + monitoredService.Name);
                        if (monitoredService.Monitor)
                        { 
                            bool notFound = false;
                            try //Check if service exists, then fill out remaining details
                            {
                                Logger.Write("DEBUG", "Finding current status of dynamic parts of service");
                                // If the service does not exist, reading DisplayName throws, so
                                // DisplayName, Status and Startup keep the values deserialized
                                // from the JSON.
                                ServiceController srvc = new ServiceController(monitoredService.Name);
                                monitoredService.DisplayName = srvc.DisplayName;
                                monitoredService.Status = srvc.Status;
                                foreach (ManagementObject service in wmi)
                                {
                                    // Only the row whose Name is this service's (case ignored, as
                                    // Windows does) sets Startup; a null or blank StartMode gives
                                    // "No longer exists".
                                    if (!string.Equals(service["Name"] as string, monitoredService.Name, StringComparison.OrdinalIgnoreCase)) continue;
                                    monitoredService.Startup = !string.IsNullOrWhiteSpace((service["StartMode"] ?? string.Empty).ToString()) ? service["StartMode"].ToString() : "No longer exists";
                                }
                            }
                            catch (Exception ex)
                            {
                                // Only an exception whose upper-cased message contains this phrase
                                // marks the service as missing; any other failure is logged as an
                                // error and the service is still reported with whatever values it
                                // holds.
                                if (ex.Message.ToUpper().Contains("WAS NOT FOUND ON COMPUTER")) notFound = true; //Allow proper catch if service was deleted
                                Logger.Write(notFound ? "WARN" : "ERROR", "Error occured while looking for service '" + monitoredService.Name + "': " + ex.Message);

                            }
                            Logger.Write("DEBUG", "Creating metadata for service");
                            Plugin.Metadata Monitoring = new Plugin.Metadata() {datatype = "array"};

                            // With a display name, the record is titled by it and the service name
                            // goes in a child; e.g. Name "Spooler" with display "Print Spooler"
                            // gives name "Print Spooler" plus service_object_name "Spooler".
                            if (!string.IsNullOrWhiteSpace(monitoredService.DisplayName))
                            {
                                Monitoring.name = monitoredService.DisplayName;
                                Monitoring.AddChildren("service_object_name", monitoredService.Name);
                            }
                            else Monitoring.name = monitoredService.Name;

                            Monitoring.AddChildren("startup_type", monitoredService.Startup);
                            if (monitoredService.Status != null)
                            {
                                Monitoring.AddChildren("current_status", monitoredService.Status.ToString());

                                switch (monitoredService.Status)
                                {
                                    case ServiceControllerStatus.Stopped:
                                    case ServiceControllerStatus.StopPending:
                                    case ServiceControllerStatus.Paused:
                                    case ServiceControllerStatus.PausePending:
                                    {
                                        services.Summary = Monitoring.name + " is currently not running";
                                        // A critical service gets exit code 200 only the first
                                        // time it is seen stopped; Reported is then set and saved,
                                        // so later runs give 20 until a running status clears it
                                        // in the default branch.
                                        if (monitoredService.Critical && !monitoredService.Reported)
                                        {
                                            services.ExitCode = 200;
                                            monitoredService.Reported = true;
                                            Logger.Write("INFO", "Reporting on a newly found, critical, stopped service: " + monitoredService.DisplayName);
                                        }
                                        else
                                        {
                                            services.ExitCode = 20;
                                            Logger.Write("INFO", "Found a stopped service but not creating a new ticket. Critical? " + monitoredService.Critical + ". Previously reported on? " + monitoredService.Reported);
                                        }
                                    } break;
                                    default:
                                    {
                                        monitoredService.Reported = false; //Running, reset reported and continue looping
                                    } break;
                                } 
                            }

                            // This runs after the status switch, so for a missing service its
                            // summary and exit code replace any the switch set, and it is left out
                            // of metadata; the first miss gives 200 and later ones 20 because
                            // Reported stays true.
                            if (notFound) //To allow unlisting of uninstalled service
                            {
                                services.Summary = Monitoring.name + " not found. (Possibly due to being uninstalled)";
                                services.ExitCode = monitoredService.Reported ? 20 : 200;
                                monitoredService.Reported = true;
                            }
                            else
                            {
                                services.metadata.Add(Monitoring);
                            }

                        }
                        else
                        {
                            Logger.Write("DEBUG", monitoredService.Name + " was found in the Json but is set to not be monitored");
                        }
                    }
                }
                else //No monitored services were found
                {
                    // Reached only when the stored list is empty or could not be read, since
                    // entries with Monitor off still count toward the list.
                    services.Summary = "No services are set to be monitored.";
                    services.ExitCode = 25;
                    Logger.Write("INFO", "Exiting hidden as there is no monitored services to report on (exit 25)");
                }
                // Saving the list, including an empty one and entries not monitored, keeps the
                // refreshed fields and Reported flags for the next run; an exception earlier skips
                // this save.
                Settings.Update("services", "services",JsonConvert.SerializeObject(list));
            }
            catch (Exception e)
            {
                // A failure here is only logged; Exit still runs below with whatever summary and
                // exit code were set so far.
                Logger.Write("ERROR",services.DefaultTraceback(e));
            }
            services.Exit();
        }
    }
}
