using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using CalvoRia.BC;
using CalvoRia.Pgp.Exceptions;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;
using Sig = Org.BouncyCastle.Bcpg.Sig;

namespace CalvoRia.Pgp
{
	/// <summary>
	/// The Library class provides high level revocation certificate and key revocation functions. 
	/// Here you can assing, or remove a designated revoker, create a revocation certificate, 
	/// revoke a user ID, and key reason code reading. 
	/// </summary>
	public class RevocationLib
	{
        /// <summary>
        /// No reason specified
        /// </summary>
        public const byte REASON_NO_REASON = 0;
        /// <summary>
        /// Key is superseded
        /// </summary>
        public const byte REASON_KEY_SUPERSEDED = 1;
        /// <summary>
        /// Key material has been compromised
        /// </summary>
        public const byte REASON_KEY_COMPROMISED = 2;
        /// <summary>
        /// Key is retired and no longer used
        /// </summary>
        public const byte REASON_KEY_NO_LONGER_USED = 3;
        /// <summary>
        /// User ID information is no longer valid
        /// </summary>
        public const byte REASON_USER_NO_LONGER_USED = 32;

        private string asciiVersionHeader;
        private string asciiCommentHeader;

        /// <summary>
        /// Creates a new instance with the default ASCII version header.
        /// </summary>
        public RevocationLib()
        {
            // Constructing an armored stream before reading ArmoredOutputStream.version forces the
            // stream type to be initialized, so the version string is read after its static setup
            // has run.
            new ArmoredOutputStream(new MemoryStream());
            asciiVersionHeader = (string)CalvoRia.UtilX.ReflectionUtils.GetPrivateStaticField(new ArmoredOutputStream(new MemoryStream()), "Version");
        }

        #region Revocation profile Properties

        /// <summary>
        /// Gets or sets the version header added to generated ASCII armored files. 
        /// Generates "Version: " + generated version string. Default value is BouncyCastle's assembly version. 
        /// Set string.Empty to omit the version.
        /// </summary>
        public string AsciiVersionHeader
        {
            get
            {
                // The getter returns the prefixed text, so assigning a value read from this
                // property back to it doubles the "Version: " prefix.
                return "Version: " + asciiVersionHeader;
            }
            set
            {
                asciiVersionHeader = value;
            }
        }

        /// <summary>
        /// Gets or sets the Comment header added to generated ASCII armored files. 
        /// Generates "Comment: " + comment text. Set string.Empty to omit the comment header. 
        /// By default no comment header is generated.
        /// </summary>
        public string AsciiCommentHeader
        {
            get
            {
                // The getter returns "Comment: " even when no comment is set.
                return "Comment: " + asciiCommentHeader;
            }
            set
            {
                asciiCommentHeader = value;
            }
        }
        #endregion

        #region Certificate generation

        /// <summary>
        /// Creates a revocation certificate for the specified key.
        /// </summary>
        /// <param name="privateKeyFile">The source private key the certificate is created for.</param>
        /// <param name="privateKeyPassword">The password for the private key file.</param>
        /// <param name="reason">The revocation reason code.</param>
        /// <param name="description">An optional description.</param>
        /// <returns>the certificate text</returns>
        public string CreateRevocationCertificateText(string privateKeyFile, string privateKeyPassword, byte reason, string description)
        {
            PgpSecretKeyRing certKey = LoadSecretKeyRingFromFile(privateKeyFile);
            return CreateRevocationCertificateHelper(certKey, privateKeyPassword, reason, description);
        }

        /// <summary>
        /// Creates a revocation certificate for the specified key.
        /// </summary>
        /// <param name="keyStore">the KeyStore containing the private key the certificate is created for.</param>
        /// <param name="keyId">The key ID.</param>
        /// <param name="privateKeyPassword">The password for the private key file.</param>
        /// <param name="reason">The revocation reason code.</param>
        /// <param name="description">An optional description.</param>
        /// <returns>the certificate text</returns>
        public string CreateRevocationCertificateText(KeyStore keyStore, long keyId, string privateKeyPassword, byte reason, string description)
        {
            PgpSecretKeyRing certKey = keyStore.FindSecretKeyRing(keyId);
            return CreateRevocationCertificateHelper(certKey, privateKeyPassword, reason, description);
        }

        /// <summary>
        /// Creates a revocation certificate for the specified key.
        /// </summary>
        /// <param name="keyStore">the KeyStore containing the private key the certificate is created for.</param>
        /// <param name="userId">User ID that is associated with the private key.</param>
        /// <param name="privateKeyPassword">The password for the private key file.</param>
        /// <param name="reason">The revocation reason code.</param>
        /// <param name="description">An optional description.</param>
        /// <returns>the certificate text</returns>
        public string CreateRevocationCertificateText(KeyStore keyStore, string userId, string privateKeyPassword, byte reason, string description)
        {
            PgpSecretKeyRing certKey = keyStore.FindSecretKeyRing(userId);
            return CreateRevocationCertificateHelper(certKey, privateKeyPassword, reason, description);
        }

        /// <summary>
        /// Creates a revocation certificate for the specified key.
        /// </summary>
        /// <param name="privateKeyFile">The source private key the certificate is created for.</param>
        /// <param name="privateKeyPassword">The password for the private key file.</param>
        /// <param name="reason">The revocation reason code.</param>
        /// <param name="description">An optional description.</param>
        /// <param name="outputFileName">The file name to save the such created revocation certificate.</param>
        public void CreateRevocationCertificateInFile(string privateKeyFile, string privateKeyPassword, byte reason, string description, string outputFileName)
        {
            string certificate = CreateRevocationCertificateText(privateKeyFile, privateKeyPassword, reason, description);
            using(Stream outStream = File.Create(outputFileName))
            {
                byte[] certBytes = BaseLib.AsciiGetBytes(certificate);
                outStream.Write(certBytes, 0, certBytes.Length);
            }
        }

        /// <summary>
        /// Creates a revocation certificate for the specified key.
        /// </summary>
        /// <param name="keyStore">the KeyStore containing the private key the certificate is created for.</param>
        /// <param name="keyId">The key ID.</param>
        /// <param name="privateKeyPassword">The password for the private key file.</param>
        /// <param name="reason">The revocation reason code.</param>
        /// <param name="description">An optional description.</param>
        /// <param name="outputFileName">The file name to save the such created revocation certificate.</param>
        public void CreateRevocationCertificateInFile(KeyStore keyStore, long keyId, string privateKeyPassword, byte reason, string description, string outputFileName)
        {
            string certificate = CreateRevocationCertificateText(keyStore, keyId, privateKeyPassword, reason, description);
            using (Stream outStream = File.Create(outputFileName))
            {
                byte[] certBytes = BaseLib.AsciiGetBytes(certificate);
                outStream.Write(certBytes, 0, certBytes.Length);
            }
        }

        /// <summary>
        /// Creates a revocation certificate for the specified key.
        /// </summary>
        /// <param name="keyStore">the KeyStore containing the private key the certificate is created for.</param>
        /// <param name="userId">User ID that is associated with the private key.</param>
        /// <param name="privateKeyPassword">The password for the private key file.</param>
        /// <param name="reason">The revocation reason code.</param>
        /// <param name="description">An optional description.</param>
        /// <param name="outputFileName">The file name to save the such created revocation certificate.</param>
        public void CreateRevocationCertificateInFile(KeyStore keyStore, string userId, string privateKeyPassword, byte reason, string description, string outputFileName)
        {
            string certificate = CreateRevocationCertificateText(keyStore, userId, privateKeyPassword, reason, description);
            using (Stream outStream = File.Create(outputFileName))
            {
                byte[] certBytes = BaseLib.AsciiGetBytes(certificate);
                outStream.Write(certBytes, 0, certBytes.Length);
            }
        }
        #endregion
        
        #region Designated revoker

        /// <summary>
        /// Assigns a designated revoker to a public key. 
        /// The designated revoker is permitted to revoke a publick key. 
        /// </summary>
        /// <param name="publicKeyFileName">the revokee public key</param>
        /// <param name="privateKeyFileName">the revoker private key</param>
        /// <param name="privateKeyPassword">the revoker private key password</param>
        /// <param name="revokerPublicKeyFileName">the revoker public key</param>
        public void AssignDesignatedRevoker(string publicKeyFileName, string privateKeyFileName, string privateKeyPassword, string revokerPublicKeyFileName)
        {
            PgpPublicKeyRing pubRing = LoadPublicKeyRingFromFile(publicKeyFileName);
            PgpSecretKeyRing privKey = LoadSecretKeyRingFromFile(privateKeyFileName);
            PgpPublicKeyRing revokerPubRing = LoadPublicKeyRingFromFile(revokerPublicKeyFileName);
            bool asciiArmored = IsAsciiArmored(publicKeyFileName);
            pubRing = InternalAssignDesignatedRevoker(pubRing, privKey, privateKeyPassword, revokerPubRing);
            // The exported file is the input file itself, overwritten with the same ASCII or
            // binary format it had.
            KeyStore.ExportPublicKeyRing(pubRing, publicKeyFileName, asciiArmored, asciiVersionHeader, asciiCommentHeader);
        }

        /// <summary>
        /// Checks if a public key has a designated revoker with the specified User ID.
        /// </summary>
        /// <param name="keyStore">the KeySotre containing the public key to check.</param>
        /// <param name="userId">The User ID associated with the key to check.</param>
        /// <param name="revokerUserId">The User ID, associated with the revoker key</param>
        /// <returns>true if designated revoker with the specified User ID has revoker permissions over the key with User ID.</returns>
        /// <exception cref="MissingRecipientKeyException">Revokee key not found in the key store</exception>
        /// <exception cref="MissingSigningKeyException">Revoker key not found in the key store</exception>
        public bool IsDesignatedRevoker(KeyStore keyStore, string userId, string revokerUserId)
        {
            return keyStore.GetKey(userId).IsDesignatedRevoker(keyStore.GetKey(revokerUserId));
        }

        /// <summary>
        /// Remvoes the designated key of a public key.
        /// </summary>
        /// <param name="keyStore">The KeyStore containing the public key.</param>
        /// <param name="keyId">The key ID of the revokee key.</param>
        /// <param name="revokerKeyId">The keyID of the designate revoker key.</param>
        public void RemoveDesignatedRevoker(KeyStore keyStore, long keyId, long revokerKeyId)
        {
            PgpPublicKeyRing pubRing = keyStore.FindPublicKeyRing(keyId);
            PgpPublicKeyRing revokerPubRing = keyStore.FindPublicKeyRing(revokerKeyId);
            pubRing = InternalRemoveDesignatedRevoker(pubRing, revokerPubRing);
            keyStore.ReplacePublicKeyRing(pubRing);
        }

        /// <summary>
        /// Remvoes the designated key of a public key.
        /// </summary>
        /// <param name="keyStore">The KeyStore containing the public key.</param>
        /// <param name="userId">The User ID associated with the revokee key.</param>
        /// <param name="revokerUserId">The keyID of the designate revoker key.</param>
        public void RemoveDesignatedRevoker(KeyStore keyStore, string userId, string revokerUserId)
        {
            PgpPublicKeyRing pubRing = keyStore.FindPublicKeyRing(userId);
            PgpPublicKeyRing revokerPubRing = keyStore.FindPublicKeyRing(revokerUserId);
            pubRing = InternalRemoveDesignatedRevoker(pubRing, revokerPubRing);
            keyStore.ReplacePublicKeyRing(pubRing);
        }

        /// <summary>
        /// Remvoes the designated key from a specified file containing a public key.
        /// </summary>
        /// <param name="publicKeyFileName">the revokee public key file</param>
        /// <param name="privateKeyPassword">not used</param>
        /// <param name="revokerPublicKeyFileName">the designated revoker public key file</param>
        public void RemoveDesignatedRevoker(string publicKeyFileName, string privateKeyPassword, string revokerPublicKeyFileName)
        {
            PgpPublicKeyRing pubRing = LoadPublicKeyRingFromFile(publicKeyFileName);
            PgpPublicKeyRing revokerPubRing = LoadPublicKeyRingFromFile(revokerPublicKeyFileName);
            bool asciiArmored = IsAsciiArmored(publicKeyFileName);
            pubRing = InternalRemoveDesignatedRevoker(pubRing, revokerPubRing);
            KeyStore.ExportPublicKeyRing(pubRing, publicKeyFileName, asciiArmored, asciiVersionHeader, asciiCommentHeader);
        }

        /// <summary>
        /// Assigns a designated revoker to a public key. 
        /// The designated revoker is permitted to revoke a publick key. 
        /// </summary>
        /// <param name="keyStore">The KeyStore containing the keys</param>
        /// <param name="keyId">The key-id of the revokee key</param>
        /// <param name="privateKeyPassword">the revoker private key password</param>
        /// <param name="revokerKeyId">The keyID of the revoker key</param>
        public void AssignDesignatedRevoker(KeyStore keyStore, long keyId, string privateKeyPassword, long revokerKeyId)
        {
            PgpPublicKeyRing pubRing = keyStore.FindPublicKeyRing(keyId);
            // The secret key is looked up by the revokee's keyId, not the revoker's, so it is the
            // revokee owner who signs the designation.
            PgpSecretKeyRing privKey = keyStore.FindSecretKeyRing(keyId); 
            PgpPublicKeyRing revokerPubRing =keyStore.FindPublicKeyRing(revokerKeyId);
            pubRing = InternalAssignDesignatedRevoker(pubRing, privKey, privateKeyPassword, revokerPubRing);
            keyStore.ReplacePublicKeyRing(pubRing);
        }

        /// <summary>
        /// Assigns a designated revoker to a public key. 
        /// The designated revoker is permitted to revoke a publick key. 
        /// </summary>
        /// <param name="keyStore">The KeyStore containing the keys</param>
        /// <param name="userId">The user-id of the revokee key</param>
        /// <param name="privateKeyPassword">the revoker private key password</param>
        /// <param name="revokerUserId">The user-ID of the revoker key</param>		
        public void AssignDesignatedRevoker(KeyStore keyStore, string userId, string privateKeyPassword, string revokerUserId)
        {
            PgpPublicKeyRing pubRing = keyStore.FindPublicKeyRing(userId);
            PgpSecretKeyRing privKey = keyStore.FindSecretKeyRing(userId);
            PgpPublicKeyRing revokerPubRing = keyStore.FindPublicKeyRing(revokerUserId);
            pubRing = InternalAssignDesignatedRevoker(pubRing, privKey, privateKeyPassword, revokerPubRing);
            keyStore.ReplacePublicKeyRing(pubRing);
        }
        #endregion
        
        #region Revoking using a revocation cerfitiate       
        /// <summary>
        /// Revokes a public key, exports it as an raw PGP public key file.
        /// </summary>
        /// <param name="publicKeyFileName">The public key to revoke</param>
        /// <param name="certificateText">Revocation certificate issued by the owner of the public key</param>
        /// <returns>the key information for the revoked key</returns>
        public KeyPairInformation RevokeKeyWithRevocationCertificateText(string publicKeyFileName, string certificateText)
        {
            PgpPublicKeyRing pubRing = LoadPublicKeyRingFromFile(publicKeyFileName);
            bool asciiArmored = IsAsciiArmored(publicKeyFileName);

            using (Stream certificateStream = new MemoryStream(BaseLib.AsciiGetBytes(certificateText)))
            {
                pubRing = RevokeKeyWithRevocationCertificateHelper(pubRing, certificateStream);
            }
            KeyStore.ExportPublicKeyRing(pubRing, publicKeyFileName, asciiArmored, asciiVersionHeader, asciiCommentHeader);
            return new KeyPairInformation(pubRing);
        }

        /// <summary>
        /// Revokes a public key residing in a KeyStore using a revocation certificate
        /// </summary>
        /// <param name="keyStore">the KeyStore containing the revokee key</param>
        /// <param name="certificateText">Revocation certificate issued by the owner of the public key</param>
        /// <returns>the key information for the revoked key</returns>
        /// <exception cref="MissingRecipientKeyException">Revokee key not found in the key store</exception>
        public KeyPairInformation RevokeKeyWithRevocationCertificateText(KeyStore keyStore, string certificateText)
        {
            PgpPublicKeyRing pubRing = null;

            using (Stream certificateStream = new MemoryStream(BaseLib.AsciiGetBytes(certificateText)))
            {
                pubRing = RevokeKeyWithRevocationCertificateHelper(keyStore, certificateStream);
            }
            keyStore.ReplacePublicKeyRing(pubRing);
            // The returned information is read back from the store after replacement, so it
            // reflects the ring that was stored.
            return keyStore.GetKey(pubRing.GetPublicKey().KeyId);
        }

        /// <summary>
        /// Revokes a public key, exports it as an raw PGP public key file.
        /// </summary>
        /// <param name="publicKeyFileName">The file containing the public key to revoke</param>
        /// <param name="certificateFileName">The filename of the revocation certificate file issued by the owner of the public key</param>
        /// <returns>the key information for the revoked key</returns>
        public KeyPairInformation RevokeKeyWithRevocationCertificateFile(string publicKeyFileName, string certificateFileName)
        {
            PgpPublicKeyRing pubRing = LoadPublicKeyRingFromFile(publicKeyFileName);
            bool asciiArmored = IsAsciiArmored(publicKeyFileName);

            using (Stream certificateStream = File.OpenRead(certificateFileName))
            {
                pubRing = RevokeKeyWithRevocationCertificateHelper(pubRing, certificateStream);
            }
            KeyStore.ExportPublicKeyRing(pubRing, publicKeyFileName, asciiArmored, asciiVersionHeader, asciiCommentHeader);
            return new KeyPairInformation(pubRing);
        }

        /// <summary>
        /// Revokes a public key residing in a KeyStore using a revocation certificate file
        /// </summary>
        /// <param name="keyStore">the KeyStore containing the revokee key</param>
        /// <param name="certificateFileName">The filename of the revocation certificate file issued by the owner of the public key</param>
        /// <returns>the key information for the revoked key</returns>
        /// <exception cref="MissingRecipientKeyException">Revokee key not found in the key store</exception>
        public KeyPairInformation RevokeKeyWithRevocationCertificateFile(KeyStore keyStore, string certificateFileName)
        {
            PgpPublicKeyRing pubRing = null;

            using (Stream certificateStream = File.OpenRead(certificateFileName))
            {
                pubRing = RevokeKeyWithRevocationCertificateHelper(keyStore, certificateStream);
            }
            keyStore.ReplacePublicKeyRing(pubRing);
            return keyStore.GetKey(pubRing.GetPublicKey().KeyId);
        }
        #endregion  

        #region Revoking with secret keys
        
        /// <summary>
        /// Revokes a public key residing in a KeyStore. 
        /// </summary>
        /// <param name="keyStore">the KeyStore containing the revokee key</param>
        /// <param name="keyId">the ID of the key revokee key</param>
        /// <param name="privateKeyPassword">the passphrase for the private key, or empty string if the key has no passphrase</param>
        /// <param name="reason">the reason to revoke the key</param>
        /// <param name="description">the a brief description (128chars max) of the reason to revoke the key or empty string</param>
        /// <returns>the key information for the revoked key</returns>
        /// <exception cref="MissingRecipientKeyException">Revokee key not found in the key store</exception>
        public KeyPairInformation RevokeKey(KeyStore keyStore, long keyId, string privateKeyPassword, byte reason, string description)
        {
            PgpPublicKeyRing pubRing = keyStore.FindPublicKeyRing(keyId);
            PgpSecretKeyRing privKey = keyStore.FindSecretKeyRing(keyId);
            // GetPublicKey(keyId) lets a subkey ID select a subkey for revocation, while privKey
            // is still the ring's primary secret key.
            pubRing = RevokeKeyHelper(pubRing, pubRing.GetPublicKey(keyId), privKey, privateKeyPassword, reason, description);
            keyStore.ReplacePublicKeyRing(pubRing);
            return keyStore.GetKey(pubRing.GetPublicKey().KeyId);
        }

        /// <summary>
        /// Revokes a public key residing in a KeyStore. 
        /// </summary>
        /// <param name="keyStore">the KeyStore containing the revokee key</param>
        /// <param name="userId">user ID belonging to the revokee key</param>
        /// <param name="privateKeyPassword">the passphrase for the private key, or empty string if the key has no passphrase</param>
        /// <param name="reason">the reason to revoke the key</param>
        /// <param name="description">the a brief description (128chars max) of the reason to revoke the key or empty string</param>
        /// <returns>the key information for the revoked key</returns>
        /// <exception cref="MissingRecipientKeyException">Revokee key not found in the key store</exception>
        public KeyPairInformation RevokeKey(KeyStore keyStore, string userId, string privateKeyPassword, byte reason, string description)
        {
            PgpPublicKeyRing pubRing = keyStore.FindPublicKeyRing(userId);
            PgpSecretKeyRing privKey = keyStore.FindSecretKeyRing(userId);
            pubRing = RevokeKeyHelper(pubRing, pubRing.GetPublicKey(), privKey, privateKeyPassword, reason, description);
            keyStore.ReplacePublicKeyRing(pubRing);
            return keyStore.GetKey(pubRing.GetPublicKey().KeyId);
        }

        /// <summary>
        /// Revokes a public key, exports it as an raw PGP public key file.
        /// </summary>
        /// <param name="publicKeyFileName">The source public key file that will be revoked.</param>
        /// <param name="privateKeyFileName">The secret key of the key owner.</param>
        /// <param name="privateKeyPassword">the passphrase for the private key</param>
        /// <param name="reason">the reason to revoke the key</param>
        /// <param name="description">the a brief description (128chars max) of the reason to revoke the key or empty string</param>
        /// <returns>the key information for the revoked key</returns>
        public KeyPairInformation RevokeKey(string publicKeyFileName, string privateKeyFileName, string privateKeyPassword, byte reason, string description)
        {
            PgpPublicKeyRing pubRing = LoadPublicKeyRingFromFile(publicKeyFileName);
            PgpSecretKeyRing privKey = LoadSecretKeyRingFromFile(privateKeyFileName);
            bool asciiArmored = IsAsciiArmored(publicKeyFileName);
            pubRing = RevokeKeyHelper(pubRing, pubRing.GetPublicKey(), privKey, privateKeyPassword, reason, description);
            KeyStore.ExportPublicKeyRing(pubRing, publicKeyFileName, 
                asciiArmored, asciiVersionHeader, asciiCommentHeader);
            return new KeyPairInformation(pubRing, privKey);
        }

        /// <summary>
        /// Revokes a User Id of a key in a KeyStore.
        /// </summary>
        /// <param name="publicKeyFileName">The source public key file that will be revoked.</param>
        /// <param name="privateKeyFileName">The secret key of the key owner.</param>
        /// <param name="privateKeyPassword">the passphrase for the private key</param>
        /// <param name="userId">the User ID of a key that needs to be revoked</param>
        /// <param name="reason">the reason to revoke the key</param>
        /// <param name="description">the a brief description (128chars max) of the reason to revoke the key or empty string</param>
        /// <returns>the key information for the revoked key</returns>
        public KeyPairInformation RevokeUserIdSignature(string publicKeyFileName, string privateKeyFileName, string privateKeyPassword, string userId, byte reason, string description)
        {
            PgpPublicKeyRing pubRing = LoadPublicKeyRingFromFile(publicKeyFileName);
            PgpSecretKeyRing privKey = LoadSecretKeyRingFromFile(privateKeyFileName);
            bool asciiArmored = IsAsciiArmored(publicKeyFileName);
            pubRing = RevokeUserIdHelper(pubRing, privKey, privateKeyPassword, userId, reason, description);
            KeyStore.ExportPublicKeyRing(pubRing, publicKeyFileName,
                asciiArmored, asciiVersionHeader, asciiCommentHeader);
            return new KeyPairInformation(pubRing, privKey);
        }

        /// <summary>
        /// Revokes a User Id of a key in a KeyStore.
        /// </summary>
        /// <param name="keyStore">the KeyStore containing the revokee key</param>
        /// <param name="keyId">The keyId of a key that needs to be revoked</param>
        /// <param name="userId">the User ID of a key that needs to be revoked</param>
        /// <param name="privateKeyPassword">the passphrase for the private key</param>
        /// <param name="reason">the reason to revoke the key</param>
        /// <param name="description">the a brief description (128chars max) of the reason to revoke the key or empty string</param>
        /// <returns>the key information for the revoked key</returns>
        public KeyPairInformation RevokeUserIdSignature(KeyStore keyStore, long keyId, string userId, string privateKeyPassword, byte reason, string description)
        {
            PgpPublicKeyRing pubRing = keyStore.FindPublicKeyRing(keyId);
            PgpSecretKeyRing privKey = keyStore.FindSecretKeyRing(keyId);
            pubRing = RevokeUserIdHelper(pubRing, privKey, privateKeyPassword, userId, reason, description);
            keyStore.ReplacePublicKeyRing(pubRing); 
            return keyStore.GetKey(pubRing.GetPublicKey().KeyId);
        }

        /// <summary>
        /// Revokes a User Id of a key in a KeyStore.
        /// </summary>
        /// <param name="keyStore">the KeyStore containing the revokee key</param>
        /// <param name="userId">the User ID of a key that needs to be revoked</param>
        /// <param name="privateKeyPassword">the passphrase for the private key</param>
        /// <param name="reason">the reason to revoke the key</param>
        /// <param name="description">the a brief description (128chars max) of the reason to revoke the key or empty string</param>
        /// <returns>the key information for the revoked key</returns>
        public KeyPairInformation RevokeUserIdSignature(KeyStore keyStore, string userId, string privateKeyPassword, byte reason, string description)
        {
            PgpPublicKeyRing pubRing = keyStore.FindPublicKeyRing(userId);
            PgpSecretKeyRing privKey = keyStore.FindSecretKeyRing(userId);
            pubRing = RevokeUserIdHelper(pubRing, privKey, privateKeyPassword, userId, reason, description);
            keyStore.ReplacePublicKeyRing(pubRing);
            return keyStore.GetKey(pubRing.GetPublicKey().KeyId);
        }

        #endregion
        
        #region Revoking using Designated Revoker Key
        
        /// <summary>
        /// Revokes a public key with a designated revoker key, exports it as an raw PGP public key file.
        /// </summary>
        /// <param name="publicKeyFileName">The source public key file that will be revoked.</param>
        /// <param name="revokerPrivateKeyFileName">The secret key of the revoker.</param>
        /// <param name="revokerPassword">the passphrase for the private key</param>
        /// <param name="reason">the reason to revoke the key</param>
        /// <param name="description">the a brief description (128chars max) of the reason to revoke the key or empty string</param>
        /// <returns>the key information for the revoked key</returns>
        public KeyPairInformation RevokeKeyWithDesignatedRevoker(string publicKeyFileName, string revokerPrivateKeyFileName,
            string revokerPassword, byte reason, string description)
        {
            PgpPublicKeyRing pubKey = LoadPublicKeyRingFromFile(publicKeyFileName);
            bool asciiArmored = IsAsciiArmored(publicKeyFileName);
            PgpSecretKeyRing revKey = LoadSecretKeyRingFromFile(revokerPrivateKeyFileName);
            pubKey = RevokeWithDisignatedRevokerHelper(pubKey, revKey, revokerPassword, reason, description);
            KeyStore.ExportPublicKeyRing(pubKey, publicKeyFileName, 
                asciiArmored, asciiVersionHeader, asciiCommentHeader);
            return new KeyPairInformation(pubKey);
        }
               
        /// <summary>
        /// Revokes a public key with a designated revoker key, exports it as an raw PGP public key file.
        /// </summary>
        /// <param name="keyStore">the KeyStore containing the revokee key</param>
        /// <param name="keyId">the keyId of a key that will be revoked.</param>
        /// <param name="revokerKeyId">the keyId of the designated revoker.</param>
        /// <param name="revokerPassword">the passphrase for the private key</param>
        /// <param name="reason">the reason to revoke the key</param>
        /// <param name="description">the a brief description (128chars max) of the reason to revoke the key or empty string</param>
        /// <returns>the key information for the revoked key</returns>
        public KeyPairInformation RevokeKeyWithDesignatedRevoker(KeyStore keyStore, long keyId, long revokerKeyId, string revokerPassword,
            byte reason, string description)
        {
            PgpPublicKeyRing pubKey = keyStore.FindPublicKeyRing(keyId);
            PgpSecretKeyRing revKey = keyStore.FindSecretKeyRing(revokerKeyId);
            pubKey = RevokeWithDisignatedRevokerHelper(pubKey, revKey, revokerPassword, reason, description);
            keyStore.ReplacePublicKeyRing(pubKey);
            return keyStore.GetKey(pubKey.GetPublicKey().KeyId);
        }

        /// <summary>
        /// Revokes a public key with a designated revoker key, exports it as an raw PGP public key file.
        /// </summary>
        /// <param name="keyStore">the KeyStore containing the revokee key</param>
        /// <param name="userId">the user ID of a key that will be revoked.</param>
        /// <param name="revokerUserId">the User ID of the designated revoker.</param>
        /// <param name="revokerPassword">the passphrase for the private key</param>
        /// <param name="reason">the reason to revoke the key</param>
        /// <param name="description">the a brief description (128chars max) of the reason to revoke the key or empty string</param>
        /// <returns>the key information for the revoked key</returns>
        public KeyPairInformation RevokeKeyWithDesignatedRevoker(KeyStore keyStore, string userId, string revokerUserId, string revokerPassword,
            byte reason, string description)
        {
            PgpPublicKeyRing pubKey = keyStore.FindPublicKeyRing(userId);
            PgpSecretKeyRing revKey = keyStore.FindSecretKeyRing(revokerUserId);
            pubKey = RevokeWithDisignatedRevokerHelper(pubKey, revKey, revokerPassword, reason, description);
            keyStore.ReplacePublicKeyRing(pubKey);
            return keyStore.GetKey(pubKey.GetPublicKey().KeyId);
        }        
        #endregion

        #region Revocation reason extraction
        /// <summary>
        /// Gets the revocation reason code of a given key.
        /// </summary>
        /// <param name="keyStore">The key store to load the key from.</param>
        /// <param name="keyId">The key ID of the revoked key.</param>
        /// <returns>The revocation code.</returns>
        public RevocationReasonCode GetRevocationReasonCode(KeyStore keyStore, long keyId)
        {
            PgpPublicKeyRing pubKey = keyStore.FindPublicKeyRing(keyId);            
            // The store's ring is re-encoded in binary, so the armored-certificate branch is
            // skipped and only the key parse runs.
            return GetRevocationReasonCode(new MemoryStream(pubKey.GetEncoded()));
        }

        /// <summary>
        /// Gets the revocation reason code of a given key.
        /// </summary>
        /// <param name="keyStore">The key store to load the key from.</param>
        /// <param name="userId">The user ID of the key.</param>
        /// <returns>The revocation code.</returns>
        public RevocationReasonCode GetRevocationReasonCode(KeyStore keyStore, string userId)
        {
            PgpPublicKeyRing pubKey = keyStore.FindPublicKeyRing(userId);
            return GetRevocationReasonCode(new MemoryStream(pubKey.GetEncoded()));
        }

        /// <summary>
        /// Gets the revocation reason code of a given key.
        /// </summary>
        /// <param name="pgpFile">File containing the revoked key.</param>
        /// <returns>The revocation code.</returns>
        public RevocationReasonCode GetRevocationReasonCode(string pgpFile)
        {
            using (Stream signFileStream = BaseLib.ReadFileOrAsciiString(pgpFile, "pgpFile"))
            {
                return GetRevocationReasonCode(signFileStream);
            }
        }

        /// <summary>
        /// Revocation code designates why a key was revoked.
        /// </summary>
        public enum RevocationReasonCode
        {
            /// <summary>
            /// The key is not revoked
            /// </summary>
            Null = -1,
            /// <summary>
            /// No reason specified (key revocations or cert revocations) 
            /// </summary>
            NoReason = 0,
            /// <summary>
            /// Key is superseded (key revocations) 
            /// </summary>
            KeySuperseded = 1,
            /// <summary>
            /// Key material has been compromised (key revocations) 
            /// </summary>
            KeyCompromised = 2, 
            /// <summary>
            /// Key is retired and no longer used (key revocations) 
            /// </summary>
            KeyNoLongerUsed = 3,
            /// <summary>
            /// User ID information is no longer valid (cert revocations) 
            /// </summary>
            UserNoLongerUsed = 32 
        };
        
        /// <summary>
        /// Gets the revocation reason code of a given key.
        /// </summary>
        /// <param name="keyFileStream">Stream containing the revoked key.</param>
        /// <returns>The revocation code.</returns>
        public RevocationReasonCode GetRevocationReasonCode(Stream keyFileStream)
        {
            // initial copy of the stream
            MemoryStream ms = new MemoryStream();
            BaseLib.PipeAll(keyFileStream, ms);            
            
            // in case the signature was given we need to extract the RevocationKey from it
            bool foundCertificateSignature = false;            
            PgpSignature certificateSignature = null;
            string str = BaseLib.AsciiGetString(ms.ToArray());
            
            if (str.IndexOf("BEGIN PGP PUBLIC KEY BLOCK", StringComparison.OrdinalIgnoreCase) > -1 || str.IndexOf("BEGIN PGP SIGNATURE", StringComparison.OrdinalIgnoreCase) > -1)
            {
                // This is a revocation certificate so extract the certificate signature
                str = str.Replace("-----BEGIN PGP PUBLIC KEY BLOCK-----", "-----BEGIN PGP SIGNATURE-----").Replace("-----END PGP PUBLIC KEY BLOCK-----", "-----END PGP SIGNATURE-----");
                Stream decSig = PgpUtilities.GetDecoderStream(new MemoryStream(BaseLib.AsciiGetBytes(str)));
                PgpObjectFactory f1 = new PgpObjectFactory(decSig);
                PgpObject obj1 = null;
                while ((obj1 = f1.NextPgpObject()) != null)
                {
                    if (obj1 is PgpSignatureList)
                    {
                        // If no revocation signature is found, the flag is reset so the fallback
                        // below tries to parse a whole public key.
                        foundCertificateSignature = false; // it might be that the file has both the key and the certificate
                        PgpSignatureList p1 = (PgpSignatureList)obj1;
                        for (int i = 0; i < p1.Count; i++)
                        {
                            PgpSignature pgpSignature = p1[i];
                            // The first signature of either revocation type wins, even if it
                            // belongs to a subkey.
                            if (pgpSignature.SignatureType == PgpSignature.KeyRevocation || pgpSignature.SignatureType == PgpSignature.SubkeyRevocation)
                            {
                                certificateSignature = pgpSignature;
                                break;
                            }
                        }
                        if (certificateSignature != null)
                            break;
                    }
                } // while ((obj1 = f1.NextPgpObject()) != null)
            }
            
            // no cert - maybe the public key was passed
            if (certificateSignature == null)
            {
                ms.Position = 0;                
                try
                {
                    PgpPublicKeyRing publicKeyRing = new PgpPublicKeyRing(PgpUtilities.GetDecoderStream(ms));
                    // the file has the public key embedded - find the signature (one with type SignatureType.KeyRevocation/SignatureType.SubkeyRevocation
                    foreach (PgpPublicKey pk in publicKeyRing.GetPublicKeys())
                    {
                        IEnumerator sigs = null;
                        // A primary key is checked for KeyRevocation and a subkey for
                        // SubkeyRevocation. The first key in ring order that has one decides the
                        // result.
                        if (pk.IsMasterKey)
                            sigs = pk.GetSignaturesOfType(PgpSignature.KeyRevocation).GetEnumerator();
                        else
                            sigs = pk.GetSignaturesOfType(PgpSignature.SubkeyRevocation).GetEnumerator();
                        if (sigs != null && sigs.MoveNext())
                        {
                            certificateSignature = (PgpSignature)sigs.Current;
                            break;
                        }
                        foundCertificateSignature = false;
                    }
                }
                catch (WrongPublicKeyException)
                {
                    foundCertificateSignature = true;
                }
                catch (IOException)
                {
                    // the ring constructor throws IOException for data that is not a public key
                    foundCertificateSignature = true;
                }
                if (foundCertificateSignature)
                {
                    throw new NonPGPDataException("The input is neither a public OpenPGP key nor a revocation certificate");
                }
            } // if (certificateSignature == null)

            if (certificateSignature == null)
                return RevocationReasonCode.Null;

            // process the found cert signature by extracting the revocation reason sub package (tagged SignatureSubpacketTag.RevocationReason,
            PgpSignatureSubpacketVector subpacketVector = certificateSignature.GetHashedSubPackets();
            if (subpacketVector != null)
            {
                SignatureSubpacket revocationReasonPacket = subpacketVector.GetSubpacket(SignatureSubpacketTag.RevocationReason);
                if (revocationReasonPacket != null)
                {
                    // The first data byte of the revocation reason subpacket is the code. It goes
                    // through Enum.Parse on its decimal text, so a code with no matching member,
                    // such as 4, yields an undefined enum value and no error.
                    return (RevocationReasonCode)Enum.Parse(typeof(RevocationReasonCode), revocationReasonPacket.GetData()[0].ToString(), true);
                }
            }
            // A revocation signature without a reason subpacket is reported as Null, the same as
            // an unrevoked key.
            return RevocationReasonCode.Null;
           
        }


        /// <summary>
        /// Gets the revocation reason description of a given key.
        /// </summary>
        /// <param name="keyStore">The key store to load the key from.</param>
        /// <param name="keyId">key Id of the revoked key.</param>
        /// <returns>The revocation description.</returns>
        public string GetRevocationReasonDescription(KeyStore keyStore, long keyId)
        {
            PgpPublicKeyRing pubKey = keyStore.FindPublicKeyRing(keyId);
            return GetRevocationReasonDescription(new MemoryStream(pubKey.GetEncoded()));
        }

        /// <summary>
        /// Gets the revocation reason description of a given key.
        /// </summary>
        /// <param name="keyStore">The key store to load the key from.</param>   
        /// <param name="userId">The user ID of the key.</param>  
        /// <returns>The revocation description.</returns>
        public string GetRevocationReasonDescription(KeyStore keyStore, string userId)
        {
            PgpPublicKeyRing pubKey = keyStore.FindPublicKeyRing(userId);
            return GetRevocationReasonDescription(new MemoryStream(pubKey.GetEncoded()));
        }

        /// <summary>
        /// Gets the revocation reason description of a given key.
        /// </summary>
        /// <param name="pgpFile">File containing the revoked key.</param>
        /// <returns>The revocation description.</returns>
        public string GetRevocationReasonDescription(string pgpFile)
        {
            using (Stream signFileStream = BaseLib.ReadFileOrAsciiString(pgpFile, "pgpFile"))            
            {
                return GetRevocationReasonDescription(signFileStream);
            }
        }

        /// <summary>
        /// Gets the revocation reason description of a given key.
        /// </summary>
        /// <param name="keyFileStream">Stream containing the revoked key.</param>
        /// <returns>The revocation description.</returns>
        public string GetRevocationReasonDescription(Stream keyFileStream)
        {
            // initial copy of the stream
            MemoryStream ms = new MemoryStream();
            BaseLib.PipeAll(keyFileStream, ms);            
            
            // in case the signature was given we need to extract the RevocationKey from it
            bool foundCertificateSignature = false;
            PgpSignature certificateSignature = null;
            string str = BaseLib.AsciiGetString(ms.ToArray());
            if (str.IndexOf("BEGIN PGP PUBLIC KEY BLOCK", StringComparison.OrdinalIgnoreCase) > -1 || str.IndexOf("BEGIN PGP SIGNATURE", StringComparison.OrdinalIgnoreCase) > -1)
            {
                // This is a revocation certificate so extract the certificate signature
                str = str.Replace("-----BEGIN PGP PUBLIC KEY BLOCK-----", "-----BEGIN PGP SIGNATURE-----").Replace("-----END PGP PUBLIC KEY BLOCK-----", "-----END PGP SIGNATURE-----");
                Stream decSig = PgpUtilities.GetDecoderStream(new MemoryStream(BaseLib.AsciiGetBytes(str)));
                PgpObjectFactory f1 = new PgpObjectFactory(decSig);
                PgpObject obj1 = null;
                while ((obj1 = f1.NextPgpObject()) != null)
                {
                    if (obj1 is PgpSignatureList)
                    {
                        foundCertificateSignature = false; // it might be that the file has both the key and the certificate
                        PgpSignatureList p1 = (PgpSignatureList)obj1;
                        for (int i = 0; i < p1.Count; i++)
                        {
                            PgpSignature pgpSignature = p1[i];
                            if (pgpSignature.SignatureType == PgpSignature.KeyRevocation || pgpSignature.SignatureType == PgpSignature.SubkeyRevocation)
                            {
                                certificateSignature = pgpSignature;                                
                                break;
                            }
                        }
                        if (certificateSignature != null)
                            break;
                    }
                } // while ((obj1 = f1.NextPgpObject()) != null)
            }
            
            // no cert - maybe the public key was passed
            if (certificateSignature == null)
            {
                ms.Position = 0;
                try
                {
                    PgpPublicKeyRing publicKeyRing = new PgpPublicKeyRing(PgpUtilities.GetDecoderStream(ms));
                    // the file has the public key embedded - find the signature (one with type SignatureType.KeyRevocation/SignatureType.SubkeyRevocation
                    foreach (PgpPublicKey pk in publicKeyRing.GetPublicKeys())
                    {
                        IEnumerator sigs = null;
                        if (pk.IsMasterKey)
                            sigs = pk.GetSignaturesOfType(PgpSignature.KeyRevocation).GetEnumerator();
                        else
                            sigs = pk.GetSignaturesOfType(PgpSignature.SubkeyRevocation).GetEnumerator();
                        if (sigs != null && sigs.MoveNext())
                        {
                            certificateSignature = (PgpSignature)sigs.Current;
                            break;
                        }
                        foundCertificateSignature = false;
                    }                                        
                }
                catch (WrongPublicKeyException)
                {
                    foundCertificateSignature = true;
                }
                catch (IOException)
                {
                    foundCertificateSignature = true;
                }
                if (foundCertificateSignature)
                {
                    throw new NonPGPDataException("The input is neither a public OpenPGP key nor a revocation certificate");
                }
            }

            if (certificateSignature == null)
                return string.Empty;

            // process the found cert signature by extracting the revocation reason sub package (tagged SignatureSubpacketTag.RevocationReason,
            PgpSignatureSubpacketVector subpacketVector = certificateSignature.GetHashedSubPackets();
            if (subpacketVector != null)
            {
                SignatureSubpacket revocationReasonPacket = subpacketVector.GetSubpacket(SignatureSubpacketTag.RevocationReason);
                if (revocationReasonPacket != null)
                {
                    // The subpacket data is one code byte followed by the UTF-8 description. If
                    // the data is empty, the length becomes -1 and the call throws.
                    byte[] reasonStringBytes = new byte[revocationReasonPacket.GetData().Length-1];
                    Array.Copy(revocationReasonPacket.GetData(), 1, reasonStringBytes, 0, revocationReasonPacket.GetData().Length-1);
                    return Strings.FromUtf8ByteArray(reasonStringBytes);
                }
            }
            return string.Empty;
        }
		#endregion
		
        #region Helpers

        /// <summary>
        /// Loads a PgpPublicKeyRing from a ascii or raw file. 
        /// </summary>
        /// <param name="fileName">the public keyring file name</param>
        /// <returns>a public keyring </returns>
        private PgpPublicKeyRing LoadPublicKeyRingFromFile(string fileName)
        {
            PgpPublicKeyRing publicKey = null;
            using (FileStream inPubFile = File.OpenRead(fileName))
            {
                PgpPublicKeyRingBundle pkrings = BaseLib.CreatePgpPublicKeyRingBundle(inPubFile);
                foreach (PgpPublicKeyRing keyRing in pkrings.GetKeyRings())
                {
                    publicKey = keyRing;
                    break;
                }
            }
            if (publicKey == null)
            {
                throw new WrongPublicKeyException("No public key found in the specified source.");
            }
            return publicKey;
        }

        /// <summary>
        /// Checks if a file is ascii armored.
        /// </summary>
        /// <param name="fileName">File to check</param>
        /// <returns>true if ascii armored, otherwise false</returns>
        private bool IsAsciiArmored(string fileName)
        {
            using (Stream st = File.OpenRead(fileName))
            {
                // The detection must open a fresh stream, because GetDecoderStream reads ahead to
                // decide whether the data is armored. The caller loads the ring separately.
                Stream stream = PgpUtilities.GetDecoderStream(st);

                if (stream is ArmoredInputStream)
                {
                    return true;
                }
                return false;
            }

        }

        /// <summary>
        /// Loads a PgpSecretKeyRing from a ascii or raw file. 
        /// </summary>
        /// <param name="fileName">the private keyring file name</param>
        /// <returns>a secret keyring </returns>
        private PgpSecretKeyRing LoadSecretKeyRingFromFile(string fileName)
        {
            PgpSecretKeyRing privateKey = null;
            using (FileStream inPubFile = File.OpenRead(fileName))
            {
                // The bundle is built with an empty password. The real passphrase is applied
                // later, when ExtractPrivateKey unlocks the secret key.
                PgpSecretKeyRingBundle skrings = BaseLib.CreatePgpSecretKeyRingBundle(inPubFile, string.Empty); // assign without password
                foreach (PgpSecretKeyRing keyRing in skrings.GetKeyRings())
                {
                    privateKey = keyRing;
                    break;
                }
            }
            if (privateKey == null)
            {
                throw new WrongPrivateKeyException("No private key found in the specified source.");
            }
            return privateKey;
        }

        /// <summary>
        /// Assigns a designated revoker key signature to a public key.
        /// </summary>
        /// <param name="publicKey">target key ring being extended</param>
        /// <param name="privateKey">signing key</param>
        /// <param name="privateKeyPassword">signing key's password</param>
        /// <param name="revokerPublicKey">the public key of the designated revoker</param>
        /// <returns>the resulting key ring including the new signature</returns>
        private PgpPublicKeyRing InternalAssignDesignatedRevoker(PgpPublicKeyRing publicKey, 
            PgpSecretKeyRing privateKey, string privateKeyPassword, PgpPublicKeyRing revokerPublicKey)
        {
            // build the hashed sub-packets
            PgpSignatureSubpacketGeneratorExtended subgen = new PgpSignatureSubpacketGeneratorExtended();
            subgen.SetSignatureCreationTime(false, DateTime.UtcNow);
            // Marking the signature non-revocable means the designation cannot be withdrawn with a
            // later revocation signature. The remove methods instead strip the signature from the
            // key.
            subgen.SetRevocable(false, false); // the signature itself is not revocable
            // The fingerprint of the revoker's primary key is written into a hashed RevocationKey
            // subpacket. InternalRemoveDesignatedRevoker and RevokeWithDisignatedRevokerHelper
            // later match on this fingerprint.
            subgen.SetRevocationKey(false, revokerPublicKey.GetPublicKey().Algorithm, revokerPublicKey.GetPublicKey().GetFingerprint());
            
            // needed for override depending on GPG version
            PgpSignatureSubpacketGeneratorExtended subgen2 = new PgpSignatureSubpacketGeneratorExtended();
            // The issuer ID is the revokee ring's primary key ID, while the signature is made with
            // privateKey. These agree only when privateKey belongs to the same key.
            subgen2.SetIssuerKeyID(false, publicKey.GetPublicKey().KeyId);            
            
            // initialize the signature generator
            PgpSignatureGenerator sGen = new PgpSignatureGenerator(privateKey.GetPublicKey().Algorithm, HashAlgorithmTag.Sha256);
            // DirectKey is the signature type made over a key alone, with no user ID. It is where
            // OpenPGP places a revocation key designation.
            sGen.InitSign(PgpSignature.DirectKey, BaseLib.ExtractPrivateKey(privateKey.GetSecretKey(), privateKeyPassword));
            
            // decorate the generator with the needed subpackets
            sGen.SetHashedSubpackets(subgen.Generate());
            sGen.SetUnhashedSubpackets(subgen2.Generate());                        
            
            // generate and insert the signature
            PgpSignature csig = sGen.GenerateCertification(publicKey.GetPublicKey());
            PgpPublicKey pk1 = PgpPublicKey.AddCertification(publicKey.GetPublicKey(), csig);
            // The key ring is treated as immutable. The primary key is removed and its certified
            // copy inserted, and the returned ring must be used by the caller.
            publicKey = PgpPublicKeyRing.RemovePublicKey(publicKey, publicKey.GetPublicKey());
            publicKey = PgpPublicKeyRing.InsertPublicKey(publicKey, pk1);
            return publicKey; 
        }

        /// <summary>
        /// Removes all designated revoker key signatures from a public key.
        /// </summary>
        /// <param name="publicKey">key ring to be altered</param>
        /// <returns>the resulting key ring</returns>
        private PgpPublicKeyRing InternalRemoveAllDesignatedRevokers(PgpPublicKeyRing publicKey)
        {
            foreach (PgpPublicKey pubKey in publicKey.GetPublicKeys())
            {
                foreach (PgpSignature pgpSignature in pubKey.GetSignaturesOfType(PgpSignature.DirectKey))
                {                    
                    foreach (SignatureSubpacket pt in pgpSignature.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.RevocationKey))
                    {
                        // The ring is rebuilt while its own key and signature collections are
                        // being enumerated. If the loop continues after a change, it runs against
                        // the old pubKey, so later removals start from the unmodified key and undo
                        // the earlier ones.
                        PgpPublicKey pk1 = PgpPublicKey.RemoveCertification(pubKey, pgpSignature);                        
                        publicKey = PgpPublicKeyRing.RemovePublicKey(publicKey, pubKey);
                        publicKey = PgpPublicKeyRing.InsertPublicKey(publicKey, pk1);
                    }
                }
            }
            return publicKey;
        }

        /// <summary>
        /// Removes a designated revoker key signature from a public key.
        /// </summary>
        /// <param name="publicKey">target key ring</param>
        /// <param name="revokerPublicKey">designated revoker key</param>
        /// <returns>resulting key ring</returns>
        private PgpPublicKeyRing InternalRemoveDesignatedRevoker(PgpPublicKeyRing publicKey, PgpPublicKeyRing revokerPublicKey)
        {
            foreach (PgpPublicKey pubKey in publicKey.GetPublicKeys())
            {
                foreach (PgpSignature pgpSignature in pubKey.GetSignaturesOfType(PgpSignature.DirectKey))
                {
                    // GetHashedSubPackets is assumed to be non-null for direct-key signatures.
                    foreach (SignatureSubpacket pt in pgpSignature.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.RevocationKey))
                    {
                        // This assumes the RevocationKey subpacket body is one class byte, then
                        // one algorithm byte, then the fingerprint. For a 20-byte fingerprint the
                        // data is 22 bytes and bytes 2 to 21 are compared. Data shorter than 2
                        // bytes makes a negative array length and throws.
                        byte[] buff = new byte[pt.GetData().Length - 2]; // 2 bytes are tags, rest is the signature
                        Array.Copy(pt.GetData(), 2, buff, 0, pt.GetData().Length - 2);
                        if (BaseLib.ArrayEquals(buff, revokerPublicKey.GetPublicKey().GetFingerprint()))
                        {
                            PgpPublicKey pk1 = PgpPublicKey.RemoveCertification(pubKey, pgpSignature);                            
                            publicKey = PgpPublicKeyRing.RemovePublicKey(publicKey, pubKey);
                            publicKey = PgpPublicKeyRing.InsertPublicKey(publicKey, pk1);
                            // Only the first matching direct-key signature is removed. It returns
                            // at once because the ring and key objects being enumerated have just
                            // been replaced.
                            return publicKey;
                        }
                    }
                }
            }
            return publicKey;
        }

        /// <summary>
        /// Helper for preparing a revocation certicate signature.
        /// </summary>
        /// <param name="pubRing">keyring of the key to revoke</param>
        /// <param name="pubKey">key to revoker (from within pubRing)</param>
        /// <param name="privKey">signing key (certification key)</param>
        /// <param name="privateKeyPassword">signing key's passphrase</param>
        /// <param name="reason">key revocation reason code</param>
        /// <param name="description">brief description of the revocation reason, max 128 chars</param>
        /// <returns>a revocation signature</returns>
        private PgpPublicKeyRing RevokeKeyHelper(PgpPublicKeyRing pubRing, PgpPublicKey pubKey, PgpSecretKeyRing privKey, string privateKeyPassword, byte reason, string description)
        {
            // some additional sub-packets
            PgpSignatureSubpacketGeneratorExtended subgen = new PgpSignatureSubpacketGeneratorExtended();
            subgen.SetSignatureCreationTime(false, DateTime.UtcNow);
            subgen.SetRevocationReason(false, reasonToTag(reason), description);         
            
            // needed for override depending on GPG version - make ID explicit
            PgpSignatureSubpacketGeneratorExtended subgen2 = new PgpSignatureSubpacketGeneratorExtended();
            subgen2.SetIssuerKeyID(false, privKey.GetSecretKey().KeyId);
            
            // initialize the signature generator
            PgpSignatureGenerator sGen = new PgpSignatureGenerator(privKey.GetPublicKey().Algorithm, HashAlgorithmTag.Sha256);
            // Primary keys get a KeyRevocation signature and subkeys a SubkeyRevocation signature,
            // which is how GetRevocationReasonCode later tells them apart.
            if (pubKey.IsMasterKey)
                sGen.InitSign(PgpSignature.KeyRevocation, BaseLib.ExtractPrivateKey(privKey.GetSecretKey(), privateKeyPassword));
            else
                sGen.InitSign(PgpSignature.SubkeyRevocation, BaseLib.ExtractPrivateKey(privKey.GetSecretKey(), privateKeyPassword));
 
            // decorate the generator with the needed subpackets
            sGen.SetHashedSubpackets(subgen.Generate());
            sGen.SetUnhashedSubpackets(subgen2.Generate());

            // generate and insert the signature
            PgpSignature sig = pubKey.IsMasterKey ? sGen.GenerateCertification(pubKey) : sGen.GenerateCertification(pubRing.GetPublicKey(), pubKey);
            pubKey = PgpPublicKey.AddCertification(pubKey, sig);
            // RemovePublicKey gets the already modified pubKey, so the old entry is found by key
            // ID. InsertPublicKey then puts the version that carries the revocation signature back
            // into the ring.
            pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, pubKey);
            pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, pubKey);
            return pubRing;
        }
        
        /// <summary>
        /// Creates a revocation certificate issued by the key owner.
        /// </summary>
        /// <param name="certKey">the signing key (certification key)</param>
        /// <param name="privateKeyPassword">the password for the certification key</param>
        /// <param name="reason">revocation reason code</param>
        /// <param name="description">brief description (max 128 chars) of the revocation reason</param>
        /// <returns>revocation certificate text</returns>
        private string CreateRevocationCertificateHelper(PgpSecretKeyRing certKey, string privateKeyPassword, byte reason, string description)
        {
            // some additional sub-packets
            PgpSignatureSubpacketGeneratorExtended subgen = new PgpSignatureSubpacketGeneratorExtended();
            subgen.SetSignatureCreationTime(false, DateTime.UtcNow);
            subgen.SetRevocationReason(false, reasonToTag(reason), description);
            
            // needed for override depending on GPG version
            PgpSignatureSubpacketGeneratorExtended subgen2 = new PgpSignatureSubpacketGeneratorExtended();
            // The issuer ID goes in the unhashed area. The import helpers read it only from there
            // to find the target key, so moving it to the hashed area would break that lookup.
            subgen2.SetIssuerKeyID(false, certKey.GetPublicKey().KeyId);            
            
            // initialize the signature generator
            PgpSignatureGenerator sGen = new PgpSignatureGenerator(certKey.GetPublicKey().Algorithm, HashAlgorithmTag.Sha256);
            // Certificates always use KeyRevocation, so they revoke the primary key, never a
            // subkey.
            sGen.InitSign(PgpSignature.KeyRevocation, BaseLib.ExtractPrivateKey(certKey.GetSecretKey(), privateKeyPassword));

            // decorate the generator with the needed subpackets
            sGen.SetHashedSubpackets(subgen.Generate());
            sGen.SetUnhashedSubpackets(subgen2.Generate());
                        
            // The signature is computed over the primary key alone and is never attached to a
            // ring. Applying it later goes through RevokeKeyWithRevocationCertificateHelper.
            PgpSignature sig = sGen.GenerateCertification(certKey.GetPublicKey());
            // we don't bother adding this to the key - we just need the generated revocation cert
            
            // modify the cert so that it says PUBLIC KEY BLOCK instead of SIGNATURE as the
            // final string
            using (MemoryStream sigEncoded = new MemoryStream())
            {
                using (ArmoredOutputStream aos = new ArmoredOutputStream(sigEncoded))
                {
                    SetAsciiVersionHeader(aos);
                    sig.Encode(aos);
                }
                string str = BaseLib.AsciiGetString(sigEncoded.ToArray());
                // The armor lines are swapped so the output reads as a public key block.
                // GetRevocationReasonCode and GetRevocationReasonDescription swap them back before
                // parsing.
                str = str.Replace("-----BEGIN PGP SIGNATURE-----", "-----BEGIN PGP PUBLIC KEY BLOCK-----").Replace("-----END PGP SIGNATURE-----", "-----END PGP PUBLIC KEY BLOCK-----");
                return str;
            }
        }
        
        /// <summary>
        /// Helper used for revoking a target public key with a revocation certificate text
        /// </summary>
        /// <param name="pubRing">target key ring to revoke</param>
        /// <param name="certificateStream">the certificate text</param>
        /// <returns>revoked key ring</returns>
        private PgpPublicKeyRing RevokeKeyWithRevocationCertificateHelper(PgpPublicKeyRing pubRing, Stream certificateStream)
        {
            certificateStream = PgpUtilities.GetDecoderStream(certificateStream);
            PgpObjectFactory pgpFact = new PgpObjectFactory(certificateStream);
            PgpSignature certificateSignature = null;
            bool foundCertificateSignatureForCurrentKey = false;
            PgpObject obj;
            while ((obj = pgpFact.NextPgpObject()) != null)
            {
                if (obj is PgpSignatureList)
                {
                    PgpSignatureList p1 = (PgpSignatureList)obj;
                    for (int i = 0; i < p1.Count; i++)
                    {
                        certificateSignature = p1[i];
                        // Both the key revocation and subkey revocation branches compare the
                        // issuer ID with the primary key's ID. A matching signature is then added
                        // to the key it verifies for: the primary key or the revoked subkey.
                        if (certificateSignature.SignatureType == PgpSignature.KeyRevocation)
                        {
                            // GetUnhashedSubPackets is dereferenced without a null check, so a
                            // signature with no unhashed area stops the search with an exception
                            // instead of being skipped.
                            PgpSignatureSubpacketVector unhashedVector = certificateSignature.GetUnhashedSubPackets();
                            SignatureSubpacket issuerIdUnHashed = unhashedVector.GetSubpacket(SignatureSubpacketTag.IssuerKeyId);
                            if (issuerIdUnHashed != null)
                            {
                                Sig.IssuerKeyId issuerKeyId =new Sig.IssuerKeyId(issuerIdUnHashed.IsCritical(), false ,issuerIdUnHashed.GetData());
                                if (issuerKeyId.KeyId == pubRing.GetPublicKey().KeyId)
                                {
                                    foundCertificateSignatureForCurrentKey = true;
                                }
                            }
                        }
                        else if (certificateSignature.SignatureType == PgpSignature.SubkeyRevocation)
                        {
                            PgpSignatureSubpacketVector unhashedVector = certificateSignature.GetUnhashedSubPackets();
                            SignatureSubpacket issuerIdUnHashed = unhashedVector.GetSubpacket(SignatureSubpacketTag.IssuerKeyId);
                            if (issuerIdUnHashed != null)
                            {
                                Sig.IssuerKeyId issuerKeyId = new Sig.IssuerKeyId(issuerIdUnHashed.IsCritical(), false, issuerIdUnHashed.GetData());                                
                                if (issuerKeyId.KeyId == pubRing.GetPublicKey().KeyId)
                                {
                                    foundCertificateSignatureForCurrentKey = true;
                                }
                            }
                        }
                        if (foundCertificateSignatureForCurrentKey)
                            break;
                    }
                    if (foundCertificateSignatureForCurrentKey)
                        break;
                }
            }
            // When no signature's issuer ID matches, certificateSignature still holds the last one
            // examined. Throwing here stops that unmatched signature from reaching the verify
            // step.
            if (!foundCertificateSignatureForCurrentKey)
                throw new PgpException("The supplied revocation certificate has no issuer key id subpacket for key with id: " + pubRing.GetPublicKey().KeyId.ToString("X"));
            // The signature is accepted only if it verifies against the primary key of the ring it
            // is being added to. Matching the issuer key ID alone is not enough, because that
            // subpacket is unhashed and anyone can edit it.
            PgpPublicKey revokedKey = FindRevokedKey(certificateSignature, pubRing);
            if (revokedKey == null)
                throw new PgpException("The supplied revocation certificate signature does not verify for key with id: " + pubRing.GetPublicKey().KeyId.ToString("X"));
            PgpPublicKey modifiedKey = PgpPublicKey.AddCertification(revokedKey, certificateSignature);
            pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, revokedKey);
            pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, modifiedKey);
            return pubRing;
        }

        /// <summary>
        /// Helper used for revoking a target public key with a revocation certificate text
        /// </summary>
        /// <param name="keyStore">the KeyStore containing the revokee public key</param>
        /// <param name="certificateStream">the certificate text</param>
        /// <returns>revoked key ring</returns>
        private PgpPublicKeyRing RevokeKeyWithRevocationCertificateHelper(KeyStore keyStore, Stream certificateStream)
        {
            certificateStream = PgpUtilities.GetDecoderStream(certificateStream);
            PgpObjectFactory pgpFact = new PgpObjectFactory(certificateStream);
            PgpSignature certificateSignature = null;
            PgpPublicKeyRing pubRing = null; 
            PgpObject obj = null;
            try
            {
                // The search stops at the first revocation signature whose issuer ID is in the key
                // store. Later signatures in the certificate are never considered, even when this
                // first one fails verification.
                while ((obj = pgpFact.NextPgpObject()) != null)
                {
                    if (obj is PgpSignatureList)
                    {
                        PgpSignatureList p1 = (PgpSignatureList)obj;
                        for (int i = 0; i < p1.Count; i++)
                        {
                            certificateSignature = p1[i];
                            if (certificateSignature.SignatureType == PgpSignature.KeyRevocation)
                            {
                                PgpSignatureSubpacketVector unhashedVector = certificateSignature.GetUnhashedSubPackets();
                                SignatureSubpacket issuerIdUnHashed = unhashedVector.GetSubpacket(SignatureSubpacketTag.IssuerKeyId);
                                if (issuerIdUnHashed != null)
                                {
                                    Sig.IssuerKeyId issuerKeyId = new Sig.IssuerKeyId(issuerIdUnHashed.IsCritical(), false, issuerIdUnHashed.GetData());
                                    if (keyStore.ContainsKey(issuerKeyId.KeyId))
                                    {
                                        pubRing = keyStore.FindPublicKeyRing(issuerKeyId.KeyId);
                                    }                                    
                                } 
                            }
                            else if (certificateSignature.SignatureType == PgpSignature.SubkeyRevocation)
                            {
                                PgpSignatureSubpacketVector unhashedVector = certificateSignature.GetUnhashedSubPackets();
                                SignatureSubpacket issuerIdUnHashed = unhashedVector.GetSubpacket(SignatureSubpacketTag.IssuerKeyId);
                                if (issuerIdUnHashed != null)
                                {
                                    Sig.IssuerKeyId issuerKeyId = new Sig.IssuerKeyId(issuerIdUnHashed.IsCritical(), false, issuerIdUnHashed.GetData());
                                    if (keyStore.ContainsKey(issuerKeyId.KeyId))
                                    {
                                        pubRing = keyStore.FindPublicKeyRing(issuerKeyId.KeyId);                                        
                                    } 
                                }
                            }
                            if (pubRing != null)
                                break;
                        }
                        if (pubRing != null)
                            break;
                    }
                }// while..

            }
            catch (IOException e)
            {
                // reading data that is not an OpenPGP object ends up here
                if (obj == null)
                {
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
                }
                else throw new PGPException(e.Message, e);
            }
            if (pubRing == null)
                throw new WrongPublicKeyException("No key was found in the KeyStore matching the revocation certificate Issuer ID");
            // certificateSignature is the last signature examined, and pubRing is set only when
            // its issuer is in the store, so both refer to the same signature at this point.
            PgpPublicKey revokedKey = FindRevokedKey(certificateSignature, pubRing);
            if (revokedKey == null)
                throw new PgpException("The supplied revocation certificate signature does not verify for key with id: " + pubRing.GetPublicKey().KeyId.ToString("X"));
            PgpPublicKey modifiedKey = PgpPublicKey.AddCertification(revokedKey, certificateSignature);
            pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, revokedKey);
            pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, modifiedKey);
            return pubRing;
        }

        /// <summary>
        /// Helper for generating a User ID revocation certificate
        /// </summary>
        /// <param name="pubRing">key ring for the key whose User ID will be revoked</param>
        /// <param name="secRing">key ring containg the revokation key (certification key)</param>
        /// <param name="privateKeyPassword">passphrase of the revocation key</param>
        /// <param name="userId">user ID to revoke</param>
        /// <param name="reason">revocation reason code</param>
        /// <param name="description">brief description (max 128 chars) of the revocation reason</param>
        /// <returns>key ring including the new revocation signature</returns>
        private PgpPublicKeyRing RevokeUserIdHelper(PgpPublicKeyRing pubRing, PgpSecretKeyRing secRing, string privateKeyPassword, string userId,
            byte reason, string description)
        {
            // some additional sub-packets
            PgpSignatureSubpacketGeneratorExtended subgen = new PgpSignatureSubpacketGeneratorExtended();
            subgen.SetSignatureCreationTime(false, DateTime.UtcNow);
            subgen.SetRevocationReason(false, reasonToTag(reason), description);
       
            // needed for override depending on GPG version
            PgpSignatureSubpacketGeneratorExtended subgen2 = new PgpSignatureSubpacketGeneratorExtended();
            // The issuer ID recorded is the revoked ring's primary key ID, not secRing's key ID.
            // The two agree only when the ring revokes its own user ID.
            subgen2.SetIssuerKeyID(false, pubRing.GetPublicKey().KeyId);
            
            // initialize the signature generator (SHA-256)
            PgpSignatureGenerator sGen = new PgpSignatureGenerator(pubRing.GetPublicKey().Algorithm, HashAlgorithmTag.Sha256);            
            // CertificationRevocation is the OpenPGP signature type that revokes a user ID
            // binding. The key itself stays valid.
            sGen.InitSign(PgpSignature.CertificationRevocation, BaseLib.ExtractPrivateKey(secRing.GetSecretKey(), privateKeyPassword));
            
            // decorate the generator with the needed subpackets
            sGen.SetHashedSubpackets(subgen.Generate());
            sGen.SetUnhashedSubpackets(subgen2.Generate());
            
            // The certification is computed over the given userId string. The string must match a
            // user ID on the key exactly, or the revocation binds to a user ID the key does not
            // carry.
            PgpSignature csig = sGen.GenerateCertification(userId, pubRing.GetPublicKey());

            PgpPublicKey modifiedKey = PgpPublicKey.AddCertification(pubRing.GetPublicKey(), userId, csig);
            // RemovePublicKey is given the modified key, not the original. This relies on the ring
            // matching keys by key ID, so the old primary key is the one replaced.
            pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, modifiedKey);
            pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, modifiedKey);
            return pubRing;
        }

        /// <summary>
        /// Helper used for preparing a designated revoker key revocation signature.
        /// </summary>
        /// <param name="pubRing">the target key ring (to revoke)</param>
        /// <param name="revKey">the revoker key ring</param>
        /// <param name="revokerPassword">the revoker's key passphrase</param>
        /// <param name="reason">revocation reason code</param>
        /// <param name="description">brief description (max 128 chars) of the revocation reason</param>
        /// <returns>key ring including the new revocation signature</returns>
        private PgpPublicKeyRing RevokeWithDisignatedRevokerHelper(PgpPublicKeyRing pubRing, PgpSecretKeyRing revKey, string revokerPassword, byte reason, string description)
        {
            bool foundMatchingKey = false;
            // Only direct-key signatures on the primary key are searched, because that is where
            // InternalAssignDesignatedRevoker puts the RevocationKey subpacket.
            foreach (PgpSignature pgpSignature in pubRing.GetPublicKey().GetSignaturesOfType(PgpSignature.DirectKey))
            {
                PgpSignatureSubpacketVector hashedSubpackets = pgpSignature.GetHashedSubPackets();
                SignatureSubpacket revocationKeyPacket = hashedSubpackets.GetSubpacket(SignatureSubpacketTag.RevocationKey);
                if (revocationKeyPacket != null)
                {
                    // The cast works only if the subpacket parser produced a RevocationKey
                    // instance for this tag.
                    RevocationKey key = (RevocationKey)revocationKeyPacket;                 
                    // The flag is reassigned for every direct-key signature that has a
                    // RevocationKey packet. The break right after keeps the first match from being
                    // overwritten.
                    foundMatchingKey  = BaseLib.ArrayEquals(key.GetFingerprint(), revKey.GetPublicKey().GetFingerprint());                    
                }
                if (foundMatchingKey)
                        break;
            }
            if (!foundMatchingKey)
                throw new PGPException("Target key has no designated revoker signature with fingerprint: " + BaseLib.UTF8GetString(Hex.Encode(revKey.GetPublicKey().GetFingerprint())));
            
            // some additional sub-packets
            PgpSignatureSubpacketGeneratorExtended subgen = new PgpSignatureSubpacketGeneratorExtended();
            subgen.SetSignatureCreationTime(false, DateTime.UtcNow);
            subgen.SetRevocationReason(false, reasonToTag(reason), description);
            
            // needed for override depending on GPG version
            PgpSignatureSubpacketGeneratorExtended subgen2 = new PgpSignatureSubpacketGeneratorExtended();
            subgen2.SetIssuerKeyID(false, revKey.GetPublicKey().KeyId);            
            
            // initialize the signature generator
            PgpSignatureGenerator sGen = new PgpSignatureGenerator(revKey.GetPublicKey().Algorithm, HashAlgorithmTag.Sha256);                 
            // The signature type is KeyRevocation, but it is made with the revoker's key. It
            // therefore verifies only against the revoker's public key, not the revoked key, and
            // the certificate-import paths here would reject it.
            sGen.InitSign(PgpSignature.KeyRevocation, BaseLib.ExtractPrivateKey(revKey.GetSecretKey(), revokerPassword));

            // decorate the generator with the needed subpackets
            sGen.SetHashedSubpackets(subgen.Generate());
            sGen.SetUnhashedSubpackets(subgen2.Generate());

            // generate and insert the signature
            PgpSignature sig = sGen.GenerateCertification(pubRing.GetPublicKey());                        
            PgpPublicKey pubKeyWithNewSignature = PgpPublicKey.AddCertification(pubRing.GetPublicKey(), sig);
            pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, pubRing.GetPublicKey());
            pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, pubKeyWithNewSignature);
            return pubRing;
        }
        #endregion

    	/// <summary>
		/// Converts our enum into BouncyCastle enum
		/// </summary>
		/// <param name="reason">the reason code</param>
		/// <returns>the BouncyCastle enum value</returns>
		private RevocationReasonTag reasonToTag(byte reason)
		{
			// Codes outside the five constants fall back to NoReason without an error, so a
			// mistyped reason is silently recorded as no reason.
			switch (reason)
			{
				case REASON_NO_REASON : 
					return RevocationReasonTag.NoReason;
				case REASON_KEY_SUPERSEDED:
					return RevocationReasonTag.KeySuperseded;
				case REASON_KEY_COMPROMISED: 
					return RevocationReasonTag.KeyCompromised;
				case REASON_KEY_NO_LONGER_USED:
					return RevocationReasonTag.KeyRetired;
				case REASON_USER_NO_LONGER_USED:
					return RevocationReasonTag.UserNoLongerValid;
				default:
					return RevocationReasonTag.NoReason;
			}
		}

        /// <summary>
        /// Finds the key of a ring that a revocation signature made by the ring's primary key revokes.
        /// </summary>
        /// <param name="signature">the revocation signature</param>
        /// <param name="pubRing">the key ring the signature is applied to</param>
        /// <returns>the primary key or the subkey the signature verifies for, or null</returns>
        private static PgpPublicKey FindRevokedKey(PgpSignature signature, PgpPublicKeyRing pubRing)
        {
            // A KeyRevocation signature is made over the primary key alone, a SubkeyRevocation
            // signature over the primary key and the revoked subkey.
            PgpPublicKey masterKey = pubRing.GetPublicKey();
            if (signature.SignatureType != PgpSignature.SubkeyRevocation)
            {
                signature.InitVerify(masterKey);
                return signature.VerifyCertification(masterKey) ? masterKey : null;
            }
            foreach (PgpPublicKey subKey in pubRing.GetPublicKeys())
            {
                signature.InitVerify(masterKey);
                if (!subKey.IsMasterKey && signature.VerifyCertification(masterKey, subKey))
                    return subKey;
            }
            return null;
        }

        internal void SetAsciiVersionHeader(Stream s)
        {
            if (s is ArmoredOutputStream)
            {
                ((ArmoredOutputStream)s).SetHeader("Version", asciiVersionHeader);
                // A null or empty comment suppresses the Comment header. The Version header is
                // always set, even when empty.
                if (!string.IsNullOrEmpty(asciiCommentHeader))
                {
                    ((ArmoredOutputStream)s).SetHeader("Comment", asciiCommentHeader);
                }
            }
        }
    }
}
