using CalvoRia.Pgp;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace CalvoRia.Pgp.WinRT
{
    /// <summary>
    /// PGPLib API for Windows Store/RT applications.
    /// </summary>
    public sealed partial class PgpLibrary : IPGPLibRTClass
    {
        #region Signing

        /// <summary>
        /// Signs a StorageFile with PGP key.
        /// </summary>
        /// <param name="dataFile">Input StorageFile that will be signed</param>
        /// <param name="keyStore">Contains the private key that will be used to sign.</param>
        /// <param name="userId">Input a string representing the user identification for the key requested e.g. "name" or "name &lt;email&gt;".
        /// If multiple keys are available, all key will be checked until a match is found. If you provide a NULL string or empty string and the keystore
        /// contains only one key, this key will be used without any userID comparison. If you provide a NULL string, the keystore contains multiple keys and
		/// one of the keys doesn't have a user name at all, this key will be used without any comparison.</param>
        /// <param name="privateKeyPassword">Private key password</param>
        /// <param name="outputFile">Output StorageFile that will contain the result after signing.</param>
        /// <param name="asciiArmor">Indicates whether the result StorageFile should be ASCII armored or not.</param>
        /// <returns>The operation may fail with multiple errors, for example not able to access file.
        /// To get a detailed error message check the last PGPException.getMessage()</returns>
        public IAsyncAction SignFileAsync(StorageFile dataFile, KeyStoreRT2 keyStore, string userId, string privateKeyPassword, StorageFile outputFile, bool asciiArmor)
        {
            // Argument checks run synchronously before AsyncInfo.Run, so a null argument throws at
            // the call itself, not when the returned operation is awaited.
            if (dataFile == null)
                throw new ArgumentNullException("dataFile");

            if (keyStore == null)
                throw new ArgumentNullException("keyStore");

            if (outputFile == null)
                throw new ArgumentNullException("outputFile");

            // The work runs on a thread-pool task because the library's stream calls are blocking;
            // this keeps the caller's UI thread free.
            return AsyncInfo.Run((token) => Task.Run(async () =>
            {
                // Cancellation is checked only once, before any stream is opened. After this point
                // the operation always runs to completion and ignores the token.
                if (token.IsCancellationRequested)
                    return;

                IInputStream dataStream = await dataFile.OpenReadAsync();
                // The key store bytes are wrapped in a fresh MemoryStream, so the library reads
                // the key ring from offset 0 and the KeyStoreRT2 buffer itself is never
                // repositioned.
                IInputStream privateKeyStream = new MemoryStream(keyStore.Buffer).AsInputStream();

                // A transacted write keeps the destination file unchanged until CommitAsync
                // succeeds, so a signing failure before the commit leaves the previous contents in
                // place.
                StorageStreamTransaction outputTransaction = await outputFile.OpenTransactedWriteAsync();
                IOutputStream outputStream = outputTransaction.Stream;

                // The input file's name is passed as the internal file name recorded in the signed
                // output, so the name survives verification or extraction on the other side.
                pgp.SignStream(dataStream.AsStreamForRead(), dataFile.Name, keyStore.Storage, userId, privateKeyPassword, outputStream.AsStreamForWrite(), asciiArmor);
                
                dataStream.Dispose();
                privateKeyStream.Dispose();

                // The flush must come before CommitAsync so that every byte the library wrote is
                // part of the committed transaction.
                await outputStream.FlushAsync();
                await outputTransaction.CommitAsync();
                outputTransaction.Dispose();

                return;
            }));
        }

        /// <summary>
        /// Signs stream with PGP key.
        /// </summary>
        /// <param name="dataStream">Input stream that will be signed</param>
        /// <param name="internalFileName">Internal filename for the signed stream.</param>
        /// <param name="keyStore">Contains the private key that will be used to sign.</param>
        /// <param name="userId">Input a string representing the user identification for the key requested e.g. "name" or "name &lt;email&gt;".</param>
        /// <param name="privateKeyPassword">Private key password</param>
        /// <param name="outputStream">Output stream that will contain the result after signing.</param>
        /// <param name="asciiArmor">Indicates whether the result stream should be ASCII armored or not.</param>
        /// <returns>The operation may fail with multiple errors, for example not able to access file.
        /// To get a detailed error message check the last PGPException.getMessage()</returns>
        public IAsyncAction SignStreamAsync(IInputStream dataStream, string internalFileName, KeyStoreRT2 keyStore, string userId, string privateKeyPassword, IOutputStream outputStream, bool asciiArmor)
        {
            if (dataStream == null)
                throw new ArgumentNullException("dataStream");

            if (keyStore == null)
                throw new ArgumentNullException("keyStore");

            if (outputStream == null)
                throw new ArgumentNullException("outputStream");

            // The work runs on the thread pool because SignStream blocks until the whole input has
            // been read.
            return AsyncInfo.Run((token) => Task.Run(() =>
            {
                if (token.IsCancellationRequested)
                    return;

                // Each call builds its own MemoryStream over the key store buffer, so concurrent
                // operations on the same KeyStoreRT2 do not share a stream position.
                IInputStream privateKeyStream = new MemoryStream(keyStore.Buffer).AsInputStream();

                // The caller's streams are wrapped but not disposed here. The caller keeps
                // ownership of dataStream and outputStream and must flush and close them.
                pgp.SignStream(dataStream.AsStreamForRead(), internalFileName, keyStore.Storage, userId, privateKeyPassword, outputStream.AsStreamForWrite(), asciiArmor);

                privateKeyStream.Dispose();
                return;
            }));
        }

        /// <summary>
        /// Signs stream with PGP key.
        /// </summary>
        /// <param name="dataStream">Input stream that will be signed</param>
        /// <param name="internalFileName">Internal filename for the signed stream.</param>
        /// <param name="privateKeyStream">Contains the private key that will be used to sign.</param>
        /// <param name="privateKeyPassword">Private key password</param>
        /// <param name="outputStream">Output stream that will contain the result after signing.</param>
        /// <param name="asciiArmor">Indicates whether the result stream should be ASCII armored or not.</param>
        /// <returns>The operation may fail with multiple errors, for example not able to access file.
        /// To get a detailed error message check the last PGPException.getMessage()</returns>
        public IAsyncAction SignStreamAsync(IInputStream dataStream, string internalFileName, IInputStream privateKeyStream, string privateKeyPassword, IOutputStream outputStream, bool asciiArmor)
        {
            if (dataStream == null)
                throw new ArgumentNullException("dataStream");


            if (privateKeyStream == null)
                throw new ArgumentNullException("privateKeyStream");

            if (outputStream == null)
                throw new ArgumentNullException("outputStream");

            return AsyncInfo.Run((token) => Task.Run(() =>
            {
                if (token.IsCancellationRequested)
                    return;

                // This overload has no user id. The library picks the key from privateKeyStream
                // itself, and the caller keeps ownership of all three streams.
                pgp.SignStream(dataStream.AsStreamForRead(), internalFileName, privateKeyStream.AsStreamForRead(), privateKeyPassword, outputStream.AsStreamForWrite(), asciiArmor);
                return;
            }));           
        }

        /// <summary>
        /// Signs a string with PGP key.
        /// </summary>
        /// <param name="message">Input string that will be signed</param>
        /// <param name="privateKeyFile">Contains the private key that will be used to sign.</param>
        /// <param name="privateKeyPassword">Private key password</param>
        /// <returns>When the method returns the function result will contain the signed message</returns>
        /// <returns>The operation may fail with multiple errors, for example not able to access the file, this method will return a null string in that cases.
        /// To get a detailed error message check the last PGPException.getMessage()</return>
        public IAsyncOperation<string> SignStringAsync(string message, StorageFile privateKeyFile, string privateKeyPassword)
        {
            if (privateKeyFile == null)
                throw new ArgumentNullException("privateKeyFile");

            return AsyncInfo.Run((token) => Task.Run(async () =>
            {
                if (token.IsCancellationRequested)
                    return null;

                // The message is staged in an in-memory stream because the library signs streams,
                // not strings.
                using (InMemoryRandomAccessStream rasStream = new InMemoryRandomAccessStream())
                {
                    // The writer writes through a separate output stream at offset 0, so the read
                    // position of rasStream stays at the start and SignStream sees the whole
                    // message.
                    using (DataWriter messageStreamWriter = new DataWriter(rasStream.GetOutputStreamAt(0)))
                    {
                        // DataWriter encodes as UTF-8 by default, so the signed bytes are the
                        // UTF-8 form of the message.
                        messageStreamWriter.WriteString(message);
                        // StoreAsync must finish before the writer is disposed, or the buffered
                        // text never reaches rasStream.
                        await messageStreamWriter.StoreAsync();
                    }

                    IInputStream fileDataStream = await privateKeyFile.OpenReadAsync();                    
                    MemoryStream outputStream = new MemoryStream();                
                    // A fixed internal file name is used because a string has no file name of its
                    // own. ASCII armor is forced on so that the output is text.
                    pgp.SignStream(rasStream.AsStreamForRead(), "Stream.txt", fileDataStream.AsStreamForRead(), privateKeyPassword, outputStream, true);                    
                    byte[] bytes = outputStream.ToArray();
                    fileDataStream.Dispose();

                    // Armored output is plain ASCII, so decoding it as UTF-8 reproduces it
                    // exactly.
                    return System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                }                
            }));
        }

        /// <summary>
        /// Signs a string with PGP key.
        /// </summary>
        /// <param name="message">Input string that will be signed</param>
        /// <param name="keyStore">Contains the private key that will be used to sign.</param>
        /// <param name="userId">Input a string representing the user identification for the key requested e.g. "name" or "name &lt;email&gt;".
        /// If multiple keys are available, all key will be checked until a match is found. If you provide a NULL string or empty string and the keystore
        /// contains only one key, this key will be used without any userID comparison. If you provide a NULL string, the keystore contains multiple keys and
		/// one of the keys doesn't have a user name at all, this key will be used without any comparison.</param>
        /// <param name="privateKeyPassword">Private key password</param>
        /// <returns>When the method returns the function result will contain the signed message</returns>
        /// <returns>The operation may fail with multiple errors, for example not able to access the file, this method will return a null string in that cases.
        /// To get a detailed error message check the last PGPException.getMessage()</return>
        public IAsyncOperation<string> SignStringAsync(string message, KeyStoreRT2 keyStore, string userId, string privateKeyPassword)
        {
            if (keyStore == null)
                throw new ArgumentNullException("keyStore");

            return AsyncInfo.Run((token) => Task.Run(async () =>
            {
                if (token.IsCancellationRequested)
                    return null;

                using (InMemoryRandomAccessStream rasStream = new InMemoryRandomAccessStream())
                {
                    using (DataWriter messageStreamWriter = new DataWriter(rasStream.GetOutputStreamAt(0)))
                    {
                        messageStreamWriter.WriteString(message);
                        await messageStreamWriter.StoreAsync();
                    }

                    IInputStream privateKeyStream = new MemoryStream(keyStore.Buffer).AsInputStream();
                    MemoryStream outputStream = new MemoryStream();

                    // This is the same flow as the key-file overload, except that the private key
                    // comes from the key store and is selected by userId.
                    pgp.SignStream(rasStream.AsStreamForRead(), "Stream.txt", keyStore.Storage, userId, privateKeyPassword, outputStream, true);

                    byte[] bytes = outputStream.ToArray();
                    privateKeyStream.Dispose();

                    return System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                }
            }));
        }

        
        #endregion // Signing

        #region Verifying

        /// <summary>
        /// Verifies a signed StorageFile
        /// </summary>
        /// <param name="dataFile">Input StorageFile, signed with PGP key</param>
        /// <param name="publicKeyFile">Contains the public key, the one belonging to the sender.
        /// This method can be used with an array containing a number of keys, only one of them is expected to actually match the sender.</param>
        /// <param name="outputFile">Output StorageFile, it may contain a part of the input or the entire file depending on what signed</param>
        /// <returns>Return true if the signature is verified.</returns>
        /// <returns>The operation may fail with multiple errors, for example not able to access file. Errors caused by the signature validation
        /// such as SignatureException are not going to be surpressed and PGPException.isSilent() will always return FALSE.
        /// To get a detailed error message check the last PGPException.getMessage()</return>
        public IAsyncOperation<bool> VerifyFileAsync(StorageFile dataFile, StorageFile publicKeyFile, StorageFile outputFile)
        {
            if (dataFile == null)
                throw new ArgumentNullException("dataFile");

            if (publicKeyFile == null)
                throw new ArgumentNullException("publicKeyFile");


            if (outputFile == null)
                throw new ArgumentNullException("outputFile");

            return AsyncInfo.Run((token) => Task.Run(async () =>
            {
                // A cancelled operation returns false, the same value as a signature that did not
                // verify, so callers cannot tell the two apart from the result alone.
                if (token.IsCancellationRequested)
                    return false;

                IInputStream dataStream = await dataFile.OpenReadAsync();
                IInputStream publicKeyStream = await publicKeyFile.OpenReadAsync();
                
                // The output file is opened for transacted write. The recovered content reaches
                // the file only at CommitAsync.
                StorageStreamTransaction outputTransaction = await outputFile.OpenTransactedWriteAsync();
                IOutputStream outputStream = outputTransaction.Stream;

                // VerifyStream writes the signed content to the output and returns whether the
                // signature matched. The output is committed below whether the result is true or
                // false.
                bool result = pgp.VerifyStream(dataStream.AsStreamForRead(), publicKeyStream.AsStreamForRead(), outputStream.AsStreamForWrite());
                
                dataStream.Dispose();
                publicKeyStream.Dispose();
                                
                await outputStream.FlushAsync();
                await outputTransaction.CommitAsync();
                outputTransaction.Dispose();

                return result;
            }));
        }

        /// <summary>
        /// Verifies a signed stream
        /// </summary>
        /// <param name="dataStream">Input stream, signed with PGP key</param>
        /// <param name="publicKeyStream">Contains the public key, the one belonging to the sender.
        /// This method can be used with an array containing a number of keys, only one of them is expected to actually match the sender.</param>
        /// <param name="outputStream">Output stream, it may contain a part of the input or the entire file depending on what signed</param>
        /// <returns>Return true if the signature is verified.</returns>
        /// <returns>The operation may fail with multiple errors, for example not able to access file. Errors caused by the signature validation
        /// such as SignatureException are not going to be surpressed and PGPException.isSilent() will always return FALSE.
        /// To get a detailed error message check the last PGPException.getMessage()</return>
        public IAsyncOperation<bool> VerifyStreamAsync(IInputStream dataStream, IInputStream publicKeyStream, IOutputStream outputStream)
        {
            if (dataStream == null)
                throw new ArgumentNullException("dataStream");

            if (publicKeyStream == null)
                throw new ArgumentNullException("publicKeyStream");


            if (outputStream == null)
                throw new ArgumentNullException("outputStream");

            return AsyncInfo.Run((token) => Task.Run(() =>
            {
                if (token.IsCancellationRequested)
                    return false;

                // The caller keeps ownership of all three streams. None of them is disposed or
                // flushed here.
                return pgp.VerifyStream(dataStream.AsStreamForRead(), publicKeyStream.AsStreamForRead(), outputStream.AsStreamForWrite());
            }));            
        }

        /// <summary>
        /// Verifies a signed StorageFile
        /// </summary>
        /// <param name="dataFile">Input StorageFile, signed with PGP key</param>
        /// <param name="keyStore">Contains the public key, the one belonging to the sender.
        /// This method can be used with an array containing a number of keys, only one of them is expected to actually match the sender.</param>
        /// <param name="outputFile">Output StorageFile, it may contain a part of the input or the entire file depending on what signed</param>
        /// <returns>Return true if the signature is verified.</returns>
        /// <returns>The operation may fail with multiple errors, for example not able to access file. Errors caused by the signature validation
        /// such as SignatureException are not going to be surpressed and PGPException.isSilent() will always return FALSE.
        /// To get a detailed error message check the last PGPException.getMessage()</return>
        public IAsyncOperation<bool> VerifyFileWithKeyStoreAsync(StorageFile dataFile, KeyStoreRT2 keyStore, StorageFile outputFile)
        {
            if (dataFile == null)
                throw new ArgumentNullException("dataFile");

            if (keyStore == null)
                throw new ArgumentNullException("keyStore");


            if (outputFile == null)
                throw new ArgumentNullException("outputFile");

            return AsyncInfo.Run((token) => Task.Run(async () =>
            {
                if (token.IsCancellationRequested)
                    return false;

                IInputStream dataStream = await dataFile.OpenReadAsync();
                // Public keys are read from the same key store buffer. The library picks the key
                // that matches the signature.
                IInputStream publicKeyStream = new MemoryStream(keyStore.Buffer).AsInputStream();

                StorageStreamTransaction outputTransaction = await outputFile.OpenTransactedWriteAsync();
                IOutputStream outputStream = outputTransaction.Stream;
                
                bool result = pgp.VerifyStream(dataStream.AsStreamForRead(), publicKeyStream.AsStreamForRead(), outputStream.AsStreamForWrite());
                
                dataStream.Dispose();
                publicKeyStream.Dispose();
                                
                await outputStream.FlushAsync();
                await outputTransaction.CommitAsync();
                outputTransaction.Dispose();
                
                return result;
            }));
        }

        /// <summary>
        /// Verifies a signed stream
        /// </summary>
        /// <param name="dataStream">Input stream, signed with PGP key</param>
        /// <param name="keyStore">Contains the public key, the one belonging to the sender.
        /// This method can be used with an array containing a number of keys, only one of them is expected to actually match the sender.</param>
        /// <param name="outputStream">Output stream, it may contain a part of the input or the entire file depending on what signed</param>
        /// <returns>Return true if the signature is verified.</returns>
        /// <returns>The operation may fail with multiple errors, for example not able to access the stream. Errors caused by the signature validation
        /// such as SignatureException are not going to be surpressed and PGPException.isSilent() will always return FALSE.
        /// To get a detailed error message check the last PGPException.getMessage()</return>
        public IAsyncOperation<bool> VerifyStreamWithKeyStoreAsync(IInputStream dataStream, KeyStoreRT2 keyStore, IOutputStream outputStream)
        {
            if (dataStream == null)
                throw new ArgumentNullException("dataStream");

            if (keyStore == null)
                throw new ArgumentNullException("keyStore");


            if (outputStream == null)
                throw new ArgumentNullException("outputStream");

            return AsyncInfo.Run((token) => Task.Run(() =>
            {
                if (token.IsCancellationRequested)
                    return false;
            
                // The MemoryStream over the key store is local and is disposed after verification.
                // The caller's streams stay open.
                IInputStream publicKeyStream = new MemoryStream(keyStore.Buffer).AsInputStream();

                bool result = pgp.VerifyStream(dataStream.AsStreamForRead(), publicKeyStream.AsStreamForRead(), outputStream.AsStreamForWrite());
                
                publicKeyStream.Dispose();                
                
                return result;
            }));
        }

        #endregion
                
        #region Verifying string

        /// <summary>
        /// Verifies the signature on a string.
        /// </summary>
        /// <param name="signedString">The signed string to be verified.</param>
        /// <param name="publicKeyFile">Contains the public key, the one belonging to the sender.
        /// This method can be used with an array containing a number of keys, only one of them is expected to actually match the sender.</param>
        /// <returns>Returns a new PGPLib.VerificationResult object containing the information about the operation </returns>
        /// <returns>Even though the method returns the result as an object the operation may fail with multiple exceptions, for example not able to access file.
        /// Errors caused by the signature validation such as SignatureException are not going to be surpressed and VerificationResult.isSilent() will always return FALSE.
        /// To get a detailed error message call VerificationResult.getMessage().</return>
        public IAsyncOperation<SignatureVerificationResult> VerifyStringAsync(string signedString, StorageFile publicKeyFile)
        {
            if (publicKeyFile == null)
                throw new ArgumentNullException("publicKeyFile");

            return AsyncInfo.Run((token) => Task.Run(async () =>
            {
                // A cancelled operation returns null, not a SignatureVerificationResult, so
                // callers must handle a null result.
                if (token.IsCancellationRequested)
                    return null;

                IInputStream publicKeyFileStream = await publicKeyFile.OpenReadAsync();

                // The library's string overload is used directly, so no in-memory staging of the
                // signed text is needed here.
                string text;
                SignatureCheckResult res = this.pgp.VerifyString(signedString, publicKeyFileStream.AsStreamForRead(), out text);
                publicKeyFileStream.Dispose();
                // The library's verdict and text go into the Windows Runtime type, because
                // library types cannot cross the component boundary.
                return new SignatureVerificationResult(res, text);
            }));
        }

        /// <summary>
        /// Verifies the signature on a string.
        /// </summary>
        /// <param name="signedString">The signed string to be verified.</param>
        /// <param name="keyStore">Contains the public key, the one belonging to the sender.
        /// This method can be used with an array containing a number of keys, only one of them is expected to actually match the sender.</param>
        /// <returns>Returns a new PGPLib.VerificationResult object containing the information about the operation </returns>
        /// <returns>Even though the method returns the result as an object the operation may fail with multiple exceptions, for example not able to access file.
        /// Errors caused by the signature validation such as SignatureException are not going to be surpressed and VerificationResult.isSilent() will always return FALSE.
        /// To get a detailed error message call VerificationResult.getMessage().</return>
        public IAsyncOperation<SignatureVerificationResult> VerifyStringWithKeyStoreAsync(string signedString, KeyStoreRT2 keyStore)
        {
            if (keyStore == null)
                throw new ArgumentNullException("keyStore");

            return AsyncInfo.Run((token) => Task.Run(() =>
            {
                if (token.IsCancellationRequested)
                    return null;

                // The key store buffer is exposed as a fresh stream for each call, starting at
                // offset 0.
                IInputStream publicKeyStream = new MemoryStream(keyStore.Buffer).AsInputStream();

                string text;
                SignatureCheckResult res = this.pgp.VerifyString(signedString, publicKeyStream.AsStreamForRead(), out text);
                publicKeyStream.Dispose();
                return new SignatureVerificationResult(res, text);
            }));
        }
        #endregion //Verifying string

        #region Sign and Encrypt v3
                
        /// <summary>
        /// Signs and encrypts a StorageFile using PGP v3 standard keys. PGPLib will sign the file first with provided private key and then encrypt it using the other side's public key.
        /// </summary>
        /// <param name="dataFile">Input file containing the data to be encrypted</param>
        /// <param name="senderPrivateKeyFile">RSA private key (used to sign the message), generated for the PGP v3 standard</param>
        /// <param name="senderPrivateKeyPassword">Private key's password</param>
        /// <param name="recipientPublicKeyFile">RSA public key (of the message reciever), generated for the PGP v3 standard</param>
        /// <param name="outputFile">Output file containing the encrypted data</param>
        /// <param name="asciiArmor">Whether the output to be ASCII armored (true is recommended)</param>
        /// <returns>The operation may fail with multiple errors, for example not able to access file or incorrect password.
        /// To get a detailed error message check the last PGPException.getMessage()</return>
        public IAsyncAction SignAndEncryptFileV3Async(StorageFile dataFile, StorageFile senderPrivateKeyFile, string senderPrivateKeyPassword, StorageFile recipientPublicKeyFile, StorageFile outputFile, bool asciiArmor)
        {
            if (dataFile == null)
                throw new ArgumentNullException("dataFile");

            if (senderPrivateKeyFile == null)
                throw new ArgumentNullException("senderPrivateKeyFile");

            if (recipientPublicKeyFile == null)
                throw new ArgumentNullException("recipientPublicKeyFile");

            if (outputFile == null)
                throw new ArgumentNullException("outputFile");

            return AsyncInfo.Run((token) => Task.Run(async () =>
            {
                if (token.IsCancellationRequested)
                    return;

                IInputStream dataStream = await dataFile.OpenReadAsync();
                IInputStream privateKeyStream = await senderPrivateKeyFile.OpenReadAsync();
                IInputStream publicKeyStream = await recipientPublicKeyFile.OpenReadAsync();

                // The transaction is opened before the try block. It is opened before signing and
                // encryption start, so the catch block can delete the file it refers to.
                StorageStreamTransaction outputTransaction = await outputFile.OpenTransactedWriteAsync();
                IOutputStream outputStream = outputTransaction.Stream;

                try
                {
                    // The argument name asciiArmor is used because the library call takes further
                    // optional arguments in between.
                    this.pgp.SignAndEncryptStreamV3(dataStream.AsStreamForRead(), dataFile.Name, privateKeyStream.AsStreamForRead(), senderPrivateKeyPassword, publicKeyStream.AsStreamForRead(), outputStream.AsStreamForWrite(), asciiArmor: asciiArmor);
                    
                    // Disposing the .NET wrapper writes out anything it still buffers before the
                    // WinRT stream is flushed and the transaction committed.
                    outputStream.AsStreamForWrite().Dispose();
                    dataStream.Dispose();
                    privateKeyStream.Dispose();
                    publicKeyStream.Dispose();
                    
                    // The transaction's own IOutputStream must be flushed before CommitAsync.
                    await outputStream.FlushAsync();
                    await outputTransaction.CommitAsync();
                    outputTransaction.Dispose();

                    return;
                }
                catch (Exceptions.WrongPasswordException badPasswordEx)
                {
                    // clean the output file then rethrow the original exception, so the developer could handle it appropriately
                    await outputFile.DeleteAsync();
                    // The passphrase exception is rethrown to the caller after the partial output
                    // has been deleted.
                    throw badPasswordEx;
                }
            }));
        }

        /// <summary>
        /// Signs and encrypts a file using a keystore. PGPLib will sign the file first with the provided private key and then encrypt it using the other side's public key.
        /// </summary>
        /// <param name="dataFile">Input file containing the data to be encrypted</param>
        /// <param name="keyStore">Xml keystore object, containing the RSA private key (used to sign the message) and the RSA public key (of the message reciever)</param>
        /// <param name="senderUserId">Input a string representing the private key user identification for the key requested e.g. "name" or "name &lt;email&gt;".
        /// If multiple keys are available, all keys will be checked until a match is found. If you provide a NULL string or empty string and the keystore
        /// contains only one key, this key will be used without any userID comparison. If you provide a NULL string, the keystore contains multiple keys and
		/// one of the keys doesn't have a user name at all, this key will be used without any comparison.</param>
        /// <param name="senderPrivateKeyPassword">Private key's password</param>
        /// <param name="recipientUserId">Input a string representing the public key user identification for the key requested e.g. "name" or "name &lt;email&gt;".
        /// If multiple keys are available, all keys will be checked until a match is found. If you provide a NULL string or empty string and the keystore
        /// contains only one key, this key will be used without any userID comparison. If you provide a NULL string, the keystore contains multiple keys and
		/// one of the keys doesn't have a user name at all, this key will be used without any comparison.</param>
        /// <param name="outputFile">Output file containing the encrypted data</param>
        /// <param name="asciiArmor">Whether the output to be ASCII armored (true is recommended)</param>
        /// <returns>The operation may fail with multiple errors, for example not able to access file or incorrect password.
        /// To get a detailed error message check the last PGPException.getMessage().</returns>
        public IAsyncAction SignAndEncryptFileV3Async(StorageFile dataFile, KeyStoreRT2 keyStore, string senderUserId, string senderPrivateKeyPassword, string recipientUserId, StorageFile outputFile, bool asciiArmor)
        {
            if (dataFile == null)
                throw new ArgumentNullException("dataFile");

            if (keyStore == null)
                throw new ArgumentNullException("keyStore");

            if (outputFile == null)
                throw new ArgumentNullException("outputFile");

            return AsyncInfo.Run((token) => Task.Run(async () =>
            {
                if (token.IsCancellationRequested)
                    return;

                IInputStream dataStream = await dataFile.OpenReadAsync();
                // Two independent streams over the same key store buffer are needed because the
                // library reads the private and public key rings separately. One shared stream
                // would be positioned at its end after the first read.
                IInputStream privateKeyStream = new MemoryStream(keyStore.Buffer).AsInputStream();
                IInputStream publicKeyStream = new MemoryStream(keyStore.Buffer).AsInputStream();

                StorageStreamTransaction outputTransaction = await outputFile.OpenTransactedWriteAsync();
                IOutputStream outputStream = outputTransaction.Stream;
                try
                {
                    // senderUserId selects the signing key and recipientUserId the encryption key,
                    // both from the same key store.
                    this.pgp.SignAndEncryptStreamV3(dataStream.AsStreamForRead(), dataFile.Name, keyStore.Storage, senderUserId, senderPrivateKeyPassword, recipientUserId, outputStream.AsStreamForWrite(), asciiArmor: asciiArmor);
                    
                    outputStream.AsStreamForWrite().Dispose();
                    dataStream.Dispose();
                    privateKeyStream.Dispose();
                    publicKeyStream.Dispose();
                    
                    await outputStream.FlushAsync();
                    await outputTransaction.CommitAsync();
                    outputTransaction.Dispose();

                    return;
                }
                catch (Exceptions.WrongPasswordException badPasswordEx)
                {
                    // clean the output file then rethrow the original exception, so the developer could handle it appropriately
                    await outputFile.DeleteAsync();
                    throw badPasswordEx;
                }
            }));
        }

        /// <summary>
        /// Signs and encrypt a string using PGP v3 standard keys. PGPLib will sign the message first with provided private key and then encrypt it using the other side's public key.
        /// </summary>
        /// <param name="message">String message containing the data to be encrypted</param>
        /// <param name="senderPrivateKeyFile">RSA private key (used to sign the message), generated for the PGP v3 standard</param>
        /// <param name="senderPrivateKeyPassword">Private key's password</param>
        /// <param name="recipientPublicKeyFile">RSA public key (of the message reciever), generated for the PGP v3 standard</param>
        /// <returns>When the method returns the function result will contain the encrypted string. 
        /// The operation may fail with multiple errors, for example not able to access file or incorrect password.
        /// To get a detailed error message check the last PGPException.getMessage().</returns>
        public IAsyncOperation<string> SignAndEncryptStringV3Async(string message, StorageFile senderPrivateKeyFile, string senderPrivateKeyPassword, StorageFile recipientPublicKeyFile)
        {
            if (senderPrivateKeyFile == null)
                throw new ArgumentNullException("senderPrivateKeyFile");
            
            if (recipientPublicKeyFile == null)
                throw new ArgumentNullException("recipientPublicKeyFile");


            return AsyncInfo.Run((token) => Task.Run(async () =>
            {
                if (token.IsCancellationRequested)
                    return null;

                using (InMemoryRandomAccessStream rasStream = new InMemoryRandomAccessStream())
                {
                    using (DataWriter messageStreamWriter = new DataWriter(rasStream.GetOutputStreamAt(0)))
                    {
                        messageStreamWriter.WriteString(message);
                        await messageStreamWriter.StoreAsync();
                    }

                    IInputStream keyStream = await senderPrivateKeyFile.OpenReadAsync();
                    IInputStream publicKeyStream = await recipientPublicKeyFile.OpenReadAsync();
                    MemoryStream outputStream = new MemoryStream();

                    // The string output is ASCII armored.
                    this.pgp.SignAndEncryptStreamV3(rasStream.AsStreamForRead(), "Stream.txt", keyStream.AsStreamForRead(), senderPrivateKeyPassword, publicKeyStream.AsStreamForRead(), outputStream, true);
                    
                    // ToArray copies the whole buffer no matter where the stream's position is, so
                    // no rewind is needed before reading the result.
                    byte[] bytes = outputStream.ToArray();
                    keyStream.Dispose();
                    publicKeyStream.Dispose();
                    return System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);

                }                              
                
            }));
        }

        /// <summary>
        /// Signs and encrypts a string using a keystore. PGPLib will sign the message first with the provided private key and then encrypt it using the other side's public key.
        /// </summary>
        /// <param name="message">Input string containing the data to be encrypted</param>
        /// <param name="keyStore">Xml keystore object, containing the RSA private key (used to sign the message) and the RSA public key (of the message reciever)</param>
        /// <param name="senderUserId">Input a string representing the private key user identification for the key requested e.g. "name" or "name &lt;email&gt;".
        /// If multiple keys are available, all keys will be checked until a match is found. If you provide a NULL string or empty string and the keystore
        /// contains only one key, this key will be used without any userID comparison. If you provide a NULL string, the keystore contains multiple keys and
		/// one of the keys doesn't have a user name at all, this key will be used without any comparison.</param>
        /// <param name="senderPrivateKeyPassword">Private key's password</param>
        /// <param name="recipientUserId">Input a string representing the public key user identification for the key requested e.g. "name" or "name &lt;email&gt;".
        /// If multiple keys are available, all keys will be checked until a match is found. If you provide a NULL string or empty string and the keystore
        /// contains only one key, this key will be used without any userID comparison. If you provide a NULL string, the keystore contains multiple keys and
		/// one of the keys doesn't have a user name at all, this key will be used without any comparison.</param>
        /// <returns>When the method returns the function result will contain the encrypted string. 
        /// The operation may fail with multiple errors, for example not able to access file or incorrect password.
        /// To get a detailed error message check the last PGPException.getMessage().</returns>
        public IAsyncOperation<string> SignAndEncryptStringV3Async(string message, KeyStoreRT2 keyStore, string senderUserId, string senderPrivateKeyPassword, string recipientUserId)
        {
            if (keyStore == null)
                throw new ArgumentNullException("keyStore");

            return AsyncInfo.Run((token) => Task.Run(async () =>
            {
                if (token.IsCancellationRequested)
                    return null;

                using (InMemoryRandomAccessStream rasStream = new InMemoryRandomAccessStream())
                {
                    using (DataWriter messageStreamWriter = new DataWriter(rasStream.GetOutputStreamAt(0)))
                    {
                        messageStreamWriter.WriteString(message);
                        await messageStreamWriter.StoreAsync();
                    }

                    // The private and public key streams are separate objects over one buffer,
                    // each with its own position.
                    IInputStream keyStream = new MemoryStream(keyStore.Buffer).AsInputStream();
                    IInputStream publicKeyStream = new MemoryStream(keyStore.Buffer).AsInputStream();
                    MemoryStream outputStream = new MemoryStream();
                    
                    pgp.SignAndEncryptStreamV3(rasStream.AsStreamForRead(), "Stream.txt", keyStore.Storage, senderUserId, senderPrivateKeyPassword, recipientUserId, outputStream, true);

                    byte[] bytes = outputStream.ToArray();
                    keyStream.Dispose();
                    publicKeyStream.Dispose();
                    return System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                }
            }));
        }
        #endregion

        #region Sign and Encrypt V4
                
        /// <summary>
        /// Signs and encrypts a file using PGP v4 standard keys. PGPLib will sign the file first with the provided private key and then encrypt it using the other side's public key.
        /// </summary>
        /// <param name="dataFile">Input file containing the data to be encrypted</param>
        /// <param name="senderPrivateKeyFile">RSA private key (used to sign the message), generated for the PGP v4 standard</param>
        /// <param name="senderPrivateKeyPassword">Private key's password</param>
        /// <param name="recipientPublicKeyFile">RSA public key (of the message reciever), generated for the PGP v4 standard</param>
        /// <param name="outputFile">Output file containing the encrypted data</param>
        /// <param name="asciiArmor">Whether the output to be ASCII armored (true is recommended)</param>
        /// <returns>The operation may fail with multiple errors, for example not able to access file or incorrect password.
        /// To get a detailed error message check the last PGPException.getMessage().</returns>
        public IAsyncAction SignAndEncryptFileAsync(StorageFile dataFile, StorageFile senderPrivateKeyFile, string senderPrivateKeyPassword, StorageFile recipientPublicKeyFile, StorageFile outputFile, bool asciiArmor)
        {
            if (dataFile == null)
                throw new ArgumentNullException("dataFile");

            if (outputFile == null)
                throw new ArgumentNullException("outputFile");

            if (senderPrivateKeyFile == null)
                throw new ArgumentNullException("senderPrivateKeyFile");

            if (recipientPublicKeyFile == null)
                throw new ArgumentNullException("recipientPublicKeyFile");

            return AsyncInfo.Run((token) => Task.Run(async () =>
            {
                if (token.IsCancellationRequested)
                    return;
                
                IInputStream dataStream = await dataFile.OpenReadAsync();
                IInputStream privateKeyStream = await senderPrivateKeyFile.OpenReadAsync();
                IInputStream publicKeyStream = await recipientPublicKeyFile.OpenReadAsync();

                StorageStreamTransaction outputTransaction = await outputFile.OpenTransactedWriteAsync();
                IOutputStream outputStream = outputTransaction.Stream;

                try
                {
                    // This is the v4 form of the call. Otherwise the steps match the v3 file
                    // overload: dispose the wrapper, flush, then commit.
                    this.pgp.SignAndEncryptStream(dataStream.AsStreamForRead(), dataFile.Name, privateKeyStream.AsStreamForRead(), senderPrivateKeyPassword, publicKeyStream.AsStreamForRead(), outputStream.AsStreamForWrite(), asciiArmor, this.withIntegrityCheck);
                    
                    outputStream.AsStreamForWrite().Dispose();
                    dataStream.Dispose();
                    privateKeyStream.Dispose();
                    publicKeyStream.Dispose();
                    
                    await outputStream.FlushAsync();
                    await outputTransaction.CommitAsync();
                    outputTransaction.Dispose();

                    return;
                }
                catch (Exceptions.WrongPasswordException badPasswordEx)
                {
                    // clean the output file then rethrow the original exception, so the developer could handle it appropriately
                    await outputFile.DeleteAsync();
                    throw badPasswordEx;
                }
            }));
        }

        /// <summary>
        /// Signs and encrypts a file using a keystore. PGPLib will sign the file first with the provided private key and then encrypt it using the other side's public key.
        /// </summary>
        /// <param name="dataFile">Input file containing the data to be encrypted</param>
        /// <param name="keyStore">Xml keystore object, containing the RSA private key (used to sign the message) and the RSA public key (of the message reciever)</param>
        /// <param name="senderUserId">Input a string representing the private key user identification for the key requested e.g. "name" or "name &lt;email&gt;".
        /// If multiple keys are available, all keys will be checked until a match is found. If you provide a NULL string or empty string and the keystore
        /// contains only one key, this key will be used without any userID comparison. If you provide a NULL string, the keystore contains multiple keys and
		/// one of the keys doesn't have a user name at all, this key will be used without any comparison.</param>
        /// <param name="senderPrivateKeyPassword">Private key's password</param>
        /// <param name="recipientUserId">Input a string representing the public key user identification for the key requested e.g. "name" or "name &lt;email&gt;".
        /// If multiple keys are available, all keys will be checked until a match is found. If you provide a NULL string or empty string and the keystore
        /// contains only one key, this key will be used without any userID comparison. If you provide a NULL string, the keystore contains multiple keys and
		/// one of the keys doesn't have a user name at all, this key will be used without any comparison.</param>
        /// <param name="outputFile">Output file containing the encrypted data</param>
        /// <param name="asciiArmor">Whether the output to be ASCII armored (true is recommended)</param>
        /// <returns>The operation may fail with multiple errors, for example not able to access file or incorrect password.
        /// To get a detailed error message check the last PGPException.getMessage().</returns>
        public IAsyncAction SignAndEncryptFileAsync(StorageFile dataFile, KeyStoreRT2 keyStore, string senderUserId, string senderPrivateKeyPassword, string recipientUserId, StorageFile outputFile, bool asciiArmor)
        {
            if (dataFile == null)
                throw new ArgumentNullException("dataFile");

            if (outputFile == null)
                throw new ArgumentNullException("outputFile");

            if (keyStore == null)
                throw new ArgumentNullException("keyStore");

            

            return AsyncInfo.Run((token) => Task.Run(async () =>
            {
                if (token.IsCancellationRequested)
                    return;

                IInputStream dataStream = await dataFile.OpenReadAsync();
                IInputStream privateKeyStream = new MemoryStream(keyStore.Buffer).AsInputStream();
                // A second stream over the key store is needed because the library reads the
                // recipient's public key separately from the signer's private key.
                IInputStream publicKeyStream = new MemoryStream(keyStore.Buffer).AsInputStream();

                StorageStreamTransaction outputTransaction = await outputFile.OpenTransactedWriteAsync();
                IOutputStream outputStream = outputTransaction.Stream;
                try
                {
                    // asciiArmor is passed by position here, unlike the v3 overload, which names
                    // it.
                    this.pgp.SignAndEncryptStream(dataStream.AsStreamForRead(), dataFile.Name, keyStore.Storage, senderUserId, senderPrivateKeyPassword, recipientUserId, outputStream.AsStreamForWrite(), asciiArmor, this.withIntegrityCheck);
                    
                    outputStream.AsStreamForWrite().Dispose();
                    dataStream.Dispose();
                    privateKeyStream.Dispose();
                    publicKeyStream.Dispose();
                    
                    await outputStream.FlushAsync();
                    await outputTransaction.CommitAsync();
                    outputTransaction.Dispose();

                    return;
                }
                catch (Exceptions.WrongPasswordException badPasswordEx)
                {
                    // clean the output file then rethrow the original exception, so the developer could handle it appropriately
                    await outputFile.DeleteAsync();
                    throw badPasswordEx;
                }
            }));
        }

        /// <summary>
        /// Signs and encrypts a string using PGP v4 standard keys. PGPLib will sign the message first with provided private key and then encrypt it using the other side's public key.
        /// </summary>
        /// <param name="message">String message containing the data to be encrypted</param>
        /// <param name="senderPrivateKeyFile">RSA private key (used to sign the message), generated for the PGP v4 standard</param>
        /// <param name="senderPrivateKeyPassword">Private key's password</param>
        /// <param name="recipientPublicKeyFile">RSA public key (of the message reciever), generated for the PGP v4 standard</param>
        /// <returns>When the method returns the function result will contain the encrypted string. 
        /// The operation may fail with multiple errors, for example not able to access file or incorrect password.
        /// To get a detailed error message check the last PGPException.getMessage().</returns>
        public IAsyncOperation<string> SignAndEncryptStringAsync(string message, StorageFile senderPrivateKeyFile, string senderPrivateKeyPassword, StorageFile recipientPublicKeyFile)
        {
            if (senderPrivateKeyFile == null)
                throw new ArgumentNullException("senderPrivateKeyFile");

            
            if (recipientPublicKeyFile == null)
                throw new ArgumentNullException("recipientPublicKeyFile");

            return AsyncInfo.Run((token) => Task.Run(async () =>
            {
                if (token.IsCancellationRequested)
                    return null;
                
                using (InMemoryRandomAccessStream rasStream = new InMemoryRandomAccessStream())
                {
                    using (DataWriter messageStreamWriter = new DataWriter(rasStream.GetOutputStreamAt(0)))
                    {
                        messageStreamWriter.WriteString(message);
                        await messageStreamWriter.StoreAsync();
                    }

                    IInputStream keyStream = await senderPrivateKeyFile.OpenReadAsync();
                    IInputStream publicKeyStream = await recipientPublicKeyFile.OpenReadAsync();
                    MemoryStream outputStream = new MemoryStream();

                    // The string result is ASCII armored.
                    this.pgp.SignAndEncryptStream(rasStream.AsStreamForRead(), "Stream.txt", keyStream.AsStreamForRead(), senderPrivateKeyPassword, publicKeyStream.AsStreamForRead(), outputStream, true, this.withIntegrityCheck);
                    
                    byte[] bytes = outputStream.ToArray();
                    keyStream.Dispose();
                    publicKeyStream.Dispose();
                    return System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                }
            }));
        }

        #endregion

        #region Decrypt And Verify

        /// <summary>
        /// Decrypts and verifies integrity on a given file
        /// </summary>
        /// <param name="encryptedFile">Encrypted input file</param>
        /// <param name="privateKeyFile">RSA private key (used to decrypt the message), generated for the PGP</param>
        /// <param name="privateKeyPassword">Private key's password</param>
        /// <param name="senderPublicKeyFile">The other side's RSA public key. PGPLib will verify the message signature with it, it should match the one used to sign the data.</param>
        /// <param name="outputFile">Output decrypted file</param>
        /// <returns>Returns true if the signature is verified</returns>
        /// <returns>The operation may fail with multiple errors, for example not able to access file or wrong password.
        /// Errors caused by the signature validation such as SignatureException are not going to be surpressed and PGPException.isSilent() will always return FALSE.
        /// To get a detailed error message check the last PGPException.getMessage()</return>
        public IAsyncOperation<bool> DecryptAndVerifyFileAsync(StorageFile encryptedFile, StorageFile privateKeyFile, string privateKeyPassword, StorageFile senderPublicKeyFile, StorageFile outputFile)
        {
            if (encryptedFile == null)
                throw new ArgumentNullException("encryptedFile");
            
            if (outputFile == null)
                throw new ArgumentNullException("outputFile");
            
            if (privateKeyFile == null)
                throw new ArgumentNullException("privateKeyFile");
            
            if (senderPublicKeyFile == null)
                throw new ArgumentNullException("senderPublicKeyFile");

            return AsyncInfo.Run((token) => Task.Run(async () =>
            {
                if (token.IsCancellationRequested)
                    return false;

                IInputStream dataStream = await encryptedFile.OpenReadAsync();
                IInputStream privateKeyStream = await privateKeyFile.OpenReadAsync();
                IInputStream publicKeyStream = await senderPublicKeyFile.OpenReadAsync();

                // The decrypted output goes through a transaction, so plaintext reaches the
                // destination only when CommitAsync succeeds.
                StorageStreamTransaction outputTransaction = await outputFile.OpenTransactedWriteAsync();
                IOutputStream outputStream = outputTransaction.Stream;
                
                try
                {
                    // result reports whether the signature matched the sender's key. The decrypted
                    // data is committed whatever the result.
                    bool result = this.pgp.DecryptAndVerifyStream(dataStream.AsStreamForRead(), privateKeyStream.AsStreamForRead(), privateKeyPassword, publicKeyStream.AsStreamForRead(), outputStream.AsStreamForWrite());
                    
                    outputStream.AsStreamForWrite().Dispose();
                    dataStream.Dispose();
                    privateKeyStream.Dispose();
                    publicKeyStream.Dispose();
                    
                    await outputStream.FlushAsync();
                    await outputTransaction.CommitAsync();
                    outputTransaction.Dispose();

                    return result;
                }
                catch (Exceptions.WrongPasswordException badPasswordEx)
                {
                    // clean the output file then rethrow the original exception, so the developer could handle it appropriately
                    await outputFile.DeleteAsync();
                    throw badPasswordEx;
                }
            }));
        }

        /// <summary>
        /// Decrypts and verifies integrity on a given file
        /// </summary>
        /// <param name="encryptedFile">Encrypted input file</param>
        /// <param name="keyStore">RSA private key (used to decrypt the message) and the other side's RSA public key. PGPLib will verify the message signature with it, it should match the one used to sign the data.</param>
        /// <param name="privateKeyPassword">Private key's password</param>
        /// <param name="outputFile">Output decrypted file</param>
        /// <returns>Returns true if the signature is verified</returns>
        /// <returns>The operation may fail with multiple errors, for example not able to access file or wrong password.
        /// Errors caused by the signature validation such as SignatureException are not going to be surpressed and PGPException.isSilent() will always return FALSE.
        /// To get a detailed error message check the last PGPException.getMessage()</return>
        public IAsyncOperation<bool> DecryptAndVerifyFileAsync(StorageFile encryptedFile, KeyStoreRT2 keyStore, string privateKeyPassword, StorageFile outputFile)
        {
            if (encryptedFile == null)
                throw new ArgumentNullException("encryptedFile");
            
            if (outputFile == null)
                throw new ArgumentNullException("outputFile");

            if (keyStore == null)
                throw new ArgumentNullException("keyStore");

            

            return AsyncInfo.Run((token) => Task.Run(async () =>
            {
                if (token.IsCancellationRequested)
                    return false;

                IInputStream dataStream = await encryptedFile.OpenReadAsync();
                // The private key for decryption and the public key for verification both come
                // from this key store, through two independent streams.
                IInputStream privateKeyStream = new MemoryStream(keyStore.Buffer).AsInputStream();
                IInputStream publicKeyStream = new MemoryStream(keyStore.Buffer).AsInputStream();

                StorageStreamTransaction outputTransaction = await outputFile.OpenTransactedWriteAsync();
                IOutputStream outputStream = outputTransaction.Stream;
                
                try
                {
                    bool result = this.pgp.DecryptAndVerifyStream(dataStream.AsStreamForRead(), privateKeyStream.AsStreamForRead(), privateKeyPassword, publicKeyStream.AsStreamForRead(), outputStream.AsStreamForWrite());
                    
                    outputStream.AsStreamForWrite().Dispose();
                    dataStream.Dispose();
                    privateKeyStream.Dispose();
                    publicKeyStream.Dispose();
                    
                    await outputStream.FlushAsync();
                    await outputTransaction.CommitAsync();
                    outputTransaction.Dispose();

                    return result;
                }
                catch (Exceptions.WrongPasswordException badPasswordEx)
                {
                    // clean the output file then rethrow the original exception, so the developer could handle it appropriately
                    await outputFile.DeleteAsync();
                    throw badPasswordEx;
                }
            }));
        }

        /// <summary>
        /// Decrypts and verifies integrity on a given string.
        /// </summary>
        /// <param name="message">Encrypted input string</param>
        /// <param name="privateKeyFile">RSA private key (used to decrypt the messages), generated for the PGP standard</param>
        /// <param name="privateKeyPassword">Private key's password</param>
        /// <param name="senderPublicKeyFile">The other side's RSA public key. PGPLib will verify the message signature with it, it should match the one used to sign the data.</param>
        /// <returns>When the method returns the function result will contain the decrypted message.
        /// The operation may fail with multiple errors, for example an invalid signature or incorrect password.
        /// Errors caused by the signature validation such as SignatureException are not going to be surpressed and VerificationResult.isSilent() will always return FALSE.
        /// To get a detailed error message call VerificationResult.getMessage().</returns>
        public IAsyncOperation<SignatureVerificationResult> DecryptAndVerifyStringAsync(string message, StorageFile privateKeyFile, string privateKeyPassword, StorageFile senderPublicKeyFile)
        {
            if (senderPublicKeyFile == null)
                throw new ArgumentNullException("senderPublicKeyFile");
            
            if (privateKeyFile == null)
                throw new ArgumentNullException("privateKeyFile");

            return AsyncInfo.Run((token) => Task.Run(async () =>
            {
                if (token.IsCancellationRequested)
                    return null;

                using (InMemoryRandomAccessStream rasStream = new InMemoryRandomAccessStream())
                {
                    using (DataWriter messageStreamWriter = new DataWriter(rasStream.GetOutputStreamAt(0)))
                    {
                        messageStreamWriter.WriteString(message);
                        await messageStreamWriter.StoreAsync();
                    }

                    IInputStream privateKeyStream = await privateKeyFile.OpenReadAsync();
                    IInputStream publicKeyStream = await senderPublicKeyFile.OpenReadAsync();
                    MemoryStream outputStream = new MemoryStream();

                    // The decrypted bytes are collected in memory and then returned as a UTF-8
                    // string, so binary content will not round-trip through this method.
                    SignatureCheckResult res = this.pgp.DecryptAndVerifyStream(rasStream.AsStreamForRead(), privateKeyStream.AsStreamForRead(), privateKeyPassword, publicKeyStream.AsStreamForRead(), outputStream);
                    
                    byte[] bytes = outputStream.ToArray();
                    privateKeyStream.Dispose();
                    publicKeyStream.Dispose();

                    // The library's verdict and the decrypted text go into the Windows Runtime type.
                    return new SignatureVerificationResult(res, System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length));
                }
            }));
        }

        #endregion

        #region Detached Singnature
        /// <summary>
        /// Creates a detached signature with a PGP key. The resulting signature does't include the input data.
        /// </summary>
        /// <param name="inputFile">Input file, the one to be signed</param>
        /// <param name="privateKeyFile">RSA private key (used to sign the message), generated for the PGP standard</param>
        /// <param name="privateKeyPassword">Private key's password</param>
        /// <param name="outputFile">Output file which will contain the detached signature</param>
        /// <param name="asciiArmor">Whether the output to be ASCII armored (true is recommended)</param>
        /// <returns>The operation may fail with multiple errors, for example not able to access file. The returned exception will be
        /// silent in which case it means that the method has additional information for the user.
        /// To get a detailed error message check the last PGPException.getMessage()</return>
        public IAsyncAction DetachedSignFileAsync(StorageFile inputFile, StorageFile privateKeyFile, string privateKeyPassword, StorageFile outputFile, bool asciiArmor)
        {
            if (inputFile == null)
                throw new ArgumentNullException("inputFile");

            if (outputFile == null)
                throw new ArgumentNullException("outputFile");

            if (privateKeyFile == null)
                throw new ArgumentNullException("privateKeyFile");

            return AsyncInfo.Run((token) => Task.Run(async () =>
            {
                if (token.IsCancellationRequested)
                    return;

                IInputStream dataStream = await inputFile.OpenReadAsync();
                IInputStream privateKeyStream = await privateKeyFile.OpenReadAsync();

                // The detached signature is written through a transaction, so the signature file
                // changes only when CommitAsync succeeds.
                StorageStreamTransaction outputTransaction = await outputFile.OpenTransactedWriteAsync();
                IOutputStream outputStream = outputTransaction.Stream;

                // Only the signature is written to the output. The input data is read for hashing
                // but not copied.
                this.pgp.DetachedSignStream(dataStream.AsStreamForRead(), privateKeyStream.AsStreamForRead(), privateKeyPassword, outputStream.AsStreamForWrite(), asciiArmor:asciiArmor);
                
                dataStream.Dispose();
                privateKeyStream.Dispose();
                
                await outputStream.FlushAsync();
                await outputTransaction.CommitAsync();
                outputTransaction.Dispose();

                return;
            }));
        }

        /// <summary>
        /// Creates a detached signature with a PGP key. The resulting signature does't include the input data.
        /// </summary>
        /// <param name="inputFile">Input file, the one to be signed</param>
        /// <param name="keyStore">RSA private key (used to sign the message), generated for the PGP standard</param>
        /// <param name="userId">Input a string representing the user identification for the key requested e.g. "name" or "name &lt;email&gt;".
        /// If multiple keys are available, all key will be checked until a match is found. If you provide a NULL string or empty string and the keystore
        /// contains only one key, this key will be used without any userID comparison. If you provide a NULL string, the keystore contains multiple keys and
		/// one of the keys doesn't have a user name at all, this key will be used without any comparison.</param>
        /// <param name="privateKeyPassword">Private key's password</param>
        /// <param name="outputFile">Output file which will contain the detached signature</param>
        /// <param name="asciiArmor">Whether the output to be ASCII armored (true is recommended)</param>
        /// <returns>The operation may fail with multiple errors, for example not able to access file. The returned exception will be
        /// silent in which case it means that the method has additional information for the user.
        /// To get a detailed error message check the last PGPException.getMessage()</return>
        public IAsyncAction DetachedSignFileAsync(StorageFile inputFile, KeyStoreRT2 keyStore, string userId, string privateKeyPassword, StorageFile outputFile, bool asciiArmor)
        {
            if (inputFile == null)
                throw new ArgumentNullException("inputFile");

            if (outputFile == null)
                throw new ArgumentNullException("outputFile");

            if (keyStore == null)
                throw new ArgumentNullException("keyStore");

            return AsyncInfo.Run((token) => Task.Run(async () =>
            {
                if (token.IsCancellationRequested)
                    return;

                IInputStream dataStream = await inputFile.OpenReadAsync();
                IInputStream privateKeyStream = new MemoryStream(keyStore.Buffer).AsInputStream();

                StorageStreamTransaction outputTransaction = await outputFile.OpenTransactedWriteAsync();
                IOutputStream outputStream = outputTransaction.Stream;

                // userId chooses the signing key in the key store, and the key store stream is
                // disposed once signing is done.
                this.pgp.DetachedSignStream(dataStream.AsStreamForRead(), keyStore.Storage, userId, privateKeyPassword, outputStream.AsStreamForWrite(), asciiArmor: asciiArmor);
                
                dataStream.Dispose();
                privateKeyStream.Dispose();

                await outputStream.FlushAsync();
                await outputTransaction.CommitAsync();
                outputTransaction.Dispose();

                return;
            }));            
        }

        /// <summary>
        /// Creates a detached signature with a PGP key. The resulting signature does't include the input data.
        /// </summary>
        /// <param name="message">Input string, the one to be signed</param>
        /// <param name="privateKeyFile">RSA private key (used to sign the message), generated for the PGP standard</param>
        /// <param name="privateKeyPassword">Private key's password</param>
        /// <returns>When the method returns the function result will contain the signature as an ASCII armored string, it
        /// can be placed in MIME message, for example e-mail or Internet News. The operation may fail with multiple errors, for example not able to access file.
        /// The returned exception will be silent in which case it means that the method has additional information for the user.
        /// To get a detailed error message check the last PGPException.getMessage()</return>
        public IAsyncOperation<string> DetachedSignStringAsync(string message, StorageFile privateKeyFile, string privateKeyPassword)
        {
            if (privateKeyFile == null)
                throw new ArgumentNullException("privateKeyFile");

            return AsyncInfo.Run((token) => Task.Run(async () =>
            {
                if (token.IsCancellationRequested)
                    return null;

                using (InMemoryRandomAccessStream rasStream = new InMemoryRandomAccessStream())
                {
                    using (DataWriter messageStreamWriter = new DataWriter(rasStream.GetOutputStreamAt(0)))
                    {
                        messageStreamWriter.WriteString(message);
                        await messageStreamWriter.StoreAsync();
                    }

                    IInputStream keyStream = await privateKeyFile.OpenReadAsync();
                    MemoryStream outputStream = new MemoryStream();

                    // The signature is ASCII armored, and then decoded as UTF-8 text.
                    this.pgp.DetachedSignStream(rasStream.AsStreamForRead(), keyStream.AsStreamForRead(), privateKeyPassword, outputStream, true);

                    byte[] bytes = outputStream.ToArray();
                    keyStream.Dispose();

                    return System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                }
            }));
        }

        /// <summary>
        /// Creates a detached signature with a PGP key. The resulting signature does't include the input data.
        /// </summary>
        /// <param name="message">Input string, the one to be signed</param>
        /// <param name="keyStore">RSA private key (used to sign the message), generated for the PGP standard</param>
        /// <param name="userId">Input a string representing the user identification for the key requested e.g. "name" or "name &lt;email&gt;" or just the id without prefix as&lt;0x&gt;.
        /// If multiple keys are available, all key will be checked until a match is found. If you provide a NULL string or empty string and the keystore
        /// contains only one key, this key will be used without any userID comparison. If you provide a NULL string, the keystore contains multiple keys and
		/// one of the keys doesn't have a user name at all, this key will be used without any comparison.</param>
        /// <param name="privateKeyPassword">Private key's password</param>
        /// <returns>When the method returns the function result will contain the signature as an ASCII armored string, it
        /// can be placed in MIME message, for example e-mail or Internet News. The operation may fail with multiple errors, for example not able to access file.
        /// The returned exception will be silent in which case it means that the method has additional information for the user.
        /// To get a detailed error message check the last PGPException.getMessage()</return>
        public IAsyncOperation<string> DetachedSignStringAsync(string message, KeyStoreRT2 keyStore, string userId, string privateKeyPassword)
        {
            if (keyStore == null)
                throw new ArgumentNullException("keyStore");

            return AsyncInfo.Run((token) => Task.Run(async () =>
            {
                if (token.IsCancellationRequested)
                    return null;

                using (InMemoryRandomAccessStream rasStream = new InMemoryRandomAccessStream())
                {
                    using (DataWriter messageStreamWriter = new DataWriter(rasStream.GetOutputStreamAt(0)))
                    {
                        messageStreamWriter.WriteString(message);
                        await messageStreamWriter.StoreAsync();
                    }

                    IInputStream privateKeyStream = new MemoryStream(keyStore.Buffer).AsInputStream();
                    MemoryStream outputStream = new MemoryStream();
                    
                    // This is the key store form of the string signature. The key is selected by
                    // userId from the key store, ASCII armored.
                    this.pgp.DetachedSignStream(rasStream.AsStreamForRead(), keyStore.Storage, userId, privateKeyPassword, outputStream, true);
                    
                    byte[] bytes = outputStream.ToArray();
                                        
                    privateKeyStream.Dispose();

                    return System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                }
            }));
        }        
        #endregion

        #region Detached Signature Verification

        /// <summary>
        /// Verifies a signed file using a detached signature. A detached signature is the one which signature does't inlcude the input file
        /// </summary>
        /// <param name="inputFile">Input file, the signed data</param>
        /// <param name="signatureFile">Detached signature file</param>
        /// <param name="publicKeyFile">The sender's RSA public key. PGPLib will verify the signature with it, it should match the one used to sign the data.</param>
        /// <returns>Return true if the signature is verified. The operation may fail with multiple errors, for example not able to access file.
        /// Errors caused by the signature validation such as SignatureException are not going to be surpressed and PGPException.isSilent() will always return FALSE.
        /// To get a detailed error message check the last PGPException.getMessage()</return>
        public IAsyncOperation<bool> DetachedVerifyFileAsync(StorageFile inputFile, StorageFile signatureFile, StorageFile publicKeyFile)
        {
            if (inputFile == null)
                throw new ArgumentNullException("inputFile");

            if (signatureFile == null)
                throw new ArgumentNullException("signatureFile");

            if (publicKeyFile == null)
                throw new ArgumentNullException("publicKeyFile");

            return AsyncInfo.Run((token) => Task.Run(async () =>
            {
                if (token.IsCancellationRequested)
                    return false;

                IInputStream inputStream = await inputFile.OpenReadAsync();
                IInputStream publicKeyStream = await publicKeyFile.OpenReadAsync();
                // The three inputs are opened one after another. Each stream is disposed only
                // after DetachedVerifyStream returns.
                IInputStream signatureStream = await signatureFile.OpenReadAsync();

                // Detached verification writes no output. The only result is whether the signature
                // matches the input and the key.
                bool result = this.pgp.DetachedVerifyStream(inputStream.AsStreamForRead(), signatureStream.AsStreamForRead(), publicKeyStream.AsStreamForRead());

                inputStream.Dispose();
                publicKeyStream.Dispose();
                signatureStream.Dispose();

                return result;
            }));
        }

        /// <summary>
        /// Verifies a signed file using a detached signature. A detached signature is the one which signature does't inlcude the input file
        /// </summary>
        /// <param name="inputFile">Input file, the signed data</param>
        /// <param name="signatureFile">Detached signature file</param>
        /// <param name="keyStore">The sender's RSA public key. PGPLib will verify the signature with it, it should match the one used to sign the data.</param>
        /// <returns>Return true if the signature is verified. The operation may fail with multiple errors, for example not able to access file.
        /// Errors caused by the signature validation such as SignatureException are not going to be surpressed and PGPException.isSilent() will always return FALSE.
        /// To get a detailed error message check the last PGPException.getMessage().</return>
        public IAsyncOperation<bool> DetachedVerifyFileWithKeyStoreAsync(StorageFile inputFile, StorageFile signatureFile, KeyStoreRT2 keyStore)
        {
            if (inputFile == null)
                throw new ArgumentNullException("inputFile");

            if (signatureFile == null)
                throw new ArgumentNullException("signatureFile");

            if (keyStore == null)
                throw new ArgumentNullException("keyStore");

            return AsyncInfo.Run((token) => Task.Run(async () =>
            {
                if (token.IsCancellationRequested)
                    return false;

                IInputStream inputStream = await inputFile.OpenReadAsync();
                IInputStream publicKeyStream = new MemoryStream(keyStore.Buffer).AsInputStream();
                IInputStream signatureStream = await signatureFile.OpenReadAsync();

                // The public key stream is built over the key store buffer, while the signature
                // comes from a file.
                bool result = this.pgp.DetachedVerifyStream(inputStream.AsStreamForRead(), signatureStream.AsStreamForRead(), publicKeyStream.AsStreamForRead());

                inputStream.Dispose();
                publicKeyStream.Dispose();
                signatureStream.Dispose();

                return result;
            }));
        }

        /// <summary>
        /// Verifies the signature on a string.
        /// </summary>
        /// <param name="message">The signed string to be verified.</param>
        /// <param name="signature">The signature of the input string</param>
        /// <param name="publicKeyFile">The sender's RSA public key. PGPLib will verify the signature with it, it should match the one used to sign the data.</param>
        /// <returns>Return true if the signature is verified. The operation may fail with multiple errors, for example not able to access file.
        /// Errors caused by the signature validation such as SignatureException are not going to be surpressed and PGPException.isSilent() will always return FALSE.
        /// To get a detailed error message check the last PGPException.getMessage().</return>
        public IAsyncOperation<bool> DetachedVerifyStringAsync(string message, string signature, StorageFile publicKeyFile)
        {
            if (publicKeyFile == null)
                throw new ArgumentNullException("publicKeyFile");

            return AsyncInfo.Run((token) => Task.Run(async () =>
            {
                if (token.IsCancellationRequested)
                    return false;
                
                // The message has to be UTF-8 encoded in the same way as when it was signed, or
                // the hash will differ. DataWriter's default is UTF-8.
                InMemoryRandomAccessStream messageStream = new InMemoryRandomAccessStream();
                IInputStream publicKeyStream = await publicKeyFile.OpenReadAsync();

                // Writing at offset 0 through a separate stream leaves messageStream positioned at
                // its start for reading.
                using (DataWriter messageStreamWriter = new DataWriter(messageStream.GetOutputStreamAt(0)))
                {
                    messageStreamWriter.WriteString(message);
                    await messageStreamWriter.StoreAsync();
                }

                // The signature text is staged in a second in-memory stream, because the library
                // reads signatures from streams.
                InMemoryRandomAccessStream signatureStream = new InMemoryRandomAccessStream();
                using (DataWriter signatureStreamWriter = new DataWriter(signatureStream.GetOutputStreamAt(0)))
                {
                    signatureStreamWriter.WriteString(signature);
                    await signatureStreamWriter.StoreAsync();
                }                

                // Both staged streams are read from position 0. A false result means the signature
                // did not match the message and key.
                bool result = this.pgp.DetachedVerifyStream(messageStream.AsStreamForRead(), signatureStream.AsStreamForRead(), publicKeyStream.AsStreamForRead());
                
                signatureStream.Dispose();
                messageStream.Dispose();
                publicKeyStream.Dispose();

                return result;
            }));
        }

        /// <summary>
        /// Verifies the signature on a string.
        /// </summary>
        /// <param name="message">The signed string to be verified.</param>
        /// <param name="signature">The signature of the input string</param>
        /// <param name="keyStore">The sender's RSA public key. PGPLib will verify the signature with it, it should match the one used to sign the data.</param>
        /// <returns>Return true if the signature is verified. The operation may fail with multiple errors, for example not able to access file.
        /// Errors caused by the signature validation such as SignatureException are not going to be surpressed and PGPException.isSilent() will always return FALSE.
        /// To get a detailed error message check the last PGPException.getMessage().</return>
        public IAsyncOperation<bool> DetachedVerifyStringWithKeyStoreAsync(string message, string signature, KeyStoreRT2 keyStore)
        {
            if (keyStore == null)
                throw new ArgumentNullException("keyStore");

            return AsyncInfo.Run((token) => Task.Run(async () =>
            {
                if (token.IsCancellationRequested)
                    return false;

                InMemoryRandomAccessStream messageStream = new InMemoryRandomAccessStream();
                // The public keys come from the key store buffer, in a stream of their own.
                IInputStream publicKeyStream = new MemoryStream(keyStore.Buffer).AsInputStream();

                using (DataWriter messageStreamWriter = new DataWriter(messageStream.GetOutputStreamAt(0)))
                {
                    messageStreamWriter.WriteString(message);
                    await messageStreamWriter.StoreAsync();
                }

                InMemoryRandomAccessStream signatureStream = new InMemoryRandomAccessStream();
                using (DataWriter signatureStreamWriter = new DataWriter(signatureStream.GetOutputStreamAt(0)))
                {
                    signatureStreamWriter.WriteString(signature);
                    await signatureStreamWriter.StoreAsync();
                }

                // This is the same verification as the key-file string overload, with the key
                // store as the public key source.
                bool result = this.pgp.DetachedVerifyStream(messageStream.AsStreamForRead(), signatureStream.AsStreamForRead(), publicKeyStream.AsStreamForRead());
                
                signatureStream.Dispose();
                messageStream.Dispose();
                publicKeyStream.Dispose();

                return result;
            }));
        }
        #endregion
        #region Enums
        /// <summary>
        /// Maps the component's hash choice to the library's enum. Any value with no case falls
        /// back to SHA1.
        /// </summary>
        internal static Pgp.HashAlgorithm convertHash(InternalHashAlgorithm hash)
        {
            switch(hash)
            {
                case InternalHashAlgorithm.Md2:
                    return Pgp.HashAlgorithm.MD2;
                case InternalHashAlgorithm.Md5:
                    return Pgp.HashAlgorithm.MD5;
                case InternalHashAlgorithm.RipeMD160:
                    return Pgp.HashAlgorithm.RIPEMD160;
                case InternalHashAlgorithm.Sha1:
                    return Pgp.HashAlgorithm.SHA1;
                case InternalHashAlgorithm.Sha224:
                    return Pgp.HashAlgorithm.SHA224;
                case InternalHashAlgorithm.Sha256:
                    return  Pgp.HashAlgorithm.SHA256;
                case InternalHashAlgorithm.Sha384:
                    return  Pgp.HashAlgorithm.SHA384;
                case InternalHashAlgorithm.Sha512:
                    return   Pgp.HashAlgorithm.SHA512;
            }
            // This fallback covers values outside the listed cases, for example an out-of-range
            // integer cast to the enum.
            return Pgp.HashAlgorithm.SHA1;
        }

        /// <summary>
        /// Maps the component's compression choice to the library's enum. Unmatched values fall
        /// back to ZIP.
        /// </summary>
        internal static Pgp.CompressionAlgorithm convertCompression(InternalCompressionAlgorithm comp)
        {
            switch(comp)
            {
                case InternalCompressionAlgorithm.Zip:
                    return Pgp.CompressionAlgorithm.ZIP;
                case InternalCompressionAlgorithm.Zlib:
                    return Pgp.CompressionAlgorithm.ZLIB;
                case InternalCompressionAlgorithm.Bzip2:
                    return Pgp.CompressionAlgorithm.BZIP2;
                case InternalCompressionAlgorithm.Uncompressed:
                    return Pgp.CompressionAlgorithm.UNCOMPRESSED;
            }
            // This default is used only when no case above matched.
            return Pgp.CompressionAlgorithm.ZIP;
        }

        /// <summary>
        /// Maps the component's cipher choice to the library's enum. Unmatched values fall back to
        /// CAST5.
        /// </summary>
        internal static Pgp.CypherAlgorithm convertCypher(InternalCypherAlgorithm comp)
        {
            switch (comp)
            {
                case InternalCypherAlgorithm.Aes128:
                    return Pgp.CypherAlgorithm.AES_128;
                case InternalCypherAlgorithm.Aes192:
                    return Pgp.CypherAlgorithm.AES_192;
				case InternalCypherAlgorithm.Aes256:
                    return Pgp.CypherAlgorithm.AES_256;
                case InternalCypherAlgorithm.Blowfish:
                    return Pgp.CypherAlgorithm.BLOWFISH;
                case InternalCypherAlgorithm.Cast5:
                    return Pgp.CypherAlgorithm.CAST5;
                case InternalCypherAlgorithm.Des:
                    return Pgp.CypherAlgorithm.DES;
                case InternalCypherAlgorithm.Idea:
                    return Pgp.CypherAlgorithm.IDEA;
				case InternalCypherAlgorithm.Safer:
                    return Pgp.CypherAlgorithm.SAFER;
				case InternalCypherAlgorithm.TripleDes:
                    return Pgp.CypherAlgorithm.TRIPLE_DES;
                case InternalCypherAlgorithm.Twofish:
                    return Pgp.CypherAlgorithm.TWOFISH;
            }
            // Any cipher value not listed above becomes CAST5.
            return Pgp.CypherAlgorithm.CAST5;
        }

        /// <summary>
        /// Maps the key algorithm. Any value with no case becomes RSA.
        /// </summary>
        internal static KeyAlgorithm convertKeyAlgorithm(InternalKeyAlgorithm comp)
        {
            switch(comp)
            {
                case InternalKeyAlgorithm.Rsa:
                    return KeyAlgorithm.RSA;
                case InternalKeyAlgorithm.ElGamal:
                    return KeyAlgorithm.ELGAMAL;
                case InternalKeyAlgorithm.Ec:
                    return KeyAlgorithm.EC;
            }
            return KeyAlgorithm.RSA;
        }
        #endregion
    }
}
