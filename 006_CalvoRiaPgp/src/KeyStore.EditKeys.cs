using System;
using System.Collections;
using System.Collections.Generic;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg.Attr;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace CalvoRia.Pgp
{
	/// <summary>
	/// A utility that manages OpenPGP KeyStore entries.
	/// </summary>
	public partial class KeyStore
	{
		/// <summary>
		/// Key Agreement Key Encryption Key - this type of key does not provides signing capabilities, it is used only for file encryption
		/// </summary>
		/// <param name="keyId">the key id to which kek to be added</param>
		/// <param name="privateKeyPassword">the password to the main private key to be used for signing.</param>
		/// <param name="keyAlgorithm">the algorithm of the new sub key</param>
		/// <param name="keySize">the size of the new sub key</param>
		public KeyPairInformation AddEncryptionSubKey(long keyId, String privateKeyPassword, KeyAlgorithm keyAlgorithm , int keySize)
		{
			PgpSecretKeyRing secretKeyRing = FindSecretKeyRing(keyId);
			PgpSecretKey secretKey = secretKeyRing.GetSecretKey();

			// The key creation time follows the store setting: UTC when useUtcDate is set, local
			// time otherwise.
			DateTime utcTime = DateTime.UtcNow;
			if (!useUtcDate)
			{
				utcTime = DateTime.Now;
			}

			PgpKeyPair keyPair = null;

			if (keyAlgorithm.Equals(KeyAlgorithm.RSA))
			{
				
				IAsymmetricCipherKeyPairGenerator kpg = GeneratorUtilities.GetKeyPairGenerator(RSA);
				SecureRandom random = new SecureRandom();
				// Public exponent 65537 with certainty 25 for the prime tests.
				kpg.Init(new RsaKeyGenerationParameters(
					BigInteger.ValueOf(0x10001),
					new SecureRandom(),
					keySize,
					25));
				AsymmetricCipherKeyPair rsaKey = kpg.GenerateKeyPair();
				keyPair = new PgpKeyPair(
					PublicKeyAlgorithmTag.RsaGeneral, rsaKey, utcTime);
			}
			else if (keyAlgorithm.Equals(KeyAlgorithm.ELGAMAL))
			{
				BigInteger g = new BigInteger("1");
				BigInteger p = new BigInteger("1");

				// Sizes 1024, 2048, 3072 and 4096 use fixed group parameters held on the class;
				// any other size has new p and g generated, which can take much longer.
				if (keySize == 1024)
				{
					g = new BigInteger(KeyStore.g1024, 16);
					p = new BigInteger(KeyStore.p1024, 16);
				}
				else if (keySize == 2048)
				{
					g = new BigInteger(KeyStore.g2048, 16);
					p = new BigInteger(KeyStore.p2048, 16);
				}
				else if (keySize == 3072)
				{
					g = new BigInteger(KeyStore.g3072, 16);
					p = new BigInteger(KeyStore.p3072, 16);
				}
				else if (keySize == 4096)
				{
					g = new BigInteger(KeyStore.g4096, 16);
					p = new BigInteger(KeyStore.p4096, 16);
				}
				else
				{
					CalvoRia.BC.Cipher.ElGamal elGamal = new CalvoRia.BC.Cipher.ElGamal();
					CalvoRia.BC.Cipher.Math.BigInteger[][] keys = elGamal.Generate(keySize);

					// The generated values are moved into Bouncy Castle integers through their hex
					// text; index [0][0] is p and [0][1] is g.
					g = new BigInteger(keys[0][1].ToString(16), 16);
					p = new BigInteger(keys[0][0].ToString(16), 16);
				}

				ElGamalParameters elP = new ElGamalParameters(p, g);
				ElGamalKeyGenerationParameters elKGP = new ElGamalKeyGenerationParameters(new SecureRandom(), elP);

				ElGamalKeyPairGenerator elKeyGen = new ElGamalKeyPairGenerator();

				elKeyGen.Init(elKGP);

				AsymmetricCipherKeyPair elKey = elKeyGen.GenerateKeyPair();

				keyPair = new PgpKeyPair(
					PublicKeyAlgorithmTag.ElGamalEncrypt, elKey, utcTime);
			}
			else // defaults to ECDH
			{
				IAsymmetricCipherKeyPairGenerator kpg = GeneratorUtilities.GetKeyPairGenerator(EC);
				SecureRandom random = new SecureRandom();


				// Curve choice from keySize: up to 256 gives P-256, 257 to 520 gives P-384, 521
				// and above gives P-521. For example keySize 384 selects P-384.
				DerObjectIdentifier curve = NistNamedCurves.GetOid("P-256");

				if (keySize > 256 && keySize < 521)
				{
					curve = NistNamedCurves.GetOid("P-384");					
				}
				else if (keySize >= 521)
				{
					curve = NistNamedCurves.GetOid("P-521");
				}


				kpg.Init(new ECKeyGenerationParameters(curve, random));

				AsymmetricCipherKeyPair rsaKey = kpg.GenerateKeyPair();

				AsymmetricCipherKeyPair convertedKeys = new AsymmetricCipherKeyPair(rsaKey.Public, rsaKey.Private);
				
				keyPair = new PgpKeyPair(
					PublicKeyAlgorithmTag.ECDH, convertedKeys, utcTime);
			}

			//Sign the key and add it to the main key
			PgpSignatureGenerator signatureGenerator = new PgpSignatureGenerator(
				secretKey.PublicKey.Algorithm, HashAlgorithmTag.Sha1);
			// ECDSA and ECDH keys use SHA512
			if (secretKey.PublicKey.Algorithm.Equals(PublicKeyAlgorithmTag.ECDsa) ||
				secretKey.PublicKey.Algorithm.Equals(PublicKeyAlgorithmTag.ECDH))
			{
				signatureGenerator = new PgpSignatureGenerator(secretKey.PublicKey.Algorithm, HashAlgorithmTag.Sha512);
			}

			signatureGenerator.InitSign(
				PgpSignature.SubkeyBinding,
				BC.BaseLib.ExtractPrivateKey(secretKey, privateKeyPassword));

			PgpSignatureSubpacketGenerator signatureSubpacketGenerator =
				new PgpSignatureSubpacketGenerator();

			// In PGP 6 compatible mode no KeyFlags subpacket is written, so the binding signature
			// carries no usage flags at all.
			if (!pgp6Compatible)
			{
				//flag indicating that this key may be used for encrypting communications and storage.
				signatureSubpacketGenerator.SetKeyFlags(true, (int)(KeyFlags.EncryptComms | KeyFlags.EncryptStorage));
			}

			signatureGenerator.SetHashedSubpackets(signatureSubpacketGenerator.Generate());
			// Passing null clears any unhashed subpackets left on the generator.
			signatureGenerator.SetUnhashedSubpackets(null);

			IList subkeys = BC.BaseLib.CreateArrayList();

			// The binding signature is made by the primary secret key over the pair (primary
			// public key, new subkey public key), which ties the subkey to this key ring.
			subkeys.Add(signatureGenerator.GenerateCertification(secretKey.PublicKey, keyPair.PublicKey));

			SymmetricKeyAlgorithmTag encryptionAlgorithm = BC.BaseLib.ParseSymmetricAlgorithm(kekCypher.ToString());
			bool isUnencryptedSubKey = true;

			PgpPublicKey publicKey = new PgpPublicKey(keyPair.PublicKey, null, subkeys);

			// the new key is stored as a public subkey packet
			publicKey.publicPk = new PublicSubkeyPacket(publicKey.publicPk.Algorithm, publicKey.publicPk.GetTime(), publicKey.publicPk.Key);

			//finally create secret key
			PgpSecretKey skey = new PgpSecretKey(keyPair.PrivateKey, publicKey, encryptionAlgorithm,
				PgpUtilities.EncodePassPhrase(privateKeyPassword.ToCharArray(), true), false, isUnencryptedSubKey, new SecureRandom(), false);

			// The secret ring and public ring are both updated with the same subkey before either
			// is stored, so the two rings stay in step; Save(false) then persists the store.
			secretKeyRing = PgpSecretKeyRing.InsertSecretKey(secretKeyRing, skey);

			PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);
			pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, skey.PublicKey);

			ReplacePublicKeyRing(pubRing);
			ReplaceSecretKeyRing(secretKeyRing);

			Save(false);

			return GetKey(keyId);
		}

		public KeyPairInformation AddAdkKey(string userId, string privateKeyPassword, string adkUserId)
		{
			PgpPublicKeyRing secretPublicKeyRing = FindPublicKeyRing(userId);
			PgpPublicKeyRing publickeyRingToBeAdded = FindPublicKeyRing(adkUserId);

			return this.InternalAddAdkKey(secretPublicKeyRing.GetPublicKey().KeyId, privateKeyPassword, publickeyRingToBeAdded.GetPublicKey().KeyId);
		}

		/// <summary>
		/// Adds additional decryption key to the public key identified by keyId
		/// </summary>
		/// <param name="keyId">The GPG public key id.</param>
		/// <param name="privateKeyPassword">The password to the private key identified by userId</param>
		/// <param name="adkKeyId">The key id of the additional decryption key.</param>
		/// <returns>Key Information of the updated key</returns>
		public KeyPairInformation AddAdkKey(Int64 keyId, String privateKeyPassword, Int64 adkKeyId)
		{
			return InternalAddAdkKey(keyId, privateKeyPassword, adkKeyId);
		}

		private KeyPairInformation InternalAddAdkKey(Int64 keyId, String privateKeyPassword, Int64 adkKeyId)
		{
			PgpPublicKeyRing secretPublicKeyRing = GetPublicKeyRing(keyId);

			if (secretPublicKeyRing == null)
			{
				throw new CalvoRia.Pgp.Exceptions.WrongPublicKeyException("No public key exists with key Id :" + keyId);
			}

			PgpPublicKey secretPublicKey = secretPublicKeyRing.GetPublicKey();

			PgpPublicKeyRing publickeyRingToBeAdded = GetPublicKeyRing(adkKeyId);

			if (publickeyRingToBeAdded == null)
			{
				throw new CalvoRia.Pgp.Exceptions.WrongPublicKeyException("No public key exists with key Id :" + adkKeyId);
			}

			PgpPublicKey publicKeyToBeAdded = publickeyRingToBeAdded.GetPublicKey(adkKeyId);

			PgpSecretKeyRing converterSecretKeyRing = GetSecretKeyRing(secretPublicKey.KeyId);
			if (converterSecretKeyRing == null)
			{
				throw new CalvoRia.Pgp.Exceptions.WrongPrivateKeyException("No secret key found. You must have the secret key with key Id :" + keyId);
			}

			PgpSignatureGenerator sGen = null;
			try
			{
				HashAlgorithmTag sha1 = HashAlgorithmTag.Sha1;
				// ECDSA and ECDH keys use SHA512
				if (PublicKeyAlgorithmTag.ECDsa == secretPublicKeyRing.GetPublicKey().Algorithm ||
					PublicKeyAlgorithmTag.ECDH == secretPublicKeyRing.GetPublicKey().Algorithm)
				{
					sha1 = HashAlgorithmTag.Sha512;
				}

				sGen = new PgpSignatureGenerator(secretPublicKeyRing.GetPublicKey().Algorithm, sha1);// 2 = SHA1
			}
			catch (Exception e)
			{
				throw new PGPException("creating signature generator: " + e, e);
			}

			foreach (PgpSignature sig in secretPublicKey.GetSignatures())
			{
				if (sig.HasSubpackets)
				{
					PgpSignatureSubpacketVector hashedList = sig.GetHashedSubPackets();
					PgpSignatureSubpacketVector unhashedList = sig.GetUnhashedSubPackets();

					if (hashedList != null && hashedList.GetSubpacket(SignatureSubpacketTag.KeyFlags) != null)
					{
						// Copies the KeyFlags-bearing self-signature's hashed subpackets into a
						// fresh generator so they can be re-signed with one extra placeholder
						// subpacket appended.
						BC.PgpSignatureSubpacketGeneratorExtended spGen = CopySignatureFully(hashedList);

						// Subpacket body of 22 bytes: two leading bytes, then the 20-byte
						// fingerprint of the additional decryption key copied in at offset 2.
						// Array.Copy throws if the fingerprint is shorter than 20 bytes.
						byte[] placeholder = new byte[22];
						placeholder[0] = 0x80; // 0x80 = placeholder
						placeholder[1] = 17; // length: 17
						Array.Copy(publicKeyToBeAdded.GetFingerprint(), 0, placeholder, 2, 20);

						spGen.SetPlaceholder(false, placeholder);
						hashedList = spGen.Generate();

						sGen.SetHashedSubpackets(hashedList);

						if (unhashedList != null)
						{
							sGen.SetUnhashedSubpackets(unhashedList);
						}

						// The old certification is dropped before the new one is added, so the key
						// never carries both the old and the rewritten self-signature.
						PgpPublicKey newPublicKey = PgpPublicKey.RemoveCertification(secretPublicKey, sig);

						sGen.InitSign(sig.SignatureType, BC.BaseLib.ExtractPrivateKey(converterSecretKeyRing.GetSecretKey(), privateKeyPassword));
						sGen.SetHashedSubpackets(hashedList);
						sGen.SetUnhashedSubpackets(sig.GetUnhashedSubPackets());

						PgpSignature pgpSignature = null;
						// A signature flagged as primary user id is re-issued over the first user
						// id of the key; any other signature is re-issued as a direct-key
						// signature over the key itself.
						if (hashedList.IsPrimaryUserId())
						{
							String _userId = null;

							foreach (String _userid in secretPublicKey.GetUserIds())
							{
								_userId = _userid; break;
							}

							pgpSignature =
							sGen.GenerateCertification(_userId, newPublicKey);

							newPublicKey =
							PgpPublicKey.AddCertification(newPublicKey, _userId, pgpSignature);
						}
						else
						{
							pgpSignature =
							sGen.GenerateCertification(secretPublicKeyRing.GetPublicKey(), newPublicKey);


							newPublicKey = PgpPublicKey.AddCertification(newPublicKey, pgpSignature);
						}

						secretPublicKeyRing = PgpPublicKeyRing.RemovePublicKey(secretPublicKeyRing, secretPublicKey);

						secretPublicKeyRing = PgpPublicKeyRing.InsertPublicKey(secretPublicKeyRing, newPublicKey);

						ReplacePublicKeyRing(secretPublicKeyRing);

						// Only the first signature carrying KeyFlags is rewritten; the method
						// returns right after replacing the ring, so later signatures are left
						// untouched.
						return (KeyPairInformation)this.keys[secretPublicKeyRing.GetPublicKey().KeyId];
					}
				}

			}
			// Reached when the primary key has no signature with a hashed KeyFlags subpacket;
			// nothing is changed in that case.
			return null;
		}
		/// <summary>
		/// Adds a custom photo for the main key.
		/// </summary>
		/// <param name="keyId">Key Id of the key for which the image to be added.</param>
		/// <param name="secretKeyId">Key Id of the secret key used for signing.</param>
		/// <param name="privateKeyPassword">the password to the main private key to be used for signing.</param>
		/// <param name="jpegImageData">a byte array that represents the jpeg picture.</param>
		private void InternalAddJpegImage(Int64 keyId, Int64 secretKeyId, String privateKeyPassword, byte[] jpegImageData)
		{
			PgpPublicKeyRing secretPublicKeyRing = GetPublicKeyRing(keyId);

			if (secretPublicKeyRing == null)
			{
				throw new CalvoRia.Pgp.Exceptions.WrongPublicKeyException("No public key exists with key Id :" + keyId);
			}

			PgpPublicKey secretPublicKey = secretPublicKeyRing.GetPublicKey();

			PgpSecretKeyRing converterSecretKeyRing = GetSecretKeyRing(secretKeyId);
			if (converterSecretKeyRing == null)
			{
				throw new CalvoRia.Pgp.Exceptions.WrongPrivateKeyException("No secret key found. You must have the secret key with key Id :" + secretKeyId);
			}

			PgpSignatureGenerator sGen = null;
			try
			{
				HashAlgorithmTag sha1 = HashAlgorithmTag.Sha1;
				// ECDSA and ECDH keys use SHA512
				if (PublicKeyAlgorithmTag.ECDsa == converterSecretKeyRing.GetPublicKey().Algorithm ||
					PublicKeyAlgorithmTag.ECDH == converterSecretKeyRing.GetPublicKey().Algorithm)
				{
					sha1 = HashAlgorithmTag.Sha512;
				}

				sGen = new PgpSignatureGenerator(
						converterSecretKeyRing.GetPublicKey().Algorithm, sha1); // 2 = SHA1

			}
			catch (Exception e)
			{
				throw new PGPException("creating signature generator: " + e, e);
			}

			try
			{
				// The photo is bound to the primary key by a positive certification over the JPEG
				// user attribute, made with the secret key given by secretKeyId, which need not be
				// the key being changed.
				sGen.InitSign(PgpSignature.PositiveCertification,
						BC.BaseLib.ExtractPrivateKey(converterSecretKeyRing.GetSecretKey(), privateKeyPassword));

				PgpUserAttributeSubpacketVectorGenerator attrGen = new PgpUserAttributeSubpacketVectorGenerator();

				attrGen.SetImageAttribute(ImageAttrib.Format.Jpeg, jpegImageData);

				PgpUserAttributeSubpacketVector subpacketVector = attrGen.Generate();

				PgpSignature pgpSignature = sGen.GenerateCertification(subpacketVector, secretPublicKey);

				PgpPublicKey newPublicKey =
				PgpPublicKey.AddCertification(secretPublicKey, subpacketVector, pgpSignature);

				secretPublicKeyRing = PgpPublicKeyRing.RemovePublicKey(secretPublicKeyRing, secretPublicKey);

				secretPublicKeyRing = PgpPublicKeyRing.InsertPublicKey(secretPublicKeyRing, newPublicKey);
			}
			catch (Exception e)
			{
				throw new PGPException("adding image for keyId : " + keyId, e);
			}

			ReplacePublicKeyRing(secretPublicKeyRing);
		}

		/// <summary>
		/// Adds custom additional user Id
		/// </summary>
		/// <param name="keyId">The id of the key to which we would like to add custom user Id</param>
		/// <param name="privateKeyPassword">the password to the main private key</param>
		/// <param name="newUserId">the new user Id</param>
		public void AddUserId(Int64 keyId, String privateKeyPassword, String newUserId)
		{
			PgpPublicKeyRing secretPublicKeyRing = GetPublicKeyRing(keyId);

			if (secretPublicKeyRing == null)
			{
				throw new CalvoRia.Pgp.Exceptions.WrongPublicKeyException("No public key exists with key Id :" + keyId);
			}

			PgpPublicKey secretPublicKey = secretPublicKeyRing.GetPublicKey();

			// Trust is read before the ring is replaced and set again afterwards, so adding a user
			// id does not reset the key's trust level.
			TrustLevel trust = GetTrust(secretPublicKey.KeyId);


			PgpSignatureGenerator sGen = null;
			try
			{
				sGen = new PgpSignatureGenerator(
						secretPublicKey.Algorithm, HashAlgorithmTag.Sha1);

			}
			catch (Exception e)
			{
				throw new PGPException("creating signature generator: " + e, e);
			}

			PgpSecretKeyRing converterSecretKeyRing = GetSecretKeyRing(secretPublicKey.KeyId);
			if (converterSecretKeyRing == null)
			{
				throw new CalvoRia.Pgp.Exceptions.WrongPrivateKeyException("No secret key found. You must have the secret key with key Id :" + keyId);
			}

			try
			{
				sGen.InitSign(PgpSignature.DefaultCertification,
						BC.BaseLib.ExtractPrivateKey(converterSecretKeyRing.GetSecretKey(), privateKeyPassword));


				PgpSignature pgpSignature =
				sGen.GenerateCertification(newUserId, secretPublicKey);

				PgpPublicKey newPublicKey =
				PgpPublicKey.AddCertification(secretPublicKey, newUserId, pgpSignature);

				secretPublicKeyRing = PgpPublicKeyRing.RemovePublicKey(secretPublicKeyRing, secretPublicKey);

				secretPublicKeyRing = PgpPublicKeyRing.InsertPublicKey(secretPublicKeyRing, newPublicKey);
			}
			catch (Exception e)
			{
				throw BC.BaseLib.newPGPException("creating signature for userId : " + newUserId, e);
			}

			ReplacePublicKeyRing(secretPublicKeyRing);
			SetTrust(secretPublicKey.KeyId, trust);
		}
		
		/// <summary>
		/// Deletes the specified user id if it exists
		/// </summary>
		/// <param name="keyId">The id of the key from which we would like to remove the userId</param>
		/// <param name="userId">the userId to delete</param>
		/// <returns>true if the operation has succeeded</returns>
		public bool DeleteUserId(Int64 keyId, String userId)
		{
			PgpPublicKeyRing secretPublicKeyRing = GetPublicKeyRing(keyId);

			if (secretPublicKeyRing == null)
			{
				throw new CalvoRia.Pgp.Exceptions.WrongPublicKeyException("No public key exists with key Id :" + keyId);
			}


			PgpPublicKey secretPublicKey = secretPublicKeyRing.GetPublicKey();

			// A null result means the user id was not on the key; the ring is then left unchanged
			// and false is returned.
			PgpPublicKey newPublicKey =
			PgpPublicKey.RemoveCertification(secretPublicKey, userId);

			if (newPublicKey != null)
			{
				secretPublicKeyRing = PgpPublicKeyRing.RemovePublicKey(secretPublicKeyRing, secretPublicKey);
				secretPublicKeyRing = PgpPublicKeyRing.InsertPublicKey(secretPublicKeyRing, newPublicKey);

				ReplacePublicKeyRing(secretPublicKeyRing);

				return true;
			}

			return false;
		}
		/// <summary>
		/// Changes the an existing userId
		/// </summary>
		/// <param name="keyId">The key Id in which the userId is configured</param>
		/// <param name="privateKeyPassword">The password to the main private key</param>
		/// <param name="oldUserId">The old userId, that would be replaced by newUserId</param>
		/// <param name="newUserId">The new userId, if oldUserId exists, it would be replaced by the new one.</param>
		public bool ChangeUserId(Int64 keyId, String privateKeyPassword, String oldUserId, String newUserId)
		{
			PgpPublicKeyRing secretPublicKeyRing = GetPublicKeyRing(keyId);

			if (secretPublicKeyRing == null)
			{
				throw new CalvoRia.Pgp.Exceptions.WrongPublicKeyException("No public key exists with key Id :" + keyId);
			}

			PgpPublicKey secretPublicKey = secretPublicKeyRing.GetPublicKey();
			PgpSignatureSubpacketVector hashedList = null;
			PgpSignatureSubpacketVector unhashedList = null;

			// The subpackets of the first old signature that has hashed KeyFlags are reused for
			// the new user id signature, so flags and preferences carry over. If none qualifies,
			// the last signature with subpackets seen still supplies its lists uncopied.
			foreach (PgpSignature sig in secretPublicKey.GetSignaturesForId(oldUserId))
			{
				if (sig.HasSubpackets)
				{
					hashedList = sig.GetHashedSubPackets();
					unhashedList = sig.GetUnhashedSubPackets();

					if (hashedList != null && hashedList.GetSubpacket(SignatureSubpacketTag.KeyFlags) != null)
					{
						BC.PgpSignatureSubpacketGeneratorExtended spGen = CopySignatureFully(hashedList);


						hashedList = spGen.Generate();

						break;
					}
				}
			}

			// The old user id and all its certifications are removed before the new one is signed,
			// so the key never holds both ids.
			PgpPublicKey newPublicKey =
			PgpPublicKey.RemoveCertification(secretPublicKey, oldUserId);



			if (newPublicKey != null)
			{
				PgpSignatureGenerator sGen = null;
				try
				{
					sGen = new PgpSignatureGenerator(newPublicKey.Algorithm, HashAlgorithmTag.Sha1);
					if (hashedList != null) sGen.SetHashedSubpackets(hashedList);
					if (unhashedList != null) sGen.SetUnhashedSubpackets(unhashedList);
				}
				catch (Exception e)
				{
					throw new PGPException("creating signature generator: " + e, e);
				}

				PgpSecretKeyRing converterSecretKeyRing = GetSecretKeyRing(secretPublicKey.KeyId);
				if (converterSecretKeyRing == null)
				{
					throw new CalvoRia.Pgp.Exceptions.WrongPrivateKeyException("No secret key found. You must have the secret key with key Id :" + keyId);
				}

				try
				{
					sGen.InitSign(PgpSignature.PositiveCertification,
							BC.BaseLib.ExtractPrivateKey(converterSecretKeyRing.GetSecretKey(), privateKeyPassword));


					PgpSignature pgpSignature =
					sGen.GenerateCertification(newUserId, newPublicKey);

					PgpPublicKey changedPublicKey =
					PgpPublicKey.AddCertification(newPublicKey, newUserId, pgpSignature);

					secretPublicKeyRing = PgpPublicKeyRing.RemovePublicKey(secretPublicKeyRing, secretPublicKey);

					secretPublicKeyRing = PgpPublicKeyRing.InsertPublicKey(secretPublicKeyRing, changedPublicKey);
				}
				catch (CalvoRia.Pgp.Exceptions.WrongPasswordException ex)
				{
					throw ex;
				}
				catch (Exception e)
				{
					throw BC.BaseLib.newPGPException("creating signature for userId : " + newUserId, e);
				}

				ReplacePublicKeyRing(secretPublicKeyRing);

				return true;
			}

			return false;
		}

		/// <summary>
		/// Sets the expiration time for a public key.
		/// </summary>
		/// <param name="keyId">The key Id for which the expiration time would be changed</param>
		/// <param name="privateKeyPassword">The password to the main private key</param>
		/// <param name="validDays">the valid days of the key pair</param>
		public KeyPairInformation SetKeyExpirationTime(Int64 keyId, String privateKeyPassword, Int32 validDays)
		{
			PgpPublicKeyRing secretPublicKeyRing = FindPublicKeyRing(keyId);

			// Days are turned into seconds, for example 30 days gives 30 * 86400 = 2592000. The
			// Int32 product overflows above 24855 days.
			return this.ChangeKeyExpirationTime(secretPublicKeyRing, keyId, privateKeyPassword, validDays * 60 * 60 * 24);
		}

		/// <summary>
		/// Sets the expiration time for a public key.
		/// </summary>
		/// <param name="keyId">Key Id for which the expiration time will be changed.</param>
		/// <param name="privateKeyPassword">the password to the main private key to be used for signing.</param>
		/// <param name="validToDate">The expiration date of the key.</param>
		public KeyPairInformation SetKeyExpirationTime(Int64 keyId, String privateKeyPassword, DateTime validToDate)
		{
			// The period is measured from the current local time rather than from the key creation
			// time, and fractional seconds are passed on.
			TimeSpan segementFromCreation = validToDate.Subtract(DateTime.Now);

			PgpPublicKeyRing secretPublicKeyRing = FindPublicKeyRing(keyId);

			return this.ChangeKeyExpirationTime(secretPublicKeyRing, keyId, privateKeyPassword, segementFromCreation.TotalSeconds);
		}
		
		/// <summary>
		/// Sets the expiration time for a public key.
		/// </summary>
		/// <param name="keyUserId">UserId for which the expiration time will be changed.</param>
		/// <param name="privateKeyPassword">the password to the main private key to be used for signing.</param>
		/// <param name="validToDate">The expiration date of the key.</param>
		public KeyPairInformation SetKeyExpirationTime(String keyUserId, String privateKeyPassword, DateTime validToDate)
		{
			TimeSpan segementFromCreation = validToDate.Subtract(DateTime.Now);

			PgpPublicKeyRing secretPublicKeyRing = FindPublicKeyRing(keyUserId);

			return this.ChangeKeyExpirationTime(secretPublicKeyRing, secretPublicKeyRing.GetPublicKey().KeyId, privateKeyPassword, segementFromCreation.TotalSeconds);
		}

		/// <summary>
		/// Sets the expiration time for a public key.
		/// </summary>
		/// <param name="keyUserId">The UserId for which the expiration date would be changed</param>
		/// <param name="privateKeyPassword">The password to the main private key</param>
		/// <param name="validDays">the valid days of the key pair</param>
		public KeyPairInformation SetKeyExpirationTime(String keyUserId, String privateKeyPassword, Int32 validDays)
		{
			PgpPublicKeyRing secretPublicKeyRing = FindPublicKeyRing(keyUserId);

			return this.ChangeKeyExpirationTime(secretPublicKeyRing, secretPublicKeyRing.GetPublicKey().KeyId, privateKeyPassword, validDays * 60 * 60 * 24);
		}

		/// <summary>
		/// Clear the expiration time for a public key.
		/// </summary>
		/// <param name="keyId">the key Id for which the expiration date would be changed.</param>
		/// <param name="privateKeyPassword">The password to the main private key</param>
		public KeyPairInformation ClearKeyExpirationTime(Int64 keyId, String privateKeyPassword)
		{
			PgpPublicKeyRing secretPublicKeyRing = FindPublicKeyRing(keyId);

			// A period of zero is used to mean that the key has no expiration.
			return this.ChangeKeyExpirationTime(secretPublicKeyRing, keyId, privateKeyPassword, 0);
		}
		/// <summary>
		/// Clear the expiration time for a public key.
		/// </summary>
		/// <param name="keyUserId">The UserId for which the expiration date would be changed</param>
		/// <param name="privateKeyPassword">The password to the main private key</param>
		public KeyPairInformation ClearKeyExpirationTime(String keyUserId, String privateKeyPassword)
		{
			PgpPublicKeyRing secretPublicKeyRing = FindPublicKeyRing(keyUserId);

			return this.ChangeKeyExpirationTime(secretPublicKeyRing, secretPublicKeyRing.GetPublicKey().KeyId, privateKeyPassword, 0);
		}


		/// <summary>
		/// Builds a subpacket generator that reproduces the listed hashed subpackets of an existing
		/// signature. Only the subpackets checked below are carried over; any other hashed
		/// subpacket is not copied.
		/// </summary>
		private BC.PgpSignatureSubpacketGeneratorExtended CopySignatureFully(PgpSignatureSubpacketVector hashed)
		{
			BC.PgpSignatureSubpacketGeneratorExtended spGen = new BC.PgpSignatureSubpacketGeneratorExtended();

			if (hashed.HasSubpacket(SignatureSubpacketTag.Placeholder))
			{
				var placeholders = hashed.GetSubpackets(SignatureSubpacketTag.Placeholder);

				foreach (SignatureSubpacket item in placeholders)
				{
					spGen.SetPlaceholder(false, item.GetData());
				}
			}

			// An issuer key id of zero is treated as absent and not written.
			if (hashed.GetIssuerKeyId() != 0)
			{
				spGen.SetIssuerKeyID(true, hashed.GetIssuerKeyId());
			}

			// Key flags, signature expiration and key expiration are copied only when positive; a
			// zero value means the subpacket is not emitted.
			if (hashed.GetKeyFlags() > 0)
			{
				spGen.SetKeyFlags(false, hashed.GetKeyFlags());
			}

			if (hashed.GetNotationDataOccurences().Length != 0)
			{
				for (int i = 0; i != hashed.GetNotationDataOccurences().Length; i++)
				{
					NotationData nd = hashed.GetNotationDataOccurences()[i];
					spGen.SetNotationData(nd.IsCritical(), nd.IsHumanReadable, nd.GetNotationName(), nd.GetNotationValue());
				}
			}

			if (hashed.GetPreferredCompressionAlgorithms() != null)
			{
				spGen.SetPreferredCompressionAlgorithms(false, hashed.GetPreferredCompressionAlgorithms());
			}

			if (hashed.GetPreferredHashAlgorithms() != null)
			{
				spGen.SetPreferredHashAlgorithms(false, hashed.GetPreferredHashAlgorithms());
			}

			if (hashed.GetPreferredSymmetricAlgorithms() != null)
			{
				spGen.SetPreferredSymmetricAlgorithms(false, hashed.GetPreferredSymmetricAlgorithms());
			}

			hashed.GetSignatureCreationTime();
			// The original creation time is kept, so a re-issued signature carries the same
			// creation time as the one it replaces.
			spGen.SetSignatureCreationTime(false, hashed.GetSignatureCreationTime());

			if (hashed.GetSignatureExpirationTime() > 0)
			{
				spGen.SetSignatureExpirationTime(false, hashed.GetSignatureExpirationTime());
			}

			if (hashed.GetSignerUserId() != null)
			{
				spGen.SetSignerUserId(false, hashed.GetSignerUserId());
			}

			if (hashed.IsPrimaryUserId())
			{
				spGen.SetPrimaryUserId(false, true);
			}

			if (hashed.GetKeyExpirationTime() > 0)
			{
				spGen.SetKeyExpirationTime(false, hashed.GetKeyExpirationTime());
			}

			return spGen;
		}
	}
}
