using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Bcpg.OpenPgp;
using CalvoRia.Pgp.Exceptions;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Revocation library.
    /// </summary>
    public class RevocationLib
    {
        #region REASON_CODES
        /// <summary>
        /// No reason specified (key revocations or cert revocations)
        /// </summary>
        public const byte REASON_NO_REASON = 0;

        /// <summary>
        /// Key is superseded (key revocations)
        /// </summary>
        public const byte REASON_KEY_SUPERSEDED = 1;

        /// <summary>
        /// Key material has been compromised (key revocations)
        /// </summary>
        public const byte REASON_KEY_COMPROMISED = 2;

        /// <summary>
        /// Key is retired and no longer used (key revocations)
        /// </summary>
        public const byte REASON_KEY_NO_LONGER_USED = 3;

        /// <summary>
        /// User ID information is no longer valid (cert revocations)
        /// </summary>
        public const byte REASON_USER_NO_LONGER_USED = 32;
        #endregion

        // <summary>
        /// <para type="description">ASCII archive version</para>
        /// <para type="description">When not specified, BouncyCastle will set its own value</para> 
        /// </summary>
        private string _version;

        /// <summary>
        /// <para type="description">ASCII archive version</para>
        /// <para type="description">When not specified, BouncyCastle will set its own value</para> 
        /// </summary>
        public string AsciiVersionHeader
        {
            get { return "Version" + _version; }
            set { _version = value; }
        }

        // <summary>
        /// <para type="description">ASCII archive comment</para>
        /// </summary>
        private string _comment;

        /// <summary>
        /// <para type="description">ASCII archive comment</para>
        /// </summary>
        public string AsciiCommentHeader
        {
            get { return "Comment" + _comment; }
            set { _comment = value; }
        }

        /// <summary>
        /// Reason code values.
        /// </summary>
        public enum RevocationReasonCode
        {
            /// <summary>
            /// No Revocation Reason tag is copied to the generated revocation certificate. Any RevocationReasonTag in the PrivateKeyFile is ignored. 
            /// Set reason to "Null" in all other cases. It will not limit the generation of the certificate. It will make it more generic.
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

        }

        #region CONSTRUCTORS
        /// <summary>
        /// Initializes a new instance of the <see cref="RevocationLib"/> class.
        /// </summary>
        public RevocationLib()
        {
            ArmoredOutputStream forEncodingVersion = new ArmoredOutputStream(new MemoryStream()); // just used to get the info about library, we never Write/Close this stream
            this._version = ArmoredOutputStream.version;
        }
        #endregion

        #region OVERLOADED
        /// <summary>
        /// Creates the revocation certificate and returns it as a string. Used for key or subkey revocations
        /// </summary>
        /// <param name="privateKeyFile">The private key file.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="reason">A value defining the reason: the value from <see cref="RevocationReasonCode"/>.</param>
        /// <param name="description">A string describing the details. For example: Key has been compromised, use a new one with ID: 0x002AD090 (alt. 2AD090). Key sent to bugtraq mailing list.</param>
        /// <returns></returns>
        public string CreateRevocationCertificateText(string privateKeyFile, string privateKeyPassword, byte reason, string description)
        {
            PgpSecretKeyRing secretKey = GetSecretKey(privateKeyFile);

            return CreateRevocationCertificateText(secretKey, privateKeyPassword, reason, description);
        }

        /// <summary>
        /// Creates the revocation certificate and returns it as a string. Used for key or subkey revocations
        /// </summary>
        /// <param name="keyStore">The keystore to use.</param>
        /// <param name="keyId">The key id.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="reason">A value defining the reason: the value from <see cref="RevocationReasonCode"/>.</param>
        /// <param name="description">A string describing the details. For example: Key has been compromised, use a new one with ID: 0x002AD090 (alt. 2AD090). Key sent to bugtraq mailing list.</param>
        /// <returns></returns>
        public string CreateRevocationCertificateText(KeyStore keyStore, long keyId, string privateKeyPassword, byte reason, string description)
        {
            PgpSecretKeyRing secretKey = keyStore.GetSecretKeyRingByKeyId(keyId);

            return CreateRevocationCertificateText(secretKey, privateKeyPassword, reason, description);
        }

        /// <summary>
        /// Creates the revocation certificate and returns it as a string. Used for key or subkey revocations
        /// </summary>
        /// <param name="keyStore">The keystore to use.</param>
        /// <param name="userId">The user id.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="reason">A value defining the reason: the value from <see cref="RevocationReasonCode"/>.</param>
        /// <param name="description">A string describing the details. For example: Key has been compromised, use a new one with ID: 0x002AD090 (alt. 2AD090). Key sent to bugtraq mailing list.</param>
        /// <returns></returns>
        public string CreateRevocationCertificateText(KeyStore keyStore, string userId, string privateKeyPassword, byte reason, string description)
        {
            PgpSecretKeyRing secretKey = keyStore.GetSecretKeyRingByUserId(userId);

            return CreateRevocationCertificateText(secretKey, privateKeyPassword, reason, description);
        }

        /// <summary>
        /// Creates the revocation certificate and stores it in a file. Used for key or subkey revocations.
        /// </summary>
        /// <param name="privateKeyFile">The private key file.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="reason">A value defining the reason: the value from <see cref="RevocationReasonCode"/>.</param>
        /// <param name="description">A string describing the details. For example: Key has been compromised, use a new one with ID: 0x002AD090 (alt. 2AD090). Key sent to bugtraq mailing list.</param>
        /// <param name="outputFileName">The name and path of the file and the certificate will be stored in.</param>
        public void CreateRevocationCertificateInFile(string privateKeyFile, string privateKeyPassword, byte reason, string description, string outputFileName)
        {
            string revocationReason = this.CreateRevocationCertificateText(privateKeyFile, privateKeyPassword, reason, description);
            using (Stream outStream = File.Create(outputFileName))
            {
                byte[] outputBytes = PgpConversionHelper.EncodeAscii(revocationReason);
                outStream.Write(outputBytes, 0, outputBytes.Length);
            }
        }

        /// <summary>
        /// Creates the revocation certificate and stores it in a file. Used for key or subkey revocations.
        /// </summary>
        /// <param name="keyStore">The key store to use.</param>
        /// <param name="keyId">The key id.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="reason">A value defining the reason: the value from <see cref="RevocationReasonCode"/>.</param>
        /// <param name="description">A string describing the details. For example: Key has been compromised, use a new one with ID: 0x002AD090 (alt. 2AD090). Key sent to bugtraq mailing list.</param>
        /// <param name="outputFileName">The name and path of the file and the certificate will be stored in.</param>
        public void CreateRevocationCertificateInFile(KeyStore keyStore, long keyId, string privateKeyPassword, byte reason, string description, string outputFileName)
        {
            string revocationReason = this.CreateRevocationCertificateText(keyStore, keyId, privateKeyPassword, reason, description);
            using (Stream outStream = File.Create(outputFileName))
            {
                byte[] outputBytes = PgpConversionHelper.EncodeAscii(revocationReason);
                outStream.Write(outputBytes, 0, outputBytes.Length);
            }
        }

        /// <summary>
        /// Creates the revocation certificate and stores it in a file. Used for key or subkey revocations.
        /// </summary>
        /// <param name="keyStore">The key store to use.</param>
        /// <param name="userId">The user id.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="reason">A value defining the reason: the value from <see cref="RevocationReasonCode"/>.</param>
        /// <param name="description">A string describing the details. For example: Key has been compromised, use a new one with ID: 0x002AD090 (alt. 2AD090). Key sent to bugtraq mailing list.</param>
        /// <param name="outputFileName">The name and path of the file and the certificate will be stored in.</param>
        public void CreateRevocationCertificateInFile(KeyStore keyStore, string userId, string privateKeyPassword, byte reason, string description, string outputFileName)
        {
            string revocationReason = this.CreateRevocationCertificateText(keyStore, userId, privateKeyPassword, reason, description);
            using (Stream outStream = File.Create(outputFileName))
            {
                byte[] outputBytes = PgpConversionHelper.EncodeAscii(revocationReason);
                outStream.Write(outputBytes, 0, outputBytes.Length);
            }
        }

        /// <summary>
        /// Assigns the designated revoker.
        /// </summary>
        /// <param name="publicKeyFileName">Name of the public key file. (the key that will be assigned the designated revoker)</param>
        /// <param name="privateKeyFileName">Name of the private key file which contains the private key that has the revocation public key in the designated revoker signature subpacket.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="revokerPublicKeyFileName">Name of the public key file which contains the public designated revoker key. Use the public key in which to store the designated revoker signature</param>
        public void AssignDesignatedRevoker(string publicKeyFileName, string privateKeyFileName, string privateKeyPassword, string revokerPublicKeyFileName)
        {
            PgpPublicKeyRing publicKey = GetPublicKey(publicKeyFileName);
            PgpSecretKeyRing privateKey = GetSecretKey(privateKeyFileName);
            PgpPublicKeyRing revokerPublicKey = GetPublicKey(revokerPublicKeyFileName);
            bool armor = IsArmoredFile(publicKeyFileName);

            publicKey = AssignDesignatedRevoker(publicKey, privateKey, privateKeyPassword, revokerPublicKey);
            KeyStore.WritePublicKeyRing(publicKey, publicKeyFileName, armor, this._version, this._comment);
        }

      

        /// <summary>
        /// Determines whether designated revoker has already been assigned to the key.
        /// </summary>
        /// <param name="keyStore">The keystore to use.</param>
        /// <param name="userId">The key user id.</param>
        /// <param name="revokerUserId">The user id of the designated revoker to search for.</param>
        /// <returns><c>true</c> if the designated revoker is already assigned to the key, <c>false</c> otherwise.</returns>
        public bool IsDesignatedRevoker(KeyStore keyStore, string userId, string revokerUserId)
        {
            return keyStore.GetKey(userId).IsDesignatedRevoker(keyStore.GetKey(revokerUserId));
        }

        /// <summary>
        /// Removes the designated revoker.
        /// </summary>
        /// <param name="keyStore">The key store to use.</param>
        /// <param name="keyId">The key id.</param>
        /// <param name="revokerKeyId">The key id of the designated revoker.</param>
        public void RemoveDesignatedRevoker(KeyStore keyStore, long keyId, long revokerKeyId)
        {
            PgpPublicKeyRing key = keyStore.GetPublicKeyRingByKeyId(keyId);
            PgpPublicKeyRing revokerKey = keyStore.GetPublicKeyRingByKeyId(revokerKeyId);

            key = RemoveDesignatedRevoker(key, revokerKey);

            keyStore.UpdatePublicKeyRing(key);
        }

        /// <summary>
        /// Removes the designated revoker.
        /// </summary>
        /// <param name="keyStore">The keystore to use.</param>
        /// <param name="userId">The key user id.</param>
        /// <param name="revokerUserId">The key user id of the designated revoker.</param>
        public void RemoveDesignatedRevoker(KeyStore keyStore, string userId, string revokerUserId)
        {
            PgpPublicKeyRing key = keyStore.GetPublicKeyRing(userId);
            PgpPublicKeyRing revokerKey = keyStore.GetPublicKeyRing(revokerUserId);

            key = RemoveDesignatedRevoker(key, revokerKey);

            keyStore.UpdatePublicKeyRing(key);
        }

        /// <summary>
        /// Removes the designated revoker.
        /// </summary>
        /// <param name="publicKeyFileName">Name of the public key file.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="revokerPublicKeyFileName">Name of the public designated revoker key file.</param>
        public void RemoveDesignatedRevoker(string publicKeyFileName, string privateKeyPassword, string revokerPublicKeyFileName)
        {
            PgpPublicKeyRing publicKey = GetPublicKey(publicKeyFileName);
            PgpPublicKeyRing revokerPublicKey = GetPublicKey(revokerPublicKeyFileName);
            bool armor = IsArmoredFile(publicKeyFileName);


            publicKey = RemoveDesignatedRevoker(publicKey, revokerPublicKey);
            KeyStore.WritePublicKeyRing(publicKey, publicKeyFileName, armor, this._version, this._comment);
        }

        /// <summary>
        /// Assigns the existing revoker with keyid. to the key.
        /// </summary>
        /// <param name="keyStore">The key store to use.</param>
        /// <param name="keyId">The key id.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="revokerKeyId">The revoker key id.</param>
        public void AssignDesignatedRevoker(KeyStore keyStore, long keyId, string privateKeyPassword, long revokerKeyId)
        {
            PgpPublicKeyRing publicKey = keyStore.GetPublicKeyRingByKeyId(keyId);
            PgpSecretKeyRing privateKey = keyStore.GetSecretKeyRingByKeyId(keyId);
            PgpPublicKeyRing revokerPublicKey = keyStore.GetPublicKeyRingByKeyId(revokerKeyId);

            publicKey = AssignDesignatedRevoker(publicKey, privateKey, privateKeyPassword, revokerPublicKey);

            keyStore.UpdatePublicKeyRing(publicKey);
        }

        /// <summary>
        /// Assigns the existing revoker with userId. to the key.
        /// </summary>
        /// <param name="keyStore">The key store to use.</param>
        /// <param name="userId">The key user id.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="revokerUserId">The revoker user id.</param>
        public void AssignDesignatedRevoker(KeyStore keyStore, string userId, string privateKeyPassword, string revokerUserId)
        {
            PgpPublicKeyRing publicKey = keyStore.GetPublicKeyRing(userId);
            PgpSecretKeyRing privateKey = keyStore.GetSecretKeyRingByUserId(userId);
            PgpPublicKeyRing revokerPublicKey = keyStore.GetPublicKeyRing(revokerUserId);

            publicKey = AssignDesignatedRevoker(publicKey, privateKey, privateKeyPassword, revokerPublicKey);

            keyStore.UpdatePublicKeyRing(publicKey);
        }

        /// <summary>
        /// Applies a key/subkey/user-ID signature revocation certificate to a key, subkey or user
        /// </summary>
        /// <param name="publicKeyFileName">Name of the public key file that will be revoked</param>
        /// <param name="certificateText">The revocation certificate in text format (ASCII strings)</param>
        /// <returns>Return informations about the revoked key</returns>
        public KeyPairInformation RevokeKeyWithRevocationCertificateText(string publicKeyFileName, string certificateText)
        {
            PgpPublicKeyRing publicKey = GetPublicKey(publicKeyFileName);
            bool armor = IsArmoredFile(publicKeyFileName);

            Stream strm = new MemoryStream(PgpConversionHelper.EncodeAscii(certificateText));
            try
            {
                publicKey = ApplyRevocationCertificateOnKey(publicKey, strm);
            }
            finally
            {
                strm.Dispose(); 
            }

            KeyStore.WritePublicKeyRing(publicKey, publicKeyFileName, armor, this._version, this._comment);
            return new KeyPairInformation(publicKey);
        }

        /// <summary>
        /// Applies a key/subkey/user-ID signature revocation certificate to a key or subkey in the keyring
        /// </summary>
        /// <param name="keyStore">The keystore to use.</param>
        /// <param name="certificateText">The revocation certificate</param>
        /// <returns>Return informations about the revoked key</returns>
        public KeyPairInformation RevokeKeyWithRevocationCertificateText(KeyStore keyStore, string certificateText)
        {
            PgpPublicKeyRing publicKey = null;

            Stream strm = new MemoryStream(PgpConversionHelper.EncodeAscii(certificateText));
            try
            {
                publicKey = ApplyRevocationCertificateOnKeyInKeyring(keyStore, strm);
            }
            finally
            {
                strm.Dispose(); 
            }

            keyStore.UpdatePublicKeyRing(publicKey);
            return (keyStore.GetKey(publicKey.GetPublicKey().KeyId));
        }

        /// <summary>
        /// Applies a key/subkey/user-ID signature revocation certificate to a key, subkey or user
        /// </summary>
        /// <param name="publicKeyFileName">Name of the public key file.</param>
        /// <param name="certificateFileName">Name of the file containing the revocation certificate</param>
        /// <returns>Return informations about the revoked key</returns>
        public KeyPairInformation RevokeKeyWithRevocationCertificateFile(string publicKeyFileName, string certificateFileName)
        {
            PgpPublicKeyRing publicKey = GetPublicKey(publicKeyFileName);
            bool armor = IsArmoredFile(publicKeyFileName);


            using (Stream strm = File.OpenRead(certificateFileName))
            {
                publicKey = ApplyRevocationCertificateOnKey(publicKey, strm);
            }

            KeyStore.WritePublicKeyRing(publicKey, publicKeyFileName, armor, this._version, this._comment);
            return (new KeyPairInformation(publicKey));
        }

        /// <summary>
        /// Applies a key/subkey/user-ID signature revocation certificate to a key, subkey or user
        /// </summary>
        /// <param name="keyStore">The key store to use.</param>
        /// <param name="certificateFileName">Name of the file containing the revocation certificate</param>
        /// <returns>Return informations about the revoked key</returns>
        public KeyPairInformation RevokeKeyWithRevocationCertificateFile(KeyStore keyStore, string certificateFileName)
        {
            PgpPublicKeyRing publicKey = null;

            using (Stream strm = File.OpenRead(certificateFileName))
            {
                publicKey = ApplyRevocationCertificateOnKeyInKeyring(keyStore, strm);
            }

            keyStore.UpdatePublicKeyRing(publicKey);
            return (keyStore.GetKey(publicKey.GetPublicKey().KeyId));
        }


        /// <summary>
        /// Revokes whole key or subkey from the keyring.
        /// </summary>
        /// <param name="keyStore">The keystore to use.</param>
        /// <param name="keyId">The key id.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="reason">A value defining the reason: the value from <see cref="RevocationReasonCode"/>.</param>
        /// <param name="description">A string describing the details. For example: Key has been compromised, use a new one with ID: 0x002AD090 (alt. 2AD090). Key sent to bugtraq mailing list.</param>
        /// <returns>Return informations about the revoked key</returns>
        public KeyPairInformation RevokeKey(KeyStore keyStore, long keyId, string privateKeyPassword, byte reason, string description)
        {
            PgpPublicKeyRing publicKey = keyStore.GetPublicKeyRingByKeyId(keyId);
            PgpSecretKeyRing privateKey = keyStore.GetSecretKeyRingByKeyId(keyId);

            publicKey = RevokeKey(publicKey, publicKey.GetPublicKey(keyId), privateKey, privateKeyPassword, reason, description);

            keyStore.UpdatePublicKeyRing(publicKey);
            return (keyStore.GetKey(publicKey.GetPublicKey().KeyId));
        }

        /// <summary>
        /// Revokes whole key or subkey from the keyring.
        /// </summary>
        /// <param name="keyStore">The key store to use.</param>
        /// <param name="userId">The key user id.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="reason">A value defining the reason: the value from <see cref="RevocationReasonCode"/>.</param>
        /// <param name="description">A string describing the details. For example: Key has been compromised, use a new one with ID: 0x002AD090 (alt. 2AD090). Key sent to bugtraq mailing list.</param>
        /// <returns>Return informations about the revoked key</returns>
        public KeyPairInformation RevokeKey(KeyStore keyStore, string userId, string privateKeyPassword, byte reason, string description)
        {
            PgpPublicKeyRing publicKey = keyStore.GetPublicKeyRing(userId);
            PgpSecretKeyRing privateKey = keyStore.GetSecretKeyRingByUserId(userId);

            publicKey = RevokeKey(publicKey, publicKey.GetPublicKey(), privateKey, privateKeyPassword, reason, description);

            keyStore.UpdatePublicKeyRing(publicKey);
            return (keyStore.GetKey(publicKey.GetPublicKey().KeyId));
        }

        /// <summary>
        /// Revokes whole key or subkey from the keyring.
        /// </summary>
        /// <param name="publicKeyFileName">Name of the public key file.</param>
        /// <param name="privateKeyFileName">Name of the private key file.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="reason">A value defining the reason: the value from <see cref="RevocationReasonCode"/>.</param>
        /// <param name="description">A string describing the details. For example: Key has been compromised, use a new one with ID: 0x002AD090 (alt. 2AD090). Key sent to bugtraq mailing list.</param>
        /// <returns>Abbreviated informations about the revoked key</returns>
        public KeyPairInformation RevokeKey(string publicKeyFileName, string privateKeyFileName, string privateKeyPassword, byte reason, string description)
        {
            PgpPublicKeyRing publicKey = GetPublicKey(publicKeyFileName);
            PgpSecretKeyRing privateKey = GetSecretKey(privateKeyFileName);
            bool armor = IsArmoredFile(publicKeyFileName);

            publicKey = RevokeKey(publicKey, publicKey.GetPublicKey(), privateKey, privateKeyPassword, reason, description);
            KeyStore.WritePublicKeyRing(publicKey, publicKeyFileName, armor, this._version, this._comment);

            return (new KeyPairInformation(publicKey, privateKey));
        }

        /// <summary>
        /// Revokes user-Id signature.
        /// </summary>
        /// <param name="publicKeyFileName">Name of the public key file file.</param>
        /// <param name="privateKeyFileName">Name of the private key file.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="userId">The user id to revoke</param>
        /// <param name="reason">A value defining the reason: the value from <see cref="RevocationReasonCode"/>.</param>
        /// <param name="description">A string describing the details. For example: Key has been compromised, use a new one with ID: 0x002AD090 (alt. 2AD090). Key sent to bugtraq mailing list.</param>
        /// <returns>Return informations about the signed user id</returns>
        public KeyPairInformation RevokeUserIdSignature(string publicKeyFileName, string privateKeyFileName, string privateKeyPassword, string userId, byte reason, string description)
        {
            PgpPublicKeyRing publicKey = GetPublicKey(publicKeyFileName);
            PgpSecretKeyRing privateKey = GetSecretKey(privateKeyFileName);
            bool armor = IsArmoredFile(publicKeyFileName);

            publicKey = RevokeUserIdSignature(publicKey, privateKey, privateKeyPassword, userId, reason, description);
            KeyStore.WritePublicKeyRing(publicKey, publicKeyFileName, armor, this._version, this._comment);

            return (new KeyPairInformation(publicKey, privateKey));
        }

        /// <summary>
        /// Revokes user-Id signature.
        /// </summary>
        /// <param name="keyStore">The key store to use.</param>
        /// <param name="keyId">The key id.</param>
        /// <param name="userId">The user id to revoke</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="reason">A value defining the reason: the value from <see cref="RevocationReasonCode"/>.</param>
        /// <param name="description">A string describing the details. For example: Key has been compromised, use a new one with ID: 0x002AD090 (alt. 2AD090). Key sent to bugtraq mailing list.</param>
        /// <returns>Return informations about the signed user id</returns>
        public KeyPairInformation RevokeUserIdSignature(KeyStore keyStore, long keyId, string userId, string privateKeyPassword, byte reason, string description)
        {
            PgpPublicKeyRing publicKey = keyStore.GetPublicKeyRingByKeyId(keyId);
            PgpSecretKeyRing privateKey = keyStore.GetSecretKeyRingByKeyId(keyId);

            publicKey = RevokeUserIdSignature(publicKey, privateKey, privateKeyPassword, userId, reason, description);

            keyStore.UpdatePublicKeyRing(publicKey);
            return (keyStore.GetKey(publicKey.GetPublicKey().KeyId));
        }

        /// <summary>
        /// Revokes user-Id signature.
        /// </summary>
        /// <param name="keyStore">The key store to use.</param>
        /// <param name="userId">The user id to revoke</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="reason">A value defining the reason: the value from <see cref="RevocationReasonCode"/>.</param>
        /// <param name="description">A string describing the details. For example: Key has been compromised, use a new one with ID: 0x002AD090 (alt. 2AD090). Key sent to bugtraq mailing list.</param>
        /// <returns>Return informations about the signed user id</returns>
        public KeyPairInformation RevokeUserIdSignature(KeyStore keyStore, string userId, string privateKeyPassword, byte reason, string description)
        {
            PgpPublicKeyRing publicKey = keyStore.GetPublicKeyRing(userId);
            PgpSecretKeyRing privateKey = keyStore.GetSecretKeyRingByUserId(userId);

            publicKey = RevokeUserIdSignature(publicKey, privateKey, privateKeyPassword, userId, reason, description);

            keyStore.UpdatePublicKeyRing(publicKey);
            return (keyStore.GetKey(publicKey.GetPublicKey().KeyId));
        }

        /// <summary>
        /// Revokes key with a designated revoker.
        /// </summary>
        /// <param name="publicKeyFileName">Name of the public key file.</param>
        /// <param name="revokerPrivateKeyFileName">Name of the private key file of the designated revoker.</param>
        /// <param name="revokerPassword">The revoker private key password.</param>
        /// <param name="reason">A value defining the reason: the value from <see cref="RevocationReasonCode"/>.</param>
        /// <param name="description">A string describing the details. For example: Key has been compromised, use a new one with ID: 0x002AD090 (alt. 2AD090). Key sent to bugtraq mailing list.</param>
        /// <returns>Return informations about the revoked key</returns>
        public KeyPairInformation RevokeKeyWithDesignatedRevoker(string publicKeyFileName, string revokerPrivateKeyFileName, string revokerPassword, byte reason, string description)
        {
            PgpPublicKeyRing publicKey = GetPublicKey(publicKeyFileName);
            bool armor = IsArmoredFile(publicKeyFileName);
            PgpSecretKeyRing revokerPrivateKey = GetSecretKey(revokerPrivateKeyFileName);

            publicKey = RevokeKeyWithDesignatedRevoker(publicKey, revokerPrivateKey, revokerPassword, reason, description);

            KeyStore.WritePublicKeyRing(publicKey, publicKeyFileName, armor, this._version, this._comment);
            return (new KeyPairInformation(publicKey));
        }

        /// <summary>
        /// Revokes key with a designated revoker.
        /// </summary>
        /// <param name="keyStore">The key store to use.</param>
        /// <param name="keyId">The key id.</param>
        /// <param name="revokerKeyId">The revoker key id.</param>
        /// <param name="revokerPassword">The revoker private key password.</param>
        /// <param name="reason">A value defining the reason: the value from <see cref="RevocationReasonCode"/>.</param>
        /// <param name="description">A string describing the details. For example: Key has been compromised, use a new one with ID: 0x002AD090 (alt. 2AD090). Key sent to bugtraq mailing list.</param>
        /// <returns>Return informations about the revoked key</returns>
        public KeyPairInformation RevokeKeyWithDesignatedRevoker(KeyStore keyStore, long keyId, long revokerKeyId, string revokerPassword, byte reason, string description)
        {
            PgpPublicKeyRing publicKey = keyStore.GetPublicKeyRingByKeyId(keyId);
            PgpSecretKeyRing revokerPrivateKey = keyStore.GetSecretKeyRingByKeyId(revokerKeyId);

            publicKey = RevokeKeyWithDesignatedRevoker(publicKey, revokerPrivateKey, revokerPassword, reason, description);

            keyStore.UpdatePublicKeyRing(publicKey);
            return (keyStore.GetKey(publicKey.GetPublicKey().KeyId));
        }

        /// <summary>
        /// Revokes key with a designated revoker.
        /// </summary>
        /// <param name="keyStore">The key store to use.</param>
        /// <param name="userId">The key user id.</param>
        /// <param name="revokerUserId">The revoker key user id.</param>
        /// <param name="revokerPassword">The revoker key private key password.</param>
        /// <param name="reason">A value defining the reason: the value from <see cref="RevocationReasonCode"/>.</param>
        /// <param name="description">A string describing the details. For example: Key has been compromised, use a new one with ID: 0x002AD090 (alt. 2AD090). Key sent to bugtraq mailing list.</param>
        /// <returns>Return informations about the revoked key</returns>
        public KeyPairInformation RevokeKeyWithDesignatedRevoker(KeyStore keyStore, string userId, string revokerUserId, string revokerPassword, byte reason, string description)
        {
            PgpPublicKeyRing publicKey = keyStore.GetPublicKeyRing(userId);
            PgpSecretKeyRing revokerPrivateKey = keyStore.GetSecretKeyRingByUserId(revokerUserId);

            publicKey = RevokeKeyWithDesignatedRevoker(publicKey, revokerPrivateKey, revokerPassword, reason, description);

            keyStore.UpdatePublicKeyRing(publicKey);
            return (keyStore.GetKey(publicKey.GetPublicKey().KeyId));
        }

        /// <summary>
        /// Returns the reason of revocation (revocation reason) in a Pgp key or subkey revoked by the other party. 
        /// </summary>
        /// <param name="keyStore">The key store to use.</param>
        /// <param name="keyId">The key id.</param>
        /// <returns>Return the revocation reason code</returns>
        public RevocationReasonCode GetRevocationReasonCode(KeyStore keyStore, long keyId)
        {
            PgpPublicKeyRing publicKeyRing = keyStore.GetPublicKeyRingByKeyId(keyId);

            return GetRevocationReasonCode(new MemoryStream(publicKeyRing.GetEncoded()));
        }

        /// <summary>
        /// Returns the reason of revocation (revocation reason) in a Pgp key or subkey revoked by the other party. 
        /// </summary>
        /// <param name="keyStore">The key store to use.</param>
        /// <param name="userId">The key user id.</param>
        /// <returns>Return the revocation reason code</returns>
        public RevocationReasonCode GetRevocationReasonCode(KeyStore keyStore, string userId)
        {
            PgpPublicKeyRing publicKeyRing = keyStore.GetPublicKeyRing(userId);
            return GetRevocationReasonCode(new MemoryStream(publicKeyRing.GetEncoded()));
        }


        /// <summary>
        /// Returns the reason of revocation (revocation reason) in a Pgp key or subkey revoked by the other party. 
        /// </summary>
        /// <param name="pgpFile">The pgp file containing the revoked key.</param>
        /// <returns>Return the revocation reason code</returns>
        public RevocationReasonCode GetRevocationReasonCode(string pgpFile)
        {
            using (Stream keyInStream = PgpConversionHelper.OpenKeySource(pgpFile, "pgpFile"))
                return GetRevocationReasonCode(keyInStream);
        }

        /// <summary>
        /// Returns the reason of revocation (revocation reason) in a Pgp key or subkey revoked by the other party. 
        /// </summary>
        /// <param name="keyFileStream">The key source stream.</param>
        /// <returns>Return the revocation reason code</returns>
        public RevocationReasonCode GetRevocationReasonCode(Stream keyFileStream)
        {
            IEnumerator signatures;
            MemoryStream keyDataInStream = new MemoryStream();
            PgpConversionHelper.CopyStream(keyFileStream, keyDataInStream);
            bool mightNotBePublicKey = false;
            String data;
            int signaturesCount;

            PgpSignature signature = null;

            #region Extracts revocation signature from CRT file
            data = PgpConversionHelper.DecodeUtf8(keyDataInStream.ToArray());
            if (data.IndexOf("REVOCATION SIGNATURE", StringComparison.OrdinalIgnoreCase) > -1 || data.IndexOf("BEGIN PGP SIGNATURE", StringComparison.OrdinalIgnoreCase) > -1)
            {
                data = data.Replace("-----BEGIN REVOCATION SIGNATURE-----", "-----BEGIN PGP PUBLIC KEY BLOCK-----");
                data = data.Replace("-----END REVOCATION SIGNATURE-----", "-----END PGP PUBLIC KEY BLOCK-----");

                Stream keyIn = PgpUtilities.GetDecoderStream(new MemoryStream(PgpConversionHelper.EncodeAscii(data)));

                PgpObjectFactory pgpFactory = new PgpObjectFactory(keyIn);
                object crtPart = null;

                while (signature == null && (crtPart = pgpFactory.NextPgpObject()) != null)
                {
                    if (crtPart is PgpSignatureList)
                    {
                        mightNotBePublicKey = false;
                        var signatureList = (PgpSignatureList)crtPart;
                        for (signaturesCount = 0; signaturesCount < signatureList.Count; signaturesCount++)
                        {
                            var signed = signatureList[signaturesCount];
                            if (signed.SignatureType == PgpSignature.KeyRevocation || signed.SignatureType == PgpSignature.SubkeyRevocation)
                            {
                                signature = signed;
                                break;
                            }
                        }
                    }
                }
            }
            #endregion

            if (signature == null)
            {
                // Reset the buffered data position
                keyDataInStream.Position = 0; 

                // check if (perhaps) the PublicKeyRing is present in the file instead of the revocation signature
                try
                {
                    PgpPublicKeyRing key = new PgpPublicKeyRing(PgpUtilities.GetDecoderStream(keyDataInStream));  
                    
                    foreach (PgpPublicKey publicKey in key.GetPublicKeys())
                    {
                        signatures = null;

                        if (publicKey.IsMasterKey)
                            signatures = publicKey.GetSignaturesOfType(PgpSignature.KeyRevocation).GetEnumerator();
                        else
                            signatures = publicKey.GetSignaturesOfType(PgpSignature.SubkeyRevocation).GetEnumerator();

                        if (signatures != null && signatures.MoveNext()) // key or sub-key has been revoked with revocation signatures
                        {
                            signature = (PgpSignature)signatures.Current;
                            break;
                        }
                        else
                            mightNotBePublicKey = false;
                    }
                }
                catch (WrongPublicKeyException)
                {
                    mightNotBePublicKey = true;
                }
                catch (IOException)
                {
                    mightNotBePublicKey = true;
                }

                if (mightNotBePublicKey)
                    throw new NonPGPDataException("The revocation signature was not found.");
            }

            if (signature == null)
                return RevocationReasonCode.Null;

            PgpSignatureSubpacketVector hashed = signature.GetHashedSubPackets();
            if (hashed != null)
            {
                SignatureSubpacket reasonPacket = hashed.GetSubpacket(SignatureSubpacketTag.RevocationReason);
                if (reasonPacket != null)
                {
                    return (RevocationReasonCode)Enum.Parse(typeof(RevocationReasonCode), reasonPacket.GetData()[0].ToString(), true);
                }
            }

            return RevocationReasonCode.Null;
        }

        /// <summary>
        /// Returns the description of revocation (revocation reason log message) in a Pgp key or subkey revoked by the other party. 
        /// </summary>
        /// <param name="keyStore">The key store to use.</param>
        /// <param name="keyId">The key id.</param>
        /// <returns>Return the revocation reason description</returns>
        public string GetRevocationReasonDescription(KeyStore keyStore, long keyId)
        {
            PgpPublicKeyRing publicKeyRing = keyStore.GetPublicKeyRingByKeyId(keyId);
            return GetRevocationReasonDescription(new MemoryStream(publicKeyRing.GetEncoded()));
        }

        /// <summary>
        /// Returns the description of revocation (revocation reason log message) in a Pgp key or subkey revoked by the other party. 
        /// </summary>
        /// <param name="keyStore">The key store to use.</param>
        /// <param name="userId">The key user id.</param>
        /// <returns>Return the revocation reason description</returns>
        public string GetRevocationReasonDescription(KeyStore keyStore, string userId)
        {
            PgpPublicKeyRing publicKeyRing = keyStore.GetPublicKeyRing(userId);
            return GetRevocationReasonDescription(new MemoryStream(publicKeyRing.GetEncoded()));
        }

        /// <summary>
        /// Returns the description of revocation (revocation reason log message) in a Pgp key or subkey revoked by the other party. 
        /// </summary>
        /// <param name="pgpFile">The file containing the revoked pgp key.</param>
        /// <returns>Return the revocation reason description</returns>
        public string GetRevocationReasonDescription(string pgpFile)
        {
            using (Stream keyInStream = PgpConversionHelper.OpenKeySource(pgpFile, "pgpFile"))
                return GetRevocationReasonDescription(keyInStream);
        }

        /// <summary>
        /// Returns the description of revocation (revocation reason log message) in a Pgp key or subkey revoked by the other party. 
        /// </summary>
        /// <param name="keyFileStream">The source stream containing the revoked pgp key.</param>
        /// <returns>Return the revocation reason description</returns>
        public string GetRevocationReasonDescription(Stream keyFileStream)
        {
            IEnumerator signatures;
            MemoryStream keyDataInStream = new MemoryStream();
            PgpConversionHelper.CopyStream(keyFileStream, keyDataInStream);
            bool mightNotBePublicKey = false;
            String data;
            int signaturesCount;

            PgpSignature signature = null;

            #region Extracts revocation signature from CRT file
            data = PgpConversionHelper.DecodeUtf8(keyDataInStream.ToArray());
            if (data.IndexOf("REVOCATION SIGNATURE", StringComparison.OrdinalIgnoreCase) > -1 || data.IndexOf("BEGIN PGP SIGNATURE", StringComparison.OrdinalIgnoreCase) > -1)
            {
                data = data.Replace("-----BEGIN REVOCATION SIGNATURE-----", "-----BEGIN PGP PUBLIC KEY BLOCK-----");
                data = data.Replace("-----END REVOCATION SIGNATURE-----", "-----END PGP PUBLIC KEY BLOCK-----");

                Stream keyIn = PgpUtilities.GetDecoderStream(new MemoryStream(PgpConversionHelper.EncodeAscii(data)));

                PgpObjectFactory pgpFactory = new PgpObjectFactory(keyIn);
                object crtPart = null;

                while (signature == null && (crtPart = pgpFactory.NextPgpObject()) != null)
                {
                    if (crtPart is PgpSignatureList)
                    {
                        mightNotBePublicKey = false;
                        var signatureList = (PgpSignatureList)crtPart;
                        for (signaturesCount = 0; signaturesCount < signatureList.Count; signaturesCount++)
                        {
                            var signed = signatureList[signaturesCount];
                            if (signed.SignatureType == PgpSignature.KeyRevocation || signed.SignatureType == PgpSignature.SubkeyRevocation)
                            {
                                signature = signed;
                                break;
                            }
                        }
                    }
                }
            }
            #endregion

            if (signature == null)
            {
                // Reset the buffered data position
                keyDataInStream.Position = 0; 

                // check if (perhaps) the PublicKeyRing is present in the file instead of the revocation signature
                try
                {
                    PgpPublicKeyRing key = new PgpPublicKeyRing(PgpUtilities.GetDecoderStream(keyDataInStream));
                    
                    foreach (PgpPublicKey publicKey in key.GetPublicKeys())
                    {
                        signatures = null;

                        if (publicKey.IsMasterKey)
                            signatures = publicKey.GetSignaturesOfType(PgpSignature.KeyRevocation).GetEnumerator();
                        else
                            signatures = publicKey.GetSignaturesOfType(PgpSignature.SubkeyRevocation).GetEnumerator();

                        if (signatures != null && signatures.MoveNext()) // key or sub-key has been revoked with revocation signatures
                        {
                            signature = (PgpSignature)signatures.Current;
                            break;
                        }
                        else
                            mightNotBePublicKey = false;
                    }
                }
                catch (WrongPublicKeyException)
                {
                    mightNotBePublicKey = true;
                }
                catch (IOException)
                {
                    mightNotBePublicKey = true;
                }

                if (mightNotBePublicKey)
                    throw new NonPGPDataException("The revocation signature was not found.");
            }

            if (signature == null)
                return String.Empty;

            PgpSignatureSubpacketVector hashed = signature.GetHashedSubPackets();
            if (hashed != null)
            {
                SignatureSubpacket reasonPacket = hashed.GetSubpacket(SignatureSubpacketTag.RevocationReason);
                if (reasonPacket != null)
                {
                    byte[] descriptionBytes = new byte[reasonPacket.GetData().Length - 1];

                    Array.Copy(reasonPacket.GetData(), 1, descriptionBytes, 0, reasonPacket.GetData().Length - 1);
                    return (Strings.FromUtf8ByteArray(descriptionBytes));
                }
            }

            return String.Empty;
        }

        #endregion

        #region PRIVATE_METHODS
        private RevocationReasonTag GetRevocationReasonFlag(byte reason)
        {
            switch (reason)
            {
                case REASON_NO_REASON:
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

        #region INFO_RETRIEVAL_METHODS

        private PgpPublicKeyRing GetPublicKey(String publicKeyFileName)
        {
            PgpPublicKeyRing publicKey = null;
            using (Stream keyInStream = File.OpenRead(publicKeyFileName))
            {
                PgpPublicKeyRingBundle publicKeyRings = PgpConversionHelper.ReadPublicKeys(keyInStream);
                foreach (PgpPublicKeyRing pgpPublicKey in publicKeyRings.GetKeyRings())
                {
                    publicKey = pgpPublicKey;
                    break;
                }
            }

            if (publicKey == null)
                throw new WrongPublicKeyException("Public key was not found.");

            return publicKey;
        }

        private bool IsArmoredFile(String publicKeyFileName)
        {
            using (Stream keyInStream = File.OpenRead(publicKeyFileName))
            {
                Stream decoderStream = PgpUtilities.GetDecoderStream(keyInStream);

                return (decoderStream is ArmoredInputStream);
            }
        }

        private PgpSecretKeyRing GetSecretKey(String privateKeyFileName)
        {
            PgpSecretKeyRing secretKey = null;
            using (Stream keyInStream = System.IO.File.OpenRead(privateKeyFileName))
            {
                PgpSecretKeyRingBundle secretKeyRings = PgpConversionHelper.ReadSecretKeys(keyInStream, String.Empty);
                foreach (PgpSecretKeyRing key in secretKeyRings.GetKeyRings())
                {
                    secretKey = key;
                    break;
                }
            }

            if (secretKey == null)
                throw new WrongPrivateKeyException("Secret key was not found.");

            return secretKey;
        }
        #endregion

        #region REVOKE_METHODS
        private PgpPublicKeyRing AssignDesignatedRevoker(PgpPublicKeyRing publicKey, PgpSecretKeyRing privateKey, string privateKeyPassword, PgpPublicKeyRing revokerPublicKey)
        {
            SubpacketBuilder subpacketGenerator = new SubpacketBuilder();
            subpacketGenerator.SetSignatureCreationTime(false, DateTime.UtcNow);
            subpacketGenerator.SetRevocable(false, false);
            subpacketGenerator.SetRevocationKey(false, revokerPublicKey.GetPublicKey().Algorithm, revokerPublicKey.GetPublicKey().GetFingerprint());

            SubpacketBuilder unhashedSubpacketGenerator = new SubpacketBuilder();
            unhashedSubpacketGenerator.SetIssuerKeyID(false, publicKey.GetPublicKey().KeyId);

            PgpSignatureGenerator publicKeySigGenerator = new PgpSignatureGenerator(privateKey.GetPublicKey().Algorithm, HashAlgorithmTag.Sha256);
            publicKeySigGenerator.InitSign(PgpSignature.DirectKey, PgpConversionHelper.ExtractPrivateKey(privateKey.GetSecretKey(), privateKeyPassword));

            publicKeySigGenerator.SetHashedSubpackets(subpacketGenerator.Generate());
            publicKeySigGenerator.SetUnhashedSubpackets(unhashedSubpacketGenerator.Generate());

            PgpSignature publicKeySig = publicKeySigGenerator.GenerateCertification(publicKey.GetPublicKey());
            PgpPublicKey updatedKey = PgpPublicKey.AddCertification(publicKey.GetPublicKey(), publicKeySig);

            publicKey = PgpPublicKeyRing.RemovePublicKey(publicKey, publicKey.GetPublicKey());
            publicKey = PgpPublicKeyRing.InsertPublicKey(publicKey, updatedKey);

            return publicKey;
        }

        private PgpPublicKeyRing RemoveDesignatedRevoker(PgpPublicKeyRing publicKey)
        {
            foreach (PgpPublicKey key in publicKey.GetPublicKeys())
            {
                foreach (PgpSignature sig in key.GetSignaturesOfType(PgpSignature.DirectKey))
                {
                    foreach (SignatureSubpacket packet in sig.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.RevocationKey))
                    {
                        PgpPublicKey emptyRevokerKey = PgpPublicKey.RemoveCertification(key, sig);
                        publicKey = PgpPublicKeyRing.RemovePublicKey(publicKey, key);
                        publicKey = PgpPublicKeyRing.InsertPublicKey(publicKey, emptyRevokerKey);
                    }
                }
            }

            return publicKey;
        }

        private PgpPublicKeyRing RemoveDesignatedRevoker(PgpPublicKeyRing publicKey, PgpPublicKeyRing revokerKey)
        {
            foreach (PgpPublicKey key in publicKey.GetPublicKeys())
            {
                foreach (PgpSignature sig in key.GetSignaturesOfType(PgpSignature.DirectKey))
                {
                    foreach (SignatureSubpacket packet in sig.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.RevocationKey))
                    {
                        byte[] destRevokerFingerprintBuffer = new byte[packet.GetData().Length - 2];
                        Array.Copy(packet.GetData(), 2, destRevokerFingerprintBuffer, 0, packet.GetData().Length - 2);

                        if (PgpConversionHelper.ArraysEqual<byte>(destRevokerFingerprintBuffer, revokerKey.GetPublicKey().GetFingerprint()))
                        {
                            PgpPublicKey emptyRevokerKey = PgpPublicKey.RemoveCertification(key, sig);
                            publicKey = PgpPublicKeyRing.RemovePublicKey(publicKey, key);
                            publicKey = PgpPublicKeyRing.InsertPublicKey(publicKey, emptyRevokerKey);
                            return publicKey;
                        }
                    }
                }
            }

            return publicKey;
        }

        private PgpPublicKeyRing RevokeKey(PgpPublicKeyRing publicKey, PgpPublicKey keyToRevoke, PgpSecretKeyRing privateKey, string privateKeyPassword, byte reason, string description)
        {
            SubpacketBuilder subpacketGenerator = new SubpacketBuilder();
            subpacketGenerator.SetSignatureCreationTime(false, DateTime.UtcNow);
            subpacketGenerator.SetRevocationReason(false, GetRevocationReasonFlag(reason), description);

            SubpacketBuilder unhashedSubpacketGenerator = new SubpacketBuilder();
            unhashedSubpacketGenerator.SetIssuerKeyID(false, privateKey.GetSecretKey().KeyId);

            PgpSignatureGenerator publicKeySigGenerator = new PgpSignatureGenerator(privateKey.GetPublicKey().Algorithm, HashAlgorithmTag.Sha256);

            if (keyToRevoke.IsMasterKey)
                publicKeySigGenerator.InitSign(PgpSignature.KeyRevocation, PgpConversionHelper.ExtractPrivateKey(privateKey.GetSecretKey(), privateKeyPassword));
            else
                publicKeySigGenerator.InitSign(PgpSignature.SubkeyRevocation, PgpConversionHelper.ExtractPrivateKey(privateKey.GetSecretKey(), privateKeyPassword));

            publicKeySigGenerator.SetHashedSubpackets(subpacketGenerator.Generate());
            publicKeySigGenerator.SetUnhashedSubpackets(unhashedSubpacketGenerator.Generate());
            
            PgpSignature publicKeySig = keyToRevoke.IsMasterKey
                ? publicKeySigGenerator.GenerateCertification(keyToRevoke)
                : publicKeySigGenerator.GenerateCertification(publicKey.GetPublicKey(), keyToRevoke);
            PgpPublicKey updatedKey = PgpPublicKey.AddCertification(keyToRevoke, publicKeySig);

            publicKey = PgpPublicKeyRing.RemovePublicKey(publicKey, updatedKey);

            publicKey = PgpPublicKeyRing.InsertPublicKey(publicKey, updatedKey);

            return publicKey;
        }

        private string CreateRevocationCertificateText(PgpSecretKeyRing privateKey, string privateKeyPassword, byte reason, string description)
        {

            SubpacketBuilder subpacketGenerator = new SubpacketBuilder();
            subpacketGenerator.SetSignatureCreationTime(false, DateTime.UtcNow);
            subpacketGenerator.SetRevocationReason(false, GetRevocationReasonFlag(reason), description);

            SubpacketBuilder unhashedSubpacketGenerator = new SubpacketBuilder();
            unhashedSubpacketGenerator.SetIssuerKeyID(false, privateKey.GetPublicKey().KeyId);

            PgpSignatureGenerator publicKeySigGenerator = new PgpSignatureGenerator(privateKey.GetPublicKey().Algorithm, HashAlgorithmTag.Sha256);
            publicKeySigGenerator.InitSign(PgpSignature.KeyRevocation, PgpConversionHelper.ExtractPrivateKey(privateKey.GetSecretKey(), privateKeyPassword));

            publicKeySigGenerator.SetHashedSubpackets(subpacketGenerator.Generate());
            publicKeySigGenerator.SetUnhashedSubpackets(unhashedSubpacketGenerator.Generate());

            PgpSignature publicKeySig = publicKeySigGenerator.GenerateCertification(privateKey.GetPublicKey());

            using (MemoryStream outputStream = new MemoryStream())
            {
                using (ArmoredOutputStream armoredStream = new ArmoredOutputStream(outputStream))
                {
                    WriteArmorHeaders(armoredStream);
                    publicKeySig.Encode(armoredStream);
                }

                String result = PgpConversionHelper.DecodeUtf8(outputStream.ToArray());
                result = result.Replace("-----BEGIN PGP PUBLIC KEY BLOCK-----", "-----BEGIN REVOCATION SIGNATURE-----");
                result = result.Replace("-----END PGP PUBLIC KEY BLOCK-----", "-----END REVOCATION SIGNATURE-----");

                return(result);
            }

        }

        private PgpPublicKeyRing ApplyRevocationCertificateOnKey(PgpPublicKeyRing publicKey, Stream revocationCertificate)
        {
            revocationCertificate = PgpUtilities.GetDecoderStream(revocationCertificate);
            PgpObjectFactory pgpFactory = new PgpObjectFactory(revocationCertificate);
            PgpSignature revocationSignature = null;
            bool keyFound = false;
            object crtPart = null;

            while ((crtPart = pgpFactory.NextPgpObject()) != null)
            {
                if (crtPart is PgpSignatureList)
                {
                    var signatureList = (PgpSignatureList)crtPart;
                    for (int signaturesCount = 0; signaturesCount < signatureList.Count; signaturesCount++)
                    {
                        revocationSignature = signatureList[signaturesCount];

                        if (revocationSignature.SignatureType == PgpSignature.KeyRevocation)
                        {
                            PgpSignatureSubpacketVector unhashed = revocationSignature.GetUnhashedSubPackets();
                            SignatureSubpacket issuerPacket = unhashed.GetSubpacket(SignatureSubpacketTag.IssuerKeyId);
                            if (issuerPacket != null)
                            {
                               var issuerKeyID = new IssuerKeyId(issuerPacket.IsCritical(), false, issuerPacket.GetData());
                               if (issuerKeyID.KeyId == publicKey.GetPublicKey().KeyId)
                                {
                                    keyFound = true;
                                    break;
                                }
                            }
                        }
                        else if (revocationSignature.SignatureType == PgpSignature.SubkeyRevocation)
                        {
                            PgpSignatureSubpacketVector unhashed = revocationSignature.GetUnhashedSubPackets();
                            SignatureSubpacket issuerPacket = unhashed.GetSubpacket(SignatureSubpacketTag.IssuerKeyId);
                            if (issuerPacket != null)
                            {
                                var issuerKeyID = new IssuerKeyId(issuerPacket.IsCritical(), false, issuerPacket.GetData());

                                if (issuerKeyID.KeyId == publicKey.GetPublicKey().KeyId)
                                {
                                    keyFound = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                if (keyFound)
                    break;
            }

            if (!keyFound)
            { 
                throw new PgpException("The revoked key (ID " + publicKey.GetPublicKey().KeyId.ToString("x8"));
            }
            
            PgpPublicKey keyToUpdate = publicKey.GetPublicKey();
            if (revocationSignature.SignatureType == PgpSignature.SubkeyRevocation)
                keyToUpdate = FindRevokedSubkey(publicKey, revocationSignature);

            PgpPublicKey updatedKey = PgpPublicKey.AddCertification(keyToUpdate, revocationSignature);

            publicKey = PgpPublicKeyRing.RemovePublicKey(publicKey, keyToUpdate);

            publicKey = PgpPublicKeyRing.InsertPublicKey(publicKey, updatedKey);

            return publicKey;
        }

        private PgpPublicKey FindRevokedSubkey(PgpPublicKeyRing publicKey, PgpSignature revocationSignature)
        {
            foreach (PgpPublicKey subkey in publicKey.GetPublicKeys())
            {
                if (subkey.IsMasterKey)
                    continue;

                revocationSignature.InitVerify(publicKey.GetPublicKey());
                if (revocationSignature.VerifyCertification(publicKey.GetPublicKey(), subkey))
                    return subkey;
            }

            throw new PgpException("The revoked subkey was not found.");
        }

        private PgpPublicKeyRing ApplyRevocationCertificateOnKeyInKeyring(KeyStore keyStore, Stream revocationCertificate)
        {
            revocationCertificate = PgpUtilities.GetDecoderStream(revocationCertificate);
            PgpObjectFactory pgpFactory = new PgpObjectFactory(revocationCertificate);
            PgpPublicKeyRing publicKey = null;
            PgpSignature revocationSignature = null;
            object crtPart = null;

            try
            {
                while ((crtPart = pgpFactory.NextPgpObject()) != null)
                {
                    if (crtPart is PgpSignatureList)
                    {
                        var signatureList = (PgpSignatureList)crtPart;
                        for (int signaturesCount = 0; signaturesCount < signatureList.Count; signaturesCount++)
                        {
                            revocationSignature = signatureList[signaturesCount];

                            if (revocationSignature.SignatureType == PgpSignature.KeyRevocation)
                            {
                                PgpSignatureSubpacketVector unhashed = revocationSignature.GetUnhashedSubPackets();
                                SignatureSubpacket issuerPacket = unhashed.GetSubpacket(SignatureSubpacketTag.IssuerKeyId);
                                if (issuerPacket != null)
                                {
                                   var issuerKeyID = new IssuerKeyId(issuerPacket.IsCritical(), false, issuerPacket.GetData());
                                   if (keyStore.ContainsKey(issuerKeyID.KeyId))
                                    {
                                        publicKey = keyStore.GetPublicKeyRingByKeyId(issuerKeyID.KeyId);
                                    }
                                }
                            }
                            else if (revocationSignature.SignatureType == PgpSignature.SubkeyRevocation)
                            {
                                PgpSignatureSubpacketVector unhashed = revocationSignature.GetUnhashedSubPackets();
                                SignatureSubpacket issuerPacket = unhashed.GetSubpacket(SignatureSubpacketTag.IssuerKeyId);
                                if (issuerPacket != null)
                                {
                                    var issuerKeyID = new IssuerKeyId(issuerPacket.IsCritical(), false, issuerPacket.GetData());

                                    if (keyStore.ContainsKey(issuerKeyID.KeyId))
                                    {
                                        publicKey = keyStore.GetPublicKeyRingByKeyId(issuerKeyID.KeyId);
                                    }
                                }
                            }

                            if (publicKey != null) //key has been found in the keyring
                                break;
                        }
                    }

                    if (publicKey != null)
                        break;
                }
            }
            catch (System.IO.IOException ex)
            {
                if (crtPart == null)
                {
                    throw new NonPGPDataException("The supplied stream doesn't contain PGP data.", ex);
                }
                else
                {
                    throw new PGPException(ex.Message, ex);
                }
            }

            if (publicKey == null)
                throw new WrongPublicKeyException("The designated revoker was not found in the keyring.");

            PgpPublicKey keyToUpdate = publicKey.GetPublicKey();
            if (revocationSignature.SignatureType == PgpSignature.SubkeyRevocation)
                keyToUpdate = FindRevokedSubkey(publicKey, revocationSignature);

            PgpPublicKey updatedKey = PgpPublicKey.AddCertification(keyToUpdate, revocationSignature);
            publicKey = PgpPublicKeyRing.RemovePublicKey(publicKey, keyToUpdate);
            publicKey = PgpPublicKeyRing.InsertPublicKey(publicKey, updatedKey);

            return publicKey;
        }

        private PgpPublicKeyRing RevokeUserIdSignature(PgpPublicKeyRing publicKey, PgpSecretKeyRing privateKey, string privateKeyPassword, string userId, byte reason, string description)
        {
            SubpacketBuilder subpacketGenerator = new SubpacketBuilder();
            subpacketGenerator.SetSignatureCreationTime(false, DateTime.UtcNow);
            subpacketGenerator.SetRevocationReason(false, GetRevocationReasonFlag(reason), description);

            SubpacketBuilder unhashedSubpacketGenerator = new SubpacketBuilder();
            unhashedSubpacketGenerator.SetIssuerKeyID(false, publicKey.GetPublicKey().KeyId);

            PgpSignatureGenerator publicKeySigGenerator = new PgpSignatureGenerator(publicKey.GetPublicKey().Algorithm, HashAlgorithmTag.Sha256);
            publicKeySigGenerator.InitSign(PgpSignature.CertificationRevocation, PgpConversionHelper.ExtractPrivateKey(privateKey.GetSecretKey(), privateKeyPassword));
            publicKeySigGenerator.SetHashedSubpackets(subpacketGenerator.Generate());
            publicKeySigGenerator.SetUnhashedSubpackets(unhashedSubpacketGenerator.Generate());

            PgpSignature publicKeySig = publicKeySigGenerator.GenerateCertification(userId, publicKey.GetPublicKey());
            PgpPublicKey updatedKey = PgpPublicKey.AddCertification(publicKey.GetPublicKey(), userId, publicKeySig);

            publicKey = PgpPublicKeyRing.RemovePublicKey(publicKey, updatedKey);

            publicKey = PgpPublicKeyRing.InsertPublicKey(publicKey, updatedKey);


            return publicKey;
        }

        private PgpPublicKeyRing RevokeKeyWithDesignatedRevoker(PgpPublicKeyRing publicKey, PgpSecretKeyRing revokerKey, string revokerPassword, byte reason, string description)
        {
            bool revokerFound = false;

            foreach (PgpSignature subpacketSignature in publicKey.GetPublicKey().GetSignaturesOfType(PgpSignature.DirectKey))
            {
                PgpSignatureSubpacketVector hashed = subpacketSignature.GetHashedSubPackets();
                SignatureSubpacket temp = hashed.GetSubpacket(SignatureSubpacketTag.RevocationKey);
                if (temp != null)
                {
                    RevocationKey revoker = (RevocationKey)temp;
                    revokerFound = PgpConversionHelper.ArraysEqual<byte>(revoker.GetFingerprint(), revokerKey.GetPublicKey().GetFingerprint());
                }

                if (revokerFound)
                    break;
            }

            if (!revokerFound)
            {
                throw new PGPException("The revoker key (" + PgpConversionHelper.DecodeUtf8Bytes(Hex.Encode(revokerKey.GetPublicKey().GetFingerprint())));
            }


            SubpacketBuilder subpacketGenerator = new SubpacketBuilder();
            subpacketGenerator.SetSignatureCreationTime(false, DateTime.UtcNow);
            subpacketGenerator.SetRevocationReason(false, GetRevocationReasonFlag(reason), description);
            SubpacketBuilder unhashedSubpacketGenerator = new SubpacketBuilder();
            unhashedSubpacketGenerator.SetIssuerKeyID(false, revokerKey.GetPublicKey().KeyId);

            PgpSignatureGenerator revokerSigGenerator = new PgpSignatureGenerator(revokerKey.GetPublicKey().Algorithm, HashAlgorithmTag.Sha256);
            revokerSigGenerator.InitSign(PgpSignature.KeyRevocation, PgpConversionHelper.ExtractPrivateKey(revokerKey.GetSecretKey(), revokerPassword)); 
 
            revokerSigGenerator.SetHashedSubpackets(subpacketGenerator.Generate());
            revokerSigGenerator.SetUnhashedSubpackets(unhashedSubpacketGenerator.Generate());

            PgpSignature revokeSig = revokerSigGenerator.GenerateCertification(publicKey.GetPublicKey());
            PgpPublicKey revokedKey = PgpPublicKey.AddCertification(publicKey.GetPublicKey(), revokeSig);

            publicKey = PgpPublicKeyRing.RemovePublicKey(publicKey, publicKey.GetPublicKey());

            publicKey = PgpPublicKeyRing.InsertPublicKey(publicKey, revokedKey);

            return publicKey;
        }
        #endregion


        internal void WriteArmorHeaders(Stream fOut)
        {
            if (fOut is ArmoredOutputStream)
            {   
                ((ArmoredOutputStream)fOut).SetHeader(ArmoredOutputStream.HeaderVersion, _version);
                if (!String.IsNullOrEmpty(_comment))
                    ((ArmoredOutputStream)fOut).SetHeader(ArmoredOutputStream.HeaderComment, _comment);
            }
        }
        #endregion
    }
}
