using Org.BouncyCastle.Utilities;

using System;
using System.IO;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Bcpg.OpenPgp;
using CalvoRia.Tar;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.Sig;
using System.Collections;
using CalvoRia.BC;
using CalvoRia.Pgp.Exceptions;
using Org.BouncyCastle.Math.EC;
using CalvoRia.Pgp.Logging;
using System.Collections.Generic;

namespace CalvoRia.Pgp
{
    public partial class PGPLib
    {

        internal PgpPublicKey[] ReadPublicKeysForEncryption(KeyStore keyStore, string userId)
        {
            PgpPublicKeyRing userRing = keyStore.FindPublicKeyRing(userId);

            // The recipient's own encryption key always comes first in the returned array;
            // additional decryption keys follow in the order the key store returns them.
            PgpPublicKey key = ReadPublicKeyForEncryption(userRing);

            KeyPairInformation[] knownAdkKeys = new KeyPairInformation[0];

            if (useAdkKeys)
            {
                // Additional decryption keys are looked up by the master key id of the recipient
                // ring, not by the id of the chosen encryption subkey.
                knownAdkKeys = keyStore.GetKnownAdkKeys(userRing.GetPublicKey().KeyId);            
            }


            // With useAdkKeys off the array has exactly one element.
            PgpPublicKey[] keys = new PgpPublicKey[1 + knownAdkKeys.Length];
            keys[0] = key;

            for (int i = 0; i < knownAdkKeys.Length; i++)
            {
                keys[i + 1] = ReadPublicKeyForEncryption(knownAdkKeys[i].PublicRing);
                // The recipient's own key was already screened inside ReadPublicKeyForEncryption,
                // but these extra keys are checked again here so an expired or revoked one stops
                // the whole operation with an exception.
                CheckKeyIsExpired(keys[i + 1]);
                CheckKeyIsRevoked(keys[i + 1]);
            }


            return keys;
        }

        /// <summary>
        /// Prefers the encryption key whose id equals keyId; if none matches, falls back to the
        /// strongest encryption key in the ring. Expiry and revocation are checked only on the key
        /// finally chosen, so a stronger but expired key can make the call throw even when a valid
        /// weaker key exists.
        /// </summary>
        internal PgpPublicKey ReadPublicKeyForEncryption(PgpPublicKeyRing kRing, long keyId)
        {//read master key for encryption operation

            PgpPublicKey encKey = null;

            //
            // we just loop through the collection till we find a key suitable for encryption, in the real
            // world you would probably want to be a bit smarter about this.
            //
            foreach (PgpPublicKey k in kRing.GetPublicKeys())
            {
                if (k.IsEncryptionKey)
                {

                    // An exact id match ends the search at once, even if a later key has more
                    // bits.
                    if (k.KeyId == keyId)
                    {
                        encKey = k;
                        break;
                    }

                    // Strict greater-than keeps the first key on equal strength, so ring order
                    // breaks ties.
                    if (encKey == null || k.BitStrength > encKey.BitStrength)
                    {
                        encKey = k;
                    }
                }
            }

            if (encKey == null)
            {
                throw new WrongPublicKeyException("Can't find encryption key in key ring.");
            }

            CheckKeyIsExpired(encKey);
            CheckKeyIsRevoked(encKey);

            return encKey;
        }

        /// <summary>
        /// Returns the first user id of the key, or an empty string when the key carries none; used
        /// only to make error messages readable.
        /// </summary>
        internal string GetKeyUserId(PgpPublicKey k)
        {
            IEnumerator e = k.GetUserIds().GetEnumerator();
            if (e.MoveNext())
            {
                return (string)e.Current;
            }
            return string.Empty;
        }

        /// <summary>
        /// Picks the strongest encryption-capable key in the ring. Revoked or expired keys are
        /// logged and remembered but, unless allowed, are left out of the strength comparison.
        /// </summary>
        internal PgpPublicKey ReadPublicKeyForEncryption(PgpPublicKeyRing kRing)
        {//read master key for encryption operation

            // Holds only the last invalid key seen; it is thrown only when no usable encryption key
            // was found.
            Exception foundInvalidKey = null;

            PgpPublicKey encKey = null;

            //
            // we just loop through the collection till we find a key suitable for encryption, in the real
            // world you would probably want to be a bit smarter about this.
            //
            foreach (PgpPublicKey k in kRing.GetPublicKeys())
            {
                if (k.IsEncryptionKey)
                {


                    // Revocation is tested first; an expired and revoked key reports only the
                    // revocation.
                    if (k.IsRevoked() && !useRevokedKeys)
                    {
                        Debug("The key {0} is revoked", KeyPairInformation.KeyIdToHex(k.KeyId));
                        foundInvalidKey = new KeyIsRevokedException("The key with Key Id:" + KeyPairInformation.KeyIdToHex(k.KeyId) + " [" + GetKeyUserId(k) + "] is revoked. See PGPLib.UseRevokedKeys for more information.");
                        continue;
                    }
                    else
                    {
                        // Creation time plus valid days gives the expiry moment; for example a key
                        // created on day 0 with 365 valid days is expired from day 365 on. The
                        // comparison uses local time. A key without expiry (0 seconds) never expires.
                        if (KeyPairInformation.GetValidSeconds(k) > 0 && (k.CreationTime.AddDays(KeyPairInformation.GetValidDays(k))) < DateTime.Now && !useExpiredKeys)
                        {
                            Debug("The key {0} is expired", KeyPairInformation.KeyIdToHex(k.KeyId));
                            foundInvalidKey = new KeyIsExpiredException("The key with Key Id:" + KeyPairInformation.KeyIdToHex(k.KeyId) + " [" + GetKeyUserId(k) + "] has expired. See PGPLib.UseExpiredKeys for more information.");
                            continue;
                        }
                    }

                    if (encKey == null || k.BitStrength > encKey.BitStrength)
                    {
                        encKey = k;
                    }
                }
            }

            // The branch below is entered when the ring holds no usable encryption key; if an
            // invalid one was seen its exception is raised, otherwise the generic one.
            if (encKey == null)
            {
                if (foundInvalidKey != null)
                {
                    throw foundInvalidKey;
                }
                else
                {
                    throw new WrongPublicKeyException("Can't find encryption key in key ring.");
                }
            }

            return encKey;
        }


        internal static PgpPublicKey ReadPublicVerificationKey(KeyStore keyStore, long keyId)
        {
            return ReadPublicVerificationKey(keyStore.pubCollection, keyId);
        }


        /// <summary>
        /// Reads a bundle from the stream and returns the verification key whose id is keyId, or
        /// null when no usable key matches. An X509-backed bundle short-cuts to the master key of
        /// its first ring regardless of keyId.
        /// </summary>
        internal static PgpPublicKey ReadPublicVerificationKey(Stream inStream, long keyId)
        {

            PgpPublicKeyRingBundle pgpPub = null;
            try
            {
                pgpPub = BaseLib.CreatePgpPublicKeyRingBundle(inStream);
                if (pgpPub is PgpPublicKeyRingBundleX509)
                {
                    IEnumerator rEnum = pgpPub.GetKeyRings().GetEnumerator();
                    if (rEnum.MoveNext())
                    {
                        PgpPublicKeyRing kRing = (PgpPublicKeyRing)rEnum.Current;        
                        return kRing.GetPublicKey();
                    }
                }

                // Checked after the X509 branch so that an X509 source with no rings is reported
                // as missing a key rather than yielding null.
                if (pgpPub.Count == 0) // this case handles X509 certificates, if there are no present, then the data was not loaded properly
                {
                    throw new WrongPublicKeyException("Cannot find a public key in the supplied source");
                }
                return ReadPublicVerificationKey(pgpPub, keyId);
            }
            catch (IOException iox)
            {
                // The parser's "unknown object in stream" message is the only signal that the
                // input is not a key ring; matching it by text means other I/O errors pass through
                // unchanged.
                if (iox.Message.IndexOf("unknown object in stream", StringComparison.OrdinalIgnoreCase) > -1) // the file is not a valid public key ring
                {
                    throw new WrongPublicKeyException("Cannot find a public key in the supplied source");
                }
                else
                {
                    // Rethrowing with "throw iox" resets the stack trace to this point.
                    throw iox; //normal IOX event - eg a decryption problem                
                }
            }

        }


        /// <summary>
        /// Walks every ring and key until the first key that is both usable for verification and
        /// has the exact id; returns null when none matches.
        /// </summary>
        private static PgpPublicKey ReadPublicVerificationKey(PgpPublicKeyRingBundle pgpPub, long keyId)
        {

            PgpPublicKey verificationKey = null;

            IEnumerator rEnum = pgpPub.GetKeyRings().GetEnumerator();


            while (verificationKey == null && rEnum.MoveNext())
            {
                PgpPublicKeyRing kRing = (PgpPublicKeyRing)rEnum.Current;

                IEnumerator kEnum = kRing.GetPublicKeys().GetEnumerator();
                while (verificationKey == null && kEnum.MoveNext())
                {
                    PgpPublicKey k = (PgpPublicKey)kEnum.Current;
                    if (IsForVerification(k))
                    {
                        if (keyId == k.KeyId)
                        {
                            verificationKey = k;
                        }

                    }
                }
            }
            return verificationKey;
        }

        /// <summary>
        /// Encryption-only algorithms are rejected outright; every other algorithm still needs
        /// signing permission in its key flags.
        /// </summary>
        internal static bool IsForVerification(PgpPublicKey key)
        {


            if (key.Algorithm == PublicKeyAlgorithmTag.ECDH
                || key.Algorithm == PublicKeyAlgorithmTag.ElGamalEncrypt
                || key.Algorithm == PublicKeyAlgorithmTag.ElGamalGeneral
                || key.Algorithm == PublicKeyAlgorithmTag.DiffieHellman
                || key.Algorithm == PublicKeyAlgorithmTag.RsaEncrypt)
            {
                return false;
            }

            return HasKeyFlags(key, KeyFlags.SignData);
        }



        /// <summary>
        /// A key passes only when every relevant signature allows the usage: certification
        /// signatures for a master key, subkey binding signatures for a subkey. A key with no such
        /// signatures, or whose signatures carry no key-flags subpacket, passes.
        /// </summary>
        private static bool HasKeyFlags(PgpPublicKey encKey, int keyUsage)
        {
            if (encKey.IsMasterKey)
            {
                for (int i = 0; i != MASTER_KEY_CERTIFICATION_TYPES.Length; i++)
                {
                    foreach (PgpSignature eSig in encKey.GetSignaturesOfType(MASTER_KEY_CERTIFICATION_TYPES[i]))
                    {
                        if (!IsMatchingUsage(eSig, keyUsage))
                        {
                            return false;
                        }
                    }
                }
            }
            else
            {
                foreach (PgpSignature eSig in encKey.GetSignaturesOfType(PgpSignature.SubkeyBinding))
                {
                    if (!IsMatchingUsage(eSig, keyUsage))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private static bool IsMatchingUsage(PgpSignature sig, int keyUsage)
        {
            // The test admits signatures with only unhashed subpackets, but only the hashed vector
            // is read below; if that is null, GetHashedSubPackets returns null and v.HasSubpacket
            // throws.
            if (sig.GetHashedSubPackets() != null || sig.GetUnhashedSubPackets() != null)
            {
                PgpSignatureSubpacketVector v = sig.GetHashedSubPackets();
                // A missing key-flags subpacket counts as a match; only flags present with none of
                // the requested bits reject the signature.
                if (v.HasSubpacket(SignatureSubpacketTag.KeyFlags)
                    && (v.GetKeyFlags() & keyUsage) == 0)
                {
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Returns the first secret key in the bundle that can sign and still holds private
        /// material; stub keys with an empty private part are skipped.
        /// </summary>
        internal static PgpSecretKey ReadSigningSecretKey(
            Stream secretKeyIn, string password)
        {
            PgpSecretKeyRingBundle pgpSec = BaseLib.CreatePgpSecretKeyRingBundle(secretKeyIn, password);

            PgpSecretKey foundKey = null;

            //
            // we just loop through the collection till we find a key suitable for encryption, in the real
            // world you would probably want to be a bit smarter about this.
            //

            //
            // iterate through the key rings.
            //
            IEnumerator rIt = pgpSec.GetKeyRings().GetEnumerator();

            while (foundKey == null && rIt.MoveNext())
            {
                PgpSecretKeyRing kRing = (PgpSecretKeyRing)rIt.Current;

                IEnumerator kIt = kRing.GetSecretKeys().GetEnumerator();
                while (foundKey == null && kIt.MoveNext())
                {
                    PgpSecretKey k = (PgpSecretKey)kIt.Current;

                    if (k.IsSigningKey && !k.IsPrivateKeyEmpty)
                    {
                        foundKey = k;
                    }
                }
            }

            if (foundKey == null)
            {
                // The stream has already been consumed by the secret bundle read, so this second
                // parse runs on whatever is left in it; for a non-seekable stream it will usually
                // see no data.
                PgpPublicKeyRingBundle pgpPub = BaseLib.CreatePgpPublicKeyRingBundle(secretKeyIn);
                if (pgpPub.Count > 0)
                {
                    throw new WrongPrivateKeyException("A private key is expected for signing, but a public key was provided.");
                }
                else
                {
                    throw new WrongPrivateKeyException("Can't find signing key in key ring.");
                }
            }

            return foundKey;
        }


        private void WriteFileToLiteralData(
            Stream outputStream,
            char fileMode,
            Stream fileInputStream,
            string fileName,
            long fileLength,
            DateTime lastModified)
        {

            PgpLiteralDataGenerator pgpLiteralDataGenerator = new PgpLiteralDataGenerator();

            using (Stream pOut = pgpLiteralDataGenerator.Open(
                outputStream,                      //output stream
                fileMode,                              //file mode
                fileName,                              //file's name
                fileLength,
                lastModified            //file's last modified date
                ))
            {
                BaseLib.PipeAll(fileInputStream, pOut);
            }
        }

        /// <summary>
        /// Writes literal data with partial-length packets, so the total length need not be known
        /// in advance; input is copied in 1 MiB chunks.
        /// </summary>
        private void WriteFileToLiteralDataUnlimited(
           Stream outputStream,
           char fileMode,
           Stream fileInputStream,
           string fileName,
          DateTime lastModified)
        {


            PgpLiteralDataGenerator pgpLiteralDataGenerator = new PgpLiteralDataGenerator();


            using (Stream pOut = pgpLiteralDataGenerator.Open(
                outputStream,                      //output stream
                fileMode,                              //file mode
                fileName,                              //file's name                        
                lastModified,            //file's last modified date
                new byte[BaseLib.DEFAULT_BUFFER_SIZE]
                ))
            {
                byte[] bytes = new byte[BaseLib.DEFAULT_BUFFER_SIZE];
                int len;
                while ((len = fileInputStream.Read(bytes, 0, bytes.Length)) > 0)
                {
                    pOut.Write(bytes, 0, len);
                }

                // The generator is closed before the using block disposes pOut, which ends the
                // packet stream; the null test is always true here.
                if (pgpLiteralDataGenerator != null)
                {
                    pgpLiteralDataGenerator.Close();
                }

            }
        }


        private Stream createPublicRingStream(KeyStore keyStore, string userId)
        {

            byte[] keysByteArray = keyStore.GetPublicKeysWithUserId(userId);
            MemoryStream mis = new MemoryStream(keysByteArray);

            return mis;
        }
        private Stream createPublicRingStream(KeyStore keyStore, long keyId)
        {

            byte[] keysByteArray = keyStore.GetPublicKeyWithKeyId(keyId);
            MemoryStream mis = new MemoryStream(keysByteArray);

            return mis;
        }

        internal Stream createPrivateRingStream(KeyStore keyStore, string userId)
        {
            byte[] keysByteArray = keyStore.GetSecretKeysWithUserId(userId);
            return new MemoryStream(keysByteArray);
        }

        internal Stream createPrivateRingStream(KeyStore keyStore, long keyId)
        {
            byte[] keysByteArray = keyStore.GetSecretKeyWithKeyId(keyId);
            return new MemoryStream(keysByteArray);
        }


        /// <summary>
        /// Copies the whole memory stream from offset 0 into the file in 64 KiB chunks and disposes
        /// the file stream. GetBuffer returns the underlying array, which is why only Length bytes
        /// are written. For example 150000 bytes go out as 65536, 65536 and 18928.
        /// </summary>
        private void MemoryStreamToFile(Stream file, MemoryStream memory)
        {
            using (Stream output = file)
            {
                byte[] arr = memory.GetBuffer();

                long len = memory.Length;
                int offset = 0;

                byte[] buff = new byte[65536];

                while (len > 0)
                {
                    int crTransferSize;
                    if (len > 65536)
                        crTransferSize = 65536;
                    else
                        crTransferSize = (int)len;

                    Array.Copy(arr, offset, buff, 0, crTransferSize);

                    output.Write(buff, 0, crTransferSize);

                    len -= crTransferSize;
                    offset += crTransferSize;

                }
                output.Flush();
            }
        }

        /// <summary>
        /// Returns the configured cipher when preferences are overridden. Otherwise takes the
        /// configured cipher if the first signature with a preference list names it, else the last
        /// known algorithm in that list. With no usable list it falls back to IDEA for version 3
        /// keys, AES-256 for ECDH keys, or the configured cipher.
        /// </summary>
        internal SymmetricKeyAlgorithmTag PreferredCypher(PgpPublicKey encKey)
        {
            SymmetricKeyAlgorithmTag configuredCypher = BaseLib.ParseSymmetricAlgorithm(Cypher.ToString());

            if (overrideKeyAlgorithmPreferences)
            {
                return configuredCypher;
            }

            SymmetricKeyAlgorithmTag sym = SymmetricKeyAlgorithmTag.Null;

            foreach (PgpSignature sig in encKey.GetSignatures()) //find the public key's prefered {hash, compression, cypher} values
            {
                if (sig.GetHashedSubPackets() != null && sig.GetHashedSubPackets().GetPreferredSymmetricAlgorithms() != null)
                {
                    foreach (int k in sig.GetHashedSubPackets().GetPreferredSymmetricAlgorithms())
                    {
                        // Unknown algorithm numbers are skipped, but the equality test below still
                        // runs with the last known value.
                        if (Enum.IsDefined(typeof(SymmetricKeyAlgorithmTag), k))
                        {
                            sym = (SymmetricKeyAlgorithmTag)k;
                        }
                        if (configuredCypher.Equals(sym))//if the key preferes our requested algorithm, we will use it or else - the default
                        {
                            break;
                        }
                    }
                }
                // Only the first signature with a usable preference list is consulted.
                if (sym != SymmetricKeyAlgorithmTag.Null)
                {
                    break;
                }
            }

            if (sym == SymmetricKeyAlgorithmTag.Null)
            {// Algorithm.IDEA;
                if (encKey.Version == LEGACY_RSA_KEY)
                {
                    sym = SymmetricKeyAlgorithmTag.Idea;
                }
                else if (encKey.Algorithm == PublicKeyAlgorithmTag.ECDH)
                {
                    sym = SymmetricKeyAlgorithmTag.Aes256;
                }
                else
                {
                    sym = configuredCypher;
                }

            }

            return sym;
        }


        /// <summary>
        /// Same selection as PreferredCypher for hash algorithms; with no usable preference list,
        /// ECDSA keys get SHA-512 and others the configured hash.
        /// </summary>
        private HashAlgorithmTag PreferredHash(PgpPublicKey encKey)
        {

            HashAlgorithmTag res = BaseLib.ParseHashAlgorithm(Hash.ToString());

            if (overrideKeyAlgorithmPreferences)
            {
                return res;
            }

            int bestRes = -1;

            foreach (PgpSignature sig in encKey.GetSignatures()) //find the public key's prefered {hash, compression, cypher} values
            {
                if (sig.GetHashedSubPackets() != null && sig.GetHashedSubPackets().GetPreferredHashAlgorithms() != null)
                {
                    foreach (int k in sig.GetHashedSubPackets().GetPreferredHashAlgorithms())
                    {
                        if (Enum.IsDefined(typeof(HashAlgorithmTag), k))
                        {
                            bestRes = k;
                        }
                        // While bestRes is still -1 the cast gives a value that matches no defined
                        // hash, so the loop continues.
                        if (res == (HashAlgorithmTag)bestRes)
                        {
                            break;
                        }
                    }
                }
                if (bestRes != -1)
                {
                    break;
                }
            }

            if (bestRes == -1)
            {
                if (encKey.Algorithm == PublicKeyAlgorithmTag.ECDsa)
                {
                    return HashAlgorithmTag.Sha512;
                }
                else
                {
                    return res;
                }

            }

            return (HashAlgorithmTag)bestRes;

        }


        /// <summary>
        /// Same selection as PreferredCypher for compression; with no usable preference list the
        /// configured compression is returned.
        /// </summary>
        internal CompressionAlgorithmTag PreferredCompression(PgpPublicKey encKey)
        {

            CompressionAlgorithmTag res = BaseLib.ParseCompressionAlgorithm(Compression.ToString());

            if (overrideKeyAlgorithmPreferences)
            {
                return res;
            }

            int bestRes = -1;

            if (encKey.GetSignatures() != null)
            {
                foreach (PgpSignature sig in encKey.GetSignatures()) //find the public key's prefered {hash, compression, cypher} values
                {
                    if (sig.GetHashedSubPackets() != null && sig.GetHashedSubPackets().GetPreferredCompressionAlgorithms() != null)
                    {
                        foreach (int k in sig.GetHashedSubPackets().GetPreferredCompressionAlgorithms())
                        {
                            if (Enum.IsDefined(typeof(CompressionAlgorithmTag), k))
                            {
                                bestRes = k;
                            }
                            if (res == (CompressionAlgorithmTag)bestRes)
                            {
                                break;
                            }
                        }
                    }
                    if (bestRes != -1)
                    {
                        break;
                    }
                }
            }

            if (bestRes == -1)
            {
                return res;
            }
            return (CompressionAlgorithmTag)bestRes;

        }

        /// <summary>
        /// Writes an OpenPGP marker packet whose body is the three bytes shown.
        /// </summary>
        internal void writeMarker(BcpgOutputStream bcOut) {
            byte[] header = new byte[] { 0x50, 0x47, 0x50 };
            bcOut.WritePacket(new MarkerPacket(new BcpgInputStream(new MemoryStream(header))));
        }


        #region guards

        /// <summary>
        /// Throws when the key has an expiry and it has passed, unless expired keys are allowed. A
        /// validity of zero or less means no expiry and always passes; a null key also passes.
        /// </summary>
        private void CheckKeyIsExpired(PgpPublicKey key)
        {
            if (key == null) return;

            if (useExpiredKeys) return;

            if (key.GetValidSeconds() <= 0) return;

            if ((key.CreationTime.AddDays(KeyPairInformation.GetValidDays(key))) < DateTime.Now)
            {
                string userId = string.Empty;

                foreach (string uid in key.GetUserIds())
                {
                    userId = uid;
                    break;
                }
                Debug("The key {0} is expired", key.KeyId);
                throw new KeyIsExpiredException("The key with Key Id:" + KeyPairInformation.KeyIdToHex(key.KeyId) + " [" + userId + "] has expired. See PGPLib.UseExpiredKeys for more information.");
            }
        }

        /// <summary>
        /// Throws for a revoked key unless revoked keys are allowed; a null key passes.
        /// </summary>
        private void CheckKeyIsRevoked(PgpPublicKey key)
        {
            if (key == null) return;

            if (useRevokedKeys) return;

            if (key.IsRevoked())
            {
                string userId = "";
                foreach (string uid in key.GetUserIds())
                {
                    userId = uid;
                    break;
                }

                Debug("The key {0} is revoked", key.KeyId);
                throw new KeyIsRevokedException("The key with Key Id:" + KeyPairInformation.KeyIdToHex(key.KeyId) + " [" + userId + "] is revoked. See PGPLib.UseRevokedKeys for more information.");
            }
        }

        #endregion


        #region Private methods


        /// <summary>
        /// Maps the configured content type to the literal-data format letter; unknown values are
        /// treated as binary.
        /// </summary>
        internal char GetContentType()
        {
            switch (dataType)
            {
                case ContentDataType.Binary: return 'b';
                case ContentDataType.Text: return 't';
                case ContentDataType.Utf8: return 'u';
                default: return 'b';
            }
        }


        #region Utility

        private void Fill(string[] arr, string value)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                arr[i] = value;
            }
        }

        #endregion

        #region PGPLib Logging


        private void Tar_Log_Event(Object sender, TarEventArgs e)
        {
            Debug(e.Message);
        }

        /// <summary>
        /// Log messages are built only when a handler is attached to LogMessageEvent.
        /// </summary>
        internal void Debug(string message)
        {
            if (LogMessageEvent != null)
            {
                LogEventArgs args = new LogEventArgs(message);
                LogMessageEvent(this, args);
            }
        }

        internal void Debug(string message, string param)
        {
            if (LogMessageEvent != null)
            {
                LogEventArgs args = new LogEventArgs(string.Format(message, param));
                LogMessageEvent(this, args);

            }
        }

        /// <summary>
        /// The long argument is a key id and is shown in hex.
        /// </summary>
        internal void Debug(string message, long param)
        {
            if (LogMessageEvent != null)
            {
                LogEventArgs args = new LogEventArgs(string.Format(message, KeyPairInformation.KeyIdToHex(param)));
                LogMessageEvent(this, args);

            }
        }

        #endregion

        #region Parameter validations

        /// <summary>
        /// Checks whether there is supplied parameter or not, if not throws an exception
        /// </summary>
        /// <exception cref="System.ArgumentNullException">if the text is null</exception> 
        /// <param name="parameter">a parameter that needs validation</param>
        /// <param name="parameterName">the name of the parameter</param> 
        protected void CheckEmptyParam(object parameter, string parameterName)
        {
            if (parameter == null)
            {
                Debug("Parameter {0} is empty", parameterName);
                throw new ArgumentNullException(parameterName);
            }
        }

        #endregion


        /// <summary>
        /// Peeks one byte to tell whether the stream is at its end. If a byte remains the position
        /// is restored; if the stream is exhausted it is rewound to 0 so it can be read again.
        /// Non-seekable streams are left untouched.
        /// </summary>
        internal void RewindMemoryStream(Stream dataStream)
        {
            if (dataStream.CanSeek)
            {
                long p = dataStream.Position;
                int first = dataStream.ReadByte();
                if (first != -1)
                {
                    dataStream.Position = p;
                }
                else
                {
                    dataStream.Position = 0;
                }
            }
        }

        #endregion



        #region PGPLib Base methods


        #region Key Management methods


        /// <summary>
		/// Add the specified public keys to the master key (primary keys ring collection).
		/// </summary>
		/// <param name="publicKeyFile">The file containing the keys to import</param>       
		public KeyPairInformation AddMasterKey(FileInfo publicKeyFile)
        {
            CheckEmptyParam(publicKeyFile, "publicKeyFile");

            using (Stream file = publicKeyFile.OpenRead())
            {
                return AddMasterKey(file);
            }
        }


        #endregion



        /// <summary>
        /// Signs a string.
        /// </summary>
        /// <param name="stringToSign">The string to be signed</param>
        /// <param name="privateKeyFile">file with private key to use when signing</param>
        /// <param name="privateKeyPassword">private key password</param>
        /// <param name="hashingAlgorithm">hash algorithm to use</param>
        /// <returns>Clear signed string</returns>
        /// <exception cref="System.ArgumentNullException">if something is null</exception> 
        /// <exception cref="System.IO.IOException">
        /// if there is an Input/Output problem. 
        /// Raise Exception</exception>   
        public string ClearSignString(string stringToSign, FileInfo privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {
            CheckEmptyParam(stringToSign, "stringToSign");
            CheckEmptyParam(privateKeyFile, "privateKeyFile");

            return ClearSignString(stringToSign, privateKeyFile.FullName, privateKeyPassword, hashingAlgorithm);

        }

        /// <summary>
        /// Creates a clear-signed file. Note that this method expects text file as an input. Use Sign methods to sign binary file
        /// </summary>
        /// <param name="inputFile">File to sign</param>
        /// <param name="privateKeyFile">Private key ring</param>
        /// <param name="privateKeyPassword">Your private key password (optional - if no private key password use empty string) </param>
        /// <param name="hashingAlgorithm" >The hashing algorithm (SHA1,</param>
        /// <param name="outputFile">Where to write the clear text signed output file</param>
        /// <exception cref="System.ArgumentNullException">if something is null</exception> 
        /// <exception cref="System.IO.IOException">if there is an Input/Output problem. 
        /// If the message is encrypted or not public keys for the message verification file 
        /// were supplied. Raise Exception</exception>
        /// <exception cref="Org.BouncyCastle.Cms.InvalidKeyOrPasswordException">if an error occure when reading secret key from your private key ring 
        /// or reading Public Key from supplied key string. Raise Exception</exception>
        /// <remarks>Note that this method expects text file as an input. Use Sign methods to sign binary file</remarks>
        public void ClearSignFile(FileInfo inputFile, FileInfo privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm, FileInfo outputFile)
        {
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(inputFile, "inputFile");
            CheckEmptyParam(outputFile, "outputFile");

            ClearSignFile(inputFile.FullName, privateKeyFile.FullName, privateKeyPassword, hashingAlgorithm.ToString(), outputFile.FullName);
        }

        /// <summary>
        /// Creates a clear-signed file
        /// </summary>
        /// <param name="inputFile">File to sign</param>
        /// <param name="privateKeyFile">Private key ring</param>
        /// <param name="privateKeyPassword">Your private key password (optional - if no private key password use empty string) </param>
        /// <param name="hashingAlgorithm">The hashing algorithm (SHA1,</param>
        /// <param name="outputFile">Where to write the clear text signed output file</param>
        public void ClearSignFile(String inputFile, String privateKeyFile, String privateKeyPassword, HashAlgorithm hashingAlgorithm, String outputFile)
        {
            ClearSignFile(inputFile, privateKeyFile, privateKeyPassword, hashingAlgorithm.ToString(), outputFile);
        }

        /// <summary>
        /// Creates a clear-signed file
        /// </summary>
        /// <param name="inputFileName">File to sign</param>
        /// <param name="privateKeyFile">Private key ring</param>
        /// <param name="privateKeyPassword">Your private key password (optional - if no private key password use empty string) </param>
        /// <param name="hashingAlgorithm">The hashing algorithm (SHA1,</param>
        /// <param name="outputFileName">Where to write the clear text signed output file</param>
        /// <exception cref="System.ArgumentNullException">if something is null</exception> 
        /// <exception cref="System.IO.IOException">if there is an Input/Output problem. If the message is encrypted or
        /// not public keys for the message verification file were supplied. Raise Exception</exception>
        /// <exception cref="Org.BouncyCastle.Cms.InvalidKeyOrPasswordException">if an error occures when reading secret key from your
        /// private key ring or reading Public Key from supplied key string. Raise Exception</exception>
        /// <remarks>Note that this method expects text file as an input. Use Sign methods to sign binary file</remarks>
        public void ClearSignFile(
            String inputFileName,
            String privateKeyFile,
            String privateKeyPassword,
            String hashingAlgorithm,
            String outputFileName)
        {
            CheckEmptyParam(inputFileName, "inputFileName");
            CheckEmptyParam(hashingAlgorithm, "hashingAlgorithm");
            CheckEmptyParam(outputFileName, "outputFileName");

            Debug("Clear text signing file {0}", inputFileName);
            Debug("Output file is {0}", outputFileName);

            HashAlgorithm selectedHash;
            // An unknown or misspelt hash name silently falls back to the configured default
            // instead of failing.
            if (!Enum.TryParse(hashingAlgorithm, true, out selectedHash))
            {
                selectedHash = hash;
            }

            bool outputCreated = false;
            try
            {

                using (Stream fileIn = File.OpenRead(inputFileName))
                {
                    using (Stream keyIn = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
                    {
                        using (Stream fileOut = File.Create(outputFileName))
                        {
                            outputCreated = true;
                            ClearSignStream(fileIn, keyIn, privateKeyPassword, selectedHash, fileOut);
                        }
                    }
                }
            }
            catch (Exception x)
            {
                // Removes the partial output on any failure after it was created; the using
                // blocks have already closed the file by the time this runs. "throw x" resets the stack trace.
                if (outputCreated)
                    File.Delete(outputFileName);
                throw x;
            }
        }

        /// <summary>
        /// Clear signs file using keys from the key store
        /// </summary>
        /// <param name="inputFileName"></param>
        /// <param name="keyStore">contains the keys that will be used for signing</param>
        /// <param name="privateKeyUserId">the user id of the key that will be used</param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="hashingAlgorithm"></param>
        /// <param name="outputFileName"></param>
        public void ClearSignFile(String inputFileName, KeyStore keyStore, String privateKeyUserId, String privateKeyPassword, HashAlgorithm hashingAlgorithm, String outputFileName)
        {
            CheckEmptyParam(inputFileName, "inputFileName");
            CheckEmptyParam(privateKeyUserId, "privateKeyUserId");
            CheckEmptyParam(outputFileName, "outputFileName");

            bool outputCreated = false;
            try
            {

                using (Stream fileIn = File.OpenRead(inputFileName))
                {
                    using (Stream keyIn = createPrivateRingStream(keyStore, privateKeyUserId))
                    {
                        using (Stream fileOut = File.Create(outputFileName))
                        {
                            outputCreated = true;
                            ClearSignStream(fileIn, keyIn, privateKeyPassword, hashingAlgorithm, fileOut);
                        }
                    }
                }
            }
            catch (Exception x)
            {
                if (outputCreated)
                    File.Delete(outputFileName);
                throw x;
            }
        }



        public void ClearSignFile(String inputFileName, KeyStore keyStore, long privateKeyId, String privateKeyPassword, HashAlgorithm hashingAlgorithm, String outputFileName)
        {
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(inputFileName, "inputFileName");
            CheckEmptyParam(outputFileName, "outputFileName");

            bool outputCreated = false;
            try
            {

                using (Stream fileIn = File.OpenRead(inputFileName))
                {
                    using (Stream keyIn = createPrivateRingStream(keyStore, privateKeyId))
                    {
                        using (Stream fileOut = File.Create(outputFileName))
                        {
                            outputCreated = true;
                            ClearSignStream(fileIn, keyIn, privateKeyPassword, hashingAlgorithm, fileOut);
                        }
                    }
                }
            }
            catch (Exception x)
            {
                if (outputCreated)
                    File.Delete(outputFileName);
                throw x;
            }
        }







        /// <summary>
        /// Creates a clear-signed file in old, V3 style format. Note that many classic PGP implementations,
        /// including ones created by this library older than version 1.8 cannot properly handle V4 signatures.
        /// If you need compatibility with these systems, try forcing V3 signatures.
        /// </summary>
        /// <param name="inputFile">File to sign</param>
        /// <param name="privateKeyFile">Private key ring</param>
        /// <param name="privateKeyPassword">Your private key password (optional - if no private key password use empty string) </param>
        /// <param name="hashingAlgorithm">The hashing algorithm (SHA1,</param>
        /// <param name="outputFile">Where to write the clear text signed output file</param>
        /// <exception cref="System.ArgumentNullException">if something is null</exception> 
        /// <exception cref="System.IO.IOException">if there is an Input/Output problem. 
        /// If the message is encrypted or not public keys for the message verification file 
        /// were supplied. Raise Exception</exception>
        /// <exception cref="Org.BouncyCastle.Cms.InvalidKeyOrPasswordException">if an error occure when reading secret key from your private key ring 
        /// or reading Public Key from supplied key string. Raise Exception</exception>
        /// <remarks>Note that this method expects text file as an input. Use Sign methods to sign binary file</remarks>
        public void ClearSignFileV3(FileInfo inputFile, FileInfo privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm, FileInfo outputFile)
        {
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(inputFile, "inputFile");
            CheckEmptyParam(outputFile, "outputFile");

            ClearSignFileV3(inputFile.FullName, privateKeyFile.FullName, privateKeyPassword, hashingAlgorithm.ToString(), outputFile.FullName);
        }

        /// <summary>
        /// Creates a clear-signed file
        /// </summary>
        /// <param name="inputFile">File to sign</param>
        /// <param name="privateKeyFile">Private key ring</param>
        /// <param name="privateKeyPassword">Your private key password (optional - if no private key password use empty string) </param>
        /// <param name="hashingAlgorithm">The hashing algorithm (SHA1,</param>
        /// <param name="outputFile">Where to write the clear text signed output file</param>
        public void ClearSignFileV3(String inputFile, String privateKeyFile, String privateKeyPassword, HashAlgorithm hashingAlgorithm, String outputFile)
        {
            // hashingAlgorithm is an enum here, so this null check can never fire.
            CheckEmptyParam(hashingAlgorithm, "hashingAlgorithm");

            ClearSignFileV3(inputFile, privateKeyFile, privateKeyPassword, hashingAlgorithm.ToString(), outputFile);
        }

        /// <summary>
        /// Creates a clear-signed file in old, V3 style format. Note that many classic PGP implementations,
        /// including ones created by this library older than version 1.8 cannot properly handle V4 signatures.
        /// If you need compatibility with these systems, try forcing V3 signatures.
        /// </summary>
        /// <param name="inputFileName">File to sign</param>
        /// <param name="privateKeyFile">Private key ring</param>
        /// <param name="privateKeyPassword">Your private key password (optional - if no private key password use empty string) </param>
        /// <param name="hashingAlgorithm">The hashing algorithm (SHA1,</param>
        /// <param name="outputFileName">Where to write the clear text signed output file</param>
        /// <exception cref="System.ArgumentNullException">if something is null</exception> 
        /// <exception cref="System.IO.IOException">if there is an Input/Output problem. If the message is encrypted or
        /// not public keys for the message verification file were supplied. Raise Exception</exception>
        /// <exception cref="Org.BouncyCastle.Cms.InvalidKeyOrPasswordException">if an error occures when reading secret key from your
        /// private key ring or reading Public Key from supplied key string. Raise Exception</exception>
        /// <remarks>Note that this method expects text file as an input. Use Sign methods to sign binary file</remarks>
        public void ClearSignFileV3(
            String inputFileName,
            String privateKeyFile,
            String privateKeyPassword,
            String hashingAlgorithm,
            String outputFileName)
        {
            CheckEmptyParam(inputFileName, "inputFileName");
            CheckEmptyParam(outputFileName, "outputFileName");
            // The reported name differs from the argument name privateKeyFile.
            CheckEmptyParam(privateKeyFile, "privateKeyFileName");

            Debug("Clear text signing file {0} (version 3 signature, old style)", inputFileName);
            Debug("Output file is {0}", outputFileName);

            HashAlgorithm selectedHash;
            // An unknown hash name falls back to the configured default, as in the V4 path.
            if (!Enum.TryParse(hashingAlgorithm, true, out selectedHash))
            {
                selectedHash = hash;
            }

            bool outputCreated = false;
            try
            {

                using (Stream fileIn = File.OpenRead(inputFileName))
                {
                    using (Stream keyIn = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
                    {
                        using (Stream fileOut = File.Create(outputFileName))
                        {
                            outputCreated = true;
                            ClearSignStreamV3(fileIn, keyIn, privateKeyPassword, selectedHash, fileOut);
                        }
                    }
                }
            }
            catch (Exception x)
            {
                if (outputCreated)
                    File.Delete(outputFileName);
                throw x;
            }
        }




        /// <summary>
        /// Signs a string.
        /// </summary>
        /// <param name="stringToSign">The string to be signed</param>
        /// <param name="privateKeyFile">file with private key to use when signing</param>
        /// <param name="privateKeyPassword">private key password</param>
        /// <param name="hashingAlgorithm">hash algorithm to use</param>
        /// <returns>Clear signed string</returns>
        /// <exception cref="System.ArgumentNullException">if something is null</exception> 
        /// <exception cref="System.IO.IOException">
        /// if there is an Input/Output problem. 
        /// Raise Exception</exception>   
        public string ClearSignStringV3(string stringToSign, FileInfo privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {
            CheckEmptyParam(stringToSign, "stringToSign");
            CheckEmptyParam(privateKeyFile, "privateKeyFile");

            using (Stream file = privateKeyFile.OpenRead())
            {
                return ClearSignStringV3(stringToSign, file, privateKeyPassword, hashingAlgorithm);
            }

        }






        /// <summary>
        /// Decrypts and verifies the encrypted file. The data is first decrypted using the PGP private key from privateKeyFileName and 
        /// then verifies its signature using the PGP public key from publicKeyFileName
        /// </summary>
        /// <param name="encryptedFile"> the encrypted file</param>
        /// <param name="privateKeyFile">the file containing the private key</param>
        /// <param name="privateKeyPassword">the private key password</param>
        /// <param name="publicKeyFile">the file containing the public key</param>
        /// <param name="outputFile">the output file.</param>
        /// <returns>Returns a SignatureCheckResult object which contains information whether 
        /// the processed file contained one or more signatures, and whether the signatures are valid.</returns>
        /// <exception cref="ArgumentNullException">if any parameter is null</exception>   
        /// <exception cref="Org.BouncyCastle.Cms.PgpException">if there is a pgp excpetion
        /// </br> NoPrivateKeyFound - if the private is does not contain the priate key for decryption
        /// </br> NoSecretKeyFoundException - if the <paramref name="privateKeyFile"/> is empty or contains 
        /// a corrupted PGP ring </exception>
        /// <exception cref="System.IO.IOException">if there is an IO exception
        /// </br> NoPublicKeyFound - if the public key has a blank key id or a corrupted ring</exception>
        /// <exception cref="Org.BouncyCastle.Cms.InvalidKeyOrPasswordException">if the private key password is wrong</exception>
        public SignatureCheckResult DecryptAndVerifyFile(string encryptedFile, string privateKeyFile,
            string privateKeyPassword, string publicKeyFile, string outputFile)
        {
            CheckEmptyParam(encryptedFile, "encryptedFile");
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(publicKeyFile, "publicKeyFile");
            CheckEmptyParam(outputFile, "outputFile");


            Debug("Decrypting and verifying in one pass " + encryptedFile);
            Debug("Decrypting to " + outputFile);
            bool outputCreated = false;
            try
            {
                // Each argument may be a file path or an ASCII-armored string, depending on what
                // ReadFileOrAsciiString accepts.
                using (Stream keyIn = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFileName"))
                {
                    using (Stream keyInVer = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFileName"))
                    {
                        using (Stream fileIn = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFileName"))
                        {
                            using (Stream fileOut = File.Create(outputFile))
                            {
                                outputCreated = true;
                                // The output file is created before decryption starts, so it
                                // exists even when the key or password turns out to be wrong; the
                                // catch below deletes it.
                                return DecryptAndVerifyStream(fileIn, keyIn, privateKeyPassword, keyInVer, fileOut);
                            }
                        }
                    }
                }
            }
            catch (Exception x)
            {
                if (outputCreated)
                    File.Delete(outputFile);
                throw x;
            }
        }

        #endregion
    }
}
