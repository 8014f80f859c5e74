using Org.BouncyCastle.Bcpg.OpenPgp;

using System;
using System.IO;
using System.Threading.Tasks;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Asynchronous wrappers of the PGP signing operations. Each operation runs on a background task.
    /// </summary>
    public partial class PGPLibAsync : PGPLib
    {
        /// <summary>
        /// Signs a file
        /// </summary>
        /// <param name="dataFile">the input file to be signed</param>
        /// <param name="keyStore">the keystore containing a PGP private key</param>
        /// <param name="keyId">the key id of the signing key - which must be in the keyStore</param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <param name="outputFile">the signed output file</param>
        /// <param name="asciiArmor">whether to produce ascii armor output</param>
        public async Task SignFileV3Async(string dataFile, KeyStore keyStore, long keyId, string privateKeyPassword, string outputFile, bool asciiArmor)
        {
            // Only the file paths and the key store are checked here; a null privateKeyPassword is
            // passed through unchecked.
            if (dataFile == null)
                throw new ArgumentNullException("dataFile");

            if (keyStore == null)
                throw new ArgumentNullException("keyStore");

            if (outputFile == null)
                throw new ArgumentNullException("outputFile");

            // The checks above run on the caller's thread, so a null argument faults the returned
            // task before any background work starts; errors from SignFileV3 itself surface only
            // when the task is awaited.
            await Task.Run(async () => { SignFileV3(dataFile, keyStore, keyId, privateKeyPassword, outputFile, asciiArmor); });
        }


        /// <summary>
        /// Signs a file
        /// </summary>
        /// <param name="dataFile">the input file to be signed</param>
        /// <param name="keyStore">the keystore containing a PGP private key</param>
        /// <param name="userIdOrHexKeyId">the userId or the keyId in hex format of the signing key - which must be in the keyStore</param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <param name="outputFile">the signed output file</param>
        /// <param name="asciiArmor">whether to produce ascii armor output</param>
        public async Task SignFileV3Async(string dataFile, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, string outputFile, bool asciiArmor)
        {
            // Unlike keyStore, userIdOrHexKeyId is not checked for null here; the key lookup by
            // user id or hex key id happens inside SignFileV3.
            if (dataFile == null)
                throw new ArgumentNullException("dataFile");

            if (keyStore == null)
                throw new ArgumentNullException("keyStore");

            if (outputFile == null)
                throw new ArgumentNullException("outputFile");

            // The lambda is marked async but awaits nothing, so the synchronous SignFileV3 runs to
            // completion on a thread pool thread and its exceptions are carried by the awaited
            // task.
            await Task.Run(async () => { SignFileV3(dataFile, keyStore, userIdOrHexKeyId, privateKeyPassword, outputFile, asciiArmor); });
        }


        /// <summary>
        /// Signs a stream
        /// </summary>
        /// <param name="dataStream">the input stream to be signed</param>
        /// <param name="privateKeyStream">the input stream containing a PGP private key in Ascii Armored format</param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <param name="outputStream">the signed output stream</param>
        /// <param name="asciiArmor">whether to produce ascii armor output</param>
        public async Task SignStreamV3Async(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, Stream outputStream, bool asciiArmor)
        {
            // All three streams must be non-null; the key stream is read on the background thread,
            // so the caller must not read or dispose it until the returned task completes.
            if (dataStream == null)
                throw new ArgumentNullException("dataStream");

            if (privateKeyStream == null)
                throw new ArgumentNullException("privateKeyStream");

            if (outputStream == null)
                throw new ArgumentNullException("outputStream");

            // Streams carry no file name, so defaultFileNameLabel is supplied as the name recorded
            // with the signed data.
            await Task.Run(async () => { SignStreamV3(dataStream, defaultFileNameLabel, privateKeyStream, privateKeyPassword, outputStream, asciiArmor); });
        }


        /// <summary>
        /// Signs a stream
        /// </summary>
        /// <param name="dataStream">the input stream to be signed</param>
        /// <param name="keyStore">the keyStore containing a PGP private key</param>
        /// <param name="keyId">the public key id of the signing key</param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <param name="outputStream">the signed output stream</param>
        /// <param name="asciiArmor">whether to produce ascii armor output</param>
        public async Task SignStreamV3Async(Stream dataStream, KeyStore keyStore, long keyId, string privateKeyPassword, Stream outputStream, bool asciiArmor)
        {
            // keyId is a value type and needs no null check; whether it names a key in keyStore is
            // decided only inside SignStreamV3.
            if (dataStream == null)
                throw new ArgumentNullException("dataStream");

            if (keyStore == null)
                throw new ArgumentNullException("keyStore");

            if (outputStream == null)
                throw new ArgumentNullException("outputStream");

            // The output stream is written from a thread pool thread, so it must stay open and
            // unused by other code until this task finishes.
            await Task.Run(async () => { SignStreamV3(dataStream, defaultFileNameLabel, keyStore, keyId, privateKeyPassword, outputStream, asciiArmor); });
        }


        /// <summary>
        /// Signs a stream
        /// </summary>
        /// <param name="dataStream">the input stream to be signed</param>
        /// <param name="keyStore">the keyStore containing a PGP private key</param>
        /// <param name="userIdOrHexKeyId">the user id or the hex key id of the signing key</param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <param name="outputStream">the signed output stream</param>
        /// <param name="asciiArmor">whether to produce ascii armor output</param>
        public async Task SignStreamV3Async(Stream dataStream, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, Stream outputStream, bool asciiArmor)
        {
            // A null userIdOrHexKeyId is not rejected here, only dataStream, keyStore and
            // outputStream.
            if (dataStream == null)
                throw new ArgumentNullException("dataStream");

            if (keyStore == null)
                throw new ArgumentNullException("keyStore");

            if (outputStream == null)
                throw new ArgumentNullException("outputStream");

            // The V3 and non-V3 stream overloads differ only in which base method runs on the
            // background task; the argument checks are identical.
            await Task.Run(async () => { SignStreamV3(dataStream, defaultFileNameLabel, keyStore, userIdOrHexKeyId, privateKeyPassword, outputStream, asciiArmor); });
        }


        /// <summary>
        /// Signs a stream
        /// </summary>
        /// <param name="dataStream">the input stream to be signed</param>
        /// <param name="privateKeyStream">the input stream containing a PGP private key in Ascii Armored format</param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <param name="outputStream">the signed output stream</param>
        /// <param name="asciiArmor">whether to produce ascii armor output</param>
        public async Task SignStreamAsync(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, Stream outputStream, bool asciiArmor)
        {
            // These checks throw synchronously, before Task.Run, so a null argument never reaches
            // the background thread.
            if (dataStream == null)
                throw new ArgumentNullException("dataStream");

            if (privateKeyStream == null)
                throw new ArgumentNullException("privateKeyStream");

            if (outputStream == null)
                throw new ArgumentNullException("outputStream");

            // SignStream receives the same defaultFileNameLabel as the V3 variants, so both forms
            // label stream input the same way.
            await Task.Run(async () => { SignStream(dataStream, defaultFileNameLabel, privateKeyStream, privateKeyPassword, outputStream, asciiArmor); });
        }


        /// <summary>
        /// Signs a stream
        /// </summary>
        /// <param name="dataStream">the input stream to be signed</param>
        /// <param name="keyStore">the keyStore containing a PGP private key</param>
        /// <param name="keyId">the key id of the signing key</param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <param name="outputStream">the signed output stream</param>
        /// <param name="asciiArmor">whether to produce ascii armor output</param>
        public async Task SignStreamAsync(Stream dataStream, KeyStore keyStore, long keyId, string privateKeyPassword, Stream outputStream, bool asciiArmor)
        {
            if (dataStream == null)
                throw new ArgumentNullException("dataStream");

            if (keyStore == null)
                throw new ArgumentNullException("keyStore");

            if (outputStream == null)
                throw new ArgumentNullException("outputStream");

            // Any failure to find or unlock the key identified by keyId is thrown on the
            // background thread and rethrown when this task is awaited.
            await Task.Run(async () => { SignStream(dataStream, defaultFileNameLabel, keyStore, keyId, privateKeyPassword, outputStream, asciiArmor); });
        }


        /// <summary>
        /// Signs a stream
        /// </summary>
        /// <param name="dataStream">the input stream to be signed</param>
        /// <param name="keyStore">the keyStore containing a PGP private key</param>
        /// <param name="userIdOrHexKeyId">the user id or hex key id of the signing key</param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <param name="outputStream">the signed output stream</param>
        /// <param name="asciiArmor">whether to produce ascii armor output</param>
        public async Task SignStreamAsync(Stream dataStream, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, Stream outputStream, bool asciiArmor)
        {
            if (dataStream == null)
                throw new ArgumentNullException("dataStream");

            if (keyStore == null)
                throw new ArgumentNullException("keyStore");

            if (outputStream == null)
                throw new ArgumentNullException("outputStream");

            // The user id or hex key id string is passed through unchanged; resolving it against
            // keyStore is left to SignStream.
            await Task.Run(async () => { SignStream(dataStream, defaultFileNameLabel, keyStore, userIdOrHexKeyId, privateKeyPassword, outputStream, asciiArmor); });
        }


        /// <summary>
        /// Sign file using cleartext signature
        /// </summary>
        /// <param name="dataStream">the input stream to be signed</param>
        /// <param name="privateKeyStream">the input stream containing a PGP private key in Ascii Armored format</param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <param name="hashAlgorithm">the hash algorithm used for the signature</param>
        /// <param name="outputStream">the signed output stream</param>
        public async Task ClearSignStreamAsync(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, HashAlgorithm hashAlgorithm, Stream outputStream)
        {
            // hashAlgorithm is an enum value and is not checked here; only the three reference
            // arguments are guarded.
            if (dataStream == null)
                throw new ArgumentNullException("dataStream");

            if (privateKeyStream == null)
                throw new ArgumentNullException("privateKeyStream");

            if (outputStream == null)
                throw new ArgumentNullException("outputStream");

            // Cleartext signing takes no file name label and no armor flag, and hashAlgorithm is
            // passed straight through to ClearSignStream.
            await Task.Run(async () => { ClearSignStream(dataStream, privateKeyStream, privateKeyPassword, hashAlgorithm, outputStream); });
        }


        /// <summary>
        /// Sign file using cleartext signature
        /// </summary>
        /// <param name="dataStream">the input stream to be signed</param>
        /// <param name="keyStore">the keyStore containing a PGP private key</param>
        /// <param name="keyId">the key id of the signing key</param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <param name="hashAlgorithm">the hash algorithm used for the signature</param>
        /// <param name="outputStream">the signed output stream</param>
        public async Task ClearSignStreamAsync(Stream dataStream, KeyStore keyStore, long keyId, string privateKeyPassword, HashAlgorithm hashAlgorithm, Stream outputStream)
        {
            // The key store must be non-null; the key selected by keyId is looked up inside
            // ClearSignStream.
            if (dataStream == null)
                throw new ArgumentNullException("dataStream");

            if (keyStore == null)
                throw new ArgumentNullException("keyStore");

            if (outputStream == null)
                throw new ArgumentNullException("outputStream");

            // As with the other overloads, dataStream and outputStream are used from a thread pool
            // thread and must not be touched by the caller before the task completes.
            await Task.Run(async () => { ClearSignStream(dataStream, keyStore, keyId, privateKeyPassword, hashAlgorithm, outputStream); });
        }


        /// <summary>
        /// Sign file using cleartext signature
        /// </summary>
        /// <param name="dataStream">the input stream to be signed</param>
        /// <param name="keyStore">the keyStore containing a PGP private key</param>
        /// <param name="userIdOrHexKeyId">the userId or the keyId in hex format of the signing key - which must be in the keyStore</param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <param name="hashAlgorithm">the hash algorithm used for the signature</param>
        /// <param name="outputStream">the signed output stream</param>
        public async Task ClearSignStreamAsync(Stream dataStream, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, HashAlgorithm hashAlgorithm, Stream outputStream)
        {
            // userIdOrHexKeyId may be null at this point; it is not validated before being handed
            // to ClearSignStream.
            if (dataStream == null)
                throw new ArgumentNullException("dataStream");

            if (keyStore == null)
                throw new ArgumentNullException("keyStore");

            if (outputStream == null)
                throw new ArgumentNullException("outputStream");

            // The async lambda contains no await, so the work runs synchronously on the pool
            // thread and the outer await only waits for that thread to finish.
            await Task.Run(async () => { ClearSignStream(dataStream, keyStore, userIdOrHexKeyId, privateKeyPassword, hashAlgorithm, outputStream); });
        }
    }
}
