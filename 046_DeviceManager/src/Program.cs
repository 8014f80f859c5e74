/*
 * Queries WMI for Plug and Play devices whose configuration manager error code is nonzero, and
 * records each problem device as metadata on one shared Plugin object, which is then told to exit.
 * Main runs the query through the plugin's WMI test, sets a generic issue summary, and walks the
 * results. It skips codes 22, 25 and 26 and passes every other code to ConvertErrorCode, which
 * returns a message and an exit code. Each device is handled in its own try block, so a failing
 * entry is logged and the loop moves on, while a failure of the query itself is logged as a
 * traceback. Exit is called whichever way the outer try ends.
 */
using System;
using System.Management;
using PluginHelper;

namespace Device_Manager
{
    class Program
    {
        // this is the exit code of the plugin
        /*
        * |----finding range exit codes----|
        * 0: Plugin found no issues with device manager or no devices present
        * 2: Plugin encountered errors on run and could not find device manager info
        * 20: Plugin found something that needs to be fixed
        * |----------------------------------|
        */
        // This is the sring that will be output by the plugin
        static Plugin deviceManager = new Plugin { emptySummary = "No device issues found" };
        /// <summary>
        /// Command-line arguments are not read; all results go through the static deviceManager,
        /// whose summary, exit code and metadata are filled here before Exit is called.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                // The WHERE clause returns only devices with a nonzero code, so the "0" case in
                // ConvertErrorCode is never reached from this query.
                var wqlSelectStr = "SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0";  
                ManagementObjectCollection objCol;

                // TestWMI fills objCol with the query results; if it throws, control jumps to the
                // outer catch and the summary below is never assigned.
                deviceManager.TestWMI(out objCol, wqlSelectStr);
                Logger.Write("DEBUG", "Device Manager plugin passed WMI test. Gathering device information");

                // The summary is set as soon as the query succeeds, before any device is checked,
                // so it is set even when the collection is empty.
                deviceManager.Summary = "Some device manager issues are being reported";
                string errorCode;

                foreach(ManagementObject managementObject in objCol)
                {
                    try
                    {
                        // The code is kept as text, so ConvertErrorCode matches strings such as
                        // "28" rather than integers.
                        errorCode = managementObject["ConfigManagerErrorCode"].ToSafeString();

                        // Code 22 (disabled) and codes 25 and 26 (still being set up) add no
                        // metadata and leave the exit code alone, and blank values are skipped
                        // too.
                        if (!string.IsNullOrWhiteSpace(errorCode) && errorCode != "22" && errorCode != "25"  && errorCode != "26")
                        {
                            int exitCode;
                            string errorText;
                            ConvertErrorCode(errorCode, out exitCode, out errorText);
                            
                            // ExitCode is assigned again for each reported device; every code that
                            // gets past the filter maps to 20 in ConvertErrorCode, so one reported
                            // device is enough to give 20.
                            deviceManager.ExitCode = exitCode;

                            Plugin.Metadata metadata = new Plugin.Metadata() { value = errorText };

                            try
                            {
                                // The name falls back from Name to DeviceID to a fixed
                                // placeholder; a null property value makes ToString throw, which
                                // moves control to the next fallback.
                                metadata.name = managementObject["Name"].ToString();
                            }
                            catch
                            {
                                try
                                {
                                    metadata.name = managementObject["DeviceID"].ToString();
                                }
                                catch
                                {
                                    Logger.Write("WARN", "Device does not have valid identifying name nor deviceID. Using generic");
                                    metadata.name = "Device name not found. Please check device manager";
                                }
                            }
                            // Exactly one metadata entry is added per reported device, and only
                            // after a name has been settled.
                            deviceManager.metadata.Add(metadata);
                        }
                    }
                    catch(Exception e)
                    {
                        // The failing device adds no metadata, but any exit code or entries set by
                        // earlier devices stay in place.
                        Logger.Write("ERROR", $"A device has thrown an unexpected error: {e.Message}");
                    }
                }

            }
            catch (Exception e)
            {
                // This catches failures of TestWMI or of enumerating the collection; devices
                // already added to metadata are kept.
                Logger.Write("ERROR", deviceManager.DefaultTraceback(e));
            }
            // Exit runs after both the normal path and the outer catch, so the plugin always
            // reports its state.
            deviceManager.Exit();
        }

        /// <summary>
        /// Location for error strings.
        /// Accepts a string which represents the numberical error code given by a device.
        /// Outputs a location for the string message, and an exit code to exit the plugin with.
        /// </summary>
        static void ConvertErrorCode(string errorCode, out int exitCode, out string errorText)
        {
            // Both out parameters get a starting value before the switch, so every path returns
            // with them assigned.
            errorText = "";
            // Any case below that does not set exitCode keeps this value of 20, the "needs to be
            // fixed" code. For example, code "3" yields its text with exit code 20.
            exitCode = 20;
            switch (errorCode)
            {
                // Main's query excludes code 0, so this branch is only reached if some other
                // caller passes "0".
                case "0":
                    errorText = "This device is working properly.";
                    exitCode = 0;
                    break;
                case "1":
                    errorText = "Device is not configured correctly.";
                    exitCode = 20;
                    break;
                case "2":
                    errorText = "Windows cannot load the driver for this device.";
                    exitCode = 20;
                    break;
                case "3":
                    errorText = "Driver for this device might be corrupted, or the system may be low on memory or other resources.";
                    break;
                case "4":
                    errorText = "Device is not working properly. One of its drivers or the registry might be corrupted.";
                    break;
                case "5":
                    errorText = "Driver for the device requires a resource that Windows cannot manage.";
                    exitCode = 20;
                    break;
                case "6":
                    errorText = "Boot configuration for the device conflicts with other devices.";
                    break;
                case "7":
                    errorText = "Cannot filter.";
                    exitCode = 20;
                    break;
                case "8":
                    errorText = "The driver loader for the device is missing.";
                    break;
                case "9":
                    errorText = "This device is not working properly because the controlling firmware is reporting the resources for the device incorrectly.";
                    break;
                case "10":
                    errorText = "This device cannot start.";
                    break;
                case "11":
                    errorText = "This device failed.";
                    break;
                case "12":
                    errorText = "This device cannot find enough free resources that it can use.";
                    break;
                case "13":
                    errorText = "Windows cannot verify this device's resources.";
                    exitCode = 20;
                    break;
                case "14":
                    errorText = "This device cannot work properly until you restart your computer. ";
                    exitCode = 20;
                    break;
                case "15":
                    errorText = "This device is not working properly because there is probably a re-enumeration problem.";
                    break;
                case "16":
                    errorText = "Windows cannot identify all the resources this device uses.";
                    exitCode = 20;
                    break;
                case "17":
                    errorText = "This device is asking for an unknown resource type.";
                    exitCode = 20;
                    break;
                case "18":
                    errorText = "Reinstall the drivers for this device.";
                    break;
                case "19":
                    errorText = "Failure using the VxD loader.";
                    break;
                case "20":
                    errorText = "Your registry might be corrupted.";
                    break;
                case "21":
                    errorText = "System failure: Try changing the driver for this device. If that does not work, see your hardware documentation. Windows is removing this device.";
                    break;
                // Main filters out 22, 25 and 26 before calling, so it never gets this exit code
                // of 0 or the texts for these codes.
                case "22":
                    errorText = "This device is disabled.";
                    exitCode = 0;
                    break;
                case "23":
                    errorText = "System failure: Try changing the driver for this device. If that doesn't work, see your hardware documentation. ";
                    break;
                case "24":
                    errorText = "This device is not present, is not working properly, or does not have all its drivers installed.";
                    exitCode = 20;
                    break;
                case "25":
                    errorText = "Windows is still setting up this device.";
                    exitCode = 0;
                    break;
                case "26":
                    errorText = "Windows is still setting up this device.";
                    exitCode = 0;
                    break;
                case "27":
                    errorText = "This device does not have valid log configuration.";
                    exitCode = 20;
                    break;
                case "28":
                    errorText = "The drivers for this device are not installed.";
                    exitCode = 20;
                    break;
                case "29":
                    errorText = "This device is disabled because the firmware of the device did not give it the required resources.";
                    break;
                case "30":
                    errorText = "This device is using an Interrupt Request (IRQ) resource that another device is using.";
                    break;
                case "31":
                    errorText = "This device is not working properly because Windows cannot load the drivers required for this device.";
                    break;
                // An unlisted code is still flagged; for example, "45" gives "No error string
                // found. Error code 45" with exit code 20.
                default:
                    errorText = "No error string found. Error code " + errorCode;
                    exitCode = 20;
                    break;
            }
        }
    }
}
