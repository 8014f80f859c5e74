using System;
using System.IO;
using System.Text;
using CalvoRia.OpenSsl;

namespace CalvoRia.Base64
{
    /// <summary>
    /// Base64 encoding of byte arrays, strings and files; with new lines the text is wrapped at 64
    /// characters as OpenSSL writes it.
    /// </summary>
    public static class Base64Util
    {
        public static string Encode(byte[] data, bool withNewLines)
        {
            using (MemoryStream result = new MemoryStream())
            {
                using (Base64OutputStream encoder = new Base64OutputStream(result, withNewLines))
                {
                    encoder.Write(data, 0, data.Length);
                }
                return Encoding.ASCII.GetString(result.ToArray());
            }
        }

        public static string Encode(string text, bool withNewLines)
        {
            return Encode(Encoding.UTF8.GetBytes(text), withNewLines);
        }

        public static void Encode(string inputFile, string outputFile, bool withNewLines)
        {
            using (Stream input = File.OpenRead(inputFile))
            using (Stream output = new Base64OutputStream(File.Create(outputFile), withNewLines))
            {
                input.CopyTo(output);
            }
        }

        public static byte[] Decode(string base64)
        {
            return Convert.FromBase64String(base64);
        }

        public static byte[] Decode(byte[] base64)
        {
            return Decode(Encoding.ASCII.GetString(base64));
        }

        public static void Decode(string inputFile, string outputFile)
        {
            using (Stream input = new Base64InputStream(File.OpenRead(inputFile)))
            using (Stream output = File.Create(outputFile))
            {
                input.CopyTo(output);
            }
        }

        public static bool IsPossiblyBase64(string text)
        {
            return IsPossiblyBase64(new MemoryStream(Encoding.ASCII.GetBytes(text)));
        }

        public static bool IsPossiblyBase64(Stream stream)
        {
            return stream.Length > 0 && OpenSslUtil.IsBase64(stream);
        }
    }
}
