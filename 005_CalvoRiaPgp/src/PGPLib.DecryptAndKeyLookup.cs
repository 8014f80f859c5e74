using CalvoRia.Pgp.Exceptions;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using System;
using System.IO;
using Org.BouncyCastle.Crypto;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Encapsulates the PGP lib functions concerning decryption and decrypt + verify (for signatures)
    /// </summary>
    public partial class PGPLib
    {
        /// <summary>
        /// Decrypts password (PBE) encrypted data into the output stream
        /// </summary>
        /// <param name="inputData">A collection of encrypted PGP packets</param>
        /// <param name="throwExceptionIfWrongPassword">Indicates whether signatures are checked against the supplied keys</param>
        /// <param name="options">The decryption options passed on to the signature verification</param>
        /// <param name="password">Password used if the data is encrypted with PBE encryption</param>
        /// <param name="Keys">The key store used for signature verification</param>
        /// <param name="keyRings">The public keys used for signature verification</param>
        /// <param name="outputStream">The stream that receives the decrypted data</param>
        private string DecryptToText(PgpEncryptedDataList inputData, bool throwExceptionIfWrongPassword,
                                    DecryptionOptions options, string password, KeyStore Keys, Stream keyRings, Stream outputStream)
        {
            // Decrypts with a passphrase and unpacks the first object of the decrypted stream. The
            // integrity check runs only after the whole content has been written to outputStream,
            // so a failing check throws after the output is already written.
            RaiseLogEvent(StringTable.Get(-543267028));

            object message;
            string decoded = null;

            PgpPbeEncryptedData pbe = null;
            Stream encStream = null;

            if (inputData is PbeEncryptedData)
            {
                RaiseLogEvent(StringTable.Get(-543267057));
                try
                {
                    // Here the password is used without a null check, unlike the per-packet loop
                    // below. A null password therefore fails with a NullReferenceException on this
                    // path, not a WrongPasswordException.
                    encStream = ((PbeEncryptedData)(object)inputData).GetDataStream(password.ToCharArray());
                }
                catch (PgpDataValidationException e)
                {
                    // A validation failure while opening the stream is reported as a wrong
                    // password. The base exception is kept as the inner exception.
                    throw new WrongPasswordException(StringTable.Get(-543276148), e.GetBaseException());
                }
            }
            else
            {
                // Only the first password-encrypted packet that opens is used. Public-key packets
                // in the same list are skipped.
                foreach (object ied in inputData.GetEncryptedDataObjects())
                {
                    if (ied is PgpPbeEncryptedData)
                    {
                        RaiseLogEvent(StringTable.Get(-543267057));
                        pbe = (PgpPbeEncryptedData)ied;
                        try
                        {
                            // A null password is replaced by an empty one, so the key derivation
                            // still runs and a missing password surfaces as a
                            // WrongPasswordException.
                            encStream = pbe.GetDataStream((password != null ? password : string.Empty).ToCharArray());
                            // Stops at the first packet that opens. That packet is kept in pbe for
                            // the integrity check after the content has been read.
                            break;
                        }
                        catch (PgpDataValidationException e)
                        {
                            throw new WrongPasswordException(StringTable.Get(-543276148), e.GetBaseException());
                        }
                    }
                }
            }
            // No password-encrypted packet was found, so the data must be protected by public key
            // only.
            if (encStream == null)
            {
                RaiseLogEvent(StringTable.Get(-543266991));
                throw new FileIsEncryptedException(StringTable.Get(-543267144));
            }

            decoded = string.Empty;
            // The decrypted stream must be read to its end before pbe.Verify() can compare the
            // integrity hash. This is why every branch below consumes the content first.
            PgpObjectFactory dataObjFactory = new PgpObjectFactory(encStream);
            message = dataObjFactory.NextPgpObject();
            if (message is PgpCompressedData)
            {
                decoded = DecompressAndProcess((PgpCompressedData)message, throwExceptionIfWrongPassword, options, Keys, keyRings, outputStream);

            }
            else if (message is PgpOnePassSignatureList)
            {
                // When the flag is false, null key sources are passed, so the signature routine
                // gets no keys to check against.
                if (throwExceptionIfWrongPassword)
                {
                    decoded = VerifyOnePassSignatures((PgpOnePassSignatureList)message, dataObjFactory,
                                                            Keys, keyRings, outputStream, options);
                }
                else
                {
                    decoded = VerifyOnePassSignatures((PgpOnePassSignatureList)message, dataObjFactory,
                                                            null, null, outputStream, options);
                }
            }
            else if (message is PgpSignatureList)
            {
                if (throwExceptionIfWrongPassword)
                {
                    decoded = VerifySignatures((PgpSignatureList)message, dataObjFactory,
                                                            Keys, keyRings, outputStream, options);
                }
                else
                {
                    decoded = VerifySignatures((PgpSignatureList)message, dataObjFactory,
                                                            null, null, outputStream, options);
                }
            }
            else if (message is PgpLiteralData)
            {
                decoded = WriteLiteralData((PgpLiteralData)message, outputStream);
            }
            else
            {
                // A null object means the decrypted stream held no further PGP object. It is
                // reported separately from an unknown object type.
                if (message == null)
                {
                    throw new NonPGPDataException(StringTable.Get(-543274915));
                }
                else
                {
                    throw new NonPGPDataException(StringTable.Get(-543275048) + message);
                }
            }

            // Only applies when the packet came from the per-packet loop, because the
            // PbeEncryptedData branch never sets pbe. Data without an integrity packet is accepted
            // without this check.
            if (pbe != null && ((PgpEncryptedData)pbe).IsIntegrityProtected())
            {
                // Verify is only meaningful once the data stream has been fully consumed by the
                // branch above.
                if (!pbe.Verify())
                {
                    RaiseLogEvent(StringTable.Get(-543267098));
                    throw new IntegrityCheckException(StringTable.Get(-543267136));
                }
            }

            return decoded;
        }




        /// <summary>
        /// Decrypts password (PBE) encrypted data into files
        /// </summary>
        /// <param name="inputData">A collection of encrypted PGP packets</param>
        /// <param name="throwExceptionIfWrongPassword">Indicates whether signatures are checked against the supplied keys</param>
        /// <param name="password">Password used if the data is encrypted with PBE encryption</param>
        /// <param name="Keys">The key store used for signature verification</param>
        /// <param name="keyRings">The public keys used for signature verification</param>
        /// <param name="outputPath">The location that receives the decrypted files</param>
        private string[] DecryptFilesWithPassphrase(PgpEncryptedDataList inputData, bool throwExceptionIfWrongPassword,
                                            string password, KeyStore Keys, Stream keyRings, string outputPath)
        {
            object message;
            PgpPbeEncryptedData pbe = null;
            Stream encStream = null;

            if (inputData is PbeEncryptedData)
            {
                try
                {
                    RaiseLogEvent(StringTable.Get(-543267057));
                    encStream = ((PbeEncryptedData)(object)inputData).GetDataStream(password.ToCharArray());
                }
                catch (PgpDataValidationException e)
                {
                    throw new WrongPasswordException(StringTable.Get(-543276148), e.GetBaseException());
                }
            }
            else
            {
                foreach (object ied in inputData.GetEncryptedDataObjects())
                {
                    if (ied is PgpPbeEncryptedData)
                    {
                        RaiseLogEvent(StringTable.Get(-543267057));
                        pbe = (PgpPbeEncryptedData)ied;
                        try
                        {
                            // Unlike DecryptToText, a null password is not replaced here, so it
                            // throws a NullReferenceException before any decryption.
                            encStream = pbe.GetDataStream(password.ToCharArray());
                            break;
                        }
                        catch (PgpDataValidationException e)
                        {
                            throw new WrongPasswordException(StringTable.Get(-543276148), e.GetBaseException());
                        }
                    }
                }
            }
            if (encStream == null)
            {
                RaiseLogEvent(StringTable.Get(-543266991));
                throw new FileIsEncryptedException(StringTable.Get(-543267287));
            }

            // Starts as an empty array so that a branch returning nothing still yields a non-null
            // result.
            string[] decoded = new string[0];
            var dataObjFactory = new PgpObjectFactory(encStream);
            message = dataObjFactory.NextPgpObject();
            if (message is PgpCompressedData)
            {
                decoded = DecompressAndExtract((PgpCompressedData)message, throwExceptionIfWrongPassword, Keys, keyRings, outputPath);
            }
            else if (message is PgpOnePassSignatureList)
            {
                if (throwExceptionIfWrongPassword)
                {
                    decoded = VerifyOnePassSignaturesToFiles((PgpOnePassSignatureList)message, dataObjFactory,
                                                            Keys, keyRings, outputPath, new DecryptionOptions());
                }
                else
                {
                    decoded = VerifyOnePassSignaturesToFiles((PgpOnePassSignatureList)message, dataObjFactory,
                                                             null, null, outputPath, new DecryptionOptions());
                }
            }
            else if (message is PgpSignatureList)
            {
                if (throwExceptionIfWrongPassword)
                {
                    decoded = VerifySignaturesToFiles((PgpSignatureList)message, dataObjFactory,
                                                            Keys, keyRings, outputPath, new DecryptionOptions());
                }
                else
                {
                    decoded = VerifySignaturesToFiles((PgpSignatureList)message, dataObjFactory,
                                                            null, null, outputPath, new DecryptionOptions());
                }
            }
            else if (message is PgpLiteralData)
            {
                decoded = ExtractLiteralFile((PgpLiteralData)message, null, outputPath);
            }
            else
            {
                // A null object ends up here too, and its text is appended as an empty string.
                throw new NonPGPDataException(StringTable.Get(-543275048) + message);
            }

            // The integrity check runs after the files have already been written to outputPath.
            if (pbe != null && ((PgpEncryptedData)pbe).IsIntegrityProtected())
            {
                if (!pbe.Verify())
                {
                    RaiseLogEvent(StringTable.Get(-543267098));
                    throw new IntegrityCheckException(StringTable.Get(-543267136));
                }
            }

            return decoded;
        }

        /// <summary>
        /// Performs decryption based on public key encryption										
        /// </summary>
        /// <param name="inputData">A collection of encrypted PGP packets</param>
        /// <param name="throwExceptionIfWrongPassword">Indicates whether signatures are checked against the supplied keys</param>
        /// <param name="options">The decryption options passed on to the signature verification</param>
        /// <param name="Keys">The key store holding the private and public keys</param>
        /// <param name="privateKeyStream">The private keys used for decryption</param>
        /// <param name="password">The password of the private key</param>
        /// <param name="keyRings">The public keys used for signature verification</param>
        /// <param name="outputStream">The stream that receives the decrypted data</param>
        /// <returns>The decrypted data</returns>
        private string DecryptToTextWithPrivateKey(PgpEncryptedDataList inputData, bool throwExceptionIfWrongPassword,
                                           DecryptionOptions options, KeyStore Keys, Stream privateKeyStream, string password,
                                           Stream keyRings, Stream outputStream)
        {
            RaiseLogEvent(StringTable.Get(-543267028));

            // The key stream is read more than once: once for the secret bundle, and once more for
            // the public bundle when the secret bundle is empty. So it has to be rewindable.
            if(privateKeyStream != null)
            {
                Stream keyMemoryStream = new MemoryStream();

                if(privateKeyStream.CanSeek)
                {
                    // A seekable caller stream is used as it is, and it is rewound to position 0
                    // below. A non-seekable one is copied into memory first.
                    keyMemoryStream = privateKeyStream;
                } else
                {
                    PgpHelper.CopyAll(privateKeyStream, keyMemoryStream);
                }

                keyMemoryStream.Position = 0;
                privateKeyStream = keyMemoryStream;
            }

            
            PgpSecretKeyRingBundle pgpSec = null;

            if(privateKeyStream != null)
            {                
                pgpSec = PgpHelper.GetSecretKeyRingBundle(privateKeyStream, password);
            }
            else
            {
                // Without a key stream, Keys must not be null, or this line throws.
                pgpSec = Keys.SecretKeyBundle;
            }

            WrongPasswordException passKexc = null;
            PgpPrivateKey secretKey = null;
            PgpPublicKeyEncryptedData pbe = null;

            // One slot per packet in the list. Slots for packets that are not public-key packets
            // keep the placeholder set by FillArray, so every slot can be joined into the error
            // message.
            string[] keyIds = new string[inputData.Count];
            FillArray(keyIds, StringTable.Get(-543267247));
            for (var i = 0; i < inputData.Count; i++)
            {
                var ied = inputData[i];
                if (ied is PgpPublicKeyEncryptedData)
                {
                    pbe = (PgpPublicKeyEncryptedData)ied;

                    keyIds[i] = KeyPairInformation.KeyIdToHex(pbe.KeyId);
                    RaiseLogEvent(StringTable.Get(-543267256));
                    // A key ID that matches this one special string is logged with substitute text
                    // instead of its hex form.
                    RaiseLogEventFormatted(StringTable.Get(-543267429), (StringTable.Get(-543274275).Equals(keyIds[i]) ? StringTable.Get(-543267333) : keyIds[i]));

                    try
                    {
                        secretKey = PgpHelper.GetPrivateKey(pgpSec, pbe.KeyId, password);
                        if (secretKey == null && Keys != null)
                        {
                            // Lets the key store load or supply the private key on demand. The
                            // bundle is then read again, because the call may have changed
                            // Keys.SecretKeyBundle.
                            Keys.RequirePrivateKey(pbe.KeyId);
                            pgpSec = Keys.SecretKeyBundle;
                            secretKey = PgpHelper.GetPrivateKey(pgpSec, pbe.KeyId, password);
                        }
                    }
                    catch (WrongPasswordException e)
                    {
                        // A wrong password for one recipient key does not end the search. Another
                        // packet may match a key that can be opened.
                        secretKey = null;
                        passKexc = e;
                    }
                    if (secretKey != null)
                    {
                        // The first packet whose key is found wins. pbe then refers to that packet
                        // for decryption and for the integrity check.
                        break;
                    }
                }
            }
            // When a matching key was found but could not be opened, the password error is
            // reported ahead of any "wrong key" error.
            if (secretKey == null && passKexc != null)
            {
                throw passKexc;
            }
            // pbe stays null only when the list has no public-key packet at all, which means the
            // data is protected by password only.
            if (pbe == null)
            {
                RaiseLogEvent(StringTable.Get(-543267356));
                throw new FileIsPBEEncryptedException(StringTable.Get(-543267530));
            }
            if (secretKey == null)
            {
                if (privateKeyStream != null)
                {

                    // An empty secret bundle from the stream may mean the caller passed public
                    // keys. The stream is parsed again as a public bundle to choose a clearer
                    // message.
                    if (pgpSec != null && pgpSec.Count == 0)
                    {
                        var pgpPub = PgpHelper.GetPublicKeyRingBundle(privateKeyStream);
                        if (pgpPub.Count > 0)
                        {
                            throw new WrongPrivateKeyException(StringTable.Get(-543267460) + string.Join(StringTable.Get(-543267658), keyIds) + StringTable.Get(-543267650));
                        }
                        else
                        {
                            throw new WrongPrivateKeyException(StringTable.Get(-543267460) + string.Join(StringTable.Get(-543267658), keyIds) + StringTable.Get(-543267627));
                        }
                    }
                    else
                    {
                        var alternativePrivKeyIds = string.Empty;
                        // Only the first secret key ring in the bundle is named as an alternative,
                        // even when there are several.
                        foreach (PgpSecretKeyRing kRing in pgpSec.GetKeyRings())
                        {
                            alternativePrivKeyIds = KeyPairInformation.KeyIdToHex(kRing.GetSecretKey().KeyId);
                            break;
                        }
                        throw new WrongPrivateKeyException(StringTable.Get(-543267460) + string.Join(StringTable.Get(-543267658), keyIds) + StringTable.Get(-543267815) + alternativePrivKeyIds);
                    }
                }
                else
                {
                    throw new WrongPrivateKeyException(StringTable.Get(-543267460) + string.Join(StringTable.Get(-543267658), keyIds) + StringTable.Get(-543267735));
                }
            }

            var decoded = string.Empty;

            {
                // pbe is the last public-key packet visited. After the break above, it is the
                // packet whose key was found.
                var inputStream = pbe.GetDataStream(secretKey);

                var pgpFact = new PgpObjectFactory(inputStream);
                var message = pgpFact.NextPgpObject();

                if (message is PgpCompressedData)
                {
                    decoded = DecompressAndProcess((PgpCompressedData)message, throwExceptionIfWrongPassword, options, Keys, keyRings, outputStream);

                }
                else if (message is PgpOnePassSignatureList)
                {
                    RaiseLogEvent(StringTable.Get(-543267929));
                    if (throwExceptionIfWrongPassword)
                    {
                        decoded = VerifyOnePassSignatures((PgpOnePassSignatureList)message, pgpFact, Keys, keyRings, outputStream, options);
                    }
                    else
                    {
                        decoded = VerifyOnePassSignatures((PgpOnePassSignatureList)message, pgpFact, null, null, outputStream, options);
                    }
                }
                else if (message is PgpSignatureList)
                {
                    RaiseLogEvent(StringTable.Get(-543267944));
                    if (throwExceptionIfWrongPassword)
                    {
                        decoded = VerifySignatures((PgpSignatureList)message, pgpFact, Keys, keyRings, outputStream, options);
                    }
                    else
                    {
                        decoded = VerifySignatures((PgpSignatureList)message, pgpFact, null, null, outputStream, options);
                    }
                }
                else if (message is PgpLiteralData)
                {
                    decoded = WriteLiteralData((PgpLiteralData)message, outputStream);
                }
                else
                {
                    throw new NonPGPDataException(StringTable.Get(-543275048) + message);
                }

                // Runs after the content has been fully read. pbe is never null here, because of
                // the check above.
                if (pbe != null && ((PgpEncryptedData)pbe).IsIntegrityProtected())
                {
                    if (!pbe.Verify())
                    {
                        RaiseLogEvent(StringTable.Get(-543267098));
                        throw new IntegrityCheckException(StringTable.Get(-543267136));
                    }
                }

                return decoded;
            }
        }

        /// <summary>
        /// Performs decryption based on public key into files
        /// </summary>
        /// <param name="inputData">A collection of encrypted PGP packets</param>
        /// <param name="throwExceptionIfWrongPassword">Indicates whether signatures are checked against the supplied keys</param>
        /// <param name="Keys">The key store holding the private and public keys</param>
        /// <param name="privateKeyStream">The private keys used for decryption</param>
        /// <param name="password">The password of the private key</param>
        /// <param name="keyRings">The public keys used for signature verification</param>
        /// <param name="outputPath">The location that receives the decrypted files</param>
        /// <returns>The names of the decrypted files</returns>        
        private string[] DecryptFilesWithPrivateKey(PgpEncryptedDataList inputData, bool throwExceptionIfWrongPassword,
                                                KeyStore Keys, Stream privateKeyStream, string password,
                                                Stream keyRings, string outputPath)
        {
            if (privateKeyStream != null)
            {
                Stream keyMemoryStream = new MemoryStream();

                // The key stream may be read twice, so it has to be rewindable. A non-seekable
                // stream is copied into memory first.
                if (privateKeyStream.CanSeek)
                {
                    keyMemoryStream = privateKeyStream;
                }
                else
                {
                    PgpHelper.CopyAll(privateKeyStream, keyMemoryStream);
                }

                keyMemoryStream.Position = 0;
                privateKeyStream = keyMemoryStream;
            }

            PgpSecretKeyRingBundle pgpSec = null;

            if (privateKeyStream != null)
            {
                pgpSec = PgpHelper.GetSecretKeyRingBundle(privateKeyStream, password);
            }
            else
            {
                pgpSec = Keys.SecretKeyBundle;
            }

            WrongPasswordException passKexc = null;

            PgpPrivateKey secretKey = null;
            PgpPublicKeyEncryptedData pbe = null;
            string[] keyIds = new string[inputData.Count];
            FillArray(keyIds, StringTable.Get(-543267247));
            for (var i = 0; i < inputData.Count; i++)
            {
                var ied = inputData[i];
                if (ied is PgpPublicKeyEncryptedData)
                {
                    pbe = (PgpPublicKeyEncryptedData)ied;

                    keyIds[i] = KeyPairInformation.KeyIdToHex(pbe.KeyId);
                    RaiseLogEvent(StringTable.Get(-543267256));
                    RaiseLogEventFormatted(StringTable.Get(-543267429), (StringTable.Get(-543274275).Equals(keyIds[i]) ? StringTable.Get(-543267333) : keyIds[i]));

                    try
                    {
                        secretKey = PgpHelper.GetPrivateKey(pgpSec, pbe.KeyId, password);
                        if (secretKey == null && Keys != null)
                        {
                            Keys.RequirePrivateKey(pbe.KeyId);
                            pgpSec = Keys.SecretKeyBundle;
                            secretKey = PgpHelper.GetPrivateKey(pgpSec, pbe.KeyId, password);
                        }

                    }
                    catch (WrongPasswordException e)
                    {
                        secretKey = null;
                        passKexc = e;
                    }
                    if (secretKey != null)
                    {
                        break;
                    }
                }
            }
            // A password failure on a matching key takes precedence over reporting that no
            // matching key was found.
            if (secretKey == null && passKexc != null)
            {
                throw passKexc;
            }
            if (pbe == null)
            {
                RaiseLogEvent(StringTable.Get(-543267356));
                throw new FileIsPBEEncryptedException(StringTable.Get(-543267530));
            }
            if (secretKey == null)
            {
                if (privateKeyStream != null)
                {
                    if (pgpSec != null && pgpSec.Count == 0)
                    {
                        var pgpPub = PgpHelper.GetPublicKeyRingBundle(privateKeyStream);
                        if (pgpPub.Count > 0)
                        {
                            throw new WrongPrivateKeyException(StringTable.Get(-543267460) + string.Join(StringTable.Get(-543267658), keyIds) + StringTable.Get(-543267650));
                        }
                        else
                        {
                            throw new WrongPrivateKeyException(StringTable.Get(-543267460) + string.Join(StringTable.Get(-543267658), keyIds) + StringTable.Get(-543267627));
                        }
                    }
                    else
                    {
                        var alternativePrivKeyIds = string.Empty;
                        foreach (PgpSecretKeyRing kRing in pgpSec.GetKeyRings())
                        {
                            alternativePrivKeyIds = KeyPairInformation.KeyIdToHex(kRing.GetSecretKey().KeyId);
                            break;
                        }
                        throw new WrongPrivateKeyException(StringTable.Get(-543267460) + string.Join(StringTable.Get(-543267658), keyIds) + StringTable.Get(-543267815) + alternativePrivKeyIds);
                    }
                }
                else
                {
                    throw new WrongPrivateKeyException(StringTable.Get(-543267460) + string.Join(StringTable.Get(-543267658), keyIds) + StringTable.Get(-543267735));
                }
            }

            {
                var inputStream = pbe.GetDataStream(secretKey);
                string[] decoded = new string[0];
                var pgpFact = new PgpObjectFactory(inputStream);
                var message = pgpFact.NextPgpObject();

                if (message is PgpCompressedData)
                {
                    decoded = DecompressAndExtract((PgpCompressedData)message, throwExceptionIfWrongPassword, Keys, keyRings, outputPath);

                }
                else if (message is PgpOnePassSignatureList)
                {
                    RaiseLogEvent(StringTable.Get(-543267861));
                    if (throwExceptionIfWrongPassword)
                    {
                        decoded = VerifyOnePassSignaturesToFiles((PgpOnePassSignatureList)message, pgpFact,
                                                                Keys, keyRings, outputPath, new DecryptionOptions());
                    }
                    else
                    {
                        decoded = VerifyOnePassSignaturesToFiles((PgpOnePassSignatureList)message, pgpFact,
                                                                 null, null, outputPath, new DecryptionOptions());
                    }
                }
                else if (message is PgpSignatureList)
                {
                    RaiseLogEvent(StringTable.Get(-543267944));
                    if (throwExceptionIfWrongPassword)
                    {
                        decoded = VerifySignaturesToFiles((PgpSignatureList)message, pgpFact,
                                                                Keys, keyRings, outputPath, new DecryptionOptions());
                    }
                    else
                    {
                        decoded = VerifySignaturesToFiles((PgpSignatureList)message, pgpFact,
                                                                null, null, outputPath, new DecryptionOptions());
                    }
                }
                else if (message is PgpLiteralData)
                {
                    decoded = ExtractLiteralFile((PgpLiteralData)message, null, outputPath);
                }
                else
                {
                    throw new NonPGPDataException(StringTable.Get(-543275048) + message);
                }

                // The files have already been written to outputPath when this check throws.
                if (pbe != null && ((PgpEncryptedData)pbe).IsIntegrityProtected())
                {
                    if (!pbe.Verify())
                    {
                        RaiseLogEvent(StringTable.Get(-543267098));
                        throw new IntegrityCheckException(StringTable.Get(-543267136));
                    }
                }

                return decoded;
            }
        }

    #region Helper Methods

        // Summary:
        //     Reads the contents of a KeyRing passed by InputStream and returns a key
        //     ring that holds an encryption public key.
        //
        // Parameters:
        //   inputStream:
        //     The input stream to read the key ring bundle from.
        //
        // Returns:
        //     the public key ring.
        internal PgpPublicKeyRing ReadEncryptionKeyRing(System.IO.Stream inputStream)
        {
            // Returns the last ring in the bundle that has an encryption-capable key. The break
            // only leaves the inner loop, so later rings overwrite earlier matches. No expiry or
            // revocation check is done here.
            var pgpPub = PgpHelper.GetPublicKeyRingBundle(inputStream);

            PgpPublicKeyRing result = null;
            foreach (PgpKeyRing keyRingObj in pgpPub.GetKeyRings())
            {
                var keyRing = (PgpPublicKeyRing)keyRingObj;
                foreach (PgpPublicKey pgpPubKey in keyRing.GetPublicKeys())
                {
                    if (pgpPubKey.IsEncryptionKey)
                    {
                        result = keyRing;
                        break;
                    }
                }
            }
            if (result == null)
            {
                throw new WrongPublicKeyException(StringTable.Get(-543267875));
            }
            return result;
        }

        // Summary:
        //     This is a convenience method that reads the contents of a KeyRing passed by
        //     InputStream and extracts an encryption public key.
        //
        // Parameters:
        //   inputStream:
        //     The input stream to read the key ring bundle from.
        //
        // Returns:
        //     the public key.
        internal PgpPublicKey ReadEncryptionPublicKey(System.IO.Stream inputStream)
        {
            var bundle = PgpHelper.GetPublicKeyRingBundle(inputStream);
            return GetEncryptionPublicKey(bundle);
        }

        // Summary:
        //     Reads the contents of a KeyRing bundle, and returns an encryption public
        //     key after checking that it is neither expired nor revoked.
        //
        // Parameters:
        //   bundle:
        //     The key ring bundle to search.
        //
        // Returns:
        //     the public key.
        internal PgpPublicKey GetEncryptionPublicKey(PgpPublicKeyRingBundle bundle)
        {
            // Picks the encryption-capable key from the last ring that has one, because the break
            // only leaves the inner loop. Expiry and revocation are checked only for the chosen
            // key.
            PgpPublicKey result = null;
            foreach (PgpKeyRing keyRingObj in bundle.GetKeyRings())
            {
                var keyRing = (PgpPublicKeyRing)keyRingObj;
                foreach (PgpPublicKey pgpPubKey in keyRing.GetPublicKeys())
                {
                    if (pgpPubKey.IsEncryptionKey)
                    {
                        result = pgpPubKey;
                        break;
                    }
                }
            }
            if (result == null)
            {
                throw new WrongPublicKeyException(StringTable.Get(-543268057));
            }
            CheckKeyNotExpired(result);
            CheckKeyNotRevoked(result);

            return result;
        }

        // Summary:
        //     Returns all possible keys to encrypt for the given key-IDs.
        //
        // Parameters:
        //   Keys:
        //     The keystore of the source key.
        //
        //   keyIds:
        //     The key-IDs to look up the encryption key and all additional decryption
        //     keys for.
        //
        // Returns:
        //     The public keys.
        internal PgpPublicKey[] GetPublicKeysForIds(KeyStore Keys, long[] keyIds)
        {
            int i;

            var pubKeyList = PgpHelper.CreateList();

            foreach (var keyId in keyIds)
            {
                var masterPubKeyRing = Keys.GetPublicKeyRingById(keyId);
                var masterPubKey = GetEncryptionKeyFromRing(masterPubKeyRing);
                KeyPairInformation[] authorizedPubKeys = new KeyPairInformation[0];
                // Additional decryption keys are added only when includeAdkKeys is set. Otherwise
                // each ID yields exactly one key.
                if (includeAdkKeys)
                {
                    authorizedPubKeys = Keys.GetKnownAdkKeys(keyId);
                }
                pubKeyList.Add(masterPubKey);
                for (i = 0; i < authorizedPubKeys.Length; ++i)
                {
                    var pubKey = GetEncryptionKeyFromRing(authorizedPubKeys[i].PublicRing);
                    // Repeats the checks already done inside GetEncryptionKeyFromRing, so an
                    // expired or revoked key fails the whole lookup.
                    CheckKeyNotExpired(pubKey);
                    CheckKeyNotRevoked(pubKey);
                    pubKeyList.Add(pubKey);
                }
            }

            return PgpHelper.CreateArray<PgpPublicKey>(pubKeyList);
        }

        // Summary:
        //     Returns all possible Keys to encrypt for the given key-ID.
        //
        // Parameters:
        //   Keys:
        //     The keystore of the source key.
        //
        //   keyID:
        //     The key-ID of the public Key to encrypt for.
        //
        // Returns:
        //     The public keys.
        internal PgpPublicKey[] GetPublicKeysForId(KeyStore Keys, long keyID)
        {
            int i;

            var publicKeyRing = Keys.GetPublicKeyRingById(keyID);
            var masterPubKey = GetEncryptionKeyFromRing(publicKeyRing);
            KeyPairInformation[] authorizedPubKeys = new KeyPairInformation[0];
            if (includeAdkKeys)
            {
                authorizedPubKeys = Keys.GetKnownAdkKeys(keyID);
            }
            var pubKeyList = new PgpPublicKey[1 + authorizedPubKeys.Length];
            pubKeyList[0] = masterPubKey;
            for (i = 0; i < authorizedPubKeys.Length; ++i)
            {
                pubKeyList[i + 1] = GetEncryptionKeyFromRing(authorizedPubKeys[i].PublicRing);
                CheckKeyNotExpired(pubKeyList[i + 1]);
                CheckKeyNotRevoked(pubKeyList[i + 1]);
            }
            return pubKeyList;
        }

        // Summary:
        //     Returns all possible Keys to encrypt for the given user IDs.
        //
        // Parameters:
        //   Keys:
        //     The keystore of the source key.
        //
        //   userIDs:
        //     The user IDs to look up the encryption key and all additional decryption
        //     keys for.
        //
        // Returns:
        //     The public keys.
        internal PgpPublicKey[] GetPublicKeysForNames(KeyStore Keys, string[] userIDs)
        {
            int i;

            var pubKeyList = PgpHelper.CreateList();

            // This array is declared outside the loop and only reassigned when includeAdkKeys is
            // set. Its empty initial value keeps the inner loop a no-op otherwise.
            KeyPairInformation[] authorizedPubKeys = new KeyPairInformation[0];
            foreach (var userID in userIDs)
            {
                var masterPubKeyRing = Keys.FindPublicKeyRing(userID);
                var masterPubKey = GetEncryptionKeyFromRing(masterPubKeyRing);
                if (includeAdkKeys)
                {
                    // Additional decryption keys are looked up by the ID of the ring's primary
                    // key, not by the ID of the chosen encryption subkey.
                    authorizedPubKeys = Keys.GetKnownAdkKeys(masterPubKeyRing.GetPublicKey().KeyId);
                }
                pubKeyList.Add(masterPubKey);
                for (i = 0; i < authorizedPubKeys.Length; ++i)
                {
                    var pubKey = GetEncryptionKeyFromRing(authorizedPubKeys[i].PublicRing);
                    CheckKeyNotExpired(pubKey);
                    CheckKeyNotRevoked(pubKey);
                    pubKeyList.Add(pubKey);
                }
            }

            return PgpHelper.CreateArray<PgpPublicKey>(pubKeyList);
        }

        // Summary:
        //     Returns all possible Keys to encrypt for the given userID.
        //
        // Parameters:
        //   Keys:
        //     The keystore of the source key.
        //
        //   userID:
        //     The userID of the public Key to encrypt for.
        //
        // Returns:
        //     The public keys.
        internal PgpPublicKey[] GetPublicKeysForName(KeyStore Keys, string userID)
        {
            int i;

            var publicKeyRing = Keys.FindPublicKeyRing(userID);
            var masterPubKey = GetEncryptionKeyFromRing(publicKeyRing);
            KeyPairInformation[] authorizedPubKeys = new KeyPairInformation[0];
            if (includeAdkKeys)
            {
                authorizedPubKeys = Keys.GetKnownAdkKeys(publicKeyRing.GetPublicKey().KeyId);
            }
            // Same layout as GetPublicKeysForId: the encryption key at index 0, then one slot per
            // additional key.
            PgpPublicKey[] pubKeyList = new PgpPublicKey[1 + authorizedPubKeys.Length];
            pubKeyList[0] = masterPubKey;
            for (i = 0; i < authorizedPubKeys.Length; ++i)
            {
                pubKeyList[i + 1] = GetEncryptionKeyFromRing(authorizedPubKeys[i].PublicRing);
                CheckKeyNotExpired(pubKeyList[i + 1]);
                CheckKeyNotRevoked(pubKeyList[i + 1]);
            }
            return pubKeyList;
        }

        // Summary:
        //     Returns the first encryption key of the public key ring after checking
        //     that it is neither expired nor revoked.
        //
        // Parameters:
        //   pubKeyRing:
        //     The public key ring to read the public key from.
        //
        // Returns:
        //     The public key.
        internal PgpPublicKey GetEncryptionKeyFromRing(PgpPublicKeyRing pubKeyRing)
        {
            PgpPublicKey result = null;
            foreach (PgpPublicKey pgpPubKey in pubKeyRing.GetPublicKeys())
            {
                if (pgpPubKey.IsEncryptionKey)
                {
                    result = pgpPubKey;
                    break;
                }
            }
            if (result == null)
            {
                throw new WrongPublicKeyException(StringTable.Get(-543268057));
            }
            CheckKeyNotExpired(result);
            CheckKeyNotRevoked(result);
            return result;
        }

        // Summary:
        //     Searches the public keys of the key store for the given key-ID.
        //
        // Parameters:
        //   Keys:
        //     The keystore of the source key.
        //
        //   keyID:
        //     The key-ID to search the public key for.
        //
        // Returns:
        //     The public key.
        internal static PgpPublicKey FindPublicKeyInStore(KeyStore Keys, long keyID)
        {
            return FindPublicKeyInBundle(Keys.PublicKeyBundle, keyID);
        }

        // Summary:
        //     Extracts a public key from the given input stream.
        //
        // Parameters:
        //   inputStream:
        //     The input stream to extract the public key ring from.
        //
        //   keyID:
        //     The key-ID to check the bundle against.
        //
        // Returns:
        //     The public key.
        internal static PgpPublicKey FindPublicKeyInStream(Stream inputStream, long keyID)
        {
            PgpPublicKeyRingBundle pubKeyRingBundle = null;
            PgpPublicKey result = null;

            try
            {
                pubKeyRingBundle = PgpHelper.GetPublicKeyRingBundle(inputStream);

                // A bundle holding a single ring returns that ring's primary key without comparing
                // keyID.
                if (pubKeyRingBundle is SingleKeyRingBundle)
                {
                    var keyEnum = pubKeyRingBundle.GetKeyRings().GetEnumerator();

                    if (keyEnum.MoveNext())
                    {
                        var keyRing = (PgpPublicKeyRing)keyEnum.Current;
                        return keyRing.GetPublicKey();
                    }
                }

                // Reached when the bundle is not single-ring, or when a single-ring bundle held no
                // ring.
                if (pubKeyRingBundle.Count == 0)
                {
                    throw new WrongPublicKeyException(StringTable.Get(-543267982));
                }
                // May return null when no usable key with this ID exists.
                result = FindPublicKeyInBundle(pubKeyRingBundle, keyID);
            }
            catch (IOException e)
            {
                // An IOException carrying one particular message text is reported as a wrong
                // public key. Any other IOException is rethrown.
                if (e.Message.IndexOf(StringTable.Get(-543268028), StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    throw new WrongPublicKeyException(StringTable.Get(-543267982));
                }
                throw e;
            }
            return result;
        }

        // Summary:
        //     Searches through a public key ring bundle for a public key for the passed key-ID.
        //
        // Parameters:
        //   pubKeyRingBundle:
        //     The public key ring bundle to search for the public key of the key-ID.
        //
        //   desiredKeyID:
        //     The key-ID of the public key to search for.
        //
        // Returns:
        //     The public key.
        private static PgpPublicKey FindPublicKeyInBundle(PgpPublicKeyRingBundle pubKeyRingBundle, long desiredKeyID)
        {
            PgpPublicKey result = null;
            var iter = pubKeyRingBundle.GetKeyRings().GetEnumerator();
            while (result == null && iter.MoveNext())
            {
                var keyRing = (PgpPublicKeyRing)iter.Current;
                var pubKeys = keyRing.GetPublicKeys().GetEnumerator();
                while (result == null && pubKeys.MoveNext())
                {
                    var pubKey = (PgpPublicKey)pubKeys.Current;
                    if (IsUsableEncryptionKey(pubKey) && desiredKeyID == pubKey.KeyId)
                    {
                        result = pubKey;
                    }
                }
            }
            return result;
        }


        // Summary:
        //     Rejects EC, ElGamal, DiffieHellman and encrypt-only RSA keys, and otherwise
        //     tests the key flags of the public key.
        //
        // Parameters:
        //   pub:
        //     The public key to check.
        //
        // Returns:
        //     Indicates whether the key is accepted.
        internal static bool IsUsableEncryptionKey(PgpPublicKey pub)
        {
            if (pub.Algorithm == PublicKeyAlgorithmTag.EC || pub.Algorithm == PublicKeyAlgorithmTag.ElGamalEncrypt
                || pub.Algorithm == PublicKeyAlgorithmTag.ElGamalGeneral || pub.Algorithm == PublicKeyAlgorithmTag.DiffieHellman
                || pub.Algorithm == PublicKeyAlgorithmTag.RsaEncrypt)
            {
                return false;
            }
            // Requires key flag value 2 to be present on the key.
            return HasRequiredKeyFlags(pub, 2);
        }

    #endregion Helper Methods
    }
}
