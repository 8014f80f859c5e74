using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CalvoRia.Pgp;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Pgp.Inspect;
using Xunit;

namespace Security.Tests.Pgp
{
    public class PgpLibraryTests
    {
        internal static string NewFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Runs Debian's gpg on a home folder of its own and returns what it prints; input
        /// files are made by gpg from keys the key store exported.</summary>
        internal static string Gpg(string home, string args)
        {
            var psi = new ProcessStartInfo("gpg", "--homedir \"" + home + "\" --batch --yes --pinentry-mode loopback --trust-model always " + args)
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, err.Result);
                return output;
            }
        }

        [Fact]
        public void KeyStoreGeneratesExportsImportsAndKeepsKeysInItsFile()
        {
            var dir = NewFolder();
            var first = new KeyStore(Path.Combine(dir, "first.keystore"), "pass1");
            var rsa = first.GenerateRsaKeyPair(1024, "Alice <alice@example.org>", "alice");
            var ecc = first.GenerateEccKeyPair(EcCurve.P256, "Bob <bob@example.org>", "bob");
            Assert.Equal(KeyAlgorithm.EC, ecc.AlgorithmType);
            first.ExportKeyRing(Path.Combine(dir, "keys.asc"), rsa.KeyId, true);
            first.ExportPublicKey(Path.Combine(dir, "bob.asc"), ecc.KeyId, false);

            var second = new KeyStore(Path.Combine(dir, "second.keystore"), "pass2");
            using (var s = File.OpenRead(Path.Combine(dir, "keys.asc"))) second.ImportKeyRing(s);
            using (var s = File.OpenRead(Path.Combine(dir, "bob.asc"))) second.ImportPublicKey(s);

            var reopened = KeyStore.OpenFile(Path.Combine(dir, "second.keystore"), "pass2");
            Assert.True(reopened.GetKeys("Alice").Single().HasPrivateKey);
            Assert.False(reopened.GetKeys("Bob").Single().HasPrivateKey);
            Assert.Equal(ecc.Fingerprint, reopened.GetKeys("Bob").Single().Fingerprint);
            Assert.Throws<WrongPasswordException>(() => KeyStore.OpenFile(Path.Combine(dir, "second.keystore"), "wrong"));
        }

        [Fact]
        public void RevokedKeyIsSeenRevokedWhenImportedElsewhere()
        {
            var dir = NewFolder();
            var first = KeyStore.OpenInMemory();
            var key = first.GenerateEccKeyPair(EcCurve.P256, "Carol <carol@example.org>", "carol");
            var second = KeyStore.OpenInMemory();
            using (var s = new MemoryStream(System.Text.Encoding.ASCII.GetBytes(first.ExportPublicKeyAsString(key.KeyId))))
                second.ImportPublicKey(s);
            Assert.False(second.GetKeys("Carol").Single().Revoked);

            var rev = new RevocationLib();
            Assert.Throws<WrongPasswordException>(() => rev.RevokeKey(first, key.KeyId, "wrong", RevocationLib.REASON_KEY_COMPROMISED, "lost"));
            rev.RevokeKey(first, key.KeyId, "carol", RevocationLib.REASON_KEY_COMPROMISED, "lost");
            using (var s = new MemoryStream(System.Text.Encoding.ASCII.GetBytes(first.ExportPublicKeyAsString(key.KeyId))))
                second.ImportPublicKey(s);
            Assert.True(second.GetKeys("Carol").Single().Revoked);
            Assert.Equal(RevocationLib.RevocationReasonCode.KeyCompromised, rev.GetRevocationReasonCode(second, key.KeyId));
        }

        [Fact]
        public void InspectionAnswersFromFilesGpgMadeWithTheStoresKeys()
        {
            var dir = NewFolder();
            var home = NewFolder();
            var store = KeyStore.OpenInMemory();
            var key = store.GenerateRsaKeyPair(1024, "Dave <dave@example.org>", "dave");
            store.ExportPrivateKey(Path.Combine(dir, "dave.asc"), key.KeyId, true);
            Gpg(home, "--passphrase dave --import \"" + Path.Combine(dir, "dave.asc") + "\"");
            File.WriteAllText(Path.Combine(dir, "note.txt"), "hello");
            Gpg(home, "--passphrase dave -o \"" + Path.Combine(dir, "signed.gpg") + "\" --sign \"" + Path.Combine(dir, "note.txt") + "\"");
            Gpg(home, "-r dave@example.org -o \"" + Path.Combine(dir, "enc.gpg") + "\" --encrypt \"" + Path.Combine(dir, "note.txt") + "\"");
            Gpg(home, "--passphrase secret -o \"" + Path.Combine(dir, "pbe.gpg") + "\" --symmetric \"" + Path.Combine(dir, "note.txt") + "\"");

            var inspect = new PGPInspectLib();
            Func<string, Stream> open = name => File.OpenRead(Path.Combine(dir, name));
            using (var s = open("signed.gpg")) Assert.True(inspect.IsSignedOnly(s));
            using (var s = open("signed.gpg")) Assert.Equal(new[] { key.KeyId }, inspect.ListSigningKeyIds(s));
            using (var s = open("signed.gpg"))
                Assert.Equal("note.txt", inspect.ListOpenPgpStream(s, store, "dave").Single().FileName);
            using (var s = open("enc.gpg")) Assert.True(inspect.IsPublicKeyEncrypted(s));
            using (var s = open("enc.gpg")) Assert.False(inspect.IsSignedOnly(s));
            using (var s = open("enc.gpg"))
                Assert.Equal(key.PublicSubKeys.Single(k => k.EncryptionKey).KeyID, inspect.ListEncryptionKeyIds(s).Single());
            using (var s = open("pbe.gpg")) Assert.True(inspect.IsPBEEncrypted(s));
            using (var s = open("pbe.gpg")) Assert.False(inspect.IsPublicKeyEncrypted(s));
        }

        /// <summary>PGPLib's constructor holds the trial check (expired 2017-06-06): every
        /// encryption, signing and verification job through it is refused.</summary>
        [Fact]
        public void PgpLibIsRefusedByItsTrialCheck()
        {
            var e = Assert.ThrowsAny<Exception>(() => new PGPLib());
            Assert.Contains("evaluation period", e.Message);
        }
    }
}
