/*
 * Reads Windows event log records through structured XPath queries and turns reboot messages into
 * readable text. Each GetRecords overload builds a query over System fields: level, event ID,
 * provider, and a lower bound on TimeCreated given in UTC round-trip format. It passes that query
 * and the log name to RunQuery, which returns the matching records as a list, or an empty list
 * when the log can't be searched. GetSummaries turns records into time-and-description lines.
 * FormatRebootReason finds a trailing reason code, runs it through CleanCode and
 * TranslateReasonCode, and splices the translated sentence back into the message.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Diagnostics;
using static System.Net.Mime.MediaTypeNames;

namespace PluginHelper
{
    public class WindowsLog
    {
        public static List<EventRecord> GetRecords(string logName, DateTime afterTimestamp, int level, string providerName, string eventID)
        {
            // The placeholders are out of order: {0} is the level, {1} the provider, {2} the UTC
            // timestamp and {3} the event ID. Only this overload quotes the EventID and filters on
            // the provider name inside the XPath.
            string query = string.Format("*[System[Provider[@Name='{1}'] and (Level={0} ) and (EventID='{3}') and TimeCreated[@SystemTime >='{2}']]]",
                                        level,
                                        providerName,
                                        afterTimestamp.ToUniversalTime().ToString("o"), eventID);

            return RunQuery(query, logName);
        }

        public static List<EventRecord> GetRecords(string logName, DateTime afterTimestamp, string[] eventIDs, int[] levels, string source = "")
        {
            List<EventRecord> EventRecords;

            StringBuilder sb = new StringBuilder();
            sb.Append("*[System[(");

            foreach (int level in levels) 
            {
                sb.Append("Level=");
                sb.Append(level);
                sb.Append(" or ");
            }
            // levels must hold at least one entry, because these four characters are assumed to be
            // the trailing ' or '.
            sb.Remove(sb.Length - 4, 4); // removing the last 'or'
            sb.Append(") and (");

            foreach (string eventID in eventIDs)
            {
                sb.Append("EventID=");
                sb.Append(eventID);
                sb.Append(" or ");
            }
            // The same rule applies here: eventIDs must hold at least one entry.
            sb.Remove(sb.Length - 4, 4); // removing the last 'or'
            sb.Append(") and TimeCreated[@SystemTime >='");
            sb.Append(afterTimestamp.ToUniversalTime().ToString("o"));
            sb.Append("']]]");

            EventRecords = RunQuery(sb.ToString(), logName);

            // The provider filter runs in memory after the read, by passing each record's
            // ProviderName to ContainsIgnoreCase. A null or whitespace-only source skips it.
            if(!String.IsNullOrWhiteSpace(source))
            {
                EventRecords = EventRecords.Where(e => e.ProviderName.ContainsIgnoreCase(source)).ToList();
            }

            return EventRecords;
        }

        public static List<EventRecord> GetRecords(string logName, DateTime afterTimestamp, string eventID, int level)
        {
            // Same as the first overload without the provider term, and with the EventID left
            // unquoted.
            string query = string.Format("*[System[(Level={0} ) and (EventID={1}) and TimeCreated[@SystemTime >='{2}']]]",
                                        level,
                                        eventID,
                                        afterTimestamp.ToUniversalTime().ToString("o"));

            return RunQuery(query, logName);
        }

        public static List<EventRecord> GetRecords(string logName, DateTime afterTimestamp, string eventID)
        {
            string query = string.Format("*[System[(EventID={0}) and TimeCreated[@SystemTime >='{1}']]]",
                                        eventID,
                                        afterTimestamp.ToUniversalTime().ToString("o"));

            return RunQuery(query, logName);
        }

        public static List<EventRecord> GetRecords(string logName, DateTime afterTimestamp)
        {
            // Time bound only: every record created at or after afterTimestamp, once that value is
            // converted to UTC.
            string query = string.Format("*[System[TimeCreated[@SystemTime >='{0}']]]",
                                        afterTimestamp.ToUniversalTime().ToString("o"));
            
            return RunQuery(query, logName);
        }

        private static List<EventRecord> RunQuery(string queryString, string logName)
        {
            List<EventRecord> EventRecords = new List<EventRecord>();


            // Both early returns give an empty list, not null. Callers therefore see no difference
            // between having no matches and having an unsearchable log; the difference shows only
            // in the logged message.
            if(OS.Is2003OrPrior())
            {
                Logger.Write("WARN", "Legacy system does not support event log searching");
                return EventRecords;
            }

            if (!EventLog.Exists(logName))
            {
                Logger.Write("ERROR", "Event log passed does not exist. Log name: " + logName);
                return EventRecords;
            }

            // PathType.LogName makes logName a channel name looked up by the event log service,
            // not a path to a log file.
            EventLogQuery eventsQuery = new EventLogQuery(logName, PathType.LogName, queryString);

            EventLogReader EventReader = new EventLogReader(eventsQuery);

            EventRecord eventInstance;
            // ReadEvent returns null once the reader is past the last match, which ends the loop;
            // all matches are held in memory together.
            while ((eventInstance = EventReader.ReadEvent()) != null)
            {
                EventRecords.Add(eventInstance);
            }

            return EventRecords;
        }

        public static List<string> GetSummaries(List<EventRecord> EventRecords, bool noNewLines = true)
        {
            List<String> results = new List<string>();

            // One line per record, in the order the query returned them.
            foreach (EventRecord eventRecord in EventRecords)
            {
                results.Add(FormatSummary(eventRecord));
            }

            return results;
        }

        private static string FormatSummary(EventRecord Event)
        {
            // TimeCreated is a nullable DateTime formatted with the current culture; if
            // FormatDescription returns null, concatenation treats it as empty text.
            return Event.TimeCreated + ": " + Event.FormatDescription();
        }

        public static string FormatRebootReason(string rebootReason)
        {
            StringBuilder sb = new StringBuilder();

            try 
            {
                // The (.+) capture runs to the end of the line, so the captured code is everything
                // after the label, trimmed before translation.
                Regex regexReasonCode = new Regex(@"Reason Code: (.+)");

                // try to split out the reason code and feed it through the translator
                int iReasonCode = rebootReason.LastIndexOf(" Reason Code: ");
                if (iReasonCode != -1)
                {
                    sb.Append(rebootReason.Substring(0, iReasonCode));
                    // The tail starts at the space before the label and keeps it. For "... Reason
                    // Code: 0x80020003" the tail " Reason Code: 0x80020003" becomes " Reason:
                    // Shutdown was a planned operating system issue. Upgrade."
                    string strReasonCode = rebootReason.Substring(iReasonCode, rebootReason.Length - iReasonCode);

                    // The regex is run on the whole message, so its capture comes from the first
                    // "Reason Code: ", while the replacement happens in the tail after the last
                    // one. With a single label the two coincide.
                    Match match = regexReasonCode.Match(rebootReason);

                    strReasonCode = match.Success ? regexReasonCode.Replace(strReasonCode, "Reason: " + TranslateReasonCode(match.Groups[1].Value.Trim())) : strReasonCode;

                    sb.Append(strReasonCode);
                    return sb.ToString();
                }

                // Messages without the label are returned unchanged.
                sb.Append(rebootReason);
                
            }
            catch (Exception ex) 
            {
                Logger.Write("ERROR", "Error occurred while trying to format reboot reason. Error: " + ex.Message);
                // A null rebootReason throws at LastIndexOf and lands here. Appending null adds
                // nothing, so the result is an empty string.
                sb.Append(rebootReason);
            }

            return sb.ToString();
        }

        /// <summary>
        /// The last eight hex digits of the cleaned code are read as three fields: chars 1-3,
        /// chars 4-6 and the last two. After CleanCode "0x80020003" becomes "080020003" and
        /// splits into "800", "200", "03".
        /// </summary>
        private static string TranslateReasonCode(string code)
        {
            StringBuilder sb = new StringBuilder();

            // The pattern takes the last eight hex digits of a run; codes without such a run
            // fall back to the raw text.
            Regex regexReasonCode = new Regex(@"([0-9a-fA-F]{3})([0-9a-fA-F]{3})([0-9a-fA-F]{2})(?![0-9a-fA-F])");
            // CleanCode left-pads short codes. A bare 0x5 becomes 00000005 and splits into 000,
            // 000 and 05, which reads "Shutdown was an unplanned generic issue. Unresponsive."
            Match match = regexReasonCode.Match(CleanCode(code));

            if (match.Success)
            {
                sb.Append("Shutdown was ");

                // Major 1
                switch (match.Groups[1].Value)
                {
                    case "400":
                        sb.Append("a user defined ");
                        break;
                    case "800":
                        sb.Append("a planned ");
                        break;
                    default:
                        sb.Append("an unplanned ");
                        break;
                }

                // Major 2
                switch (match.Groups[2].Value)
                {
                    case "400":
                        sb.Append("application issue. ");
                        break;
                    case "100":
                        sb.Append("hardware issue. ");
                        break;
                    case "700":
                        sb.Append("legacy issue. ");
                        break;
                    case "200":
                        sb.Append("operating system issue. ");
                        break;
                    case "000":
                        sb.Append("generic issue. ");
                        break;
                    case "600":
                        sb.Append("power failure. ");
                        break;
                    case "300":
                        sb.Append("software issue. ");
                        break;
                    case "500":
                        sb.Append("system failure. ");
                        break;
                    default:
                        sb.Append("issue. ");
                        break;
                }

                // Minor 
                switch (match.Groups[3].Value.ToLower())
                {
                    case "0f":
                    case "ff":
                        sb.Append("Blue screen crash event.");
                        break;
                    case "0b":
                    case "bb":
                        sb.Append("Unplugged.");
                        break;
                    case "07":
                    case "77":
                        sb.Append("Disk.");
                        break;
                    case "0c":
                    case "cc":
                        sb.Append("Environment.");
                        break;
                    case "0d":
                    case "dd":
                        sb.Append("Driver.");
                        break;
                    case "11":
                        sb.Append("Hot fix.");
                        break;
                    case "17":
                        sb.Append("Hot fix uninstallation.");
                        break;
                    case "05":
                    case "55":
                        sb.Append("Unresponsive.");
                        break;
                    case "02":
                    case "22":
                        sb.Append("Installation.");
                        break;
                    case "01":
                        sb.Append("Maintenance.");
                        break;
                    case "19":
                        sb.Append("MMC issue.");
                        break;
                    case "14":
                        sb.Append("Network connectivity.");
                        break;
                    case "09":
                    case "99":
                        sb.Append("Network card.");
                        break;
                    case "0e":
                    case "ee":
                        sb.Append("Driver event.");
                        break;
                    case "0a":
                    case "aa":
                        sb.Append("Power supply.");
                        break;
                    case "08":
                    case "88":
                        sb.Append("Processor.");
                        break;
                    case "04":
                    case "44":
                        sb.Append("Reconfigure.");
                        break;
                    case "13":
                        sb.Append("Security issue.");
                        break;
                    case "12":
                        sb.Append("Security patch.");
                        break;
                    case "18":
                        sb.Append("Security patch uninstallation.");
                        break;
                    case "10":
                        sb.Append("Service pack.");
                        break;
                    case "16":
                        sb.Append("Service pack uninstallation.");
                        break;
                    case "20":
                        sb.Append("Terminal Services.");
                        break;
                    case "06":
                    case "66":
                        sb.Append("Unstable.");
                        break;
                    case "03":
                    case "33":
                        sb.Append("Upgrade.");
                        break;
                    case "15":
                        sb.Append("WMI issue.");
                        break;
                    default:
                        break;
                }
            }
            else
            {
                // Without an eight-hex-digit run, the raw uncleaned code is returned, so the
                // caller still shows something.
                Logger.Write("WARN", "Unable to regex parse code. Code found: " + code);
                sb.Append(code);
            }


            return sb.ToString();
        }

        private static string CleanCode(string code)
        {
            // Every "0x" in the text is replaced, not only a leading one. The kept 0 makes
            // 0x80020003 nine characters long, and the lookahead in TranslateReasonCode skips that
            // extra leading digit.
            code = code.Replace("0x", "0"); // strip that 0x

            // Pads to at least eight characters, so 1234 becomes 00001234; longer codes are left
            // as they are.
            while (code.Length < 8)
                code = code.Insert(0, "0"); // pad the code to the left if we need to.

            return code;
        }

    }
}
