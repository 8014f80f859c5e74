using System;
using System.Diagnostics;
using System.IO;
using CalvoRia.Whois;
using Xunit;

namespace Security.Tests.Whois
{
    public class WhoisClientTests
    {
        /// <summary>The README's example: a query for a domain reaches the whois stand-in on 127.0.0.1,
        /// but its line end is a hidden string, so the stand-in closes it unanswered.</summary>
        [Fact]
        public void QueryReachesTheServerWithoutItsHiddenLineEnd()
        {
            var records = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(records);
            File.WriteAllText(Path.Combine(records, "example.com.txt"), "Domain Name: EXAMPLE.COM\r\n");
            var server = Process.Start(new ProcessStartInfo("mono",
                "\"" + Programs.Built("stubs/WhoisServer/WhoisServer.exe") + "\" 0 \"" + records + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                int port = int.Parse(server.StandardOutput.ReadLine().Split(':')[1]);
                Assert.Equal("", new WhoisClient(port).Query("example.com", "127.0.0.1"));
                string seen = server.StandardOutput.ReadLine();
                Assert.StartsWith("query \"example.com", seen);
                Assert.EndsWith("not ended by CR LF: closed unanswered", seen);
            }
            finally
            {
                server.Kill();
                Directory.Delete(records, true);
            }
        }

        /// <summary>No server found for the domain (null) sends nothing and returns an empty string.</summary>
        [Fact]
        public void QueryWithoutAServerReturnsEmpty()
        {
            Assert.Equal("", new WhoisClient(43).Query("example.com", null));
        }

        /// <summary>The build-age check stays in force: with the library older than 45 days and no
        /// display for its message box, no client is made.</summary>
        [Fact]
        public void OldBuildWithoutDisplayMakesNoClient()
        {
            var copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "Whois.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(Programs.Built("Whois/Whois.dll"), copy);
            File.SetLastWriteTime(copy, DateTime.Now.AddDays(-60));
            var result = Programs.Run("/usr/lib/mono/4.5/csharp.exe", "-r:\"" + copy + "\" -e " +
                "'try { new CalvoRia.Whois.WhoisClient(); print(\"made\"); } catch (System.Exception e) { print(e.GetType()); }'",
                new System.Collections.Generic.Dictionary<string, string> { ["DISPLAY"] = "" }, timeoutMs: 60000);
            Directory.Delete(Path.GetDirectoryName(copy), true);
            Assert.Contains("System.TypeInitializationException", result.Output);
            Assert.DoesNotContain("made", result.Output);
        }
    }
}
