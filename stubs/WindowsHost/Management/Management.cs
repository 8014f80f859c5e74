// Stand-in for System.Management (WMI): scopes, paths, searchers, objects, classes, methods and
// the date converter, answering from the machine description's wmi/<namespace>.json files (see
// MachineData). Only the members the product calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WindowsHost;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public partial class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public enum ImpersonationLevel { Impersonate = 3 }

    public partial class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
    }

    public partial class ObjectGetOptions { }

    public partial class InvokeMethodOptions { }

    public partial class ManagementPath
    {
        /// <summary>"\\server\root\ns:Class.Key='v'", "root\ns", "Class=@" ...</summary>
        public ManagementPath(string path)
        {
            var p = (path ?? "").Replace('/', '\\');
            Server = ".";
            if (p.StartsWith("\\\\"))
            {
                var end = p.IndexOf('\\', 2);
                Server = end < 0 ? p.Substring(2) : p.Substring(2, end - 2);
                p = end < 0 ? "" : p.Substring(end + 1);
            }
            else p = p.TrimStart('\\'); // "\root\ns": a namespace of this machine
            var quote = p.IndexOfAny(new[] { '\'', '"' });
            var colon = p.LastIndexOf(':', quote < 0 ? p.Length - 1 : quote);
            // Without a colon a path is a namespace when it starts at root, else a class path.
            bool isNamespace = colon < 0 && p.Split('\\')[0].Equals("root", StringComparison.OrdinalIgnoreCase);
            NamespacePath = colon >= 0 ? p.Substring(0, colon) : isNamespace ? p : "";
            RelativePath = colon >= 0 ? p.Substring(colon + 1) : isNamespace ? "" : p;
        }

        public string Server { get; }
        public string NamespacePath { get; set; }
        public string RelativePath { get; }
        public string ClassName => RelativePath.Split('.', '=')[0];
    }

    public partial class ManagementScope
    {
        public ManagementScope() : this("") { }
        public ManagementScope(string path) : this(path, null) { }
        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = new ManagementPath(path);
        }

        public ManagementPath Path { get; }
        public bool IsConnected { get; private set; }

        internal string Namespace => Path.NamespacePath == "" ? "root\\cimv2" : Path.NamespacePath;

        /// <summary>Only this machine answers (".", localhost, 127.0.0.1 or its name); the namespace
        /// must have a data file.</summary>
        public void Connect()
        {
            var server = Path.Server;
            if (!(server == "." || server.Equals("localhost", StringComparison.OrdinalIgnoreCase) || server == "127.0.0.1"
                || server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)))
                throw new System.Runtime.InteropServices.COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)");
            if (!MachineData.NamespaceExists(Namespace)) throw new ManagementException("Invalid namespace ");
            IsConnected = true;
        }
    }

    public abstract partial class ManagementQuery
    {
        protected ManagementQuery(string query) { QueryString = query; }
        public string QueryString { get; }
    }

    public partial class ObjectQuery : ManagementQuery
    {
        public ObjectQuery(string query) : base(query) { }
    }

    public partial class ManagementBaseObject : IDisposable
    {
        internal readonly JObject Data;
        internal readonly string Class;
        readonly List<string> selected;

        internal ManagementBaseObject(string className, JObject data, List<string> selected = null)
        {
            Class = className; Data = data; this.selected = selected;
        }

        /// <summary>Properties are found ignoring case; one that a SELECT left out is "Not found",
        /// one the data does not hold is null.</summary>
        public object this[string propertyName]
        {
            get => GetPropertyValue(propertyName);
            set => Data[propertyName] = JToken.FromObject(value);
        }

        public object GetPropertyValue(string propertyName)
        {
            if (propertyName.Equals("__CLASS", StringComparison.OrdinalIgnoreCase)) return Class;
            if (selected != null && !selected.Contains(propertyName, StringComparer.OrdinalIgnoreCase)) throw new ManagementException("Not found ");
            return MachineData.ToValue(MachineData.Property(Data, propertyName));
        }

        public void Dispose() { }
    }

    public partial class ManagementObject : ManagementBaseObject
    {
        ManagementPath path;
        ManagementBaseObject bound;

        internal ManagementObject(string className, JObject data, List<string> selected, string ns) : base(className, data, selected)
        {
            Scope = new ManagementScope(ns);
        }

        /// <summary>Binds to the instance the path names when a property is first read.</summary>
        public ManagementObject(string path) : base(null, new JObject())
        {
            this.path = new ManagementPath(path);
            Scope = new ManagementScope(this.path.NamespacePath);
        }

        public ManagementScope Scope { get; set; }

        internal ManagementBaseObject Bound()
        {
            if (path == null) return this;
            if (bound == null)
            {
                Scope.Connect();
                var key = Wql.Path(path.RelativePath);
                var instances = MachineData.Instances(MachineData.Load(Scope.Namespace), key.ClassName) ?? throw new ManagementException("Invalid class ");
                var found = instances.OfType<JObject>().FirstOrDefault(key.Names) ?? throw new ManagementException("Not found ");
                bound = new ManagementBaseObject(key.ClassName, found);
            }
            return bound;
        }

        public new object this[string propertyName] => Bound().GetPropertyValue(propertyName);

        /// <summary>A method's result comes from the instance's "__methods" entry: an object of
        /// output values (ReturnValue and the out parameters, in order).</summary>
        ManagementBaseObject Call(string methodName)
        {
            var methods = MachineData.Property(Bound().Data, "__methods") as JObject;
            var result = methods == null ? null : MachineData.Property(methods, methodName) as JObject;
            if (result == null) throw new ManagementException("Method not implemented ");
            return new ManagementBaseObject("__PARAMETERS", result);
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            Call(methodName);
            return new ManagementBaseObject("__PARAMETERS", new JObject());
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options) => Call(methodName);

        /// <summary>Fills args with the out parameters and returns ReturnValue.</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            var result = Call(methodName);
            var outs = result.Data.Properties().Where(p => !p.Name.Equals("ReturnValue", StringComparison.OrdinalIgnoreCase)).ToList();
            for (int i = 0; args != null && i < args.Length && i < outs.Count; i++) args[i] = MachineData.ToValue(outs[i].Value);
            return result["ReturnValue"];
        }
    }

    public partial class ManagementClass : ManagementObject
    {
        readonly ManagementPath classPath;

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(path.ClassName, new JObject(), null, scope.Namespace)
        {
            Scope = scope;
            classPath = path;
        }

        public ManagementObjectCollection GetInstances() =>
            new ManagementObjectCollection(Scope, new ObjectQuery("SELECT * FROM " + classPath.ClassName));
    }

    public partial class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly ManagementScope scope;
        readonly ObjectQuery query;
        List<ManagementObject> results;

        internal ManagementObjectCollection(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope; this.query = query;
        }

        /// <summary>The query runs when the collection is first counted or walked, as WMI's does,
        /// so its errors show up there.</summary>
        List<ManagementObject> Results()
        {
            if (results == null)
            {
                if (!scope.IsConnected) scope.Connect();
                var wql = Wql.Parse(query.QueryString);
                results = wql.Run(MachineData.Load(scope.Namespace), scope.Namespace)
                    .Select(r => new ManagementObject(r.Key, r.Value, wql.Select, scope.Namespace)).ToList();
            }
            return results;
        }

        public int Count => Results().Count;
        public ManagementObjectEnumerator GetEnumerator() => new ManagementObjectEnumerator(Results().GetEnumerator());
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }

        public partial class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            List<ManagementObject>.Enumerator items;

            internal ManagementObjectEnumerator(List<ManagementObject>.Enumerator items) { this.items = items; }

            public ManagementBaseObject Current => items.Current;
            object IEnumerator.Current => Current;
            public bool MoveNext() => items.MoveNext();
            public void Reset() => throw new NotSupportedException();
            public void Dispose() { }
        }
    }

    public partial class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString) : this(new ManagementScope(), new ObjectQuery(queryString)) { }
        public ManagementObjectSearcher(string scope, string queryString) : this(new ManagementScope(scope), new ObjectQuery(queryString)) { }
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope; this.query = query;
        }

        readonly ManagementScope scope;
        readonly ObjectQuery query;

        public ManagementObjectCollection Get() => new ManagementObjectCollection(scope, query);

        public void Dispose() { }
    }

    public partial class ManagementDateTimeConverter
    {
        /// <summary>DMTF "yyyymmddHHMMSS.mmmmmmsUUU" (UUU: minutes from UTC) to local time.
        /// Fields written as asterisks count as their lowest value.</summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            if (dmtfDate == null || dmtfDate.Length != 25 || dmtfDate[14] != '.' || (dmtfDate[21] != '+' && dmtfDate[21] != '-'))
                throw new ArgumentOutOfRangeException(nameof(dmtfDate));
            int Field(int start, int length, int lowest) =>
                dmtfDate.Substring(start, length).Trim('*') == "" ? lowest : int.Parse(dmtfDate.Substring(start, length), CultureInfo.InvariantCulture);
            var time = new DateTime(Field(0, 4, 1), Field(4, 2, 1), Field(6, 2, 1), Field(8, 2, 0), Field(10, 2, 0), Field(12, 2, 0), DateTimeKind.Utc)
                .AddTicks(Field(15, 6, 0) * 10L);
            var offset = Field(22, 3, 0) * (dmtfDate[21] == '-' ? -1 : 1);
            return time.AddMinutes(-offset).ToLocalTime();
        }
    }
}
