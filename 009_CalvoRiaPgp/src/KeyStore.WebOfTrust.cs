using System;
using System.Collections.Generic;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg.Sig;

using CalvoRia.Pgp.Exceptions;

namespace CalvoRia.Pgp
{
	/// <summary>
	/// KeyStore provides support for OpenPGP keys and best practices.
	/// </summary>
	public partial class KeyStore
	{
		/// <summary>
		/// Checks if a public key is trusted. Trusted means it is either trusted directly (we said it is OK)
		/// or it has got enough signatures from trusted keys.
		/// </summary>
		/// <returns>true if the key is 100% trusted (GPG ULTIMATE or FULLY) - is verified
		/// or false otherwise - is not verified</returns>
		/// <param name="userId">The User ID of the public key in the keystore.</param>
		/// <exception cref="CalvoRia.Pgp.Exceptions.KeyNotFoundException">If the key is not present
		/// in current KeyStore</exception>
		[Obsolete("Please use IsVerified(userId) instead")]
		public bool IsTrusted(string userId)
		{
			return this.IsVerified(userId);
		}

		/// <summary>
		/// Checks if a public key is verified. This is either because you explicitly said it is okay or the
		/// key store can trace the key back to you.
		/// </summary>
		/// <returns>true if the key is verified and false otherwise</returns>
		/// <param name="userId">The User ID of the public key in the keystore.</param>
		/// <exception cref="CalvoRia.Pgp.Exceptions.KeyNotFoundException">If the key is not present
		/// in current KeyStore</exception>
		public bool IsVerified(string userId)
		{
			// Only the ring's master key is checked; subkeys take no part in the decision.
			PgpPublicKeyRing pkRing = this.GetPublicKeyRing(userId);
			PgpPublicKey publicKey = pkRing.GetPublicKey();

			// The trust search starts at level 0.
			return IsTrustedWithDepth(publicKey.KeyId, 0);
		}

        /// <summary>
        /// Adds a 0x10 (Generic) signature of the given public key with given key
        /// which is treated as exportable
        /// </summary>
        /// <param name="keyId">The public key you want to sign</param>
        /// <param name="signingKeyId">The key you will use to sign it</param>
        /// <param name="signingPassword">The password for signing key</param>
        /// <exception cref="PGPException">If something goes wrong</exception>
        public void SignPublicKey(long keyId, long signingKeyId, string signingPassword)
        {
            // Defaults to an exportable certification.
            this.SignPublicKey(keyId, signingKeyId, signingPassword, true);
        }

		/// <summary>
		/// Adds a 0x10 (Generic) signature of the given public key with given key
		/// </summary>
		/// <param name="keyId">The public key you want to sign</param>
		/// <param name="signingKeyId">The key you will use to sign it</param>
		/// <param name="signingPassword">The password for signing key</param>
		/// <param name="exportable">If false will export the signature only 
		/// to the local (within this machine) keyring</param>
		/// <exception cref="PGPException">If something goes wrong</exception>
		public void SignPublicKey(long keyId, long signingKeyId, string signingPassword, bool exportable)
		{
			PgpPublicKeyRing publicKeyRing = this.GetPublicKeyRingByKeyId (keyId);
			PgpPublicKey publicKey = publicKeyRing.GetPublicKey();

			PgpSecretKey secretKey = null;
			try
			{
				// Bouncy Castle returns null for a key id that is not in the bundle, so that case
				// is handled after the try.
				secretKey = secretKeyBundle.GetSecretKey(signingKeyId);

			}
			catch (PgpException ex)
			{
				throw PgpConversionHelper.ToPgpException(ex);
			}

			if (secretKey == null)
			{
				throw new WrongPrivateKeyException(ProjectHelper.msg1 + signingKeyId);
			}

			// Only the first user id is certified. If the key has no user ids, userId stays empty.
			string userId = string.Empty;
			foreach (string tmpUserId in publicKey.GetUserIds()) 
			{
				userId = tmpUserId;
				break;
			}

			CertifyKey(publicKeyRing, publicKey, userId, secretKey, signingPassword, exportable);
		}

		/// <summary>
		/// Adds a 0x10 signature with a trust subpacket to the given public key with given key,
		/// marking it as a trusted introducer
		/// </summary>
		/// <param name="keyId">The public key you want to sign</param>
		/// <param name="signingKeyId">The key you will use to sign it</param>
		/// <param name="signingKeyPassword">The password for signing key</param>
		/// <exception cref="PGPException">If something goes wrong</exception>
		public void SignPublicKeyAsTrustedIntroducer(long keyId, long signingKeyId, string signingKeyPassword)
		{
			// get the public key
			PgpPublicKeyRing publicKeyRing = this.GetPublicKeyRingByKeyId (keyId);
			PgpPublicKey publicKey = publicKeyRing.GetPublicKey();
			
			PgpSecretKey secretKey = null;
			try
			{
				secretKey = secretKeyBundle.GetSecretKey(signingKeyId);
			}
			catch (PgpException ex)
			{
				throw PgpConversionHelper.ToPgpException(ex);
			}

			if (secretKey == null)
			{
				throw new WrongPrivateKeyException(ProjectHelper.msg1 + signingKeyId);
			}

			string userId = string.Empty;
			foreach (string tmpUserId in publicKey.GetUserIds()) 
			{
				userId = tmpUserId;
				break;
			}

			// create a trust certification on the first user id with depth = 1 (users signed by this key are introducers themselves :-))
			this.CertifyAsTrustedIntroducer(publicKeyRing, publicKey, userId, secretKey, signingKeyPassword, 1, true);
		}

        /// <summary>
        /// Adds a 0x10 signature with a trust subpacket to the given public key with given key,
        /// marking it as a trusted introducer
        /// </summary>
        /// <param name="keyId">The public key you want to sign</param>
        /// <param name="signingKeyId">The key you will use to sign it</param>
        /// <param name="signingKeyPassword">The password for signing key</param>
        /// <param name="trustDepth">How many levels of trust to be embedded in the signature (2 means publicKey
        /// can introduce other Keys that the owner of signing key (signingKeyId) can trust</param>
        /// <param name="exportable">If false will export the signature only 
        /// to the local (within this machine) keyring</param>
        /// <exception cref="PGPException">If something goes wrong</exception>
        public void SignPublicKeyAsTrustedIntroducer(long keyId, long signingKeyId, string signingKeyPassword, byte trustDepth, bool exportable)
		{
			// get the public key
			PgpPublicKeyRing publicKeyRing = this.GetPublicKeyRingByKeyId (keyId);
			PgpPublicKey publicKey = publicKeyRing.GetPublicKey();
			
			PgpSecretKey secretKey = null;
			try
			{
				secretKey = secretKeyBundle.GetSecretKey(signingKeyId);
			}
			catch (PgpException ex)
			{
				throw PgpConversionHelper.ToPgpException(ex);
			}

			if (secretKey == null)
			{
				throw new WrongPrivateKeyException(ProjectHelper.msg1 + signingKeyId);
			}

			string userId = string.Empty;
			foreach (string tmpUserId in publicKey.GetUserIds()) 
			{
				userId = tmpUserId;
				break;
			}

			// create a trust certification on the first user id with the requested depth
			this.CertifyAsTrustedIntroducer(publicKeyRing, publicKey, userId, secretKey, signingKeyPassword, trustDepth, exportable);
		}

		/// <summary>
		/// Adds a 0x10 signature with a trust subpacket to the given public key with given key,
		/// marking it as a trusted introducer
		/// </summary>
		/// <param name="userId">The UserID of the public key you want to sign</param>
		/// <param name="signingKeyUserId">The UserID of key you will use to sign it</param>
		/// <param name="signingKeyPassword">The password for signing key</param>
		/// <exception cref="PGPException">If something goes wrong</exception>
		public void SignPublicKeyAsTrustedIntroducer(string userId, string signingKeyUserId, string signingKeyPassword)
		{
			// get the public key
			PgpPublicKeyRing publicKeyRing = this.GetPublicKeyRing(userId);
			PgpPublicKey publicKey = publicKeyRing.GetPublicKey();
			
			PgpSecretKey secretKey = null;
			try
			{
				// get the first key returned
				secretKey = secretKey = GetSecretKeyRingByUserId(signingKeyUserId).GetSecretKey();
			}
			catch (PgpException ex)
			{
				throw PgpConversionHelper.ToPgpException(ex);
			}

			if (secretKey == null)
			{
				throw new WrongPrivateKeyException(ProjectHelper.msg1 + signingKeyUserId);
			}

			// Only the first user id is certified, as in the key-id overloads.
			string firstUserId = string.Empty;
			foreach (string tmpUserId in publicKey.GetUserIds()) 
			{
				firstUserId = tmpUserId;
				break;
			}

			// create a trust certification on the user id with depth = 1 (users signed by this key are introducers themselves :-))
			this.CertifyAsTrustedIntroducer(publicKeyRing, publicKey, firstUserId, secretKey, signingKeyPassword, 1, true);
		}

        /// <summary>
        /// Adds a 0x10 signature with a trust subpacket to the given public key with given key,
        /// marking it as a trusted introducer
        /// </summary>
        /// <param name="userId">The UserID of the public key you want to sign</param>
        /// <param name="signingKeyUserId">The UserID of key you will use to sign it</param>
        /// <param name="signingKeyPassword">The password for signing key</param>
        /// <param name="trustDepth">How many levels of trust to be embedded in the signature (2 means publicKey
        /// can introduce other Keys that the owner of signing key (signingKeyId) can trust</param>
        /// <param name="exportable">If false will export the signature only 
        /// to the local (within this machine) keyring</param>
        /// <exception cref="PGPException">If something goes wrong</exception>
        public void SignPublicKeyAsTrustedIntroducer(string userId, string signingKeyUserId, string signingKeyPassword, byte trustDepth, bool exportable)
		{
			// get the public key
			PgpPublicKeyRing publicKeyRing = this.GetPublicKeyRing(userId);
			PgpPublicKey publicKey = publicKeyRing.GetPublicKey();
			
			PgpSecretKey secretKey = null;
			try
			{
				// get the first key returned
				secretKey = secretKey = GetSecretKeyRingByUserId(signingKeyUserId).GetSecretKey();
			}
			catch (PgpException ex)
			{
				throw PgpConversionHelper.ToPgpException(ex);
			}

			if (secretKey == null)
			{
				throw new WrongPrivateKeyException(ProjectHelper.msg1 + signingKeyUserId);
			}

			// Only the first user id is certified, as in the key-id overloads.
			string firstUserId = string.Empty;
			foreach (string tmpUserId in publicKey.GetUserIds()) 
			{
				firstUserId = tmpUserId;
				break;
			}

			// create a trust certification on the user id with the requested depth
			this.CertifyAsTrustedIntroducer(publicKeyRing, publicKey, firstUserId, secretKey, signingKeyPassword, trustDepth, exportable);
		}

		/// <summary>
		/// If this public key has got the specified signature
		/// </summary>
		/// <param name="publicKey"></param>
		/// <param name="signerId"></param>
		/// <param name="signatureType"></param>
		/// <returns></returns>
		private bool HasSignatureFrom(PgpPublicKey publicKey, long signerId, int signatureType)
		{
			// Matches by issuer key id only; the signature itself is not verified.
			foreach (PgpSignature signature in publicKey.GetSignaturesOfType(signatureType)) 
			{
				if (signature.KeyId == signerId)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Checks that the certification was really made by its issuer over one of the user ids of the key
		/// </summary>
		/// <param name="signature">The certification signature</param>
		/// <param name="publicKey">The certified public key</param>
		/// <returns>true if the signature verifies with the issuer's public key, false otherwise</returns>
		private bool IsValidCertification(PgpSignature signature, PgpPublicKey publicKey)
		{
			PgpPublicKey signerKey = null;
			// The signer is looked up among public rings first and then among our own secret keys.
			// This way certifications made with our keys verify even when our public key is not in
			// the public store.
			PgpPublicKeyRing signerRing = this.FindPublicKeyRingByKeyId(signature.KeyId);
			if (signerRing != null)
			{
				signerKey = signerRing.GetPublicKey(signature.KeyId);
			}

			if (signerKey == null && this.secretKeyBundle.Contains(signature.KeyId))
			{
				signerKey = this.secretKeyBundle.GetSecretKey(signature.KeyId).PublicKey;
			}

			// A signer that cannot be found cannot be checked, so its certification counts as
			// invalid.
			if (signerKey == null)
			{
				return false;
			}

			try
			{
				// The certification is accepted if it verifies over any of the key's user ids, not
				// only the one it was made for.
				foreach (string certifiedUserId in publicKey.GetUserIds())
				{
					// Initialised again for each user id so no hashing state carries over from a
					// failed attempt.
					signature.InitVerify(signerKey);
					if (signature.VerifyCertification(certifiedUserId, publicKey))
					{
						return true;
					}
				}
			}
			catch (Exception)
			{
				// Any error while verifying counts as an invalid certification.
				return false;
			}

			return false;
		}

		/// <summary>
		/// Removes only the first certification of the given type from signerId. PgpPublicKey is
		/// immutable, so the changed key comes back through the out parameter; it is the input key
		/// when nothing matched.
		/// </summary>
		private bool TryRemoveCertification(PgpPublicKey publicKeyToRemove, out PgpPublicKey publicKey, long signerId, int certificationType)
		{
			publicKey = publicKeyToRemove;
			foreach (PgpSignature signature in publicKeyToRemove.GetSignaturesOfType(certificationType)) 
			{
				if (signature.KeyId == signerId)
				{
					publicKey = PgpPublicKey.RemoveCertification(publicKeyToRemove, signature);

					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Signs the given public key with given private key
		/// </summary>
		/// <param name="publicKeyRing"></param>
		/// <param name="publicKey"></param>
		/// <param name="userId"></param>
		/// <param name="secretKey"></param>
		/// <param name="passPhrase"></param>
		/// <param name="exportable">If false will export the signature only 
		/// to the local (within this machine) keyring</param>
		private void CertifyKey(PgpPublicKeyRing publicKeyRing, PgpPublicKey publicKey, string userId, 
		                               PgpSecretKey secretKey, string passPhrase, bool exportable)
		{
			// check is this key and this signer to avoid duplicate entries?
			if (HasSignatureFrom(publicKey, secretKey.KeyId, PgpSignature.DefaultCertification))
			{
				// Only an existing generic certification from the same signer counts as a
				// duplicate, and then nothing is written.
				return;
			}

			PgpSignatureGenerator signGen = null;

			try 
			{
				// the certifying (signing) key
				HashAlgorithmTag hashIdentAlg = HashAlgorithmTag.Sha256;
				// EC signing keys get SHA-512; all other algorithms use SHA-256.
				if (PublicKeyAlgorithmTag.ECDsa == secretKey.PublicKey.Algorithm || PublicKeyAlgorithmTag.ECDH == secretKey.PublicKey.Algorithm)
				{
					hashIdentAlg = HashAlgorithmTag.Sha512;
				}

				signGen = new PgpSignatureGenerator(secretKey.PublicKey.Algorithm, hashIdentAlg);

				// unlock the key
				Org.BouncyCastle.Bcpg.OpenPgp.PgpPrivateKey pgpSecKey = PgpConversionHelper.ExtractPrivateKey(secretKey, passPhrase);

				// not exportable?
				if (!exportable)
				{
					PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
					// The non-exportable flag goes into the hashed area so the signature covers
					// it. Exportable certifications carry no such subpacket.
					spGen.SetExportable(false, false);

					signGen.SetHashedSubpackets(spGen.Generate());
				}

				signGen.InitSign(PgpSignature.DefaultCertification, pgpSecKey);

				PgpSignature generatedSignature = signGen.GenerateCertification(userId, publicKey);
				// new public key with the signature attached
				publicKey = PgpPublicKey.AddCertification(publicKey, userId, generatedSignature);
			}
			catch (Exception ex) 
			{
				// PGPExceptions pass through unchanged; anything else is wrapped with the original
				// as inner exception.
				if (ex is PGPException)
				{
					throw ex;
				}

				throw new PGPException(ProjectHelper.msg2 + ex, ex);
			}

			// remove the public key from the Ring and Add it with the new signature
			publicKeyRing = PgpPublicKeyRing.RemovePublicKey(publicKeyRing, publicKey);
			// Rings are immutable. RemovePublicKey drops the old key by id and InsertPublicKey
			// adds the updated one, giving a new ring that has to be stored.
			publicKeyRing = PgpPublicKeyRing.InsertPublicKey(publicKeyRing, publicKey);
			
			// save it to the keyStore
			UpdatePublicKeyRing(publicKeyRing);
		}

		/// <summary>
		/// Signs the given public key with given private key
		/// </summary>
		/// <param name="publicKeyRing"></param>
		/// <param name="publicKey"></param>
		/// <param name="userId"></param>
		/// <param name="secretKey"></param>
		/// <param name="passPhrase"></param>
		/// <param name="depth">describes the trust depth of the introducer</param>
		/// <param name="exportable">If false will export the signature only 
		/// to the local (within this machine) keyring</param>
		private void CertifyAsTrustedIntroducer(PgpPublicKeyRing publicKeyRing, PgpPublicKey publicKey, string userId, 
		                               PgpSecretKey secretKey, string passPhrase, byte depth, bool exportable)
		{

			// check is this key and this signer to avoid duplicate entries?
			if (HasTrustSignatureFrom(publicKey.KeyId, secretKey.KeyId))
			{
				// Only a trust-carrying generic certification from the same signer counts as a
				// duplicate, so a plain certification from that signer is replaced below.
				return;
			}

			PgpSignatureGenerator signGen = null;

			try 
			{
				signGen = new PgpSignatureGenerator(secretKey.PublicKey.Algorithm, HashAlgorithmTag.Sha256);


				// unlock the key
				Org.BouncyCastle.Bcpg.OpenPgp.PgpPrivateKey pgpSecKey = PgpConversionHelper.ExtractPrivateKey(secretKey, passPhrase);

				signGen.InitSign(PgpSignature.DefaultCertification, pgpSecKey);
				PgpSignatureSubpacketGenerator subpacketGen = new PgpSignatureSubpacketGenerator();
				// set the time
				subpacketGen.SetSignatureCreationTime(false, DateTime.UtcNow);
				// the level of trust how many isolated tusted keys it can introduce
				// depth is between 0 to 255
				subpacketGen.SetTrust(false, depth, 120);

				// add support for exportable and non-exportable signatures with
				// corresponding OpenPGP subpackets
				subpacketGen.SetExportable(true, exportable);

				// The hashed area holds the creation time, the trust depth with amount 120
				// (complete trust in OpenPGP terms) and a critical exportable flag.
				signGen.SetHashedSubpackets(subpacketGen.Generate());

				// add support for unhashed subpackets - wow what a name :-)
				SubpacketBuilder unhashedSubpacketGen = new SubpacketBuilder();

				// always set false
				unhashedSubpacketGen.SetIssuerKeyId(false, secretKey.KeyId);
				signGen.SetUnhashedSubpackets(unhashedSubpacketGen.Generate());


				PgpSignature generatedSignature = signGen.GenerateCertification(userId, publicKey);
				// An earlier generic certification from this signer is removed first, so the key
				// keeps a single certification from it: the trust one.
				this.TryRemoveCertification(publicKey, out publicKey, secretKey.KeyId, PgpSignature.DefaultCertification);

				// new public key with the signature attached
			    publicKey = PgpPublicKey.AddCertification(publicKey, userId, generatedSignature);
			}
			catch (Exception ex) 
			{
				// Every error is wrapped in PGPException here, unlike CertifyKey, which passes
				// PGPException through.
				throw new PGPException(ProjectHelper.msg2 + ex, ex);
			}

			// remove the public key from the Ring and Add it with the new signature
			publicKeyRing = PgpPublicKeyRing.RemovePublicKey(publicKeyRing, publicKey);
			publicKeyRing = PgpPublicKeyRing.InsertPublicKey(publicKeyRing, publicKey);
			
			// save it to the keyStore
			UpdatePublicKeyRing(publicKeyRing);
		}

		/// <summary>
		/// Internal method for checking the web of trust
		/// </summary>
		/// <param name="keyId">The publick key id to be checked for trust (is it 100% trusted)
		/// by this recipient (means check all withch signed this key)</param>
		/// <param name="level">the current depth of processing - 
		/// the algorithm will stop after some level of depth to avoid DoS</param>
		/// <returns>true if key is trusted - verified 
		/// or false otherwise</returns>
		private bool IsTrustedWithDepth (long keyId, int level) 
		{
			PgpPublicKeyRing keyRing = this.GetPublicKeyRingByKeyId(keyId);

			PgpPublicKey publicKey = keyRing.GetPublicKey(keyId);

			// maxTrustDepth ends the mutual recursion with IsChainTrusted, which calls back here
			// with level + 1.
			if (level > maxTrustDepth)
			{
				return false;
			}

			// Owner-assigned trust uses the OpenPGP amounts: 120 is complete trust, 60 partial
			// trust.
			KeyPairInformation info = (KeyPairInformation)KeyPairs[publicKey.KeyId];
			byte trustLevel = (byte)info.Trust;

			// is that 100% trusted key?
			if (trustLevel >= 120)
			{
				return true;
			}

			// is there any signatures of the key signed by a secret key? this means it is 100% trusted
			if (HasTrustedSecretSigner(publicKey))
			{
				return true;
			}

			// now do the magic - check all signatures of this key
			// 1. signatures from a trusted introducer chain count right away
			// 2. count the signatures from marginally trusted keys
			int signaturesFound = 0;
			HashSet<long> countedSigners = new HashSet<long>();
			// signaturesFound is shared by the generic, casual and positive loops, so partial
			// signers add up across types. With RequiredSignerCount 2, one generic and one
			// positive certification from two different marginally trusted keys are enough; each
			// signer counts once. Self-signatures are
			// skipped so a key cannot vouch for itself.
			foreach (PgpSignature signature in publicKey.GetSignaturesOfType(PgpSignature.DefaultCertification)) 
			{
				// if this is not the same key
				if ((signature.KeyId != publicKey.KeyId) && this.IsValidCertification(signature, publicKey))
				{
					// check for right away introducers
					if (HasTrustSignatureChain(signature.KeyId, 1))
					{
						return true;
					}

					// signed by a marginally trusted key
					if (this.IsMarginallyTrusted (signature.KeyId) && countedSigners.Add(signature.KeyId)) 
					{
						signaturesFound++;
					}

					// Checked after every counted signature so the search stops as soon as the
					// threshold is reached.
					if (signaturesFound >= this.RequiredSignerCount)
					{
						return true;
					}
				}
			}

			foreach (PgpSignature signature in publicKey.GetSignaturesOfType(PgpSignature.CasualCertification)) 
			{
				// if this is not the same key
				if ((signature.KeyId != publicKey.KeyId) && this.IsValidCertification(signature, publicKey))
				{
					// check for right away introducers
					if (HasTrustSignatureChain(signature.KeyId, 1))
					{
						return true;
					}

					// signed by a marginally trusted key
					if (this.IsMarginallyTrusted (signature.KeyId) && countedSigners.Add(signature.KeyId)) 
					{
						signaturesFound++;
					}

					if (signaturesFound >= this.RequiredSignerCount)
					{
						return true;
					}
				}
			}
			
			foreach (PgpSignature signature in publicKey.GetSignaturesOfType(PgpSignature.PositiveCertification)) 
			{
				// if this is not the same key
				if ((signature.KeyId != publicKey.KeyId) && this.IsValidCertification(signature, publicKey))
				{
					// check for right away introducers
					if (HasTrustSignatureChain(signature.KeyId, 1))
					{
						return true;
					}

					// signed by a marginally trusted key
					if (this.IsMarginallyTrusted (signature.KeyId) && countedSigners.Add(signature.KeyId)) 
					{
						signaturesFound++;
					}

					if (signaturesFound >= this.RequiredSignerCount)
					{
						return true;
					}
				}
			}
			
			return false;
		}

		/// <summary>
		/// Checks if the public key with the given id is at least marginally trusted
		/// </summary>
		/// <param name="keyId">The publick key id to be checked for trust</param>
		/// <returns>true if key is at least marginally trusted
		/// or false otherwise</returns>
		private bool IsMarginallyTrusted (long keyId) 
		{
			// A signer that is not in the store simply counts as not trusted.
			PgpPublicKeyRing keyRing = this.FindPublicKeyRingByKeyId(keyId);
			if (keyRing == null)
			{
				return false;
			}

			// Trust is read for the ring's master key, even when keyId names a subkey.
			PgpPublicKey publicKey = keyRing.GetPublicKey();

			KeyPairInformation info = (KeyPairInformation)KeyPairs[publicKey.KeyId];
			// Complete trust (120) also passes the partial-trust threshold of 60.
			byte trustLevel = (byte)info.Trust;

			// is that at least marginally trusted key?
			if (trustLevel >= 60)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Checks if a public key is trusted
		/// </summary>
		/// <param name="publicKey"></param>
		/// <returns>true if the public key is trusted - verified or false otherwise</returns>
		private bool HasTrustedSecretSigner(PgpPublicKey publicKey)
		{

			// The first valid certification from one of our own secret keys decides the result;
			// later ones are not looked at.
			foreach (PgpSignature signature in publicKey.GetSignaturesOfType(PgpSignature.DefaultCertification)) 
			{
				if (this.secretKeyBundle.Contains(signature.KeyId) && this.IsValidCertification(signature, publicKey))
				{
					// check the trust for the signer?
					if (trustOwnKeys)
					{
						return true;
					}
					else
					{
						// check is signing key CERTIFIED as trusted?
						byte[] trustInfo = FindPublicKeyRingByKeyId(signature.KeyId).GetPublicKey().GetTrustData();
						
						if ((trustInfo != null) && (trustInfo.Length > 0))
						{
							return (trustInfo[0] >= 120);
						}
						else 
						{
							return false;
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Internal method for checking the web of trust
		/// </summary>
		/// <param name="keyId">The publick key id to be checked for trust (is it 100% trusted)
		/// by this recipient (means check all withch signed this key)</param>
		/// <param name="level">the current depth of processing - 
		/// the algorithm will stop after some level of depth to avoid DoS</param>
		/// <returns>true if key is trusted - verified 
		/// or false otherwise</returns>
		private bool IsChainTrusted (long keyId, int level) 
		{
			PgpPublicKeyRing keyRing = this.GetPublicKeyRingByKeyId(keyId);

			PgpPublicKey publicKey = keyRing.GetPublicKey();

			KeyPairInformation info = (KeyPairInformation)KeyPairs[publicKey.KeyId];
			byte trustLevel = (byte)info.Trust;

			// is that 100% trusted key?
			if (trustLevel >= 120)
			{
				return true;
			}

			// Each signer is checked through IsTrustedWithDepth one level deeper, so maxTrustDepth
			// there bounds the chain.
			foreach (PgpSignature signature in keyRing.GetPublicKey().GetSignaturesOfType(PgpSignature.DefaultCertification)) 
			{
				// if this is not the same key and the signer is trusted one level deeper
				if ((signature.KeyId != publicKey.KeyId) && this.IsValidCertification(signature, publicKey) && this.IsTrustedWithDepth(signature.KeyId, level + 1))
				{
					return true;
				}
			}
			
			return false;
		}

		private bool HasTrustSignatureChain (long keyId, int level)
		{
			// Level 1 is the direct signer of the key being verified. Each recursion step moves
			// one introducer further away, up to maxTrustDepth.
			if (level > maxTrustDepth)
			{
				return false;
			}

			PgpPublicKeyRing introducerKeyRing = FindPublicKeyRingByKeyId(keyId);
			if (introducerKeyRing == null)
			{
				return false;
			}

			PgpPublicKey introducerPublicKey = introducerKeyRing.GetPublicKey();

			// Direct owner trust only counts for the immediate signer, not for introducers further
			// up the chain.
			if (level == 1)
			{
				KeyPairInformation info = (KeyPairInformation)KeyPairs[introducerPublicKey.KeyId];
				byte trustLevel = (byte)info.Trust;

				// is that 100% trusted key?
				if (trustLevel >= 120)
				{
					return true;
				}
			}

			bool trusted = false;
			foreach (PgpSignature signature in introducerPublicKey.GetSignaturesOfType(PgpSignature.DefaultCertification)) 
			{
				// if this is not the same key and it has subpackets
				if ((signature.KeyId != introducerPublicKey.KeyId) && (signature.HasSubpackets) && this.IsValidCertification(signature, introducerPublicKey))
				{
					// Only the hashed area is searched, because subpackets there are covered by
					// the signature.
					PgpSignatureSubpacketVector packetVector = signature.GetHashedSubPackets();
					SignatureSubpacket subPacket = packetVector.GetSubpacket(SignatureSubpacketTag.TrustSig);
					if (subPacket != null) 
					{
						// A trust signature of depth d makes the key an introducer for d levels.
						// Depth 1 covers keys it signs itself; depth 2 also covers keys signed by
						// those it introduces.
						TrustSignature trust = (TrustSignature)subPacket;

						// depth covers the current level
						if (trust.Depth >= level) 
						{
							// the signer is Secret Key?
							if (this.secretKeyBundle.Contains(signature.KeyId))
							{
								// check the trust for the signer?
								if (trustOwnKeys)
								{
									// Our own key ends the chain. With trustOwnKeys it counts at
									// once, and the remaining signatures are still examined.
									trusted = true;
									continue;
								}

								// check is signing key CERTIFIED as trusted?
								byte[] trustInfo = FindPublicKeyRingByKeyId(signature.KeyId).GetPublicKey().GetTrustData();

								if ((trustInfo != null) && (trustInfo.Length > 0))
								{
									// Otherwise the stored trust data decides; an earlier
									// positive result is kept.
									trusted = trusted || (trustInfo[0] >= 120);
									continue;
								}

								// An own signing key without trust data does not count.
								continue;
							}
							
							// recursion
							if (this.HasTrustSignatureChain(signature.KeyId, level + 1))
							{
								// A failed recursion leaves an earlier true in place.
								trusted = true;
							}
						}
					}
				}
			}

			return trusted;
		}
		
		private bool HasTrustSignatureFrom (long keyId, long signerKeyId)
		{
			PgpPublicKeyRing keyRing = this.GetPublicKeyRingByKeyId(keyId);
			PgpPublicKey publicKey = keyRing.GetPublicKey();

			// Only generic certifications from signerKeyId that carry a trust subpacket count.
			// Self-signatures are skipped.
			foreach (PgpSignature signature in publicKey.GetSignaturesOfType(PgpSignature.DefaultCertification)) 
			{
				// if this is not the same key
				if ((signature.KeyId != publicKey.KeyId) && (signature.HasSubpackets))
				{
					PgpSignatureSubpacketVector packetVector = signature.GetHashedSubPackets();
					SignatureSubpacket subPacket = packetVector.GetSubpacket(SignatureSubpacketTag.TrustSig);
					if (subPacket != null) 
					{
						try
						{
							if (signerKeyId == signature.KeyId)
							{
								return true;
							}
						}
						catch (PgpException)
						{
							return false;
						}
					}
				}
			}
			
			return false;
		}
	}
}
