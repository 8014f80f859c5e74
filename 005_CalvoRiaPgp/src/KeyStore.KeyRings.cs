/*
 * Generates new OpenPGP key rings and keeps the store's public and secret ring bundles, and its
 * per-key information, in step when rings are replaced or updated. It also looks up rings by user
 * ID or key ID. CreateKeyRingGenerator turns comma-separated preference strings into algorithm
 * tags and builds a master key plus one encryption subkey for DSA/ElGamal, RSA or EC. The lookup
 * methods search the public bundle first and fill gaps from secret rings by rebuilding public
 * rings from their keys. When a search comes up empty, the lookups can raise the
 * keyNotFoundHandler event once, so a subscriber can import the key, and then search a second
 * time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg;
using System.IO;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1;
using CalvoRia.Pgp.Exceptions;

namespace CalvoRia.Pgp
{
	public partial class KeyStore
	{
		// Key ring management
		internal static PgpKeyRingGenerator CreateKeyRingGenerator(bool oldFormat, int keySize, string userId, string keyAlgorithm, string password, string compressionTypes, string hashingAlgorithmTypes, string cypherTypes, bool useUtcTime, long expirationDays, CypherAlgorithm protectionCypher, bool dsa2)
		{
			// Stays null only if the algorithm name matches no branch and ThrowArgumentError
			// returns.
			PgpKeyRingGenerator keyRingGenerator = null;

			IList cypherList = PgpHelper.CreateArrayList();
			String[] names = cypherTypes.Split(',');
			for (int i = 0; i < names.Length; i++)
			{
				// Splitting an empty string gives one empty entry; this leaves the cypher list
				// empty instead of reporting an unknown name.
				if (names.Length == 1 && String.Empty.Equals(names[0]))
				{
					break;
				}

				string cypherName = names[i].Trim();
				// Names are matched without regard to case, and list order is kept as the
				// preference order.
				if (StringTable.TripleDES.Equals(cypherName, StringComparison.InvariantCultureIgnoreCase))
				{
					cypherList.Add(SymmetricKeyAlgorithmTag.TripleDes);
				}
				else if (StringTable.CAST.Equals(cypherName, StringComparison.InvariantCultureIgnoreCase))
				{
					cypherList.Add(SymmetricKeyAlgorithmTag.Cast5);
				}
				else if (StringTable.BlowFish.Equals(cypherName, StringComparison.InvariantCultureIgnoreCase))
				{
					cypherList.Add(SymmetricKeyAlgorithmTag.Blowfish);
				}
				else if (StringTable.AES128.Equals(cypherName, StringComparison.InvariantCultureIgnoreCase))
				{
					cypherList.Add(SymmetricKeyAlgorithmTag.Aes128);
				}
				else if (StringTable.AES192.Equals(cypherName, StringComparison.InvariantCultureIgnoreCase))
				{
					cypherList.Add(SymmetricKeyAlgorithmTag.Aes192);
				}
				else if (StringTable.AES256.Equals(cypherName, StringComparison.InvariantCultureIgnoreCase))
				{
					cypherList.Add(SymmetricKeyAlgorithmTag.Aes256);
				}
				else if (StringTable.TwoFish.Equals(cypherName, StringComparison.InvariantCultureIgnoreCase))
				{
					cypherList.Add(SymmetricKeyAlgorithmTag.Twofish);
				}
				else if (StringTable.DES.Equals(cypherName, StringComparison.InvariantCultureIgnoreCase))
				{
					cypherList.Add(SymmetricKeyAlgorithmTag.Des);
				}
				else if (StringTable.SAFERII.Equals(cypherName, StringComparison.InvariantCultureIgnoreCase))
				{
					cypherList.Add(SymmetricKeyAlgorithmTag.Safer);
				}
				else if (StringTable.IDEA.Equals(cypherName, StringComparison.InvariantCultureIgnoreCase))
				{
					cypherList.Add(SymmetricKeyAlgorithmTag.Idea);
				}
				else
				{
					// An entry that matches none of the names, including one that is blank after
					// trimming (as in "AES128,,CAST"), goes to the argument error.
					ThrowArgumentError(StringTable.CypherError, cypherName, StringTable.Allowed);
				}
			}

			// The subpacket generator takes plain int tags, so the boxed enum values are cast one
			// by one.
			int[] cypherTags = new int[cypherList.Count];
			for (int i = 0; i < cypherTags.Length; i++)
			{
				cypherTags[i] = (int)cypherList[i];
			}

			names = hashingAlgorithmTypes.Split(',');
			IList hashList = PgpHelper.CreateArrayList();
			// Unlike the cypher list, an empty string is caught before the loop; each non-empty
			// entry is converted by PgpHelper.HashNameToInt.
			if (!String.Empty.Equals(hashingAlgorithmTypes))
			{
				for (int i = 0; i < names.Length; i++)
				{
					string hashName = names[i].Trim();
					hashList.Add(PgpHelper.HashNameToInt(hashName));
				}
			}
			int[] hashTags = new int[hashList.Count];
			for (int i = 0; i < hashTags.Length; i++)
			{
				hashTags[i] = (int)hashList[i];
			}

			names = compressionTypes.Split(',');
			IList compressionList = PgpHelper.CreateArrayList();
			// Compression names go through PgpHelper.Name2Int.
			if (!String.Empty.Equals(compressionTypes))
			{
				for (int i = 0; i < names.Length; i++)
				{
					string compressionName = names[i].Trim();
					compressionList.Add(PgpHelper.Name2Int(compressionName));
				}
			}

			int[] compressionTags = new int[compressionList.Count];
			for (int i = 0; i < compressionTags.Length; i++)
			{
				compressionTags[i] = (int)compressionList[i];
			}

			// This timestamp becomes the creation time of both the master key and the subkey, so
			// with useUtcTime false it is taken from the local clock.
			DateTime dateTime = DateTime.UtcNow;
			if (!useUtcTime)
			{
				dateTime = DateTime.Now;
			}

			// DSA and DSA2 share this path; only the dsa2 flag picks which DSA parameter setup is
			// used.
			if (StringTable.DSA.Equals(keyAlgorithm, StringComparison.InvariantCultureIgnoreCase) || StringTable.DSA2.Equals(keyAlgorithm, StringComparison.InvariantCultureIgnoreCase))
			{
				DsaParametersGenerator dsaParametersGenerator = new DsaParametersGenerator();
				if (dsa2)
				{
					dsaParametersGenerator.Init(2048, 256, 80, new SecureRandom());
				}
				else
				{
					// 1024-bit DSA parameters with a prime certainty of 25.
					dsaParametersGenerator.Init(1024, 25, new SecureRandom());
				}
				DsaKeyGenerationParameters parameters = new DsaKeyGenerationParameters(new SecureRandom(), dsaParametersGenerator.GenerateParameters());
				DsaKeyPairGenerator dsaKeyPairGenerator = new DsaKeyPairGenerator();
				dsaKeyPairGenerator.Init(parameters);
				AsymmetricCipherKeyPair masterPair = dsaKeyPairGenerator.GenerateKeyPair();
				ElGamalKeyGenerationParameters elGamalKeyGenerationParameters = null;
				ElGamalParamGenerator elGamalParamGenerator = new ElGamalParamGenerator();
				// The first row of the result supplies the prime at index 0 and the generator at
				// index 1, each read back as hexadecimal text.
				HexNumber[][] primeAndGenerator = elGamalParamGenerator.getParameters2(keySize);
				BigInteger generator = new BigInteger(primeAndGenerator[0][1].GetHexString(16), 16);
				BigInteger p = new BigInteger(primeAndGenerator[0][0].GetHexString(16), 16);
				ElGamalParameters elGamalParameters = new ElGamalParameters(p, generator);
				elGamalKeyGenerationParameters = new ElGamalKeyGenerationParameters(new SecureRandom(), elGamalParameters);
				ElGamalKeyPairGenerator elGamalKeyPairGenerator = new ElGamalKeyPairGenerator();
				elGamalKeyPairGenerator.Init(elGamalKeyGenerationParameters);
				AsymmetricCipherKeyPair subKeyPair = elGamalKeyPairGenerator.GenerateKeyPair();
				// The DSA key signs as master, and the ElGamal key becomes the encryption subkey.
				PgpKeyPair masterKey = new PgpKeyPair(PublicKeyAlgorithmTag.Dsa, masterPair, dateTime);
				PgpKeyPair subKey = new PgpKeyPair(PublicKeyAlgorithmTag.ElGamalEncrypt, subKeyPair, dateTime);
				PgpSignatureSubpacketGenerator masterSubpackets = new PgpSignatureSubpacketGenerator();
				if (expirationDays > 0)
				{
					// Expiry is stored in seconds after creation, for example 30 days gives 30 *
					// 86400 = 2592000; zero or negative days leave the key without expiry.
					masterSubpackets.SetKeyExpirationTime(isCritical: false, expirationDays * 24 * 60 * 60);
				}
				if (!oldFormat)
				{
					// Flags 3 are the OpenPGP certify (1) and sign (2) bits; the old-format key is
					// written without key flags.
					masterSubpackets.SetKeyFlags(isCritical: false, 3);
				}
				// Symmetric preferences are written only when more than one cypher was given,
				// while hash and compression preferences here need just one.
				if (cypherTags.Length > 1)
				{
					masterSubpackets.SetPreferredSymmetricAlgorithms(isCritical: false, cypherTags);
				}
				if (hashTags.Length > 0)
				{
					masterSubpackets.SetPreferredHashAlgorithms(isCritical: false, hashTags);
				}
				if (compressionTags.Length > 0)
				{
					masterSubpackets.SetPreferredCompressionAlgorithms(isCritical: false, compressionTags);
				}
				masterSubpackets.SetPrimaryUserId(isCritical: false, isPrimaryUserId: true);
				// Trust signature subpacket with level 1 and amount 255.
				masterSubpackets.SetTrust(isCritical: false, 1, 255);
				bool useSha1Checksum = true;
				// Old-format keys protect the secret key with a plain checksum instead of a SHA-1
				// hash.
				if (oldFormat)
				{
					useSha1Checksum = false;
				}
				// The protection cypher enum name is looked up through PgpHelper.CypherNameToInt
				// to get the tag that encrypts the secret keys under the password.
				SymmetricKeyAlgorithmTag encAlgorithm = PgpHelper.CypherNameToInt(protectionCypher.ToString());
				// The master key is self-certified here as a positive certification over the user
				// ID and the hashed subpackets.
				keyRingGenerator = new PgpKeyRingGenerator(PgpSignature.PositiveCertification, masterKey, userId, encAlgorithm, password.ToCharArray(), useSha1Checksum, masterSubpackets.Generate(), null, new SecureRandom());
				PgpSignatureSubpacketGenerator subKeySubpackets = new PgpSignatureSubpacketGenerator();
				if (!oldFormat)
				{
					// Flags 12 are the encrypt-communications (4) and encrypt-storage (8) bits,
					// marked critical for this subkey.
					subKeySubpackets.SetKeyFlags(isCritical: true, 12);
				}
				keyRingGenerator.AddSubKey(subKey, subKeySubpackets.Generate(), null);
			}
			else if (StringTable.RSA.Equals(keyAlgorithm, StringComparison.InvariantCultureIgnoreCase))
			{
				IAsymmetricCipherKeyPairGenerator keyPairGenerator = GeneratorUtilities.GetKeyPairGenerator(StringTable.RSA);
				SecureRandom random = new SecureRandom();
				// RSA with public exponent 65537, modulus length keySize and prime certainty 25.
				keyPairGenerator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537L), new SecureRandom(), keySize, 25));
				PgpSignatureSubpacketGenerator masterSubpackets = new PgpSignatureSubpacketGenerator();
				if (expirationDays > 0)
				{
					masterSubpackets.SetKeyExpirationTime(isCritical: false, expirationDays * 24 * 60 * 60);
				}
				masterSubpackets.SetKeyFlags(isCritical: false, 3);
				if (cypherTags.Length > 1)
				{
					masterSubpackets.SetPreferredSymmetricAlgorithms(isCritical: false, cypherTags);
				}
				// In the RSA and EC branches, each preference list is written only when it has two
				// or more entries.
				if (hashTags.Length > 1)
				{
					masterSubpackets.SetPreferredHashAlgorithms(isCritical: false, hashTags);
				}
				if (compressionTags.Length > 1)
				{
					masterSubpackets.SetPreferredCompressionAlgorithms(isCritical: false, compressionTags);
				}
				masterSubpackets.SetPrimaryUserId(isCritical: false, isPrimaryUserId: true);
				masterSubpackets.SetTrust(isCritical: false, 1, 255);
				PgpSignatureSubpacketVector hashedPackets = masterSubpackets.Generate();
				AsymmetricCipherKeyPair masterPair = keyPairGenerator.GenerateKeyPair();
				// The master key and the subkey are generated separately from the same generator,
				// so both have the same modulus length.
				AsymmetricCipherKeyPair subKeyPair = keyPairGenerator.GenerateKeyPair();
				PgpKeyPair masterKey = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, masterPair, dateTime);
				PgpKeyPair subKey = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, subKeyPair, dateTime);
				SymmetricKeyAlgorithmTag encAlgorithm = PgpHelper.CypherNameToInt(protectionCypher.ToString());
				// RSA keys always use a SHA-1 checksum, whatever oldFormat says.
				keyRingGenerator = new PgpKeyRingGenerator(PgpSignature.PositiveCertification, masterKey, userId, encAlgorithm, password.ToCharArray(), sha1Checksum: true, hashedPackets, null, new SecureRandom());
				PgpSignatureSubpacketGenerator subKeySubpackets = new PgpSignatureSubpacketGenerator();
				// Unlike the DSA branch, the subkey encryption flags are not critical and are set
				// even for old format.
				subKeySubpackets.SetKeyFlags(isCritical: false, 12);
				keyRingGenerator.AddSubKey(subKey, subKeySubpackets.Generate(), null);
			}
			else if (StringTable.EC.Equals(keyAlgorithm, StringComparison.InvariantCultureIgnoreCase))
			{
				IAsymmetricCipherKeyPairGenerator keyPairGenerator = GeneratorUtilities.GetKeyPairGenerator(StringTable.EC);
				var secureRandom = new SecureRandom();
				DerObjectIdentifier derObjectIdentifier = NistNamedCurves.GetOid(StringTable.NISTP256);
				var curveOid = derObjectIdentifier;
				// Curve choice by keySize: 256 or less uses P-256, 257 to 520 uses P-384, and 521
				// or more uses P-521; for example 384 picks P-384.
				if (keySize > 256 && keySize < 521)
				{
					curveOid = NistNamedCurves.GetOid(StringTable.NISTP384);
				}
				else if (keySize >= 521)
				{
					curveOid = NistNamedCurves.GetOid(StringTable.NISTP521);
				}

				keyPairGenerator.Init(new ECKeyGenerationParameters(curveOid, secureRandom));
				PgpSignatureSubpacketGenerator masterSubpackets = new PgpSignatureSubpacketGenerator();
				if (expirationDays > 0)
				{
					masterSubpackets.SetKeyExpirationTime(isCritical: false, expirationDays * 24 * 60 * 60);
				}
				masterSubpackets.SetKeyFlags(isCritical: false, 3);
				if (cypherTags.Length > 1)
				{
					masterSubpackets.SetPreferredSymmetricAlgorithms(isCritical: false, cypherTags);
				}
				if (hashTags.Length > 1)
				{
					masterSubpackets.SetPreferredHashAlgorithms(isCritical: false, hashTags);
				}
				if (compressionTags.Length > 1)
				{
					masterSubpackets.SetPreferredCompressionAlgorithms(isCritical: false, compressionTags);
				}
				masterSubpackets.SetPrimaryUserId(isCritical: false, isPrimaryUserId: true);
				masterSubpackets.SetTrust(isCritical: false, 1, 255);
				PgpSignatureSubpacketVector hashedPackets = masterSubpackets.Generate();
				AsymmetricCipherKeyPair masterPair = keyPairGenerator.GenerateKeyPair();
				// Both pairs come from the generator initialised above, so the subkey is on the
				// same curve as the master key.
				AsymmetricCipherKeyPair subKeyPair = keyPairGenerator.GenerateKeyPair();
				// The subkey's private scalar D and curve parameters are rewrapped as ECDH
				// parameters and paired with the original public key, so that the subkey is tagged
				// for ECDH.
				ECPrivateKeyParameters eCPrivateKeyParameters =
					(ECPrivateKeyParameters)subKeyPair.Private;
				ECDHPrivateKeyParameters priv = new ECDHPrivateKeyParameters(
					StringTable.EC,
					eCPrivateKeyParameters.D,
					eCPrivateKeyParameters.PublicKeyParamSet, 9, 10,
					new Byte[] { });
				AsymmetricCipherKeyPair ecdhKeyPair = new AsymmetricCipherKeyPair(
					subKeyPair.Public, priv);
				PgpKeyPair masterKey = new PgpKeyPair(
					PublicKeyAlgorithmTag.ECDsa, masterPair, dateTime);
				PgpKeyPair subKey = new PgpKeyPair(
					PublicKeyAlgorithmTag.ECDH, ecdhKeyPair, dateTime);
				// EC secret keys are always protected with AES-256 and a SHA-1 checksum; the
				// protectionCypher argument is not used in this branch.
				keyRingGenerator = new PgpKeyRingGenerator(PgpSignature.PositiveCertification, masterKey, userId,
					SymmetricKeyAlgorithmTag.Aes256, password.ToCharArray(),
					true, hashedPackets, null, secureRandom);
				PgpSignatureSubpacketGenerator subKeySubpackets = new PgpSignatureSubpacketGenerator();
				subKeySubpackets.SetKeyFlags(isCritical: false, 12);
				keyRingGenerator.AddSubKey(subKey, subKeySubpackets.Generate(), null);
			}
			else
			{
				ThrowArgumentError(StringTable.WrongKeyAlgorithm2, keyAlgorithm, StringTable.Correct);
			}
			return keyRingGenerator;
		}

		/// <summary>
		/// Streams the whole source file into the destination, overwriting it if it exists, and
		/// disposes both streams even when the copy throws.
		/// </summary>
		private void CopyFile(FileInfo source, FileInfo destination)
		{
			using (Stream input = source.OpenRead())
			{
				using (Stream output = File.Create(destination.FullName))
				{
					PgpHelper.CopyStream(input, output);
				}
			}
		}

		/// <summary>
		/// Replaces the stored public ring with the same master key ID in the public bundle, in the
		/// matching secret ring, or in both, then saves. If neither bundle has the key ID it throws
		/// and leaves everything unchanged.
		/// </summary>
		internal void ReplacePublicKeyRing(PgpPublicKeyRing publicRing)
		{
			bool found = false;
			long keyId = publicRing.GetPublicKey().KeyId;
			var keyPairInformation = new KeyPairInformation(defaultComment);
			// The bundles return new instances on change, so each result is written back; remove
			// must come before add because the bundle rejects a ring whose key ID it already
			// holds.
			if (PublicKeyBundle.Contains(keyId))
			{
				found = true;
				this.PublicKeyBundle = PgpPublicKeyRingBundle.RemovePublicKeyRing(this.PublicKeyBundle, publicRing);
				this.PublicKeyBundle = PgpPublicKeyRingBundle.AddPublicKeyRing(this.PublicKeyBundle, publicRing);
				keyPairInformation.PublicRing = publicRing;
				// A new information entry replaces any earlier one for this key, starting from the
				// default comment.
				this.keyPairInfos[publicRing.GetPublicKey().KeyId] =keyPairInformation;
			}
			if (this.SecretKeyBundle.Contains(keyId))
			{
				found = true;
				PgpSecretKeyRing secretKeyRing = this.SecretKeyBundle.GetSecretKeyRing(keyId);
				// Keeps the secret keys and takes the public-key parts from the new ring, so the
				// secret ring carries the same signatures and user IDs.
				secretKeyRing = PgpSecretKeyRing.ReplacePublicKeys(secretKeyRing, publicRing);
				this.SecretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(this.SecretKeyBundle, secretKeyRing);
				this.SecretKeyBundle = PgpSecretKeyRingBundle.AddSecretKeyRing(this.SecretKeyBundle, secretKeyRing);
				keyPairInformation.PublicRing = publicRing;
				keyPairInformation.PrivateRing = secretKeyRing;
				// When both bundles hold the key, this overwrites the entry stored above with one
				// that has both rings.
				this.keyPairInfos[publicRing.GetPublicKey().KeyId] = keyPairInformation;
			}
			if (!found)
			{
				throw new PgpException(StringTable.WrongKeyId);
			}
			// Runs only after a successful change, because the not-found case throws first.
			SaveIfChanged(false);
		}

		/// <summary>
		/// Swaps in a new secret ring for an existing master key ID and refreshes the key
		/// information with the stored public ring, if any. If only the public bundle holds the
		/// key, nothing is replaced or stored and the save still runs.
		/// </summary>
		internal void UpdateSecretKeyRing(PgpSecretKeyRing secretRing)
		{
			bool found = false;
			long keyId = secretRing.GetPublicKey().KeyId;
			var keyPairInformation = new KeyPairInformation(defaultComment);
			keyPairInformation.AsciiCommentHeader = this.AsciiCommentHeader;
			if (this.PublicKeyBundle.Contains(keyId))
			{
				found = true;
				PgpPublicKeyRing publicKeyRing =  this.PublicKeyBundle.GetPublicKeyRing(keyId);
				keyPairInformation.PublicRing = publicKeyRing;
			}
			if (this.SecretKeyBundle.Contains(keyId))
			{
				found = true;
				this.SecretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(this.SecretKeyBundle, secretRing);
				this.SecretKeyBundle = PgpSecretKeyRingBundle.AddSecretKeyRing(this.SecretKeyBundle, secretRing);
				keyPairInformation.PrivateRing = secretRing;
				this.keyPairInfos[keyId] = keyPairInformation;
			}
			if (!found)
			{
				throw new PgpException(StringTable.WrongKeyId);
			}
			SaveIfChanged(false);
		}

		/// <summary>
		/// Maps a public-key tag to the algorithm family name. DSA and Diffie-Hellman are reported
		/// with the ElGamal name, and any other tag gives the unknown name instead of an error.
		/// </summary>
		internal static String GetAlgorithmName(PublicKeyAlgorithmTag algorithm)
		{
			switch (algorithm)
			{
				case PublicKeyAlgorithmTag.RsaGeneral:
				case PublicKeyAlgorithmTag.RsaEncrypt:
				case PublicKeyAlgorithmTag.RsaSign:
					return StringTable.RSA;
				case PublicKeyAlgorithmTag.ElGamalEncrypt:
				case PublicKeyAlgorithmTag.Dsa:
				case PublicKeyAlgorithmTag.ElGamalGeneral:
				case PublicKeyAlgorithmTag.DiffieHellman:
					return StringTable.ELGAMAL;
				case PublicKeyAlgorithmTag.ECDH:
				case PublicKeyAlgorithmTag.ECDsa:
					return StringTable.EC;
				default:
					return StringTable.Unknown;
			}
		}

		/// <summary>
		/// Same grouping as GetAlgorithmName, but returns the enum and throws for tags outside the
		/// three families.
		/// </summary>
		internal static KeyAlgorithm GetKeyAlgorithm(PublicKeyAlgorithmTag algorithm)
		{
			switch (algorithm)
			{
				case PublicKeyAlgorithmTag.RsaGeneral:
				case PublicKeyAlgorithmTag.RsaEncrypt:
				case PublicKeyAlgorithmTag.RsaSign:
					return KeyAlgorithm.RSA;
				case PublicKeyAlgorithmTag.ElGamalEncrypt:
				case PublicKeyAlgorithmTag.Dsa:
					return KeyAlgorithm.ELGAMAL;
				case PublicKeyAlgorithmTag.ECDH:
				case PublicKeyAlgorithmTag.ECDsa:
					return KeyAlgorithm.EC;
				case PublicKeyAlgorithmTag.ElGamalGeneral:
				case PublicKeyAlgorithmTag.DiffieHellman:
					return KeyAlgorithm.ELGAMAL;
				default:
					throw new ArgumentException(StringTable.NotFound + algorithm);
			}
		}

		/// <summary>
		/// Joins the enum names with commas and no spaces, for example {ZIP, ZLIB} gives
		/// "ZIP,ZLIB"; an empty array gives an empty string.
		/// </summary>
		internal static string JoinCompressionAlgorithms(CompressionAlgorithm[] algorithms)
		{
			StringBuilder stringBuilder = new StringBuilder();
			for (int i = 0; i < algorithms.Length; i++)
			{
				stringBuilder.Append(algorithms[i]);
				if (i < algorithms.Length - 1)
				{
					stringBuilder.Append(',');
				}
			}
			return stringBuilder.ToString();
		}

		internal static string JoinHashAlgorithms(HashAlgorithm[] algorithms)
		{
			StringBuilder stringBuilder = new StringBuilder();
			for (int i = 0; i < algorithms.Length; i++)
			{
				stringBuilder.Append(algorithms[i]);
				if (i < algorithms.Length - 1)
				{
					stringBuilder.Append(',');
				}
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Produces the same comma-separated shape that CreateKeyRingGenerator splits and trims.
		/// </summary>
		internal static string JoinCypherAlgorithms(CypherAlgorithm[] algorithms)
		{
			StringBuilder stringBuilder = new StringBuilder();
			for (int i = 0; i < algorithms.Length; i++)
			{
				stringBuilder.Append(algorithms[i]);
				if (i < algorithms.Length - 1)
				{
					stringBuilder.Append(',');
				}
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Adds without removing first, so the bundle rejects a ring whose key ID is already
		/// present; nothing is saved here.
		/// </summary>
		internal void StoreSecretKeyRing(PgpSecretKeyRing secretRing)
		{
			SecretKeyBundle = PgpSecretKeyRingBundle.AddSecretKeyRing(SecretKeyBundle, secretRing);
		}

		// Public keys management

		internal PgpPublicKeyRing FindPublicKeyRing(String userId)
		{
			ICollection collection = FindPublicKeyRings(userId);
			if (collection.Count == 0 && keyNotFoundHandler != null)
			{
				KeyNotFoundEventArgs keyNotFoundEventArgs = new KeyNotFoundEventArgs(true);
				// Text that looks like a hex key ID is passed to the handler as a key value,
				// anything else as a user ID.
				if (keyIdHexPattern.IsMatch(userId))
				{
					keyNotFoundEventArgs.hexKeyValue = userId;
				}
				else
				{
					keyNotFoundEventArgs.userIdValue = userId;
				}
				keyNotFoundHandler(this, keyNotFoundEventArgs);
				collection = FindPublicKeyRings(userId);
			}
			if (collection.Count >= 1)
			{
				IEnumerator enumerator = collection.GetEnumerator();
				enumerator.MoveNext();
				return (PgpPublicKeyRing)enumerator.Current;
			}
			throw new WrongPublicKeyException(StringTable.WrongID + userId);
		}

		/// <summary>
		/// Only asks the handler to supply a missing private key; it neither throws nor checks
		/// whether the key arrived.
		/// </summary>
		internal void RequirePrivateKey(long keyId)
		{
			if (ContainsPrivateKey(keyId))
			{
				return;
			}
			if (keyNotFoundHandler != null)
			{
				KeyNotFoundEventArgs keyNotFoundEventArgs = new KeyNotFoundEventArgs(false);
				keyNotFoundEventArgs.KeyId = keyId;
				keyNotFoundHandler(this, keyNotFoundEventArgs);
			}
		}

		/// <summary>
		/// The key ID may belong to the master key or a subkey; the lookup is retried once through
		/// the handler and throws if still missing.
		/// </summary>
		internal PgpPublicKeyRing GetPublicKeyRingById(long keyId)
		{
			PgpPublicKeyRing pgpPublicKeyRing = GetPublicKeyRingByKeyId(keyId);
			if (pgpPublicKeyRing == null && keyNotFoundHandler != null)
			{
				KeyNotFoundEventArgs keyNotFoundEventArgs = new KeyNotFoundEventArgs(true);
				keyNotFoundEventArgs.KeyId = keyId;
				keyNotFoundHandler(this, keyNotFoundEventArgs);
				pgpPublicKeyRing = GetPublicKeyRingByKeyId(keyId);
			}
			if (pgpPublicKeyRing == null)
			{
				throw new WrongPublicKeyException(StringTable.WrongID2 + keyId);
			}
			return pgpPublicKeyRing;
		}

		/// <summary>
		/// Collects public rings whose user IDs match under the store's partial and case settings,
		/// and adds public views of matching secret rings not already found by master key ID. Only
		/// when nothing matched and the text looks like a hex key ID does it fall back to a key-ID
		/// lookup. Read and parse failures become InvalidOperationException.
		/// </summary>
		internal ICollection FindPublicKeyRings(String userId)
		{
			try
			{
				IList rings = PgpHelper.CreateArrayList();
				IList publicRingKeyIds = PgpHelper.CreateArrayList();
				IEnumerator enumerator = PublicKeyBundle.GetKeyRings(userId, matchPartial, !this.caseSensitive).GetEnumerator();
				PgpPublicKeyRing pgpPublicKeyRing;
				while (enumerator.MoveNext())
				{
					pgpPublicKeyRing = (PgpPublicKeyRing)enumerator.Current;
					publicRingKeyIds.Add(pgpPublicKeyRing.GetPublicKey().KeyId);
					rings.Add(pgpPublicKeyRing);
				}
				IEnumerator enumerator2 = SecretKeyBundle.GetKeyRings(userId, matchPartial, !this.caseSensitive).GetEnumerator();
				while (enumerator2.MoveNext())
				{
					PgpSecretKeyRing pgpSecretKeyRing = (PgpSecretKeyRing)enumerator2.Current;
					if (!publicRingKeyIds.Contains(pgpSecretKeyRing.GetPublicKey().KeyId))
					{
						// A public ring is rebuilt by concatenating the encoded public key of each
						// secret key in the ring, master first as stored, and parsing the bytes.
						MemoryStream memoryStream = new MemoryStream();
						IEnumerator enumerator3 = pgpSecretKeyRing.GetSecretKeys().GetEnumerator();
						while (enumerator3.MoveNext())
						{
							PgpSecretKey pgpSecretKey = (PgpSecretKey)enumerator3.Current;
							memoryStream.Write(pgpSecretKey.PublicKey.GetEncoded(), 0, pgpSecretKey.PublicKey.GetEncoded().Length);
						}
						rings.Add(new PgpPublicKeyRing(memoryStream.ToArray()));
					}
				}
				if (rings.Count == 0 && keyIdHexPattern.IsMatch(userId))
				{
					// The hex text is normalised before it is converted to a numeric key ID.
					string hexId = NormalizeHexId(userId);
					PgpPublicKeyRing keyIdRing = GetPublicKeyRingByKeyId(GetKeyIdForKeyIdHex(hexId));
					if (keyIdRing != null)
					{
						rings.Add(keyIdRing);
					}
				}
				return rings;
			}
			catch (IOException ex)
			{
				throw new InvalidOperationException(StringTable.Unsuccessful + ex);
			}
			catch (PgpException ex2)
			{
				throw new InvalidOperationException(StringTable.Unsuccessful2 + ex2);
			}
		}

		/// <summary>
		/// Returns the ring holding the given key ID, master or subkey, from the public bundle
		/// first. Failing that it rebuilds a public ring from the matching secret ring. It returns
		/// null when neither bundle has the key.
		/// </summary>
		internal PgpPublicKeyRing GetPublicKeyRingByKeyId(long keyId)
		{
			try
			{
				if (PublicKeyBundle.GetPublicKey(keyId) != null)
				{
					return PublicKeyBundle.GetPublicKeyRing(keyId);
				}
				if (SecretKeyBundle.GetSecretKey(keyId) != null)
				{
					MemoryStream memoryStream = new MemoryStream();
					IEnumerator enumerator = SecretKeyBundle.GetSecretKeyRing(keyId).GetSecretKeys().GetEnumerator();
					while (enumerator.MoveNext())
					{
						PgpSecretKey pgpSecretKey = (PgpSecretKey)enumerator.Current;
						memoryStream.Write(pgpSecretKey.PublicKey.GetEncoded(), 0, pgpSecretKey.PublicKey.GetEncoded().Length);
					}
					return new PgpPublicKeyRing(memoryStream.ToArray());
				}
				return null;
			}
			catch (IOException ex)
			{
				throw new InvalidOperationException(StringTable.Unsuccessful + ex);
			}
			catch (PgpException ex2)
			{
				throw new InvalidOperationException(StringTable.Unsuccessful2 + ex2);
			}
		}

		/// <summary>
		/// Returns the binary (not armored) encoding of the first secret ring found for the user
		/// ID, with the same handler retry and exception as FindSecretKeyRing.
		/// </summary>
		public byte[] GetSecretKeysWithUserId(String userId)
		{
			PgpSecretKeyRing privateKeyWithUserId = FindSecretKeyRing(userId);
			return privateKeyWithUserId.GetEncoded();
		}

		// Private key management

		internal PgpSecretKeyRing FindSecretKeyRing(String userId)
		{
			ICollection collection = FindSecretKeyRings(userId);
			if (collection.Count == 0 && keyNotFoundHandler != null)
			{
				KeyNotFoundEventArgs keyNotFoundEventArgs = new KeyNotFoundEventArgs(false);
				if (keyIdHexPattern.IsMatch(userId))
				{
					keyNotFoundEventArgs.hexKeyValue = userId;
				}
				else
				{
					keyNotFoundEventArgs.userIdValue = userId;
				}
				keyNotFoundHandler(this, keyNotFoundEventArgs);
				collection = FindSecretKeyRings(userId);
			}
			if (collection.Count >= 1)
			{
				IEnumerator enumerator = collection.GetEnumerator();
				enumerator.MoveNext();
				return (PgpSecretKeyRing)enumerator.Current;
			}
			throw new WrongPrivateKeyException(StringTable.WrongID3 + userId);
		}

		public byte[] GetSecretKeyWithKeyId(long keyId)
		{
			PgpSecretKeyRing privateKeyWithKeyId = GetSecretKeyRingById(keyId);
			return privateKeyWithKeyId.GetEncoded();
		}

		/// <summary>
		/// A null from the key-ID lookup raises the handler once and repeats the lookup; a second
		/// null throws.
		/// </summary>
		internal PgpSecretKeyRing GetSecretKeyRingById(long keyId)
		{
			PgpSecretKeyRing pgpSecretKeyRing = FindSecretKeyRing(keyId);
			if (pgpSecretKeyRing == null && keyNotFoundHandler != null)
			{
				KeyNotFoundEventArgs keyNotFoundEventArgs = new KeyNotFoundEventArgs(false);
				keyNotFoundEventArgs.KeyId = keyId;
				keyNotFoundHandler(this, keyNotFoundEventArgs);
				pgpSecretKeyRing = FindSecretKeyRing(keyId);
			}
			if (pgpSecretKeyRing == null)
			{
				throw new WrongPrivateKeyException(StringTable.WrongID4 + keyId);
			}
			return pgpSecretKeyRing;
		}

		/// <summary>
		/// Searches only the secret bundle by user ID, falling back to a hex key-ID lookup when
		/// nothing matched; unlike the public search it does not wrap exceptions.
		/// </summary>
		private ICollection FindSecretKeyRings(String userId)
		{
			IList list = PgpHelper.CreateArrayList();
			IEnumerator enumerator = SecretKeyBundle.GetKeyRings(userId, matchPartial, !this.caseSensitive).GetEnumerator();
			while (enumerator.MoveNext())
			{
				PgpSecretKeyRing pgpSecretKeyRing = (PgpSecretKeyRing)enumerator.Current;
				list.Add(pgpSecretKeyRing);
			}
			if (list.Count == 0 && keyIdHexPattern.IsMatch(userId))
			{
				string hexId = NormalizeHexId(userId);
				PgpSecretKeyRing pgpSecretKeyRing2 = FindSecretKeyRing(GetKeyIdForKeyIdHex(hexId));
				if (pgpSecretKeyRing2 != null)
				{
					list.Add(pgpSecretKeyRing2);
				}
			}
			return list;
		}
	}
}
