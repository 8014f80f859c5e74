/*
 * Provides task-returning versions of the signature verification calls inherited from PGPLib, for
 * strings, files and streams, with the public key given as a key file, a key stream or a KeyStore.
 * Each method checks its reference arguments for null, then passes the matching synchronous
 * overload to Task.Run so it runs on a thread-pool thread, and awaits the result. Because the
 * methods are async, a failed null check does not throw at the call site. Instead it faults the
 * returned task, so callers see the ArgumentNullException when they await.
 */
using System;
using System.IO;

namespace CalvoRia.Pgp
{
    using System.Threading.Tasks;

    public partial class PGPLibAsync : PGPLib
    {
        /// <summary>
        /// Only the key file path is checked here; signedString is passed to VerifyString as given.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyStringAsync(string signedString, string publicKeyFile)
        {
            if (publicKeyFile == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }

            // Task.Run moves the blocking verification off the caller's thread, and awaiting it
            // either unwraps the SignatureCheckResult or rethrows whatever VerifyString raised.
            return await Task.Run(() => this.VerifyString(signedString, publicKeyFile));
        }

        public async Task<SignatureCheckResult> VerifyStringAsync(string signedString, KeyStore keyStore)
        {
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }

            return await Task.Run(() => this.VerifyString(signedString, keyStore));
        }

        /// <summary>
        /// All three paths are checked before any work is queued, so a null never reaches
        /// VerifyFile. The checks run in argument order, so if dataFile and outputFile are both
        /// null, the task faults naming dataFile.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyFileAsync(string dataFile, string publicKeyFile, string outputFile)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }

            if (publicKeyFile == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }

            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }

            return await Task.Run(() => this.VerifyFile(dataFile, publicKeyFile, outputFile));
        }

        public async Task<SignatureCheckResult> VerifyFileAsync(string dataFile, KeyStore keyStore, string outputFile)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }

            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }

            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }

            return await Task.Run(() => this.VerifyFile(dataFile, keyStore, outputFile));
        }

        /// <summary>
        /// This matches the three-argument form without outputFile, and it calls the two-argument
        /// VerifyFile overload.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyFileAsync(string dataFile, string publicKeyFile)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }

            if (publicKeyFile == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }

            return await Task.Run(() => this.VerifyFile(dataFile, publicKeyFile));
        }

        public async Task<SignatureCheckResult> VerifyFileAsync(string dataFile, KeyStore keyStore)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }

            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }

            return await Task.Run(() => this.VerifyFile(dataFile, keyStore));
        }

        /// <summary>
        /// While the task is pending, the streams are read and written on a thread-pool thread. The
        /// caller must not use them and must keep them open until the task completes, and this
        /// method does not dispose them.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyStreamAsync(Stream dataStream, Stream publicKeyStream, Stream outputStream)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }

            if (publicKeyStream == null)
            {
                throw new ArgumentNullException("publicKeyStream");
            }

            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }

            return await Task.Run(() => this.VerifyStream(dataStream, publicKeyStream, outputStream));
        }

        public async Task<SignatureCheckResult> VerifyStreamAsync(Stream dataStream, Stream publicKeyStream)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }

            if (publicKeyStream == null)
            {
                throw new ArgumentNullException("publicKeyStream");
            }

            return await Task.Run(() => this.VerifyStream(dataStream, publicKeyStream));
        }

        /// <summary>
        /// Key material comes from the KeyStore rather than a key stream; the same stream rules
        /// apply to dataStream and outputStream.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyStreamAsync(Stream dataStream, KeyStore keyStore, Stream outputStream)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }

            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }

            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }

            return await Task.Run(() => this.VerifyStream(dataStream, keyStore, outputStream));
        }

        public async Task<SignatureCheckResult> VerifyStreamAsync(Stream dataStream, KeyStore keyStore)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }

            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }

            return await Task.Run(() => this.VerifyStream(dataStream, keyStore));
        }

        /// <summary>
        /// Unlike the verify methods, this checks no argument. signedString goes straight to
        /// ExtractSignedString, and any exception that call throws faults the returned task.
        /// </summary>
        public async Task<string> ExtractSignedStringAsync(string signedString)
        {
            return await Task.Run<string>(() => this.ExtractSignedString(signedString));
        }
    }
}
