/*
 * Collects printer details from WMI, reports up to ten printers as plugin metadata, and raises the
 * plugin to critical when a printer shows an error or holds old jobs. Main checks the
 * Win32_Printer query through TestWMI, and GetPrinters then turns each result into a PrinterInfo.
 * For each printer, GetFailedJobs runs a second WMI query for that printer's jobs and returns both
 * the job count and the jobs in an age window. Main then filters out excluded names, builds the
 * metadata with CheckStatus, and calls CheckErrors for each reported printer. All results go
 * through one shared static Plugin instance, whose Summary, ExitCode and metadata Main sets before
 * the final Exit call.
 */
using System;
using System.Collections.Generic;
using System.Management;
using PluginHelper;

namespace Printer
{
    class Program
    {
        /// <summary>
        /// Holds one printer's WMI values as strings, plus its job count and aged jobs. The
        /// constructor fills in empty strings, zero and an empty list, so no field starts out null.
        /// </summary>
        public class PrinterInfo
        {
            public string name;
            public string status;
            public string extendedStatus;
            /// <summary>
            /// Set through GetFailedJobs' out parameter: every job matched for the printer,
            /// whatever its age.
            /// </summary>
            public int queuedPapers;
            public string attributes;
            public string errorCode;
            public string extendedError;
            /// <summary>
            /// Only jobs whose submit time falls in GetFailedJobs' age window, not every queued
            /// job.
            /// </summary>
            public List<BadJobInfo> failedJobs;

            public PrinterInfo(){
                name = "";
                status = "";
                extendedStatus = "";
                queuedPapers = 0;
                attributes = "";
                errorCode = "";
                extendedError = "";
                failedJobs = new List<BadJobInfo>();
            }
        }
        public struct BadJobInfo
        {
            public string owner;
            public string document;
            public DateTime sendDate;
        }

        /// <summary>
        /// Every method reports through this one static instance; Main calls Exit on it once all
        /// printers are done.
        /// </summary>
        private static Plugin printer = new Plugin() { emptySummary = "No problems found."};
        private static string WMI_STRING = "Select * from Win32_Printer";
        /// <summary>
        /// Matched as case-insensitive substrings in NotInExcludedList, so any printer whose name
        /// contains one of these is not reported.
        /// </summary>
        private static readonly string[] blacklistPrinters = {"PDF", "Send To OneNote", "Microsoft XPS Document Writer"};

        /// <summary>
        /// Gathers a list of all the printers accessible to the system
        /// </summary>
        /// <param name="PrinterObjectCollection">The WMI search result for a list of printers.</param>
        /// <returns>A collection of printers and their capabilities</returns>
        public static List<PrinterInfo> GetPrinters(ref ManagementObjectCollection PrinterObjectCollection)
        {
            List<PrinterInfo> outList = new List<PrinterInfo>();
            PrinterInfo current;
            // Numbers printers that have no name and goes up only when used, so two unnamed
            // printers become "Printer 1" and "Printer 2".
            int count = 1;

            if (PrinterObjectCollection.Count > 0)
            {
                foreach (ManagementObject obj in PrinterObjectCollection)
                {
                    // Each printer has its own try, so a property that fails to read or cast drops
                    // only that printer from the list.
                    try
                    {
                        current = new PrinterInfo();
                        string name = obj["Name"].ToSafeString();
                        current.name = (!string.IsNullOrWhiteSpace(name)) ? name : "Printer " + count++;
                        current.status = obj["PrinterStatus"].ToSafeString();
                        current.extendedStatus = obj["ExtendedPrinterStatus"].ToSafeString();
                        // If the property holds anything other than a string array, the cast
                        // throws and the catch below skips this printer.
                        current.attributes = Common.ToMetadataList((string[])obj["CapabilityDescriptions"]);
                        current.errorCode = obj["DetectedErrorState"].ToSafeString();
                        current.extendedError = obj["ExtendedDetectedErrorState"].ToSafeString();
                        // The job lookup uses the resolved name, and the out argument writes the
                        // total job count straight into the object.
                        current.failedJobs = GetFailedJobs(current.name, out current.queuedPapers);
                        outList.Add(current);
                    }
                    catch (Exception ex)
                    { Logger.Write("ERROR", "Problem occured when getting printer information: " + ex.Message); }
                }

            }
            else
            { Logger.Write("INFO", "No printers found."); }
            return outList;
        }

        /// <summary>
        /// Gets a list of the jobs that are currently queued to the printer
        /// </summary>
        /// <param name="printerName">The Name of the printer</param>
        /// <param name="totalCount">Total number of jobs queued and not queued.</param>
        /// <returns>A list of jobs that have been processed, but have encountered an error</returns>
        private static List<BadJobInfo> GetFailedJobs(string printerName, out int totalCount)
        {
            List<BadJobInfo> outList = new List<BadJobInfo>();
            try
            {
                // Backslashes and single quotes are escaped for the quoted WQL literal, so a
                // network name such as \\server\queue keeps its backslashes and a quote in a name
                // cannot end the string early.
                string safeName = (printerName ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
                // Win32_PrintJob names have the form "printer, jobId", so a LIKE prefix match
                // on the name followed by the ", " separator selects this printer's jobs.
                using (ManagementObjectSearcher jobSearcher = new ManagementObjectSearcher("Select * from Win32_PrintJob where NAME like '" + safeName + ", %'"))
                {
                    ManagementObjectCollection jobObjectCollection = jobSearcher.Get();
                    // The total comes from all matched jobs and is set before the age filter
                    // below.
                    totalCount = jobObjectCollection.Count;
                    if (totalCount > 0)
                    {
                        foreach (ManagementObject job in jobObjectCollection)
                        {
                            try
                            {
                                string rawDate = job["TimeSubmitted"].ToSafeString();
                                if (!string.IsNullOrWhiteSpace(rawDate))
                                {
                                    // WMI gives TimeSubmitted as a DMTF datetime string, and this
                                    // converts it to a DateTime for the age check.
                                    DateTime transTime = ManagementDateTimeConverter.ToDateTime(rawDate);
                                    //If job is less than a week old, and more than a day old, it's either held, or messed up
                                    if ((DateTime.Now.AddDays(-8)) < transTime && (DateTime.Now.AddDays(-1)) > transTime)
                                    {
                                        // The window is 1 to 8 days before now. A job sent 3 days
                                        // ago is kept; jobs sent 12 hours ago or 9 days ago are
                                        // not.
                                        BadJobInfo current = new BadJobInfo();
                                        current.owner = job["Owner"].ToSafeString();
                                        current.document = job["Document"].ToSafeString();
                                        current.sendDate = transTime;
                                        outList.Add(current);
                                    }
                                }
                            }
                            catch (Exception el)
                            { Logger.Write("ERROR", "Problem occured when getting old job information: " + el.Message); }
                        }
                    }
                }
            }
            catch (Exception e)
            { 
                Logger.Write("ERROR", "Error getting failed jobs. Check WMI: " + e.Message);
                // The out parameter must be set on every path, so a failed query or count reports
                // zero jobs.
                totalCount = 0;
            }
            return outList;
        }

        static void Main(string[] args)
        {
            try
            {
                // One counter names both unnamed printers and untitled documents, so the second
                // fallback name used could be "Document 2" rather than "Document 1".
                int count = 1;
                // Caps reported printers at ten. Each excluded printer raises the cap by one so it
                // does not use up a slot: with 12 printers of which 2 are excluded, all ten others
                // are reported.
                int maxCount = 10;
                Logger.Write("DEBUG", "Printer plugin is checking WMI before gathering information");
                ManagementObjectCollection printerObjectCollection;
                // If the WMI test or anything after it throws, the outer catch changes
                // emptySummary and Exit still runs with whatever metadata was added.
                printer.TestWMI(out printerObjectCollection, WMI_STRING);
                Logger.Write("INFO", "Test passed. Gathering list of printers");
                List<PrinterInfo> OutputList = GetPrinters(ref printerObjectCollection);
                for (int i = 0; i < OutputList.Count && i < maxCount; i++)
                {
                    try
                    {
                        Plugin.Metadata printerMetadata = new Plugin.Metadata() { datatype = "array" };
                        //Do any filtering first so that the counter doesn't get gobbled up
                        printerMetadata.name = (!string.IsNullOrWhiteSpace(OutputList[i].name)) ? OutputList[i].name : "Printer " + count++;
                        // Excluded printers add nothing and raise maxCount in the else branch.
                        if (NotInExcludedList(printerMetadata.name))
                        {
                            Logger.Write("DEBUG", "Reporting on " + printerMetadata.name);
                            printerMetadata.AddChildren("queued_jobs_count", OutputList[i].queuedPapers);
                            printerMetadata.AddChildren("attributes", OutputList[i].attributes);
                            // A status is always added; CheckStatus never returns an empty string.
                            printerMetadata.AddChildren("status", CheckStatus(OutputList[i].status, OutputList[i].extendedStatus));
                            // Nothing is returned: CheckErrors sets the plugin's Summary and
                            // ExitCode directly when it finds a known error.
                            CheckErrors(OutputList[i].errorCode, OutputList[i].extendedError, OutputList[i].name);
                            if (OutputList[i].failedJobs.Count > 0)
                            {
                                Logger.Write("DEBUG", "Printer contains failed jobs. Attempting to gather information on them");
                                // Any printer with at least one job in the age window makes the
                                // whole run critical.
                                printer.ExitCode = (int)Plugin.ExitCodes.Critical;
                                // The count is every aged job, though at most ten are attached
                                // below.
                                printer.Summary = OutputList[i].failedJobs.Count.ToString() + " old jobs found in printer " + OutputList[i].name;
                                for (int j = 0; j < OutputList[i].failedJobs.Count && j < 10; j++)
                                {    
                                    try
                                    {
                                        Plugin.Metadata jobMetadata = new Plugin.Metadata()
                                        {
                                            name = (!string.IsNullOrWhiteSpace(OutputList[i].failedJobs[j].document)) ?
                                                OutputList[i].failedJobs[j].document : "Document " + count++,
                                            datatype = "array"
                                        };
                                        // ToStandardString comes from PluginHelper and formats the
                                        // submit time for the report.
                                        jobMetadata.AddChildren("send_date", OutputList[i].failedJobs[j].sendDate.ToStandardString(true));
                                        jobMetadata.AddChildren("send_by", OutputList[i].failedJobs[j].owner);
                                        // Jobs are nested as child arrays under their printer's
                                        // metadata entry.
                                        printerMetadata.children.Add(jobMetadata);
                                    }
                                    catch (Exception el)
                                    { Logger.Write("ERROR", "Problem trying to report problem job: " + el.Message); }
                                }
                            }
                            // The printer is added only after its jobs are attached. If an earlier
                            // step throws, the catch skips this add, so the printer is left out of
                            // the report.
                            printer.metadata.Add(printerMetadata);
                        }
                        else { maxCount++; }
                    }
                    catch (Exception e)
                    { Logger.Write("ERROR", "Error getting information for PrintQueue " + OutputList[i].name + e.Message); }
                }
            }
            catch (Exception t) 
            {
                Logger.Write("ERROR", "Unexpected error when checking Printers. " + t);
                printer.emptySummary = "Unable to gather printer list, will get updated list on next report run";
            }
            
            // Reached on both the success and the failure path, so the plugin always reports.
            printer.Exit();
        }
        
        /// <summary>
        /// Returns false when the name contains any excluded entry. The loop keeps going after a
        /// match, but result cannot turn back to true. The caller always passes a non-blank name.
        /// </summary>
        private static bool NotInExcludedList(string name)
        {
            bool result = true;
            foreach(string item in blacklistPrinters)
            {
                if (name.ContainsIgnoreCase(item))
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Translates the printer/extended printer status codes provided by WMI into useful metadata
        /// </summary>
        /// <param name="status">PrinterStatus integer provided by WMI</param>
        /// <param name="exStatus">ExtendedPrinterStatus integer provided by WMI</param>
        /// <returns>The status string describing the printer's current status to be added to the metadata list</returns>
        private static string CheckStatus(string status, string exStatus)
        {
            // Maps PrinterStatus to text and falls back to ExtendedPrinterStatus for codes 1, 2
            // and anything else it does not know, empty included. For example, status "3" gives
            // "Ready" whatever exStatus is, while status "1" with exStatus "8" gives "Paused". An
            // unknown extended code gives "Unknown".
            string result = "";
            bool queryExtendedPrinterStatus = false;
            switch (status)
            {
                case "1":
                case "2": queryExtendedPrinterStatus = true; break;
                case "3": result = "Ready"; break;
                case "4": result = "Printing"; break;
                case "5": result = "Warming Up"; break;
                case "6": result = "Stopped Printing"; break;
                case "7": result = "Offline"; break;
                default: queryExtendedPrinterStatus = true; break;
            }
            if (queryExtendedPrinterStatus)
            {
                switch (exStatus)
                {
                    case "1":
                    case "2": result = "Unknown"; break;
                    case "3": result = "Ready"; break;
                    case "4": result = "Printing"; break;
                    case "5": result = "Warming Up"; break;
                    case "6": result = "Stopped Printing"; break;
                    case "7": result = "Offline"; break;
                    case "8": result = "Paused"; break;
                    case "9": result = "Error"; break;
                    case "10": result = "Busy"; break;
                    case "11": result = "Not Available"; break;
                    case "12": result = "Waiting"; break;
                    case "13": result = "Processing"; break;
                    case "14": result = "Initialization"; break;
                    case "15": result = "Power Save"; break;
                    case "16": result = "Pending Deletion"; break;
                    case "17": result = "I/O Active"; break;
                    case "18": result = "Manual Feed"; break;
                    default: result = "Unknown"; break;
                }
            }
            return result;
        }

        /// <summary>
        /// Checks DetectedErrorState first and uses ExtendedDetectedErrorState only for codes 0, 1,
        /// 9 and unknown codes. For example, errorCode "2" with extError "14" sets "is out of
        /// memory". A known code sets both the summary text and a critical exit code; an unknown
        /// extended code leaves the plugin as it was.
        /// </summary>
        private static void CheckErrors(string errorCode, string extError, string name)
        {
            bool queryExtendedError = false;
            switch (errorCode)
            {
                case "0":
                case "1": queryExtendedError = true; break;
                case "3": 
                    printer.Summary = name + " has low paper";
                    printer.ExitCode = (int)Plugin.ExitCodes.Critical;
                    break;
                case "4":
                    printer.Summary = name + " has no paper"; 
                    printer.ExitCode = (int)Plugin.ExitCodes.Critical;
                    break;
                case "5":
                    printer.Summary = name + " has low toner"; 
                    printer.ExitCode = (int)Plugin.ExitCodes.Critical;
                    break;
                case "6":
                    printer.Summary = name + " has no toner"; 
                    printer.ExitCode = (int)Plugin.ExitCodes.Critical;
                    break;
                case "7":
                    printer.Summary = name + "'s door is open"; 
                    printer.ExitCode = (int)Plugin.ExitCodes.Critical;
                    break;
                case "8":
                    printer.Summary = name + "'s door is jammed"; 
                    printer.ExitCode = (int)Plugin.ExitCodes.Critical;
                    break;
                // Code 9 goes to the extended check, while extended code 9 below means servicing,
                // so the same number is read differently in the two tables.
                case "9": queryExtendedError = true; break;
                case "10":
                    printer.Summary = name + " is requesting servicing"; 
                    printer.ExitCode = (int)Plugin.ExitCodes.Critical;
                    break;
                case "11":
                    printer.Summary = name + "'s output bin is full"; 
                    printer.ExitCode = (int)Plugin.ExitCodes.Critical;
                    break;
                default: queryExtendedError = true; break;
            }
            if (queryExtendedError)
            {
                // Extended codes 0 to 2 have no case here and add nothing to the report.
                switch (extError)
                {
                    case "3":
                        printer.Summary = name + " has low paper";
                        printer.ExitCode = (int)Plugin.ExitCodes.Critical;
                        break;
                    case "4":
                        printer.Summary = name + " has no paper";
                        printer.ExitCode = (int)Plugin.ExitCodes.Critical;
                        break;
                    case "5":
                        printer.Summary = name + " has low toner";
                        printer.ExitCode = (int)Plugin.ExitCodes.Critical;
                        break;
                    case "6":
                        printer.Summary = name + " has no toner";
                        printer.ExitCode = (int)Plugin.ExitCodes.Critical;
                        break;
                    case "7":
                        printer.Summary = name + "'s door is open";
                        printer.ExitCode = (int)Plugin.ExitCodes.Critical;
                        break;
                    case "8":
                        printer.Summary = name + "'s door is jammed";
                        printer.ExitCode = (int)Plugin.ExitCodes.Critical;
                        break;
                    case "9":
                        printer.Summary = name + " is requesting servicing";
                        printer.ExitCode = (int)Plugin.ExitCodes.Critical;
                        break;
                    case "10":
                        printer.Summary = name + "'s output bin is full";
                        printer.ExitCode = (int)Plugin.ExitCodes.Critical;
                        break;
                    case "11":
                        printer.Summary = name + " is having paper issues";
                        printer.ExitCode = (int)Plugin.ExitCodes.Critical;
                        break;
                    case "12":
                        printer.Summary = name + " cannot print page";
                        printer.ExitCode = (int)Plugin.ExitCodes.Critical;
                        break;
                    case "13":
                        printer.Summary = name + " is requesting user intervention";
                        printer.ExitCode = (int)Plugin.ExitCodes.Critical;
                        break;
                    case "14":
                        printer.Summary = name + " is out of memory";
                        printer.ExitCode = (int)Plugin.ExitCodes.Critical;
                        break;
                    case "15":
                        printer.Summary = name + " is reporting server unknown";
                        printer.ExitCode = (int)Plugin.ExitCodes.Critical;
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
