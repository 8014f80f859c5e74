using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.Ocsp;

using System.Threading.Tasks;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Implements an asynchronous API for some of the most used PGPLib methods. 
    /// </summary>
    public partial class PGPLibAsync : PGPLib
    {
        #region Sign methods

        /// <summary>
        /// Signs the dataFile and saves the result in outputFile.
        /// </summary>
        /// <param name="dataFile">the file to sign</param>
        /// <param name="keyStore">the key store object holding the key pair</param>
        /// <param name="userIdOrHexKeyId">a regular expression, to match the user identb against (or a hex key id)</param> 
        /// <param name="privateKeyPassword">the password to the private key</param>
        /// <param name="outputFile">the name of the signed file</param>
        /// <param name="asciiArmor">produce ascii armored output</param>
        /// <returns></returns>
        public async Task SignFileAsync(
            string dataFile,
            KeyStore keyStore,
            string userIdOrHexKeyId,
            string privateKeyPassword,
            string outputFile,
            bool asciiArmor = false)
        {
            // Checked in parameter order, so when several arguments are null the exception names
            // the first of dataFile, keyStore and outputFile.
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

            // The null checks run on the caller's thread before Task.Run, so a null argument
            // faults the returned task at once instead of reaching the background worker.
            // userIdOrHexKeyId and privateKeyPassword are not checked here; whatever SignFile does
            // with null reaches the caller when the task is awaited.
            await Task.Run(() => SignFile(dataFile, keyStore, userIdOrHexKeyId, privateKeyPassword, outputFile, asciiArmor));
        }

        /// <summary>
        /// Signs the dataFile and saves the result in outputFile.
        /// </summary>
        /// <param name="dataFile">the file to sign</param>
        /// <param name="keyStore">the key store object holding the key pair</param>
        /// <param name="keyId">the 8-bytes id of the private key to use for signing</param>
        /// <param name="privateKeyPassword">the password to the private key</param>
        /// <param name="outputFile">the name of the signed file</param>
        /// <param name="asciiArmor">produce ascii armored output</param>
        /// <returns></returns>
        public async Task SignFileAsync(
            string dataFile,
            KeyStore keyStore,
            long keyId,
            string privateKeyPassword,
            string outputFile,
            bool asciiArmor = false)
        {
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

            // The long key id overload differs from the string overload only in how the key is
            // chosen; the work and its exceptions come from the synchronous SignFile, rethrown
            // when the task is awaited.
            await Task.Run(() => SignFile(dataFile, keyStore, keyId, privateKeyPassword, outputFile, asciiArmor));
        }

        /// <summary>
        /// Signs the dataFile and saves the result in outputFile.
        /// </summary>
        /// <param name="dataFile">the file to sign</param>
        /// <param name="privateKeyFile">the file with the private key</param>
        /// <param name="privateKeyPassword">the password to the private key</param>
        /// <param name="outputFile">the name of the signed file</param>
        /// <param name="asciiArmor">produce ascii armored output</param>
        /// <returns></returns>
        public async Task SignFileAsync(
            string dataFile,
            string privateKeyFile,
            string privateKeyPassword,
            string outputFile,
            bool asciiArmor = false)
        {
            // Unlike the key store overloads, this one takes the private key from a file path, so
            // privateKeyFile takes the place of keyStore in the null checks.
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

            // Only the key file path is checked for null. Problems with the file itself, such as a
            // missing file or a wrong password, are left to SignFile and show up only on await.
            await Task.Run(() => SignFile(dataFile, privateKeyFile, privateKeyPassword, outputFile, asciiArmor));
        }

        /// <summary>
        /// Signs the dataFile and saves the result in outputFile.
        /// </summary>
        /// <param name="dataFile">the file to sign</param>
        /// <param name="keyStore">the key store object holding the key pair</param>
        /// <param name="userIdOrHexKeyId">a regular expression, to match the user identb against (or a hex key id)</param> 
        /// <param name="privateKeyPassword">the password to the private key</param>
        /// <param name="outputFile">the name of the signed file</param>
        /// <param name="asciiArmor">produce ascii armored output</param>
        /// <returns></returns>
        public async Task SignFileV3Async(
            string dataFile,
            KeyStore keyStore,
            string userIdOrHexKeyId,
            string privateKeyPassword,
            string outputFile,
            bool asciiArmor = false)
        {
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

            // Same checks as SignFileAsync, but the work is handed to SignFileV3 instead of
            // SignFile. The arguments are passed in the same order, so switching between the two
            // needs no other change.
            await Task.Run(() => SignFileV3(dataFile, keyStore, userIdOrHexKeyId, privateKeyPassword, outputFile, asciiArmor));
        }

        /// <summary>
        /// Signs the dataFile and saves the result in outputFile.
        /// </summary>
        /// <param name="dataFile">the file to sign</param>
        /// <param name="keyStore">the key store object holding the key pair</param>
        /// <param name="keyId">the 8-bytes id of the private key to use for signing</param>
        /// <param name="privateKeyPassword">the password to the private key</param>
        /// <param name="outputFile">the name of the signed file</param>
        /// <param name="asciiArmor">produce ascii armored output</param>
        /// <returns></returns>
        public async Task SignFileV3Async(
            string dataFile,
            KeyStore keyStore,
            long keyId,
            string privateKeyPassword,
            string outputFile,
            bool asciiArmor = false)
        {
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

            // The lambda captures the arguments, so the background task reads them when it runs.
            // Parameters are not reassigned after this point, so the captured values match the
            // checked ones.
            await Task.Run(() => SignFileV3(dataFile, keyStore, keyId, privateKeyPassword, outputFile, asciiArmor));
        }

        /// <summary>
        /// Signs the dataFile and saves the result in outputFile.
        /// </summary>
        /// <param name="dataFile">the file to sign</param>
        /// <param name="privateKeyFile">the file with the private key</param>
        /// <param name="privateKeyPassword">the password to the private key</param>
        /// <param name="outputFile">the name of the signed file</param>
        /// <param name="asciiArmor">produce ascii armored output</param>
        /// <returns></returns>
        public async Task SignFileV3Async(
            string dataFile,
            string privateKeyFile,
            string privateKeyPassword,
            string outputFile,
            bool asciiArmor = false)
        {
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

            // The await completes only after SignFileV3 returns, so the output file should not be
            // read before the returned task completes.
            await Task.Run(() => SignFileV3(dataFile, privateKeyFile, privateKeyPassword, outputFile, asciiArmor));
        }

        /// <summary>
        /// Signs the dataStream and saves the result in outputStream.
        /// </summary>
        /// <param name="dataStream">the data to sign</param>
        /// <param name="privateKeyStream">the stream with the private key</param>
        /// <param name="privateKeyPassword">the password to the private key</param>
        /// <param name="outputStream">the output stream with the signed data</param>
        /// <param name="asciiArmor">produce ascii armored output</param>
        /// <returns></returns>
        public async Task SignStreamAsync(
            Stream dataStream,
            Stream privateKeyStream,
            string privateKeyPassword,
            Stream outputStream,
            bool asciiArmor = false)
        {
            // Each stream argument is checked here on the caller's thread. privateKeyPassword may
            // still be null at this point.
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
            // Stream inputs carry no file name, so defaultFileNameLabel is passed in their place.
            // The streams are handed over as they are and used on a worker thread, so the caller
            // should not touch them until the task completes.
            await Task.Run(() => SignStream(dataStream, defaultFileNameLabel, privateKeyStream, privateKeyPassword, outputStream, asciiArmor));
        }

        /// <summary>
        /// Signs the dataStream and saves the result in outputStream.
        /// </summary>
        /// <param name="dataStream">the data to sign</param>
        /// <param name="keyStore">the key store object holding the key pair</param>
        /// <param name="userIdOrHexKeyId">a regular expression, to match the user identb against (or a hex key id)</param> 
        /// <param name="privateKeyPassword">the password to the private key</param>
        /// <param name="outputStream">the output stream with the signed data</param>
        /// <param name="asciiArmor">produce ascii armored output</param>
        /// <returns></returns>
        public async Task SignStreamAsync(
            Stream dataStream,
            KeyStore keyStore,
            string userIdOrHexKeyId,
            string privateKeyPassword,
            Stream outputStream,
            bool asciiArmor = false)
        {
            // keyStore is checked in place of a private key stream; a user id or hex key id that
            // matches no key is reported by SignStream, not here.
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
            // The order matters: the SignStream overload called here takes the file name label
            // right after the data stream, before the key store.
            await Task.Run(() => SignStream(dataStream, defaultFileNameLabel, keyStore, userIdOrHexKeyId, privateKeyPassword, outputStream, asciiArmor));
        }

        /// <summary>
        /// Signs the dataStream and saves the result in outputStream.
        /// </summary>
        /// <param name="dataStream">the data to sign</param>
        /// <param name="keyStore">the key store object holding the key pair</param>
        /// <param name="keyId">the key id of the secret key to use for signing (the master (or signing?) key, and not a subkey id)</param>
        /// <param name="privateKeyPassword">the password to the private key</param>
        /// <param name="outputStream">the output stream with the signed data</param>
        /// <param name="asciiArmor">produce ascii armored output</param>
        /// <returns></returns>
        public async Task SignStreamAsync(
            Stream dataStream,
            KeyStore keyStore,
            long keyId,
            string privateKeyPassword,
            Stream outputStream,
            bool asciiArmor = false)
        {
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

            // The keyId doc comment says this should be the id of the master key rather than a
            // subkey; this method passes keyId through unchanged without checking it.
            await Task.Run(() => SignStream(dataStream, defaultFileNameLabel, keyStore, keyId, privateKeyPassword, outputStream, asciiArmor));
        }

        /// <summary>
        /// Signs the dataStream and saves the result in outputStream.
        /// </summary>
        /// <param name="dataStream">the data to sign</param>
        /// <param name="privateKeyStream">the stream with the private key</param>
        /// <param name="privateKeyPassword">the password to the private key</param>
        /// <param name="outputStream">the output stream with the signed data</param>
        /// <param name="asciiArmor">produce ascii armored output</param>
        /// <returns></returns>
        public async Task SignStreamV3Async(
            Stream dataStream,
            Stream privateKeyStream,
            string privateKeyPassword,
            Stream outputStream,
            bool asciiArmor = false)
        {
            // The argument order matches SignStreamAsync, so callers can switch between the two
            // just by changing the method name.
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
            // Same as SignStreamAsync with a private key stream, but it calls SignStreamV3. The
            // output goes only to outputStream, and this method does not flush, close or rewind
            // it.
            await Task.Run(() => SignStreamV3(dataStream, defaultFileNameLabel, privateKeyStream, privateKeyPassword, outputStream, asciiArmor));
        }

        /// <summary>
        /// Signs the dataStream and saves the result in outputStream.
        /// </summary>
        /// <param name="dataStream">the data to sign</param>
        /// <param name="keyStore">the key store object holding the key pair</param>
        /// <param name="userIdOrHexKeyId">a regular expression, to match the user identb against (or a hex key id)</param> 
        /// <param name="privateKeyPassword">the password to the private key</param>
        /// <param name="outputStream">the output stream with the signed data</param>
        /// <param name="asciiArmor">produce ascii armored output</param>
        /// <returns></returns>
        public async Task SignStreamV3Async(
            Stream dataStream,
            KeyStore keyStore,
            string userIdOrHexKeyId,
            string privateKeyPassword,
            Stream outputStream,
            bool asciiArmor = false)
        {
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
            // The label, key selector and password go to SignStreamV3 in the order it expects,
            // with defaultFileNameLabel added after dataStream.
            await Task.Run(() => SignStreamV3(dataStream, defaultFileNameLabel, keyStore, userIdOrHexKeyId, privateKeyPassword, outputStream, asciiArmor));
        }

        /// <summary>
        /// Signs the dataStream and saves the result in outputStream.
        /// </summary>
        /// <param name="dataStream">the data to sign</param>
        /// <param name="keyStore">the key store object holding the key pair</param>
        /// <param name="keyId">the key id of the secret key to use for signing (the master (or signing?) key, and not a subkey id)</param>
        /// <param name="privateKeyPassword">the password to the private key</param>
        /// <param name="outputStream">the output stream with the signed data</param>
        /// <param name="asciiArmor">produce ascii armored output</param>
        /// <returns></returns>
        public async Task SignStreamV3Async(
            Stream dataStream,
            KeyStore keyStore,
            long keyId,
            string privateKeyPassword,
            Stream outputStream,
            bool asciiArmor = false)
        {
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

            // The last overload follows the same pattern. Any exception from SignStreamV3 is
            // stored in the returned task and rethrown on await, not thrown from this call.
            await Task.Run(() => SignStreamV3(dataStream, defaultFileNameLabel, keyStore, keyId, privateKeyPassword, outputStream, asciiArmor));
        }
        #endregion
    }
}
