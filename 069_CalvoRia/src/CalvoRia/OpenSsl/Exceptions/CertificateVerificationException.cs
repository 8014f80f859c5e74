using System;
using System.Security.Cryptography.X509Certificates;

namespace CalvoRia.OpenSsl.Exceptions
{
    /// <summary>
    /// An exception indicating that verification of the
    /// certificate (<see cref="X509Certificate2" />) cannot
    /// be completed.<br />
    /// 
    /// An underlying exception is accessible as <c>InnerException</c>.
    /// </summary>
    public sealed class CertificateVerificationException : OpenSslException
    {
        public CertificateVerificationException(String message) : base(message)
        {
            // The HResult of -110 is the same code CmsFormatException uses.
            this.HResult = -110;
        }

        /// <summary>
        /// Keeps the underlying error as the inner exception.
        /// </summary>
        public CertificateVerificationException(String message, Exception e) : base(message, e)
        {
            this.HResult = -110;
        }
    }
}
