/*
 * Exposes PGP encryption to Windows Runtime callers as IAsyncAction operations over storage files
 * or WinRT streams. Each overload checks cancellation once, then hands the plaintext, a recipient
 * key source and the output to the shared pgp engine's EncryptStream on a thread-pool task. The
 * overloads that read the key from a stream also pass the library-wide withIntegrityCheck setting.
 * A static helper maps the internal content-type enum onto the engine's enum.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.Storage;

namespace CalvoRia.Pgp.WinRT {
    public sealed partial class PgpLibrary : IPGPLibRTClass {

        /// <summary>
        /// Maps each known internal content type to its engine counterpart; any other value, such
        /// as an undefined cast integer, falls through to Binary.
        /// </summary>
        internal static CalvoRia.Pgp.ContentDataType convertContentType(InternalContentDataType comp) {
            switch (comp) {
                case InternalContentDataType.Binary:
                   return CalvoRia.Pgp.ContentDataType.Binary; 
                case InternalContentDataType.Text :
                    return CalvoRia.Pgp.ContentDataType.Text;
                case InternalContentDataType.Utf8 :
                    return CalvoRia.Pgp.ContentDataType.Utf8;
            }
            return Pgp.ContentDataType.Binary;
        }

        public IAsyncAction EncryptFileAsync(Windows.Storage.StorageFile dataFile, Windows.Storage.StorageFile publicKeyFile, Windows.Storage.StorageFile encryptedFile, bool asciiArmor) {

            // Cancellation is checked only before the work starts; once EncryptStream runs, the
            // token is not consulted again, so the action still completes if cancelled mid-way.
            return AsyncInfo.Run((cancellationToken) => Task.Run(async () => {
                if (cancellationToken.IsCancellationRequested) {
                    return;
                }

                using (var dataStream = await dataFile.OpenStreamForReadAsync()) {
                    using (var publicKeyStream = await publicKeyFile.OpenStreamForReadAsync()) {
                        using (var encryptedStream = await encryptedFile.OpenStreamForWriteAsync()) {
                            // OpenStreamForWriteAsync keeps existing content, so without
                            // truncation, writing 1 KB of ciphertext over a 4 KB file would leave
                            // 3 KB of old bytes after it.
                            encryptedStream.SetLength(0);
                            // The data file's name becomes the file-name label stored with the
                            // encrypted data.
                            this.pgp.EncryptStream(dataStream, dataFile.Name, publicKeyStream, encryptedStream, asciiArmor, this.withIntegrityCheck);
                        }
                    }
                }
            }));
        }

        public IAsyncAction EncryptFileAsync(IInputStream dataStream, IInputStream publicKeyStream, IOutputStream encryptedStream, bool asciiArmor) {

            return AsyncInfo.Run((cancellationToken) => Task.Run(async () => {

            if (cancellationToken.IsCancellationRequested) {
                return;
            }

            await Task.Run(() => {
                // The stream wrappers are never disposed here, so the caller keeps ownership of
                // the WinRT streams and must close them.
                var outputStream = encryptedStream.AsStreamForWrite();
                // Without a caller-supplied name, the fixed label "_CONSOLE" is stored.
                this.pgp.EncryptStream(dataStream.AsStreamForRead(), "_CONSOLE", publicKeyStream.AsStreamForRead(), outputStream, asciiArmor, this.withIntegrityCheck);
                // AsStreamForWrite returns a buffered wrapper, so flushing pushes the remaining
                // bytes into the IOutputStream before the action reports completion.
                outputStream.Flush();
            });
        }));

        }

            public IAsyncAction EncryptFileAsync(IInputStream dataStream, string fileNameLabel, IInputStream publicKeyStream, IOutputStream encryptedStream, 
                                               bool asciiArmor) {

                 return AsyncInfo.Run((cancellationToken) => Task.Run(async () => {

                if (cancellationToken.IsCancellationRequested) {
                    return;
                }

                await Task.Run(() => {
                    var outputStream = encryptedStream.AsStreamForWrite();
                    this.pgp.EncryptStream(dataStream.AsStreamForRead(), fileNameLabel, publicKeyStream.AsStreamForRead(), outputStream, asciiArmor, this.withIntegrityCheck);
                    outputStream.Flush();
                });
            }));
        }

        public IAsyncAction EncryptFileAsync(IInputStream dataStream, string fileNameLabel, KeyStoreRT2 keyStore, String userId, 
                                                   IOutputStream encryptedStream, bool asciiArmor) {
            return AsyncInfo.Run((cancellationToken) => Task.Run(async () => {

                if (cancellationToken.IsCancellationRequested) {
                    return;
                }

                await Task.Run(() => {
                    var outputStream = encryptedStream.AsStreamForWrite();
                    // The recipient key is looked up in keyStore.Storage by userId instead of
                    // being read from a key stream, and this engine call takes no integrity-check
                    // argument.
                    this.pgp.EncryptStream(dataStream.AsStreamForRead(), fileNameLabel, keyStore.Storage, userId, outputStream, asciiArmor);
                    outputStream.Flush();
                });
            }));
        }



    }
}
