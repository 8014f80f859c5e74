using System;
using System.Security.Cryptography.X509Certificates;

namespace CalvoRia.OpenSsl.Exceptions
{
    /// <summary>
    /// An exception indicating that provided certificate is expired.<br />
    /// 
    /// An underlying exception is accessible as <c>InnerException</c>.
    /// </summary>
    public sealed class CertificateIsExpiredException : OpenSslException
    {
        /// <summary>
        /// Builds the expired-certificate error with only a message and no inner exception.
        /// </summary>
        public CertificateIsExpiredException(String message) 
            : base(message)
        {
            // Callers can tell this error apart by its HResult of -104.
            this.HResult = -104;
        }

        public CertificateIsExpiredException(String message, Exception e) 
            : base(message, e)
        {
            this.HResult = -104;
        }
    }
}
