/*
 * Collects battery health for a plugin run and reports it as metadata with an exit code and a
 * summary. Main calls GetFilledBatterInfo, which runs powercfg to write a battery report into the
 * working directory, scrapes the name, manufacturer, serial, chemistry and capacities from it,
 * then fills any fields still blank from the WMI classes Win32_PortableBattery and Win32_Battery.
 * One BatteryInfo instance is passed by ref through these steps. Main then turns its fields into
 * metadata, derives a wear percentage from full-charge against design capacity, and maps WMI
 * availability, device error and status codes onto a warning level that sets the final exit code.
 * battery.Exit() is reached on every path, including after an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;
using PluginHelper;

namespace Battery
{
    class Program
    {
        /// <summary>
        /// Path of the report that powercfg writes; ParseData reads it and then deletes it, so it
        /// is only present between those two steps.
        /// </summary>
        private static readonly String FILE_NAME = Settings.WorkingDirectory + "\\batteryReport.txt";
        /// <summary>
        /// Shared result object for the whole run: Main adds metadata to it and may overwrite
        /// ExitCode and Summary several times, so the last assignment before Exit wins.
        /// </summary>
        private static Plugin battery = new Plugin()
        {
            emptySummary = "The battery is installed and working properly."
        };

        /// <summary>
        /// Holds every reading as text, whether it came from the powercfg report or from WMI;
        /// numeric values are parsed only when a percentage or a validity check is needed.
        /// </summary>
        private class BatteryInfo
        {
            public String name;
            public String manufacturer;
            public String serial;
            public String chemistry;
            public String designMax; // These are strings in their native format
            public String designVolt; // to use in the WMI check.
            public String currentMax;
            public String availability;
            public String status;
            public String description;
            public String expectedLife;
            public String batteryStatus;
            public String batteryRechargeTime;
            public String windowsStatus;
            public String errorDescription;
            public String installDate;
            /// <summary>
            /// Starts true and is only cleared when a WMI object explicitly reports ErrorCleared as
            /// false.
            /// </summary>
            public bool errorCleared;
            /// <summary>
            /// Whether powercfg succeeded or its failure was judged harmless; Main treats false as
            /// no battery present.
            /// </summary>
            public bool biStatus;
            public string biErrorMsg;

            /// <summary>
            /// Every string starts empty because GetWMIInfo and Main test String.IsNullOrWhiteSpace
            /// to decide whether a field has been found yet.
            /// </summary>
            public BatteryInfo()
            {
                this.name = "";
                this.manufacturer = "";
                this.serial = "";
                this.chemistry = "";
                this.designMax = "";
                this.designVolt = "";
                this.currentMax = "";
                this.availability = "";
                this.status = "";
                this.description = "";
                this.expectedLife = "";
                this.batteryStatus = "";
                this.batteryRechargeTime = "";
                this.windowsStatus = "";
                this.errorCleared = true;
                this.errorDescription = "";
                this.installDate = "";
                this.biStatus = true;
                this.biErrorMsg = "";
            }
            /// <summary>
            /// Gets current battery percentage (100.000 == 100% : 10.000 = 10%). Will return -1 if there
            /// is an error or if the battery is not installed.
            /// </summary>
            public double GetPercent()
            {
                // Stays -1 when either capacity is blank or parsing throws, which Main's range
                // check then skips.
                double bwear = -1;
                try
                {
                    if (!String.IsNullOrWhiteSpace(designMax) && !String.IsNullOrWhiteSpace(currentMax))
                    {
                        double maxDesign = GetAsNum(designMax);
                        double maxUsage = GetAsNum(currentMax);
                        // Example: designMax "40000 mWh" and currentMax "20000 mWh" give 20000 /
                        // 40000 = 0.5, rounded to three places, times 100 = 50.
                        if (maxDesign != 0) {
                            bwear = Math.Round((maxUsage / maxDesign), 3) * 100; //Gets percentage to #.#
                        }
                        else {
                            // A zero design capacity cannot be divided, so a value above 100 is
                            // returned; Main's greater-than-100 check reads that as a failed
                            // reading.
                            bwear = 101;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the log line is written here; the method still returns its -1 default.
                    PluginHelper.Logger.Write("ERROR", "Error while getting battery percentage. Error: " + ex.Message);
                }
                return bwear;
            }

            /// <summary>
            /// Takes the text before the first space, so "42,000 mWh" becomes "42,000";
            /// Double.Parse with its default styles accepts group separators of the current
            /// culture, giving 42000. Text that is not a number throws, which GetPercent catches.
            /// </summary>
            private double GetAsNum(String input)
            {
                return Double.Parse(input.Split(' ')[0].Trim());
            }
            /// <summary>
            /// Same first-token rule as GetAsNum but with TryParse, so it never throws; an empty
            /// designMax yields an empty token and returns false.
            /// </summary>
            public bool MaxDesignAcceptable()
            {
                double x = 0;
                return Double.TryParse(designMax.Split(' ')[0], out x);
            }
            /// <summary>
            /// Mirrors MaxDesignAcceptable for the full-charge capacity, letting Main skip metadata
            /// and the percentage when the value is not numeric.
            /// </summary>
            public bool CurrentMaxAcceptable()
            {
                double x = 0;
                return Double.TryParse(currentMax.Split(' ')[0], out x);
            }
        }

        #region Battery Parsing Logic
        /// <summary>
        /// Runs the report, parses it only on success, and decides whether WMI should still be
        /// queried; the returned biStatus is what Main uses to tell a machine with a battery from
        /// one without.
        /// </summary>
        private static BatteryInfo GetFilledBatterInfo()
        {
            BatteryInfo batteryInfo = new BatteryInfo();
            RunBatteryReportProcess(ref batteryInfo);
            PluginHelper.Logger.Write("INFO", (batteryInfo.biStatus ? "Battery report exited succesfully" : "Battery report exited with an error"));
            // Three outcomes: success parses the report; a failure whose error text lacks "Invalid
            // parameter" is forgiven; a failure containing "Invalid parameter" leaves biStatus
            // false and skips WMI entirely.
            if (batteryInfo.biStatus)
            {
                //0 = no error / 1 = error. Probably only happens if there's no battery installed.
                ParseData(ref batteryInfo); //Data gathered from battery report
            }
            else if (!batteryInfo.biErrorMsg.Contains("Invalid parameter"))
            {
                batteryInfo.biStatus = true; //Reset to true if it exited with status 1, most likely meaning 
                                             // that there's no battery installed
            }
            // Runs after ParseData so report values are already in place; GetWMIInfo only fills
            // blank fields and cannot overwrite them.
            if (batteryInfo.biStatus)
            {
                PluginHelper.Logger.Write("DEBUG", "Gathering additional battery information through WMI");
                //Only happens if we can check for batteries
                GetWMIInfo(ref batteryInfo, "Win32_PortableBattery");
                // Queried second, so it only supplies fields Win32_PortableBattery left blank.
                GetWMIInfo(ref batteryInfo, "Win32_Battery");
            }
            return batteryInfo;
        }

        /// <summary>
        /// Sets biStatus from the exit status, zero meaning success, and keeps the error text for
        /// the "Invalid parameter" test in GetFilledBatterInfo.
        /// </summary>
        private static void RunBatteryReportProcess(ref BatteryInfo batteryInfo)
        {
            // On 64-bit Windows the SYSNATIVE path lets a 32-bit process reach the 64-bit System32
            // copy of powercfg instead of being redirected.
            Run.Command command = new Run.Command(Environment.Is64BitOperatingSystem ? "C:\\WINDOWS\\SYSNATIVE\\powercfg.exe" : "powercfg.exe", "")
            {
                Arguments = "/batteryreport /output \"" + FILE_NAME + "\""
            };
            command.Execute();
            batteryInfo.biStatus = command.Status == 0;
            // Stored as an empty string rather than null so the later Contains call cannot fail on
            // a missing error text.
            batteryInfo.biErrorMsg = command.Error != null ? command.Error : "";
        }

        /// <summary>
        /// Reads the report once, keeps only the installed-battery section, and walks label/value
        /// pairs; any failure is logged and leaves the fields it had not reached yet empty.
        /// </summary>
        private static void ParseData(ref BatteryInfo parsedData)
        {
            if (File.Exists(FILE_NAME))
            {
                String allText = File.ReadAllText(FILE_NAME);
                // A blank file skips parsing but still falls through to the delete below.
                if (!String.IsNullOrWhiteSpace(allText))
                {
                    try
                    {
                        // Keeps the text between the installed-battery heading and the "Recent
                        // usage" heading. If the first heading is missing the split has one
                        // element and index 1 throws, which the catch below logs.
                        allText = Regex.Split(Regex.Split(allText, "Information about each currently installed battery")[1], "Recent usage")[0];
                        // The resulting list is walked as alternating labels and values in report
                        // order.
                        List<String> data = Common.RemoveHTML(allText);
                        // The index is also advanced inside the body when a value is consumed, so
                        // each pass can move several entries forward.
                        for (int i = 0; i < data.Count; i++)
                        {
                            // Labels are matched with Contains, but the check for an empty value
                            // compares the next entry exactly against the following label.
                            if (data[i].Contains("NAME"))
                            {
                                // Steps onto the entry after the label; if that entry is the next
                                // label, the value was empty and the field stays blank. Stepping
                                // past the end throws and ends parsing through the catch.
                                if (data[++i] != "MANUFACTURER")
                                {
                                    parsedData.name = data[i];
                                }
                            }
                            // These checks are sequential ifs, not else-ifs, so when a value was
                            // missing and the index now sits on the next label, that label is
                            // handled in the same pass.
                            if (data[i].Contains("MANUFACTURER"))
                            {
                                if (data[++i] != "SERIAL NUMBER")
                                {
                                    parsedData.manufacturer = data[i];
                                }
                            }
                            if (data[i].Contains("SERIAL NUMBER"))
                            {
                                if (data[++i] != "CHEMISTRY")
                                {
                                    parsedData.serial = data[i];
                                }
                            }
                            if (data[i].Contains("CHEMISTRY"))
                            {
                                if (data[++i] != "DESIGN CAPACITY")
                                {
                                    parsedData.chemistry = data[i];
                                }
                            }
                            // The value keeps its unit text, for example "40000 mWh", which
                            // GetAsNum and the acceptability checks later strip by splitting on
                            // the first space.
                            if (data[i].Contains("DESIGN CAPACITY"))
                            {
                                if (data[++i] != "FULL CHARGE CAPACITY")
                                {
                                    parsedData.designMax = data[i];
                                }
                            }
                            // Ends at the full-charge value; the cycle count label is only used to
                            // recognise an empty value.
                            if (data[i].Contains("FULL CHARGE CAPACITY"))
                            {
                                if (data[++i] != "CYCLE COUNT")
                                {
                                    parsedData.currentMax = data[i];
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Fields assigned before the exception keep their values.
                        PluginHelper.Logger.Write("ERROR", "Unexpected exception when parsing powercfg report: " + e.Message);
                    }
                }
                // Deleted whenever the file existed, whether or not parsing succeeded, so a later
                // run cannot read a stale report.
                File.Delete(FILE_NAME);
            }
            else
            {
                // The fields stay empty; GetFilledBatterInfo still goes on to the WMI queries.
                PluginHelper.Logger.Write("ERROR", "Could not find battery report file");
            }
        }

        /// <summary>
        /// Queries every instance of the given WMI class and copies each property only into fields
        /// that are still blank, so the first object or class to supply a non-blank value wins.
        /// </summary>
        private static void GetWMIInfo(ref BatteryInfo batteryData, string fromWMI)
        {
            String wmiQuery = "SELECT * FROM " + fromWMI;
            try
            {
                ManagementObjectSearcher wmiFind = new ManagementObjectSearcher(wmiQuery);
                ManagementObjectCollection searchCollectionData = wmiFind.Get();
                // With no instances nothing is changed and no log line is written.
                if (searchCollectionData.Count > 0)
                {
                    foreach (ManagementObject item in searchCollectionData)
                    {
                        // Availability is stored as the raw code; Main compares it against "10"
                        // and "12".
                        if (String.IsNullOrWhiteSpace(batteryData.availability))
                        {
                            batteryData.availability = item["Availability"].ToSafeString();
                        }
                        //Options: Other, Unknown, Lead Acid, Nickel Cadmium, Nickel Metal Hydride, Lithium-ion, Zinc air, Lithium Polymer
                        if (String.IsNullOrWhiteSpace(batteryData.chemistry))
                        {
                            // Codes not listed here leave chemistry blank, so a later object or
                            // the second WMI class can still supply it.
                            switch(item["Chemistry"].ToSafeString())
                            {
                                case "3":
                                    batteryData.chemistry = "Lead Acid";
                                    break;
                                case "4":
                                    batteryData.chemistry = "Nickel Cadmium";
                                    break;
                                case "5":
                                    batteryData.chemistry = "Nickel Metal Hydride";
                                    break;
                                case "6":
                                    batteryData.chemistry = "Lithium-ion";
                                    break;
                                case "7":
                                    batteryData.chemistry = "Zinc air";
                                    break;
                                case "8":
                                    batteryData.chemistry = "Lithium Polymer";
                                    break;
                            }
                        }
                        if (String.IsNullOrWhiteSpace(batteryData.name))
                        {
                            batteryData.name = item["Name"].ToSafeString();
                        }
                        // Stored as the raw code; Main translates it into text and a warning
                        // level.
                        if (String.IsNullOrWhiteSpace(batteryData.windowsStatus))
                        {
                            batteryData.windowsStatus = item["ConfigManagerErrorCode"].ToSafeString();
                        }
                        if (String.IsNullOrWhiteSpace(batteryData.description))
                        {
                            batteryData.description = item["Description"].ToSafeString();
                        }
                        if (String.IsNullOrWhiteSpace(batteryData.designVolt))
                        {
                            batteryData.designVolt = item["DesignVoltage"].ToSafeString();
                        }
                        if (String.IsNullOrWhiteSpace(batteryData.expectedLife))
                        {
                            batteryData.expectedLife = item["ExpectedLife"].ToSafeString();
                        }
                        if (String.IsNullOrWhiteSpace(batteryData.batteryStatus))
                        {
                            // As with chemistry, an unlisted code leaves the field blank for a
                            // later object.
                            switch(item["BatteryStatus"].ToSafeString()) {
                                case "1":
                                    batteryData.batteryStatus = "The battery is discharging.";
                                    break;
                                case "2":
                                    batteryData.batteryStatus = "The system has access to AC so no battery is being discharged. However, the battery is not necessarily charging.";
                                    break;
                                case "3":
                                    batteryData.batteryStatus = "Fully Charged";
                                    break;
                                case "4":
                                    batteryData.batteryStatus = "Low";
                                    break;
                                case "5":
                                    batteryData.batteryStatus = "Critical";
                                    break;
                                case "6":
                                    batteryData.batteryStatus = "Charging";
                                    break;
                                case "7":
                                    batteryData.batteryStatus = "Charging and High";
                                    break;
                                case "8":
                                    batteryData.batteryStatus = "Charging and Low";
                                    break;
                                case "9":
                                    batteryData.batteryStatus = "Charging and Critical";
                                    break;
                                case "10":
                                    batteryData.batteryStatus = "Undefined";
                                    break;
                                case "11":
                                    batteryData.batteryStatus = "Partially Charged";
                                    break;
                            }
                        }
                        if (String.IsNullOrWhiteSpace(batteryData.installDate))
                        {
                            batteryData.installDate = item["InstallDate"].ToSafeString();
                        }
                        // ErrorCleared and ErrorDescription are read only from the object that
                        // supplies Status, so the three stay consistent; once status is filled
                        // this block is skipped for later objects.
                        if (String.IsNullOrWhiteSpace(batteryData.status))
                        {
                            // Read before the check below because ErrorCleared is compared as
                            // text.
                            String errorCleared = item["ErrorCleared"].ToSafeString();
                            batteryData.status = item["Status"].ToSafeString();
                            if (batteryData.errorCleared)
                            {
                                // Compared case-insensitively so "False" from WMI also counts; any
                                // other value leaves errorCleared true.
                                if (errorCleared.ToLower() == "false")
                                {
                                    batteryData.errorCleared = false;
                                }

                                if (String.IsNullOrWhiteSpace(batteryData.errorDescription))
                                {
                                    batteryData.errorDescription = item["ErrorDescription"].ToSafeString();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged as a warning only; fields filled before the failure are kept and the
                // caller continues.
                PluginHelper.Logger.Write("WARN", "Problem parsing " + fromWMI + ": " + ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// Gathers the data, turns it into metadata, and sets ExitCode and Summary; order matters
        /// because later steps overwrite earlier summaries.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                Logger.Write("DEBUG", "Gathering Battery information");
                BatteryInfo batteryInfo = GetFilledBatterInfo();
                // False only when powercfg failed with "Invalid parameter"; every other case is
                // treated as a battery being present.
                if (batteryInfo.biStatus)
                {
                    Logger.Write("DEBUG", "Reporting on found battery information");
                    // Warning level: 0 none, 1 warning, 20 non-critical error. Each later
                    // assignment replaces the earlier one, so the last matching check decides.
                    int warnNum = 0;

                    // Only added to the plugin when the availability code is non-blank.
                    Plugin.Metadata availableMeta = new Plugin.Metadata()
                    {
                        name = "availability"
                    };

                    // Only added to the plugin when the device error code is non-blank.
                    Plugin.Metadata windowsStateMeta = new Plugin.Metadata()
                    {
                        name = "windows_state"
                    };

                    battery.AddMetadata("name", batteryInfo.name);
                    battery.AddMetadata("manufacturer", batteryInfo.manufacturer);
                    battery.AddMetadata("serial", batteryInfo.serial);
                    battery.AddMetadata("battery_type", batteryInfo.chemistry);
                    // Capacity values that do not start with a number are left out of the
                    // metadata.
                    if (batteryInfo.MaxDesignAcceptable())
                    {
                        battery.AddMetadata("design_max_charge", batteryInfo.designMax);
                    }
                    battery.AddMetadata("design_maximum_voltage", batteryInfo.designVolt);
                    if (batteryInfo.CurrentMaxAcceptable())
                    {
                        battery.AddMetadata("current_max_charge", batteryInfo.currentMax);
                    }

                    //Cannot calculate percentage if we can't get the design max nor the current max
                    if (!String.IsNullOrWhiteSpace(batteryInfo.currentMax) && batteryInfo.MaxDesignAcceptable() &&
                        !String.IsNullOrWhiteSpace(batteryInfo.designMax) && batteryInfo.CurrentMaxAcceptable())
                    {
                        // Example: 50 falls through both range checks and is added as "50%".
                        double batteryPercent = batteryInfo.GetPercent();
                        bool should_add = true;

                        // Catches the 101 returned for a zero design capacity and any reading
                        // where full-charge exceeds design capacity.
                        if(batteryPercent > 100.0) {
							Logger.Write("WARN", "Error with getting wear, not adding metadata");
							should_add = false;
						}
						else if(batteryPercent <= 20.0) {
							// A value between 0 and 20, for example 15, marks the battery as
							// degraded with exit code 2; a later warning level of 1 or 20 still
							// replaces this summary.
							if(batteryPercent > 0) {
								battery.Summary = "Warning! Degraded Battery.";
								battery.ExitCode = 2;
							}
							else {
								// Zero or the -1 error value means no usable reading, so nothing
								// is reported.
								should_add = false;
							}
                        }

						if(should_add) {
							// The number is formatted with the current culture before the percent
							// sign is appended.
							battery.AddMetadata("current_capacity", batteryPercent.ToString() + "%");
						}
                    }

                    if (!String.IsNullOrWhiteSpace(batteryInfo.availability))
                    {
                       // Codes "10" and "12" set warning level 1, so the final switch later
                       // replaces this summary with the malfunctioning one; the message still
                       // remains as the metadata value.
                       switch (batteryInfo.availability)
                       {
                           case "10":
                               warnNum = 1;
                               availableMeta.value = "The battery is degraded.";
                               battery.Summary = availableMeta.value.ToSafeString();
                               break;
                           case "12":
                               warnNum = 1;
                               availableMeta.value = "The battery is reporting as improperly installed.";
                               battery.Summary = availableMeta.value.ToSafeString();
                               break;
                           default:
                               // Any other non-blank code is reported simply as available and
                               // raises no warning.
                               availableMeta.value = "Available";
                               break;
                       }
                       battery.metadata.Add(availableMeta);
                    }
                    battery.AddMetadata("description", batteryInfo.description);
                    battery.AddMetadata("expected_life", batteryInfo.expectedLife);
                    battery.AddMetadata("battery_status", batteryInfo.batteryStatus);
                    battery.AddMetadata("recharge_time", batteryInfo.batteryRechargeTime);
                    
                    // Codes without a warnNum assignment, such as 5, 7, 22 and 25 to 27, are
                    // described but leave the warning level as it was.
                    if (!String.IsNullOrWhiteSpace(batteryInfo.windowsStatus))
                    {
                        //https://support.microsoft.com/en-us/kb/310123
                        switch (batteryInfo.windowsStatus)
                        {
                            case "0":
                                windowsStateMeta.value = "Device is working properly";
                                break;
                            case "1":
                                windowsStateMeta.value = "Device is not configured correctly.";
                                warnNum = 1;
                                break;
                            case "2":
                                windowsStateMeta.value = "Windows cannot load the driver for this device.";
                                warnNum = 1;
                                break;
                            case "3":
                                windowsStateMeta.value = "Driver for this device might be corrupted, or the system may be low on memory or other resources.";
                                warnNum = 1;
                                break;
                            case "4":
                                windowsStateMeta.value = "Device is not working properly. One of its drivers or the registry might be corrupted.";
                                warnNum = 1;
                                break;
                            case "5":
                                windowsStateMeta.value = "Driver for the device requires a resource that Windows cannot manage.";
                                break;
                            case "6":
                                windowsStateMeta.value = "Boot configuration for the device conflicts with other devices.";
                                warnNum = 1;
                                break;
                            case "7":
                                windowsStateMeta.value = "Cannot filter.";
                                break;
                            case "8":
                                windowsStateMeta.value = "Driver loader for the device is missing";
                                warnNum = 1;
                                break;
                            case "9":
                                windowsStateMeta.value = "Device is not working properly. The controlling firmware is incorrectly reporting the resources for the device.";
                                warnNum = 1;
                                break;
                            case "10":
                                windowsStateMeta.value = "Device cannot start.";
                                warnNum = 1;
                                break;
                            case "11":
                                windowsStateMeta.value = "Device failed.";
                                warnNum = 1;
                                break;
                            case "12":
                                windowsStateMeta.value = "Device cannot find enough free resources to use.";
                                warnNum = 1;
                                break;
                            case "13":
                                windowsStateMeta.value = "Windows cannot verify the device's resources.";
                                warnNum = 1;
                                break;
                            case "14":
                                windowsStateMeta.value = "Device cannot work properly until the computer is restarted.";
                                // Codes 14, 16 and 29 use level 20, which the final switch maps to
                                // a non-critical error instead of a warning.
                                warnNum = 20;
                                break;
                            case "15":
                                windowsStateMeta.value = "Device is not working properly due to a possible re-enumeration problem.";
                                warnNum = 1;
                                break;
                            case "16":
                                windowsStateMeta.value = "Windows cannot identify all of the resources that the device uses.";
                                warnNum = 20;
                                break;
                            case "17":
                                windowsStateMeta.value = "Device is requesting an unknown resource type.";
                                warnNum = 1;
                                break;
                            case "18":
                                windowsStateMeta.value = "Device drivers must be reinstalled.";
                                warnNum = 1;
                                break;
                            case "19":
                                windowsStateMeta.value = "Failure using the VxD loader.";
                                warnNum = 1;
                                break;
                            case "20":
                                windowsStateMeta.value = "Registry might be corrupted.";
                                warnNum = 1;
                                break;
                            case "21":
                                windowsStateMeta.value = "System failure. If changing the device driver is ineffective, see the hardware documentation. Windows is removing the device.";
                                warnNum = 1;
                                break;
                            case "22":
                                windowsStateMeta.value = "Device is disabled.";
                                break;
                            case "23":
                                windowsStateMeta.value = "System failure. If changing the device driver is ineffective, see the hardware documentation.";
                                warnNum = 1;
                                break;
                            case "24":
                                windowsStateMeta.value = "Device is not present, not working properly, or does not have all of its drivers installed.";
                                warnNum = 1;
                                break;
                            case "25":
                                windowsStateMeta.value = "Windows is still setting up the device.";
                                break;
                            case "26":
                                windowsStateMeta.value = "Windows is still setting up the device.";
                                break;
                            case "27":
                                windowsStateMeta.value = "Device does not have valid log configuration.";
                                break;
                            case "28":
                                windowsStateMeta.value = "Device drivers are not installed.";
                                warnNum = 1;
                                break;
                            case "29":
                                windowsStateMeta.value = "Device is disabled. The device firmware did not provide the required resources.";
                                warnNum = 20;
                                break;
                            case "30":
                                windowsStateMeta.value = "Device is using an IRQ resource that another device is using.";
                                warnNum = 1;
                                break;
                            case "31":
                                windowsStateMeta.value = "Device is not working properly. Windows cannot load the required device drivers.";
                                warnNum = 1;
                                break;
                        }
                        // Added even when the code matched no case, in which case the value was
                        // never assigned.
                        battery.metadata.Add(windowsStateMeta);
                    }

                    battery.AddMetadata("install_date", batteryInfo.installDate);

                    // Status, ErrorCleared and the error description all come from the same WMI
                    // object, so they are reported together.
                    if (!String.IsNullOrWhiteSpace(batteryInfo.status))
                    {
                        battery.AddMetadata("status", batteryInfo.status);
                        // Any status other than exactly "OK" raises a warning, overriding a level
                        // 20 set by the device error code.
                        if (batteryInfo.status != "OK")
                        {
                            warnNum = 1;
                        }
                        // An explicit ErrorCleared of false from WMI also raises a warning.
                        if (!batteryInfo.errorCleared)
                        {
                            warnNum = 1;
                        }
                        battery.AddMetadata("last_error", batteryInfo.errorDescription);
                    }

                    //Needs to go last, as the error causes seemingly innacurate
                    //readings, taking priority over others.
                    switch (warnNum)
                    {
                        // Runs last so a device or status problem replaces any degraded or
                        // availability summary set earlier; level 0 keeps whatever was set before.
                        case 1:
                            battery.ExitCode = 2;//Warning
                            battery.Summary = "The battery is malfunctioning.";
                            break;
                        case 20:
                            battery.ExitCode = 20;//Non-critical Error
                            battery.Summary = "The battery is encountering non-critical errors.";
                            break;
                        default:
                            break;//0, do nothing
                    }
                }
                else
                {
                    // Reached only when powercfg failed with "Invalid parameter".
                    battery.ExitCode = 25;//Informational
                    battery.Summary = "No battery found";
                }
                // Checked after every branch, so even a warning result becomes exit code 25 if no
                // metadata was recorded.
                if (battery.metadata.Count <= 0)
                {
                    battery.ExitCode = 25;
                    battery.Summary = "No battery information was able to be collected";
                    Logger.Write("INFO", "No battery information was able to be collected");
                }
            }
            catch (Exception e)
            {
                // Any unexpected exception is logged with a traceback, and execution continues to
                // Exit with whatever code and summary were set.
                Logger.Write("ERROR", battery.DefaultTraceback(e));
            }
            // Called on every path, after success, the no-battery case or a caught exception.
            battery.Exit();
        }
    }
}
