/*
 * Reports the state of the Avast antivirus product through one PluginHelper.Antivirus object that
 * Main fills in step by step and Exit emits at the end. Main first looks up the Windows service.
 * Only when the service exists does it read the per-shield ini files under the common application
 * data folder, the registry version, the update log and settings file, and the quarantine index
 * XML, which is parsed into the ThreatObjects types. Each section has its own existence check or
 * try, so a missing source only logs a message. Anything that escapes them is caught by the outer
 * handler, and Exit is reached on every path.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.ServiceProcess;
using PluginHelper;


namespace Avast
{
	class Program
	{
		
		/// <summary>
		/// Shared result object: every section of Main sets properties or metadata on it, and the
		/// final Exit call reports whatever was collected.
		/// </summary>
		static PluginHelper.Antivirus Avast = new PluginHelper.Antivirus()
		{
			Name = "Avast",
			emptySummary = "No issues found with Avast"
		};
		static string SERVICE_NAME = "avast! Antivirus"; // avast! Antivirus

		static void Main(string[] args)
		{
			try
			{
				// Check if Avast is installed
				ServiceControllerStatus? status = Common.GetServiceInfo(SERVICE_NAME);
				// A null status is treated as the service not being installed, which the else
				// branch at the end handles.
				if (status != null)
				{
					Logger.Write("DEBUG", "Avast Antivirus found. Reporting.");
					
					// Check if Avast is RUNNING
					switch (status)
					{
						// Running and other states fall to the default case and leave Summary and
						// ExitCode unset. A stopped service gets a different summary and code when
						// ServiceWithinDelay returns true.
						case ServiceControllerStatus.Stopped:
							bool delayed = Common.ServiceWithinDelay(SERVICE_NAME);
							if (delayed)
							{
								Avast.Summary = "Avast service is currently stopped but set to automatically start on a delay";
								Avast.ExitCode = 20;
							}
							else
							{
								Avast.Summary = "Avast service is currently stopped";
								Avast.ExitCode = 2;
							}
							break;
						case ServiceControllerStatus.Paused:
							Avast.Summary = "Avast service is currently paused";
							Avast.ExitCode = 2;
							break;
						default:
							break;
					}

					// Get common data
					string localPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\AVAST Software\\";

					// Get features enabled
					if (File.Exists(localPath + "Avast\\FileSystemShield.ini"))
					{
						// Each shield ini is parsed the same way. The engine flag is true only
						// when ProviderEnabled captures exactly "1", so a missing key or a value
						// such as "10" gives false. The shield counts as enabled unless
						// TemporaryDisabled is present and ToBool on its value returns true.
						string fileSystemShieldData = File.ReadAllText(localPath + "Avast\\FileSystemShield.ini");
						var systemProvider = new Regex("ProviderEnabled=(\\d+)");
						var systemTemporaryDisabled = new Regex("TemporaryDisabled=(\\d+)");
						Match systemProviderMatch = systemProvider.Match(fileSystemShieldData);
						Match systemTemporaryDisabledMatch = systemTemporaryDisabled.Match(fileSystemShieldData);
						Avast.HasAntivirusEngine = (systemProviderMatch.Groups[1].Value == "1");
						Avast.AntivirusEnabled = (!systemTemporaryDisabledMatch.Success || !systemTemporaryDisabledMatch.Groups[1].Value.ToBool());
					}
					else
					{
						Logger.Write("DEBUG", "Antivirus file was not found, if service has never been disabled this is expected.");
						// A missing ini file is not treated as an error: the engine is reported as
						// present and enabled.
						Avast.HasAntivirusEngine = true;
						Avast.AntivirusEnabled = true;
					}
					if (File.Exists(localPath + "Avast\\BehaviorShield.ini"))
					{
						string behaviorShieldData = File.ReadAllText(localPath + "Avast\\BehaviorShield.ini");
						var behaviorProvider = new Regex("ProviderEnabled=(\\d+)");
						var behaviorTemporaryDisabled = new Regex("TemporaryDisabled=(\\d+)");
						Match behaviorProviderMatch = behaviorProvider.Match(behaviorShieldData);
						Match behaviorTemporaryDisabledMatch = behaviorTemporaryDisabled.Match(behaviorShieldData);
						Avast.HasAntimalwareEngine = (behaviorProviderMatch.Groups[1].Value == "1");
						Avast.AntimalwareEnabled = (!behaviorTemporaryDisabledMatch.Success || !behaviorTemporaryDisabledMatch.Groups[1].Value.ToBool());
					}
					else
					{
						Logger.Write("DEBUG", "Antimalware file was not found, if service has never been disabled this is expected.");
						Avast.HasAntimalwareEngine = true;
						Avast.AntimalwareEnabled = true;
					}
					if (File.Exists(localPath + "Avast\\Firewall.ini"))
					{
						string firewallData = File.ReadAllText(localPath + "Avast\\Firewall.ini");
						var firewallProvider = new Regex("ProviderEnabled=(\\d+)");
						var firewallTemporaryDisabled = new Regex("TemporaryDisabled=(\\d+)");
						Match firewallProviderMatch = firewallProvider.Match(firewallData);
						Match firewallTemporaryDisabledMatch = firewallTemporaryDisabled.Match(firewallData);
						Avast.HasFirewallEngine = (firewallProviderMatch.Groups[1].Value == "1");
						Avast.FirewallEnabled = (!firewallTemporaryDisabledMatch.Success || !firewallTemporaryDisabledMatch.Groups[1].Value.ToBool());
					}
					else
					{
						Logger.Write("DEBUG", "Firewall file was not found, if service has never been disabled this is expected.");
						Avast.HasFirewallEngine = true;
						Avast.FirewallEnabled = true;
					}

					// Get version
					try
					{
						// A missing key is skipped without a message. A missing Version value
						// still adds metadata through ToSafeString, and a registry exception only
						// logs a warning.
						RegistryKey Key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Avast");
						if (Key != null)
						{
							Avast.AddMetadata("version",
								("v" + Key.GetValue("Version").ToSafeString()));
						}
					}
					catch (Exception e)
					{
						Logger.Write("WARN", "Unable to get Avast version. " + e.Message);
					}

					// Get the time scan was last run.
					// Get the time database was last updated.
					Logger.Write("DEBUG", "Getting time of last update and run");
					// Get last DB Udpate
					string updatePath = localPath + "Persistent Data\\Avast\\Logs\\Update.log";
					if (File.Exists(updatePath))
					{
						FileInfo logInfo = new FileInfo(updatePath);
						// DateTime.Today is midnight, so whole days are counted from the log's
						// last write. A write yesterday at 15:00 gives 9 hours, which is 0 days; a
						// write two days ago at 15:00 gives 1 day. Without the log, HasUpdated
						// becomes false and DaysSinceLastUpdate is not set.
						Avast.DaysSinceLastUpdate = (DateTime.Today - logInfo.LastWriteTime).Days;
					}
					else
					{
						Logger.Write("WARN", "Unable to get last update time. Could not find update file");
						Avast.HasUpdated = false;
					}
					// Get last Time of last scan on all file system.
					try
					{
						String path = localPath + "Avast\\avast5.ini";
						// A missing or unreadable avast5.ini throws here, and the catch below then
						// skips everything else in this block, including the auto-update metadata.
						string data = File.ReadAllText(path);
						double cleanup;
						var softwareHealthRegex = new Regex("\\[SoftwareHealth\\][.\\r\\n]+LastScan=(\\d+)");
						var smartScanRegex = new Regex("\\[SmartScan\\][.\\r\\n]+LastRun=(\\d+)");
						var lastRunRegex = new Regex("LastRun=(\\d+)");
						var vpsUpdateRegex = new Regex("VPSUpdate=(\\w+)");
						var bootTimeScanRegex = new Regex("RawBootTimeScan=(\\d+)");
						var softwareHealthMatch = softwareHealthRegex.Match(data);
						var smartScanMatch = smartScanRegex.Match(data);
						var lastRunMatch = lastRunRegex.Match(data);
						var vpsUpdateMatch = vpsUpdateRegex.Match(data);
						var bootTimeScanMatch = bootTimeScanRegex.Match(data);
						// sdefault acts as a not-found marker. Each candidate scan time starts
						// equal to it and changes only when its regex matches, so if sLast still
						// equals it after all sources, no scan was found.
						DateTime sdefault = TimeStamp.GetUnixTime();
						DateTime sMost = sdefault;
						DateTime mostrecent = sdefault;
						DateTime sLast = sdefault;
						string scanTypeUsed = "Unknown";
						if (softwareHealthMatch.Success)
						{
							cleanup = Double.Parse(softwareHealthMatch.Groups[1].Value);
							sMost = sMost.ToLocalTime().AddSeconds(cleanup);
						}
						if (smartScanMatch.Success)
						{
							cleanup = Double.Parse(smartScanMatch.Groups[1].Value);
							mostrecent = mostrecent.ToLocalTime().AddSeconds(cleanup);
						}
						// When both section timestamps were found, the later one wins; otherwise
						// whichever one exists is used. The plain LastRun value is used only when
						// neither was found.
						if ((sMost != sdefault) && (mostrecent != sdefault))
						{
							// Find more recent scan
							if (mostrecent > sMost)
							{
								sLast = mostrecent;
								scanTypeUsed = "Health Scan";
							}
							else
							{
								sLast = sMost;
								scanTypeUsed = "Smart Scan";
							}
						}
						else if (sMost != sdefault)
						{
							sLast = sMost;
							scanTypeUsed = "Smart Scan";
						}
						else if (mostrecent != sdefault)
						{
							sLast = mostrecent;
							scanTypeUsed = "Health Scan";
						}
						else if (lastRunMatch.Success)
						{
							// Last resort
							Logger.Write("DEBUG", "Using last resort to report last backuptime");
							// This fallback regex takes the first LastRun= anywhere in the file
							// and is not tied to a section.
							sLast = TimeStamp.UnixTimeStampToDateTime(lastRunMatch.Groups[1].Value);
							scanTypeUsed = "Other";
							
						}
						// Check if the machine was booted after the last scan
						if (bootTimeScanMatch.Success)
						{
							// When boot time scans are enabled, the last boot counts as a scan if
							// it is later than sLast. For example, a scan three days ago and a
							// boot yesterday report yesterday's boot as the last scan.
							Avast.AddMetadata("boot_time_scans_enabled", bootTimeScanMatch.Groups[1].Value.ToBool());
							if(bootTimeScanMatch.Groups[1].Value.ToBool())
							{
								// Get last boot
								DateTime bootTime = Attributes.GetLastBoot();
								if (sLast < bootTime)
								{
									Logger.Write("INFO", "Boot time scan was more recent than other found scans.");
									sLast = bootTime;
									scanTypeUsed = "Boot Time Scan";
								}
							}
						}
						// HasScanned is only cleared here. Unless something else set it false, the
						// day count and scan type are reported below.
						if (sLast == sdefault)
						{
							Logger.Write("WARN", "No previous backup found");
							Avast.HasScanned = false;
							scanTypeUsed = "No last scan found";
						}
						// Calculate the number of days since the last scan
						if (Avast.HasScanned)
						{
							Avast.DaysSinceLastScan = (DateTime.Today - sLast.ToLocalTime()).Days;
							Avast.AddMetadata("last_scan_type", scanTypeUsed);
						}


						if (vpsUpdateMatch.Success)
						{
							Avast.AddMetadata("auto_update_settings", vpsUpdateMatch.Groups[1].Value);
						}
					}
					catch (Exception e)
					{
						Logger.Write("WARN", "Unable to read settings file. " + e.Message);
					}

					// Check for threats
					{
						Logger.Write("DEBUG", "Checking for threats");
						try
						{
							Logger.Write("DEBUG", "Checking for found threats");
							ThreatObjects.aswObject aswObjectInstance = new ThreatObjects.aswObject();
							XmlSerializer serializer = new XmlSerializer(typeof(ThreatObjects.aswObject));
							// Reads the quarantine index; a missing file or malformed XML throws
							// into the catch below, and no threats are added. DTD declarations are
							// ignored, and the null resolver keeps external resources from being
							// loaded.
							StreamReader reader = new StreamReader(localPath + "Avast\\chest\\index.xml");
							XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings() { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
							ThreatObjects.aswObject configFile = (ThreatObjects.aswObject)serializer.Deserialize(xmlReader);
							foreach (var threat in configFile.ChestEntry)
							{
								// Only entries moved to the chest within the last seven days are
								// reported. TransferTime is added as seconds to the local-time
								// base from GetUnixTime, and the entry is kept when the result is
								// later than now minus seven days. DetectionTime is computed the
								// same way.
								var cutoff = DateTime.Now;
								var compareTime = cutoff.AddDays(-7);
								DateTime origTime = TimeStamp.GetUnixTime();
								origTime = origTime.ToLocalTime();
								if(compareTime < origTime.AddSeconds(threat.TransferTime))
								{
									Avast.Threats.Add(new Antivirus.Threat()
									{
										FileName = threat.OrigFolder + '\\' + threat.OrigFileName,
										Name = threat.Virus,
										DetectionTime = TimeStamp.GetUnixTime().ToLocalTime().AddSeconds(threat.TransferTime)
									});
								}

							}
						}
						catch (Exception e)
						{
							Logger.Write("WARN", "Unable to check threats found. " + e.Message);
						}
					}
				}
				else
				{
					// When the service is not found, the run is reported as failed with its own
					// exit code and summary, and none of the data sources are read.
					Logger.Write("INFO", "Avast service was not found. Exiting 25 (hidden)");
					Avast.ExitCode = 25;
					Avast.Summary = "Avast Service not installed on system";
					Avast.FailedToRun = true; // If it wasn't found we've failed to run
				}
			}
			catch (Exception e)
			{
				// Any exception not handled by an inner catch lands here. The object is flagged as
				// failed, but Exit still runs below.
				Logger.Write("ERROR", Avast.DefaultTraceback(e));
				Avast.FailedToRun = true;
			}
			Avast.Exit();
		}
	}
}
