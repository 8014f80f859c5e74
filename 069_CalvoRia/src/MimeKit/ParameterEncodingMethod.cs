using System.Text;

namespace MimeKit
{
    /// <summary>
    /// Encoding method for parameter values.
    /// </summary>
    /// <remarks>
    /// RFC2231 extended parameter values allow for continuations and charsets.
    /// </remarks>
    public enum ParameterEncodingMethod
    {
        /// <summary>
        /// Use the default parameter value encoding method.
        /// </summary>
        Default,

        /// <summary>
        /// Use RFC2231 parameter value encoding.
        /// </summary>
        Rfc2231,

        /// <summary>
        /// Use RFC2047 parameter value encoding.
        /// </summary>
        Rfc2047
    }
}
