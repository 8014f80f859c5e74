/*
 * Gives the library an OpenPGP exception type derived from Bouncy Castle's PgpException, so a
 * catch for either type catches it, plus a table of negative error codes. Both constructors set
 * HResult to -100.
 */
using System;
using Org.BouncyCastle.Bcpg.OpenPgp;
namespace CalvoRia.Pgp
{
    public class PGPException : PgpException
    {
        /// <summary>
        /// The codes run downward from -100, one per kind of failure. These constructors assign
        /// only GeneralException.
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

        public PGPException(string message)
            : base(message)
        {
            // HResult holds the code, so a handler can branch on it without parsing the message.
            base.HResult = PGPException.GeneralException;
        }

        public PGPException(string message, System.Exception e)
            : base(message, e)
        {
            base.HResult = PGPException.GeneralException;
        }

    }
}
