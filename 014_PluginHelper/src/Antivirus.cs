/*
 * Turns antivirus status, which callers place in the public fields before calling Exit, into
 * plugin metadata, an exit code and a one-line summary. Exit reads per-product alert settings
 * keyed by Name and records each check as metadata. Each failing check overwrites ExitCode and
 * Summary. The checks run in a fixed order (engines, then scan age, update age and threats), so
 * the last failing check decides the final result. The base Exit runs afterwards in every case,
 * including when FailedToRun is set.
 */
namespace PluginHelper
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

	public class Antivirus : Plugin
	{
        /// <summary>
        /// HasUpdated and HasScanned start true, so the never-scanned and never-updated branches in
        /// Exit fire only when a caller clears them.
        /// </summary>
        public bool HasUpdated = true;
		public bool HasScanned = true;
		/// <summary>
		/// Each entry becomes one child of the Threats Found metadata array, and a non-empty list
		/// forces exit code 20.
		/// </summary>
		public List<Threat> Threats = new List<Threat>();
		public string Name;
		public int DaysSinceLastUpdate = 0;
		public int DaysSinceLastScan = 0;
		public bool HasAntivirusEngine = false;
		public bool HasFirewallEngine = false;
		public bool HasAntimalwareEngine = false;
		public bool AntivirusEnabled = false;
		public bool FirewallEnabled = false;
		public bool AntimalwareEnabled = false;
		/// <summary>
		/// When true, Exit skips every check and metadata entry and goes straight to the base Exit.
		/// </summary>
		public bool FailedToRun = false;

		/// <summary>
		/// Holds one detection; Exit reads all six fields when it builds the threat's metadata
		/// entry and summary text.
		/// </summary>
		public class Threat
		{
			public string Name;
			public string FileName;
			public string User;
			public bool IsActive;
			public bool DidExecute;
			public DateTime DetectionTime;
		}

		public override void Exit()
		{
            if (!FailedToRun)
            {
                string alert_av = PluginHelper.Settings.Load(Name, "AlertAV").ToSafeString();
                // Alerting is on for anything except the exact string 0: a missing setting, a
                // blank value or 1 all give true. With alerting on, a disabled engine yields exit
                // code 2; otherwise it yields 20.
                bool alert_antivirus = string.IsNullOrWhiteSpace(alert_av) || alert_av != "0" ? true : false;

                string alert_am = PluginHelper.Settings.Load(Name, "AlertAM").ToSafeString();
                bool alert_antimalware = string.IsNullOrWhiteSpace(alert_am) || alert_am != "0" ? true : false;

                string alert_fw = PluginHelper.Settings.Load(Name, "AlertFW").ToSafeString();
                bool alert_firewall = string.IsNullOrWhiteSpace(alert_fw) || alert_fw != "0" ? true : false;

                // The capability flag is always recorded. The enabled flag is recorded only when
                // the engine exists, so a product without the engine is never reported as
                // disabled.
                AddMetadata("antivirus_engine", HasAntivirusEngine, "boolean");
                if (HasAntivirusEngine)
                {
                    AddMetadata("antivirus_enabled", AntivirusEnabled, "boolean");
                    if (!AntivirusEnabled)
                    {
                        ExitCode = (alert_antivirus) ? 2 : 20;
                        Summary = Name + "'s has Antivirus capability but it is not enabled";
                    }
                }

                AddMetadata("antimalware_capability", HasAntimalwareEngine, "boolean");
                if (HasAntimalwareEngine)
                {
                    AddMetadata("antimalware_enabled", AntimalwareEnabled, "boolean");
                    if (!AntimalwareEnabled)
                    {
                        ExitCode = (alert_antimalware) ? 2 : 20;
                        Summary = Name + "'s has AntiMalware capability but it is not enabled";
                    }
                }

                AddMetadata("firewall_capability", HasFirewallEngine, "boolean");
                if (HasFirewallEngine)
                {
                    AddMetadata("firewall_enabled", FirewallEnabled, "boolean");
                    if (!FirewallEnabled)
                    {
                        ExitCode = (alert_firewall) ? 2 : 20;
                        Summary = Name + "'s has Firewall capability but it is not enabled";
                    }
                }

                // Example: with ScanWarnInterval 7 and DaysSinceLastScan 10, the value 10 is
                // recorded and exit code 20 is set with the over-7-days summary. A product that
                // has never scanned sets 20 without recording a day count.
                if (!IsEmptyOrNull(DaysSinceLastScan) || !HasScanned)
                {
                    if (!HasScanned)
                    {
                        ExitCode = 20;
                        Summary = Name + " has never performed a scan";
                    }
                    else
                    {
                        AddMetadata("days_since_last_scan", DaysSinceLastScan, "integer");
                        if (DaysSinceLastScan > PluginHelper.Settings.ScanWarnInterval)
                        {
                            ExitCode = 20;
                            Summary = Name + " has not run a scan in over " + PluginHelper.Settings.ScanWarnInterval + " days";
                        }
                    }
                }

                if (!IsEmptyOrNull(DaysSinceLastUpdate) || !HasUpdated)
                {
                    // Unlike the never-scanned case, never having updated sets exit code 2 rather
                    // than 20.
                    if(!HasUpdated)
                    {
                        ExitCode = 2;
                        Summary = Name + " has never updated";
                    }
                    else
                    {
                        AddMetadata("days_since_last_update", DaysSinceLastUpdate, "integer");
                        if (DaysSinceLastUpdate > PluginHelper.Settings.DefinitionWarnInterval)
                        {
                            ExitCode = 20;
                            Summary = Name + " has not updated in over " + PluginHelper.Settings.DefinitionWarnInterval + " days";
                        }
                    }
                }

                // Threats are handled last, so a non-empty list replaces any exit code and summary
                // set by the engine, scan or update checks.
                if (Threats.Count > 0)
                {
                    ExitCode = 20;
                    Metadata threats = new Metadata();
                    threats.name = "Threats Found";
                    threats.datatype = "array";
                    foreach (Threat threat in Threats)
                    {
                        try
                        {
                            Metadata threatHolder = new Metadata();
                            threatHolder.name = threat.Name;
                            threatHolder.datatype = "array";
                            // The summary grows only with the optional fields that are present:
                            // name and file, then the detection date with weekday, then the user
                            // account, then a note that the threat is still active.
                            StringBuilder summaryHolder = new StringBuilder(threat.Name + " was found in " + threat.FileName);
                            threatHolder.AddChildren("file_name", threat.FileName);
                            if (!IsEmptyOrNull(threat.DetectionTime))
                            {
                                summaryHolder.Append(" on " + threat.DetectionTime.ToStandardString(true));
                                threatHolder.AddChildren("time_detected", threat.DetectionTime.ToStandardString(true));
                            }
                            if (!IsEmptyOrNull(threat.User))
                            {
                                summaryHolder.Append(" on user account " + threat.User);
                                threatHolder.AddChildren("user_found_under", threat.User);
                            }

                            if (!IsEmptyOrNull(threat.IsActive))
                            {
                                if (threat.IsActive)
                                {
                                    summaryHolder.Append(" and is still active");
                                }
                                threatHolder.AddChildren("user_affected", threat.IsActive.ToString(), "boolean");
                            }

                            if(!IsEmptyOrNull(threat.DidExecute))
                            {
                                threatHolder.AddChildren("did_threat_execute", threat.DidExecute.ToString(), "boolean");
                            }

                            // Summary is overwritten for each threat, so after the loop it
                            // describes only the last threat that was processed without error.
                            Summary = summaryHolder.ToString();
                            
                            threats.children.Add(threatHolder);
                        }
                        catch (SystemException e)
                        {
                            // A SystemException from one threat is logged and that threat is left
                            // out of the array; the loop carries on with the remaining threats.
                            Logger.Write("ERROR", "Could not parse threat " + threat.Name + " due to " + e);
                        }
                    }
                    metadata.Add(threats);
                }
            }
			// Runs whether or not FailedToRun was set, after any local metadata has been added.
			base.Exit();
		}

	}
}
