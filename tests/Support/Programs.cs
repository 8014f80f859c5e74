using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Security.Tests
{
    /// <summary>Runs a built program of the product under Mono, as its start command does.</summary>
    public static class Programs
    {
        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !File.Exists(Path.Combine(dir, "Security.sln")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>Path of a file under build/ (where the build lays the programs out).</summary>
        public static string Built(string relative) => Path.Combine(Root, "build", relative.Replace('\\', '/'));

        public class Result { public int ExitCode; public string Output; }

        public static Result Run(string exe, string args = "", IDictionary<string, string> env = null,
            string workingDirectory = null, int timeoutMs = 120000)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardOutput = true,
                WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(exe)
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (env != null)
                foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            using (var p = Process.Start(psi))
            {
                var stdout = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(timeoutMs)) { p.Kill(); throw new TimeoutException(exe); }
                return new Result { ExitCode = p.ExitCode, Output = stdout };
            }
        }
    }
}
