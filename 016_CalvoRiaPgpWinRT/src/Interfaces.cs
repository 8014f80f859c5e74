using System;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.Storage;
using Windows.Storage.Streams;

namespace CalvoRia.Pgp.WinRT
{
    // The component's interfaces, after 027's IPGPLibRT.cs, IKeyStoreRT.cs, IKeyPairInformationRT.cs
    // and IPGPErrors.cs (written for 016's classes, which 027's files do not name).

    /// <summary>
    /// Members of PgpLibrary that it implements through this interface only.
    /// </summary>
    [ExclusiveTo(typeof(CalvoRia.Pgp.WinRT.PgpLibrary))]
    [Version(17760265u)]
    internal interface IPGPLibRTClass
    {
        IAsyncAction ClearSignFileAsync(StorageFile dataFile, StorageFile privateKeyFile, StorageFile outputFile, string privateKeyPassword, InternalHashAlgorithm hashingAlgorithm);
        IAsyncAction ClearSignFileAsync(StorageFile dataFile, KeyStoreRT2 keyStore, string userId, string privateKeyPassword, StorageFile outputFile, InternalHashAlgorithm hashingAlgorithm);
        IAsyncOperation<string> ClearSignStringAsync(string message, StorageFile privateKeyFile, string privateKeyPassword, InternalHashAlgorithm hashingAlgorithm);
        IAsyncOperation<string> ClearSignStringAsync(string message, KeyStoreRT2 keyStore, string userId, string privateKeyPassword, InternalHashAlgorithm hashingAlgorithm);
        IAsyncOperation<string> DecryptStreamAsync(StorageFile encryptedFile, StorageFile privateKeyFile, StorageFile outputFile, string privateKeyPassword);
        IAsyncOperation<string> DecryptStreamAsync(StorageFile encryptedFile, KeyStoreRT2 keyStore, string privateKeyPassword, StorageFile outputFile);
        IAsyncOperation<string> DecryptStreamAsync(IInputStream encryptedStream, KeyStoreRT2 keyStore, string privateKeyPassword, IOutputStream outputStream);
    }

    [ExclusiveTo(typeof(CalvoRia.Pgp.WinRT.KeyStoreRT2))]
    [Version(17760265u)]
    internal interface IKeyStoreRTClass
    {
    }

    /// <summary>
    /// Static members of KeyStoreRT2, bound through the Static attribute on the class.
    /// </summary>
    [ExclusiveTo(typeof(CalvoRia.Pgp.WinRT.KeyStoreRT2))]
    [Version(17760265u)]
    internal interface IKeyStoreRTStatic
    {
        IAsyncOperation<bool> CheckPasswordAsync(StorageFile keyStoreFile, string password);
        IAsyncOperation<KeyStoreRT2> OpenFileAsync(StorageFile keystoreFile, string keystorePassword);
        KeyStoreRT2 OpenInMemory();
    }

    [ExclusiveTo(typeof(CalvoRia.Pgp.WinRT.KeyPairInformationAdapter))]
    [Version(17760265u)]
    internal interface IKeyPairInformationRTClass
    {
        bool CheckPassword(string password);
        IAsyncAction ExportPrivateKey(StorageFile file, bool asciiArmored);
        IAsyncAction ExportPublicKeyAsync(StorageFile file, bool asciiArmored);
    }

    /// <summary>
    /// Static side of PgpErrorStatusMapper: maps an error code to a PGPErrorKind.
    /// </summary>
    [ExclusiveTo(typeof(CalvoRia.Pgp.WinRT.PgpErrorStatusMapper))]
    [Version(17760265u)]
    internal interface IPGPErrorStatic
    {
        PGPErrorKind GetStatus(int hresult);
    }

    [ExclusiveTo(typeof(CalvoRia.Pgp.WinRT.PgpErrorStatusMapper))]
    [Version(17760265u)]
    internal interface IPGPErrorClass
    {
    }
}
