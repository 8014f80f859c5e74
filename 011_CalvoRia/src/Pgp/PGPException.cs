/*
 * Base exception for this library's OpenPGP errors; it extends BouncyCastle's PgpException and
 * tags each instance with a numeric HResult code.
 */
using System;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Security;
using BouncyCastleAlgorithms = Org.BouncyCastle.Bcpg.OpenPgp.PgpEncryptedData;
using CalvoRia.BC;

namespace CalvoRia.Pgp
{
    // ReSharper disable once InconsistentNaming
    public class PGPException : PgpException
    {
        public PGPException(string message) : base(message)
        {
            // -100 marks a general error; the subclasses overwrite it with their own code after
            // this constructor runs.
            HResult = GeneralException;
        }

        public PGPException(string message, Exception e) : base(message, e)
        {
            HResult = GeneralException;
        }

        /// <summary>
        /// Codes run from -100 downward, with one per exception type, named after that type.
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
    }

}
