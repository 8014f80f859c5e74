using System;

namespace NCiphers.Exceptions
{
  /// <summary>
  /// Exception thrown when a decryption fails due to the message / data decoding routine returning incorrect output.
  ///
  /// This can happen rarely due to implementation and/or usage errors but most often it is thrown when
  /// an incorrect decryption attempt is made with a wrong/corrupted key or a password.
  /// </summary>
   public class CipherException : Org.BouncyCastle.Crypto.InvalidCipherTextException
    {
        /// <summary>
        /// Deriving from InvalidCipherTextException lets existing BouncyCastle catch blocks also
        /// catch this type.
        /// </summary>
        public CipherException(string message) : base(message)
        {
        }

        /// <summary>
        /// The inner exception keeps the original failure available to callers.
        /// </summary>
        public CipherException(string message, Exception inner) : base(message, inner)
        {
        }
    } 
}
