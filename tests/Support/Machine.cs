using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Security.Tests
{
    /// <summary>
    /// Writes a Windows machine description (README, "Windows host stand-ins") into a new temporary
    /// folder: WMI instances, event-log events, registry values (Mono's file registry), and gives
    /// the environment to run a program on it.
    /// </summary>
    public class Machine
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "machine-" + Guid.NewGuid().ToString("N"));

        public Machine()
        {
            foreach (var dir in new[] { "wmi", "eventlog", "tools", "registry", "home" })
                Directory.CreateDirectory(Path.Combine(Root, dir));
            // WOW64, as the README's start says: the agent's HKLM\Software\MonitoringClient is the key
            // that 64-bit plugins read under Software\Wow6432Node.
            var software = Directory.CreateDirectory(Path.Combine(Root, "registry", "LocalMachine", "software", "monitoringclient")).Parent.FullName;
            Directory.CreateDirectory(Path.Combine(software, "wow6432node"));
            System.Diagnostics.Process.Start("ln", "-s ../monitoringclient \"" + Path.Combine(software, "wow6432node", "monitoringclient") + "\"").WaitForExit();
        }

        /// <summary>Adds instances (objects or anonymous objects) to a class of a namespace.</summary>
        public Machine Wmi(string className, params object[] instances) => Wmi("root\\cimv2", className, instances);

        public Machine Wmi(string nameSpace, string className, params object[] instances)
        {
            var file = Path.Combine(Root, "wmi", nameSpace.Replace('\\', '.') + ".json");
            var data = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
            var list = data[className] as JArray ?? (JArray)(data[className] = new JArray());
            foreach (var i in instances) list.Add(JObject.FromObject(i));
            File.WriteAllText(file, data.ToString());
            return this;
        }

        /// <summary>Adds an event to a log (eventlog/Log.xml, plus the folder Mono's local EventLog needs).</summary>
        public Machine Event(string log, int id, string provider, int level, DateTime time, string message, params string[] data)
        {
            var file = Path.Combine(Root, "eventlog", log + ".xml");
            Directory.CreateDirectory(Path.Combine(Root, "eventlog", log));
            var doc = File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("Events"));
            doc.Root.Add(new XElement("Event",
                new XElement("System", new XElement("Provider", new XAttribute("Name", provider)), new XElement("EventID", id),
                    new XElement("Level", level), new XElement("TimeCreated", new XAttribute("SystemTime", time.ToUniversalTime().ToString("o"))),
                    new XElement("Channel", log)),
                new XElement("EventData", data.Select(d => new XElement("Data", d))),
                new XElement("RenderingInfo", new XElement("Message", message))));
            doc.Save(file);
            return this;
        }

        /// <summary>Sets a registry value, e.g. Registry(@"HKEY_LOCAL_MACHINE\Software\X", "Name", "v") (string or int).</summary>
        public Machine Registry(string key, string name, object value)
        {
            var hive = key.StartsWith("HKEY_CURRENT_USER") ? Path.Combine(Root, "home", ".mono", "registry", "CurrentUser") : Path.Combine(Root, "registry", key.StartsWith("HKEY_USERS") ? "Users" : "LocalMachine");
            var dir = Path.Combine(new[] { hive }.Concat(key.ToLowerInvariant().Split('\\').Skip(1)).ToArray());
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "values.xml");
            var doc = File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("values"));
            doc.Root.Elements().Where(v => (string)v.Attribute("name") == name).Remove();
            doc.Root.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", value is int ? "int" : "string"), value));
            doc.Save(file);
            return this;
        }

        /// <summary>The environment a program runs with on this machine.</summary>
        public Dictionary<string, string> Env => new Dictionary<string, string>
        {
            ["WINDOWS_MACHINE"] = Root,
            ["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry"),
            ["HOME"] = Path.Combine(Root, "home"),
            ["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(Root, "eventlog"),
            ["PATH"] = Path.Combine(Programs.Root, "stubs", "tools") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"),
        };
    }
}
