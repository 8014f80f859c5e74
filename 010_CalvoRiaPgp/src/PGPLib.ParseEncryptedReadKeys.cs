/*
 * Decrypts public-key encrypted OpenPGP data and picks keys from key rings for encryption,
 * verification and signing. ParseEncryptedData and ParseEncryptedDataTo share one flow: load a
 * secret key bundle from a stream or the KeyStore, find a private key for one of the data's
 * public-key packets, turn failures into specific exceptions, then pass the first decrypted packet
 * to the compressed, signed or literal parsers and check integrity last. The ReadPublicKey*
 * methods choose an encryption key per ring, skipping revoked or expired keys unless
 * useRevokedKeys or useExpiredKeys allows them. The array forms add each recipient's known ADK
 * keys when useAdkKeys is set, and verification lookups filter keys through IsForVerification,
 * HasKeyFlags and IsMatchingUsage.
 */
using System;
using System.Collections;
using System.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;

using CalvoRia.BC;
using CalvoRia.Pgp.Exceptions;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// A high level OpenPGP implementation focused in File encryption/decryption.
    /// </summary>
    public partial class PGPLib
    {

        /// <summary>
        /// Decrypts one encrypted data list and writes the plaintext to outputFileStream, returning
        /// whatever string the inner parser produces. Either privateKeyStream or keyStore must
        /// supply the secret keys; with a stream, the KeyStore is used only as a fallback when no
        /// key matches. signatureVerify decides whether keyStore and publicKeyStream reach the
        /// signature parsers.
        /// </summary>
        private string ParseEncryptedData(PgpEncryptedDataList enc, bool signatureVerify, SignatureCheck signatureCheck, KeyStore keyStore, Stream privateKeyStream, string passwd, Stream publicKeyStream, Stream outputFileStream)
        {
            Debug("Found encrypted packet");
            PgpSecretKeyRingBundle secBundle = null;
            WrongPasswordException wrongPasswordException = null;
            // The key stream may be read twice: once as a secret bundle and, when that bundle is
            // empty, again as a public bundle to explain the failure. So it is made seekable
            // first, by copying a non-seekable stream into memory.
            if (privateKeyStream != null)
            {
                //make sure we have the stream is seekable
                Stream inpSeekable = new MemoryStream();
                if (privateKeyStream.CanSeek)
                {
                    inpSeekable = privateKeyStream;
                }
                else
                {
                    BaseLib.PipeAll(privateKeyStream, inpSeekable);
                }
                // Rewinds so the bundle parser starts at the first byte, both for a caller stream
                // already partly read and for the freshly filled MemoryStream.
                inpSeekable.Position = 0;
                privateKeyStream = inpSeekable;
            }

            if (privateKeyStream != null)
            {
                secBundle = BaseLib.CreatePgpSecretKeyRingBundle(privateKeyStream, passwd);
            }
            else
            {
                // With no key stream, the KeyStore's secret collection is the only key source.
                secBundle = keyStore.secCollection;
            }

            PgpPrivateKey key = null;
            PgpPublicKeyEncryptedData pbe = null;
            // One slot per packet in the list, in the same order, so the joined IDs in the error
            // messages line up with the packets.
            string[] encYekIdsHex = new string[enc.Count];
            // Only slots for public-key packets are overwritten below, so the other slots keep the
            // label given here and show up that way in the ID list.
            Fill(encYekIdsHex, "Password encrypted");
            // Tries each public-key packet in turn and stops at the first one for which a private
            // key is found. If none matches, pbe is left as the last public-key packet seen; it is
            // non-null exactly when the list held at least one public-key packet.
            for (int i = 0; i < enc.Count; i++)
            {
                object pbObject = enc[i];

                if (pbObject is PgpPublicKeyEncryptedData)
                {
                    pbe = (PgpPublicKeyEncryptedData)pbObject;
                    string keyIdHex = KeyPairInformation.KeyIdToHex(pbe.KeyId);

                    Debug("Public key encrypted data packet found");
                    // A key ID that converts to "0" is logged as a wildcard recipient instead of a
                    // real ID.
                    Debug("Encrypted with key ID {0}", "0".Equals(keyIdHex) ? "wildcard" : keyIdHex);

                    encYekIdsHex[i] = KeyPairInformation.KeyIdToHex(pbe.KeyId);

                    try
                    {
                        key = BaseLib.GetPrivateKey(secBundle, pbe.KeyId, passwd);

                        // When the bundle has no key for this ID, the KeyStore is told through
                        // TriggetPrivateKeyNotFound and its secret collection is read again
                        // afterwards. Keys present in the store by then are searched, and that
                        // collection becomes secBundle for the packets that follow.
                        if (key == null && keyStore != null)
                        {
                            keyStore.TriggetPrivateKeyNotFound(pbe.KeyId);

                            secBundle = keyStore.secCollection;
                            key = BaseLib.GetPrivateKey(secBundle, pbe.KeyId, passwd);
                        }
                    }
                    catch (WrongPasswordException ex)
                    {
                        key = null;
                        wrongPasswordException = ex;
                    }

                    if (key != null)
                    {
                        break;
                    }
                }
            }

            // A wrong passphrase takes precedence over the password-encrypted and wrong-key errors
            // below. When a key was found but could not be unlocked, the caller gets that exact
            // cause.
            if (key == null)
            {
                if (wrongPasswordException != null)
                {
                    //the correct private key was found, but the provided passphrase is wrong
                    throw wrongPasswordException;
                }
            }

            // No public-key packet at all means the list holds only password-encrypted packets,
            // which this method cannot open.
            if (pbe == null)
            {
                Debug("This file is encrypted with a password.");
                throw new FileIsPBEEncryptedException("This file is encrypted with a password. Use DecryptFilePBE instead.");
            }

            // From here on, no private key matched. The message depends on where the keys came
            // from: a stream that turned out to hold a public key or no valid key, a stream with
            // unrelated private keys, or the KeyStore.
            if (key == null)
            {
                if (privateKeyStream != null)
                {
                    // An empty secret bundle read from the stream is read again as a public
                    // bundle. For example, a file holding only a public key gives Count 0 here and
                    // Count > 0 below, which produces the "is a Public Key" message.
                    if (secBundle != null && secBundle.Count == 0)
                    {
                        //we have a public key but expected a private one

                        PgpPublicKeyRingBundle pgpPub = BaseLib.CreatePgpPublicKeyRingBundle(privateKeyStream);

                        if (pgpPub.Count > 0)
                        {
                            throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : " + String.Join(",", encYekIdsHex) + " failed, The provided key is a Public Key (You need a Private Key for decryption!)");
                        }
                        //data is not encrypted with key
                        throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : " + String.Join(",", encYekIdsHex) + " failed, The provided key is not a valid OpenPGP private key.");
                    }

                    // Reports the master key ID of the first secret ring in the bundle as the key
                    // that was supplied, so the user can compare it with the encrypted-to IDs.
                    string keyIdHex = "";
                    foreach (PgpSecretKeyRing kRing in secBundle.GetKeyRings())
                    {
                        keyIdHex = KeyPairInformation.KeyIdToHex(kRing.GetSecretKey().KeyId);
                        break;
                    }
                    throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : " + String.Join(",", encYekIdsHex) + " failed, using incorrect private KEY-ID :" + keyIdHex);
                }
                throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : " + String.Join(",", encYekIdsHex) + " failed, no matching key was found in the KeyStore.");
            }

            string unencryptContent = string.Empty;

            // Decrypts with the found private key; the first object read from the plaintext
            // decides which parser consumes the rest.
            Stream clear = pbe.GetDataStream(key);
            PgpObjectFactory pgpFact = new PgpObjectFactory(clear);
            object message = pgpFact.NextPgpObject();
            if (message is PgpCompressedData)
            {
                unencryptContent = ParseCompressedData((PgpCompressedData)message, signatureVerify, signatureCheck, keyStore, publicKeyStream, outputFileStream);
            }
            else if (message is PgpOnePassSignatureList)
            {
                Debug("Signature found.");
                // Without verification, the signature parser still runs so the literal data gets
                // written out, but it gets no KeyStore and no public key stream to check against.
                if (signatureVerify)
                {
                    unencryptContent = ParseSignedData((PgpOnePassSignatureList)message, pgpFact, keyStore, publicKeyStream, outputFileStream, signatureCheck);
                }
                else
                {
                    unencryptContent = ParseSignedData((PgpOnePassSignatureList)message, pgpFact, null, null, outputFileStream, signatureCheck);
                }
            }
            else if (message is PgpSignatureList)
            {
                Debug("Signature found (version 3, old style)");
                if (signatureVerify)
                {
                    unencryptContent = ParseSignedDataVersion3((PgpSignatureList)message, pgpFact, keyStore, publicKeyStream, outputFileStream, signatureCheck);
                }
                else
                {
                    unencryptContent = ParseSignedDataVersion3((PgpSignatureList)message, pgpFact, null, null, outputFileStream, signatureCheck);
                }
            }
            else if (message is PgpLiteralData)
            {
                unencryptContent = ParseLiteralData((PgpLiteralData)message, outputFileStream);
            }
            else
            {
                // Any other first packet is not a recognized message layout and is rejected, even
                // though decryption succeeded.
                throw new NonPGPDataException("Unknown message format: " + message);
            }

            //also checks integrity, if MDC is included/requested
            if (pbe != null)
            {
                // Integrity is checked only after the parser has consumed the content, because the
                // modification detection code follows the data and can only be compared once all
                // of it has been read.
                if (pbe.IsIntegrityProtected())
                {
                    bool integrityVerified = true;
                    try
                    {
                        // A PGPException here leaves integrityVerified true, so a missing MDC
                        // packet is not treated as corruption; only an explicit false from Verify
                        // raises IntegrityCheckException.
                        integrityVerified = pbe.Verify();
                    }
                    catch (PGPException)
                    {
                        //no MDC packet is present in the data - the integrity check was not requested at encryption
                    }

                    if (!integrityVerified)
                    {
                        Debug("Integrity check failed!");
                        throw new IntegrityCheckException("The encrypted data is corrupted!");
                    }
                }
            }
            return unencryptContent;
        }

        /// <summary>
        /// Same key lookup, error mapping and integrity check as ParseEncryptedData, but the
        /// content is written as files under outputFolderLocation and the names of the files
        /// written are returned. It takes no SignatureCheck argument; each signature parser gets a
        /// new one, so signature status is not returned to the caller.
        /// </summary>
        private string[] ParseEncryptedDataTo(PgpEncryptedDataList enc, bool signatureVerify, KeyStore keyStore, Stream privateKeyStream, string passwd, Stream publicKeyStream, string outputFolderLocation)
        {
            PgpSecretKeyRingBundle secBundle = null;
            WrongPasswordException wrongPasswordException = null;
            // Made seekable for the same reason as above: the stream may have to be read again as
            // a public bundle when it holds no secret keys.
            if (privateKeyStream != null)
            {
                //make sure we have the stream is seekable
                Stream inpSeekable = new MemoryStream();
                if (privateKeyStream.CanSeek)
                {
                    inpSeekable = privateKeyStream;
                }
                else
                {
                    BaseLib.PipeAll(privateKeyStream, inpSeekable);
                }
                inpSeekable.Position = 0;
                privateKeyStream = inpSeekable;
            }

            if (privateKeyStream != null)
            {
                secBundle = BaseLib.CreatePgpSecretKeyRingBundle(privateKeyStream, passwd);
            }
            else
            {
                secBundle = keyStore.secCollection;
            }

            PgpPrivateKey key = null;
            PgpPublicKeyEncryptedData pbe = null;
            string[] encYekIdsHex = new string[enc.Count];
            Fill(encYekIdsHex, "Password encrypted");
            // Stops at the first public-key packet that yields a private key; pbe is non-null
            // afterwards exactly when some public-key packet existed.
            for (int i = 0; i < enc.Count; i++)
            {
                object pbObject = enc[i];

                if (pbObject is PgpPublicKeyEncryptedData)
                {
                    pbe = (PgpPublicKeyEncryptedData)pbObject;
                    encYekIdsHex[i] = KeyPairInformation.KeyIdToHex(pbe.KeyId);

                    Debug("Public key encrypted data packet found");
                    Debug("Encrypted with key ID {0}", "0".Equals(encYekIdsHex[i]) ? "wildcard" : encYekIdsHex[i]);

                    try
                    {
                        key = BaseLib.GetPrivateKey(secBundle, pbe.KeyId, passwd);

                        // Same KeyStore fallback as in ParseEncryptedData: after
                        // TriggetPrivateKeyNotFound the store's secret collection is read again
                        // and searched for this packet's key ID.
                        if (key == null && keyStore != null)
                        {
                            keyStore.TriggetPrivateKeyNotFound(pbe.KeyId);

                            secBundle = keyStore.secCollection;
                            key = BaseLib.GetPrivateKey(secBundle, pbe.KeyId, passwd);
                        }
                    }
                    catch (WrongPasswordException ex)
                    {
                        key = null;
                        wrongPasswordException = ex;
                    }

                    if (key != null)
                    {
                        break;
                    }
                }
            }

            if (key == null)
            {
                if (wrongPasswordException != null)
                {
                    //the correct private key was found, but the provided passphrase is wrong
                    throw wrongPasswordException;
                }
            }

            if (pbe == null)
            {
                Debug("This file is encrypted with a password.");
                throw new FileIsPBEEncryptedException("This file is encrypted with a password. Use DecryptFilePBE instead.");
            }

            if (key == null)
            {
                if (privateKeyStream != null)
                {
                    // An empty secret bundle from the stream is checked as a public bundle to tell
                    // "public key supplied" apart from "not a valid private key".
                    if (secBundle != null && secBundle.Count == 0)
                    {
                        //we have a public key but expected a private one

                        PgpPublicKeyRingBundle pgpPub = BaseLib.CreatePgpPublicKeyRingBundle(privateKeyStream);

                        if (pgpPub.Count > 0)
                        {
                            throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : " + String.Join(",", encYekIdsHex) + " failed, The provided key is a Public Key (You need a Private Key for decryption!)");
                        }
                        //data is not encrypted with key
                        throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : " + String.Join(",", encYekIdsHex) + " failed, The provided key is not a valid OpenPGP private key.");
                    }
                    string keyIdHex = "";
                    foreach (PgpSecretKeyRing kRing in secBundle.GetKeyRings())
                    {
                        keyIdHex = KeyPairInformation.KeyIdToHex(kRing.GetSecretKey().KeyId);
                        break;
                    }
                    throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : " + String.Join(",", encYekIdsHex) + " failed, using incorrect private KEY-ID :" + keyIdHex);
                }
                throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : " + String.Join(",", encYekIdsHex) + " failed, no matching key was found in the KeyStore.");
            }

            Stream clear = pbe.GetDataStream(key);
            // Starts empty so a parser that writes nothing still leads to an empty array rather
            // than null.
            string[] DecryptedFileNames = new string[] { };

            PgpObjectFactory pgpFact = new PgpObjectFactory(clear);
            object message = pgpFact.NextPgpObject();
            if (message is PgpCompressedData)
            {
                DecryptedFileNames = ParseCompressedDataTo((PgpCompressedData)message, signatureVerify, keyStore, publicKeyStream, outputFolderLocation);
            }
            else if (message is PgpOnePassSignatureList)
            {
                Debug("Signature found");
                if (signatureVerify)
                {
                    DecryptedFileNames = ParseSignedDataTo((PgpOnePassSignatureList)message, pgpFact, keyStore, publicKeyStream, outputFolderLocation, new SignatureCheck());
                }
                else
                {
                    DecryptedFileNames = ParseSignedDataTo((PgpOnePassSignatureList)message, pgpFact, null, null, outputFolderLocation, new SignatureCheck());
                }
            }
            else if (message is PgpSignatureList)
            {
                Debug("Signature found (version 3, old style)");
                if (signatureVerify)
                {
                    DecryptedFileNames = ParseSignedDataVersion3To((PgpSignatureList)message, pgpFact, keyStore, publicKeyStream, outputFolderLocation, new SignatureCheck());
                }
                else
                {
                    DecryptedFileNames = ParseSignedDataVersion3To((PgpSignatureList)message, pgpFact, null, null, outputFolderLocation, new SignatureCheck());
                }
            }
            else if (message is PgpLiteralData)
            {
                // A plain literal packet is written directly to the folder; no signature or
                // KeyStore is involved.
                DecryptedFileNames = ParseLiteralDataTo((PgpLiteralData)message, null, outputFolderLocation);
            }
            else
            {
                throw new NonPGPDataException("Unknown message format: " + message);
            }

            //also checks integrity, if MDC is included/requested
            if (pbe != null)
            {
                // As in ParseEncryptedData, a missing MDC packet (PGPException) counts as
                // verified, and only a false from Verify fails the call.
                if (pbe.IsIntegrityProtected())
                {
                    bool integrityVerified = true;
                    try
                    {
                        integrityVerified = pbe.Verify();
                    }
                    catch (PGPException)
                    {
                        //no MDC packet is present in the data - the integrity check was not requested at encryption
                    }

                    if (!integrityVerified)
                    {
                        Debug("Integrity check failed!");
                        throw new IntegrityCheckException("The encrypted data is corrupted!");
                    }
                }
            }
            return DecryptedFileNames;
        }



        /// <summary>
        /// Returns the last ring in the bundle that contains at least one key flagged as an
        /// encryption key. The break leaves only the inner loop, so later rings still replace
        /// earlier ones. For example, with rings A and B both holding encryption keys, B is
        /// returned. Revocation and expiry are not checked here.
        /// </summary>
        internal PgpPublicKeyRing ReadPublicKeyRingForEncryption(Stream inStream)
        {
            PgpPublicKeyRingBundle PgpPub = BaseLib.CreatePgpPublicKeyRingBundle(inStream);

            //iterate the key rings searching for a public key
            //use the last key ring that holds a key with IsEncryptionKey == true
            PgpPublicKeyRing keyRing = null;
            foreach (PgpPublicKeyRing kRing in PgpPub.GetKeyRings())
            {

                foreach (PgpPublicKey k in kRing.GetPublicKeys())
                {
                    if (k.IsEncryptionKey)
                    {
                        keyRing = kRing;
                        break;
                    }
                }
            }

            if (keyRing == null)
            {
                throw new WrongPublicKeyException("Can't find encryption key ring.");
            }

            return keyRing;
        }

        /// <summary>
        /// Parses the stream into a public bundle and picks the strongest usable encryption key
        /// across all of its rings.
        /// </summary>
        internal PgpPublicKey ReadPublicKeyForEncryption(Stream inStream)
        {

            PgpPublicKeyRingBundle PgpPub = BaseLib.CreatePgpPublicKeyRingBundle(inStream);

            return ReadPublicKeyForEncryption(PgpPub);
        }

        /// <summary>
        /// Finds the correct public key for encryption for the given key ring.
        /// 
        /// The returned key is usable (for encryption) and has the highest bit strength.
        /// </summary>
        /// <param name="PgpPub">The key ring collection.</param>
        /// <returns></returns>
        internal PgpPublicKey ReadPublicKeyForEncryption(PgpPublicKeyRingBundle PgpPub)
        {
            System.Exception lastException = null;
            // we just loop through the collection till we find a key suitable for encryption,
            // we take the latest one with the highest Bit strength.
            // in the case of RSA key pair for example we will have two DIFFERENT keys with 
            // the same Key ID, one (with higher bit strength) for encryption and one for signing,
            // one way of distinguishing is by using the method key.IsEncryptionKey();
            PgpPublicKey keyWithHighestBitStrength = null;
            foreach (PgpPublicKeyRing keyRing in PgpPub.GetKeyRings())
            {
                foreach (PgpPublicKey pKey in keyRing.GetPublicKeys())
                {
                    // The revoked and expired checks run on every key, including signing-only
                    // keys, so lastException may describe a key that would never have been chosen.
                    if (pKey.IsRevoked() && !useRevokedKeys)
                    {
                        Debug("The key {0} is revoked", KeyPairInformation.KeyIdToHex(pKey.KeyId));
                        lastException = new KeyIsRevokedException("The key with Key Id:" + KeyPairInformation.KeyIdToHex(pKey.KeyId) + " [" + GetKeyUserId(pKey) + "] is revoked. See PGPLib.UseRevokedKeys for more information.");

                        continue;
                    }

                    DateTime creationDate = pKey.CreationTime;

                    // Expiry is creation time plus the number of days from GetValidDays, compared
                    // with the local clock. For example, a key created 400 days ago with 365 valid
                    // days counts as expired.
                    if (creationDate.AddDays(KeyPairInformation.GetValidDays(pKey)) < DateTime.Now && !useExpiredKeys)
                    {
                        Debug("The key {0} is expired", KeyPairInformation.KeyIdToHex(pKey.KeyId));
                        lastException = new KeyIsExpiredException("The key with Key Id:" + KeyPairInformation.KeyIdToHex(pKey.KeyId) + " [" + GetKeyUserId(pKey) + "] has expired. See PGPLib.UseExpiredKeys for more information.");
                        continue;
                    }


                    // check if the key is for encryption :
                    if (pKey.IsEncryptionKey && (keyWithHighestBitStrength == null))
                    {
                        // The first encryption key seen sets the baseline; later ones replace it
                        // only with a strictly greater BitStrength, for example 2048 then 4096
                        // gives 4096, while 4096 then 4096 keeps the first.
                        keyWithHighestBitStrength = pKey;
                    }
                    else if (pKey.IsEncryptionKey && (keyWithHighestBitStrength != null) && (pKey.BitStrength > keyWithHighestBitStrength.BitStrength))
                    {
                        keyWithHighestBitStrength = pKey;
                    }

                }
            }

            if (keyWithHighestBitStrength == null)
            {
                if (lastException != null)
                {
                    throw lastException;
                }
                else
                {
                    throw new WrongPublicKeyException("Can't find encryption key in key ring.");
                }
            }
            else
            {
                return keyWithHighestBitStrength;
            }


        }


        /// <summary>
        /// Returns the key(s) used for file encryption.
        /// </summary>
        /// <param name="keyStore">A valid KeyStore</param>
        /// <param name="keyIds">The key id(s)</param>
        /// <returns>PGPPublicKey array containing the keys for encryption.</returns>
        internal PgpPublicKey[] ReadPublicKeysForEncryption(KeyStore keyStore, long[] keyIds)
        {

            IList keys = BaseLib.CreateArrayList();

            foreach (long keyId in keyIds)
            {
                PgpPublicKeyRing ring = keyStore.FindPublicKeyRing(keyId);

                // The keyId overload prefers the exact encryption subkey with this ID and applies
                // the expiry and revocation checks to the chosen key.
                PgpPublicKey key = ReadPublicKeyForEncryption(ring, keyId);

                KeyPairInformation[] adkKeys = new KeyPairInformation[0];

                if (useAdkKeys)
                {
                    adkKeys = keyStore.GetKnownAdkKeys(keyId);
                }

                keys.Add(key);

                for (int i = 0; i < adkKeys.Length; i++)
                {
                    // Each ADK key is chosen from its own public ring by bit strength, then goes
                    // through the same expiry and revocation checks as the main key.
                    PgpPublicKey adkKey = ReadPublicKeyForEncryption(adkKeys[i].PublicRing);

                    CheckKeyIsExpired(adkKey);
                    CheckKeyIsRevoked(adkKey);

                    keys.Add(adkKey);
                }
            }

            return BaseLib.ToArray<PgpPublicKey>(keys);
        }

        /// <summary>
        /// Single-ID form of the method above: the result always holds the main key at index 0,
        /// followed by the ADK keys in the order GetKnownAdkKeys returns them.
        /// </summary>
        internal PgpPublicKey[] ReadPublicKeysForEncryption(KeyStore keyStore, long keyId)
        {

            PgpPublicKeyRing ring = keyStore.FindPublicKeyRing(keyId);

            PgpPublicKey key = ReadPublicKeyForEncryption(ring, keyId);

            KeyPairInformation[] adkKeys = new KeyPairInformation[0];

            if (useAdkKeys)
            {
                adkKeys = keyStore.GetKnownAdkKeys(keyId);
            }

            // Sized so index 0 holds the recipient's key and indexes 1..n the ADK keys; with
            // useAdkKeys off the array has exactly one entry.
            PgpPublicKey[] keys = new PgpPublicKey[adkKeys.Length + 1];

            keys[0] = key;

            for (int i = 0; i < adkKeys.Length; i++)
            {
                keys[i + 1] = ReadPublicKeyForEncryption(adkKeys[i].PublicRing);

                CheckKeyIsExpired(keys[i + 1]);
                CheckKeyIsRevoked(keys[i + 1]);
            }

            return keys;
        }

        /// <summary>
        /// Returns the key(s) used for file encryption.
        /// </summary>
        /// <param name="keyStore">A valid KeyStore</param>
        /// <param name="userIds">The key(s) user id</param>
        /// <returns>PGPPublicKey array containing the keys for encryption.</returns>
        internal PgpPublicKey[] ReadPublicKeysForEncryption(KeyStore keyStore, string[] userIds)
        {
            IList keys = BaseLib.CreateArrayList();

            foreach (string userId in userIds)
            {
                PgpPublicKeyRing ring = keyStore.FindPublicKeyRing(userId);

                PgpPublicKey key = ReadPublicKeyForEncryption(ring);

                KeyPairInformation[] adkKeys = new KeyPairInformation[0];

                if (useAdkKeys)
                {
                    // ADK keys are looked up by the ring's master key ID, not by the ID of the
                    // chosen encryption subkey.
                    adkKeys = keyStore.GetKnownAdkKeys(ring.GetPublicKey().KeyId);
                }

                keys.Add(key);

                for (int i = 0; i < adkKeys.Length; i++)
                {
                    PgpPublicKey adkKey = ReadPublicKeyForEncryption(adkKeys[i].PublicRing);

                    CheckKeyIsExpired(adkKey);
                    CheckKeyIsRevoked(adkKey);

                    keys.Add(adkKey);
                }
            }

            return BaseLib.ToArray<PgpPublicKey>(keys);
        }

        /// <summary>
        /// Single user ID form: index 0 is the ring's chosen encryption key, followed by its ADK
        /// keys.
        /// </summary>
        internal PgpPublicKey[] ReadPublicKeysForEncryption(KeyStore keyStore, string userId)
        {

            PgpPublicKeyRing ring = keyStore.FindPublicKeyRing(userId);

            PgpPublicKey key = ReadPublicKeyForEncryption(ring);

            KeyPairInformation[] adkKeys = new KeyPairInformation[0];

            if (useAdkKeys)
            {
                adkKeys = keyStore.GetKnownAdkKeys(ring.GetPublicKey().KeyId);
            }

            PgpPublicKey[] keys = new PgpPublicKey[adkKeys.Length + 1];

            keys[0] = key;

            for (int i = 0; i < adkKeys.Length; i++)
            {
                keys[i + 1] = ReadPublicKeyForEncryption(adkKeys[i].PublicRing);

                CheckKeyIsExpired(keys[i + 1]);
                CheckKeyIsRevoked(keys[i + 1]);
            }

            return keys;
        }

        /// <summary>
        /// Among the ring's encryption keys, one whose KeyId equals keyId is returned right away;
        /// otherwise the strongest one by BitStrength is used. A match found after a stronger key
        /// still wins because it replaces the candidate and ends the loop. Unlike the other
        /// overloads, revoked or expired keys are not skipped: the chosen key is passed to the
        /// expiry and revocation checks instead.
        /// </summary>
        internal PgpPublicKey ReadPublicKeyForEncryption(PgpPublicKeyRing kRing, long keyId)
        {
            PgpPublicKey keyWithHighestBitStrength = null;


            foreach (PgpPublicKey key in kRing.GetPublicKeys())
            {
                // check if the key is for encryption :
                if (key.IsEncryptionKey)
                {
                    if (key.KeyId == keyId)
                    {
                        keyWithHighestBitStrength = key;
                        break;
                    }

                    if ((keyWithHighestBitStrength == null) || (key.BitStrength > keyWithHighestBitStrength.BitStrength))
                    {
                        keyWithHighestBitStrength = key;
                    }
                }
            }

            if (keyWithHighestBitStrength == null)
            {
                throw new WrongPublicKeyException("Can't find encryption key in key ring.");
            }
            else
            {
                CheckKeyIsExpired(keyWithHighestBitStrength);
                CheckKeyIsRevoked(keyWithHighestBitStrength);

                return keyWithHighestBitStrength;
            }


        }

        /// <summary>
        /// Returns the first user ID attached to the key, or an empty string when it has none; used
        /// only to label keys in error messages.
        /// </summary>
        internal string GetKeyUserId(PgpPublicKey k)
        {
            var iterator = k.GetUserIds().GetEnumerator();
            if (iterator.MoveNext())
                return (string)iterator.Current;

            return string.Empty;
        }


        /// <summary>
        /// Chooses the strongest encryption key in one ring. Only encryption keys are checked for
        /// revocation and expiry here, so lastException always names an encryption key that was
        /// skipped. When every encryption key is skipped, the reason for the last one is thrown; a
        /// ring with no encryption key gives WrongPublicKeyException.
        /// </summary>
        internal PgpPublicKey ReadPublicKeyForEncryption(PgpPublicKeyRing kRing)
        {
            Exception lastException = null;
            PgpPublicKey keyWithHighestBitStrength = null;

            foreach (PgpPublicKey key in kRing.GetPublicKeys())
            {
                // check if the key is for encryption :
                if (key.IsEncryptionKey)
                {
                    if (key.IsRevoked() && !useRevokedKeys)
                    {
                        Debug("The key {0} is revoked", KeyPairInformation.KeyIdToHex(key.KeyId));
                        lastException = new KeyIsRevokedException("The key with Key Id:" + KeyPairInformation.KeyIdToHex(key.KeyId) + " [" + GetKeyUserId(key) + "] is revoked. See PGPLib.UseRevokedKeys for more information.");

                    }
                    else if (key.CreationTime.AddDays(KeyPairInformation.GetValidDays(key)) < DateTime.Now && !useExpiredKeys)
                    {
                        Debug("The key {0} is expired", KeyPairInformation.KeyIdToHex(key.KeyId));
                        lastException = new KeyIsExpiredException("The key with Key Id:" + KeyPairInformation.KeyIdToHex(key.KeyId) + " [" + GetKeyUserId(key) + "] has expired. See PGPLib.UseExpiredKeys for more information.");
                    }
                    else if ((keyWithHighestBitStrength == null) || (key.BitStrength > keyWithHighestBitStrength.BitStrength))
                    {
                        keyWithHighestBitStrength = key;
                    }
                }
            }

            if (keyWithHighestBitStrength == null)
            {
                if (lastException != null)
                {
                    throw lastException;
                }
                else
                {
                    throw new WrongPublicKeyException("Can't find encryption key in key ring.");
                }
            }

            return keyWithHighestBitStrength;

        }



        /// <summary>
        /// Looks up a verification key with this ID in the KeyStore's public collection; the result
        /// is null when no suitable key matches.
        /// </summary>
        internal static PgpPublicKey ReadPublicVerificationKey(KeyStore keyStore, long keyId)
        {
            return ReadPublicVerificationKey(keyStore.pubCollection, keyId);
        }

        /// <summary>
        /// Reads a public bundle from the stream and returns the verification key with this ID, or
        /// null when the bundle has keys but none matches. An empty bundle throws
        /// WrongPublicKeyException.
        /// </summary>
        internal static PgpPublicKey ReadPublicVerificationKey(Stream inStream, long keyId)
        {
            PgpPublicKeyRingBundle PgpPub = null;
            try
            {
                PgpPub = BaseLib.CreatePgpPublicKeyRingBundle(inStream);

                // For a bundle built from an X509 certificate, the key ID is not compared: the
                // master key of the first ring is returned as is. If that bundle has no rings, the
                // normal checks below run.
                if (PgpPub is PgpPublicKeyRingBundleX509)
                {
                    //we have X509 certificate
                    IEnumerator keyRingIterator = PgpPub.GetKeyRings().GetEnumerator();

                    if (keyRingIterator.MoveNext())
                    {
                        return ((PgpPublicKeyRing)keyRingIterator.Current).GetPublicKey();
                    }
                }

                if (PgpPub.Count == 0)
                {
                    throw new WrongPublicKeyException("Cannot find a public key in the supplied source");
                }

                //iterate the key rings searching for a public key
                //use the first key with isForVerification() == true
                return ReadPublicVerificationKey(PgpPub, keyId);
            }
            catch (IOException e)
            {
                //the smartcard put some data in the key file. Typically the RSA content part.
                //even though PGPUtil.getDecoderStream can handle the ASN.1 sequences, the 
                //PGPPublicKeyRingCollection class cannot read the record header (containing the Tag and 
                //the length of the content part' 
                if (e.Message.IndexOf("unknown object in stream", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    throw new WrongPublicKeyException("Cannot find a public key in the supplied source");
                }
                else
                {
                    throw e;
                }
            }
        }


        /// <summary>
        /// Searches for a public key in the given collection, set for use with 
        /// verification. Using the applicable algorithm.
        /// If no key that is appropriate for verification can be found, then <code>null</code> is returned.
        /// </summary>
        /// <param name="pgpPub"></param>
        /// <returns></returns>
        private static PgpPublicKey ReadPublicVerificationKey(PgpPublicKeyRingBundle pgpPub, long keyId)
        {
            PgpPublicKey verificationKey = null;

            IEnumerator keyRingIterator = pgpPub.GetKeyRings().GetEnumerator();

            while (verificationKey == null && keyRingIterator.MoveNext())
            {
                IEnumerator keyIter = ((PgpPublicKeyRing)keyRingIterator.Current).GetPublicKeys().GetEnumerator();

                while (verificationKey == null && keyIter.MoveNext())
                {
                    PgpPublicKey publicKey = (PgpPublicKey)keyIter.Current;

                    if (IsForVerification(publicKey) && keyId == publicKey.KeyId)
                    {
                        verificationKey = publicKey;
                    }
                }
            }

            return verificationKey;
        }

        /// <summary>
        /// Returns if the given key should be used for verification - for example signature check.
        /// </summary>
        /// <param name="key">The key to check</param>
        /// <returns>True if the key has to be used for verification, false otherwise.</returns>
        internal static bool IsForVerification(PgpPublicKey key)
        {

            if ((key.Algorithm == PublicKeyAlgorithmTag.RsaEncrypt)
                ||
                (key.Algorithm == PublicKeyAlgorithmTag.ElGamalEncrypt)
                ||
                (key.Algorithm == PublicKeyAlgorithmTag.ECDH)
                ||
                (key.Algorithm == PublicKeyAlgorithmTag.DiffieHellman)
                ||
                (key.Algorithm == PublicKeyAlgorithmTag.ElGamalGeneral))
            {
                return false;
            }

            return HasKeyFlags(key, PgpKeyFlags.CanSign);
        }

        /// <summary>
        /// For a master key, every certification signature of the types in
        /// MASTER_KEY_CERTIFICATION_TYPES must allow keyUsage; for a subkey, every subkey binding
        /// signature must. One signature whose flags exclude the usage makes the result false. A
        /// key with no such signatures at all returns true, because there is nothing to contradict
        /// the usage.
        /// </summary>
        private static bool HasKeyFlags(PgpPublicKey encKey, int keyUsage)
        {
            if (encKey.IsMasterKey)
            {
                for (int types = 0; types != MASTER_KEY_CERTIFICATION_TYPES.Length; types++)
                {
                    IEnumerator eIt = encKey.GetSignaturesOfType(MASTER_KEY_CERTIFICATION_TYPES[types]).GetEnumerator();

                    while (eIt.MoveNext())
                    {
                        if (!IsMatchingUsage((PgpSignature)eIt.Current, keyUsage))
                        {
                            return false;
                        }
                    }
                }
            }
            else
            {
                IEnumerator eIt = encKey.GetSignaturesOfType(PgpSignature.SubkeyBinding).GetEnumerator();

                while (eIt.MoveNext())
                {
                    if (!IsMatchingUsage((PgpSignature)eIt.Current, keyUsage))
                    {
                        return false;
                    }
                }
            }

            return true;
        }


        /// <summary>
        /// A signature blocks the usage only when its hashed subpackets carry a KeyFlags subpacket
        /// and none of the requested bits are set. For example, flags with only the encrypt bits
        /// set, checked against CanSign, gives false. A signature without KeyFlags imposes no
        /// restriction.
        /// </summary>
        private static bool IsMatchingUsage(PgpSignature sig, int keyUsage)
        {
            if (sig.GetHashedSubPackets() != null || sig.GetUnhashedSubPackets() != null)
            {
                PgpSignatureSubpacketVector pcks = sig.GetHashedSubPackets();
                // if the issuer key has key usage restrictions, hashed subpackets will always exist
                if (
                    pcks.HasSubpacket(SignatureSubpacketTag.KeyFlags)
                    && (pcks.GetKeyFlags() & keyUsage) == 0)
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Finds a secret key.
        /// 
        /// If the provided Stream does not contain any private keys it is tested for public key.
        /// </summary>
        /// <returns></returns>
        internal static PgpSecretKey ReadSigningSecretKey(Stream inStream, string password)
        {
            PgpSecretKeyRingBundle pgpSec = BaseLib.CreatePgpSecretKeyRingBundle(inStream, password);

            //we just loop through the collection till we find a key suitable for signing.
            //in the case of RSA keys, for example, there is a distinction between keys
            //that can be used for signing and those that can be used for encryption.
            PgpSecretKey pgpSecKey = null;

            IEnumerator rIt = pgpSec.GetKeyRings().GetEnumerator();

            while (pgpSecKey == null && rIt.MoveNext())
            {
                IEnumerator kIt = ((PgpSecretKeyRing)rIt.Current).GetSecretKeys().GetEnumerator();

                while (pgpSecKey == null && kIt.MoveNext())
                {
                    PgpSecretKey key = (PgpSecretKey)kIt.Current;

                    // IsPrivateKeyEmpty rules out secret keys whose private part is absent, which
                    // cannot produce signatures even though they are flagged for signing.
                    if (key.IsSigningKey && !key.IsPrivateKeyEmpty)
                    {
                        pgpSecKey = key;
                    }
                }
            }

            if (pgpSecKey == null)
            {
                // Reached only when no usable signing key exists; a non-empty public bundle means
                // a public key was given where a private one was needed.
                PgpPublicKeyRingBundle pgpPubBundle = BaseLib.CreatePgpPublicKeyRingBundle(inStream);
                //is this a public key bundle

                if (pgpPubBundle.Count > 0)
                {
                    throw new WrongPrivateKeyException("A private key is expected for signing, but a public key was provided.");
                }

                throw new WrongPrivateKeyException("Can't find signing key in key ring.");
            }

            return pgpSecKey;
        }
    }
}
