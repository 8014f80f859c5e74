/*
 * Creates and applies OpenPGP revocations with BouncyCastle: armored revocation certificates,
 * designated-revoker assignments, primary-key and subkey revocations, user ID certification
 * revocations, and revocations issued by a designated revoker. Public overloads read key rings
 * either from key files (only the first ring in each file) or from a KeyStore, then hand them to a
 * private builder. The builders follow one pattern: hashed subpackets with a creation time, an
 * unhashed issuer key ID, a SHA-256 signature generator, then the certified key replaces the old
 * one in a new ring. File overloads that change a key overwrite the public key file and keep its
 * armored or binary form; store overloads call UpdatePublicKeyRing. Applying a revocation
 * certificate accepts a signature only after it verifies against the primary key of the target
 * ring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.Sig;
using System.Collections;
using CalvoRia.Pgp.Exceptions;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;

/// <summary>
/// Takes a key ring entry and a key entry and returns whether they match; it is declared outside
/// the namespace, so it lives in the global namespace.
/// </summary>
internal delegate bool KeyMatchPredicate(KeyRingEntry ringEntry, KeyEntry keyEntry);

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Holds no state between calls, so one instance can run any sequence of operations; each
    /// operation reads its rings fresh from disk or from the KeyStore it is given.
    /// </summary>
    public class RevocationLib
    {
        /// <summary>
        /// These reason codes go into the revocation-reason subpacket as given; 0 to 3 describe
        /// keys and 32 describes a user ID, and the byte is passed through without any check.
        /// </summary>
        public const byte REASON_NO_REASON = 0;
        public const byte REASON_KEY_SUPERSEDED = 1;
        public const byte REASON_KEY_COMPROMISED = 2;
        public const byte REASON_KEY_NO_LONGER_USED = 3;
        public const byte REASON_USER_NO_LONGER_USED = 32;
        public RevocationLib()
        {
        }
        /// <summary>
        /// The certificate is a stand-alone armored 0x20 signature over the first secret ring's
        /// primary key, so it can be kept and applied later with
        /// RevokeKeyWithRevocationCertificateText.
        /// </summary>
        public string CreateRevocationCertificateText(string privateKeyFile, string privateKeyPassword, byte reason, string description)
        {
            PgpSecretKeyRing revocationKey = LoadPrivateKeyRing(privateKeyFile);
            return CreateRevocationCertificate(revocationKey, privateKeyPassword, reason, description);
        }
        /// <summary>
        /// Throws through GetSecretKeyRingOrThrow when the store has no secret ring for keyId,
        /// before any signing is tried.
        /// </summary>
        public string CreateRevocationCertificateText(KeyStore keyStore, long keyId, string privateKeyPassword, byte reason, string description)
        {
            PgpSecretKeyRing revocationKey = keyStore.GetSecretKeyRingOrThrow(keyId);
            return CreateRevocationCertificate(revocationKey, privateKeyPassword, reason, description);
        }
        /// <summary>
        /// The ring is chosen by user ID; the certificate always revokes that ring's primary key,
        /// never a subkey.
        /// </summary>
        public string CreateRevocationCertificateText(KeyStore keyStore, string userId, string privateKeyPassword, byte reason, string description)
        {
            PgpSecretKeyRing revocationKey = keyStore.GetSecretKeyRingByUserId(userId);
            return CreateRevocationCertificate(revocationKey, privateKeyPassword, reason, description);
        }
        /// <summary>
        /// File.Create truncates an existing output file, so an old certificate at outputFileName
        /// is replaced; the text is written as UTF-8 bytes with no byte-order mark.
        /// </summary>
        public void CreateRevocationCertificateInFile(string privateKeyFile, string privateKeyPassword, byte reason, string description, string outputFileName)
        {
            String text = CreateRevocationCertificateText(privateKeyFile, privateKeyPassword, reason, description);
            using (Stream resultCertificate = File.Create(outputFileName))
            {
                byte[] resultBytes = Encoding.UTF8.GetBytes(text);
                resultCertificate.Write(resultBytes, 0, resultBytes.Length);
            }
        }
        /// <summary>
        /// Same as the file-based overload, but the secret ring comes from the store by key ID.
        /// </summary>
        public void CreateRevocationCertificateInFile(KeyStore keyStore, long keyId, string privateKeyPassword, byte reason, string description, string outputFileName)
        {
            String text = CreateRevocationCertificateText(keyStore, keyId, privateKeyPassword, reason, description);
            using (Stream resultCertificate = File.Create(outputFileName))
            {
                byte[] resultBytes = Encoding.UTF8.GetBytes(text);
                resultCertificate.Write(resultBytes, 0, resultBytes.Length);
            }
        }
        /// <summary>
        /// Same output handling; the secret ring comes from the store by user ID.
        /// </summary>
        public void CreateRevocationCertificateInFile(KeyStore keyStore, string userId, string privateKeyPassword, byte reason, string description, string outputFileName)
        {
            String text = CreateRevocationCertificateText(keyStore, userId, privateKeyPassword, reason, description);
            using (Stream resultCertificate = File.Create(outputFileName))
            {
                byte[] resultBytes = Encoding.UTF8.GetBytes(text);
                resultCertificate.Write(resultBytes, 0, resultBytes.Length);
            }
        }
        /// <summary>
        /// Adds a direct-key signature naming the revoker to the key in publicKeyFileName, then
        /// rewrites that file in place.
        /// </summary>
        public void AssignDesignatedRevoker(string publicKeyFileName, string privateKeyFileName,
            string privateKeyPassword, string revokerPublicKeyFileName)
        {
            PgpPublicKeyRing publicKeyRing = LoadPublicKeyRing(publicKeyFileName);
            PgpSecretKeyRing secretKeyRing = LoadPrivateKeyRing(privateKeyFileName);
            PgpPublicKeyRing revokerPublicKeyRing = LoadPublicKeyRing(revokerPublicKeyFileName);
            // The armor check must run before the file is rewritten, because it reads the original
            // file to decide the output format.
            bool asciiArmored = IsPublicKeyAsciiArmored(publicKeyFileName);
            publicKeyRing = AssignDesignatedRevoker(publicKeyRing, secretKeyRing,
                privateKeyPassword, revokerPublicKeyRing);
            // Overwrites the input public key file with the updated ring, armored only if the
            // original was armored.
            KeyStore.WritePublicKeyRingToFile(publicKeyRing, publicKeyFileName, asciiArmored);
        }
        /// <summary>
        /// keyId selects both the public and the secret ring of the key being changed, so both
        /// halves must be in the store; revokerKeyId needs only a public ring.
        /// </summary>
        public void AssignDesignatedRevoker(KeyStore keyStore, long keyId,
            string privateKeyPassword, long revokerKeyId)
        {
            PgpPublicKeyRing publicKeyRing = keyStore.GetPublicKeyRingOrThrow(keyId);
            PgpSecretKeyRing secretKeyRing = keyStore.GetSecretKeyRingOrThrow(keyId);
            PgpPublicKeyRing designatedRevokerPublicKeyRing = keyStore.GetPublicKeyRingOrThrow(revokerKeyId);
            publicKeyRing = AssignDesignatedRevoker(publicKeyRing, secretKeyRing,
                privateKeyPassword, designatedRevokerPublicKeyRing);
            // The store is only changed after signing succeeds; a wrong password fails in the
            // builder and leaves the stored ring as it was.
            keyStore.UpdatePublicKeyRing(publicKeyRing);
        }
        /// <summary>
        /// The revoker is looked up by its own user ID, separately from the key's user ID.
        /// </summary>
        public void AssignDesignatedRevoker(KeyStore keyStore, string userId,
            string privateKeyPassword, string revokerUserId)
        {
            PgpPublicKeyRing publicKeyRing = keyStore.GetPublicKeyRingByUserId(userId);
            PgpSecretKeyRing secretKeyRing = keyStore.GetSecretKeyRingByUserId(userId);
            PgpPublicKeyRing designatedRevokerPublicKeyRing = keyStore.GetPublicKeyRingByUserId(revokerUserId);
            publicKeyRing = AssignDesignatedRevoker(publicKeyRing, secretKeyRing,
                privateKeyPassword, designatedRevokerPublicKeyRing);
            keyStore.UpdatePublicKeyRing(publicKeyRing);
        }
        /// <summary>
        /// Applies a certificate held in memory: the text is turned back into UTF-8 bytes so the
        /// same stream parser used for files can read it.
        /// </summary>
        public void RevokeKeyWithRevocationCertificateText(string publicKeyFileName, string certificateText)
        {
            PgpPublicKeyRing publicKeyKeyRing = LoadPublicKeyRing(publicKeyFileName);
            bool asciiArmored = IsPublicKeyAsciiArmored(publicKeyFileName);
            using (Stream certificateStream = new MemoryStream(Encoding.UTF8.GetBytes(certificateText)))
            {
                // Throws PgpException when no signature in the text verifies against this ring's
                // primary key, and in that case the file is not rewritten.
                publicKeyKeyRing = RevokeKey(publicKeyKeyRing, certificateStream);
            }
            KeyStore.WritePublicKeyRingToFile(publicKeyKeyRing, publicKeyFileName, asciiArmored);
        }
        /// <summary>
        /// Finds the revoked key by the issuer key ID inside the certificate, so the caller does
        /// not name a key.
        /// </summary>
        public void RevokeKeyWithRevocationCertificateText(KeyStore keyStore, string certificateText)
        {
            PgpPublicKeyRing publicKeyKeyRing = null;
            using (Stream certificateStream = new MemoryStream(Encoding.UTF8.GetBytes(certificateText)))
            {
                publicKeyKeyRing = RevokeKey(keyStore, certificateStream);
            }
            if (publicKeyKeyRing != null)
            {
                // Writes back the ring returned by the parser, which already holds the accepted
                // revocation signature.
                keyStore.UpdatePublicKeyRing(publicKeyKeyRing);
            }
        }
        /// <summary>
        /// File counterpart of the text overload; the certificate file is opened read-only and
        /// closed before the public key file is rewritten.
        /// </summary>
        public void RevokeKeyWithRevocationCertificateFile(string publicKeyFileName, string certificateFileName)
        {
            PgpPublicKeyRing publicKeyKeyRing = LoadPublicKeyRing(publicKeyFileName);
            bool asciiArmored = IsPublicKeyAsciiArmored(publicKeyFileName);
            using (Stream certificateStream = File.OpenRead(certificateFileName))
            {
                publicKeyKeyRing = RevokeKey(publicKeyKeyRing, certificateStream);
            }
            KeyStore.WritePublicKeyRingToFile(publicKeyKeyRing, publicKeyFileName, asciiArmored);
        }
        /// <summary>
        /// Store counterpart: the key to revoke is found from the certificate's issuer key ID among
        /// the store's keys.
        /// </summary>
        public void RevokeKeyWithRevocationCertificateFile(KeyStore keyStore, string certificateFileName)
        {
            PgpPublicKeyRing publicKeyKeyRing = null;
            using (Stream certificateStream = File.OpenRead(certificateFileName))
            {
                publicKeyKeyRing = RevokeKey(keyStore, certificateStream);
            }
            if (publicKeyKeyRing != null)
            {
                keyStore.UpdatePublicKeyRing(publicKeyKeyRing);
            }
        }
        /// <summary>
        /// The key named by keyId inside its ring decides the signature type: a primary key gets a
        /// 0x20 key revocation, a subkey gets a 0x28 subkey revocation signed by the ring's secret
        /// primary key.
        /// </summary>
        public void RevokeKey(KeyStore keyStore, long keyId, string privateKeyPassword,
            byte reason, string description)
        {
            PgpPublicKeyRing publicKeyKeyRing = keyStore.GetPublicKeyRingOrThrow(keyId);
            PgpSecretKeyRing secretKeyRing = keyStore.GetSecretKeyRingOrThrow(keyId);
            publicKeyKeyRing = RevokeKey(publicKeyKeyRing, publicKeyKeyRing.GetPublicKey(keyId),
                secretKeyRing, privateKeyPassword, reason, description);
            keyStore.UpdatePublicKeyRing(publicKeyKeyRing);
        }
        /// <summary>
        /// Looks rings up by user ID and always revokes the primary key returned by GetPublicKey().
        /// </summary>
        public void RevokeKey(KeyStore keyStore, string userId, string privateKeyPassword,
            byte reason, string description)
        {
            PgpPublicKeyRing publicKeyKeyRing = keyStore.GetPublicKeyRingByUserId(userId);
            PgpSecretKeyRing secretKeyRing = keyStore.GetSecretKeyRingByUserId(userId);
            publicKeyKeyRing = RevokeKey(publicKeyKeyRing, publicKeyKeyRing.GetPublicKey(),
                secretKeyRing, privateKeyPassword, reason, description);
            keyStore.UpdatePublicKeyRing(publicKeyKeyRing);
        }
        /// <summary>
        /// File-based primary key revocation; the secret ring file must hold the key that signs,
        /// and the public file is rewritten in place.
        /// </summary>
        public void RevokeKey(String publicKeyFileName, String privateKeyFileName,
            String privateKeyPassword, byte reason, String description)
        {
            PgpPublicKeyRing publicKeyKeyRing = LoadPublicKeyRing(publicKeyFileName);
            PgpSecretKeyRing secretKeyRing = LoadPrivateKeyRing(privateKeyFileName);
            bool asciiArmored = IsPublicKeyAsciiArmored(publicKeyFileName);
            publicKeyKeyRing = RevokeKey(publicKeyKeyRing, publicKeyKeyRing.GetPublicKey(),
                secretKeyRing, privateKeyPassword, reason, description);
            KeyStore.WritePublicKeyRingToFile(publicKeyKeyRing, publicKeyFileName, asciiArmored);
        }
        /// <summary>
        /// Revokes only the binding of one user ID (a 0x30 certification revocation) and leaves the
        /// key itself valid.
        /// </summary>
        public void RevokeUserIdSignature(String publicKeyFileName, String privateKeyFileName,
            String privateKeyPassword, String userId, byte reason, String description)
        {
            PgpPublicKeyRing publicKeyKeyRing = LoadPublicKeyRing(publicKeyFileName);
            PgpSecretKeyRing secretKeyRing = LoadPrivateKeyRing(privateKeyFileName);
            bool asciiArmored = IsPublicKeyAsciiArmored(publicKeyFileName);
            publicKeyKeyRing = RevokeKey(publicKeyKeyRing, secretKeyRing, privateKeyPassword,
                userId, reason, description);
            KeyStore.WritePublicKeyRingToFile(publicKeyKeyRing, publicKeyFileName, asciiArmored);
        }
        /// <summary>
        /// keyId selects the rings; userId is the text whose certification is revoked and should
        /// match a user ID on that key.
        /// </summary>
        public void RevokeUserIdSignature(KeyStore keyStore, long keyId, string userId,
            String privateKeyPassword, byte reason, String description)
        {
            PgpPublicKeyRing publicKeyKeyRing = keyStore.GetPublicKeyRingOrThrow(keyId);
            PgpSecretKeyRing secretKeyRing = keyStore.GetSecretKeyRingOrThrow(keyId);
            publicKeyKeyRing = RevokeKey(publicKeyKeyRing, secretKeyRing, privateKeyPassword,
                userId, reason, description);
            keyStore.UpdatePublicKeyRing(publicKeyKeyRing);
        }
        /// <summary>
        /// Here userId is used both to find the rings and as the user ID to revoke.
        /// </summary>
        public void RevokeUserIdSignature(KeyStore keyStore, string userId,
            String privateKeyPassword, byte reason, String description)
        {
            PgpPublicKeyRing publicKeyKeyRing = keyStore.GetPublicKeyRingByUserId(userId);
            PgpSecretKeyRing secretKeyRing = keyStore.GetSecretKeyRingByUserId(userId);
            publicKeyKeyRing = RevokeKey(publicKeyKeyRing, secretKeyRing, privateKeyPassword,
                userId, reason, description);
            keyStore.UpdatePublicKeyRing(publicKeyKeyRing);
        }
        /// <summary>
        /// The revoker's private key signs a 0x20 revocation of another key; the builder first
        /// checks that the target key names this revoker in a direct-key signature and throws
        /// PgpException if it does not.
        /// </summary>
        public void RevokeKeyWithDesignatedRevoker(string publicKeyFileName, string revokerPrivateKeyFileName,
            string revokerPassword, byte reason, string description)
        {
            PgpPublicKeyRing publicKeyRing = LoadPublicKeyRing(publicKeyFileName);
            bool asciiArmored = IsPublicKeyAsciiArmored(publicKeyFileName);
            PgpSecretKeyRing revokerKeyRing = LoadPrivateKeyRing(revokerPrivateKeyFileName);
            publicKeyRing = RevokeKey(publicKeyRing, revokerKeyRing, revokerPassword,
                reason, description);
            KeyStore.WritePublicKeyRingToFile(publicKeyRing, publicKeyFileName, asciiArmored);
        }
        /// <summary>
        /// revokerKeyId selects the revoker's secret ring; the target key needs only its public
        /// ring in the store.
        /// </summary>
        public void RevokeKeyWithDesignatedRevoker(KeyStore keyStore, long keyId, long revokerKeyId,
            string revokerPassword, byte reason, string description)
        {
            PgpPublicKeyRing publicKeyRing = keyStore.GetPublicKeyRingOrThrow(keyId);
            PgpSecretKeyRing revokerKeyRing = keyStore.GetSecretKeyRingOrThrow(revokerKeyId);
            publicKeyRing = RevokeKey(publicKeyRing, revokerKeyRing, revokerPassword,
                reason, description);
            keyStore.UpdatePublicKeyRing(publicKeyRing);
        }
        /// <summary>
        /// Both the target and the revoker are found by user ID.
        /// </summary>
        public void RevokeKeyWithDesignatedRevoker(KeyStore keyStore, string userId, string revokerUserId,
            string revokerPassword, byte reason, string description)
        {
            PgpPublicKeyRing publicKeyRing = keyStore.GetPublicKeyRingByUserId(userId);
            PgpSecretKeyRing revokerKeyRing = keyStore.GetSecretKeyRingByUserId(revokerUserId);
            publicKeyRing = RevokeKey(publicKeyRing, revokerKeyRing, revokerPassword,
                reason, description);
            keyStore.UpdatePublicKeyRing(publicKeyRing);
        }
        /// <summary>
        /// Only the first ring in the file is used; any further rings are ignored.
        /// </summary>
        private PgpPublicKeyRing LoadPublicKeyRing(string inputFileName)
        {
            PgpPublicKeyRing result = null;
            using (FileStream inputStream = File.OpenRead(inputFileName))
            {
                PgpPublicKeyRingBundle bundle = PgpUtilities2.LoadPublicKeyRingBundle(inputStream);
                IEnumerator it = bundle.GetKeyRings().GetEnumerator();
                if (it.MoveNext())
                {
                    result = (PgpPublicKeyRing)it.Current;
                }
            }
            // An empty bundle gives null and ends here with WrongPublicKeyException; file open
            // errors escape earlier from File.OpenRead.
            if (result == null) throw new WrongPublicKeyException("public key can't be loaded");
            return result;
        }
        /// <summary>
        /// Opens the file a second time just to look at its format: BouncyCastle's GetDecoderStream
        /// returns an ArmoredInputStream when the data starts with ASCII armor and a plain stream
        /// for binary keys.
        /// </summary>
        private bool IsPublicKeyAsciiArmored(string inputFileName)
        {
            using (Stream keyInputStream = File.OpenRead(inputFileName))
            {
                Stream decodedKeyInputStream = PgpUtilities.GetDecoderStream(keyInputStream);
                return (decodedKeyInputStream is ArmoredInputStream);
            }
        }
        /// <summary>
        /// Mirrors LoadPublicKeyRing for secret keys: first ring only, WrongPrivateKeyException
        /// when the bundle is empty.
        /// </summary>
        private PgpSecretKeyRing LoadPrivateKeyRing(string inputFileName)
        {
            PgpSecretKeyRing result = null;
            using (FileStream inputStream = File.OpenRead(inputFileName))
            {
                PgpSecretKeyRingBundle bundle = PgpUtilities2.LoadSecretKeyRingBundle(inputStream, String.Empty);
                IEnumerator it = bundle.GetKeyRings().GetEnumerator();
                if (it.MoveNext())
                {
                    result = (PgpSecretKeyRing)it.Current;
                }
            }
            if (result == null) throw new WrongPrivateKeyException("private key can't be loaded");
            return result;
        }
        /// <summary>
        /// Builds a 0x1F direct-key signature over the primary key that names
        /// revokerPublicKeyRing's primary key, by algorithm and fingerprint, as allowed to revoke
        /// it.
        /// </summary>
        private PgpPublicKeyRing AssignDesignatedRevoker(PgpPublicKeyRing keyToAssignRevokerTo,
            PgpSecretKeyRing signingKeyRing, String signingKeyPassword,
            PgpPublicKeyRing revokerPublicKeyRing)
        {
            // The signer is the secret ring's primary secret key; the password given must unlock
            // it.
            PgpSecretKey signingKey = signingKeyRing.GetSecretKey();

            var hashedSubPackets = new SignatureSubpacketBuilder();
            hashedSubPackets.AddSignatureCreationTime(false, DateTime.UtcNow);
            // Marks this signature as not revocable, so the designated-revoker grant is meant to
            // stay in force.
            hashedSubPackets.AddRevocable(false, false);
            // The revoker is identified by its primary key's fingerprint; RevokeKey with a
            // designated revoker later compares against exactly these bytes.
            hashedSubPackets.AddRevocationKey(false,
                (byte)revokerPublicKeyRing.GetPublicKey().Algorithm,
                revokerPublicKeyRing.GetPublicKey().GetFingerprint());

            var unhashedSubPackets = new SignatureSubpacketBuilder();
            // The issuer key ID written here is the target key's primary key ID, while the
            // signature itself is made by the secret ring's key; the two are the same when both
            // rings describe one key.
            unhashedSubPackets.AddIssuerKeyId(false, keyToAssignRevokerTo.GetPublicKey().KeyId);
            PgpSignatureGenerator signatureGeneratorObj = new PgpSignatureGenerator(signingKeyRing.GetPublicKey().Algorithm,
                HashAlgorithmTag.Sha256);
            // ExtractPrivateKey decrypts the secret key with the password, so a wrong password
            // fails here before any ring is changed.
            signatureGeneratorObj.InitSign(PgpSignature.DirectKey, PgpUtilities2.ExtractPrivateKey(signingKey, signingKeyPassword));
            signatureGeneratorObj.SetHashedSubpackets(hashedSubPackets.GenerateVector());
            signatureGeneratorObj.SetUnhashedSubpackets(unhashedSubPackets.GenerateVector());
            PgpSignature revocationSignature = signatureGeneratorObj.GenerateCertification(keyToAssignRevokerTo.GetPublicKey());

            // AddCertification returns a new key object carrying the extra signature; the ring is
            // then rebuilt around it.
            PgpPublicKey key = PgpPublicKey.AddCertification(keyToAssignRevokerTo.GetPublicKey(), revocationSignature);
            // Removing first and then inserting replaces the primary key; these static calls
            // return new rings instead of changing the one passed in.
            keyToAssignRevokerTo = PgpPublicKeyRing.RemovePublicKey(keyToAssignRevokerTo,
                keyToAssignRevokerTo.GetPublicKey());
            keyToAssignRevokerTo = PgpPublicKeyRing.InsertPublicKey(keyToAssignRevokerTo, key);
            return keyToAssignRevokerTo;
        }
        /// <summary>
        /// revokeKey may be the primary key or a subkey of keyToRevoke; signingKeyRing must hold
        /// the primary secret key, because subkey revocations are made by the primary key.
        /// </summary>
        private PgpPublicKeyRing RevokeKey(PgpPublicKeyRing keyToRevoke, PgpPublicKey revokeKey,
            PgpSecretKeyRing signingKeyRing, String signingKeyPassword,
            byte reason, String description)
        {
            var hashedSubPackets = new SignatureSubpacketBuilder();
            hashedSubPackets.AddSignatureCreationTime(false, DateTime.UtcNow);
            hashedSubPackets.AddRevocationReason(false,
                        reason,
                        description);

            var unhashedSubPackets = new SignatureSubpacketBuilder();
            // The issuer key ID is the signer's key ID, which is what the certificate parsers
            // later compare against the target ring's primary key ID.
            unhashedSubPackets.AddIssuerKeyId(false, signingKeyRing.GetSecretKey().KeyId);

            PgpSignatureGenerator pgpSignatureGenerator = new PgpSignatureGenerator(signingKeyRing.GetSecretKey().PublicKey.Algorithm, HashAlgorithmTag.Sha256);
            // both master and subkey revocation signatures are the same except
            // the signature type (0x20 for the master key and 0x28 for a subkey)
            if(revokeKey.IsMasterKey)
            {
                pgpSignatureGenerator.InitSign(PgpSignature.KeyRevocation, PgpUtilities2.ExtractPrivateKey(signingKeyRing.GetSecretKey(), signingKeyPassword));
            } else
            {
                pgpSignatureGenerator.InitSign(PgpSignature.SubkeyRevocation, PgpUtilities2.ExtractPrivateKey(signingKeyRing.GetSecretKey(), signingKeyPassword));
            }
            pgpSignatureGenerator.SetHashedSubpackets(hashedSubPackets.GenerateVector());
            pgpSignatureGenerator.SetUnhashedSubpackets(unhashedSubPackets.GenerateVector());
            // A key revocation is computed over the primary key alone, while a subkey revocation
            // is computed over the primary key plus the subkey, matching how
            // IsRevocationSignatureValid checks them.
            PgpSignature revocationSignature = revokeKey.IsMasterKey
                ? pgpSignatureGenerator.GenerateCertification(revokeKey)
                : pgpSignatureGenerator.GenerateCertification(keyToRevoke.GetPublicKey(), revokeKey);
            revokeKey = PgpPublicKey.AddCertification(revokeKey, revocationSignature);

            // RemovePublicKey finds the old entry by key ID, so passing the already certified key
            // still removes the old copy before the new one is inserted.
            keyToRevoke = PgpPublicKeyRing.RemovePublicKey(keyToRevoke,
                        revokeKey);
            keyToRevoke = PgpPublicKeyRing.InsertPublicKey(keyToRevoke, revokeKey);
            return keyToRevoke;
        }
        /// <summary>
        /// Produces the armored text of a 0x20 revocation of the ring's primary key without
        /// changing any ring, so the certificate can be stored and applied later.
        /// </summary>
        private String CreateRevocationCertificate(PgpSecretKeyRing revocationKeyRing, String password,
            byte reason, String description)
        {
            var hashedSubPackets = new SignatureSubpacketBuilder();
            hashedSubPackets.AddSignatureCreationTime(false, DateTime.UtcNow);
            hashedSubPackets.AddRevocationReason(false,
                        reason,
                        description);

            var unhashedSubPackets = new SignatureSubpacketBuilder();
            unhashedSubPackets.AddIssuerKeyId(false, revocationKeyRing.GetPublicKey().KeyId);

            PgpSignatureGenerator signatureGeneratorObj = new PgpSignatureGenerator(revocationKeyRing.GetPublicKey().Algorithm, 
                HashAlgorithmTag.Sha256);
            signatureGeneratorObj.InitSign(PgpSignature.KeyRevocation, PgpUtilities2.ExtractPrivateKey(revocationKeyRing.GetSecretKey(), password));
            signatureGeneratorObj.SetHashedSubpackets(hashedSubPackets.GenerateVector());
            signatureGeneratorObj.SetUnhashedSubpackets(unhashedSubPackets.GenerateVector());
            PgpSignature revocationSignature = signatureGeneratorObj.GenerateCertification(revocationKeyRing.GetPublicKey());
            String result = null;
            using (MemoryStream resultStream = new MemoryStream())
            using (ArmoredOutputStream armored = new ArmoredOutputStream(resultStream))
            {
                revocationSignature.Encode(armored);
                // Closing the armored stream first writes the armor footer and checksum; reading
                // the memory stream before that would give incomplete text.
                armored.Close();
                result = Encoding.UTF8.GetString(resultStream.ToArray(), 0, (int)resultStream.Length);
                // Rewrites the armor's Version header line and a Hash header line with values
                // taken from PgpPublicKey; when the armor holds neither text, the string is
                // unchanged.
                result = result.Replace("Version: BCPG v1.70", "Version: " + PgpPublicKey.PROGRAM_VERSION).Replace("Hash: SHA512", "Hash: " + PgpPublicKey.StaticHashAlgorithm);
            }
            return result;
        }
        /// <summary>
        /// Scans a certificate stream for a key or subkey revocation whose unhashed issuer key ID
        /// equals this ring's primary key ID and whose signature verifies; the first such signature
        /// is applied.
        /// </summary>
        private PgpPublicKeyRing RevokeKey(PgpPublicKeyRing keyToRevoke, Stream revocationStream)
        {
            // Accepts both armored and binary certificates; GetDecoderStream strips the armor when
            // there is one.
            revocationStream = PgpUtilities.GetDecoderStream(revocationStream);
            PgpSignature revocationSignature = null;
            bool readyForMatch = false;
            PgpObjectFactory factory = new PgpObjectFactory(revocationStream);
            Object obj;
            // Non-signature objects are skipped, and every signature in every signature list is
            // tried in order until one matches.
            while ((obj = factory.NextPgpObject()) != null)
            {
                if (obj is PgpSignatureList)
                {
                    PgpSignatureList signatures = (PgpSignatureList)obj;
                    for (int i = 0; i < signatures.Count; i++)
                    {
                        // revocationSignature keeps the last signature examined, so after the
                        // breaks it holds the matching one used below.
                        revocationSignature = signatures[i];
                        if (revocationSignature.SignatureType == PgpSignature.KeyRevocation)
                        {
                            // using keyrevocation
                            PgpSignatureSubpacketVector unhashedSigPackets = revocationSignature.GetUnhashedSubPackets();
                            // Only the unhashed area is searched for the issuer key ID; a
                            // certificate that puts its issuer only in the hashed area is not
                            // matched.
                            SignatureSubpacket issuerKeyIdSigPacket = unhashedSigPackets.GetSubpacket(SignatureSubpacketTag.IssuerKeyId);
                            if (issuerKeyIdSigPacket != null)
                            {
                                IssuerKeyId issuerKeyIdSigObj = new IssuerKeyId(issuerKeyIdSigPacket.IsCritical(),
                                    issuerKeyIdSigPacket.GetData());
                                // Key IDs must match and the signature must verify; a certificate
                                // for another key, or a forged one, is passed over.
                                if (issuerKeyIdSigObj.KeyId == keyToRevoke.GetPublicKey().KeyId
                                    && IsRevocationSignatureValid(revocationSignature, keyToRevoke))
                                {
                                    readyForMatch = true;
                                }
                            }
                        }
                        // A subkey revocation is also tied to the primary key ID, because subkey
                        // revocations are issued by the primary key.
                        if (revocationSignature.SignatureType == PgpSignature.SubkeyRevocation)
                        {
                            // using subkey revocation
                            PgpSignatureSubpacketVector unhashedSigPackets = revocationSignature.GetUnhashedSubPackets();
                            SignatureSubpacket issuerKeyIdSigPacket = unhashedSigPackets.GetSubpacket(SignatureSubpacketTag.IssuerKeyId);
                            if (issuerKeyIdSigPacket != null)
                            {
                                IssuerKeyId issuerKeyIdSigObj = new IssuerKeyId(issuerKeyIdSigPacket.IsCritical(),
                                    issuerKeyIdSigPacket.GetData());
                                if (issuerKeyIdSigObj.KeyId == keyToRevoke.GetPublicKey().KeyId
                                    && IsRevocationSignatureValid(revocationSignature, keyToRevoke))
                                {
                                    readyForMatch = true;
                                }
                            }
                        }
                        if (readyForMatch)
                        {
                            break;
                        }
                    }
                }
                if (readyForMatch)
                {
                    // pgpObject found
                    break;
                }
            }
            // With no match the ring is not changed and PgpException is thrown; its message ends
            // with the ring's primary key ID formatted by a string from StringResolver.
            if (!readyForMatch)
                throw new PgpException("revocation certificate for given public key not found " + keyToRevoke.GetPublicKey().KeyId.ToString(StringResolver.LookupString(-1537413532)));
            // The matched signature is added to the primary key for a 0x20 revocation, and to the
            // verified subkey for a 0x28 subkey revocation.
            PgpPublicKey target = GetRevocationTarget(revocationSignature, keyToRevoke);
            PgpPublicKey key = PgpPublicKey.AddCertification(target, revocationSignature);
            keyToRevoke = PgpPublicKeyRing.RemovePublicKey(keyToRevoke,
                target);
            keyToRevoke = PgpPublicKeyRing.InsertPublicKey(keyToRevoke, key);
            return keyToRevoke;
        }
        /// <summary>
        /// Same scan as the ring overload, but the key to revoke is found by looking up each
        /// signature's issuer key ID in the store and verifying against that ring.
        /// </summary>
        private PgpPublicKeyRing RevokeKey(KeyStore keyStore, Stream revocationStream)
        {
            revocationStream = PgpUtilities.GetDecoderStream(revocationStream);
            PgpSignature revocationSignature = null;
            PgpPublicKeyRing keyToRevoke = null;
            PgpObjectFactory factory = new PgpObjectFactory(revocationStream);
            Object obj;
            while ((obj = factory.NextPgpObject()) != null)
            {
                if (obj is PgpSignatureList)
                {
                    PgpSignatureList signatures = (PgpSignatureList)obj;
                    for (int i = 0; i < signatures.Count; i++)
                    {
                        revocationSignature = signatures[i];
                        if (revocationSignature.SignatureType == PgpSignature.KeyRevocation)
                        {
                            // using keyrevocation
                            PgpSignatureSubpacketVector unhashedSigPackets = revocationSignature.GetUnhashedSubPackets();
                            SignatureSubpacket issuerKeyIdSigPacket = unhashedSigPackets.GetSubpacket(SignatureSubpacketTag.IssuerKeyId);
                            if (issuerKeyIdSigPacket != null)
                            {
                                IssuerKeyId issuerKeyIdSigObj = new IssuerKeyId(issuerKeyIdSigPacket.IsCritical(),
                                    issuerKeyIdSigPacket.GetData());
                                // Issuers unknown to the store are skipped instead of failing, so
                                // a list can hold signatures from other keys before the matching
                                // one.
                                if (keyStore.ContainsKey(issuerKeyIdSigObj.KeyId))
                                {
                                    PgpPublicKeyRing candidate = keyStore.GetPublicKeyRingOrThrow(issuerKeyIdSigObj.KeyId);
                                    if (IsRevocationSignatureValid(revocationSignature, candidate))
                                    {
                                        // The first candidate whose signature verifies ends both
                                        // loops, so later signatures in the stream are not read.
                                        keyToRevoke = candidate;
                                    }
                                }
                            }
                        }
                        if (revocationSignature.SignatureType == PgpSignature.SubkeyRevocation)
                        {
                            // using subkey revocation
                            PgpSignatureSubpacketVector unhashedSigPackets = revocationSignature.GetUnhashedSubPackets();
                            SignatureSubpacket issuerKeyIdSigPacket = unhashedSigPackets.GetSubpacket(SignatureSubpacketTag.IssuerKeyId);
                            if (issuerKeyIdSigPacket != null)
                            {
                                IssuerKeyId issuerKeyIdSigObj = new IssuerKeyId(issuerKeyIdSigPacket.IsCritical(),
                                    issuerKeyIdSigPacket.GetData());
                                if (keyStore.ContainsKey(issuerKeyIdSigObj.KeyId))
                                {
                                    PgpPublicKeyRing candidate = keyStore.GetPublicKeyRingOrThrow(issuerKeyIdSigObj.KeyId);
                                    if (IsRevocationSignatureValid(revocationSignature, candidate))
                                    {
                                        keyToRevoke = candidate;
                                    }
                                }
                            }
                        }
                        if (keyToRevoke != null)
                        {
                            break;
                        }
                    }
                }
                if (keyToRevoke != null)
                {
                    // pgpObject found
                    break;
                }
            }
            // Thrown when no signature both names a stored key and verifies; the store is left
            // unchanged.
            if (keyToRevoke == null)
                throw new WrongPublicKeyException("revocation certificate is not signed by any of keys in the keystore");
            // The signature is attached to the primary key or to the subkey it verifies for, and
            // that key is swapped into a new ring.
            PgpPublicKey target = GetRevocationTarget(revocationSignature, keyToRevoke);
            PgpPublicKey key = PgpPublicKey.AddCertification(target, revocationSignature);
            keyToRevoke = PgpPublicKeyRing.RemovePublicKey(keyToRevoke,
                target);
            keyToRevoke = PgpPublicKeyRing.InsertPublicKey(keyToRevoke, key);
            return keyToRevoke;
        }
        /// <summary>
        /// For a 0x20 signature, checks it over the primary key alone; for any other type, tries it
        /// as a primary-plus-subkey certification against each subkey and returns true at the first
        /// that verifies.
        /// </summary>
        private static bool IsRevocationSignatureValid(PgpSignature signature, PgpPublicKeyRing keyRing)
        {
            PgpPublicKey masterKey = keyRing.GetPublicKey();
            if (signature.SignatureType == PgpSignature.KeyRevocation)
            {
                // The verifier is keyed with the primary key because both key and subkey
                // revocations are made by the primary key.
                signature.InitVerify(masterKey);
                return signature.VerifyCertification(masterKey);
            }
            foreach (PgpPublicKey subKey in keyRing.GetPublicKeys())
            {
                if (subKey.IsMasterKey) continue;
                // Re-initialised before each attempt so each subkey is checked with a fresh
                // verifier rather than state left from the previous subkey.
                signature.InitVerify(masterKey);
                if (signature.VerifyCertification(masterKey, subKey)) return true;
            }
            // A ring with no subkeys gives false for any non-0x20 signature.
            return false;
        }
        /// <summary>
        /// Uses the same checks as IsRevocationSignatureValid to return the key that receives the
        /// signature; when no subkey verifies it falls back to the primary key.
        /// </summary>
        private static PgpPublicKey GetRevocationTarget(PgpSignature signature, PgpPublicKeyRing keyRing)
        {
            PgpPublicKey masterKey = keyRing.GetPublicKey();
            if (signature.SignatureType == PgpSignature.KeyRevocation) return masterKey;
            foreach (PgpPublicKey subKey in keyRing.GetPublicKeys())
            {
                if (subKey.IsMasterKey) continue;
                signature.InitVerify(masterKey);
                if (signature.VerifyCertification(masterKey, subKey)) return subKey;
            }
            return masterKey;
        }
        /// <summary>
        /// Revokes one user ID with a 0x30 certification revocation over that user ID and the
        /// primary key, signed by revocationKeyRing's secret primary key.
        /// </summary>
        private PgpPublicKeyRing RevokeKey(PgpPublicKeyRing keyToRevoke, PgpSecretKeyRing revocationKeyRing,
            String password, String userId, byte reason, String description)
        {
            SignatureSubpacketBuilder hashedSubPackets = new SignatureSubpacketBuilder();
            hashedSubPackets.AddSignatureCreationTime(false, DateTime.UtcNow);
            hashedSubPackets.AddRevocationReason(false,
                        reason,
                        description);

            SignatureSubpacketBuilder unhashedSubPackets = new SignatureSubpacketBuilder();
            // Issuer key ID and signature algorithm both come from the target key's primary key,
            // so the signing ring is expected to be the same key.
            unhashedSubPackets.AddIssuerKeyId(false, keyToRevoke.GetPublicKey().KeyId);

            PgpSignatureGenerator pgpSignatureGenerator = new PgpSignatureGenerator(keyToRevoke.GetPublicKey().Algorithm, HashAlgorithmTag.Sha256);
            pgpSignatureGenerator.InitSign(PgpSignature.CertificationRevocation, PgpUtilities2.ExtractPrivateKey(revocationKeyRing.GetSecretKey(), password));
            pgpSignatureGenerator.SetHashedSubpackets(hashedSubPackets.GenerateVector());
            pgpSignatureGenerator.SetUnhashedSubpackets(unhashedSubPackets.GenerateVector());
            PgpSignature revocationSignature = pgpSignatureGenerator.GenerateCertification(userId, keyToRevoke.GetPublicKey());
            // This AddCertification overload attaches the signature under the given user ID on the
            // primary key, not to the key as a whole.
            PgpPublicKey key = PgpPublicKey.AddCertification(keyToRevoke.GetPublicKey(), userId, revocationSignature);
            // key still carries the primary key ID, so the old primary key entry is removed and
            // the updated one is inserted in its place.
            keyToRevoke = PgpPublicKeyRing.RemovePublicKey(keyToRevoke,
                key);
            keyToRevoke = PgpPublicKeyRing.InsertPublicKey(keyToRevoke, key);
            return keyToRevoke;
        }

        /// <summary>
        /// Revocation by a designated revoker: succeeds only when some direct-key signature on the
        /// target's primary key has a revocation-key subpacket whose key bytes equal the revoker's
        /// primary key fingerprint.
        /// </summary>
        private PgpPublicKeyRing RevokeKey(PgpPublicKeyRing keyToRevoke,
            PgpSecretKeyRing revocationKeyRing, String password, byte reason, String description)
        {
            bool revocationSignFound = false;
            foreach (PgpSignature signature in keyToRevoke.GetPublicKey().GetSignaturesOfType(PgpSignature.DirectKey))
            {
                // Only the hashed area is searched, matching where AssignDesignatedRevoker puts
                // the revocation-key subpacket.
                SignatureSubpacket revocationKeySubPacket = signature.GetHashedSubPackets().GetSubpacket(SignatureSubpacketTag.RevocationKey);
                if (revocationKeySubPacket != null)
                {
                    RevocationKeySubpacket revKeySubPacket = new RevocationKeySubpacket(revocationKeySubPacket.IsCritical(),
                        revocationKeySubPacket.GetData());
                    byte[] fingerprint = revocationKeyRing.GetPublicKey().GetFingerprint();
                    // A length mismatch skips the byte comparison, so a subpacket holding a
                    // fingerprint of another length never matches.
                    if (revKeySubPacket.GetKeyData().Length == fingerprint.Length)
                    {
                        // toBreak starts true and becomes false at the first differing byte, so it
                        // ends true only when every byte is equal.
                        bool toBreak = true;
                        for (int i = 0; i < revKeySubPacket.GetKeyData().Length; i++)
                        {
                            if (revKeySubPacket.GetKeyData()[i] != fingerprint[i])
                            {
                                toBreak = false; break;
                            }
                        }
                        revocationSignFound = toBreak;
                    }
                }
                // revocationSignFound is overwritten for each signature that has a subpacket of
                // matching length, so the loop must stop as soon as it becomes true.
                if (revocationSignFound) break;
            }
            if (!revocationSignFound)
            {
                // When no grant matches, the message holds the revoker's fingerprint as hex, and
                // the target ring is not changed.
                throw new PgpException("revocation key " + Strings.FromUtf8ByteArray(Hex.Encode(revocationKeyRing.GetPublicKey().GetFingerprint())));
            }
            SignatureSubpacketBuilder hashedSubPackets = new SignatureSubpacketBuilder();
            hashedSubPackets.AddSignatureCreationTime(false, DateTime.UtcNow);
            hashedSubPackets.AddRevocationReason(false,
                        reason,
                        description);

            SignatureSubpacketBuilder unhashedSubPackets = new SignatureSubpacketBuilder();
            // Issuer key ID and algorithm come from the revoker's key, since the revoker signs the
            // 0x20 revocation.
            unhashedSubPackets.AddIssuerKeyId(false, revocationKeyRing.GetPublicKey().KeyId);

            PgpSignatureGenerator pgpSignatureGenerator = new PgpSignatureGenerator(revocationKeyRing.GetPublicKey().Algorithm, HashAlgorithmTag.Sha256);
            pgpSignatureGenerator.InitSign(PgpSignature.KeyRevocation, PgpUtilities2.ExtractPrivateKey(revocationKeyRing.GetSecretKey(), password));
            pgpSignatureGenerator.SetHashedSubpackets(hashedSubPackets.GenerateVector());
            pgpSignatureGenerator.SetUnhashedSubpackets(unhashedSubPackets.GenerateVector());
            // The signature covers only the target's primary key, so the whole key is revoked, not
            // a subkey or user ID.
            PgpSignature revocationSignature = pgpSignatureGenerator.GenerateCertification(keyToRevoke.GetPublicKey());
            PgpPublicKey key = PgpPublicKey.AddCertification(keyToRevoke.GetPublicKey(), revocationSignature);
            // Replaces the target's primary key with the copy that carries the revocation,
            // returning a new ring.
            keyToRevoke = PgpPublicKeyRing.RemovePublicKey(keyToRevoke,
                keyToRevoke.GetPublicKey());
            keyToRevoke = PgpPublicKeyRing.InsertPublicKey(keyToRevoke, key);
            return keyToRevoke;
        }
    }
}
