using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO;
using CalvoRia.Pgp.Exceptions;
using Org.BouncyCastle.Utilities;
using System.Collections;
using Org.BouncyCastle.Math;
using System.Security.Cryptography;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Imlementation of PGP key stroes. Holds PGP key ring with all the pulic keys
    /// and if there are some private keys - they are held in a private key ring protected
    /// with password.
    /// </summary>
    public partial class KeyStore {
		
		/// <summary>
		/// Export a key from the KeyStore (lke export the PGP armored public key to a file)
		/// </summary>
		/// <param name="outStream">stream to write the public key PGP encoded</param>
		/// <param name="keyId">Id of the key to be exported</param>
		/// <param name="asciiArmored">if true the output public key will be encoded with ASCII armoring, false - for raw static compression</param>
		/// <exception cref="IOException"/>
		public virtual void ExportKeyRing(Stream outStream, long keyId, bool asciiArmored) {

            // lets export the private key
            try {
                // The secret ring, when present, is written before the public ring into the same
                // stream, each in its own armored block when armoring is used.
                PgpSecretKeyRing privateKeyRing = GetSecretKeyRingByKeyId(keyId);

                if (asciiArmored)
                {
                    // Disposing the armored stream writes the armor footer before the public block
                    // starts.
                    using (Stream armoredOut = new ArmoredOutputStream(outStream))
                    {

                        encodeVersionHeaders(armoredOut);
                        privateKeyRing.Encode(armoredOut);
                    }
                }
                else
                {
                    privateKeyRing.Encode(outStream);
                }
             }
             catch (WrongPrivateKeyException)
             {
                 // probably there are no private keys hold in the KeyStore
             }

            // then the public key
            PgpPublicKeyRing publicKey = GetPublicKeyRingByKeyId(keyId);
            if (asciiArmored)
            {
                using (Stream armoredOut = new ArmoredOutputStream(outStream))
                {

                    encodeVersionHeaders(armoredOut);
                    // The true flag makes the public ring encode even local-only certifications in
                    // the output.
                    publicKey.Encode(armoredOut, true);
                }
            }
            else
            {
                publicKey.Encode(outStream, true);
            }
		}
		
		/// <summary>
		/// Export a key from the KeyStore (lke export the PGP armored public key to a file)
		/// </summary>
		/// <param name="outStream">stream to write the public key PGP encoded</param>
		/// <param name="userId">Id of the key to be exported</param>
		/// <param name="asciiArmored">if true the output public key will be encoded with ASCII armoring, false - for raw static compression</param>
		/// <exception cref="IOException"/>
		public virtual void ExportKeyRing(Stream outStream, String userId, bool asciiArmored)
		{
            // lets export the private key
            try {
                // Same order as the key-id overload: secret ring first, then the public ring.
                PgpSecretKeyRing privateKeyRing = GetSecretKeyRingByUserId(userId);

                if (asciiArmored)
                {
                    using (Stream armoredOut = new ArmoredOutputStream(outStream))
                    {

                        encodeVersionHeaders(armoredOut); 
                        privateKeyRing.Encode(armoredOut);
                    }
                }
                else
                {
                    privateKeyRing.Encode(outStream);
                }
            }
            catch (WrongPrivateKeyException)
            {
                // probably there are no private keys hold in the KeyStore
            }
            // then the public key
            PgpPublicKeyRing publicKey = GetPublicKeyRing(userId);
            if (asciiArmored)
            {
                using (Stream armoredOut = new ArmoredOutputStream(outStream))
                {

                    encodeVersionHeaders(armoredOut);
                    publicKey.Encode(armoredOut, true);
                }
            }
            else
            {
                publicKey.Encode(outStream, true);
            }
		}

        /// <summary>
        /// Export a private key in ASCII PGP armored format returned as a string that can be
        /// saved in a text file or database.
        /// </summary>
        /// <param name="userId">Id of the key to be exported.</param>
        /// <returns>ASCII armored PGP private key as string</returns>
        public string ExportPrivateKeyAsString(String userId)
        {
            // The armored stream must be disposed, closing the armor footer, before the memory
            // buffer is turned into text; that is why the return sits outside the inner using.
            using (MemoryStream outStream = new MemoryStream())
            {
                PgpSecretKeyRing privateKeyRing = GetSecretKeyRingByUserId(userId);
                using (Stream armoredOut = new ArmoredOutputStream(outStream))
                {
                    encodeVersionHeaders(armoredOut); 
                    privateKeyRing.Encode(armoredOut);
                }
                return PgpConversionHelper.MemoryStreamToString(outStream);
            }
        }
        /// <summary>
        ///  Export a private key in ASCII PGP armored format returned as a string 
        /// that can be saved in a text file or database.
        /// </summary>
        /// <param name="keyId">Id of the key to be exported.</param>
        /// <returns>ASCII armored PGP private key as string</returns>
        public String ExportPrivateKeyAsString(long keyId)
		{
            using(MemoryStream outStream = new MemoryStream())
            {
                PgpSecretKeyRing privateKeyRing = GetSecretKeyRingByKeyId(keyId);

                using (Stream armoredOut = new ArmoredOutputStream(outStream))
                {
                    encodeVersionHeaders(armoredOut);
                    privateKeyRing.Encode(armoredOut);
                }

                return PgpConversionHelper.MemoryStreamToString(outStream);
            }
		}
		
		/// <summary>
		/// Export the private key to a byte array (only the key will be exported)
		/// </summary>
		/// <returns>Exported key as a byte array.</returns>
		/// <param name="userId">Name of the user whoms private key should be exported.</param>
		public Byte[] ExportPrivateKeyBytes(String userId) {
			PgpSecretKeyRing privateKeyRing = GetSecretKeyRingByUserId(userId);
			// The raw binary encoding is returned, with no armor or version headers.
			return privateKeyRing.GetEncoded();
		}
		
		/// <summary>
		/// Export the private key to a byte array (only the key will be exported)
		/// </summary>
		/// <returns>Exported key as a byte array.</returns>
		/// <param name="keyId">Id of the key whoms private key should be exported.</param>
		public Byte[] ExportPrivateKeyBytes(long keyId) {
			PgpSecretKeyRing privateKeyRing = GetSecretKeyRingByKeyId(keyId);
			return privateKeyRing.GetEncoded();
		}
		
		/// <summary>
		/// Export the private key to a byte array (only the key will be exported) wrapped in an input stream
		/// </summary>
		/// <returns>Exported key as InputStream.</returns>
		/// <param name="userId">Name of the user whoms private key should be exported.</param>
		public Stream ExportPrivateKeyStream(String userId) {
			PgpSecretKeyRing privateKeyRing = GetSecretKeyRingByUserId(userId);
			// The stream starts at position 0 over a fresh copy of the encoded ring.
			return new MemoryStream(privateKeyRing.GetEncoded());
		}
		
		/// <summary>
		/// Export the private key to a byte array (only the key will be exported) wrapped in an input stream
		/// </summary>
		/// <returns>Exported key as InputStream.</returns>
		/// <param name="keyId">Id of the key whoms private key should be exported.</param>
         public Stream ExportPrivateKeyStream(long keyId)
		{
			PgpSecretKeyRing privateKeyRing = GetSecretKeyRingByKeyId(keyId);
			return new MemoryStream(privateKeyRing.GetEncoded());
		}
		
		/// <summary>
		/// Is there any key with the specidied userId (optional fragment matching)
		/// </summary>
		/// <param name="userId">Key user id</param>
		/// <returns></returns>
		public bool ContainsKey(String userId) {
			// A match is tried in this order: public user ids, secret user ids, full hex
			// fingerprint, then hex key id.
			ICollection publicKeyMatches = FindPublicKeyRings(userId);
			if(publicKeyMatches.Count > 0) {
				return true;
			}
			
			ICollection privateKeyMatches = FindSecretKeyRings(userId);
			if (privateKeyMatches.Count > 0) {
				return true;
			}
			
            // A fingerprint match is looked up only in the hex index, not in the bundles.
            if (fingerprintPattern.IsMatch(userId)) {
				String hex = NormalizeHexId(userId);
				return keyIdsByHexId.Contains(hex);
			}

            if (fingerprintPattern2.IsMatch(userId)) {
				String hex = NormalizeHexId(userId);
				// The hex text is parsed as a 64-bit key id, so it must fit in 16 hex digits after
				// normalizing.
				long keyID = long.Parse(hex, NumberStyles.AllowHexSpecifier);

				if (publicKeyBundle.Contains(keyID) || secretKeyBundle.Contains(keyID)) {
					return true;
				}
			}

			return false;
		}
		
		/// <summary>
		/// Gets the key by user id.
		/// </summary>
		/// <returns>The key.</returns>
		/// <param name="userId">User identifier.</param>
		public KeyPairInformation GetKey(String userId) {
			KeyPairInformation keyInfo = null;
			
			// hit all the matching keys in the keystore
			foreach (PgpPublicKeyRing publicKeyRing in FindPublicKeyRings(userId)) {
				// Only the first matching ring is used; with several matches the others are
				// ignored.
				keyInfo = (KeyPairInformation) KeyPairs[publicKeyRing.GetPublicKey().KeyId];
				break;
			}
			
			if (keyInfo != null) {
				// Each returned entry gets the store's current version and comment headers written
				// on it, changing the shared object in KeyPairs.
				keyInfo.AsciiVersionHeader = DefaultKeyStoreName;
				keyInfo.AsciiCommentHeader = commentHeaderValue;
			}

			return keyInfo;
		}
		
		/// <summary>
		/// Gets the key by key id.
		/// </summary>
		/// <returns>The key.</returns>
		/// <param name="keyId">Key identifier.</param>
		public KeyPairInformation GetKey(long keyId) {
			KeyPairInformation keyInfo = null;
			if (KeyPairs[keyId] != null) {
				keyInfo = (KeyPairInformation) KeyPairs[keyId];
				keyInfo.AsciiVersionHeader = DefaultKeyStoreName;
				keyInfo.AsciiCommentHeader = commentHeaderValue;
			} else {
				// When the id is not a stored entry, such as a subkey id, the ring that holds it
				// is found and its primary key entry is returned.
				PgpPublicKeyRing publicKeyRing = publicKeyBundle.GetPublicKeyRing(keyId);
				if (publicKeyRing == null) {
					return null;
				}
				// This assumes every public ring in the bundle has an entry in KeyPairs; a missing
				// entry would fail on the header writes below.
				keyInfo = (KeyPairInformation) KeyPairs[publicKeyRing.GetPublicKey().KeyId];
				keyInfo.AsciiVersionHeader = DefaultKeyStoreName;
				keyInfo.AsciiCommentHeader = commentHeaderValue;
			}
			return keyInfo;
		}
		
		/// <summary>
		/// Is there a public key with the specified userId (optional fragment matching)
		/// </summary>
		/// <param name="userId">Key user id</param>
		/// <returns><c>true</c>, if publicKey was containsed, <c>false</c> otherwise.</returns>
		public bool ContainsPublicKey (String userId) {
			ICollection publicKeyMatches = FindPublicKeyRings(userId);
			// Only whether one match exists is checked, without counting the rest.
			IEnumerator ienum =publicKeyMatches.GetEnumerator();	
			if (ienum.MoveNext()) {
				return true;
			} else {
				return false;
			}
		}
		
		/// <summary>
		/// Contains the private key.
		/// </summary>
		/// <returns><c>true</c>, if private key was containsed, <c>false</c> otherwise.</returns>
		/// <param name="userId">User identifier.</param>
		public bool ContainsPrivateKey (String userId) {
			ICollection privateKeyMatches = FindSecretKeyRings(userId);
			if (privateKeyMatches.Count > 0) {
				return true;
			} else {
				return false;
			}
		}
		
		/// <summary>
		/// Is there any key with the specified keyId, 
		/// </summary>
		/// <param name="keyId">ID of the key to be found</param>
		/// <returns></returns>
		public bool ContainsKey(long keyId) {
			PgpPublicKeyRing tmp = FindPublicKeyRingByKeyId(keyId);
			
			if (tmp != null) {
				return true;
			}
			
			// FindSecretKeyRing throws when the store has no secret keys at all, which counts as
			// not found here.
			PgpSecretKeyRing  tmpPriv = null;
			try {
				// it will throw exception if there are no private keys in the key store
				tmpPriv = FindSecretKeyRing(keyId);
			} catch (WrongPrivateKeyException) {
				return false;
			}
			if(tmpPriv != null) {
				return true;
			}
			
			return false;
		}
		/// <summary>
		/// is there a public key with the specified keyId,
		/// </summary>
		/// <param name="keyId">key id</param>
		/// <returns></returns>
		public bool ContainsPublicKey (long keyId) {
			
			PgpPublicKeyRing tmp = publicKeyBundle.GetPublicKeyRing(keyId);

			if (tmp != null) {
				return true;
			}
			
			return false;
		}
		
		/// <summary>
		/// is there a private key(public too) with the specified keyId,
		/// </summary>
		/// <param name="keyId">key id</param>
		/// <returns></returns>
		public bool ContainsPrivateKey (long keyId) {
			PgpSecretKeyRing tmp = null;
			try {
				// it will throw exception if there are no private keys in the key store
				tmp = FindSecretKeyRing(keyId);
			} catch (WrongPrivateKeyException) {
				return false;
			}

			if (tmp != null) {
				return true;
			}
			
			return false;
		}
		
		/// <summary>
		/// Loads the contents of a keystore from its InputStream into memory.
		/// The keystore format should be PGP compliant - please see the http://www.ietf.org/rfc/rfc2440.txt 
		/// for details about the OpenPGP format which the KeyStore uses.
		/// 
		/// The supoorted formats at the moment are only RAW or ASCII armored KeyRings, ASCII armoerd encrypted
		/// private keys.
		/// </summary>
		/// <param name="keystoreStream">Extisting InputStream</param>
		/// <param name="password">The KeyStore password (used to protect the private keys)</param>
		/// <exception cref="IOException"/>
		/// <exception cref="NonPGPDataException"/>
		/// <exception cref="WrongPasswordException"/>
		public virtual void LoadFromStream(Stream keystoreStream, String password) {
			// Loading peeks at the first object and then rewinds, so a non-seekable stream cannot
			// be loaded at all and is rejected up front.
			if(!keystoreStream.CanSeek) {
				throw new ArgumentException(CalvoRia.Pgp.Resources.KeyStoreMustSupportMarkReset,CalvoRia.Pgp.Resources.ParametersErrorTitle);
			}

			long markedStreamPosition = keystoreStream.Position;
			
			// GetDecoderStream reads ahead to detect armoring, so every branch below rewinds to
			// the marked position before handing the raw stream to the real loader; this is why
			// the stream must be seekable.
			Stream inputStream = PgpUtilities.GetDecoderStream(keystoreStream);

			if (inputStream is ArmoredInputStream) {
				// An armored stream that is already at its end holds no key blocks, so nothing is
				// loaded and the store keeps its current contents.
				if (!((ArmoredInputStream)inputStream).IsEndOfStream()) {
					keystoreStream.Position = markedStreamPosition;
					LoadKeyPairs(keystoreStream, password);
				}
			} else {
				// Only the first object decides the format: key rings go to LoadKeyPairs, while
				// literal or encrypted data is treated as a store saved by SaveToStream or
				// SaveToStreamProtected.
				KeyPacketReader factory = new KeyPacketReader(keystoreStream);

				Object obj = factory.NextPgpObject ();
                if (obj is PgpPublicKeyRing)
                {
					keystoreStream.Position = markedStreamPosition;
					LoadKeyPairs(keystoreStream, password);
				} else if (obj is PgpSecretKeyRing) {
					keystoreStream.Position = markedStreamPosition;
					LoadKeyPairs(keystoreStream, password);
				} else if (obj is PgpLiteralData) {
					keystoreStream.Position = markedStreamPosition;
					LoadPgpData(keystoreStream, password);
				} else if (obj is PgpEncryptedDataList) {
					keystoreStream.Position = markedStreamPosition;
					LoadPgpData(keystoreStream, password);
				} else {
                    throw new NonPGPDataException(CalvoRia.Pgp.Resources.NoPublicKeyRingFoundERROR);
				}
				// Indexes are rebuilt only on the binary path; the armored path above returns
				// without this call.
				RebuildIndexes();
			}

        }

        /// <summary>
        /// This method should be used for loading PGP keystores which were saved by our older clients
        /// </summary>
        /// <param name="keyStoreInputStream"></param>
        /// <param name="password"></param>
        private void LoadPgpData(Stream keyStoreInputStream, String password)
		{
			
			Stream ins = PgpUtilities.GetDecoderStream(keyStoreInputStream);
            PgpObjectFactory factory = new PgpObjectFactory(ins);

            Object obj = factory.NextPgpObject();

            //legacy case
            if (obj is PgpLiteralData)
            {
                PgpLiteralData literalData = (PgpLiteralData)obj;
                // The cast above already succeeded, so this check only guards the later packet.
                if (literalData != null)
                {
                    byte[] publicKeyRings = ReadLiteralData(literalData);
                    KeyStore_InitPublicKeys(publicKeyRings);

                    // lets see if there are private keys too
                    literalData = (PgpLiteralData)factory.NextPgpObject();
                    if (literalData != null)
                    {
                        byte[] privateKeyRings = ReadLiteralData(literalData);
                        KeyStore_InitPrivateKeys(privateKeyRings);
                    }

                }
            }
            else if(obj is PgpEncryptedDataList) {
				
				PgpEncryptedDataList pbe = (PgpEncryptedDataList) obj;
				// Only the first password-based packet in the list is tried; a store written by
				// SaveToStreamProtected carries exactly one.
				PgpPbeEncryptedData encryptedData = (PgpPbeEncryptedData) pbe[0];
				Stream inputStream = null;
				try {
					inputStream = encryptedData.GetDataStream(password.ToCharArray());	
				} catch (PgpDataValidationException e) {
					// A data validation error while opening the packet is reported as a wrong
					// password, keeping the inner cause.
					throw new WrongPasswordException(CalvoRia.Pgp.Resources.WrongPasswordERROR,e.GetBaseException());
				}
				factory = new PgpObjectFactory(inputStream);

				// The encrypted payload must hold two literal packets in this order, public rings
				// then secret rings, matching the order SaveToStreamProtected writes them.
				PgpLiteralData publicKeyLit = (PgpLiteralData) factory.NextPgpObject();
				byte[] publicKeyRings = ReadLiteralData(publicKeyLit);

                DateTime pubKeysLastModificationTime = publicKeyLit.ModificationTime;

				PgpLiteralData privateKeyLit = (PgpLiteralData) factory.NextPgpObject();
				byte[] privateKeyRings = ReadLiteralData(privateKeyLit);

                DateTime privateKeysLastModificationTime = privateKeyLit.ModificationTime;

				// The integrity check can only run after both packets have been read to the end,
				// so nothing is applied to the store until it passes; a failed check leaves the
				// store unchanged.
				if (!encryptedData.IsIntegrityProtected()) {
					throw new PgpDataValidationException(CalvoRia.Pgp.Resources.NotIntegrityProtectedERROR);
				} else {
					if (!encryptedData.Verify()) {
						throw new PgpDataValidationException(CalvoRia.Pgp.Resources.IntegrityCheckFaildERROR);
					}
					else {
						// it's OK we can read the keystore
						KeyStore_InitPublicKeys(publicKeyRings);
						KeyStore_InitPrivateKeys(privateKeyRings);

                        // The stored modification times are kept so that a later protected save
                        // writes the same timestamps back.
                        this.publicKeysTimestamp = pubKeysLastModificationTime;
                        this.secretKeysTimestamp = privateKeysLastModificationTime;
					}
				}
			}

		}
		

        public void LoadFromStream(Stream keystoreStream)
        {
			// An empty password is passed, so only unencrypted or armored key data loads here; an
			// encrypted store would fail to open.
			LoadFromStream (keystoreStream, string.Empty);
		}

        /// <summary>
        /// Both packets are written with the current UTC time and no encryption; the public packet
        /// must come first because LoadPgpData reads them in that order.
        /// </summary>
        public void SaveToStream(Stream keystoreStream)
        {
            WriteLiteralData(keystoreStream, Resources.PgpPublicKeyComment, DateTime.UtcNow, this.GetPublicKeysData());
			WriteLiteralData(keystoreStream, Resources.PgpSecretKeyComment, DateTime.UtcNow, this.GetSecretKeysData());
		}
		
		/// <summary>
		/// Saves the keystore to a stream encrypted with the KeyStore password (used)
		/// when we load the keystore.
		/// </summary>
        /// <param name="keyStoreStream">Output (destination) stream</param>
		/// <param name="keyStorePassword">password for encrypting the keystore - the keystore will 
		/// be read with this password.</param>
		/// <exception cref="IOException"/>
        public void SaveToStreamProtected(Stream keyStoreStream, String keyStorePassword)
        {
            if (keyStoreStream == null)
            {
                throw new ArgumentNullException(Resources.ParameterKeyStoreOutputStreamCanNotBeNULL);
            }
            if (keyStorePassword == null)
            {
                throw new ArgumentNullException(Resources.ParameterKeyStorePasswordCanNotBeNULL);
            }
            // Aes256 with integrity protection is required, because LoadPgpData refuses encrypted
            // data that is not integrity protected.
            PgpEncryptedDataGenerator cPK = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes256,true);
			
			try {
				cPK.AddMethod(keyStorePassword.ToCharArray());
				// The 1024-byte buffer makes the encrypted output use partial-length packets, so
				// the total length does not need to be known in advance.
				using (Stream encryptedOut = cPK.Open(keyStoreStream, new byte[1 << 10])) {

                    // save public keys first

                    this.WriteLiteralData(encryptedOut, Resources.PgpPublicKeyComment, publicKeysTimestamp, this.GetPublicKeysData());
                    this.WriteLiteralData(encryptedOut, Resources.PgpSecretKeyComment, secretKeysTimestamp, this.GetSecretKeysData());
				}
			} catch(PgpException e){
				// Library PGP errors are turned into IOException to match the documented exception
				// of this method.
				throw new IOException(CalvoRia.Pgp.Resources.PgpExceptionThrown + e);
			}
		}

        public void SaveToFile(String keyStoreFile)
        {
            // File.Create truncates an existing file, so a failed save can leave a partial store
            // behind.
            using (Stream fileOut = System.IO.File.Create(keyStoreFile))
            {
                this.SaveToStream(fileOut);
            }
        }

        public void SaveToFileProtected(String keyStoreFile, String keyStorePassword)
        {
            using (Stream fileOut = System.IO.File.Create(keyStoreFile))
            {
                this.SaveToStreamProtected(fileOut, keyStorePassword);
            }
        }

		/// <summary>
		/// Notifies the registered handler that the keystore should be saved.
		/// </summary>
		public virtual void Save() {
			// Forcing the event notifies the handler even when no change has been recorded since
			// the last load.
			RaiseChanged (true);
		}
		
		/// <summary>
		/// Notifies the registered handler if the keystore was modified.
		/// </summary>
		/// <param name="force">If set to <c>true</c> the handler is notified regardless of whether the keys were changed since last load</param>
		private void RaiseChanged(bool force)
		{
            // Without force, the handler runs only when the store is dirty; with no handler set,
            // nothing happens either way.
            if (!force && !isDirty)
            {
                // nothig to do
                return;
            }
            else
            {
                if (this.changeHandler != null)
                {
                    this.changeHandler(this, new EventArgs());
                }
                return;
            }
        }

        /// <summary>
        /// Sign a public key, marking this key entry as trysted.
        /// </summary>
        /// <param name="keyUserId"></param>
        /// <param name="signingKeyUserId"></param>
        /// <param name="signingKeyPassword"></param>
        /// <exception cref="IOException"></exception>
        /// <exception cref="System.Security.SecurityException"></exception>
        public void SignPublicKey(String keyUserId, String signingKeyUserId, String signingKeyPassword)
        {
            SignPublicKey(keyUserId, signingKeyUserId, signingKeyPassword, true);
        }

        /// <summary>
        /// Sign a public key, marking this key entry as trysted.
        /// </summary>
        /// <param name="keyUserId"></param>
        /// <param name="signingKeyUserId"></param>
        /// <param name="signingKeyPassword"></param>
        /// <param name="exportable">If set to true the signature that will be used to sign the key won't be marked as non exportable (local), and the signed key will be exportable</param>
        /// <exception cref="IOException"></exception>
        /// <exception cref="System.Security.SecurityException"></exception>
        public void SignPublicKey(String keyUserId, String signingKeyUserId, String signingKeyPassword, bool exportable)
        {
            PgpPublicKeyRing signedKeyRing = GetPublicKeyRing(keyUserId);
            // The ring's first key, its primary key, is the one certified.
            PgpPublicKey publicKey = signedKeyRing.GetPublicKey();

            PgpSecretKey signingKey = null;
            // The signer is the primary secret key of the first ring that matches the user id.
            signingKey = GetSecretKeyRingByUserId(signingKeyUserId).GetSecretKey();

            SignPublicKey(signedKeyRing, publicKey, keyUserId, signingKey, signingKeyPassword, exportable);
        }
        /// <summary>
		/// Change the password for the private keys (used for opening of the private keys).
		/// </summary>
		/// <param name="userId"></param>
		/// <param name="oldPassword"></param>
		/// <param name="newPassword"></param>
		/// <returns></returns>
		/// <exception cref="WrongPasswordException"></exception>
		/// <exception cref="System.Security.SecurityException"></exception>
		public bool ChangePrivateKeyPassword(String userId, String oldPassword, String newPassword) {
			// Only the first matching ring has its password changed; a true result means that ring
			// was re-encrypted and imported again.
			ICollection keyMatches = FindSecretKeyRings(userId);
			
			foreach (PgpSecretKeyRing secretKeyRing in keyMatches) {
				// The same cipher protecting the key now is reused for the new password.
				SymmetricKeyAlgorithmTag keyEncryptionAlgorithmID = secretKeyRing.GetSecretKey().KeyEncryptionAlgorithm;
				try {
					PgpSecretKeyRing newSecretRing = PgpSecretKeyRing.CopyWithNewPassword(secretKeyRing, 
					                                                                      oldPassword.ToCharArray(), 
                                                                                         newPassword.ToCharArray(),
					                                                                      keyEncryptionAlgorithmID, 
					                                                                      new SecureRandom());
					ImportSecretKeyRing(newSecretRing);
					return true;
				}
				catch (PgpException e) {
					// A wrong old password shows up in the library as an error whose message
					// starts with "checksum"; any other PGP error is rethrown as it is.
					if (e.Message.ToLower().StartsWith("checksum")) {
						throw new WrongPasswordException(Resources.WrongPasswordERROR, e);
					} else {
						// Rethrowing with "throw e" resets the stack trace to this point.
						throw e;
					}
				}
			}

			return false;
		}

        public static bool CheckPassword(Stream keyStoreStream, String password)
        {
            bool isCorrectPass = false;

            using (Stream inputStream = PgpUtilities.GetDecoderStream(keyStoreStream))
            {
                try
                {
                    PgpObjectFactory factory = new PgpObjectFactory(inputStream);
                    // A store not starting with an encrypted data list fails the cast with
                    // InvalidCastException, which is not caught here and so reaches the caller
                    // instead of giving false.
                    PgpEncryptedDataList encryptedList = (PgpEncryptedDataList)factory.NextPgpObject();
                    PgpPbeEncryptedData pbeKeyStoreData = (PgpPbeEncryptedData)encryptedList[0];
                    
                    // we will try to read the encrypted key store - direct decipher method will throw pgp exception if wrong 
                    // password is supplied.

                    pbeKeyStoreData.GetDataStream(password.ToCharArray());

                    // if we're still here the password is correctly supplied.
                    isCorrectPass = true;

                }
                catch (PgpException) { }

                return isCorrectPass;
            }
        }

		/// <summary>
		/// Check if the selected password can read the keyStore
		/// </summary>
		/// <returns>true if the password is correct (BouncyCastle PGP implementation throws the exception 
		/// while trying to extract the keystore contents using the wrong password)</returns>
		/// <param name="keyStoreFileName">Key store file.</param>
		/// <param name="password">Password.</param>
		public static bool CheckPassword(String keyStoreFileName, String password) {
			// A missing file is reported by exception rather than false.
			if (!File.Exists(keyStoreFileName)) {
				throw new FileNotFoundException(String.Format(CalvoRia.Pgp.Resources.KeyStoreNoNeedToCheckPasswordAsTheKeystoreIsEmpty, keyStoreFileName));
			}
			
			using (Stream inputStream = File.OpenRead(keyStoreFileName))
            {
                return CheckPassword(inputStream, password);
			}
		}
		
		/// <summary>
		/// Change the password for the private keys (used for opening of the private keys).
		/// </summary>
		/// <param name="keyId"></param>
		/// <param name="oldPassword"></param>
		/// <param name="newPassword"></param>
		/// <exception cref="WrongPasswordException"></exception>
		/// <exception cref="System.Security.SecurityException"></exception>
		public void ChangePrivateKeyPassword(long keyId, String oldPassword, String newPassword) {
			PgpSecretKeyRing secretKeyRing = GetSecretKeyRingByKeyId(keyId);
			
			SymmetricKeyAlgorithmTag keyEncryptionAlgorithmID = secretKeyRing.GetSecretKey().KeyEncryptionAlgorithm;
			try {
				// A null password is taken as an empty one, so keys without a passphrase can be
				// set or cleared.
				secretKeyRing = PgpSecretKeyRing.CopyWithNewPassword(secretKeyRing, 
				                                                     oldPassword == null ? string.Empty.ToCharArray() : oldPassword.ToCharArray(), 
				                                                     newPassword == null ? string.Empty.ToCharArray() : newPassword.ToCharArray(), 
				                                                     keyEncryptionAlgorithmID, new SecureRandom());

                ImportSecretKeyRing(secretKeyRing);
			}
			catch(PgpException e) {
				if(e.Message.ToLower().StartsWith("checksum")) {
					throw new WrongPasswordException(Resources.WrongPasswordERROR, e);
				} else {
					throw e;
				}
			}
		}
		
		/// <summary>
		/// Delete a key pair with the specified name (including the public key too)
		/// </summary>
		/// <param name="userId"></param>
		/// <returns></returns>
		/// <exception cref="IOException"></exception>
		public bool DeleteKeyPair(String userId) {
			// first look for the public key
			long keyID = -1L;
			// Only the first public ring that matches is deleted, along with the secret ring of
			// the same key id.
			bool found = false;
			foreach (PgpPublicKeyRing publicKeyRing in FindPublicKeyRings(userId)) {
				if (!this.publicKeyBundle.Contains(publicKeyRing.GetPublicKey().KeyId))
					continue;
                this.publicKeyBundle = PgpPublicKeyRingBundle.RemovePublicKeyRing(this.publicKeyBundle, publicKeyRing);
				RemovePublicRing(publicKeyRing);
				KeyPairs.Remove (publicKeyRing.GetPublicKey().KeyId);
				RaiseLogFormatted(CalvoRia.Pgp.Resources.KeyPairDeleted, KeyPairInformation.KeyIdToHex(publicKeyRing.GetPublicKey().KeyId));
				keyID = publicKeyRing.GetPublicKey().KeyId;
				found = true;
				break;
			}
			
			if(found) {
				
				// FindSecretKeyRing throws when the store holds no secret keys, so deleting a
				// public-only key then fails after the public part is already removed.
				PgpSecretKeyRing privateKeyRing = FindSecretKeyRing(keyID);
				if(privateKeyRing != null) {
					this.secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(this.secretKeyBundle, privateKeyRing);
					DetachPrivateRing(privateKeyRing);
					RaiseLogFormatted(CalvoRia.Pgp.Resources.SecretKeyPairDeleted, KeyPairInformation.KeyIdToHex(keyID));
				}
				
			} else {
				// With no public match, the first matching secret ring is removed alone; found
				// stays false even though a key was deleted.
				ICollection privKeyRings = FindSecretKeyRings(userId);
				foreach(PgpSecretKeyRing privateKeyRing in privKeyRings) {
                    this.secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(this.secretKeyBundle, privateKeyRing);
                    DetachPrivateRing(privateKeyRing);
					RaiseLogFormatted(CalvoRia.Pgp.Resources.SecretKeyPairDeleted, KeyPairInformation.KeyIdToHex(privateKeyRing.GetPublicKey().KeyId));
					break;
				}
			}
			
			// save the key to the file if needed
			this.RaiseChanged(false);

			return found;
		}
		
		/// <summary>
		/// Delete an ADK from a key.
		/// </summary>
		/// <returns>The modified key.</returns>
		/// <param name="keyUserId">Key user identifier.</param>
		/// <param name="privateKeyPassword">Private key password.</param>
		/// <param name="adkIndex">Index of the ADK to be removed.</param>
		/// <exception cref="IOException">IO exception.</exception>
		/// <exception cref="System.Security.SecurityException">Security exception.</exception>
		public KeyPairInformation DeleteAdkKey(String keyUserId, String privateKeyPassword, int adkIndex) {
			PgpPublicKeyRing keyRing = GetPublicKeyRing(keyUserId);
			// The ADK index counts across all self-signatures of the primary key, in signature
			// order.
			return DeleteAdkKey(keyRing.GetPublicKey().KeyId, privateKeyPassword, adkIndex);		
		}
		
		/// <summary>
		/// Delete an ADK from a key.
		/// </summary>
		/// <returns>The modified key.</returns>
		/// <param name="keyId">Key identifier.</param>
		/// <param name="privateKeyPassword">Private key password.</param>
		/// <param name="adkIndex">Index of the ADK to be removed.</param>
		/// <exception cref="IOException">IO exception.</exception>
		/// <exception cref="System.Security.SecurityException">Security exception.</exception>
		public KeyPairInformation DeleteAdkKey(long keyId, String privateKeyPassword, int adkIndex) {
			PgpPublicKeyRing keyRing = FindPublicKeyRingByKeyId(keyId);
			if (keyRing == null) {
				throw new WrongPublicKeyException (Resources.NoKeyFoundKeyIdERROR + keyId);
			}
			
			PgpPublicKey key = keyRing.GetPublicKey();
			
			
			PgpSecretKeyRing privateKeyRing = FindSecretKeyRing(key.KeyId);
			if (privateKeyRing == null) {
				throw new WrongPrivateKeyException(Resources.NoPrivateKeyFoundKeyIdERROR + keyId);
			}
			
			// try to find any ADK sub packet
            int adkCounter = 0;
            foreach (PgpSignature certification in key.GetSignatures())
            {
                int allAdks = 0;
                IList filteredVector = PgpConversionHelper.CreateList();
				// skip no ADK signatures
				if ( null != certification.GetHashedSubPackets()) {
                    foreach (SignatureSubpacket sub in certification.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.Placeholder))
                    {
                        byte[] fingerprint = sub.GetData();
                        // Only self-signatures are checked, and only placeholder subpackets whose
                        // first two bytes are 128 and 17.
                        if (certification.KeyId == key.KeyId && fingerprint[0] == 128 && fingerprint[1] == 17) {
                            if (adkCounter != adkIndex) {
                                filteredVector.Add(sub);
                            }
                            adkCounter++;
                            allAdks++;
                        }
                    }
                }

				// A difference means this signature held the targeted ADK; the first such
				// signature is rebuilt and the method returns.
				if(filteredVector.Count != allAdks) {
					// All other hashed subpackets are copied unchanged and the kept ADK entries
					// are added back as placeholders.
					SubpacketBuilder tmp = CopySubpacketsExcept(certification.GetHashedSubPackets(), SignatureSubpacketTag.Placeholder);
					
					foreach(SignatureSubpacket subPacket in filteredVector) {
						tmp.AddPlaceholder(false, subPacket.GetData());
					}
					
					PgpSignatureSubpacketVector newHashedSubPackets = tmp.Generate();
					PgpSignatureGenerator signatureGenerator = new PgpSignatureGenerator(certification.KeyAlgorithm, certification.HashAlgorithm);
					// The old certification comes off the key before the new one is made, so the
					// key ends up with only the rebuilt signature.
					PgpPublicKey newKey = PgpPublicKey.RemoveCertification(key, certification);
					// The primary secret key is unlocked with the given password to re-sign the
					// key; a wrong password fails here before the ring is changed.
					signatureGenerator.InitSign(certification.SignatureType, PgpConversionHelper.ExtractPrivateKey(privateKeyRing.GetSecretKey(), privateKeyPassword));
					signatureGenerator.SetHashedSubpackets(newHashedSubPackets);
					
					signatureGenerator.SetUnhashedSubpackets(certification.GetUnhashedSubPackets());
					PgpSignature newCertification = null;
					// A primary user id signature, or a user id certification, is re-issued over
					// the user id it certified (else the first user id of the key); otherwise it
					// is re-issued as a direct key signature.
					if (newHashedSubPackets.IsPrimaryUserId() || certification.IsCertification()) {
						string primaryUserID = null;
						foreach (string uid in key.GetUserIds()) {
							primaryUserID = uid;
							break;
						}
						foreach (string uid in key.GetUserIds()) {
							foreach (PgpSignature idSig in key.GetSignaturesForId(uid)) {
								if (idSig == certification) primaryUserID = uid;
							}
						}
						
						newCertification = signatureGenerator.GenerateCertification(primaryUserID, newKey);
						newKey = PgpPublicKey.AddCertification(newKey, primaryUserID, newCertification);
					} else {
						newCertification = signatureGenerator.GenerateCertification(keyRing.GetPublicKey(), newKey);
						newKey = PgpPublicKey.AddCertification(newKey, newCertification);
					}

                    // Key rings cannot be changed in place, so the key is removed and the new copy
                    // inserted before the ring is stored again.
                    keyRing = PgpPublicKeyRing.RemovePublicKey(keyRing, key);
                    keyRing = PgpPublicKeyRing.InsertPublicKey(keyRing, newKey);
                    UpdatePublicKeyRing(keyRing);

					return (KeyPairInformation) KeyPairs[keyRing.GetPublicKey().KeyId];
				}
			}
			// Reached when adkIndex is negative or not below the number of ADKs found.
			throw new IndexOutOfRangeException(Resources.InvalidAdkNumberERROR);
		}

		/// <summary>
		/// Delete a jpeg image from a PGP key
		/// </summary>
		/// <param name="userId">UserId.</param>
		/// <param name="imageId">Image identifier.</param>
		public bool DeleteJpegImage(String userId, int imageId) {
			ICollection keyRings = FindPublicKeyRings(userId);
			foreach (PgpPublicKeyRing publicKeyRing in keyRings) {
				// Only the first matching ring is used.
				return DeleteJpegImage(publicKeyRing.GetPublicKey().KeyId, imageId);
			}

			throw new WrongPublicKeyException(Resources.NoKeyFoundIDERROR + userId);
		}

		/// <summary>
		/// Delete a jpeg image from a PGP key
		/// </summary>
		/// <param name="keyId">Key identifier.</param>
		/// <param name="imageId">Image identifier.</param>
		public bool DeleteJpegImage(long keyId, int imageId) {
			PgpPublicKeyRing publicKeyRing = FindPublicKeyRingByKeyId(keyId);
			if (publicKeyRing == null) {
				throw new WrongPublicKeyException(Resources.NoKeyFoundKeyIdERROR + keyId);
			}
			
			PgpPublicKey publicKey = publicKeyRing.GetPublicKey();
			int counter = 0;
			// Only attributes carrying an image count toward the index, so imageId 0 is the first
			// image, skipping other attribute kinds.
			foreach (PgpUserAttributeSubpacketVector userAttributes in publicKey.GetUserAttributes()) {
				if (userAttributes.GetImageAttribute() != null) {
					if (imageId == counter) {
						// A null result means the attribute had no certification to remove; the
						// key stays unchanged and false is returned.
						PgpPublicKey signedKey = PgpPublicKey.RemoveCertification(publicKey, userAttributes);
						
						if (signedKey != null) {
							publicKeyRing = PgpPublicKeyRing.RemovePublicKey(publicKeyRing, publicKey);
							publicKeyRing = PgpPublicKeyRing.InsertPublicKey(publicKeyRing, signedKey);
							UpdatePublicKeyRing(publicKeyRing);
							return true;
						} else {
							return false;
						}
					}
					counter++;
				}
			}
			// Reached when imageId is negative or not below the number of images.
			throw new IndexOutOfRangeException(Resources.InvalidImageIndexERROR);
		}
	    
		/// <summary>
		/// Get the contents of an embedded JPEG image in the key
		/// </summary>
		/// <returns>The jpeg image data.</returns>
		/// <param name="userId">User identifier.</param>
		/// <param name="imageIndex">Image index.</param>
		public Byte[] GetJpegImageData(String userId, int imageIndex) {
			ICollection keyRings = FindPublicKeyRings(userId);
			foreach (PgpPublicKeyRing publicKeyRing in keyRings) {
				return GetJpegImageData(publicKeyRing.GetPublicKey().KeyId, imageIndex);
			}
			
			throw new WrongPublicKeyException(Resources.NoKeyFoundIDERROR + userId);
		}
		
		/// <summary>
		/// Get the contents of an embedded JPEG image in the key
		/// </summary>
		/// <returns>The jpeg image data.</returns>
		/// <param name="keyId">Key identifier.</param>
		/// <param name="imageIndex">Image index.</param>
		public Byte[] GetJpegImageData(long keyId, int imageIndex) {
			PgpPublicKeyRing publicKeyRing = FindPublicKeyRingByKeyId(keyId);
			if (publicKeyRing == null) {
				throw new WrongPublicKeyException(Resources.NoKeyFoundKeyIdERROR + keyId);
			}
			
			PgpPublicKey publicKey = publicKeyRing.GetPublicKey();
			int counter = 0;
            foreach (PgpUserAttributeSubpacketVector userAttributes in publicKey.GetUserAttributes())
            {
                if (userAttributes.GetImageAttribute() != null)
                {
                    if (imageIndex == counter)
                    {
                        // The image bytes are returned as the attribute holds them, without its
                        // header.
                        return userAttributes.GetImageAttribute().GetImageData();
                    }
                    counter++;
                }
			}
			
			throw new IndexOutOfRangeException(Resources.InvalidImageIndexERROR);
		}
		
		/// <summary>
		/// Get the number of JPEG images embedded in the key
		/// </summary>
		/// <returns>The jpeg images count.</returns>
		/// <param name="userId">User identifier.</param>
		public int GetJpegImagesCount(String userId) {
			PgpPublicKeyRing keyRing = GetPublicKeyRing(userId);
			return GetJpegImagesCount(keyRing.GetPublicKey().KeyId);
		}
		
		/// <summary>
		/// Get the number of JPEG images embedded in the key
		/// </summary>
		/// <returns>The jpeg images count.</returns>
		/// <param name="keyId">Key identifier.</param>
		public int GetJpegImagesCount(long keyId) {
			PgpPublicKeyRing publicKeyRing = FindPublicKeyRingByKeyId(keyId);
			if (publicKeyRing == null) {
				throw new WrongPublicKeyException(Resources.NoKeyFoundKeyIdERROR + keyId);
			}
			
			PgpPublicKey publicKey = publicKeyRing.GetPublicKey();
			int counter = 0;
            foreach (PgpUserAttributeSubpacketVector userAttributes in publicKey.GetUserAttributes())
            {
                if (userAttributes.GetImageAttribute() != null)
                {
                    counter++;
                }
			}
			
			return counter;
		}
		
		/// <summary>
		/// Get the number of ADK keys for this key
		/// </summary>
		/// <returns>The adk keys count.</returns>
		/// <param name="userId">User identifier.</param>
		public int GetAdkKeysCount(String userId) {
			PgpPublicKeyRing keyRing = GetPublicKeyRing(userId);
			return GetAdkKeysCount(keyRing.GetPublicKey().KeyId);
		}
		
		/// <summary>
		/// Get the number of ADK keys for this key
		/// </summary>
		/// <returns>The adk keys count.</returns>
		/// <param name="keyId">Key identifier.</param>
		public int GetAdkKeysCount(long keyId) {
			PgpPublicKeyRing keyRing = FindPublicKeyRingByKeyId(keyId);
			if (keyRing == null) {
				throw new WrongPublicKeyException(Resources.NoKeyFoundKeyIdERROR + keyId);
			}
			
			PgpPublicKey key = keyRing.GetPublicKey();
			int adkCounter = 0;

            // Unlike DeleteAdkKey, subkey signatures are counted here too, though only those made
            // by the primary key.
            foreach (PgpPublicKey subkey in keyRing.GetPublicKeys())
            {
                foreach (PgpSignature certification in subkey.GetSignatures())
                {
                    if (certification.GetHashedSubPackets() != null)
                    {
                        foreach (SignatureSubpacket sub in certification.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.Placeholder))
                        {
                            byte[] fingerprint = sub.GetData();
                            if (certification.KeyId == key.KeyId && fingerprint[0] == 128 && fingerprint[1] == 17)
                            {
                                adkCounter++;
                            }
                        }
                    }
                }
			}
			
			return adkCounter;
		}
    }
}
