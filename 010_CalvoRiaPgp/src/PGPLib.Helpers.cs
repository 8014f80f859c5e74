using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using CalvoRia.Tar;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Pgp.Logging;
using CalvoRia.BC;


namespace CalvoRia.Pgp
{
    /// <summary>
    /// System: Pretty Good Privacy - OpenPGP 
    /// Function: Encrypts, Decrypts, Sign and Verify Signatures
    /// Notes: Simple interface to OpenPgp functions
    /// </summary>
    public partial class PGPLib
    {
        /// <summary>
        /// Write file to LiteralData
        /// </summary>
        /// <param name = "outputstream"></param>
        /// <param name = "fileMode"></param>
        /// <param name = "fileinputstream"></param>
        /// <param name = "fileName"></param>
        /// <param name = "fileLength"></param>
        /// <param name = "lastModified"></param>
        private void WriteFileToLiteralData(Stream outputstream, char fileMode, Stream fileinputstream, string fileName,
                                            long fileLength, DateTime lastModified)
        {
            // Writes the whole input as one literal-data packet whose header declares fileLength;
            // the input must deliver exactly that many bytes for the packet to be well formed.
            PgpLiteralDataGenerator pgpLiteralDataGenerator = new PgpLiteralDataGenerator();

            // Disposing pOut at the end of the using closes the literal packet, which must happen
            // before the outer stream is finished.
            using (Stream pOut = pgpLiteralDataGenerator.Open(
                                                                outputstream, // the compressed output stream
                                                                fileMode, fileName, fileLength, lastModified)) // "filename" to store
            {
                BaseLib.PipeAll(fileinputstream, pOut);
            }
        }


        /// <summary>
        /// Write file to LiteralData
        /// </summary>
        /// <param name="outputstream"></param>
        /// <param name="fileMode"></param>
        /// <param name="fileinputstream"></param>
        /// <param name="fileName"></param>
        /// <param name="lastModified"></param>
        private void WriteFileToLiteralDataUnlimited(Stream outputstream, char fileMode, Stream fileinputstream, string fileName, DateTime lastModified)
        {
            PgpLiteralDataGenerator pgpLiteralDataGenerator = new PgpLiteralDataGenerator();

            // The buffer form writes partial-length packets, so the total length need not be known
            // in advance; the 1 MiB array is the packet buffer.
            using (Stream pOut = pgpLiteralDataGenerator.Open(outputstream, fileMode, fileName, lastModified, new byte[1048576])) // some buffering        
            {
                // The read buffer matches the 1 MiB packet buffer; a read of 0 ends the loop, so
                // an empty input produces an empty literal packet.
                const int bufferSize = 1024 * 1024;
                byte[] bytes = new byte[bufferSize];

                int numRead;
                while ((numRead = fileinputstream.Read(bytes, 0, bytes.Length)) > 0)
                    pOut.Write(bytes, 0, numRead);


                // The generator is closed inside the using so the final partial packet is written
                // while pOut is still open.
                if (pgpLiteralDataGenerator != null)
                    pgpLiteralDataGenerator.Close();         
            }
        }


        /// <summary>
        /// Creates a public key ring from the Key store
        /// </summary>
        /// <param name = "keyStore">The key store</param>
        /// <param name = "userId">The user id of the key</param>
        private Stream createPublicRingStream(KeyStore keyStore, string userId)
        {
            // The key store returns encoded key bytes, which are wrapped so they can be parsed
            // like a key file.
            return new MemoryStream(keyStore.GetPublicKeysWithUserId(userId));
        }

        /// <summary>
        /// Creates a public key ring from the Key store
        /// </summary>
        /// <param name = "keyStore">The key store</param>
        /// <param name = "keyId">the Key id of the key</param>
        private Stream createPublicRingStream(KeyStore keyStore, long keyId)
        {
            return new MemoryStream(keyStore.GetPublicKeyWithKeyId(keyId));
        }

        /// <summary>
        /// Creates a secret key ring from the Key store
        /// </summary>
        /// <param name = "keyStore">The key store</param>
        /// <param name = "userId">The user id to search for</param>
        internal Stream createPrivateRingStream(KeyStore keyStore, string userId)
        {
            return new MemoryStream(keyStore.GetSecretKeysWithUserId(userId));
        }

        /// <summary>
        /// Creates a secret key ring from the Key store
        /// </summary>
        /// <param name = "keyStore">The key store</param>
        /// <param name = "keyId">The key id to search for</param>
        internal Stream createPrivateRingStream(KeyStore keyStore, long keyId)
        {
            return new MemoryStream(keyStore.GetSecretKeyWithKeyId(keyId));
        }

        /// <summary>
        /// Writes the memory stream's whole contents, from its start regardless of Position, to
        /// file and then disposes file.
        /// </summary>
        private void MemoryStreamToFile(Stream file, MemoryStream memory)
        {
            using (file)
            {
                byte[] myarray = memory.ToArray();
                long size = memory.Length;
                int k = 0;
                // Copies in chunks of at most 65536 bytes. Example: 150000 bytes go out as 65536,
                // 65536 and 18928.
                byte[] chunk = new byte[65536];
                while (size > 0)
                {
                    int length;
                    if (size > 65536)
                        length = 65536;
                    else
                        length = (int) size;
                    Array.Copy(myarray, k, chunk, 0, length);
                    file.Write(chunk, 0, length);
                    size = size - length;
                    k = k + length;
                }
                // Flush runs before the using disposes file, so all chunks reach it.
                file.Flush();
            }
        }


        internal SymmetricKeyAlgorithmTag PreferredCypher(PgpPublicKey encKey)
        {
            // The configured cipher is the fallback and the target; with
            // overrideKeyAlgorithmPreferences set, the key's own preferences are never read.
            SymmetricKeyAlgorithmTag setCyper = BaseLib.ParseSymmetricAlgorithm(this.Cypher.ToString());
            if (this.overrideKeyAlgorithmPreferences)
                return setCyper;

            SymmetricKeyAlgorithmTag type = SymmetricKeyAlgorithmTag.Null;
            IEnumerator enumerator = encKey.GetSignatures().GetEnumerator();
            // Signatures are scanned only until one yields a recognised algorithm; later
            // signatures on the key are ignored once type is non-zero.
            while (type == SymmetricKeyAlgorithmTag.Null && enumerator.MoveNext())
            {
                PgpSignature current = (PgpSignature)enumerator.Current;
                if ((current.GetHashedSubPackets() != null) && (current.GetHashedSubPackets().GetPreferredSymmetricAlgorithms() != null))
                {
                    IEnumerator preferenceEnumerator = current.GetHashedSubPackets().GetPreferredSymmetricAlgorithms().GetEnumerator();

                    // Within one preference list the last recognised entry wins unless the
                    // configured cipher appears earlier, which stops the scan. Example: list {9,
                    // 8, 7} with configured 8 gives 8; with configured 2 it gives 7.
                    while (preferenceEnumerator.MoveNext())
                    {
                        int preferred = (int)preferenceEnumerator.Current;
                        if (Enum.IsDefined(typeof(SymmetricKeyAlgorithmTag), preferred))
                        {
                            type = (SymmetricKeyAlgorithmTag)preferred;
                        }
                        // Compares against the last recognised value, so an unrecognised entry
                        // after a match still stops the loop only if type already equals the
                        // configured cipher.
                        if (setCyper.Equals(type))
                        {
                            break;
                        }
                    }
                }
            }

            // Zero means no signature carried a recognised preference, so a default is chosen by
            // key kind.
            if (type == SymmetricKeyAlgorithmTag.Null)
            {
                // Version 3 keys fall back to Idea, ECDH keys to Aes256, and any other key to the
                // configured cipher.
                if (encKey.Version == LEGACY_RSA_KEY)
                    type = SymmetricKeyAlgorithmTag.Idea;
                else if (encKey.Algorithm == PublicKeyAlgorithmTag.ECDH)
                    type = SymmetricKeyAlgorithmTag.Aes256;
                else
                    type = setCyper;
            }
            return type;
        }



        private HashAlgorithmTag PreferredHash(PgpPublicKey encKey)
        {
            // Same selection scheme as PreferredCypher, for hashes; -1 marks that no recognised
            // preference was found.
            HashAlgorithmTag setHash = BaseLib.ParseHashAlgorithm(this.Hash.ToString());
            if (this.overrideKeyAlgorithmPreferences)
                return setHash;

            int i = -1;
            IEnumerator enumerator = encKey.GetSignatures().GetEnumerator();

            // Only the first signature that yields a recognised hash is used; the rest are not
            // examined.
            while ((i == -1) && enumerator.MoveNext())
            {
                PgpSignature current = (PgpSignature)enumerator.Current;
                if ((current.GetHashedSubPackets() != null) && (current.GetHashedSubPackets().GetPreferredHashAlgorithms() != null))
                {
                    IEnumerator preferenceEnumerator = current.GetHashedSubPackets().GetPreferredHashAlgorithms().GetEnumerator();

                    // Ends on the configured hash if listed, otherwise on the last recognised
                    // entry of the list.
                    while (preferenceEnumerator.MoveNext())
                    {
                        int preferred = (int)preferenceEnumerator.Current;
                        if (Enum.IsDefined(typeof(HashAlgorithmTag), preferred))
                        {
                            i = preferred;
                        }
                        // Before any recognised entry, i is still -1 and the cast produces a value
                        // that cannot equal a parsed hash, so the loop continues.
                        if (setHash == (HashAlgorithmTag)i)
                        {
                            break;
                        }
                    }
                }
            }
            // With no usable preference, ECDsa keys get Sha512 and all other keys the configured
            // hash.
            if (i == -1)
            {
                if (encKey.Algorithm == PublicKeyAlgorithmTag.ECDsa)
                    return HashAlgorithmTag.Sha512;               
                else
                    return setHash;
            }
            return (HashAlgorithmTag)i;
        }

        internal CompressionAlgorithmTag PreferredCompression(PgpPublicKey encKey)
        {
            // Same scheme again for compression; unlike the two above, a null signature collection
            // is tolerated here.
            CompressionAlgorithmTag setCompression = BaseLib.ParseCompressionAlgorithm(this.Compression.ToString());
            if (this.overrideKeyAlgorithmPreferences)
                return setCompression;

            int i = -1;
            if (encKey.GetSignatures() != null)
            {
                IEnumerator enumerator = encKey.GetSignatures().GetEnumerator();
                while (i == -1 && enumerator.MoveNext())
                {
                    PgpSignature current = (PgpSignature)enumerator.Current;
                    if ((current.GetHashedSubPackets() != null) && (current.GetHashedSubPackets().GetPreferredCompressionAlgorithms() != null))
                    {
                        IEnumerator preferenceEnumerator = current.GetHashedSubPackets().GetPreferredCompressionAlgorithms().GetEnumerator();

                        while (preferenceEnumerator.MoveNext())
                        {
                            int preferred = (int)preferenceEnumerator.Current;
                            if (Enum.IsDefined(typeof(CompressionAlgorithmTag), preferred))
                            {
                                i = preferred;
                            }
                            // Stops at the configured compression, otherwise keeps the last
                            // recognised entry.
                            if (setCompression == (CompressionAlgorithmTag)i)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            // No recognised preference on any signature leaves the configured compression.
            if (i == -1)
            {
                return setCompression;
            }
            return (CompressionAlgorithmTag)i;
        }

        /// <summary>
        /// Writes a marker packet.
        /// </summary>
        internal void writeMarker(BcpgOutputStream bcOut)
        {
            // Marker packet body is the three ASCII bytes of "PGP"; readers skip it, as the
            // decrypt paths here do.
            byte[] bytes = new byte[3] {0x50, 0x47, 0x50};
            // "PGP"
            bcOut.WritePacket(PacketTag.Marker, bytes, true);
        }

        /// <summary>
        /// Throws KeyIsExpiredException for an expired key; a null key or useExpiredKeys set skips
        /// the check.
        /// </summary>
        private void CheckKeyIsExpired(PgpPublicKey key)
        {
            if (key == null)
                return;

            if (this.useExpiredKeys)
                return;

            // no valid seconds - key does not expire
            if (key.GetValidSeconds() <= 0)
                return;
                      

            // the key can expire              
            if (key.CreationTime.AddDays(KeyPairInformation.GetValidDays(key)) < DateTime.Now) // the key has expired
            {
                // Only the first user id is reported in the message; a key without user ids shows
                // empty brackets.
                string userId = string.Empty;
                foreach (string u in key.GetUserIds())
                {
                    userId = u;
                    break;
                }

                Debug("The key {0} is expired", key.KeyId);
                throw new KeyIsExpiredException("The key with Key Id:" + KeyPairInformation.KeyIdToHex(key.KeyId) + " [" + userId + "] has expired. See PGPLib.UseExpiredKeys for more information.");
            }
        }


        /// <summary>
        /// Throws KeyIsRevokedException for a revoked key unless useRevokedKeys is set; a null key
        /// is ignored.
        /// </summary>
        private void CheckKeyIsRevoked(PgpPublicKey key)
        {
            if (key == null)
                return;
            if (this.useRevokedKeys)
                return;

            if (key.IsRevoked())            
            {
                string userId = "";

                // First user id only, for the error text.
                foreach (string u in key.GetUserIds())
                {
                    userId = u;
                    break;
                }

                Debug("The key {0} is revoked", key.KeyId);
                throw new KeyIsRevokedException("The key with Key Id:" + KeyPairInformation.KeyIdToHex(key.KeyId) + " [" + userId + "] is revoked. See PGPLib.UseRevokedKeys for more information.");
            }
        }




        /// <summary>
        /// Gets culture-independent content type as char
        /// </summary>
        /// <returns></returns>
        internal char GetContentType()
        {
            // Maps the configured data type to the literal-data format byte; an unrecognised value
            // falls back to binary.
            switch (this.dataType)
            {
                case ContentDataType.Binary:
                    return PgpLiteralDataGenerator.Binary;

                case ContentDataType.Text:
                    return PgpLiteralData.Text;

                case ContentDataType.Utf8:
                    return PgpLiteralData.Utf8;

                default:
                    return PgpLiteralDataGenerator.Binary;
            }
        }

        /// <summary>
        /// Sets every element of arr to value; an empty array is left unchanged.
        /// </summary>
        private void Fill(string[] arr, string value)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                arr[i] = value;
            }
        }

        private void Tar_Log_Event(object sender, TarEventArgs e)
        {
            Debug(e.Message);            
        }


        /// <summary>
        /// Log messages are only built when a handler is attached.
        /// </summary>
        private void Debug(string message)
        {
            if (this.LogMessageEvent != null)
            {
                LogEventArgs args = new LogEventArgs(message);
                this.LogMessageEvent(this, args);
            }
        }

        private void Debug(string message, string param)
        {
            if (this.LogMessageEvent != null)
            {
                LogEventArgs args = new LogEventArgs(String.Format(message, param));
                this.LogMessageEvent(this, args); }
        }

        /// <summary>
        /// The long argument is a key id and is formatted as hex before insertion.
        /// </summary>
        private void Debug(string message, long param)
        {
            if (this.LogMessageEvent != null)
            {
                LogEventArgs args = new LogEventArgs(String.Format(message, KeyPairInformation.KeyIdToHex(param)));
                this.LogMessageEvent(this, args);
            }
        }

        /// <summary>
        /// Only null is rejected; an empty string passes.
        /// </summary>
        protected void CheckEmptyParam(object parameter, string parameterName)
        {
            if (parameter == null)
            {
                Debug("Parameter {0} is empty", parameterName);
                throw new ArgumentNullException(parameterName);
            }
        }

        /// <summary>
        /// A seekable stream already at its end is rewound to 0 so it can be read again; otherwise
        /// its position is restored after the one-byte probe. Non-seekable streams are left
        /// untouched.
        /// </summary>
        private void RewindMemoryStream(Stream dataStream)
        {
            if (dataStream.CanSeek)
            {
                long currentPosition = dataStream.Position;
                if (dataStream.ReadByte() == -1) // rewind the stream before usage
                {
                    dataStream.Position = 0;
                }
                else
                {
                    dataStream.Position = currentPosition;
                }
            }
        }

        /// <summary>
        /// Imports the public key with a master (primary) key signature into the keyStore
        /// </summary>
        /// <param name="publicKeyFile">the public key file path</param>
        /// <returns>The key pair information</returns>
        public KeyPairInformation AddMasterKey(FileInfo publicKeyFile)
        {
            this.CheckEmptyParam(publicKeyFile, "publicKeyFile");            
            // The stream is disposed after the key is imported.
            using (Stream publicKeyStream = publicKeyFile.OpenRead())
            {
                return this.AddMasterKey(publicKeyStream);
            }            
        }

        #region ClearText Signing

        /// <summary>
        /// Clear text signing string
        /// </summary>
        /// <param name="stringToSign">The string to be signed</param>
        /// <param name="privateKeyFile">the private key to sign the file</param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <param name="hashingAlgorithm">the <see cref="HashAlgorithm"/> to be used</param>
        public string ClearSignString(string stringToSign, FileInfo privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {
            this.CheckEmptyParam(stringToSign, "stringToSign");
            this.CheckEmptyParam(privateKeyFile, "privateKeyFile");
            return this.ClearSignString(stringToSign, privateKeyFile.FullName, privateKeyPassword, hashingAlgorithm);
        }


        /// <summary>
        /// Clear text signing
        /// </summary>
        /// <param name="inputFile">The input file</param>
        /// <param name="privateKeyFile">the private key to sign the file</param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <param name="hashingAlgorithm">the <see cref="HashAlgorithm"/> to be used</param>
        /// <param name="outputFile">The file where the signed data will be written</param>
        public void ClearSignFile(FileInfo inputFile, FileInfo privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm, FileInfo outputFile)
        {
            this.CheckEmptyParam(privateKeyFile, "privateKeyFile");
            this.CheckEmptyParam(inputFile, "inputFile");
            this.CheckEmptyParam(outputFile, "outputFile");

            this.ClearSignFile(inputFile.FullName, privateKeyFile.FullName, privateKeyPassword, hashingAlgorithm.ToString(), outputFile.FullName);
        }

        /// <summary>
        /// Clear text signing
        /// </summary>
        /// <param name="inputFile">The input file</param>
        /// <param name="privateKeyFile">the private key to sign the file</param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <param name="hashingAlgorithm">the <see cref="HashAlgorithm"/> to be used</param>
        /// <param name="outputFile">The file where the signed data will be written</param>
        public void ClearSignFile(string inputFile, string privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm, string outputFile)
        {
            this.ClearSignFile(inputFile, privateKeyFile, privateKeyPassword, hashingAlgorithm.ToString(), outputFile);
        }


        /// <summary>
        /// Clear text signing
        /// </summary>
        /// <param name="inputFileName">The input file</param>
        /// <param name="privateKeyFile">the private key to sign the file</param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <param name="hashingAlgorithm">the name of the hashing algorithm to be used</param>
        /// <param name="outputFileName">The file where the signed data will be written</param>
        public void ClearSignFile(string inputFileName, string privateKeyFile, string privateKeyPassword, string hashingAlgorithm, string outputFileName)
        {
            this.CheckEmptyParam(inputFileName, "inputFileName");
            this.CheckEmptyParam(hashingAlgorithm, "hashingAlgorithm");
            this.CheckEmptyParam(outputFileName, "outputFileName");

            HashAlgorithm selectedHash;
            // An unrecognised hash name, matched case-insensitively, falls back to the configured
            // hash instead of failing.
            if (!Enum.TryParse(hashingAlgorithm, true, out selectedHash))
                selectedHash = this.hash;

            Debug("Clear text signing file {0}", inputFileName);
            Debug("Output file is {0}", outputFileName);
            bool outputCreated = false;
            try
            {
                // Streams are nested so the output file is created only after the input and key
                // have opened.
                using (Stream inputStream = File.OpenRead(inputFileName))
                {
                    using (Stream secretKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
                    {
                        using (Stream outputStream = File.Create(outputFileName))
                        {
                            outputCreated = true;
                            this.ClearSignStream(inputStream, secretKeyStream, privateKeyPassword, selectedHash, outputStream);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure after the output file was created removes it before the exception is rethrown.
                if (outputCreated)
                    File.Delete(outputFileName);
                throw ex;
            }
        }


        /// <summary>
        /// Clear text signing file
        /// </summary>
        /// <param name="inputFileName">The input file</param>
        /// <param name="keyStore">The key store with key pairs</param>
        /// <param name="privateKeyUserId">The user id of the key</param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <param name="hashingAlgorithm">the <see cref="HashAlgorithm"/> to be used</param>
        /// <param name="outputFileName">The file where the signed data will be written</param>
        public void ClearSignFile(string inputFileName, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword,
                                    HashAlgorithm hashingAlgorithm, string outputFileName)
        {
            this.CheckEmptyParam(inputFileName, "inputFileName");
            this.CheckEmptyParam(privateKeyUserId, "privateKeyUserId");
            this.CheckEmptyParam(outputFileName, "outputFileName");

            try
            {
                using (Stream inputStream = File.OpenRead(inputFileName))
                {
                    // The secret keys for the user id come from the key store instead of a file.
                    using (Stream secretKeyStream = createPrivateRingStream(keyStore, privateKeyUserId))
                    {
                        using (Stream outputStream = File.Create(outputFileName))
                        {
                            this.ClearSignStream(inputStream, secretKeyStream, privateKeyPassword, hashingAlgorithm, outputStream);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                File.Delete(outputFileName);
                throw ex;
            }
        }

        /// <summary>
        /// Clear text signing file
        /// </summary>
        /// <param name="inputFileName">The input file</param>
        /// <param name="keyStore">The key store with key pairs</param>
        /// <param name="privateKeyId">The key id of the key</param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <param name="hashingAlgorithm">the <see cref="HashAlgorithm"/> to be used</param>
        /// <param name="outputFileName">The file where the signed data will be written</param>
        public void ClearSignFile(string inputFileName, KeyStore keyStore, long privateKeyId, string privateKeyPassword,
                                    HashAlgorithm hashingAlgorithm, string outputFileName)
        {
            this.CheckEmptyParam(keyStore, "keyStore");
            this.CheckEmptyParam(inputFileName, "inputFileName");
            this.CheckEmptyParam(outputFileName, "outputFileName");
            try
            {
                using (Stream inputStream = File.OpenRead(inputFileName))
                {
                    using (Stream secretKeyStream = createPrivateRingStream(keyStore, privateKeyId))
                    {
                        using (Stream outputStream = File.Create(outputFileName))
                        {
                            this.ClearSignStream(inputStream, secretKeyStream, privateKeyPassword, hashingAlgorithm, outputStream);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                File.Delete(outputFileName);
                throw ex;
            }
        }


        #endregion


        #region PGP 5.0 style ClearText Signing

        /// <summary>
        /// Clear text signing using Version 3 type of signatures.This type of signatures are used mostly by the PGP*i plugins for Outlook and Mozilla
        /// If you do not need to be compatible with this kind of software please use the other methods.
        /// </summary>
        /// <remarks>The file is treated as a binary one and the End-Of-Line symbols are not normalized for cross platform compatibility</remarks>
        /// <param name="inputFile">The input file</param>
        /// <param name="privateKeyFile">the private key to sign the file</param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <param name="hashingAlgorithm">the <see cref="HashAlgorithm"/> to be used</param>
        /// <param name="outputFile">The file where the signed data will be written</param>
        public void ClearSignFileV3(FileInfo inputFile, FileInfo privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm, FileInfo outputFile)
        {
            this.CheckEmptyParam(privateKeyFile, "privateKeyFile");
            this.CheckEmptyParam(inputFile, "inputFile");
            this.CheckEmptyParam(outputFile, "outputFile");
            this.ClearSignFileV3(inputFile.FullName, privateKeyFile.FullName, privateKeyPassword, hashingAlgorithm.ToString(), outputFile.FullName);
        }


        /// <summary>
        /// Clear text signing using version 3 type of signatures.This type of signatures are used mostly by the PGP*i plugins for Outlook and Mozilla.
        /// If you do not need to be compatible with this kind of software please use the other methods.
        /// </summary>
        /// <remarks>The file is treated as a binary one and the End-Of-Line symbols are not normalized for cross platform compatibility</remarks>
        /// <param name="inputFile">The input file</param>
        /// <param name="privateKeyFile">the private key to sign the file</param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <param name="hashingAlgorithm">the <see cref="HashAlgorithm"/> to be used</param>
        /// <param name="outputFile">The file where the signed data will be written</param>
        public void ClearSignFileV3(string inputFile, string privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm, string outputFile)
        {
            // hashingAlgorithm is an enum, so this null check can never fail.
            this.CheckEmptyParam(hashingAlgorithm, "hashingAlgorithm");
            this.ClearSignFileV3(inputFile, privateKeyFile, privateKeyPassword, hashingAlgorithm.ToString(), outputFile);
        }


        /// <summary>
        /// Clear text signing using version 3 type of signatures.This type of signatures are used mostly by the PGP*i plugins for Outlook and Mozilla.
        /// If you do not need to be compatible with this kind of software please use the other methods.
        /// </summary>
        /// <remarks>The file is treated as a binary one and the End-Of-Line symbols are not normalized for cross platform compatibility</remarks>
        /// <param name="inputFileName">The input file</param>
        /// <param name="privateKeyFile">the private key to sign the file</param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <param name="hashingAlgorithm">the name of the <see cref="HashAlgorithm"/> to be used</param>
        /// <param name="outputFileName">The file where the signed data will be written</param>
        public void ClearSignFileV3(string inputFileName, string privateKeyFile, string privateKeyPassword, string hashingAlgorithm, string outputFileName)
        {
            this.CheckEmptyParam(inputFileName, "inputFileName");            
            this.CheckEmptyParam(outputFileName, "outputFileName");
            this.CheckEmptyParam(privateKeyFile, "privateKeyFileName");

            HashAlgorithm selectedHash;
            // Unrecognised names fall back to the configured hash, as in ClearSignFile.
            if (!Enum.TryParse(hashingAlgorithm, true, out selectedHash))
                selectedHash = this.hash;

            Debug("Clear text signing file {0} (version 3 signature, old style)", inputFileName);
            Debug("Output file is {0}", outputFileName);
            try
            {
                using (Stream inputStream = File.OpenRead(inputFileName))
                {
                    using (Stream secretKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
                    {
                        using (Stream outputstream = File.Create(outputFileName))
                        {
                            // Version 3 signing treats input as binary, so line endings stay as
                            // they are.
                            this.ClearSignStreamV3(inputStream, secretKeyStream, privateKeyPassword, selectedHash, outputstream);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                File.Delete(outputFileName);
                throw ex;
            }
        }


        /// <summary>
        /// Clear text signing a string using version 3 type of signatures.This type of signatures are used mostly by the PGP*i plugins for Outlook and Mozilla.
        /// If you do not need to be compatible with this kind of software please use the other methods.
        /// </summary>
        /// <param name="stringToSign">The string to be signed</param>
        /// <param name="privateKeyFile">the private key to sign the file</param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <param name="hashingAlgorithm">the <see cref="HashAlgorithm"/> to be used</param>
        public string ClearSignStringV3(string stringToSign, FileInfo privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {
            this.CheckEmptyParam(stringToSign, "stringToSign");
            this.CheckEmptyParam(privateKeyFile, "privateKeyFile");
            using (Stream privateKeyStream = privateKeyFile.OpenRead())
            {
                return this.ClearSignStringV3(stringToSign, privateKeyStream, privateKeyPassword, hashingAlgorithm);
            }
        }


        #endregion


        #region One Pass Sign and Encrypt/Decrypt and Verify
        /// <summary>
        /// This is the real save way to sign and encrypt a file with two private keys. You must have your and the recepient's public keys in 
        /// order to use this method.
        /// The signing and encryption is done in one pass over the file. 
        /// </summary>
        /// <remarks>
        /// This is the safest method to sign and encrypt file (due to security issues - mostly CVE-2011-0449) <br/>
        /// In previous releases of PGPLib our DecryptAndVerifyFile was able to verify only two layers sign of encrypt operations.<br/>
        /// Current release is supporting multiple signings and encryptions over the same file.
        /// </remarks>
        /// <param name="encryptedFile">The file to be decrypted</param>
        /// <param name="privateKeyFile">The path to the private key</param>
        /// <param name="privateKeyPassword">The privake key password</param>
        /// <param name="publicKeyFile">The public key file</param>
        /// <param name="outputFile">he file where the decrypted data will be written</param>
        /// <returns>True if the signature is verified</returns>
        public SignatureCheckResult DecryptAndVerifyFile(string encryptedFile, string privateKeyFile, string privateKeyPassword, string publicKeyFile, string outputFile)
        {
            CheckEmptyParam(encryptedFile, "encryptedFile");
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(publicKeyFile, "publicKeyFile");
            CheckEmptyParam(outputFile, "outputFile");
            this.Debug("Decrypting and verifying in one pass " + encryptedFile);            
            this.Debug("Decrypting to " + outputFile);

            try
            {
                // Each argument may be a file path or the armored text itself.
                using (Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFileName"),
                                publicKeyStream = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFileName"),
                                encryptedDataStream = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFileName"))
                {
                    using (FileStream outputFileStream = File.Create(outputFile))
                    {
                        return this.DecryptAndVerifyStream(
                                    encryptedDataStream, privateKeyStream,
                                    privateKeyPassword, publicKeyStream, outputFileStream);
                    }
                }
            }
            catch (Exception ex)
            {
                // The partial output is deleted on any failure, including a failed signature
                // parse.
                File.Delete(outputFile);
                throw ex;
            }
        }


        /// <summary>
        /// Decrypt and verify file using PBE (password based encryption)
        /// </summary>
        /// <param name="encryptedFile">the path to the encrypted file</param>
        /// <param name="decryptionPassword">the password to decrypt the data</param>
        /// <param name="publicKeyFile">the public key to verify the file</param>
        /// <param name="outputFile">The decrypted and verified file</param>
        /// <returns>The signature check result</returns>
        public SignatureCheckResult DecryptAndVerifyFilePBE(string encryptedFile, string decryptionPassword, string publicKeyFile, string outputFile)
        {
            CheckEmptyParam(encryptedFile, "encryptedFile");            
            CheckEmptyParam(publicKeyFile, "publicKeyFile");
            CheckEmptyParam(outputFile, "outputFile");
            this.Debug("Decrypting and verifying in one pass " + encryptedFile);
            this.Debug("Decrypting to " + outputFile);
            using (Stream encryptedDataStream = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile"))
            {
                using (FileStream fileOutputStream = File.Create(outputFile))
                {
                    using (Stream publicKeyStream = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
                    {
                        // The decoder stream detects armored input; clear-signed text is verified
                        // directly and never reaches the packet parser.
                        Stream pgpF = BaseLib.GetDecoderStream(encryptedDataStream);
                        if (pgpF is ArmoredInputStream)
                        {
                            ArmoredInputStream ais = (ArmoredInputStream)pgpF;
                            if (ais.IsClearText())
                            {
                                this.Debug("Clear text signed data found");
                                ClearSignedHelper clearSigned = new ClearSignedHelper();
                                // Clear-signed data has no encryption, so the password is not used
                                // on this path.
                                return clearSigned.verify(ais, null, publicKeyStream, fileOutputStream);
                            }
                        }

                        SignatureCheck result = new SignatureCheck();

                        try
                        {
                            PgpObjectFactory pgpFact = new PgpObjectFactory(pgpF);
                            object message = null; // or PgpEncryptedDataList enc (If the data is not compressed or signed e.g. encrypted by PGP 5.0)
                            // An IOException on the first packet means the input is not OpenPGP
                            // and is reported as NonPGPDataException.
                            try
                            {
                                message = pgpFact.NextPgpObject();
                            }
                            catch (IOException asciiex)
                            {
                                throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", asciiex);
                            }

                            // Only one leading marker packet is skipped; the next object must be
                            // the real message.
                            if (message is PgpMarker)
                            {
                                this.Debug("Skipping marker packet.");
                                message = pgpFact.NextPgpObject(); // marker packet is present - cycle again
                            }

                            // The message may start at any layer: encrypted, compressed, literal
                            // or signed, and each is handled from that point.
                            if (message is PgpEncryptedDataList)
                            {
                                PgpEncryptedDataList pedDataList = (PgpEncryptedDataList)message;
                                ParsePBEEncryptedData(pedDataList, true, result, decryptionPassword, null, publicKeyStream, fileOutputStream);
                            }
                            else
                                if (message is PgpCompressedData)
                                {
                                    PgpCompressedData compressedData = (PgpCompressedData)message;
                                    ParseCompressedData(compressedData, true, result, null, publicKeyStream, fileOutputStream);
                                }
                                else
                                    if (message is PgpLiteralData)
                                    {
                                        PgpLiteralData literalData = (PgpLiteralData)message;
                                        // Bare literal data carries no signature, so result keeps
                                        // its initial value.
                                        this.ParseLiteralData(literalData, fileOutputStream);
                                    }
                                    else
                                        if (message is PgpOnePassSignatureList)
                                        {
                                            PgpOnePassSignatureList onePassSigList = (PgpOnePassSignatureList)message;
                                            ParseSignedData(onePassSigList, pgpFact, null, publicKeyStream, fileOutputStream, result);
                                        }
                                        else
                                            if (message is PgpSignatureList)
                                            {
                                                PgpSignatureList onePassSigList = (PgpSignatureList)message;
                                                this.ParseSignedDataVersion3(onePassSigList, pgpFact, null, publicKeyStream, fileOutputStream, result);
                                            }
                                            else
                                            {
                                                throw new NonPGPDataException("Unknown message format: " + message);
                                            }

                            return result.result;
                        }
                        catch (PgpException ex)
                        {
                            this.Debug("PGPException " + ex);
                            fileOutputStream.Dispose();
                            File.Delete(outputFile);
                            throw BaseLib.newPGPException(ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decrypt and verify string
        /// </summary>
        /// <param name="inputString">the string to decrypt and verify</param>
        /// <param name="privateKey">the private key to use for decrypting the string (the private key to which the message is encrypted)</param>
        /// <param name="privateKeyPassword">the private key password</param>
        /// <param name="publicKey">The public key to use for signature verification (the key to which the message is signed)</param>
        /// <param name="outputString">The decrypted string</param>
        /// <returns>True if the signature is verified</returns>
        public SignatureCheckResult DecryptAndVerifyString(string inputString, string privateKey, string privateKeyPassword, string publicKey, out string outputString)
        {
            CheckEmptyParam(inputString, "inputString");
            using (Stream encrypted = BaseLib.ReadFileOrAsciiString(inputString, "inputString"))
            {
                // Output is buffered in memory with 1 MiB initial capacity and decoded as UTF-8
                // only after a successful decrypt.
                using (MemoryStream outputData = new MemoryStream(1048576))
                {
                    using (Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKey, "privateKey"))
                    {
                        using (Stream publicKeyStream = BaseLib.ReadFileOrAsciiString(publicKey, "publicKey"))
                        {
                            // outputString must be assigned before any exception can leave the
                            // method, since it is an out parameter.
                            outputString = string.Empty;
                            SignatureCheckResult result = DecryptAndVerifyStream(encrypted, privateKeyStream, privateKeyPassword,
                                                             publicKeyStream, outputData);
                            outputString = BaseLib.UTF8GetString(outputData.ToArray());
                            return result;
                        }
                    }
                }
            }            
        }

        /// <summary>
        /// Decrypt and verify string
        /// </summary>
        /// <param name="inputString">the string to decrypt and verify</param>
        /// <param name="privateKeyFile">the private key to use for decrypting the string (the private key to which the message is encrypted)</param>
        /// <param name="privateKeyPassword">the private key password</param>
        /// <param name="publicKeyFile">The public key to use for signature verification (the key to which the message is signed)</param>
        /// <param name="outputString">The decrypted string</param>
        /// <returns>True if the signature is verified</returns>
        public SignatureCheckResult DecryptAndVerifyString(string inputString, FileInfo privateKeyFile, string privateKeyPassword, FileInfo publicKeyFile, out string outputString)
        {
            CheckEmptyParam(inputString, "inputString");
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(publicKeyFile, "publicKeyFile");
            outputString = string.Empty;
            using (Stream encrypted = BaseLib.ReadFileOrAsciiString(inputString, "inputString"))
            {
                using (MemoryStream outputData = new MemoryStream(1048576))
                {
                    using (Stream privateKeyStream = privateKeyFile.OpenRead())
                    {
                        using (Stream publicKeyStream = publicKeyFile.OpenRead())
                        {
                            SignatureCheckResult result = DecryptAndVerifyStream(encrypted,
                                       privateKeyStream, privateKeyPassword,
                                       publicKeyStream, outputData);
                            outputString = BaseLib.UTF8GetString(outputData.ToArray());
                            return result;
                        }
                    }
                }
            }           
        }

        /// <summary>
        /// This is the real save way to sign and encrypt a file with two private keys. You must have your and the recepient's public keys in 
        /// order to use this method.
        /// The signing and encryption is done in one pass over the file. This is the safest method to sign and encrypt file (due to security issues). 
        /// In previous releases of PGPLib our DecryptAndVerifyFile was able to verify only two layers sign of encrypt operations.Current release is supporting multiple signings and encryptions over the same file.
        /// </summary>
        /// <param name="encryptedFile">the file to decrypt and verify</param>
        /// <param name="keyStore">The <see cref="KeyStore" /> with the keys</param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <param name="outputFile">The file where the decrypted data will be written</param>
        /// <returns>True if the signature is verified</returns>
        public SignatureCheckResult DecryptAndVerifyFile(string encryptedFile, KeyStore keyStore, string privateKeyPassword, string outputFile)
        {
            CheckEmptyParam(keyStore, "keyStore");            
            CheckEmptyParam(outputFile, "outputFile");

            Debug("Decrypting and verifying in one step file " + encryptedFile);
            Debug("Decrypting and verifying to " + outputFile);

            try
            {
                // The output file is created before the input is opened, so a missing input still
                // removes it in the catch.
                using (FileStream fileOutputStream = File.Create(outputFile))
                {

                    using (Stream encryptedDataStream = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile"))
                    {                        
                        return DecryptAndVerifyStream(encryptedDataStream, keyStore, privateKeyPassword, fileOutputStream);
                    }
                }
            }
            catch (Exception ex)
            {
                File.Delete(outputFile);
                throw ex;
            }
        }


        /// <summary>
        /// Decrypt and verify file using PBE (password based encryption)
        /// </summary>
        /// <param name="encryptedFile">the path to the encrypted file</param>
        /// <param name="keyStore">The key store with keys</param>
        /// <param name="decryptionPassword">the password to decrypt the data</param>
        /// <param name="outputFile">The decrypted and verified file</param>
        /// <returns>The signature check result</returns>
        public SignatureCheckResult DecryptAndVerifyFilePBE(string encryptedFile, KeyStore keyStore, string decryptionPassword, string outputFile)
        {
            CheckEmptyParam(keyStore, "keyStore");            
            CheckEmptyParam(outputFile, "outputFile");
            this.Debug("Decrypting and verifying in one step file " + encryptedFile);
            this.Debug("Decrypting and verifying to " + outputFile);
            using (Stream encryptedDataStream = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile"))
            {
                using (FileStream fileOutputStream = File.Create(outputFile))
                {
                    Stream pgpF = BaseLib.GetDecoderStream(encryptedDataStream);
                    if (pgpF is ArmoredInputStream)
                    {
                        ArmoredInputStream ais = (ArmoredInputStream)pgpF;
                        if (ais.IsClearText())
                        {
                            this.Debug("Clear text signed data found");
                            ClearSignedHelper clearSigned = new ClearSignedHelper();                            
                            return clearSigned.verify(ais, keyStore, null, fileOutputStream);
                        }
                    }

                    try
                    {
                        PgpObjectFactory pgpFact = new PgpObjectFactory(pgpF);
                        object message = null; // or PgpEncryptedDataList enc (If the data is not compressed or signed e.g. encrypted by PGP 5.0)
                        try
                        {
                            message = pgpFact.NextPgpObject();
                        }
                        catch (IOException asciiex)
                        {
                            throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", asciiex);
                        }

                        if (message is PgpMarker)
                        {
                            this.Debug("Skipping marker packet.");
                            message = pgpFact.NextPgpObject(); // marker packet is present - cycle again
                        }


                        // result is created after the marker skip; the clear-text path above
                        // returns its own result.
                        SignatureCheck result = new SignatureCheck();

                        if (message is PgpEncryptedDataList)
                        {
                            PgpEncryptedDataList pgpED = (PgpEncryptedDataList)message;
                            ParsePBEEncryptedData(pgpED, true, result, decryptionPassword, keyStore, null, fileOutputStream);
                        }
                        else
                            if (message is PgpCompressedData)
                            {
                                PgpCompressedData compressedData = (PgpCompressedData)message;
                                ParseCompressedData(compressedData, true, result, keyStore, null, fileOutputStream);
                            }
                            else
                                if (message is PgpOnePassSignatureList)
                                {
                                    PgpOnePassSignatureList onePassSigList = (PgpOnePassSignatureList)message;
                                    ParseSignedData(onePassSigList, pgpFact, keyStore, null, fileOutputStream, result);
                                }
                                else
                                    if (message is PgpSignatureList)
                                    {
                                        PgpSignatureList onePassSigList = (PgpSignatureList)message;
                                        this.ParseSignedDataVersion3(onePassSigList, pgpFact, keyStore, null, fileOutputStream, result);
                                    }
                                    else
                                        if (message is PgpLiteralData)
                                        {
                                            this.Debug("Literal data packet only");
                                            PgpLiteralData literalData = (PgpLiteralData)message;
                                            // The explicit null cast picks the overload that takes
                                            // a one-pass signature, so no verification runs.
                                            ParseLiteralData(literalData, (PgpOnePassSignature)null, fileOutputStream);
                                        }
                                        else
                                        {
                                            throw new NonPGPDataException("Unknown message format: " + message);
                                        }

                        return result.result;
                    }
                    catch (PgpException ex)
                    {
                        this.Debug("PGPException " + ex);
                        // As in the file-key overload, only PgpException deletes the partial
                        // output.
                        fileOutputStream.Dispose();
                        File.Delete(outputFile);
                        throw BaseLib.newPGPException(ex);
                    }
                }
            }
        }
        #endregion
    }
}
