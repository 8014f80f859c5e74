using System;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Foundation.Metadata;
using Windows.Storage;

namespace CalvoRia.Pgp.WinJS
{
    /// <summary>
    /// Static members of KeyStoreRT, bound through the Static attribute on the class; callers reach
    /// them on the class itself, not on an instance. A store can be obtained three ways:
    /// OpenFileAsync reads an existing file and needs its password; OpenInMemory returns an empty
    /// store synchronously; the parameterless constructor also creates one. CheckPasswordAsync
    /// tests a password against a store file without returning the store. The Guid and member order
    /// form the binary contract, as on the other interfaces here.
    /// </summary>
    [Windows.Foundation.Metadata.ExclusiveTo(typeof(CalvoRia.Pgp.WinJS.KeyStoreRT))]
    [Windows.Foundation.Metadata.Guid(593725081, 16979, 17669, 156, 29, 12, 138, 201, 132, 67, 145)]
    [Version(17235968)]
    internal interface IKeyStoreRTStatic
    {
        //
        // Summary:
        //     Checks if the password which is currently set, is correct or not
        //
        // Parameters:
        //   keyStoreFile:
        //     Keystore File on the file system
        //
        //   password:
        //     The password to be checked
        //
        // Returns:
        //     password is correct or not
        IAsyncOperation<bool> CheckPasswordAsync([In] StorageFile keyStoreFile, [In] string password);
        //
        // Summary:
        //     Loads a KeyStore from an existing file
        //
        // Parameters:
        //   keystoreFile:
        //     Keystore file on the file system
        //
        //   keystorePassword:
        //     Keystore password
        //
        // Returns:
        //     KeyStore
        IAsyncOperation<KeyStoreRT> OpenFileAsync([In] StorageFile keystoreFile, [In] string keystorePassword);
        //
        // Summary:
        //     Opens a new empty KeyStore in memory
        //
        // Returns:
        //     KeyStore in memory
        KeyStoreRT OpenInMemory();
    }

    //
    // Remarks:    KeyStore It's a Store and a Manager for keys
    [DefaultInterface]
    [ExclusiveTo(typeof(CalvoRia.Pgp.WinJS.KeyStoreRT))]
    [Windows.Foundation.Metadata.Guid(3373056919, 16196, 20161, 170, 74, 101, 134, 164, 148, 229, 186)]
    [Version(17235968)]
    internal interface IKeyStoreRTClass
    {
        //
        // Summary:
        //     Adds a new user id to an existing key
        //
        // Parameters:
        //   keyId:
        //     Id of the key
        //
        //   privateKeyPassword:
        //     The password for the private key
        //
        //   newUserId:
        //     New user id
        void AddUserId([In] long keyId, [In] string privateKeyPassword, [In] string newUserId);
        //
        // Summary:
        //     Changes the primary user id of a key
        void ChangePrimaryUserId([In] long keyId, [In] string privateKeyPassword, [In] string newUserId);
        //
        // Summary:
        //     Change the user id of a key
        //
        // Parameters:
        //   keyId:
        //     Id of the key to alter
        //
        //   privateKeyPassword:
        //     The password for the private key
        //
        //   oldUserId:
        //     Old user id
        //
        //   newUserId:
        //     New user id
        //
        // Returns:
        //     Return true if there is a key to alter, returns false otherwise
        bool ChangeUserId([In] long keyId, [In] string privateKeyPassword, [In] string oldUserId, [In] string newUserId);
        //
        // Summary:
        //     Checks if the key store contains a key
        //
        // Parameters:
        //   userId:
        //     UserId whose corresponding key to check
        //
        // Returns:
        //     true If the key store contains a public key with such an identifier, false otherwise
        bool ContainsKey([In] string userId);
        //
        // Summary:
        //     Checks if the key store contains a private key
        //
        // Parameters:
        //   userId:
        //     UserId whose corresponding key to check
        //
        // Returns:
        //     true If the key store contains a private key with such an identifier, false otherwise
        bool ContainsPrivateKey([In] string userId);
        //
        // Summary:
        //     Checks if the key store contains a public key
        //
        // Parameters:
        //   userId:
        //     UserId whose corresponding key to check
        //
        // Returns:
        //     true If the key store contains a public key with such an identifier, false otherwise
        bool ContainsPublicKey([In] string userId);
        //
        // Summary:
        //     Removes a key pair from the key store
        //
        // Parameters:
        //   userId:
        //     UserId whose corresponding key needs to be removed
        //
        // Returns:
        //     true If the key was found and removed, false otherwise
        bool DeleteKeyPair([In] string userId);
        //
        // Summary:
        //     Removes a private key from the key store
        //
        // Parameters:
        //   userId:
        //     UserId whose corresponding key needs to be removed
        //
        // Returns:
        //     true If the key was found and removed, false otherwise
        bool DeletePrivateKey([In] string userId);
        //
        // Summary:
        //     Removes a public key from the key store
        //
        // Parameters:
        //   userId:
        //     UserId whose corresponding key needs to be removed
        //
        // Returns:
        //     true If the key was found and removed, false otherwise
        bool DeletePublicKey([In] string userId);
        //
        // Summary:
        //     Deletes a user id from a key
        //
        // Parameters:
        //   keyId:
        //     Id of the key
        //
        //   userId:
        //     A user id to be removed
        //
        // Returns:
        //     true If the user id is found and removed, false otherwise
        bool DeleteUserId([In] long keyId, [In] string userId);
        //
        // Summary:
        //     Exports a KeyRing (both the public and the private key) corresponding to the
        //     provided user-id to a file
        //
        // Parameters:
        //   toFile:
        //     The file in which the KeyRing data will be exported to
        //
        //   userId:
        //     The user id of the key pair
        //
        //   asciiArmor:
        //     true, if the key ring must be exported in ASCII armored format; false otherwise;
        //
        // Returns:
        //     Asynchronous operation
        IAsyncAction ExportKeyRingAsync([In] StorageFile toFile, [In] string userId, [In] bool asciiArmor);
        //
        // Summary:
        //     Export a private key corresponding to the provided user-id to a file
        //
        // Parameters:
        //   toFile:
        //     The file in which the private key data will be exported to
        //
        //   userId:
        //     The user id of the key
        //
        //   asciiArmor:
        //     true, if the key must be exported in ASCII armored format; false otherwise;
        //
        // Returns:
        //     Asynchronous operation
        IAsyncAction ExportPrivateKeyAsync([In] StorageFile toFile, [In] string userId, [In] bool asciiArmor);
        //
        // Summary:
        //     Export a public key corresponding to the provided user-id to a file
        //
        // Parameters:
        //   toFile:
        //     The file in which the key data will be exported to
        //
        //   userId:
        //     The user id of the key
        //
        //   asciiArmor:
        //     true, if the key must be exported in ASCII armored format; false otherwise;
        //
        // Returns:
        //     Asynchronous operation
        IAsyncAction ExportPublicKeyAsync([In] StorageFile toFile, [In] string userId, [In] bool asciiArmor);
        //
        // Summary:
        //     Gets the id of the key from its hex representation
        //
        // Parameters:
        //   keyIdHex:
        //     Hex key
        //
        // Returns:
        //     Key id
        long GetKeyIdForKeyIdHex([In] string keyIdHex);
        //
        // Summary:
        //     Gets the id of a key for given UserId
        //
        // Parameters:
        //   userId:
        //     UserId whose corresponding key to fetch its id
        //
        // Returns:
        //     Key id
        long GetKeyIdForUserId([In] string userId);
        //
        // Summary:
        //     Determines if public key is trusted
        //
        // Parameters:
        //   userId:
        //     UserId whose corresponding public key to check
        //
        // Returns:
        //     true If the public key is trusted, false if the public key is untrusted or the
        //     key is not found in the keystore
        bool IsTrusted([In] string userId);
        //
        // Summary:
        //     Removes all keys and certificates from the key store
        void Purge();
    }

    //
    // Summary:
    //     It's a Store and a Manager for keys
    [Version(17235968)]
    [Static(typeof(CalvoRia.Pgp.WinJS.IKeyStoreRTStatic), 17235968)]
    [Activatable(17235968)]
    public sealed class KeyStoreRT : IKeyStoreRTClass
    {
        //
        // Summary:
        //     Checks if the password which is currently set, is correct or not
        //
        // Parameters:
        //   keyStoreFile:
        //     Keystore File on the file system
        //
        //   password:
        //     The password to be checked
        //
        // Returns:
        //     password is correct or not
        public static extern IAsyncOperation<bool> CheckPasswordAsync([In] StorageFile keyStoreFile, [In] string password);
        //
        // Summary:
        //     Loads a KeyStore from an existing file
        //
        // Parameters:
        //   keystoreFile:
        //     Keystore file on the file system
        //
        //   keystorePassword:
        //     Keystore password
        //
        // Returns:
        //     KeyStore
        public static extern IAsyncOperation<KeyStoreRT> OpenFileAsync([In] StorageFile keystoreFile, [In] string keystorePassword);
        //
        // Summary:
        //     Opens a new empty KeyStore in memory
        //
        // Returns:
        //     KeyStore in memory
        public static extern KeyStoreRT OpenInMemory();

        /// <summary>
        /// Activatable lets callers construct KeyStoreRT with no arguments, in addition to the
        /// static factories; no file or password is supplied on this path.
        /// </summary>
        public extern KeyStoreRT();

        //
        // Summary:
        //     Adds a new user id to an existing key
        //
        // Parameters:
        //   keyId:
        //     Id of the key
        //
        //   privateKeyPassword:
        //     The password for the private key
        //
        //   newUserId:
        //     New user id
        public extern void AddUserId([In] long keyId, [In] string privateKeyPassword, [In] string newUserId);
        //
        // Summary:
        //     Changes the primary user id of a key
        public extern void ChangePrimaryUserId([In] long keyId, [In] string privateKeyPassword, [In] string newUserId);
        //
        // Summary:
        //     Change the user id of a key
        //
        // Parameters:
        //   keyId:
        //     Id of the key to alter
        //
        //   privateKeyPassword:
        //     The password for the private key
        //
        //   oldUserId:
        //     Old user id
        //
        //   newUserId:
        //     New user id
        //
        // Returns:
        //     Return true if there is a key to alter, returns false otherwise
        public extern bool ChangeUserId([In] long keyId, [In] string privateKeyPassword, [In] string oldUserId, [In] string newUserId);
        //
        // Summary:
        //     Checks if the key store contains a key
        //
        // Parameters:
        //   userId:
        //     UserId whose corresponding key to check
        //
        // Returns:
        //     true If the key store contains a public key with such an identifier, false otherwise
        public extern bool ContainsKey([In] string userId);
        //
        // Summary:
        //     Checks if the key store contains a private key
        //
        // Parameters:
        //   userId:
        //     UserId whose corresponding key to check
        //
        // Returns:
        //     true If the key store contains a private key with such an identifier, false otherwise
        public extern bool ContainsPrivateKey([In] string userId);
        //
        // Summary:
        //     Checks if the key store contains a public key
        //
        // Parameters:
        //   userId:
        //     UserId whose corresponding key to check
        //
        // Returns:
        //     true If the key store contains a public key with such an identifier, false otherwise
        public extern bool ContainsPublicKey([In] string userId);
        //
        // Summary:
        //     Removes a key pair from the key store
        //
        // Parameters:
        //   userId:
        //     UserId whose corresponding key needs to be removed
        //
        // Returns:
        //     true If the key was found and removed, false otherwise
        public extern bool DeleteKeyPair([In] string userId);
        //
        // Summary:
        //     Removes a private key from the key store
        //
        // Parameters:
        //   userId:
        //     UserId whose corresponding key needs to be removed
        //
        // Returns:
        //     true If the key was found and removed, false otherwise
        public extern bool DeletePrivateKey([In] string userId);
        //
        // Summary:
        //     Removes a public key from the key store
        //
        // Parameters:
        //   userId:
        //     UserId whose corresponding key needs to be removed
        //
        // Returns:
        //     true If the key was found and removed, false otherwise
        public extern bool DeletePublicKey([In] string userId);
        //
        // Summary:
        //     Deletes a user id from a key
        //
        // Parameters:
        //   keyId:
        //     Id of the key
        //
        //   userId:
        //     A user id to be removed
        //
        // Returns:
        //     true If the user id is found and removed, false otherwise
        public extern bool DeleteUserId([In] long keyId, [In] string userId);
        //
        // Summary:
        //     Exports a KeyRing (both the public and the private key) corresponding to the
        //     provided user-id to a file
        //
        // Parameters:
        //   toFile:
        //     The file in which the KeyRing data will be exported to
        //
        //   userId:
        //     The user id of the key pair
        //
        //   asciiArmor:
        //     true, if the key ring must be exported in ASCII armored format; false otherwise;
        //
        // Returns:
        //     Asynchronous operation
        public extern IAsyncAction ExportKeyRingAsync([In] StorageFile toFile, [In] string userId, [In] bool asciiArmor);
        //
        // Summary:
        //     Export a private key corresponding to the provided user-id to a file
        //
        // Parameters:
        //   toFile:
        //     The file in which the private key data will be exported to
        //
        //   userId:
        //     The user id of the key
        //
        //   asciiArmor:
        //     true, if the key must be exported in ASCII armored format; false otherwise;
        //
        // Returns:
        //     Asynchronous operation
        public extern IAsyncAction ExportPrivateKeyAsync([In] StorageFile toFile, [In] string userId, [In] bool asciiArmor);
        //
        // Summary:
        //     Export a public key corresponding to the provided user-id to a file
        //
        // Parameters:
        //   toFile:
        //     The file in which the key data will be exported to
        //
        //   userId:
        //     The user id of the key
        //
        //   asciiArmor:
        //     true, if the key must be exported in ASCII armored format; false otherwise;
        //
        // Returns:
        //     Asynchronous operation
        public extern IAsyncAction ExportPublicKeyAsync([In] StorageFile toFile, [In] string userId, [In] bool asciiArmor);
        //
        // Summary:
        //     Gets the id of the key from its hex representation
        //
        // Parameters:
        //   keyIdHex:
        //     Hex key
        //
        // Returns:
        //     Key id
        public extern long GetKeyIdForKeyIdHex([In] string keyIdHex);
        //
        // Summary:
        //     Gets the id of a key for given UserId
        //
        // Parameters:
        //   userId:
        //     UserId whose corresponding key to fetch its id
        //
        // Returns:
        //     Key id
        public extern long GetKeyIdForUserId([In] string userId);
        //
        // Summary:
        //     Determines if public key is trusted
        //
        // Parameters:
        //   userId:
        //     UserId whose corresponding public key to check
        //
        // Returns:
        //     true If the public key is trusted, false if the public key is untrusted or the
        //     key is not found in the keystore
        public extern bool IsTrusted([In] string userId);
        //
        // Summary:
        //     Removes all keys and certificates from the key store
        public extern void Purge();
    }
}
