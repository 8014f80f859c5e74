/*
 * Helper members for the PGP library, covering key checks, algorithm choice, literal-data output,
 * logging and argument checks. The key-flag checks run over a public key's self-signatures, and
 * GetSigningSecretKey picks the first usable signing key out of a secret key bundle. The three
 * Get…Preferred… methods follow one pattern: they return the configured algorithm when
 * useConfiguredAlgorithms is set, and otherwise read the preference lists in the key's signatures,
 * falling back to a default. The literal-data writers wrap input bytes in a literal packet, and
 * the check methods raise typed exceptions after logging through logEvent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Pgp.Logging;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;
using System.Reflection;
namespace CalvoRia.Pgp
{
     public partial class PGPLib
    {
        /// <summary>
        /// Returns true only when every relevant signature passes SignatureHasRequiredKeyFlags. A
        /// master key is judged by its certification signatures (one pass per type in
        /// certificationSignatureTypes), and a subkey by its subkey binding signatures. A key with
        /// no such signatures passes, and one failing signature is enough to reject it.
        /// </summary>
        private static bool HasRequiredKeyFlags(PgpPublicKey key, int keyFlagValue)
        {
            if (key.IsMasterKey)
            {
                for (int i = 0; i != certificationSignatureTypes.Length; i++)
                {
                    IEnumerator sigEnum = key.GetSignaturesOfType(certificationSignatureTypes[i]).GetEnumerator();
                    while (sigEnum.MoveNext())
                    {
                        PgpSignature s = (PgpSignature)sigEnum.Current;
                        if (!SignatureHasRequiredKeyFlags(s, keyFlagValue))
                        {
                            return false;
                        }
                    }
                }
            }
            else
            {
                IEnumerator sigEnum = key.GetSignaturesOfType(PgpSignature.SubkeyBinding).GetEnumerator();
                while (sigEnum.MoveNext())
                {
                    PgpSignature s = (PgpSignature)sigEnum.Current;
                    if (!SignatureHasRequiredKeyFlags(s, keyFlagValue))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// A signature passes when its hashed subpackets carry no KeyFlags subpacket. When they do
        /// carry one, it passes only if the flags share a bit with keyFlagValue. For example, flags
        /// 12 with keyFlagValue 2 gives 12 &amp; 2 = 0, so it is rejected. Flags 3 with
        /// keyFlagValue 2 gives 2, so it passes.
        /// </summary>
        private static bool SignatureHasRequiredKeyFlags(PgpSignature sig, int keyFlagValue)
        {
            if (sig.GetHashedSubPackets() != null || sig.GetUnhashedSubPackets() != null)
            {
                PgpSignatureSubpacketVector vector = sig.GetHashedSubPackets();
                if (vector.HasSubpacket(SignatureSubpacketTag.KeyFlags))
                {
                    if ((vector.GetKeyFlags() & keyFlagValue) == 0)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Scans rings and their keys in bundle order and returns the first key that can sign and
        /// carries private key material, so a public-only stub is skipped. If no key qualifies, a
        /// WrongPrivateKeyException is thrown instead of returning null.
        /// </summary>
        internal static PgpSecretKey GetSigningSecretKey(Stream stream, string passphrase)
        {
            #region reading the private key
            PgpSecretKeyRingBundle secretKeyRingBundle = PgpHelper.ReadSecretKeyBundle(stream, passphrase);

            PgpSecretKey pgpSecKey = null;

            IEnumerator rIt = secretKeyRingBundle.GetKeyRings().GetEnumerator();
            // Both loop conditions test pgpSecKey so the scan stops at the first match in both
            // loops.
            while (pgpSecKey == null && rIt.MoveNext())
            {
                PgpSecretKeyRing kRing = (PgpSecretKeyRing)rIt.Current;
                IEnumerator kIt = kRing.GetSecretKeys().GetEnumerator();
                while (pgpSecKey == null && kIt.MoveNext())
                {
                    PgpSecretKey key = ((PgpSecretKey)kIt.Current);

                    if (key.IsSigningKey && !key.IsPrivateKeyEmpty)
                    {
                        pgpSecKey = key;
                    }
                }
            }

            if (pgpSecKey == null)
            {
                throw new WrongPrivateKeyException("Check the submitted key file. No valid signing key was found.");
            }
            #endregion
            return pgpSecKey;
        }
        
        
        #region compatibility
        /// <summary>
        /// Writes a literal packet whose header declares length up front, so length must equal the
        /// number of bytes left in inputStream. Disposing pOut ends the packet.
        /// </summary>
        private void WriteLiteralDataWithLength(Stream outStream, char fileType, Stream inputStream, string fileName, long length, DateTime dataTime)
        {
            PgpLiteralDataGenerator pgpLiteralDataGenerator = new PgpLiteralDataGenerator();


            using (Stream pOut = pgpLiteralDataGenerator.Open(
                   outStream, fileType, fileName, length, dataTime))
            {
                PgpHelper.PipeAll(inputStream, pOut);
            }
        }

        /// <summary>
        /// Writes a literal packet of unknown length using the generator's partial-length form with
        /// a 64 KiB buffer, so the input size need not be known in advance.
        /// </summary>
        private void WriteLiteralDataStreamed(Stream outStream, char fileType, Stream inputStream, string fileName, DateTime dataTime)
        {
            PgpLiteralDataGenerator literalDataGen = new PgpLiteralDataGenerator();

            using (Stream literalOutStream = literalDataGen.Open(outStream, fileType, fileName, dataTime, new byte[65536]))
            {
                byte[] byteArray = new byte[65536];
                int read = 0;
                // Copies in 64 KiB chunks until Read returns 0, which is the only end-of-input
                // signal, so a short read does not end the copy early.
                while ((read = inputStream.Read(byteArray, 0, byteArray.Length)) > 0)
                {
                    literalOutStream.Write(byteArray, 0, read);
                }
                // Closes the generator so the literal packet is ended before the stream is
                // disposed.
                if (literalDataGen != null)
                    literalDataGen.Close();

            }
        }

        /// <summary>
        /// These four helpers wrap the key store's byte arrays in new MemoryStreams positioned at
        /// 0, ready to be parsed as key data.
        /// </summary>
        private Stream GetPublicKeysStreamByUserId(KeyStore keyStore, string userID)
        {
            return new MemoryStream(keyStore.GetPublicKeysWithUserId(userID));
        }

        private Stream GetPublicKeyStreamByKeyId(KeyStore keyStore, long keyID)
        {
            return new MemoryStream(keyStore.GetPublicKeyWithKeyId(keyID));
        }

        internal Stream GetSecretKeysStreamByUserId(KeyStore keyStore, string userID)
        {
            return new MemoryStream(keyStore.GetSecretKeysWithUserId(userID));
        }

        internal Stream GetSecretKeyStreamByKeyId(KeyStore keyStore, long keyID)
        {
            return new MemoryStream(keyStore.GetSecretKeyWithKeyId(keyID));
        }

        /// <summary>
        /// Copies bIn's contents from offset 0 up to Length into output in 64 KiB chunks, whatever
        /// bIn's current Position is. The using block means output is disposed here, so the caller
        /// gives up the stream. GetBuffer avoids the extra copy ToArray would make.
        /// </summary>
        private void WriteMemoryStreamAndClose(Stream output, MemoryStream bIn)
        {
            using (Stream outputStream = output)
            {
                long remain;
                int chunk;

                byte[] ba = new byte[65536];
                remain = bIn.Length;
                int srcOffset = 0;

                // For example, Length 150000 is written as 65536, 65536 and then 18928 bytes,
                // after which remain reaches 0.
                while (remain > 0)
                {
                    if (remain > 65536)
                    {
                        chunk = 65536;
                    }
                    else
                    {
                        chunk = (int)remain;
                    }

                    //source, srcOffset, destination, destOffset, chunk
                    Array.Copy(
                        bIn.GetBuffer(),
                        srcOffset,
                        ba,
                        0,
                        chunk);
                    outputStream.Write(ba, 0, chunk);

                    remain -= chunk;
                    srcOffset += chunk;

                }
                outputStream.Flush();
                outputStream.Close();
            }
        }


        /// <summary>
        /// Wraps a whole file in a literal packet named after the file, with the file's length as
        /// the declared size and its last write time as the packet date. The input is closed before
        /// the packet stream.
        /// </summary>
        private static void WriteFileAsLiteralData(Stream outStream, char fileType, FileInfo fileInfo)
        {
            Stream inputStream = fileInfo.OpenRead();

            PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();
            Stream pOut = lData.Open(outStream, fileType, fileInfo.Name, fileInfo.Length, fileInfo.LastWriteTime);

            PgpHelper.PipeAll(inputStream, pOut);

            inputStream.Close();
            pOut.Close();
        }

        /// <summary>
        /// Chooses the session cipher for a recipient. With no preference found, it falls back to
        /// IDEA for version 3 keys, AES-256 for ECDH keys, and the configured Cypher for all
        /// others.
        /// </summary>
        internal SymmetricKeyAlgorithmTag GetPreferredSymmetricAlgorithm(PgpPublicKey publicKey)
        {
            SymmetricKeyAlgorithmTag foundCompatibleCypher;

            SymmetricKeyAlgorithmTag algorithmTag = PgpHelper.ToSymmetricKeyAlgorithm(Convert.ToString(Cypher));
            if (useConfiguredAlgorithms)
            {
                return algorithmTag;
            }
            else
            {
                foundCompatibleCypher = 0;
                IEnumerator signatures = publicKey.GetSignatures().GetEnumerator();
                // Only the first signature that yields a defined algorithm counts, because the
                // outer loop stops once foundCompatibleCypher leaves 0.
                while (foundCompatibleCypher == 0 && signatures.MoveNext())
                {
                    PgpSignature certification = (PgpSignature)signatures.Current;
                    if (!(certification.GetHashedSubPackets() == null)
                        && !(certification.GetHashedSubPackets().GetPreferredSymmetricAlgorithms() == null))
                    {
                        // Each defined entry overwrites the candidate, and the walk stops early on
                        // the configured algorithm. So the result is the configured cipher if it
                        // is listed, and otherwise the last defined entry. For example, with
                        // Aes256 configured and the list 7, 3, 2, the result is 2 (TripleDes).
                        foreach (int i in certification.GetHashedSubPackets().GetPreferredSymmetricAlgorithms())
                        {
                            if (Enum.IsDefined(typeof(SymmetricKeyAlgorithmTag), i))
                            {
                                foundCompatibleCypher = (SymmetricKeyAlgorithmTag)i;
                            }
                            if (algorithmTag.Equals(foundCompatibleCypher))
                            {
                                break;
                            }
                        }
                    }
                }
                if (foundCompatibleCypher == 0)
                {
                    if (publicKey.Version == 3)
                    {
                        foundCompatibleCypher = SymmetricKeyAlgorithmTag.Idea;
                    }
                    else if (publicKey.Algorithm == PublicKeyAlgorithmTag.ECDH)
                    {
                        foundCompatibleCypher = SymmetricKeyAlgorithmTag.Aes256;
                    }
                    else
                    {
                        foundCompatibleCypher = algorithmTag;
                    }
                }
                return foundCompatibleCypher;
            }
        }

        /// <summary>
        /// Works like GetPreferredSymmetricAlgorithm but uses -1 as the "none found" marker. When
        /// no signature lists a defined hash, ECDsa keys get Sha512 and all other keys get the
        /// configured Hash.
        /// </summary>
        private HashAlgorithmTag GetPreferredHashAlgorithm(PgpPublicKey publicKey)
        {
            int foundCompatibleHashAlgorithm;

            HashAlgorithmTag algorithmTag = PgpHelper.ToHashAlgorithm(Convert.ToString(Hash));
            if (useConfiguredAlgorithms)
            {
                return algorithmTag;
            }
            else
            {
                foundCompatibleHashAlgorithm = -1;
                IEnumerator signatures = publicKey.GetSignatures().GetEnumerator();
                while (foundCompatibleHashAlgorithm == -1 && signatures.MoveNext())
                {
                    PgpSignature certification = (PgpSignature)signatures.Current;
                    if ((certification.GetHashedSubPackets() != null)
                        && (certification.GetHashedSubPackets().GetPreferredHashAlgorithms() != null))
                    {
                        // The configured hash wins if listed, and otherwise the last defined entry
                        // in the list is kept.
                        foreach (int i in certification.GetHashedSubPackets().GetPreferredHashAlgorithms())
                        {
                            if (Enum.IsDefined(typeof(HashAlgorithmTag), i))
                            {
                                foundCompatibleHashAlgorithm = i;
                            }

                            if ((int)algorithmTag == foundCompatibleHashAlgorithm)
                            {
                                break;
                            }
                        }
                    }
                }
                if (foundCompatibleHashAlgorithm == -1)
                {
                    if (publicKey.Algorithm == PublicKeyAlgorithmTag.ECDsa)
                    {
                        return HashAlgorithmTag.Sha512;
                    }
                    return algorithmTag;
                }
                return (HashAlgorithmTag)foundCompatibleHashAlgorithm;
            }
        }

        /// <summary>
        /// Same selection as the other preference methods: the configured compression if the key
        /// lists it, else the last defined entry of the first usable list, else the configured
        /// Compression.
        /// </summary>
        internal CompressionAlgorithmTag GetPreferredCompressionAlgorithm(PgpPublicKey publicKey)
        {
            int foundCompatibleCompressionAlgorithm;
            CompressionAlgorithmTag compressionAlgorithmTag = PgpHelper.ToCompressionAlgorithm(Convert.ToString(Compression));
            if (useConfiguredAlgorithms)
            {
                return compressionAlgorithmTag;
            }
            else
            {
                foundCompatibleCompressionAlgorithm = -1;
                IEnumerator signatures = publicKey.GetSignatures().GetEnumerator();
                while (foundCompatibleCompressionAlgorithm == -1 && signatures.MoveNext())
                {
                    PgpSignature certification = (PgpSignature)signatures.Current;
                    if ((certification.GetHashedSubPackets() != null)
                        && (certification.GetHashedSubPackets().GetPreferredCompressionAlgorithms() != null))
                    {
                        foreach (int i in certification.GetHashedSubPackets().GetPreferredCompressionAlgorithms())
                        {
                            if (Enum.IsDefined(typeof(CompressionAlgorithmTag), i))
                            {
                                foundCompatibleCompressionAlgorithm = i;
                            }

                            if ((int)compressionAlgorithmTag == foundCompatibleCompressionAlgorithm)
                            {
                                break;
                            }
                        }
                    }
                }
                if (foundCompatibleCompressionAlgorithm == -1)
                {
                    return compressionAlgorithmTag;
                }
                return (CompressionAlgorithmTag)foundCompatibleCompressionAlgorithm;
            }
        }

        /// <summary>
        /// Writes a marker packet holding the bytes 'P','G','P' by calling BcpgOutputStream's
        /// non-public header writer through reflection. It invokes the first 3-parameter instance
        /// method whose name ends in WriteStreamHeader, passing true as the third argument. If no
        /// such method exists, nothing is written and no error is raised.
        /// </summary>
        internal void WriteMarkerPacket(BcpgOutputStream outputStream)
        {
            byte[] ascii = new byte[] { (byte)'P', (byte)'G', (byte)'P' };

            MethodInfo[] methods = typeof(BcpgOutputStream).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic);

            foreach (MethodInfo method in methods)
            {
                if (method.Name.EndsWith("WriteStreamHeader") && method.GetParameters().Length == 3)
                {
                    method.Invoke(outputStream, new object[] { PacketTag.Marker, ascii, true });
                    break;
                }
            }
        }
        #endregion
        #region check methods
        /// <summary>
        /// Does nothing for a null key or when skipRevocationCheck is set. For a revoked key it
        /// logs the hex key ID and throws KeyIsRevokedException naming the key's first user ID, or
        /// an empty string if it has none.
        /// </summary>
        private void CheckKeyNotRevoked(PgpPublicKey pub)
        {

            if (pub != null)
            {

                if (!skipRevocationCheck)
                {
                    if (pub.IsRevoked())
                    {
                        string userId = String.Empty;
                        IEnumerator userE = pub.GetUserIds().GetEnumerator();

                        if (userE.MoveNext())
                            userId = (string)userE.Current;

                        logEvent("The key {0} is revoked", pub.KeyId);

                        throw new KeyIsRevokedException("This key - " + KeyPairInformation.KeyIdToHex(pub.KeyId) + ", belonging to \"" + userId + "\" is revoked");
                    }
                }
            }
        }

        /// <summary>
        /// Only keys with positive ValidDays are checked, so a key reporting 0 is never treated as
        /// expired. Expiry is creation time plus KeyPairInformation.GetValidDays, compared against
        /// local DateTime.Now. The exception names the first user ID, as in CheckKeyNotRevoked.
        /// </summary>
        private void CheckKeyNotExpired(PgpPublicKey pub)
        {
            if (pub != null)
            {

                if (!skipExpiryCheck)
                {

                    if (pub.ValidDays > 0)
                    {
                        if (pub.CreationTime.AddDays(KeyPairInformation.GetValidDays(pub)) < DateTime.Now)
                        {
                            string userId = String.Empty;
                            IEnumerator userE = pub.GetUserIds().GetEnumerator();

                            if (userE.MoveNext())
                                userId = (string)userE.Current;

                            logEvent("The key {0} is expired", pub.KeyId);

                            throw new KeyIsExpiredException("This key - " + KeyPairInformation.KeyIdToHex(pub.KeyId) + ", belonging to \"" + userId + "\" is expired");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps contentType to the one-character format code used in literal packets. Any value not
        /// listed falls back to binary 'b'.
        /// </summary>
        internal char GetContentTypeCode()
        {
            switch (contentType)
            {
                case ContentDataType.Binary: return 'b';
                case ContentDataType.Text: return 't';
                case ContentDataType.Utf8: return 'u';

                default: return 'b';
            }
        }

        private void FillArray(string[] array, string value)
        {
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = value;
            }
        }
        #endregion

        #region logging
        /// <summary>
        /// Forwards progress messages from a message source into the same log handler.
        /// </summary>
        private void LogFromMessageSource(object sender, ProgressEventArgs e)
        {
            logEvent(e.GetMessage());
        }
        /// <summary>
        /// Each logEvent overload is a no-op when no logHandler is attached, so logging never fails
        /// for lack of a listener.
        /// </summary>
        private void logEvent(string message)
        {
            if (logHandler != null)
            {
                LogEventArgs logEventArgs = new LogEventArgs(message);
                logHandler(this, logEventArgs);
            }
        }

        private void logEvent(string message, string param)
        {
            if (logHandler != null)
            {
                LogEventArgs logEventArgs = new LogEventArgs(String.Format(message, param));
                logHandler(this, logEventArgs);
            }
        }
        /// <summary>
        /// The long is treated as a key ID and formatted as hex before being put into the message.
        /// </summary>
        private void logEvent(string message, long param)
        {
            if (logHandler != null)
            {
                LogEventArgs logEventArgs = new LogEventArgs(String.Format(message, KeyPairInformation.KeyIdToHex(param)));

                logHandler(this, logEventArgs);
            }
        }
        #endregion

        #region helper methods
        /// <summary>
        /// Logs the parameter name before throwing, so the failure shows up in the log handler as
        /// well as in the exception.
        /// </summary>
        private void ThrowIfNull(object variable, String name)
        {
            if (variable == null)
            {
                logEvent("{0} can not be null", name);
                throw new ArgumentNullException(name);
            }
        }

        /// <summary>
        /// Probes a seekable stream by reading one byte. If it is already at its end, as with a
        /// MemoryStream just written to, Position is reset to 0 so the data can be read from the
        /// start. Otherwise the original position is restored. Non-seekable streams are left
        /// untouched.
        /// </summary>
        private void RewindIfEmpty(Stream inputStream)
        {
            if (inputStream.CanSeek)
            {
                long tempPosition = inputStream.Position;
                int firstByte = inputStream.ReadByte();

                if (firstByte == -1)
                {
                    inputStream.Position = 0;
                }
                else
                {
                    inputStream.Position = tempPosition;
                }
            }
        }
        #endregion
    }
}
