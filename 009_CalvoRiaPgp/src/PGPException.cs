using System;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace CalvoRia.Pgp
{
	/// <summary>
	/// Thrown by the library if a checked exception has occurred at some point. This
	/// exception is only thrown from within the library, if a Cryptographic Error has
	/// occurred.
	/// </summary>
	public class PGPException : PgpException
	{
		// common errors => 100s
		public const int GeneralException = -100;
		/// <summary>
		/// Each error kind has its own negative code. The constructors here always set HResult to
		/// GeneralException (-100).
		/// </summary>
		public const int FileIsEncryptedException = -101;
		public const int FileIsPBEEncryptedException = -102;
		public const int IntegrityCheckException = -103;
		public const int KeyIsExpiredException = -104;
		public const int KeyIsRevokedException = -105;
		public const int NonPGPDataException = -106;
		public const int WrongPasswordException = -107;
		public const int WrongPrivateKeyException = -108;
		public const int WrongPublicKeyException = -109;

		public PGPException(string message)
			: base(message)
		{
			this.HResult = GeneralException;
		}


		public PGPException(string message, System.Exception e)
			: base(message, e)
		{
			this.HResult = GeneralException;
		}
	}
}
