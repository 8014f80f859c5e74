using System;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.Storage;

namespace CalvoRia.Pgp.WinJS
{
    /// <summary>
    /// Windows Runtime enums cross the boundary as their integer values. Rsa, ElGamal and Ec are
    /// numbered explicitly, so reordering or inserting members never renumbers them. Changing a
    /// number breaks callers that stored or compare the old value.
    /// </summary>
    [Version(17235968)]
    public enum KeyAlgorithm
    {
        /// <summary>
        /// Zero is both Rsa and the default value of an uninitialised KeyAlgorithm, so an unset
        /// field reads as Rsa.
        /// </summary>
        Rsa = 0,
        ElGamal = 1,
        Ec = 2
    }

    //
    // Summary:
    //     Error type enumeration

    [Version(17235968)]
    public enum PGPErrorStatus
    {
        //
        // Summary:
        //     unknown error
        Unknown = 0,
        //
        // Summary:
        //     general pgp error
        GeneralPgpError = 1,
        //
        // Summary:
        //     cannot decrypt the next file, as the current file is encrypted
        FileIsEncrypted = 2,
        //
        // Summary:
        //     the file is pbe encrypted, you need to use pbe decryption to decipher it
        FileIsPBEEncrypted = 3,
        //
        // Summary:
        //     media errors and other corruptions
        FileIsCorrupted = 4,
        //
        // Summary:
        //     key is expired
        KeyIsExpired = 5,
        //
        // Summary:
        //     key is revoked
        KeyIsRevoked = 6,
        //
        // Summary:
        //     invalid pgp data input, not correct pgp armored message or not pgp public key
        NonPGPData = 7,
        //
        // Summary:
        //     password protected error
        WrongPassword = 8,
        //
        // Summary:
        //     throws when secret key which does not match a public key (decryption) is provided
        WrongPrivateKey = 9,
        //
        // Summary:
        //     throws when public key which does not match a secret key (encryption) is provided
        WrongPublicKey = 10
    }

    /// <summary>
    /// Static side of PGPError. GetStatus takes the HRESULT as a signed int, as COM error codes are
    /// passed; failure codes have the high bit set, so they arrive as negative numbers. It turns
    /// the code into a PGPErrorStatus that callers can switch on.
    /// </summary>
    [Windows.Foundation.Metadata.ExclusiveTo(typeof(CalvoRia.Pgp.WinJS.PGPError))]
    [Windows.Foundation.Metadata.Guid(713923133, 29357, 17589, 150, 222, 170, 154, 104, 75, 130, 109)]
    [Version(17235968)]
    internal interface IPGPErrorStatic
    {
        //
        // Summary:
        //     Returns the error codes belonging to native DLL as corresponding WinRT status
        //     enumerations
        //
        // Parameters:
        //   hresult:
        //     COM error code
        //
        // Returns:
        //     error code convert to WinRT COM enumeration
        PGPErrorStatus GetStatus([In] int hresult);
    }

    /// <summary>
    /// PGPError is both activatable and has statics. GetStatus is static, so mapping an error code
    /// needs no instance.
    /// </summary>
    [Activatable(17235968)]
    [Version(17235968)]
    [Static(typeof(CalvoRia.Pgp.WinJS.IPGPErrorStatic), 17235968)]
    public sealed class PGPError : IPGPErrorClass
    {
        //
        // Summary:
        //     Returns the error codes belonging to native DLL as corresponding WinRT status
        //     enumerations
        //
        // Parameters:
        //   hresult:
        //     COM error code
        //
        // Returns:
        //     error code convert to WinRT COM enumeration
        public static extern PGPErrorStatus GetStatus([In] int hresult);

        /// <summary>
        /// The parameterless constructor is required by Activatable; GetStatus does not depend on
        /// any instance.
        /// </summary>
        public extern PGPError();
    }
}
