using CalvoRia.Pgp.Exceptions;
using System;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Base class for all PGP related exceptions. It has one property that allows people to programatically identify the type of the exception. 
    /// (its <i>HResult</i>) The list od supported HResults is:
    ///
    /// <ul>
    /// <li> { PGPException.FileIsEncryptedException }   - The file that was uses as input is PGP encrypte </li>
    /// <li> { PGPException.FileIsPBEEncryptedException   ; }  - The file that was used as input is PGP encrypted using password encryption</li>
    /// <li> { PGPException.GeneralException              ; }  - General, high-level error code.</li>
    /// <li> {PGPException.IntegrityCheckException        ; }  - The integrity check on the input file, failed</li>
    /// <li> {PGPException.KeyIsExpiredException          ; }  - The keys you are using are expired</li>
    /// <li> {PGPException.KeyIsRevokedException          ; }  - The key that you are using is revoked</li>
    /// <li> {PGPException.NonPGPDataException          ; }  - The input data is not PGP</li>
    /// <li> {PGPException.WrongPasswordException          ; }  - Wrong passphrase fop the keys</li>
    /// <li> {PGPException.WrongPrivateKeyException        ; }  - Wront key, while decrypting</li>
    /// <li> {PGPException.WrongPublicKeyException          ; }  - Wront key, while encrypting</li>
    /// </ul>
    /// </summary>
    public class PGPException: Org.BouncyCastle.Bcpg.OpenPgp.PgpException
    {
        #region Error Codes
        /// <summary>
        /// General error code, this HResult is set to all generic exceptions
        /// </summary>
        public const int GeneralException = -100;
        /// <summary>
        /// Error code indicating that the input data is already PGP encrypted.
        /// 
        /// </summary>
        public const int FileIsEncryptedException = -101;
        /// <summary>
        /// Error code indicating that the input data is PGP encrypted using password encryption.
        /// 
        /// This one, is recognized as, part of the composite error code - {PGPException.FileIsEncryptedException}
        /// </summary>
        public const int FileIsPBEEncryptedException = -102;
        /// <summary>
        /// Error code indicating that the integrity check on the input data failed.
        /// </summary>
        public const int IntegrityCheckException = -103;
        /// <summary>
        /// Error code indicating that the provided PGP Key is expired.
        /// </summary>
        public const int KeyIsExpiredException = -104;
        /// <summary>
        /// Error code indicating that the provided PGP Key has been revoked.
        /// </summary>
        public const int KeyIsRevokedException = -105;
        /// <summary>
        /// Error code indicating that the input data is not OpenPGP data.
        /// </summary>
        public const int NonPGPDataException = -106;
        /// <summary>
        /// Error code indicating that the provided Password for symmetric encryption is wrong.
        /// </summary>
        public const int WrongPasswordException = -107;
        /// <summary>
        /// Error code indicating that the provided PGP Key is wrong.
        /// </summary>
        public const int WrongPrivateKeyException = -108;
        /// <summary>
        /// Error code indicating that the provided PGP Key is wrong.
        /// </summary>
        public const int WrongPublicKeyException = -109;

        #endregion

        /// <summary>
        /// Sets HResult to GeneralException so callers that switch on the numeric code see -100
        /// unless a subclass assigns a more specific code after this base constructor runs.
        /// </summary>
        public PGPException(string message) : base(message)
        {
            this.HResult = PGPException.GeneralException;
        }

        /// <summary>
        /// Keeps the wrapped exception as InnerException while still reporting GeneralException
        /// (-100) as HResult; subclasses that need another code must overwrite HResult after this
        /// runs.
        /// </summary>
        public PGPException(string message, Exception e) : base(message, e)
        {
            this.HResult = PGPException.GeneralException;
        }
    }
}
