/*
 * Runs one SMART health check and reports the result through a PluginHelper plugin. Main skips
 * virtual machines unless configured, then has SmartInfo call smartctl.exe once to list drives and
 * once per drive, and parses the text output into Drive records. Main merges those with a drive
 * list stored as JSON between runs, so a drive that once failed stays flagged. It also looks for
 * matching System event log records since the last run, sets the exit code and summary, and saves
 * the list. GetDriveList uses WMI to turn a failing drive's serial number into the volume names
 * shown in the summary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using PluginHelper;
using Logger = PluginHelper.Logger;
using Plugin = PluginHelper.Plugin;
using Settings = PluginHelper.Settings;

namespace SMART
{
	/// <summary>
	/// Holds the plugin's entry point and its helpers; all state for one run lives in the static
	/// SMART plugin object.
	/// </summary>
	class Program
	{
		/// <summary>
		/// emptySummary is what gets reported when nothing sets Summary; Main replaces it only
		/// after the whole check finishes, so an exception leaves this error text in place.
		/// </summary>
		static Plugin SMART = new Plugin
		{
		    emptySummary = "Error getting SMART data"
		};

		/// <summary>
		/// Exit is called after the outer try/catch, so the plugin always reports, even when the
		/// check throws part way through.
		/// </summary>
		private static void Main(string[] args)
		{
			try
			{
				string _;
				// Some VMs will say they are ready for SMART but won't be able to provide valid data or data at all
				// Better just to exit if we are a VM
			    if (!Common.SystemIsVM(out _) || Settings.Load("SMART", "ReportOnVMs", "0").ToBool())
				{
				    bool oneDriveSMARTEnabled = false;
					List<SMARTDrives> drivesList;
					List<string> legacyDirtyDrivesList;
				    string failingDrive = "";
				    var driveOverviews = new List<Tuple<string, string, string>>();

					Logger.Write("DEBUG", "Checking for legacy dirty drives list");
					// This must run before the stored list is loaded, because its names are used
					// only when a drive is first added to that list.
					legacyDirtyDrivesList = CheckLegacyDirtyDrives();

					Logger.Write("DEBUG", "Loading drives list");
					try
					{
					    drivesList = JsonConvert.DeserializeObject<List<SMARTDrives>>(Settings.Load("SMART", "SMARTDrives"));
					    // Reading Count forces a NullReferenceException when the setting is
					    // missing and deserializes to null, so the catch below starts an empty
					    // list in that case too.
					    var _1 = drivesList.Count;
					}
					catch (Exception e)
					{
					    Logger.Write("WARN", "Could not find list of known drives (ignore if this is the first run). Error: " + e.Message);
					    drivesList = new List<SMARTDrives>();
					}

					var si = new SmartInfo();
					Logger.Write("DEBUG", "Populating SMART drive list");
					// Populate runs smartctl.exe synchronously, so si.Drives is complete before
					// the loop starts.
					si.Populate();

					foreach (SmartInfo.Drive drive in si.Drives)
					{
						var thisDrive = new Plugin.Metadata
						{
							datatype = "array"
						};

					    bool driveDirty = false;
					    string serialString = "";
					    string healthString = "";
					    int driveIndex = -1;

						// A drive with no mount path can't be identified, so it gets no metadata
						// and doesn't affect oneDriveSMARTEnabled.
						if (!String.IsNullOrWhiteSpace(drive.Mount))
						{
					        if (drive.Enabled)
					        {
					            oneDriveSMARTEnabled = true;
					        }
							// The display name is also half of the key used to match the stored
							// list, so the same physical drive must keep yielding the same Model
							// text between runs to be recognised.
							thisDrive.name = (!String.IsNullOrWhiteSpace(drive.Model)) ? drive.Model.Trim() : drive.Mount.Trim();
							// Skip "drives" that are packet interface devices
							if (!String.IsNullOrWhiteSpace(drive.EnabledMessage) && !drive.EnabledMessage.Contains("Packet Interface Devices"))
							{
								Logger.Write("DEBUG", "Reporting on drive " + thisDrive.name);
								if (!String.IsNullOrWhiteSpace(drive.Serial))
								{
								    serialString = drive.Serial.Trim();
									thisDrive.AddChildren("serial", serialString);
								}

							    // Matching uses name and serial together, and the loop doesn't
							    // break, so if duplicate entries exist the last one wins. A drive
							    // with no serial matches on its name plus "".
							    for (var i = 0; i < drivesList.Count; i++)
							    {
							        if (drivesList[i].Name == thisDrive.name && drivesList[i].Serial == serialString)
							        {
							            driveIndex = i;
							        }
							    }

							    // Drive not in list, add it and see if legacy files wanted this dirty
                                if (driveIndex == -1)
								{
								    // A new entry starts clean unless the one-time legacy list
								    // named it, which is how dirty flags from the old setting
								    // carry over.
								    drivesList.Add(new SMARTDrives(thisDrive.name, serialString));
									driveIndex = drivesList.Count - 1;
									if (legacyDirtyDrivesList != null && legacyDirtyDrivesList.Contains(thisDrive.name))
									{
									    drivesList[driveIndex].Dirty = true;
									}
								}

							    // driveDirty records the state from earlier runs only; a failure
							    // found later in this iteration sets the stored flag but not this
							    // local.
							    if (drivesList[driveIndex].Dirty)
							    {
							        driveDirty = true;
							    }
								thisDrive.AddChildren("SMART_enabled", drive.EnabledMessage);

								if (drive.RequestSenseFailure)
								{
									thisDrive.AddChildren("request_sense_error", drive.RequestSenseError);
									SMART.ExitCode = 20;
								}

								// With a request-sense failure, no health state is reported at
								// all, and the exit code stays at the 20 set above unless a later
								// step changes it.
								if (drive.Enabled && !drive.RequestSenseFailure)
								{
									// Default value
									healthString = "Unknown";
									// If once marked dirty. Still bad regardless of changes in drive status
									if (driveDirty)
									{
										healthString = "Known Failure";
									}
									// Latest run info
									else if(drive.Failed)
									{
										healthString = "Failed";
									}
									else if(drive.Failing)
									{
										// A drive that only matches IsFailing still reports as
										// Healthy; the failure is recorded only in the hidden
										// failing_debug child.
										healthString = "Healthy";
										thisDrive.children.Add(new Plugin.Metadata
										{
											name = "failing_debug",
											value = true,
											visible = false
										});
									}
									else
									{
										healthString = "Healthy";
									}
									thisDrive.AddChildren("state", healthString);

									// Provide summary response if failing
									if(drive.Failed && !driveDirty)
									{
										SMART.ExitCode = 2;
										failingDrive = GetDriveList(thisDrive.name, drive.Serial);
										SMART.Summary = failingDrive + " is failing";
										drivesList[driveIndex].Dirty = true;
									}
								}

								// The name, serial and health triple stops a device that smartctl
								// lists more than once from being reported twice. For example, two
								// entries both with "ModelA", "123", "Healthy" give one metadata
								// item.
								if (!driveOverviews.Any(e => e.Item1 == thisDrive.name && e.Item2 == serialString && e.Item3 == healthString))
								{
									SMART.metadata.Add(thisDrive);

								    driveOverviews.Add(new Tuple<string, string, string>(thisDrive.name, serialString, healthString));
								    Logger.Write("DEBUG", "Adding new Drive to list: '" + thisDrive.name + "' - '" + serialString + "' - '" + healthString + "'");

                                    // Because driveDirty is false for a drive that failed for the
                                    // first time this run, these summaries apply only to failures
                                    // from earlier runs.
                                    if (driveDirty)
									{
									    failingDrive = GetDriveList(thisDrive.name, drive.Serial);
									    if (drivesList[driveIndex].Ignored)
									    {
                                            // This drive has been marked as to be ignored
                                            SMART.ExitCode = 20;
										    SMART.Summary = failingDrive + " has shown a failing or failed SMART status on a previous run but has been set to be ignored";
									    }
									    else
									    {
										    SMART.Summary = failingDrive + " has shown a failing or failed SMART status on a previous run and is still present";
										    SMART.ExitCode = 2;
									    }
									}
								}
							}
							else
							{
								Logger.Write("DEBUG", "Not reporting on drive " + thisDrive.name + " as it is a packet interface device, and not a hard drive or it does not show itself as SMART enabled");
							}
						}
					}

					Logger.Write("INFO", "Checking windows event log for predicted failures");
					// Only records written since the previous run are matched, so an event is
					// reported once, not on every later run.
					var matches = WindowsLog.GetRecords("System", Settings.LastRunDateTime, "52");

					if (matches.Count() > 0)
					{
						SMART.ExitCode = 2;
						// Each summary is assigned to Summary in turn; the plugin object decides
						// whether later ones replace or add to earlier ones.
						foreach (var message in WindowsLog.GetSummaries(matches))
						{
						    SMART.Summary = message;
						}
					}

					// Saved after every drive is handled, so new drives and flags set this run
					// persist. An exception before this line discards them.
					Settings.Update("SMART", "SMARTDrives", JsonConvert.SerializeObject(drivesList));

                    SMART.emptySummary = oneDriveSMARTEnabled ? "No SMART errors found" : "No attached drives support SMART";
				}
				else
				{
					Logger.Write("DEBUG", "Skipping plugin as it is a VM");
					SMART.Summary = "Skipping plugin as it is a VM";
					SMART.ExitCode = 25;
				}
			}
			catch (Exception e)
			{
				Logger.Write("ERROR", SMART.DefaultTraceback(e));
			}

			SMART.Exit();
		}

		/// <summary>
		/// Returns the drive name, followed by the volumes on it when WMI can map them. For
		/// example, with volumes C: and D: it returns "ModelX, which contains the drive(s) C:/,
		/// D:/,". Any error returns just the name.
		/// </summary>
		private static string GetDriveList(string driveName, string serial)
		{
			StringBuilder outputString = new StringBuilder(driveName);
            StringBuilder driveString = new StringBuilder();

			try
			{
				if (!OS.Is2003OrPrior())
				{
					Logger.Write("DEBUG", "Finding drives for failing device. Serial: " + serial);
					// Backslashes and single quotes are escaped so the serial stays inside the
					// quoted WQL string literal. A null serial throws here, and the catch then
					// returns the bare name.
					string escapedSerial = serial.Trim().Replace(@"\", @"\\").Replace("'", @"\'");
					using (var otherSearcher = new ManagementObjectSearcher("SELECT DeviceID FROM Win32_DiskDrive where SerialNumber='" + escapedSerial + "'"))
					{
					    string textResult;
						ManagementObjectCollection otherCollection = otherSearcher.Get();
						if (otherCollection.Count > 0)
						{
							foreach (ManagementObject currentPhysicalObject in otherCollection)
							{
								Logger.Write("DEBUG", "Found DiskDrive connected to serial number.");
								string parentDiskID = currentPhysicalObject["DeviceID"].ToSafeString();
								// DeviceID values such as \\.\PHYSICALDRIVE0 contain backslashes,
								// which must be doubled inside the ASSOCIATORS object path.
								parentDiskID = parentDiskID.Replace(@"\", @"\\");

								// Goes from the physical disk to its partitions, then from each
								// partition to its logical disks. A disk with several partitions
								// or volumes adds one entry per volume.
								using (var logicalSearcher = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskDrive.DeviceID='" + parentDiskID + "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition"))
								{
									ManagementObjectCollection logicalCollection = logicalSearcher.Get();
									if (logicalCollection.Count > 0)
									{
										foreach (ManagementObject currentLogicalObject in logicalCollection)
										{
											Logger.Write("DEBUG", "Found DiskDriveToDiskPartition link.");
											string logicalDiskID = currentLogicalObject["DeviceID"].ToSafeString();
											logicalDiskID = logicalDiskID.Replace(@"\", @"\\");

											using (var diskMapSearcher = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + logicalDiskID + "'} WHERE AssocClass = Win32_LogicalDiskToPartition"))
											{
												ManagementObjectCollection diskMapCollection = diskMapSearcher.Get();
												if (diskMapCollection.Count > 0)
												{
													foreach (ManagementObject currentDiskMap in diskMapCollection)
													{
														Logger.Write("DEBUG", "Found drive associated to disk partition");
														// Caption is preferred and DeviceID is the fallback;
														// a volume with neither is left out.
														textResult = currentDiskMap["Caption"].ToSafeString();
														if (!String.IsNullOrWhiteSpace(textResult))
														{
															driveString.Append(textResult);
															driveString.Append("/, ");
														}
														else
														{
															textResult = currentDiskMap["DeviceID"].ToSafeString();
															if (!String.IsNullOrWhiteSpace(textResult))
															{
																driveString.Append(textResult);
																driveString.Append("/, ");
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
				else
				{
                    Logger.Write("WARN", "Unable to use serial number to find drives on systems older than 2003");
				}
			}
			catch (Exception ex)
			{
				Logger.Write("ERROR", "Error occured while trying to get full drive list associated with " + driveName + ": " + ex.ToString());
				// Clearing drops any partial list built before the error, so the summary never
				// names only some of the volumes.
				driveString.Clear();
			}

            Logger.Write("DEBUG", "driveString (if any): " + driveString.ToString());
            if (!String.IsNullOrWhiteSpace(driveString.ToString()))
            {
                outputString.Append(", which contains the drive(s) " + driveString.ToString());
            }

			// Trim removes the trailing space left by the last separator.
			return outputString.ToString().Trim();
		}

	    /// <summary>
	    /// Reads the older dirtyDrives setting once and deletes it, so the migration happens only
	    /// on the first run that finds it. It returns null when the setting is missing or can't be
	    /// parsed, and then nothing is deleted.
	    /// </summary>
	    public static List<string> CheckLegacyDirtyDrives()
		{
		    List<string> legacyDirtyDrivesList = null;
		    try
		    {
		        legacyDirtyDrivesList = JsonConvert.DeserializeObject<List<string>>(Settings.Load("SMART", "dirtyDrives"));
		        Settings.Delete("SMART", "dirtyDrives", false);
		    }
		    catch
		    {
		        // Ignored
		    }

			return legacyDirtyDrivesList;
		}
	}

	/// <summary>
	/// Wraps smartctl.exe. Populate must be called before Drives holds anything, and only drives
	/// whose output could be read are added.
	/// </summary>
	class SmartInfo
	{
		public class Drive
		{
			public bool Enabled;
			public string EnabledMessage;
			public string Serial;
			public bool Failed;
			public bool Failing;
			public string Model;
			public string Mount;
			public bool RequestSenseFailure;
			public string RequestSenseError;
		}

		/// <summary>
		/// Marker that GetDriveInformation returns when neither way of reading a scan line gives
		/// usable output; Populate skips drives that return it.
		/// </summary>
		public static string FAILURE_MESSAGE = "WATCHMAN_INTERNAL_FAILURE";

		public List<Drive> Drives = new List<Drive>();


		public void Populate()
		{
		    // Each line of the scan output is treated as one drive. Blank lines produce no device
		    // name in GetDriveInformation and so are skipped.
		    string[] drives = Regex.Split(Run("-a --scan"), "\r\n|\r|\n");
			var enabledMatch = new Regex("SMART support is:\\s*Enabled", RegexOptions.IgnoreCase);
			var enabledMessageMatch = new Regex("SMART support is:\\s*(.*)", RegexOptions.IgnoreCase);
			var serialMatch = new Regex("Serial Number:\\s*(.*)", RegexOptions.IgnoreCase);
			var failureMatch = new Regex("SMART overall-health self-assessment test result:\\s*(.*)", RegexOptions.IgnoreCase);
			var modelFamilyMatch = new Regex("Model Family:\\s*(.*)", RegexOptions.IgnoreCase);
			var deviceModelMatch = new Regex("Device Model:\\s*(.*)", RegexOptions.IgnoreCase);
			var vendorMatch = new Regex("Vendor:\\s*(\\w+)", RegexOptions.IgnoreCase);
			var productMatch = new Regex("Product:\\s*(\\w+)", RegexOptions.IgnoreCase);
			var requestSenseMatch = new Regex("Request sense failed, (.*)\\s*", RegexOptions.IgnoreCase);

			foreach (string driveNameMatch in drives)
			{
				try
				{
					Logger.Write("DEBUG", "Found drive " + driveNameMatch);
					string smartOutput = GetDriveInformation(driveNameMatch, out var driveMatch);
					// Each line is wrapped in its own try/catch, so one bad drive is logged and
					// the rest are still read.
					if (smartOutput != SmartInfo.FAILURE_MESSAGE && !String.IsNullOrWhiteSpace(driveMatch))
					{
						var scannedDrive = new Drive
						{
						    Mount = driveMatch
						};

	                    // Look for enabled
						scannedDrive.Enabled = enabledMatch.Match(smartOutput).Success;

						// Grab the SMART enabled message
						Match driveInfoMatch = enabledMessageMatch.Match(smartOutput);
						if (driveInfoMatch.Success)
						{
							scannedDrive.EnabledMessage = driveInfoMatch.Groups[1].Value;
						}

						// Grab the drive model (may not always exist)
						driveInfoMatch = modelFamilyMatch.Match(smartOutput);
						if (driveInfoMatch.Success)
						{
							scannedDrive.Model = driveInfoMatch.Groups[1].Value;
						}
						else
						{
							driveInfoMatch = deviceModelMatch.Match(smartOutput);
							if (driveInfoMatch.Success)
							{
								scannedDrive.Model = driveInfoMatch.Groups[1].Value;
							}
							else
							{
								string vendor= "", product= "";
								driveInfoMatch = vendorMatch.Match(smartOutput);
								if (driveInfoMatch.Success)
								{
									vendor = driveInfoMatch.Groups[1].Value.Trim();
								}

								driveInfoMatch = productMatch.Match(smartOutput);
								if (driveInfoMatch.Success)
								{
								    product = driveInfoMatch.Groups[1].Value.Trim();
								}

								if (!String.IsNullOrWhiteSpace(vendor) || !String.IsNullOrWhiteSpace(product))
								{
								    string output = "";
									if (!String.IsNullOrWhiteSpace(vendor))
									{
										output = vendor;
									}

									if (!String.IsNullOrWhiteSpace(product))
									{
										if(!String.IsNullOrWhiteSpace(vendor))
										{
											output += " - ";
										}
										output += product;
									}

									scannedDrive.Model = output;
								}
								else
								{
									Logger.Write("DEBUG", "Could not find more accurate model name. Using default full drive name");
								}
							}
						}

	                    // Grab the serial number (may not always exist)
						driveInfoMatch = serialMatch.Match(smartOutput);
						if (driveInfoMatch.Success)
						{
							scannedDrive.Serial = driveInfoMatch.Groups[1].Value;
						}

						// The same pattern is matched twice: once for the flag and once for the
						// captured error text.
						scannedDrive.RequestSenseFailure = requestSenseMatch.Match(smartOutput).Success;
						driveInfoMatch = requestSenseMatch.Match(smartOutput);
						if (driveInfoMatch.Success)
						{
							scannedDrive.RequestSenseError = driveInfoMatch.Groups[1].Value;
						}

						if (scannedDrive.Enabled)
						{
							driveInfoMatch = failureMatch.Match(smartOutput);
							// Without a readable overall-health line, or after a request-sense
							// failure, the drive counts as not failed and IsFailing is not run, so
							// Failing stays false.
							if (scannedDrive.RequestSenseFailure || !driveInfoMatch.Success)
							{
								Logger.Write("INFO", "Drive " + scannedDrive.Mount + " does not support request sense logging, SMART status will not be available: " + scannedDrive.RequestSenseError);
								driveInfoMatch = failureMatch.Match(smartOutput);
								if (driveInfoMatch.Success)
								{
									Logger.Write("DEBUG", "SMART Value: " + driveInfoMatch.Groups[1].Value);
								}
								scannedDrive.Failed = false;
							}
							else
							{
								Logger.Write("DEBUG", driveInfoMatch.Groups[1].Value);
								// Any result that contains neither "Passed" nor "Unknown", in any
								// case, counts as failed; for example "FAILED!" gives true.
								scannedDrive.Failed = !driveInfoMatch.Groups[1].Value.ContainsIgnoreCase("Passed") && !driveInfoMatch.Groups[1].Value.ContainsIgnoreCase("Unknown");
							    scannedDrive.Failing = IsFailing(smartOutput);
							}
						}
						else
						{
							Logger.Write("INFO", "Drive " + scannedDrive.Mount + " does not have SMART enabled");
						}

						this.Drives.Add(scannedDrive);
					}
				}
				catch
				{
					Logger.Write("ERROR", "Something went wrong getting info for " + driveNameMatch);
				}
			}
		}

		/// <summary>
		/// Gets the device name from one scan line and returns smartctl's full report for it,
		/// setting driveName to "" when the device can't be read.
		/// </summary>
		private static string GetDriveInformation(string fullName, out string driveName)
		{
			string output = "";

			// Grab the actual drive. I.E. "physicaldrive0" or "/dev/hba:C0T0L0"
			var firstAttempt = new Regex("(.*)\\s*-", RegexOptions.Multiline);
			var secondAttempt = new Regex("(.*)\\s#", RegexOptions.Multiline);
			Match driveMatchObject = firstAttempt.Match(fullName);

			driveName = driveMatchObject.Groups[1].Value;

			if (driveMatchObject.Success && !String.IsNullOrWhiteSpace(driveName))
			{
				output = Run("-i -H -c -A -l error -l selftest " + driveName);
	            // When smartctl asks for a device type, both values are cleared so the second
	            // pattern gets a try below.
	            if (output.ContainsIgnoreCase("Please specify device type with the -d option"))
	            {
	                Logger.Write("DEBUG", "Attempting backup drive check as current check ran into an error.");
	                Logger.Write("DEBUG", "Output: " + output);
	                driveName = "";
	                output = "";
	            }
			}

		    // Also reached when the first pattern didn't match at all. The second pattern captures
		    // everything before the last " #".
		    if (String.IsNullOrWhiteSpace(driveName))
		    {
		        driveMatchObject = secondAttempt.Match(fullName);
		        driveName = driveMatchObject.Groups[1].Value;
	            if (driveMatchObject.Success && !String.IsNullOrWhiteSpace(driveName))
	            {
	                output = Run("-i -H -c -A -l error -l selftest " + driveName);
	                if (output.ContainsIgnoreCase("Please specify device type with the -d option"))
	                {
	                    Logger.Write("DEBUG", "Backup check ran into an error. Skipping drive");
	                    Logger.Write("DEBUG", "Output: " + output);
	                    driveName = "";
						// Returning the marker, rather than "", lets Populate tell a refused
						// device apart from an unreadable line.
						output = SmartInfo.FAILURE_MESSAGE;
	                }
	            }
		    }
	        
			return output;
		}

		private static string Run(string command)
		{
			var process = new System.Diagnostics.Process();
			process.StartInfo.UseShellExecute = false;
			process.StartInfo.RedirectStandardOutput = true;
			process.StartInfo.ErrorDialog = false;
			process.StartInfo.FileName = "smartctl.exe";
			process.StartInfo.Arguments = command;

			process.Start();
			// Standard output is read to the end before WaitForExit; waiting first could block
			// forever once the pipe buffer fills. The exit code is not checked and standard error
			// is not captured.
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();

			return output;
		}

		/// <summary>
		/// Returns true if any one of four independent checks flags the report. Each check has its
		/// own try/catch, so a parse error in one still lets the others run.
		/// </summary>
		private static bool IsFailing(string output)
		{
			bool failed = false;

			string[] badStrings =
			{
	            "FAILURE",
				"FATAL",
				"DAMAGE",
			};

			var selfTest = new Regex("Self-test execution status:\\s+\\(\\s+([\\w]+)+\\)");
			// Group 1 is the attribute id at the start of a table row, group 2 the ninth column
			// and group 3 the tenth, which must be all digits.
			var attributes = new Regex("\\s(\\d+)\\s+[\\w-._,]+\\s+[\\w-._,]+\\s+\\d+\\s+\\d+\\s+\\d+\\s+[\\w-._,]+\\s+[\\w-._,]+\\s+([\\w-._,]+)\\s+(\\d+)");
			var selfTestLogs = new Regex(@"SMART Error Log Version: \d+\s+(.+)");
			var selfTestResultStrings = new Regex("#[\\s\\d]+([\\w_.,\\-\\s]+)%");
			
			Match selfTestMatches = selfTest.Match(output);
			MatchCollection attributeMatches = attributes.Matches(output);
			Match selfTestLogMatches = selfTestLogs.Match(output);
			MatchCollection selfTestResultString = selfTestResultStrings.Matches(output);
			int result;

			try
			{
				// The captured status is parsed as decimal and shifted right 4 bits. For example,
				// 121 becomes 7 and is flagged, while 0 becomes 0 and is not. A missing match
				// parses "" and throws, which is only logged.
				result = Int32.Parse(selfTestMatches.Groups[1].Value);
				result >>= 4;

				if (result >= 3 && result <= 7)
				{
					failed = true;
				}
			}
			catch (Exception e)
			{
				Logger.Write("ERROR", "Unable to parse self-test result status: " + e.Message);
			}


			foreach (Match match in attributeMatches)
			{
				try
				{
					if (CheckAttributes(match.Groups[1].Value, match.Groups[2].Value, Int32.Parse(match.Groups[3].Value)))
					{
						failed = true;
						// Optionally print reason
						Logger.Write("INFO", "Reason for failure mark: " + match.Groups[0].Value);
					}
				}
				catch (Exception e)
				{
	                Logger.Write("ERROR", "Error trying to read a matched regex: " + e.Message);
				}
			}

			try
			{
				// If there is no "SMART Error Log Version" line, the capture is "". It then
				// doesn't contain "NO ERRORS LOGGED", so the drive is flagged.
				if(!selfTestLogMatches.Groups[1].Value.ToUpper().Contains("NO ERRORS LOGGED"))
				{
					failed = true;
					// Optionally print reason
					Logger.Write("INFO", "Reason for failure mark: " + selfTestLogMatches.Groups[0].Value);
				}
			}
			catch (Exception e)
			{
	            Logger.Write("ERROR", "Error checking self-test logs: " + e.Message);
			}

			try
			{
				// Each match is the text between a self-test log entry number and the next "%".
				// Any of the bad words in it, in any case, flags the drive.
				foreach (Match currentTestResultString in selfTestResultString)
				{
					foreach (string s in badStrings)
					{
						if (currentTestResultString.Groups[1].Value.ToUpper().Contains(s))
						{
							failed = true;
							// Optionally print reason
							Logger.Write("INFO", "Reason for failure mark: " + currentTestResultString.Groups[0].Value);
						}
					}
				}
			}
			catch (Exception e)
			{
	            Logger.Write("ERROR", "Error checking the self-test result strings: " + e.Message);
			}

			return failed;
		}

		/// <summary>
		/// Applies the per-id rule to one attribute row. Ids 5, 196, 197 and 198 also flag a raw
		/// value from 1 to 999999: 8 flags, while 0 and 1000000 do not. Id 190 is checked with
		/// checkIgnored, so it never flags, and 196 can flag only through its raw value.
		/// </summary>
		private static bool CheckAttributes(string id, string status, int rawValue)
		{
			bool failed = false;
			switch (id)
			{
				case "5":
					if (ContainsInThePast(status))
					{
						failed = true;
					}
					if (rawValue > 0 && rawValue < 1000000)
					{
						failed = true;
					}
					break;
				case "190":
					if (ContainsInThePast(status, true))
					{
						failed = true;
					}
					break;
				case "196":
					if (ContainsInThePast(status, true))
					{
						failed = true;
					}
					if (rawValue > 0 && rawValue < 1000000)
					{
						failed = true;
					}
					break;
				case "197":
					if (ContainsInThePast(status))
					{
						failed = true;
					}
					if (rawValue > 0 && rawValue < 1000000)
					{
						failed = true;
					}
					break;
				case "198":
					if (ContainsInThePast(status))
					{
						failed = true;
					}
					if (rawValue > 0 && rawValue < 1000000)
					{
						failed = true;
					}
					break;
				default:
					if (ContainsInThePast(status))
					{
						failed = true;
					}
					break;
			}
			return failed;
		}

		/// <summary>
		/// Matches "IN_THE_PAST" in any case. With checkIgnored set, a match is only logged and
		/// false is returned.
		/// </summary>
		private static bool ContainsInThePast(string status, bool checkIgnored = false)
		{
			bool failed = false;
			if (status.ToUpper().Contains("IN_THE_PAST"))
			{
			    if (checkIgnored)
			    {
	                Logger.Write("DEBUG", "Found item with IN_THE_PAST but could not determine if set to ignore. Skipping");
	            }
			    else
			    {
			        failed = true;
			    }
			}
			
			return failed;
		}
	}
}
