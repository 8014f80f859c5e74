using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CalvoRia.Pgp.WinRT;
using Windows.Storage;
using Xunit;

namespace Security.Tests.WinRT
{
    /// <summary>The Windows Runtime component (016) called as an app calls it, on the stand-in.</summary>
    public class WinRTComponentTests
    {
        static async Task<StorageFolder> NewFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            return await StorageFolder.GetFolderFromPathAsync(dir);
        }

        static async Task<StorageFile> NewFile(StorageFolder folder, string name)
        {
            return await folder.CreateFileAsync(name, CreationCollisionOption.ReplaceExisting);
        }

        [Fact]
        public async Task KeyStoreOpenedFromFileSavesItsChangesToTheFile()
        {
            var folder = await NewFolder();
            var memory = KeyStoreRT2.OpenInMemory();
            await memory.GenerateRsaKeyPairAsync(1024, "Alice <alice@example.org>", "alice");
            var file = await NewFile(folder, "my.keystore");
            await memory.ExportKeyRingAsync(file, "Alice", false);

            var store = await KeyStoreRT2.OpenFileAsync(file, "alice");
            Assert.False(store.IsInMemory);
            await store.GenerateEccKeyPairAsync(EllipticCurve.P256, "Bob <bob@example.org>", "bob");

            // The store saves in the background: wait until the file holds Bob's key.
            KeyStoreRT2 reopened = null;
            for (int i = 0; i < 50 && (reopened == null || !reopened.ContainsPrivateKey("Bob")); i++)
            {
                await Task.Delay(200);
                try { reopened = await KeyStoreRT2.OpenFileAsync(file, "alice"); } catch (Exception) { }
            }
            Assert.True(reopened.ContainsPrivateKey("Alice"));
            Assert.True(reopened.ContainsPrivateKey("Bob"));
        }

        [Fact]
        public async Task GeneratedKeysHaveTheAskedAlgorithmSizeAndPreferences()
        {
            var store = KeyStoreRT2.OpenInMemory();
            var rsa = await store.GenerateRsaKeyPairAsync(1024, "Alice <alice@example.org>", "alice");
            var ecc = await store.GenerateEccKeyPairAsync(EllipticCurve.P384, "Bob <bob@example.org>", "bob");
            Assert.Equal("RSA", rsa.Algorithm);
            Assert.Equal("EC", ecc.Algorithm);
            Assert.Equal(384, ecc.KeySize);

            var carol = await store.GenerateKeyPairAsync(1024, "Carol <carol@example.org>", InternalKeyAlgorithm.Rsa, "carol",
                new[] { InternalCompressionAlgorithm.Bzip2, InternalCompressionAlgorithm.Zlib },
                new[] { InternalHashAlgorithm.Sha512, InternalHashAlgorithm.RipeMD160 },
                new[] { InternalCypherAlgorithm.Aes256, InternalCypherAlgorithm.Twofish });
            Assert.Equal(new[] { InternalCompressionAlgorithm.Bzip2, InternalCompressionAlgorithm.Zlib }, carol.PreferredCompressions);
            Assert.Equal(new[] { InternalHashAlgorithm.Sha512, InternalHashAlgorithm.RipeMD160 }, carol.PreferredHashes);
            Assert.Equal(new[] { InternalCypherAlgorithm.Aes256, InternalCypherAlgorithm.Twofish }, carol.PreferredCyphers);
        }

        [Fact]
        public async Task ExportedKeysImportIntoAnotherStore()
        {
            var folder = await NewFolder();
            var first = KeyStoreRT2.OpenInMemory();
            var ecc = await first.GenerateEccKeyPairAsync(EllipticCurve.P256, "Bob <bob@example.org>", "bob");
            var rsa = await first.GenerateRsaKeyPairAsync(1024, "Alice <alice@example.org>", "alice");
            var bobFile = await NewFile(folder, "bob.asc");
            var aliceFile = await NewFile(folder, "alice.asc");
            await ecc.ExportPublicKeyAsync(bobFile, true);
            await first.ExportKeyRingAsync(aliceFile, "Alice", true);

            var second = KeyStoreRT2.OpenInMemory();
            var bob = await second.ImportPublicKeyAsync(bobFile);
            var alice = (await second.ImportKeyRingAsync(aliceFile)).Single();
            Assert.Equal(ecc.Fingerprint, bob.Fingerprint);
            Assert.False(bob.HasPrivateKey);
            Assert.Equal(rsa.Fingerprint, alice.Fingerprint);
            Assert.True(alice.HasPrivateKey);
            Assert.True(alice.CheckPassword("alice"));
        }

        [Fact]
        public async Task ExportIntoALongerExistingFileReplacesItsContent()
        {
            var folder = await NewFolder();
            var store = KeyStoreRT2.OpenInMemory();
            await store.GenerateRsaKeyPairAsync(2048, "Alice <alice@example.org>", "alice");
            await store.GenerateEccKeyPairAsync(EllipticCurve.P256, "Bob <bob@example.org>", "bob");
            var fresh = await NewFile(folder, "fresh.asc");
            var existing = await NewFile(folder, "existing.asc");
            await store.ExportPublicKeyAsync(fresh, "Bob", true);
            await store.ExportKeyRingAsync(existing, "Alice", true);

            await store.ExportPublicKeyAsync(existing, "Bob", true);
            Assert.Equal(File.ReadAllBytes(fresh.Path), File.ReadAllBytes(existing.Path));
        }

        [Fact]
        public async Task UserIdIsAddedAndOwnerTrustIsKept()
        {
            var store = KeyStoreRT2.OpenInMemory();
            var rsa = await store.GenerateRsaKeyPairAsync(1024, "Alice <alice@example.org>", "alice");
            store.AddUserId(rsa.KeyId, "alice", "Alice Work <alice@work.example.org>");
            Assert.Contains("Alice Work <alice@work.example.org>", store.GetKey("Alice").UserIds);

            foreach (var level in new[] { OwnerTrustLevel.Marginal, OwnerTrustLevel.Trusted, OwnerTrustLevel.Ultimate, OwnerTrustLevel.None })
            {
                store.SetTrust("Alice", level);
                Assert.Equal(level, store.GetOwnerTrust("Alice"));
            }
        }

        [Fact]
        public void EncryptionIsRefusedByTheLibrarysTrialCheck()
        {
            var e = Assert.ThrowsAny<Exception>(() => new PgpLibrary());
            Assert.Contains("evaluation period", e.Message);
        }
    }
}
