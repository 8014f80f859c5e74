using System.IO;
using System.Security.Cryptography;

namespace CalvoRia.Base64
{
    /// <summary>
    /// Reads the bytes that the Base64 text of the underlying stream encodes; line breaks are skipped.
    /// </summary>
    public class Base64InputStream : CryptoStream
    {
        public Base64InputStream(Stream stream)
            : base(stream, new FromBase64Transform(FromBase64TransformMode.IgnoreWhiteSpaces), CryptoStreamMode.Read)
        {
        }
    }
}
