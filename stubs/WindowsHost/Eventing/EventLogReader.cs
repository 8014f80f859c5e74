// Stand-in for System.Diagnostics.Eventing.Reader (absent from Mono): EventLogQuery,
// EventLogReader and EventRecord over $WINDOWS_MACHINE/eventlog/<Log>.xml, a file of <Event>
// elements as Windows writes them (wevtutil qe <Log> /f:RenderedXml, inside one root element).
// The query's XPath is evaluated with System.Xml.XPath; comparisons of TimeCreated/@SystemTime
// are made on the time, as Windows' event query does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using WindowsHost;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType { LogName = 1 }

    public partial class EventLogException : Exception
    {
        public EventLogException(string message) : base(message) { }
    }

    public partial class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path; Query = query;
        }

        internal string Path, Query;
    }

    public partial class EventLogReader : IDisposable
    {
        readonly Queue<XmlElement> events;

        public EventLogReader(EventLogQuery eventQuery)
        {
            var file = System.IO.Path.Combine(MachineData.Folder("eventlog"), eventQuery.Path + ".xml");
            if (!File.Exists(file)) throw new EventLogException("The specified channel could not be found.");
            var doc = new XmlDocument();
            // Namespaces are dropped, so the query's plain names (System, EventID) match.
            doc.LoadXml(Regex.Replace(File.ReadAllText(file), @"\sxmlns(:\w+)?=(""[^""]*""|'[^']*')", ""));
            foreach (XmlElement time in doc.SelectNodes("//Event/System/TimeCreated"))
                time.SetAttribute("ticks", Ticks(time.GetAttribute("SystemTime")).ToString(CultureInfo.InvariantCulture));
            var query = string.IsNullOrWhiteSpace(eventQuery.Query) ? "*" : Regex.Replace(eventQuery.Query,
                @"@SystemTime\s*(<=|>=|<|>|=|!=)\s*'([^']*)'", m => "@ticks" + m.Groups[1].Value + Ticks(m.Groups[2].Value).ToString(CultureInfo.InvariantCulture));
            try
            {
                events = new Queue<XmlElement>(doc.DocumentElement.SelectNodes(query).OfType<XmlElement>().Where(e => e.Name == "Event"));
            }
            catch (XPathException e)
            {
                throw new EventLogException("The specified query is invalid. " + e.Message);
            }
        }

        static long Ticks(string time) => ParseTime(time).Ticks;

        /// <summary>A SystemTime (UTC, up to 9 decimals) as a UTC time.</summary>
        internal static DateTime ParseTime(string time) =>
            DateTime.Parse(Regex.Replace(time, @"(\.\d{7})\d+", "$1"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

        /// <summary>The next matching event in the log's order, null at the end.</summary>
        public EventRecord ReadEvent() => events.Count > 0 ? new EventRecord(events.Dequeue()) : null;

        public void Dispose() { }
    }

    public partial class EventProperty
    {
        internal EventProperty(object value) { Value = value; }
        public object Value { get; }
    }

    public partial class EventRecord : IDisposable
    {
        readonly XmlElement xml;

        internal EventRecord(XmlElement xml) { this.xml = xml; }

        string Text(string path) => (xml.SelectSingleNode(path) as XmlNode)?.Value ?? xml.SelectSingleNode(path)?.InnerText;

        public string ProviderName => Text("System/Provider/@Name");

        public DateTime? TimeCreated =>
            Text("System/TimeCreated/@SystemTime") is string t ? EventLogReader.ParseTime(t).ToLocalTime() : (DateTime?)null;

        /// <summary>The values of EventData/Data (or UserData's leaves), in order.</summary>
        public IList<EventProperty> Properties =>
            xml.SelectNodes("EventData/Data|UserData/*/*").OfType<XmlElement>().Select(d => new EventProperty(d.InnerText)).ToList();

        /// <summary>The rendered message (RenderingInfo/Message) the log holds, null when it has none.</summary>
        public string FormatDescription() => Text("RenderingInfo/Message");

        public void Dispose() { }
    }
}
