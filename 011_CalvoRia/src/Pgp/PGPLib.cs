using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Bcpg;
using CalvoRia.BC;
using CalvoRia.Pgp.Logging;
using CalvoRia.Pgp.Exceptions;

namespace CalvoRia.Pgp
{
    public partial class PGPLib
    {
        internal const int LEGACY_RSA_KEY = 3;
        /// <summary>
        /// 32 MB, written as 32 * 1024 * 1024.
        /// </summary>
        internal const int MAX_INMEMORY_FILE_SIZE = 32 * 1024 * 1024;

        public const string CONSOLE = "_CONSOLE";

        public event EventHandler<LogEventArgs> LogMessageEvent;

        /// <summary>
        /// ZIP and CAST5 are only preferred defaults. Encryption may pick another algorithm based
        /// on the receiver key unless OverrideKeyAlgorithmPreferences is set.
        /// </summary>
        private CompressionAlgorithm compression = CompressionAlgorithm.ZIP;
        private CypherAlgorithm cypher = CypherAlgorithm.CAST5;
        /// <summary>
        /// Starts at the enum's default value until Hash is assigned.
        /// </summary>
        private HashAlgorithm hash;
        private bool useExpiredKeys;
        private bool useRevokedKeys;
        private string asciiVersionHeader;
        private string asciiCommentHeader;
        private ContentDataType dataType;
        private bool pgp2Compatible;
        private bool overrideKeyAlgorithmPreferences;

        public PGPLib()
        {
            // The trial check runs before any field is used, so once the date has passed no PGPLib
            // instance can be created at all.
            ShowNagDialog();
            // Constructing an ArmoredOutputStream first makes sure the library's static version
            // text is ready, so the next line reads the default Version header from it. The
            // instance itself is discarded.
            ArmoredOutputStream dummy = new ArmoredOutputStream(new MemoryStream());
            asciiVersionHeader = (string)CalvoRia.UtilX.ReflectionUtils.GetPrivateStaticField(dummy, "Version");
        }

        public bool TrialVersion
        {
            // Always true in this build.
            get {return true;}
        }

        private static void ShowNagDialog()
        {
            // Any moment after midnight at the start of the cutoff day counts as expired, so every
            // constructor call from then on throws. The check uses local time, so a different
            // system clock moves the cutoff.
            if (   DateTime.Now.CompareTo(new DateTime(2017, 6, 6)) > 0 )
            {
                throw new Exception("Your evaluation period for CalvoRia OpenPGP Library for .NET has expired. You have to purchase a production copy if you want to continue using this product.");
            }
        }

        #region Settings Properties
        protected string defaultFileNameLabel = "data.file";

        private bool includeBaseFolder = true;
        private bool useAdkKeys = true;
        private bool keepLineEndings = true;

        /// <summary>
        /// The integrity protection used by the async encryption calls that take no such parameter.
        /// </summary>
        public bool IntegrityProtectArchives { get; set; }

        public bool UseADKs
        {
            get { return useAdkKeys; }
            set { this.useAdkKeys = value; }
        }

        public bool KeepLineEndingsIntact
        {
            get { return keepLineEndings; }
            set { this.keepLineEndings = value; }
        }

        /// <summary>
        /// This property is applicable for encryption. If the original data passed to the library is not a file (e.g. it is in memory stream or string) when it is encrypted the encrypted data packet is wrapped as a "file" with this name
        /// </summary>
        public string DefaultFileNameLabel
        {
            get { return defaultFileNameLabel; }
            set { defaultFileNameLabel = value; }
        }

        public int GetMasterKeysCount()
        {
            return masterKeysList.Count;
        }

        /**
         * Retrieves a master key
         * @param masterKeyIndex - 0 based index of the key to get returned should be lower than the number of master keys
         * @return KeyPairInformation object describing the selected master key or null if index is invalid
         */
        public KeyPairInformation GetMasterKey(int masterKeyIndex)
        {
            // Any index outside 0 to count-1 returns null, including every index when the list is
            // empty.
            if (masterKeyIndex < 0 || masterKeyIndex > GetMasterKeysCount() - 1)
            {
                return null;
            }
            return (KeyPairInformation)masterKeysList[masterKeyIndex];
        }

        /**
         * Adds a new master key.
         * 
         * @param publicKeyFileName - the public key which will be added
         * @return KeyPairInformation object describing the new master key
         */
        public KeyPairInformation AddMasterKey(String publicKeyFileName)
        {
            CheckEmptyParam(publicKeyFileName, "publicKeyFileName");
            // The argument may be a file path or the key text itself. The stream is closed here
            // even if reading the key fails.
            Stream publicKeysStream = BaseLib.ReadFileOrAsciiString(publicKeyFileName, "publicKeyFileName");
            try
            {
                return AddMasterKey(publicKeysStream);
            }
            finally
            {
                publicKeysStream.Close();
            }
        }

        /**
         * Adds a new master key.
         * 
         * @param keyStream - the public key which will be added
         * @return KeyPairInformation object describing the new master key
         */
        public KeyPairInformation AddMasterKey(Stream keyStream)
        {
            CheckEmptyParam(keyStream, "keyStream");

            // Only the key chosen for encryption is kept. It is rewrapped as a ring holding that
            // one key, so other keys in the input are dropped.
            PgpPublicKey key = ReadPublicKeyForEncryption(keyStream);

            KeyPairInformation returnValue = new KeyPairInformation(new PgpPublicKeyRing(key.GetEncoded()));
            masterKeysList.Add(returnValue);
            return returnValue;
        }

        public KeyPairInformation AddMasterKey(KeyPairInformation key)
        {
            // The given object is stored as is, with no null or duplicate check. The same key can
            // be added more than once.
            masterKeysList.Add(key);
            return key;
        }

        private IList masterKeysList = BaseLib.CreateArrayList();

        public bool DeleteMasterKey(int masterKeyIndex)
        {
            // An invalid index returns false and leaves the list unchanged. Removing an item
            // shifts later indices down by one.
            if (masterKeyIndex < 0 || masterKeyIndex > GetMasterKeysCount() - 1)
            {
                return false;
            }
            masterKeysList.RemoveAt(masterKeyIndex);

            return true;
        }

        public bool IncludeBaseFolder
        {
            get { return includeBaseFolder; }
            set { this.includeBaseFolder = value; }
        }

        /// <summary>
        /// By default the library uses the receiverPublicKey preferences when encrypting.
        /// This means that if some algorithm is not supported by the receiver it will NOT be used during the creation of the message. If no consensus could be established on some of the required features encryption will fail.
        /// If this setting is set to true library will ignore preferences and will force the usage of Hash, Cypher and Compression algorithm even if the other party does not list them as preferences
        /// </summary>
        public bool OverrideKeyAlgorithmPreferences
        {
            get { return overrideKeyAlgorithmPreferences; }
            set { this.overrideKeyAlgorithmPreferences = value; }
        }
        #endregion

        #region OpenPGP Message Headers
        /// <summary>
        /// Defines the Version header in the ASCII Armored encryption result.
        /// Set this property to null o an empty string to remove this header from the result.
        /// </summary>
        public string AsciiVersionHeader
        {
            // The getter always adds the prefix. With a null or empty value it returns just
            // "Version: ", even though the header is then left out of the output.
            get { return "Version: " + asciiVersionHeader; }
            set 
            {
                Debug("ASCII version header set to {0}", value);
                asciiVersionHeader = value;
            }
        }

        /// <summary>
        /// Defines the Comment header in the ASCII Armored encryption result.
        /// Set this property to null o an empty string to remove this header from the result.
        /// </summary>
        public string AsciiCommentHeader
        {
            // As with the version header, the getter adds "Comment: " even when no comment will be
            // written.
            get { return "Comment: " + asciiCommentHeader; }
            set 
            { 
                asciiCommentHeader = value; 
            }
        }
        internal void SetAsciiVersionHeader(Stream s)
        {
            // Non-armored streams carry no headers, so this method does nothing for them.
            if (s is ArmoredOutputStream)
            {
                ((ArmoredOutputStream)s).SetHeader("Version", asciiVersionHeader);

                // The Comment header is added only when it has text. An empty value leaves any
                // existing comment header in place.
                if (!String.IsNullOrEmpty(asciiCommentHeader))
                {
                    ((ArmoredOutputStream)s).SetHeader("Comment", asciiCommentHeader);
                }
            }
        }

        public ContentDataType ContentType
        {
            get { return dataType; }
            set 
            { 
                Debug("Content type set to {0}", value.ToString());
                dataType = value;
            }
        }

        public bool Pgp2Compatible
        {
            get 
            { 
                return pgp2Compatible; 
            }
            set 
            {
                Debug("PGP 2.x Compatibility is turned {0}", value ? "On" : "Off");
                pgp2Compatible = value;
            }
        }
        #endregion

        #region Algorithm Preferences

        /// <summary>
        /// This property defines the preferred Hash algorithm when signing
        /// </summary>
        public HashAlgorithm Hash
        {
            get 
            { 
                return hash; 
            }
            set 
            {
                Debug("Preferred hash set to {0}", value.ToString());
                hash = value;
            }
        }

        /// <summary>
        /// This property defines the preferred compression algorithm when encrypting data. 
        /// However if the receiver key does not support the selected algorithm the first one the receiver supports will be used. If the OverrideKeyAlgorithmPreferences is true the receiver key preferences will be ignored.
        /// </summary>
        public CompressionAlgorithm Compression
        {
            get {return compression;}
            set 
            {
                Debug("Preferred compression set to {0}", value.ToString());
                compression = value;
            }
        }

        /// <summary>
        /// This property defines the preferred cypher algorithm when encrypting data. 
        /// However if the receiver key does not support the selected algorithm the first one the receiver supports will be used. If the OverrideKeyAlgorithmPreferences is true the receiver key preferences will be ignored.
        /// </summary>
        public CypherAlgorithm Cypher
        {
            get {return cypher;}
            set 
            {
                Debug("Preferred cypher set to {0}", value.ToString());
                cypher = value;
            }
        }

        /// <summary>
        /// This property defines if encrypted keys being expired will be considered during encryption
        /// </summary>
        public bool UseExpiredKeys
        {
            get { return useExpiredKeys; }
            set { this.useExpiredKeys = value; }
        }

        /// <summary>
        /// This property defines if revoked keys will be used in the encryption operation
        /// </summary>
        public bool UseRevokedKeys
        {
            get { return useRevokedKeys; }
            set { this.useRevokedKeys = value; }
        }
        #endregion

        #region Signing

        public void ClearSignStream(Stream dataStream, Stream privateKeyStream, String privateKeyPassword,
                HashAlgorithm hashingAlgorithm, Stream outputStream)
        {
            CheckEmptyParam(dataStream, "dataStream");
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            CheckEmptyParam(outputStream, "outputStream");

            HashAlgorithmTag hashAlgorithmTag = BaseLib.ParseHashAlgorithm(hashingAlgorithm.ToString());
            // A negative tag means the hash name could not be mapped. Signing then falls back to
            // SHA-256 rather than failing.
            if (hashAlgorithmTag < 0)
            {
                hashAlgorithmTag = Org.BouncyCastle.Bcpg.HashAlgorithmTag.Sha256;
            }

            // The helper takes the current header fields when it is created, so a header change
            // after this point does not affect this signature.
            ClearSignedHelper clearSignHelper = new ClearSignedHelper(asciiVersionHeader, asciiCommentHeader);
            PgpSecretKey signingKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
            Debug("Clear text signing key {0}", KeyPairInformation.KeyIdToHex(signingKey.KeyId));
            Debug("Clear text signing with hash {0}", hashAlgorithmTag.ToString());
            clearSignHelper.sign(dataStream, signingKey, privateKeyPassword, hashAlgorithmTag, outputStream);
        }

        public void ClearSignStream(Stream dataStream, KeyStore keyStore, String privateKeyUserId, String privateKeyPassword,
                HashAlgorithm hashingAlgorithm, Stream outputStream)
        {
            CheckEmptyParam(dataStream, "dataStream");
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(outputStream, "outputStream");

            // The ring stream built from the key store is disposed once signing finishes. The
            // caller's data and output streams stay open.
            using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId))
            {
                ClearSignStream(dataStream, privateKeyStream, privateKeyPassword, hashingAlgorithm, outputStream);
            }
        }

        public void ClearSignStream(Stream dataStream, KeyStore keyStore, long privateKeyId, String privateKeyPassword,
                HashAlgorithm hashingAlgorithm, Stream outputStream)
        {
            CheckEmptyParam(dataStream, "dataStream");
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(outputStream, "outputStream");

            using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyId))
            {
                ClearSignStream(dataStream, privateKeyStream, privateKeyPassword, hashingAlgorithm, outputStream);
            }
        }

        public void ClearSignStreamV3(Stream dataStream, Stream privateKeyStream, String privateKeyPassword,
                HashAlgorithm hashingAlgorithm, Stream outputStream)
        {
            CheckEmptyParam(dataStream, "dataStream");
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            CheckEmptyParam(outputStream, "outputStream");

            HashAlgorithmTag hashAlgorithmTag = BaseLib.ParseHashAlgorithm(hashingAlgorithm.ToString());
            if (hashAlgorithmTag < 0)
            {
                hashAlgorithmTag = Org.BouncyCastle.Bcpg.HashAlgorithmTag.Sha256;
            }

            ClearSignedHelper clearSignHelper = new ClearSignedHelper(asciiVersionHeader, asciiCommentHeader);
            PgpSecretKey signingKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

            Debug("Clear text signing key {0}", KeyPairInformation.KeyIdToHex(signingKey.KeyId));
            Debug("Clear text signing (version 3, old style) with hash {0}", hashAlgorithmTag.ToString());

            clearSignHelper.signV3(dataStream, signingKey, privateKeyPassword, hashAlgorithmTag, outputStream);
        }

        public void ClearSignStreamV3(Stream dataStream, KeyStore keyStore, String privateKeyUserId, String privateKeyPassword,
                HashAlgorithm hashingAlgorithm, Stream outputStream)
        {
            CheckEmptyParam(dataStream, "dataStream");
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(outputStream, "outputStream");

            using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId))
            {
                ClearSignStreamV3(dataStream, privateKeyStream, privateKeyPassword, hashingAlgorithm, outputStream);
            }
        }

        public void ClearSignStreamV3(Stream dataStream, KeyStore keyStore, long privateKeyId, String privateKeyPassword,
                HashAlgorithm hashingAlgorithm, Stream outputStream)
        {
            CheckEmptyParam(dataStream, "dataStream");
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(outputStream, "outputStream");

            using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyId))
            {
                ClearSignStreamV3(dataStream, privateKeyStream, privateKeyPassword, hashingAlgorithm, outputStream);
            }
        }

        public String ClearSignString(string stringToSign, Stream privateKeyStream, String privateKeyPassword,
                 HashAlgorithm hashingAlgorithm)
        {
            CheckEmptyParam(stringToSign, "stringToSign");
            CheckEmptyParam(privateKeyStream, "privateKeyStream");

            PgpSecretKey pgpSecKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
            // Unlike ClearSignStream, this path has no fallback for a negative tag. The parsed
            // value goes to the helper exactly as returned.
            HashAlgorithmTag parsedHash = CalvoRia.BC.BaseLib.ParseHashAlgorithm(hashingAlgorithm.ToString());
            ClearSignedHelper clearSignHelper = new ClearSignedHelper(asciiVersionHeader, asciiCommentHeader);

            Debug("Clear text signing with key {0}", KeyPairInformation.KeyIdToHex(pgpSecKey.KeyId));
            Debug("Clear text signing with hash {0}", parsedHash.ToString());

            return clearSignHelper.sign(stringToSign, pgpSecKey, privateKeyPassword, parsedHash);
        }

        public String ClearSignString(string stringToSign, KeyStore keyStore, String privateKeyUserId, String privateKeyPassword,
                HashAlgorithm hashingAlgorithm)
        {
            CheckEmptyParam(stringToSign, "stringToSign");
            CheckEmptyParam(keyStore, "keyStore");

            using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId))
            {
                return ClearSignString(stringToSign, privateKeyStream, privateKeyPassword, hashingAlgorithm);
            }
        }

        public String ClearSignString(string stringToSign, KeyStore keyStore, long privateKeyId, String privateKeyPassword,
                HashAlgorithm hashingAlgorithm)
        {
            CheckEmptyParam(stringToSign, "stringToSign");
            CheckEmptyParam(keyStore, "keyStore");

            using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyId))
            {
                return ClearSignString(stringToSign, privateKeyStream, privateKeyPassword, hashingAlgorithm);
            }
        }

        public String ClearSignString(String stringToSign, String privateKeyFile, String privateKeyPassword,
                HashAlgorithm hashingAlgorithm)
        {
            CheckEmptyParam(stringToSign, "stringToSign");
            CheckEmptyParam(privateKeyFile, "privateKeyFile");

            // The argument is a file path or armored key text. The stream is closed whether
            // signing succeeds or throws.
            Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile");
            try
            {
                return ClearSignString(stringToSign, privateKeyStream, privateKeyPassword, hashingAlgorithm);
            }
            finally
            {
                privateKeyStream.Close();
            }
        }

        public String ClearSignStringV3(String stringToSign, String privateKeyFile, String privateKeyPassword,
                HashAlgorithm hashingAlgorithm)
        {
            CheckEmptyParam(stringToSign, "stringToSign");
            CheckEmptyParam(privateKeyFile, "privateKeyFile");

            Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile");
            try
            {
                return ClearSignStringV3(stringToSign, privateKeyStream, privateKeyPassword, hashingAlgorithm);
            }
            finally
            {
                privateKeyStream.Close();
            }
        }

        public String ClearSignStringV3(string stringToSign, Stream privateKeyStream, String privateKeyPassword,
                HashAlgorithm hashingAlgorithm)
        {
            CheckEmptyParam(stringToSign, "stringToSign");
            CheckEmptyParam(privateKeyStream, "privateKeyStream");

            PgpSecretKey pgpSecKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
            // As in ClearSignString, the parsed hash is passed on without the SHA-256 fallback
            // that the stream overloads apply.
            HashAlgorithmTag parsedHash = CalvoRia.BC.BaseLib.ParseHashAlgorithm(hashingAlgorithm.ToString());
            ClearSignedHelper clearSignHelper = new ClearSignedHelper(asciiVersionHeader, asciiCommentHeader);

            Debug("Clear text signing with key {0}", KeyPairInformation.KeyIdToHex(pgpSecKey.KeyId));
            Debug("Clear text signing (version 3, old style) with hash {0}", parsedHash.ToString());

            return clearSignHelper.signV3(stringToSign, pgpSecKey, privateKeyPassword, parsedHash);
        }

        public String ClearSignStringV3(string stringToSign, KeyStore keyStore, String privateKeyUserId, String privateKeyPassword,
                HashAlgorithm hashingAlgorithm)
        {
            CheckEmptyParam(stringToSign, "stringToSign");
            CheckEmptyParam(keyStore, "keyStore");

            using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId))
            {
                return ClearSignStringV3(stringToSign, privateKeyStream, privateKeyPassword, hashingAlgorithm);
            }
        }

        public String ClearSignStringV3(string stringToSign, KeyStore keyStore, long privateKeyId, String privateKeyPassword,
                HashAlgorithm hashingAlgorithm)
        {
            CheckEmptyParam(stringToSign, "stringToSign");
            CheckEmptyParam(keyStore, "keyStore");

            using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyId))
            {
                return ClearSignStringV3(stringToSign, privateKeyStream, privateKeyPassword, hashingAlgorithm);
            }
        }
        #endregion Signing

        #region Decryption
        /**
    	 * Verifies signed data and decrypts encrypted data
    	 * 
    	 * @encryptedStream - input stream containing the encrypted and or signed data
    	 * @privateKeyStream - The private key stream used for decryption
         * @privateKeyPassword - password of the private key
    	 * @senderPublicKeyStream - The public key stream used for verification
    	 * @outputStream - stream where the decrypted content is written
    	 * @return - Returns a SignatureCheckResult holding information about the result of the verification 
    	 */
        public SignatureCheckResult DecryptAndVerifyStream(Stream encryptedStream, Stream privateKeyStream, String privateKeyPassword, Stream senderPublicKeyStream, Stream outputStream)
        {
            CheckEmptyParam(encryptedStream, "encryptedStream");
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            CheckEmptyParam(senderPublicKeyStream, "senderPublicKeyStream");
            CheckEmptyParam(outputStream, "outputStream");


            // The decoder stream can come back armored or binary. Only the armored form can hold a
            // clear text signature, so only that form is checked for one before packet parsing
            // starts.
            Stream decoderStream = BaseLib.GetDecoderStream(encryptedStream);
            if (decoderStream is ArmoredInputStream)
            {
                ArmoredInputStream armoredStream = (ArmoredInputStream)decoderStream;

                if (armoredStream.IsClearText())
                {
                    Debug("Clear text signed data found");
                    ClearSignedHelper clearSignedHelper = new ClearSignedHelper();
                    // Clear text signed input is verified and returned at once, before the
                    // SignatureCheck is created. Only the sender key stream is used here, and the
                    // private key is never read.
                    return clearSignedHelper.verify(armoredStream, null, senderPublicKeyStream, outputStream);
                }
            }

            SignatureCheck result = new SignatureCheck();

            try
            {
                Org.BouncyCastle.Bcpg.OpenPgp.PgpObjectFactory pgpFactory = new Org.BouncyCastle.Bcpg.OpenPgp.PgpObjectFactory(decoderStream);
                Object pgpData = null;
                // Only the first read is wrapped, so a stream that is not PGP at all surfaces as
                // NonPGPDataException. Later read errors propagate as IOException.
                try
                {
                    pgpData = pgpFactory.NextPgpObject();
                }
                catch (IOException e)
                {
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
                }

                // At most one leading marker packet is skipped. A second marker in a row falls
                // through to the unknown-format error.
                if (pgpData is PgpMarker)
                {
                    Debug("Skipping marker packet.");
                    pgpData = pgpFactory.NextPgpObject();
                }

                //we expect encrypted data packet
                if (pgpData is PgpEncryptedDataList)
                {
                    PgpEncryptedDataList encryptedDataList = (PgpEncryptedDataList)pgpData;
                    // The true flag is passed through to the parser. ExtractSignedStream passes
                    // false to ParseCompressedData for the same position.
                    ParseEncryptedData(encryptedDataList, true, result, null, privateKeyStream, privateKeyPassword,
                            senderPublicKeyStream, outputStream);
                }
                //sometimes the compression is outside the encryption (it is possible :) )
                else if (pgpData is PgpCompressedData)
                {
                    PgpCompressedData compData = (PgpCompressedData)pgpData;
                    ParseCompressedData(compData, true, result, null, senderPublicKeyStream, outputStream);
                }
                //or the data may just be signed or plain encoded
                else if (pgpData is PgpOnePassSignatureList)
                {
                    PgpOnePassSignatureList sigList = (PgpOnePassSignatureList)pgpData;
                    ParseSignedData(sigList, pgpFactory, null, senderPublicKeyStream, outputStream, result);
                }
                //or the data may have V3 format signature
                else if (pgpData is PgpSignatureList)
                {
                    PgpSignatureList sigList = (PgpSignatureList)pgpData;
                    ParseSignedDataVersion3(sigList, pgpFactory, null, senderPublicKeyStream, outputStream, result);
                }
                else if (pgpData is PgpLiteralData)
                {
                    PgpLiteralData literalData = (PgpLiteralData)pgpData;
                    ParseLiteralData(literalData, outputStream);
                }
                else
                {
                    // A null first object, meaning empty input, also reaches this branch, and its
                    // message then ends in an empty name.
                    throw new NonPGPDataException("Unknown message format: " + pgpData);
                }

                // For every branch except clear text, result.result is whatever the parsers
                // stored. For literal-only data nothing sets it in this method.
                return result.result;
            }
            catch (PgpException pe)
            {
                throw BaseLib.newPGPException(pe);
            }
        }

        /**
         * Verifies signed data and decrypts encrypted data using the keys of a KeyStore
         * 
         * @encryptedStream - input stream containing the encrypted and or signed data
         * @keyStore - the KeyStore holding the decryption and verification keys
         * @privateKeyPassword - password of the private key
         * @outputStream - stream where the decrypted content is written
         * @return - Returns a SignatureCheckResult holding information about the result of the verification 
         */
        public SignatureCheckResult DecryptAndVerifyStream(Stream encryptedStream, KeyStore keyStore, String privateKeyPassword, Stream outputStream)
        {
            CheckEmptyParam(encryptedStream, "encryptedStream");
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(outputStream, "outputStream");

            Stream decoderStream = BaseLib.GetDecoderStream(encryptedStream);
            if (decoderStream is ArmoredInputStream)
            {
                ArmoredInputStream armoredStream = (ArmoredInputStream)decoderStream;

                if (armoredStream.IsClearText())
                {
                    Debug("Clear text signed data found");
                    ClearSignedHelper clearSignedHelper = new ClearSignedHelper();
                    // With a KeyStore, the verifier receives the store and no separate public key
                    // stream.
                    return clearSignedHelper.verify(armoredStream, keyStore, null, outputStream);
                }
            }

            SignatureCheck result = new SignatureCheck();

            try
            {
                Org.BouncyCastle.Bcpg.OpenPgp.PgpObjectFactory pgpFactory = new Org.BouncyCastle.Bcpg.OpenPgp.PgpObjectFactory(decoderStream);
                Object pgpData = null;
                try
                {
                    pgpData = pgpFactory.NextPgpObject();
                }
                catch (IOException e)
                {
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
                }

                if (pgpData is PgpMarker)
                {
                    Debug("Skipping marker packet.");
                    pgpData = pgpFactory.NextPgpObject();
                }

                //we expect encrypted data packet
                if (pgpData is PgpEncryptedDataList)
                {
                    PgpEncryptedDataList encryptedDataList = (PgpEncryptedDataList)pgpData;
                    // The key store supplies both the decryption key and the verification key, so
                    // both stream arguments are null.
                    ParseEncryptedData(encryptedDataList, true, result, keyStore, null, privateKeyPassword,
                            null, outputStream);
                }
                //sometimes the compression is outside the encryption (it is possible :) )
                else if (pgpData is PgpCompressedData)
                {
                    PgpCompressedData compData = (PgpCompressedData)pgpData;
                    ParseCompressedData(compData, true, result, keyStore, null, outputStream);
                }
                //or the data may just be signed or plain encoded
                else if (pgpData is PgpOnePassSignatureList)
                {
                    PgpOnePassSignatureList sigList = (PgpOnePassSignatureList)pgpData;
                    ParseSignedData(sigList, pgpFactory, keyStore, null, outputStream, result);
                }
                //or the data may have V3 format signature
                else if (pgpData is PgpSignatureList)
                {
                    PgpSignatureList sigList = (PgpSignatureList)pgpData;
                    ParseSignedDataVersion3(sigList, pgpFactory, keyStore, null, outputStream, result);
                }
                else if (pgpData is PgpLiteralData)
                {
                    PgpLiteralData literalData = (PgpLiteralData)pgpData;
                    ParseLiteralData(literalData, outputStream);
                }
                else
                {
                    Debug("Unknown message format: " + pgpData);
                    throw new NonPGPDataException("Unknown message format: " + pgpData);
                }

                return result.result;
            }
            catch (SignatureException e)
            {
                Debug("SignatureException " + e);
                throw;
            }
            catch (PgpException pe)
            {
                Debug("PGPException " + pe);
                throw BaseLib.newPGPException(pe);
            }
        }

        /**
        * Verifies signed data and decrypts an encrypted string
        * 
        * @param inputString - contains the encrypted and or signed data
        * @param privateKeyStream - the private key stream used for decryption
        * @param privateKeyPassword - password of the private key
        * @param publicKeyStream - the public key stream used for verification
        * @param outputString - contains the result decrypted String
        * @return - Returns a SignatureCheckResult holding information about the result of the verification 
        */
        public SignatureCheckResult DecryptAndVerifyString(String inputString, Stream privateKeyStream, String privateKeyPassword, Stream publicKeyStream, out String outputString)
        {
            CheckEmptyParam(inputString, "inputString");
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            CheckEmptyParam(publicKeyStream, "publicKeyStream");

            // The out parameter is assigned first, so it holds an empty string if decryption
            // throws.
            outputString = string.Empty;

            using (Stream inputStream = CalvoRia.BC.BaseLib.ReadFileOrAsciiString(inputString, "inputString"))
            {
                // The initial 1 MB capacity only presizes the buffer. The stream still grows for
                // larger output.
                using (MemoryStream outputStream = new MemoryStream(BaseLib.DEFAULT_BUFFER_SIZE))
                {
                    SignatureCheckResult result = DecryptAndVerifyStream(inputStream, privateKeyStream, privateKeyPassword, publicKeyStream, outputStream);
                    // The decrypted bytes are always decoded as UTF-8, whatever encoding the
                    // sender used.
                    outputString = CalvoRia.BC.BaseLib.UTF8GetString(outputStream.ToArray());
                    return result;
                }
            }
        }

        /// <summary>
        /// Verifies signed data and decrypts an encrypted string using the keys of a KeyStore
        /// </summary>
        /// <param name="inputString">the encrypted and or signed String</param>
        /// <param name="keyStore">the KeyStore holding the decryption and verification keys</param>
        /// <param name="privateKeyPassword">receiver's PrivateKey passphrase</param>
        /// <param name="outputString">the result decrypted String</param>
        /// <returns>
        ///         Returns a SignatureCheckResult holding information about the result of the verification
        /// </returns>
        public SignatureCheckResult DecryptAndVerifyString(String inputString, KeyStore keyStore, String privateKeyPassword, out String outputString)
        {
            CheckEmptyParam(inputString, "inputString");
            CheckEmptyParam(keyStore, "keyStore");

            // As in the stream-key overload, the output is empty if decryption throws.
            outputString = string.Empty;

            using (Stream inputStream = CalvoRia.BC.BaseLib.ReadFileOrAsciiString(inputString, "inputString"))
            {
                using (MemoryStream outputStream = new MemoryStream(BaseLib.DEFAULT_BUFFER_SIZE))
                {
                    SignatureCheckResult result = DecryptAndVerifyStream(inputStream, keyStore, privateKeyPassword, outputStream);
                    outputString = CalvoRia.BC.BaseLib.UTF8GetString(outputStream.ToArray());
                    return result;
                }
            }
        }
        #endregion

        #region Extraction
        /// <summary>
        /// Copies the content of a signed or clear text signed stream to an output stream without verifying the signature.
        /// </summary>
        /// <param name="signedStream">the signed stream</param>
        /// <param name="outputStream">the stream where the content is written</param>
        /// <returns>the file name stored in the signed data, or an empty string for clear text signed data</returns>
        public String ExtractSignedStream(Stream signedStream, Stream outputStream)
        {
            CheckEmptyParam(signedStream, "signedStream");

            String result = string.Empty;
            try
            {
                // Disposing decoderStream at the end of the using block may also close the
                // caller's signedStream when both are the same object. The other decrypt methods
                // do not dispose it.
                using (Stream decoderStream = BaseLib.GetDecoderStream(signedStream))
                {
                    if (decoderStream is ArmoredInputStream)
                    {
                        ArmoredInputStream armoredStream = (ArmoredInputStream)decoderStream;

                        if (armoredStream.IsClearText())
                        {
                            Debug("Clear text signed data found");
                            ClearSignedHelper clearSignedHelper = new ClearSignedHelper();
                            clearSignedHelper.simpleExtract(armoredStream, outputStream);
                            // Clear text signed data carries no file name, so an empty string is
                            // returned after the text is copied without verification.
                            return string.Empty;
                        }
                    }

                    Org.BouncyCastle.Bcpg.OpenPgp.PgpObjectFactory pgpFactory = new Org.BouncyCastle.Bcpg.OpenPgp.PgpObjectFactory(decoderStream);
                    Object pgpData = null;
                    try
                    {
                        pgpData = pgpFactory.NextPgpObject();
                    }
                    catch (IOException e)
                    {
                        throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
                    }

                    if (pgpData is PgpMarker)
                    {
                        pgpData = pgpFactory.NextPgpObject();
                        Debug("Skipping marker packet.");
                    }

                    // A result object is needed by the parsers' signatures, but nothing here reads
                    // it, since extraction does not report verification.
                    SignatureCheck internalResult = new SignatureCheck();
                    //encrypted data not expected to be here
                    if (pgpData is PgpEncryptedDataList)
                    {
                        // Extraction never decrypts. Encrypted input is rejected with its own
                        // exception type so callers can tell it apart from non-PGP data.
                        throw new FileIsEncryptedException("Signed or clear text data expected but encrypted data found");
                    }
                    //sometimes the compression is outside the encryption (it is possible :) )
                    else if (pgpData is PgpCompressedData)
                    {
                        PgpCompressedData compData = (PgpCompressedData)pgpData;
                        // Both key arguments are null, so no key lookup takes place and the
                        // signature is not verified; only the content is copied out.
                        result = ParseCompressedData(compData, false, internalResult, null, null, outputStream);
                    }
                    //or the data may just be signed or plain encoded
                    else if (pgpData is PgpOnePassSignatureList)
                    {
                        PgpOnePassSignatureList sigList = (PgpOnePassSignatureList)pgpData;
                        result = ParseSignedData(sigList, pgpFactory, null, null, outputStream, internalResult);
                    }
                    //or the data may have V3 format signature
                    else if (pgpData is PgpSignatureList)
                    {
                        PgpSignatureList sigList = (PgpSignatureList)pgpData;
                        result = ParseSignedDataVersion3(sigList, pgpFactory, null, null, outputStream, internalResult);
                    }
                    else if (pgpData is PgpLiteralData)
                    {
                        PgpLiteralData literalData = (PgpLiteralData)pgpData;
                        result = ParseLiteralData(literalData, outputStream);
                    }
                    else
                    {
                        // Empty input yields a null first object. This branch gives it the same
                        // message as a failed read instead of an unknown-format message.
                        if (pgpData == null)
                        {
                            throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
                        }
                        else
                        {
                            throw new NonPGPDataException("Unknown message format: " + pgpData);
                        }
                    }
                }
            }
            catch (PgpException pe)
            {
                Debug("PGPException " + pe);
                throw BaseLib.newPGPException(pe);
            }
            return result;
        }

        /// <summary>
        /// Extracts the content of a signed or clear text signed string without verifying the signature
        /// </summary>
        /// <param name="signedString">the signed string</param>
        /// <returns>the extracted content</returns>
        public String ExtractSignedString(String signedString)
        {
            // ExtractSignedString has no empty-parameter check. Null or empty input is handled
            // only by ReadFileOrAsciiString.
            using (Stream inputStream = CalvoRia.BC.BaseLib.ReadFileOrAsciiString(signedString, "signedString"))
            {
                using (MemoryStream outputStream = new MemoryStream(BaseLib.DEFAULT_BUFFER_SIZE))
                {
                    ExtractSignedStream(inputStream, outputStream);
                    // The file name returned by extraction is dropped here, and only the content
                    // is returned, decoded as UTF-8.
                    return CalvoRia.BC.BaseLib.UTF8GetString(outputStream.ToArray());
                }
            }
        }
        #endregion Extraction

        #region Byte Processing
        /// <summary>
        /// Bytes based method for decryption
        /// </summary>
        /// <param name="encryptedBytes">the encrypted bytes.</param>
        /// <param name="privateKeyBytes">PGP PrivateKey ring bytes of the message receiver</param>
        /// <param name="privateKeyPassword">the private key passphrase</param>
        /// <param name="outputBytes">the decrypted bytes</param>
        /// <returns>the file name stored in the encrypted data</returns>
        public String DecryptBytes(byte[] encryptedBytes, byte[] privateKeyBytes, String privateKeyPassword, out byte[] outputBytes)
        {
            CheckEmptyParam(encryptedBytes, "encryptedBytes");
            CheckEmptyParam(privateKeyBytes, "privateKeyBytes");

            using (Stream inputStream = new MemoryStream(encryptedBytes))
            {
                using (MemoryStream outputStream = new MemoryStream(BaseLib.DEFAULT_BUFFER_SIZE))
                {
                    // The key bytes are wrapped in their own stream and disposed after decryption;
                    // the caller's arrays are never modified.
                    using (Stream privateKeyStream = new MemoryStream(privateKeyBytes))
                    {
                        String name = DecryptStream(inputStream, privateKeyStream, privateKeyPassword, outputStream);
                        // outputBytes is assigned only on success. If DecryptStream throws, the
                        // exception leaves the method before the out parameter is set.
                        outputBytes = outputStream.ToArray();
                        return name;
                    }
                }
            }
        }
        #endregion
    }
}
