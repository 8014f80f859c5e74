using System;
using System.IO;
using System.Linq;
using CalvoRia.Pgp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;
using static Security.Tests.Pgp.PgpLibraryTests;

namespace Security.Tests.Pgp
{
    public class KeyStoreTests
    {
        [Fact]
        public void FingerprintOfAStoredKeyGivesItsKeyId()
        {
            var store = KeyStore.OpenInMemory();
            var key = store.GenerateEccKeyPair(EcCurve.P256, "Alice <alice@example.org>", "alice");
            Assert.Equal(key.KeyId, store.GetKeyIdForFingerprint(key.Fingerprint));
        }

        [Fact]
        public void ChangingAUserIdTheKeyLacksReturnsFalse()
        {
            var store = KeyStore.OpenInMemory();
            var key = store.GenerateEccKeyPair(EcCurve.P256, "Alice <alice@example.org>", "alice");
            Assert.False(store.ChangeUserId(key.KeyId, "alice", "Nobody <nobody@example.org>", "Alice <alice@work.example.org>"));
            Assert.Equal(new[] { "Alice <alice@example.org>" }, store.GetKey(key.KeyId).UserIds);
        }

        [Fact]
        public void CertificationTheStoreMakesIsGoodForGpg()
        {
            var dir = NewFolder();
            var store = KeyStore.OpenInMemory();
            var alice = store.GenerateRsaKeyPair(1024, "Alice <alice@example.org>", "alice");
            var bob = store.GenerateRsaKeyPair(1024, "Bob <bob@example.org>", "bob");
            store.SignPublicKey(bob.KeyId, alice.KeyId, "alice");
            store.ExportPublicKey(Path.Combine(dir, "alice.asc"), alice.KeyId, true);
            store.ExportPublicKey(Path.Combine(dir, "bob.asc"), bob.KeyId, true);
            var home = NewFolder();
            Gpg(home, "--import \"" + Path.Combine(dir, "alice.asc") + "\" \"" + Path.Combine(dir, "bob.asc") + "\"");
            Assert.Contains("sig:!::1:" + alice.KeyId.ToString("X16") + ":", Gpg(home, "--with-colons --check-sigs " + bob.Fingerprint));
        }

        [Fact]
        public void TrustedIntroducerSignedByAPartialUserIdGetsNoNewUserId()
        {
            var store = KeyStore.OpenInMemory();
            store.GenerateEccKeyPair(EcCurve.P256, "Alice <alice@example.org>", "alice");
            var other = KeyStore.OpenInMemory();
            var bob = other.GenerateEccKeyPair(EcCurve.P256, "Bob <bob@example.org>", "bob");
            using (var s = new MemoryStream(System.Text.Encoding.ASCII.GetBytes(other.ExportPublicKeyAsString(bob.KeyId))))
                store.ImportPublicKey(s);
            store.SignPublicKeyAsTrustedIntroducer("Bob", "Alice", "alice");
            Assert.Equal(new[] { "Bob <bob@example.org>" }, store.GetKey(bob.KeyId).UserIds);
            Assert.Equal(TrustLevel.Trusted, store.GetTrust(bob.KeyId));
        }

        /// <summary>Alice, marginally trusted, certifies with gpg both user ids of Bob's key: one
        /// introducer, however many user ids she certified.</summary>
        [Fact]
        public void OneMarginalSignerCountsOnce()
        {
            var dir = NewFolder();
            var home = NewFolder();
            var first = KeyStore.OpenInMemory();
            var alice = first.GenerateRsaKeyPair(1024, "Alice <alice@example.org>", "alice");
            var bob = first.GenerateRsaKeyPair(1024, "Bob <bob@example.org>", "bob");
            first.AddUserId(bob.KeyId, "bob", "Bob Work <bob@work.example.org>");
            first.ExportPrivateKey(Path.Combine(dir, "alice.asc"), alice.KeyId, true);
            first.ExportPublicKey(Path.Combine(dir, "bob.asc"), bob.KeyId, true);
            first.ExportPublicKey(Path.Combine(dir, "alice.pub"), alice.KeyId, true);
            Gpg(home, "--passphrase alice --import \"" + Path.Combine(dir, "alice.asc") + "\" \"" + Path.Combine(dir, "bob.asc") + "\"");
            Gpg(home, "--passphrase alice -u " + alice.Fingerprint + " --quick-sign-key " + bob.Fingerprint);
            Gpg(home, "--armor -o \"" + Path.Combine(dir, "signed.asc") + "\" --export " + bob.Fingerprint);

            var store = KeyStore.OpenInMemory();
            store.MarginalsNeeded = 2;
            using (var s = File.OpenRead(Path.Combine(dir, "alice.pub"))) store.ImportPublicKey(s);
            using (var s = File.OpenRead(Path.Combine(dir, "signed.asc"))) store.ImportPublicKey(s);
            store.SetTrust(alice.KeyId, TrustLevel.Marginal);
            Assert.False(store.IsVerified(bob.KeyId));
        }

        /// <summary>gpg's key self-certifies its user id without the primary-user-id flag; the
        /// ADK is added to that certification, and gpg still takes the key.</summary>
        [Fact]
        public void KeyWithAnAdkStaysImportableByGpg()
        {
            var dir = NewFolder();
            var home = NewFolder();
            Gpg(home, "--passphrase dora --quick-gen-key \"Dora <dora@example.org>\" rsa1024 default never");
            Gpg(home, "--passphrase dora --armor -o \"" + Path.Combine(dir, "dora.asc") + "\" --export-secret-keys");
            Gpg(home, "--armor -o \"" + Path.Combine(dir, "dora.pub") + "\" --export");

            var store = KeyStore.OpenInMemory();
            KeyPairInformation dora;
            using (var s = File.OpenRead(Path.Combine(dir, "dora.asc"))) dora = store.ImportKeyRing(s).Single();
            using (var s = File.OpenRead(Path.Combine(dir, "dora.pub"))) store.ImportPublicKey(s);
            var adk = store.GenerateRsaKeyPair(1024, "Adk <adk@example.org>", "adk");
            Assert.NotNull(store.AddAdkKey(dora.KeyId, "dora", adk.KeyId));
            store.ExportPublicKey(Path.Combine(dir, "dora-adk.asc"), dora.KeyId, true);
            Gpg(NewFolder(), "--import \"" + Path.Combine(dir, "dora-adk.asc") + "\"");
        }

        /// <summary>gpg's key, made years ago, gets an encryption subkey today. An ADK is added
        /// and removed, then the expiry of both keys is set: gpg takes the key after each step,
        /// and the subkey expires 30 days from now.</summary>
        [Fact]
        public void AdkAndExpiryChangesKeepAGpgKeyValid()
        {
            var dir = NewFolder();
            var home = NewFolder();
            Gpg(home, "--faked-system-time 20200101T000000 --passphrase dora --quick-gen-key \"Dora <dora@example.org>\" rsa1024 sign never");
            var fpr = Gpg(home, "--with-colons --list-keys").Split('\n').First(l => l.StartsWith("fpr")).Split(':')[9];
            Gpg(home, "--passphrase dora --quick-add-key " + fpr + " rsa1024 encr never");
            Gpg(home, "--passphrase dora --armor -o \"" + Path.Combine(dir, "dora.asc") + "\" --export-secret-keys");

            var store = KeyStore.OpenInMemory();
            KeyPairInformation dora;
            using (var s = File.OpenRead(Path.Combine(dir, "dora.asc"))) dora = store.ImportKeyRing(s).Single();
            var adk = store.GenerateRsaKeyPair(1024, "Adk <adk@example.org>", "adk");
            store.AddAdkKey(dora.KeyId, "dora", adk.KeyId);
            store.DeleteAdkKey(dora.KeyId, "dora", 0);
            store.ExportPublicKey(Path.Combine(dir, "dora-adk.asc"), dora.KeyId, true);
            Gpg(NewFolder(), "--import \"" + Path.Combine(dir, "dora-adk.asc") + "\"");

            store.SetKeyExpirationTime(dora.KeyId, "dora", 30);
            store.SetKeyExpirationTime(dora.PublicSubKeys.Single().KeyID, "dora", 30);
            store.ExportPublicKey(Path.Combine(dir, "dora-expiry.asc"), dora.KeyId, true);
            var other = NewFolder();
            Gpg(other, "--import \"" + Path.Combine(dir, "dora-expiry.asc") + "\"");
            var subExpiry = long.Parse(Gpg(other, "--with-colons --list-keys").Split('\n').First(l => l.StartsWith("sub")).Split(':')[6]);
            Assert.InRange(subExpiry - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 29 * 86400L, 31 * 86400L);
        }

        /// <summary>A private key deleted by key id, and a key pair whose public key was deleted
        /// first, leave nothing behind.</summary>
        [Fact]
        public void DeletedKeysAreGone()
        {
            var store = KeyStore.OpenInMemory();
            var alice = store.GenerateEccKeyPair(EcCurve.P256, "Alice <alice@example.org>", "alice");
            var bob = store.GenerateEccKeyPair(EcCurve.P256, "Bob <bob@example.org>", "bob");
            Assert.True(store.DeletePrivateKey(alice.KeyId));
            Assert.False(store.GetKey(alice.KeyId).HasPrivateKey);
            Assert.True(store.DeletePublicKey(bob.KeyId));
            Assert.False(store.DeletePublicKey("Bob"));
            Assert.True(store.DeleteKeyPair("Bob"));
            Assert.False(store.ContainsPrivateKey(bob.KeyId));
        }

        [Fact]
        public void ChangedPrimaryUserIdComesFirst()
        {
            var store = KeyStore.OpenInMemory();
            var alice = store.GenerateEccKeyPair(EcCurve.P256, "Alice <alice@example.org>", "alice");
            store.AddUserId(alice.KeyId, "alice", "Alice Work <alice@work.example.org>");
            store.ChangePrimaryUserId(alice.KeyId, "alice", "Alice New <alice@new.example.org>");
            Assert.Equal(new[] { "Alice New <alice@new.example.org>", "Alice Work <alice@work.example.org>" }, store.GetKey(alice.KeyId).UserIds);
            Assert.Equal(-1, store.GetKeyIdForUserId("Alice <alice@example.org>"));
        }

        [Fact]
        public void SecretKeyFileAloneKeepsTheEncryptionSubkey()
        {
            var dir = NewFolder();
            var store = KeyStore.OpenInMemory();
            var key = store.GenerateRsaKeyPair(1024, "Alice <alice@example.org>", "alice");
            store.ExportPrivateKey(Path.Combine(dir, "alice.asc"), key.KeyId, true);
            var pair = new PGPKeyPair(Path.Combine(dir, "alice.asc"));
            Assert.Equal(key.PublicSubKeys.Select(k => k.KeyID), pair.PublicSubKeys.Select(k => k.KeyID));
            Assert.Contains(pair.PublicSubKeys, k => k.EncryptionKey);
        }

        [Fact]
        public void KeyRingFileWithAnotherPublicKeyIsNotAPair()
        {
            var dir = NewFolder();
            var store = KeyStore.OpenInMemory();
            var alice = store.GenerateEccKeyPair(EcCurve.P256, "Alice <alice@example.org>", "alice");
            var bob = store.GenerateEccKeyPair(EcCurve.P256, "Bob <bob@example.org>", "bob");
            store.ExportKeyRing(Path.Combine(dir, "alice.asc"), alice.KeyId, true);
            store.ExportPublicKey(Path.Combine(dir, "bob.asc"), bob.KeyId, true);
            Assert.ThrowsAny<PGPException>(() => new PGPKeyPair(Path.Combine(dir, "bob.asc"), Path.Combine(dir, "alice.asc")));
        }

        /// <summary>An X.509 certificate imported as a public key keeps its DER encoding, byte
        /// for byte, in the ring's certificate notation.</summary>
        [Fact]
        public void ImportedCertificateKeepsItsDerBytesInItsNotation()
        {
            var rsa = new RsaKeyPairGenerator();
            rsa.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            var keys = rsa.GenerateKeyPair();
            var gen = new X509V3CertificateGenerator();
            // The serial's bytes hold a line break, a dash and a byte that is not UTF-8, as random
            // serials and key bytes may.
            gen.SetSerialNumber(new Org.BouncyCastle.Math.BigInteger("0A2DFF", 16));
            gen.SetIssuerDN(new X509Name("CN=Carol"));
            gen.SetSubjectDN(new X509Name("CN=Carol"));
            gen.SetNotBefore(DateTime.UtcNow.Date);
            gen.SetNotAfter(DateTime.UtcNow.Date.AddYears(1));
            gen.SetPublicKey(keys.Public);
            var der = gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private)).GetEncoded();

            KeyPairInformation carol;
            using (var s = new MemoryStream(der)) carol = KeyStore.OpenInMemory().ImportPublicKey(s);
            var notation = carol.PublicRing.GetPublicKey().GetSignatures().Cast<PgpSignature>()
                .SelectMany(sig => sig.GetHashedSubPackets().GetNotationDataOccurrences("x509certificate@pgp.com")).Single();
            Assert.Equal(der, notation.GetNotationValueBytes());
        }

        /// <summary>A 4096-bit ElGamal subkey is made on the built-in 4096-bit group.</summary>
        [Fact]
        public void ElGamalSubkeyOf4096BitsHas4096Bits()
        {
            var store = KeyStore.OpenInMemory();
            var alice = store.GenerateEccKeyPair(EcCurve.P256, "Alice <alice@example.org>", "alice");
            store.AddEncryptionSubKey(alice.KeyId, "alice", KeyAlgorithm.ELGAMAL, 4096);
            var subkey = store.GetKey(alice.KeyId).PublicRing.GetPublicKeys().Cast<PgpPublicKey>().Last();
            Assert.Equal(PublicKeyAlgorithmTag.ElGamalEncrypt, subkey.Algorithm);
            Assert.Equal(4096, subkey.BitStrength);
        }
    }
}
