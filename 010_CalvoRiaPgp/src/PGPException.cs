using Org.BouncyCastle.Bcpg.OpenPgp;

namespace CalvoRia.Pgp {
    /// <summary>
    /// PGP SDK operation exception, the HResult property contains any of the error code constants:
    /// </summary>
    public class PGPException : PgpException
    {
        /// <summary>
        /// General Exception code
        /// </summary>
        public const int GeneralException = -100;

        /// <summary>
        /// FileIsEncrypted exception code
        /// </summary>
        public const int FileIsEncryptedException = -101;

        /// <summary>
        /// FileIsPBEEncrypted exception code
        /// </summary>
        public const int FileIsPBEEncryptedException = -102;

        /// <summary>
        /// IntegrityCheck exception code
        /// </summary>
        public const int IntegrityCheckException = -103;

        /// <summary>
        /// KeyIsExpired exception code
        /// </summary>
        public const int KeyIsExpiredException = -104;

        /// <summary>
        /// KeyIsRevoked exception code
        /// </summary>
        public const int KeyIsRevokedException = -105;

        /// <summary>
        /// NonPGPData exception code
        /// </summary>
        public const int NonPGPDataException = -106;

        /// <summary>
        /// WrongPassword exception code
        /// </summary>
        public const int WrongPasswordException = -107;

        /// <summary>
        /// WrongPrivateKey exception code
        /// </summary>
        public const int WrongPrivateKeyException = -108;

        /// <summary>
        /// WrongPublicKey exception code
        /// </summary>
        public const int WrongPublicKeyException = -109;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">The exception message</param>
        public PGPException(string message) : base(message)
		{
            // HResult is overwritten here, so every instance built through this constructor
            // reports GeneralException (-100); callers that switch on HResult cannot tell a wrong
            // password or an expired key from any other failure unless HResult is set again after
            // construction.
            HResult = GeneralException;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="e">The inner exception</param>
        public PGPException(string message, System.Exception e) : base(message, e)
		{
            // The inner exception's own HResult is not carried over: wrapping, for example, an
            // integrity failure still yields -100 here, so the specific cause can only be found by
            // inspecting the inner exception itself.
            HResult = GeneralException;
        }

    }
}
