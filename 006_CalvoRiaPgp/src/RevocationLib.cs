using System;
using System.IO;
using System.Collections;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg.Sig;

using CalvoRia.Pgp.Exceptions;
using CalvoRia.BC;

namespace CalvoRia.Pgp
{
	/// <summary>
	/// This class represents a key-revocation Library in terms of PGP.
	/// </summary>
	public class RevocationLib
	{
		/// <summary>
		/// Specifies the revocation reason code.
		/// </summary>
		public enum RevocationReasonCode : int 
		{
			/// <summary>
			/// No revocation reason is specified.
			/// </summary>
			Null = -1,
			/// <summary>
			/// No reason specified
			/// </summary>
			NoReason		 = 0x00,
			/// <summary>
			/// Key is superseded
			/// </summary>
			KeySuperseded    = 0x01,
			/// <summary>
			/// Key material has been compromised
			/// </summary>
			KeyCompromised   = 0x02,
			/// <summary>
			/// Key is retired and no longer used
			/// </summary>
			KeyNoLongerUsed  = 0x03,
			/// <summary>
			/// User ID information is no longer valid
			/// </summary>
			UserNoLongerUsed = 0x20
		} // RevocationReasonCode


		private string asciiVersionHeader;
		private string asciiCommentHeader;


		public const byte REASON_NO_REASON       = 0x00;
		public const byte REASON_KEY_SUPERSEDED  = 0x01;
		public const byte REASON_KEY_COMPROMISED = 0x02;
		public const byte REASON_KEY_NO_LONGER_USED = 0x03;
		public const byte REASON_USER_NO_LONGER_USED = 0x20;


		/// <summary>
		/// Converts a revocation reason code to a <see cref="RevocationReasonTag"/> enumeration value.
		/// </summary>
		private RevocationReasonTag reasonToTag( byte reason ) 
		{
			// An unknown reason byte is silently mapped to NoReason, so any byte value produces a
			// valid subpacket.
			switch (reason) 
			{
				case REASON_NO_REASON:
					return RevocationReasonTag.NoReason;
				case REASON_KEY_SUPERSEDED:
					return RevocationReasonTag.KeySuperseded;
				case REASON_KEY_COMPROMISED:
					return RevocationReasonTag.KeyCompromised;
				case REASON_KEY_NO_LONGER_USED:
					return RevocationReasonTag.KeyRetired;
				case REASON_USER_NO_LONGER_USED:
					return RevocationReasonTag.UserNoLongerValid;
				default:
					return RevocationReasonTag.NoReason;
			}
		}


		/// <summary>
		/// Initializes a new instance of the RevocationLib class.
		/// </summary>
		public RevocationLib()
		{
			new ArmoredOutputStream(new MemoryStream());
			// The default Version header is the library's static version string.
			asciiVersionHeader =  ArmoredOutputStream.version;
		}


		/// <summary>
		/// Gets or sets asciiVersionHeader to a custom value.
		/// </summary>
		public string AsciiVersionHeader
		{
			get 
			{
				// The getter adds the "Version: " prefix, but the field and the armor header hold
				// only the raw value. Assigning a read value back therefore doubles the prefix.
				return "Version: " + asciiVersionHeader; 
			}
			set
			{
				asciiVersionHeader = value;
			}
		}


		/// <summary>
		/// Gets or sets the AsciiCommentHeader to a custom value. 
		/// If not specified (default) ASCII armored objects will not contain the "Comment" header".
		/// </summary>
		public string  AsciiCommentHeader 
		{
			get 
			{
				// The getter adds the "Comment: " prefix even when no comment is set. The raw
				// field, not this property, decides whether a header is written.
				return "Comment: " + asciiCommentHeader; 
			}
			set
			{
				asciiCommentHeader = value;
			}
		}


//-------------- Revocation certificates ------------

		/// <summary>
		/// Creates a revocation certificate.
		/// </summary>
		/// <param name="privateKeyFile">File path to private key.</param>
		/// <param name="privateKeyPassword">Private key password.</param>
		/// <param name="reason">The reason of key revocation.</param>
		/// <param name="description">Optional description of the revocation.</param>
		/// <returns>The contents of the created revocation certifiacte.</returns>
		public string CreateRevocationCertificateText( string privateKeyFile, string privateKeyPassword, byte reason, string description ) 
		{
			PgpSecretKeyRing certKey = LoadSecretKeyRingFromFile(privateKeyFile);
			return CreateRevocationCertificateHelper(certKey, privateKeyPassword, reason, description);
		}


		/// <summary>
		/// Creates a revocation certificate.
		/// </summary>
		/// <param name="keyStore">The KeyStore containing the private key.</param>
		/// <param name="keyId">The KeyId of the private key in the KeyStore.</param>
		/// <param name="privateKeyPassword">Private key password.</param>
		/// <param name="reason">The reason of key revocation.</param>
		/// <param name="description">Optional description of the revocation.</param>
		/// <returns>The contents of the created revocation certifiacte.</returns>
		public string CreateRevocationCertificateText( KeyStore keyStore, long keyId, string privateKeyPassword, byte reason, string description ) 
		{
			PgpSecretKeyRing certKey = keyStore.FindSecretKeyRing(keyId);
			return CreateRevocationCertificateHelper(certKey, privateKeyPassword, reason, description);
		}


		/// <summary>
		/// Creates a revocation certificate.
		/// </summary>
		/// <param name="keyStore">The KeyStore containing the private key.</param>
		/// <param name="userId">A valid userId bound to the private key in the KeyStore.</param>
		/// <param name="privateKeyPassword">Private key password.</param>
		/// <param name="reason">The reason of key revocation.</param>
		/// <param name="description">Optional description of the revocation.</param>
		/// <returns>The contents of the created revocation certifiacte.</returns>
		public string CreateRevocationCertificateText( KeyStore keyStore, string userId, string privateKeyPassword, byte reason, string description ) 
		{
			PgpSecretKeyRing certKey = keyStore.FindSecretKeyRing(userId);
			return CreateRevocationCertificateHelper(certKey, privateKeyPassword, reason, description);
		}


		/// <summary>
		/// Creates a revocation certificate and saves it to a file.
		/// </summary>
		/// <param name="privateKeyFile">File path to private key.</param>
		/// <param name="privateKeyPassword">Private key password.</param>
		/// <param name="reason">The reason of key revocation.</param>
		/// <param name="description">Optional description of the revocation.</param>
		/// <param name="outputFileName">The name of the output file containing the generated revocation certifiacte.</param>
		public void CreateRevocationCertificateInFile( string privateKeyFile, string privateKeyPassword, byte reason, string description, string outputFileName) 
		{
			string revText = CreateRevocationCertificateText(privateKeyFile, privateKeyPassword, reason, description);
			using (Stream s = File.Create(outputFileName)) 
			{
				byte[] buf = BaseLib.AsciiGetBytes(revText);
				s.Write(buf, 0, buf.Length);
			}
		}


		/// <summary>
		/// Creates a revocation certificate and saves it to a file.
		/// </summary>
		/// <param name="keyStore">The KeyStore containing the private key.</param>
		/// <param name="keyId">The KeyId of the private key in the KeyStore.</param>
		/// <param name="privateKeyPassword">Private key password.</param>
		/// <param name="reason">The reason of key revocation.</param>
		/// <param name="description">Optional description of the revocation.</param>
		/// <param name="outputFileName">The name of the output file containing the generated revocation certifiacte.</param>
		public void CreateRevocationCertificateInFile( KeyStore keyStore, long keyId, string privateKeyPassword, byte reason, string description, string outputFileName) 
		{
			string revText = CreateRevocationCertificateText(keyStore, keyId, privateKeyPassword, reason, description);
			using (Stream s = File.Create(outputFileName)) 
			{
				byte[] buf = BaseLib.AsciiGetBytes(revText);
				s.Write(buf, 0, buf.Length);
			}
		}


		/// <summary>
		/// Creates a revocation certificate and saves it to a file.
		/// </summary>
		/// <param name="keyStore">The KeyStore containing the private key.</param>
		/// <param name="userId">A valid userId bound to the private key in the KeyStore.</param>
		/// <param name="privateKeyPassword">Private key password.</param>
		/// <param name="reason">The reason of key revocation.</param>
		/// <param name="description">Optional description of the revocation.</param>
		/// <param name="outputFileName">The name of the output file containing the generated revocation certifiacte.</param>
		public void CreateRevocationCertificateInFile( KeyStore keyStore, string userId, string privateKeyPassword, byte reason, string description, string outputFileName) 
		{
			string revText = CreateRevocationCertificateText(keyStore, userId, privateKeyPassword, reason, description);
			using (Stream s = File.Create(outputFileName)) 
			{
				byte[] buf = BaseLib.AsciiGetBytes(revText);
				s.Write(buf, 0, buf.Length);
			}
		}


		/// <summary>
		/// Revokes a key using a revocation certificate. The revocation certificate should have been retrieved from secure storage and
		/// used in strict accordance with security policy.
		/// </summary>
		/// <param name="publicKeyFileName">The file name of the key to be revoked.</param>
		/// <param name="certificateText">The revocation certificate.</param>
		/// <returns>Key information for the revoked key.</returns>
		public KeyPairInformation RevokeKeyWithRevocationCertificateText( string publicKeyFileName, string certificateText ) 
		{
			PgpPublicKeyRing pubKeyRing = LoadPublicKeyRingFromFile(publicKeyFileName);
			// The armor state is read before the file is rewritten, so the export writes the key
			// back in its original form.
			bool isInputKeyArmored = this.IsAsciiArmored(publicKeyFileName);
			using (Stream certificateStream = new MemoryStream(BaseLib.AsciiGetBytes(certificateText)))
				pubKeyRing = RevokeKeyWithRevocationCertificateHelper(pubKeyRing, certificateStream);
			
			// The revoked ring overwrites the input key file in place, using the current header
			// values.
			KeyStore.ExportPublicKeyRing(pubKeyRing, publicKeyFileName, isInputKeyArmored, asciiVersionHeader, asciiCommentHeader);
			return new KeyPairInformation(pubKeyRing);
		}


		/// <summary>
		/// Revokes a key using a revocation certificate. The revocation certificate should have been retrieved from secure storage and
		/// used in strict accordance with security policy.
		/// </summary>
		/// <param name="keyStore">The KeyStore containing the public key that will be revoked..</param>
		/// <param name="certificateText">The revocation certificate.</param>
		/// <returns>Key information for the revoked key.</returns>
		public KeyPairInformation RevokeKeyWithRevocationCertificateText( KeyStore keyStore, string certificateText ) 
		{
			PgpPublicKeyRing pubKeyRing = null;
			using (Stream certificateStream = new MemoryStream(BaseLib.AsciiGetBytes(certificateText)))
				pubKeyRing = RevokeKeyWithRevocationCertificateHelper(keyStore, certificateStream);
			
			// The store entry is replaced by master key id with the ring that now carries the
			// certificate.
			keyStore.ReplacePublicKeyRing( pubKeyRing );
			// Information is read back from the store after replacement, so it reflects the
			// revoked ring.
			return keyStore.GetKey(pubKeyRing.GetPublicKey().KeyId);
		}


		/// <summary>
		/// Revokes a key using a revocation certificate that was previously saved to a file. The revocation certificate should have been retrieved from secure storage and
		/// used in strict accordance with security policy.
		/// </summary>
		/// <param name="publicKeyFileName">The file name of the key to be revoked.</param>
		/// <param name="certificateFileName">The filename of the revocation certificate.</param>
		/// <returns>Key information for the revoked key.</returns>
		public KeyPairInformation RevokeKeyWithRevocationCertificateFile( string publicKeyFileName, string certificateFileName ) 
		{
			PgpPublicKeyRing pubKeyRing = LoadPublicKeyRingFromFile(publicKeyFileName);
			bool isInputKeyArmored = this.IsAsciiArmored(publicKeyFileName);

			// The certificate file may be armored or binary, because the helper wraps it in a
			// decoder stream.
			using (Stream certificateStream = File.OpenRead( certificateFileName ))
				pubKeyRing = RevokeKeyWithRevocationCertificateHelper(pubKeyRing, certificateStream);
			
			// The revoked ring overwrites the public key file in the same format it was read in.
			KeyStore.ExportPublicKeyRing(pubKeyRing, publicKeyFileName, isInputKeyArmored, asciiVersionHeader, asciiCommentHeader);
			return new KeyPairInformation(pubKeyRing);
		}
	

		/// <summary>
		/// Revokes a key using a revocation certificate. The revocation certificate should have been retrieved from secure storage and
		/// used in strict accordance with security policy.
		/// </summary>
		/// <param name="keyStore">The KeyStore containing the public key that will be revoked..</param>
		/// <param name="certificateFileName">The filename of the revocation certificate.</param>
		/// <returns>Key information for the revoked key.</returns>
		public KeyPairInformation RevokeKeyWithRevocationCertificateFile( KeyStore keyStore, string certificateFileName ) 
		{
			PgpPublicKeyRing pubKeyRing = null;

			using (Stream certificateStream = File.OpenRead( certificateFileName ))
				pubKeyRing = RevokeKeyWithRevocationCertificateHelper(keyStore, certificateStream);
			
			keyStore.ReplacePublicKeyRing(pubKeyRing);
			return keyStore.GetKey(pubKeyRing.GetPublicKey().KeyId);
		}


		/// <summary>
		/// Revokes a key using a private key (identified by a KeyStore and a KeyId).
		/// The user can specify a reason for the revocation (optional).
		/// </summary>
		/// <param name="keyStore">The KeyStore containing both the public key for revocation and the private key of the party generating the revocation.</param>
		/// <param name="keyId">The KeyId of the public key that will be revoked.</param>
		/// <param name="privateKeyPassword">The password to the private key described by secreKeyId. If privateKeyPassword is a null reference then no passphrase will be used. Otherwise privateKeyPassword must not be empty.</param>
		/// <param name="reason">The revocation reason code.</param>
		/// <param name="description">Optional human-readable description of the revocation reason.</param>
		/// <returns>Information about the revoked key.</returns>
		public KeyPairInformation RevokeKey( KeyStore keyStore, long keyId, string privateKeyPassword, byte reason, string description ) 
		{
			// The public and secret rings are both looked up by the same key id. A subkey id
			// revokes that subkey, signed by the first secret key of its ring.
			PgpPublicKeyRing pubRing = keyStore.FindPublicKeyRing(keyId);
			PgpSecretKeyRing secRing = keyStore.FindSecretKeyRing(keyId);

			// GetPublicKey(keyId) selects the exact key to revoke, which may be a subkey.
			pubRing = RevokeKeyHelper(pubRing, pubRing.GetPublicKey(keyId), secRing, privateKeyPassword, reason, description);
			
			keyStore.ReplacePublicKeyRing( pubRing );
			return keyStore.GetKey(pubRing.GetPublicKey().KeyId);
		}


		/// <summary>
		/// Revokes a key using a private key (identified by a KeyStore and a UserId).
		/// The user can specify a reason for the revocation (optional).
		/// </summary>
		/// <param name="keyStore">The KeyStore containing both the public key for revocation and the private key of the party generating the revocation.</param>
		/// <param name="userId">The userId of the public key that will be revoked.</param>
		/// <param name="privateKeyPassword">The password to the private key described by secreKeyId. If privateKeyPassword is a null reference then no passphrase will be used. Otherwise privateKeyPassword must not be empty.</param>
		/// <param name="reason">The revocation reason code.</param>
		/// <param name="description">Optional human-readable description of the revocation reason.</param>
		/// <returns>Information about the revoked key.</returns>
		public KeyPairInformation RevokeKey( KeyStore keyStore, string userId, string privateKeyPassword, byte reason, string description ) 
		{
			PgpPublicKeyRing pubRing = keyStore.FindPublicKeyRing(userId);
			PgpSecretKeyRing secRing = keyStore.FindSecretKeyRing(userId);

			// Looking up by user id always revokes the ring's master key.
			pubRing = RevokeKeyHelper(pubRing, pubRing.GetPublicKey(), secRing, privateKeyPassword, reason, description);
			
			keyStore.ReplacePublicKeyRing( pubRing );
			return keyStore.GetKey(pubRing.GetPublicKey().KeyId);
		}


		/// <summary>
		/// Revokes a key using a private key (loaded from file).
		/// The user can specify a reason for the revocation (optional).
		/// </summary>
		/// <param name="publicKeyFileName">The file name of the key to be revoked.</param>
		/// <param name="privateKeyPassword">The password to the private key described by secreKeyId. If privateKeyPassword is a null reference then no passphrase will be used. Otherwise privateKeyPassword must not be empty.</param>
		/// <param name="privateKeyFileName">A file containing the private key.</param>
		/// <param name="reason">The revocation reason code.</param>
		/// <param name="description">Optional human-readable description of the revocation reason.</param>
		/// <returns>Information about the revoked key.</returns>
		public KeyPairInformation RevokeKey( string publicKeyFileName, string privateKeyFileName, string privateKeyPassword, byte reason, string description ) 
		{
			PgpPublicKeyRing pubRing = LoadPublicKeyRingFromFile(publicKeyFileName);
			PgpSecretKeyRing secRing = LoadSecretKeyRingFromFile(privateKeyFileName);
			bool			 isInputKeyArmored = this.IsAsciiArmored(publicKeyFileName);

			// Only the master key of the first ring in the file is revoked.
			pubRing = RevokeKeyHelper(pubRing, pubRing.GetPublicKey(), secRing, privateKeyPassword, reason, description);
			
			KeyStore.ExportPublicKeyRing(pubRing, publicKeyFileName, isInputKeyArmored, asciiVersionHeader, asciiCommentHeader);
			// Both rings are reported, because the secret ring was loaded here.
			return new KeyPairInformation(pubRing, secRing);
		}


//--------------- revocation signatures

		/// <summary>
		/// Revokes UserID associated with a public key.
		/// User can specify a reason for the revocation (optional)
		/// </summary>
		/// <param name="publicKeyFileName">The file name of the public key whose UserID signature is to be revoked. </param>
		/// <param name="privateKeyFileName">A file containing the private key to revoke the signature with. </param>
		/// <param name="privateKeyPassword">The password to the private key described by privateKeyFileName. If privateKeyPassword is a null reference then no passphrase will be used. Otherwise privateKeyPassword must not be empty.</param>
		/// <param name="userId">The userId whose signature is to be revoked.</param>
		/// <param name="reason">The revocation reason code.</param>
		/// <param name="description">Optional human-readable description of the revocation reason.</param>
		/// <returns>Information about the revoked key.</returns>
		public KeyPairInformation RevokeUserIdSignature( string publicKeyFileName, string privateKeyFileName, string privateKeyPassword, string userId, byte reason, string description )
		{
			PgpPublicKeyRing pubRing = LoadPublicKeyRingFromFile(publicKeyFileName);
			PgpSecretKeyRing secRing = LoadSecretKeyRingFromFile(privateKeyFileName);
			bool			 isInputKeyArmored = this.IsAsciiArmored(publicKeyFileName);

			// The user id must be bound to the first key in the public file.
			pubRing = RevokeUserIdHelper(pubRing, secRing, privateKeyPassword, userId, reason, description );
			
			KeyStore.ExportPublicKeyRing(pubRing, publicKeyFileName, isInputKeyArmored, asciiVersionHeader, asciiCommentHeader);
			return new KeyPairInformation(pubRing, secRing);
		}


		/// <summary>
		/// Revokes UserID associated with a public key.
		/// User can specify a reason for the revocation (optional)
		/// </summary>
		/// <param name="keyStore">The KeyStore containing both the public key for revocation and the private key of the party generating the revocation.</param>
		/// <param name="keyId">The KeyId of the public key whose UserID signature is to be revoked. </param>
		/// <param name="userId">The userId whose signature is to be revoked.</param>
		/// <param name="privateKeyPassword">The password to the private key described within the KeyStore If privateKeyPassword is a null reference then no passphrase will be used. Otherwise privateKeyPassword must not be empty.</param>
		/// <param name="reason">The revocation reason code.</param>
		/// <param name="description">Optional human-readable description of the revocation reason.</param>
		/// <returns>Information about the revoked key.</returns>
		public KeyPairInformation RevokeUserIdSignature( KeyStore keyStore, long keyId, string userId, string privateKeyPassword, byte reason, string description )
		{
			PgpPublicKeyRing pubRing = keyStore.FindPublicKeyRing(keyId);
			PgpSecretKeyRing secRing = keyStore.FindSecretKeyRing(keyId);

			// The user id revocation is signed with the first secret key of the ring found by
			// keyId.
			pubRing = RevokeUserIdHelper(pubRing, secRing, privateKeyPassword, userId, reason, description );
			
			keyStore.ReplacePublicKeyRing( pubRing );
			return keyStore.GetKey(pubRing.GetPublicKey().KeyId);
		}


		/// <summary>
		/// Revokes UserID associated with a public key.
		/// User can specify a reason for the revocation (optional)
		/// </summary>
		/// <param name="keyStore">The KeyStore containing both the public key for revocation and the private key of the party generating the revocation.</param>
		/// <param name="userId">The userId of the public key whose UserID signature is to be revoked. </param>
		/// <param name="privateKeyPassword">The password to the private key described by secreKeyId. If privateKeyPassword is a null reference then no passphrase will be used. Otherwise privateKeyPassword must not be empty.</param>
		/// <param name="reason">The revocation reason code.</param>
		/// <param name="description">Optional human-readable description of the revocation reason.</param>
		/// <returns>Information about the revoked key.</returns>
		public KeyPairInformation RevokeUserIdSignature( KeyStore keyStore, string userId, string privateKeyPassword, byte reason, string description )
		{
			PgpPublicKeyRing pubRing = keyStore.FindPublicKeyRing(userId);
			PgpSecretKeyRing secRing = keyStore.FindSecretKeyRing(userId);

			pubRing = RevokeUserIdHelper(pubRing, secRing, privateKeyPassword, userId, reason, description );
			
			keyStore.ReplacePublicKeyRing( pubRing );
			return keyStore.GetKey(pubRing.GetPublicKey().KeyId);
		}



//--------------- revocation of keys using a designated revoker signature



		/// <summary>
		/// Revokes a key by a designated revoker.
		/// </summary>
		/// <param name="publicKeyFileName">The file name of the key to be revoked.</param>
		/// <param name="revokerPrivateKeyFileName">The file name containing the revoker's private key.</param>
		/// <param name="revokerPassword">The password to the revokers private key.</param>
		/// <param name="reason">The revocation reason code.</param>
		/// <param name="description">Optional human-readable description of the revocation reason.</param>
		/// <returns>Information about the revoked key.</returns>
		public KeyPairInformation RevokeKeyWithDesignatedRevoker( string publicKeyFileName, string revokerPrivateKeyFileName, string revokerPassword, byte reason, string description ) 
		{
			PgpPublicKeyRing pubRing = LoadPublicKeyRingFromFile(publicKeyFileName);
			bool			 isInputKeyArmored = this.IsAsciiArmored(publicKeyFileName);

			PgpSecretKeyRing revKey = LoadSecretKeyRingFromFile(revokerPrivateKeyFileName);
			// The helper throws before signing if the target lacks a matching designated revoker
			// entry.
			pubRing = RevokeWithDisignatedRevokerHelper(pubRing, revKey, revokerPassword, reason, description);
			
			KeyStore.ExportPublicKeyRing(pubRing, publicKeyFileName, isInputKeyArmored, asciiVersionHeader, asciiCommentHeader);
			// Only public information is returned, since the revoker's secret ring is not part of
			// the target.
			return new KeyPairInformation(pubRing);
		}


		/// <summary>
		/// Revokes a key by a designated revoker.
		/// </summary>
		/// <param name="keyStore">The KeyStore containing both the public key and private key of the revoker.</param>
		/// <param name="keyId">The KeyId of the public key to be revoked.</param>
		/// <param name="revokerKeyId">The KeyId of the revoker's public key and private key in the keyStore</param>
		/// <param name="revokerPassword">The password to the revokers private key.</param>
		/// <param name="reason">The revocation reason code.</param>
		/// <param name="description">Optional human-readable description of the revocation reason.</param>
		/// <returns>Information about the revoked key.</returns>
		public KeyPairInformation RevokeKeyWithDesignatedRevoker( KeyStore keyStore, long keyId, long revokerKeyId, string revokerPassword, byte reason, string description ) 
		{
			PgpPublicKeyRing pubRing = keyStore.FindPublicKeyRing( keyId );
			PgpSecretKeyRing revKey = keyStore.FindSecretKeyRing(revokerKeyId);
			// The target ring and the revoker's secret ring may be different entries in the same
			// store.
			pubRing = RevokeWithDisignatedRevokerHelper(pubRing, revKey, revokerPassword, reason, description);
			
			keyStore.ReplacePublicKeyRing( pubRing );
			return keyStore.GetKey(pubRing.GetPublicKey().KeyId);
		}


		/// <summary>
		/// Revokes a key by a designated revoker.
		/// </summary>
		/// <param name="keyStore">The KeyStore containing both the public key and private key of the revoker.</param>
		/// <param name="userId">The userId of the public key to be revoked.</param>
		/// <param name="revokerUserId">The userId of the revoker's public key and private key in the keyStore</param>
		/// <param name="revokerPassword">The password to the revokers private key.</param>
		/// <param name="reason">The revocation reason code.</param>
		/// <param name="description">Optional human-readable description of the revocation reason.</param>
		/// <returns>Information about the revoked key.</returns>
		public KeyPairInformation RevokeKeyWithDesignatedRevoker( KeyStore keyStore, string userId, string revokerUserId, string revokerPassword, byte reason, string description ) 
		{
			PgpPublicKeyRing pubRing = keyStore.FindPublicKeyRing( userId );
			PgpSecretKeyRing revKey = keyStore.FindSecretKeyRing(revokerUserId);		
			pubRing = RevokeWithDisignatedRevokerHelper(pubRing, revKey, revokerPassword, reason, description);
			
			keyStore.ReplacePublicKeyRing( pubRing );
			return keyStore.GetKey(pubRing.GetPublicKey().KeyId);
		}





//-------- designated revocation

		/// <summary>
		/// Checks if specified key is designated revoker to another key. A designated revoker is
		/// a public key stored in the public key ring (PgpPublicKeyRing). Putting a public key into another's
		/// key ring, does not make the first a designated revoker. The first public key should have a revocation
		/// subpacket with its Fingerprint in the second. 
		/// </summary>
		/// <param name="keyStore">The KeyStore containing both keys.</param>
		/// <param name="userId">The public key to be revoked.</param>
		/// <param name="revokerUserId">User ID of the designated revoker (public key)</param>
		/// <returns>True if the key is a designated revoker, false otherwise.</returns>
		public bool IsDesignatedRevoker( KeyStore keyStore, string userId, string revokerUserId ) 
		{
			// The check is delegated to the stored key information for the target, given the
			// revoker's key information.
			return keyStore.GetKey(userId).IsDesignatedRevoker(keyStore.GetKey(revokerUserId));
		}





		/// <summary>
		/// Assigns designated revoker to a key. A designated revoker is
		/// a public key stored in the public key ring (PgpPublicKeyRing). Putting a public key into another's
		/// key ring, does not make the first a designated revoker. The first public key should have a revocation
		/// subpacket with its Fingerprint in the second.
		/// To remove the assignment use the RemoveDesignatedRevoker method. 
		/// </summary>
		/// <param name="publicKeyFileName">The file name of the key, designated revoker will be assigned to.</param>
		/// <param name="privateKeyFileName">The file name of a private key, used to sign the certification packet.</param>
		/// <param name="privateKeyPassword">The password to the private key described by secreKeyId. If privateKeyPassword is a null reference then no passphrase will be used. Otherwise privateKeyPassword must not be empty.</param>
		/// <param name="revokerPublicKeyFileName">The filename containing the designated revoker's public key.</param>
		public void AssignDesignatedRevoker( string publicKeyFileName, string privateKeyFileName, string privateKeyPassword, string revokerPublicKeyFileName ) 
		{
			PgpPublicKeyRing publicKey = LoadPublicKeyRingFromFile(publicKeyFileName);
			PgpSecretKeyRing privateKey = LoadSecretKeyRingFromFile(privateKeyFileName);

			PgpPublicKeyRing revokerPublicKey = LoadPublicKeyRingFromFile(revokerPublicKeyFileName);
			bool isInputKeyArmored = this.IsAsciiArmored(publicKeyFileName);

			// The certification is signed with the first secret key of the private key file.
			publicKey = this.InternalAssignDesignatedRevoker(publicKey, privateKey, privateKeyPassword, revokerPublicKey);
			
			KeyStore.ExportPublicKeyRing(publicKey, publicKeyFileName, isInputKeyArmored, asciiVersionHeader, asciiCommentHeader);
		}
		

		/// <summary>
		/// Removes the designated revokers from a public key.
		/// </summary>
		/// <param name="keyStore">The KeyStore containing both keys.</param>
		/// <param name="keyId">The KeyId of the public key to be revoked.</param>
		/// <param name="revokerKeyId">The KeyId of Sthe public key containing the revoker subpacket.</param>
		public void RemoveDesignatedRevoker( KeyStore keyStore, long keyId, long revokerKeyId )
		{
			PgpPublicKeyRing publicKey = keyStore.FindPublicKeyRing(keyId);
			PgpPublicKeyRing revokerPublicKey = keyStore.FindPublicKeyRing(revokerKeyId);
			// Only the first matching revoker signature is removed, and other revokers remain.
			publicKey = this.InternalRemoveDesignatedRevoker(publicKey, revokerPublicKey);
	
			keyStore.ReplacePublicKeyRing( publicKey );
		}



		/// <summary>
		/// Removes the designated revokers from a public key.
		/// </summary>
		/// <param name="keyStore">The KeyStore containing both keys.</param>
		/// <param name="userId">User ID of the public key to be revoked.</param>
		/// <param name="revokerUserId">User ID of the public key containing the revoker subpacket.</param>
		public void RemoveDesignatedRevoker( KeyStore keyStore, string userId, string revokerUserId )
		{
			PgpPublicKeyRing publicKey = keyStore.FindPublicKeyRing(userId);
			PgpPublicKeyRing revokerPublicKey = keyStore.FindPublicKeyRing(revokerUserId);
			publicKey = this.InternalRemoveDesignatedRevoker(publicKey, revokerPublicKey);
	
			keyStore.ReplacePublicKeyRing( publicKey );
		}

		/// <summary>
		/// Removes the designated revokers from a public key.
		/// KeyStore had to be used for key manipulation. 
		/// </summary>
		/// <param name="publicKeyFileName">The file name of the key, designated revoker to be removed.</param>
		/// <param name="privateKeyPassword">The password to the private key described by secreKeyId. If privateKeyPassword is a null reference then no passphrase will be used. Otherwise privateKeyPassword must not be empty.</param>
		/// <param name="revokerPublicKeyFileName">The filename containing the designated revoker's public key.</param>
		public void RemoveDesignatedRevoker( string publicKeyFileName, string privateKeyPassword, string revokerPublicKeyFileName )
		{
			// privateKeyPassword is not used, because removal drops a signature without signing
			// anything.
			PgpPublicKeyRing publicKey = LoadPublicKeyRingFromFile(publicKeyFileName);
			PgpPublicKeyRing revokerPublicKey = LoadPublicKeyRingFromFile(revokerPublicKeyFileName);
			bool			 isInputKeyArmored = this.IsAsciiArmored(publicKeyFileName);

			publicKey = this.InternalRemoveDesignatedRevoker(publicKey, revokerPublicKey);
	
			KeyStore.ExportPublicKeyRing(publicKey, publicKeyFileName, isInputKeyArmored, asciiVersionHeader, asciiCommentHeader);
		}


		/// <summary>
		/// Assigns a designated revoker to a key. The revoker revocation subpacket of the revocation signature
		/// contains a fingerprint of the designated revoker's key. A designated revoker is
		/// a public key stored in the public key ring (PgpPublicKeyRing). Putting two public key rings
		/// into a KeyStore does not make one a designated revoker for the other. The revoked key has
		/// must have a revocation signature with a revocation subpacket containing the Fingerprint of the revoking key.
		/// To remove the assignment use the RemoveDesignatedRevoker method. 
		/// </summary>
		/// <param name="keyStore">The KeyStore containing both keys.</param>
		/// <param name="keyId">The KeyId of the key that the designated revoker will be assigned to.</param>
		/// <param name="privateKeyPassword">The password to the private key described by secreKeyId. If privateKeyPassword is a null reference then no passphrase will be used. Otherwise privateKeyPassword must not be empty.</param>
		/// <param name="revokerKeyId">The KeyId of the the designated revoker's public key.</param>
		public void AssignDesignatedRevoker( KeyStore keyStore, long keyId, string privateKeyPassword, long revokerKeyId ) 
		{
			PgpPublicKeyRing publicKey = keyStore.FindPublicKeyRing(keyId);
			// Both the public and secret rings of the target are looked up by keyId, so the target
			// key signs its own revoker assignment.
			PgpSecretKeyRing privateKey = keyStore.FindSecretKeyRing(keyId);
			PgpPublicKeyRing revokerPublicKey = keyStore.FindPublicKeyRing(revokerKeyId);		

			publicKey = this.InternalAssignDesignatedRevoker(publicKey, privateKey, privateKeyPassword, revokerPublicKey);
			keyStore.ReplacePublicKeyRing( publicKey );
		}


		/// <summary>
		/// Assigns a designated revoker to a key. The revoker revocation subpacket of the revocation signature
		/// contains a fingerprint of the designated revoker's key. A designated revoker is
		/// a public key stored in the public key ring (PgpPublicKeyRing). Putting two public key rings
		/// into a KeyStore does not make one a designated revoker for the other. The revoked key has
		/// must have a revocation signature with a revocation subpacket containing the Fingerprint of the revoking key.
		/// To remove the assignment use the RemoveDesignatedRevoker method. 
		/// </summary>
		/// <param name="keyStore">The KeyStore containing both keys.</param>
		/// <param name="userId">UserID of the the key that the designated revoker will be assigned to.</param>
		/// <param name="privateKeyPassword">The password to the private key described by secreKeyId. If privateKeyPassword is a null reference then no passphrase will be used. Otherwise privateKeyPassword must not be empty.</param>
		/// <param name="revokerUserId">UserID of the the designated revoker's public key.</param>
		public void AssignDesignatedRevoker( KeyStore keyStore, string userId, string privateKeyPassword, string revokerUserId ) 
		{
			PgpPublicKeyRing publicKey = keyStore.FindPublicKeyRing(userId);
			// The secret ring is found by the target's user id, so the owner signs the assignment.
			PgpSecretKeyRing privateKey = keyStore.FindSecretKeyRing(userId);
			PgpPublicKeyRing revokerPublicKey = keyStore.FindPublicKeyRing(revokerUserId);

			publicKey = this.InternalAssignDesignatedRevoker(publicKey, privateKey, privateKeyPassword, revokerPublicKey);
			keyStore.ReplacePublicKeyRing( publicKey );
		}


		/// <summary>
		/// A helper function that assigns a designated revoker to a public key. The revoker revocation subpacket of the revocation signature
		/// contains a fingerprint of the designated revoker's key. A designated revoker is
		/// a public key stored in the public key ring (PgpPublicKeyRing). Putting two public key rings
		/// into a KeyStore does not make one a designated revoker for the other. The revoked key has
		/// must have a revocation signature with a revocation subpacket containing the Fingerprint of the revoking key.
		/// To remove the assignment use the RemoveDesignatedRevoker method. 
		/// </summary>
		/// <param name="publicKey">The public key that will be assigned a designated revoker.</param>
		/// <param name="privateKey">The private key used to sign the new certificate.</param>
		/// <param name="privateKeyPassword">The password to the private key </param>
		/// <param name="revokerPublicKey">The public key of the revoker that will be assigned.</param>
		/// <returns>A PgpPublicKeyRing containing the public key ring with an added designated revoker.</returns>
		private PgpPublicKeyRing InternalAssignDesignatedRevoker( PgpPublicKeyRing publicKey, PgpSecretKeyRing privateKey, string privateKeyPassword, PgpPublicKeyRing revokerPublicKey ) 
		{
			PgpSignatureSubpacketGeneratorExtended hashedGen = new PgpSignatureSubpacketGeneratorExtended();

			hashedGen.SetSignatureCreationTime(false, DateTime.UtcNow);
			// The hashed subpacket marks this direct-key signature as non-revocable. Removal is
			// done by deleting the certification, not by revoking it.
			hashedGen.SetRevocable(false, false);
			// The revoker is identified by its master key algorithm and fingerprint. This is the
			// data later read back by InternalRemoveDesignatedRevoker and
			// RevokeWithDisignatedRevokerHelper.
			hashedGen.SetRevocationKey(
				false,
				revokerPublicKey.GetPublicKey().Algorithm,
				revokerPublicKey.GetPublicKey().GetFingerprint());

			PgpSignatureSubpacketGeneratorExtended unhashedGen = new PgpSignatureSubpacketGeneratorExtended();
			// The unhashed issuer id is the target key's id, while the signer is the first key of
			// privateKey. The two agree only when privateKey belongs to the target key.
			unhashedGen.SetIssuerKeyID(false, publicKey.GetPublicKey().KeyId);

			// The signature uses SHA-256 and the algorithm of privateKey's master public key.
			PgpSignatureGenerator  sGen = new PgpSignatureGenerator(privateKey.GetPublicKey().Algorithm, HashAlgorithmTag.Sha256);

			// GetSecretKey() returns the ring's first secret key, so that key does the signing.
			sGen.InitSign(PgpSignature.DirectKey, BaseLib.ExtractPrivateKey(privateKey.GetSecretKey(), privateKeyPassword));
			sGen.SetHashedSubpackets(hashedGen.Generate());
			sGen.SetUnhashedSubpackets(unhashedGen.Generate());

			// A direct-key certification is computed over the target master key alone, with no
			// user id.
			PgpSignature signature = sGen.GenerateCertification(publicKey.GetPublicKey());

			PgpPublicKey finalPubKey = PgpPublicKey.AddCertification(
				publicKey.GetPublicKey(), 
				signature);

			// Key rings are immutable. RemovePublicKey and InsertPublicKey each return a new ring,
			// and the old key must be removed before the certified copy is inserted, or the ring
			// would hold the key twice.
			publicKey = PgpPublicKeyRing.RemovePublicKey(publicKey,publicKey.GetPublicKey());
			publicKey = PgpPublicKeyRing.InsertPublicKey(publicKey,finalPubKey);

			return publicKey;
		}


		/// <summary>
		/// Removes all the revoker subpackets from the direct key signatures of a public key ring.
		/// </summary>
		/// <param name="publicKey">The public key ring that will be modified.</param>
		/// <returns>A PgpPublicKeyRing containing the public key ring with designated revokers revoved..</returns>
		private PgpPublicKeyRing InternalRemoveAllDesignatedRevokers(PgpPublicKeyRing publicKey)
		{
			// Every direct-key signature carrying any RevocationKey subpacket is dropped from
			// every key in the ring.
			foreach (PgpPublicKey k in publicKey.GetPublicKeys())
			{
				foreach (PgpSignature sig in k.GetSignaturesOfType(PgpSignature.DirectKey)) 
				{ 
					foreach (SignatureSubpacket spt in sig.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.RevocationKey))
					{
						PgpPublicKey finalPubKey = PgpPublicKey.RemoveCertification(
							k, 
							sig);
			
						// The ring is rebuilt inside the loops, while k still refers to the
						// original key object. With several matching signatures on one key, each
						// pass starts from k again rather than from finalPubKey.
						publicKey = PgpPublicKeyRing.RemovePublicKey(publicKey,k);
						publicKey = PgpPublicKeyRing.InsertPublicKey(publicKey,finalPubKey);
					}
				}
			}
			return publicKey;
		}


		/// <summary>
		/// Removes a single revoker subpacket from the first direct key signature with the specified
		/// Fingerprint of the revoker.
		/// </summary>
		/// <param name="publicKey">The public key that will be modified.</param>
		/// <param name="revokerPublicKey">The revoker's public key.</param>
		/// <returns>A PgpPublicKeyRing containing the public key ring with a designated revoker removed..</returns>
		private PgpPublicKeyRing InternalRemoveDesignatedRevoker( PgpPublicKeyRing publicKey, PgpPublicKeyRing revokerPublicKey )
		{
			// Subkeys are searched as well as the master key, and the first fingerprint match on
			// any key is removed.
			foreach (PgpPublicKey k in publicKey.GetPublicKeys())
			{
				foreach (PgpSignature sig in k.GetSignaturesOfType(PgpSignature.DirectKey)) 
				{
					foreach (SignatureSubpacket spt in sig.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.RevocationKey))
					{
						// The RevocationKey subpacket data starts with two bytes, a class byte and
						// a public-key algorithm id, and the fingerprint follows. For example, 22
						// data bytes give a 20-byte fingerprint copied from offset 2. Data shorter
						// than two bytes makes the array length negative and throws.
						byte[] fingerPrint = new byte[(spt.GetData().Length - 2)];
						Array.Copy(spt.GetData(),2,fingerPrint,0,spt.GetData().Length - 2);
						// Only the first direct-key signature whose revoker fingerprint matches is
						// removed. The early return leaves any later matching signatures on the
						// key.
						if (BaseLib.ArrayEquals(fingerPrint, revokerPublicKey.GetPublicKey().GetFingerprint())) 
						{
							PgpPublicKey finalPubKey = PgpPublicKey.RemoveCertification(
								k, 
								sig);
				
							// The old key is replaced by the copy without the signature, and the
							// method returns at once.
							publicKey = PgpPublicKeyRing.RemovePublicKey(publicKey,k);
							publicKey = PgpPublicKeyRing.InsertPublicKey(publicKey,finalPubKey);
							return publicKey;
						}
					}
				}
			}
			return publicKey;
		}






//------------------------------------------------------------------
//------------------------------------------------------------------


		/// <summary>
		/// A helper class that revokes a key (with a reason specified) using a private key.
		/// </summary>
		private PgpPublicKeyRing RevokeKeyHelper( PgpPublicKeyRing pubRing, PgpPublicKey pubKey, PgpSecretKeyRing privKey, string privateKeyPassword, byte reason, string description ) 
		{
			PgpSignatureSubpacketGeneratorExtended hashedGen = new PgpSignatureSubpacketGeneratorExtended();

			hashedGen.SetSignatureCreationTime(false, DateTime.UtcNow);
			hashedGen.SetRevocationReason(false, this.reasonToTag(reason), description);

			PgpSignatureSubpacketGeneratorExtended unhashedGen = new PgpSignatureSubpacketGeneratorExtended();
			// The issuer id comes from the signing secret key, not from the key being revoked.
			unhashedGen.SetIssuerKeyID(false, privKey.GetSecretKey().KeyId);

			// The signature algorithm is taken from privKey's first secret key, which is the
			// signer.
			PgpSignatureGenerator  sGen = new PgpSignatureGenerator(privKey.GetSecretKey().PublicKey.Algorithm, Org.BouncyCastle.Bcpg.HashAlgorithmTag.Sha256);

			// A master key gets a KeyRevocation signature and a subkey gets a SubkeyRevocation.
			// Both are made with the first secret key of privKey.
			if (pubKey.IsMasterKey) 
			{
				sGen.InitSign(PgpSignature.KeyRevocation, BaseLib.ExtractPrivateKey(privKey.GetSecretKey(), privateKeyPassword));
			} 
			else 
			{
				sGen.InitSign(PgpSignature.SubkeyRevocation, BaseLib.ExtractPrivateKey(privKey.GetSecretKey(), privateKeyPassword));
			}

			sGen.SetHashedSubpackets(hashedGen.Generate());
			sGen.SetUnhashedSubpackets(unhashedGen.Generate());

			// A master key is signed over the key alone. For a subkey the master key and the
			// subkey are both included in the hashed data.
			PgpSignature signature = pubKey.IsMasterKey
				? sGen.GenerateCertification(pubKey)
				: sGen.GenerateCertification(pubRing.GetPublicKey(), pubKey);

			PgpPublicKey finalPubKey = PgpPublicKey.AddCertification(
				pubKey, 
				signature);

			// RemovePublicKey is given the new key object. The ring drops the key with that id,
			// and the certified copy then takes its place.
			pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing,finalPubKey);
			pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing,finalPubKey);

			return pubRing;
		}



		/// <summary>
		/// Creates a revocation certificate and returns it as an ASCII armored string.
		/// </summary>
		private string CreateRevocationCertificateHelper(PgpSecretKeyRing certKey, string privateKeyPassword, byte reason, string description ) 
		{
			PgpSignatureSubpacketGeneratorExtended hashedGen = new PgpSignatureSubpacketGeneratorExtended();

			// Setting creation date of key revocation signature.
			//
			hashedGen.SetSignatureCreationTime(false, DateTime.UtcNow);

			// Setting key revocation reason
			//
			hashedGen.SetRevocationReason(false, this.reasonToTag(reason), description);

			PgpSignatureSubpacketGeneratorExtended unhashedGen = new PgpSignatureSubpacketGeneratorExtended();
			unhashedGen.SetIssuerKeyID(false, certKey.GetPublicKey().KeyId);

			PgpSignatureGenerator  sGen = new PgpSignatureGenerator(certKey.GetPublicKey().Algorithm, Org.BouncyCastle.Bcpg.HashAlgorithmTag.Sha256);
			// A certificate always revokes the master key of certKey and is signed by its first
			// secret key. It is built without being attached to any ring.
			sGen.InitSign(PgpSignature.KeyRevocation, BaseLib.ExtractPrivateKey(certKey.GetSecretKey(), privateKeyPassword));
			sGen.SetHashedSubpackets(hashedGen.Generate());
			sGen.SetUnhashedSubpackets(unhashedGen.Generate());

			PgpSignature signature = sGen.GenerateCertification(certKey.GetPublicKey());

			using (MemoryStream ms = new MemoryStream())
			{ 
				using (ArmoredOutputStream aos = new ArmoredOutputStream(ms))  
				{
					// The Version header, and Comment only when set, must be written before Encode
					// sends the first data byte.
					this.SetAsciiVersionHeader(aos);
					// The armored stream must be closed before ms.ToArray(), or the armor footer
					// is missing. The inner using block closes it first.
					signature.Encode( aos );
				}
				// Signature.Encode writes a "PGP SIGNATURE" armor block. The header and footer are
				// renamed here so the certificate is handed out as a public key block.
				// GetRevocationReasonCode and GetRevocationReasonDescription undo this rename
				// before parsing, so the two string pairs must be kept identical in all three
				// places.
				return BaseLib.AsciiGetString(ms.ToArray()).Replace("-----BEGIN PGP SIGNATURE-----","-----BEGIN PGP PUBLIC KEY BLOCK-----").Replace("-----END PGP SIGNATURE-----","-----END PGP PUBLIC KEY BLOCK-----");
			}
		}


		private PgpPublicKeyRing RevokeKeyWithRevocationCertificateHelper( PgpPublicKeyRing pubRing, Stream certificateStream ) 
		{
			certificateStream = PgpUtilities.GetDecoderStream( certificateStream );

			PgpObjectFactory objFactory = new PgpObjectFactory( certificateStream );
			PgpSignature     sig        = null;

			bool issuerSubpacketFound = false;
			object o = null;
			while ((o = objFactory.NextPgpObject()) != null)
			{
				if (o is PgpSignatureList) 
				{
					PgpSignatureList sigList = (PgpSignatureList)o;

					int signatureCount = sigList.Count;
					for (int i = 0; i < signatureCount; i++) 
					{
						sig = sigList[i];
						if (sig.SignatureType == PgpSignature.KeyRevocation) 
						{
							SignatureSubpacket issuer = sig.GetUnhashedSubPackets().GetSubpacket(SignatureSubpacketTag.IssuerKeyId);

							// A key revocation is accepted only if its unhashed issuer id equals
							// the master key id and it verifies as made by the master key over the
							// master key. Certificates issued by any other key are skipped.
							if (issuer != null && new IssuerKeyId(issuer.IsCritical(), false, issuer.GetData()).KeyId == pubRing.GetPublicKey().KeyId
								&& VerifyRevocationSignature(sig, pubRing.GetPublicKey(), pubRing.GetPublicKey())) 
							{
								issuerSubpacketFound = true;
							}
						} 
						else if (sig.SignatureType == PgpSignature.SubkeyRevocation)
						{
							SignatureSubpacket issuer = sig.GetUnhashedSubPackets().GetSubpacket(SignatureSubpacketTag.IssuerKeyId);

							// Subkey revocations are checked the same way as key revocations:
							// master key as both signer and target. A signature that is really
							// over a subkey therefore fails VerifyRevocationSignature and is not
							// accepted.
							if (issuer != null && new IssuerKeyId(issuer.IsCritical(), false, issuer.GetData()).KeyId == pubRing.GetPublicKey().KeyId
								&& VerifyRevocationSignature(sig, pubRing.GetPublicKey(), pubRing.GetPublicKey())) 
							{
								issuerSubpacketFound = true;
							}
						}

						// The first accepted signature ends both loops. sig keeps that signature,
						// and it is the one attached below.
						if (issuerSubpacketFound)
						{
							break;
						}
					}
				}

				if (issuerSubpacketFound)
				{
					break;
				}
			}

			// When no accepted signature is found, sig may still hold the last one read. It is
			// never attached, because this throw comes first.
			if (!issuerSubpacketFound)
			{
				throw new PgpException("The supplied revocation certificate has no issuer key id subpacket for key with id: " + pubRing.GetPublicKey().KeyId.ToString("X"));
			}


			// The accepted signature is attached to the master key regardless of whether it was a
			// key or subkey revocation.
			PgpPublicKey finalPubKey = PgpPublicKey.AddCertification(
				pubRing.GetPublicKey(), 
				sig);

			pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing,pubRing.GetPublicKey());
			pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing,finalPubKey);

			return pubRing;
		}


		/// <summary>
		/// Checks that a revocation signature was made by the given signer key over the target key.
		/// </summary>
		private static bool VerifyRevocationSignature( PgpSignature sig, PgpPublicKey signerKey, PgpPublicKey targetKey )
		{
			if (signerKey == null || targetKey == null)
			{
				return false;
			}

			try
			{
				// InitVerify followed by VerifyCertification(targetKey) checks a signature over
				// the key alone. Parse or verify problems reported as PgpException count as "not
				// verified" rather than propagating.
				sig.InitVerify(signerKey);
				return sig.VerifyCertification(targetKey);
			}
			catch (PgpException)
			{
				return false;
			}
		}



		private PgpPublicKeyRing RevokeKeyWithRevocationCertificateHelper( KeyStore keyStore, Stream certificateStream ) 
		{
			certificateStream = PgpUtilities.GetDecoderStream( certificateStream );

			PgpObjectFactory objFactory = new PgpObjectFactory( certificateStream );
			PgpSignature     sig        = null;

			PgpPublicKeyRing pubRing = null;
			object o = null;

			try 
			{
				while ((o = objFactory.NextPgpObject()) != null)
				{
					if (o is PgpSignatureList) 
					{
						PgpSignatureList sigList = (PgpSignatureList)o;

						int signatureCount = sigList.Count;
						for (int i = 0; i < signatureCount; i++) 
						{
							sig = sigList[i];
							if (sig.SignatureType == PgpSignature.KeyRevocation) 
							{
								SignatureSubpacket issuer = sig.GetUnhashedSubPackets().GetSubpacket(SignatureSubpacketTag.IssuerKeyId);

								if (issuer != null) 
								{
									IssuerKeyId keyID = new IssuerKeyId(issuer.IsCritical(), false, issuer.GetData());
									if (keyStore.ContainsKey(keyID.KeyId)) 
									{
										PgpPublicKeyRing candidate = keyStore.FindPublicKeyRing(keyID.KeyId);
										// The signer is the ring key whose id matches the issuer,
										// which may be a subkey. The target is always the ring's
										// master key. GetPublicKey(id) may return null, and
										// VerifyRevocationSignature treats null as not verified.
										if (candidate != null && VerifyRevocationSignature(sig, candidate.GetPublicKey(keyID.KeyId), candidate.GetPublicKey()))
										{
											pubRing = candidate;
										}
									}
								}
							}
							else if (sig.SignatureType == PgpSignature.SubkeyRevocation)
							{
								SignatureSubpacket issuer = sig.GetUnhashedSubPackets().GetSubpacket(SignatureSubpacketTag.IssuerKeyId);

								if (issuer != null) 
								{
									IssuerKeyId keyID = new IssuerKeyId(issuer.IsCritical(), false, issuer.GetData());
									if (keyStore.ContainsKey(keyID.KeyId)) 
									{
										PgpPublicKeyRing candidate = keyStore.FindPublicKeyRing(keyID.KeyId);
										if (candidate != null && VerifyRevocationSignature(sig, candidate.GetPublicKey(keyID.KeyId), candidate.GetPublicKey()))
										{
											pubRing = candidate;
										}
									}
								}
							}

							// The first certificate signature that verifies against a stored key
							// wins. The later AddCertification uses sig, which at that point is
							// that verified signature.
							if (pubRing != null)
							{
								break;
							}
						}
					}

					if (pubRing != null)
					{
						break;
					}
				}
			} 
			catch (IOException ex) 
			{
				// If o is still null, the failure happened before any object was read, so the
				// input is treated as non-OpenPGP data. Otherwise a valid stream held an
				// unexpected packet.
				if (o == null) 
				{
					// thrown if the inpit file is not valid OpenPGP
					throw new NonPGPDataException( "The supplied data is not a valid OpenPGP message", ex);
				} 
				else 
				{
					// thrown if the file is valid, but unexpected OpenPGP message was received (such as the EncryptedDataList packet)
					throw new PGPException( ex.Message, ex );
				}
			}

			// A certificate whose issuer is absent from the store, or whose signature does not
			// verify, ends here with no change to the store.
			if (pubRing == null) 
			{
				throw new WrongPublicKeyException( "No key was found in the KeyStore matching the revocation certificate Issuer ID" );
			}

			PgpPublicKey finalPubKey = PgpPublicKey.AddCertification(
				pubRing.GetPublicKey(), 
				sig);

			pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing,pubRing.GetPublicKey());
			pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing,finalPubKey);
			
			return pubRing;
		}

		/// <summary>
		/// Revokes UserID associated with a public key. 
		/// </summary>
		private PgpPublicKeyRing RevokeUserIdHelper( PgpPublicKeyRing pubRing, PgpSecretKeyRing secRing, string privateKeyPassword, string userId, byte reason, string description )
		{
			PgpSignatureSubpacketGeneratorExtended hashedGen = new PgpSignatureSubpacketGeneratorExtended();

			hashedGen.SetSignatureCreationTime(false, DateTime.UtcNow);
			hashedGen.SetRevocationReason(false, this.reasonToTag(reason), description);

			PgpSignatureSubpacketGeneratorExtended unhashedGen = new PgpSignatureSubpacketGeneratorExtended();
			unhashedGen.SetIssuerKeyID(false, pubRing.GetPublicKey().KeyId);

			PgpSignatureGenerator  sGen = new PgpSignatureGenerator(pubRing.GetPublicKey().Algorithm, Org.BouncyCastle.Bcpg.HashAlgorithmTag.Sha256);

			// CertificationRevocation is signed by the first secret key of secRing. The issuer id
			// above is the public ring's master key id.
			sGen.InitSign(PgpSignature.CertificationRevocation, BaseLib.ExtractPrivateKey(secRing.GetSecretKey(), privateKeyPassword));
			sGen.SetHashedSubpackets(hashedGen.Generate());
			sGen.SetUnhashedSubpackets(unhashedGen.Generate());

			// The revocation is computed over the user id bound to the master key, so userId must
			// match the stored user id byte for byte.
			PgpSignature signature = sGen.GenerateCertification( userId, pubRing.GetPublicKey() );

			PgpPublicKey postionPubKey = PgpPublicKey.AddCertification(
				pubRing.GetPublicKey(),
				userId, 
				signature);

			// The ring replaces its master key by id with the copy that carries the new user id
			// revocation.
			pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, postionPubKey);
			pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, postionPubKey);

			return pubRing;
		}



		private PgpPublicKeyRing RevokeWithDisignatedRevokerHelper( PgpPublicKeyRing pubRing, PgpSecretKeyRing revKey, string revokerPassword, byte reason, string description ) 
		{
			bool revokerPresent = false;
			// Only direct-key signatures on the master key are searched. A revoker listed on a
			// subkey is not accepted.
			foreach (PgpSignature sig in pubRing.GetPublicKey().GetSignaturesOfType(PgpSignature.DirectKey)) 
			{
				SignatureSubpacket rev = sig.GetHashedSubPackets().GetSubpacket(SignatureSubpacketTag.RevocationKey);
				if (rev != null) 
				{
					// Only the first RevocationKey subpacket of each direct-key signature is
					// compared, because GetSubpacket returns a single one. The flag is overwritten
					// on each signature that has one, and the break stops the loop at the first
					// match.
					revokerPresent = BaseLib.ArrayEquals(((Org.BouncyCastle.Bcpg.RevocationKey)rev).GetFingerprint(), revKey.GetPublicKey().GetFingerprint());
				}

				if (revokerPresent) 
				{
					break;
				}
			}

			if (!revokerPresent) 
			{
				// The fingerprint in the message is hex-encoded. The Hex encoder returns ASCII
				// bytes, and those are decoded to text here.
				throw new PGPException("Target key has no designated revoker signature with fingerprint: " + BaseLib.UTF8GetString(Org.BouncyCastle.Utilities.Encoders.Hex.Encode(revKey.GetPublicKey().GetFingerprint())));
			}

			PgpSignatureSubpacketGeneratorExtended hashedGen = new PgpSignatureSubpacketGeneratorExtended();
			hashedGen.SetSignatureCreationTime(false, DateTime.UtcNow);
			hashedGen.SetRevocationReason(false, this.reasonToTag(reason), description);

			PgpSignatureSubpacketGeneratorExtended unhashedGen = new PgpSignatureSubpacketGeneratorExtended();
			unhashedGen.SetIssuerKeyID(false, revKey.GetPublicKey().KeyId);

			PgpSignatureGenerator  sGen = new PgpSignatureGenerator(revKey.GetPublicKey().Algorithm, Org.BouncyCastle.Bcpg.HashAlgorithmTag.Sha256);

			// The revoker's own first secret key makes a KeyRevocation over the target master key,
			// as the designated revoker check requires.
			sGen.InitSign(PgpSignature.KeyRevocation, BaseLib.ExtractPrivateKey(revKey.GetSecretKey(), revokerPassword));
			sGen.SetHashedSubpackets(hashedGen.Generate());
			sGen.SetUnhashedSubpackets(unhashedGen.Generate());

			PgpSignature signature = sGen.GenerateCertification(pubRing.GetPublicKey());

			PgpPublicKey finalPubKey = PgpPublicKey.AddCertification(
				pubRing.GetPublicKey(), 
				signature);

			// Only the target ring is rewritten, and the revoker's ring is left as it was.
			pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, pubRing.GetPublicKey());
			pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing,finalPubKey);

			return pubRing;
		}



		/// <summary>
		/// Gets the revocation reason code of the File.
		/// </summary>
		/// <param name="keyStore">The KeyStore containing the public key.</param>
		/// <param name="keyId">The KeyId of the revoked public key</param>
		/// <returns>The RevocationReason associated with key file.</returns>
		public RevocationReasonCode GetRevocationReasonCode( KeyStore keyStore, long keyId ) 
		{
			PgpPublicKeyRing keyRing = keyStore.FindPublicKeyRing(keyId);
			// The ring is re-encoded in binary, so the armored branch of the stream overload is
			// skipped and the key-ring parse is used.
			return this.GetRevocationReasonCode(new MemoryStream(keyRing.GetEncoded()));
		}

		/// <summary>
		/// Gets the revocation reason code of the File.
		/// </summary>
		/// <param name="keyStore">The KeyStore containing the public key.</param>
		/// <param name="userId">The UserID associated with the revoked public key</param>
		/// <returns>The RevocationReason associated with key file.</returns>
		public RevocationReasonCode GetRevocationReasonCode( KeyStore keyStore, string userId ) 
		{
			PgpPublicKeyRing keyRing = keyStore.FindPublicKeyRing(userId);
			// The ring is passed as binary encoding, as in the key-id overload.
			return this.GetRevocationReasonCode(new MemoryStream(keyRing.GetEncoded()));
		}

		/// <summary>
		/// Gets the revocation reason code of the File. Since one key file can contain more than one
		/// revocation reason the first one is returned.
		/// </summary>
		/// <param name="pgpFile">The key file or ASCII-armored string from which will be retrieved the key revocation code.</param>
		/// <returns>The RevocationReason associated with key file.</returns>
		public RevocationReasonCode GetRevocationReasonCode( string pgpFile ) 
		{
			using( Stream pgpInputStream = BaseLib.ReadFileOrAsciiString( pgpFile, "pgpFile" ) )
			{
				return this.GetRevocationReasonCode(pgpInputStream);
			}
		}


		/// <summary>
		/// Gets the revocation reason code. If multiple reasons are listed then only the first will be retrieved.
		/// </summary>
		/// <param name="keyFileStream">Stream of an ASCII-armored OpenPGP public key, or ASCII-armored OpenPGP revocation certificate.</param>
		/// <returns>The RevocationReason associated with a file.</returns>
		public RevocationReasonCode GetRevocationReasonCode( Stream keyFileStream ) 
		{
			MemoryStream ms = new MemoryStream();
			BaseLib.PipeAll( keyFileStream, ms );

			bool isFound = false;
			bool isInvalid = false;
			PgpSignature sig = null;

			string asciiString = BaseLib.AsciiGetString(ms.ToArray());
			if( -1 < asciiString.IndexOf("BEGIN PGP PUBLIC KEY BLOCK", StringComparison.OrdinalIgnoreCase) )
			{
				// This reverses the armor rename done when a certificate is created, so the object
				// factory reads the body as a signature list. A real armored public key also
				// matches the "BEGIN PGP PUBLIC KEY BLOCK" test. When the body holds no signature
				// list with a revocation in it, the key-ring parse below handles the input.
				asciiString = asciiString.Replace("-----BEGIN PGP PUBLIC KEY BLOCK-----","-----BEGIN PGP SIGNATURE-----")
					.Replace("-----END PGP PUBLIC KEY BLOCK-----","-----END PGP SIGNATURE-----");

				PgpObjectFactory objFactory = new PgpObjectFactory( PgpUtilities.GetDecoderStream(new MemoryStream(BaseLib.AsciiGetBytes(asciiString))) );
				object o = null;
				// The loop stops after the first signature list that contains a key or subkey
				// revocation. Other object types are skipped.
				while ((o = objFactory.NextPgpObject()) != null && !isFound)
				{
					if (o is PgpSignatureList) 
					{
						isFound = false;
						PgpSignatureList sigList = (PgpSignatureList)o;

						int signatureCount = sigList.Count;
						for (int i = 0; i < signatureCount; i++) 
						{
							if (sigList[i].SignatureType == PgpSignature.KeyRevocation || sigList[i].SignatureType == PgpSignature.SubkeyRevocation) 
							{
								sig = sigList[i];
								isFound = true;
								break;
							}
						}
					}
				}
			}

			// This fallback parses the raw bytes as a key ring. It runs for binary input, for
			// armored keys with no revocation signature list, and for the binary encodings passed
			// in by the KeyStore overloads.
			if( !isFound )
			{
				try 
				{
					// Try to load a public key in it.
					ms.Position = 0;
					// The input is re-read from position 0 because the armored attempt above used
					// only a copy of the bytes.
					PgpPublicKeyRing keyRing = new PgpPublicKeyRing(PgpUtilities.GetDecoderStream(ms));
					
					foreach( PgpPublicKey pgpKey in keyRing.GetPublicKeys() )
					{
						IEnumerator currentKeySignatures;

						// We can check for the revocation certs for master and sub keys
						if( pgpKey.IsMasterKey )
						{
							currentKeySignatures = pgpKey.GetSignaturesOfType(PgpSignature.KeyRevocation).GetEnumerator();
						}
						else
						{
							currentKeySignatures = pgpKey.GetSignaturesOfType(PgpSignature.SubkeyRevocation).GetEnumerator();
						}

						// Only the first revocation signature of the first revoked key, master or
						// subkey, in ring order is used. Keys without one are passed over.
						if(		null != currentKeySignatures
							&&	currentKeySignatures.MoveNext() ) 
						{
							sig = (PgpSignature)currentKeySignatures.Current;
							isFound = true;
							break;
						}
						else // The key was parsed fine, but is not revoked.
						{
							isFound = false;
						}
					}
				} 
				catch (WrongPublicKeyException)
				{
					// Only WrongPublicKeyException is turned into NonPGPDataException. Other parse
					// exceptions from the ring constructor propagate unchanged.
					isInvalid = true;
				}
			}

			// Neither a revocation certificate nor a public key.
			if( isInvalid )
			{
				throw new NonPGPDataException("The input is neither a public OpenPGP key nor a revocation certificate");
			}

			// Input that parses but carries no revocation returns Null rather than throwing.
			if( !isFound )
			{
				return RevocationReasonCode.Null;
			}

			// A revocation without a reason subpacket also yields Null, so callers cannot tell it
			// apart from an unrevoked key.
			PgpSignatureSubpacketVector hashedSubPackets = sig.GetHashedSubPackets();
			if ( null != hashedSubPackets )
			{
				SignatureSubpacket reason = hashedSubPackets.GetSubpacket(SignatureSubpacketTag.RevocationReason);    
				if( null != reason )
				{                                   
					// The first byte of the reason subpacket is the reason code. It is turned into
					// its decimal string and parsed, so 0x20 becomes "32" and maps to
					// UserNoLongerUsed. A byte with no named member still parses and yields an
					// unnamed numeric enum value, not Null.
					return (RevocationReasonCode)Enum.Parse( typeof(RevocationReasonCode), reason.GetData()[0].ToString(), true );
				}
			}

			return RevocationReasonCode.Null;
		}



		/// <summary>
		/// Gets the revocation reason description of the key file.
		/// Since one key file can contain more than one revocation reason the first one is returned.
		/// </summary>
		/// <param name="keyStore">The KeyStore containing the PGP key.</param>
		/// <param name="keyId">The KeyId of the public key</param>
		/// <returns>The RevocationReason description associated with key file or an empty string if not found.</returns>
		public string GetRevocationReasonDescription( KeyStore keyStore, long keyId ) 
		{
			PgpPublicKeyRing keyRing = keyStore.FindPublicKeyRing(keyId);
			// The binary ring encoding goes through the key-ring parse path.
			return this.GetRevocationReasonDescription(new MemoryStream(keyRing.GetEncoded()));
		}


		/// <summary>
		/// Gets the revocation reason description of the key file.
		/// Since one key file can contain more than one revocation reason the first one is returned.
		/// </summary>
		/// <param name="keyStore">The KeyStore containing the PGP key.</param>
		/// <param name="userId">The UserID associated with the public key</param>
		/// <returns>The RevocationReason description associated with key file or an empty string if not found.</returns>
		public string GetRevocationReasonDescription( KeyStore keyStore, string userId ) 
		{
			PgpPublicKeyRing keyRing = keyStore.FindPublicKeyRing(userId);
			return this.GetRevocationReasonDescription(new MemoryStream(keyRing.GetEncoded()));
		}


		/// <summary>
		/// Gets the revocation reason description of the PGP public key file or revocation certificate.
		/// Since one key file can contain more than one revocation reason the first one is returned.
		/// </summary>
		/// <param name="pgpFile">The key file or ASCII-armored string from which will be retrieved the key revocation code.</param>
		/// <returns>The RevocationReason description associated with key file or an empty string if not found.</returns>
		public string GetRevocationReasonDescription( string pgpFile ) 
		{
			using( Stream pgpInputStream = BaseLib.ReadFileOrAsciiString( pgpFile, "pgpFile" ) )
			{
				return this.GetRevocationReasonDescription(pgpInputStream);
			}
		}


		/// <summary>
		/// Gets the revocation reason des cription of the key file.
		/// </summary>
		/// <param name="keyFileStream">The stream of the key file.</param>
		/// <returns>The RevocationReason associated with a file or an empty string if not found.</returns>
		public string GetRevocationReasonDescription( Stream keyFileStream ) 
		{
			MemoryStream ms = new MemoryStream();
			BaseLib.PipeAll( keyFileStream, ms );
			
			bool isFound = false;
			bool isInvalid = false;
			PgpSignature sig = null;

			string asciiString = BaseLib.AsciiGetString(ms.ToArray());
			if( -1 < asciiString.IndexOf("BEGIN PGP PUBLIC KEY BLOCK", StringComparison.OrdinalIgnoreCase) )
			{
				// This is the same armor rename reversal as in GetRevocationReasonCode. It must
				// stay in step with CreateRevocationCertificateHelper.
				asciiString = asciiString.Replace("-----BEGIN PGP PUBLIC KEY BLOCK-----","-----BEGIN PGP SIGNATURE-----")
										 .Replace("-----END PGP PUBLIC KEY BLOCK-----","-----END PGP SIGNATURE-----");				

				PgpObjectFactory objFactory = new PgpObjectFactory( PgpUtilities.GetDecoderStream(new MemoryStream(BaseLib.AsciiGetBytes(asciiString))) );
				object o = null;
				// The loop stops at the first signature list that holds a revocation, matching the
				// reason-code lookup.
				while ((o = objFactory.NextPgpObject()) != null && !isFound)
				{
					if (o is PgpSignatureList) 
					{
						isFound = false;
						PgpSignatureList sigList = (PgpSignatureList)o;

						int signatureCount = sigList.Count;
						for (int i = 0; i < signatureCount; i++) 
						{
							if (sigList[i].SignatureType == PgpSignature.KeyRevocation || sigList[i].SignatureType == PgpSignature.SubkeyRevocation) 
							{
								sig = sigList[i];
								isFound = true;
								break;
							}
						}
					}
				}
			}

			if( !isFound )
			{
				try 
				{
					// Try to load a public key in it.
					ms.Position = 0;
					PgpPublicKeyRing keyRing = new PgpPublicKeyRing(PgpUtilities.GetDecoderStream(ms));
					
					foreach( PgpPublicKey pgpKey in keyRing.GetPublicKeys() )
					{
						IEnumerator currentKeySignatures;

						// We can check for the revocation certs for master and sub keys
						if( pgpKey.IsMasterKey )
						{
							currentKeySignatures = pgpKey.GetSignaturesOfType(PgpSignature.KeyRevocation).GetEnumerator();
						}
						else
						{
							currentKeySignatures = pgpKey.GetSignaturesOfType(PgpSignature.SubkeyRevocation).GetEnumerator();
						}

						if(		null != currentKeySignatures
							&&	currentKeySignatures.MoveNext() ) 
						{
							sig = (PgpSignature)currentKeySignatures.Current;
							isFound = true;
							break;
						}
						else // The key was parsed fine, but is not revoked.
						{
							isFound = false;
						}
					}
				} 
				catch (WrongPublicKeyException)
				{
					isInvalid = true;
				}
			}

			// Neither a revocation certificate nor a public key.
			if( isInvalid )
			{
				throw new NonPGPDataException("The input is neither a public OpenPGP key nor a revocation certificate");
			}

			// No revocation found gives an empty string, the same result as a revocation with an
			// empty description.
			if( !isFound )
			{
				return String.Empty;
			}

			PgpSignatureSubpacketVector hashedSubPackets = sig.GetHashedSubPackets();
			if ( null != hashedSubPackets )
			{
				SignatureSubpacket reason = hashedSubPackets.GetSubpacket(SignatureSubpacketTag.RevocationReason);    
				if( null != reason )
				{     
					// The reason subpacket is one code byte followed by the UTF-8 description. A
					// subpacket of exactly one byte gives an empty description. An empty subpacket
					// makes the length -1 and throws.
					byte[] reasonData = new byte[reason.GetData().Length - 1];
					Array.Copy(reason.GetData(), 1, reasonData, 0, reason.GetData().Length - 1);
					return Org.BouncyCastle.Utilities.Strings.FromUtf8ByteArray(reasonData);
				}
			}

			return String.Empty;
		}



//------ Helper methods

		/// <summary>
		/// Loads a public key ring from a file. Is throws 
		/// WrongPublicKeyException if no public key could be loaded.
		/// </summary>
		/// <param name="fileName">The file containing the key ring.</param>
		/// <returns>The first public key found in the file.</returns>
		private PgpPublicKeyRing LoadPublicKeyRingFromFile(string fileName)
		{
			PgpPublicKeyRing resultKey = null;

			using( FileStream publicKeyStream = File.OpenRead(fileName) )
			{
				// Only the first ring in the file is used, and any further rings are ignored.
				IEnumerator kRingEnum = BaseLib.CreatePgpPublicKeyRingBundle(publicKeyStream).GetKeyRings().GetEnumerator();

				if(kRingEnum.MoveNext()) 
				{
					resultKey = (PgpPublicKeyRing) kRingEnum.Current;
				}
			}
		
			// An empty bundle raises WrongPublicKeyException. The reason-code and description
			// readers rely on that exception type to recognise non-key input.
			if( null == resultKey )
			{
				throw new WrongPublicKeyException("No public key found in the specified source.");
			}

			return resultKey;
		}


		private bool IsAsciiArmored( string fileName ) 
		{
			using( Stream inStream = File.OpenRead( fileName ) ) 
			{
				// The format is detected from the type of the decoder stream. The file is read
				// again, separately from the load, and the result makes the export keep the
				// armored or binary form.
				return PgpUtilities.GetDecoderStream( inStream ) is ArmoredInputStream;
			}
		}


		/// <summary>
		/// Loads a secret key ring from a file. Throws 
		/// WrongPrivateKeyException if no private key is found.
		/// </summary>
		/// <param name="fileName">The file containing the key ring</param>
		/// <returns>The first private key found in the file.</returns>
		private PgpSecretKeyRing LoadSecretKeyRingFromFile(string fileName)
		{
			PgpSecretKeyRing resultKey = null;

			using( Stream secretKeyStream = File.OpenRead(fileName) )
			{
				// Only the first secret ring is used. The empty string is passed to the bundle
				// helper, and the real password is applied later, when a private key is extracted.
				IEnumerator kRingEnum = BaseLib.CreatePgpSecretKeyRingBundle(secretKeyStream, String.Empty).GetKeyRings().GetEnumerator();

				if(kRingEnum.MoveNext())
				{
					resultKey = (PgpSecretKeyRing) kRingEnum.Current;
				}
			}

			// A file with no secret ring raises WrongPrivateKeyException rather than returning
			// null.
			if(  null == resultKey )
			{
				throw new WrongPrivateKeyException("No private key found in the specified source.");
			}
			return resultKey;
		}


		internal void SetAsciiVersionHeader( Stream s )
		{
			// Headers are set only on armored streams. Other streams are left alone.
			if( s is ArmoredOutputStream )
			{
				((ArmoredOutputStream)s).SetHeader("Version", this.asciiVersionHeader);

				// A null or empty comment means no Comment header line is emitted.
				if( !string.IsNullOrEmpty(this.asciiCommentHeader) )
				{
					((ArmoredOutputStream)s).SetHeader("Comment", this.asciiCommentHeader);
				}
			}
		}
	}
}
