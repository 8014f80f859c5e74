/*
 * Exposes a KeyPairInformation to WinRT callers through three methods. Each one gets the
 * underlying object with Worker.unwrap, makes its call inside Worker.withLocalRef, and is passed
 * to one of Worker's runners. CheckPassword returns the wrapped check's Boolean. Both export
 * methods open the StorageFile for writing, truncate it, write the key, flush, and then release
 * the stream.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using CalvoRia.Pgp;
using Windows.Storage;
using Windows.System.Threading;
using Windows.Foundation;
using System.IO;

namespace CalvoRia.Pgp.WinRT
{
    public enum KeyAlgorithm  {Rsa, ElGamal, Ec}

    public sealed class KeyPairInformationRT
    {
    #region IWinRT implemenation

        public bool CheckPassword(string password)
        {
          return Worker.RunSynchronous<Boolean>( () => 
          {
              return Worker.withLocalRef<KeyPairInformation, Boolean>( Worker.unwrap<KeyPairInformationRT, KeyPairInformation>(this), (local) => {
                // The password is turned into a char array, so a null password throws
                // NullReferenceException.
                return local.CheckPassword(password.ToCharArray());
              });
            });
        }
        public IAsyncAction ExportPrivateKey(StorageFile file, Boolean asciiArmored)
        {
          return Worker.RunSynchronously(async () =>
          {
            System.IO.Stream outputStream = await file.OpenStreamForWriteAsync();
            // Truncating matters when the file already exists: without it, a key shorter than the
            // old contents would leave stale trailing bytes.
            outputStream.SetLength(0);
            Worker.withLocalRef<KeyPairInformation, object>( Worker.unwrap<KeyPairInformationRT, KeyPairInformation>(this), (local) => {
              local.ExportPrivateKey(outputStream, asciiArmored);
              // The callback must return a value, so it returns null because the export has no
              // result.
              return null;
            });
            await outputStream.FlushAsync();
            outputStream.Dispose();
          });
        }

        public IAsyncAction ExportPublicKeyAsync(StorageFile file, Boolean asciiArmored)
        {
            return Worker.RunSynchronously(async () =>
            {
              // The using block disposes the stream even if the export or the flush throws.
              using ( Stream outputStream = await file.OpenStreamForWriteAsync() )
              {
                outputStream.SetLength(0);
                Worker.withLocalRef<KeyPairInformation, object>(Worker.unwrap<KeyPairInformationRT, KeyPairInformation>(this), (local) => {
                  local.ExportPublicKey(outputStream, asciiArmored);
                  return null;
                });
                await outputStream.FlushAsync();
              }
            });
        }
    #endregion

    }

}
