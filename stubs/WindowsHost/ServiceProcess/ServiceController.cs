// Stand-in for the Windows service control manager (System.ServiceProcess): ServiceController,
// ServiceInstaller.Uninstall. The services are the Win32_Service instances of the machine
// description's wmi/root.cimv2.json (Name, DisplayName, State, StartMode, PathName, ProcessId);
// state changes are written back there, so other processes see them. Starting a service with a
// PathName runs that program (a ServiceBase.Run host), stopping it asks that host to stop.
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using WindowsHost;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, ContinuePending = 5, PausePending = 6, Paused = 7
    }

    public partial class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message) { }
    }

    public partial class ServiceController : Component
    {
        const string Namespace = "root\\cimv2";
        readonly string name;

        public ServiceController(string name) { this.name = name; }

        /// <summary>The service's Win32_Service instance, found by name or display name.</summary>
        internal static JObject Find(JObject data, string name) =>
            (MachineData.Instances(data, "Win32_Service") ?? new JArray()).OfType<JObject>().FirstOrDefault(s =>
                name.Equals((string)MachineData.Property(s, "Name"), StringComparison.OrdinalIgnoreCase)) ??
            (MachineData.Instances(data, "Win32_Service") ?? new JArray()).OfType<JObject>().FirstOrDefault(s =>
                name.Equals((string)MachineData.Property(s, "DisplayName"), StringComparison.OrdinalIgnoreCase));

        JObject Service() => Find(MachineData.Load(Namespace), name) ??
            throw new InvalidOperationException("Service " + name + " was not found on computer '.'.", new Win32Exception(1060));

        /// <summary>Changes the service's instance and writes the namespace back.</summary>
        internal static void Update(string name, Action<JObject> change)
        {
            var data = MachineData.Load(Namespace);
            var service = Find(data, name) ?? throw new InvalidOperationException("Service " + name + " was not found on computer '.'.", new Win32Exception(1060));
            change(service);
            MachineData.Save(Namespace, data);
        }

        internal static ServiceControllerStatus ToStatus(string state) =>
            Enum.TryParse((state ?? "").Replace(" ", ""), true, out ServiceControllerStatus s) ? s : ServiceControllerStatus.Stopped;

        internal static string ToState(ServiceControllerStatus status) =>
            System.Text.RegularExpressions.Regex.Replace(status.ToString(), "(?<=[a-z])(?=[A-Z])", " ");

        public string ServiceName => (string)MachineData.Property(Service(), "Name");
        public string DisplayName => (string)MachineData.Property(Service(), "DisplayName");
        public ServiceControllerStatus Status => ToStatus((string)MachineData.Property(Service(), "State"));

        public static ServiceController[] GetServices() =>
            (MachineData.Instances(MachineData.Load(Namespace), "Win32_Service") ?? new JArray()).OfType<JObject>()
                .Select(s => new ServiceController((string)MachineData.Property(s, "Name"))).ToArray();

        public void Refresh() { }

        public void Start()
        {
            string path = null;
            Update(name, s =>
            {
                if (ToStatus((string)MachineData.Property(s, "State")) != ServiceControllerStatus.Stopped)
                    throw new InvalidOperationException("Cannot start service " + name + " on computer '.'.", new Win32Exception(1056));
                if ("Disabled".Equals((string)MachineData.Property(s, "StartMode"), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Cannot start service " + name + " on computer '.'.", new Win32Exception(1058));
                path = (string)MachineData.Property(s, "PathName");
                s["State"] = string.IsNullOrWhiteSpace(path) ? "Running" : "Start Pending";
            });
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                // PathName: the program, quoted when it holds spaces, then its arguments.
                var quoted = path.StartsWith("\"");
                var end = quoted ? path.IndexOf('"', 1) : path.IndexOf(' ');
                var exe = (quoted ? path.Substring(1, end - 1) : end < 0 ? path : path.Substring(0, end)).Replace('\\', '/');
                var psi = new ProcessStartInfo(exe, end < 0 ? "" : path.Substring(end + 1).Trim())
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(exe)
                };
                psi.EnvironmentVariables["WINDOWS_SERVICE_NAME"] = ServiceName;
                var process = Process.Start(psi);
                Update(name, s => s["ProcessId"] = process.Id);
            }
            catch (Exception e)
            {
                Update(name, s => s["State"] = "Stopped");
                throw new InvalidOperationException("Cannot start service " + name + " on computer '.'.", e);
            }
        }

        public void Stop()
        {
            Update(name, s =>
            {
                if (ToStatus((string)MachineData.Property(s, "State")) == ServiceControllerStatus.Stopped)
                    throw new InvalidOperationException("Cannot stop " + name + " service on computer '.'.", new Win32Exception(1062));
                // A running host sees Stop Pending and stops; without one the service just stops.
                s["State"] = IsAlive((int?)MachineData.Property(s, "ProcessId") ?? 0) ? "Stop Pending" : "Stopped";
            });
        }

        internal static bool IsAlive(int processId)
        {
            if (processId <= 0) return false;
            try { return !Process.GetProcessById(processId).HasExited; }
            catch (ArgumentException) { return false; }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var until = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= until) throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(100);
            }
        }
    }

    public partial class ServiceInstaller : System.Configuration.Install.Installer
    {
        public string ServiceName { get; set; }

        /// <summary>Removes the service from the machine description.</summary>
        public override void Uninstall(IDictionary savedState)
        {
            var data = MachineData.Load("root\\cimv2");
            var service = ServiceController.Find(data, ServiceName ?? "") ?? throw new Win32Exception(1060, "The specified service does not exist as an installed service");
            service.Remove();
            MachineData.Save("root\\cimv2", data);
        }
    }
}
