namespace CalvoRia.Pgp.Inspect
{
    using Org.BouncyCastle.Bcpg;
    using Org.BouncyCastle.Bcpg.OpenPgp;
    using CalvoRia.Pgp.Exceptions;
    using Org.BouncyCastle.Security;
    using System;
    using System.Collections;
    using System.IO;

    /// <summary>
    /// Provides methods for listing the content of an PGP file
    /// </summary>
    public sealed class PGPInspectLib
    {
        /// <summary>
        /// Determines if a file was encrypted using the Public key encryption
        /// </summary>
        /// <param name="encryptedFile">the file to inspect</param>
        /// <returns>true if the file was encrypted using the Public key encryption</returns>
        public bool IsPublicKeyEncrypted(FileInfo encryptedFile)
        {
            // The file is read through once and closed even when parsing throws.
            using (Stream encryptedStream = encryptedFile.OpenRead())
            {
                return this.IsPublicKeyEncrypted(encryptedStream);
            }
        }

        /// <summary>
        /// Determines if a stream was encrypted using the Public key encryption
        /// </summary>
        /// <param name="encryptedStream">the stream to inspect</param>
        /// <returns>true if the stream was encrypted using the Public key encryption</returns>
        public bool IsPublicKeyEncrypted(Stream encryptedStream)
        {
            // Leading bytes before the OpenPGP data are removed before decoding. Without this step
            // the factory would fail on the first packet. IsPBEEncrypted and the signature methods
            // do not strip them, so they depend on the data starting at the beginning of the
            // stream.
            encryptedStream = PgpHelper.StripNonOpenPGPFileDataAtBeggining(encryptedStream);

            object o;

            PgpObjectFactory pgpFactory;

            pgpFactory = new PgpObjectFactory(PgpUtilities.GetDecoderStream(encryptedStream));
            o = null;

            try
            {
                o = pgpFactory.NextPgpObject();
            }
            catch (IOException e)
            {
                if (o == null)
                {
                    throw new NonPGPDataException("The decrypted stream doesn't contain OpenPGP data.", e);
                }
                else
                {
                    throw e;
                }
            }

            // A marker packet carries no content and may come before the real message, so one
            // marker is skipped. A second marker would be treated as an unknown type.
            if (o is PgpMarker)
            {
                o = pgpFactory.NextPgpObject();
            }

            // One public-key packet among several recipients is enough for true. Password-only
            // lists and non-encrypted messages return false.
            if (o is PgpEncryptedDataList)
            {
                PgpEncryptedDataList dataList = (PgpEncryptedDataList)o;
                // GetEncryptedDataObjects returns the recipient packets in stream order. Nothing
                // is decrypted while they are inspected.
                foreach (Object item in dataList.GetEncryptedDataObjects())
                {
                    if (item is PgpPublicKeyEncryptedData)
                    {
                        return true;
                    }
                }
            }

            // A list without public-key packets, or a non-encrypted first object, gives false.
            return false;
        }
        
        /// <summary>
        /// Determines if a stream was encrypted using the password based encryption
        /// </summary>
        /// <param name="encryptedFile">the stream to inspect</param>
        /// <returns>true if the stream was encrypted using the password based encryption</returns>
        public bool IsPBEEncrypted(FileInfo encryptedFile)
        {
            using (Stream encryptedStream = encryptedFile.OpenRead())
            {
                return this.IsPBEEncrypted(encryptedStream);
            }
        }

        /// <summary>
        /// Determines if a stream was encrypted using the password based encryption
        /// </summary>
        /// <param name="encryptedStream">the stream to inspect</param>
        /// <returns>true if the stream was encrypted using the password based encryption</returns>
        public bool IsPBEEncrypted(Stream encryptedStream)
        {
            // The encrypted list is read with the packet reader, and leading junk is not stripped
            // here.
            object o;

            PacketReader pgpFactory;

            pgpFactory = new PacketReader(PgpUtilities.GetDecoderStream(encryptedStream));
            o = null;

            try
            {
                o = pgpFactory.NextObject();
            }
            catch (IOException e)
            {
                if (o == null)
                {
                    throw new NonPGPDataException("The decrypted stream doesn't contain OpenPGP data.", e);
                }
                else
                {
                    throw e;
                }
            }

            if (o is PgpMarker)
            {
                o = pgpFactory.NextObject();
            }

            // For password-based encryption, a list containing at least one password packet
            // counts. A password packet that is returned directly, outside a list, also counts.
            if (o is PgpEncryptedDataList)
            {
                PgpEncryptedDataList dataList = (PgpEncryptedDataList)o;
                foreach (Object item in dataList.GetEncryptedDataObjects())
                {
                    if (item is PgpPbeEncryptedData)
                    {
                        return true;
                    }
                }
            }
            else if (o is PbeEncryptedData)
            {
                return true;
            }

            // Anything else, including a public-key-only list, is not counted as
            // password-encrypted.
            return false;
        }

        /// <summary>
        /// Determines if a file contains just signature
        /// </summary>
        /// <param name="signedFile">the file to inspect</param>
        /// <returns>true if the file contains only a signature</returns>
        public bool IsSignedOnly(FileInfo signedFile)
        {
            using (Stream signedStream = signedFile.OpenRead())
            {
                return this.IsSignedOnly(signedStream);
            }
        }

        /// <summary>
        /// Determines if a stream contains just signature
        /// </summary>
        /// <param name="signedStream">the stream to inspect</param>
        /// <returns>true if the stream contains only a signature</returns>
        public bool IsSignedOnly(Stream signedStream)
        {
            object o;

            // GetDecoderStream detects ASCII armour and unwraps it, and binary input passes
            // through for packet parsing.
            Stream decodedStream = PgpUtilities.GetDecoderStream(signedStream);

            // Only armoured input can be clear-signed, so binary input always continues to packet
            // parsing.
            if (decodedStream is ArmoredInputStream)
            {
                ArmoredInputStream armoredInputStream = (ArmoredInputStream)decodedStream;

                // Clear-signed text is recognised from the armour header alone, before any packet
                // is parsed. It is reported as signed-only straight away.
                if (armoredInputStream.IsClearText())
                {
                    return true;
                }
            }

            PacketReader pgpFactory;

            pgpFactory = new PacketReader(decodedStream); o = null;

            try
            {
                o = pgpFactory.NextObject();
            }
            catch (IOException e)
            {
                if (o == null)
                {
                    throw new NonPGPDataException("The decrypted stream doesn't contain OpenPGP data.", e);
                }
                else
                {
                    throw e;
                }
            }


            if (o is PgpMarker)
            {
                o = pgpFactory.NextObject();
            }

            // A one-pass list or a signature list at the top level means the message is signed and
            // not encrypted.
            if (o is PgpOnePassSignatureList)
            {
                return true;
            }
            else if (o is PgpSignatureList)
            {
                return true;
            }
            else if (o is PgpCompressedData)
            {
                PgpCompressedData c1 = (PgpCompressedData)o;
                Stream pgpFact = null;

                try
                {
                    pgpFact = c1.GetDataStream();
                }
                catch (PgpException e)
                {
                    throw PgpHelper.WrapExceptionIfNessesary(e);
                }
                // A decompression failure surfaces from GetDataStream as a PgpException. It is
                // converted by the helper and not reported as non-PGP data.
                PgpObjectFactory o1 = new PgpObjectFactory(pgpFact);

                Object message = o1.NextPgpObject();

                if (message is PgpOnePassSignatureList)
                {
                    return true;
                }
                else if (message is PgpSignatureList)
                {
                    return true;
                }
            }

            // Literal-only or encrypted content is not counted as signed-only.
            return false;
        }

        /// <summary>
        /// Returns the long identifiers of the keys, used for encryption
        /// </summary>
        /// <param name="encryptedFile">the file to inspect</param>
        /// <returns>the long identifiers of the encryption keys used in the file</returns>
        public long[] ListEncryptionKeyIds(FileInfo encryptedFile)
        {
            using (Stream encryptedStream = encryptedFile.OpenRead())
            {
                return this.ListEncryptionKeyIds(encryptedStream);
            }
        }

        /// <summary>
        /// Returns the long identifiers of the keys, used for encryption
        /// </summary>
        /// <param name="encryptedString">the String to inspect</param>
        /// <returns>the long identifiers of the encryption keys used in the content</returns>
        public long[] ListEncryptionKeyIds(string encryptedString)
        {
            // The operation name passed with the string is handed to the helper together with the
            // text.
            using (Stream encryptedStream = PgpHelper.ConvertStringToStreamAsUTF8(encryptedString, "ListEncryptionKeyIds"))
            {
                return this.ListEncryptionKeyIds(encryptedStream);
            }
        }

        /// <summary>
        /// Returns the long identifiers of the keys, used for encryption
        /// </summary>
        /// <param name="encryptedStream">the stream to inspect</param>
        /// <returns>the long identifiers of the encryption keys used in the stream</returns>
        public long[] ListEncryptionKeyIds(Stream encryptedStream)
        {
            // Leading non-OpenPGP bytes are removed here for the same reason as in
            // IsPublicKeyEncrypted.
            encryptedStream = PgpHelper.StripNonOpenPGPFileDataAtBeggining(encryptedStream);

            object o;

            PacketReader pgpFactory = new PacketReader(PgpUtilities.GetDecoderStream(encryptedStream));
            o = null;

            try
            {
                o = pgpFactory.NextObject();
            }
            catch (IOException e)
            {
                // An IOException on the first read means the input does not start with a readable
                // packet.
                if (o == null)
                {
                    throw new NonPGPDataException("The decrypted stream doesn't contain OpenPGP data.", e);
                }
                else
                {
                    throw e;
                }
            }

            if (o is PgpMarker)
            {
                o = pgpFactory.NextObject();
            }

            // Only public-key recipients are collected, so a password-only message gives an empty
            // array. A key ID that appears twice is listed twice.
            ArrayList keyIdList = new ArrayList();

            if (o is PgpEncryptedDataList)
            {
                PgpEncryptedDataList dataList = (PgpEncryptedDataList)o;
                foreach (Object item in dataList.GetEncryptedDataObjects())
                {
                    if (item is PgpPublicKeyEncryptedData)
                    {
                        PgpPublicKeyEncryptedData ped = (PgpPublicKeyEncryptedData)item;

                        keyIdList.Add(ped.KeyId);
                    }
                }
            }

            // The untyped ArrayList holds boxed longs, so each element is unboxed into the typed
            // array. For example, two recipients give a two-element array in packet order.
            long[] keyIds = new long[keyIdList.Count];

            for (int n = 0; n < keyIdList.Count; n++)
            {
                keyIds[n] = (long)keyIdList[n];
            }

            return keyIds;
        }

        /// <summary>
        /// Returns the key revocation signatures contained in a revocation certificate
        /// </summary>
        /// <param name="revocationCertificateFile">the file with the revocation certificate</param>
        /// <returns>the long identifiers of the keys revoked by the revocation certificate</returns>
        public SignatureItem[] ListRevocationCertificateFile(FileInfo revocationCertificateFile)
        {
            using (Stream revocationCertificateStream = revocationCertificateFile.OpenRead())
            {
                return this.ListRevocationCertificateStream(revocationCertificateStream);
            }
        }

        /// <summary>
        /// Returns the key revocation signatures contained in a revocation certificate
        /// </summary>
        /// <param name="revocationCertificateText">the text with the revocation certificate</param>
        /// <returns>the long identifiers of the keys revoked by the revocation certificate</returns>
        public SignatureItem[] ListRevocationCertificateText(string revocationCertificateText)
        {
            // The text is turned into bytes by the helper, and armour decoding then happens in the
            // stream overload.
            using (Stream sr = new MemoryStream(PgpHelper.ConvertStringToBytes(revocationCertificateText)))
            {
                return ListRevocationCertificateStream(sr);
            }
         }

        /// <summary>
        /// Returns the key revocation signatures contained in a revocation certificate
        /// </summary>
        /// <param name="revocationCertificateStream">stream</param>
        /// <returns>the long identifiers of the keys revoked by the revocation certificate</returns>
        public SignatureItem[] ListRevocationCertificateStream(Stream revocationCertificateStream)
        {
            object o;

            Stream decodedStream = PgpUtilities.GetDecoderStream(revocationCertificateStream);

            PacketReader pgpFactory = new PacketReader(decodedStream);
            o = null;

            try
            {
                o = pgpFactory.NextObject();
            }
            catch (IOException e)
            {
                // Later read failures are wrapped in the library's PGPException and not rethrown
                // as is.
                if (o == null)
                {
                    throw new NonPGPDataException("The decrypted stream doesn't contain OpenPGP data.", e);
                }
                else
                {
                    throw new PGPException(e.Message, e);
                }
            }

            if (o is PgpMarker)
            {
                o = pgpFactory.NextObject();
            }

            // A signature list yields only key revocation signatures. Subkey revocations inside a
            // list are filtered out, although the single-signature branch below accepts them.
            if (o is PgpSignatureList)
            {
                // The as-cast cannot yield null here, because the type was checked just above.
                PgpSignatureList signList = o as PgpSignatureList;

                ArrayList revocationCertList = new ArrayList();

                for (int i = 0; i != signList.Count; ++i)
                {
                    // The library constant is placed first, so the test reads as a fixed value
                    // against the packet's type. The order makes no difference to the result.
                    if (PgpSignature.KeyRevocation == signList[i].SignatureType)
                    {
                        revocationCertList.Add(ConvertPGPSignatureToSignatureItem(signList[i]));
                    }

                }

                // If the list holds no key revocations, an empty array is returned rather than
                // null.
                return (SignatureItem[])revocationCertList.ToArray(typeof(SignatureItem));
               
            }
            else if (o is PgpSignature &&
                  (PgpSignature.KeyRevocation == ((PgpSignature)o).SignatureType
                  || PgpSignature.SubkeyRevocation == ((PgpSignature)o).SignatureType)
                )
            {
                // A single revocation signature gives a one-element array.
                SignatureItem[] revocationCertListItem = new SignatureItem[1];

                // Unlike the list branch, this item is built directly and not through
                // ConvertPGPSignatureToSignatureItem, so the signer user ID is never filled in
                // here.
                revocationCertListItem[0] = new SignatureItem(((PgpSignature)o).KeyId, ((PgpSignature)o).CreationTime);
                
                return revocationCertListItem;

            }

            // Any other first object, including a null at end of stream, gives an empty result
            // rather than an exception.
            return new SignatureItem[0];
        }

        /// <summary>
        /// returns the long identifiers of the keys, used for signing, if an method with decryption was called before
        /// </summary>
        ///<param name="signedOnlyStream">The signedOnlyStream.</param>
        /// <remarks>Could be use to list al long ids from the signature ot o an encyption then signature content</remarks>
        /// <returns>The array with long ids of the signature keys or an empty array</returns>
        public long[] ListSignatures(Stream signedOnlyStream)
        {
            // The signature list is read without any key, so encrypted input reaches the
            // missing-key check in the three-argument overload.
            return this.ListSigningKeyIds(signedOnlyStream, (Stream)null, null);
        }

        /// <summary>
        /// returns the long identifiers of the keys, used for signing, if an method with decryption was called before
        /// </summary>
        /// <param name="encryptedStream">String encrypted, decrypted with the private key corresponding to the public one used for encryption</param>
        /// <param name="privateKeyStream">The stream with the signers of the message</param>
        /// <param name="privateKeyPassword">The password to open the stream</param>
        /// <remarks>Could be use to list al long ids from the signature ot o an encyption then signature content</remarks>
        /// <returns>The SignatureItem[] SignatureItem[] with long ids, dates and the userIDs of the signature keys or an empty array</returns>
        public SignatureItem[] ListSignatures(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword)
        {
            object o;

            PacketReader pgpFactory = new PacketReader(PgpUtilities.GetDecoderStream(encryptedStream));
            o = null;

            try
            {
                o = pgpFactory.NextObject();
            }
            catch (IOException e)
            {
                if (o == null)
                {
                    throw new NonPGPDataException("The decrypted stream doesn't contain OpenPGP data.", e);
                }
                else
                {
                    throw new PGPException(e.Message, e);
                }
            }

            if (o is PgpMarker)
            {
                o = pgpFactory.NextObject();
            }

            if (o is PgpEncryptedDataList)
            {
                PgpEncryptedDataList dataList = o as PgpEncryptedDataList;
                try
                {
                    // The stream overload can only decrypt with a key stream. A missing key is
                    // reported as a wrong-key error before the bundle is imported.
                    if (privateKeyStream == null)
                    {
                        throw new WrongPrivateKeyException("The private key was not supplied.");
                    }
                    // The key store argument is null, so the key stream is the only source of
                    // secret keys.
                    return ListSignatures(dataList, null, privateKeyStream, privateKeyPassword, null);
                }
                catch (SignatureException)
                {
                    // Do nothing - this file has no signatures
                    return new SignatureItem[0];
                }
            }
            else if (o is PgpCompressedData)
            {
                try
                {
                    // Compressed input is not encrypted, so only its inner packets are inspected.
                    return ListSignatures((PgpCompressedData)o);
                }
                catch (SignatureException)
                {
                    // Do nothing - this file has no signatures
                    return new SignatureItem[0];
                }
            }
            else if (o is PgpOnePassSignatureList)
            {
                return GetSignatureItemFromOnePassSignatureInFile(pgpFactory, (PgpOnePassSignatureList)o);
            }
            else if (o is PgpSignatureList)
            {
                return ListSignatures((PgpSignatureList)o);
            }

            // Any other first object gives an empty array.
            return new SignatureItem[0];
        }

        /// <summary>
        /// returns the long identifiers of the keys, used for signing, if an method with decryption was called before
        /// </summary>
        /// <param name="encryptedStream">String encrypted, decrypted with the private key corresponding to the public one used for encryption</param>
        /// <param name="keyStore">keyStore The keyStore containing the keys to search the signature in if NULL just the default keyring is used.</param>
        /// <param name="privateKeyPassword">The password to open the stream</param>
        /// <remarks>Could be use to list al long ids from the signature ot o an encyption then signature content</remarks>
        /// <returns>The SignatureItem[] SignatureItem[] with long ids, dates and the userIDs of the signature keys or an empty array</returns>
        public SignatureItem[] ListSignatures(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword)
        {
            object o;

            PacketReader pgpFactory = new PacketReader(PgpUtilities.GetDecoderStream(encryptedStream));
            o = null;

            try
            {
                o = pgpFactory.NextObject();
            }
            catch (IOException e)
            {
                if (o == null)
                {
                    throw new NonPGPDataException("The decrypted stream doesn't contain OpenPGP data.", e);
                }
                else
                {
                    throw new PGPException(e.Message, e);
                }
            }

            if (o is PgpMarker)
            {
                o = pgpFactory.NextObject();
            }

            if (o is PgpEncryptedDataList)
            {
                PgpEncryptedDataList dataList = o as PgpEncryptedDataList;
                // Here the key store is passed and the key stream is null, so the key store is
                // what the helper reads the secret keys from.
                try
                {
                    // Here the key stream is null, so the key store is the source of secret keys.
                    return ListSignatures(dataList, keyStore, null, privateKeyPassword, null);
                }
                catch (SignatureException)
                {
                    // Do nothing - this file has no signatures
                    return new SignatureItem[0];
                }
            }
            else if (o is PgpCompressedData)
            {
                try
                {
                    // Compressed input is not encrypted, so only its inner packets are inspected.
                    return ListSignatures((PgpCompressedData)o);
                }
                catch (SignatureException)
                {
                    // Do nothing - this file has no signatures
                    return new SignatureItem[0];
                }
            }
            else if (o is PgpOnePassSignatureList)
            {
                return GetSignatureItemFromOnePassSignatureInFile(pgpFactory, (PgpOnePassSignatureList)o);
            }
            else if (o is PgpSignatureList)
            {
                return ListSignatures((PgpSignatureList)o);
            }

            // Any other first object gives an empty array.
            return new SignatureItem[0];
        }

        /// <summary>
        /// returns the long identifiers of the keys, used for signing, if an method with decryption was called before
        /// </summary>
        /// <param name="signedOnlyFile">the file to inspect</param>
        /// <returns>the long identifiers of the signature keys used in the file</returns>
        public long[] ListSigningKeyIds(FileInfo signedOnlyFile)
        {
            using (Stream signedOnlyStream = signedOnlyFile.OpenRead())
            {
                
                // The null arguments are cast to pick the key-stream overload over the key-store
                // overload, since a bare null would be ambiguous.
                return this.ListSigningKeyIds(signedOnlyStream, (Stream)null, (string)null);
            }
        }

        /// <summary>
        /// returns the long identifiers of the keys, used for signing, if an method with decryption was called before
        /// </summary>
        /// <param name="signedOnlyStream">the stream to inspect</param>
        /// <returns>the long identifiers of the signature keys used in the stream</returns>
        public long[] ListSigningKeyIds(Stream signedOnlyStream)
        {
            // No key is supplied, so encrypted input raises WrongPrivateKeyException instead of
            // returning IDs.
            return this.ListSigningKeyIds(signedOnlyStream, (Stream)null, (string)null);
        }

        /// <summary>
        /// returns the long identifiers of the public keys, used for signing, if an method with <tt>encryptedFile</tt> decryption was called before
        /// </summary>
        /// <param name="encryptedFile">encrypted file, decrypted with the private key corresponding to the public one used for encryption</param>
        /// <param name="privateKeyFile">the file with your private key will be used to decrypt the content and open the file</param>
        /// <param name="privateKeyPassword">the password to open the file with your private key, if null than no password is set</param>
        /// <returns>the long identifiers of the signature keys or an empty array</returns>
        public long[] ListSigningKeyIds(FileInfo encryptedFile, FileInfo privateKeyFile, string privateKeyPassword)
        {
            using (Stream encryptedStream = encryptedFile.OpenRead())
            {
                // Both streams stay open until the stream overload has finished reading them,
                // because decryption reads lazily.
                using (Stream privateKeyStream = privateKeyFile.OpenRead())
                {
                    return this.ListSigningKeyIds(encryptedStream, privateKeyStream, privateKeyPassword);
                }
            }
        }

        /// <summary>
        /// returns the long identifiers of the keys, used for signing, if an method with decryption was called before
        /// </summary>
        /// <param name="encryptedFile">the file to inspect</param>
        /// <param name="keyStore">KeyStore </param>
        /// <param name="privateKeyPassword">the password to open the file with your private key, if null than no password is set</param>
        /// <returns>the long identifiers of the signature keys used in the file</returns>
        public long[] ListSigningKeyIds(FileInfo encryptedFile, KeyStore keyStore, string privateKeyPassword)
        {
            using (Stream encryptedStream = encryptedFile.OpenRead())
            {
                return this.ListSigningKeyIds(encryptedStream, keyStore, privateKeyPassword);
            }
        }

        /// <summary>
        /// returns the long identifiers of the keys, used for signing, if an method with decryption was called before
        /// </summary>
        /// <param name="encryptedStream">String encrypted, decrypted with the private key corresponding to the public one used for encryption</param>
        /// <param name="privateKeyStream">The stream with the signers of the message</param>
        /// <param name="privateKeyPassword">The password to open the stream</param>
        /// <remarks>Could be use to list al long ids from the signature ot o an encyption then signature content</remarks>
        /// <returns>The array with long ids of the signature keys or an empty array</returns>
        public long[] ListSigningKeyIds(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword)
        {
            object o;

            PacketReader pgpFactory = new PacketReader(PgpUtilities.GetDecoderStream(encryptedStream));
            o = null;

            try
            {
                o = pgpFactory.NextObject();
            }
            catch (IOException e)
            {
                if (o == null)
                {
                    throw new NonPGPDataException("The decrypted stream doesn't contain OpenPGP data.", e);
                }
                else
                {
                    throw new PGPException(e.Message, e);
                }
            }

            if (o is PgpMarker)
            {
                o = pgpFactory.NextObject();
            }
            
            if (o is PgpEncryptedDataList)
            {
                PgpEncryptedDataList dataList = o as PgpEncryptedDataList;
                try
                {
                    // The key stream is checked for the same reason: encrypted input cannot be
                    // opened without it.
                    if (privateKeyStream == null)
                    {
                        throw new WrongPrivateKeyException("The private key was not supplied.");
                    }
                    // The key stream is imported together with the password when searching for the
                    // decryption key.
                    return ListSigningKeyIds(dataList, null, privateKeyStream, privateKeyPassword, null);
                }
                catch (SignatureException)
                {
                    // Do nothing - this file has no signatures
                    return new long[0];
                }
            }
            else if (o is PgpCompressedData)
            {
                try
                {
                    // Compressed input is not encrypted, so the keys are not needed.
                    return ListSigningKeyIds((PgpCompressedData)o);
                }
                catch (SignatureException)
                {
                    // Do nothing - this file has no signatures
                    return new long[0];
                }
            }
            else if (o is PgpOnePassSignatureList)
            {
                return this.ListSigningKeyIds((PgpOnePassSignatureList)o);
            }
            else if (o is PgpSignatureList)
            {
                return this.ListSigningKeyIds((PgpSignatureList)o);
            }

            // Any other first object gives an empty array rather than an error.
            return new long[0];
        }

        /// <summary>
        /// returns the long identifiers of the keys, used for signing, if an method with decryption was called before
        /// </summary>
        /// <param name="encryptedStream">String encrypted, decrypted with the private key corresponding to the public one used for encryption</param>
        /// <param name="keyStore">keyStore The key Store used for getting the keys used to unencrypt the message</param>
        /// <param name="privateKeyPassword">The password to open the stream</param>
        /// <remarks>Could be use to list al long ids from the signature ot o an encyption then signature content</remarks>
        /// <returns>The array with long ids of the signature keys or an empty array</returns>
        public long[] ListSigningKeyIds(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword)
        {
            object o;

            PacketReader pgpFactory = new PacketReader(PgpUtilities.GetDecoderStream(encryptedStream));
            o = null;

            try
            {
                o = pgpFactory.NextObject();
            }
            catch (IOException e)
            {
                if (o == null)
                {
                    throw new NonPGPDataException("The decrypted stream doesn't contain OpenPGP data.", e);
                }
                else
                {
                    throw new PGPException(e.Message, e);
                }
            }

            if (o is PgpMarker)
            {
                o = pgpFactory.NextObject();
            }

            if (o is PgpEncryptedDataList)
            {
                PgpEncryptedDataList dataList = o as PgpEncryptedDataList;
                try
                {
                    // The key store replaces the key stream when finding the decryption key.
                    return ListSigningKeyIds(dataList, keyStore, null, privateKeyPassword, null);
                }
                catch (SignatureException)
                {
                    // Do nothing - this file has no signatures
                    return new long[0];
                }
            }
            else if (o is PgpCompressedData)
            {
                try
                {
                    // Compressed input is not encrypted, so the key store is not needed.
                    return ListSigningKeyIds((PgpCompressedData)o);
                }
                catch (SignatureException)
                {
                    // Do nothing - this file has no signatures
                    return new long[0];
                }
            }
            else if (o is PgpOnePassSignatureList)
            {
                return this.ListSigningKeyIds((PgpOnePassSignatureList)o);
            }
            else if (o is PgpSignatureList)
            {
                return this.ListSigningKeyIds((PgpSignatureList)o);
            }

            // Any other first object gives an empty array.
            return new long[0];
        }
        
        /// <summary>
        /// Returns a list of file names and modificatio dated inside an PGP file (the original and the decrypted are not affected)
        /// </summary>
        /// <param name="fileName">the nam eof the PGP file</param>
        /// <param name="privateKeyFileName">the file of you private key which will be used to decrypt the file</param>
        /// <param name="privateKeyPassword">the password for your private key file</param>
        /// <returns>list with FileItem </returns>
        public ContentItem[] ListOpenPgpFile(string fileName, string privateKeyFileName, string privateKeyPassword)
        {
            // The key file is opened before the data file. Both are closed when the listing
            // returns or throws.
            using (Stream privateKeyStream = File.OpenRead(privateKeyFileName))
            {
                using (Stream dataStreamIn = File.OpenRead(fileName))
                {
                    return ListOpenPgpStream(dataStreamIn, privateKeyStream, privateKeyPassword);
                }
            }
        }

        /// <summary>
        /// Returns a list of file names and modificatio dated inside an PGP file (the original and the decrypted are not affected)
        /// </summary>
        /// <param name="fileName">the nam eof the PGP file</param>
        /// <param name="keyStore">the key store which will be used to decrypt the file</param>
        /// <param name="privateKeyPassword">the password for your private key file</param>
        /// <returns>list with FileItem </returns>
        public ContentItem[] ListOpenPgpFile(string fileName, KeyStore keyStore, string privateKeyPassword)
        {
            using (Stream dataStreamIn = File.OpenRead(fileName))
            {
                return ListOpenPgpStream(dataStreamIn, keyStore, privateKeyPassword);
            }
        }

        /// <summary>
        /// Returns a list of file names and modificatio dated inside an PGP file (the original and the decrypted are not affected)
        /// </summary>
        /// <remarks>Use private key from the Private KeyFile</remarks>
        /// <param name="encryptedStream">the input stream</param>
        /// <param name="privateKeyStream">the file of you private key which will be used to decrypt the file</param>
        /// <param name="privateKeyPassword">the password for your private key file</param>
        /// <returns>list with FileItem</returns>
        public ContentItem[] ListOpenPgpStream(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword)
        {
            object o;

            // This uses the library's object factory, which returns whole packet objects such as
            // encrypted lists and compressed data.
            PgpObjectFactory pgpFactory = new PgpObjectFactory(PgpUtilities.GetDecoderStream(encryptedStream));
            o = null;
            try
            {
                o = pgpFactory.NextPgpObject();
            }
            catch (IOException e)
            {
                if (o == null)
                {
                    throw new NonPGPDataException("The decrypted stream doesn't contain OpenPGP data.", e);
                }
                else
                {
                    throw new PGPException(e.Message, e);
                }
            }

            if (o is PgpMarker)
            {
                o = pgpFactory.NextPgpObject();
            }
                        
            ContentItem[] resultItems;
            bool isSigned = false;
            resultItems = new ContentItem[0];

            if (o is PgpEncryptedDataList)
            {
                PgpEncryptedDataList dataList = (PgpEncryptedDataList)o;
                try
                {
                    // isSigned is filled in but not returned by this method. Only the content
                    // items leave it.
                    resultItems = PopulateContentItems(dataList, false, out isSigned, null, privateKeyStream, privateKeyPassword, null);
                }
                catch (SignatureException)
                {
                    // Do nothing
                }
            }
            else if (o is PgpCompressedData)
            {
                try
                {
                    // Compressed input is not encrypted, so no keys are passed.
                    resultItems = PopulateContentItems((PgpCompressedData)o, false, out isSigned, null, null);
                }
                catch (SignatureException)
                {
                    // Do nothing
                }
            } else
            {
                // For listing content, only encrypted or compressed top-level data is accepted. A
                // bare signed message or an unknown type raises an error. If the stream yields
                // null after a marker, GetType fails here.
                throw new PGPException("Invalid or corupted PGP file. Unknown message type: " + o.GetType().FullName);
            }

            return resultItems;
        }
        /// <summary>
        /// Returns a list of file names and modificatio dated inside an PGP file (the original and the decrypted are not affected)
        /// </summary>
        /// <remarks>Use private key from the Private KeyFile</remarks>
        /// <param name="encryptedStream">the input stream</param>
        /// <param name="keyStore">KeyStore try to find privat key rings in there</param>
        /// <param name="privateKeyPassword">the password for your private key file</param>
        /// <returns>list with FileItem</returns>
        public ContentItem[] ListOpenPgpStream(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword)
        {
            object o;

            PgpObjectFactory pgpFactory = new PgpObjectFactory(PgpUtilities.GetDecoderStream(encryptedStream));
            o = null;
            try
            {
                o = pgpFactory.NextPgpObject();
            }
            catch (IOException e)
            {
                if (o == null)
                {
                    throw new NonPGPDataException("The decrypted stream doesn't contain OpenPGP data.", e);
                }
                else
                {
                    throw new PGPException(e.Message, e);
                }
            }

            if (o is PgpMarker)
            {
                o = pgpFactory.NextPgpObject();
            }

            ContentItem[] resultItems;
            bool isSigned = false;
            resultItems = new ContentItem[0];

            // This is the same flow as the key-stream overload, but the key store supplies the
            // secret keys and no password check happens on import.
            if (o is PgpEncryptedDataList)
            {
                PgpEncryptedDataList dataList = (PgpEncryptedDataList)o;
                try
                {
                    // The key stream is null, so the secret keys come from the key store.
                    resultItems = PopulateContentItems(dataList, false, out isSigned, keyStore, null, privateKeyPassword, null);
                }
                catch (SignatureException)
                {
                    // Do nothing
                }
            }
            else if (o is PgpCompressedData)
            {
                try
                {
                    // Compressed input is not encrypted, so no keys are passed.
                    resultItems = PopulateContentItems((PgpCompressedData)o, false, out isSigned, null, null);
                }
                catch (SignatureException)
                {
                    // Do nothing
                }
            }
            else
            {
                // Top-level data that is neither encrypted nor compressed is rejected.
                throw new PGPException("Invalid or corupted PGP file. Unknown message type: " + o.GetType().FullName);
            }

            return resultItems;
        }

        /// <summary>
        /// List signature infromation from detached signature file
        /// </summary>
        /// <param name="detachedSignatureFile">the detached signature</param>
        /// <returns>An array os SignatureItem[] SignatureItem[] with long ids, dates and the userIDs of the signature keys</returns>
        public SignatureItem[] ListDetachedSignatureFile(string detachedSignatureFile)
        {
            using(Stream detachedSignatureStream = File.OpenRead(detachedSignatureFile))
            {
                return ListDetachedSignatureStream(detachedSignatureStream);
            }
        }
        /// <summary>
        /// List signature infromation from detached signature Stream
        /// </summary>
        /// <param name="detachedSignatureStream">the detached signature Stream</param>
        /// <returns>An array os SignatureItem[] SignatureItem[] with long ids, dates and the userIDs of the signature keys</returns>
        public SignatureItem[] ListDetachedSignatureStream(Stream detachedSignatureStream)
        {
            // Armoured and binary detached signatures are both accepted through the decoder
            // stream.
            Stream decodedDetachedSignatureStream = PgpUtilities.GetDecoderStream(detachedSignatureStream);
           
            PgpObjectFactory signatureFactory = new PgpObjectFactory(decodedDetachedSignatureStream);

            object o = null;

            try
            {
                o = signatureFactory.NextPgpObject();
            }
            catch (IOException e)
            {   
                // A detached signature file holds only signature packets, so any read failure on
                // the first object is reported as non-PGP data.
                throw new NonPGPDataException("The decrypted stream doesn't contain OpenPGP data.", e);
            }

            if (o is PgpSignatureList)
            {
                PgpSignatureList signList = (PgpSignatureList)o;

                // The output keeps the list's order, with one item for each signature, including
                // duplicates.
                SignatureItem[] items = new SignatureItem[signList.Count];

                for (int i = 0; i < signList.Count; i++)
                {
                    items[i] = ConvertPGPSignatureToSignatureItem(signList[i]);
                }
                // The items keep the order of the signatures in the file.
                return items;
            }
            else
            {
                // Anything other than a signature list is rejected, including an armoured message
                // that has content.
                throw new NonPGPDataException("Invalid or corupted PGP file. Unknown message type: " + o);
            }
        }
        #region private methods
       
        /// <summary>
        /// This decrypts with the first matching private key and lists the content, setting
        /// isSigned when a signature list precedes the data.
        /// </summary>
        private ContentItem[] PopulateContentItems(PgpEncryptedDataList edl, bool returnAllContent, out bool isSigned, KeyStore keyStore, Stream privateKeyStream, string privateKeyPassword, Stream privateKeyStreamOut)
        {
            isSigned = false;

            PgpSecretKeyRingBundle pgpSecretKeyRingBundle = null;
            // A supplied key stream takes precedence over the key store, and the key store is then
            // ignored. When the stream is null, the key store must be non-null here or the
            // property access fails.
            if (privateKeyStream != null)
            {
                pgpSecretKeyRingBundle = PgpHelper.ImportSecretKeyRingBundle(privateKeyStream, privateKeyPassword);
            }
            else
            {
                pgpSecretKeyRingBundle = keyStore.SecretKeyBundle;
            }

            PgpPrivateKey pgpPrivateKey = null;
            PgpPublicKeyEncryptedData pgpPublicKeyEncryptedData = null;
            // The first public-key packet whose key ID resolves to a private key in the bundle
            // wins, and the loop stops there. Password-based packets in the same list are skipped
            // without error. If no packet resolves, pgpPublicKeyEncryptedData ends as the last one
            // seen, but the null check on pgpPrivateKey prevents it from being used.
            foreach (object pgpPublicKeyEncryptedDataObject in edl.GetEncryptedDataObjects())
            {
                if (pgpPublicKeyEncryptedDataObject is PgpPublicKeyEncryptedData)
                {
                    pgpPublicKeyEncryptedData = (PgpPublicKeyEncryptedData)pgpPublicKeyEncryptedDataObject;
                    // The password unlocks the matched secret key, and a null result moves on to
                    // the next recipient.
                    pgpPrivateKey = PgpHelper.FindPrivateKey(pgpSecretKeyRingBundle, pgpPublicKeyEncryptedData.KeyId, privateKeyPassword);
                    if (pgpPrivateKey != null)
                    {
                        break;
                    }
                }
                   // not a public key we can handle.
            }

            // The exception is thrown in two cases: when the list holds no public-key packets at
            // all, and when none of their key IDs match a key that FindPrivateKey can return.
            if (pgpPrivateKey == null)
            {
                throw new WrongPrivateKeyException("Suitable private key not found in secret key ring");
            }

            
            // This stream is the decrypted payload, which may still be compressed. It is named for
            // that, but decompression happens only in the PgpCompressedData branch below.
            Stream uncompressedStream = pgpPublicKeyEncryptedData.GetDataStream(pgpPrivateKey);
            PgpObjectFactory pgpUncompressedStream = new PgpObjectFactory(uncompressedStream);
            // The first object after decryption decides how the content is listed.
            object message = pgpUncompressedStream.NextPgpObject();

            if (message is PgpCompressedData)
            {
                return  PopulateContentItems((PgpCompressedData)message, returnAllContent, out isSigned, keyStore, privateKeyStreamOut);
            }
            else if (message is PgpOnePassSignatureList)
            {
                isSigned = true;
                // When returnAllContent is false, the key store and output stream are not passed
                // on. This branch only lists names and dates and sets isSigned.
                if (returnAllContent)
                {
                    return PopulateContentItems((PgpOnePassSignatureList)message, pgpUncompressedStream, keyStore, privateKeyStreamOut);
                }
                else
                {
                    return PopulateContentItems((PgpOnePassSignatureList)message, pgpUncompressedStream, null, null);
                }
                
            }
            else if (message is PgpLiteralData)
            {
                return PopulateContentItems((PgpLiteralData)message);
            }
            else
            {
                // Any packet other than compressed, one-pass-signed or literal data inside the
                // decrypted payload is reported as an error rather than as an empty list. Bare
                // signature lists are included in this.
                throw new PGPException("Unknown message type in PopulateContentItems: " + message.GetType());
            }
        }
        /// <summary>
        /// isSigned becomes true only when a signature list of either kind comes first.
        /// </summary>
        private ContentItem[] PopulateContentItems(PgpCompressedData cd, bool returnAllContent, out bool isSigned, KeyStore keyStore,  Stream privateKeyStreamOut)
        {
            isSigned = false;
            // The factory reads the decompressed bytes lazily, so a decompression failure may only
            // appear on the first read.
            PgpObjectFactory pgpFact = new PgpObjectFactory(cd.GetDataStream());
            // The first decompressed object decides how the content is listed.
            object message = pgpFact.NextPgpObject();
            if (message is PgpLiteralData)
            {
                return PopulateContentItems((PgpLiteralData)message);
            }
            else if (message is PgpOnePassSignatureList)
            {
                isSigned = true;
                // This follows the same rule as the encrypted branch: without returnAllContent the
                // key store and output stream are dropped.
                if (returnAllContent)
                {
                    return PopulateContentItems((PgpOnePassSignatureList)message, pgpFact, keyStore, privateKeyStreamOut);
                }
                else
                {
                    return PopulateContentItems((PgpOnePassSignatureList)message, pgpFact, null, null);
                }
            } else if (message is PgpSignatureList)
            {
                isSigned = true;
                if (returnAllContent)
                {
                    return PopulateContentItems((PgpSignatureList)message, pgpFact, keyStore, privateKeyStreamOut);
                }
                else
                {
                    return PopulateContentItems((PgpSignatureList)message, pgpFact, null, null);
                }
            }
            else
            {
                // A compressed packet must contain literal data or a signature list as its first
                // object. Anything else, including nested compressed data, is rejected.
                throw new PGPException("Invalid or corupted PGP file. Unknown message type: " + message.GetType());
            }
        }

        /// <summary>
        /// The one-pass list is not inspected, and the key store and output stream are unused here.
        /// </summary>
        private ContentItem[] PopulateContentItems(PgpOnePassSignatureList opsl, PgpObjectFactory pof, KeyStore keyStore,  Stream privateKeyStreamOut)
        {
            // After a one-pass signature list the next object must be the literal data. The
            // trailing signatures are not read here because only names and dates are needed.
            object message = pof.NextPgpObject();
            ContentItem[] resultItems = new ContentItem[0];

            if (message is PgpLiteralData)
            {
                resultItems = PopulateContentItems((PgpLiteralData)message);
            }
            else
            {
                throw new PGPException("Invalid or corupted PGP file. Unknown message type: " + message.GetType());
            }
            return resultItems;
        }

        /// <summary>
        /// The signature list is not inspected, and only the literal data that follows it is
        /// listed.
        /// </summary>
        private ContentItem[] PopulateContentItems(PgpSignatureList opsl, PgpObjectFactory pof, KeyStore keyStore,  Stream privateKeyStreamOut)
        {
            // When a signature list comes first, the literal data is expected right after it. This
            // is the old-style layout where signatures precede the content.
            object message = pof.NextPgpObject();
            ContentItem[] resultItems = new ContentItem[0];

            if (message is PgpLiteralData)
            {
                resultItems = PopulateContentItems((PgpLiteralData)message);
            }
            else
            {
                throw new PGPException("Invalid or corupted PGP file. Unknown message type: " + message.GetType());
            }
            return resultItems;
        }

        /// <summary>
        /// Archive entries and plain literal data are both reported as name and modification time
        /// pairs.
        /// </summary>
        private ContentItem[] PopulateContentItems(PgpLiteralData ld)
        {
            string fileName = ld.FileName;

            // The name is compared in upper case, so the constant must be upper case for the match
            // to succeed. A matching literal packet is treated as an archive and expanded into one
            // item per entry. Any other name yields exactly one item taken from the literal
            // packet's own name and modification time.
            if ( fileName.ToUpper().EndsWith( PGPConstants.INCRYPTED_PACKAGE_FILE_EXTENSION ) )
            {
                ArchiveEntryReader cepr = new ArchiveEntryReader( ld.GetInputStream() );
                ArrayList items = new ArrayList();
                while (cepr.HasNext())
                {
                    // Each entry's file name and modification time become one content item.
                    var entry = cepr.GetNext();
                    items.Add(new ContentItem(entry.GetFileName(), entry.GetFileModificationTime()));
                }
                return (ContentItem[])items.ToArray(typeof(ContentItem));
            }
            else
            {
                // Plain literal data always produces a one-element array, even when the stored
                // file name is empty.
                ContentItem[] resultItems = new ContentItem[1];
                resultItems[0] = new ContentItem(fileName, ld.ModificationTime);
                return resultItems;
            }
        }
        /// <summary>
        /// Decryption failures from GetDataStream are converted by the helper, so callers see the
        /// library's own exception types.
        /// </summary>
        private long[] ListSigningKeyIds(PgpEncryptedDataList edl, KeyStore keyStore, Stream privateKeyStream, string privateKeyPassword, Stream privateKeyStreamOut)
        {
            PgpPrivateKey pgpPrivateKey = null;
            PgpSecretKeyRingBundle pgpSecretKeyRingBundle = null;
            // The same precedence applies as in PopulateContentItems: a non-null key stream
            // overrides the key store.
            if (privateKeyStream != null)
            {
                pgpSecretKeyRingBundle = PgpHelper.ImportSecretKeyRingBundle(privateKeyStream, privateKeyPassword);
            }
            else
            {
                pgpSecretKeyRingBundle = keyStore.SecretKeyBundle;
            }

            PgpPublicKeyEncryptedData pgpPublicKeyEncryptedData = null;
            foreach (object pgpPublicKeyEncryptedDataObject in edl.GetEncryptedDataObjects())
            {
                if (pgpPublicKeyEncryptedDataObject is PgpPublicKeyEncryptedData)
                {
                    pgpPublicKeyEncryptedData = (PgpPublicKeyEncryptedData)pgpPublicKeyEncryptedDataObject;
                    // The password is passed again here because the individual secret key may need
                    // it to be extracted.
                    pgpPrivateKey = PgpHelper.FindPrivateKey(pgpSecretKeyRingBundle, 
                        pgpPublicKeyEncryptedData.KeyId, privateKeyPassword);
                    if (pgpPrivateKey != null)
                    {
                        break;
                    }
                }
                   // not a public key we can handle.
            }

            if (pgpPrivateKey == null)
            {
                throw new WrongPrivateKeyException("Suitable private key not found in secret key ring");
            }
            else
            {
                Stream uncompressedStream = null;
                try
                {
                    uncompressedStream = pgpPublicKeyEncryptedData.GetDataStream(pgpPrivateKey);
                }
                catch (PgpException e)
                {
                    throw PgpHelper.WrapExceptionIfNessesary(e);
                }
                // Only the first object after decryption is inspected. Any following content is
                // not read.
                PgpObjectFactory uncompressedPof = new PgpObjectFactory(uncompressedStream);
                object message = uncompressedPof.NextPgpObject();

                // An encrypted payload without signatures falls through to the empty array at the
                // end instead of raising an error.
                if (message is PgpCompressedData)
                {
                    return ListSigningKeyIds((PgpCompressedData)message);
                }
                else if (message is PgpOnePassSignatureList)
                {
                    return ListSigningKeyIds((PgpOnePassSignatureList)message);
                }
                else if (message is PgpSignatureList)
                {
                    return ListSigningKeyIds((PgpSignatureList)message);
                }
            }
            // Decrypted content without signatures gives an empty array.
            return new long[0];
        }
        /// <summary>
        /// Only the first object inside the compressed data is examined. Literal data without a
        /// leading signature list gives an empty array.
        /// </summary>
        private long[] ListSigningKeyIds(PgpCompressedData message)
        {
            Stream stream = null;
            try
            {
                stream = message.GetDataStream();
            }
            catch (PgpException e)
            {
                throw PgpHelper.WrapExceptionIfNessesary(e);
            }
            PgpObjectFactory pof = new PgpObjectFactory(stream);
            object obj = pof.NextPgpObject();
            if (obj is PgpOnePassSignatureList)
            {
                return ListSigningKeyIds((PgpOnePassSignatureList)obj);
            }
            else if (obj is PgpSignatureList)
            {
                return ListSigningKeyIds((PgpSignatureList)obj);
            }
            // Compressed content without a leading signature list gives an empty array.
            return new long[0];
        }
        /// <summary>
        /// The key IDs are returned in list order, and a signer that signed twice appears twice.
        /// </summary>
        private long[] ListSigningKeyIds(PgpSignatureList signatureList)
        {
            long[] sigIds = new long[signatureList.Count];
            for (int n = 0; n != signatureList.Count; ++n)
            {
                sigIds[n] = signatureList[n].KeyId;
            }
            return sigIds;
        }
        /// <summary>
        /// These key IDs come from the one-pass headers, which are expected to match the trailing
        /// signatures in the same message.
        /// </summary>
        private long[] ListSigningKeyIds(PgpOnePassSignatureList signatureList)
        {
            long[] sigIds = new long[signatureList.Count];
            for (int n = 0; n != signatureList.Count; ++n)
            {
                sigIds[n] = signatureList[n].KeyId;
            }

            return sigIds;
        }
        /// <summary>
        /// This is the same decryption as ListSigningKeyIds, returning signature details instead of
        /// bare key IDs.
        /// </summary>
        private SignatureItem[] ListSignatures(PgpEncryptedDataList edl, KeyStore keyStore, Stream privateKeyStream, string privateKeyPassword, Stream privateKeyStreamOut)
        {
            PgpPrivateKey pgpPrivateKey = null;
            PgpSecretKeyRingBundle pgpSecretKeyRingBundle = null;
            // The same precedence applies: a non-null key stream overrides the key store.
            if (privateKeyStream != null)
            {
                pgpSecretKeyRingBundle = PgpHelper.ImportSecretKeyRingBundle(privateKeyStream, privateKeyPassword);
            }
            else
            {
                pgpSecretKeyRingBundle = keyStore.SecretKeyBundle;
            }

            PgpPublicKeyEncryptedData pgpPublicKeyEncryptedData = null;
            foreach (object pgpPublicKeyEncryptedDataObject in edl.GetEncryptedDataObjects())
            {
                if (pgpPublicKeyEncryptedDataObject is PgpPublicKeyEncryptedData)
                {
                    pgpPublicKeyEncryptedData = (PgpPublicKeyEncryptedData)pgpPublicKeyEncryptedDataObject;
                    // The password is passed so the matched secret key can be extracted.
                    pgpPrivateKey = PgpHelper.FindPrivateKey(pgpSecretKeyRingBundle,
                        pgpPublicKeyEncryptedData.KeyId, privateKeyPassword);
                    if (pgpPrivateKey != null)
                    {
                        break;
                    }
                }
                // not a public key we can handle.
            }

            if (pgpPrivateKey == null)
            {
                throw new WrongPrivateKeyException("Suitable private key not found in secret key ring");
            }
            else
            {
                Stream uncompressedStream = null;
                try
                {
                    uncompressedStream = pgpPublicKeyEncryptedData.GetDataStream(pgpPrivateKey);
                }
                catch (PgpException e)
                {
                    throw PgpHelper.WrapExceptionIfNessesary(e);
                }

                PgpObjectFactory uncompressedPof = new PgpObjectFactory(uncompressedStream);
                object message = uncompressedPof.NextPgpObject();

                // This mirrors ListSigningKeyIds, but yields full signature items, and a one-pass
                // list goes through the content to reach the trailing signatures.
                if (message is PgpCompressedData)
                {
                    return ListSignatures((PgpCompressedData)message);
                }
                else if (message is PgpOnePassSignatureList)
                {
                    return GetSignatureItemFromOnePassSignatureInFile(uncompressedPof, (PgpOnePassSignatureList)message);
                }
                else if (message is PgpSignatureList)
                {
                    return ListSignatures((PgpSignatureList)message);
                }
            }
            // Decrypted content without signatures gives an empty array.
            return new SignatureItem[0];
        }
        /// <summary>
        /// Only the first object of the compressed stream decides the result. Unsigned content
        /// gives an empty array.
        /// </summary>
        private SignatureItem[] ListSignatures(PgpCompressedData message)
        {
            Stream stream = null;
            try
            {
                stream = message.GetDataStream();
            }
            catch (PgpException e)
            {
                throw PgpHelper.WrapExceptionIfNessesary(e);
            }
            PgpObjectFactory pof = new PgpObjectFactory(stream);
            object obj = pof.NextPgpObject();
            if (obj is PgpOnePassSignatureList)
            {
                return GetSignatureItemFromOnePassSignatureInFile(pof, (PgpOnePassSignatureList)obj);
            }
            else if (obj is PgpSignatureList)
            {
                return ListSignatures((PgpSignatureList)obj);
            }
            // Compressed content without a leading signature list gives an empty array.
            return new SignatureItem[0];
        }
        /// <summary>
        /// The result has the same length and order as the signature list. An empty list gives an
        /// empty array.
        /// </summary>
        private SignatureItem[] ListSignatures(PgpSignatureList signatureList)
        {
            SignatureItem[] signItems = new SignatureItem[signatureList.Count];
            for (int n = 0; n != signatureList.Count; ++n)
            {
                signItems[n] = ConvertPGPSignatureToSignatureItem(signatureList[n]);
            }
            return signItems;
        }
        /// <summary>
        /// The factory must be positioned just after the one-pass signature list when this is
        /// called.
        /// </summary>
        private SignatureItem[] GetSignatureItemFromOnePassSignatureInFile(PgpObjectFactory pof, PgpOnePassSignatureList opsl)
        {
            // The literal data packet sits between the one-pass signature list and the trailing
            // signature list. It has to be consumed first, or the next read would not reach the
            // signatures. Its content is read only to advance the factory and is never kept.
            object content = pof.NextPgpObject();    //this reads the content of the file. Have to read it in order the iterator te get the next parameter.
            if (content is PgpLiteralData)
            {
                Stream contentStream = ((PgpLiteralData)content).GetInputStream();
                byte[] buffer = new byte[4096];
                while (contentStream.Read(buffer, 0, buffer.Length) > 0)
                {
                }
            }
            // A null here means the stream ended after the literal data without a trailing
            // signature list, and the method then returns an empty array. The cast on the next
            // branch assumes that whatever follows the literal data is a signature list.
            object obj = pof.NextPgpObject();
            if (obj != null)
            {
                // The cast throws if the object after the content is not a signature list.
                PgpSignatureList pgpSigList = (PgpSignatureList)obj;
                SignatureItem[] resultItems = new SignatureItem[pgpSigList.Count];
                for (int n = 0; n != pgpSigList.Count; ++n)
                {
                    resultItems[n] = ConvertPGPSignatureToSignatureItem(pgpSigList[n]);
                }
                
                return resultItems;
            }

            // An empty array is returned when no signatures follow the content.
            return new SignatureItem[0];

        }

        private SignatureItem ConvertPGPSignatureToSignatureItem(PgpSignature  sig)
        {
            // The key ID and creation time are taken as stored in the signature. Nothing is
            // verified against a public key.
            SignatureItem item = new SignatureItem(sig.KeyId, sig.CreationTime);
            // The signer user ID is optional. Signatures without hashed subpackets or without that
            // subpacket keep the user ID that SignatureItem sets by default.
            if (sig.GetHashedSubPackets() != null && sig.GetHashedSubPackets().GetSignerUserId() != null)
            {
                // The hashed subpackets are read again for each access, and no value is cached.
                item.userId = sig.GetHashedSubPackets().GetSignerUserId();
            }
             
        return item;
        }

        #endregion
    }
}
