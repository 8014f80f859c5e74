using System;

namespace CalvoRia.OpenSsl.Exceptions
{
    /// <summary>
    /// An exception indicating a signed content is not in a CMS format or there
    /// is one or more malformed tags.<br />
    /// 
    /// An underlying exception is accessible as <c>InnerException</c>.
    /// </summary>
    public sealed class CmsFormatException : OpenSslException
    {
        public CmsFormatException(String message)
            : base(message)
        {
            // The HResult of -110 is shared with CertificateVerificationException, so the code
            // alone cannot tell the two apart.
            this.HResult = -110;
        }

        /// <summary>
        /// Keeps the underlying error as the inner exception.
        /// </summary>
        public CmsFormatException(String message, Exception e)
            : base(message, e)
        {
            this.HResult = -110;
        }
    }
}
