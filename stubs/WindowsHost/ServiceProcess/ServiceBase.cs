// Stand-in for System.ServiceProcess.ServiceBase: Run hosts the services in the console. It calls
// OnStart, marks the service Running in the machine description (wmi/root.cimv2.json), and waits
// until it is stopped: SIGTERM or SIGINT (Ctrl+C), the service's State set to "Stop Pending" or
// "Stopped" there (ServiceController.Stop from any process does this).
// Then it calls OnStop, marks the service Stopped and returns.
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Mono.Unix;
using Mono.Unix.Native;
using Newtonsoft.Json.Linq;
using WindowsHost;

namespace System.ServiceProcess
{
    public partial class ServiceBase : Component
    {
        public string ServiceName { get; set; }

        protected virtual void OnStart(string[] args) { }
        protected virtual void OnStop() { }
        protected virtual void OnPause() { }
        protected virtual void OnContinue() { }

        public static void Run(ServiceBase[] services)
        {
            var names = services.Select(NameOf).ToArray();
            var signals = new[] { new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGINT) };
            try
            {
                for (int i = 0; i < services.Length; i++)
                {
                    services[i].OnStart(new string[0]);
                    SetState(names[i], "Running", System.Diagnostics.Process.GetCurrentProcess().Id);
                }
                while (UnixSignal.WaitAny(signals, 500) >= signals.Length && !names.Any(n => n != null && StopAsked(n)))
                {
                }
                for (int i = 0; i < services.Length; i++)
                {
                    services[i].OnStop();
                    SetState(names[i], "Stopped", 0);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                foreach (var n in names) SetState(n, "Stopped", 0);
            }
            foreach (var s in signals) s.Dispose();
            // As the service control manager does, the process ends once its services have stopped.
            Environment.Exit(0);
        }

        /// <summary>The Win32_Service this process hosts: the one that started it
        /// (WINDOWS_SERVICE_NAME), else the one whose PathName is this program, else ServiceName.</summary>
        static string NameOf(ServiceBase service)
        {
            var started = Environment.GetEnvironmentVariable("WINDOWS_SERVICE_NAME");
            if (!string.IsNullOrEmpty(started)) return started;
            var exe = Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly()?.Location ?? "");
            var all = MachineData.Instances(MachineData.Load("root\\cimv2"), "Win32_Service")?.OfType<JObject>().ToList();
            var byPath = all?.FirstOrDefault(s => exe != "" && (((string)MachineData.Property(s, "PathName")) ?? "").Replace('\\', '/').Split('"', ' ', '/').Contains(exe, StringComparer.OrdinalIgnoreCase));
            if (byPath != null) return (string)MachineData.Property(byPath, "Name");
            return all?.Any(s => service.ServiceName != null && service.ServiceName.Equals((string)MachineData.Property(s, "Name"), StringComparison.OrdinalIgnoreCase)) == true ? service.ServiceName : null;
        }

        static bool StopAsked(string name)
        {
            var service = ServiceController.Find(MachineData.Load("root\\cimv2"), name);
            var status = ServiceController.ToStatus((string)MachineData.Property(service ?? new JObject(), "State"));
            return service != null && (status == ServiceControllerStatus.StopPending || status == ServiceControllerStatus.Stopped);
        }

        static void SetState(string name, string state, int processId)
        {
            if (name == null) return;
            try
            {
                ServiceController.Update(name, s => { s["State"] = state; s["ProcessId"] = processId; });
            }
            catch (InvalidOperationException) { } // uninstalled meanwhile
        }
    }
}
