// Stand-in for the Windows machine the stand-ins describe: the folder named by the environment
// variable WINDOWS_MACHINE holds wmi/<namespace>.json (one file per WMI namespace, '\' written as
// '.'), eventlog/<Log>.xml (event XML, one file per log) and tools/ (data of the tool scripts).
// This class reads and writes that data for WMI, the service control manager and the event log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WindowsHost
{
    internal static class MachineData
    {
        public static string Root => Environment.GetEnvironmentVariable("WINDOWS_MACHINE") ?? "";

        public static string Folder(string name) => Path.Combine(Root, name);

        /// <summary>Every namespace that has a data file, as "root\CIMV2".</summary>
        public static IEnumerable<string> Namespaces()
        {
            var dir = Folder("wmi");
            if (Root == "" || !Directory.Exists(dir)) return new string[0];
            return Directory.GetFiles(dir, "*.json").Select(f => Path.GetFileNameWithoutExtension(f).Replace('.', '\\'));
        }

        /// <summary>A namespace exists when it has a file, or when a namespace below it has one.</summary>
        public static bool NamespaceExists(string ns) =>
            Namespaces().Any(n => n.Equals(ns, StringComparison.OrdinalIgnoreCase) || n.StartsWith(ns + "\\", StringComparison.OrdinalIgnoreCase));

        /// <summary>Names of the namespaces directly below ns (the instances of __namespace).</summary>
        public static IEnumerable<string> ChildNamespaces(string ns) =>
            Namespaces().Where(n => n.StartsWith(ns + "\\", StringComparison.OrdinalIgnoreCase))
                .Select(n => n.Substring(ns.Length + 1).Split('\\')[0])
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        static string FileOf(string ns) =>
            Path.Combine(Folder("wmi"), (Namespaces().FirstOrDefault(n => n.Equals(ns, StringComparison.OrdinalIgnoreCase)) ?? ns).Replace('\\', '.') + ".json");

        /// <summary>The namespace's classes: class name to its array of instances (empty when no file).</summary>
        public static JObject Load(string ns)
        {
            var file = FileOf(ns);
            for (int tries = 0; ; tries++)
            {
                try
                {
                    return File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
                }
                catch (Exception e) when ((e is IOException || e is JsonException) && tries < 20)
                {
                    Thread.Sleep(50); // another process is writing it
                }
            }
        }

        /// <summary>Writes the namespace back whole (to a new file moved over the old one, so a
        /// reader in another process never sees half of it).</summary>
        public static void Save(string ns, JObject data)
        {
            var file = FileOf(ns);
            var temp = file + "." + System.Diagnostics.Process.GetCurrentProcess().Id + ".tmp";
            File.WriteAllText(temp, data.ToString(Formatting.Indented));
            if (File.Exists(file)) File.Replace(temp, file, null);
            else File.Move(temp, file);
        }

        /// <summary>The instances of a class, or null when the namespace does not have the class.</summary>
        public static JArray Instances(JObject data, string className) =>
            data.Properties().FirstOrDefault(p => p.Name.Equals(className, StringComparison.OrdinalIgnoreCase))?.Value as JArray;

        /// <summary>A property of an instance, names compared as WMI does (ignoring case).</summary>
        public static JToken Property(JObject instance, string name) =>
            instance.Properties().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;

        /// <summary>A JSON value as WMI hands it out.</summary>
        public static object ToValue(JToken token)
        {
            switch (token?.Type)
            {
                case null:
                case JTokenType.Null: return null;
                case JTokenType.Integer:
                    var l = token.Value<long>();
                    return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l;
                case JTokenType.Float: return token.Value<double>();
                case JTokenType.Boolean: return token.Value<bool>();
                case JTokenType.Array:
                    var items = token.Select(ToValue).ToArray();
                    return items.All(i => i is string) ? items.Cast<string>().ToArray() : (object)items;
                default: return token.ToString();
            }
        }
    }
}
