using System;
using System.IO;
using System.Linq;
using System.Text;
using CalvoRia.Pgp;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Pgp.Inspect;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Xunit;
using static Security.Tests.Pgp.PgpLibraryTests;

namespace Security.Tests.Pgp
{
    public class RevocationInspectTests
    {
        [Fact]
        public void RevocationReasonIsReadFromAnArmoredRevokedKey()
        {
            var dir = NewFolder();
            var store = KeyStore.OpenInMemory();
            var key = store.GenerateRsaKeyPair(1024, "Erin <erin@example.org>", "erin");
            var rev = new RevocationLib();
            rev.RevokeKey(store, key.KeyId, "erin", RevocationLib.REASON_KEY_SUPERSEDED, "new key");
            var file = Path.Combine(dir, "erin.asc");
            store.ExportPublicKey(file, key.KeyId, true);

            Assert.Equal(RevocationLib.RevocationReasonCode.KeySuperseded, rev.GetRevocationReasonCode(file));
            Assert.Equal("new key", rev.GetRevocationReasonDescription(file));
            using (var armored = File.OpenRead(file))
                Assert.Equal(HashAlgorithmTag.Sha256, new PgpPublicKeyRing(PgpUtilities.GetDecoderStream(armored)).GetPublicKey()
                    .GetSignaturesOfType(PgpSignature.KeyRevocation).Cast<PgpSignature>().Single().HashAlgorithm);
        }

        /// <summary>The revocation reason read from a certificate in the armor of a signature (as
        /// OpenPGP tools write one), from a revoked key given as base64 text, and refused for data
        /// that is not PGP.</summary>
        [Fact]
        public void RevocationReasonIsReadFromACertificateAndBase64TextAndRefusedForOtherData()
        {
            var dir = NewFolder();
            var file = Path.Combine(dir, "ivan.pgp");
            var store = KeyStore.OpenInMemory();
            var rev = new RevocationLib();
            KeyPairInformation key;
            byte[] revoked;
            // Base64 text ends in '=' padding when the byte count is no multiple of three.
            do
            {
                key = store.GenerateRsaKeyPair(1024, "Ivan <ivan@example.org>", "ivan");
                rev.RevokeKey(store, key.KeyId, "ivan", RevocationLib.REASON_KEY_SUPERSEDED, "");
                store.ExportPublicKey(file, key.KeyId, false);
                revoked = File.ReadAllBytes(file);
            } while (revoked.Length % 3 == 0);
            var certificate = rev.CreateRevocationCertificateText(store, key.KeyId, "ivan", RevocationLib.REASON_KEY_NO_LONGER_USED, "retired")
                .Replace("PUBLIC KEY BLOCK", "SIGNATURE");

            Assert.Equal(RevocationLib.RevocationReasonCode.KeyNoLongerUsed, rev.GetRevocationReasonCode(certificate));
            Assert.Equal("retired", rev.GetRevocationReasonDescription(certificate));
            Assert.Equal(RevocationLib.RevocationReasonCode.KeySuperseded, rev.GetRevocationReasonCode(Convert.ToBase64String(revoked)));
            Assert.Throws<NonPGPDataException>(() => rev.GetRevocationReasonCode(new MemoryStream(Encoding.ASCII.GetBytes("hello, this is no PGP data"))));
        }

        /// <summary>A certificate holding the subkey revocation that RevokeKey puts on a subkey,
        /// applied to the unrevoked key in a file and in a key store.</summary>
        [Fact]
        public void SubkeyRevocationCertificateRevokesTheSubkey()
        {
            var dir = NewFolder();
            var file = Path.Combine(dir, "judy.asc");
            var store = KeyStore.OpenInMemory();
            var key = store.GenerateRsaKeyPair(1024, "Judy <judy@example.org>", "judy");
            var sub = key.PublicSubKeys.Single().KeyID;
            store.ExportPublicKey(file, key.KeyId, true);
            var other = KeyStore.OpenInMemory();
            using (var s = File.OpenRead(file)) other.ImportPublicKey(s);
            var rev = new RevocationLib();
            rev.RevokeKey(store, sub, "judy", RevocationLib.REASON_KEY_NO_LONGER_USED, "");
            var ring = new PgpPublicKeyRing(PgpUtilities.GetDecoderStream(new MemoryStream(Encoding.ASCII.GetBytes(store.ExportPublicKeyAsString(key.KeyId)))));
            var certificate = new MemoryStream();
            using (var armor = new ArmoredOutputStream(certificate))
                ring.GetPublicKey(sub).GetSignaturesOfType(PgpSignature.SubkeyRevocation).Cast<PgpSignature>().Single().Encode(armor);
            var text = Encoding.ASCII.GetString(certificate.ToArray());

            var fromFile = rev.RevokeKeyWithRevocationCertificateText(file, text);
            Assert.True(fromFile.PublicSubKeys.Single().Revoked);
            Assert.False(fromFile.Revoked);
            Assert.True(rev.RevokeKeyWithRevocationCertificateText(other, text).PublicSubKeys.Single().Revoked);
        }

        /// <summary>A DSA key with an ElGamal subkey, made by gpg: the subkey's algorithm differs
        /// from the primary key's, which signs the subkey's revocation.</summary>
        [Fact]
        public void SubkeyRevokedByItsKeyIdIsSeenRevokedByGpg()
        {
            var dir = NewFolder();
            var home = NewFolder();
            Gpg(home, "--passphrase frank --quick-gen-key \"Frank <frank@example.org>\" dsa1024 sign never");
            var fpr = Gpg(home, "--with-colons --list-keys frank@example.org").Split('\n').First(l => l.StartsWith("fpr:")).Split(':')[9];
            Gpg(home, "--passphrase frank --quick-add-key " + fpr + " elg1024 encr never");
            Gpg(home, "--passphrase frank --armor -o \"" + Path.Combine(dir, "frank.asc") + "\" --export-secret-keys frank@example.org");
            var store = KeyStore.OpenInMemory();
            KeyPairInformation key;
            using (var s = File.OpenRead(Path.Combine(dir, "frank.asc"))) key = store.ImportKeyRing(s).Single();
            var sub = key.PublicSubKeys.Single(k => k.EncryptionKey).KeyID;

            new RevocationLib().RevokeKey(store, sub, "frank", RevocationLib.REASON_KEY_NO_LONGER_USED, "");
            store.ExportPublicKey(Path.Combine(dir, "revoked.asc"), key.KeyId, true);
            Gpg(home, "--import \"" + Path.Combine(dir, "revoked.asc") + "\"");

            var lines = Gpg(home, "--with-colons --list-keys frank@example.org").Split('\n');
            Assert.StartsWith("sub:r:", lines.Single(l => l.StartsWith("sub:")));
            Assert.False(lines.Single(l => l.StartsWith("pub:")).StartsWith("pub:r:"));
        }

        /// <summary>A signed, uncompressed message made by gpg (-z 0).</summary>
        [Fact]
        public void SignaturesAndContentsAreListedFromAGpgSignedMessage()
        {
            var dir = NewFolder();
            var home = NewFolder();
            var store = KeyStore.OpenInMemory();
            var key = store.GenerateRsaKeyPair(1024, "Grace <grace@example.org>", "grace");
            store.ExportPrivateKey(Path.Combine(dir, "grace.asc"), key.KeyId, true);
            Gpg(home, "--passphrase grace --import \"" + Path.Combine(dir, "grace.asc") + "\"");
            // Long enough that the literal data is not read in along with its packet header.
            File.WriteAllText(Path.Combine(dir, "note.txt"), string.Concat(Enumerable.Repeat("hello\n", 10000)));
            Gpg(home, "--passphrase grace -z 0 -o \"" + Path.Combine(dir, "plain.gpg") + "\" --sign \"" + Path.Combine(dir, "note.txt") + "\"");

            var inspect = new PGPInspectLib();
            using (var s = File.OpenRead(Path.Combine(dir, "plain.gpg")))
                Assert.Equal(key.KeyId, inspect.ListSignatures(s, store, "grace").Single().KeyId);
            using (var s = File.OpenRead(Path.Combine(dir, "plain.gpg")))
                Assert.Equal("note.txt", inspect.ListOpenPgpStream(s, store, "grace").Single().FileName);
            using (var s = File.OpenRead(Path.Combine(dir, "plain.gpg")))
            using (var k = File.OpenRead(Path.Combine(dir, "grace.asc")))
                Assert.Equal("note.txt", inspect.ListOpenPgpStream(s, k, "grace").Single().FileName);
        }
    }
}
