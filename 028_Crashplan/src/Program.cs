/*
 * Reads the logs of each CrashPlan install on a Windows machine and reports their backup state
 * through one shared Plugin result. Main checks the service state, then gets every log folder from
 * GetPath. For each folder it builds a CrashPlanInfo, which ParseFile fills from app.log and
 * ParseRestore fills from restore_files.log.0, and turns that into metadata plus ExitCode and
 * Summary. A later Summary assignment replaces an earlier one. GetMissingFiles runs only after an
 * incomplete backup set has changed the result. Each install's GUID and user are saved as JSON
 * settings, and the next run compares against them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.ServiceProcess;
using PluginHelper;
using System.Text;

namespace Crashplan
{
	class Program
	{
		/// <summary>
		/// Every branch in Main writes ExitCode and Summary to this one static result. Main
		/// replaces emptySummary when no data folders are found.
		/// </summary>
		static Plugin crashplan = new Plugin()
		{
			emptySummary = "No stale backups or backup issues detected"
		};

		/// <summary>
		/// Used for the service lookups in Main.
		/// </summary>
		const string SERVICE_NAME = "CrashPlanService";
		/// <summary>
		/// Walks app.log once from top to bottom. For each line, only the first matching keyword
		/// branch runs. A repeated keyword overwrites the earlier value, so the value nearest the
		/// end of the file wins. Each field has its own try, so one malformed line is logged at
		/// DEBUG and skipped. If the file can't be read, ERROR is logged and parsedInfo keeps its
		/// constructor defaults.
		/// </summary>
		private static void ParseFile(ref CrashPlanInfo parsedInfo)
		{
			try
			{
				string[] lines = File.ReadAllLines(parsedInfo.GetLogPath());

				for (int i = 0; i < lines.Length; i++)
				{
					if (lines[i].Contains("CPVERSION"))
					{
						try
						{
							// Keeps the text between the first '=' and the next '-', trimmed, so
							// "CPVERSION = 10.2.1-abc" gives "10.2.1".
							parsedInfo.Ver = lines[i].Split(new char[] { '=' })[1].Split(new char[] { '-' })[0].Trim();
						}
						catch (Exception e)
						{
							Logger.Write("DEBUG", "Problem getting version number: " + e.Message);
						}
						continue;
					}
					else if (lines[i].Contains("USERS"))
					{
						try
						{
							// The user data sits on the line after the USERS header. Moving i
							// forward also stops the outer loop from rescanning that line. If
							// USERS is the last line, the index fault is caught and logged.
							i++;
							string[] splitLine = lines[i].Split(new char[] { ',' });
							// The second comma-separated field is taken as the CrashPlan user
							// name.
							parsedInfo.CrashUser = splitLine[1].Trim();

							foreach (string splitItem in splitLine)
							{
								if (splitItem.Contains("org="))
								{
									// Takes the segment between the first and second '-' of the
									// org value, so "org=5-Sales-x" gives "Sales".
									parsedInfo.Org = splitItem.Split(new char[] { '=' })[1].Split(new char[] { '-' })[1];
								}
							}
						}
						catch (Exception e)
						{
							Logger.Write("DEBUG", "Problem getting user: " + e.Message);
						}
						continue;
					}
					else if (lines[i].Contains("CPGUID"))
					{
						try
						{
							// Text after the first '=' up to the first space, e.g. "CPGUID = 123
							// abc" gives "123".
							parsedInfo.GUID = lines[i].Split(new char[] { '=' })[1].Trim().Split(new char[] { ' ' })[0];
						}
						catch (Exception e)
						{
							Logger.Write("DEBUG", "Problem getting GUID: " + e.Message);
						}
						continue;
					}
					else if (lines[i].Contains("ServiceModel.cpcLicense.expires"))
					{
						try
						{
							// Split('=')[1] keeps only the text up to any second '=' on the line.
							parsedInfo.ExpDate = lines[i].Split('=')[1].Trim();
						}
						catch (Exception e)
						{
							Logger.Write("DEBUG", "Problem getting expiration date: " + e.Message);
						}
						continue;
					}
					else if (lines[i].Contains("DateTime"))
					{
						try
						{
							// Any line containing DateTime that no earlier branch claimed lands
							// here, so LastAct ends up as the last such line's value.
							parsedInfo.LastAct = lines[i].Split('=')[1].Trim();
						}
						catch (Exception e)
						{
							Logger.Write("DEBUG", "Problem getting date of last activity: " + e.Message);
						}
						continue;
					}
					else if (lines[i].Contains("DESTINATIONS"))
					{
						// A DESTINATIONS header is followed by one comma-separated destination
						// line, then one completion line per backup set until a blank line. A
						// destination line with a single field leaves Name empty, and AddToBackups
						// then drops the entry.
						BackupInfo newInfo = new BackupInfo();
						try
						{
							i++;
							string locInfo = lines[i];
							string[] locSplit = locInfo.Split(',');
							if (locSplit.Length > 1)
							{
								// A manifest= field takes priority over the positional name in the
								// second field.
								bool nameFromManifest = false;
								foreach (string loc in locSplit)
								{
									if (loc.Contains("manifest="))
									{
										newInfo.Name = loc.Split('=')[1].Trim();
										nameFromManifest = true;
									}
								}

								if (!nameFromManifest)
								{
									newInfo.Name = locSplit[1].Trim();
								}

								// ParseCache reads the folder named after the last "cache=" on the
								// destination line and returns the last completed backup date, or
								// "".
								string backupLocation = ParseCache(lines[i]);

								if (!String.IsNullOrWhiteSpace(backupLocation))
								{
									newInfo.LastCompleteTime = backupLocation;
								}

								// The pre-increment consumes each following line until a blank
								// one. If the file ends first, the index fault skips AddToBackups
								// for this destination. It also leaves i at the end, which ends
								// the outer loop.
								while (!String.IsNullOrWhiteSpace(lines[++i]))
								{
									newInfo.completionList.Add(CheckComplete(lines[i]));
								}
							}

							parsedInfo.AddToBackups(newInfo);
						}
						catch (Exception e)
						{
							Logger.Write("DEBUG", "Problem getting information on backups: " + e.Message);
						}
						continue;
					}
					else if (lines[i].Contains("BACKUP SET"))
					{
						//"ID [znkdcbrb010149802999566784.770], BACKUP SET Pictures"
						StoredSizeInfo stored = new StoredSizeInfo();
						// Stops the forward scan once a size is read or a dashed separator closes
						// the block.
						bool foundSize = false;
						try
						{
							try
							{
								// The fifth space-separated token is the set name. "ID [x], BACKUP
								// SET Pictures" splits into ID, [x],, BACKUP, SET, Pictures,
								// giving "Pictures". A multi-word name keeps only its first word.
								stored.Name = lines[i].Split(' ')[4].Trim();
							}
							catch
							{
								stored.Name = "";
							}

							// j scans forward on its own and does not move i, so the outer loop
							// still visits these lines afterwards. If the separator comes before
							// any totalSize, Size stays null.
							for (int j = i; j < lines.Length && !foundSize; j++)
							{
								if (lines[j].Contains("totalSize"))
								{
									try
									{
										stored.Size = lines[j].Split('=')[1].Trim();
										// foundSize is set only after a successful parse. A
										// malformed totalSize line therefore lets the scan go on
										// to later lines.
										foundSize = true;
									}
									catch (Exception e)
									{
										Logger.Write("DEBUG", "Problem getting size of backup: " + e.Message);
									}
									continue;
								}
								else if (lines[j].Contains("----------------"))
								{
									foundSize = true;
								}
							}
							// Every BACKUP SET header adds an entry, named or not. Main numbers
							// the unnamed ones.
							parsedInfo.AddToStoredSizes(stored);
						}
						catch
						{
							stored.Name = "";
						}
					}
				}
			}
			catch (Exception e)
			{
				// Covers failure to read the file at all. Per-field failures are handled inside
				// the loop.
				Logger.Write("ERROR", "Problem reading Crashplan log. " + e.Message);
			}
		}

		/// <summary>
		/// Returns the text after the last backslash, so "...\..\..\profile1" gives "profile1". A
		/// path with no backslash is returned whole.
		/// </summary>
		static string GetUser(string user)
		{
			string[] splitpath = user.Split('\\');
			return splitpath[splitpath.Length - 1];
		}

		/// <summary>
		/// Parses a completion line such as "x=Docs: 87.5%". The number between the first ':' and
		/// '%' gives 87.5, and the text between the first '=' and ':' gives "Docs".
		/// </summary>
		static CompletionInfo CheckComplete(string percentString)
		{
			CompletionInfo info = new CompletionInfo();
			// Starts at 100 so an unparseable line counts as complete and never triggers the
			// incomplete-backup alert.
			info.completion = 100;
			try
			{
				info.completion = double.Parse(percentString.Split(':')[1].Trim().Split('%')[0]);

				// The name is parsed after the percentage. If only the name fails, completion
				// keeps its parsed value and name stays null.
				info.name = percentString.Split('=')[1].Split(':')[0].Trim();
			}
			catch (Exception e)
			{
				Logger.Write("DEBUG", "Unable to read the completion of backup: " + e.Message);
			}
			return info;
		}

		/// <summary>
		/// Returns "" when the cache folder's cp.properties is missing or unreadable. Main treats
		/// "" as "No last backup found".
		/// </summary>
		static string ParseCache(string cache)
		{
			string rtnVal = "";
			try
			{
				int startCache = cache.LastIndexOf("cache=") + 6;
				// The cache folder is the rest of the line after the last "cache=". cp.properties
				// is expected directly inside it.
				string cachePath = cache.Substring(startCache, cache.Length - startCache) + "\\cp.properties";
				if (File.Exists(cachePath))
				{
					string[] cacheLines = File.ReadAllLines(cachePath);
					for (int i = 0; i < cacheLines.Length; i++)
					{
						if (cacheLines[i].Contains("lastCompletedBackupTimestamp="))
						{
							// Removes backslashes such as escaped colons and keeps the date part
							// before 'T', so "yyyy-MM-ddThh\:mm" becomes "yyyy-MM-dd". The last
							// matching line wins.
							rtnVal = cacheLines[i].Split('=')[1].Trim().Replace("\\", "").Split('T')[0].Trim();
						}
					}
				}
				else
				{
					Logger.Write("DEBUG", "Could not find file: " + cachePath + ". Skipping last backup time reporting");
				}
			}
			catch (Exception e)
			{
				Logger.Write("DEBUG", "Unable to read last backup time: " + e.Message);
			}
			return rtnVal;
		}

		/// <summary>
		/// Scans restore_files.log.0 backwards to find the newest restore time. The first
		/// timestamped line found from the end sets LastRestoreTime. Each earlier line with the
		/// same timestamp makes latestRestore span from that line to the end of the file. The scan
		/// stops at the first line with a different timestamp. latestRestore is assigned only from
		/// the second matching line on, so a single-line restore sets the time but not the details.
		/// </summary>
		static void ParseRestore(ref CrashPlanInfo parsedInfo)
		{
			// eg. Info  242 9/20/22 9:00AM 27004 {Request:Restore 919379356946741887}  Restoring 1 file(s) (4.85 KB) to C:\Users\<user>\Desktop
			Regex latestRestoreWithTimestampRegex = new Regex(@"[\w]\s+(\d{1,2}\/\d{1,2}\/\d{1,2}\s+\d{1,2}:\d{1,2}[PA]M)\s");
			string latestRestore = "";
			string newLine = "\n";
			Encoding encoding = Encoding.UTF8;
			// "\n" is one byte in UTF-8, so the backward scan moves one byte at a time.
			int newLineLength = encoding.GetByteCount("\n");
			byte[] newLineBytes = encoding.GetBytes(newLine);

			bool foundPrevious = false;

			try
			{
				string restoreLog = parsedInfo.GetRestorePath();
				string currentLine;
				string currentLineTrimmed;

				if (File.Exists(restoreLog))
				{
					// reading from the end of the log file so we don't need to keep reading the file until we get to the end
					FileStream fileStream = new FileStream(restoreLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
					using (fileStream)
					{
						// Because the loop runs while currPos is below the file length, byte 0 is
						// never tested. The first line has no newline before it, so it is never
						// taken as a candidate on its own.
						long numCharsInFile = fileStream.Length / newLineLength;  //assumes something and end of line newline
						long currPos = newLineLength;

						// iterating backwards to avoid reading the whole file
						while (currPos < numCharsInFile && !foundPrevious)
						{
							// With currPos starting at 1, the first probe reads the final byte of
							// the file. Each pass then steps one byte further back.
							fileStream.Seek(-currPos, SeekOrigin.End);
							fileStream.Read(newLineBytes, 0, newLineBytes.Length);

							if (encoding.GetString(newLineBytes) == newLine) // current position is right after the newline character
							{
								// The one-byte Read left the position just after the newline, so
								// this buffer holds everything from the start of the next line to
								// the end of the file.
								byte[] buffer = new byte[fileStream.Length - fileStream.Position];
								fileStream.Read(buffer, 0, buffer.Length);

								currentLine = encoding.GetString(buffer);
								currentLineTrimmed = currentLine.Split('\n')[0]; // taking the first line, there may not even be a second line

								Match matchLog = latestRestoreWithTimestampRegex.Match(currentLineTrimmed);

								// TryParse guards the later DateTime.Parse calls, which use the
								// current culture.
								if (matchLog.Success && DateTime.TryParse(matchLog.Groups[1].Value, out _))
								{
									// DateTime.MinValue is the "no restore seen yet" marker set by
									// RestoreInfo's constructor.
									if (parsedInfo.LastRestoreInfo.LastRestoreTime == DateTime.MinValue)
									{
										parsedInfo.LastRestoreInfo.LastRestoreTime = DateTime.Parse(matchLog.Groups[1].Value);
									}
									else if (DateTime.Parse(matchLog.Groups[1].Value) != parsedInfo.LastRestoreInfo.LastRestoreTime)
									{
										// once we have seen another line with a different timestamp we can stop reading the file since we just need the latest restore
										foundPrevious = true;
										break;
									}
									else
									{
										latestRestore = currentLine;
									}
								}
							}

							currPos += newLineLength;
						}
					}

					if (!string.IsNullOrWhiteSpace(latestRestore))
					{
						// Only called when at least two lines share the newest timestamp.
						ParseLastRestore(latestRestore, ref parsedInfo);
					}
				}
			}
			catch (Exception e)
			{
				Logger.Write("ERROR", "Unexpected error while trying to get last restore information: " + e.Message);
			}
		}

		/// <summary>
		/// Fills Type, Destination and FilesCount from the block ParseRestore kept. Each line is
		/// first stripped of its level, sequence, date, time and numeric field. The message part is
		/// then tried against both the "Restoring" and "completed" patterns. Later lines overwrite
		/// earlier values.
		/// </summary>
		private static void ParseLastRestore(string latestRestore, ref CrashPlanInfo parsedInfo)
		{
			// eg. Info  243 9/20/22 9:00AM 27004 {Request:Restore 919379356946741887}  Restoring 1 file(s) (4.85 KB) to C:\Users\<user>\Desktop
			Regex restoreWithTimestampRegex = new Regex(@"[\w]\s+\d{1,2}\/\d{1,2}\/\d{1,2}\s+\d{1,2}:\d{1,2}[PA]M\s[\d]+\s(.*)");

			// eg. Restoring 1 file(s) (4.85 KB) to C:\Users\<user>\Desktop
			Regex restoreRegex = new Regex("Restoring\\s+(.*)\\s+to\\s+(.*)");

			// eg. Restore 919379356946741887 completed: 1 files @ 16.4 KB/s
			Regex restoreCompletedRegex = new Regex(@"Restore .* completed:\s+(.*)\s@");

			Match matchLog;
			String messageLine;

			foreach (string line in latestRestore.Split('\n'))
			{
				if (!string.IsNullOrWhiteSpace(line))
				{
					matchLog = restoreWithTimestampRegex.Match(line);

					if (matchLog.Success)
					{
						messageLine = matchLog.Groups[1].Value;

						matchLog = restoreRegex.Match(messageLine);

						if (matchLog.Success)
						{
							// here we could get things like which FILE or FOLDER is being restored, may be nice for logging
							parsedInfo.LastRestoreInfo.Type = matchLog.Groups[1].Value;
							// The first group is greedy, so the split happens at the last " to "
							// in the message.
							parsedInfo.LastRestoreInfo.Destination = matchLog.Groups[2].Value;
						}

						matchLog = restoreCompletedRegex.Match(messageLine);
						if (matchLog.Success)
						{
							// here we could get things like file size and bandwidth
							parsedInfo.LastRestoreInfo.FilesCount = matchLog.Groups[1].Value;
							Logger.Write("DEBUG", $"{messageLine}");
						}
					}
				}
			}
		}

		/// <summary>
		/// Collects file names from the most recent warning lines of backup_files.log.0. It reads
		/// back to the 11th newline from the end, or the whole file if there are fewer. It then
		/// walks those lines from last to first, adding each 'W' line's file name. It stops at the
		/// first line starting with 'I'.
		/// </summary>
		public static void GetMissingFiles(ref CrashPlanInfo parsedInfo)
		{
			// reading from the end of the log file so we don't need to keep reading the file until we get to the end
			// need to know how long is the end of the line in that machine anyway, both in chars to count, as well as raw bytes to read
			string newLine = "\n";
			Encoding encoding = Encoding.UTF8;
			int newLineLength = encoding.GetByteCount("\n");
			byte[] newLineBytes = encoding.GetBytes(newLine);

			string latestFailed = "";
			bool foundPrevious = false;

			try
			{
				string filesLog = parsedInfo.GetFilesPath();

				if (File.Exists(filesLog))
				{
					// reading from the end of the log file so we don't need to keep reading the file until we get to the end
					using (FileStream fileStream = new FileStream(filesLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						int linesFound = 0;

						long numCharsInFile = fileStream.Length / newLineLength;  //assumes something and end of line newline
						long currPos = newLineLength;

						// iterating backwards to avoid reading the whole file
						while (currPos < numCharsInFile && !foundPrevious)
						{
							fileStream.Seek(-currPos, SeekOrigin.End);

							fileStream.Read(newLineBytes, 0, newLineBytes.Length);

							if (encoding.GetString(newLineBytes) == newLine) // current position is right after the newline character
							{
								// When the file ends with a newline, the first newline counted is
								// that trailing one. Text after the 11th newline therefore holds
								// the last 10 lines plus an empty tail.
								linesFound++;
								if (linesFound == 11) // 11 instead of 10 to account for the final file
								{
									// reading at the end of the file will attempt to read an 11th line
									foundPrevious = true;
									byte[] buffer = new byte[fileStream.Length - fileStream.Position];
									fileStream.Read(buffer, 0, buffer.Length);

									latestFailed = encoding.GetString(buffer);

								}
							}

							currPos += newLineLength;
						}

						if (!foundPrevious)
						{
							// if we did not find 11 lines in the file it means we will have to use the whole file (from the start of the file)

							fileStream.Seek(0, SeekOrigin.Begin);
							// newLineBytes is reused as the buffer for the whole file.
							newLineBytes = new byte[fileStream.Length];
							fileStream.Read(newLineBytes, 0, newLineBytes.Length);
							latestFailed = encoding.GetString(newLineBytes);
						}
					}
				}

				if (!string.IsNullOrWhiteSpace(latestFailed))
				{
					string[] allLines = latestFailed.Split('\n');
					foundPrevious = false;

					// Starts at the last piece, at most index 10, and moves toward the top.
					// MissingFiles is therefore ordered from newest line to oldest.
					for (int i = Math.Min(10, allLines.Length - 1); i >= 0 && !foundPrevious; i--)
					{
						if (!string.IsNullOrWhiteSpace(allLines[i]))
						{
							// An 'I' line marks where the run of warnings begins, so nothing above
							// it is read.
							if (allLines[i][0] == 'I')
							{
								foundPrevious = true;
								continue;
							}
							else if (allLines[i][0] == 'W')
							{
								try
								{
									string fileLine = allLines[i].Split('{')[0];
									int nameIndex = fileLine.IndexOf('-');
									// Keeps the text between the first '-' and the first '{'. "W
									// 123 - C:\data\a.txt {x}" gives "C:\data\a.txt". Without a
									// '-', IndexOf gives -1 and the whole part before '{' is kept.
									parsedInfo.MissingFiles.Add(fileLine.Substring(nameIndex + 1, fileLine.Length - (nameIndex + 1)).Trim());
								}
								catch (Exception e)
								{
									Logger.Write("ERROR", "Bad parsing of line " + allLines[i] + ": " + e.Message);
								}
							}
							else
							{
								Logger.Write("ERROR", "Unexpected line encountered while reading failed files: " + allLines[i]);
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.Write("ERROR", "Problem getting files in " + parsedInfo.GetFilesPath() + ": " + e.Message);
			}
		}

		public class Settings
		{
			public Dictionary<string, Install> Installs = new Dictionary<string, Install>();


			public class Install
			{
				public string guid;
				public string username;
			}
		}

		static void Main(string[] args)
		{
			try
			{
				// Remove legacy settings
				try
				{
					// Older runs stored a single username and GUID. Both keys are replaced by the
					// combinedSettings JSON, and any delete failure is ignored.
					PluginHelper.Settings.Delete("crashplan", "Username", false);
					PluginHelper.Settings.Delete("crashplan", "Guid", false);
				}
				catch { }

				#region Begin reporting process

				// make sure the service is running
				Logger.Write("DEBUG", "Checking for installed Crashplan service");
				// Only Stopped and Paused change the result. A running or pending service leaves
				// ExitCode and Summary untouched.
				if(Common.GetServiceInfo(SERVICE_NAME).HasValue)
				{
					ServiceController service = new ServiceController("CrashPlanService");
					switch (service.Status)
					{
						case ServiceControllerStatus.Stopped:
							// A stopped service inside its delayed-start window gets 20 instead of
							// 2.
							if (Common.ServiceWithinDelay(SERVICE_NAME))
							{
								crashplan.ExitCode = 20;
								crashplan.Summary = "Crashplan service is currently stopped but set to automatically start on a delay";
							}
							else
							{
								crashplan.ExitCode = 2;
								crashplan.Summary = "Crashplan is installed but the service is not running.";
							}
							break;

						case ServiceControllerStatus.Paused:
							crashplan.ExitCode = 2;
							crashplan.Summary = "Crashplan is installed but the service is paused.";
							break;
					};
				}
				else
				{
					Logger.Write("WARN", "Could not find CrashPlan service (ignore if installed as single user rather than all users)");
				}

				try
				{
					Logger.Write("DEBUG", "Loading previous CrashPlan settings");
					Settings oldSettings;
					try
					{
						// If loading or parsing fails, an empty Settings is used instead. Later
						// comparisons then find no previous install and log at DEBUG.
						oldSettings = JsonConvert.DeserializeObject<Settings>(PluginHelper.Settings.Load("crashplan", "combinedSettings"));
					}
					catch (Exception e)
					{
						Logger.Write("WARN", "Could not parse existing Crashplan settings (disregard if first run) " + e.Message);
						oldSettings = new Settings();
					}

					Settings newSettings = new Settings();
					Logger.Write("DEBUG", "Checking for CrashPlan data folder paths");

					// Each tuple holds a log folder ending in a backslash and the profile label
					// used as PathUser.
					List<Tuple<string, string>> parsedPath = GetPath();

					List<string> notSetUpInstalls = new List<string>();
					bool outputtedPlugin = false;

					if (parsedPath.Count > 0)
					{
						foreach (Tuple<string, string> path in parsedPath)
						{
							Logger.Write("DEBUG", "Running CrashPlan install for " + path.Item2);
							CrashPlanInfo parsedInfo = new CrashPlanInfo(path.Item1, path.Item2);
							ParseFile(ref parsedInfo);
							ParseRestore(ref parsedInfo);

							// An install counts as set up only if a user was parsed and it is not
							// the literal text "null".
							if (!string.IsNullOrWhiteSpace(parsedInfo.CrashUser) && parsedInfo.CrashUser != "null")
							{
								Logger.Write("INFO", parsedInfo.PathUser + " CrashPlan install found and read, reporting on results");
								Plugin.Metadata crashplanMetadata = new Plugin.Metadata()
								{
									datatype = "array",
									name = parsedInfo.PathUser
								};
								outputtedPlugin = true;
								bool completeWhitelistValues = false;

								Plugin.Metadata metaBackups;

								// Gives unnamed stored sets the keys 1, 2, ... in the order they
								// appeared in the log.
								int curNumber = 1;

								crashplanMetadata.AddChildren("user", parsedInfo.CrashUser);
								crashplanMetadata.AddChildren("crash_plan_version", "v" + parsedInfo.Ver);
								crashplanMetadata.AddChildren("organization", parsedInfo.Org);
								crashplanMetadata.AddChildren("guid", parsedInfo.GUID);
								crashplanMetadata.AddChildren("expiration_date", parsedInfo.ExpDate);
								crashplanMetadata.AddChildren("last_activity", parsedInfo.LastAct);

								foreach (StoredSizeInfo sizeInfo in parsedInfo.StoredSizes)
								{
									string name;

									if (string.IsNullOrWhiteSpace(sizeInfo.Name))
									{
										name = (curNumber++).ToString();
									}
									else
									{
										name = sizeInfo.Name;
									}
									// Produces keys such as "backup_set_Pictures_size" or
									// "backup_set_1_size".
									crashplanMetadata.AddChildren("backup_set_" + name + "_size", sizeInfo.Size);
								}

								foreach (BackupInfo info in parsedInfo.Backups)
								{
									metaBackups = new Plugin.Metadata { name = info.Name };
									if (!string.IsNullOrWhiteSpace(info.LastCompleteTime))
									{
										metaBackups.value = "Last backup on " + info.LastCompleteTime;
										try
										{
											DateTime cleanTime;
											if (PluginHelper.Settings.MonitorBackups)
											{
												// A backup is stale when its date is older than now
												// minus BackupWarnInterval days. With an interval of
												// 7, a backup 10 days old is stale. An unparseable
												// date is never stale.
												if (DateTime.TryParse(info.LastCompleteTime, out cleanTime) && cleanTime < DateTime.Now.AddDays(-PluginHelper.Settings.BackupWarnInterval))
												{
													// With no restore found, LastRestoreTime is
													// MinValue, so any parsed backup date is later and
													// the result is 2.
													if (cleanTime > parsedInfo.LastRestoreInfo.LastRestoreTime) // backup more recent than last restore
													{
														crashplan.ExitCode = 2;
														crashplan.Summary = $"Backup to {metaBackups.name} has not completed in over {PluginHelper.Settings.BackupWarnInterval} days";
													}
													else // backup is outdated, but last restore is more recent so we inform and ignore
													{
														crashplan.ExitCode = 20;
														crashplan.Summary = $"Backup to {metaBackups.name} has not completed in over {PluginHelper.Settings.BackupWarnInterval} days but a more recent restore exists";
													}
												}
											}
										}
										catch (Exception e)
										{
											Logger.Write("ERROR", "Error comparing last backup to BackupWarnInterval limit: " + e.Message);
										}
									}
									else
									{
										// Without a cache date, the destination is reported with
										// 20 whatever MonitorBackups is set to.
										metaBackups.value = "No last backup found";
										crashplan.ExitCode = 20;
										crashplan.Summary = "No found date for the last time a backup fully completed";
									}
									crashplanMetadata.children.Add(metaBackups);

									foreach (CompletionInfo completeInfo in info.completionList)
									{
										int curNum = 1;
										try
										{
											// Each set's progress goes under the destination's
											// name, e.g. "Backup set Docs: 87.5%", rounded to two
											// decimals.
											crashplanMetadata.AddChildren(info.Name, "Backup set " +
											(string.IsNullOrWhiteSpace(completeInfo.name) ? (curNum++).ToString() : completeInfo.name) +
												": " + Math.Round(completeInfo.completion, 2) + "%");

											if (completeInfo.completion < 100)
											{
												// AlertOnIncomplete is read with a default of 0.
												bool alertIncomplete = PluginHelper.Settings.Load("crashplan", "AlertOnIncomplete", 0).ToBool();
												int restoreLimit = 0;

												// With alerting off, every set under 100% yields 20.
												// With it on, only sets below AlertThreshold
												// (default 60) yield 2. For example, with alerting
												// on, 45% gives 2 and 80% changes nothing. A
												// non-integer threshold changes nothing.
												if (!alertIncomplete || (int.TryParse(PluginHelper.Settings.Load("crashplan", "AlertThreshold", 60), out restoreLimit) && completeInfo.completion < restoreLimit))
												{
													crashplan.ExitCode = (alertIncomplete) ? 2 : 20;
													crashplan.Summary = "Backup to " + metaBackups.name + " backup set " +
													completeInfo.name + " is not complete. (" + Math.Round(completeInfo.completion, 2) + "%)";
													// Marks that an incomplete set changed the result,
													// which triggers the missing-file scan below.
													completeWhitelistValues = true;
												}
											}
										}
										catch (Exception e)
										{
											Logger.Write("ERROR", "Error trying to see if we should report on an incomplete backup: " + e.Message);
										}
									}
								}

								if (completeWhitelistValues)
								{
									GetMissingFiles(ref parsedInfo);
									foreach (string missing in parsedInfo.MissingFiles)
									{
										// Each file overwrites Summary, so the last one in
										// MissingFiles, the oldest warning scanned, is the one
										// left.
										crashplan.Summary = missing + " failed to backup (" + parsedInfo.PathUser + ")";
									}
								}

								try
								{
									if (oldSettings.Installs.ContainsKey(parsedInfo.PathUser))
									{
										if (parsedInfo.GUID.ToSafeString() != oldSettings.Installs[parsedInfo.PathUser].guid.Trim())
										{
											// will likely not ever see this, but we might want to cover weird situations
											crashplan.Summary = ("Crashplan has been reset!");
											crashplan.ExitCode = 2;
										}
										// A username change is reported only when a previous
										// username was stored. A null stored value makes Trim
										// throw, which the catch logs as WARN.
										if (parsedInfo.CrashUser != oldSettings.Installs[parsedInfo.PathUser].username.Trim() && !string.IsNullOrWhiteSpace(oldSettings.Installs[parsedInfo.PathUser].username))
										{
											crashplan.Summary = ("Username has changed from " + oldSettings.Installs[parsedInfo.PathUser].username + " to " + parsedInfo.CrashUser);
											crashplan.ExitCode = 2;
										}
									}
									else
									{
										Logger.Write("DEBUG", "No existing settings found for crashplan install " + parsedInfo.PathUser);
									}
								}
								catch (Exception e)
								{
									Logger.Write("WARN", "Could not check previous installs (ignore if first time): " + e.Message);
								}

								// Dictionary.Add throws on a duplicate, so each PathUser label
								// must be unique within one run.
								newSettings.Installs.Add(parsedInfo.PathUser, new Settings.Install()
								{
									guid = parsedInfo.GUID,
									username = parsedInfo.CrashUser
								});

								crashplan.metadata.Add(crashplanMetadata);
							}
							else
							{
								notSetUpInstalls.Add(parsedInfo.PathUser);
								Logger.Write("WARN", parsedInfo.PathUser + " has not completed set up. This warning will only be included if no other complete accounts are found.");
							}

							// Restore metadata is added whenever a restore time was found, even
							// for installs that are not set up.
							if (parsedInfo.LastRestoreInfo.LastRestoreTime != DateTime.MinValue)
							{
								Plugin.Metadata metaLastRestore = new Plugin.Metadata()
								{
									name = "Last Restore",
									datatype = "array"
								};

								metaLastRestore.AddChildren("restore_time", parsedInfo.LastRestoreInfo.LastRestoreTime.ToStandardString(true));
								metaLastRestore.AddChildren("type", parsedInfo.LastRestoreInfo.Type);
								metaLastRestore.AddChildren("destination", parsedInfo.LastRestoreInfo.Destination);
								metaLastRestore.AddChildren("count", parsedInfo.LastRestoreInfo.FilesCount);

								crashplan.metadata.Add(metaLastRestore);
							}
						}

						// Installs that are not set up are reported only when no set-up install
						// produced output. The Summary names the last of them.
						if (!outputtedPlugin && notSetUpInstalls.Count > 0)
						{
							foreach (string notSetUp in notSetUpInstalls)
							{
								crashplan.Summary = ("Crashplan for user profile " + notSetUp + " has not completed set-up");
							}
							crashplan.ExitCode = 20;
						}

						// Overwrites the stored settings with this run's set-up installs only.
						// Installs that are not set up are not saved.
						PluginHelper.Settings.Update("crashplan", "combinedSettings", JsonConvert.SerializeObject(newSettings));
					}
					else
					{
						// No log folders at all gives 25, with emptySummary replaced to state the
						// service is not installed.
						crashplan.ExitCode = 25;
						crashplan.emptySummary = "Crashplan service is not installed";
						Logger.Write("INFO", "No CrashPlan data folders were found. Exiting 25 (hidden)");
					}
				}
				catch (Exception e)
				{
					Logger.Write("ERROR", "Could not loop through Crashplan installations. " + e.Message);
				}
				#endregion
			}
			catch (Exception e)
			{
				Logger.Write("DEBUG", crashplan.DefaultTraceback(e));
			}

			// Runs after any handled or unhandled error, so the result is always emitted.
			crashplan.Exit();
		}

		/// <summary>
		/// Looks in ProgramData first, labelled "All Users". It then climbs two levels from the
		/// public desktop folder to the profiles root and checks every subfolder of each profile's
		/// AppData for CrashPlan\log\app.log. A profile without AppData is logged and skipped.
		/// </summary>
		public static List<Tuple<string, string>> GetPath()
		{
			List<Tuple<string, string>> loc = new List<Tuple<string, string>>();
			// check the ProgramData directory first
			if (File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\CrashPlan\log\app.log"))
			{
				loc.Add(new Tuple<string, string>(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\CrashPlan\log\", "All Users"));
			}
			// then check the user directories
			try
			{
				var userPaths = Directory.EnumerateDirectories(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) + @"\..\..");
				foreach (var user in userPaths)
				{
					try
					{
						var legacyPaths = Directory.EnumerateDirectories(user + @"\AppData");
						foreach (var path in legacyPaths)
						{
							if (File.Exists(path + @"\CrashPlan\log\app.log"))
							{
								// The profile folder name becomes the label, so a second AppData
								// subfolder holding a CrashPlan log in the same profile would
								// repeat that label.
								loc.Add(new Tuple<string, string>(path + @"\CrashPlan\log\", GetUser(user)));
							}
						}
					}
					catch
					{
						Logger.Write("WARN", "No AppData or Crashplan folder found for " + user);
					}
				}
			}
			catch (Exception e)
			{
				Logger.Write("ERROR", "Problem getting to users folder: " + e.Message);
			}
			return loc;
		}

		/// <summary>
		/// One backup destination from a DESTINATIONS block. LastCompleteTime stays "" when the
		/// cache file gave no date, and Main treats that as "No last backup found".
		/// </summary>
		public class BackupInfo
		{
			public string Name;
			public string LastCompleteTime;
			public List<CompletionInfo> completionList;

			public BackupInfo()
			{
				Name = "";
				LastCompleteTime = "";
				completionList = new List<CompletionInfo>();
			}
		}

		/// <summary>
		/// Details of the newest restore. LastRestoreTime stays DateTime.MinValue when none was
		/// found, and Main uses that to decide whether to report a restore.
		/// </summary>
		public class RestoreInfo
		{
			private DateTime lastRestoreTime;
			private string filesCount;
			private string destination;
			private string type;

			public DateTime LastRestoreTime
			{
				get
				{
					return this.lastRestoreTime;
				}
				set
				{
					this.lastRestoreTime = value;
				}
			}

			public string FilesCount
			{
				get
				{
					return this.filesCount;
				}
				set
				{
					this.filesCount = value;
				}
			}

			public string Destination
			{
				get
				{
					return this.destination;
				}
				set
				{
					this.destination = value;
				}
			}

			public string Type
			{
				get
				{
					return this.type;
				}
				set
				{
					this.type = value;
				}
			}

			public RestoreInfo()
			{
				this.lastRestoreTime = DateTime.MinValue;
				this.filesCount = "";
				this.destination = "";
				this.type = "";
			}
		}

		/// <summary>
		/// Parsed state for one install, passed by ref through the parse methods and then read by
		/// Main. Path must end with a separator, because the log file names are appended to it
		/// directly.
		/// </summary>
		public class CrashPlanInfo
		{
			private string path;
			public string Path
			{
				get
				{
					return this.path;
				}
			}
			private string pathUser;
			public string PathUser
			{
				get
				{
					return this.pathUser;
				}
			}
			private string crashUser;
			public string CrashUser
			{
				get
				{
					return this.crashUser;
				}
				set
				{
					this.crashUser = value;
				}
			}
			private string ver;
			public string Ver
			{
				get
				{
					return ver;
				}
				set
				{
					this.ver = value;
				}
			}
			private string org;
			public string Org
			{
				get
				{
					return org;
				}
				set
				{
					this.org = value;
				}
			}
			private string guid;
			public string GUID
			{
				get
				{
					return guid;
				}
				set
				{
					this.guid = value;
				}
			}
			private string expDate;
			public string ExpDate
			{
				get
				{
					return this.expDate;
				}
				set
				{
					this.expDate = value;
				}
			}
			private string lastAct;
			public string LastAct
			{
				get
				{
					return this.lastAct;
				}
				set
				{
					this.lastAct = value;
				}
			}
			private List<StoredSizeInfo> storedSizes;
			public List<StoredSizeInfo> StoredSizes
			{
				get
				{
					return storedSizes;
				}
			}
			private List<BackupInfo> backups;
			public List<BackupInfo> Backups
			{
				get
				{
					return backups;
				}
			}
			private List<string> missing;
			public List<string> MissingFiles
			{
				get
				{
					return missing;
				}
				set
				{
					this.missing = value;
				}
			}
			private RestoreInfo lastRestoreInfo;
			public RestoreInfo LastRestoreInfo
			{
				get
				{
					return this.lastRestoreInfo;
				}
				set
				{
					this.lastRestoreInfo = value;
				}
			}

			public CrashPlanInfo(string logFolder, string profileLabel)
			{
				path = logFolder;
				pathUser = profileLabel;
				storedSizes = new List<StoredSizeInfo>();
				backups = new List<BackupInfo>();
				missing = new List<string>();
				lastRestoreInfo = new RestoreInfo();
			}

			public void AddToStoredSizes(StoredSizeInfo input)
			{
				storedSizes.Add(input);
			}

			/// <summary>
			/// Destinations without a name are silently dropped.
			/// </summary>
			public void AddToBackups(BackupInfo input)
			{
				if (!string.IsNullOrWhiteSpace(input.Name))
				{
					backups.Add(input);
				}
			}

			public string GetLogPath()
			{
				return Path + "app.log";
			}

			public string GetFilesPath()
			{
				return Path + "backup_files.log.0";
			}

			public string GetRestorePath()
			{
				return Path + "restore_files.log.0";
			}
		}

		/// <summary>
		/// completion holds a percentage from 0 to 100. CheckComplete sets it to 100 when the line
		/// can't be parsed.
		/// </summary>
		public struct CompletionInfo
		{
			public string name;
			public double completion;
		}

		/// <summary>
		/// Size stays null when no totalSize line followed the BACKUP SET header.
		/// </summary>
		public struct StoredSizeInfo
		{
			public string Name;
			public string Size;
		}
	}

}
