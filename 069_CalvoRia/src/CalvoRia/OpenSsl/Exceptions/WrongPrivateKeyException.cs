using System;

namespace CalvoRia.OpenSsl.Exceptions
{
    /// <summary>
    /// An exception indicating the <c>Signer</c> is unable to read
    /// the private key beacuse of wrong format provided.<br />
    /// 
    /// An underlying exception is accessible as <c>InnerException</c>.
    /// </summary>
    public sealed class WrongPrivateKeyException : OpenSslException
    {
        public WrongPrivateKeyException(String message) : base(message)
        {
            // Callers can tell a bad private key apart by its HResult of -108.
            this.HResult = -108;
        }

        /// <summary>
        /// The signing paths raise this one, keeping the library's own error as the inner
        /// exception.
        /// </summary>
        public WrongPrivateKeyException(String message, Exception underlying)
            : base(message, underlying)
        {
            this.HResult = -108;
        }
    }
}
