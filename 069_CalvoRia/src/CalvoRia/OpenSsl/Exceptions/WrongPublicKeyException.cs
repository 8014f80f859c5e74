using System;

namespace CalvoRia.OpenSsl.Exceptions
{
    /// <summary>
    /// An exception indicating the <c>Verifier</c> is unable to read
    /// the provided public key beacuse of wrong format.
    /// An underlying exception is accessible as <c>InnerException</c>.
    /// </summary>
    public sealed class WrongPublicKeyException : OpenSslException
    {
       public WrongPublicKeyException(String message) : base(message) {
            // Callers can tell a bad public key apart by its HResult of -109.
            this.HResult = -109;
        }

        /// <summary>
        /// The byte-array verification path raises this one, keeping the library's own error as the
        /// inner exception.
        /// </summary>
        public WrongPublicKeyException(String message, Exception underlying)
            : base(message, underlying) {
            this.HResult = -109;
        }
    }
}
