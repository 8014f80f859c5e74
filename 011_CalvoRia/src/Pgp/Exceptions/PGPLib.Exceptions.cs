using System;

namespace CalvoRia.Pgp.Exceptions
{

    /// <summary>
    /// The exception is thrown if encrypted PBE data is used as public-key encrypted data.
    /// </summary>
    // ReSharper disable once InconsistentNaming
    public sealed class FileIsEncryptedException : PGPException
    {
        public FileIsEncryptedException(string message) : base(message)
        {
            HResult = FileIsEncryptedException;
        }

        public FileIsEncryptedException(string message, Exception underlying) : base(message, underlying)
        {
            HResult = FileIsEncryptedException;
        }
    }

    /// <summary>
    /// The exception is thrown when the passphrase-based encrypted data is detected as public encrypted data
    /// </summary>
    public sealed class FileIsPBEEncryptedException : PGPException
    {
        public FileIsPBEEncryptedException(string message) : base(message)
        {
            HResult = FileIsPBEEncryptedException;
        }

        public FileIsPBEEncryptedException(string message, Exception underlying) : base(message, underlying)
        {
            HResult = FileIsPBEEncryptedException;
        }
    }

    /// <summary>
    /// Checks the MDC trailers and other data at the end of Encrypted, Compressed. Signed or literal data.
    /// The Exception is thrown if such data is corrupted.
    /// </summary>
    public sealed class IntegrityCheckException : PGPException
    {
        public IntegrityCheckException(string message) : base(message)
        {
            HResult = IntegrityCheckException;
        }

        public IntegrityCheckException(string message, Exception underlying) : base(message, underlying)
        {
            HResult = IntegrityCheckException;
        }
    }

    /// <summary>
    /// Thrown when a key needed for the operation has passed its expiry time.
    /// </summary>
    public sealed class KeyIsExpiredException : PGPException
    {
        public KeyIsExpiredException(string message) : base(message)
        {
            HResult = KeyIsExpiredException;
        }

        public KeyIsExpiredException(string message, Exception underlying) : base(message, underlying)
        {
            HResult = KeyIsExpiredException;
        }
    }

    /// <summary>
    /// Thrown when a key needed for the operation has been revoked.
    /// </summary>
    public sealed class KeyIsRevokedException : PGPException
    {
        public KeyIsRevokedException(string message) : base(message)
        {
            HResult = KeyIsRevokedException;
        }

        public KeyIsRevokedException(string message, Exception underlying) : base(message, underlying)
        {
            HResult = KeyIsRevokedException;
        }
    }

    /// <summary>
    /// Thrown when the input is not recognized as OpenPGP data.
    /// </summary>
    public sealed class NonPGPDataException : PGPException
    {
        public NonPGPDataException(string message) : base(message)
        {
            HResult = NonPGPDataException;
        }

        public NonPGPDataException(string message, Exception underlying) : base(message, underlying)
        {
            HResult = NonPGPDataException;
        }
    }

    /// <summary>
    /// Thrown when the password does not unlock the secret key.
    /// </summary>
    public sealed class WrongPasswordException : PGPException
    {
        public WrongPasswordException(string message) : base(message)
        {
            HResult = WrongPasswordException;
        }

        public WrongPasswordException(string message, Exception e) : base(message, e)
        {
            HResult = WrongPasswordException;
        }
    }

    /// <summary>
    /// Thrown when the private key supplied does not match the data.
    /// </summary>
    public sealed class WrongPrivateKeyException : PGPException
    {
        public WrongPrivateKeyException(string message) : base(message)
        {
            HResult = WrongPrivateKeyException;
        }

        public WrongPrivateKeyException(string message, Exception underlying) : base(message, underlying)
        {
            HResult = WrongPrivateKeyException;
        }
    }

    /// <summary>
    /// this exception is thrown when the data can not be verified by public key
    /// </summary>
    public class WrongPublicKeyException : PGPException
    {
        public WrongPublicKeyException(string message) : base(message)
        {
            HResult = WrongPublicKeyException;
        }

        public WrongPublicKeyException(string message, Exception underlying) : base(message, underlying)
        {
            HResult = WrongPublicKeyException;
        }
    }

 
}
