/*
 * Extends the BouncyCastle PgpException with negative integer error-code constants, and both
 * constructors store the general code in HResult.
 */
using System;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace CalvoRia.Pgp
{
    public class PGPException : PgpException
    {
        /// <summary>
        /// Codes run from -100 down to -109, one for each kind of failure.
        /// </summary>
        public const int GeneralException = -100;
        public const int FileIsEncryptedException = -101;
        public const int FileIsPBEEncryptedException = -102;
        public const int IntegrityCheckException = -103;
        public const int KeyIsExpiredException = -104;
        public const int KeyIsRevokedException = -105;
        public const int NonPGPDataException = -106;
        public const int WrongPasswordException = -107;
        public const int WrongPrivateKeyException = -108;
        public const int WrongPublicKeyException = -109;



        public PGPException(String message) : base(message)
        {
            this.HResult = GeneralException;
        }

        public PGPException(String message, Exception e)
            : base(message, e)
        {
            // Wrapping an inner exception leaves the code unchanged, so HResult still holds the
            // general value.
            this.HResult = GeneralException;
        }

       
    }
}
