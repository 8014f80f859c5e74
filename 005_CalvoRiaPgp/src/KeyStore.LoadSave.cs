using System;
using System.Collections;
using System.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using CalvoRia.Pgp.Exceptions;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Abstraction over PGP KeyStore.
    /// </summary>
    public partial class KeyStore {

        /// <summary>
        /// Exports a private (or public if a private key does not exist) keyRing block in the keyStore for 
        /// the target user, identified by a unique userID (typically an email address)
        /// </summary>
        /// <remarks>
        /// <para>
        /// This method will attempt to find a keyRing block (which may include private-public keypair or just public key) 
        /// wit the target userID in the entire collection. The first found is exported. In most
        /// cases userIDs are generated with email addresses and their unicity in the public space is guaranteed by the
        /// masterserver. You can manually control the keystore to make sure the unicity goes in the local keystore as well.
        /// </para>
        /// </remarks>
        /// <exception cref="System.ArgumentNullException">If outStream or userId param is null</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPublicKeyException">If the Keystore doesn't contain such public key</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPrivateKeyException">If the Keystore doesn't contain such private key</exception>
        /// <param name="outStream">Out stream</param>
        /// <param name="userId">userID which will be used to export the keyring block (a pair private-public or just public if the private does not exist in the local keystore)</param>
        /// <param name="asciiArmored">true if the data is to be armored</param>
        public virtual void ExportKeyRing(Stream outStream, String userId, bool asciiArmored)
        {
            try
            {
                // The secret ring is tried first; only a WrongPrivateKeyException falls through to
                // the public export.
                PgpSecretKeyRing ring = FindSecretKeyRing(userId);

                if (asciiArmored)
                {
                    // Disposing the armored stream writes the footer; the caller's stream remains
                    // the target of both rings.
                    using (Stream output = new ArmoredOutputStream(outStream))
                    {
                        SetAsciiHeaders(output);
                        ring.Encode(output);
                    }
                }
                else
                {
                    ring.Encode(outStream);
                }
            }
            catch (WrongPrivateKeyException)
            {
                // Ignore this exception and try to export the public key
            }

            // This runs after a secret ring was written as well, so with a private key present
            // both rings go to the stream, one after the other.
            PgpPublicKeyRing pubRing = FindPublicKeyRing(userId);

            if (asciiArmored)
            {
                using (Stream output = new ArmoredOutputStream(outStream))
                {
                    SetAsciiHeaders(output);
                    pubRing.Encode(output);
                }
            }
            else
            {
                pubRing.Encode(outStream);
            }
        }

        /// <summary>
        /// Exports a private (or public if a private key does not exist) keyRing block in the keyStore for 
        /// the target user, identified by a unique userID (typically an email address)
        /// </summary>
        /// <remarks>
        /// <para>
        /// This method will attempt to find a keyRing block (which may include private-public keypair or just public key) 
        /// wit the target userID in the entire collection. The first found is exported. In most
        /// cases userIDs are generated with email addresses and their unicity in the public space is guaranteed by the
        /// masterserver. You can manually control the keystore to make sure the unicity goes in the local keystore as well.
        /// </para>
        /// </remarks>
        /// <exception cref="System.ArgumentNullException">If outStream or userId param is null</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPublicKeyException">If the Keystore doesn't contain such public key</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPrivateKeyException">If the Keystore doesn't contain such private key</exception>
        /// <param name="userId">userID which will be used to export the keyring block (a pair private-public or just public if the private does not exist in the local keystore)</param>
        public string ExportPrivateKeyAsString(String userId)
        {
            // The armored stream must be disposed before reading the buffer, otherwise the footer
            // is missing from the string.
            using (MemoryStream outStream = new MemoryStream()) {

                PgpSecretKeyRing ring = FindSecretKeyRing(userId);

                using (Stream output = new ArmoredOutputStream(outStream)) {
                    SetAsciiHeaders(output);
                    ring.Encode(output);
                }

                return PgpHelper.GetString(outStream);
            }
        }

        /// <summary>
        /// Exports a private (or public if a private key does not exist) keyRing block in the keyStore for 
        /// the target user, identified by the keyID (typically an email address)
        /// </summary>
        /// <remarks>
        /// <para>
        /// This method will attempt to find a keyRing block (which may include private-public keypair or just public key) 
        /// wit the target userID in the entire collection. The first found is exported. 
        /// </para>
        /// </remarks>
        /// <exception cref="System.ArgumentNullException">If outStream or userId param is null</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPrivateKeyException">If the Keystore doesn't contain such private key</exception>
        /// <param name="keyId">keyID which will be used to export the keyring block (a pair private-public or just public if the private does not exist in the local keystore)</param>
        public string ExportPrivateKeyAsString(Int64 keyId) {
            using (MemoryStream outStream = new MemoryStream()) {
                PgpSecretKeyRing ring = GetSecretKeyRingById(keyId);

                using (Stream output = new ArmoredOutputStream(outStream)) {
                    SetAsciiHeaders(output);
                    ring.Encode(output);
                }

                return PgpHelper.GetString(outStream);
            }
        }

        /// <summary>
        /// Exports a private (or public if a private key does not exist) keyRing block in the keyStore for 
        /// the target user, identified by a unique userID (typically an email address)
        /// </summary>
        /// <remarks>
        /// <para>
        /// This method will attempt to find a keyRing block (which may include private-public keypair or just public key) 
        /// wit the target userID in the entire collection. The first found is exported. In most
        /// cases userIDs are generated with email addresses and their unicity in the public space is guaranteed by the
        /// masterserver. You can manually control the keystore to make sure the unicity goes in the local keystore as well.
        /// </para>
        /// </remarks>
        /// <exception cref="System.ArgumentNullException">If outStream or userId param is null</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPublicKeyException">If the Keystore doesn't contain such public key</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPrivateKeyException">If the Keystore doesn't contain such private key</exception>
        /// <param name="userId">userID which will be used to export the keyring block (a pair private-public or just public if the private does not exist in the local keystore)</param>
        public byte[] ExportPrivateKeyBytes(String userId) {
            PgpSecretKeyRing ring = FindSecretKeyRing(userId);
            return ring.GetEncoded();
        }

        /// <summary>
        /// Exports a private (or public if a private key does not exist) keyRing block in the keyStore for 
        /// the target user, identified by the keyID (typically an email address)
        /// </summary>
        /// <remarks>
        /// <para>
        /// This method will attempt to find a keyRing block (which may include private-public keypair or just public key) 
        /// wit the target userID in the entire collection. The first found is exported. 
        /// </para>
        /// </remarks>
        /// <exception cref="System.ArgumentNullException">If outStream or userId param is null</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPrivateKeyException">If the Keystore doesn't contain such private key</exception>
        /// <param name="keyId">keyID which will be used to export the keyring block (a pair private-public or just public if the private does not exist in the local keystore)</param>
        public byte[] ExportPrivateKeyBytes(Int64 keyId) {
            PgpSecretKeyRing ring = GetSecretKeyRingById(keyId);
            return ring.GetEncoded();
        }

        /// <summary>
        /// Exports a private (or public if a private key does not exist) keyRing block in the keyStore for 
        /// the target user, identified by a unique userID (typically an email address)
        /// </summary>
        /// <remarks>
        /// <para>
        /// This method will attempt to find a keyRing block (which may include private-public keypair or just public key) 
        /// wit the target userID in the entire collection. The first found is exported. In most
        /// cases userIDs are generated with email addresses and their unicity in the public space is guaranteed by the
        /// masterserver. You can manually control the keystore to make sure the unicity goes in the local keystore as well.
        /// </para>
        /// </remarks>
        /// <exception cref="System.ArgumentNullException">If outStream or userId param is null</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPublicKeyException">If the Keystore doesn't contain such public key</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPrivateKeyException">If the Keystore doesn't contain such private key</exception>
        /// <param name="userId">userID which will be used to export the keyring block (a pair private-public or just public if the private does not exist in the local keystore)</param>
        public Stream ExportPrivateKeyStream(string userId) {
            PgpSecretKeyRing ring = FindSecretKeyRing(userId);
            return new MemoryStream(ring.GetEncoded());
        }

        /// <summary>
        /// Exports a private (or public if a private key does not exist) keyRing block in the keyStore for 
        /// the target user, identified by the keyID (typically an email address)
        /// </summary>
        /// <remarks>
        /// <para>
        /// This method will attempt to find a keyRing block (which may include private-public keypair or just public key) 
        /// wit the target userID in the entire collection. The first found is exported. 
        /// </para>
        /// </remarks>
        /// <exception cref="System.ArgumentNullException">If outStream or userId param is null</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPrivateKeyException">If the Keystore doesn't contain such private key</exception>
        /// <param name="keyId">keyID which will be used to export the keyring block (a pair private-public or just public if the private does not exist in the local keystore)</param>
        public Stream ExportPrivateKeyStream(Int64 keyId) {
            PgpSecretKeyRing ring = GetSecretKeyRingById(keyId);
            return new MemoryStream(ring.GetEncoded());
        }


        /// <summary>
        /// Checks whether the keystore contains any key for a target user ID
        /// </summary>
        /// <param name="userId">userID which will be used to export the keyring block (a pair private-public or just public if the private does not exist in the local keystore)</param>
        /// <returns>A boolean indicating whether the key was found in the keyStore</returns>
        public bool ContainsKey(String userId) {

            // contains public key ?
            ICollection publicKeyRings = FindPublicKeyRings(userId);
            if (publicKeyRings.Count > 0) {
                return true;
            }

            ICollection secretKeyRings = FindSecretKeyRings(userId);
            if (secretKeyRings.Count > 0) {
                return true;
            }

            // A hex key ID such as "0x1234ABCD" is also accepted, matched against the index of hex
            // IDs after normalizing.
            if (keyIdHexPattern.IsMatch(userId)) {
                String hexId = NormalizeHexId(userId);
                return hexKeyIds.Contains(hexId);
            }
            else {
                return false;
            }
        }

        /// <summary>
        /// Returns information for the first public ring matching the user ID, or null when none
        /// matches.
        /// </summary>
        public KeyPairInformation GetKey(String userId) {

            KeyPairInformation keyInformation = null;

            foreach (PgpPublicKeyRing publicKeyRing in FindPublicKeyRings(userId)) {
                // Only the first match is used; the break ends the loop after it.
                keyInformation = (KeyPairInformation)keyPairInfos[publicKeyRing.GetPublicKey().KeyId];
                break;
            }

            if (keyInformation != null) {
                // The shared store headers are copied onto the returned object each time, so it
                // reflects current header settings.
                keyInformation.AsciiVersionHeader = defaultComment;
                keyInformation.AsciiCommentHeader = commentHeader;
            }

            return keyInformation;
        }

        /// <summary>
        /// Looks up by master key ID first, then by any key in the public bundle, mapping a subkey
        /// to its ring's master entry.
        /// </summary>
        public KeyPairInformation GetKey(Int64 keyId) {
            KeyPairInformation keyInformation = null;

            if (keyPairInfos[keyId] != null) {
                keyInformation = (KeyPairInformation)keyPairInfos[keyId];
                keyInformation.AsciiVersionHeader = defaultComment;
                keyInformation.AsciiCommentHeader = commentHeader;
            }
            else {
                PgpPublicKeyRing publicKey = PublicKeyBundle.GetPublicKeyRing(keyId);

                if (publicKey == null) {
                    return null;
                }

                keyInformation = (KeyPairInformation)keyPairInfos[publicKey.GetPublicKey().KeyId];
                keyInformation.AsciiVersionHeader = defaultComment;
                keyInformation.AsciiCommentHeader = commentHeader;
            }

            return keyInformation;
        }


        /// <summary>
        /// Checks whether the keystore contains a public key for a target user ID
        /// </summary>
        /// <param name="userId">userID which will be used to retrieve user's public key</param>
        /// <returns>A boolean indicating whether the key was found in the keyStore</returns>
        public bool ContainsPublicKey(String userId)     {
            IEnumerator enumerator = FindPublicKeyRings(userId).GetEnumerator();
            if (enumerator.MoveNext()) {
                return true;
            }

            if (keyIdHexPattern.IsMatch(userId)) {
                String hexId = NormalizeHexId(userId);
                return hexKeyIds.Contains(hexId);
            }

            return false;
        }


        /// <summary>
        /// Checks whether the keystore contains a private key for a target user ID
        /// </summary>
        /// <param name="userId">userID which will be used to retrieve user's public key</param>
        /// <returns>A boolean indicating whether the key was found in the keyStore</returns>
        public bool ContainsPrivateKey(String userId) {
            ICollection privateKeyRings = FindSecretKeyRings(userId);
            if (privateKeyRings.Count > 0) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks whether the keystore contains a key for a target key ID
        /// </summary>
        /// <param name="keyId">keyID which will be used to retrieve user's public key</param>
        /// <returns>A boolean indicating whether the key was found in the keyStore</returns>
        public bool ContainsKey(Int64 keyId) {

            // contains public key ?
            PgpPublicKeyRing publicKeyRing = GetPublicKeyRingByKeyId(keyId);

            if (publicKeyRing != null) {
                return true;
            }

            // A missing secret ring may come back as null or as WrongPrivateKeyException; both
            // mean false.
            PgpSecretKeyRing secretKeyRing = null;

            try {
                secretKeyRing = FindSecretKeyRing(keyId);
            }
            catch (WrongPrivateKeyException) {
                return false;
            }

            return secretKeyRing != null;
        }

        /// <summary>
        /// Checks whether the keystore contains a <b>public key</b> for a target key ID
        /// </summary>
        /// <param name="keyId">keyID which will be used to retrieve user's public key</param>
        /// <returns>A boolean indicating whether the key was found in the keyStore</returns>
        public bool ContainsPublicKey(Int64 keyId) {

            // contains public key ?
            PgpPublicKeyRing publicKeyRing = PublicKeyBundle.GetPublicKeyRing(keyId);

            if (publicKeyRing != null) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks whether the keystore contains a <b>private key</b> for a target key ID
        /// </summary>
        /// <param name="keyId">keyID which will be used to retrieve user's public key</param>
        /// <returns>A boolean indicating whether the key was found in the keyStore</returns>
        public bool ContainsPrivateKey(Int64 keyId) {

            PgpSecretKeyRing secretKeyRing = null;

            try {
                secretKeyRing = FindSecretKeyRing(keyId);
            }
            catch (WrongPrivateKeyException) {
                return false;
            }

            return secretKeyRing != null;
        }



        /// <summary>
        /// Loads the KeyStore from input stream.
        /// </summary>
        /// <exception cref="System.ArgumentException">If input stream is not seekable, which means that it is not a FileInputStream</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">If the stream doesn't contain proper PGP data</exception>
        /// <remarks>
        /// KeyStore will be reset by this operation.
        /// </remarks>
        /// <param name="keystoreStream">Stream to be loaded.</param>
        /// <param name="password">Password used to protect plain text data in the stream</param>
        public virtual void LoadFromStream(Stream keystoreStream, String password) {
            // The stream is rewound to the saved position after format detection, so seeking is
            // required; a forward-only stream cannot be read twice.
            if (!keystoreStream.CanSeek) {
                throw new ArgumentException("Input stream must support marking", "keystoreStream");
            }

            long streamPosition = keystoreStream.Position;
            Stream dataInput = PgpUtilities.GetDecoderStream(keystoreStream);

            // Armored input is only imported when it has content; an armored stream already at its
            // end leaves the store untouched.
            if (dataInput is ArmoredInputStream) {
                if (((ArmoredInputStream)dataInput).IsEndOfStream() == false) {
                    // GetDecoderStream consumed bytes while sniffing for armor, so the position is
                    // restored before the real import reads from the start.
                    keystoreStream.Position = streamPosition;
                    ImportKeys(keystoreStream, password); //unencrypted keyStore
                }
            }
            else {
                // For binary input the first packet decides the format: key rings mean an
                // unencrypted store, literal data or an encrypted data list mean a protected store
                // written by SaveToStream or SaveToStreamProtected.
                PacketReader headerTypeDetection = new PacketReader(keystoreStream);

                Object first = headerTypeDetection.ReadObject();

                if (first is PgpPublicKeyRing) {
                    // Every branch rewinds before reading, because the packet reader has already
                    // consumed the first object.
                    keystoreStream.Position = streamPosition;
                    ImportKeys(keystoreStream, password); //unencrypted keyStore - just public key
                }
                else if (first is PgpSecretKeyRing) {
                    keystoreStream.Position = streamPosition;
                    ImportKeys(keystoreStream, password); //unencrypted keyStore with secret and public key
                }
                else if (first is PgpLiteralData) {
                    keystoreStream.Position = streamPosition;
                    ReadProtectedStream(keystoreStream, password); //encrypted keyStore with literal data
                }
                else if (first is PgpEncryptedDataList) {
                    keystoreStream.Position = streamPosition;
                    ReadProtectedStream(keystoreStream, password); //encrypted keyStore
                }
                else {
                    // Any other first packet is rejected here, before indexes are rebuilt, so the
                    // store keeps no partial state from this path.
                    throw new NonPGPDataException("Output stream doesn't contain valid PGP elements");
                }

                // Indexes are rebuilt only on the binary path; the armored path relies on
                // ImportKeys alone.
                RebuildIndexes();
            }
        }

        /// <summary>
        /// Loads the KeyStore from password protected keyring stream
        /// </summary>
        /// <remarks>
        /// KeyStore will be reset by the operation and then the object will be updated with the stream content
        /// </remarks>
        /// <param name="keystoreStream">Keystore stream</param>
        /// <param name="password">Keystore protection password</param>
        private void ReadProtectedStream(Stream keystoreStream, String password) {

            Stream dataInput = PgpUtilities.GetDecoderStream(keystoreStream);

            PgpObjectFactory pgpF = new PgpObjectFactory(dataInput);
            Object first = pgpF.NextPgpObject();
            // An unencrypted store holds two literal packets in order, public keys then secret
            // keys, matching the order SaveToStream writes them.
            if (first is PgpLiteralData) {
                PgpLiteralData publicData = (PgpLiteralData)first;

                if (publicData != null) {
                    byte[] publicKeyData = ReadLiteralData(publicData);
                    LoadPublicKeysFromByteArray(publicKeyData);

                    // A missing second packet leaves only public keys loaded; a packet of another
                    // type makes this cast throw.
                    PgpLiteralData privateData = (PgpLiteralData)pgpF.NextPgpObject();

                    if (privateData != null) {
                        byte[] privateKeyData = ReadLiteralData(privateData);
                        LoadSecretKeysFromByteArray(privateKeyData);
                    }
                }
            }
            else if (first is PgpEncryptedDataList) {
                PgpEncryptedDataList encryptedDataList = ((PgpEncryptedDataList)first);
                // Only the first entry of the encrypted data list is used, and it must be password
                // based; SaveToStreamProtected adds exactly one password method.
                PgpPbeEncryptedData encryptedData = (PgpPbeEncryptedData)encryptedDataList[0];
                Stream decryptedData = null;
                try {
                    // A wrong password surfaces from BouncyCastle as a data validation failure and
                    // is turned into WrongPasswordException so callers can tell it apart from
                    // corrupt data.
                    decryptedData = encryptedData.GetDataStream(password.ToCharArray());
                }
                catch (PgpDataValidationException ex) {
                    throw new WrongPasswordException("KeyStore password is wrong", ex.GetBaseException());
                }
                pgpF = new PgpObjectFactory(decryptedData);

                // Both literal packets must be read to the end before Verify, because the
                // integrity check covers the whole decrypted stream.
                PgpLiteralData publicData = (PgpLiteralData)pgpF.NextPgpObject();
                byte[] publicKeyData = ReadLiteralData(publicData);

                DateTime publicKeyLastModification = publicData.ModificationTime;

                PgpLiteralData privateData = (PgpLiteralData)pgpF.NextPgpObject();
                byte[] privateKeyData = ReadLiteralData(privateData);

                DateTime privateKeyLastModification = privateData.ModificationTime;

                // Keys are loaded only after integrity is confirmed, so a tampered or
                // mis-decrypted store never reaches the bundles.
                if (!encryptedData.IsIntegrityProtected()) {
                    throw new PgpDataValidationException("keystore is not integrity protected: cannot verify data");
                }

                if (!encryptedData.Verify()) {
                    throw new PgpDataValidationException("keystore is not integrity protected possible causes are wrong password or wrong mac");
                }

                LoadPublicKeysFromByteArray(publicKeyData);
                LoadSecretKeysFromByteArray(privateKeyData);

                // The stored modification times are kept so a later protected save writes them
                // back unchanged instead of the current time.
                publicKeysTimestamp = publicKeyLastModification;
                secretKeysTimestamp = privateKeyLastModification;
            }
        }

        /// <summary>
        /// Loads the KeyStore from input stream with an empty password.
        /// </summary>
        /// <param name="keystoreStream">Stream to be loaded.</param>
        public void LoadFromStream(Stream keystoreStream) {
            // Delegates with an empty password; an encrypted store will then fail with
            // WrongPasswordException.
            LoadFromStream(keystoreStream, String.Empty);
        }


        /// <summary>
        /// Saves the KeyStore in target output stream.
        /// </summary>
        /// <exception cref="System.ArgumentNullException">If output stream argument is null</exception>
        /// <param name="keystoreStream">Stream to be written.</param>
        public void SaveToStream(Stream keystoreStream) {
            // Writes the same two-packet layout that ReadProtectedStream expects for an
            // unencrypted store, public keys first, stamped with the current time.
            WriteLiteralData(keystoreStream, "pubring.gpg", DateTime.UtcNow, GetPublicKeysData());
            WriteLiteralData(keystoreStream, "secring.gpg", DateTime.UtcNow, GetSecretKeysData());
        }
        
       
        /// <summary>
        /// Saves the KeyStore in target output stream.
        /// </summary>
        /// <exception cref="System.ArgumentNullException">If output stream argument is null</exception>
        /// <param name="keyStoreStream">Target output stream</param>
        /// <param name="keyStorePassword">Password protecting the keyStore</param>
        public void SaveToStreamProtected(Stream keyStoreStream, String keyStorePassword) {
            if (keyStoreStream == null) {
                throw new ArgumentNullException("keyStoreStream");
            }
            if (keyStorePassword == null) {
                throw new ArgumentNullException("keyStorePassword");
            }
            // The second argument asks for an integrity-protected packet; ReadProtectedStream
            // refuses stores without it, so turning it off makes saved stores unreadable here.
            PgpEncryptedDataGenerator encGen = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes256, true);

            try {
                encGen.AddMethod(keyStorePassword.ToCharArray());

                // The 1024-byte buffer makes the encrypted output use partial-length packets, so
                // the total size need not be known in advance. Disposing the stream writes the
                // integrity packet, so both literals must be written inside this block.
                using (Stream encryptedOut = encGen.Open(keyStoreStream, new byte[1024])) {
                    // Order must stay public then secret, since loading reads them in that order.
                    WriteLiteralData(encryptedOut, "pubring.gpg", publicKeysTimestamp, GetPublicKeysData());
                    WriteLiteralData(encryptedOut, "secring.gpg", secretKeysTimestamp, GetSecretKeysData());
                }
            }
            catch (PgpException ex) {
                // PGP failures are rethrown as IOException, which keeps the save API limited to
                // I/O errors for callers.
                throw new IOException("PGP Exception while saving keystore to target output stream:" + ex); 
            }
        }

        /// <summary>
        /// Saves the KeyStore in target file.
        /// </summary>
        /// <exception cref="System.ArgumentNullException">If keyStoreFile argument is null</exception>
        /// <param name="keyStoreFile">Absolute path of target KeyStore file</param>
        public void SaveToFile(String keyStoreFile) {
            // A null path falls back to the store's own file name.
            using (FileStream outputStream = File.Create(keyStoreFile ?? keyStoreFileName)) {
                SaveToStream(outputStream);
            }
        }

        /// <summary>
        /// Saves the KeyStore in target output stream.
        /// </summary>
        /// <exception cref="System.ArgumentNullException">If keyStoreFile argument is null</exception>
        /// <param name="keyStoreFile">Absolute path of target KeyStore file</param>
        /// <param name="keyStorePassword">Password protecting the keyStore</param>
        public void SaveToFileProtected(String keyStoreFile, String keyStorePassword) {

            using (FileStream outputStream = File.Create(keyStoreFile ?? keyStoreFileName)) {
                // A null password falls back to the store's password, so a null store password
                // still reaches the null check in SaveToStreamProtected.
                SaveToStreamProtected(outputStream, keyStorePassword ?? this.keyStorePassword);
            }

        }
        /// <summary>
        /// Save the keystore to the filesystem file immediatelly.
        /// </summary>
        /// <remarks>
        /// <p>This method must be called after every update in the KeyStore. KeyStore does not save every change automatically!</p>
        /// </remarks>
        public virtual void Save() {
            SaveIfChanged(true);
        }
        /// <summary>
        /// Saves the keystore to the filesystem file.
        /// </summary>
        /// <remarks>
        /// <p>Nothing is written while a batch operation is in progress; the save callback is still invoked.</p>
        /// </remarks>
        /// <param name="force">boolean indicating whether we want to save all the time or only if something is changed</param>
        private void SaveIfChanged(bool force) {
            // The save callback runs even when writing is suppressed, so listeners learn about the
            // change during batch work.
            if (force || hasChanges) {
                if (saveCallback != null) {
                    saveCallback(this, new EventArgs());
                }

                if (isSaveSuppressed) {
                    return;
                }
                FileInfo keystoreFile = new FileInfo(keyStoreFileName);
                FileInfo backupFile = new FileInfo(keystoreFile.FullName + ".backup");
                try {
                    // The previous file is copied to a ".backup" sibling before being overwritten;
                    // a failed copy stops the save, leaving the old file intact.
                    if (keystoreFile.Exists && createBackup) {
                        CopyFile(keystoreFile, backupFile);
                    }
                }
                catch (Exception ex) {
                    throw new PgpException("Could not create a backup for the keyring", ex);
                }
                try {
                    // File.Create truncates the store first, so a failure while writing leaves
                    // only the backup, if one was made, as a good copy.
                    using (Stream stream = File.Create(keyStoreFileName)) {
                        SaveToStreamProtected(stream, keyStorePassword);
                    }
                }
                catch (Exception ex) {
                    throw new PgpException(string.Format("Saving of the keystore failed {0}", ex.Message), ex);
                }
            }
        }
        /// <summary>
        /// This method let you sign a public key with one of your private keys stored
        /// in the keystore.
        /// </summary>
        /// <param name="keyUserId">The userID of the key you want to sign
        /// </param>
        /// <param name="signingKeyUserId">The userId of the private key you want to
        /// use to sign the key
        /// </param>
        /// <param name="signingKeyPassword">the above private key's password
        /// </param>	
        public void SignPublicKey(String keyUserId, String signingKeyUserId, String signingKeyPassword) {
            SignPublicKey(keyUserId, signingKeyUserId, signingKeyPassword, true);
        }

        /// <summary>
        /// This method let you sign a public key with one of your private keys stored
        /// in the keystore.
        /// </summary>
        /// <param name="keyUserId">The userID of the key you want to sign
        /// </param>
        /// <param name="signingKeyUserId">The userId of the private key you want to
        /// use to sign the key
        /// </param>
        /// <param name="signingKeyPassword">the above private key's password
        /// </param>
        /// <param name="exportable">Make this certificate local only or exportable</param>
        public void SignPublicKey(String keyUserId, String signingKeyUserId, String signingKeyPassword, bool exportable) {
            PgpPublicKeyRing pubRing = FindPublicKeyRing(keyUserId);
            PgpPublicKey pubKey = pubRing.GetPublicKey();
            PgpSecretKey signingKey = null;

            // The first key of the first matching secret ring signs; a missing ring throws
            // WrongPrivateKeyException from the lookup.
            signingKey = (FindSecretKeyRing(signingKeyUserId)).GetSecretKey();

            // The key's own first user id is certified, not the search text.
            string certifiedUserId = keyUserId;
            foreach (string id in pubKey.GetUserIds()) {
                certifiedUserId = id;
                break;
            }

            AddCertification(pubRing, pubKey, certifiedUserId, signingKey, signingKeyPassword, exportable);
        }

        /// <summary>
        /// Changes the password protecting a private key. Wrong password exception is thrown when
        /// the password is wrong, even if the user has not tried to get the private key algorithms
        /// properties yet.
        /// </summary>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPasswordException">Wrong oldPassword is provided</exception>
        /// <param name="userId">userID which will be used to retrieve user's private key</param>
        /// <param name="oldPassword">Old private key password</param>
        /// <param name="newPassword">New private key password</param>
        /// <returns>A boolean indicating whether the targer private key was found in the keystore</returns>
        public bool ChangePrivateKeyPassword(String userId, String oldPassword, String newPassword) {
            ICollection keyrings = FindSecretKeyRings(userId);

            // Only the first matching ring is re-encrypted; the loop returns on its first pass.
            foreach (PgpSecretKeyRing secRing in keyrings) {
                // The existing key-encryption algorithm is reused, so only the password changes,
                // not the cipher.
                SymmetricKeyAlgorithmTag encAlgo = secRing.GetSecretKey().KeyEncryptionAlgorithm;
                try {
                    PgpSecretKeyRing newRing = PgpSecretKeyRing.CopyWithNewPassword(
                        secRing, 
                        oldPassword.ToCharArray(), 
                        newPassword.ToCharArray(),
                        encAlgo, new Org.BouncyCastle.Security.SecureRandom());

                    UpdateSecretKeyRing(newRing);

                    return true;
                }
                catch (PgpException e) {
                    // BouncyCastle reports a wrong old password as a checksum failure; only that
                    // message becomes WrongPasswordException, other PGP errors are rethrown.
                    if (e.Message.ToLower().StartsWith("checksum")) {
                        throw new WrongPasswordException("Wrong password specified for key", e);
                    }
                    else {
                        throw e;
                    }
                }
            }
            // key is not in the keystore
            return false;
        }

        /// <summary>
        /// Check provided keystore file and password for validity.
        /// </summary>
        /// <param name="keyStoreStream">The keystore stream to open.</param>
        /// <param name="password">The pass phrase to check.</param>
        /// <returns>true if the password is valid</returns>
        /// <exception cref="System.ArgumentNullException">on null arguments</exception>
        /// <exception cref="System.IO.IOException">on IO issues</exception>
        public static bool CheckPassword(Stream keyStoreStream, string password) {
            using (Stream stream2 = PgpUtilities.GetDecoderStream(keyStoreStream)) {
                try {
                    PgpObjectFactory f = new PgpObjectFactory(stream2);

                    // A store that is not password encrypted makes this cast throw
                    // InvalidCastException rather than returning false.
                    PgpEncryptedDataList list = (PgpEncryptedDataList)f.NextPgpObject();

                    PgpPbeEncryptedData ed = (PgpPbeEncryptedData)list[0];

                    // Opening the data stream is enough to test the password; the content is not
                    // read or verified, so a damaged body can still return true.
                    ed.GetDataStream(password.ToCharArray());
                    return true;

                }
                catch (PgpException) {
                    return false;
                }
            }
        }

        /// <summary>
        /// Check provided keystore file and password for validity.
        /// </summary>
        /// <param name="keyStoreFileName">path to the keystore file.</param>
        /// <param name="password">The pass phrase to check.</param>
        /// <returns>true if the password is valid</returns>
        /// <exception cref="System.ArgumentNullException">on null arguments</exception>
        /// <exception cref="System.IO.FileNotFoundException">if the file does not exist</exception>
        /// <exception cref="System.IO.IOException">on IO issues</exception>
        public static bool CheckPassword(string keyStoreFileName, string password) {
            if (!File.Exists(keyStoreFileName)) {
                throw new FileNotFoundException(String.Format("{0} file not found", keyStoreFileName));
            }
            using (Stream keystoreStream = File.OpenRead(keyStoreFileName)) {
                return CheckPassword(keystoreStream, password);
            }
        }

        /// <summary>
        /// Changes the password protecting a private key. Wrong password exception is thrown when
        /// the password is wrong, even if the user has not tried to get the private key algorithms
        /// properties yet.
        /// </summary>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPasswordException">Wrong oldPassword is provided</exception>
        /// <param name="keyId">keyID which will be used to retrieve user's private key</param>
        /// <param name="oldPassword">Old private key password</param>
        /// <param name="newPassword">New private key password</param>
        public void ChangePrivateKeyPassword(Int64 keyId, String oldPassword, String newPassword) {
            PgpSecretKeyRing secRing = GetSecretKeyRingById(keyId);

            SymmetricKeyAlgorithmTag encAlgo = secRing.GetSecretKey().KeyEncryptionAlgorithm;
            try {
                secRing = PgpSecretKeyRing.CopyWithNewPassword(
                    secRing,
                    oldPassword != null ? oldPassword.ToCharArray() : String.Empty.ToCharArray(),
                    newPassword != null ? newPassword.ToCharArray() : String.Empty.ToCharArray(),
                    encAlgo, new Org.BouncyCastle.Security.SecureRandom());
                UpdateSecretKeyRing(secRing);
            }
            catch (PgpException e) {
                if (e.Message.ToLower().StartsWith("checksum")) {
                    throw new WrongPasswordException("Wrong password specified for key", e);
                }
                else {
                    throw e;
                }
            }
        }

        /// <summary>
        /// This method delete the keys (private and public) for a specified userId from the key ring
        /// </summary>
        /// <param name="userId">identification string</param>
        /// <returns>A boolean indicating whether the specified key was matched</returns>
        public bool DeleteKeyPair(String userId) {
            // If removal from the keyStore succeded remove it from this Key Object too and persist the
            // changes on the keystore
            ICollection publicKeyRings = FindPublicKeyRings(userId);
            ICollection secretKeyRings = FindSecretKeyRings(userId);

            // -1 marks that no public ring was removed; it is only read when isPub is true.
            Int64 masterKeyID = -1;

            bool isPub = false;
            // Only the first matching public ring is deleted; the break stops the loop after one.
            foreach (PgpPublicKeyRing pubRing in publicKeyRings) {
                PublicKeyBundle = PgpPublicKeyRingBundle.RemovePublicKeyRing(PublicKeyBundle, pubRing);
                RemovePublicKeyRing(pubRing);
                keyPairInfos.Remove(pubRing.GetPublicKey().KeyId);
                RaiseLogFormat(Resources.KeyStore_PublicKeyDeleted, KeyPairInformation.KeyIdToHex(pubRing.GetPublicKey().KeyId));
                masterKeyID = pubRing.GetPublicKey().KeyId;
                isPub = true;
                break;
            }

            if (isPub) {
                // The secret ring is looked up by the removed master key ID, so a secret key under
                // a different user ID but the same key is removed too.
                PgpSecretKeyRing secretKeyRing = FindSecretKeyRing(masterKeyID);

                if (secretKeyRing != null) {
                    SecretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(SecretKeyBundle, secretKeyRing);
                    RemoveSecretKeyRing(secretKeyRing);
                    RaiseLogFormat(Resources.KeyStore_PrivateKeyDeleted, KeyPairInformation.KeyIdToHex(masterKeyID));
                }
            }
            else {
                // With no public ring, only the first matching secret ring is deleted, but the
                // method still returns false because isPub stays false.
                foreach (PgpSecretKeyRing secretKeyRing in secretKeyRings) {
                    SecretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(SecretKeyBundle, secretKeyRing);
                    RemoveSecretKeyRing(secretKeyRing);
                    RaiseLogFormat(Resources.KeyStore_PrivateKeyDeleted, KeyPairInformation.KeyIdToHex(secretKeyRing.GetPublicKey().KeyId));
                    break;
                }
            }

            // Persists only when the removals set hasChanges; the file is left as is otherwise.
            SaveIfChanged(false);

            return isPub;
        }



        public KeyPairInformation DeleteAdkKey(string keyUserId, string privateKeyPassword, int adkIndex) {
            PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(keyUserId);
            return DeleteAdkKey(publicKeyRing.GetPublicKey().KeyId, privateKeyPassword, adkIndex);
        }

        public KeyPairInformation DeleteAdkKey(Int64 keyId, string privateKeyPassword, int adkIndex) {
            PgpPublicKeyRing ring = GetPublicKeyRingByKeyId(keyId);
            if (ring == null) {
                throw new WrongPublicKeyException(Resources.KeyStore_KeyStore_pubRing_notfound + keyId);
            }
            PgpPublicKey publicKey = ring.GetPublicKey();

            PgpSecretKeyRing secRing = FindSecretKeyRing(publicKey.KeyId);

            if (secRing == null) {
                throw new WrongPrivateKeyException(Resources.KeyStore_KeyStore_privRing_notfound + keyId);
            }

            int adkCount = 0;
            // ADK entries are counted across all self-signatures of the master key, so adkIndex is
            // a global zero-based position over that sequence.
            foreach (PgpSignature signature in publicKey.GetSignatures()) {
                int unmatchedCount = 0;
                IList adks = PgpHelper.CreateArrayList();
                if (signature.GetHashedSubPackets() != null) {
                    foreach (SignatureSubpacket sp in signature.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.Placeholder)) {
                        byte[] data = sp.GetData();

                        // A placeholder subpacket counts as an ADK only when issued by the key
                        // itself and its first two bytes are 0x80, 0x11; shorter data throws
                        // IndexOutOfRangeException.
                        if (signature.KeyId == publicKey.KeyId && data[0] == 0x80 && data[1] == 0x11) {
                            // we have found an adk signature - now we'll handle it
                            if (adkCount != adkIndex) {
                                // Every ADK except the one at adkIndex is kept to be written back
                                // into the new signature.
                                adks.Add(sp);
                            }
                            adkCount++;
                            unmatchedCount++;
                        }
                    }
                }

                // The counts differ only on the signature holding the target ADK; other signatures
                // are left alone.
                if (adks.Count != unmatchedCount) {
                    // handle adk removal

                    SubpacketBuilder subpkGen = ExtractSubpackets(signature.GetHashedSubPackets(), SignatureSubpacketTag.Placeholder);
                    foreach (SignatureSubpacket sp in adks) {
                        subpkGen.SetData(false, sp.GetData());
                    }

                    PgpSignatureSubpacketVector hashedPcks = subpkGen.Generate();

                    PgpSignatureGenerator signatureGenerator = new PgpSignatureGenerator(signature.KeyAlgorithm, signature.HashAlgorithm);

                    // The old signature is removed before the new one is made, so the key never
                    // carries both.
                    PgpPublicKey updatedKey = PgpPublicKey.RemoveCertification(publicKey, signature);
                    // Re-signing needs the master private key, so a wrong password fails here,
                    // before the ring is changed.
                    signatureGenerator.InitSign(signature.SignatureType, PgpHelper.DecryptPrivateKey(secRing.GetSecretKey(), privateKeyPassword));

                    signatureGenerator.SetHashedSubpackets(hashedPcks);
                    signatureGenerator.SetUnhashedSubpackets(signature.GetUnhashedSubPackets());

                    PgpSignature newSignature = null;
                    // We refresh our signature and user ID list
                    if (hashedPcks.IsPrimaryUserId()) {
                        string identity = null;
                        foreach (string id in publicKey.GetUserIds()) {
                            identity = id;
                            break;
                        }
                        newSignature = signatureGenerator.GenerateCertification(identity, updatedKey);
                        updatedKey = PgpPublicKey.AddCertification(updatedKey, identity, newSignature);
                    }
                    else {
                        newSignature = signatureGenerator.GenerateCertification(ring.GetPublicKey(), updatedKey);
                        updatedKey = PgpPublicKey.AddCertification(updatedKey, newSignature);
                    }

                    // The master key is swapped inside the ring and the ring replaced in the
                    // store; the change is not saved to the file here.
                    ring = PgpPublicKeyRing.RemovePublicKey(ring, publicKey);
                    ring = PgpPublicKeyRing.InsertPublicKey(ring, updatedKey);
                    ReplacePublicKeyRing(ring);

                    return (KeyPairInformation)keyPairInfos[ring.GetPublicKey().KeyId];
                }
            }

            // Reached when adkIndex is negative or at least the number of ADKs found.
            throw new IndexOutOfRangeException(Resources.KeyStore_ADK_index_not_found);
        }

        /// <summary>
        /// Deletes JPEG image stored in the key matched by userId
        /// </summary>
        /// <param name="userId">The userId of the key in the keyStore</param>
        /// <param name="imageId">The identifier of the JPEG image that we want to delete</param>
        /// <returns>A boolean which testify whether the matched key exists and whether it contains jpeg image on position imageId</returns>
        public bool DeleteJpegImage(String userId, int imageId) {
            ICollection ring = FindPublicKeyRings(userId);
            foreach (PgpPublicKeyRing r in ring) {
                return DeleteJpegImage(r.GetPublicKey().KeyId, imageId);
            }
            throw new WrongPublicKeyException(Resources.KeyStore_pubRing_notfound + userId);
        }

        /// <summary>
        /// Deletes JPEG image stored in the key matched by keyID
        /// </summary>
        /// <param name="keyId">The keyID of the key in the keyStore</param>
        /// <param name="imageId">The identifier of the JPEG image that we want to delete</param>
        /// <returns>A boolean which testify whether the matched key exists and whether it contains jpeg image on position imageId</returns>
        public bool DeleteJpegImage(Int64 keyId, int imageId) {
            PgpPublicKeyRing ring = GetPublicKeyRingByKeyId(keyId);
            if (ring == null) {
                throw new WrongPublicKeyException(Resources.KeyStore_KeyStore_pubRing_notfound + keyId);
            }
            PgpPublicKey pk = ring.GetPublicKey();

            int imageCount = 0;

            // imageId counts only attributes that carry an image, so other user attributes do not
            // shift the index.
            foreach (PgpUserAttributeSubpacketVector s in pk.GetUserAttributes()) {
                if (s.GetImageAttribute() != null) {
                    if (imageId == imageCount) {
                        // this is the required image Id

                        // we remove the sub packet vector that contains the image attribute
                        PgpPublicKey modifiedPK = PgpPublicKey.RemoveCertification(pk, s);

                        if (modifiedPK != null) {
                            ring = PgpPublicKeyRing.RemovePublicKey(ring, pk);
                            ring = PgpPublicKeyRing.InsertPublicKey(ring, modifiedPK);
                            ReplacePublicKeyRing(ring);
                            return true;
                        }
                        return false;
                    }
                    imageCount++;
                }
            }
            // Reached when imageId is negative or past the last image.
            throw new IndexOutOfRangeException(Resources.KeyStore_ImageID_not_found);
        }

        /// <summary>
        /// Gets the raw JPEG image data, stored in this key rings first public key as user attributes
        /// </summary>
        /// <param name="userId">userID - typically email address (used to find appropriate key, which may not be the only key, that has this ID)</param>
        /// <param name="imageIndex">The index of the image</param>
        /// <returns>A byte array with the image data</returns>
        public byte[] GetJpegImageData(String userId, int imageIndex) {
            ICollection pubRingCollection = this.FindPublicKeyRings(userId);

            foreach (PgpPublicKeyRing pubRing in pubRingCollection) {
                return GetJpegImageData(pubRing.GetPublicKey().KeyId, imageIndex);
            }
            throw new WrongPublicKeyException(Resources.KeyStore_pubRing_notfound + userId);
        }


        /// <summary>
        /// Gets the raw JPEG image data, stored in this key rings first public key as user attributes
        /// </summary>
        /// <param name="keyId">keyID - typically long value that represents the public key (used to find appropriate key)</param>
        /// <param name="imageIndex">The index of the image</param>
        /// <returns>A byte array with the image data</returns>
        public byte[] GetJpegImageData(Int64 keyId, int imageIndex) {
            PgpPublicKeyRing ring = GetPublicKeyRingByKeyId(keyId);
            if (ring == null) {
                throw new WrongPublicKeyException(Resources.KeyStore_KeyStore_pubRing_notfound + keyId);
            }
            PgpPublicKey pk = ring.GetPublicKey();

            int imageCount = 0;

            foreach (PgpUserAttributeSubpacketVector s in pk.GetUserAttributes()) {
                if (s.GetImageAttribute() != null) {
                    if (imageIndex == imageCount) {
                        return s.GetImageAttribute().GetImageData();
                    }
                    imageCount++;
                }
            }
            throw new IndexOutOfRangeException(Resources.KeyStore_ImageID_not_found);
        }

        /// <summary>
        /// Gets the number of images stored in this key
        /// </summary>
        /// <param name="userId">userID - typically email address (used to find appropriate key, which may not be the only key, that has this ID)</param>
        /// <returns>number of images - at least 0, when there are no images</returns>  
        public int GetJpegImagesCount(String userId) {
            PgpPublicKeyRing ring = FindPublicKeyRing(userId);
            return GetJpegImagesCount(ring.GetPublicKey().KeyId);
        }

        /// <summary>
        /// Gets the number of images stored in this key
        /// </summary>
        /// <param name="keyId">keyID of the key</param>
        /// <returns>number of images - at least 0, when there are no images</returns>
        public int GetJpegImagesCount(Int64 keyId) {
            PgpPublicKeyRing ring = GetPublicKeyRingByKeyId(keyId);
            if (ring == null) {
                throw new WrongPublicKeyException(Resources.KeyStore_KeyStore_pubRing_notfound + keyId);
            }
            PgpPublicKey pk = ring.GetPublicKey();

            int imageCount = 0;

            foreach (PgpUserAttributeSubpacketVector s in pk.GetUserAttributes()) {
                if (s.GetImageAttribute() != null) {
                    imageCount++;
                }
            }

            return imageCount;
        }

        /// <summary>
        /// Gets the number of additional decryption keys that exist in the key object pointed by userId
        /// </summary>
        /// <param name="userId">userID - typically email address (used to find appropriate key, which may not be the only key, that has this ID)</param>
        /// <returns>ADK keys count at least 0</returns>
        public int GetAdkKeysCount(string userId) {
            PgpPublicKeyRing ring = FindPublicKeyRing(userId);
            return GetAdkKeysCount(ring.GetPublicKey().KeyId);
        }

        /// <summary>
        /// Gets the number of additional decryption keys that exist in the key object pointed by keyId
        /// </summary>
        /// <param name="keyId">keyID - typically (used to find appropriate key, which may not be the only key, that has this ID)</param>
        /// <returns>ADK keys count at least 0</returns>
        public int GetAdkKeysCount(Int64 keyId) {
            PgpPublicKeyRing publicKeyRing = GetPublicKeyRingByKeyId(keyId);
            if (publicKeyRing == null) {
                throw new WrongPublicKeyException(Resources.KeyStore_KeyStore_pubRing_notfound + keyId);
            }

            PgpPublicKey pk = publicKeyRing.GetPublicKey();


            int adkCount = 0;
            // all public keys of the ring are checked for signatures made by the master key
            foreach (PgpPublicKey subKey in publicKeyRing.GetPublicKeys()) {
                foreach (PgpSignature signature in subKey.GetSignatures()) {
                    if (signature.GetHashedSubPackets() != null) {
                        foreach (SignatureSubpacket sp in signature.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.Placeholder)) {
                            byte[] data = sp.GetData();
                            // The same ADK marker test as in DeleteAdkKey: issued by the master
                            // key, data starting 0x80, 0x11.
                            if (signature.KeyId == pk.KeyId && data[0] == 0x80 && data[1] == 0x11) {
                                // we have found an adk signature
                                adkCount++;
                            }
                        }
                    }
                }
            }

            return adkCount;
        }

        /// <summary>
        /// Gets the fingerprint from the ADK key
        /// </summary>
        /// <param name="keyUserId">Userid which identifies the key we need in the public key ring</param>
        /// <param name="adkIndex">0 based index</param>
        /// <returns>A string, containing the fingerprint</returns>
        public string GetAdkKeyFingerprint(String keyUserId, int adkIndex) {
            // The first matching public ring is used; a missing one throws from FindPublicKeyRing.
            PgpPublicKeyRing ring = FindPublicKeyRing(keyUserId);
            return GetAdkKeyFingerprint(ring.GetPublicKey().KeyId, adkIndex);
        }
    }
}
