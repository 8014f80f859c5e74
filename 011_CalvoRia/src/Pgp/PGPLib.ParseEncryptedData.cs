/*
 * Decrypts an OpenPGP encrypted-data list, either with a password or with a private key taken from
 * a key stream or a KeyStore. It then reads the first packet of the decrypted stream and passes it
 * to the compressed, signed or literal-data parsers. The single-stream variants write to an output
 * stream and return the signer ID. The "To" variants write into a folder and return the parser's
 * string array. The integrity check runs only after the inner parser has read the decrypted
 * content. The remaining methods choose public encryption keys from key bundles or a KeyStore and
 * append any known ADK keys after each chosen key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Crypto;

using CalvoRia.BC;
using CalvoRia.Pgp.Exceptions;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Implements some of the OpenPGP RFC operations as it is described <seealso href="http://tools.ietf.org/html/rfc4880"/>.
    /// <para>
    /// It was earlier named before but still exists for compatibility reason.
    /// This way to access the OpenPGP library will be no longer supported in the future one should use the <seealso cref="Encryptor"/> and <seealso cref="Decryptor"/> classes for better encapsulation of the lib functionality.
    /// </para>
    /// </summary>
    public partial class PGPLib
    {
        /// <summary>
        /// Password (PBE) decryption for a single output stream. It returns the signer ID reported
        /// by the inner parser, or an empty string when that parser is not reached. It throws
        /// WrongPasswordException when the password is rejected and FileIsEncryptedException when
        /// the list holds no password packet.
        /// </summary>
        private string ParsePBEEncryptedData(PgpEncryptedDataList enc, bool signatureVerify, SignatureCheck signatureCheck, string passwd, KeyStore keyStore, Stream publicKeyStream, Stream outputFileStream)
        {
            Debug("Found encrypted packet");
            //      Find and decrypt the packet
            Stream sensitive = null;
            // Stays null on the 2.x path, so that path skips the integrity check at the end of the
            // method.
            PgpPbeEncryptedData pbed = null;

            // Here the list object itself is the 2.x password packet and is decrypted directly.
            // passwd is dereferenced without a null check, so it must be non-null on this path.
            if (enc is Pgp2xPbeEncryptedData)
            {
                Debug("Found password encrypted packet");

                try
                {
                    // The library signals a bad password as PgpDataValidationException. It is
                    // rethrown as the library's own WrongPasswordException with the base cause
                    // kept.
                    sensitive = ((Pgp2xPbeEncryptedData)enc).GetDataStream(passwd.ToCharArray());
                }
                catch (PgpDataValidationException e)
                {
                    throw new WrongPasswordException("The provided password is incorrect.", e.GetBaseException());
                }

            }
            else
            {
                // Only password packets are considered here. Public-key packets in the same list
                // are skipped.
                foreach (object pbe in enc.GetEncryptedDataObjects())
                {
                    if (pbe is PgpPbeEncryptedData)
                    {
                        Debug("Found password encrypted packet");
                        pbed = (PgpPbeEncryptedData)pbe;

                        try
                        {
                            // A null password is turned into an empty char array, so a
                            // passwordless packet can still be opened and a null never reaches
                            // GetDataStream.
                            sensitive = pbed.GetDataStream((passwd == null) ? "".ToCharArray() : passwd.ToCharArray());
                            // The first password packet that opens ends the search. A wrong
                            // password on that first packet throws at once, and later password
                            // packets are never tried.
                            break;
                        }
                        catch (PgpDataValidationException e)
                        {
                            throw new WrongPasswordException("The provided password is incorrect.", e.GetBaseException());
                        }
                    }
                }
            }
            // sensitive is still null only when no password packet was found, meaning the data was
            // encrypted to a key. The caller is pointed to key-based decryption.
            if (sensitive == null)
            {
                Debug("No password encrypted packet found");
                throw new FileIsEncryptedException("The file is encrypted with an OpenPGP key. Use DecryptFile instead.");
            }

            string signerID = String.Empty;

            // The decrypted bytes are parsed packet by packet. The type of the first object
            // decides which parser consumes the rest of the message.
            PgpObjectFactory message = new PgpObjectFactory(sensitive);

            object pgpFactObject = message.NextPgpObject();

            if (pgpFactObject is PgpCompressedData)
            {
                // Compressed data is unpacked by ParseCompressedData, which receives the
                // verification flag and key sources so it can handle signed content inside.
                signerID = ParseCompressedData((PgpCompressedData)pgpFactObject, signatureVerify, signatureCheck, keyStore, publicKeyStream, outputFileStream);
            }
            else if (pgpFactObject is PgpOnePassSignatureList)//One-Pass signature packet found (see: http://tools.ietf.org/html/rfc4880#section-5.4)
            {
                // With verification off, null key store and public key stream are passed, so the
                // signed-data parser is given no keys. The factory is passed along so the parser
                // can read the literal data and signatures that follow.
                if (signatureVerify)
                    signerID = ParseSignedData((PgpOnePassSignatureList)pgpFactObject, message, keyStore, publicKeyStream, outputFileStream, signatureCheck);
                else
                    signerID = ParseSignedData((PgpOnePassSignatureList)pgpFactObject, message, null, null, outputFileStream, signatureCheck);
            }
            else if (pgpFactObject is PgpSignatureList)//Two-Pass signature packet(old style) found (see: http://tools.ietf.org/html/rfc4880#section-5.2)
            {
                // Old-style layout: the signature list comes before the data, so
                // ParseSignedDataVersion3 continues reading from the same factory.
                if (signatureVerify)
                    signerID = ParseSignedDataVersion3((PgpSignatureList)pgpFactObject, message, keyStore, publicKeyStream, outputFileStream, signatureCheck);
                else
                    signerID = ParseSignedDataVersion3((PgpSignatureList)pgpFactObject, message, null, null, outputFileStream, signatureCheck);
            }
            else if (pgpFactObject is PgpLiteralData)
            {
                signerID = ParseLiteralData((PgpLiteralData)pgpFactObject, outputFileStream);
            }
            else if (pgpFactObject == null)
            {
                // A null object means no OpenPGP packet could be read from the decrypted stream.
                throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
            }
            else
            {
                throw new NonPGPDataException("Unknown message format: " + pgpFactObject);
            }

            // The check runs after the parsers have read the content. An unprotected packet, or
            // the 2.x path, skips it.
            if (pbed != null)
            {
                if (pbed.IsIntegrityProtected())
                {
                    if (!pbed.Verify())
                    {
                        Debug("Integrity check failed!");
                        throw new IntegrityCheckException("The encrypted data is corrupted!");
                    }
                }
            }

            return signerID;
        }


        /// <summary>
        /// Folder variant of password decryption. It returns whatever string array the inner parser
        /// produces, or an empty array if none is reached. Each signed branch gets a new
        /// SignatureCheck that is not returned to the caller.
        /// </summary>
        private string[] ParsePBEEncryptedDataTo(PgpEncryptedDataList enc, bool signatureVerify, string passwd, KeyStore keyStore, Stream publicKeyStream, string outputFolderLocation)
        {
            //      Find and decrypt the packet
            Stream sensitive = null;
            // Set only by the loop over packets, so the 2.x path skips the integrity check at the
            // end.
            PgpPbeEncryptedData pbed = null;

            if (enc is Pgp2xPbeEncryptedData)
            {
                try
                {
                    Debug("Found password encrypted packet");
                    // passwd is dereferenced without a null check, so a null password throws here.
                    sensitive = ((Pgp2xPbeEncryptedData)enc).GetDataStream(passwd.ToCharArray());
                }
                catch (PgpDataValidationException e)
                {
                    throw new WrongPasswordException("The provided password is incorrect.", e.GetBaseException());
                }

            }
            else
            {
                foreach (object pbe in enc.GetEncryptedDataObjects())
                {
                    if (pbe is PgpPbeEncryptedData)
                    {
                        Debug("Found password encrypted packet");
                        pbed = (PgpPbeEncryptedData)pbe;

                        try
                        {
                            // Unlike the stream variant, a null password is not replaced by an
                            // empty array and throws a NullReferenceException.
                            sensitive = pbed.GetDataStream(passwd.ToCharArray());
                            // Only the first password packet is tried. A bad password throws
                            // instead of moving to another packet.
                            break;
                        }
                        catch (PgpDataValidationException e)
                        {
                            throw new WrongPasswordException("The provided password is incorrect.", e.GetBaseException());
                        }
                    }
                }
            }
            if (sensitive == null)
            {
                Debug("No password encrypted packet found");
                // Reached when the list contains only public-key packets.
                throw new FileIsEncryptedException("The file is encrypted with an OpenPGP key. Use DecryptTo instead.");
            }

            // Empty array is the default result, replaced by whichever branch below runs.
            string[] returnStrings = new string[0];

            PgpObjectFactory plainFact = new PgpObjectFactory(sensitive);

            object pgpFactObject = plainFact.NextPgpObject();

            if (pgpFactObject is PgpCompressedData)
            {
                returnStrings = ParseCompressedDataTo((PgpCompressedData)pgpFactObject, signatureVerify, keyStore, publicKeyStream, outputFolderLocation);
            }
            else if (pgpFactObject is PgpOnePassSignatureList)
            {
                if (signatureVerify)
                    returnStrings = ParseSignedDataTo((PgpOnePassSignatureList)pgpFactObject, plainFact, keyStore, publicKeyStream, outputFolderLocation, new SignatureCheck());
                else
                    returnStrings = ParseSignedDataTo((PgpOnePassSignatureList)pgpFactObject, plainFact, null, null, outputFolderLocation, new SignatureCheck());
            }
            else if (pgpFactObject is PgpSignatureList)
            {
                // For old-style signatures this variant passes the next packet object itself, read
                // from the factory, instead of the factory.
                if (signatureVerify)
                    returnStrings = ParseSignedDataVersion3To((PgpSignatureList)pgpFactObject, plainFact.NextPgpObject(), keyStore, publicKeyStream, outputFolderLocation, new SignatureCheck());
                else
                    returnStrings = ParseSignedDataVersion3To((PgpSignatureList)pgpFactObject, plainFact.NextPgpObject(), null, null, outputFolderLocation, new SignatureCheck());
            }
            else if (pgpFactObject is PgpLiteralData)
            {
                // The second argument is passed as null for a plain literal packet.
                returnStrings = ParseLiteralDataTo((PgpLiteralData)pgpFactObject, null, outputFolderLocation);
            }
            else
            {
                // A null first object also lands here, giving a message that ends with no type
                // name.
                throw new NonPGPDataException("Unknown message format: " + pgpFactObject);
            }

            // Integrity check after the content has been written. Unprotected packets pass without
            // one.
            if (pbed != null)
            {
                if (pbed.IsIntegrityProtected())
                {
                    if (!pbed.Verify())
                    {
                        Debug("Integrity check failed!");
                        throw new IntegrityCheckException("The encrypted data is corrupted!");
                    }
                }
            }
            return returnStrings;
        }

        /// <summary>
        /// Private-key decryption for a single output stream. It builds a secret-key bundle from
        /// privateKeyStream, or takes it from keyStore when no stream is given. It then finds the
        /// first public-key packet whose private key can be unlocked, decrypts with it and
        /// dispatches like the password variant. Failures are reported as the specific exceptions
        /// below.
        /// </summary>
        internal string ParseEncryptedData(PgpEncryptedDataList enc, bool signatureVerify, SignatureCheck signatureCheck, KeyStore keyStore, Stream privateKeyStream, string passwd, Stream publicKeyStream, Stream outputFileStream)
        {
            Debug("Found encrypted packet");

            // The key stream is made seekable. Only then can its position be reset, and the same
            // stream be re-read below as a public key bundle when it holds no secret keys.
            if (privateKeyStream != null)
            {
                Stream kIn = new MemoryStream();

                if (privateKeyStream.CanSeek)
                {
                    // A seekable stream is used as is. The MemoryStream created above is then
                    // unused, and the caller's stream is rewound to position 0.
                    kIn = privateKeyStream;
                }
                else
                {
                    // A non-seekable stream is copied in full into the memory buffer.
                    BaseLib.PipeAll(privateKeyStream, kIn);
                }
                kIn.Position = 0;

                privateKeyStream = kIn;
            }

            PgpSecretKeyRingBundle pgpSec = null;
            if (privateKeyStream != null)
            {
                // passwd is handed to the bundle creation as well as to every private-key
                // extraction below.
                pgpSec = BaseLib.CreatePgpSecretKeyRingBundle(privateKeyStream, passwd);
            }
            else
            {
                // With no key stream, keyStore must be non-null, because its secret collection is
                // read directly.
                pgpSec = keyStore.secCollection;
            }
              
            WrongPasswordException wronglyPasswordException = null;

            PgpPublicKeyEncryptedData pked = null;
            PgpPrivateKey privateKey = null;

            // One label per packet, prefilled so password packets show as "Password encrypted" in
            // error messages. For example, a list holding a password packet followed by a key
            // packet reports "Password encrypted,<key id hex>".
            string[] encryptOnKeys = new string[enc.Count];
            Fill(encryptOnKeys, "Password encrypted");
            // Every public-key packet is tried in order until one yields a private key. pked is
            // left pointing at the matching packet or, if none match, at the last public-key
            // packet seen.
            for (int i = 0; i < enc.Count; i++)
            {
                object pbe = enc[i];
                if (pbe is PgpPublicKeyEncryptedData)
                {
                    pked = (PgpPublicKeyEncryptedData) pbe;
                    string keyIdHex = KeyPairInformation.KeyIdToHex(pked.KeyId);

                    Debug("Public key encrypted data packet found");
                    // A hex ID of "0" is logged as a wildcard recipient.
                    Debug("Encrypted with key ID {0}", "0".Equals(keyIdHex) ? "wildcard" : keyIdHex);
                    encryptOnKeys[i] = KeyPairInformation.KeyIdToHex(pked.KeyId);

                    try
                    {
                        // If the key is not in the bundle, the KeyStore is notified through
                        // TriggetPrivateKeyNotFound. Its secret collection is then read again, so
                        // any key it holds after the notification is found on the second lookup.
                        privateKey = BaseLib.GetPrivateKey(pgpSec, pked.KeyId, passwd);
                        if (privateKey == null && keyStore != null)
                        {
                            keyStore.TriggetPrivateKeyNotFound(pked.KeyId);
                            pgpSec = keyStore.secCollection;
                            privateKey = BaseLib.GetPrivateKey(pgpSec, pked.KeyId, passwd);
                        }
                    }
                    catch (WrongPasswordException e)
                    {
                        // A wrong password for one packet's key is recorded and the loop goes on.
                        // If a later packet's key unlocks, this exception is discarded.
                        privateKey = null;
                        wronglyPasswordException = e;
                    }

                    if (privateKey != null)
                        break;
                }
            }

            // The password error wins over the key-not-found errors below, but only when no packet
            // could be decrypted.
            if (privateKey == null && wronglyPasswordException != null)
            {
                throw wronglyPasswordException;
            }

            // No public-key packet at all means the data is password encrypted.
            if (pked == null)
            {
                Debug("This file is encrypted with a password.");
                throw new FileIsPBEEncryptedException("This file is encrypted with a password. Use DecryptFilePBE instead.");
            }

            // No usable key was found. The message lists the packet key IDs and explains the most
            // likely cause.
            if (privateKey == null)
            {

                if (privateKeyStream != null)
                {
                    // An empty secret bundle built from the given stream prompts a second parse as
                    // public keys. This tells apart a public key given by mistake from data that
                    // is not a key at all.
                    if (pgpSec != null && pgpSec.Count == 0)
                    {
                        PgpPublicKeyRingBundle publicCol = BaseLib.CreatePgpPublicKeyRingBundle(privateKeyStream);
                        if (publicCol.Count > 0)
                        {
                            throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : " + String.Join(",", encryptOnKeys) + " failed, The provided key is a Public Key (You need a Private Key for decryption!)");
                        }
                        else
                        {
                            throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : " + String.Join(",", encryptOnKeys) + " failed, The provided key is not a valid OpenPGP private key.");
                        }
                    }
                    else
                    {
                        // Otherwise the supplied keys simply do not match. The ID of the first
                        // ring's secret key is shown for comparison.
                        string l = "";
                        foreach (PgpSecretKeyRing pgpPriv in pgpSec.GetKeyRings())
                        {
                            l = KeyPairInformation.KeyIdToHex(pgpPriv.GetSecretKey().KeyId);
                            break;
                        }
                        throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : " + String.Join(",", encryptOnKeys) + " failed, using incorrect private KEY-ID :" + l);
                    }

                }
                else
                    throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : " + String.Join(",", encryptOnKeys) + " failed, no matching key was found in the KeyStore.");
            }

            string signerID = String.Empty;

            // Only here is the content decrypted, using the packet and key paired by the loop.
            Stream clear = pked.GetDataStream(privateKey);
            {
                PgpObjectFactory plainFact = new PgpObjectFactory(clear);


                object pgpFactObject = plainFact.NextPgpObject();

                // Same dispatch on the first decrypted packet as in the password variant. The
                // caller's SignatureCheck is passed through to the signed-data parsers.
                if (pgpFactObject is PgpCompressedData)
                {
                    signerID = ParseCompressedData((PgpCompressedData)pgpFactObject, signatureVerify, signatureCheck, keyStore, publicKeyStream, outputFileStream);
                }
                else if (pgpFactObject is PgpOnePassSignatureList)
                {
                    Debug("Signature found.");
                    if (signatureVerify)
                        signerID = ParseSignedData((PgpOnePassSignatureList)pgpFactObject, plainFact, keyStore, publicKeyStream, outputFileStream, signatureCheck);
                    else
                        signerID = ParseSignedData((PgpOnePassSignatureList)pgpFactObject, plainFact, null, null, outputFileStream, signatureCheck);

                }
                else if (pgpFactObject is PgpSignatureList)
                {
                    Debug("Signature found (version 3, old style)");
                    if (signatureVerify)
                        signerID = ParseSignedDataVersion3((PgpSignatureList)pgpFactObject, plainFact, keyStore, publicKeyStream, outputFileStream, signatureCheck);
                    else
                        signerID = ParseSignedDataVersion3((PgpSignatureList)pgpFactObject, plainFact, null, null, outputFileStream, signatureCheck);


                }
                else if (pgpFactObject is PgpLiteralData)
                {
                    signerID = ParseLiteralData((PgpLiteralData)pgpFactObject, outputFileStream);
                }
                else
                {
                    throw new NonPGPDataException("Unknown message format: " + pgpFactObject);
                }

                // The integrity check runs after the parser has read all content. Unprotected
                // packets are accepted without one.
                if (pked != null)
                {
                    if (pked.IsIntegrityProtected())
                    {
                        if (!pked.Verify())
                        {
                            Debug("Integrity check failed!");
                            throw new IntegrityCheckException("The encrypted data is corrupted!");
                        }
                    }
                }

                return signerID;
            }
        }

        /// <summary>
        /// Folder variant of private-key decryption. Key lookup and failure reporting match
        /// ParseEncryptedData. Output goes to outputFolderLocation, and the inner parser's string
        /// array is returned.
        /// </summary>
        internal string[] ParseEncryptedDataTo(PgpEncryptedDataList enc, bool signatureVerify, KeyStore keyStore, Stream privateKeyStream, string passwd, Stream publicKeyStream, string outputFolderLocation)
        {
            if (privateKeyStream != null)
            {
                // The key stream is made seekable so it can be re-read as a public bundle when
                // diagnosing a failure.
                Stream kIn = new MemoryStream();

                if (privateKeyStream.CanSeek)
                {
                    kIn = privateKeyStream;
                }
                else
                {
                    BaseLib.PipeAll(privateKeyStream, kIn);
                }
                kIn.Position = 0;

                privateKeyStream = kIn;
            }

            PgpSecretKeyRingBundle pgpSec = null;
            if (privateKeyStream != null)
            {
                pgpSec = BaseLib.CreatePgpSecretKeyRingBundle(privateKeyStream, passwd);
            }
            else
            {
                // With no key stream, keyStore must be supplied.
                pgpSec = keyStore.secCollection;
            }

            WrongPasswordException wronglyPasswordException = null;


            PgpPublicKeyEncryptedData pked = null;
            PgpPrivateKey privateKey = null;

            string[] encryptOnKeys = new string[enc.Count];
            // Password packets keep this label. Key packets get their hex key ID in the loop.
            Fill(encryptOnKeys, "Password encrypted");
            for (int i = 0; i < enc.Count; i++)
            {

                object pbe = enc[i];
                if (pbe is PgpPublicKeyEncryptedData)
                {
                    pked = (PgpPublicKeyEncryptedData)pbe;

                    encryptOnKeys[i] = KeyPairInformation.KeyIdToHex(pked.KeyId);
                    Debug("Public key encrypted data packet found");
                    Debug("Encrypted with key ID {0}", "0".Equals(encryptOnKeys[i]) ? "wildcard" : encryptOnKeys[i]);

                    try
                    {
                        privateKey = BaseLib.GetPrivateKey(pgpSec, pked.KeyId, passwd);
                        if (privateKey == null && keyStore != null)
                        {
                            // Gives the KeyStore a chance to supply a missing key, then the
                            // refreshed collection is searched again.
                            keyStore.TriggetPrivateKeyNotFound(pked.KeyId);
                            pgpSec = keyStore.secCollection;
                            privateKey = BaseLib.GetPrivateKey(pgpSec, pked.KeyId, passwd);
                        }

                    }
                    catch (WrongPasswordException e)
                    {
                        privateKey = null;
                        // The error is kept and the next packet is tried. It is rethrown only if
                        // no packet can be decrypted.
                        wronglyPasswordException = e;
                    }
                    if (privateKey != null)
                        break;
                }
            }

            if (privateKey == null && wronglyPasswordException != null)
            {
                throw wronglyPasswordException;
            }

            if (pked == null)
            {
                Debug("This file is encrypted with a password.");
                throw new FileIsPBEEncryptedException("This file is encrypted with a password. Use DecryptFilePBE instead.");
            }

            if (privateKey == null)
            {
                if (privateKeyStream != null)
                {
                    // An empty secret bundle leads to a check of whether the stream holds public
                    // keys instead.
                    if (pgpSec != null && pgpSec.Count == 0)
                    {
                        PgpPublicKeyRingBundle publicCol = BaseLib.CreatePgpPublicKeyRingBundle(privateKeyStream);
                        if (publicCol.Count > 0)
                        {
                            throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : " + String.Join(",", encryptOnKeys) + " failed, The provided key is a Public Key (You need a Private Key for decryption!)");
                        }
                        else
                        {
                            throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : " + String.Join(",", encryptOnKeys) + " failed, The provided key is not a valid OpenPGP private key.");
                        }
                    }
                    else
                    {
                        string l = "";
                        foreach (PgpSecretKeyRing pgpPriv in pgpSec.GetKeyRings())
                        {
                            // Only the first ring's secret key ID is reported.
                            l = KeyPairInformation.KeyIdToHex(pgpPriv.GetSecretKey().KeyId);
                            break;
                        }
                        throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : " + String.Join(",", encryptOnKeys) + " failed, using incorrect private KEY-ID :" + l);
                    }

                }
                else
                    throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : " + String.Join(",", encryptOnKeys) + " failed, no matching key was found in the KeyStore.");
            }

            // Decrypts with the matched packet and private key.
            Stream clear = pked.GetDataStream(privateKey);
            {
                string[] returnStrings = new string[0];

                PgpObjectFactory plainFact = new PgpObjectFactory(clear);

                object pgpFactObject = plainFact.NextPgpObject();

                if (pgpFactObject is PgpCompressedData)
                {
                    returnStrings = ParseCompressedDataTo((PgpCompressedData)pgpFactObject, signatureVerify, keyStore, publicKeyStream, outputFolderLocation);
                }
                else if (pgpFactObject is PgpOnePassSignatureList)
                {
                    Debug("Signature found");
                    if (signatureVerify)
                        returnStrings = ParseSignedDataTo((PgpOnePassSignatureList)pgpFactObject, plainFact, keyStore, publicKeyStream, outputFolderLocation, new SignatureCheck());
                    else
                        returnStrings = ParseSignedDataTo((PgpOnePassSignatureList)pgpFactObject, plainFact, null, null, outputFolderLocation, new SignatureCheck());

                }
                else if (pgpFactObject is PgpSignatureList)
                {
                    Debug("Signature found (version 3, old style)");
                    if (signatureVerify)
                        returnStrings = ParseSignedDataVersion3To((PgpSignatureList)pgpFactObject, plainFact.NextPgpObject(), keyStore, publicKeyStream, outputFolderLocation, new SignatureCheck());
                    else
                        returnStrings = ParseSignedDataVersion3To((PgpSignatureList)pgpFactObject, plainFact.NextPgpObject(), null, null, outputFolderLocation, new SignatureCheck());

                }
                else if (pgpFactObject is PgpLiteralData)
                {
                    returnStrings = ParseLiteralDataTo((PgpLiteralData)pgpFactObject, null, outputFolderLocation);
                }
                else
                {
                    throw new NonPGPDataException("Unknown message format: " + pgpFactObject);
                }

                // MDC check after the content has been consumed. It throws IntegrityCheckException
                // on mismatch.
                if (pked != null)
                {
                    if (pked.IsIntegrityProtected())
                    {
                        if (!pked.Verify())
                        {
                            Debug("Integrity check failed!");
                            throw new IntegrityCheckException("The encrypted data is corrupted!");
                        }
                    }
                }
                return returnStrings;
            }
        }

        /// <summary>
        /// Returns a ring that contains at least one encryption-capable key, with no revocation or
        /// expiry check. The break only leaves the inner loop, so with several qualifying rings the
        /// last one in the bundle is returned. For example, rings A and B both qualify and B is
        /// returned.
        /// </summary>
        internal PgpPublicKeyRing ReadPublicKeyRingForEncryption(Stream inStream)
        {
            PgpPublicKeyRingBundle pgpPub = BaseLib.CreatePgpPublicKeyRingBundle(inStream);

            PgpPublicKeyRing pgpPubRet = null;
            foreach (PgpPublicKeyRing pgpRing in pgpPub.GetKeyRings())
            {
                foreach (PgpPublicKey k in pgpRing.GetPublicKeys())
                {
                    if (k.IsEncryptionKey)
                    {
                        pgpPubRet = pgpRing;
                        break;
                    }
                }
            }

            // No ring in the bundle has an encryption key.
            if (pgpPubRet == null)
            {
                throw new WrongPublicKeyException("Can't find encryption key ring.");
            }

            return pgpPubRet;
        }

        /// <summary>
        /// Parses the stream into a public bundle and applies the selection rules of the bundle
        /// overload.
        /// </summary>
        internal PgpPublicKey ReadPublicKeyForEncryption(Stream inStream)
        {
            PgpPublicKeyRingBundle pgpPub = BaseLib.CreatePgpPublicKeyRingBundle(inStream);

            return ReadPublicKeyForEncryption(pgpPub);
        }

        /// <summary>
        /// Chooses the strongest usable encryption key across all rings. Revoked keys are skipped
        /// unless useRevokedKeys is set, and expired keys unless useExpiredKeys is set. Among the
        /// keys left, the one with the highest BitStrength wins, and on a tie the first one found
        /// is kept.
        /// </summary>
        internal PgpPublicKey ReadPublicKeyForEncryption(PgpPublicKeyRingBundle PgpPub)
        {
            // Holds the reason the last key was rejected. It is thrown only when no usable key
            // remains.
            Exception readException = null;
            PgpPublicKey pgpPubKey = null;

            foreach (PgpPublicKeyRing pgpRing in PgpPub.GetKeyRings())
            {
                foreach (PgpPublicKey k in pgpRing.GetPublicKeys())
                {
                    // Revocation is tested first, so a key that is both revoked and expired is
                    // reported as revoked.
                    if (k.IsRevoked() && !useRevokedKeys)
                    {
                        Debug("The key {0} is revoked", KeyPairInformation.KeyIdToHex(k.KeyId));

                        readException = new KeyIsRevokedException("The key with Key Id:" + KeyPairInformation.KeyIdToHex(k.KeyId) + " [" + GetKeyUserId(k) + "] is revoked. See PGPLib.UseRevokedKeys for more information.");
                    }
                    else if (k.CreationTime.AddDays(KeyPairInformation.GetValidDays(k)) < System.DateTime.Now && !useExpiredKeys)
                    {
                        Debug("The key {0} is expired", KeyPairInformation.KeyIdToHex(k.KeyId));

                        readException = new KeyIsExpiredException("The key with Key Id:" + KeyPairInformation.KeyIdToHex(k.KeyId) + " [" + GetKeyUserId(k) + "] has expired. See PGPLib.UseExpiredKeys for more information.");
                    }
                    else if (k.IsEncryptionKey)
                    {
                        if (pgpPubKey == null || k.BitStrength > pgpPubKey.BitStrength)
                        {
                            pgpPubKey = k;
                        }
                    }
                }
            }



            // A rejection reason takes priority over the generic "no encryption key" error.
            if (pgpPubKey == null)
            {
                if (readException != null)
                    throw readException;

                throw new WrongPublicKeyException("Can't find encryption key in key ring.");
            }

            return pgpPubKey;
        }

        /// <summary>
        /// Collects encryption keys for several key IDs. The result lists each main key followed by
        /// its ADK keys, in the order of keyIds, for example key1, adk1a, key2.
        /// </summary>
        internal PgpPublicKey[] ReadPublicKeysForEncryption(KeyStore keyStore, long[] keyIds)
        {
            IList adkKeys = BaseLib.CreateArrayList();

            foreach (long keyId in keyIds)
            {
                PgpPublicKeyRing pgpRing = keyStore.FindPublicKeyRing(keyId);

                PgpPublicKey key = this.ReadPublicKeyForEncryption(pgpRing, keyId);

                // Empty by default, so no ADK keys are added while useAdkKeys is off.
                KeyPairInformation[] adkKeySet = new KeyPairInformation[0];
                if (useAdkKeys)
                    adkKeySet = keyStore.GetKnownAdkKeys(keyId);

                adkKeys.Add(key);
                for (int j = 0; j < adkKeySet.Length; j++)
                {
                    // Each ADK key is chosen from its own public ring and must pass the expiry and
                    // revocation checks before it is added.
                    PgpPublicKey adkPubKey = ReadPublicKeyForEncryption(adkKeySet[j].PublicRing);
                    CheckKeyIsExpired(adkPubKey);
                    CheckKeyIsRevoked(adkPubKey);
                    adkKeys.Add(adkPubKey);
                }
            }

            return BaseLib.ToArray<PgpPublicKey>(adkKeys);
        }

        /// <summary>
        /// Single-ID form. Index 0 holds the main key and indexes 1 to n hold the ADK keys, so two
        /// ADKs give an array of length 3.
        /// </summary>
        internal PgpPublicKey[] ReadPublicKeysForEncryption(KeyStore keyStore, long keyId)
        {
            PgpPublicKeyRing pgpRing = keyStore.FindPublicKeyRing(keyId);

            PgpPublicKey key = this.ReadPublicKeyForEncryption(pgpRing, keyId);

            KeyPairInformation[] adkKeySet = new KeyPairInformation[0];
            if (useAdkKeys)
                adkKeySet = keyStore.GetKnownAdkKeys(keyId);

            PgpPublicKey[] adkKeys = new PgpPublicKey[1 + adkKeySet.Length];
            adkKeys[0] = key;
            for (int i = 0; i < adkKeySet.Length; i++)
            {
                adkKeys[1 + i] = ReadPublicKeyForEncryption(adkKeySet[i].PublicRing);

                CheckKeyIsExpired(adkKeys[1 + i]);
                CheckKeyIsRevoked(adkKeys[1 + i]);
            }

            return adkKeys;
        }

        /// <summary>
        /// Collects keys by user ID, using the bundle-free ring selection for each ring found.
        /// </summary>
        internal PgpPublicKey[] ReadPublicKeysForEncryption(KeyStore keyStore, string[] userIds)
        {
            IList adkKeys = BaseLib.CreateArrayList();

            foreach (string userId in userIds)
            {
                PgpPublicKeyRing pgpRing = keyStore.FindPublicKeyRing(userId);

                PgpPublicKey key = this.ReadPublicKeyForEncryption(pgpRing);

                KeyPairInformation[] adkKeySet = new KeyPairInformation[0];
                if (useAdkKeys)
                    adkKeySet = keyStore.GetKnownAdkKeys(pgpRing.GetPublicKey().KeyId);

                adkKeys.Add(key);
                for (int j = 0; j < adkKeySet.Length; j++)
                {
                    PgpPublicKey adkPubKey = ReadPublicKeyForEncryption(adkKeySet[j].PublicRing);
                    CheckKeyIsExpired(adkPubKey);
                    CheckKeyIsRevoked(adkPubKey);
                    adkKeys.Add(adkPubKey);
                }

            }

            return BaseLib.ToArray<PgpPublicKey>(adkKeys);
        }


    }
}
