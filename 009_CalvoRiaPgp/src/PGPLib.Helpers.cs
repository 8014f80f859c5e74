using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

using CalvoRia.Pgp.Exceptions;
using CalvoRia.Pgp.Logging;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;


namespace CalvoRia.Pgp
{
    /// <summary>
	/// This class provides all basic functions for working with PGP messages, signatures etc.
	/// </summary>
    public partial class PGPLib
    {

        /// <summary>	
        /// Gets a PGP public key that matches the given attributes.
        /// </summary>
        /// <param name="keyRing">The key ring.</param>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyIsRevokedException">Key is revoked.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyIsExpiredException">Key is expired.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPublicKeyException">Unsupported key value.</exception>
        /// <returns>PGP public key</returns>
        internal PgpPublicKey GetEncryptionKey(PgpPublicKeyRing keyRing)
        {

            PgpPublicKey key = null;
            Exception exceptionToThrow = null;

            // Each usable encryption key competes on bit strength, and the strongest is kept.
            // Revoked or expired keys are skipped but remembered, so their exception is raised
            // only if no other key qualifies. When several are skipped, the last one's exception
            // is the one thrown.
            foreach (PgpPublicKey pubKey in keyRing.GetPublicKeys())
            {
                
                if (pubKey.IsEncryptionKey)
                {
                    
                    if (pubKey.IsRevoked() && !ignoreRevocation)
                    {
                        LogFormatted("Check for revocation for key {0}", KeyPairInformation.KeyIdToHex(pubKey.KeyId));

                        exceptionToThrow = new KeyIsRevokedException("Key ('" + KeyPairInformation.KeyIdToHex(pubKey.KeyId) + "') revoked for '" + GetFirstUserId(pubKey) + "'");
                        continue;
                    }
                    else if (pubKey.CreationTime.AddDays(KeyPairInformation.GetValidDays(pubKey)) < DateTime.Now && !ignoreExpiration)
                    {
                        LogFormatted("Check for expiration for key {0}", KeyPairInformation.KeyIdToHex(pubKey.KeyId));

                        exceptionToThrow = new KeyIsExpiredException("Key ('" + KeyPairInformation.KeyIdToHex(pubKey.KeyId) + "') is expired for '" + GetFirstUserId(pubKey) + "'");
                        continue;
                    }
                    
                    // On equal bit strength the first key found stays, because the comparison is
                    // strict.
                    if (key == null || pubKey.BitStrength > key.BitStrength)
                    {
                        key = pubKey;
                    }
                }
            }

            // When no key qualifies, a revocation or expiry error explains the reason more exactly
            // than the generic not-found error does.
            if (key == null)
            {
                if (exceptionToThrow != null)
                    throw exceptionToThrow;
                else
                    throw new WrongPublicKeyException("Can't find encryption key in key ring.");
            }

            return key;
        }

        internal static PgpPublicKey GetPublicKeyFromKeyStore(KeyStore keyStore, long keyId)
        {
            return FindPublicKeyInBundle(keyStore.publicKeyBundle, keyId);
        }

        /// <summary>
        /// Gets the public key (non-decrypted).
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="keyId">The key id.</param>
        /// <returns>PGP public key</returns>
        internal static PgpPublicKey ReadPublicKey(Stream stream, long keyId)
        {
            PgpPublicKeyRingBundle pgpKeyRing = null;

            try
            {
                pgpKeyRing = PgpConversionHelper.ReadPublicKeys(stream);

                // For an armored bundle, the first key of the first ring is returned, and keyId
                // and the usage checks are never applied to it. An empty armored bundle continues
                // to the count check.
                if (pgpKeyRing is ArmoredKeyRingBundle)
                {
                    IEnumerator keyRingEnum = pgpKeyRing.GetKeyRings().GetEnumerator();
                    if (keyRingEnum.MoveNext())
                    {
                        PgpPublicKeyRing ring = (PgpPublicKeyRing)keyRingEnum.Current;
                        return ring.GetPublicKey();
                    }
                }

                if (pgpKeyRing.Count == 0)
                {
                    throw new WrongPublicKeyException("Failed to get key. It's either missing or not public key block.");
                }

                return FindPublicKeyInBundle(pgpKeyRing, keyId);
            }
            catch (IOException ex)
            {
                // Only a bad header is mapped to WrongPublicKeyException; any other IOException is
                // rethrown.
                if (ex.Message.IndexOf("invalid header encountered", StringComparison.OrdinalIgnoreCase) > -1)
                    throw new WrongPublicKeyException("Failed to get key. It's either missing or not public key block.");
                else
                    throw ex;
            }

        }

        /// <summary>
        /// Gets the public key (non-decrypted).
        /// </summary>
        /// <param name="pgpKeyRing">The PGP key ring.</param>
        /// <param name="keyId">The key id.</param>
        /// <returns>PGP public key</returns>
        private static PgpPublicKey FindPublicKeyInBundle(PgpPublicKeyRingBundle pgpKeyRing, long keyId)
        {
            PgpPublicKey key = null;
            IEnumerator rIt = pgpKeyRing.GetKeyRings().GetEnumerator();

            // A match must both be usable for encryption and carry keyId. A key with the right id
            // but no encryption use is skipped, and the search ends with null rather than
            // throwing.
            while (key == null && rIt.MoveNext())
            {
                PgpPublicKeyRing kRing = (PgpPublicKeyRing)rIt.Current;
                IEnumerator kIt = kRing.GetPublicKeys().GetEnumerator();
                while (key == null && kIt.MoveNext())
                {
                    PgpPublicKey k = (PgpPublicKey)kIt.Current;

                    if (IsUsableForEncryption(k))
                    {
                        if (keyId == k.KeyId)
                            key = k;
                    }
                }
            }

            return key;
        }

        /// <summary>
        /// Is encryption key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns><c>true</c> if key could be used for encryption, otherwise <c>false</c></returns>
        internal static bool IsUsableForEncryption(PgpPublicKey key)
        {
            // Signing-only algorithms are rejected before any signature is read, whatever their
            // flags say.
            if (key.Algorithm == PublicKeyAlgorithmTag.RsaSign
                || key.Algorithm == PublicKeyAlgorithmTag.Dsa
                || key.Algorithm == PublicKeyAlgorithmTag.ECDsa)
            {
                return false;
            }

            // Passing both encrypt flags means a KeyFlags subpacket carrying either one is enough,
            // because AllowsKeyFlags tests for any shared bit.
            return HasValidSignatures(key, PgpKeyFlags.CanEncryptCommunications | PgpKeyFlags.CanEncryptStorage);
        }

        /// <summary>
        /// A key with no signatures of the checked types passes. Every such signature must allow
        /// the usage, so one signature without a matching flag rejects the key.
        /// </summary>
        private static bool HasValidSignatures(PgpPublicKey encKey, int keyUsage)
        {
            if (encKey.IsMasterKey)
            {
                // A master key is judged by its certification signatures, a subkey by its subkey
                // binding signatures.
                for (int i = 0; i != certificationSignatureTypes.Length; i++)
                {
                    IEnumerator it = encKey.GetSignaturesOfType(certificationSignatureTypes[i]).GetEnumerator();

                    while (it.MoveNext())
                    {
                        PgpSignature sig = (PgpSignature)it.Current;

                        if (!AllowsKeyFlags(sig, keyUsage))
                        {
                            return false;
                        }
                    }
                }
            }
            else
            {
                IEnumerator it = encKey.GetSignaturesOfType(PgpSignature.SubkeyBinding).GetEnumerator();

                while (it.MoveNext())
                {
                    PgpSignature sig = (PgpSignature)it.Current;

                    if (!AllowsKeyFlags(sig, keyUsage))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Determines whether the usage of the key is matching give usage.
        /// </summary>
        /// <param name="pgpSignature">The PGP signature.</param>
        /// <param name="keyUsage">The key usage.</param>
        /// <returns><c>true</c> if matching the usage, otherwise <c>false</c></returns>
        private static bool AllowsKeyFlags(PgpSignature pgpSignature, int keyUsage)
        {
            // Only the hashed subpackets are read below; a signature with no hashed subpackets and
            // only unhashed ones reaches sv as null. A KeyFlags subpacket that shares no bit with
            // keyUsage rejects the key; a missing subpacket allows it.
            if (pgpSignature.GetHashedSubPackets() != null || pgpSignature.GetUnhashedSubPackets() != null)
            {

                PgpSignatureSubpacketVector sv = pgpSignature.GetHashedSubPackets();

                if (sv.HasSubpacket(SignatureSubpacketTag.KeyFlags) && (sv.GetKeyFlags() & keyUsage) == 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Gets the secret key (decrypted).
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="passPhrase">The pass phrase.</param>
        /// <returns>PGP secret key</returns>
        internal static PgpSecretKey ReadSigningSecretKey(Stream stream, String passPhrase)
        {

            PgpSecretKeyRingBundle pgpSec = PgpConversionHelper.ReadSecretKeys(stream, passPhrase);
            PgpSecretKey key = null;

            IEnumerator rIt = pgpSec.GetKeyRings().GetEnumerator();

            while (key == null && rIt.MoveNext())
            {
                PgpSecretKeyRing kRing = (PgpSecretKeyRing)rIt.Current;
                IEnumerator kIt = kRing.GetSecretKeys().GetEnumerator();
                while (key == null && kIt.MoveNext())
                {
                    PgpSecretKey k = (PgpSecretKey)kIt.Current;

                    // A key whose private part is empty, such as a stub, is skipped even when it
                    // is marked for signing. The first remaining signing key in bundle order is
                    // used.
                    if (k.IsSigningKey && !k.IsPrivateKeyEmpty)
                    {
                        key = k;
                    }
                }
            }

            if (key == null)
            {
                // The stream is read again from where the secret key read left it. Its only
                // purpose is to tell a public key block apart from a secret block that has no
                // signing key.
                PgpPublicKeyRingBundle pgpPub = PgpConversionHelper.ReadPublicKeys(stream);
                if (pgpPub.Count > 0)
                {
                    throw new WrongPrivateKeyException("Expected a private key ! It seems that you have provided a public key instead of a private one.");
                }
                else
                {
                    throw new WrongPrivateKeyException("No signing key was found in the secret key");
                }
            }

            return key;
        }

        private void WriteLiteralData(Stream output, char format, Stream filestream, string fileName, long streamLenght, DateTime date)
        {
            PgpLiteralDataGenerator pgpDataGenerator = new PgpLiteralDataGenerator();

            // With a known length the literal packet is written with a definite size; streamLenght
            // must equal the number of bytes filestream yields.
            using (Stream outputStream = pgpDataGenerator.Open(output, format, fileName, streamLenght, date))
            {
                PgpConversionHelper.CopyStream(filestream, outputStream);
            }
        }

        private void CopyLiteralData(Stream output, char format, Stream filestream, string fileName, DateTime date)
        {
            PgpLiteralDataGenerator pgpDataGenerator = new PgpLiteralDataGenerator();

            // The partial-length literal packet uses a 1 MB buffer, and the copy loop reads in
            // blocks of the same size.
            using (Stream outputStream = pgpDataGenerator.Open(output, format, fileName, date, new byte[1048576]))
            {
                byte[] bytes = new byte[1048576];
                int read;
                while ((read = filestream.Read(bytes, 0, bytes.Length)) > 0)
                {
                    outputStream.Write(bytes, 0, read);
                }
                // The generator is closed explicitly inside the using block, before the using
                // disposes the stream.
                pgpDataGenerator.Close();
            }
        }

        private Stream GetPublicKeysStreamByUserId(KeyStore keyStore, string userId)
        {
            return new MemoryStream(keyStore.GetPublicKeysWithUserId(userId));
        }

        private Stream GetPublicKeyStreamByKeyId(KeyStore keyStore, long keyId)
        {
            return new MemoryStream(keyStore.GetPublicKeyWithKeyId(keyId));
        }

        internal Stream GetSecretKeysStreamByUserId(KeyStore keyStore, string userId)
        {
            return new MemoryStream(keyStore.GetSecretKeysWithUserId(userId));
        }

        internal Stream GetSecretKeyStreamByKeyId(KeyStore keyStore, long keyId)
        {
            return new MemoryStream(keyStore.GetSecretKeyWithKeyId(keyId));
        }

        private void CopyMemoryStream(Stream outStream, MemoryStream inStream)
        {

            // outStream is disposed when this method ends, so callers must not use it afterwards.
            using (Stream _in = outStream)
            {
                long len = inStream.Length;

                // GetBuffer returns the whole underlying array, which can be longer than Length.
                // Only the first Length bytes are copied, starting at offset 0, whatever the
                // current Position is.
                byte[] b = inStream.GetBuffer();

                int off = 0;
                int count;
                // The data is written out in chunks of 64 KB. For example, 150000 bytes go out as
                // writes of 65536, 65536 and 18928.
                int bufferSize = 1024 * 64;
                byte[] buf = new byte[bufferSize];
                while (len > 0)
                {
                    if (len > bufferSize)
                    {
                        count = bufferSize;
                    }
                    else
                    {
                        count = (int)len;
                    }
                    Array.Copy(b, off, buf, 0, count);
                    _in.Write(buf, 0, count);
                    len -= count;
                    off += count;
                }
                _in.Flush();
            }
        }

        internal SymmetricKeyAlgorithmTag GetPreferredCipher(PgpPublicKey pgpKey)
        {
            // The configured Cypher is parsed even when useDefaultAlgorithms is set, because it is
            // also the value that ends the preference scan early.
            SymmetricKeyAlgorithmTag keyAlgorithm = PgpConversionHelper.ParseSymmetricKeyAlgorithm(Cypher.ToString());
            if (useDefaultAlgorithms)
            {
                return keyAlgorithm;
            }

            SymmetricKeyAlgorithmTag res = SymmetricKeyAlgorithmTag.Null;

            IEnumerator signatures = pgpKey.GetSignatures().GetEnumerator();
            // Only the first signature that yields a defined algorithm counts; later signatures
            // are not read once res is set.
            while (res == SymmetricKeyAlgorithmTag.Null && signatures.MoveNext())
            {
                PgpSignature sig = (PgpSignature)signatures.Current;

                if (sig.GetHashedSubPackets() != null)
                {
                    if (sig.GetHashedSubPackets().GetPreferredSymmetricAlgorithms() != null)
                    {
                        // The loop goes through the preference list in order and keeps the last
                        // defined algorithm it has seen. It stops early only when it reaches the
                        // configured default cipher. For example, with the list [9, 8] and a
                        // default other than both, res ends as 8, not 9.
                        foreach (int i in sig.GetHashedSubPackets().GetPreferredSymmetricAlgorithms())
                        {
                            // Check if the algorithm exists
                            if (Enum.IsDefined(typeof(SymmetricKeyAlgorithmTag), i))
                            {
                                res = (SymmetricKeyAlgorithmTag)i;
                            }
                            
                            // There is no meaning to search further in the list of algorithms
                            if (res.Equals(keyAlgorithm))
                            {
                                break;
                            }
                        }
                    }
                }
            }

            // No usable preference was found. A version 3 key falls back to Idea, an ECDH key to
            // Aes256, and any other key to the configured Cypher.
            if (res == SymmetricKeyAlgorithmTag.Null)
            {
                if (pgpKey.Version == 3)
                {
                    res = SymmetricKeyAlgorithmTag.Idea;
                }
                else if (pgpKey.Algorithm == PublicKeyAlgorithmTag.ECDH)
                {
                    res = SymmetricKeyAlgorithmTag.Aes256;
                }
                else
                {
                    res = keyAlgorithm;
                }
            }

            return res;
        }

        private HashAlgorithmTag GetPreferredHash(PgpPublicKey key)
        {
            int res = -1;
            HashAlgorithmTag hashAlgorithm = PgpConversionHelper.ParseHashAlgorithm(Hash.ToString());
            if (useDefaultAlgorithms)
            {
                return hashAlgorithm;
            }

            IEnumerator signatures = key.GetSignatures().GetEnumerator();
            while (res == -1 && signatures.MoveNext())
            {
                PgpSignature sig = (PgpSignature)signatures.Current;

                if (sig.GetHashedSubPackets() != null)
                {
                    if (sig.GetHashedSubPackets().GetPreferredHashAlgorithms() != null)
                    {
                        // As with ciphers, the last defined hash in the list wins unless the
                        // configured Hash appears in it, which ends the scan at once.
                        foreach (int i in sig.GetHashedSubPackets().GetPreferredHashAlgorithms())
                        {
                            // Check if the algorithm exists
                            if (Enum.IsDefined(typeof(HashAlgorithmTag), i))
                            {
                                res = i;
                            }
                            
                            // There is no meaning to search further in the list of algorithms
                            if (res > -1 && ((int)hashAlgorithm) == res)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            // Without a stated preference, ECDsa keys get Sha512 and every other key gets the
            // configured Hash.
            if (res == -1)
            {
                if (key.Algorithm == PublicKeyAlgorithmTag.ECDsa)
                {
                    return HashAlgorithmTag.Sha512;
                }
                return hashAlgorithm;
            }

            return (HashAlgorithmTag)res;
        }

        internal CompressionAlgorithmTag GetPreferredCompression(PgpPublicKey key)
        {
            int res = -1;
            CompressionAlgorithmTag compressionAlgorithm = PgpConversionHelper.ParseCompressionAlgorithm(Compression.ToString());
            if (useDefaultAlgorithms)
            {
                return compressionAlgorithm;
            }

            // Compression follows the same rule as hashes: the last defined entry wins, except
            // that the configured Compression ends the scan as soon as it appears.
            if(key.GetSignatures() != null)
            {
                IEnumerator signatures = key.GetSignatures().GetEnumerator();
                while (res == -1 && signatures.MoveNext())
                {
                    PgpSignature sig = (PgpSignature)signatures.Current;

                    if (sig.GetHashedSubPackets() != null)
                    {
                        if (sig.GetHashedSubPackets().GetPreferredCompressionAlgorithms() != null)
                        {
                            foreach (int i in sig.GetHashedSubPackets().GetPreferredCompressionAlgorithms())
                            {
                                // Check if the algorithm exists
                                if (Enum.IsDefined(typeof(CompressionAlgorithmTag), i))
                                {
                                    res = i;
                                }
                                                                
                                // There is no meaning to search further in the list of algorithms
                                if (res > -1 && ((int)compressionAlgorithm) == res)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            

            // With no defined preference the configured Compression is used.
            if (res == -1)
            {
                return compressionAlgorithm;
            }

            return (CompressionAlgorithmTag)res;
        }

        internal void WriteMarkerPacket(BcpgOutputStream bOut)
        {
            // The marker packet carries the three bytes P, G, P.
            byte[] headerBytes = new byte[] { (byte)'P', (byte)'G', (byte)'P' };
            bOut.WritePacket(PacketTag.Marker, headerBytes, true);
        }

        private void CheckKeyExpiry(PgpPublicKey key)
        {
            if (key == null)
            {
                return;
            }

            if (ignoreExpiration)
            {
                return;
            }

            // A key whose valid seconds are zero or less is treated as never expiring, so it is
            // never checked against the current time.
            if (key.GetValidSeconds() <= 0)
            {
                return;
            }

            // For example, a key created on day 0 with a validity of 30 days counts as expired
            // once the current time is past day 30.
            if (key.CreationTime.AddDays(KeyPairInformation.GetValidDays(key)) < DateTime.Now)
            {
                string userId = String.Empty;

                // The first user id, if there is one, names the key in the message; a key without
                // user ids yields an empty name.
                IEnumerator it = key.GetUserIds().GetEnumerator();
                if (it.MoveNext())
                {
                    userId = (String)it.Current;
                }

                LogKeyId("Check for expiration for key {0}", key.KeyId);

                throw new KeyIsExpiredException("Key ('" + KeyPairInformation.KeyIdToHex(key.KeyId) + "') is expired for '" + userId + "'");
            }
        }

        private void CheckKeyRevocation(PgpPublicKey key)
        {
            if (key == null)
            {
                return;
            }

            if (ignoreRevocation)
            {
                return;
            }

            if (key.IsRevoked())
            {
                string userId = string.Empty;

                IEnumerator it = key.GetUserIds().GetEnumerator();
                if (it.MoveNext())
                {
                    userId = (String)it.Current;
                }

                LogKeyId("Check for revocation for key {0}", key.KeyId);

                throw new KeyIsRevokedException("Key ('" + KeyPairInformation.KeyIdToHex(key.KeyId) + "') revoked for '" + userId + "'");
            }
        }

        internal char GetContentTypeCode()
        {
            switch (contentDataType)
            {
                case ContentDataType.Utf8:
                    return PgpLiteralData.Utf8;
                case ContentDataType.Text:
                    return PgpLiteralData.Text;
                case ContentDataType.Binary:
                    return PgpLiteralData.Binary;
                // Any content type without a case of its own is written as binary.
                default:
                    return PgpLiteralData.Binary;
            }
        }

        private void FillArray(string[] array, string value)
        {
            for (int i=0; i<array.Length; i++)
            {
                array[i] = value;
            }
        }

        private void LogFromSource(object sender, ProgressEventArgs progressEventArgs)
        {
            LogMessage(progressEventArgs.dc());
        }


        private void LogMessage(string eventText)
        {
            if (logHandler != null)
            {
                LogEventArgs args = new LogEventArgs(eventText);
                logHandler(this, args);
            }
        }

        /// <summary>
        /// The format string is built only when a handler is attached, which saves the formatting
        /// cost when nobody is listening.
        /// </summary>
        private void LogFormatted(string eventTextFormat, string eventTextParameter)
        {
            if (logHandler != null)
            {
                LogEventArgs args = new LogEventArgs(string.Format(eventTextFormat, eventTextParameter));
                logHandler(this, args);
            }
        }

        private void LogKeyId(string eventTextFormat, long eventTextParameter)
        {
            if (logHandler != null)
            {
                LogEventArgs args = new LogEventArgs(string.Format(eventTextFormat, KeyPairInformation.KeyIdToHex(eventTextParameter)));
                logHandler(this, args);
            }
        }

        protected void CheckEmptyParam(object parameter, string parameterName)
        {
            // Only null is rejected; an empty string passes this check.
            if(parameter == null)
            {             
                LogFormatted("ERROR: {0} is empty", parameterName);
            
                throw new ArgumentNullException(parameterName);
            }
        }

        private void ProbeStreamPosition(Stream inputStream)
        {
            // This reads one byte. At end of stream it rewinds to 0; otherwise it restores the
            // position, so a non-empty stream is left where it was. A stream that cannot seek is
            // left untouched.
            if (inputStream.CanSeek)
            {
                long position = inputStream.Position;
                int b = inputStream.ReadByte();
                if (b == -1)
                    inputStream.Position = 0;
                else
                    inputStream.Position = position;                        
            }
            
        }

        /// <summary>
        /// Imports master key from file.
        /// </summary>
        /// <param name="publicKeyFile">File containing master key.</param>
        /// <returns>See <see cref="KeyPairInformation"/></returns>
        /// <exception cref="ArgumentNullException">Thrown if publicKeyFile == null</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPublicKeyException">Thrown if publicKeyFile doesn't contain master key.</exception>
        public KeyPairInformation AddMasterKey(FileInfo publicKeyFile)
        {
            CheckEmptyParam(publicKeyFile, "publicKeyFile");

            using (Stream publicKeyStream = publicKeyFile.OpenRead())
            {
                return AddMasterKey(publicKeyStream);
            }
        }

        /// <summary>
        /// Signs string using Clear Sign technique.
        /// </summary>
        /// <param name="stringToSign">String to sign.</param>
        /// <param name="privateKeyFile">File containing the private key.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">Hashing algorithm.</param>
        /// <returns>Clear signed string.</returns>
        /// <exception cref="ArgumentNullException">Thrown if anyone of the parameters is empty.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPrivateKeyException">Thrown if privateKeyFile doesn't contain private key.</exception>
        public string ClearSignString(string stringToSign, FileInfo privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {
            CheckEmptyParam(stringToSign, "stringToSign");
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            
            return ClearSignString(stringToSign, privateKeyFile.FullName, privateKeyPassword, hashingAlgorithm);
        }

        /// <summary>
        /// Signs file using ClearSign technique.
        /// </summary>
        /// <param name="inputFile">File to sign.</param>
        /// <param name="privateKeyFile">File containing private key.</param>
        /// <param name="privateKeyPassword">Password for the private key.</param>
        /// <param name="hashingAlgorithm">Hashing algorithm.</param>
        /// <param name="outputFile">File to store the clear signed text.</param>
        /// <exception cref="ArgumentNullException">Thrown if anyone of the parameters is empty.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPrivateKeyException">Thrown if privateKeyFile doesn't contain private key.</exception>
        public void ClearSignFile(FileInfo inputFile, FileInfo privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm, FileInfo outputFile)
        {
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(inputFile, "inputFile");
            CheckEmptyParam(outputFile, "outputFile");

            ClearSignFile(inputFile.FullName, privateKeyFile.FullName, privateKeyPassword, hashingAlgorithm.ToString(), outputFile.FullName);
        }

        /// <summary>
        /// Signs file using ClearSign technique.
        /// </summary>
		/// <param name="inputFile">File to sign.</param>
		/// <param name="privateKeyFile">File containing private key.</param>
		/// <param name="privateKeyPassword">Password for the private key.</param>
		/// <param name="hashingAlgorithm">Hashing algorithm. See <see cref="HashAlgorithm"/></param>
		/// <param name="outputFile">File to store the clear signed text.</param>
        /// <exception cref="ArgumentNullException">Thrown if inputFile == null or hashingAlgorithm == null or outputFile == null or privateKeyFile == null</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPrivateKeyException">Thrown if privateKeyFile doesn't contain private key.</exception>
        public void ClearSignFile(string inputFile, string privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm, string outputFile)
        {    
            ClearSignFile(inputFile, privateKeyFile, privateKeyPassword, hashingAlgorithm.ToString(), outputFile);
        }

        /// <summary>
        /// Signs file using Clear Sign technique.
        /// </summary>
        /// <param name="inputFileName">The input file name.</param>
        /// <param name="privateKeyFile">The private key file.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">The hashing algorithm.</param>
        /// <param name="outputFileName">Name of the output file.</param>
        /// <exception cref="ArgumentNullException">Thrown if anyone of the parameters is empty.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPrivateKeyException">Thrown if privateKeyFile doesn't contain private key.</exception>
        public void ClearSignFile(string inputFileName, string privateKeyFile, string privateKeyPassword, string hashingAlgorithm, string outputFileName)
        {
            CheckEmptyParam(inputFileName, "inputFileName");
            CheckEmptyParam(hashingAlgorithm, "hashingAlgorithm");
            CheckEmptyParam(outputFileName, "outputFileName");

            LogFormatted("Cleartext signing file {0}", inputFileName);
            LogFormatted("Output to file {0}", outputFileName);

            try
            {
                // Input and key are opened before the output is created, so if either fails, the
                // delete in the catch has no new file of its own to remove.
                using (Stream inputStream = File.OpenRead(inputFileName))
                using (Stream privateKey = PgpConversionHelper.OpenKeySource(privateKeyFile, "privateKeyFile"))
                using (Stream signatureFile = File.Create(outputFileName))
                {
                    ClearSignStream(inputStream, privateKey, privateKeyPassword, hashingAlgorithm, signatureFile);
                }
            }
            catch (Exception exception)
            {
                // Any failure deletes the output, so a partly written signature is never left
                // behind. If the failure came before File.Create, a file that already existed at
                // that path is deleted as well.
                File.Delete(outputFileName);
                // Rethrowing with throw exception resets the stack trace to this frame.
                throw exception;
            }
        }

        /// <summary>
		/// Signs file using Clear Sign technique.
        /// </summary>
        /// <param name="inputFileName">The input file name.</param>
        /// <param name="keyStore">The key store.</param>
        /// <param name="privateKeyUserId">Private key user id.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">Hashing algorithm.</param>
        /// <param name="outputFileName">Name of the output file.</param>
		/// <exception cref="ArgumentNullException">Thrown if inputFileName == null | outputFileName == null | privateKeyUserId == null</exception>
		/// <exception cref="PrivateKeyNotExistsException">The user ID is not found in the key store.</exception>
		/// <exception cref="CalvoRia.Pgp.Exceptions.WrongPrivateKeyException">Thrown if there is no keys than can sign the information.</exception>
		public void ClearSignFile(string inputFileName, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, HashAlgorithm hashingAlgorithm, string outputFileName)
        {
            CheckEmptyParam(inputFileName, "inputFileName");
            CheckEmptyParam(privateKeyUserId, "privateKeyUserId");
            CheckEmptyParam(outputFileName, "outputFileName");

            try
            {
                using (Stream inputStream = File.OpenRead(inputFileName))
                using (Stream privateKey = GetSecretKeysStreamByUserId(keyStore, privateKeyUserId))
                using (Stream signatureFile = File.Create(outputFileName))
                {
                    ClearSignStream(inputStream, privateKey, privateKeyPassword, hashingAlgorithm, signatureFile);
                }
            }
            catch (Exception exception)
            {
                File.Delete(outputFileName);
                throw exception;
            }
        }

        /// <summary>
        /// Signs file using Clear Sign technique.
        /// </summary>
        /// <param name="inputFileName">The input file name.</param>
        /// <param name="keyStore">The key store.</param>
        /// <param name="privateKeyId">The private key ID.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">The hashing algorithm.</param>
        /// <param name="outputFileName">Name of the output file.</param>
        /// <exception cref="ArgumentNullException">Thrown if inputFileName == null | keyStore == null | outputFileName == null.</exception>
        /// <exception cref="PrivateKeyNotExistsException">The private key ID is not found in the key store.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPrivateKeyException">Thrown if there is no keys than can sign the information.</exception>
        public void ClearSignFile(string inputFileName, KeyStore keyStore, long privateKeyId, string privateKeyPassword, HashAlgorithm hashingAlgorithm, string outputFileName)
        {
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(inputFileName, "inputFileName");
            CheckEmptyParam(outputFileName, "outputFileName");

            try
            {
                using (Stream inputStream = File.OpenRead(inputFileName))
                using (Stream privateKey = GetSecretKeyStreamByKeyId(keyStore, privateKeyId))
                using (Stream signatureFile = File.Create(outputFileName))
                {
                    ClearSignStream(inputStream, privateKey, privateKeyPassword, hashingAlgorithm, signatureFile);
                }
            }
            catch (Exception exception)
            {
                File.Delete(outputFileName);
                throw exception;
            }
        }

        /// <summary>
        /// Signs file using ClearSign technique.
        /// </summary>
        /// <param name="inputFile">File to sign.</param>
        /// <param name="privateKeyFile">File containing private key.</param>
        /// <param name="privateKeyPassword">Password for the private key.</param>
        /// <param name="hashingAlgorithm">Hashing algorithm.</param>
        /// <param name="outputFile">File to store the clear signed text.</param>
        /// <exception cref="ArgumentNullException">Thrown if anyone of the parameters is empty.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPrivateKeyException">Thrown if privateKeyFile doesn't contain private key.</exception>
        public void ClearSignFileV3(FileInfo inputFile, FileInfo privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm, FileInfo outputFile)
        {
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(inputFile, "inputFile");
            CheckEmptyParam(outputFile, "outputFile");

            ClearSignFileV3(inputFile.FullName, privateKeyFile.FullName, privateKeyPassword, hashingAlgorithm.ToString(), outputFile.FullName);
        }

        /// <summary>
		/// Signs file using ClearSign technique.
        /// </summary>
        /// <param name="inputFile">File to sign.</param>
        /// <param name="privateKeyFile">File containing private key.</param>
        /// <param name="privateKeyPassword">Password for the private key.</param>
		/// <param name="hashingAlgorithm">Hashing algorithm. See <see cref="HashAlgorithm"/></param>
        /// <param name="outputFile">File to store the clear signed text.</param>
        /// <exception cref="ArgumentNullException">Thrown if inputFile == null | outputFile == null | privateKeyFile == null</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPrivateKeyException">Thrown if privateKeyFile doesn't contain private key.</exception>
        public void ClearSignFileV3(string inputFile, string privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm, string outputFile)
        {
            // hashingAlgorithm is checked here, but the string overload this calls does not check
            // it.
            CheckEmptyParam(hashingAlgorithm, "hashingAlgorithm");
            ClearSignFileV3(inputFile, privateKeyFile, privateKeyPassword, hashingAlgorithm.ToString(), outputFile);
        }

        /// <summary>
        /// Signs file using Clear Sign technique.
        /// </summary>
        /// <param name="inputFileName">The input file name.</param>
        /// <param name="privateKeyFile">The private key file.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">The hashing algorithm.</param>
        /// <param name="outputFileName">Name of the output file.</param>
        /// <exception cref="ArgumentNullException">Thrown if anyone of the parameters is empty.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPrivateKeyException">Thrown if privateKeyFile doesn't contain private key.</exception>
        public void ClearSignFileV3(string inputFileName, string privateKeyFile, string privateKeyPassword, string hashingAlgorithm, string outputFileName)
        {
            CheckEmptyParam(inputFileName, "inputFileName");
            CheckEmptyParam(outputFileName, "outputFileName");
            CheckEmptyParam(privateKeyFile, "privateKeyFile");

            LogFormatted("Cleartext signing file {0}", inputFileName);
            LogFormatted("Output to file {0}", outputFileName);

            try
            {
                using (Stream inputStream = File.OpenRead(inputFileName))
                using (Stream privateKey = PgpConversionHelper.OpenKeySource(privateKeyFile, "privateKeyFile"))
                using (Stream signatureFile = File.Create(outputFileName))
                {
                    ClearSignStreamV3(inputStream, privateKey, privateKeyPassword, hashingAlgorithm, signatureFile);
                }
            }
            catch (Exception exception)
            {
                File.Delete(outputFileName);
                throw exception;
            }
        }

        /// <summary>
        /// Signs string using Clear Sign technique.
        /// </summary>
        /// <param name="stringToSign">String to sign.</param>
        /// <param name="privateKeyFile">File containing the private key.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">Hashing algorithm.</param>
        /// <returns>Clear signed string.</returns>
        /// <exception cref="ArgumentNullException">Thrown if anyone of the parameters is empty.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPrivateKeyException">Thrown if privateKeyFile doesn't contain private key.</exception>
        public string ClearSignStringV3(string stringToSign, FileInfo privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {
            CheckEmptyParam(stringToSign, "stringToSign");
            CheckEmptyParam(privateKeyFile, "privateKeyFile");

            using (Stream privateKey = privateKeyFile.OpenRead())
            {
                return ClearSignStringV3(stringToSign, privateKey, privateKeyPassword, hashingAlgorithm);
            }
        }

        /// <summary>
        /// Decrypt and verify a message
        /// </summary>
        /// <param name="encryptedFile">The encrypted message</param>
        /// <param name="privateKeyFile">The private key to decrypt the message</param>
        /// <param name="privateKeyPassword">The private key password</param>
        /// <param name="publicKeyFile">The public key used to encrypt the message. Can be used for signature verification</param>
        /// <param name="outputFile">The decrypted message</param>
        /// <returns>Verification status</returns>
        /// <exception cref="ArgumentNullException">At least one of the parameters is null</exception>
        public SignatureCheckResult DecryptAndVerifyFile(string encryptedFile, string privateKeyFile, string privateKeyPassword, string publicKeyFile, string outputFile)
        {
            CheckEmptyParam(encryptedFile, "encryptedFile");
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(publicKeyFile, "publicKeyFile");
            CheckEmptyParam(outputFile, "outputFile");

            LogMessage("Decrypting and verifying file: " + encryptedFile);
            LogMessage("Output to: " + outputFile);

            try
            {
                // The encrypted input is opened through OpenKeySource, the same call used for the
                // key files.
                using (Stream privateKey = PgpConversionHelper.OpenKeySource(privateKeyFile, "privateKeyFile"))
                using (Stream pubKeyFile = PgpConversionHelper.OpenKeySource(publicKeyFile, "publicKeyFile"))
                using (Stream inFile = PgpConversionHelper.OpenKeySource(encryptedFile, "encryptedFile"))
                using (Stream outFile = File.Create(outputFile))
                {
                    return DecryptAndVerifyStream(inFile, privateKey, privateKeyPassword, pubKeyFile, outFile);
                }
            }
            catch (Exception exception)
            {
                // On any failure the output file is deleted, so no partial plaintext stays on
                // disk.
                File.Delete(outputFile);

                throw exception;
            }
        }

    }
}
