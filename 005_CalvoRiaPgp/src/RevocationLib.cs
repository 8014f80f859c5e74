using System;
using System.Collections;
using System.IO;
using CalvoRia.Pgp.Exceptions;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;

namespace CalvoRia.Pgp
{

	/// <summary>
	/// Class for handling PGP key revocation.<br/>  
	/// Revocation can be of a the whole key pair (typical cases when private key is compromised) or of a UserId signature (in cases when UserId is no longer used).
	/// Currently all operations can be applied only to given keys without including their sub-keys (i.e. RevokeKeyWithRevocationCertificateFile,RevokeKeyWithRevocationCertificateText, RevocationCertificate, AssignDesignatedRevoker, IsDesignatedRevoker, RevokeKeyWithDesignatedRevoker)<br/>
	/// 
	/// See <a href="http://www.gnupg.org/">GPG</a> documentation for more details.
	/// </summary>
    public class RevocationLib
    {
        /// <summary>
        /// Revocation reason code does not exist.
        /// </summary>
        public const byte REASON_NO_REASON = 0;


        /// <summary>
        /// This revocation reason should be used if one or more of the existing keys have been superseded by a newer key or subkey.<br/>
        /// Standalone revocations.
        /// </summary>
        public const byte REASON_KEY_SUPERSEDED = 0x01;

        /// <summary>
        /// This is used as a reason by keys that have been compromised or are suspected of being compromised.
        /// </summary>
        public const byte REASON_KEY_COMPROMISED = 0x02;

        /// <summary>
        /// This reason is used by those keys which are being retired.
        /// </summary>
        public const byte REASON_KEY_NO_LONGER_USED = 0x03;



        /// <summary>
        /// This reason is used to indicate that a user ID is no longer used (e.g., because the person has left the company).
        /// </summary>
        public const byte REASON_USER_NO_LONGER_USED = 0x20;

        private string armorVersionHeader;
        /// <summary>
        /// This stays null until it is set, and while it is null, SetArmorHeaders writes no comment
        /// header.
        /// </summary>
        private string armorCommentHeader;

        public enum RevocationReasonCode
        {
            /// <summary>
            /// This is not an OpenPGP reason code; the readers return it when no revocation is
            /// found. The other members equal the REASON_ constants, so REASON_USER_NO_LONGER_USED,
            /// 0x20, is 32, and a byte read from a signature parses into the matching member.
            /// </summary>
            Null = -1, // No Reason (Not Standard)
            NoReason = 0,
            KeySuperseded = 1,
            KeyCompromised = 2,
            KeyNoLongerUsed = 3,
            UserNoLongerUsed = 32
        };

        /// <summary>
        /// Creates new instance of the RevocationLib class.
        /// </summary>
        public RevocationLib()
        {
            ArmoredOutputStream aos = new ArmoredOutputStream(new MemoryStream());
            // The version header starts as the one a fresh ArmoredOutputStream carries, read from
            // a throwaway stream. Output keeps that value until AsciiVersionHeader is set.
            armorVersionHeader = (string)ArmorHeaders.GetHeader(aos, StringTable.Get(-543275334));
        }

        /// <summary>
        /// Gets or sets the header value of the ASCII-armored part of the key. <br/>
        /// This property must be set before operations which produce ASCII-armored output
        /// </summary>
        public string AsciiVersionHeader
        {
            // The getter returns a table string followed by the stored value, while the setter
            // stores the value as given. Assigning the getter's result back would add that prefix
            // a second time.
            get { return StringTable.Get(-543275356) + armorVersionHeader; }
            set { armorVersionHeader = value; }
        }

        /// <summary>
        /// Gets or sets the comment header value of the ASCII-armored part of the key.
        /// <br/>
        /// <br/><b>Notice:</b> Make sure the comment information does not contain personal information that you wish to protect.
        /// </summary>
        public string AsciiCommentHeader
        {
            // As with the version header, reading adds a prefix that setting does not strip.
            get { return StringTable.Get(-543275372) + armorCommentHeader; }
            set { armorCommentHeader = value; }
        }

        #region CreateRevocationCertificate

        /// <summary>
        /// Creates PGP revocation certificate for given key.<br/>
        /// The key must be unrevoked and must be a secret key ring with secret key matching supplied password.<br/>
        /// </summary>
        /// <param name="privateKeyFile">The secret key file to create revocation certificate.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="reason">The reason for revocation.</param>
        /// <param name="description">The description for the revocation.</param>
        /// <returns>Revocation certificate.</returns>
        public string CreateRevocationCertificateText(string privateKeyFile, string privateKeyPassword, byte reason, string description)
        {
            PgpSecretKeyRing secretKeyRing = ReadSecretKeyRing(privateKeyFile);
            return CreateRevocationCertificateText(secretKeyRing, privateKeyPassword, reason, description);
        }

        /// <summary>
        /// Creates PGP revocation certificate for given key.<br/>
        /// The key must be unrevoked and must be a secret key ring with secret key matching supplied password.<br/>
        /// </summary>
        /// <param name="keyStore">KeyStore containing Public and Private keys</param>
        /// <param name="keyId">The keyId for key from KeyStore to create revocation certificate.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="reason">The reason for revocation.</param>
        /// <param name="description">The description for the revocation.</param>
        /// <returns>Revocation certificate.</returns>
        public string CreateRevocationCertificateText(KeyStore keyStore, long keyId, string privateKeyPassword, byte reason, string description)
        {
            PgpSecretKeyRing kr = keyStore.GetSecretKeyRingById(keyId);

            return CreateRevocationCertificateText(kr, privateKeyPassword, reason, description);
        }

        /// <summary>
        /// Creates PGP revocation certificate for given key.<br/>
        /// The key must be unrevoked and must be a secret key ring with secret key matching supplied password.<br/>
        /// </summary>
        /// <param name="keyStore">KeyStore containing Public and Private keys</param>
        /// <param name="userId">The UserId of the key from KeyStore to create revocation certificate.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="reason">The reason for revocation.</param>
        /// <param name="description">The description for the revocation.</param>
        /// <returns>Revocation certificate.</returns>
        public string CreateRevocationCertificateText(KeyStore keyStore, string userId, string privateKeyPassword, byte reason, string description)
        {
            PgpSecretKeyRing kr = keyStore.FindSecretKeyRing(userId);
            return CreateRevocationCertificateText(kr, privateKeyPassword, reason, description);
        }

        /// <summary>
        /// Creates PGP revocation certificate for given key.<br/>
        /// The key must be unrevoked and must be a secret key ring with secret key matching supplied password.<br/>
        /// </summary>
        /// <param name="privateKeyFile">The secret key file to create revocation certificate.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="reason">The reason for revocation.</param>
        /// <param name="description">The description for the revocation.</param>
        /// <param name="outputFileName">Output file for revocation certificate.</param>
        public void CreateRevocationCertificateInFile(string privateKeyFile, string privateKeyPassword, byte reason, string description, string outputFileName)
        {
            string signature = CreateRevocationCertificateText(privateKeyFile, privateKeyPassword, reason,
                                                               description);

            // File.Create replaces any existing file with that name.
            using (Stream pgpSignatureOutStream = File.Create(outputFileName))
            {
                byte[] signatureData = PgpHelper.StringToBytes(signature);
                pgpSignatureOutStream.Write(signatureData, 0, signatureData.Length);
            }
        }


        /// <summary>
        /// Creates PGP revocation certificate for given key.<br/>
        /// The key must be unrevoked and must be a secret key ring with secret key matching supplied password.<br/>
        /// </summary>
        /// <param name="keyStore">KeyStore containing Public and Private keys</param>
        /// <param name="keyId">The keyId for key from KeyStore to create revocation certificate.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="reason">The reason for revocation.</param>
        /// <param name="description">The description for the revocation.</param>
        /// <param name="outputFileName">Output file for revocation certificate.</param>
        public void CreateRevocationCertificateInFile(KeyStore keyStore, long keyId, string privateKeyPassword, byte reason, string description, string outputFileName)
        {
            string signature = CreateRevocationCertificateText(keyStore, keyId, privateKeyPassword, reason, description);

            using (Stream pgpSignatureOutStream = File.Create(outputFileName))
            {
                byte[] signatureData = PgpHelper.StringToBytes(signature);
                pgpSignatureOutStream.Write(signatureData, 0, signatureData.Length);
            }
        }


        /// <summary>
        /// Creates PGP revocation certificate for given key.<br/>
        /// The key must be unrevoked and must be a secret key ring with secret key matching supplied password.<br/>
        /// </summary>
        /// <param name="keyStore">KeyStore containing Public and Private keys</param>
        /// <param name="userId">The UserId for key from KeyStore to create revocation certificate.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="reason">The reason for revocation.</param>
        /// <param name="description">The description for the revocation.</param>
        /// <param name="outputFileName">Output file for revocation certificate.</param>
        public void CreateRevocationCertificateInFile(KeyStore keyStore, string userId, string privateKeyPassword, byte reason, string description, string outputFileName)
        {
            string signature = CreateRevocationCertificateText(keyStore, userId, privateKeyPassword, reason, description);

            using (Stream pgpSignatureOutStream = File.Create(outputFileName))
            {
                byte[] signatureData = PgpHelper.StringToBytes(signature);
                pgpSignatureOutStream.Write(signatureData, 0, signatureData.Length);
            }
        }


        #endregion

        #region Set revocation key

        /// <summary>
        /// Sets revoker for given key.<br/>
        /// Please note that revoker key must be a valid unexpired/unrevoked key existing in GPG public key ring.
        /// </summary>
        /// <param name="publicKeyFileName">The public key file to assign revoker to.</param>
        /// <param name="privateKeyFileName">The private key file to perform task with.<br/> The private key is used to create signature confirming that the revoker is assigned willingly.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="revokerPublicKeyFileName">The revoker public key file. This key will have the right to revoke keys for the given user. Note that the key must be valid unexpired/unrevoked key.</param>
        public void AssignDesignatedRevoker(string publicKeyFileName, string privateKeyFileName, string privateKeyPassword, string revokerPublicKeyFileName)
        {
            // Each file contributes only its first key ring, and further rings in the same file
            // are ignored.
            PgpPublicKeyRing pubKeyRing = ReadPublicKeyRing(publicKeyFileName);
            PgpSecretKeyRing secKeyRing = ReadSecretKeyRing(privateKeyFileName);
            PgpPublicKeyRing revPubKeyRing = ReadPublicKeyRing(revokerPublicKeyFileName);

            // The armor format is read from the original file before ExportPublicKeyRing
            // overwrites it, so the rewritten key keeps its armored or binary form. This step must
            // stay ahead of the export.
            var isArmored = IsPublicKeyArmored(publicKeyFileName);

            PgpPublicKeyRing pubKeyRingModified = AssignPublicKeyDesignatedRevoker(pubKeyRing, secKeyRing, privateKeyPassword, revPubKeyRing);

            // The input public key file is overwritten in place. The private and revoker key files
            // are only read.
            KeyStore.ExportPublicKeyRing(pubKeyRingModified, publicKeyFileName, isArmored, armorVersionHeader, armorCommentHeader);

        }


        /// <summary>
        /// Checks if a public key has assigned given user as a designated revoker.
        /// </summary>
        /// <param name="keyStore">KeyStore with Public and Private keys</param>
        /// <param name="userId">The UserId of the key to be checked for revoker.</param>
        /// <param name="revokerUserId">The UserId of the revoker.</param>
        /// <returns></returns>
        public bool IsDesignatedRevoker(KeyStore keyStore, string userId, string revokerUserId)
        {
            var key = keyStore.GetKey(userId);
            var revKey = keyStore.GetKey(revokerUserId);
            return key.IsDesignatedRevoker(revKey);
        }


        /// <summary>
        /// Removes designated revoker attachment from the key.
        /// </summary>
        /// <param name="keyStore">KeyStore with Public and Private keys</param>
        /// <param name="keyId">The keyId of the key that we want to remove revoker attachment.</param>
        /// <param name="revokerKeyId">The keyId of the revoker to be removed.</param>
        public void RemoveDesignatedRevoker(KeyStore keyStore, long keyId, long revokerKeyId)
        {
            // Both rings must be present in the store. The result replaces the stored ring even
            // when no matching revoker was found, in which case the ring is stored unchanged.
            PgpPublicKeyRing pubKeyRing = keyStore.GetPublicKeyRingById(keyId);
            PgpPublicKeyRing revPubKeyRing = keyStore.GetPublicKeyRingById(revokerKeyId);
            pubKeyRing = RemovePublicKeyDesignatedRevoker(pubKeyRing, revPubKeyRing);
            keyStore.ReplacePublicKeyRing(pubKeyRing);
        }

        /// <summary>
        /// Removes designated revoker attachment from the key.
        /// </summary>
        /// <param name="keyStore">KeyStore with Public and Private keys</param>
        /// <param name="userId">The keyId of the key that we want to remove revoker attachment.</param>
        /// <param name="revokerUserId">The keyId of the revoker to be removed.</param>
        public void RemoveDesignatedRevoker(KeyStore keyStore, string userId, string revokerUserId)
        {
            PgpPublicKeyRing pubKeyRing = keyStore.FindPublicKeyRing(userId);
            PgpPublicKeyRing revPubKeyRing = keyStore.FindPublicKeyRing(revokerUserId);
            pubKeyRing = RemovePublicKeyDesignatedRevoker(pubKeyRing, revPubKeyRing);
            keyStore.ReplacePublicKeyRing(pubKeyRing);
        }


        /// <summary>
        /// Removes designated revoker attachment from the key.
        /// </summary>
        /// <param name="publicKeyFileName">The public key filename.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="revokerPublicKeyFileName">The revoker public key file.</param>
        public void RemoveDesignatedRevoker(string publicKeyFileName, string privateKeyPassword, string revokerPublicKeyFileName)
        {
            PgpPublicKeyRing pubKeyRing = ReadPublicKeyRing(publicKeyFileName);
            PgpPublicKeyRing revPubKeyRing = ReadPublicKeyRing(revokerPublicKeyFileName);

            var isArmored = IsPublicKeyArmored(publicKeyFileName);

            PgpPublicKeyRing pubKeyRingModified = RemovePublicKeyDesignatedRevoker(pubKeyRing, revPubKeyRing);

            KeyStore.ExportPublicKeyRing(pubKeyRingModified, publicKeyFileName, isArmored, armorVersionHeader, armorCommentHeader);
        }

        /// <summary>
        /// Sets revoker for given key.
        /// </summary>
        /// <param name="keyStore">KeyStore with Public and Private keys</param>
        /// <param name="keyId">The keyId of the key to be assigned revoker.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="revokerKeyId">The keyId of the key that is revocation key for the given key.<br/>
        /// Please note that revoker key must be a valid unexpired/unrevoked key existing in the KeyStore.</param>
        public void AssignDesignatedRevoker(KeyStore keyStore, long keyId, string privateKeyPassword, long revokerKeyId)
        {
            PgpPublicKeyRing pubKeyRing = keyStore.GetPublicKeyRingById(keyId);
            // The secret ring is looked up by the same key ID, so the key must be in the store in
            // both public and secret form.
            PgpSecretKeyRing secKeyRing = keyStore.GetSecretKeyRingById(keyId);
            PgpPublicKeyRing revPubKeyRing = keyStore.GetPublicKeyRingById(revokerKeyId);

            pubKeyRing = AssignPublicKeyDesignatedRevoker(pubKeyRing, secKeyRing, privateKeyPassword, revPubKeyRing);

            keyStore.ReplacePublicKeyRing(pubKeyRing);
        }

        /// <summary>
        /// Sets revoker for given key.
        /// </summary>
        /// <param name="keyStore">KeyStore with Public and Private keys</param>
        /// <param name="userId">The UserId of the key to be assigned revoker.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="revokerUserId">The UserId of the key that is revocation key for the given key.<br/>
        /// Please note that revoker key must be a valid unexpired/unrevoked key.</param>
        public void AssignDesignatedRevoker(KeyStore keyStore, string userId, string privateKeyPassword, string revokerUserId)
        {
            PgpPublicKeyRing pubKeyRing = keyStore.FindPublicKeyRing(userId);
            // The key must be found under this user ID both as a public ring and as a secret ring.
            PgpSecretKeyRing secKeyRing = keyStore.FindSecretKeyRing(userId);
            PgpPublicKeyRing revPubKeyRing = keyStore.FindPublicKeyRing(revokerUserId);

            pubKeyRing = AssignPublicKeyDesignatedRevoker(pubKeyRing, secKeyRing, privateKeyPassword, revPubKeyRing);

            keyStore.ReplacePublicKeyRing(pubKeyRing);
        }

        #endregion Set revocation key

        #region Import revocation certificate

        /// <summary>
        /// Imports revivation certificate directly from a revocation certificate text.
        /// </summary>
        /// <param name="publicKeyFileName">The public key file to be revoked.</param>
        /// <param name="certificateText">The revocation certificate text.<br/>For instance, certificate could be generated by KeyStore instance using the  PGP-compatible utilities (such as gpg --import , revoke2gpg, etc).</param>
        /// <returns>Revoked key.</returns>
        public KeyPairInformation RevokeKeyWithRevocationCertificateText(string publicKeyFileName, string certificateText)
        {
            PgpPublicKeyRing pubKeyRing = ReadPublicKeyRing(publicKeyFileName);

            var isArmored = IsPublicKeyArmored(publicKeyFileName);

            // The certificate text is turned into bytes and read like a file, and the decoder
            // stream accepts both armored and binary forms.
            using (var certStream = new MemoryStream(PgpHelper.StringToBytes(certificateText)))
            {
                // This throws PgpException unless the certificate was issued by this file's
                // primary key and verifies against it.
                pubKeyRing = ImportRevocationCertificate(pubKeyRing, certStream);
            }

            KeyStore.ExportPublicKeyRing(pubKeyRing, publicKeyFileName, isArmored, armorVersionHeader, armorCommentHeader);

            return new KeyPairInformation(pubKeyRing);
        }

        /// <summary>
        /// Imports revivation certificate directly from a revocation certificate text.
        /// </summary>
        /// <param name="keyStore">KeyStore with Public and Private keys</param>
        /// <param name="certificateText">The revocation certificate text.<br/>For instance, certificate could be generated by KeyStore instance using the  PGP-compatible utilities (such as gpg --import , revoke2gpg, etc).</param>
        /// <returns>Revoked key.</returns>
        public KeyPairInformation RevokeKeyWithRevocationCertificateText(KeyStore keyStore, string certificateText)
        {
            PgpPublicKeyRing pubKeyRing = null;

            using (var certStream = new MemoryStream(PgpHelper.StringToBytes(certificateText)))
            {
                // The ring to revoke is found from the certificate's issuer, so the store, not the
                // caller, decides which key is revoked.
                pubKeyRing = ImportRevocationCertificate(keyStore, certStream);
            }
            keyStore.ReplacePublicKeyRing(pubKeyRing);
            // The key is read back from the store after the replacement, so the returned
            // information reflects the revocation.
            return keyStore.GetKey(pubKeyRing.GetPublicKey().KeyId);
        }


        /// <summary>
        /// Imports revivation certificate directly from a file holding revocation certificate.
        /// </summary>
        /// <param name="publicKeyFileName">The public key file to be revoked.</param>
        /// <param name="certificateFileName">The revocation certificate filename.<br/>For instance, certificate could be generated by KeyStore or GPG utilities (such as gpg --import , revoke2gpg, etc).</param>
        /// <returns>Revoked key.</returns>
        public KeyPairInformation RevokeKeyWithRevocationCertificateFile(string publicKeyFileName, string certificateFileName)
        {
            PgpPublicKeyRing pubKeyRing = ReadPublicKeyRing(publicKeyFileName);

            var isArmored = IsPublicKeyArmored(publicKeyFileName);

            using (Stream certStream = File.OpenRead(certificateFileName))
            {
                pubKeyRing = ImportRevocationCertificate(pubKeyRing, certStream);
            }
            KeyStore.ExportPublicKeyRing(pubKeyRing, publicKeyFileName, isArmored, armorVersionHeader, armorCommentHeader);
            return new KeyPairInformation(pubKeyRing);
        }

        /// <summary>
        /// Imports revivation certificate directly from a file holding revocation certificate.
        /// </summary>
        /// <param name="keyStore">KeyStore with Public and Private keys</param>
        /// <param name="certificateFileName">The revocation certificate filename.<br/>For instance, certificate could be generated by KeyStore or GPG utilities (such as gpg --import , revoke2gpg, etc).</param>
        /// <returns>Revoked key.</returns>
        public KeyPairInformation RevokeKeyWithRevocationCertificateFile(KeyStore keyStore, string certificateFileName)
        {
            PgpPublicKeyRing pubKeyRing = null;
            using (Stream certStream = File.OpenRead(certificateFileName))
            {
                pubKeyRing = ImportRevocationCertificate(keyStore, certStream);
            }
            keyStore.ReplacePublicKeyRing(pubKeyRing);
            return keyStore.GetKey(pubKeyRing.GetPublicKey().KeyId);
        }
        #endregion Import revocation certificate

        #region Revoke Key

        /// <summary>
        /// Revokes the key on the supplied KeyStore.
        /// </summary>
        /// <param name="keyStore">KeyStore that holds the key and the private key needed to revoke it.</param>
        /// <param name="keyId">Key's id that needs to get revoked.</param>
        /// <param name="privateKeyPassword">The password to unlock the signing secret key</param>
        /// <param name="reason">Revocation reason for revoking the key</param>
        /// <param name="description">Revocation description for revoking the key</param>
        /// <returns>Revoked key pair.</returns>
        public KeyPairInformation RevokeKey(KeyStore keyStore, long keyId, string privateKeyPassword, byte reason, string description)
        {

            PgpPublicKeyRing publicKeyRing = keyStore.GetPublicKeyRingById(keyId);
            PgpSecretKeyRing secretKeyRing = keyStore.GetSecretKeyRingById(keyId);

            // GetPublicKey(keyId) can return a subkey, in which case only that subkey receives a
            // subkey revocation. The result is still looked up by the primary key ID.
            publicKeyRing = RevokeKey(
                publicKeyRing, publicKeyRing.GetPublicKey(keyId), secretKeyRing, privateKeyPassword, reason, description);

            keyStore.ReplacePublicKeyRing(publicKeyRing);

            return keyStore.GetKey(publicKeyRing.GetPublicKey().KeyId);
        }


        /// <summary>
        /// Revokes the key on the supplied KeyStore.
        /// </summary>
        /// <param name="keyStore">KeyStore that holds the key and the private key needed to revoke it.</param>
        /// <param name="userId">Key UserId that needs to get revoked.</param>
        /// <param name="privateKeyPassword">The password to unlock the signing secret key</param>
        /// <param name="reason">Revocation reason for revoking the key</param>
        /// <param name="description">Revocation description for revoking the key</param>
        /// <returns>Revoked key pair.</returns>
        public KeyPairInformation RevokeKey(KeyStore keyStore, string userId, string privateKeyPassword, byte reason, string description)
        {


            PgpPublicKeyRing publicKeyRing = keyStore.FindPublicKeyRing(userId);
            PgpSecretKeyRing secretKeyRing = keyStore.FindSecretKeyRing(userId);

            // The user ID overload always revokes the primary key.
            publicKeyRing = RevokeKey(
                publicKeyRing, publicKeyRing.GetPublicKey(), secretKeyRing, privateKeyPassword, reason, description);

            keyStore.ReplacePublicKeyRing(publicKeyRing);

            return keyStore.GetKey(publicKeyRing.GetPublicKey().KeyId);
        }


        /// <summary>
        /// Revokes the key represented by the public and private key files.
        /// </summary>
        /// <param name="publicKeyFileName">The public key file to be revoked.</param>
        /// <param name="privateKeyFileName">The private key to be used when revoking the key</param>
        /// <param name="privateKeyPassword">The password to unlock the signing secret key</param>
        /// <param name="reason">Revocation reason for revoking the key</param>
        /// <param name="description">Revocation description for revoking the key</param>
        /// <returns>Revoked key pair.</returns>
        public KeyPairInformation RevokeKey(string publicKeyFileName, string privateKeyFileName, string privateKeyPassword, byte reason, string description)
        {

            PgpPublicKeyRing pubKeyRing = ReadPublicKeyRing(publicKeyFileName);
            PgpSecretKeyRing secKeyRing = ReadSecretKeyRing(privateKeyFileName);

            var isArmored = IsPublicKeyArmored(publicKeyFileName);

            pubKeyRing = RevokeKey(pubKeyRing, pubKeyRing.GetPublicKey(), secKeyRing, privateKeyPassword, reason, description);

            KeyStore.ExportPublicKeyRing(pubKeyRing, publicKeyFileName, isArmored, armorVersionHeader, armorCommentHeader);

            // Unlike the certificate import, the returned information also carries the secret ring
            // that was read.
            return new KeyPairInformation(pubKeyRing, secKeyRing);
        }

        #endregion Revoke Key

        #region Revoke UserId Signature

        /// <summary>
        /// Revokes the UserId of the public key represented by the public and private key files.
        /// </summary>
        /// <param name="publicKeyFileName">The public key filename.</param>
        /// <param name="privateKeyFileName">The private key filename.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="userId">The UserId to be signed with the revocation reason specified.</param>
        /// <param name="reason">The revocation reason <see cref="RevocationLib.REASON_KEY_SUPERSEDED"/> or etc.</param>
        /// <param name="description">Additional description for that revocation reason.</param>
        /// <returns>Revoked key pair.</returns>
        public KeyPairInformation RevokeUserIdSignature(string publicKeyFileName, string privateKeyFileName, string privateKeyPassword, string userId, byte reason, string description)
        {

            PgpPublicKeyRing pubKeyRing = ReadPublicKeyRing(publicKeyFileName);
            PgpSecretKeyRing secKeyRing = ReadSecretKeyRing(privateKeyFileName);

            var isArmored = IsPublicKeyArmored(publicKeyFileName);

            pubKeyRing = RevokeUserIdSignature(pubKeyRing, secKeyRing, privateKeyPassword, userId, reason, description);

            KeyStore.ExportPublicKeyRing(pubKeyRing, publicKeyFileName, isArmored, armorVersionHeader, armorCommentHeader);

            return new KeyPairInformation(pubKeyRing, secKeyRing);
        }



        /// <summary>
        /// Revokes the UserId of the public key represented by the KeyStore.
        /// </summary>
        /// <param name="keyStore">KeyStore with Public and Private keys</param>
        /// <param name="keyId">Key's id that needs to get revoked.</param>
        /// <param name="userId">The UserId to be revoked.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="reason">The revocation reason <see cref="RevocationLib.REASON_KEY_SUPERSEDED"/> or etc.</param>
        /// <param name="description">Additional description for that revocation reason.</param>
        public KeyPairInformation RevokeUserIdSignature(KeyStore keyStore, long keyId, string userId, string privateKeyPassword, byte reason, string description)
        {

            PgpPublicKeyRing publicKeyRing = keyStore.GetPublicKeyRingById(keyId);
            PgpSecretKeyRing secretKeyRing = keyStore.GetSecretKeyRingById(keyId);

            publicKeyRing = RevokeUserIdSignature(publicKeyRing, secretKeyRing, privateKeyPassword, userId, reason,
                                                              description);

            keyStore.ReplacePublicKeyRing(publicKeyRing);

            return keyStore.GetKey(publicKeyRing.GetPublicKey().KeyId);
        }



        /// <summary>
        /// Revokes the UserId of the public key represented by the KeyStore.
        /// </summary>
        /// <param name="keyStore">KeyStore with Public and Private keys</param>
        /// <param name="userId">The UserId to be revoked.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="reason">The revocation reason <see cref="RevocationLib.REASON_KEY_SUPERSEDED"/> or etc.</param>
        /// <param name="description">Additional description for that revocation reason.</param>
        public KeyPairInformation RevokeUserIdSignature(KeyStore keyStore, string userId, string privateKeyPassword, byte reason, string description)
        {
            PgpPublicKeyRing publicKeyRing = keyStore.FindPublicKeyRing(userId);
            PgpSecretKeyRing secretKeyRing = keyStore.FindSecretKeyRing(userId);

            publicKeyRing = RevokeUserIdSignature(publicKeyRing, secretKeyRing, privateKeyPassword, userId, reason, description);

            keyStore.ReplacePublicKeyRing(publicKeyRing);

            return keyStore.GetKey(publicKeyRing.GetPublicKey().KeyId);
        }

        #endregion Revoke UserId signature

        #region Revoke Designated Revoker

        /// <summary>
        /// Revokes the key represented by the public key file using designated revokation key.
        /// </summary>
        /// <param name="publicKeyFileName">The public key file to be revoked.</param>
        /// <param name="revokerPrivateKeyFileName">The desiganted revoker private key.</param>
        /// <param name="revokerPassword">The password.</param>
        /// <param name="reason">Revocation reason for revoking the key</param>
        /// <param name="description">Revocation description for revoking the key</param>
        /// <returns></returns>
        public KeyPairInformation RevokeKeyWithDesignatedRevoker(string publicKeyFileName, string revokerPrivateKeyFileName, string revokerPassword, byte reason, string description)
        {
            PgpPublicKeyRing pubKeyRing = ReadPublicKeyRing(publicKeyFileName);

            var isArmored = IsPublicKeyArmored(publicKeyFileName);

            PgpSecretKeyRing revSecKeyRing = ReadSecretKeyRing(revokerPrivateKeyFileName);

            // The revoker's secret key must belong to a key already appointed on this public key.
            // Otherwise PGPException is thrown before the file is rewritten.
            pubKeyRing = RevokeKey(pubKeyRing, revSecKeyRing, revokerPassword, reason, description);

            KeyStore.ExportPublicKeyRing(pubKeyRing, publicKeyFileName, isArmored, armorVersionHeader, armorCommentHeader);

            return new KeyPairInformation(pubKeyRing);
        }

        /// <summary>
        /// Revokes the key represented by the key id using designated revokation key id.
        /// </summary>
        /// <param name="keyStore">KeyStore with Public and Private keys</param>
        /// <param name="keyId">Key's id that needs to get revoked.</param>
        /// <param name="revokerKeyId">The revoker key id.</param>
        /// <param name="revokerPassword">The password.</param>
        /// <param name="reason">Revocation reason for revoking the key</param>
        /// <param name="description">Revocation description for revoking the key</param>
        /// <returns></returns>
        public KeyPairInformation RevokeKeyWithDesignatedRevoker(KeyStore keyStore, long keyId, long revokerKeyId, string revokerPassword, byte reason, string description)
        {
            var publicKeyRing = keyStore.GetPublicKeyRingById(keyId);
            var secretRevokerKeyRing = keyStore.GetSecretKeyRingById(revokerKeyId);

            publicKeyRing = RevokeKey(publicKeyRing, secretRevokerKeyRing, revokerPassword, reason, description);

            keyStore.ReplacePublicKeyRing(publicKeyRing);

            return keyStore.GetKey(publicKeyRing.GetPublicKey().KeyId);
        }


        /// <summary>
        /// Revokes the key represented by the userId using designated revokation key id.
        /// </summary>
        /// <param name="keyStore">KeyStore with Public and Private keys</param>
        /// <param name="userId">Key's userId that needs to get revoked.</param>
        /// <param name="revokerUserId">The revoker key userId.</param>
        /// <param name="revokerPassword">The password.</param>
        /// <param name="reason">Revocation reason for revoking the key</param>
        /// <param name="description">Revocation description for revoking the key</param>
        /// <returns></returns>
        public KeyPairInformation RevokeKeyWithDesignatedRevoker(KeyStore keyStore, string userId, string revokerUserId, string revokerPassword, byte reason, string description)
        {
            var publicKeyRing = keyStore.FindPublicKeyRing(userId);
            var secretRevokerKeyRing = keyStore.FindSecretKeyRing(revokerUserId);

            publicKeyRing = RevokeKey(publicKeyRing, secretRevokerKeyRing, revokerPassword, reason, description);

            keyStore.ReplacePublicKeyRing(publicKeyRing);

            return keyStore.GetKey(publicKeyRing.GetPublicKey().KeyId);
        }

        #endregion Revoke Designated Revoker

        #region Revocation Reason

        /// <summary>
        /// Gets the revocation reason for the key if it is revoked (shortened revocation description).
        /// Can be also used with RevokeUserIdSignature
        /// </summary>
        /// <param name="keyStore">KeyStore that holds the key to be checked</param>
        /// <param name="keyId">KeyID of the key to be checked</param>
        /// <returns>Returns revocation reason code if this key (or UserId) is revoked or if not found returns RevocationReasonCode.Null</returns>
        public RevocationReasonCode GetRevocationReasonCode(KeyStore keyStore, long keyId)
        {
            PgpPublicKeyRing pubRing = keyStore.GetPublicKeyRingById(keyId);
            // The ring is serialised and parsed again, so store lookups go through the same
            // reading logic as files and streams.
            return GetRevocationReasonCode(new MemoryStream(pubRing.GetEncoded()));
        }

        /// <summary>
        /// Gets the revocation reason for the key if it is revoked (shortened revocation description).
        /// Can be also used with RevokeUserIdSignature
        /// </summary>
        /// <param name="keyStore">KeyStore that holds the key to be checked</param>
        /// <param name="userId">UserId of the key to be checked</param>
        /// <returns>Returns revocation reason code if this key (or UserId) is revoked or if not found returns RevocationReasonCode.Null</returns>
        public RevocationReasonCode GetRevocationReasonCode(KeyStore keyStore, string userId)
        {
            PgpPublicKeyRing pubRing = keyStore.FindPublicKeyRing(userId);
            return GetRevocationReasonCode(new MemoryStream(pubRing.GetEncoded()));
        }

        /// <summary>
        /// Gets the revocation reason if the key is revoked (shortened revocation description).
        /// </summary>
        /// <param name="pgpFile">Key file</param>
        /// <exception cref="Exceptions.NonPGPDataException">if the provided stream does not holds valid PGP data</exception>
        /// <returns>Returns revocation reason code if this key (or UserId) is revoked or if not found returns RevocationReasonCode.Null</returns>
        public RevocationReasonCode GetRevocationReasonCode(string pgpFile)
        {
            using (Stream keyFile = PgpHelper.OpenKeyFile(pgpFile, StringTable.Get(-543268379)))
            {
                return GetRevocationReasonCode(keyFile);
            }

        }
        /// <summary>
        /// Gets the revocation reason if the key is revoked (shortened revocation description).
        /// </summary>
        /// <param name="keyFileStream">Key input stream</param>
        /// <exception cref="Exceptions.NonPGPDataException">if the provided stream does not holds valid PGP data</exception>
        /// <returns>Returns revocation reason code if this key (or UserId) is revoked or if not found returns RevocationReasonCode.Null</returns>
        public RevocationReasonCode GetRevocationReasonCode(Stream keyFileStream)
        {
            MemoryStream keyData = new MemoryStream();
            PgpHelper.CopyStream(keyFileStream, keyData); // use memory stream to be able to retry reading with different reader. 

            bool isKeyRingInvalid = false;
            bool isRevocationFound = false;
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketVector signatureSubPackets;
            Org.BouncyCastle.Bcpg.SignatureSubpacket subpacket;
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature revocationSignature = null;

            string contents = PgpHelper.BytesToString(keyData.ToArray());

            // try to read revocation signature (for full key revocation and user id revoaction)
            if (contents.IndexOf(StringTable.Get(-543268393), StringComparison.InvariantCultureIgnoreCase) > -1)
            {
                // These replacements are the exact inverse of the ones
                // CreateRevocationCertificateText applies when it writes a certificate. Both pairs
                // must stay in step, or certificates produced by this class can no longer be read
                // back.
                contents = contents.Replace(StringTable.Get(-543268554), StringTable.Get(-543268605)).Replace(StringTable.Get(-543268505), StringTable.Get(-543268530));

                // The first pass parses the text as a loose packet stream. This means a standalone
                // revocation certificate, with no key ring around it, is also found.
                Stream decodedKeyData = PgpUtilities.GetDecoderStream(new MemoryStream(PgpHelper.StringToBytes(contents)));
                PgpObjectFactory factory = new PgpObjectFactory(decodedKeyData);
                object pgpObject = null;

                // The loop stops at the first signature list holding a key or subkey revocation.
                // Other signature types and all other packets are skipped.
                while (!isRevocationFound && (pgpObject = factory.NextPgpObject()) != null)
                {
                    if (pgpObject is PgpSignatureList)
                    {
                        isKeyRingInvalid = false;
                        PgpSignatureList sigList = (PgpSignatureList)pgpObject;
                        for (int i = 0; i < sigList.Count; i++)
                        {
                            PgpSignature signature = sigList[i];
                            if (signature.SignatureType == PgpSignature.KeyRevocation || signature.SignatureType == PgpSignature.SubkeyRevocation)
                            {
                                revocationSignature = signature;
                                isRevocationFound = true;
                                break;
                            }
                        }
                    }
                }
            }

            // The second pass reads the same bytes as a public key ring and looks at the
            // signatures stored on the keys themselves.
            if (!isRevocationFound)
            {
                try
                {
                    // CopyStream left the memory stream at its end, so it is rewound before the
                    // ring parser reads it.
                    keyData.Position = 0;
                    PgpPublicKeyRing publicKeyRing = new PgpPublicKeyRing(PgpUtilities.GetDecoderStream(keyData));

                    foreach (PgpPublicKey key in publicKeyRing.GetPublicKeys())
                    {
                        IEnumerator sigsE = null;
                        // The primary key is checked for key revocations and each subkey for
                        // subkey revocations. The first key in ring order that has one supplies
                        // the signature.
                        if (key.IsMasterKey)
                        {
                            sigsE = key.GetSignaturesOfType(PgpSignature.KeyRevocation).GetEnumerator();
                        }
                        else
                        {
                            sigsE = key.GetSignaturesOfType(PgpSignature.SubkeyRevocation).GetEnumerator();
                        }

                        if (sigsE != null && sigsE.MoveNext())
                        {
                            revocationSignature = (PgpSignature)sigsE.Current;
                            break;
                        }
                        else
                        {
                            isKeyRingInvalid = false;
                        }
                    }
                }
                catch (WrongPublicKeyException)
                {
                    isKeyRingInvalid = true;
                }
                catch (IOException)
                {
                    isKeyRingInvalid = true;
                }

                if (isKeyRingInvalid)
                    throw new NonPGPDataException("Supplied input is not valid PGP data.");
            }


            // till this point we are sure that we are reading valid PGP key data. if for some reason we got here 
            // without finding proper revocation certificate return empty

            signatureSubPackets = revocationSignature != null ? revocationSignature.GetHashedSubPackets() : null;

            // revocationSignature is null when neither pass found a revocation, and the method
            // then falls through to RevocationReasonCode.Null.
            if (signatureSubPackets != null)
            {
                subpacket = signatureSubPackets.GetSubpacket(SignatureSubpacketTag.RevocationReason);
                if (subpacket != null)
                {
                    // Only the first data byte is the reason code. Its decimal text is parsed back
                    // into the enum, so 0x20 becomes "32" and maps to UserNoLongerUsed. Enum.Parse
                    // accepts a numeric string even when no member has that value, so such a code
                    // comes back as an unnamed enum value rather than an error.
                    return (RevocationReasonCode)Enum.Parse(typeof(RevocationReasonCode), subpacket.GetData()[0].ToString(), true);
                }
            }

            // This is also reached when the revocation signature has no hashed reason subpacket.
            return RevocationReasonCode.Null;
        }


        /// <summary>
        /// Gets the reason string if the key is revoked (shortened revocation description).
        /// </summary>
        /// <param name="keyStore">KeyStore that holds the key to be checked</param>
        /// <param name="keyId">KeyID of the key to be checked</param>
        /// <returns>Returns description string if this key (or UserId) is revoked or if not found returns "" (empty string)</returns>
        public string GetRevocationReasonDescription(KeyStore keyStore, long keyId)
        {
            PgpPublicKeyRing pubRing = keyStore.GetPublicKeyRingById(keyId);
            // The ring is serialised and read back through the stream overload, as for the reason
            // code.
            return GetRevocationReasonDescription(new MemoryStream(pubRing.GetEncoded()));
        }

        /// <summary>
        /// Gets the reason string if the key is revoked (shortened revocation description).
        /// </summary>
        /// <param name="keyStore">KeyStore that holds the key to be checked</param>
        /// <param name="userId">UserId of the key to be checked</param>
        /// <returns>Returns description string if this key (or UserId) is revoked or if not found returns "" (empty string)</returns>
        public string GetRevocationReasonDescription(KeyStore keyStore, string userId)
        {
            PgpPublicKeyRing pubRing = keyStore.FindPublicKeyRing(userId);
            return GetRevocationReasonDescription(new MemoryStream(pubRing.GetEncoded()));
        }

        /// <summary>
        /// Gets the revocation reason if the key is revoked (shortened revocation description).
        /// </summary>
        /// <param name="pgpFile">Key file</param>
        /// <exception cref="Exceptions.NonPGPDataException">if the provided stream does not holds valid PGP data</exception>
        /// <returns>Returns revocation description string if this key (or UserId) is revoked or if not found returns "" (empty string)</returns>
        public string GetRevocationReasonDescription(string pgpFile)
        {
            using (Stream keyFile = PgpHelper.OpenKeyFile(pgpFile, StringTable.Get(-543268379)))
            {
                return GetRevocationReasonDescription(keyFile);
            }

        }
        /// <summary>
        /// Gets the revocation reason if the key is revoked (shortened revocation description).
        /// </summary>
        /// <param name="keyFileStream">Key input stream</param>
        /// <exception cref="Exceptions.NonPGPDataException">if the provided stream does not holds valid PGP data</exception>
        /// <returns>Returns description string if this key (or UserId) is revoked or if not found returns "" (empty string)</returns>
        public string GetRevocationReasonDescription(Stream keyFileStream)
        {
            MemoryStream keyData = new MemoryStream();
            PgpHelper.CopyStream(keyFileStream, keyData); // use memory stream to be able to retry reading with different reader. 

            bool isKeyRingInvalid = false;
            bool isRevocationFound = false;
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketVector signatureSubPackets;
            Org.BouncyCastle.Bcpg.SignatureSubpacket subpacket;
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature revocationSignature = null;

            string contents = PgpHelper.BytesToString(keyData.ToArray());

            // try to read revocation signature (for full key revocation and user id revoaction)
            if (contents.IndexOf(StringTable.Get(-543268393), StringComparison.InvariantCultureIgnoreCase) > -1)
            {
                // This is the same inverse replacement as in GetRevocationReasonCode. Both readers
                // and the certificate writer must agree on it.
                contents = contents.Replace(StringTable.Get(-543268554), StringTable.Get(-543268605)).Replace(StringTable.Get(-543268505), StringTable.Get(-543268530));

                Stream decodedKeyData = PgpUtilities.GetDecoderStream(new MemoryStream(PgpHelper.StringToBytes(contents)));
                PgpObjectFactory factory = new PgpObjectFactory(decodedKeyData);
                object pgpObject = null;

                while (!isRevocationFound && (pgpObject = factory.NextPgpObject()) != null)
                {
                    if (pgpObject is PgpSignatureList)
                    {
                        isKeyRingInvalid = false;
                        PgpSignatureList sigList = (PgpSignatureList)pgpObject;
                        for (int i = 0; i < sigList.Count; i++)
                        {
                            PgpSignature signature = sigList[i];
                            if (signature.SignatureType == PgpSignature.KeyRevocation || signature.SignatureType == PgpSignature.SubkeyRevocation)
                            {
                                revocationSignature = signature;
                                isRevocationFound = true;
                                break;
                            }
                        }
                    }
                }
            }

            if (!isRevocationFound)
            {
                try
                {
                    keyData.Position = 0;
                    PgpPublicKeyRing publicKeyRing = new PgpPublicKeyRing(PgpUtilities.GetDecoderStream(keyData));

                    foreach (PgpPublicKey key in publicKeyRing.GetPublicKeys())
                    {
                        IEnumerator sigsE = null;
                        if (key.IsMasterKey)
                        {
                            sigsE = key.GetSignaturesOfType(PgpSignature.KeyRevocation).GetEnumerator();
                        }
                        else
                        {
                            sigsE = key.GetSignaturesOfType(PgpSignature.SubkeyRevocation).GetEnumerator();
                        }

                        if (sigsE != null && sigsE.MoveNext())
                        {
                            revocationSignature = (PgpSignature)sigsE.Current;
                            break;
                        }
                        else
                        {
                            isKeyRingInvalid = false;
                        }
                    }
                }
                catch (WrongPublicKeyException)
                {
                    isKeyRingInvalid = true;
                }
                catch (IOException)
                {
                    isKeyRingInvalid = true;
                }

                if (isKeyRingInvalid)
                    throw new NonPGPDataException("Supplied input is not valid PGP data.");
            }


            // till this point we are sure that we are reading valid PGP key data. if for some reason we got here 
            // whihout finding revocation certificate return empty

            signatureSubPackets = revocationSignature != null ? revocationSignature.GetHashedSubPackets() : null;

            if (signatureSubPackets != null)
            {
                subpacket = signatureSubPackets.GetSubpacket(SignatureSubpacketTag.RevocationReason);
                if (subpacket != null)
                {
                    // The reason subpacket holds the reason code in its first byte and the UTF-8
                    // description after it. For the five bytes 0x02 'l' 'o' 's' 't', the code byte
                    // is skipped and "lost" is returned.
                    byte[] revDetails = new byte[subpacket.GetData().Length - 1];
                    Array.Copy(subpacket.GetData(), 1, revDetails, 0, subpacket.GetData().Length - 1);
                    return Strings.FromUtf8ByteArray(revDetails);
                }
            }

            // An empty string is returned when there is no revocation, or when the revocation
            // carries no hashed reason subpacket.
            return string.Empty;
        }



        #endregion Revocation reason

        #region PRIVATE SUPPORT

        private PgpPublicKeyRing ReadPublicKeyRing(string file)
        {
            PgpPublicKeyRing asciiKeyRing = null;
            using(var s = File.OpenRead(file))
            {
                PgpPublicKeyRingBundle which = PgpHelper.ReadPublicKeyRingBundle(s);

                var iter = which.GetKeyRings().GetEnumerator();
                // An empty bundle leaves the ring null and leads to WrongPublicKeyException below.
                if (iter.MoveNext())
                {
                    asciiKeyRing = (PgpPublicKeyRing)iter.Current;
                }
            }

			if (asciiKeyRing == null)
				throw new CalvoRia.Pgp.Exceptions.WrongPublicKeyException("Invalid public key");

            return asciiKeyRing;
        }
        /// <summary>
        /// Determines whether the key content is armored or not
        /// </summary>
        /// <param name="file">Path to the keyfile</param>
        /// <returns>true if key is armored,false otherwise</returns>
        private bool IsPublicKeyArmored(string file)
        {
            using(var inputStream = File.OpenRead(file) )
            {
                Stream decodedStream = PgpUtilities.GetDecoderStream(inputStream);
                // GetDecoderStream hands back an ArmoredInputStream only for armored input, so
                // this type check is the armor test. The file is opened separately and read a
                // second time.
                return decodedStream is ArmoredInputStream;
            }
        }


        private PgpSecretKeyRing ReadSecretKeyRing(string file)
        {
            PgpSecretKeyRing asciiKeyRing = null;
            using(var s = File.OpenRead(file))
            {
                PgpSecretKeyRingBundle which = PgpHelper.ReadSecretKeyRingBundle(s, string.Empty);
                var iter = which.GetKeyRings().GetEnumerator();
                if (iter.MoveNext())
                {
                    asciiKeyRing = (PgpSecretKeyRing)iter.Current;
                }
            }

            // An empty bundle leads to WrongPrivateKeyException.
            if (asciiKeyRing == null)
                throw new Exceptions.WrongPrivateKeyException("Invalid private key");


            return asciiKeyRing;
        }


        private PgpPublicKeyRing AssignPublicKeyDesignatedRevoker(PgpPublicKeyRing keyRing, PgpSecretKeyRing secretKeyRing, string privateKeyPassword, PgpPublicKeyRing revokerKeyRing)
        {
            SubpacketBuilder hashedGen = new SubpacketBuilder();

            hashedGen.SetSignatureCreationTime(false, DateTime.UtcNow);
            // The direct-key signature that appoints the revoker is itself marked as not
            // revocable.
            hashedGen.SetRevocable(false, false);
            
            // The revoker is recorded by the algorithm and full fingerprint of its primary key.
            // RevokeKey and RemovePublicKeyDesignatedRevoker later match on that fingerprint.
            hashedGen.SetRevocationKey(false, (byte)revokerKeyRing.GetPublicKey().Algorithm, revokerKeyRing.GetPublicKey().GetFingerprint());

            // force issuer's key id
            SubpacketBuilder subpGen = new SubpacketBuilder();
            // The issuer key ID goes into the unhashed area, as in every signature built in this
            // class, so it is not covered by the signature.
            subpGen.SetIssuerKeyId(false, keyRing.GetPublicKey().KeyId);

            PgpSignatureGenerator sGen = new PgpSignatureGenerator(secretKeyRing.GetPublicKey().Algorithm, HashAlgorithmTag.Sha256);
            // This is a direct-key signature made with the first secret key of the secret ring,
            // and the password must unlock that key.
            sGen.InitSign(PgpSignature.DirectKey, PgpHelper.ExtractPrivateKey(secretKeyRing.GetSecretKey(), privateKeyPassword));

            sGen.SetHashedSubpackets(hashedGen.Generate());
            sGen.SetUnhashedSubpackets(subpGen.Generate());

            // No user ID is hashed, so the signature belongs to the primary key itself. It is
            // found later through GetSignaturesOfType(DirectKey).
            PgpSignature sig = sGen.GenerateCertification(keyRing.GetPublicKey());

            PgpPublicKey mKey = PgpPublicKey.AddCertification(keyRing.GetPublicKey(), sig);

            // Bouncy Castle keys and rings are immutable. The key carrying the new signature is
            // swapped into a new ring, and callers must use the returned ring.
            keyRing = PgpPublicKeyRing.RemovePublicKey(keyRing, keyRing.GetPublicKey());
            keyRing = PgpPublicKeyRing.InsertPublicKey(keyRing, mKey);

            return keyRing;
        }


        /// <summary>
        /// Removes every designated revoker attachment in the key. 
        /// </summary>
        /// <param name="keyRing">The key ring.</param>
        /// <returns></returns>
        private PgpPublicKeyRing RemovePublicKeyDesignatedRevoker(PgpPublicKeyRing keyRing)
        {
            foreach (PgpPublicKey k in keyRing.GetPublicKeys())
            {
                foreach (PgpSignature s in k.GetSignaturesOfType(PgpSignature.DirectKey))
                {
                    foreach (SignatureSubpacket p in s.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.RevocationKey))
                    {
                        PgpPublicKey kModified = PgpPublicKey.RemoveCertification(k, s); // remove attachment 
                        keyRing = PgpPublicKeyRing.RemovePublicKey(keyRing, k);
                        keyRing = PgpPublicKeyRing.InsertPublicKey(keyRing, kModified);
                    }
                }
            }
            return keyRing;
        }

        /// <summary>
        /// Removes the select designated revoker from the key
        /// </summary>
        /// <param name="keyRing">The key ring.</param>
        /// <param name="revokerKeyRing">The revoker key ring.</param>
        /// <returns></returns>
        private PgpPublicKeyRing RemovePublicKeyDesignatedRevoker(PgpPublicKeyRing keyRing, PgpPublicKeyRing revokerKeyRing)
        {
            foreach (PgpPublicKey k in keyRing.GetPublicKeys())
            {
                foreach (PgpSignature s in k.GetSignaturesOfType(PgpSignature.DirectKey))
                {
                    // Every revocation key subpacket of every direct-key signature is compared, on
                    // every key in the ring.
                    foreach (SignatureSubpacket p in s.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.RevocationKey))
                    {

                        // A revocation key subpacket holds one class byte, then one algorithm
                        // byte, then the fingerprint, so the fingerprint starts at offset 2. For a
                        // 22-byte subpacket carrying a 20-byte fingerprint, bytes 2 to 21 are
                        // copied and compared with the revoker's primary key fingerprint.
                        byte[] fingerprint = new byte[p.GetData().Length - 2];

                        Array.Copy(p.GetData(), 2, fingerprint, 0, p.GetData().Length - 2);

                        if (Arrays.AreEqual(fingerprint, revokerKeyRing.GetPublicKey().GetFingerprint()))
                        {
                            // Removing the whole signature also drops any other subpackets it
                            // carried.
                            PgpPublicKey kModified = PgpPublicKey.RemoveCertification(k, s); // remove attachment 
                            keyRing = PgpPublicKeyRing.RemovePublicKey(keyRing, k);
                            keyRing = PgpPublicKeyRing.InsertPublicKey(keyRing, kModified);

                            // return as only 1 signature attachment is used when designated revoker is assigned
                            return keyRing;
                        }
                    }
                }
            }
            return keyRing;
        }

        /// <summary>
        /// Revokes key with revocation certificate (signature)
        /// </summary>
        /// <param name="pubKeyRing">The pub key ring.</param>
        /// <param name="pubKey">The key to be revoked.</param>
        /// <param name="secKeyRing">The sec key ring.</param>
        /// <param name="password">The password.</param>
        /// <param name="reason">The reason.</param>
        /// <param name="description">The description.</param>
        /// <returns>Revoked public key.</returns>
        private PgpPublicKeyRing RevokeKey(PgpPublicKeyRing pubKeyRing, PgpPublicKey pubKey, PgpSecretKeyRing secKeyRing, string password, byte reason, string description)
        {
            SubpacketBuilder hashedGen = new SubpacketBuilder();

            hashedGen.SetSignatureCreationTime(false, DateTime.UtcNow);
            hashedGen.SetRevocationReason(false, reason, description);

            // force issuer's key id
            SubpacketBuilder subpGen = new SubpacketBuilder();
            // The issuer key ID is that of the first secret key in the secret ring. When pubKey is
            // a subkey, that is not the key being revoked.
            subpGen.SetIssuerKeyId(false, secKeyRing.GetSecretKey().KeyId);

            // The generator takes the algorithm of the ring's secret key, which does the signing.
            PgpSignatureGenerator sGen = new PgpSignatureGenerator(secKeyRing.GetPublicKey().Algorithm, HashAlgorithmTag.Sha256);

            // A primary key gets a key revocation and a subkey gets a subkey revocation. The
            // readers further down look for exactly these two types.
            if (pubKey.IsMasterKey)
            {
                sGen.InitSign(PgpSignature.KeyRevocation, PgpHelper.ExtractPrivateKey(secKeyRing.GetSecretKey(), password));
            }
            else
            {
                sGen.InitSign(PgpSignature.SubkeyRevocation, PgpHelper.ExtractPrivateKey(secKeyRing.GetSecretKey(), password));
            }

            sGen.SetHashedSubpackets(hashedGen.Generate());
            sGen.SetUnhashedSubpackets(subpGen.Generate());


            // A subkey revocation is made over the primary key and the subkey together.
            PgpSignature sig = pubKey.IsMasterKey ? sGen.GenerateCertification(pubKey) : sGen.GenerateCertification(pubKeyRing.GetPublicKey(), pubKey);


            pubKey = PgpPublicKey.AddCertification(pubKey, sig);
            // Removal matches by key ID, so passing the already updated key still removes the old
            // copy before the new one is inserted.
            pubKeyRing = PgpPublicKeyRing.RemovePublicKey(pubKeyRing, pubKey);
            pubKeyRing = PgpPublicKeyRing.InsertPublicKey(pubKeyRing, pubKey);
            return pubKeyRing;
        }

        /// <summary>
        /// Creates the revocation certificate (signature) for the key
        /// </summary>
        /// <param name="secKeyRing">The secret key ring.</param>
        /// <param name="password">The password.</param>
        /// <param name="reason">The revocation reason.</param>
        /// <param name="description">The revocation description.</param>
        /// <returns>Revocation certificate.</returns>
        private string CreateRevocationCertificateText(PgpSecretKeyRing secKeyRing, string password, byte reason, string description)
        {
            SubpacketBuilder tempHashedGen = new SubpacketBuilder();

            tempHashedGen.SetSignatureCreationTime(false, DateTime.UtcNow);
            tempHashedGen.SetRevocationReason(false, reason, description);

            // force issuer's key id
            SubpacketBuilder subpGen = new SubpacketBuilder();
            subpGen.SetIssuerKeyId(false, secKeyRing.GetPublicKey().KeyId);

            PgpSignatureGenerator tempSignatureGenerator = new PgpSignatureGenerator(secKeyRing.GetPublicKey().Algorithm, HashAlgorithmTag.Sha256);
            // A revocation certificate always revokes the primary key and is signed with the
            // ring's first secret key.
            tempSignatureGenerator.InitSign(PgpSignature.KeyRevocation, PgpHelper.ExtractPrivateKey(secKeyRing.GetSecretKey(), password));
            
            tempSignatureGenerator.SetHashedSubpackets(tempHashedGen.Generate());
            tempSignatureGenerator.SetUnhashedSubpackets(subpGen.Generate());


            // The signature is only returned as armored text, and no ring is changed. The key
            // stays unrevoked until the certificate is imported.
            PgpSignature certification = tempSignatureGenerator.GenerateCertification(secKeyRing.GetPublicKey());

            // output bytes to memory
            using (var revCertOut = new MemoryStream())
            {
                ArmoredOutputStream aos = new ArmoredOutputStream(revCertOut);
                // This applies the version header and, if one is set, the comment header to the
                // certificate armor.
                SetArmorHeaders(aos);
                certification.Encode(aos);
                // Close writes the armor footer, so the bytes must be read after it.
                // MemoryStream.ToArray still works after the stream has been closed.
                aos.Close();

                string text = PgpHelper.BytesToString(revCertOut.ToArray());
                // This swaps the table strings the other way round from GetRevocationReasonCode
                // and GetRevocationReasonDescription. Both readers reverse it before decoding, so
                // any change here must be mirrored in both of them.
                text = text.Replace(StringTable.Get(-543268605), StringTable.Get(-543268554)).Replace(StringTable.Get(-543268530), StringTable.Get(-543268505));

                return text;
            }
        }

        private PgpPublicKeyRing ImportRevocationCertificate(PgpPublicKeyRing keyRing, Stream certStream)
        {
            certStream = PgpUtilities.GetDecoderStream(certStream);
            PgpObjectFactory revFact = new PgpObjectFactory(certStream);
            // read the revocation certificate
            PgpSignature generatedSignature = null;
            // The flag starts as invalid. It turns valid only for a signature that both names this
            // ring's primary key and verifies, so an empty or unrelated certificate reaches the
            // throw below.
            bool isKeyRingInvalid = true;
            object pgpObject = null;
            while ((pgpObject = revFact.NextPgpObject()) != null)
            {
                if (pgpObject is PgpSignatureList)
                {
                    PgpSignatureList sigList = (PgpSignatureList)pgpObject;
                    for (int i = 0; i < sigList.Count; i++)
                    {
                        PgpSignature signature = sigList[i];

                        if (signature.SignatureType == PgpSignature.KeyRevocation)
                        {
                            var unhSub = signature.GetUnhashedSubPackets();
                            var subp = unhSub.GetSubpacket(SignatureSubpacketTag.IssuerKeyId);
                            if (subp != null)
                            {
                                // The issuer is read only from the unhashed subpackets, which is
                                // where every signature built in this class places it. A
                                // certificate whose issuer key ID sits only in the hashed area is
                                // never matched and ends in the exception below.
                                IssuerKeyId keyInSignature = new IssuerKeyId(subp.IsCritical(), subp.GetData());

                                // The issuer is compared with the primary key ID even for a subkey
                                // revocation. Only certificates naming the primary key as issuer
                                // are accepted.
                                if (keyInSignature.KeyId == (keyRing.GetPublicKey().KeyId))
                                {
                                    isKeyRingInvalid = false;
                                }
                            }
                        }
                        else if (signature.SignatureType == PgpSignature.SubkeyRevocation)
                        {

                            var unhSub = signature.GetUnhashedSubPackets();
                            var subp = unhSub.GetSubpacket(SignatureSubpacketTag.IssuerKeyId);
                            if (subp != null)
                            {
                                IssuerKeyId keyInSignature = new IssuerKeyId(subp.IsCritical(), subp.GetData());

                                if (keyInSignature.KeyId == (keyRing.GetPublicKey().KeyId))
                                {
                                    isKeyRingInvalid = false;
                                }
                            }
                        }
                        // A matching issuer alone is not enough; the signature must also verify
                        // against this ring. A failed check sets the flag back to invalid, and the
                        // next signature in the list is tried.
                        if (!isKeyRingInvalid && !VerifyRevocation(signature, keyRing))
                            isKeyRingInvalid = true;

                        if (isKeyRingInvalid)
                            continue;

                        generatedSignature = signature;
                        break;
                    }
                }

                // The packet loop ends as soon as one signature in the current list has matched
                // and verified. Later packets are never read.
                if (!isKeyRingInvalid)
                    break;
            }

            // The key ID in the message is formatted with a format string taken from the table.
            if (isKeyRingInvalid)
                throw new PgpException("Specified key has not been used to generate the supplied revocation certificate! KeyID= " + keyRing.GetPublicKey().KeyId.ToString(StringTable.Get(-543275388)));

            // revocation signature prove that revocation is valid (it is found by the key);
            // no need of checking validity here further

            PgpPublicKey revokedKey = PgpPublicKey.AddCertification(keyRing.GetPublicKey(), generatedSignature);

            keyRing = PgpPublicKeyRing.RemovePublicKey(keyRing, keyRing.GetPublicKey());
            keyRing = PgpPublicKeyRing.InsertPublicKey(keyRing, revokedKey);

            return keyRing;
        }


        private PgpPublicKeyRing ImportRevocationCertificate(KeyStore keyStore, Stream certStream)
        {
            certStream = PgpUtilities.GetDecoderStream(certStream);
            PgpObjectFactory revFact = new PgpObjectFactory(certStream);
            // read the revocation certificate
            PgpSignature generatedSignature = null;
            PgpPublicKeyRing publicKeyRingForRevocation = null;

            object pgpObject = null;

            try
            {
                while ((pgpObject = revFact.NextPgpObject()) != null)
                {
                    if (pgpObject is PgpSignatureList)
                    {
                        PgpSignatureList sigList = (PgpSignatureList)pgpObject;
                        for (int i = 0; i < sigList.Count; i++)
                        {
                            PgpSignature signature = sigList[i];

                            if (signature.SignatureType == PgpSignature.KeyRevocation)
                            {
                                var unhSub = signature.GetUnhashedSubPackets();
                                var subp = unhSub.GetSubpacket(SignatureSubpacketTag.IssuerKeyId);
                                if (subp != null)
                                {
                                    IssuerKeyId keyInSignature = new IssuerKeyId(subp.IsCritical(), subp.GetData());

                                    // The certificate is accepted only when its issuer key is
                                    // already in the store. The ring to revoke is chosen by that
                                    // issuer ID, not by the caller.
                                    if (keyStore.ContainsKey(keyInSignature.KeyId))
                                    {
                                        publicKeyRingForRevocation = keyStore.GetPublicKeyRingById(keyInSignature.KeyId);
                                    }
                                }
                            }
                            else if (signature.SignatureType == PgpSignature.SubkeyRevocation)
                            {

                                var unhSub = signature.GetUnhashedSubPackets();
                                var subp = unhSub.GetSubpacket(SignatureSubpacketTag.IssuerKeyId);
                                if (subp != null)
                                {
                                    IssuerKeyId keyInSignature = new IssuerKeyId(subp.IsCritical(), subp.GetData());

                                    if (keyStore.ContainsKey(keyInSignature.KeyId))
                                    {
                                        publicKeyRingForRevocation = keyStore.GetPublicKeyRingById(keyInSignature.KeyId);
                                    }
                                }
                            }

                            // A ring found by issuer ID is dropped again when the signature does
                            // not verify against it, so a later signature in the same list can
                            // still be tried.
                            if (publicKeyRingForRevocation != null && !VerifyRevocation(signature, publicKeyRingForRevocation))
                            {
                                publicKeyRingForRevocation = null;
                            }

                            if (publicKeyRingForRevocation != null)
                            {

                                generatedSignature = signature;
                                break;
                            }
                        }
                    }

                    if (publicKeyRingForRevocation != null)
                        break;
                }
            }
            catch (IOException exc)
            {
                // pgpObject is still null only if the very first packet could not be read, which
                // means the input is not PGP data at all. Once a packet has been read, the failure
                // is reported as a general PGPException carrying the original message.
                if (pgpObject == null)
                {
                    throw new Exceptions.NonPGPDataException("Corrupted file is provided! Please check the provided file.", exc);
                }
                else
                {
                    throw new PGPException(exc.Message, exc);
                }
            }

            // No signature both named a key in the store and verified against it.
            if (publicKeyRingForRevocation == null)
                throw new Exceptions.WrongPublicKeyException("Supplied revocation certificate is not known to the keystore! ");

            // revocation signature prove that revocation is valid (it is found by the key);
            // no need of checking validity here further

            PgpPublicKey revokedKey = PgpPublicKey.AddCertification(publicKeyRingForRevocation.GetPublicKey(), generatedSignature);

            publicKeyRingForRevocation = PgpPublicKeyRing.RemovePublicKey(publicKeyRingForRevocation, publicKeyRingForRevocation.GetPublicKey());
            publicKeyRingForRevocation = PgpPublicKeyRing.InsertPublicKey(publicKeyRingForRevocation, revokedKey);

            return publicKeyRingForRevocation;
        }


        /// <summary>
        /// Returns true as soon as one key in the ring verifies the signature. Any exception thrown
        /// while verifying is swallowed and counted as a failed check, so callers only ever see
        /// true or false.
        /// </summary>
        private static bool VerifyRevocation(PgpSignature signature, PgpPublicKeyRing keyRing)
        {
            PgpPublicKey masterKey = keyRing.GetPublicKey();
            try
            {
                foreach (PgpPublicKey key in keyRing.GetPublicKeys())
                {
                    // A key revocation is tried only against the primary key. A subkey revocation
                    // is tried against every key in the ring.
                    if (signature.SignatureType == PgpSignature.KeyRevocation && !key.IsMasterKey)
                        continue;

                    // Every candidate is checked with the primary key as the signer. InitVerify is
                    // called before each attempt, so every check starts from a freshly initialised
                    // verifier.
                    signature.InitVerify(masterKey);
                    if (signature.VerifyCertification(key))
                        return true;

                    // For a subkey, a second attempt hashes the primary key and the subkey
                    // together, which is the form used for subkey binding and subkey revocation
                    // signatures.
                    if (!key.IsMasterKey)
                    {
                        signature.InitVerify(masterKey);
                        if (signature.VerifyCertification(masterKey, key))
                            return true;
                    }
                }
            }
            catch (Exception)
            {
            }
            // This is reached when no key verified the signature or when verification threw.
            return false;
        }


        private PgpPublicKeyRing RevokeUserIdSignature(PgpPublicKeyRing keyRing, PgpSecretKeyRing secretKeyRing, string privateKeyPassword, string userId, byte reason, string description)
        {
            SubpacketBuilder hashedGen = new SubpacketBuilder();
            hashedGen.SetSignatureCreationTime(false, DateTime.UtcNow);
            hashedGen.SetRevocationReason(false, reason, description);

            // force issuer's key id
            SubpacketBuilder subpGen = new SubpacketBuilder();
            // The issuer is the primary key ID, and the generator algorithm is taken from the
            // primary key, so the signing secret key must match it.
            subpGen.SetIssuerKeyId(false, keyRing.GetPublicKey().KeyId);

            PgpSignatureGenerator sGen = new PgpSignatureGenerator(keyRing.GetPublicKey().Algorithm, HashAlgorithmTag.Sha256);
            sGen.InitSign(PgpSignature.CertificationRevocation, PgpHelper.ExtractPrivateKey(secretKeyRing.GetSecretKey(), privateKeyPassword));

            sGen.SetHashedSubpackets(hashedGen.Generate());
            sGen.SetUnhashedSubpackets(subpGen.Generate());

            // The revocation covers the given user ID together with the primary key. It is a
            // certification revocation signed by the ring's first secret key.
            PgpSignature sig = sGen.GenerateCertification(userId, keyRing.GetPublicKey());

            // The signature is attached to the primary key under that user ID, and the ring is
            // rebuilt around the updated key.
            PgpPublicKey mKey = PgpPublicKey.AddCertification(keyRing.GetPublicKey(), userId, sig);
            keyRing = PgpPublicKeyRing.RemovePublicKey(keyRing, mKey);
            keyRing = PgpPublicKeyRing.InsertPublicKey(keyRing, mKey);

            return keyRing;
        }


        private PgpPublicKeyRing RevokeKey(PgpPublicKeyRing keyRing, PgpSecretKeyRing revokerSecretKeyRing, string revokerPassword, byte reason, string description)
        {
            PgpSignature certification = null;
            bool isAssignedAlready = false;
            // Only direct-key signatures on the primary key are searched, which is where
            // AssignPublicKeyDesignatedRevoker stores an appointed revoker.
            IEnumerator revPubKeys = keyRing.GetPublicKey().GetSignaturesOfType(PgpSignature.DirectKey).GetEnumerator();
            while (revPubKeys.MoveNext())
            {
                certification = (PgpSignature)revPubKeys.Current;

                // check for a valid direct key revocation (signed by primary key)
                var hSubs = certification.GetHashedSubPackets();
                // GetSubpacket returns a single revocation key subpacket. In a signature that
                // lists several revokers, only that one is compared.
                var sub1 = hSubs.GetSubpacket(SignatureSubpacketTag.RevocationKey);
                if (sub1 != null)
                {
                    RevocationKeyTag key = new RevocationKeyTag(sub1.IsCritical(), sub1.GetData());
                    // The match is on the revoker's primary key fingerprint, the same value
                    // AssignPublicKeyDesignatedRevoker writes into the subpacket.
                    isAssignedAlready = Arrays.AreEqual(key.GetFingerprint(), revokerSecretKeyRing.GetPublicKey().GetFingerprint());
                }
                
                if (isAssignedAlready)
                    break;
            }

            // Revoking through a key that this key never appointed fails here, before any signing
            // and before the revoker's password is used.
            if (!isAssignedAlready)
                throw new PGPException("Specified revoker key is not set as a designated revoker for the given key: " + PgpHelper.HexBytesToString(Hex.Encode(revokerSecretKeyRing.GetPublicKey().GetFingerprint())));
                
            // generate signature subpackets
            SubpacketBuilder hashedGen = new SubpacketBuilder();

            hashedGen.SetSignatureCreationTime(false, DateTime.UtcNow);
            hashedGen.SetRevocationReason(false, reason, description);

            // force issuer's key id
            SubpacketBuilder subpGen = new SubpacketBuilder();
            // The issuer is the revoker's key, not the key being revoked, so the resulting
            // signature names a third party as its signer.
            subpGen.SetIssuerKeyId(false, revokerSecretKeyRing.GetPublicKey().KeyId);

            PgpSignatureGenerator sGen = new PgpSignatureGenerator(revokerSecretKeyRing.GetPublicKey().Algorithm, HashAlgorithmTag.Sha256);
            // The revoker's first secret key signs, unlocked with the revoker's password. The
            // result is a key revocation over the target's primary key.
            sGen.InitSign(PgpSignature.KeyRevocation, PgpHelper.ExtractPrivateKey(revokerSecretKeyRing.GetSecretKey(), revokerPassword));

            sGen.SetHashedSubpackets(hashedGen.Generate());
            sGen.SetUnhashedSubpackets(subpGen.Generate());

            PgpSignature revocationCertificate = sGen.GenerateCertification(keyRing.GetPublicKey());

            PgpPublicKey mKey = PgpPublicKey.AddCertification(keyRing.GetPublicKey(), revocationCertificate);
            keyRing = PgpPublicKeyRing.RemovePublicKey(keyRing, keyRing.GetPublicKey());
            keyRing = PgpPublicKeyRing.InsertPublicKey(keyRing, mKey);
            
            return keyRing;
        }


        internal void SetArmorHeaders(Stream output)
        {
            // Streams that are not an ArmoredOutputStream are left untouched.
            if (output is ArmoredOutputStream)
            {
                ((ArmoredOutputStream)output).SetHeader(StringTable.Get(-543273090), armorVersionHeader);
                // The comment header is written only when it holds text, while the version header
                // is always set.
                if (!string.IsNullOrEmpty(armorCommentHeader))
                {
                    ((ArmoredOutputStream)output).SetHeader(StringTable.Get(-543273204), armorCommentHeader);
                }

            }
        }
        #endregion
    }
}
