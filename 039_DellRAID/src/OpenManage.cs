/*
 * Drives Dell OpenManage's omreport command line and parses its semicolon-separated reports into
 * Controller, PhysicalDisk and VirtualDisk objects keyed by controller ID. RunAllReports must run
 * first, since PopulatePluginMetaData and DetectDriveChanges read the Controllers it builds, and
 * Validate returns nothing without them. LoadSettings must precede DetectDriveChanges: it restores
 * the saved disk serial numbers per controller name. DetectDriveChanges compares these with the
 * current inventory to report added and removed hardware, then saves the new set. Report text can
 * also be saved to or replayed from text files instead of running the tool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PluginHelper;
using Extensions = PluginHelper.Extensions;

namespace DellRAID
{
    public class OpenManage
    {
        /// <summary>
        /// Set only around one RunAllReportsWriteToFile call; Run then saves each report's raw text
        /// to a file named after its command type.
        /// </summary>
        private bool WriteToFile { get; set; }

        /// <summary>
        /// Set only around RunAllReportsReadFromFile; Run then reads each report from a file
        /// instead of starting omreport.
        /// </summary>
        private bool ReadFromFile { get; set; }

        /// <summary>
        /// True only when LoadSettings found no saved setting; DetectDriveChanges then records a
        /// baseline instead of reporting changes.
        /// </summary>
        private bool FirstRun { get; set; }

        public enum CommandType
        {
            ListControllers,
            ListPhysicalDisks,
            Chassis,
            Battery,
            ListVirtualDisks
        }

        /// <summary>
        /// Maps controller name to the serial numbers of its physical disks seen on the last run;
        /// stored as JSON in the MonitoredDrives setting.
        /// </summary>
        public Dictionary<string, HashSet<string>> PhysicalDisksMonitored { get; private set; }

        public Plugin DellRAIDPlugin { get; private set; }

        /// <summary>
        /// Keyed by the numeric controller ID from the controller report and rebuilt on every
        /// RunAllReports call.
        /// </summary>
        public Dictionary<int, Controller> Controllers { get; private set; }

        public OpenManage(Plugin dellRAIDPlugin)
        {
            DellRAIDPlugin = dellRAIDPlugin;
        }

        public void RunAllReportsWriteToFile()
        {
            WriteToFile = true;
            RunAllReports();
            WriteToFile = false;
        }

        public void RunAllReportsReadFromFile()
        {
            ReadFromFile = true;
            RunAllReports();
            ReadFromFile = false;
        }

        public void RunAllReports()
        {
            // Reset first so a repeated run does not hit duplicate keys in LoadControllers.
            Controllers = new Dictionary<int, Controller>();

            // Controllers must be loaded before the per-controller reports, which need their IDs,
            // and before the battery report, which looks controllers up by ID.
            LoadControllers(Run(CommandType.ListControllers));

            foreach (Controller controller in Controllers.Values)
            {
                LoadController(Run(CommandType.ListPhysicalDisks, controller.ID), controller);
                LoadVitrualDisk(Run(CommandType.ListVirtualDisks, controller.ID), controller);
            }

            // Run once for all controllers; each row names its controller ID in the first column.
            LoadBattery(Run(CommandType.Battery));
        }

        /// <summary>
        /// Replaces the controller's disk list with one PhysicalDisk per data row of the pdisk
        /// report, read by fixed column positions; a row with fewer than 26 columns throws
        /// IndexOutOfRangeException.
        /// </summary>
        private void LoadController(string[] textRows, Controller controller)
        {
            controller.PhysicalDisks = new List<PhysicalDisk>();
            foreach (string[] tokens in Parser.GetNextDataLine(textRows))
            {
                // "Not Applicable" in the encrypted, progress and mirror set columns becomes null,
                // and their IgnoreWhenNull attributes then leave them out of the metadata; any
                // encrypted value other than "Yes" reads as false.
                controller.PhysicalDisks.Add(new PhysicalDisk
                                             {
                                                 ID = tokens[0],
                                                 Status = tokens[1],
                                                 Name = tokens[2],
                                                 State = tokens[3],
                                                 Media = tokens[6],
                                                 FailurePredicted = tokens[9].EqualsIgnoreCase("Yes"),
                                                 EncryptionCapable = tokens[15].EqualsIgnoreCase("Yes"),
                                                 Encrypted = tokens[16].EqualsIgnoreCase("Not Applicable")
                                                             ? (bool?) null : tokens[16].EqualsIgnoreCase("Yes"),
                                                 Progress = tokens[17].EqualsIgnoreCase("Not Applicable")
                                                            ? null : tokens[17],
                                                 MirrorSetId = tokens[18].EqualsIgnoreCase("Not Applicable")
                                                              ? null : tokens[18],
                                                 Capacity = tokens[19],
                                                 UsedRAIDSpace = tokens[20],
                                                 AvailableRAIDSpace = tokens[21],
                                                 HotSpare = tokens[22].EqualsIgnoreCase("Yes"),
                                                 ProductId = tokens[24],
                                                 SerialNumber = tokens[25]
                                             });
            }
        }

        /// <summary>
        /// Same pattern for the vdisk report, keeping six of its columns; the device name later
        /// labels the virtual disk's top-level metadata item.
        /// </summary>
        private void LoadVitrualDisk(string[] textRows, Controller controller)
        {
            controller.VirtualDisks = new List<VirtualDisk>();
            foreach (string[] tokens in Parser.GetNextDataLine(textRows))
            {
                controller.VirtualDisks.Add(new VirtualDisk
                {
                    ID = tokens[0],
                    HotSparePolicy = tokens[4],
                    DiskEncrypted = tokens[5].EqualsIgnoreCase("Yes"),
                    RAIDType = tokens[6],
                    Size = tokens[7],
                    DeviceName = tokens[10]
                });
            }
        }

        private void LoadBattery(string[] textRows)
        {
            foreach (string[] tokens in Parser.GetNextDataLine(textRows))
            {
                // Int32.Parse throws on a non-numeric first column, and the indexer throws
                // KeyNotFoundException for an ID missing from the controller report.
                Controller controller = Controllers[Int32.Parse(tokens[0])];
                controller.BatteryStatus = tokens[1];
                controller.BatteryState = tokens[3];
            }
        }

        /// <summary>
        /// Adds one Controller per data row of the controller report; rows need at least 34 columns
        /// for the encryption fields at positions 31 to 33.
        /// </summary>
        private void LoadControllers(string[] textRows)
        {
            foreach (var tokens in Parser.GetNextDataLine(textRows))
            {
                Controller controller = new Controller
                                        {
                                            ID = Int32.Parse(tokens[0]),
                                            ControllerStatus = tokens[1],
                                            ControllerName = tokens[2],
                                            ControllerState = tokens[4],
                                            EncryptionCapable = tokens[31].EqualsIgnoreCase("Yes"),
                                            EncryptionKeyPresent = tokens[32].EqualsIgnoreCase("Yes"),
                                            EncryptionMode = tokens[33]
                                        };

                // Dictionary.Add throws ArgumentException if two rows share an ID.
                Controllers.Add(controller.ID, controller);
            }
        }

        /// <summary>
        /// Builds the omreport arguments for the report type and asks for semicolon-separated
        /// output (-fmt ssv), which Parser splits on. Returns the text split into lines. The
        /// per-controller reports throw ArgumentNullException when no ID is given.
        /// </summary>
        private string[] Run(CommandType type, int? controllerId = null)
        {
            string options = "";

            switch (type)
            {
                case CommandType.ListControllers:
                    options = @"storage controller";
                    break;

                case CommandType.ListPhysicalDisks:
                    if(!controllerId.HasValue)
                        throw new ArgumentNullException("Controller id");

                    options = @"storage pdisk controller=" + controllerId.Value;
                    break;

                case CommandType.Chassis:
                    options = @"chassis";
                    break;

                case CommandType.Battery:
                    options = @"storage battery";
                    break;

                case CommandType.ListVirtualDisks:
                    if (!controllerId.HasValue)
                        throw new ArgumentNullException("Controller id");

                    options = @"storage vdisk controller=" + controllerId.Value;
                    break;

                default:
                    throw new ArgumentOutOfRangeException("Invalid command type.");
            }

            options += @" -fmt ssv";

            string textResult;

            // Replay reads C:\Data\ plus the type name plus .txt, for example
            // C:\Data\ListPhysicalDisks.txt; the name depends only on the command type, not on the
            // controller ID.
            if (ReadFromFile)
            {
                string dir = @"C:\Data";

                string path = String.Format(@"{0}\{1}.txt", dir, type);
                textResult = File.ReadAllText(path);
            }
            else
            {
                var process
                    = new Process {StartInfo = {UseShellExecute = false, RedirectStandardOutput = true, ErrorDialog = false, FileName = @"omreport.exe", Arguments = options}};

                // If omreport.exe cannot be found, Start throws, and Program's handler treats the
                // "cannot find the file" message as OpenManage not being installed.
                process.Start();

                // Reading all output before WaitForExit keeps the child process from blocking on a
                // full output pipe.
                textResult = process.StandardOutput.ReadToEnd();

                process.WaitForExit();


            }

            if (WriteToFile)
            {
                string dir = @"C:\Data";

                string path = String.Format(@"{0}\{1}.txt", dir, type);
                File.WriteAllText(path, textResult);
            }

            return textResult.Split('\n');
        }

        /// <summary>
        /// Adds one top-level item per controller, with its exported properties as children. Then
        /// adds one item per physical disk, named by disk name, and one per virtual disk, named by
        /// device name. Needs RunAllReports first, since it reads Controllers without a null check.
        /// </summary>
        public void PopulatePluginMetaData()
        {
            foreach (var controller in Controllers.Values)
            {
                // Add a new top level item for the controller, using it's properties as the children
                var controllerMetadata = new Plugin.Metadata {name = "Controller " + controller.ControllerName, value = controller.ControllerName};
                controllerMetadata.children = controller.ToMetadataList();
                DellRAIDPlugin.metadata.Add(controllerMetadata);

                // Add new top level items for all the controllers physical disks
                if (controller.PhysicalDisks != null)
                {
                    foreach (var physicalDisk in controller.PhysicalDisks)
                    {
                        DellRAIDPlugin.metadata.Add(new Plugin.Metadata{name = physicalDisk.Name , children = physicalDisk.ToMetadataList() });    
                    }
                }

                // Add new top level items for all the controllers virtual disks
                if (controller.VirtualDisks != null)
                {
                    foreach (var virtualDisk in controller.VirtualDisks)
                    {
                        DellRAIDPlugin.metadata.Add(new Plugin.Metadata { name = virtualDisk.DeviceName, children = virtualDisk.ToMetadataList() });
                    }
                }
            }
        }

        /// <summary>
        /// Collects findings from every controller and its physical disks; returns an empty list
        /// when nothing was flagged or no reports have been loaded.
        /// </summary>
        public List<Plugin.Metadata> Validate()
        {
            var result = new List<Plugin.Metadata>();

            if (Controllers != null && Controllers.Any())
            {
                foreach (Controller controller in Controllers.Values)
                {
                    result.AddRange(controller.Validate());
                }
            }

            return result;
        }

        public void LoadSettings()
        {
            string savedSetting = Settings.Load(@"DellRAID", "MonitoredDrives");

            // No saved value means no baseline yet: start empty and mark the first run so
            // DetectDriveChanges records one.
            if (String.IsNullOrEmpty(savedSetting))
            {
                PhysicalDisksMonitored = new Dictionary<string, HashSet<string>>();
                FirstRun = true;
                return;
            }

            // Unreadable JSON also yields an empty map but leaves FirstRun false, so the next
            // DetectDriveChanges reports every controller as new.
            try
            {
                PhysicalDisksMonitored = JsonConvert.DeserializeObject<Dictionary<string, HashSet<string>>>(savedSetting);
            }
            catch (Exception)
            {
                PhysicalDisksMonitored = new Dictionary<string, HashSet<string>>();
            }
        }

        /// <summary>
        /// Needs LoadSettings and RunAllReports first; reads each controller's PhysicalDisks
        /// without a null check.
        /// </summary>
        internal void DetectDriveChanges()
        {
            // First run: snapshot the current disks as the baseline, save it and report nothing;
            // duplicate controller names make ToDictionary throw.
            if (FirstRun)
            {
                // All the inventory is now monitored
                PhysicalDisksMonitored = Controllers.Values.ToDictionary(key => key.ControllerName, value => new HashSet<string>(value.PhysicalDisks.Select(s => s.SerialNumber)));
                Settings.Update(@"DellRAID", "MonitoredDrives", JsonConvert.SerializeObject(PhysicalDisksMonitored));
                return;
            }

            // A new map whose values are the same HashSet instances as before; removing serials
            // below uses up the old sets, which is harmless because PhysicalDisksMonitored is
            // replaced on the next line.
            var oldSettings = PhysicalDisksMonitored.ToDictionary(k => k.Key, v => v.Value);
            PhysicalDisksMonitored = new Dictionary<string, HashSet<string>>();

            foreach (Controller controller in Controllers.Values)
            {
                if (!PhysicalDisksMonitored.ContainsKey(controller.ControllerName))
                    PhysicalDisksMonitored.Add(controller.ControllerName, new HashSet<string>());

                // Example: old {PERC: A, B} and current disks B and C. B is found and removed from
                // the old set, C is reported as new, and the saved set becomes {B, C}.
                if (oldSettings.ContainsKey(controller.ControllerName))
                {
                    // if we previously monitored this controller work out what's changed.
                    foreach (PhysicalDisk disk in controller.PhysicalDisks)
                    {
                        if (oldSettings[controller.ControllerName].Contains(disk.SerialNumber))
                        {
                            oldSettings[controller.ControllerName].Remove(disk.SerialNumber);
                        }
                        else
                        {
                            DellRAIDPlugin.metadata.Add(new Plugin.Metadata { name = $"{controller.ControllerName} : new physical drive detected.", value = disk.SerialNumber });
                        }

                        PhysicalDisksMonitored[controller.ControllerName].Add(disk.SerialNumber);
                    }

                    // Dropping the controller key leaves only controllers missing from this run
                    // for the removal loop below.
                    oldSettings.Remove(controller.ControllerName);
                }
                else
                {
                    // A controller name not in the baseline is reported once, and its disks join
                    // the new set without per-disk messages.
                    DellRAIDPlugin.metadata.Add(new Plugin.Metadata {name = "New controller detected", value = controller.ControllerName});

                    foreach (PhysicalDisk disk in controller.PhysicalDisks)
                    {
                        PhysicalDisksMonitored[controller.ControllerName].Add(disk.SerialNumber);
                    }
                }
            }

            // Log all the controllers which have been removed since the last run.
            foreach (KeyValuePair<string, HashSet<string>> removed in oldSettings)
            {
                DellRAIDPlugin.metadata.Add(new Plugin.Metadata{name = "Controller removed. ", value = removed.Key});
                foreach (string serial in removed.Value)
                {
                    DellRAIDPlugin.metadata.Add(new Plugin.Metadata { name = $" {removed.Key}: physical drive removed. ", value = serial });
                }
            }

            // Saving replaces the baseline, so each change is reported on one run only.
            Settings.Update(@"DellRAID", "MonitoredDrives", JsonConvert.SerializeObject(PhysicalDisksMonitored));
        }
    }
}
