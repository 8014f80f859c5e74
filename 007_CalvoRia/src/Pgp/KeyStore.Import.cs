/*
 * Imports OpenPGP key material from files and streams into the key store, and keeps the store's
 * lookup maps in step with its public and secret ring collections. A stream is first made
 * seekable. It is parsed as armored or binary OpenPGP, then retried as an X.509 certificate, and
 * finally as a password-protected X.509 key container. The resulting rings go to the public and
 * private import routines before the store is saved. Secret ring lookups go by user ID, hex key ID
 * or numeric key ID, and raise the KeyNotFound event once so a handler can supply the key before a
 * retry. On_LoadKeys rebuilds the keys, userIds, keyHexIds and fingerprints maps from the
 * collections, while On_AddPublicKey and the removal methods update them one ring or key at a
 * time.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections;

using Org.BouncyCastle.Security;

using Org.BouncyCastle.X509;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Generators;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security.Certificates;

using Org.BouncyCastle.Math;
using CalvoRia.BC;
using CalvoRia.Pgp.Logging;

namespace CalvoRia.Pgp
{
	/// <summary>
	/// Class representing an OpenPGP keyring.  
	/// </summary>
	public partial class KeyStore
	{
		/// <summary>
		/// Short key ID form is 7 or 8 hex digits with an optional "0x" prefix, so "0x12AB34CD" and
		/// "12AB34C" both match while a 6-digit string does not.
		/// </summary>
		private static Regex regexHex = new Regex("^(0x)?[A-Fa-f0-9]{7,8}$");
		/// <summary>
		/// Long key ID form is 14 to 16 hex digits with the same optional prefix. A string matching
		/// either pattern is treated as a key ID rather than a user ID when a lookup misses.
		/// </summary>
		private static Regex longRegexHex = new Regex("^(0x)?[A-Fa-f0-9]{14,16}$");

		/// <summary>
		/// Returns the first ring whose user ID matches, or whose key ID matches a hex string.
		/// Throws WrongPrivateKeyException when none is found, even after the KeyNotFound handler
		/// has run. When several rings match, the collection's order decides which one is returned.
		/// </summary>
		internal PgpSecretKeyRing FindSecretKeyRing(
			string userId)
		{
			ICollection col = GetSecretKeyRingCollection(userId);
			// The event is raised only when nothing matched and a handler is subscribed. The
			// handler may add the key to the store, so the lookup is repeated once afterwards.
			if ((col.Count == 0) && (OnKeyNotFound != null))
			{
				KeyNotFoundEventArgs args = new KeyNotFoundEventArgs(false);
				// The args carry either keyHexId or userId, never both, so a handler can tell
				// which kind of identity was asked for. KeyId stays 0 on this path.
				if (regexHex.IsMatch(userId) || longRegexHex.IsMatch(userId))
				{
					args.keyHexId = userId;
				}
				else
				{
					args.userId = userId;
				}
				OnKeyNotFound(this, args);
                col = GetSecretKeyRingCollection(userId);
			}
			if (col.Count >= 1)
			{
				IEnumerator rIt = col.GetEnumerator();
				rIt.MoveNext();
				return (PgpSecretKeyRing)rIt.Current;
			}
			else
			{
                throw new Exceptions.WrongPrivateKeyException("no key found for userID: " + userId);
			}
		}

        /// <summary>
        /// Returns the encoded secret ring that contains keyId. A missing key surfaces as the
        /// WrongPrivateKeyException thrown by FindSecretKeyRing.
        /// </summary>
        public byte[] GetSecretKeyWithKeyId(long keyId)
        {
            var ring = FindSecretKeyRing(keyId);

            return ring.GetEncoded();
        }

		/// <summary>
		/// Key ID variant of the lookup. A null ring triggers the KeyNotFound event once, with
		/// KeyId set so the args also carry its hex form, then a second lookup. A ring still
		/// missing becomes a WrongPrivateKeyException.
		/// </summary>
		internal PgpSecretKeyRing FindSecretKeyRing(
			long keyId)
		{
			PgpSecretKeyRing ring = GetSecretKeyRing(keyId);
            if ((ring == null) && (OnKeyNotFound != null))
            {
                KeyNotFoundEventArgs args = new KeyNotFoundEventArgs(false);
                args.KeyId = keyId;
                OnKeyNotFound(this, args);
                ring = GetSecretKeyRing(keyId);
            }
			if (ring == null)
			{
				throw new Exceptions.WrongPrivateKeyException("no key found with keyID: " + keyId);
			}
			return ring;
		}

		private ICollection GetSecretKeyRingCollection(
				string userID)
		{
			// Matching rings are copied into a list so the caller can test Count and take the
			// first one.
			IList rings = BaseLib.CreateArrayList();
			// partialMatch and the inverse of caseSensitiveMatch are passed as the substring-match
			// and ignore-case flags of the search.
			IEnumerator rIt = secCollection.GetKeyRings(
				userID,
				partialMatch,
				!caseSensitiveMatch).GetEnumerator();
			while (rIt.MoveNext())
			{
				PgpSecretKeyRing ring = (PgpSecretKeyRing)rIt.Current;
				rings.Add(ring);
			}
			// A string such as "0x12AB34CD" usually matches no user ID. So on an empty result it
			// is converted to a numeric key ID and looked up directly, and a miss leaves the list
			// empty.
			if (rings.Count == 0)
			{
				if (regexHex.IsMatch(userID) || longRegexHex.IsMatch(userID))
				{
					PgpSecretKeyRing ring = GetSecretKeyRing(GetKeyIdForKeyIdHex(userID));
					if (ring != null)
					{
						rings.Add(ring);
					}
				}
			}
			return rings;
		}
		/// <summary>
		/// Wraps any PgpException from the bundle lookup in WrongPrivateKeyException so callers
		/// handle one exception type. A null result passes through for the caller to test.
		/// </summary>
		private PgpSecretKeyRing GetSecretKeyRing(
				long keyID)
		{
			try
			{
				return secCollection.GetSecretKeyRing(keyID);
			}
			catch (PgpException e)
			{
				throw new Exceptions.WrongPrivateKeyException(e.Message, e);
			}
		}

		/// <summary>
		/// Adds sigKeyPair as a subkey whose non-critical key flags allow signing only.
		/// </summary>
		private void AddSigningSubkey(PgpKeyRingGenerator ringGen, PgpKeyPair sigKeyPair, PgpKeyPair masterPair)
		{
			PgpSignatureSubpacketGenerator
				signHashGen = new PgpSignatureSubpacketGenerator();
			signHashGen.SetKeyFlags(false, KeyFlags.Sign);
			PgpSignatureGenerator sg = null;
			sg = new PgpSignatureGenerator(sigKeyPair.PublicKey.Algorithm, HashAlgorithmTag.Sha1);
			// 0x19 is the OpenPGP signature type for a primary key binding.
			sg.InitSign(0x19, sigKeyPair.PrivateKey);
			ringGen.AddSubKey(sigKeyPair, signHashGen.Generate(), null);
		}

		/// <summary>
		/// Adds encKeyPair as a subkey flagged, non-critically, for encrypting both communications
		/// and storage.
		/// </summary>
		private void AddEncryptionSubKey(PgpKeyRingGenerator ringGen, PgpKeyPair encKeyPair)
		{
			PgpSignatureSubpacketGenerator
				encHashGen = new PgpSignatureSubpacketGenerator();
			encHashGen.SetKeyFlags(
				false, KeyFlags.EncryptCommunications | KeyFlags.EncryptStorage);
			ringGen.AddSubKey(encKeyPair, encHashGen.Generate(), null);
		}

		/// <summary>
		/// Parses every ring in keyStream and imports each one through the public or private import
		/// path. Saves the store once at the end and returns one KeyPairInformation per distinct
		/// key ID.
		/// </summary>
		internal KeyPairInformation[] ImportKeyStream(Stream keyStream, string password)
		{
            Debug("Importing OpePGP key ring.");
			IDictionary keyPairBag = BaseLib.CreateHashtable();
			IList loadedKeys = loadKeyStream(keyStream, password);
			// Items that are neither public nor secret rings are skipped.
			foreach (object obj in loadedKeys)
			{
				if (obj is PgpPublicKeyRing)
				{
					PgpPublicKeyRing publicRing = (PgpPublicKeyRing)obj;
					// Each ring is re-encoded into its own MemoryStream so the import routine
					// receives exactly one ring.
					KeyPairInformation kpi = ImportPublicKey(new MemoryStream(publicRing.GetEncoded()));
					// The bag is keyed by KeyId, so a public and a secret ring with the same
					// master key ID, or one ring given twice, yield one entry; the last one
					// written wins.
					keyPairBag[kpi.KeyId] = kpi;
				}
				else if (obj is PgpSecretKeyRing)
				{
					PgpSecretKeyRing secretRing = (PgpSecretKeyRing)obj;
					KeyPairInformation kpi = ImportPrivateKey(new MemoryStream(secretRing.GetEncoded()));
					keyPairBag[kpi.KeyId] = kpi;
				}
			}
            // Save runs only after every ring is imported, so an exception from any import skips
            // it.
            Save(false);
			return BaseLib.ToArray<KeyPairInformation>(keyPairBag.Values);
		}

		/// <summary>
		/// Load key file and returns the keys that were loaded. The object types are PgpPublicKeyRing or PgpSecretKeyRing
		/// </summary>
		/// <param name="keyFile">Key file.</param>
		/// <param name="password">Password.</param>
		/// <returns>list of loaded keys</returns>
		protected virtual IList loadKeyFile(string keyFile, string password)
		{
            // The file stays open until loadKeyStream has parsed everything into the returned
            // list, then the using block closes it.
            using (Stream inputStream = File.OpenRead(keyFile))
			{
                return loadKeyStream(inputStream, password);
            }
        }

		/// <summary>
		/// Tries three readers in turn and returns the first non-empty result: OpenPGP packets
		/// (armored or binary), then an X.509 certificate, then a password-protected X.509 key
		/// container. An empty list means none of them recognised the data.
		/// </summary>
		private IList loadKeyStream(Stream keyStream, string password)
		{
			//The stream needs to provide seek functionality. However this may not be suppored in all types of streams e.g. HttpResponseStream or WCF/WebService streams
			//Therefore we must copy all bytes into MemoryStream if needed
			Stream seekableKeyStream = new MemoryStream();
				
			// A seekable stream is used as is and rewound to 0, so reading always starts at its
			// beginning whatever the caller's position was. Any other stream is first copied fully
			// into memory.
			if (keyStream.CanSeek)
			{
                seekableKeyStream = keyStream;
			}
			else
			{
				BaseLib.PipeAll(keyStream, seekableKeyStream);
			}
			seekableKeyStream.Position = 0;

			keyStream = seekableKeyStream;

			IList keys = BaseLib.CreateArrayList();
			bool mustStop = false;
			Stream clearKeyStream;
			try
			{
				// Backup key data is cleaned before GetDecoderStream, which chooses armored or
				// binary decoding by inspecting the leading bytes.
				clearKeyStream = BaseLib.CleanGnuPGBackupKeys(keyStream);

				clearKeyStream = PgpUtilities.GetDecoderStream(clearKeyStream);
			}
			catch (ArmoredInputException)
			{
				// Binary data such as a DER certificate or PKCS#12 store is read as armor, whose
				// header check fails when a line break and a dash are followed by bytes that are not
				// UTF-8. It holds no OpenPGP key, and the X.509 readers below take it.
				clearKeyStream = new MemoryStream();
			}
			// An armored stream can hold several armor blocks in a row. Loading therefore repeats
			// until the stream reports its end or a block hits unknown key packets.
			if (clearKeyStream is ArmoredInputStream)
			{
				ArmoredInputStream armoredInputStream = (ArmoredInputStream)clearKeyStream;
				while (!armoredInputStream.IsEndOfStream())
				{
					IList loadedKeys = this.loadKeysFromStream(armoredInputStream, password, out mustStop);
					foreach (object loaded in loadedKeys)
					{
						keys.Add(loaded);
					}
					if (mustStop)
						break;
				}
			}
			else
			{
				// Binary input is read in a single pass.
				keys = this.loadKeysFromStream(clearKeyStream, password, out mustStop);
			}

			if (keys.Count == 0)
			{
                // Each fallback rewinds the shared seekable stream, because the earlier attempt
                // has consumed part of it.
                seekableKeyStream.Position = 0;
                keyStream = seekableKeyStream;			
                try 
                {
                    // Returns at once on success. A CertificateException, including the one thrown
                    // for a non-RSA key, falls through to the next reader.
                    return LoadKeysFromX509Stream(keyStream, password);
                }
				catch (CertificateException)
				{
                    // This is not X509 certificate :)
                }
			}

			if (keys.Count == 0)
			{
                seekableKeyStream.Position = 0;
                keyStream = seekableKeyStream;
				try
				{
                    // Keys are added only when a bundle comes back non-null, one entry per secret
                    // ring it holds.
                    PgpSecretKeyRingBundle ringBundle = BaseLib.CreatePgpSecretKeyRingBundleFromX509(keyStream, password);
					if (ringBundle != null)
					{
						IEnumerator ringEnum = ringBundle.GetKeyRings().GetEnumerator();
						while (ringEnum.MoveNext())
						{
							keys.Add((PgpSecretKeyRing)ringEnum.Current);
						}
					}
				}
				catch (IOException ex)
				{
					// A "MAC invalid" message with a non-empty password is reported as
					// WrongPasswordException. With no password, or with any other IOException, the
					// data is treated as not being a key container and the empty list is returned.
					if (!string.IsNullOrEmpty(password) && ex.Message.IndexOf("MAC invalid") != -1)
					{
						throw new Exceptions.WrongPasswordException(ex.Message);
					}
					// else we do not know how to get the key out of this
				}
				catch (InvalidCastException)
				{
					// throws it pointlessly from ParseSequence, source found in Org.BouncyCastle.Asn1.Ber.BerSequenceParser,
					// but at least we know the file does not contain data of right format
				}
                catch (NullReferenceException)
                {
                    // throws it occasionally from ReadSequence. We know the file does not contain data of right format.
                }
			}
			return keys;
		}

        /// <summary>
        /// Wraps the RSA public key of an X.509 certificate in an OpenPGP public ring. A newly
        /// generated DSA master key carries the user ID and certifies an RSA subkey built from the
        /// certificate. Throws CertificateException when no certificate can be read or its key is
        /// not RSA.
        /// </summary>
        private IList LoadKeysFromX509Stream(Stream keyStream, string password)
        {
            IList keys = BaseLib.CreateArrayList();

            X509CertificateParser certReader = new X509CertificateParser();
            X509Certificate certificate = certReader.ReadCertificate(keyStream);
            if (certificate == null)
                throw new CertificateException();

            AsymmetricKeyParameter publicKey = certificate.GetPublicKey();
            if (publicKey is RsaKeyParameters)
            {
                // The subkey's creation time is the certificate's NotBefore. Because OpenPGP key
                // IDs are computed over the creation time too, the same certificate gives the same
                // subkey ID on every import.
                PgpPublicKey pubKey = new PgpPublicKey(PublicKeyAlgorithmTag.RsaGeneral, publicKey, certificate.NotBefore);

                // The user ID is derived from the certificate's subject name.
                String userId = BaseLib.CreateAliasFromX509Name(certificate.SubjectDN);

                DsaParametersGenerator pGen = new DsaParametersGenerator();
                // 1024-bit DSA domain parameters with certainty 25 are generated on every call,
                // which makes each import noticeably slow.
                pGen.Init(1024, 25, new SecureRandom());

                DsaKeyGenerationParameters kgp = new DsaKeyGenerationParameters(new SecureRandom(), pGen.GenerateParameters());
                DsaKeyPairGenerator kpg = new DsaKeyPairGenerator();
                kpg.Init(kgp);

                AsymmetricCipherKeyPair masterKey = kpg.GenerateKeyPair();

                // create subkey
                DateTime time = DateTime.UtcNow;
                // The master key's creation time is UTC or local time according to useUtcDate.
                if (!useUtcDate)
                {
                    time = DateTime.Now;
                }

                PgpKeyPair keyPair = new PgpKeyPair(PublicKeyAlgorithmTag.Dsa, masterKey, time);

                PgpSignatureSubpacketGenerator signSubPackGen;

                signSubPackGen = new PgpSignatureSubpacketGenerator();

                // The key expiration is the certificate's validity span in seconds; a certificate
                // valid for 365 days gives 31,536,000.
                TimeSpan expTime = certificate.NotAfter.Subtract(certificate.NotBefore);
                signSubPackGen.SetKeyExpirationTime(false, (long)expTime.TotalSeconds);
                // The whole encoded certificate is carried in a notation subpacket alongside the
                // key.
                signSubPackGen.AddCustomSubpacket(BaseLib.CreateBinaryNotationData(
                        "x509certificate@pgp.com",
                        certificate.GetEncoded()));

                signSubPackGen.SetKeyFlags(false, KeyFlags.CertifyOther);

                // The single user ID is marked primary.
                signSubPackGen.SetPrimaryUserId(false, true);

                bool isMasterKey = true;

                // 0x10 is the OpenPGP generic user ID certification type, and the secret part is
                // protected with CAST5 under the given passphrase.
                PgpKeyRingGenerator ringGen = new PgpKeyRingGenerator(0x10, keyPair, userId,
                        SymmetricKeyAlgorithmTag.Cast5, ("dummy password").ToCharArray(),
                        isMasterKey, signSubPackGen.Generate(), null, new SecureRandom());

                // The private parameters reuse the certificate's modulus with fixed small values
                // for the remaining fields. The public ring generated below carries only pubKey's
                // public packet for this subkey.
                AsymmetricKeyParameter rsa = new RsaPrivateCrtKeyParameters(
                        ((RsaKeyParameters)publicKey).Modulus, new BigInteger("1"),
                        new BigInteger("1"), new BigInteger("3"),
                        new BigInteger("5"), new BigInteger("1"),
                        new BigInteger("1"), new BigInteger("1"));

                var dummyKeyPair = new PgpKeyPair(pubKey, new PgpPrivateKey(pubKey.KeyId, pubKey.PublicKeyPacket, rsa));

                PgpSignatureSubpacketGenerator encSubPackGen;

                encSubPackGen = new PgpSignatureSubpacketGenerator();
                // Signing and both encryption flags are set on the subkey, and this flags
                // subpacket is marked critical, unlike the master key's.
                encSubPackGen.SetKeyFlags(true, KeyFlags.SignData | KeyFlags.EncryptComms | KeyFlags.EncryptStorage);

                ringGen.AddSubKey(dummyKeyPair, encSubPackGen.Generate(), null);

                PgpSecretKeyRing ring = ringGen.GenerateSecretKeyRing();

                PgpPublicKeyRing publicRing = ringGen.GeneratePublicKeyRing();

                // On success the list holds exactly one item, the public ring.
                keys.Add(publicRing);

                return keys;
            }

            throw new CertificateException("No X.509 RSA key found");
        }

		/// <summary>
		/// Registers pubRing in the lookup maps. The entry keyed by the master key ID is created if
		/// absent and its PublicRing replaced. Then every key in the ring is indexed by user ID,
		/// fingerprint and hex key ID.
		/// </summary>
		private KeyPairInformation On_AddPublicKey(PgpPublicKeyRing pubRing)
		{
			KeyPairInformation kpi = (KeyPairInformation)keys[pubRing.GetPublicKey().KeyId];
			if (kpi == null)
			{
				kpi = new KeyPairInformation(asciiVersionHeader);
				keys.Add(pubRing.GetPublicKey().KeyId, kpi);
			}
			kpi.PublicRing = pubRing;

			foreach (PgpPublicKey key in pubRing.GetPublicKeys())
			{
				// userIds maps each user ID to a list of key IDs. A key ID is appended only if not
				// already present, so re-adding the same ring creates no duplicates.
				foreach (string userId in key.GetUserIds())
				{
					if (null == userIds[userId])
					{
						IList keyIds = BaseLib.CreateArrayList();
						keyIds.Add(key.KeyId);
						userIds.Add(userId, keyIds);
					}
					else
					{
						IList keyIds = (IList)userIds[userId];
						if (!keyIds.Contains(key.KeyId))
						{
							keyIds.Add(key.KeyId);
						}
					}
				}
				// A fingerprint maps to a single key ID and is simply overwritten when the key is
				// added again.
				fingerprints[BaseLib.UTF8GetString(Hex.Encode(key.GetFingerprint()))] = key.KeyId;
				string keyIdHexStr = KeyPairInformation.KeyIdToHex(key.KeyId);
				// Several key IDs can share one hex string, so keyHexIds keeps a list per hex ID
				// under the same no-duplicate rule.
				if (null == keyHexIds[keyIdHexStr])
				{
					IList keyIds = BaseLib.CreateArrayList();
					keyIds.Add(key.KeyId);
					keyHexIds.Add(keyIdHexStr, keyIds);
				}
				else
				{
					IList keyIds = (IList)keyHexIds[keyIdHexStr];
					if (!keyIds.Contains(key.KeyId))
					{
						keyIds.Add(key.KeyId);
					}
				}
			}
			return kpi;
		}

		/// <summary>
		/// Undoes the userIds, fingerprints and keyHexIds entries that On_AddPublicKey made for one
		/// key, dropping a map entry once its list is empty. The keys map is left untouched.
		/// </summary>
		private void On_RemovePublicKey(PgpPublicKey key)
		{
			foreach (string userId in key.GetUserIds())
			{
				IList keyIds = (IList)userIds[userId];
				if (null != keyIds)
				{
					for (int i = 0; i < keyIds.Count; i++)
					{
						if ((long)keyIds[i] == key.KeyId)
						{
							keyIds.RemoveAt(i);
						}
						if (keyIds.Count == 0)
						{
							userIds.Remove(userId);
						}
					}
				}
			}
			fingerprints.Remove(BaseLib.UTF8GetString(Hex.Encode(key.GetFingerprint())));
			string keyIdHexStr = KeyPairInformation.KeyIdToHex(key.KeyId);
			IList keyIdsh = (IList)keyHexIds[keyIdHexStr];
			if (null != keyIdsh)
			{
				for (int i = 0; i < keyIdsh.Count; i++)
				{
					if ((long)keyIdsh[i] == key.KeyId)
					{
						keyIdsh.RemoveAt(i);
					}
					if (keyIdsh.Count == 0)
					{
						keyHexIds.Remove(keyIdHexStr);
					}
				}
			}

		}

		/// <summary>
		/// Drops the master key's entry from keys, then clears the map entries of every key in the
		/// ring.
		/// </summary>
		private void On_RemovePublicRing(PgpPublicKeyRing pubRing)
		{
			keys.Remove(pubRing.GetPublicKey().KeyId);
			foreach (PgpPublicKey key in pubRing.GetPublicKeys())
			{
				On_RemovePublicKey(key);
			}
		}

		/// <summary>
		/// Keys still present in the public collection keep their map entries. If any secret key
		/// lacks a public counterpart, those keys are unindexed and the whole entry is dropped;
		/// otherwise only its PrivateRing is cleared. The else branch expects an entry for the
		/// master key ID to exist.
		/// </summary>
		private void On_RemoveSecretRing(PgpSecretKeyRing secRing)
		{
			bool removeRing = false;
			foreach (PgpSecretKey key in secRing.GetSecretKeys())
			{
				if (!pubCollection.Contains(key.KeyId))
				{
					removeRing = true;
					On_RemovePublicKey(key.PublicKey);
				}
			}
			if (removeRing)
			{
				keys.Remove(secRing.GetPublicKey().KeyId);
			}
			else
			{
				KeyPairInformation kpi = (KeyPairInformation)keys[secRing.GetPublicKey().KeyId];
				kpi.PrivateRing = null;
			}
		}

		/// <summary>
		/// Rebuilds all four maps from scratch. Public rings go first so that secret rings attach
		/// to the entries they created.
		/// </summary>
		internal void On_LoadKeys()
		{
			keys.Clear();
			keyHexIds.Clear();
			userIds.Clear();
			fingerprints.Clear();
			foreach (PgpPublicKeyRing pubRing in pubCollection.GetKeyRings())
			{
				On_AddPublicKey(pubRing);
			}
			foreach (PgpSecretKeyRing secRing in secCollection.GetKeyRings())
			{
				KeyPairInformation kpi = null;
				// A secret ring with no public ring gets one assembled from its keys' public
				// parts, so every entry ends up with a PublicRing.
				if (!keys.Contains(secRing.GetPublicKey().KeyId))
				{
					IList pubKeys = BaseLib.CreateArrayList();
					foreach (PgpSecretKey secKey in secRing.GetSecretKeys())
					{
						if (null !=
							secKey.PublicKey)
						{
							pubKeys.Add(secKey.PublicKey);
						}
					}
					MemoryStream bOut = new MemoryStream();
					foreach (PgpPublicKey p in pubKeys)
					{
						try
						{
							// The public keys are encoded back to back in the secret ring's order
							// and parsed as one ring. Any IOException becomes a PGPException.
							p.Encode(bOut);
						}
						catch (IOException e)
						{
							throw new PGPException(e.Message, e);
						}
					}

					PgpPublicKeyRing pubRing = null;
					try
					{
						pubRing = new PgpPublicKeyRing(bOut.ToArray());
					}
					catch (IOException e)
					{
						throw new PGPException(e.Message, e);
					}

					kpi = new KeyPairInformation(this.asciiVersionHeader);
					kpi.PublicRing = pubRing;
					keys.Add(secRing.GetPublicKey().KeyId, kpi);
					// The entry is added before On_AddPublicKey, which then finds and reuses it
					// while indexing the assembled ring.
					On_AddPublicKey(pubRing);
				}
				else
				{
					kpi = (KeyPairInformation)keys[secRing.GetPublicKey().KeyId];
				}
				kpi.PrivateRing = secRing;
			}
		}

		/// <summary>
		/// Reads successive OpenPGP objects and returns the public and secret rings among them.
		/// Signatures, one-pass signature lists, encrypted data and experimental packets are
		/// skipped, and any other object type throws PGPException.
		/// </summary>
		internal IList loadKeysFromStream(Stream inStream, string password, out bool mustStop)
		{
			mustStop = false;
			IList keys = BaseLib.CreateArrayList();
			try
			{
				PgpObjectFactory2 pgpFactory = new PgpObjectFactory2(inStream);
				pgpFactory.LoadingKey = true;
				for (object obj =
					pgpFactory.NextPgpObject(); null != obj; obj =
					pgpFactory.NextPgpObject())
				{
					if (obj is PgpPublicKeyRing)
					{
						PgpPublicKeyRing publicKeyRing = (PgpPublicKeyRing)obj;
						keys.Add(publicKeyRing);
					}
					else if (obj is PgpSecretKeyRing)
					{
						PgpSecretKeyRing secretKeyRing = (PgpSecretKeyRing)obj;
						// A null password skips the check. Any other value, an empty string
						// included, must unlock at least one key in the ring, and a failure aborts
						// the whole load with WrongPasswordException.
						if (null != password)
						{
							if (!IsKeyPasswordConfirmed(secretKeyRing, password.ToCharArray()))
							{
								throw new Exceptions.WrongPasswordException("Secret key password is incorrect.");
							}
						}
						keys.Add(secretKeyRing);
					}
					else if (obj is PgpExperimental)
					{
					}
					else if (obj is PgpOnePassSignatureList)
					{
					}
					else if (obj is PgpSignatureList)
					{
					}
					else if (obj is PgpEncryptedDataList)
					{
					}
					else
					{
						throw new PGPException("Unexpected object found in stream: " + obj.GetType().FullName);
					}
				}
			}
			catch (UnknownKeyPacketsException)
			{
				// Unknown key packets end parsing. The rings read so far are kept, and mustStop
				// tells the armored loop in loadKeyStream not to continue.
				mustStop = true;
			}
			return keys;
		}


		/// <summary>
		/// Tries to extract every secret key with keyPass and returns true if at least one
		/// succeeds. A ring with one unlockable key therefore passes even when its other keys fail,
		/// and any exception counts as failure for that key only.
		/// </summary>
		internal bool IsKeyPasswordConfirmed(PgpSecretKeyRing secRing, char[] keyPass)
		{
			int realPrivKeyCount = 0;
			foreach (PgpSecretKey key in secRing.GetSecretKeys())
			{
				try
				{
					// Extracting private key is not the fastes operation in the world,
					// nut at lease we don't need to do it thusands of times
					key.ExtractPrivateKey(keyPass);
					realPrivKeyCount++;
				}
				catch (Exception)
				{
				}
			}

			return realPrivKeyCount != 0;
		}

		/// <summary>
		/// Always throws; for example ("size", "100", "1024, 2048") gives "Wrong value for
		/// parameter size: 100. Must be one of 1024, 2048".
		/// </summary>
		private static void GenerateKeyPairException(string argumentName, string argumentValue, string possibleValues)
		{
			throw new ArgumentException("Wrong value for parameter " + argumentName + ": " + argumentValue + ". Must be one of " + possibleValues);
		}

		internal byte[] ReadCollection(PgpLiteralData ld)
		{
			// Reads the literal data's content stream to its end into one array.
			return Org.BouncyCastle.Utilities.IO.Streams.ReadAll(ld.GetInputStream());
		}

		/// <summary>
		/// Writes encoding as a single binary ('b') literal data packet with the given name and
		/// date. The length is declared up front from the array, so exactly that many bytes must be
		/// written.
		/// </summary>
		internal void WriteCollection(Stream cOut, String name, DateTime date, byte[] encoding)
		{
			PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();
			using (var o = lData.Open(cOut, 'b', name, encoding.Length, date))
			{
				o.Write(encoding, 0, encoding.Length);
				// The generator is closed before the using block disposes the stream it returned.
				lData.Close();
			}
		}

		/// <summary>
		/// Strips a "0x" prefix in either case and upper-cases the rest, so "0xab12cd34" becomes
		/// "AB12CD34".
		/// </summary>
		private string normalizeHexId(string hexId)
		{
			string keyIdHex = hexId.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? hexId.Substring(2) : hexId;
			return keyIdHex.ToUpper();
		}

		/// <summary>
		/// The message is built and sent only when a LogMessageEvent handler is subscribed.
		/// </summary>
		private void Debug(string message)
		{
			if (LogMessageEvent != null)
			{
				LogEventArgs e = new LogEventArgs(message);
				LogMessageEvent(this, e);
			}
        }

        private void Debug(string message, string param)
        {
            if (LogMessageEvent != null)
            {
                LogEventArgs e = new LogEventArgs(string.Format(message, param));
                LogMessageEvent(this, e);
            }
        }

        /// <summary>
        /// The long argument is formatted as a hex key ID and placed into the message's {0} slot.
        /// </summary>
        private void Debug(string message, long param)
        {
            if (LogMessageEvent != null)
            {
                LogEventArgs e = new LogEventArgs(string.Format(message, KeyPairInformation.KeyIdToHex(param)));
                LogMessageEvent(this, e);
            }
        }

		/// <summary>Handler for the KeyNotFound event.</summary>
		/// <param name="store">KeyStore object fired the event.</param>
		/// <param name="e">Object containing information about the event (which kind of
		/// key could not be found and its identity).</param>
		public delegate void KeyNotFoundHandler(KeyStore store, KeyNotFoundEventArgs e);

		/// <summary>Object representing an event raised when key is not found.</summary>
		public class KeyNotFoundEventArgs : EventArgs
		{
			/// <summary>
			/// Defaults to 0 and is set only through the KeyId setter.
			/// </summary>
			private long keyId;
			internal bool isPublic = true;
			/// <summary>
			/// Empty rather than null, so handlers can read both strings without null checks; an
			/// empty value means that kind of identity was not supplied.
			/// </summary>
			internal string keyHexId = String.Empty;
			internal string userId = String.Empty;

			/// <summary>Constructor.</summary>
			/// <param name="isPublic">Is the key in question a public key? 
			/// <em>True</em> if public key, <em>False</em> if secret key. </param>
			public KeyNotFoundEventArgs(bool isPublic) { this.isPublic = isPublic; }
			/// <summary>Is the key in question a public key?</summary>
			public bool IsPublic
			{
				get { return isPublic; }
			}
			public long KeyId
			{
				get { return keyId; }
				set
				{
					keyId = value;
					// Setting KeyId also fills keyHexId, so a handler can read the key in either
					// form.
					this.keyHexId = KeyPairInformation.KeyIdToHex(keyId);
				}
			}
			public string KeyHexId
			{
				get { return keyHexId; }
			}
			public string UserId
			{
				get { return userId; }
			}
		}

		/// <summary>Handler for the <em>Save</em> event.</summary>
		/// <param name="store">Object fires the event.</param>
		/// <param name="e">Event data.</param>
		public delegate void SaveHandler(KeyStore store, EventArgs e);

#region Const keys

        /// <summary>
        /// Each pN is a hex string paired with gN, the string "2", under the same size suffix.
        /// </summary>
        private static string p1024 = "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE65381FFFFFFFFFFFFFFFF";
        private static string g1024 = "2";

        private static string p1536 = "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA237327FFFFFFFFFFFFFFFF";
        private static string g1536 = "2";

        private static string p2048 = "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AACAA68FFFFFFFFFFFFFFFF";
        private static string g2048 = "2";

        private static string p3072 = "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFCE0FD108E4B82D120A93AD2CAFFFFFFFFFFFFFFFF";
        private static string g3072 = "2";

        private static string p4096 = "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFCE0FD108E4B82D120A92108011A723C12A787E6D788719A10BDBA5B2699C327186AF4E23C1A946834B6150BDA2583E9CA2AD44CE8DBBBC2DB04DE8EF92E8EFC141FBECAA6287C59474E6BC05D99B2964FA090C3A2233BA186515BE7ED1F612970CEE2D7AFB81BDD762170481CD0069127D5B05AA993B4EA988D8FDDC186FFB7DC90A6C08F4DF435C934063199FFFFFFFFFFFFFFFF";
        private static string g4096 = "2";

#endregion

    }
}
