using System;
using System.Diagnostics;

namespace install_beacon
{
    class Program
    {
        static bool is64 = Environment.Is64BitOperatingSystem;
        static void Main(string[] args)
        {
            // The results of stop and delete are ignored, so a missing earlier copy does not block
            // the install.
            StopService();
            DeleteExisting();
            string installPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Monitoring Client";
            // On a 64-bit system the client is expected under the x86 Program Files folder, for
            // example "C:\Program Files (x86)\Monitoring Client"; otherwise the plain Program
            // Files folder is used.
            if (is64)
            {
                installPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Monitoring Client";
            }
            Console.WriteLine("Installing to " + installPath);
            // Only the create step decides the exit code.
            if (InstallBeaconService(installPath))
            {
                Environment.Exit(0);
            }
            else
            {
                Environment.Exit(1);
            }
        }
        public static bool StopService()
        {
            ProcessStartInfo Info = new ProcessStartInfo();
            Info.CreateNoWindow = false;
            Info.UseShellExecute = false;
            Info.FileName = "sc.exe";
            Info.WindowStyle = ProcessWindowStyle.Hidden;
            Info.Arguments = "stop MonitoringBeacon";
            Console.WriteLine(Info.Arguments.ToString());
            try
            {
                using (Process exeProcess = Process.Start(Info))
                {
                    // Waiting keeps the steps in order, so the service is stopped before the
                    // delete and removed before the create. True only means sc.exe ran; its exit
                    // code is never read.
                    exeProcess.WaitForExit();
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
        public static bool DeleteExisting()
        {
            ProcessStartInfo Info = new ProcessStartInfo();
            Info.CreateNoWindow = false;
            Info.UseShellExecute = false;
            Info.FileName = "sc.exe";
            Info.WindowStyle = ProcessWindowStyle.Hidden;
            Info.Arguments = "delete MonitoringBeacon";
            Console.WriteLine(Info.Arguments.ToString());
            try
            {
                using (Process exeProcess = Process.Start(Info))
                {
                    exeProcess.WaitForExit();
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
        public static bool InstallBeaconService(string path)
        {
            ProcessStartInfo Info = new ProcessStartInfo();
            Info.CreateNoWindow = false;
            Info.UseShellExecute = false;
            Info.FileName = "sc.exe";
            Info.WindowStyle = ProcessWindowStyle.Hidden;
            // sc.exe expects each option written as "name= value", with the space after the equals
            // sign. The quotes keep a path containing spaces as a single binPath value.
            Info.Arguments = "create \"MonitoringBeacon\" start= demand binPath= \"" + path + "\\BeaconClient.exe\"  DisplayName= \"Monitoring Client Beacon\" ";
            Console.WriteLine(Info.Arguments.ToString());
            try
            {
                using (Process exeProcess = Process.Start(Info))
                {
                    exeProcess.WaitForExit();
                    return exeProcess.ExitCode == 0;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
