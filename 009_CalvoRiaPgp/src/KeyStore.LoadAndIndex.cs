using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Bcpg;
using CalvoRia.Pgp.Logging;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Utilities.IO;
using CalvoRia.Pgp.Exceptions;
using Org.BouncyCastle.Security.Certificates;


namespace CalvoRia.Pgp
{
	public partial class KeyStore
	{
		public delegate void KeyNotFoundHandler(KeyStore store, KeyNotFoundEventArgs e);


		/// <summary>
		/// Event arguments for KeyNotFoundHandler
		/// </summary>
		public class KeyNotFoundEventArgs : EventArgs
		{
			/// <summary>
			/// Setting the KeyId also sets
			/// the hex id computed from it.
			/// </summary>
			public long KeyId
			{
				get
				{
					return keyId;
				}
				set
				{
					keyId = value;
					KeyHexValue = CalvoRia.Pgp.KeyPairInformation.KeyIdToHex(keyId);
				}
			}


			public string KeyHexId
			{
				get
				{
					return KeyHexValue;
				}
			}


			public string UserId
			{
				get
				{
					return UserIdValue;
				}
			}

			/// <summary>
			/// True - if the key is public
			/// False - if the key is private
			/// </summary>
			public bool IsPublic
			{
				get
				{
					return IsPublicKey;
				}
			}


			private long keyId;


			internal bool IsPublicKey = true;


			internal string KeyHexValue = string.Empty;


			internal string UserIdValue = string.Empty;


			public KeyNotFoundEventArgs(bool isPublic)
			{
				this.IsPublicKey = isPublic;
			}
		}

		public delegate void SaveHandler(KeyStore store, EventArgs e);

		#region Properties

		private PgpSecretKeyRing FindSecretKeyRing(long keyId)
		{
			try
			{
				return secretKeyBundle.GetSecretKeyRing(keyId);
			}
			catch (PgpException e)
			{
				throw new CalvoRia.Pgp.Exceptions.WrongPrivateKeyException(e.Message, e);
			}
		}


		private void AddSigningSubKey(PgpKeyRingGenerator generator, PgpKeyPair subKey, PgpKeyPair key)
		{
			PgpSignatureSubpacketGenerator hashedGen = new PgpSignatureSubpacketGenerator();

			// Set flags
			hashedGen.SetKeyFlags(false, Org.BouncyCastle.Bcpg.Sig.KeyFlags.SignData);

			PgpSignatureGenerator sGen = null;

			sGen = new PgpSignatureGenerator(subKey.PublicKey.Algorithm, HashAlgorithmTag.Sha1);

			sGen.InitSign(PgpSignature.PrimaryKeyBinding, subKey.PrivateKey);

			hashedGen.SetEmbeddedSignature(false, sGen.GenerateCertification(key.PublicKey, subKey.PublicKey));

			generator.AddSubKey(subKey, hashedGen.Generate(), null);
		}

		/// <summary>
		/// Adds a sub key for encryption to the key ring generator
		/// </summary>
		/// <param name="generator"></param>
		/// <param name="subKey"></param>
		private void AddEncryptionSubKey(PgpKeyRingGenerator generator, PgpKeyPair subKey)
		{
			PgpSignatureSubpacketGenerator hashedGen = new PgpSignatureSubpacketGenerator();

			// Set flags
			hashedGen.SetKeyFlags(false, Org.BouncyCastle.Bcpg.Sig.KeyFlags.EncryptStorage | Org.BouncyCastle.Bcpg.Sig.KeyFlags.EncryptComms);

			generator.AddSubKey(subKey, hashedGen.Generate(), null);
		}

		/// <summary>
		/// Imports key(s) from the specified stream. The password is the pass phrase for the
		/// private key or for the sub keys in case there are such.
		/// </summary>
		/// <param name="keyStream"></param>
		/// <param name="password"></param>
		/// <returns></returns>
		internal KeyPairInformation[] LoadKeyPairs(Stream keyStream, string password)
		{
			RaiseLog(StringTable.Get(1487043645));

			IDictionary keys = PgpConversionHelper.CreateDictionary();

			KeyPairInformation key;

			KeyPairInformation pub;

			// Retrieve all possible keys
			IList kl = ReadKeyRings(keyStream, password);
			foreach (object current in kl)
			{
				if (current is PgpPublicKeyRing)
				{
					PgpPublicKeyRing c = (PgpPublicKeyRing)current;

					pub = ImportPublicKey(new MemoryStream(c.GetEncoded()));

					// Prevent same key imports
					keys[pub.KeyId] = pub;
				}
				else if (current is PgpSecretKeyRing)
				{
					PgpSecretKeyRing s = (PgpSecretKeyRing)current;

					key = ImportPrivateKey(new MemoryStream(s.GetEncoded()));

					// Prevent same key imports
					keys[key.KeyId] = key;
				}
			}

			RaiseChanged(false);

			return PgpConversionHelper.ToTypedArrayFromCollection<KeyPairInformation>(keys.Values);
		}

		/// <summary>
		/// Loads key file by provided file path
		/// </summary>
		/// <param name="keyFile"></param>
		/// <param name="password"></param>
		/// <returns></returns>
		protected virtual IList loadKeyFile(string keyFile, string password)
		{
			using (Stream keyIn = File.OpenRead(keyFile))
			{
				return ReadKeyRings(keyIn, password);
			}
		}

		/// <summary>
		/// Load key(s) from an input stream. Decrypt with the specified password
		/// </summary>
		/// <param name="inputStream"></param>
		/// <param name="password"></param>
		/// <returns></returns>
		private IList ReadKeyRings(Stream inputStream, string password)
		{
			// A seekable input is used in place and a non-seekable one is copied into memory,
			// because the certificate and PKCS#12 fallbacks below rewind to position 0 and read
			// the same bytes again.
			Stream fixedStream = new MemoryStream();

			if (inputStream.CanSeek)
			{
				fixedStream = inputStream;
			}
			else
			{
				PgpConversionHelper.CopyStream(inputStream, fixedStream);
			}
			fixedStream.Position = 0;
			inputStream = fixedStream;

			Stream memStream = inputStream;

			IList rings = PgpConversionHelper.CreateList();

			bool lookupTack = false;

			// The armor header is normalized before the decoder stream is chosen, so the decoder
			// sees a header it can recognize as armored input.
			Stream keyInput;
			try
			{
				keyInput = PgpConversionHelper.NormalizeArmorHeader(memStream);
				keyInput = PgpUtilities.GetDecoderStream(keyInput);
			}
			catch (ArmoredInputException)
			{
				// Binary data such as a DER certificate or PKCS#12 store is read as armor, whose
				// header check fails when a line break and a dash are followed by bytes that are not
				// UTF-8. It holds no OpenPGP key, and the X.509 readers below take it.
				keyInput = new MemoryStream();
			}

			if (keyInput is ArmoredInputStream)
			{
				ArmoredInputStream aIn = (ArmoredInputStream)keyInput;

				// Armored input can hold several armored blocks one after another. Reading stops
				// at the end of the stream or when a parse reports unreadable data, so a corrupt
				// block cannot cause an endless loop.
				while (!aIn.IsEndOfStream() && !lookupTack)
				{
					IList foundKeyRings = ParseKeyRings(aIn, password, out lookupTack);

					foreach (object obj in foundKeyRings)
					{
						rings.Add(obj);
					}
				}
			}
			else
			{
				rings = ParseKeyRings(keyInput, password, out lookupTack);
			}

			// When no OpenPGP rings were found, the same bytes are tried as an X.509 certificate.
			// A CertificateException means the data is not a certificate, so the next fallback is
			// tried.
			if (rings.Count == 0)
			{
				memStream.Position = 0;
				keyInput = memStream;
				try
				{
					return ImportFromCertificate(inputStream, password);
				}
				catch (CertificateException)
				{
					// IGNORE
				}
			}

			// Last fallback: the bytes are read as a PKCS#12 bundle. Cast and null errors from
			// parsing data that is not PKCS#12 are swallowed, and an empty list is returned.
			if (rings.Count == 0)
			{
				memStream.Position = 0;
				keyInput = memStream;

				try
				{
					PgpSecretKeyRingBundle secretKeyRingBundle = PgpConversionHelper.CreateSecretKeyRingFromPkcs12(keyInput, password);

					if (secretKeyRingBundle != null)
					{
						foreach (PgpSecretKeyRing sKeyRing in secretKeyRingBundle.GetKeyRings())
						{
							rings.Add(sKeyRing);
						}
					}
				}
				catch (IOException e)
				{
					String message = e.Message;

					// Wrong password is recognized by the error message
					if (!string.IsNullOrEmpty(password) && (message.IndexOf("checksum mismatch") != -1))
					{
						throw new CalvoRia.Pgp.Exceptions.WrongPasswordException(e.Message);
					}
				}
				catch (InvalidCastException)
				{
					// IGNORE
				}
				catch (NullReferenceException)
				{
					// IGNORE
				}
			}

			return rings;
		}



		/// <summary>
		/// Creates a public key ring from an X.509 certificate
		/// </summary>
		/// <param name="inputStream"></param>
		/// <param name="password"></param>
		/// <returns></returns>
		private IList ImportFromCertificate(Stream inputStream, string password)
		{
			IList rings = PgpConversionHelper.CreateList();

			X509Certificate x509Cert = new X509CertificateParser().ReadCertificate(inputStream);

			if (x509Cert == null)
			{
				throw new CertificateException();
			}

			AsymmetricKeyParameter publicKey = x509Cert.GetPublicKey();

			// Only RSA certificates are accepted. A newly generated 1024-bit DSA master key
			// certifies the RSA key, which becomes a subkey that keeps the certificate's NotBefore
			// as its creation time.
			if (publicKey is RsaKeyParameters)
			{
				PgpPublicKey pgpPublicKey = new PgpPublicKey(PublicKeyAlgorithmTag.RsaGeneral,
														publicKey, x509Cert.NotBefore);

				string userId = PgpConversionHelper.FormatX509Name(x509Cert.SubjectDN);

				DsaParametersGenerator dsaParamsGen = new DsaParametersGenerator();

				dsaParamsGen.Init(1024, 25, new SecureRandom());

				DsaKeyGenerationParameters dsaKeyGenParameters =
							new DsaKeyGenerationParameters(new SecureRandom(), dsaParamsGen.GenerateParameters());

				DsaKeyPairGenerator dsaKeyPairGen = new DsaKeyPairGenerator();

				dsaKeyPairGen.Init(dsaKeyGenParameters);

				AsymmetricCipherKeyPair gKeyPair = dsaKeyPairGen.GenerateKeyPair();

				DateTime creationDate = DateTime.UtcNow;
				// The creation date is UTC unless expiration is disabled, in which case local time
				// is used.
				if (this.allowExpiration == false)
				{
					creationDate = DateTime.Now;
				}

				PgpKeyPair dsaKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.Dsa,
														   gKeyPair, creationDate);

				PgpSignatureSubpacketGenerator hashedGen = new PgpSignatureSubpacketGenerator();
				// The expiration is the certificate's validity span in seconds. For example, a
				// one-year certificate gives 365 * 86400 = 31536000.
				TimeSpan validityPeriod = x509Cert.NotAfter.Subtract(x509Cert.NotBefore);


				hashedGen.SetKeyExpirationTime(false, (long)validityPeriod.TotalSeconds);

				// The encoded certificate is stored as a notation named "x509Cert" on the
				// self-signature.
				hashedGen.AddCustomSubpacket(PgpConversionHelper.CreateBinaryNotationData("x509Cert", x509Cert.GetEncoded()));

				hashedGen.SetKeyFlags(false, Org.BouncyCastle.Bcpg.Sig.KeyFlags.CertifyOther);

				hashedGen.SetPrimaryUserId(false, true);

				PgpKeyRingGenerator keyRingGenerator =
									new PgpKeyRingGenerator(PgpSignature.DefaultCertification, dsaKeyPair, userId,
									SymmetricKeyAlgorithmTag.Cast5,
									StringTable.Get(1487043696).ToCharArray(),
									true,
									hashedGen.Generate(),
									null,
									new SecureRandom());

				// Create dummy private key
				AsymmetricKeyParameter priv =
									new RsaPrivateCrtKeyParameters(((RsaKeyParameters)publicKey).Modulus, new BigInteger("1"), new BigInteger("1"),
									new BigInteger(StringTable.Get(1487038608)), new BigInteger(StringTable.Get(1487043717)), new BigInteger("1"), new BigInteger("1"),
									new BigInteger("1"));

				PgpKeyPair rsaKeyPair =
									new PgpKeyPair(pgpPublicKey, new PgpPrivateKey(pgpPublicKey.KeyId, pgpPublicKey.PublicKeyPacket, priv));

				PgpSignatureSubpacketGenerator subKeyHashedGen = new PgpSignatureSubpacketGenerator();

				subKeyHashedGen.SetKeyFlags(true, Org.BouncyCastle.Bcpg.Sig.KeyFlags.SignData | Org.BouncyCastle.Bcpg.Sig.KeyFlags.EncryptComms | Org.BouncyCastle.Bcpg.Sig.KeyFlags.EncryptStorage);

				keyRingGenerator.AddSubKey(rsaKeyPair, subKeyHashedGen.Generate(), null);

				// The secret ring is generated and then discarded. Only the public ring is added
				// to the result.
				keyRingGenerator.GenerateSecretKeyRing();

				PgpPublicKeyRing keyRing = keyRingGenerator.GeneratePublicKeyRing();

				rings.Add(keyRing);

				return rings;
			}
			else
				throw new CertificateException("Only RSA Cert supported!");
		}

		/// <summary>
		/// Handles the PublicKeyRing so that we have the necessary indexes.
		/// If the key already exists (we can identify an already loaded key
		/// by its Id), its public ring is replaced and the indexes are updated.
		/// </summary>
		/// <param name="r"></param>
		/// <returns></returns>
		private KeyPairInformation IndexPublicRing(PgpPublicKeyRing r)
		{
			// KeyPairs is keyed by the master key id. A ring whose key is already loaded replaces
			// the existing entry's public ring instead of adding a new entry, so a private ring
			// already attached to that entry is kept.
			KeyPairInformation ci = (KeyPairInformation)KeyPairs[r.GetPublicKey().KeyId];

			// First time this key is loaded
			if (ci == null)
			{
				ci = new KeyPairInformation(DefaultKeyStoreName);
				KeyPairs.Add(r.GetPublicKey().KeyId, ci);
			}

			ci.PublicRing = r;

			// Every key in the ring, including subkeys, is indexed by user id, fingerprint and hex
			// id. The id lists never hold the same key id twice.
			string hexKeyId;
			foreach (PgpPublicKey key in r.GetPublicKeys())
			{
				// Update wit UserID
				foreach (string uId in key.GetUserIds())
				{
					if (keyIdsByUserId[uId] == null)
					{
						IList lUser = PgpConversionHelper.CreateList();
						     lUser.Add(key.KeyId);
						keyIdsByUserId.Add(uId, lUser);
					}
					else
					{
						IList lUser = (IList)keyIdsByUserId[uId];
						if (!lUser.Contains(key.KeyId))
							lUser.Add(key.KeyId);
					}
				}

				// Update with fingerPrint
				keyIdsByFingerprint[PgpConversionHelper.DecodeUtf8Bytes(Org.BouncyCastle.Utilities.Encoders.Hex.Encode(key.GetFingerprint()))] = key.KeyId;

				// Update with KeyId index
				hexKeyId = KeyPairInformation.KeyIdToHex(key.KeyId);
				if (keyIdsByHexId[hexKeyId] == null)
				{
					IList lKeyId = PgpConversionHelper.CreateList();
					lKeyId.Add(key.KeyId);
					keyIdsByHexId.Add(hexKeyId, lKeyId);
				}
				else
				{
					IList lKeyId = (IList)keyIdsByHexId[hexKeyId];
					if (!lKeyId.Contains(key.KeyId))
						lKeyId.Add(key.KeyId);
				}
			}

			return ci;
		}

		/// <summary>
		/// Removes the key from the indexes
		/// </summary>
		/// <param name="key"></param>
		private void UnindexPublicKey(PgpPublicKey key)
		{
			// An index entry is removed once its list becomes empty, so a lookup never finds an
			// empty list.
			foreach (string uId in key.GetUserIds())
			{
				IList lUser = (IList)keyIdsByUserId[uId];
				if (lUser != null)
				{
					for (int i = 0; i < lUser.Count; i++)
					{
						if ((long)lUser[i] == key.KeyId)
							lUser.RemoveAt(i);

						if (lUser.Count == 0)
							keyIdsByUserId.Remove(uId);
					}
				}
			}

			keyIdsByFingerprint.Remove(PgpConversionHelper.DecodeUtf8Bytes(Org.BouncyCastle.Utilities.Encoders.Hex.Encode(key.GetFingerprint())));

			// Update with KeyId index
			string hexKeyId = KeyPairInformation.KeyIdToHex(key.KeyId);

			IList lKeyId = (IList)keyIdsByHexId[hexKeyId];

			if (lKeyId != null)
			{
				for (int i = 0; i < lKeyId.Count; i++)
				{
					if ((long)lKeyId[i] == key.KeyId)
						lKeyId.RemoveAt(i);

					if (lKeyId.Count == 0)
						keyIdsByHexId.Remove(hexKeyId);
				}
			}
		}

		/// <summary>
		/// Removes the key ring from all the indexes
		/// </summary>
		/// <param name="r"></param>
		private void RemovePublicRing(PgpPublicKeyRing r)
		{
			KeyPairs.Remove(r.GetPublicKey().KeyId);

			foreach (PgpPublicKey key in r.GetPublicKeys())
			{
				UnindexPublicKey(key);
			}
		}

		/// <summary>
		/// Removes the private ring from the index. If all its keys are
		/// in the public key rings, only the private ring of the entry is cleared.
		/// </summary>
		/// <param name="r"></param>
		private void DetachPrivateRing(PgpSecretKeyRing r)
		{
			// A secret key that has no matching public key exists in the index only because of
			// this private ring. Such a key is unindexed, and the whole entry is dropped.
			bool missingRing = false;
			foreach (PgpSecretKey sKey in r.GetSecretKeys())
			{
				// If 1 of the sub keys is not in the ring get it out
				if (!publicKeyBundle.Contains(sKey.KeyId))
				{
					missingRing = true;
					UnindexPublicKey(sKey.PublicKey);
				}
			}


			if (missingRing)
			{
				KeyPairs.Remove(r.GetPublicKey().KeyId);
			}
			else
			{
				KeyPairInformation ci = (KeyPairInformation)KeyPairs[r.GetPublicKey().KeyId];
				ci.PrivateRing = null;
			}
		}


		/// <summary>
		/// Rebuild all indexes assuming also that they do not
		/// exist (have not been built)
		/// </summary>
		internal void RebuildIndexes()
		{
			#region Clear all indexes
			// All indexes are cleared first because IndexPublicRing only adds to them.
			KeyPairs.Clear();
			keyIdsByHexId.Clear();
			keyIdsByUserId.Clear();
			keyIdsByFingerprint.Clear();
			#endregion

			foreach (PgpPublicKeyRing ring in publicKeyBundle.GetKeyRings())
			{
				IndexPublicRing(ring);
			}

			// Public rings are indexed before secret rings, so a secret ring attaches to the
			// existing entry when its public ring is loaded.
			foreach (PgpSecretKeyRing ring in secretKeyBundle.GetKeyRings())
			{
				KeyPairInformation ci = null;

				// If there is no such public key - generate one
				if (!KeyPairs.Contains(ring.GetPublicKey().KeyId))
				{
					// Get all public keys
					IList pubKeys = PgpConversionHelper.CreateList();
					foreach (PgpSecretKey sKey in ring.GetSecretKeys())
					{
						if (sKey.PublicKey != null)
						{
							pubKeys.Add(sKey.PublicKey);
						}
					}


					MemoryStream sw = new MemoryStream();

					foreach (PgpPublicKey pky in pubKeys)
					{
						try
						{
							pky.Encode(sw);
						}
						catch (IOException exc)
						{
							throw new PGPException(exc.Message, exc);
						}
					}

					PgpPublicKeyRing pRing = null;
					try
					{
						pRing = new PgpPublicKeyRing(sw.ToArray());
					}
					catch (IOException exc)
					{
						throw new PGPException(exc.Message, exc);
					}

					ci = new KeyPairInformation(DefaultKeyStoreName);
					ci.PublicRing = pRing;
					KeyPairs.Add(ring.GetPublicKey().KeyId, ci);

					IndexPublicRing(pRing);
				}
				else
				{
					ci = (KeyPairInformation)KeyPairs[ring.GetPublicKey().KeyId];
				}

				ci.PrivateRing = ring;
			}
		}


		/// <summary>
		/// Reads the key rings from the stream. A secret key ring is accepted
		/// only if no password is given or the password unlocks it.
		/// </summary>
		/// <param name="inputStream"></param>
		/// <param name="password"></param>
		/// <param name="readFailed">true if reading stopped on unreadable data</param>
		/// <returns></returns>
		internal IList ParseKeyRings(Stream inputStream, string password, out bool readFailed)
		{
			// Each secret ring must be unlockable with the given password, and the first one that
			// is not aborts the whole read with WrongPasswordException. A null password skips the
			// check.
			readFailed = false;

			IList rings = PgpConversionHelper.CreateList();

			try
			{
				KeyPacketReader reader = new KeyPacketReader(inputStream);
				reader.SetLenient(true);

				object current = reader.NextPgpObject();
				while (current != null)
				{
					if (current is PgpPublicKeyRing)
					{
						PgpPublicKeyRing publicRing = (PgpPublicKeyRing)current;
						rings.Add(publicRing);
					}
					else if (current is PgpSecretKeyRing)
					{
						PgpSecretKeyRing secretRing = (PgpSecretKeyRing)current;

						if ((password == null) || CanUnlockKeyRing(secretRing, password.ToCharArray()))
						{
							rings.Add(secretRing);
						}
						else
						{
							throw new CalvoRia.Pgp.Exceptions.WrongPasswordException(StringTable.Get(1487043725));
						}
					}
					else if (!(current is PgpExperimental)
						&& !(current is PgpOnePassSignatureList)
						&& !(current is PgpSignatureList)
						&& !(current is PgpEncryptedDataList))
					{
						throw new PGPException(StringTable.Get(1487043765) + current.GetType().FullName);
					}

					current = reader.NextPgpObject();
				}
			}
			catch (ObjectReadException)
			{
				readFailed = true;
			}

			return rings;
		}


		/// <summary>
		/// Checks if a PGP key can be unlocked
		/// </summary>
		/// <param name="key"></param>
		/// <param name="password"></param>
		/// <returns></returns>
		internal bool CanUnlockKeyRing(PgpSecretKeyRing key, char[] password)
		{
			// A ring counts as unlockable if at least one of its keys decrypts with the password.
			// Keys that fail are ignored, so a ring with a mix of passwords passes.
			int keysUnlocked = 0;

			foreach (PgpSecretKey sKey in key.GetSecretKeys())
			{
				try
				{
					sKey.ExtractPrivateKey(password);
					keysUnlocked++;
				}
				catch (Exception)
				{
				}
			}

			return (keysUnlocked == 0) ? false : true;
		}
		#endregion


		#region Helper tools
		/// <summary>
		/// Returns the message as a byte array
		/// </summary>
		/// <param name="pgpLiteral"></param>
		/// <returns></returns>
		internal byte[] ReadLiteralData(PgpLiteralData pgpLiteral)
		{
			return Streams.ReadAll(pgpLiteral.GetInputStream());
		}

		/// <summary>
		/// Creates a literal data packet
		/// </summary>
		/// <param name="outputStream"></param>
		/// <param name="fileName"></param>
		/// <param name="modificationTime"></param>
		/// <param name="message"></param>
		internal void WriteLiteralData(Stream outputStream, string fileName, DateTime modificationTime, byte[] message)
		{
			PgpLiteralDataGenerator literalGen = new PgpLiteralDataGenerator();

			using (Stream os = literalGen.Open(outputStream,
				PgpLiteralData.Binary,
				fileName,
				message.Length,
				modificationTime))
			{
				os.Write(message, 0, message.Length);

				// The generator is closed inside the using block so the packet is finished before
				// the stream is disposed.
				literalGen.Close();
			}
		}


		private static void ThrowArgumentError(string name, string value, string provider)
		{
			string[] ss = new string[] { StringTable.Get(1487043811), name, "Value:", value, "  Provider:", provider };

			throw new ArgumentException(string.Concat(ss));
		}
		#endregion





		private string NormalizeHexId(string userID)
		{
			// A leading "0x" in either case is removed and the rest is upper-cased. For example,
			// "0xab12" becomes "AB12".
			string ID = (userID.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) ? userID.Substring(2) : userID;

			return ID.ToUpper();
		}



		#region Logging
		/// <summary>
		/// Logging will be performed only if adequate handlers are defined
		/// </summary>
		/// <param name="info"></param>
		private void RaiseLog(string info)
		{
			if (logHandler != null)
			{
				LogEventArgs args = new LogEventArgs(info);
				logHandler(this, args);
			}
		}


		/// <summary>
		/// Formats the message with the hex id and logs it
		/// </summary>
		/// <param name="info"></param>
		/// <param name="hexId"></param>
		private void RaiseLogFormatted(string info, string hexId)
		{
			if (logHandler != null)
			{
				// The info string is a format string whose {0} receives the hex id.
				LogEventArgs args = new LogEventArgs(string.Format(info, hexId));
				logHandler(this, args);
			}
		}


		/// <summary>
		/// Formats the message with the hex value of the key id and logs it
		/// </summary>
		/// <param name="info"></param>
		/// <param name="keyId"></param>
		private void RaiseLogKeyId(string info, long keyId)
		{
			if (logHandler != null)
			{
				LogEventArgs args = new LogEventArgs(string.Format(info, KeyPairInformation.KeyIdToHex(keyId)));
				logHandler(this, args);
			}
		}
		#endregion
	}
}
