using System;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Foundation.Metadata;
using Windows.Storage;

namespace CalvoRia.Pgp.WinJS
{
    /// <summary>
    /// Only KeyPairInformationRT may implement this interface (ExclusiveTo), and it is that class's
    /// default interface, so it carries the members callers see on the class. The Guid identifies
    /// the interface across the Windows Runtime boundary. Changing it, or the order or signatures
    /// of the members below, breaks callers built against the current metadata. The class declares
    /// no constructor and has no Activatable attribute, so callers cannot create an instance
    /// directly and must receive one from other code. CheckPassword is synchronous. Both exports
    /// return IAsyncAction, so a write failure shows up only when the action completes, not when
    /// the call returns.
    /// </summary>
    [DefaultInterface]
    [Windows.Foundation.Metadata.ExclusiveTo(typeof(CalvoRia.Pgp.WinJS.KeyPairInformationRT))]
    [Windows.Foundation.Metadata.Guid(707186433, 13145, 17630, 144, 76, 165, 89, 77, 233, 71, 53)]
    [Version(17235968)]
    internal interface IKeyPairInformationRTClass
    {
        //
        // Summary:
        //     Checks the password which is currently set
        //
        // Parameters:
        //   password:
        //     Password to check
        //
        // Returns:
        //     password is correct or not
        bool CheckPassword([In] string password);
        //
        // Summary:
        //     Exports the private key to a file
        //
        // Parameters:
        //   file:
        //     The file in which the result data will be exported to
        //
        //   asciiArmored:
        //     true, if the Private Key should be exported in ASCII armored format; false otherwise;
        //
        // Returns:
        //     Asynchronous operation
        IAsyncAction ExportPrivateKey([In] StorageFile file, [In] bool asciiArmored);
        //
        // Summary:
        //     Exports the public key to a file
        //
        // Parameters:
        //   file:
        //     The file in which the result data will be exported to
        //
        //   asciiArmored:
        //     true, if the Public Key should be exported in ASCII armored format; false otherwise;
        //
        // Returns:
        //     Asynchronous operation
        IAsyncAction ExportPublicKeyAsync([In] StorageFile file, [In] bool asciiArmored);
    }

    //
    // Summary:
    //     Holds information about a key
    [Version(17235968)]
    public sealed class KeyPairInformationRT : IKeyPairInformationRTClass
    {
        //
        // Summary:
        //     Checks the password which is currently set
        //
        // Parameters:
        //   password:
        //     Password to check
        //
        // Returns:
        //     password is correct or not
        public extern bool CheckPassword([In] string password);
        //
        // Summary:
        //     Exports the private key to a file
        //
        // Parameters:
        //   file:
        //     The file in which the result data will be exported to
        //
        //   asciiArmored:
        //     true, if the Private Key should be exported in ASCII armored format; false otherwise;
        //
        // Returns:
        //     Asynchronous operation
        public extern IAsyncAction ExportPrivateKey([In] StorageFile file, [In] bool asciiArmored);
        //
        // Summary:
        //     Exports the public key to a file
        //
        // Parameters:
        //   file:
        //     The file in which the result data will be exported to
        //
        //   asciiArmored:
        //     true, if the Public Key should be exported in ASCII armored format; false otherwise;
        //
        // Returns:
        //     Asynchronous operation
        public extern IAsyncAction ExportPublicKeyAsync([In] StorageFile file, [In] bool asciiArmored);
    }
}
