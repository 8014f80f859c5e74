/*
 * Exposes a PGP library to Windows Runtime and JavaScript callers by wrapping its key-pair data,
 * error codes and algorithm choices in WinRT-shaped types. KeyPairInformationWrapper takes a
 * library key pair, converts its preferred-algorithm lists and public subkeys once at
 * construction, and forwards every other query to the wrapped object. Its export methods open a
 * StorageFile, empty it and let the library write into the stream on a worker thread.
 * PgpErrorStatics turns a library error code into a PgpErrorStatus value, and the interfaces
 * declare the WinRT surface of the key-store and key-pair classes. Several enums come in internal
 * and public pairs with matching names and values.
 */
using System.IO;
using System.Threading.Tasks;

namespace CalvoRia.Pgp.WinJS
{
	[global::Windows.Foundation.Metadata.Version(17235968)]
	internal sealed class SignatureVerificationResult : global::CalvoRia.Pgp.WinJS.ISignatureVerificationResultClass
	{
		private bool valid;
		private string message;

		internal SignatureVerificationResult(bool valid, string message)
		{
			this.valid = valid;
			this.message = message;
		}

		public bool IsValid
		{
			get { return valid; }
		}

		public string Text
		{
			get { return message; }
		}
	}
}
namespace CalvoRia.Pgp.WinJS
{
	[global::Windows.Foundation.Metadata.Version(17235968)]
	[global::Windows.Foundation.Metadata.StaticAttribute(typeof(global::CalvoRia.Pgp.WinJS.IPGPErrorStatic), 17235968u)]
	[global::Windows.Foundation.Metadata.ActivatableAttribute(17235968u)]
	internal sealed class PgpErrorStatics : global::CalvoRia.Pgp.WinJS.IPGPErrorClass
	{
		/// <summary>
		/// Maps a library error code, passed as an int, to the matching status by comparing it
		/// against the PGPException constants one case at a time.
		/// </summary>
		public static global::CalvoRia.Pgp.WinJS.PgpErrorStatus GetStatus([global::System.Runtime.InteropServices.In] int hresult)
		{
			switch (hresult)
			{
			    case global::CalvoRia.Pgp.PGPException.GeneralException: return PgpErrorStatus.GeneralPgpError;
			    case global::CalvoRia.Pgp.PGPException.FileIsEncryptedException: return PgpErrorStatus.FileIsEncrypted;
			    case global::CalvoRia.Pgp.PGPException.FileIsPBEEncryptedException: return PgpErrorStatus.FileIsPBEEncrypted;
			    case global::CalvoRia.Pgp.PGPException.IntegrityCheckException: return PgpErrorStatus.FileIsCorrupted;
			    case global::CalvoRia.Pgp.PGPException.KeyIsExpiredException: return PgpErrorStatus.KeyIsExpired;
			    case global::CalvoRia.Pgp.PGPException.KeyIsRevokedException: return PgpErrorStatus.KeyIsRevoked;
			    case global::CalvoRia.Pgp.PGPException.NonPGPDataException: return PgpErrorStatus.NonPGPData;
			    case global::CalvoRia.Pgp.PGPException.WrongPasswordException: return PgpErrorStatus.WrongPassword;
			    case global::CalvoRia.Pgp.PGPException.WrongPrivateKeyException: return PgpErrorStatus.WrongPrivateKey;
			    case global::CalvoRia.Pgp.PGPException.WrongPublicKeyException: return PgpErrorStatus.WrongPublicKey;

				// Any code that matches none of the constants, including ordinary non-PGP
				// failures, falls through to Unknown, which is also the enum's zero value.
				default: return PgpErrorStatus.Unknown;
			}
		}

		public PgpErrorStatics()
		{
		}
	}
}
namespace CalvoRia.Pgp.WinJS
{
	/// <summary>
	/// ExclusiveTo limits this interface to the named runtime class, and the Guid gives the
	/// interface its fixed identity in WinRT metadata.
	/// </summary>
	[global::Windows.Foundation.Metadata.ExclusiveTo(typeof(global::CalvoRia.Pgp.WinJS.PGPError))]
	[global::Windows.Foundation.Metadata.Guid(4270756887u, 49779, 20858, 75, 218, 146, 201, 74, 68, 64, 186)]
	[global::Windows.Foundation.Metadata.Version(17235968)]
	internal interface IPGPErrorStatic
	{
		global::CalvoRia.Pgp.WinJS.PGPErrorStatus GetStatus([global::System.Runtime.InteropServices.In] int hresult);
	}
}
namespace CalvoRia.Pgp.WinJS
{
	/// <summary>
	/// Instance members a key-pair runtime class exposes: a password check and two asynchronous
	/// exports to a StorageFile, each choosing between ASCII-armored and binary output.
	/// </summary>
	[global::Windows.Foundation.Metadata.ExclusiveTo(typeof(global::CalvoRia.Pgp.WinJS.KeyPairInformationRT))]
	[global::Windows.Foundation.Metadata.Guid(74462035, 46541, 22232, 73, 111, 18, 18, 104, 139, 44, 168)]
	[global::Windows.Foundation.Metadata.Version(17235968)]
	internal interface IKeyPairInformationRTClass
	{
		bool CheckPassword([global::System.Runtime.InteropServices.In] string password);
		global::Windows.Foundation.IAsyncAction ExportPrivateKey([global::System.Runtime.InteropServices.In] global::Windows.Storage.StorageFile file, [global::System.Runtime.InteropServices.In] bool asciiArmored);
		global::Windows.Foundation.IAsyncAction ExportPublicKeyAsync([global::System.Runtime.InteropServices.In] global::Windows.Storage.StorageFile file, [global::System.Runtime.InteropServices.In] bool asciiArmored);
	}
}
namespace CalvoRia.Pgp.WinJS
{
	/// <summary>
	/// Instance surface of the key-store runtime class; keys are looked up either by user id string
	/// or by numeric key id, and exports write to a caller-supplied StorageFile.
	/// </summary>
	[global::Windows.Foundation.Metadata.ExclusiveTo(typeof(global::CalvoRia.Pgp.WinJS.KeyStoreRT))]
	[global::Windows.Foundation.Metadata.Guid(1027030163, 28989, 22721, 64, 111, 232, 240, 177, 240, 79, 145)]
	[global::Windows.Foundation.Metadata.Version(17235968)]
	internal interface IKeyStoreRTClass
	{
		void AddUserId([global::System.Runtime.InteropServices.In] long keyId, [global::System.Runtime.InteropServices.In] string privateKeyPassword, [global::System.Runtime.InteropServices.In] string newUserId);
		void ChangePrimaryUserId([global::System.Runtime.InteropServices.In] long keyId, [global::System.Runtime.InteropServices.In] string privateKeyPassword, [global::System.Runtime.InteropServices.In] string newUserId);
		bool ChangeUserId([global::System.Runtime.InteropServices.In] long keyId, [global::System.Runtime.InteropServices.In] string privateKeyPassword, [global::System.Runtime.InteropServices.In] string oldUserId, [global::System.Runtime.InteropServices.In] string newUserId);
		bool ContainsKey([global::System.Runtime.InteropServices.In] string userId);
		bool ContainsPrivateKey([global::System.Runtime.InteropServices.In] string userId);
		bool ContainsPublicKey([global::System.Runtime.InteropServices.In] string userId);
		bool DeleteKeyPair([global::System.Runtime.InteropServices.In] string userId);
		bool DeletePrivateKey([global::System.Runtime.InteropServices.In] string userId);
		bool DeletePublicKey([global::System.Runtime.InteropServices.In] string userId);
		bool DeleteUserId([global::System.Runtime.InteropServices.In] long keyId, [global::System.Runtime.InteropServices.In] string userId);
		global::Windows.Foundation.IAsyncAction ExportKeyRingAsync([global::System.Runtime.InteropServices.In] global::Windows.Storage.StorageFile toFile, [global::System.Runtime.InteropServices.In] string userId, [global::System.Runtime.InteropServices.In] bool asciiArmor);
		global::Windows.Foundation.IAsyncAction ExportPrivateKeyAsync([global::System.Runtime.InteropServices.In] global::Windows.Storage.StorageFile toFile, [global::System.Runtime.InteropServices.In] string userId, [global::System.Runtime.InteropServices.In] bool asciiArmor);
		global::Windows.Foundation.IAsyncAction ExportPublicKeyAsync([global::System.Runtime.InteropServices.In] global::Windows.Storage.StorageFile toFile, [global::System.Runtime.InteropServices.In] string userId, [global::System.Runtime.InteropServices.In] bool asciiArmor);
		/// <summary>
		/// Converts a hex key id string into the numeric key id that the id-based members above
		/// take.
		/// </summary>
		long GetKeyIdForKeyIdHex([global::System.Runtime.InteropServices.In] string keyIdHex);
		long GetKeyIdForUserId([global::System.Runtime.InteropServices.In] string userId);
		bool IsTrusted([global::System.Runtime.InteropServices.In] string userId);
		void Purge();
	}
}
namespace CalvoRia.Pgp.WinJS
{
	/// <summary>
	/// Static members of the key-store class: two asynchronous factories and checks that read a
	/// password-protected store file, plus a synchronous factory for a store with no backing file.
	/// </summary>
	[global::Windows.Foundation.Metadata.ExclusiveTo(typeof(global::CalvoRia.Pgp.WinJS.KeyStoreRT))]
	[global::Windows.Foundation.Metadata.Guid(1557640837, 29834, 21503, 113, 46, 85, 111, 7, 124, 42, 240)]
	[global::Windows.Foundation.Metadata.Version(17235968)]
	internal interface IKeyStoreRTStatic
	{
		global::Windows.Foundation.IAsyncOperation<bool> CheckPasswordAsync([global::System.Runtime.InteropServices.In] global::Windows.Storage.StorageFile keyStoreFile, [global::System.Runtime.InteropServices.In] string password);
		global::Windows.Foundation.IAsyncOperation<global::CalvoRia.Pgp.WinJS.KeyStoreRT> OpenFileAsync([global::System.Runtime.InteropServices.In] global::Windows.Storage.StorageFile keystoreFile, [global::System.Runtime.InteropServices.In] string keystorePassword);
		global::CalvoRia.Pgp.WinJS.KeyStoreRT OpenInMemory();
	}
}
namespace CalvoRia.Pgp.WinJS
{
	[global::Windows.Foundation.Metadata.Version(17235968)]
	internal sealed class KeyPairInformationWrapper : global::CalvoRia.Pgp.WinJS.IKeyPairInformationRTClass
	{
		/// <summary>
		/// The wrapped library key pair; every scalar property below reads straight through to it,
		/// so values reflect its current state.
		/// </summary>
		private global::CalvoRia.Pgp.KeyPairInformation key;

		private global::CalvoRia.Pgp.WinJS.InternalCompressionAlgorithm[] compressions;

		private global::CalvoRia.Pgp.WinJS.InternalCypherAlgorithm[] ciphers;

		private global::CalvoRia.Pgp.WinJS.InternalHashAlgorithm[] hashes;

		private global::CalvoRia.Pgp.WinJS.SubKeyPairInformation[] subKeys;

		/// <summary>
		/// Builds the converted arrays eagerly so later property reads do no work. Each output
		/// array has the same length and order as its source, so preference order is kept; an empty
		/// source gives an empty array, not null.
		/// </summary>
		internal KeyPairInformationWrapper(global::CalvoRia.Pgp.KeyPairInformation keypair)
		{
			key = keypair;
			compressions = new InternalCompressionAlgorithm[key.PreferredCompressions.Length];
			for (int i = 0; i < key.PreferredCompressions.Length; i++)
			{
				// Element i of the library's list maps to element i here; for example a
				// three-entry compression list yields three converted entries in the same order.
				compressions[i] = WinRTKeyStore.convertCompression(key.PreferredCompressions[i]);
			}

			hashes = new InternalHashAlgorithm[key.PreferredHashes.Length];
			for (int i = 0; i < key.PreferredHashes.Length; i++)
			{
				hashes[i] = WinRTKeyStore.convertHash(key.PreferredHashes[i]);
			}

			ciphers = new InternalCypherAlgorithm[key.PreferredCyphers.Length];
			for (int i = 0; i < key.PreferredCyphers.Length; i++)
			{
				ciphers[i] = WinRTKeyStore.convertCypher(key.PreferredCyphers[i]);
			}

			// One SubKeyPairInformation per public subkey, each taking a snapshot of that subkey's
			// fields at this moment.
			subKeys = new SubKeyPairInformation[key.PublicSubKeys.Length];
			for (int i = 0; i < key.PublicSubKeys.Length; i++)
			{
				subKeys[i] = new SubKeyPairInformation(key.PublicSubKeys[i]);
			}
		}

		/// <summary>
		/// This getter and the three below return the same array instance on every call, so a
		/// caller that changes an element changes what later callers see.
		/// </summary>
		public SubKeyPairInformation[] SubKeys
		{
			get { return subKeys; }
		}

		public InternalCompressionAlgorithm[] PreferredCompressions
		{
			get { return compressions; }
		}

		public InternalCypherAlgorithm[] PreferredCyphers
		{
			get { return ciphers; }
		}

		public InternalHashAlgorithm[] PreferredHashes
		{
			get { return hashes; }
		}

		/// <summary>
		/// Returned exactly as the library gives it, with no conversion or copy in this class.
		/// </summary>
		public long[] SignedWithKeyIds
		{
			get { return key.SignedWithKeyIds; }
		}

		public long KeyId
		{
			get { return key.KeyId; }
		}

		public string KeyIdHex
		{
			get { return key.KeyIdHex; }
		}

		public string Fingerprint
		{
			get { return key.Fingerprint; }
		}

		public string[] UserIds
		{
			get { return key.UserIds; }
		}

		public string UserId
		{
			get { return key.UserId; }
		}

		public int KeySize
		{
			get { return key.KeySize; }
		}

		public string Algorithm
		{
			get { return key.Algorithm; }
		}

		public global::System.DateTimeOffset CreationTime
		{
			get { return key.CreationTime; }
		}

		public int ValidDays
		{
			get { return key.ValidDays; }
		}

		public bool IsLegacyRSAKey
		{
			get { return key.IsLegacyRSAKey; }
		}

		public global::Windows.Foundation.IAsyncAction ExportPublicKeyAsync(global::Windows.Storage.StorageFile file, bool asciiArmored)
		{
		    // AsyncInfo.Run adapts the .NET Task into an IAsyncAction that WinRT and JavaScript
		    // callers can await; Task.Run moves the synchronous export onto the thread pool.
		    return global::System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run((cancelationToken) =>
		        Task.Run(async () =>
		        {
		            using (Stream outputStream = await file.OpenStreamForWriteAsync())
		            {
		                // OpenStreamForWriteAsync keeps the file's existing bytes, so the length
		                // is reset first; without it a shorter export would leave stale trailing
		                // bytes from the old contents.
		                outputStream.SetLength(0);
		                key.ExportPublicKey(outputStream, asciiArmored);
		            }
		        }));
		}

		/// <summary>
		/// Same flow as ExportPublicKeyAsync, with the library writing the private key instead.
		/// </summary>
		public global::Windows.Foundation.IAsyncAction ExportPrivateKey(global::Windows.Storage.StorageFile file, bool asciiArmored)
		{
		    return global::System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run((cancelationToken) =>
		        Task.Run(async () =>
		        {
		            using (Stream outputStream = await file.OpenStreamForWriteAsync())
		            {
		                outputStream.SetLength(0);
		                key.ExportPrivateKey(outputStream, asciiArmored);
		            }
		        }));
		}

		public bool CheckPassword(string password)
		{
			// Delegates entirely to the library key pair, which decides whether the password
			// unlocks it.
			return key.CheckPassword(password);
		}

		public bool IsExpired
		{
			get { return key.IsExpired; }
		}

		public bool IsExpiredOnDate(global::System.DateTimeOffset date)
		{
			return key.IsExpiredOnDate(date);
		}

		public bool HasPrivateKey
		{
			get { return key.HasPrivateKey; }
		}
	}
}
namespace CalvoRia.Pgp.WinJS
{
	[global::Windows.Foundation.Metadata.Version(17235968)]
	internal sealed class SubKeyPairInformation : global::CalvoRia.Pgp.WinJS.IPGPSubKeyPairClass
	{
		/// <summary>
		/// These fields are internal so code in this assembly can fill them directly after the
		/// parameterless constructor.
		/// </summary>
		internal bool encryptionKey;

		internal bool signingKey;

		internal bool revoked;

		internal long keyID;

		internal string keyIDHex;

		internal string fingerprint;

		internal string[] userIDs;

		internal int keySize;

		internal string algorithm;

		internal global::System.DateTime creationTime;

		internal int validDays;

		/// <summary>
		/// Leaves every field at its default; userIDs stays null until assigned, so it must be set
		/// before UserId is read.
		/// </summary>
		internal SubKeyPairInformation()
		{
		}

		/// <summary>
		/// Copies each value out of the library subkey, so later changes to that subkey are not
		/// seen here.
		/// </summary>
		internal SubKeyPairInformation(global::CalvoRia.Pgp.KeyPairInformation.SubKey operand)
		{
			algorithm = operand.Algorithm;
			encryptionKey = operand.EncryptionKey;
			signingKey = operand.SigningKey;
			creationTime = operand.CreationTime;
			fingerprint = operand.Fingerprint;
			keyID = operand.KeyID;
			keyIDHex = operand.KeyIDHex;
			keySize = operand.KeySize;
			revoked = operand.Revoked;
			// Clone gives this object its own array; the strings themselves are immutable, so the
			// shallow copy is enough to keep the list fixed.
			userIDs = (string[])operand.UserIds.Clone();
			validDays = operand.ValidDays;
		}

		public bool EncryptionKey
		{
			get { return encryptionKey; }
		}

		public bool SigningKey
		{
			get { return signingKey; }
		}

		public bool Revoked
		{
			get { return revoked; }
		}

		public long KeyID
		{
			get { return keyID; }
		}

		public string KeyIDHex
		{
			get { return keyIDHex; }
		}

		public string Fingerprint
		{
			get { return fingerprint; }
		}

		public string[] UserIds
		{
			get { return userIDs; }
		}

		public string UserId
		{
			// Returns the first user id, or an empty string when the list is empty; for example, a
			// list holding two ids returns the first of them.
			get
			{
				if (userIDs.Length > 0)
				{
					return userIDs[0];
				}

				return "";
			}
		}

		public int KeySize
		{
			get { return keySize; }
		}

		public string Algorithm
		{
			get { return algorithm; }
		}

		public global::System.DateTimeOffset CreationTime
		{
			// The stored DateTime converts implicitly: a Utc value gets a zero offset, while a
			// Local or Unspecified value gets the local time zone's offset.
			get { return creationTime; }
		}

		public int ValidDays
		{
			get { return validDays; }
		}
	}
}
namespace CalvoRia.Pgp.WinJS
{
	/// <summary>
	/// Internal mirror of CompressionAlgorithm with the same names and values, so the two convert
	/// by numeric value.
	/// </summary>
	[global::Windows.Foundation.Metadata.Version(17235968)]
	internal enum InternalCompressionAlgorithm
	{
	    Zlib = 0,
	    Zip = 1,
	    Bzip2 = 2,
	    Uncompressed = 3
	}
}
namespace CalvoRia.Pgp.WinJS
{
	[global::Windows.Foundation.Metadata.Version(17235968)]
	internal enum InternalContentDataType
	{
	    Binary = 0,
	    Text = 1,
	    Utf8 = 2
	}
}
namespace CalvoRia.Pgp.WinJS
{
	[global::Windows.Foundation.Metadata.Version(17235968)]
	internal enum InternalCypherAlgorithm
	{
	    TripleDes = 0,
	    Cast5 = 1,
	    Blowfish = 2,
	    Aes128 = 3,
	    Aes192 = 4,
	    Aes256 = 5,
	    Twofish = 6,
	    Des = 7,
	    Safer = 8,
	    Idea = 9
	}
}
namespace CalvoRia.Pgp.WinJS
{
	[global::Windows.Foundation.Metadata.Version(17235968)]
	internal enum EllipticCurveKind
	{
	    P256 = 0,
	    P384 = 1,
	    P521 = 2
	}
}
namespace CalvoRia.Pgp.WinJS
{
	/// <summary>
	/// The numbers do not follow declaration order, for example Sha224 is 4 while Sha256 is 1, so
	/// any conversion must go by value or name and never by position.
	/// </summary>
	[global::Windows.Foundation.Metadata.Version(17235968)]
	internal enum InternalHashAlgorithm
	{
	    Sha1 = 0,
	    Sha224 = 4,
	    Sha256 = 1,
	    Sha384 = 2,
	    Sha512 = 3,
	    Md5 = 5,
	    Md2 = 7,
	    RipeMD160 = 6
	}
}
namespace CalvoRia.Pgp.WinJS
{
	[global::Windows.Foundation.Metadata.Version(17235968)]
	internal enum PublicKeyAlgorithm
	{
	    Rsa = 0,
	    ElGamal = 1,
	    Ec = 2
	}
}
namespace CalvoRia.Pgp.WinJS
{
	/// <summary>
	/// Target of PgpErrorStatics.GetStatus; Unknown is zero, so a default-initialized value reads
	/// as Unknown.
	/// </summary>
	[global::Windows.Foundation.Metadata.Version(17235968)]
	internal enum PgpErrorStatus
	{
	    Unknown = 0,
	    GeneralPgpError = 1,
	    FileIsEncrypted = 2,
	    FileIsPBEEncrypted = 3,
	    FileIsCorrupted = 4,
	    KeyIsExpired = 5,
	    KeyIsRevoked = 6,
	    NonPGPData = 7,
	    WrongPassword = 8,
	    WrongPrivateKey = 9,
	    WrongPublicKey = 10
	}
}
namespace CalvoRia.Pgp.WinJS
{
	/// <summary>
	/// Public counterpart of InternalCompressionAlgorithm; renumbering one enum without the other
	/// would break conversions between them.
	/// </summary>
	[global::Windows.Foundation.Metadata.Version(17235968)]
	public enum CompressionAlgorithm
	{
	    Zlib = 0,
	    Zip = 1,
	    Bzip2 = 2,
	    Uncompressed = 3
	}
}
namespace CalvoRia.Pgp.WinJS
{
	[global::Windows.Foundation.Metadata.Version(17235968)]
	public enum ContentDataType
	{
	    Binary = 0,
	    Text = 1,
	    Utf8 = 2
	}
}
namespace CalvoRia.Pgp.WinJS
{
	[global::Windows.Foundation.Metadata.Version(17235968)]
	public enum CypherAlgorithm
	{
	    TripleDes = 0,
	    Cast5 = 1,
	    Blowfish = 2,
	    Aes128 = 3,
	    Aes192 = 4,
	    Aes256 = 5,
	    Twofish = 6,
	    Des = 7,
	    Safer = 8,
	    Idea = 9
	}
}
namespace CalvoRia.Pgp.WinJS
{
	[global::Windows.Foundation.Metadata.Version(17235968)]
	public enum HashAlgorithm
	{
	    Sha1 = 0,
	    Sha224 = 4,
	    Sha256 = 1,
	    Sha384 = 2,
	    Sha512 = 3,
	    Md5 = 5,
	    Md2 = 7,
	    RipeMD160 = 6
	}
}
