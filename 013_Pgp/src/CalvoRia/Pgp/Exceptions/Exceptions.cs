using System;
using System.Linq;

/// <summary>
/// Does not derive from PGPException, so handlers that catch PGPException do not see it.
/// </summary>
internal sealed class CryptoWrapperException : Exception
{
    public CryptoWrapperException(string message) : base(message)
    {
    }

    public CryptoWrapperException(string message, Exception underlying) : base(message, underlying)
    {
    }
}
namespace CalvoRia.Pgp.Exceptions
{
    /// <summary>
    /// Thrown when Open file is invoked and the file is symmetricly or public key encrypted
    /// </summary>
	public sealed class FileIsEncryptedException : PGPException
	{
		public FileIsEncryptedException(string message) : base(message)
        {
            // Each exception type here sets its own HResult from -101 to -109, so callers can tell
            // the cases apart by code as well as by type.
            HResult = -101;
        }
        public FileIsEncryptedException(string message, Exception underlying) : base(message, underlying)
        {
            HResult = -101;
        }
    }
}
namespace CalvoRia.Pgp.Exceptions
{
	/// <summary>
	/// Thrown when Open file is invoked and the file is symmetricly and NOT public key encrypted
	/// </summary>
	public sealed class FileIsPBEEncryptedException : PGPException
	{
		public FileIsPBEEncryptedException(string message) : base(message)
        {
            // -102 marks data encrypted only with a password, as against -101 for any encryption.
            HResult = -102;
        }
        public FileIsPBEEncryptedException(string message, Exception underlying) : base(message, underlying)
        {
            HResult = -102;
        }
    }
}
namespace CalvoRia.Pgp.Exceptions
{
	/// <summary>
	/// Thrown when message integrity check fails
	/// </summary>
	public sealed class IntegrityCheckException : PGPException
	{
		public IntegrityCheckException(string message) : base(message)
        {
            HResult = -103;
        }
        public IntegrityCheckException(string message, Exception underlying) : base(message, underlying)
        {
            HResult = -103;
        }
    }
}
namespace CalvoRia.Pgp.Exceptions
{
	/// <summary>
	/// Thrown when Encryption key is expired 
	/// </summary>
	public sealed class KeyIsExpiredException : PGPException
	{
		public KeyIsExpiredException(string message) : base(message)
        {
            HResult = -104;
        }
        public KeyIsExpiredException(string message, Exception underlying) : base(message, underlying)
        {
            HResult = -104;
        }
    }
}
namespace CalvoRia.Pgp.Exceptions
{
	/// <summary>
	/// Thrown when an Encryption key is revoked by its owner
	/// </summary>
	public sealed class KeyIsRevokedException : PGPException
	{
		public KeyIsRevokedException(string message) : base(message)
        {
            HResult = -105;
        }
        public KeyIsRevokedException(string message, Exception underlying) : base(message, underlying)
        {
            HResult = -105;
        }
    }
}
namespace CalvoRia.Pgp.Exceptions
{
  /// <summary>
  /// Thrown when a file is being decrypted that is not encrypted by PGP
  /// </summary>
  public sealed class NonPGPDataException : PGPException
  {
    public NonPGPDataException(string message) : base(message)
    {
      HResult = -106;
    }

    public NonPGPDataException(string message, Exception underlying) : base(message, underlying)
    {
      HResult = -106;
    }
  }
}
namespace CalvoRia.Pgp.Exceptions
{
	/// <summary>
	/// Thrown when the supplied password is not correct
	/// </summary>
	public sealed class WrongPasswordException : PGPException
	{
		public WrongPasswordException(string message) : base(message)
        {
            HResult = -107;   
        }
        public WrongPasswordException(string message, Exception e) : base(message, e)
        {
            // -107 is what signing raises when the passphrase does not unlock the secret key.
            HResult = -107;
        }
    }
}
namespace CalvoRia.Pgp.Exceptions
{
	/// <summary>
	/// Thrown when the supplied Private key is not correct.
	/// For example when you try to decrypt some content encrypted with the public key of the X person 
	/// and then supply private Key from the Y person
	/// </summary>
	public sealed class WrongPrivateKeyException : PGPException
	{
		public WrongPrivateKeyException(string message) : base(message)
        {
            HResult = -108;
        }
        public WrongPrivateKeyException(string message, Exception underlying) : base(message, underlying)
        {
            HResult = -108;
        }
    }
}
namespace CalvoRia.Pgp.Exceptions
{
	/// <summary>
	/// Thrown when the supplied Public key is not correct.
	/// For example when you try to verify signature that signed with private signing key and the public key is not the correct Public key
	/// </summary>
	public class WrongPublicKeyException : PGPException
	{
		/// <summary>
		/// Unlike the other types here, this one is not sealed, so it can be derived from.
		/// </summary>
		public WrongPublicKeyException(string message) : base(message)
        {
            HResult = -109;
        }
        public WrongPublicKeyException(string message, Exception underlying) : base(message, underlying)
        {
            HResult = -109;
        }
    }
}
