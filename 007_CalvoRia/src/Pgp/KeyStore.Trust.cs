using System;
using System.Collections;
using System.Collections.Generic;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Cms;

using CalvoRia.BC;

namespace CalvoRia.Pgp
{
	public partial class KeyStore
	{
		#region Trust routines

		/// <summary>
		/// Recursively verify integrity of trust path
		/// </summary>
		private TrustLevel GetTrustedIntroducerTrust(long keyId, int depth)
		{
			// Stops the recursion. Each step up the introducer chain adds one to depth, so a chain
			// longer than maxTrustDepthCheck gives Unknown.
			if (depth > maxTrustDepthCheck)
			{
				return TrustLevel.Unknown;
			}

			PgpPublicKeyRing signingKeyRing = GetPublicKeyRing(keyId);
			if (signingKeyRing == null)
			{
				return TrustLevel.Unknown;
			}

			PgpPublicKey pubKey = signingKeyRing.GetPublicKey();

			// Only the key being checked directly (depth 1) may take its trust from the local
			// trust database. Keys further up the chain must earn it through trust signatures.
			if (depth == 1)
			{
				KeyPairInformation info = (KeyPairInformation)keys[pubKey.KeyId];
				byte trustData = (byte)info.Trust;
				if (trustData >= 120)
				{
					return info.Trust;
				}
			}

			TrustLevel returnTrust = TrustLevel.Unknown;
			TrustLevel bestLocalTrust = TrustLevel.Unknown;
			foreach (PgpSignature signature in pubKey.GetSignaturesOfType(PgpSignature.DefaultCertification))
			{
				// Skip self-sign
				if (signature.KeyId == pubKey.KeyId)
					continue;

				if (!HasValidCertification(signature, pubKey))
					continue;

				if (!signature.HasSubpackets)
					continue;

				PgpSignatureSubpacketVector hasheSubpackets = signature.GetHashedSubPackets();
				SignatureSubpacket trustSubpacket = hasheSubpackets.GetSubpacket(SignatureSubpacketTag.TrustSig);
				if (trustSubpacket == null)
					continue;

				TrustSignature trustSignature = (TrustSignature)trustSubpacket;
				// A trust signature of depth N lets the signed key vouch only N levels down, so a
				// depth smaller than the current step cannot cover this chain.
				if (trustSignature.Depth < depth) // don't care about partial or weaker path
				{
					continue;
				}

				// A signer whose secret key is in our collection ends the chain: the trust amount
				// it wrote decides the level. Any other signer must itself be a trusted introducer
				// one level further up.
				if (secCollection.Contains(signature.KeyId))
				{
					if (trustSignature.Depth >= depth)
					{
						returnTrust = TrustFromByte((byte)trustSignature.TrustAmount);
					}
				}
				else
				{
					// check if the signer is a trusted introducer
					returnTrust = GetTrustedIntroducerTrust(signature.KeyId, depth + 1);
				}

				if (returnTrust < bestLocalTrust)
				{
					returnTrust = bestLocalTrust;
				}
				bestLocalTrust = returnTrust;

			}

			return returnTrust;
		}

		/// <summary>
		/// Maps a trust byte onto a level: 0–59 is Unknown, 60–119 Marginal, 120–254 Trusted, and
		/// only 255 Ultimate. For example, 120 (the amount written by
		/// InternalSignKeyAsTrustedIntroducer) gives Trusted.
		/// </summary>
		private static TrustLevel TrustFromByte(byte trust)
		{
			// 60 is the same cut-off IsMarginalIntroducer uses for counting a signer as marginal.
			if (trust < 60)
			{
				return TrustLevel.Unknown;
			}

			if (trust < 120)
			{
				return TrustLevel.Marginal;
			}

			// 120 is the threshold used throughout this file for a key being fully trusted.
			if (trust < 255)
			{
				return TrustLevel.Trusted;
			}

			return TrustLevel.Ultimate;
		}

		/// <summary>
		/// Checks that the certification was really made by its issuer over one of the user ids of the key
		/// </summary>
		private bool HasValidCertification(PgpSignature signature, PgpPublicKey pubKey)
		{
			// A signature whose signer cannot be found or verified counts as invalid rather than
			// letting the exception reach trust evaluation.
			try
			{
				PgpPublicKey signerKey = null;
				PgpPublicKeyRing signerRing = GetPublicKeyRing(signature.KeyId);
				if (signerRing != null)
				{
					signerKey = signerRing.GetPublicKey(signature.KeyId);
				}

				// The signer may only be present as a secret key, for example our own key whose
				// public ring is not stored separately.
				if (signerKey == null && secCollection.Contains(signature.KeyId))
				{
					PgpSecretKey signerSecretKey = secCollection.GetSecretKey(signature.KeyId);
					if (signerSecretKey != null)
					{
						signerKey = signerSecretKey.PublicKey;
					}
				}

				if (signerKey == null)
				{
					return false;
				}

				// Non-string user ids such as attribute packets are skipped. The certification
				// only has to verify over one of the string ids.
				foreach (object id in pubKey.GetUserIds())
				{
					string userId = id as string;
					if (userId == null)
						continue;

					// Verification state is reset before each user id, because VerifyCertification
					// consumes the data fed after InitVerify.
					signature.InitVerify(signerKey);
					if (signature.VerifyCertification(userId, pubKey))
					{
						return true;
					}
				}
			}
			catch (PgpException)
			{
				return false;
			}

			return false;
		}

		/// <summary>
		/// Decides validity in order: local trust, then a certification from one of our own keys,
		/// then certifications from introducers. The first check that passes returns true.
		/// </summary>
		private bool IsVerified(long keyId, int depth)
		{
			// recently removed the secret key but the trust signature is still there
			PgpPublicKeyRing signingKeyRing = FindPublicKeyRing(keyId); // include keys with missing secret key
			PgpPublicKey pubKey = signingKeyRing.GetPublicKey(keyId);

			// don't go too deep (recursive calls)
			if (depth > maxTrustDepthCheck)
			{
				return false;
			}

			// first check the local trust database
			KeyPairInformation info = (KeyPairInformation)keys[pubKey.KeyId];
			byte trustData = (byte)info.Trust;
			if (trustData >= 120)
			{
				return true;
			}

			// lets look for the signatures
			if (IsTrustedByUs(pubKey))
			{
				return true;
			}

			// The marginal count is shared by the generic, casual and positive loops. For example,
			// with marginalsNeeded of 3, two marginal generic certifications plus one marginal
			// positive certification are enough.
			int marginals = 0;
			HashSet<long> countedMarginals = new HashSet<long>();
			// lets look for signatures 0x10 Generic certification of a User ID and
			// Public Key packet.
			foreach (PgpSignature pgpSignature in pubKey.GetSignaturesOfType(PgpSignature.DefaultCertification))
			{
				if (pgpSignature.KeyId == pubKey.KeyId) // ignore self-signatures
				{
					continue;
				}

				if (!HasValidCertification(pgpSignature, pubKey))
				{
					continue;
				}

				// A single certification from a trusted introducer is enough, so it is tested
				// before the signer is counted as a marginal.
				if (IsTrustedIntroducer(pgpSignature.KeyId, 1))
				{
					return true;
				}

				if (IsMarginalIntroducer(pgpSignature.KeyId) && countedMarginals.Add(pgpSignature.KeyId))
				{
					marginals++;
				}

				if (marginals >= marginalsNeeded)
				{
					return true;
				}
			}

			// Casual certifications
			foreach (PgpSignature pgpSignature in pubKey.GetSignaturesOfType(PgpSignature.CasualCertification))
			{
				if (pgpSignature.KeyId == pubKey.KeyId) // ignore self-signatures
				{
					continue;
				}

				if (!HasValidCertification(pgpSignature, pubKey))
				{
					continue;
				}

				if (IsTrustedIntroducer(pgpSignature.KeyId, 1))
				{
					return true;
				}

				if (IsMarginalIntroducer(pgpSignature.KeyId) && countedMarginals.Add(pgpSignature.KeyId))
				{
					marginals++;
				}

				if (marginals >= marginalsNeeded)
				{
					return true;
				}
			}

			// Positive certifications
			foreach (PgpSignature pgpSignature in pubKey.GetSignaturesOfType(PgpSignature.PositiveCertification))
			{
				if (pgpSignature.KeyId == pubKey.KeyId) // ignore self-signatures
				{
					continue;
				}

				if (!HasValidCertification(pgpSignature, pubKey))
				{
					continue;
				}

				if (IsTrustedIntroducer(pgpSignature.KeyId, 1))
				{
					return true;
				}

				if (IsMarginalIntroducer(pgpSignature.KeyId) && countedMarginals.Add(pgpSignature.KeyId))
				{
					marginals++;
				}

				if (marginals >= marginalsNeeded)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// A marginal introducer is any stored key whose local trust is 60 or more, which includes
		/// fully trusted keys. Keys that are not stored are never marginal.
		/// </summary>
		private bool IsMarginalIntroducer(long keyId)
		{
			PgpPublicKeyRing signingKeyRing = GetPublicKeyRing(keyId);
			if (signingKeyRing == null)
			{
				return false;
			}

			PgpPublicKey pubKey = signingKeyRing.GetPublicKey();

			KeyPairInformation info = (KeyPairInformation)keys[pubKey.KeyId];
			byte trustData = (byte)info.Trust;
			if (trustData >= 60)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Only the first generic certification that verifies and comes from one of our secret keys
		/// is considered. Its answer is returned, even if another of our keys also signed.
		/// </summary>
		private bool IsTrustedByUs(PgpPublicKey pubKey)
		{
			foreach (PgpSignature pgpSignature in pubKey.GetSignaturesOfType(PgpSignature.DefaultCertification))
			{
				if (secCollection.Contains(pgpSignature.KeyId) && HasValidCertification(pgpSignature, pubKey))
				{
					// trust all my private keys
					if (treatPrivateKeysAsTrusted)
					{
						return true;
					}

					// it can also be our (missing private key)
					PgpPublicKeyRing signingKeyRing = GetPublicKeyRing(pgpSignature.KeyId);
					byte[] trustData = signingKeyRing.GetPublicKey().GetTrustData();

					if (trustData != null && trustData.Length > 0)
					{
						// The first byte of the signer's trust packet is compared against the same
						// 120 threshold used for full trust.
						return (trustData[0] >= 120);
					}

					return false;
				}

			}

			return false;
		}

		/// <summary>
		/// Succeeds if the key is locally trusted, or if any valid certifier of it is itself
		/// verified one level deeper.
		/// </summary>
		private bool IsTrustedInKeyStore(long keyId, int depth)
		{
			// recently removed the secret key but the trust signature is still there
			PgpPublicKeyRing signingKeyRing = FindPublicKeyRing(keyId); // include keys with missing secret key
			PgpPublicKey pubKey = signingKeyRing.GetPublicKey();

			KeyPairInformation info = (KeyPairInformation)keys[pubKey.KeyId];
			byte trustData = (byte)info.Trust;
			if (trustData >= 120)
			{
				return true;
			}

			foreach (PgpSignature pgpSignature in signingKeyRing.GetPublicKey().GetSignaturesOfType(PgpSignature.DefaultCertification))
			{
				if (pgpSignature.KeyId == pubKey.KeyId)
					continue;

				if (!HasValidCertification(pgpSignature, pubKey))
					continue;

				if (IsVerified(pgpSignature.KeyId, depth + 1))
				{
					return true;
				}
			}

			return false;
		}

		#endregion

		#region Key Signing routines

		[Obsolete("Please use IsVerified(userId) instead")]
		public bool IsTrusted(string userId)
		{
			return IsVerified(userId);
		}

		/// <summary>
		/// Checks to see if the user ID is verified by any chained trust signatures
		/// </summary>
		public bool IsVerified(string userId)
		{
			// Validity is decided for the master key of the ring found for this user id.
			PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(userId);
			PgpPublicKey pubKey = publicKeyRing.GetPublicKey();

			return IsVerified(pubKey.KeyId, 0);
		}

		/// <summary>
		/// Sign someone's public key with a specified key
		/// </summary>
		/// <param name="keyId">id of the key to be signed</param>
		/// <param name="signingKeyId">id of the key</param>
		/// <param name="signingPassword">the password protecting the private key used to sign</param>
		public void SignPublicKey(long keyId, long signingKeyId, string signingPassword)
		{			
			// Signatures created through this overload are exportable.
			SignPublicKey(keyId, signingKeyId, signingPassword, true);
		}

		/// <summary>
		/// Sign someone's public key with a specified key
		/// </summary>
		/// <param name="keyId">id of the key to be signed</param>
		/// <param name="signingKeyId">id of the signing key</param>
		/// <param name="signingPassword">the password protecting the private key of the signing key</param>
		/// <param name="exportable">set to false to make this signature not exportable</param>
		public void SignPublicKey(long keyId, long signingKeyId, string signingPassword, bool exportable)
		{
			PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(keyId);
			PgpPublicKey pubKey = publicKeyRing.GetPublicKey();

			PgpSecretKey secKey = null;
			try
			{
				secKey = secCollection.GetSecretKey(signingKeyId);
			}
			catch (PgpException e)
			{
				throw BaseLib.newPGPException(e);
			}

			if (secKey == null)
			{
				throw new Exceptions.WrongPrivateKeyException("No key found with Key Id: " + signingKeyId);
			}

			// The certification is bound to the first user id. If the key has no user ids, the
			// empty string is used.
			string firstUserId = string.Empty;
			IEnumerator i = pubKey.GetUserIds().GetEnumerator();
			while (i.MoveNext())
			{
				firstUserId = (string)i.Current;
				break;
			}

			InternalSignKey(publicKeyRing, pubKey, firstUserId, secKey, signingPassword, exportable);
		}

		/// <summary>
		/// Sign someone's public key with a specified key as a certified introducer. This allows for passing the isTrusted() test in the keystore without needing to create a new
		/// keystore. There is an implicit depth setting of 1 and exportability is set to true.
		/// </summary>
		public void SignPublicKeyAsTrustedIntroducer(long keyId, long signingKeyId, string signingKeyPassword)
		{
			PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(keyId);
			PgpPublicKey pubKey = publicKeyRing.GetPublicKey();

			PgpSecretKey secKey = null;
			try
			{
				secKey = secCollection.GetSecretKey(signingKeyId);
			}
			catch (PgpException e)
			{
				throw BaseLib.newPGPException(e);
			}

			if (secKey == null)
			{
				throw new Exceptions.WrongPrivateKeyException("No key found with Key Id: " + signingKeyId);
			}

			string firstUserId = string.Empty;
			IEnumerator i = pubKey.GetUserIds().GetEnumerator();
			while (i.MoveNext())
			{
				firstUserId = (string)i.Current;
				break;
			}

			InternalSignKeyAsTrustedIntroducer(publicKeyRing, pubKey, firstUserId, secKey, signingKeyPassword, 1, true);			
		}

		/// <summary>
		/// Sign someone's public key with a specified key, as a certified introducer. This sets a signature subpacket indicating that the key is trusted to depth 'trustDepth'
		/// </summary>
		/// <param name="trustDepth">0 means that the signed key is trusted as a valid certificate, values greater than 0 indicate introducer trust is being given, with larger numbers indicating the depth
		/// of introducers trusted. Can be 0-255 (inclusive)</param>
		/// <param name="exportable">set to false to make this signature not exportable</param>
		public void SignPublicKeyAsTrustedIntroducer(long keyId, long signingKeyId, string signingKeyPassword, byte trustDepth, bool exportable)
		{
			PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(keyId);
			PgpPublicKey pubKey = publicKeyRing.GetPublicKey();

			PgpSecretKey secKey = null;
			try
			{
				secKey = secCollection.GetSecretKey(signingKeyId);
			}
			catch (PgpException e)
			{
				throw BaseLib.newPGPException(e);
			}

			if (secKey == null)
			{
				throw new Exceptions.WrongPrivateKeyException("No key found with Key Id: " + signingKeyId);
			}

			string firstUserId = string.Empty;
			IEnumerator i = pubKey.GetUserIds().GetEnumerator();
			while (i.MoveNext())
			{
				firstUserId = (string)i.Current;
				break;
			}

			InternalSignKeyAsTrustedIntroducer(publicKeyRing, pubKey, firstUserId, secKey, signingKeyPassword, trustDepth, exportable);
		}

		/// <summary>
		/// Sign someone's public key with a specified key as a certified introducer. This allows for passing the isTrusted() test in the keystore without needing to create a new
		/// keystore. There is an implicit depth setting of 1 and exportability is set to true.
		/// </summary>
		public void SignPublicKeyAsTrustedIntroducer(string userId, string signingKeyUserId, string signingKeyPassword)
		{
			PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(userId);
			PgpPublicKey pubKey = publicKeyRing.GetPublicKey();

			PgpSecretKey secKey = null;
			try
			{
				secKey = secKey = FindSecretKeyRing(signingKeyUserId).GetSecretKey();
			}
			catch (PgpException e)
			{
				throw BaseLib.newPGPException(e);
			}

			if (secKey == null)
			{
				throw new Exceptions.WrongPrivateKeyException("No key found with Key Id: " + signingKeyUserId); // no private key for this id
			}

			string firstUserId = string.Empty;
			IEnumerator i = pubKey.GetUserIds().GetEnumerator();
			while (i.MoveNext())
			{
				firstUserId = (string)i.Current;
				break;
			}
			// This overload certifies the first user id on the key, rather than the userId that
			// was passed in.
			InternalSignKeyAsTrustedIntroducer(publicKeyRing, pubKey, firstUserId, secKey, signingKeyPassword, 1, true);			
		}

		/// <summary>
		/// Sign someone's public key with a specified key, as a certified introducer. This sets a signature subpacket indicating that the key is trusted to depth 'trustDepth'
		/// </summary>
		/// <param name="trustDepth">0 means that the signed key is trusted as a valid certificate, values greater than 0 indicate introducer trust is being given, with larger numbers indicating the depth
		/// of introducers trusted. Can be 0-255 (inclusive)</param>
		/// <param name="exportable">set to false to make this signature not exportable</param>
		public void SignPublicKeyAsTrustedIntroducer(string userId, string signingKeyUserId, string signingKeyPassword, byte trustDepth, bool exportable)
		{
			PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(userId);
			PgpPublicKey pubKey = publicKeyRing.GetPublicKey();

			PgpSecretKey secKey = null;
			try
			{
				secKey = secKey = FindSecretKeyRing(signingKeyUserId).GetSecretKey(); 
			}
			catch (PgpException e)
			{
				throw BaseLib.newPGPException(e);
			}

			if (secKey == null)
			{
				throw new Exceptions.WrongPrivateKeyException("No key found with Key Id: " + signingKeyUserId); // no private key for this id
			}

			string firstUserId = string.Empty;
			IEnumerator i = pubKey.GetUserIds().GetEnumerator();
			while (i.MoveNext())
			{
				firstUserId = (string)i.Current;
				break;
			}
			
			// As in the overload above, the certification covers the first user id on the key.
			InternalSignKeyAsTrustedIntroducer(publicKeyRing, pubKey, firstUserId, secKey, signingKeyPassword, trustDepth, exportable);

		}

		/**
 * Checks to see if the public key contains a certification of the given type
 * made by the key fromKeyId.
 */
		private bool HasSignatureFrom(PgpPublicKey pubKey, long fromKeyId, int signatureType)
		{
			// Only the key id is compared. The signature itself is not verified, so any stored
			// certification claiming this issuer counts.
			IEnumerator sigIt = pubKey.GetSignaturesOfType(signatureType).GetEnumerator();
			while (sigIt.MoveNext())
			{
				PgpSignature sig = (PgpSignature)sigIt.Current;
				if (sig.KeyId == fromKeyId)
				{
					return true;
				}
			}
			return false;
		}

		/**
 * If the passed in public key has a certification of the passed in type from the private key, removes it
 */
		private bool DeleteSignatureFrom(PgpPublicKey pubKey, out PgpPublicKey outPublicKey, long fromKeyId, int signatureType)
		{
			// outPublicKey always holds a usable key, unchanged when nothing is removed.
			outPublicKey = pubKey;

			IEnumerator sigIt = pubKey.GetSignaturesOfType(signatureType).GetEnumerator();
			while (sigIt.MoveNext())
			{
				PgpSignature sig = (PgpSignature)sigIt.Current;
				if (sig.KeyId == fromKeyId)
				{
					// Only the first matching certification is removed, and a new key object is
					// returned.
					outPublicKey = PgpPublicKey.RemoveCertification(pubKey, sig);
					return true;
				}
			}
			return false;
		}

		/**
		 * Sign a public key (key/user id type Sign) on the first user id, using a private key and password
		 */
		private void InternalSignKey(PgpPublicKeyRing pubRing, PgpPublicKey pubKey, string keyUserId, PgpSecretKey certKey, string signPassword, bool exportable)
		{
			// Signing twice with the same key does nothing: an existing generic certification from
			// it, with or without trust, is left as is.
			if (HasSignatureFrom(pubKey, certKey.KeyId, PgpSignature.DefaultCertification))
			{
				return;
			}

			PgpSignatureGenerator sGen = null;

			try
			{
				// select the best digest given the key signing certificate
				HashAlgorithmTag digestAlgorithm = HashAlgorithmTag.Sha256;
				// EC and ECDSA signing keys use SHA-512. All other algorithms use SHA-256.
				if (certKey.PublicKey.Algorithm == PublicKeyAlgorithmTag.ECDsa || certKey.PublicKey.Algorithm == PublicKeyAlgorithmTag.EC)
				{
					// sha512 for elliptic curve key signing
					digestAlgorithm = HashAlgorithmTag.Sha512;
				}

				sGen = new PgpSignatureGenerator(certKey.PublicKey.Algorithm, digestAlgorithm);

				// make the signature non-exportable if needed
				if (!exportable)
				{
					PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
					// Marks the signature as local-only, so it is not exported with the key.
					spGen.SetExportable(false, false);
					sGen.SetHashedSubpackets(spGen.Generate());
				}

				sGen.InitSign(PgpSignature.DefaultCertification, BaseLib.ExtractPrivateKey(certKey, signPassword));

				PgpSignature certification = sGen.GenerateCertification(keyUserId, pubKey);

				pubKey = PgpPublicKey.AddCertification(pubKey, keyUserId, certification);
			}
			catch (Exception ex)
			{
				if (ex is PGPException)
				{
					throw ex;
				}

				throw new PGPException("exception creating signature: " + ex, ex);
			}


			// we can't know for sure if the user has a copy of the original pulbic key ring so
			// don't be tempted to try and do something clever :)
			pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, pubKey);
			// The key returned by AddCertification is a new object. The ring therefore has to drop
			// the old copy and take the new one before being stored again.
			pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, pubKey);

			ReplacePublicKeyRing(pubRing);
		}

		private void InternalSignKeyAsTrustedIntroducer(PgpPublicKeyRing pubRing, PgpPublicKey pubKey, string keyUserId, PgpSecretKey certKey, string signPassword, byte depth, bool exportable)
		{
			// If a trust signature from this signing key already exists, nothing is re-signed,
			// even when a different depth or exportability is requested.
			if (IsTrustedIntroducerFor(pubKey.KeyId, certKey.KeyId))
			{
				return;
			}

			PgpSignatureGenerator sGen = null;

			try
			{
				sGen = new PgpSignatureGenerator(certKey.PublicKey.Algorithm, HashAlgorithmTag.Sha256);
				sGen.InitSign(PgpSignature.DefaultCertification, BaseLib.ExtractPrivateKey(certKey, signPassword));

				PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
				spGen.SetSignatureCreationTime(false, DateTime.UtcNow);
				// A trust amount of 120 maps to Trusted in TrustFromByte and meets the 120
				// threshold checked elsewhere. Depth sets how many introducer levels the signed
				// key may vouch for.
				spGen.SetTrust(false, depth, 120);
				spGen.SetExportable(true, exportable);

				sGen.SetHashedSubpackets(spGen.Generate());

				PgpSignatureSubpacketGeneratorExtended spGenEx = new PgpSignatureSubpacketGeneratorExtended();
				// The issuer key id goes in the unhashed area, so readers can find the signer.
				// This does not change what is signed.
				spGenEx.SetIssuerKeyID(false, certKey.KeyId);
				sGen.SetUnhashedSubpackets(spGenEx.Generate());

				// The certification is created before the old one is removed. If signing fails,
				// for example on a wrong password, the key is left untouched.
				PgpSignature certification = sGen.GenerateCertification(keyUserId, pubKey);

				// Remove certifications made by passed in private key.
				DeleteSignatureFrom(pubKey, out pubKey, certKey.KeyId, PgpSignature.DefaultCertification);

				pubKey = PgpPublicKey.AddCertification(pubKey, keyUserId, certification);
			}
			catch (Exception ex)
			{
				throw new PGPException("exception creating signature: " + ex, ex);
			}

			// Same remove-then-insert as in InternalSignKey, so the ring holds the newly certified
			// key.
			pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, pubKey);
			pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, pubKey);

			ReplacePublicKeyRing(pubRing);
		}

		#endregion

		#region Trust routines

		private bool IsTrustedIntroducer(long keyId, int depth)
		{
			// don't go too deep (recursive calls)
			if (depth > maxTrustDepthCheck)
			{
				return false;
			}

			PgpPublicKeyRing signingKeyRing = GetPublicKeyRing(keyId);
			if (signingKeyRing == null)
			{
				return false;
			}

			PgpPublicKey pubKey = signingKeyRing.GetPublicKey();

			// at depth 1 we accept signatures also from punlickeys that we trust
			if (depth == 1)
			{
				KeyPairInformation info = (KeyPairInformation)keys[pubKey.KeyId];
				byte trustData = (byte)info.Trust;
				if (trustData >= 120)
				{
					return true;
				}
			}

			bool validCertificate = false;

			/**
			 * look for trust sigs
			 */
			foreach (PgpSignature pgpSignature in pubKey.GetSignaturesOfType(PgpSignature.DefaultCertification))
			{
				if (pgpSignature.KeyId == pubKey.KeyId) // ignore self-signatures
				{
					continue;
				}

				if (!HasValidCertification(pgpSignature, pubKey))
				{
					continue;
				}

				if (pgpSignature.HasSubpackets)
				{
					PgpSignatureSubpacketVector hasheSubpackets = pgpSignature.GetHashedSubPackets();
					SignatureSubpacket trustSubpacket = hasheSubpackets.GetSubpacket(SignatureSubpacketTag.TrustSig);
					if (trustSubpacket != null)
					{
						TrustSignature trustSignature = (TrustSignature)trustSubpacket;
						if (trustSignature.Depth < depth) // don't care about partial or weaker path
						{
							continue;
						}

						// When the signer is our own key, the chain ends here. Otherwise the
						// signer's own introducer status is checked one level up.
						if (secCollection.Contains(pgpSignature.KeyId))
						{
							if (treatPrivateKeysAsTrusted)
							{
								if (trustSignature.Depth >= depth)
								{
									validCertificate = true;
								}
							}
							else
							{
								// it can also be our (missing private key)
								PgpPublicKeyRing signerSigningKeyRing = GetPublicKeyRing(pgpSignature.KeyId);
								byte[] signerTrustData = signerSigningKeyRing.GetPublicKey().GetTrustData();
								if (signerTrustData != null && signerTrustData.Length > 0)
								{
									if (trustSignature.Depth >= depth)
									{
										validCertificate = validCertificate || (signerTrustData[0] >= 120);
									}
								}
								else // this is not mine the signer can't know we trust it. (be strict in this case)
								{
									// A signer key of ours without trust data does not count.
									continue;
								}
							}
						}
						else
						{
							// validCertificate is only ever set to true here. One qualifying
							// introducer is enough, and later signatures do not clear it.
							if (IsTrustedIntroducer(pgpSignature.KeyId, depth + 1))
							{
								validCertificate = true;
							}
						}

					}
				}
			}

			return validCertificate;
		}

		/// <summary>
		/// Tests public key trust by checking to see whether it has a signature from a trusted
		/// introducer. in this case keyId, and secKeyId is one of our trusted introducers.
		/// </summary>
		/// <param name="keyId">key to test</param>
		/// <param name="secKeyId">key id of the presumed trusted introducer</param>
		/// <returns>true if the key has a trust certification from secKeyId</returns>
		private bool IsTrustedIntroducerFor(long keyId, long secKeyId)
		{
			PgpPublicKeyRing signingKeyRing = FindPublicKeyRing(keyId);
			PgpPublicKey pubKey = signingKeyRing.GetPublicKey();

			/**
			 * look for trust sigs
			 */
			foreach (PgpSignature pgpSignature in pubKey.GetSignaturesOfType(PgpSignature.DefaultCertification))
			{
				if (pgpSignature.KeyId == pubKey.KeyId) // ignore self-signatures
				{
					continue;
				}

				if (pgpSignature.HasSubpackets)
				{
					PgpSignatureSubpacketVector hasheSubpackets = pgpSignature.GetHashedSubPackets();
					SignatureSubpacket trustSubpacket = hasheSubpackets.GetSubpacket(SignatureSubpacketTag.TrustSig);
					if (trustSubpacket != null)
					{
						try
						{
							// we have a subpacket meaning that this signature was by a trusted introducer
							if (secKeyId == pgpSignature.KeyId)
							{
								return true;
							}

						}
						catch (PgpException)
						{
							// expired or locked we don't know since the keys are not present
							return false;
						}
					}
				}
			}

			return false;
		}

		#endregion

	}
}
