/*
 * Adds certification signatures to public keys in the store and decides whether a key is verified
 * or trusted by walking those signatures back to their signers. The public Sign methods find the
 * target ring by key ID or user ID and load the signer's secret key. They take the key's first
 * user ID and pass everything to AddCertification or AddTrustCertification. Both of these build a
 * new primary key, rebuild the ring and store it through ReplacePublicKeyRing, so the stored ring
 * changes only after signing succeeds. The trust checks recurse through signers, with depth
 * counting hops from the starting key.
 */
using Org.BouncyCastle.Security;

namespace CalvoRia.Pgp
{
	public partial class KeyStore
	{
		/// <summary>
		/// Returns true at once when the stored trust for the key in keyPairInfos is 120 or more.
		/// Otherwise it succeeds on the first generic certification on the primary key that was
		/// made by another key, verifies, and whose signer passes IsVerifiedAtDepth at depth + 1.
		/// Skipping self-signatures stops a key from vouching for itself. Example: for key A with
		/// trust 0 and a verifying certification from B, the result is whatever
		/// IsVerifiedAtDepth(B, depth + 1) returns.
		/// </summary>
		private bool IsPublicKeyTrusted(long keyId, int depth)
		{
			Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing keyRing = GetPublicKeyRingById(keyId);
			Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey publicKey = keyRing.GetPublicKey();
			// The cast assumes keyPairInfos has an entry under the primary key's ID.
			KeyPairInformation keyInfo = (KeyPairInformation)keyPairInfos[publicKey.KeyId];
			byte trust = (byte)keyInfo.Trust;
			if (trust >= 120)
			{
				return true;
			}
			System.Collections.IEnumerator signatures = keyRing.GetPublicKey().GetSignaturesOfType(Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature.DefaultCertification).GetEnumerator();
			while (signatures.MoveNext())
			{
				Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature signature = (Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature)signatures.Current;
				if (signature.KeyId != publicKey.KeyId && IsValidCertification(signature, publicKey) && IsVerifiedAtDepth(signature.KeyId, depth + 1))
				{
					return true;
				}
			}
			return false;
		}

		[System.Obsolete("Please use IsVerified(userId) instead")]
		public bool IsTrusted(string userId)
		{
			return IsVerified(userId);
		}

		/// <summary>
		/// Resolves the ring by user ID and starts the verification walk from its primary key at
		/// depth 0.
		/// </summary>
		public bool IsVerified(string userId)
		{
			Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing keyRing = FindPublicKeyRing(userId);
			Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey publicKey = keyRing.GetPublicKey();
			return IsVerifiedAtDepth(publicKey.KeyId, 0);
		}

		/// <summary>
		/// Creates an exportable certification.
		/// </summary>
		public void SignPublicKey(long keyId, long signingKeyId, string signingPassword)
		{
			SignPublicKey(keyId, signingKeyId, signingPassword, true);
		}

		/// <summary>
		/// Certifies the primary key of ring keyId with secret key signingKeyId. A PgpException
		/// from the secret bundle is converted through PgpHelper.HandlePGPException. A missing
		/// secret key raises WrongPrivateKeyException before anything is signed. Passing exportable
		/// as false produces a local, non-exportable certification.
		/// </summary>
		public void SignPublicKey(long keyId, long signingKeyId, string signingPassword, bool exportable)
		{
			Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey secretKey;
			Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing keyRing = GetPublicKeyRingById(keyId);
			Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey publicKey = keyRing.GetPublicKey();
			secretKey = default(Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey);
			try
			{
				secretKey = SecretKeyBundle.GetSecretKey(signingKeyId);
			}
			catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException ex)
			{
				throw PgpHelper.HandlePGPException(ex);
			}
			if (secretKey == null)
			{
				throw new CalvoRia.Pgp.Exceptions.WrongPrivateKeyException("Wrong keyID. No private key found for keyID = " + signingKeyId);
			}
			// Only the first user ID is used. If the key has none, userIdText stays empty and the
			// certification is made over the empty string.
			string userIdText = string.Empty;
			System.Collections.IEnumerator userIds = publicKey.GetUserIds().GetEnumerator();
			while (userIds.MoveNext())
			{
				userIdText = (string)userIds.Current;
				break;
			}
			AddCertification(keyRing, publicKey, userIdText, secretKey, signingPassword, exportable);
		}

		/// <summary>
		/// Trust-signs with depth 1 and an exportable signature, the same defaults the user-ID
		/// short overload uses.
		/// </summary>
		public void SignPublicKeyAsTrustedIntroducer(long keyId, long signingKeyId, string signingKeyPassword)
		{
			Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey secretKey;
			Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing keyRing = GetPublicKeyRingById(keyId);
			Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey publicKey = keyRing.GetPublicKey();
			secretKey = default(Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey);
			try
			{
				secretKey = SecretKeyBundle.GetSecretKey(signingKeyId);
			}
			catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException ex)
			{
				throw PgpHelper.HandlePGPException(ex);
			}
			if (secretKey == null)
			{
				throw new CalvoRia.Pgp.Exceptions.WrongPrivateKeyException("Wrong keyID. No private key found for keyID = " + signingKeyId);
			}
			string userIdText = string.Empty;
			System.Collections.IEnumerator userIds = publicKey.GetUserIds().GetEnumerator();
			while (userIds.MoveNext())
			{
				userIdText = (string)userIds.Current;
				break;
			}
			AddTrustCertification(keyRing, publicKey, userIdText, secretKey, signingKeyPassword, 1, true);
		}

		/// <summary>
		/// Same steps as the short overload, except that the caller chooses the trust depth and
		/// whether the signature is exportable.
		/// </summary>
		public void SignPublicKeyAsTrustedIntroducer(long keyId, long signingKeyId, string signingKeyPassword, byte trustDepth, bool exportable)
		{
			Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey secretKey;
			Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing keyRing = GetPublicKeyRingById(keyId);
			Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey publicKey = keyRing.GetPublicKey();
			secretKey = default(Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey);
			try
			{
				secretKey = SecretKeyBundle.GetSecretKey(signingKeyId);
			}
			catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException ex)
			{
				throw PgpHelper.HandlePGPException(ex);
			}
			if (secretKey == null)
			{
				throw new CalvoRia.Pgp.Exceptions.WrongPrivateKeyException("Wrong keyID. No private key found for keyID = " + signingKeyId);
			}
			string userIdText = string.Empty;
			System.Collections.IEnumerator userIds = publicKey.GetUserIds().GetEnumerator();
			while (userIds.MoveNext())
			{
				userIdText = (string)userIds.Current;
				break;
			}
			AddTrustCertification(keyRing, publicKey, userIdText, secretKey, signingKeyPassword, trustDepth, exportable);
		}

		/// <summary>
		/// Both the target ring and the signer's secret ring are found by user ID, and the signer
		/// is the primary secret key of that secret ring.
		/// </summary>
		public void SignPublicKeyAsTrustedIntroducer(string userId, string signingKeyUserId, string signingKeyPassword)
		{
			Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey secretKey;
			Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing keyRing = FindPublicKeyRing(userId);
			Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey publicKey = keyRing.GetPublicKey();
			secretKey = default(Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey);
			try
			{
				// A PgpException raised while finding or reading the secret ring is translated
				// through PgpHelper.
				secretKey = FindSecretKeyRing(signingKeyUserId).GetSecretKey();
			}
			catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException ex)
			{
				throw PgpHelper.HandlePGPException(ex);
			}
			if (secretKey == null)
			{
				throw new CalvoRia.Pgp.Exceptions.WrongPrivateKeyException("Wrong keyID. No private key found for keyID = " + signingKeyUserId);
			}
			string userIdText = string.Empty;
			System.Collections.IEnumerator userIds = publicKey.GetUserIds().GetEnumerator();
			while (userIds.MoveNext())
			{
				userIdText = (string)userIds.Current;
				break;
			}
			AddTrustCertification(keyRing, publicKey, userIdText, secretKey, signingKeyPassword, 1, true);
		}

		/// <summary>
		/// User-ID lookup with a caller-chosen trust depth and exportable flag.
		/// </summary>
		public void SignPublicKeyAsTrustedIntroducer(string userId, string signingKeyUserId, string signingKeyPassword, byte trustDepth, bool exportable)
		{
			Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey secretKey;
			Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing keyRing = FindPublicKeyRing(userId);
			Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey publicKey = keyRing.GetPublicKey();
			secretKey = default(Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey);
			try
			{
				secretKey = FindSecretKeyRing(signingKeyUserId).GetSecretKey();
			}
			catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException ex)
			{
				throw PgpHelper.HandlePGPException(ex);
			}
			if (secretKey == null)
			{
				throw new CalvoRia.Pgp.Exceptions.WrongPrivateKeyException("Wrong keyID. No private key found for keyID = " + signingKeyUserId);
			}
			string userIdText = string.Empty;
			System.Collections.IEnumerator userIds = publicKey.GetUserIds().GetEnumerator();
			while (userIds.MoveNext())
			{
				userIdText = (string)userIds.Current;
				break;
			}
			AddTrustCertification(keyRing, publicKey, userIdText, secretKey, signingKeyPassword, trustDepth, exportable);
		}

		/// <summary>
		/// Looks for the signer's public key in the public rings first, then falls back to the
		/// public part of a key in the secret bundle, and returns false if neither has it. It then
		/// tries the signature against each user ID of the target key and accepts the first one
		/// that verifies. InitVerify runs again before every attempt so that each one starts from a
		/// fresh verifier. Any exception returns false instead of propagating.
		/// </summary>
		private bool IsValidCertification(Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature signature, Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey publicKey)
		{
			try
			{
				Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey signerKey = null;
				Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing signerRing = GetPublicKeyRingByKeyId(signature.KeyId);
				if (signerRing != null)
				{
					signerKey = signerRing.GetPublicKey(signature.KeyId);
				}
				if (signerKey == null && SecretKeyBundle.Contains(signature.KeyId))
				{
					Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey signerSecretKey = SecretKeyBundle.GetSecretKey(signature.KeyId);
					if (signerSecretKey != null)
					{
						signerKey = signerSecretKey.PublicKey;
					}
				}
				if (signerKey == null)
				{
					return false;
				}
				System.Collections.IEnumerator userIds = publicKey.GetUserIds().GetEnumerator();
				while (userIds.MoveNext())
				{
					signature.InitVerify(signerKey);
					if (signature.VerifyCertification((string)userIds.Current, publicKey))
					{
						return true;
					}
				}
			}
			catch (System.Exception)
			{
				return false;
			}
			return false;
		}

		/// <summary>
		/// Matches on issuer key ID only and does not verify the signature. AddCertification uses
		/// it to skip duplicates.
		/// </summary>
		private bool HasCertificationFrom(Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey publicKey, long signerKeyId, int signatureType)
		{
			System.Collections.IEnumerator signatures = publicKey.GetSignaturesOfType(signatureType).GetEnumerator();
			while (signatures.MoveNext())
			{
				Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature signature = (Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature)signatures.Current;
				if (signature.KeyId == signerKeyId)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Removes only the first signature of the given type issued by signerKeyId. The return
		/// value tells whether a removal happened, and result stays as the input key when nothing
		/// matched. PgpPublicKey.RemoveCertification returns a new key object, so callers must use
		/// result.
		/// </summary>
		private bool RemoveCertificationFrom(Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey publicKey, out Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey result, long signerKeyId, int signatureType)
		{
			result = publicKey;
			System.Collections.IEnumerator signatures = publicKey.GetSignaturesOfType(signatureType).GetEnumerator();
			while (signatures.MoveNext())
			{
				Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature signature = (Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature)signatures.Current;
				if (signature.KeyId == signerKeyId)
				{
					result = Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey.RemoveCertification(publicKey, signature);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns without change if the signer already has a generic certification on this key, so
		/// repeated calls don't stack duplicates. The hash is SHA-256, or SHA-512 when the signer
		/// key is ECDSA or ECDH.
		/// </summary>
		private void AddCertification(Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing keyRing, Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey publicKey, string userId, Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey secretKey, string password, bool exportable)
		{
			if (HasCertificationFrom(publicKey, secretKey.KeyId, Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature.DefaultCertification))
			{
				return;
			}
			Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureGenerator generator = default(Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureGenerator);
			try
			{
				Org.BouncyCastle.Bcpg.HashAlgorithmTag hashAlgorithm = Org.BouncyCastle.Bcpg.HashAlgorithmTag.Sha256;
				if (Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ECDsa == secretKey.PublicKey.Algorithm || Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ECDH == secretKey.PublicKey.Algorithm)
				{
					hashAlgorithm = Org.BouncyCastle.Bcpg.HashAlgorithmTag.Sha512;
				}
				generator = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureGenerator(secretKey.PublicKey.Algorithm, hashAlgorithm);
				// Only non-exportable certifications get hashed subpackets here, holding just the
				// exportable flag set to false.
				if (!exportable)
				{
					Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator subpackets = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator();
					subpackets.SetExportable(false, false);
					generator.SetHashedSubpackets(subpackets.Generate());
				}
				generator.InitSign(Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature.DefaultCertification, PgpHelper.FindPrivateKey(secretKey, password));
				Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature certification = generator.GenerateCertification(userId, publicKey);
				publicKey = Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey.AddCertification(publicKey, userId, certification);
			}
			catch (System.Exception ex)
			{
				// A PGPException is rethrown as is, and any other exception is wrapped with its
				// message and kept as the inner exception.
				if (ex is PGPException)
				{
					throw ex;
				}
				else
				{
					throw new PGPException("Unable to sign the key with the specified private key\n" + ex, ex);
				}
			}
			// PgpPublicKey.AddCertification returned a new key object. The ring is therefore
			// rebuilt by removing the old primary key and inserting the new one, and the rebuilt
			// ring replaces the stored one. Nothing is stored if signing threw.
			keyRing = Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing.RemovePublicKey(keyRing, publicKey);
			keyRing = Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing.InsertPublicKey(keyRing, publicKey);
			ReplacePublicKeyRing(keyRing);
		}

		/// <summary>
		/// Returns without change when the signer already left a trust signature on this key.
		/// Otherwise it builds a generic certification whose hashed subpackets hold the creation
		/// time, a trust signature with the given depth and amount 120, and a critical exportable
		/// flag. The unhashed area comes from a SubpacketBuilder given the signer's key ID.
		/// </summary>
		private void AddTrustCertification(Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing keyRing, Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey publicKey, string userId, Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey secretKey, string password, byte trustDepth, bool exportable)
		{
			if (HasTrustSignatureFrom(publicKey.KeyId, secretKey.KeyId))
			{
				return;
			}
			Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureGenerator generator = default(Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureGenerator);
			try
			{
				generator = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureGenerator(secretKey.PublicKey.Algorithm, Org.BouncyCastle.Bcpg.HashAlgorithmTag.Sha256);
				generator.InitSign(Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature.DefaultCertification, PgpHelper.FindPrivateKey(secretKey, password));
				Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator subpackets = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator();
				subpackets.SetSignatureCreationTime(false, System.DateTime.UtcNow);
				subpackets.SetTrust(false, trustDepth, 120);
				subpackets.SetExportable(true, exportable);
				generator.SetHashedSubpackets(subpackets.Generate());
				SubpacketBuilder unhashedSubpackets = new SubpacketBuilder();
				unhashedSubpackets.br(false, secretKey.KeyId);
				generator.SetUnhashedSubpackets(unhashedSubpackets.bp());
				Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature certification = generator.GenerateCertification(userId, publicKey);
				// A plain certification this signer made earlier is dropped, so the key keeps the
				// trust certification from that signer in its place. The out argument reassigns
				// publicKey to the returned key.
				RemoveCertificationFrom(publicKey, out publicKey, secretKey.KeyId, Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature.DefaultCertification);
				publicKey = Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey.AddCertification(publicKey, userId, certification);
			}
			catch (System.Exception ex)
			{
				// Every failure, including a PGPException, is wrapped in a new PGPException here.
				throw new PGPException("Unable to sign the key with the specified private key\n" + ex, ex);
			}
			// Same rebuild-and-replace step as AddCertification, reached only when signing
			// succeeded.
			keyRing = Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing.RemovePublicKey(keyRing, publicKey);
			keyRing = Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing.InsertPublicKey(keyRing, publicKey);
			ReplacePublicKeyRing(keyRing);
		}

		/// <summary>
		/// Returns false beyond MaxTrustDepth or when no ring holds the key ID. Only at depth 1
		/// does the key's own stored trust of 120 or more give true at once. After that, only
		/// verified, non-self certifications with a trust-signature subpacket whose depth is at
		/// least the current depth count. Unlike IsPublicKeyTrusted, the loop checks every
		/// signature instead of stopping at the first success. Example: C is certified by B with
		/// trust depth 2 at depth 1, and 2 &gt;= 1 passes. If B is in the secret bundle with
		/// treatPrivateKeysAsTrusted set, C is trusted. Otherwise the call recurses to
		/// IsTrustedAtDepth(B, 2).
		/// </summary>
		private bool IsTrustedAtDepth(long keyId, int depth)
		{
			if (depth > MaxTrustDepth)
			{
				return false;
			}
			Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing keyRing = GetPublicKeyRingByKeyId(keyId);
			if (keyRing == null)
			{
				return false;
			}
			Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey publicKey = keyRing.GetPublicKey();
			if (depth == 1)
			{
				KeyPairInformation keyInfo = (KeyPairInformation)keyPairInfos[publicKey.KeyId];
				byte trust = (byte)keyInfo.Trust;
				if (trust >= 120)
				{
					return true;
				}
			}
			bool trusted = false;
			System.Collections.IEnumerator signatures = publicKey.GetSignaturesOfType(Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature.DefaultCertification).GetEnumerator();
			while (signatures.MoveNext())
			{
				Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature signature = (Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature)signatures.Current;
				if (signature.KeyId != publicKey.KeyId && signature.HasSubpackets && IsValidCertification(signature, publicKey))
				{
					Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketVector hashedSubpackets = signature.GetHashedSubPackets();
					Org.BouncyCastle.Bcpg.SignatureSubpacket subpacket = hashedSubpackets.GetSubpacket(Org.BouncyCastle.Bcpg.SignatureSubpacketTag.TrustSig);
					if (subpacket != null)
					{
						Org.BouncyCastle.Bcpg.Sig.TrustSignature trustSignature = (Org.BouncyCastle.Bcpg.Sig.TrustSignature)subpacket;
						if (trustSignature.Depth >= depth)
						{
							// A signer held in the secret bundle ends the path here, with no
							// recursion into that signer's own certifiers.
							if (SecretKeyBundle.Contains(signature.KeyId))
							{
								if (treatPrivateKeysAsTrusted)
								{
									if (trustSignature.Depth < depth)
									{
										continue;
									}
									trusted = true;
									continue;
								}
								// Without treatPrivateKeysAsTrusted, a private-key signer counts
								// only when its public key has trust data whose first byte is 120
								// or more. Missing or empty trust data leaves trusted unchanged.
								byte[] trustData = GetPublicKeyRingByKeyId(signature.KeyId).GetPublicKey().GetTrustData();
								if (trustData != null && trustData.Length > 0)
								{
									if (trustSignature.Depth < depth)
									{
										continue;
									}
									trusted = trusted || trustData[0] >= 120;
									continue;
								}
								continue;
							}
							else if (IsTrustedAtDepth(signature.KeyId, depth + 1))
							{
								trusted = true;
							}
						}
					}
				}
			}
			return trusted;
		}

		/// <summary>
		/// Looks for a non-self generic certification on the primary key that carries a
		/// trust-signature subpacket and was issued by signerKeyId. Only issuer IDs are compared,
		/// and the signature is not verified. Certifications without a trust subpacket don't count,
		/// which lets AddTrustCertification replace a plain certification from the same signer.
		/// </summary>
		private bool HasTrustSignatureFrom(long keyId, long signerKeyId)
		{
			Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature signature;
			Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey publicKey;
			System.Collections.IEnumerator signatures;
			Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing keyRing = GetPublicKeyRingById(keyId);
			publicKey = keyRing.GetPublicKey();
			signatures = publicKey.GetSignaturesOfType(Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature.DefaultCertification).GetEnumerator();
			while (signatures.MoveNext()) {
				signature = (Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature)signatures.Current;
				if (signature.KeyId != publicKey.KeyId && signature.HasSubpackets) {
					Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketVector hashedSubpackets = signature.GetHashedSubPackets();
					Org.BouncyCastle.Bcpg.SignatureSubpacket subpacket = hashedSubpackets.GetSubpacket(Org.BouncyCastle.Bcpg.SignatureSubpacketTag.TrustSig);
					if (subpacket != null) {
						try {
							if (signerKeyId == signature.KeyId) {
								return true;
							}
						}
						catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException) {
							return false;
						}
					}
				}
			}
			return false;
		}

	}
}
