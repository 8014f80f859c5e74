/*
 * Groups static helpers for UTF-8 conversion, argument checks and key handling. Key material given
 * as text or bytes becomes raw bytes in one of three ways. If it matches a pattern from
 * StringResolver, it is decoded as hex. If not, and Base64Util says it may be Base64, it is
 * decoded as Base64. Otherwise it is left unchanged. ToPrivateKey turns a certificate's private
 * key into a PrivateKey through BouncyCastle.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using CalvoRia.Base64;
using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Exceptions;
using Org.BouncyCastle.Security;

internal sealed class CryptoHelpers
{
    internal static DateTime ExpiryDate = new DateTime(2025, 5, 15);

    private static bool initialized = false;

    public CryptoHelpers()
    {
    }

    internal static void Activate()
    {
        ax.qu().dos(ax.qs(), ax.qw(45), (object[])null);
    }

    internal static byte[] EncodeUtf8(string a)
    {
        return Encoding.UTF8.GetBytes(a);
    }

    internal static string DecodeUtf8(byte[] a)
    {
        return Encoding.UTF8.GetString(a, 0, a.Length);
    }

    /// <summary>
    /// Null or empty input returns false. Besides the characters IsBase64Char accepts, '-' and '*'
    /// are also let through.
    /// </summary>
    internal static bool IsBase64String(string a)
    {
        if (string.IsNullOrEmpty(a))
        {
            return false;
        }

        for (var i = 0; i < a.Length; i++)
        {
            if (!IsBase64Char((int)a[i]) && a[i] != '-' && a[i] != '*')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The character codes accepted are A–Z, a–z, 0–9, '+', '/', '=', carriage return and line
    /// feed.
    /// </summary>
    internal static bool IsBase64Char(int a)
    {
        return a >= 65 && a <= 90 || a >= 97 && a <= 122 || a >= 48 && a <= 57 || a == 43 || a == 47 || a == 13 ||
               a == 10 || a == 61;
    }

    internal static void ThrowIfNull(object a, string b)
    {
        if (a == null)
        {
            throw new ArgumentNullException(b);
        }
    }

    internal static byte[] NormalizeKeyString(string a)
    {
        return NormalizeKeyBytes(Encoding.UTF8.GetBytes(a));
    }

    /// <summary>
    /// The pattern test runs before the Base64 test, so input that passes both is decoded by
    /// OpenSslUtil.HexToByteArray. Input that passes neither is returned as the same array it came
    /// in as.
    /// </summary>
    internal static byte[] NormalizeKeyBytes(byte[] a)
    {
        var inp = Encoding.UTF8.GetString(a);
        var value = StringResolver.ya(-523465259);
        if (Regex.Match(inp, value).Success)
        {
            a = OpenSslUtil.HexToByteArray(Encoding.UTF8.GetString(a));
        }
        else if (Base64Util.IsPossiblyBase64(Encoding.UTF8.GetString(a)))
        {
            a = Base64Util.Decode(Encoding.UTF8.GetString(a));
        }

        return a;
    }

    internal static byte[] NormalizeKeyText(string a)
    {
        return NormalizeKeyInput(Encoding.UTF8.GetBytes(a));
    }

    /// <summary>
    /// Follows the same order as NormalizeKeyBytes: the pattern match leads to hex decoding, then a
    /// possible Base64 match leads to Base64 decoding, and anything else is returned unchanged.
    /// </summary>
    internal static byte[] NormalizeKeyInput(byte[] a)
    {
        var inp = Encoding.UTF8.GetString(a);
        var value = StringResolver.ya(-523465259);
        if (Regex.Match(inp, value).Success)
        {
            a = OpenSslUtil.HexToByteArray(Encoding.UTF8.GetString(a));
        }
        else if (Base64Util.IsPossiblyBase64(Encoding.UTF8.GetString(a)))
        {
            a = Base64Util.Decode(Encoding.UTF8.GetString(a));
        }

        return a;
    }

    /// <summary>
    /// Throws WrongPrivateKeyException when the certificate has no private key. Otherwise it keeps
    /// only the private half of the key pair that DotNetUtilities builds from the certificate's
    /// key.
    /// </summary>
    internal static PrivateKey ToPrivateKey(X509Certificate2 a)
    {
        if (!a.HasPrivateKey)
        {
            throw new WrongPrivateKeyException(ax.qw(45));
        }

        return PrivateKey.FromBouncyCastleKey(DotNetUtilities.GetKeyPair(a.PrivateKey).Private);
    }
}
