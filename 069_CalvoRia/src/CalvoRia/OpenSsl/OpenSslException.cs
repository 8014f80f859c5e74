using System;
using System.Security.Permissions;

namespace CalvoRia.OpenSsl
{
    /// <summary>
    /// Class representing the exceptions thrown by the library. 
    /// </summary>
    [Serializable]
    public class OpenSslException : Exception
    {
        /// <summary>
        /// General exception - unspecified error occurred
        /// </summary>
        public const int GeneralException = -100;
        /// <summary>
        /// Exception for encrypted file. Encrypted files are not accepted by the library
        /// </summary>
        public const int FileIsEncryptedException = -101;

        /// <summary>
        /// Exception for password encrypted file. Password encrypted files are not accepted by the library
        /// </summary>
        public const int FileIsPasswordEncryptedException = -102;

        /// <summary>
        /// Exception for failed integrity check of the data. Indicates for corrupted file
        /// </summary>
        public const int IntegrityCheckException = -103;
        /// <summary>
        /// Exception thrown when certificate used in process is expired
        /// </summary>
        public const int CertificateIsExpiredException = -104;
        /// <summary>
        /// Exception thrown when certificate is revoked
        /// </summary>
        public const int CertificateRevokedException = -105;
        /// <summary>
        /// Indicates that the data is not SSL
        /// </summary>
        public const int NonSslDataException = -106;
        /// <summary>
        /// Exception thrown indicating that incorrect password for cipher is supplied
        /// </summary>
        public const int WrongPasswordException = -107;
        /// <summary>
        /// Exception thrown indicating that incorrect private key is supplied (decryption)
        /// </summary>
        public const int WrongPrivateKeyException = -108;
        /// <summary>
        /// Exception thrown indicating that incorrect public key is supplied (Encryption)
        /// </summary>
        public const int WrongPublicKeyException = -109;

        /// <summary>
        /// Exception indicating that verification failed - either a CRL(SSL verification) or signature verification (PGP verification)
        /// </summary>
        public const int CertificateVerificationException = -110;

        /// <summary>
        /// Exception indicating corrupted CMS data
        /// </summary>
        public const int CmsFormatException = -111;
        
        /// <summary>
        /// Constructor allowing to specify exception description 
        /// </summary>
        /// <param name="message">description why the exception is thrown</param>
        public OpenSslException(string message) : this(message, null) { }

        
        /// <summary>
        /// Constructor allowing to specify exception description and an underlying system exception
        /// </summary>
        /// <param name="message">description why the exception is thrown</param>
        /// <param name="e">Underlying cryptographic exception</param>
        public OpenSslException(string message, Exception e) : base(message, e)
        { 
            // Both constructors end here, because the message-only one chains to this one with a
            // null cause, so every instance starts with HResult -100 (GeneralException), whatever
            // the message. The HResult of an inner exception is not carried over, so a cause with
            // its own code still leaves this at -100. On .NET Framework 4.0 the HResult setter is
            // protected, so only a derived class can replace this value with one of the specific
            // codes above.
            HResult = GeneralException;
        }
    }
}
