/*
 * Pulls error records out of report text with one regular expression and stores each parsed record
 * in Errors. Filter then copies into CriticalErrors those records whose class name contains one of
 * eight listed class names. Parse must run first, since Filter only reads Errors, and neither list
 * is ever cleared, so repeated calls accumulate records.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
namespace WMI
{
	internal class DiagResults
	{
		public List<DiagResults.ErrorRecord> Errors = new List<DiagResults.ErrorRecord>();
		public List<DiagResults.ErrorRecord> CriticalErrors = new List<DiagResults.ErrorRecord>();
		public void Parse(string data)
		{
			// Each match needs two asterisks, then "Hive/SecondHive, Class, ErrorCode -
			// ErrorText", optional filler, two more asterisks and the details; text that breaks
			// this shape yields no record.
			MatchCollection matches = System.Text.RegularExpressions.Regex.Matches(data, "\\*{2} - (?<Hive>\\w*)\\/(?<SecondHive>\\w*), (?<Class>\\w*), (?<ErrorCode>\\w*) - (?<ErrorText>[\\w _()\\.]+)[\\s\\n\\w ():]*\\*{2}(?<ErrorDetails>[\\w _()\\.:']+)", RegexOptions.IgnoreCase);
			foreach (Match current in matches)
			{
				try
				{
					DiagResults.ErrorRecord errorRecord = new DiagResults.ErrorRecord();
					errorRecord.Hive = current.Groups["Hive"].Value;
					errorRecord.SecondHive = current.Groups["SecondHive"].Value;
					errorRecord.Class = current.Groups["Class"].Value;
					errorRecord.ErrorCode = current.Groups["ErrorCode"].Value;
					errorRecord.ErrorDetails = current.Groups["ErrorDetails"].Value;
					// Built as "Class: ErrorCode - " followed directly by the details and then the
					// error text.
					errorRecord.FullError = errorRecord.Class + ": " + errorRecord.ErrorCode + " - " + errorRecord.ErrorDetails + current.Groups["ErrorText"].Value;
					this.Errors.Add(errorRecord);
				}
				catch
				{
				}
			}
			this.Filter();
		}
		public void Filter()
		{
			foreach (DiagResults.ErrorRecord current in this.Errors)
			{
				// A case-sensitive substring test, so any class name that merely contains one of
				// these also counts as critical.
				if (current.Class.Contains("Win32_WindowsProductActivation") || current.Class.Contains("Win32_PortableBattery") || current.Class.Contains("Win32_Processor") || current.Class.Contains("FirewallProduct") || current.Class.Contains("Win32_OperatingSystem") || current.Class.Contains("Win32_PhysicalMemory") || current.Class.Contains("Win32_ComputerSystem") || current.Class.Contains("Win32_DiskDrive"))
				{
					this.CriticalErrors.Add(current);
				}
			}
		}
		public class ErrorRecord
		{
			public string Hive = "";
			public string SecondHive = "";
			public string Class = "";
			public string ErrorCode = "";
			public string ErrorDetails = "";
			public string FullError = "";
		}
	}
}
