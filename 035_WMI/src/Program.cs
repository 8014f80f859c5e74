/*
 * Runs a WMI health check as a plugin: on Vista or later it verifies the repository with winmgmt,
 * then tries a minimal WMI query, and can also log the namespace tree. Failures go through Error,
 * which sets exit code 2, while unexpected exceptions set Critical. Main always reaches Exit at
 * the end, so whatever summary and exit code were set along the way are reported.
 */
using PluginHelper;
using System;
using System.Management;
namespace WMI
{
	internal class Program
	{
		private static Plugin wmiInfo = new Plugin
		{
			emptySummary = "No WMI issues detected"
		};
		/// <summary>
		/// Success phrases from winmgmt in several languages; output in any other language never
		/// matches and is treated as inconsistent.
		/// </summary>
		private static readonly string[] CONSITENT_STRINGS = new string[]
		{
			"WMI repository is consistent",
			"Das WMI-Repository ist konsistent",
			"L'espace de stockage WMI EST cohérent"
		};
		private static void Main(string[] args)
		{
			bool logNamespaces = false;
			try
			{
				for (int i = 0; i < args.Length; i++)
				{
					string arg = args[i];
					// A case-insensitive substring match, so any argument containing the flag
					// turns on namespace logging.
					if (arg.ContainsIgnoreCase("-namespaces"))
					{
						logNamespaces = true;
					}
				}
				if (OS.IsWinVistaOrHigher())
				{
					Logger.Write("DEBUG", "Running WMI consistency check");
					Run.Command command = new Run.Command("winmgmt", "")
					{
						Arguments = "/verifyrepository"
					};
					command.Execute();
					bool consistent = false;
					// A null output is replaced by a message that matches none of the phrases, so
					// it falls through to Error.
					string output = command.Output ?? "No output returned from repository consitency check";
					Logger.Write("DEBUG", output);
					for (int j = 0; j < CONSITENT_STRINGS.Length; j++)
					{
						string value = CONSITENT_STRINGS[j];
						if (output.ContainsIgnoreCase(value))
						{
							consistent = true;
						}
					}
					if (consistent)
					{
						wmiInfo.emptySummary = "WMI Repository is consistent and no issues detected";
						wmiInfo.Summary = "WMI Repository is consistent";
					}
					else
					{
						Program.Error();
					}
				}
				try
				{
					Logger.Write("DEBUG", "Running simple WMI check");
					PluginHelper.WMI.Query query = new PluginHelper.WMI.Query("SELECT * FROM ", false, "", null);
					query.Run(false);
					PluginHelper.WMI.Connection connection = new PluginHelper.WMI.Connection("", "", null);
					if (!connection.Run(query))
					{
						wmiInfo.Summary = "Error found with WMI: " + connection.ErrorResults;
						Program.Error();
					}
				}
				catch (SystemException ex)
				{
					Logger.Write("INFO", "Generic issue found with WMI");
					wmiInfo.Summary = "Generic issue connecting to WMI: " + ex.Message;
					Program.Error();
				}
				if (logNamespaces)
				{
					Program.LogWMI("root");
				}
			}
			catch (Exception ex)
			{
				Logger.Write("ERROR", "Issue running wmi diag scripts: " + ex.ToString());
				wmiInfo.Summary = "Issue running wmi diag scripts: " + ex.ToString();
				wmiInfo.ExitCode = (int)Plugin.ExitCodes.Critical;
			}
			wmiInfo.Exit();
		}
		private static void Error()
		{
			wmiInfo.ExitCode = 2;
			wmiInfo.Summary = "Unable to verify WMI classes";
			wmiInfo.Summary = "Other plugins may not work correctly until this is resolved";
			wmiInfo.Summary = "Run WMIDiag.vbs CheckConsistency or winmgmt for more information";
		}
		/// <summary>
		/// Walks namespaces depth-first: it logs the path, lists the __namespace instances under it
		/// and recurses with each Name appended, so root with a child A recurses into root\A; any
		/// exception silently ends only that branch.
		/// </summary>
		private static void LogWMI(string root)
		{
			try
			{
				Logger.Write("DEBUG", root);
				using (ManagementClass managementClass = new ManagementClass(new ManagementScope(root), new ManagementPath("__namespace"), null))
				{
					ManagementObjectCollection instances = managementClass.GetInstances();
					if (instances.Count > 0)
					{
						foreach (ManagementObject managementObject in instances)
						{
							Program.LogWMI(root + "\\" + managementObject["Name"].ToSafeString());
						}
					}
				}
			}
			catch
			{
			}
		}
	}
}
