/*
 * Wraps the PGP operations of the pgp field as Windows Runtime async actions and operations over
 * StorageFile objects. Each method runs on the thread pool through Task.Run and checks the
 * cancellation token once, before any file is opened. It then opens its inputs for reading and its
 * output for writing, and hands the streams to one synchronous pgp call. Output files are emptied
 * before writing, and the using blocks close them once that call returns. If cancellation is seen
 * at the start, actions do nothing and string operations return an empty string; a token cancelled
 * later does not stop work already begun.
 */
namespace CalvoRia.Pgp.WinRT {
    using System;
    using System.IO;
    using System.Runtime.InteropServices.WindowsRuntime;
    using System.Threading.Tasks;
    using Windows.Foundation;
    using Windows.Storage;

    public sealed partial class PgpLibrary {

        /// <summary>
        /// Password-based encryption that also reads a public key file. The data file's name is
        /// passed along with its content, and withIntegrityCheck comes from the instance rather
        /// than from the caller.
        /// </summary>
        public IAsyncAction EncryptStreamPBEAsync(StorageFile dataFile, StorageFile publicKeyFile, StorageFile encryptedFile, String password, bool asciiArmor) {
            return AsyncInfo.Run((cancellationToken) => Task.Run(async () => {
                if (!cancellationToken.IsCancellationRequested) {
                    using (Stream stream = await dataFile.OpenStreamForReadAsync()) {
                        using (Stream keyStream = await publicKeyFile.OpenStreamForReadAsync()) {
                            using (Stream enc = await encryptedFile.OpenStreamForWriteAsync()) {
                                // OpenStreamForWriteAsync keeps the file's existing bytes, so
                                // truncating first stops old content from trailing after a shorter
                                // result.
                                enc.SetLength(0);
                                pgp.EncryptStreamPBE(stream, dataFile.Name, keyStream, password, enc, asciiArmor, withIntegrityCheck);
                            }
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// Same as the overload above but without a key file, so only the password is supplied to
        /// pgp.EncryptStreamPBE.
        /// </summary>
        public IAsyncAction EncryptStreamPBEAsync(StorageFile dataFile, StorageFile encryptedFile, String password, bool asciiArmor) {
            return AsyncInfo.Run((cancellationToken) => Task.Run(async () => {
                if (!cancellationToken.IsCancellationRequested) {
                    using (Stream stream = await dataFile.OpenStreamForReadAsync()) {
                        using (Stream enc = await encryptedFile.OpenStreamForWriteAsync()) {
                            enc.SetLength(0);
                            pgp.EncryptStreamPBE(stream, dataFile.Name, password, enc, asciiArmor, withIntegrityCheck);
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// Reads the key file and returns the encrypted message as a string instead of writing it
        /// to a file.
        /// </summary>
        public IAsyncOperation<string> EncryptStringPBEAsync(StorageFile publicKeyFile, string message, string password) {
            return AsyncInfo.Run((cancellationToken) => Task.Run<string>(async () => {
                if (!cancellationToken.IsCancellationRequested) {
                    using (Stream keyStream = await publicKeyFile.OpenStreamForReadAsync()) {
                        return pgp.EncryptStringPBE(message, keyStream, password);
                    }
                }
                else {
                    // A cancelled call yields an empty string rather than throwing.
                    return string.Empty;
                }
            }));
        }

        /// <summary>
        /// Clear-signs the data file with the private key file, unlocked by privateKeyPassword.
        /// hashingAlgorithm is translated by convertHash before it reaches pgp.ClearSignStreamV3.
        /// </summary>
        public IAsyncAction ClearSignStreamAsync(StorageFile dataFile,
              StorageFile privateKeyFile,
              StorageFile outputFile,
              String privateKeyPassword,
              InternalHashAlgorithm hashingAlgorithm) {
            return AsyncInfo.Run((cancellationToken) => Task.Run(async () => {
                if (!cancellationToken.IsCancellationRequested) {
                    using (Stream stream = await dataFile.OpenStreamForReadAsync()) {
                        using (Stream privateKeyStream = await privateKeyFile.OpenStreamForReadAsync()) {
                            using (Stream outputStream = await outputFile.OpenStreamForWriteAsync()) {
                                // Truncated for the same reason as the encryption output, so no
                                // earlier file content survives past the signed text.
                                outputStream.SetLength(0);
                                pgp.ClearSignStreamV3(stream,
                                    privateKeyStream,
                                    privateKeyPassword,
                                    convertHash(hashingAlgorithm),
                                    outputStream);
                            }
                        }
                    }
                }
            }));
        }


        /// <summary>
        /// Takes the signing key from keyStore.Storage, chosen by userId, instead of from a key
        /// file, so only the data and output files are opened.
        /// </summary>
        public IAsyncAction ClearSignStreamKeyStoreAsync(StorageFile dataFile, StorageFile outputFile, KeyStoreRT2 keyStore, String userId, String privateKeyPassword, InternalHashAlgorithm hashingAlgorithm) {
            return AsyncInfo.Run((cancellationToken) => Task.Run(async () => {
                if (!cancellationToken.IsCancellationRequested) {
                    using (Stream stream = await dataFile.OpenStreamForReadAsync()) {
                        using (Stream outputStream = await outputFile.OpenStreamForWriteAsync()) {
                            outputStream.SetLength(0);
                            pgp.ClearSignStreamV3(stream, keyStore.Storage, userId, privateKeyPassword, convertHash(hashingAlgorithm), outputStream);
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// String counterpart of ClearSignStreamAsync: returns the signed text instead of writing
        /// an output file.
        /// </summary>
        public IAsyncOperation<String> ClearSignStringAsync(StorageFile privateKeyFile,
                  String message,
                  String privateKeyPassword,
                  InternalHashAlgorithm hashingAlgorithm) {
            return AsyncInfo.Run((cancellationToken) => Task.Run<String>(async () => {
                if (!cancellationToken.IsCancellationRequested) {
                    using (Stream privateKeyStream = await privateKeyFile.OpenStreamForReadAsync()) {
                        return pgp.ClearSignStringV3(message, privateKeyStream, privateKeyPassword, convertHash(hashingAlgorithm));
                    }
                }
                else {
                    return String.Empty;
                }
            }));
        }

        /// <summary>
        /// No file is opened here, so the lambda is synchronous. Task.Run still moves the signing
        /// off the caller's thread, and cancellation before the start gives an empty string.
        /// </summary>
        public IAsyncOperation<string> ClearSignStringKeyStoreAsync(string message, KeyStoreRT2 keyStore, string userId, string privateKeyPassword, InternalHashAlgorithm hashingAlgorithm) {
            return AsyncInfo.Run((cancellationToken) => Task.Run<string>(() => {
                if (!cancellationToken.IsCancellationRequested) {
                    return pgp.ClearSignStringV3(message, keyStore.Storage, userId, privateKeyPassword, convertHash(hashingAlgorithm));
                }
                else {
                    return String.Empty;
                }
            }));
        }
    }
}
