using System;

namespace CalvoRia.OpenSsl.Exceptions
{
    /// <summary>
    /// An exception indicating the <c>Signer</c> is unable to read
    /// the private key beacuse of wrong password provided.
    /// 
    /// <br />
    /// An underlying exception is accessible as <c>InnerException</c>.
    /// </summary>
    public sealed class WrongPasswordException : OpenSslException
    {
        public WrongPasswordException(String message) : base(message)
        {
            // Callers can tell a wrong password apart by its HResult of -107.
            this.HResult = -107;
        }

        /// <summary>
        /// Keeps the underlying error as the inner exception.
        /// </summary>
        public WrongPasswordException(String message, Exception e) : base(message, e)
        {
            this.HResult = -107;
        }
    }
}
