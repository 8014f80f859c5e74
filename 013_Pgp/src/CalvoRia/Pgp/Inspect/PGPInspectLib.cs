using System;
using System.IO;
using System.Collections;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Utilities;

using CalvoRia.Pgp.Exceptions;

namespace CalvoRia.Pgp.Inspect
{
    /// <summary>Inspect the given OpenPGP encrypted or signed file or stream. Encrypted files may be decrypted/verified using the
    ///  appropriate overloaded methods to list the containing OpenPGP objects.
    /// </summary>
    /// <example>
    /// <code>
    /// // For encrypted-signed file
    /// string fileName = "filePath.gpg";
    /// string privateKeyFile = "PrivateKey.asc";
    /// string privateKeyPassword = "pass";
    /// PGPInspectLib pgpTools = new PGPInspectLib();
    /// ContentItem[] output = pgpTools.ListOpenPgpFile(fileName, privateKeyFile, privateKeyPassword);
    /// </code>
    /// </example>
    public sealed class PGPInspectLib
    {
        public PGPInspectLib()
        {
        }

        /// <summary>
        /// Check if provided file is encrypted with public key
        /// </summary>
        /// <param name="encryptedFile">File to be checked</param>
        /// <returns>True if the file was encrypted with a public key</returns>
        /// <exception cref="NonPGPDataException">If the file does not contain OpenPGP data</exception>
        /// <exception cref="PGPException">If the file contains different OpenPGP object than expected</exception>
        public bool IsPublicKeyEncrypted(FileInfo encryptedFile)
        {
            bool isPublicKeyEncrypted = false;
            // The wrapper owns the file stream and disposes it once inspection returns.
            using (Stream encryptedStream = encryptedFile.OpenRead())
            {
                isPublicKeyEncrypted = IsPublicKeyEncrypted(encryptedStream);
            }
            return isPublicKeyEncrypted;
        }

        /// <summary>
        /// Check if provided stream is encrypted with public key
        /// </summary>
        /// <param name="encryptedStream">Stream to be checked</param>
        /// <returns>True if the file was encrypted with a public key</returns>
        /// <exception cref="NonPGPDataException">If the given stream does not contain OpenPGP data</exception>
        /// <exception cref="PGPException">If the given stream contains different OpenPGP object than expected</exception>
        public bool IsPublicKeyEncrypted(Stream encryptedStream)
        {
            // The decoder stream accepts both armored and binary input, so callers need not know
            // which one they have.
            Stream encIn = PgpUtilities.GetDecoderStream(encryptedStream);
            PgpObjectReader pgpFact = new PgpObjectReader(encIn);

            object pgpObject = null;
            try
            {
                pgpObject = pgpFact.NextPgpObject();
            }
            catch (IOException e)
            {
                // A read failure on the first object is reported as NonPGPDataException, with the
                // IOException kept as the inner exception.
                if (pgpObject == null)
                    throw new NonPGPDataException("The input stream does not contain non PGP data. Possible timeout.", e);
                else
                    throw e;
            }

            // Object can be a PGPMarker object in new files
            if (pgpObject is PgpMarker)
            {
                // Only one leading marker packet is skipped. The object after it is the one that
                // gets classified.
                pgpObject = pgpFact.NextPgpObject();
            }

            if (pgpObject is PgpEncryptedDataList)
            {
                PgpEncryptedDataList encList = (PgpEncryptedDataList)pgpObject;
                // One public-key entry is enough. A list that mixes password and public-key
                // entries is therefore reported as true by both IsPublicKeyEncrypted and
                // IsPBEEncrypted.
                foreach (Object encObj in encList.GetEncryptedDataObjects())
                {
                    if (encObj is PgpPublicKeyEncryptedData)
                    {
                        return true;
                    }
                }
            }
            // Non-encrypted data, such as signed or compressed messages, gives false rather than
            // an exception.
            return false;
        }

        /// <summary>
        /// Check if provided file is PBE encrypted (encrypted with password)
        /// </summary>
        /// <param name="encryptedFile">File to be checked</param>
        /// <returns>True if the file was encrypted with password</returns>
        /// <exception cref="NonPGPDataException">If the file does not contain OpenPGP data</exception>
        /// <exception cref="PGPException">If the file contains different OpenPGP object than expected</exception>
        public bool IsPBEEncrypted(FileInfo encryptedFile)
        {
            bool isPBEEncrypted = false;
            using (Stream encryptedStream = encryptedFile.OpenRead())
            {
                isPBEEncrypted = IsPBEEncrypted(encryptedStream);
            }
            return isPBEEncrypted;
        }

        /// <summary>
        /// Check if provided stream is PBE encrypted (encrypted with password)
        /// </summary>
        /// <param name="encryptedStream">Stream to be checked</param>
        /// <returns>True if the file was encrypted with password</returns>
        /// <exception cref="NonPGPDataException">If the given stream does not contain OpenPGP data</exception>
        /// <exception cref="PGPException">If the given stream contains different OpenPGP object than expected</exception>
        public bool IsPBEEncrypted(Stream encryptedStream)
        {
            Stream encIn = PgpUtilities.GetDecoderStream(encryptedStream);
            PgpObjectReader pgpFact = new PgpObjectReader(encIn);

            object pgpObject = null;
            try
            {
                pgpObject = pgpFact.NextPgpObject();
            }
            catch (IOException e)
            {
                if (pgpObject == null)
                    throw new NonPGPDataException("The input stream does not contain non PGP data. Possible timeout.", e);
                else
                    throw e;
            }

            // Object can be a PGPMarker object in new files
            if (pgpObject is PgpMarker)
            {
                pgpObject = pgpFact.NextPgpObject();
            }

            if (pgpObject is PgpEncryptedDataList)
            {
                PgpEncryptedDataList encList = (PgpEncryptedDataList)pgpObject;
                // Any password-based entry in the list makes the data count as password encrypted,
                // even if public-key entries are also present.
                foreach (Object encObj in encList.GetEncryptedDataObjects())
                {
                    if (encObj is PgpPbeEncryptedData)
                    {
                        return true;
                    }
                }
            }

            else if (pgpObject is PbeEncryptedMarker)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Opens the file, delegates to the stream overload and disposes the file stream when that
        /// returns.
        /// </summary>
        public bool IsSignedOnly(FileInfo signedFile)
        {
            bool isPBEEncrypted = false;
            using (Stream encryptedStream = signedFile.OpenRead())
            {
                isPBEEncrypted = IsSignedOnly(encryptedStream);
            }
            return isPBEEncrypted;
        }

        public bool IsSignedOnly(Stream signedStream)
        {
            Stream decodedStream = PgpUtilities.GetDecoderStream(signedStream);

            // A clear-signed armored message carries plain text rather than packets, so it is
            // reported as signed before any object reader is built on it.
            if (decodedStream is ArmoredInputStream)
            {
                ArmoredInputStream temp = (ArmoredInputStream)decodedStream;
                // IsClearText is checked on the armored decoder itself. A binary stream never
                // reaches this branch.
                if (temp.IsClearText()) return true;
            }

            PgpObjectReader pgpFact = new PgpObjectReader(decodedStream);

            object pgpObject = null;
            try
            {
                pgpObject = pgpFact.NextPgpObject();
            }
            catch (IOException e)
            {
                if (pgpObject == null)
                    throw new NonPGPDataException("The input stream does not contain non PGP data. Possible timeout.", e);
                else
                    throw e;
            }

            // Object can be a PGPMarker object in new files
            if (pgpObject is PgpMarker)
            {
                pgpObject = pgpFact.NextPgpObject();
            }

            // The message counts as signed-only when its first object, after an optional marker,
            // is a signature list. A signature list inside compressed data also counts. Encrypted
            // data always yields false, because the signature, if any, is hidden by the
            // encryption.
            if (pgpObject is PgpOnePassSignatureList)
            {
                return true;
            }

            else if (pgpObject is PgpSignatureList)
            {
                return true;
            }

            else if (pgpObject is PgpCompressedData)
            {
                PgpCompressedData pbe = (PgpCompressedData)pgpObject;

                Stream compressedStream = null;
                try
                {
                    compressedStream = pbe.GetDataStream();
                }
                catch (PgpException pe)
                {
                    throw PgpUtilities2.Exception(pe);
                }

                // The compressed body is decompressed and only its first object is inspected.
                // Compressed data that holds literal data alone is not counted as signed.
                PgpObjectFactory _pgpFact = new PgpObjectFactory(compressedStream);
                Object message = _pgpFact.NextPgpObject();

                if (message is PgpOnePassSignatureList)
                {
                    return true;
                }

                else if (message is PgpSignatureList)
                {
                    return true;
                }
            }

            // Reached for encrypted data, unsigned compressed data and any other first object.
            return false;
        }

        /// <summary>
        /// Returns an array which contains the key IDs, which were used to encrypt the given file or stream.
        /// For signed-encrypted files only an empty array will be returned.
        /// If no file/no stream was set or if there are problems with the data structure,
        /// a PGPException will be thrown.
        /// The array containing the key IDs will only contain the IDs which were used to encrypt the file.
        /// </summary>
        /// <param name="encryptedFile">File containing the encrypted OpenPGP message</param>
        /// <returns>The long ID of the public key, which encrypted the given input data. Can be empty if there is a signature instead of enrcyption.</returns>
        /// <exception cref="NonPGPDataException">If the file is not OpenPGP encrypted</exception>
        public long[] ListEncryptionKeyIds(FileInfo encryptedFile)
        {
            long[] ret = null;
            using (Stream encryptedStream = encryptedFile.OpenRead())
            {
                ret = ListEncryptionKeyIds(encryptedStream);
            }
            return ret;
        }

        /// <summary>
        /// Method inspects a given stream. Only encrypted streams are supported. Attempting to process signed-only stream
        /// will result in NonPGPDataException.
        /// Method will parse the stream and extract all the key IDs from the PGPEncryptedDataList
        /// </summary>
        /// <param name="encryptedStream">Stream to be inspected</param>
        /// <exception cref="NonPGPDataException">If the given stream does not contain OpenPGP data</exception>
        public long[] ListEncryptionKeyIds(Stream encryptedStream)
        {
            Stream encIn = PgpUtilities.GetDecoderStream(encryptedStream);
            PgpObjectReader pgpFact = new PgpObjectReader(encIn);
            object pgpObject = null;
            try
            {
                pgpObject = pgpFact.NextPgpObject();
            }
            catch (IOException e)
            {
                if (pgpObject == null)
                    throw new NonPGPDataException("The input stream does not contain non PGP data. Possible timeout.", e);
                else
                    throw e;
            }

            // Object can be a PGPMarker object in new files
            if (pgpObject is PgpMarker)
            {
                pgpObject = pgpFact.NextPgpObject();
            }

            // Key IDs are collected in encryption list order. Password entries contribute nothing,
            // so data encrypted only with a password yields an empty array.
            IList list = PgpUtilities2.CreateArrayList();

            if (pgpObject is PgpEncryptedDataList)
            {
                PgpEncryptedDataList encList = (PgpEncryptedDataList)pgpObject;
                foreach (Object encObj in encList.GetEncryptedDataObjects())
                {
                    if (encObj is PgpPublicKeyEncryptedData)
                    {
                        PgpPublicKeyEncryptedData pgpData = (PgpPublicKeyEncryptedData)encObj;
                        list.Add(pgpData.KeyId);
                    }
                }
            }

            // The list holds boxed longs, and the cast unboxes each one. The array length equals
            // the number of public-key recipients, so two recipients give two IDs.
            long[] retArray = new long[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                retArray[i] = (long)list[i];
            }
            return retArray;
        }

        /// <summary>
        /// Returns an array which contains the signer long key IDs, which were used to sign the given (signed-only) file.
        /// For encrypted and encrypted-signed files only an empty array will be returned.
        /// If the data structure is not PGP compliant a PGPException will be thrown.
        /// </summary>
        /// <param name="signedOnlyFile">File containing the OpenPGP message to be inspected</param>
        /// <returns>The long ID (array) of the key that signed the file. Can be empty if there is encryption instead of the signature. In case of multiple signers multiple IDs will be returned in the array.</returns>
        /// <exception cref="NonPGPDataException">If the file is not OpenPGP signed</exception>
        public long[] ListSigningKeyIds(FileInfo signedOnlyFile)
        {
            long[] ret = null;
            using (Stream signedOnlyStream = signedOnlyFile.OpenRead())
            {
                // No private key is passed here. Encrypted input therefore ends in
                // WrongPrivateKeyException, and only signed or compressed-signed input yields IDs.
                ret = ListSigningKeyIds(signedOnlyStream, null, null);
            }
            return ret;
        }

        /// <summary>
        /// Method inspects a given stream. Only signed-only streams are supported. Attempting to process
        /// encrypted streams will result in NonPGPDataException.
        /// </summary>
        /// <param name="signedOnlyStream">Stream to be inspected</param>
        /// <returns>Array of long key ID(s) - in the case of multiple signatures</returns>
        /// <exception cref="NonPGPDataException">If the given stream does not contain OpenPGP data</exception>
        public long[] ListSigningKeyIds(Stream signedOnlyStream)
        {
            return ListSigningKeyIds(signedOnlyStream, null, null);
        }

        /// <summary>
        /// Returns an array which contains the signer long key IDs, which were used to sign the given (encrypted-signed) file, as well as
        /// the encrypter (receiver) key IDs.
        /// For signed-only and encrypted files only an empty array will be returned. If data structure is not PGP
        /// compliant a PGPException will be thrown.
        /// </summary>
        /// <param name="encryptedFile">File containing the encrypted-signed message</param>
        /// <param name="privateKeyFile">File containing the correct OpenPGP private key</param>
        /// <param name="privateKeyPassword">Private key password</param>
        /// <returns>The long ID of the public key, which signed+encrypted the given input data. Can be empty if the structure is only signed or only encrypted. In case of multiple signers multiple IDs will be returned in the array.</returns>
        /// <exception cref="NonPGPDataException">If the given file does not contain OpenPGP data</exception>
        public long[] ListSigningKeyIds(FileInfo encryptedFile, FileInfo privateKeyFile, String privateKeyPassword)
        {
            long[] ret = null;
            using (Stream encryptedStream = encryptedFile.OpenRead())
            {
                using (Stream privateKeyStream = privateKeyFile.OpenRead())
                {
                    ret = ListSigningKeyIds(encryptedStream, privateKeyStream, privateKeyPassword);
                }
            }
            return ret;
        }

        /// <summary>
        /// Method inspects a given stream. It supports the following OpenPGP structures: signed, encrypted and encypted-signed)
        /// Method will parse the stream and will call the proper (inner) method to extract all the
        /// key IDs from the PGPEncryptedDataList (with private key) or the Signature objects.
        /// </summary>
        /// <param name="encryptedStream">Stream to be inspected</param>
        /// <param name="privateKeyStream">Stream to the private key</param>
        /// <param name="privateKeyPassword">Private key password</param>
        /// <returns>Array of long key ID(s)</returns>
        /// <exception cref="NonPGPDataException">If the given stream does not contain OpenPGP data</exception>
        public long[] ListSigningKeyIds(Stream encryptedStream, Stream privateKeyStream, String privateKeyPassword)
        {
            Stream encIn = PgpUtilities.GetDecoderStream(encryptedStream);
            PgpObjectReader pgpFact = new PgpObjectReader(encIn);
            object pgpObject = null;
            try
            {
                pgpObject = pgpFact.NextPgpObject();
            }
            catch (IOException e)
            {
                // Unlike the presence checks, a failure at this point is rethrown wrapped in
                // PGPException rather than as the raw IOException.
                if (pgpObject == null)
                    throw new NonPGPDataException("The input stream does not contain non PGP data. Possible timeout.", e);
                else
                    throw new PGPException(e.Message, e);
            }
            // Object can be a PGPMarker object in new files
            if (pgpObject is PgpMarker)
            {
                pgpObject = pgpFact.NextPgpObject();
            }
            if (pgpObject is PgpEncryptedDataList)
            {
                PgpEncryptedDataList encList = (PgpEncryptedDataList)pgpObject;
                try
                {
                    // This exception is not a SignatureException, so it passes through the catch
                    // below to the caller.
                    if (privateKeyStream == null)
                    {
                        throw new WrongPrivateKeyException("No private key stream passed!");
                    }
                    else
                    {
                        // signed is true, so a one-pass signature list lying directly inside the
                        // encryption yields its signer IDs. Signature lists inside compressed data
                        // are still read. keyRingCollection may be null because the non-null key
                        // stream takes precedence.
                        return getSigningKeyIdFromEncryptedDataList(encList, true, null, privateKeyStream, privateKeyPassword, null);
                    }
                }
                catch (SignatureException)
                {
                    // Signature errors are reported as "no signer IDs" rather than as a failure.
                    return new long[0];
                }
            }
            else if (pgpObject is PgpCompressedData)
            {
                try
                {
                    return getSigningKeyIdFromCompressedData((PgpCompressedData)pgpObject);
                }
                catch (SignatureException)
                {
                    return new long[0];
                }
            }

            // Reached only for data that is neither encrypted nor compressed, that is, a plain
            // signed message.
            if (pgpObject is PgpOnePassSignatureList)
            {
                return getSigningKeyIdFromSigList((PgpOnePassSignatureList)pgpObject);
            }
            else if (pgpObject is PgpSignatureList)
            {
                return getSigningKeyIdFromSigList((PgpSignatureList)pgpObject);
            }

            // Any other first object, including literal data, yields an empty array.
            return new long[0];
        }

        /// <summary>
        /// Method returns list with the embedded content elements descriptors (fileName +
        /// last modification date) of the openPGP file. This method actually decrypts the
        /// file. Returns list in the case of multiple embedded file (emailBlock file).
        /// </summary>
        /// <param name="fileName">OpenPGP file to be decrypted and inspected for its structure</param>
        /// <param name="privateKeyFileName">File containing the private Key</param>
        /// <param name="privateKeyPassword">Private key password</param>
        /// <returns>Array with the content elements containing the filename and last modification date</returns>
        public ContentItem[] ListOpenPgpFile(String fileName, String privateKeyFileName, String privateKeyPassword)
        {
            // The key file is opened first and disposed last. FileShare.ReadWrite lets other
            // processes keep writing to either file while it is read.
            using (Stream privateKeyStream = new FileStream(privateKeyFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (Stream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return ListOpenPgpStream(fileStream, privateKeyStream, privateKeyPassword);
                }
            }
        }

        /// <summary>
        /// Method returns list with the embedded content elements descriptors (fileName +
        /// last modification date) of the openPGP file.  This method actually decrypts the
        /// stream. Returns list in the case of multiple embedded streams (emailBlock file).
        /// </summary>
        /// <param name="encryptedStream">Encrypted stream to be decrypted and inspected for its structure</param>
        /// <param name="privateKeyStream">Stream containing the private Key</param>
        /// <param name="privateKeyPassword">Private key password</param>
        /// <returns>Array with the content elements containing file name and last modification date</returns>
        public ContentItem[] ListOpenPgpStream(Stream encryptedStream, Stream privateKeyStream, String privateKeyPassword)
        {
            Stream encIn = PgpUtilities.GetDecoderStream(encryptedStream);
            // This path uses PgpObjectFactory, not PgpObjectReader as the inspection methods do.
            PgpObjectFactory pgpFact = new PgpObjectFactory(encIn);
            object pgpObject = null;
            try
            {
                pgpObject = pgpFact.NextPgpObject();
            }
            catch (IOException e)
            {
                if (pgpObject == null)
                    throw new NonPGPDataException("The input stream does not contain non PGP data. Possible timeout.", e);
                else
                    throw new PGPException(e.Message, e);
            }

            // Object can be a PGPMarker object in new files
            if (pgpObject is PgpMarker)
            {
                pgpObject = pgpFact.NextPgpObject();
            }

            ContentItem[] retArr;
            bool signed = false;
            // Stays empty when a SignatureException is swallowed below, so callers cannot tell a
            // signature problem apart from a message with no content.
            retArr = new ContentItem[] { };
            if (pgpObject is PgpEncryptedDataList)
            {
                PgpEncryptedDataList encList = (PgpEncryptedDataList)pgpObject;
                try
                {
                    // signed is false, so no public key store or stream is passed on, and
                    // signatures are only detected, never checked against keys.
                    retArr = getDataFromPgpEncryptedDataList(encList, false, out signed, null, privateKeyStream, privateKeyPassword, null);
                }
                catch (SignatureException)
                {}
            }
            else if (pgpObject is PgpCompressedData)
            {
                try
                {
                    retArr = getDataFromPgpCompressedData((PgpCompressedData)pgpObject, false, out signed, null, null);
                }
                catch (SignatureException)
                {}
            }
            else
                throw new PGPException("Not supported format: " + pgpObject.GetType().FullName);

            return retArr;
        }

        /// <summary>
        /// Method will extract and return (as a list) all the file descriptors embedded
        /// in the PGPEncryptedDataList object.
        /// </summary>
        /// <param name="encList">Encrypted data list with encryptedData items</param>
        /// <param name="signed">Is the given list from signer or encrypted-signed file</param>
        /// <param name="isSigned">Is the file signed regardless of the structure containing it</param>
        /// <param name="keyRingCollection">Key ring collection</param>
        /// <param name="privateKeyStream">Stream to the private key</param>
        /// <param name="privateKeyPassword">Private key password</param>
        /// <param name="publicKeyStream">Stream containing the public Key</param>
        /// <exception cref="PGPException">Given data is not PGP encrypted or does not contain the correct data</exception>
        private ContentItem[] getDataFromPgpEncryptedDataList(PgpEncryptedDataList encList, bool signed, out bool isSigned, KeyStore keyRingCollection, Stream privateKeyStream, String privateKeyPassword, Stream publicKeyStream)
        {
            isSigned = false;
            PgpSecretKeyRingBundle pgpSec = null;
            // A non-null key stream takes precedence. The key store is consulted only when no
            // stream is given.
            if (privateKeyStream != null)
            {
                pgpSec = PgpUtilities2.GetKeyRingBundle(privateKeyStream, privateKeyPassword);
            }
            else
            {
                pgpSec = keyRingCollection.secretKeyBundle;
            }

            PgpPrivateKey sKey = null;
            PgpPublicKeyEncryptedData pbe = null;

            foreach (Object encObj in encList.GetEncryptedDataObjects())
            {
                if (encObj is PgpPublicKeyEncryptedData)
                {
                    pbe = (PgpPublicKeyEncryptedData)encObj;
                    // The first public-key entry whose key ID has a matching secret key wins, and
                    // pbe is left pointing at that entry. privateKeyPassword must be non-null
                    // here, since ToCharArray is called on it.
                    sKey = PgpUtilities2.FindSecretKey(pgpSec, pbe.KeyId, privateKeyPassword.ToCharArray());
                    if (sKey != null)
                        break;
                }
            }

            // sKey is also null when the list holds only password entries, so password-encrypted
            // data ends here as well.
            if (sKey == null)
            {
                throw new WrongPrivateKeyException("The encoded stream is not encrypted for any of the private keys given!");
            }

            // Decrypts with the found key. Only the first object of the plaintext is examined
            // directly.
            Stream _targetStream = pbe.GetDataStream(sKey);
            PgpObjectFactory _pgpFact = new PgpObjectFactory(_targetStream);
            Object message = _pgpFact.NextPgpObject();

            if (message is PgpCompressedData)
            {
                return getDataFromPgpCompressedData((PgpCompressedData)message, signed, out isSigned, keyRingCollection, publicKeyStream);
            }
            else if (message is PgpOnePassSignatureList)
            {
                isSigned = true;
                // signed decides whether the key store and public key stream are passed on.
                // Otherwise nulls are passed.
                if (signed)
                {
                    return getDataFromPgpOnePassSignatureList((PgpOnePassSignatureList)message, _pgpFact, keyRingCollection, publicKeyStream);
                }
                else
                    return getDataFromPgpOnePassSignatureList((PgpOnePassSignatureList)message, _pgpFact, null, null);
            }
            else if (message is PgpLiteralData)
            {
                // Literal data straight inside the encryption means the message is neither
                // compressed nor signed, so isSigned stays false.
                return getDataFromPgpLiteralData((PgpLiteralData)message);
            }
            else
                throw new PGPException("Problems occurred while decrypting the file! " + message.GetType());
        }

        /// <summary>
        /// Method will extract and return (as a list) all the file descriptors embedded
        /// in the PGPCompressedData object.
        /// </summary>
        /// <param name="pbe">PGP Compressed Data item</param>
        /// <param name="isSigned">Say whether the file is signed or not</param>
        /// <exception cref="PGPException">Given data is not a correct PGPCompressedData item</exception>
        private ContentItem[] getDataFromPgpCompressedData(PgpCompressedData pbe, bool signed, out bool isSigned, KeyStore keyRingCollection, Stream publicKeyStream)
        {
            // isSigned is assigned up front because it is an out parameter and every path must set
            // it before returning or throwing.
            isSigned = false;
            PgpObjectFactory pgpFact = new PgpObjectFactory(pbe.GetDataStream());
            object message = pgpFact.NextPgpObject();

            if (message is PgpLiteralData)
            {
                return getDataFromPgpLiteralData((PgpLiteralData)message);
            }
            else if (message is PgpOnePassSignatureList)
            {
                // A signature list found inside compressed data marks the message as signed,
                // whatever the caller passed in signed.
                isSigned = true;
                if (signed)
                {
                    return getDataFromPgpOnePassSignatureList((PgpOnePassSignatureList)message, pgpFact, keyRingCollection, publicKeyStream);
                }
                else
                    return getDataFromPgpOnePassSignatureList((PgpOnePassSignatureList)message, pgpFact, null, null);
            }
            else if (message is PgpSignatureList)
            {
                isSigned = true;
                if (signed)
                {
                    return getDataFromPgpSignatureList((PgpSignatureList)message, pgpFact, keyRingCollection, publicKeyStream);
                }
                else
                    return getDataFromPgpSignatureList((PgpSignatureList)message, pgpFact, null, null);
            }
            else
                throw new PGPException("Not supported format: " + message.GetType());

        }

        /// <summary>
        /// Method will extract and return (as a list) all the file descriptors embedded
        /// in the PGPOnePassSignatureList object.
        /// </summary>
        /// <param name="pbe">OnePassSigList item</param>
        /// <param name="pgpFact">Object factory containing the corresponding literalData</param>
        /// <returns>Array with the embedded content descriptors</returns>
        /// <exception cref="PGPException">Given data is not a correct PGPOnePassSignatureList item</exception>
        private ContentItem[] getDataFromPgpOnePassSignatureList(PgpOnePassSignatureList pbe, PgpObjectFactory pgpFact, KeyStore keyRingCollection, Stream publicKeyStream)
        {
            // After a one-pass signature list, the next object in the same factory is expected to
            // be the literal data. Anything else is rejected.
            Object message = pgpFact.NextPgpObject();
            ContentItem[] retArr = new ContentItem[] { };
            if (message is PgpLiteralData)
            {
                retArr = getDataFromPgpLiteralData((PgpLiteralData)message);
            }
            else
                throw new PGPException("Not supported format: " + message.GetType());

            return retArr;
        }

        /// <summary>
        /// Method will extract and return (as a list) all the file descriptors embedded
        /// in the PGPSignatureList object.
        /// </summary>
        /// <param name="pbe">SigList item</param>
        /// <param name="pgpFact">Object factory containing the corresponding literalData</param>
        /// <returns>Array with the embedded content descriptors</returns>
        /// <exception cref="PGPException">Given data is not a correct PGPSignatureList item</exception>
        private ContentItem[] getDataFromPgpSignatureList(PgpSignatureList pbe, PgpObjectFactory pgpFact, KeyStore keyRingCollection, Stream publicKeyStream)
        {
            // For a plain signature list, the literal data is likewise expected to be the next
            // object in the same factory.
            Object message = pgpFact.NextPgpObject();
            ContentItem[] retArr = new ContentItem[] { };

            if (message is PgpLiteralData)
            {
                retArr = getDataFromPgpLiteralData((PgpLiteralData)message);
            }
            else
                throw new PGPException("Not supported format: " + message.GetType());

            return retArr;
        }

        /// <summary>
        /// Method will extract and return (as a list) all the file descriptors embedded
        /// in the PGPLiteralData object (the actually encrypted object).
        /// </summary>
        /// <param name="pbe">Provided literal data item</param>
        /// <exception cref="PGPException">Given data is not a correct PGPLiteralData item</exception>
        private ContentItem[] getDataFromPgpLiteralData(PgpLiteralData pbe)
        {
            String fileName = pbe.FileName;
            // The suffix check is case-insensitive, so "mail.pgp" and "MAIL.PGP" both mark the
            // literal data as an archive of several embedded files.
            if (fileName.ToUpper().EndsWith(".PGP"))
            {
                // The literal content is read as an archive, and each entry becomes one
                // ContentItem.
                ArchiveReader fds = new ArchiveReader((Stream)pbe.GetInputStream());
                IList _list = PgpUtilities2.CreateArrayList();
                while (fds.hasNext())
                {
                    var entry = fds.next();
                    _list.Add(new ContentItem(entry.GetFileName(), entry.GetLastModified()));
                }
                return PgpUtilities2.ConvertArray<ContentItem>(_list);
            }
            else
            {
                // Any other literal data gives exactly one item, carrying the literal packet's
                // file name and modification time.
                ContentItem[] listItem = new ContentItem[1];
                listItem[0] = new ContentItem(fileName, pbe.ModificationTime);
                return listItem;
            }
        }

        /// <summary>
        /// Returns array of the signer key IDs in the given list
        /// </summary>
        /// <param name="encList">The encrypter data</param>
        /// <param name="signed">true if target file is encrypted-signed</param>
        /// <param name="keyRingCollection">key ring collection with public keys; not required in the case of provided streams</param>
        /// <param name="privateKeyStream">stream with the private keys</param>
        /// <param name="privateKeyPassword">private key password</param>
        /// <param name="publicKeyStream">stream with the public keys; not required in the case of provided keyRing collection</param>
        /// <returns>Array of the signer key IDs</returns>
        /// <exception cref="PGPException">Given data is not a correct PGPEncryptedDataList item</exception>
        private long[] getSigningKeyIdFromEncryptedDataList(PgpEncryptedDataList encList, bool signed, KeyStore keyRingCollection, Stream privateKeyStream, String privateKeyPassword, Stream publicKeyStream)
        {
            PgpSecretKeyRingBundle pgpSec = null;
            if (privateKeyStream != null)
            {
                // The same key lookup as in getDataFromPgpEncryptedDataList: the stream is used
                // first, and the key store only when no stream is given.
                pgpSec = PgpUtilities2.GetKeyRingBundle(privateKeyStream, privateKeyPassword);
            }
            else
            {
                pgpSec = keyRingCollection.secretKeyBundle;
            }

            PgpPrivateKey sKey = null;
            PgpPublicKeyEncryptedData pbe = null;

            foreach (Object encObj in encList.GetEncryptedDataObjects())
            {
                if (encObj is PgpPublicKeyEncryptedData)
                {
                    pbe = (PgpPublicKeyEncryptedData)encObj;
                    // Stops at the first recipient that the key ring can open. privateKeyPassword
                    // must not be null.
                    sKey = PgpUtilities2.FindSecretKey(pgpSec, pbe.KeyId, privateKeyPassword.ToCharArray());
                    if (sKey != null)
                        break;
                }
            }

            if (sKey == null)
            {
                // Also thrown when the list contains only password entries.
                throw new WrongPrivateKeyException("The OpenPGP message is not encrypted for any of the keys in the given private key ring!");
            }

            Stream _targetStream = null;
            try
            {
                _targetStream = pbe.GetDataStream(sKey);
            }
            catch (PgpException pe)
            {
                // A decryption failure from the library is converted by PgpUtilities2.Exception
                // and rethrown.
                throw PgpUtilities2.Exception(pe);
            }
            PgpObjectFactory _pgpFact = new PgpObjectFactory(_targetStream);
            Object message = _pgpFact.NextPgpObject();

            if (message is PgpCompressedData)
            {
                return getSigningKeyIdFromCompressedData((PgpCompressedData)message);
            }
            else if (message is PgpOnePassSignatureList)
            {
                // A one-pass signature list directly inside the encryption gives IDs only when
                // signed is true. Otherwise the method falls through to the empty array.
                if (signed)
                {
                    return getSigningKeyIdFromSigList((PgpOnePassSignatureList)message);
                }
            }
            else if (message is PgpSignatureList)
            {
                return getSigningKeyIdFromSigList((PgpSignatureList)message);
            }

            // Literal data, or an unexpected object after decryption, gives an empty array rather
            // than an error.
            return new long[0];
        }

        /// <summary>
        /// Three possible nested structures:
        /// 1. Compressed message
        /// 2. SigList
        /// 3. OnePassSignature
        /// </summary>
        private long[] getSigningKeyIdFromCompressedData(PgpCompressedData pbe)
        {
            Stream _targetStream = null;
            try
            {
                _targetStream = pbe.GetDataStream();
            }
            catch (PgpException pe)
            {
                // A decompression failure is converted by PgpUtilities2.Exception and rethrown.
                throw PgpUtilities2.Exception(pe);
            }

            PgpObjectFactory _pgpFact = new PgpObjectFactory(_targetStream);
            Object message = _pgpFact.NextPgpObject();

            if (message is PgpOnePassSignatureList)
            {
                return getSigningKeyIdFromSigList((PgpOnePassSignatureList)message);
            }
            else if (message is PgpSignatureList)
            {
                return getSigningKeyIdFromSigList((PgpSignatureList)message);
            }
            // Compressed data that holds no signature list, for example literal data alone, gives
            // an empty array.
            return new long[0];
        }

        private long[] getSigningKeyIdFromSigList(PgpSignatureList sigList)
        {
            // One ID per signature, in list order. An empty list gives an empty array, and two
            // signers give two IDs.
            long[] keys = new long[sigList.Count];
            for (int i = 0; i != sigList.Count; i++)
            {
                keys[i] = (sigList[i]).KeyId;
            }
            return keys;
        }

        private long[] getSigningKeyIdFromSigList(PgpOnePassSignatureList sigList)
        {
            // Same as the overload above, for one-pass signatures. The IDs are taken from the
            // one-pass headers, which come before the data.
            long[] keys = new long[sigList.Count];
            for (int i = 0; i != sigList.Count; i++)
            {
                keys[i] = (sigList[i]).KeyId;
            }
            return keys;
        }
    }
}
