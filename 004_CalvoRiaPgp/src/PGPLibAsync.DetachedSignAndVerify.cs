/*
 * Wraps the detached signing and verification methods inherited from PGPLib in task-returning
 * methods so callers can await them instead of blocking. Each wrapper null-checks some of its
 * reference arguments, then runs the matching synchronous overload on a thread-pool thread through
 * Task.Run and awaits it. Every argument is passed through unchanged. Whatever the synchronous
 * call returns or throws comes back to the caller through the awaited task.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;


namespace CalvoRia.Pgp
{
    /// <summary>
    /// Asynchronous functions with similar interface as the
    /// functions in <see cref="PGPLib" />.
    /// </summary>
    public partial class PGPLibAsync : PGPLib
    {
        #region Async signatures
        /// <summary>
        /// Sign a <paramref name="message" />.
        /// </summary>
        public async Task<string> DetachedSignStringAsync(string message, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, bool asciiArmor)
        {
            // Because the method is async, this ArgumentNullException is not thrown straight out
            // of the call; it is stored in the returned task and surfaces when the caller awaits
            // it. Only keyStore is checked, and message, userIdOrHexKeyId and privateKeyPassword
            // go to DetachedSignString as given.
            if (keyStore == null)
            {
                throw new System.ArgumentNullException("keyStore");
            }
            // Task.Run moves the signing work onto the thread pool. Awaiting it yields the
            // signature string built by DetachedSignString, and any exception that call throws is
            // rethrown at this await.
            return await Task.Run(() =>
                {
                    return DetachedSignString(message, keyStore, userIdOrHexKeyId, privateKeyPassword, asciiArmor);
                });
        }
        /// <summary>
        /// Sign a file and create a separate signature file.
        /// </summary>
        public async Task DetachedSignFileAsync(string dataFile, string privateKeyFile, string privateKeyPassword, string outputFile, bool asciiArmor)
        {
            // The paths are checked in the order dataFile, privateKeyFile, outputFile, so when
            // several are null the exception names the first of them. privateKeyPassword is not
            // checked.
            if (dataFile == null)
            {
                throw new System.ArgumentNullException("dataFile");
            }
            if (privateKeyFile == null)
            {
                throw new System.ArgumentNullException("privateKeyFile");
            }
            if (outputFile == null)
            {
                throw new System.ArgumentNullException("outputFile");
            }
            // Nothing is returned here; DetachedSignFile writes the signature to outputFile, and
            // the returned task completes only after that call has returned.
            await Task.Run(() =>
            {
                DetachedSignFile(dataFile, privateKeyFile, privateKeyPassword, outputFile, asciiArmor);
            });
        }
        /// <summary>
        /// Sign a file and create a separate signature file.
        /// </summary>
        public async Task DetachedSignFileAsync(string dataFile, KeyStore keyStore, long keyId, string privateKeyPassword, string outputFile, bool asciiArmor)
        {
            // These are the same checks as the path-based overload, but the signing key is picked
            // from keyStore by the numeric keyId, which as a long needs no null check.
            if (dataFile == null)
            {
                throw new System.ArgumentNullException("dataFile");
            }
            if (keyStore == null)
            {
                throw new System.ArgumentNullException("keyStore");
            }
            if (outputFile == null)
            {
                throw new System.ArgumentNullException("outputFile");
            }
            await Task.Run(() =>
            {
                DetachedSignFile(dataFile, keyStore, keyId, privateKeyPassword, outputFile, asciiArmor);
            });
        }
        /// <summary>
        /// Sign a file and create a separate signature file.
        /// </summary>
        public async Task DetachedSignFileAsync(string dataFile, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, string outputFile, bool asciiArmor)
        {
            // The key is looked up in keyStore by userIdOrHexKeyId, a string forwarded without a
            // null check, so a null or unmatched value is left to the synchronous
            // DetachedSignFile.
            if (dataFile == null)
            {
                throw new System.ArgumentNullException("dataFile");
            }
            if (keyStore == null)
            {
                throw new System.ArgumentNullException("keyStore");
            }
            if (outputFile == null)
            {
                throw new System.ArgumentNullException("outputFile");
            }
            await Task.Run(() =>
            {
                DetachedSignFile(dataFile, keyStore, userIdOrHexKeyId, privateKeyPassword, outputFile, asciiArmor);
            });
        }
        /// <summary>
        /// Sign data from a <see cref="System.IO.Stream" />.
        /// </summary>
        public async Task DetachedSignStreamAsync(System.IO.Stream dataStream, System.IO.Stream privateKeyStream, string privateKeyPassword, System.IO.Stream outputStream, bool asciiArmor)
        {
            // The streams are handed to the pool thread as they are, so the caller should not
            // read, write or dispose dataStream, privateKeyStream or outputStream until the
            // returned task finishes. This wrapper does not reposition or dispose them itself.
            if (dataStream == null)
            {
                throw new System.ArgumentNullException("dataStream");
            }
            if (privateKeyStream == null)
            {
                throw new System.ArgumentNullException("privateKeyStream");
            }
            if (outputStream == null)
            {
                throw new System.ArgumentNullException("outputStream");
            }
            await Task.Run(() =>
            {
                DetachedSignStream(dataStream, privateKeyStream, privateKeyPassword, outputStream, asciiArmor);
            });
        }
        /// <summary>
        /// Sign data from a <see cref="System.IO.Stream" />.
        /// </summary>
        public async Task DetachedSignStreamAsync(System.IO.Stream dataStream, KeyStore keyStore, long keyId, string privateKeyPassword, System.IO.Stream outputStream, bool asciiArmor)
        {
            // Same stream checks as above, with the key taken from keyStore by keyId instead of
            // from a key stream.
            if (dataStream == null)
            {
                throw new System.ArgumentNullException("dataStream");
            }
            if (keyStore == null)
            {
                throw new System.ArgumentNullException("keyStore");
            }
            if (outputStream == null)
            {
                throw new System.ArgumentNullException("outputStream");
            }
            await Task.Run(() =>
            {
                DetachedSignStream(dataStream, keyStore, keyId, privateKeyPassword, outputStream, asciiArmor);
            });
        }
        /// <summary>
        /// Sign data from a <see cref="System.IO.Stream" />.
        /// </summary>
        public async Task DetachedSignStreamAsync(System.IO.Stream dataStream, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, System.IO.Stream outputStream, bool asciiArmor)
        {
            // Same stream checks again; userIdOrHexKeyId is forwarded unchecked to select the key
            // inside keyStore.
            if (dataStream == null)
            {
                throw new System.ArgumentNullException("dataStream");
            }
            if (keyStore == null)
            {
                throw new System.ArgumentNullException("keyStore");
            }
            if (outputStream == null)
            {
                throw new System.ArgumentNullException("outputStream");
            }
            await Task.Run(() =>
            {
                DetachedSignStream(dataStream, keyStore, userIdOrHexKeyId, privateKeyPassword, outputStream, asciiArmor);
            });
        }
        #endregion

        #region Async verification
        /// <summary>
        /// Verify <paramref name="signedString"/> with its detached <paramref name="detachedSignature"/>.
        /// </summary>
        public async Task<SignatureCheckResult> DetachedVerifyStringAsync(string signedString, string detachedSignature, string publicKeyFile)
        {
            // Only publicKeyFile is checked; signedString and detachedSignature are forwarded even
            // when null, so their handling rests with DetachedVerifyString.
            if (publicKeyFile == null)
            {
                throw new System.ArgumentNullException("publicKeyFile");
            }
            // The awaited task yields the SignatureCheckResult from DetachedVerifyString
            // unchanged, and any exception it throws surfaces at the caller's await.
            return await Task.Run(() =>
            {
                return DetachedVerifyString(signedString, detachedSignature, publicKeyFile);
            });
        }
        /// <summary>
        /// Verify a <paramref name="signedString"/> with its detached <paramref name="detachedSignature"/>.
        /// </summary>
        public async Task<SignatureCheckResult> DetachedVerifyStringAsync(string signedString, string detachedSignature, KeyStore keyStore)
        {
            // Only keyStore is checked here, so the verifying key comes from the store rather than
            // from a key file.
            if (keyStore == null)
            {
                throw new System.ArgumentNullException("keyStore");
            }
            return await Task.Run(() =>
            {
                return DetachedVerifyString(signedString, detachedSignature, keyStore);
            });
        }

        /// <summary>
        /// Verify a <paramref name="dataFile"/> with its detached <paramref name="detachedSignatureFile"/>.
        /// </summary>
        public async Task<SignatureCheckResult> DetachedVerifyFileAsync(string dataFile, string detachedSignatureFile, string publicKeyFile)
        {
            // The checks run in the order dataFile, publicKeyFile, detachedSignatureFile, which is
            // not the parameter order. If both publicKeyFile and detachedSignatureFile are null,
            // for example, the exception names publicKeyFile.
            if (dataFile == null)
            {
                throw new System.ArgumentNullException("dataFile");
            }
            if (publicKeyFile == null)
            {
                throw new System.ArgumentNullException("publicKeyFile");
            }
            if (detachedSignatureFile == null)
            {
                throw new System.ArgumentNullException("detachedSignatureFile");
            }
            // The SignatureCheckResult from DetachedVerifyFile is returned through the task as it
            // is.
            return await Task.Run(() =>
            {
                return DetachedVerifyFile(dataFile, detachedSignatureFile, publicKeyFile);
            });
        }
        /// <summary>
        /// Verify a <paramref name="dataFile"/> with its detached <paramref name="detachedSignatureFile"/>.
        /// </summary>
        public async Task<SignatureCheckResult> DetachedVerifyFileAsync(string dataFile, string detachedSignatureFile, KeyStore keyStore)
        {
            // Unlike the other wrappers, the argument checks here run inside the lambda on the
            // pool thread. The caller still sees an ArgumentNullException only when awaiting, just
            // as with the other methods. detachedSignatureFile is not checked and is forwarded as
            // given.
            return await Task.Run(() =>
            {
                if (dataFile == null)
                {
                    throw new System.ArgumentNullException("dataFile");
                }
                if (keyStore == null)
                {
                    throw new System.ArgumentNullException("keyStore");
                }
                return DetachedVerifyFile(dataFile, detachedSignatureFile, keyStore);
            });
        }
        #endregion
    }
}
