using System;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// <para>
    /// This class represents exception related to PGP operations.
    /// Use the HResult property to determine the type of the exception.
    /// </para>
    /// </summary>
    public class PGPException : PgpException
    {
        /// <summary>
        /// Exception General Exception
        /// </summary>
        public const int GeneralException = -100;
        /// <summary>
        /// Exception FileIs Encrypted Exception
        /// </summary>
        public const int FileIsEncryptedException = -101;
        /// <summary>
        /// Exception FileIs PBEEncrypted Exception
        /// </summary>
        public const int FileIsPBEEncryptedException = -102;
        /// <summary>
        /// Exception Integrity Check Exception
        /// </summary>
        public const int IntegrityCheckException = -103;
        /// <summary>
        /// Exception Key Is Expired Exception
        /// </summary>
        public const int KeyIsExpiredException = -104;
        /// <summary>
        /// Exception Key Is Revoked Exception
        /// </summary>
        public const int KeyIsRevokedException = -105;
        /// <summary>
        /// Exception NonPGPData Exception
        /// </summary>
        public const int NonPGPDataException = -106;
        /// <summary>
        /// Exception Wrong Password Exception
        /// </summary>
        public const int WrongPasswordException = -107;
        /// <summary>
        /// Exception Wrong PrivateKey Exception
        /// </summary>
        public const int WrongPrivateKeyException = -108;
        /// <summary>
        /// Exception Wrong PublicKey Exception
        /// </summary>
        public const int WrongPublicKeyException = -109;



        /// <summary>
        /// Initializes a new instance of the <see cref="PGPException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public PGPException(String message)
            : base(message)
        {
            // Every exception built here carries GeneralException as its HResult; callers that
            // switch on HResult see only that code unless a subclass sets another one.
            this.HResult = PGPException.GeneralException ;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="PGPException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="e">The inner exception.</param>
        public PGPException(String message, Exception e)
            : base(message,e )
        {
            // The inner exception is kept for the cause, but the HResult is still
            // GeneralException.
            this.HResult = PGPException.GeneralException;
        }
    }
}
