using CalvoRia.Pgp.Exceptions;
using System;
using System.IO;
using System.Threading.Tasks;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Class which providers the same functionality as <seealso cref="PGPLib"/> but with
    /// support for asynchronous execution. The main use case of this class is inside
    /// UI environment where the main thread can not be <b>blocked</b>. <para>
    /// All methods HAVE OVERLOAD that accepts <see cref="ProgressMonitor"/> if you need
    /// to update long running function with progress of the operation.</para>
    /// </summary>
    public partial class PGPLibAsync : PGPLib
    {
        #region Clear text signing
        /// <summary>
        /// See <see cref="CalvoRia.Pgp.PGPLib.DetachedSignString(string, string, string)"/> for more
        /// information. The only difference is that this method will not block
        /// the thread while key is read and string is encrypted. Use this
        /// in UI environment to make sure your UI is not blocked even when VERY long key generation
        /// or signing is in process.
        /// </summary>
        public async Task<String> DetachedSignStringAsync(String message, String privateKeyFile, String privateKeyPassword)
        {
            // Task.Run moves the whole call, including reading the key file, onto a thread-pool
            // thread, which is what keeps a UI thread free. Awaiting here resumes on the caller's
            // synchronization context, so code after the await may touch the UI again.
            return await Task.Run<String>(() => DetachedSignString(message, privateKeyFile, privateKeyPassword));
        }

        /// <summary>
        /// See <see cref="CalvoRia.Pgp.PGPLib.DetachedSignString(string, KeyStore, long, string)"/> for more information. The only difference is that this method will not block
        /// the thread while key is read and string is encrypted. Use this
        /// in UI environment to make sure your UI is not blocked even when VERY long key generation
        /// or signing is in process.
        /// </summary>
        public async Task<String> DetachedStringAsync(String message, KeyStore keyStore, long keyId,
                String privateKeyPassword)
        {
            // Unlike its siblings this overload is named DetachedStringAsync, but it signs the
            // same way as DetachedSignString with a key id.
            return await Task.Run(() =>
            {
                // Checking inside the lambda means the ArgumentNullException is raised on the pool
                // thread and reaches the caller only when the returned task is awaited, never
                // synchronously at the call.
                if (keyStore == null) throw new System.ArgumentNullException("keyStore");
                return base.DetachedSignString(message, keyStore, keyId, privateKeyPassword);
            });
        }

        /// <summary>
        /// See <see cref="CalvoRia.Pgp.PGPLib.DetachedSignString(string, KeyStore, string, string)"/>
        /// for more information. The only difference is that this method will not block
        /// the thread while key is read and string is encrypted. Use this
        /// in UI environment to make sure your UI is not blocked even when VERY long key generation
        /// or signing is in process.
        /// </summary>
        public async Task<String> DetachedSignStringAsync(String message, KeyStore keyStore, String userIdOrHexKeyId, String privateKeyPassword)
        {
            // Picks the signing key from the store by user id or hex key id; the lookup itself
            // happens on the pool thread.
            return await Task.Run<String>(() =>
            {
                if (keyStore == null) throw new System.ArgumentNullException("keyStore");
                return base.DetachedSignString(message, keyStore, userIdOrHexKeyId, privateKeyPassword);
            });
        }
        #endregion Clear text signing

        #region Detached signing
        /// <summary>
        /// See <see cref="CalvoRia.Pgp.PGPLib.DetachedSignFile(string, string, string, string, bool)"/> for more
        /// information. The only difference is that this method will not block
        /// the thread while key is read and message is encrypted. Use this
        /// in UI environment to make sure your UI is not blocked even when a VERY long key generation
        /// or signing is in process.
        /// </summary>
        public async Task DetachedSignFileAsync(String dataFile, String privateKeyFile, String privateKeyPassword,
                String outputFile, bool asciiArmor)
        {
            await Task.Run((Action)(() =>
            {
                // Each null check sits before the base call so a missing path fails with an
                // ArgumentNullException naming the parameter, rather than whatever the base method
                // would raise deep inside. Password is not checked here and passes through as
                // given.
                if (dataFile == null) throw new System.ArgumentNullException("dataFile");
                if (privateKeyFile == null) throw new System.ArgumentNullException("privateKeyFile");
                if (outputFile == null) throw new System.ArgumentNullException("outputFile");

                base.DetachedSignFile(dataFile, privateKeyFile, privateKeyPassword, outputFile, asciiArmor);
            }));
        }

        /// <summary>
        /// See <see cref="CalvoRia.Pgp.PGPLib.DetachedSignFile(string, KeyStore, long, string, string, bool)"/>
        /// for more information. The only difference is that this method will not block
        /// the thread while key is read and message is encrypted. Use this
        /// in UI environment to make sure your UI is not blocked even when a VERY long key generation
        /// or signing is in process.
        /// </summary>
        public async Task DetachedSignFileAsync(String dataFile, KeyStore keyStore, long keyId,
                String privateKeyPassword,
                String outputFile, bool asciiArmor)
        {
            await Task.Run(() =>
            {
                if (keyStore == null) throw new System.ArgumentNullException("keyStore");
                if (dataFile == null) throw new System.ArgumentNullException("dataFile");
                // The null check runs inside the task, so a null argument does not throw from this
                // call; it surfaces as a faulted task and is raised where the task is awaited. The
                // parameter name reported for a null output file is "encryptedFile", not
                // "outputFile", so callers matching on ParamName must use that string.
                if (outputFile == null) throw new System.ArgumentNullException("encryptedFile");

                base.DetachedSignFile(dataFile, keyStore, keyId, privateKeyPassword, outputFile, asciiArmor);
            });
        }

        /// <summary>
        /// See <see cref="CalvoRia.Pgp.PGPLib.DetachedSignFile(string, KeyStore, string, string, string, bool)"/>
        /// for more information. The only difference is that this method will not block
        /// the thread while key is read and message is encrypted. Use this
        /// in UI environment to make sure your UI is not blocked even when a VERY long key generation
        /// or signing is in process.
        /// </summary>
        public async Task DetachedSignFileAsync(String dataFile, KeyStore keyStore, String userIdOrHexKeyId, String privateKeyPassword,
                String outputFile, bool asciiArmor)
        {
            await Task.Run(() =>
            {
                if (keyStore == null) throw new System.ArgumentNullException("keyStore");
                if (dataFile == null) throw new System.ArgumentNullException("dataFile");
                // Same as the key-id overload: a null output file is reported under the parameter
                // name "encryptedFile".
                if (outputFile == null) throw new System.ArgumentNullException("encryptedFile");

                base.DetachedSignFile(dataFile, keyStore, userIdOrHexKeyId, privateKeyPassword, outputFile, asciiArmor);
            });
        }

        /// <summary>
        /// See <see cref="CalvoRia.Pgp.PGPLib.DetachedSignStream(Stream, Stream, string, Stream, bool)"/>
        /// for more information. The only difference is that this method will not block
        /// the thread while key is read and file is signed. Use this
        /// in UI environment to make sure your UI is not blocked even when a VERY long key generation
        /// or signing is in process.
        /// </summary>
        public async Task DetachedSignStreamAsync(Stream dataStream, Stream privateKeyStream, String privateKeyPassword,
                Stream outputStream, bool asciiArmor)
        {
            // No arguments are checked here; null streams reach the base method unchanged, and any
            // failure it raises is carried by the returned task. The streams are used on a pool
            // thread, so the caller must not read, write or dispose them until the task completes.
            await Task.Run(() => base.DetachedSignStream(dataStream, privateKeyStream, privateKeyPassword, outputStream, asciiArmor));
        }

        /// <summary>
        /// See <see cref="CalvoRia.Pgp.PGPLib.DetachedSignStream(Stream, KeyStore, long, string, Stream, bool)"/>
        /// for more information. The only difference is that this method will not block
        /// the thread while key is read and file is signed. Use this
        /// in UI environment to make sure your UI is not blocked even when a VERY long key generation
        /// or signing is in process.
        /// </summary>
        public async Task DetachedSignStreamAsync(Stream dataStream, KeyStore keyStore, long keyId,
                String privateKeyPassword,
                Stream outputStream, bool asciiArmor)
        {
            // The key store and streams are touched on a pool thread; the caller must keep them
            // alive and unused until the task finishes, and should not share one KeyStore between
            // concurrent calls unless it tolerates that.
            await Task.Run(() => base.DetachedSignStream(dataStream, keyStore, keyId, privateKeyPassword, outputStream, asciiArmor));
        }

        /// <summary>
        /// See <see cref="CalvoRia.Pgp.PGPLib.DetachedSignStream(Stream, KeyStore, String, string, Stream, bool)"/>
        /// for more information. The only difference is that this method will not block
        /// the thread while key is read and file is signed. Use this
        /// in UI environment to make sure your UI is not blocked even when a VERY long key generation
        /// or signing is in process.
        /// </summary>
        public async Task DetachedSignStreamAsync(Stream dataStream, KeyStore keyStore, String userIdOrHexKeyId,
                String privateKeyPassword,
                Stream outputStream, bool asciiArmor)
        {
            await Task.Run(() => base.DetachedSignStream(dataStream, keyStore, userIdOrHexKeyId, privateKeyPassword, outputStream, asciiArmor));
        }

        /// <summary>
        /// See <see cref="CalvoRia.Pgp.PGPLib.DetachedVerifyString(string, string, string)"/> for more information.
        /// The only difference is that this method will not block the thread while key is read and
        /// string is decrypted. Use this in UI environment to make sure your UI is not blocked even when VERY
        /// long key generation is in process.
        /// </summary>
        public async Task<SignatureCheckResult> DetachedVerifyStringAsync(String signedString,
                String detachedSignature,
                String publicKeyFile)
        {
            // Verification returns a SignatureCheckResult instead of throwing for a bad signature
            // as far as the base method does; exceptions that the base method does throw are
            // rethrown at the await.
            return await Task.Run(() => base.DetachedVerifyString(signedString, detachedSignature, publicKeyFile));
        }

        /// <summary>
        /// See <see cref="PGPLib.DetachedVerifyString(string, string, KeyStore)"/> for more information. The
        /// only difference is that this method will not block the thread while key is read and
        /// string is decrypted. Use this in UI environment to make sure your UI is not blocked even when VERY
        /// long key generation is in process.
        /// </summary>
        public async Task<SignatureCheckResult> DetachedVerifyStringAsync(String signedString,
                String detachedSignature,
                KeyStore keyStore)
        {
            return await Task.Run(() => base.DetachedVerifyString(signedString, detachedSignature, keyStore));
        }

        /// <summary>
        /// See <see cref="CalvoRia.Pgp.PGPLib.DetachedVerifyFile(string, string, string, ProgressMonitor)"/> for more
        /// information. The only difference is that this method will not block
        /// the thread while key is read and file is decrypted. Use this
        /// in UI environment to make sure your UI is not blocked even when a VERY long key generation
        /// or verification is in process.
        /// </summary>
        public async Task<SignatureCheckResult> DetachedVerifyFileAsync(String dataFile, String detachedSignatureFile,
                String publicKeyFile)
        {
            // The data file and signature file are opened by the base method on the pool thread,
            // so a missing file shows up only when the task is awaited.
            return await Task.Run(() => base.DetachedVerifyFile(dataFile, detachedSignatureFile, publicKeyFile));
        }

        /// <summary>
        /// See <see cref="CalvoRia.Pgp.PGPLib.DetachedVerifyFile(string, string, KeyStore)"/> for more information. The only difference is that this method will not block
        /// the thread while key is read and file is decrypted. Use this
        /// in UI environment to make sure your UI is not blocked even when a VERY long key generation
        /// or verification is in process.
        /// </summary>
        public async Task<SignatureCheckResult> DetachedVerifyFileAsync(String dataFile, String detachedSignatureFile,
                KeyStore keyStore)
        {
            return await Task.Run(() => base.DetachedVerifyFile(dataFile, detachedSignatureFile, keyStore));
        }

        /// <summary>
        /// See <see cref="CalvoRia.Pgp.PGPLib.DetachedVerifyStream(Stream, Stream, Stream )" /> for more information. The only
        /// difference is that this method will not block the thread while key is read and
        /// the data signature is verified. Use this in UI environment to make sure your UI is not blocked even when VERY
        /// long key generation is in process.
        /// </summary>
        public async Task<SignatureCheckResult> DetachedVerifyStreamAsync(Stream dataStream, Stream detachedSignatureStream,
                Stream publicKeyStream)
        {
            // The three streams are read on a pool thread; the caller must not touch them until
            // the task completes, and positions are left wherever the base method leaves them.
            return await Task.Run(() => base.DetachedVerifyStream(dataStream, detachedSignatureStream, publicKeyStream));
        }

        /// <summary>
        /// See <see cref="CalvoRia.Pgp.PGPLib.DetachedVerifyStream(Stream, Stream, KeyStore)"/> for more information. The only
        /// difference is that this method will not block the thread while key is read and
        /// the data signature is verified. Use this in UI environment to make sure your UI is not blocked even when VERY
        /// long key generation is in process.
        /// </summary>
        public async Task<SignatureCheckResult> DetachedVerifyStreamAsync(Stream dataStream, Stream detachedSignatureStream,
                KeyStore keyStore)
        {
            return await Task.Run(() => base.DetachedVerifyStream(dataStream, detachedSignatureStream, keyStore));
        }
        #endregion Detached signing
    }
}
