using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CalvoRia.Pgp;
using CalvoRia.Pgp.Net;
using Xunit;

namespace Security.Tests.Pgp
{
    /// <summary>The async API, the HKP key server client (against Debian's SKS) and GnuPG keybox reading.</summary>
    public class PgpAsyncKeyServerTests
    {
        static string NewFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            return dir;
        }

        internal static string Run(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                var output = p.StandardOutput.ReadToEnd();
                var err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, file + " " + args + ": " + err);
                return output;
            }
        }

        [Fact]
        public async Task KeyStoreAsyncGeneratesKeyPairsIntoTheStore()
        {
            var ks = new KeyStoreAsync();
            var rsa = await ks.GenerateRsaKeyPairAsync(1024, "Alice <alice@example.org>", "alice");
            var ecc = await ks.GenerateEccKeyPairAsync(EcCurve.P256, "Bob <bob@example.org>", "bob");
            Assert.Equal(KeyAlgorithm.RSA, rsa.AlgorithmType);
            Assert.Equal(KeyAlgorithm.EC, ecc.AlgorithmType);
            Assert.Equal(new[] { rsa.KeyId, ecc.KeyId }.OrderBy(i => i), ks.GetKeys().Select(k => k.KeyId).OrderBy(i => i));
        }

        [Fact]
        public void KeySentToTheHkpServerIsFetchedBackByKeyIdAndByUserId()
        {
            var dir = NewFolder();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var pid = int.Parse(Run("bash", Path.Combine(AppContext.BaseDirectory, "Pgp", "start-sks.sh") + " " + dir + " " + port).Trim());
            try
            {
                var ks = new KeyStore();
                var key = ks.GenerateRsaKeyPair(1024, "Erin <erin@example.org>", "erin");
                var hkp = new HkpClient("127.0.0.1", port);
                Assert.True(hkp.SubmitKey(key));

                var byId = new KeyStore().ImportKeyRing(new MemoryStream(hkp.GetKeyByKeyId(key.KeyId)));
                Assert.Equal(key.Fingerprint, byId.Single().Fingerprint);
                var byUser = new KeyStore().ImportKeyRing(new MemoryStream(hkp.GetKeyByUserId("erin@example.org")));
                Assert.Equal(key.Fingerprint, byUser.Single().Fingerprint);
                // A key the server does not hold is answered "not found".
                Assert.Throws<WebException>(() => hkp.GetKeyByUserId("nobody@example.org"));
            }
            finally
            {
                Process.GetProcessById(pid).Kill();
            }
        }

        [Fact]
        public void GnuPGKeyboxIsReadByTheKeyStore()
        {
            var home = NewFolder();
            var gpg = "--homedir \"" + home + "\" --batch --pinentry-mode loopback --passphrase \"\" ";
            try
            {
                Run("gpg", gpg + "--quick-gen-key \"Carol <carol@example.org>\" rsa2048");
                Run("gpg", gpg + "--quick-gen-key \"Dave <dave@example.org>\" nistp256");
                var fingerprints = Run("gpg", gpg + "--with-colons --list-keys").Split('\n')
                    .Where(l => l.StartsWith("fpr:")).Select(l => l.Split(':')[9].ToLowerInvariant()).ToList();

                var ks = new KeyStore();
                KeyPairInformation[] keys;
                using (var s = File.OpenRead(Path.Combine(home, "pubring.kbx"))) keys = ks.ImportKeyRing(s);
                Assert.Equal(new[] { "Carol <carol@example.org>", "Dave <dave@example.org>" }, keys.Select(k => k.UserIds.Single()).OrderBy(u => u));
                Assert.All(keys, k => Assert.Contains(k.Fingerprint.ToLowerInvariant(), fingerprints));
            }
            finally
            {
                Run("gpgconf", "--homedir \"" + home + "\" --kill gpg-agent");
            }
        }
    }
}
