/*
 * Declares the enumerations that WinRT callers pass for hash, compression, cipher, content type
 * and curve choices, plus internal error kinds and owner trust levels. Most public enums have an
 * Internal twin with the same member names and numeric values, so a value converts between them by
 * an integer cast. KeyAlgorithm in the key pair wrapper gets the default values Rsa 0, ElGamal 1
 * and Ec 2, which match InternalKeyAlgorithm.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using CalvoRia.Pgp;
using Windows.Storage;
using Windows.Foundation;
using Windows.Storage.Streams;
using CalvoRia.Pgp.WinRT;

#region IWinRTclass help classes


namespace CalvoRia.Pgp.WinRT
{
#region Complex metadata interface definition

#pragma warning disable 649 

    /// <summary>
    /// The numbers do not follow declaration order: Sha256 is 1 and Sha224 is 4. Convert by value,
    /// never by position; for example, the fifth member, Sha512, is 3.
    /// </summary>
    public enum HashAlgorithm                
    {
        Sha1 = 0,
        Sha224 = 4,
        Sha256 = 1,
        Sha384 = 2,
        Sha512 = 3,
        Md5 = 5,
        Md2 = 7,
        RipeMD160 = 6
    }

    public enum CompressionAlgorithm {
      Zlib = 0,
      Zip = 1,
      Bzip2 = 2,
      Uncompressed = 3
    } 

    public enum CypherAlgorithm {
        TripleDes = 0,
        Cast5 = 1,
        Blowfish = 2,
        Aes128 = 3,
        Aes192 = 4,
        Aes256 = 5,
        Twofish = 6,
        Des = 7,
        Safer = 8,
        Idea = 9
    }

    public enum ContentDataType
    {
      Binary,
      Text,
      Utf8
    }

    public enum InternalCompressionAlgorithm
    {
      Zlib = 0,
      Zip = 1,
      Bzip2 = 2,
      Uncompressed = 3
    }

    public enum InternalContentDataType
    {
      Binary = 0,
      Text = 1,
      Utf8 = 2
    }

    public enum InternalCypherAlgorithm
    {
        TripleDes = 0,
        Cast5 = 1,
        Blowfish = 2,
        Aes128 = 3,
        Aes192 = 4,
        Aes256 = 5,
        Twofish = 6,
        Des = 7,
        Safer = 8,
        Idea = 9
    }

    public enum EllipticCurve
    {
      P256 = 0,
      P384 = 1,
      P521 = 2
    }

    public enum InternalHashAlgorithm
    {
        Sha1 = 0,
        Sha224 = 4,
        Sha256 = 1,
        Sha384 = 2,
        Sha512 = 3,
        Md5 = 5,
        Md2 = 7,
        RipeMD160 = 6
    }

    public enum InternalKeyAlgorithm
    {
      Rsa = 0,
      ElGamal = 1,
      Ec = 2
    }

    /// <summary>
    /// Internal only: these kinds are not visible to WinRT callers.
    /// </summary>
    internal enum PGPErrorKind
    {
        Unknown = 0,
        GeneralPgpError = 1,
        FileIsEncrypted = 2,
        FileIsPBEEncrypted = 3,
        FileIsCorrupted = 4,
        KeyIsExpired = 5,
        KeyIsRevoked = 6,
        NonPGPData = 7,
        WrongPassword = 8,
        WrongPrivateKey = 9,
        WrongPublicKey = 10
    }

    /// <summary>
    /// Unknown and None share 0, so OwnerTrustLevel.Unknown == OwnerTrustLevel.None is true. The
    /// rising values of 60, 120 and 255 let trust be ranked numerically.
    /// </summary>
    public enum OwnerTrustLevel
    {
        Unknown = 0,
        None = 0,
        Marginal = 60,
        Trusted = 120,
        Ultimate = 255
    }

#pragma warning restore 649

#endregion

}
#endregion
