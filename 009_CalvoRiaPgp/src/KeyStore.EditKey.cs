namespace CalvoRia.Pgp
{
	using System;
	using CalvoRia.Pgp.Exceptions;
	using Org.BouncyCastle.Asn1;
	using Org.BouncyCastle.Asn1.Nist;
	using Org.BouncyCastle.Bcpg;
	using Org.BouncyCastle.Bcpg.Attr;
	using Org.BouncyCastle.Bcpg.OpenPgp;
	using Org.BouncyCastle.Crypto;
	using Org.BouncyCastle.Crypto.Generators;
	using Org.BouncyCastle.Crypto.Parameters;
	using Org.BouncyCastle.Math;
	using Org.BouncyCastle.Security;
	using Org.BouncyCastle.Utilities.Encoders;

	public partial class KeyStore
	{
		/// <summary>
		/// Gets the key fingerprint of the rev0 ADK key for the specified keyUserId
		/// </summary>
		public string GetAdkKeyFingerprint(string keyUserId, int adkIndex)
		{
			PgpPublicKeyRing keyRing = this.GetPublicKeyRing(keyUserId);
			return GetAdkKeyFingerprint(keyRing.GetPublicKey().KeyId, adkIndex);
		}
		
		/// <summary>
		/// Gets the key fingerprint of the rev0 ADK key for the specified keyId
		/// </summary>
		public string GetAdkKeyFingerprint(long keyId, int adkIndex)
		{
			byte[] rev0AdkKeyData;
			PgpPublicKeyRing keyRing = this.FindPublicKeyRingByKeyId(keyId);
			if (keyRing == null) // key ring not found
			{
				throw new WrongPublicKeyException("No public key found with Id: " + keyId);
			}
			int count = 0;
			PgpPublicKey key = keyRing.GetPublicKey();
			System.Collections.IEnumerator nIter = keyRing.GetPublicKeys().GetEnumerator();
			while (nIter.MoveNext())
			{
				PgpPublicKey subKey = (PgpPublicKey) nIter.Current;

				//loop through the signatures
				foreach (PgpSignature signature in subKey.GetSignatures())
				{
					if (signature.GetHashedSubPackets() != null)
					{
						System.Collections.IEnumerator subPacketsIterator = signature.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.Placeholder).GetEnumerator();
						while (subPacketsIterator.MoveNext())
						{
							SignatureSubpacket imagePacket = (SignatureSubpacket) subPacketsIterator.Current;
							
							byte[] imgData = imagePacket.GetData();
							// Only subpackets in signatures made by the master key count, and only
							// when the data begins with the two bytes 128 and 17. InsertAdkKey
							// writes data in this form: those two bytes and then a 20 byte
							// fingerprint.
							if (signature.KeyId == key.KeyId && imgData[0] == (byte) 128 && imgData[1] == (byte) 17)
							{
								// adkIndex is zero based and counts only matching subpackets,
								// across all keys and signatures in the ring, in the order they
								// are enumerated.
								if (count == adkIndex)
								{
									// The remaining bytes are the fingerprint. With the 22 byte
									// layout from InsertAdkKey, this returns 40 hex characters.
									rev0AdkKeyData = new byte[imgData.Length - 2];
									System.Array.Copy(imgData, 2, rev0AdkKeyData, 0, imgData.Length - 2);
									return PgpConversionHelper.DecodeUtf8Bytes(Hex.Encode(rev0AdkKeyData));
								}
								else
								{
									count += 1;
								}
							}
						}
					}
				}
			}
			// Reached when adkIndex is negative or not lower than the number of matching
			// subpackets. An empty ring also ends here.
			throw new System.IndexOutOfRangeException("Invalid ADK index. There is no available ADK of this index.");
		}
		
		#region Add Jpeg Image
		
		/// <summary>
		/// Adds a user attribute sub packet to the public key
		/// </summary>
		/// <param name="userId">the id of the secret key</param>
		/// <param name="privateKeyPassword">the password of the private key</param>
		/// <param name="jpegImageData">the actual image in bytes</param>
		public void AddJpegImage(string userId, string privateKeyPassword, byte[] jpegImageData)
		{
			PgpPublicKeyRing keyRing = this.GetPublicKeyRing(userId);

			AddJpegImage(keyRing.GetPublicKey().KeyId, privateKeyPassword, jpegImageData);
		}
		
		/// <summary>
		/// Adds a user attribute sub packet to the public key signed by the signature key
		/// </summary>
		/// <param name="userId">the id of the secret key</param>
		/// <param name="signingUserId">the id of the signing key</param>
		/// <param name="privateKeyPassword">the password of the private key</param>
		/// <param name="jpegImageData">the actual image in bytes</param>
		public void AddJpegImage(string userId, string signingUserId, string privateKeyPassword, byte[] jpegImageData)
		{
			PgpPublicKeyRing keyRing = this.GetPublicKeyRing(userId);
			PgpSecretKeyRing signingKeyRing = this.GetSecretKeyRingByUserId(signingUserId);

			AddJpegImage(keyRing.GetPublicKey().KeyId, signingKeyRing.GetPublicKey().KeyId, privateKeyPassword, jpegImageData);
		}
		
		/// <summary>
		/// Adds a user attribute sub packet to the public key signed by the signature key
		/// </summary>
		/// <param name="keyId">the id of the secret key</param>
		/// <param name="signingSecretKeyId">the id of the secret key used for signing</param>
		/// <param name="privateKeyPassword">the password of the private key</param>
		/// <param name="jpegImageData">the actual image in bytes</param>
		public void AddJpegImage(long keyId, long signingSecretKeyId, string privateKeyPassword, byte[] jpegImageData)
		{
			this.InsertJpegImage(keyId, signingSecretKeyId, privateKeyPassword, jpegImageData);
		}
		
		/// <summary>
		/// Adds a user attribute sub packet to the public key signed by itself
		/// </summary>
		/// <param name="keyId">the id of the secret key</param>
		/// <param name="privateKeyPassword">the password of the private key</param>
		/// <param name="jpegImageData">the actual image in bytes</param>
		public void AddJpegImage(long keyId, string privateKeyPassword, byte[] jpegImageData)
		{
			this.InsertJpegImage(keyId, keyId, privateKeyPassword, jpegImageData);
		}

		#endregion

		/// <summary>
		/// Given a master key adds encryption subkey with ECC with specified curve
		/// to it.
		/// 
		/// The subkey will also be signed by the master key
		/// </summary>
		public KeyPairInformation AddEncryptionSubKey(string userId, string privateKeyPassword, EcCurve curve)
		{	
			PgpPublicKeyRing keyRing = this.GetPublicKeyRing(userId);

			// The curve is turned into a key size here, and the size is turned back into a curve
			// further on. Both mappings must stay in step.
			return AddEncryptionSubKey(keyRing.GetPublicKey().KeyId, privateKeyPassword, curve);
		}
		
		/// <summary>
		/// Given a master key adds encryption subkey with ECC with specified curve
		/// to it.
		/// 
		/// The subkey will also be signed by the master key
		/// </summary>
		public KeyPairInformation AddEncryptionSubKey(long keyId, string privateKeyPassword, EcCurve curve)
		{
			// P-256 is the default, so any curve other than P384 or P521 maps to 256.
			int keySize = 256;
			if (EcCurve.P384.Equals(curve))
			{
				keySize = 384;
			}
			else if (EcCurve.P521.Equals(curve))
			{
				keySize = 521;
			}

			return AddEncryptionSubKey(keyId, privateKeyPassword, KeyAlgorithm.EC, keySize);
		}
		
		/// <summary>
		/// Given a master key adds encryption subkey with specified key size and
		/// algorithm to it.
		/// 
		/// The subkey will also be signed by the master key
		/// </summary>
		public KeyPairInformation AddEncryptionSubKey(string userId, string privateKeyPassword, KeyAlgorithm keyAlgorithm, int keySize)
		{
			PgpPublicKeyRing keyRing = this.GetPublicKeyRing(userId);
			return AddEncryptionSubKey(keyRing.GetPublicKey().KeyId, privateKeyPassword, keyAlgorithm, keySize);
		}
		
		/// <summary>
		/// Given a master key adds encryption subkey with specified key size and
		/// algorithm to it.
		/// 
		/// The subkey will also be signed by the master key
		/// </summary>
		public KeyPairInformation AddEncryptionSubKey(long keyId, string privateKeyPassword, KeyAlgorithm keyAlgorithm, int keySize)
		{
			PgpSecretKeyRing secretKeyRing = this.GetSecretKeyRingByKeyId(keyId);
			PgpSecretKey pgpSecretKey = secretKeyRing.GetSecretKey();

			DateTime currentDateTime = DateTime.UtcNow;
			// When expiration is not allowed, the creation time is taken as local time instead of
			// UTC.
			if (!allowExpiration)
			{
				currentDateTime = DateTime.Now;
			}
			PgpKeyPair pgpEncKeyPair = null;
			
			if (keyAlgorithm.Equals(KeyAlgorithm.RSA))
			{
				IAsymmetricCipherKeyPairGenerator kpg = GeneratorUtilities.GetKeyPairGenerator("RSA");
				SecureRandom random = new SecureRandom();
				// The public exponent is 65537, and 25 is the certainty used for the prime tests.
				kpg.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537L), new SecureRandom(), keySize, 25));
				AsymmetricCipherKeyPair rsaKeyPair = kpg.GenerateKeyPair();

				pgpEncKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, rsaKeyPair, currentDateTime);
			}
			else if (keyAlgorithm.Equals(KeyAlgorithm.ELGAMAL))
			{
				BigInteger g = new BigInteger("153d5d6172adb43045b68ae8e1de1070b6137005686d29d3d73a7749199681ee5b212c9b96bfdcfa5b20cd5e3fd2044895d609cf9b410b7a0f12ca1cb9a428cc", 16);
				BigInteger p = new BigInteger("9494fec095f3b85ee286542b3836fc81a5dd0a0349b4c239dd38744d488cf8e31db8bcb7d33b41abb9e5a33cca9144b1cef332c94bf0573bf047a3aca98cdf3b", 16);
				// The fixed groups are used only for exactly 1024, 2048, 3072 or 4096. Any other
				// size generates a fresh group, which can take a long time for large sizes.
				if (keySize == 1024)
				{
					g = new BigInteger(elGamal1024Generator, 16);
					p = new BigInteger(elGamal1024Prime, 16);
				}
				else if (keySize == 2048)
				{
					g = new BigInteger(elGamal2048Generator, 16);
					p = new BigInteger(elGamal2048Prime, 16);
				}
				else if (keySize == 3072)
				{					
					g = new BigInteger(elGamal3072Generator, 16);
					p = new BigInteger(elGamal3072Prime, 16);
				}
				else if (keySize == 4096)
				{
					g = new BigInteger(elGamal4096Generator, 16);
					p = new BigInteger(elGamal4096Prime, 16);
				}
				else
				{
					ElGamalParameterGenerator param = new ElGamalParameterGenerator();
					HexEncodedValue[][] generatorAndModulusValues = param.GetGeneratorAndModulusValues(keySize);
					// Index 0,1 holds the generator and index 0,0 holds the modulus. Swapping them
					// gives invalid parameters.
					g = new BigInteger(generatorAndModulusValues[0][1].ToRadixString(16u), 16);
					p = new BigInteger(generatorAndModulusValues[0][0].ToRadixString(16u), 16);
				}

				ElGamalParameters elParams = new ElGamalParameters(p, g);
				ElGamalKeyGenerationParameters @params = new ElGamalKeyGenerationParameters(new SecureRandom(), elParams);

				ElGamalKeyPairGenerator kpg = new ElGamalKeyPairGenerator();
				kpg.Init(@params);
				AsymmetricCipherKeyPair kp = kpg.GenerateKeyPair();
				pgpEncKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.ElGamalEncrypt, kp, currentDateTime);
			}
			else //EC
			{
				IAsymmetricCipherKeyPairGenerator kpg = GeneratorUtilities.GetKeyPairGenerator("ECDSA");
				SecureRandom random = new SecureRandom();

				DerObjectIdentifier oid = NistNamedCurves.GetOid("P-256");
				// Sizes from 257 to 520 select P-384, 521 and above select P-521, and anything
				// else selects P-256. For example, 300 gives P-384.
				if (keySize > 256 && keySize < 521)
				{
					oid = NistNamedCurves.GetOid("P-384");
				}
				else if (keySize >= 521)
				{
					oid = NistNamedCurves.GetOid("P-521");
				}
				kpg.Init(new ECKeyGenerationParameters(oid, random));

				//Now create the encrypion key
				AsymmetricCipherKeyPair kp = kpg.GenerateKeyPair();
				AsymmetricCipherKeyPair el = new AsymmetricCipherKeyPair(kp.Public, kp.Private);
				pgpEncKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.ECDH, el, currentDateTime);
			}
			
			//Next we generate a certification which needs to be included with the
			//master and the 'slave' this time with the encryption key
			
			PgpSignatureGenerator signatureGenerator = new PgpSignatureGenerator(pgpSecretKey.PublicKey.Algorithm, HashAlgorithmTag.Sha1);
			// Same rule as for ADK signatures: EC master keys bind with SHA-512, and all others
			// use SHA-1.
			if ((pgpSecretKey.PublicKey.Algorithm).Equals(PublicKeyAlgorithmTag.ECDsa) || (pgpSecretKey.PublicKey.Algorithm).Equals(PublicKeyAlgorithmTag.ECDH))
			{
				signatureGenerator = new PgpSignatureGenerator(pgpSecretKey.PublicKey.Algorithm, HashAlgorithmTag.Sha512);
			}

			signatureGenerator.InitSign(PgpSignature.SubkeyBinding, PgpConversionHelper.ExtractPrivateKey(pgpSecretKey, privateKeyPassword));
			// hashed sub-packets
			PgpSignatureSubpacketGenerator subpacketGenerator = new PgpSignatureSubpacketGenerator();
			// When skipKeyFlags is set, the binding carries no usage flags at all.
			if (!this.skipKeyFlags)
			{
				subpacketGenerator.SetKeyFlags(true, Org.BouncyCastle.Bcpg.Sig.KeyFlags.EncryptComms | Org.BouncyCastle.Bcpg.Sig.KeyFlags.EncryptStorage);
			}
			signatureGenerator.SetHashedSubpackets(subpacketGenerator.Generate());
			
			// The binding signature carries no unhashed subpackets.
			signatureGenerator.SetUnhashedSubpackets(null);
			
			System.Collections.IList pgpSignatures = PgpConversionHelper.CreateList();
			pgpSignatures.Add(signatureGenerator.GenerateCertification(pgpSecretKey.PublicKey, pgpEncKeyPair.PublicKey));
			
			// The new secret subkey is protected with the store's configured cipher and the same
			// password as the master key.
			SymmetricKeyAlgorithmTag symetricKeyAlgorithmTag = PgpConversionHelper.ParseSymmetricKeyAlgorithm(this.cipherAlgorithm.ToString());
			
			PgpPublicKey encryptionKey = new PgpPublicKey(pgpEncKeyPair.PublicKey, null, pgpSignatures);
			// Replace the public key packet with a PublicSubkeyPacket
			encryptionKey.publicPk = new PublicSubkeyPacket(encryptionKey.publicPk.Algorithm, encryptionKey.publicPk.GetTime(), encryptionKey.publicPk.Key);
			
			PgpSecretKey encSecretKey = new PgpSecretKey(pgpEncKeyPair.PrivateKey, encryptionKey, symetricKeyAlgorithmTag, PgpUtilities.EncodePassPhrase(privateKeyPassword.ToCharArray(), true), false, true, new SecureRandom(), false);
			
			// Insert the Subkey in the PublicKeyRing and SecretKeyRing
			secretKeyRing = PgpSecretKeyRing.InsertSecretKey(secretKeyRing, encSecretKey);
			
			// The public ring is reloaded from the store, so the new subkey is inserted into the
			// current stored version.
			PgpPublicKeyRing publicKeyRing = this.GetPublicKeyRingByKeyId(keyId);
			
			publicKeyRing = PgpPublicKeyRing.InsertPublicKey(publicKeyRing, encSecretKey.PublicKey);
			
			// Store the keys
			UpdatePublicKeyRing(publicKeyRing);
			// The public ring is stored before the secret ring. Change listeners are raised only
			// after both are saved.
			this.ImportSecretKeyRing(secretKeyRing);
			
			this.RaiseChanged(false);
			
			// Returns the refreshed information for the master key, not for the new subkey.
			return GetKey(keyId);
		}
		
		#region Add ADK
		/// <summary>
		/// Adds an ADK key to the public key by an ADK public key
		/// </summary>
		/// <param name="userId">the user id of the secret key</param>
		/// <param name="privateKeyPassword">the password of the private key</param>
		/// <param name="adkUserId">the user id of the adk key</param>
		public KeyPairInformation AddAdkKey(string userId, string privateKeyPassword, string adkUserId)
		{
			PgpPublicKeyRing keyRing = this.GetPublicKeyRing(userId);
			PgpPublicKeyRing adkKeyRing = this.GetPublicKeyRing(adkUserId);

			return this.InsertAdkKey(keyRing.GetPublicKey().KeyId, privateKeyPassword, adkKeyRing.GetPublicKey().KeyId);
		}
		
		/// <summary>
		/// Adds an ADK key to the public key by an ADK key id
		/// </summary>
		/// <param name="keyId">the secret key id</param>
		/// <param name="privateKeyPassword">the password of the private key</param>
		/// <param name="adkKeyId">the adk key id</param>
		public KeyPairInformation AddAdkKey(long keyId, string privateKeyPassword, long adkKeyId)
		{
			return this.InsertAdkKey(keyId, privateKeyPassword, adkKeyId);
		}		
		
		private KeyPairInformation InsertAdkKey(long keyId, string privateKeyPassword, long adkKeyId)
		{
			PgpPublicKeyRing keyRing = this.FindPublicKeyRingByKeyId(keyId);
			if (keyRing == null) // key ring not found
			{
				throw new WrongPublicKeyException("No public key found with Id: " + keyId);
			}

			PgpPublicKey key = keyRing.GetPublicKey();

			PgpPublicKeyRing adkKeyRing = this.FindPublicKeyRingByKeyId(adkKeyId);
			if (adkKeyRing == null) // key ring not found
			{
				throw new WrongPublicKeyException("No public key found with Id: " + adkKeyId);
			}

			// The ADK is looked up by the exact adkKeyId, which may be a subkey of its ring, and
			// not only the master key.
			PgpPublicKey adkKey = adkKeyRing.GetPublicKey(adkKeyId);
			PgpSignatureGenerator signatureGenerator = null;

			// The secret key of the key being changed signs the new certification. The ADK key
			// needs no secret part.
			PgpSecretKeyRing secretKeyRing = FindSecretKeyRing(key.KeyId);
			if (secretKeyRing == null)
			{
				throw new WrongPrivateKeyException("No private key found with Id: " + keyId);
			}

			try
			{
				HashAlgorithmTag hashAlgorithmTag = HashAlgorithmTag.Sha1;
				// ECDSA and ECDH master keys sign with SHA-512. Every other algorithm uses SHA-1.
				if (PublicKeyAlgorithmTag.ECDsa == keyRing.GetPublicKey().Algorithm || PublicKeyAlgorithmTag.ECDH == keyRing.GetPublicKey().Algorithm)
				{
					hashAlgorithmTag = HashAlgorithmTag.Sha512;
				}
				signatureGenerator = new PgpSignatureGenerator(keyRing.GetPublicKey().Algorithm, hashAlgorithmTag);
			}
			catch (Exception ex)
			{
				throw new PGPException("Error creating PGPSignatureGenerator object: " + ex, ex);
			}

			foreach (PgpSignature signature in key.GetSignatures())
			{
				if (signature.HasSubpackets)
				{
					PgpSignatureSubpacketVector hashedPacketsVector = signature.GetHashedSubPackets();
					PgpSignatureSubpacketVector unhashedPacketsVector = signature.GetUnhashedSubPackets();

					if (hashedPacketsVector != null)
					{
						SignatureSubpacket aloc = hashedPacketsVector.GetSubpacket(SignatureSubpacketTag.KeyFlags);
						if (aloc != null)
						{
							SubpacketBuilder subpacketGenerator = this.CopySubpackets(hashedPacketsVector);
							// The layout is two leading bytes, 128 and 17, followed by the 20 byte
							// ADK fingerprint. GetAdkKeyFingerprint reads this same layout back,
							// so both must change together.
							byte[] subpacketProData = new byte[22];
							subpacketProData[0] = (byte) 128;
							subpacketProData[1] = (byte) 17;

							// Exactly 20 bytes are copied. A fingerprint shorter than 20 bytes
							// makes Array.Copy throw.
							System.Array.Copy(adkKey.GetFingerprint(), 0, subpacketProData, 2, 20);

							subpacketGenerator.SetRevocable(false, subpacketProData);

							hashedPacketsVector = subpacketGenerator.Generate();

							signatureGenerator.SetHashedSubpackets(hashedPacketsVector);
							if (unhashedPacketsVector != null)
							{
								signatureGenerator.SetUnhashedSubpackets(unhashedPacketsVector);
							}
							// The old self signature is removed before its replacement is added,
							// so the key never carries two competing signatures with the same
							// role.
							PgpPublicKey newKey = PgpPublicKey.RemoveCertification(key, signature);
							// The new signature keeps the type of the one it replaces.
							signatureGenerator.InitSign(signature.SignatureType, PgpConversionHelper.ExtractPrivateKey(secretKeyRing.GetSecretKey(), privateKeyPassword));
							signatureGenerator.SetHashedSubpackets(hashedPacketsVector);
							signatureGenerator.SetUnhashedSubpackets(signature.GetUnhashedSubPackets());

							PgpSignature newCertification = null;
							// A signature marked as primary user id, or a user id certification,
							// is reissued over the user id it certified (else the first user id of
							// the key). Any other signature is reissued over the key itself.
							if (hashedPacketsVector.IsPrimaryUserId() || signature.IsCertification())
							{
								string userId = null;
								System.Collections.IEnumerator idIterator = key.GetUserIds().GetEnumerator();
								if (idIterator.MoveNext())
								{
									userId = (string) idIterator.Current;
								}
								foreach (string id in key.GetUserIds())
								{
									foreach (PgpSignature idSig in key.GetSignaturesForId(id))
									{
										if (idSig == signature) userId = id;
									}
								}
								newCertification = signatureGenerator.GenerateCertification(userId, newKey);
								newKey = PgpPublicKey.AddCertification(newKey, userId, newCertification);
							}
							else
							{
								newCertification = signatureGenerator.GenerateCertification(keyRing.GetPublicKey(), newKey);
								newKey = PgpPublicKey.AddCertification(newKey, newCertification);
							}
							keyRing = PgpPublicKeyRing.RemovePublicKey(keyRing, key);
							keyRing = PgpPublicKeyRing.InsertPublicKey(keyRing, newKey);
							this.UpdatePublicKeyRing(keyRing);
							// Only the first signature that has a KeyFlags subpacket is replaced.
							// The method returns right after storing it.
							return (KeyPairInformation) KeyPairs[keyRing.GetPublicKey().KeyId];
						}
					}
				}
			}
			// Returned when no signature on the master key has hashed subpackets with KeyFlags. In
			// that case nothing is changed or stored.
			return null;
		}
		#endregion

		#region Add JPeg
		private void InsertJpegImage(long keyId, long signingSecretKeyId, string privateKeyPassword, byte[] jpegImageData)
		{
			PgpPublicKeyRing keyRing = this.FindPublicKeyRingByKeyId(keyId);
			if (keyRing == null) // key ring not found
			{
				throw new WrongPublicKeyException("No public key found with Id: " + keyId);
			}

			PgpPublicKey key = keyRing.GetPublicKey();

			// The signing key may belong to another ring. When signingSecretKeyId equals keyId,
			// the photo is self signed.
			PgpSecretKeyRing secretKeyRing = FindSecretKeyRing(signingSecretKeyId);
			
			if (secretKeyRing == null)
			{
				throw new WrongPrivateKeyException("No private key found with Id: " + signingSecretKeyId);
			}

			PgpSignatureGenerator signatureGenerator = null;

			try 
			{
				HashAlgorithmTag hashAlgorithmTag = HashAlgorithmTag.Sha1;
				if (PublicKeyAlgorithmTag.ECDsa == secretKeyRing.GetPublicKey().Algorithm || PublicKeyAlgorithmTag.ECDH == secretKeyRing.GetPublicKey().Algorithm)
				{
					hashAlgorithmTag = HashAlgorithmTag.Sha512;
				}
				signatureGenerator = new PgpSignatureGenerator(secretKeyRing.GetPublicKey().Algorithm, hashAlgorithmTag);
			}
			catch (Exception ex)
			{
				throw new PGPException("Error creating PGPSignatureGenerator object: " + ex, ex);
			}

			try 
			{
				// Photo attributes are bound with a positive certification.
				signatureGenerator.InitSign(PgpSignature.PositiveCertification, PgpConversionHelper.ExtractPrivateKey(secretKeyRing.GetSecretKey(), privateKeyPassword));

				PgpUserAttributeSubpacketVectorGenerator vectorGenerator = new PgpUserAttributeSubpacketVectorGenerator();
				vectorGenerator.SetImageAttribute(ImageAttrib.Format.Jpeg, jpegImageData);

				PgpUserAttributeSubpacketVector vector = vectorGenerator.Generate();
				
				PgpSignature newCertification = signatureGenerator.GenerateCertification(vector, key);
				PgpPublicKey newKey = PgpPublicKey.AddCertification(key, vector, newCertification);
				
				// Rings are immutable, so the key is removed and the updated copy inserted. The
				// same pattern is used in every method below.
				keyRing = PgpPublicKeyRing.RemovePublicKey(keyRing, key);
				keyRing = PgpPublicKeyRing.InsertPublicKey(keyRing, newKey);
			}
			catch (Exception ex)
			{
				throw new PGPException("Can not addEncryptionSubKeyAlias with keyId: " + keyId, ex);
			}

			// Nothing is stored if signing or building the attribute failed.
			this.UpdatePublicKeyRing(keyRing);
		}
		#endregion

		#region User Ids
		/// <summary>
		/// Adds another userId to key specific by id
		/// </summary>
		public void AddUserId(long keyId, string privateKeyPassword, string newUserId)
		{
			PgpPublicKeyRing keyRing = this.FindPublicKeyRingByKeyId(keyId);

			if (keyRing == null) // key ring not found
			{
				throw new WrongPublicKeyException("No public key found with Id: " + keyId);
			}

			PgpPublicKey key = keyRing.GetPublicKey();
			PgpSignatureGenerator signatureGenerator;
			
			// Trust is read before the ring is replaced and written back afterwards, because
			// updating the ring can reset it.
			TrustLevel trust = GetTrust(key.KeyId);
			
			signatureGenerator = null;
			try
			{
				// Unlike the other methods, this one always signs with SHA-1, even for EC keys.
				signatureGenerator = new PgpSignatureGenerator(key.Algorithm, HashAlgorithmTag.Sha1);
			}
			catch (Exception ex)
			{
				throw new PGPException("Error creating PGPSignatureGenerator object: " + ex, ex);
			}

			PgpSecretKeyRing secretKeyRing = FindSecretKeyRing(key.KeyId);
			if (secretKeyRing == null) // secret key ring not found
			{
				throw new WrongPrivateKeyException("No private key found with Id: " + keyId);
			}

			try
			{
				// The new user id is bound with a default certification.
				signatureGenerator.InitSign(PgpSignature.DefaultCertification, PgpConversionHelper.ExtractPrivateKey(secretKeyRing.GetSecretKey(), privateKeyPassword));
				PgpSignature signature = signatureGenerator.GenerateCertification(newUserId, key);
				PgpPublicKey newKey = PgpPublicKey.AddCertification(key, newUserId, signature);
				keyRing = PgpPublicKeyRing.RemovePublicKey(keyRing, key);
				keyRing = PgpPublicKeyRing.InsertPublicKey(keyRing, newKey);
			}
			catch (Exception ex)
			{
				throw PgpConversionHelper.ToPgpExceptionWithMessage("Can not addUserId with name: " + newUserId, ex);
			}

			// Store the keys
			this.UpdatePublicKeyRing(keyRing);
			
			// Restore the trust level
			this.SetTrust(key.KeyId, trust);
		}
		
		/// <summary>
		/// Deletes userId from the key with id
		/// </summary>
		/// <returns>
		/// true if the key has been deleted
		/// false if the key id can not be deleted. For Example keyId does not exist
		/// or is the last userId in the key
		/// </returns>
		public bool DeleteUserId(long keyId, string userId)
		{
			PgpPublicKeyRing keyRing = this.FindPublicKeyRingByKeyId(keyId);

			if (keyRing == null) // key ring not found
			{
				throw new WrongPublicKeyException("No public key found with Id: " + keyId);
			}

			PgpPublicKey key = keyRing.GetPublicKey();
			// A null result means the user id was not found on the key. The ring is then left
			// untouched.
			PgpPublicKey newKey = PgpPublicKey.RemoveCertification(key, userId);

			if (newKey != null)
			{
				// Update the keyRing and store it
				keyRing = PgpPublicKeyRing.RemovePublicKey(keyRing, key);
				keyRing = PgpPublicKeyRing.InsertPublicKey(keyRing, newKey);
				this.UpdatePublicKeyRing(keyRing);
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Changes the user id of the public and corresponding secret keys;
		/// </summary>
		/// <returns>
		/// true if the key has been updated false otherwise (eg. keyId does not exists)
		/// </returns>
		public bool ChangeUserId(long keyId, string privateKeyPassword, string oldUserId, string newUserId)
		{
			PgpPublicKey key;
			PgpPublicKeyRing keyRing = this.FindPublicKeyRingByKeyId(keyId);

			if (keyRing == null) // key ring not found
			{
				throw new WrongPublicKeyException("No public key found with Id: " + keyId);
			}

			key = keyRing.GetPublicKey();

			// Extract the signature from the public key to save it and use it later
			PgpSignatureSubpacketVector oHashedPacketsVector = null;
			PgpSignatureGenerator signatureGenerator;
			PgpSignatureSubpacketVector oUnhashedPacketsVector = null;
			// The hashed subpackets of the first old signature that has KeyFlags are copied, so
			// the new id keeps the same flags and preferences. If none has KeyFlags, the last
			// vector seen is reused as it is.
			if (key.GetSignaturesForId(oldUserId) == null)
			{
				return false;
			}
			System.Collections.IEnumerator sigIterator = key.GetSignaturesForId(oldUserId).GetEnumerator();
			while (sigIterator.MoveNext())
			{
				PgpSignature signature = (PgpSignature) sigIterator.Current;
				
				if (signature.HasSubpackets)
				{
					oHashedPacketsVector = signature.GetHashedSubPackets();
					oUnhashedPacketsVector = signature.GetUnhashedSubPackets();
					
					if (oHashedPacketsVector != null)
					{
						SignatureSubpacket aloc = oHashedPacketsVector.GetSubpacket(SignatureSubpacketTag.KeyFlags);
						
						if (aloc != null)
						{
							SubpacketBuilder subpacketGenerator = this.CopySubpackets(oHashedPacketsVector);
							oHashedPacketsVector = subpacketGenerator.Generate();
							break;
						}
					}
				}
			}
			
			// The old id is removed before signing. A null result means oldUserId was absent, and
			// the method returns false without touching anything.
			key = PgpPublicKey.RemoveCertification(key, oldUserId);

			if (key != null)
			{
				// Sign the new user id with its signature
				try
				{
					// Unlike the ADK and photo paths, SHA-1 is used here whatever the key
					// algorithm.
					signatureGenerator = new PgpSignatureGenerator(key.Algorithm, HashAlgorithmTag.Sha1);
					if (oHashedPacketsVector != null)
					{
						signatureGenerator.SetHashedSubpackets(oHashedPacketsVector);
					}
					if (oUnhashedPacketsVector != null)
					{
						signatureGenerator.SetUnhashedSubpackets(oUnhashedPacketsVector);
					}
				}
				catch (Exception ex)
				{
					throw new PGPException("Error creating PGPSignatureGenerator object: " + ex, ex);
				}

				PgpSecretKeyRing secretKeyRing = FindSecretKeyRing(key.KeyId);
				if (secretKeyRing == null) // secret key ring not found
				{
					throw new WrongPrivateKeyException("No private key found with Id: " + keyId);
				}

				try
				{
					signatureGenerator.InitSign(PgpSignature.PositiveCertification, PgpConversionHelper.ExtractPrivateKey(secretKeyRing.GetSecretKey(), privateKeyPassword));
					PgpSignature newCert = signatureGenerator.GenerateCertification(newUserId, key);
					PgpPublicKey newKey = PgpPublicKey.AddCertification(key, newUserId, newCert);
					keyRing = PgpPublicKeyRing.RemovePublicKey(keyRing, key);
					keyRing = PgpPublicKeyRing.InsertPublicKey(keyRing, newKey);
				}
				catch (WrongPasswordException wpe)
				{
					throw wpe;
				}
				catch (Exception ex)
				{
					throw PgpConversionHelper.ToPgpExceptionWithMessage("Can not addUserId with name: " + newUserId, ex);
				}
				
				// Store the keys
				this.UpdatePublicKeyRing(keyRing);

				return true;
			}
			return false;
		}
		#endregion
		
		/// <summary>
		/// Sets a max valid time for the specified subkey.
		/// </summary>
		/// 
		/// <param name="keyId">The id of the key</param>
		/// <param name="privateKeyPassword"> The password of the private key</param>
		/// <param name="validDays">The days that the key is valid. This number is added to the created date. Zero means no validity settings.</param>
		public KeyPairInformation SetKeyExpirationTime(long keyId, string privateKeyPassword, int validDays)
		{
			PgpPublicKeyRing keyRing = this.GetPublicKeyRingByKeyId(keyId);
			// Days are turned into seconds. For example, 30 days gives 2,592,000 seconds, and 0
			// means no expiry.
			return RefreshCertifications(keyRing, keyId, privateKeyPassword, validDays * 60 * 60 * 24);
		}
		
		/// <summary>
		/// Sets a max valid time for the specified subkey.
		/// </summary>
		/// 
		/// <param name="keyId">The id of the key</param>
		/// <param name="privateKeyPassword">The password of the private key</param>
		/// <param name="validToDate">The date to which the key is valid</param>
		public KeyPairInformation SetKeyExpirationTime(long keyId, string privateKeyPassword, DateTime validToDate)
		{
			// The period is counted from now in local time, not from the key creation date. A past
			// date gives a negative number of seconds.
			TimeSpan difference = validToDate.Subtract(System.DateTime.Now);
			PgpPublicKeyRing keyRing = GetPublicKeyRingByKeyId(keyId);
			return RefreshCertifications(keyRing, keyId, privateKeyPassword, difference.TotalSeconds);
		}
		
		/// <summary>
		/// Sets a max valid time for the specified subkey.
		/// </summary>
		/// <param name="keyUserId">The id of the key</param>
		/// <param name="privateKeyPassword">The password of the private key</param>
		/// <param name="validToDate">The date to which the key is valid</param>
		public KeyPairInformation SetKeyExpirationTime(string keyUserId, string privateKeyPassword, DateTime validToDate)
		{
			TimeSpan difference = validToDate.Subtract(DateTime.Now);
			PgpPublicKeyRing keyRing = GetPublicKeyRing(keyUserId);
			return RefreshCertifications(keyRing, keyRing.GetPublicKey().KeyId, privateKeyPassword, difference.TotalSeconds);
		}
		

		/// <summary>
		/// Sets a max valid time for the specified subkey.
		/// </summary>
		/// <param name="keyUserId">The id of the key</param>
		/// <param name="privateKeyPassword">The password of the private key</param>
		/// <param name="validDays">The days that the key is valid. This number is added to the created date. Zero means no validity settings.</param>
		public KeyPairInformation SetKeyExpirationTime(string keyUserId, string privateKeyPassword, int validDays)
		{
			PgpPublicKeyRing keyRing = this.GetPublicKeyRing(keyUserId);
			return RefreshCertifications(keyRing, keyRing.GetPublicKey().KeyId, privateKeyPassword, validDays * 60 * 60 * 24);
		}
		
		/// <summary>
		/// Removes expiration from the key. i.e. makes it "forever valid"
		/// </summary>
		/// <param name="keyId">The ID of the key</param>
		/// <param name="privateKeyPassword">The password of the private key</param>
		public KeyPairInformation ClearKeyExpirationTime(long keyId, string privateKeyPassword)
		{
			PgpPublicKeyRing keyRing = GetPublicKeyRingByKeyId(keyId);
			// Zero seconds clears the expiry.
			return RefreshCertifications(keyRing, keyId, privateKeyPassword, 0d);
		}
		
		
		/// <summary>
		/// Removes expiration from the key. i.e. makes it "forever valid"
		/// </summary>
		/// <param name="keyUserId">The ID of the key</param>
		/// <param name="privateKeyPassword">The password of the private key</param>
		public KeyPairInformation ClearKeyExpirationTime(string keyUserId, string privateKeyPassword)
		{
			PgpPublicKeyRing keyRing = this.GetPublicKeyRing(keyUserId);
			return RefreshCertifications(keyRing, keyRing.GetPublicKey().KeyId, privateKeyPassword, 0d);
		}
	}
}
