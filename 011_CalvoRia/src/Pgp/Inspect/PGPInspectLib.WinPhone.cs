using CalvoRia.BC;
using CalvoRia.Pgp.Exceptions;
using System;
using System.Collections;
using System.IO;

namespace CalvoRia.Pgp.Inspect
{
    /// <summary>
    /// Use this class to examine OpenPGP messages and extract metadata describing the content of each message,
    /// signatures, identities and keys used and etc.
    /// </summary>
    public class PGPInspectLib
    {
        
        /// <summary>
        /// Checks whether a PGP message is public key encrypted
        /// </summary>
        /// <param name="encryptedStream">A stream containing the PGP message to check</param>
        /// <returns>true if the PGP message is public key encrypted, false otherwise</returns>
        /// <exception cref="NonPGPDataException">If the supplied <seealso cref="System.IO.Stream"/> does not contain valid PGP message</exception>
        public bool IsPublicKeyEncrypted(Stream encryptedStream)
        {
            // This is the only check that normalizes ASCII input before decoding; the other checks
            // pass the caller's stream directly to the decoder.
            encryptedStream = BaseLib.CleanAsciiStream(encryptedStream);

            // GetDecoderStream detects armor and returns an ArmoredInputStream for it, or a binary
            // stream otherwise, so callers may pass either form.
            Stream decodedEncryptedData = Org.BouncyCastle.Bcpg.OpenPgp.PgpUtilities.GetDecoderStream(encryptedStream);
            var objectFactory = new Org.BouncyCastle.Bcpg.OpenPgp.PgpObjectFactory(decodedEncryptedData);

            Object obj = null;
            try
            {
                obj = objectFactory.NextPgpObject();
            }
            catch (IOException ioe)
            {
                // obj is still null whenever NextPgpObject throws, since the assignment never
                // happens, so every read error is reported as NonPGPDataException.
                if (obj == null)
                {
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
                }
                else
                {
                    throw ioe;
                }
            }

            // A marker packet carries no content, so the actual first packet is the one after it;
            // only one marker is skipped.
            if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpMarker)
                obj = objectFactory.NextPgpObject();

            #region Check for PGP Encrypted Data Object
            // A message with both password and public key recipients is reported as public key
            // encrypted as long as one public key packet is present.
            if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpEncryptedDataList)
            {   // use public key encryption algorithm

                var enc = (Org.BouncyCastle.Bcpg.OpenPgp.PgpEncryptedDataList)obj;
                foreach (object pbe in enc.GetEncryptedDataObjects())
                {
                    if (pbe is Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyEncryptedData)
                    {
                        return true;
                    }
                }
            }
            #endregion
                
            return false;
        }
        
        /// <summary>
        /// Checks whether a PGP message is PBE(password based encryption) encrypted
        /// </summary>
        /// <param name="encryptedStream">A stream containing the PGP message to check</param>
        /// <returns>true if the PGP message is PBE encrypted, false otherwise</returns>
        /// <exception cref="NonPGPDataException">If the supplied stream parameter does not contain valid PGP message</exception>
        public bool IsPBEEncrypted(Stream encryptedStream)
        {
            Stream decodedEncryptedData = Org.BouncyCastle.Bcpg.OpenPgp.PgpUtilities.GetDecoderStream(encryptedStream);
            // PgpObjectFactory2 is used here instead of the library factory, so the old PGP 2.x
            // password encrypted form can come back as Pgp2xPbeEncryptedData.
            var objectFactory = new PgpObjectFactory2(decodedEncryptedData);

            Object obj = null;
            try
            {
                obj = objectFactory.NextPgpObject();
            }
            catch (IOException ioe)
            {
                if (obj == null)
                {
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
                }
                else
                {
                    throw ioe;
                }
            }

            if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpMarker)
                obj = objectFactory.NextPgpObject();

            if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpEncryptedDataList)
            {
                var enc = (Org.BouncyCastle.Bcpg.OpenPgp.PgpEncryptedDataList)obj;
                foreach (object pbe in enc.GetEncryptedDataObjects())
                {
                    if (pbe is Org.BouncyCastle.Bcpg.OpenPgp.PgpPbeEncryptedData)
                    {
                        return true;
                    }

                }
            }
            else if (obj is Pgp2xPbeEncryptedData)
            {
                // PBE encryption as produced by PGP 2.x is reported as PBE encrypted as well
                return true;
            }
                
            
            return false;
        }
        /// <summary>
        /// Checks whether a PGP message is signed only - no more operations were performed
        /// </summary>
        /// <param name="signedStream">A stream containing the PGP message to check</param>
        /// <returns>true if the PGP message is signed only, false otherwise</returns>
        public bool IsSignedOnly(Stream signedStream)
        {
            Stream decodedEncryptedData = Org.BouncyCastle.Bcpg.OpenPgp.PgpUtilities.GetDecoderStream(signedStream);

            // A cleartext signed message is detected from the armor header before any packet is
            // parsed, because its body is plain text that the object factory could not read.
            if (decodedEncryptedData is Org.BouncyCastle.Bcpg.ArmoredInputStream)
            {
                var ain = (Org.BouncyCastle.Bcpg.ArmoredInputStream)decodedEncryptedData;
                if (ain.IsClearText())
                {       // SIGNED_CLEAR message - readable signed message
                    return true;
                }
            }

            var factory = new PgpObjectFactory2(decodedEncryptedData);
            object obj = null;
            try
            {
                obj = factory.NextPgpObject();
            }
            catch (IOException ioe)
            {
                if (obj == null)
                {
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
                }
                else
                {
                    throw ioe;
                }
            }

            if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpMarker)
                obj = factory.NextPgpObject();

            // Signature packets at the top level mean the message was not encrypted or compressed
            // before signing.
            if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList
                || obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)
                return true;

            // A compressed message counts as signed only when the first packet inside it is a
            // signature list; compressed unsigned data returns false.
            if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedData)
            {
                var cData = (Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedData)obj;
                Stream data = null;
                try
                {
                    data = cData.GetDataStream();
                }
                catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException ex)
                {
                    throw BaseLib.newPGPException(ex);
                }

                // The library factory is used on the decompressed data, unlike the outer
                // PgpObjectFactory2.
                Org.BouncyCastle.Bcpg.OpenPgp.PgpObjectFactory f = new Org.BouncyCastle.Bcpg.OpenPgp.PgpObjectFactory(data);
                Object signatureObj = f.NextPgpObject();
                if (signatureObj is Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList)
                    return true;
                if (signatureObj is Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)
                    return true;
                
            }
            return false;
        }
        /// <summary>
        /// Extract the public key identifiers for the keys, used to encrypt the input.
        /// </summary>
        /// <param name="encryptedString">a string with the PGP message to examine</param>
        /// <returns>a long array with the ids of the public keys used for encryption</returns> 
        public long[] ListEncryptionKeyIds(string encryptedString)
        {
            using (var encryptedStream = BaseLib.ReadFileOrAsciiString(encryptedString, "encryptedString"))
            {
                return ListEncryptionKeyIds(encryptedStream);
            }
        }
        /// <summary>
        /// Extract the public key identifiers for the keys, used to encrypt the input.
        /// </summary>
        /// <param name="encryptedStream">a stream with the PGP message to examine</param>
        /// <returns>a long array with the ids of the public keys used for encryption</returns> 
        public long[] ListEncryptionKeyIds(Stream encryptedStream)
        {
            encryptedStream = BaseLib.CleanAsciiStream(encryptedStream);
            Stream decodedEncryptedData = Org.BouncyCastle.Bcpg.OpenPgp.PgpUtilities.GetDecoderStream(encryptedStream);
            var factory = new PgpObjectFactory2(decodedEncryptedData);
            Object obj = null;
            try
            {
                obj = factory.NextPgpObject();
            }
            catch (IOException ioe)
            {
                if (obj == null)
                {
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
                }
                else
                {
                    throw ioe;
                }
            }
            if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpMarker)
            {
                obj = factory.NextPgpObject();
            }
            // Ids are collected in packet order and may repeat if the same key id appears twice;
            // password based packets add nothing, so a password-only message yields an empty
            // array.
            IList keyIdsList = BaseLib.CreateArrayList();
            if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpEncryptedDataList)
            {
                var enc = (Org.BouncyCastle.Bcpg.OpenPgp.PgpEncryptedDataList)obj;
                foreach (Object pbe in enc.GetEncryptedDataObjects())
                {
                    if (pbe is Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyEncryptedData)
                    {
                        var publicKeyData = (Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyEncryptedData)pbe;
                        keyIdsList.Add(publicKeyData.KeyId);
                        // we can't return Keys list, cause sometimes we'll the key id of the owner and not the key's one
                    }

                }
            }

            long[] result = new long[keyIdsList.Count];
            for (int i = 0; i < keyIdsList.Count; i++)
            {
                // The unboxing cast works because only KeyId values, which are long, are added to
                // the list.
                result[i] = (long)keyIdsList[i];
            }
            return result;
        }

        /// <summary>
        /// Extract the Signature ids and their creation dates from the revocation certificate in its string form.
        /// </summary>
        /// <param name="revocationCertificateText">a string with the revocation certificate text</param>
        /// <returns>a array with <see cref="SignatureItem"/> objects with the Signature ids and creaton dates <seealso cref="SignatureItem"/></returns> 
        public SignatureItem[] ListRevocationCertificateText(string revocationCertificateText)
        {
            // The text is converted with an ASCII encoding, so characters outside ASCII in the
            // certificate text are not kept as they are.
            using (Stream stream = new MemoryStream(BaseLib.AsciiGetBytes(revocationCertificateText)))
            {
                return ListRevocationCertificateStream(stream);
            }
        }

        /// <summary>
        /// Extract the Signature ids and their creation dates from the revocation certificate in the form of stream
        /// </summary>
        /// <param name="revocationCertificateStream">input revocation certificate as stream (e.g. file revocation certificate)</param>
        /// <returns>a array with <see cref="SignatureItem"/> objects with the Signature ids and creaton dates <seealso cref="SignatureItem"/></returns>
        /// <exception cref="PGPException"/>
        public SignatureItem[] ListRevocationCertificateStream(Stream revocationCertificateStream)
        {
            Stream decodedEncryptedData = Org.BouncyCastle.Bcpg.OpenPgp.PgpUtilities.GetDecoderStream(revocationCertificateStream);
            var factory = new PgpObjectFactory2(decodedEncryptedData);
            Object obj = null;
            try
            {
                obj = factory.NextPgpObject();
            }
            catch (IOException ioe)
            {
                if (obj == null)
                {
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
                }
                else
                {
                    throw new PGPException(ioe.Message, ioe);
                }
            }
            if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpMarker)
                obj = factory.NextPgpObject();
            // From a signature list only key revocations are kept; subkey revocations are dropped
            // here, while a single signature object below accepts both kinds.
            if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)
            {
                var signatureList = obj as Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList;

                IList keyIdsList = BaseLib.CreateArrayList();
                for (int i = 0; i != signatureList.Count; i++)
                {
                    if (signatureList[i].SignatureType == Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature.KeyRevocation)
                        keyIdsList.Add(CreateSignatureItem(signatureList[i]));
                }

                return BaseLib.ToArray<SignatureItem>(keyIdsList);
            }

            // Other signature types in a single signature object, and any other packet, give an
            // empty array.
            if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature)
            {
                var signature = obj as Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature;
                if (signature.SignatureType == Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature.KeyRevocation ||
                    signature.SignatureType == Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature.SubkeyRevocation)
                    return new SignatureItem[] { new SignatureItem(signature.KeyId, signature.CreationTime) };
            }

            return new SignatureItem[]{};
        }

        /// <summary>
        /// Extract the signature ids of the signing keys from a signed-only or clear signed PGP message
        /// </summary>
        /// <param name="signedOnlyStream">input stream with the signature to examine</param>
        /// <returns>a long array with the ids of the keys used to sign the message</returns>
        public long[] ListSignatures(Stream signedOnlyStream)
        {
            // A null private key stream is passed, so an encrypted input throws
            // WrongPrivateKeyException, which this path does not catch; only signed or compressed
            // messages can be listed here. The result is the signing key ids, not the signature
            // ids.
            return ListSigningKeyIds(signedOnlyStream, (Stream)null, null);
        }

        #region private key stream variant
        /// <summary>
        /// Extract the Signature ids from an open pgp message.
        /// </summary>
        /// <param name="encryptedStream">a stream with the open pgp message data</param>
        /// <param name="privateKeyStream">a stream with your private key</param>
        /// <param name="privateKeyPassword">a password to your private key</param>
        /// <returns>a array with <see cref="SignatureItem"/> objects with the Signature ids and creaton dates <seealso cref="SignatureItem"/></returns> 
        public SignatureItem[] ListSignatures(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword)
        {
            Stream decodedEncryptedData = Org.BouncyCastle.Bcpg.OpenPgp.PgpUtilities.GetDecoderStream(encryptedStream);
            var factory = new PgpObjectFactory2(decodedEncryptedData);
            Object obj = null;
            try
            {
                obj = factory.NextPgpObject();
            }
            catch (IOException ioe)
            {
                if (obj == null)
                {
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
                }
                else
                {
                    throw new PGPException(ioe.Message, ioe);
                }
            }
            if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpMarker)
            {
                obj = factory.NextPgpObject();
            }

            if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpEncryptedDataList)
            {

                var enc = (Org.BouncyCastle.Bcpg.OpenPgp.PgpEncryptedDataList)obj;
                try
                {
                    // The null check throws inside the try, but only SignatureException is caught,
                    // so WrongPrivateKeyException reaches the caller.
                    if (privateKeyStream == null)
                        throw new WrongPrivateKeyException("The private key stream parameter is null!");
                    return ListSignaturesFromEncryptedData(enc, null, privateKeyStream, privateKeyPassword, null);
                }
                catch (Org.BouncyCastle.Security.SignatureException)
                {
                //return empty array cause it is a bit ambiguous, what would IsVerfied return
                }
            }
            else if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedData)
            {
                try
                {
                    return ListSignaturesFromCompressedData((Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedData)obj);
                }
                catch (Org.BouncyCastle.Security.SignatureException)
                {
                //return empty array cause it is a bit ambiguous, what would IsVerfied return
                }
            }
            else if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList)
            {
                // The same factory is passed on so the literal data and trailing signature list
                // can be read after the one-pass list.
                return ListSignaturesFromOnePassSignatureList(factory, (Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList)obj);
            }
            else if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)
            {
                return ListSignaturesFromSignatureList((Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)obj);
            }
            return new SignatureItem[] {};
        }
        #endregion

        #region keyStore variant
        /// <summary>
        /// Extract the Signature ids from an open pgp message.
        /// </summary>
        /// <param name="encryptedStream">a stream with the open pgp message data</param>
        /// <param name="keyStore">a keystore contation your private key</param>
        /// <param name="privateKeyPassword"> a password to unlock your private key</param>
        /// <returns>a array with <see cref="SignatureItem"/> objects with the Signature ids and creaton dates <seealso cref="SignatureItem"/></returns> 
        public SignatureItem[] ListSignatures(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword)
        {
            Stream decodedEncryptedData = Org.BouncyCastle.Bcpg.OpenPgp.PgpUtilities.GetDecoderStream(encryptedStream);
            var factory = new PgpObjectFactory2(decodedEncryptedData);
            Object obj = null;
            try
            {
                obj = factory.NextPgpObject();
            }
            catch (IOException ioe)
            {
                if (obj == null)
                {
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
                }
                else
                {
                    throw new PGPException(ioe.Message, ioe);
                }
            }
            if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpMarker)
            {
                obj = factory.NextPgpObject();
            }

            if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpEncryptedDataList)
            {

                var enc = (Org.BouncyCastle.Bcpg.OpenPgp.PgpEncryptedDataList)obj;
                try
                {
                    // A null key store here leads to a NullReferenceException when the bundle is
                    // read.
                    return ListSignaturesFromEncryptedData(enc, keyStore, null, privateKeyPassword, null);
                }
                catch (Org.BouncyCastle.Security.SignatureException)
                {
                //return empty array cause it is a bit ambiguous, what would IsVerfied return
                }
            }
            else if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedData)
            {
                try
                {
                    return ListSignaturesFromCompressedData((Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedData)obj);
                }
                catch (Org.BouncyCastle.Security.SignatureException)
                {
                //return empty array cause it is a bit ambiguous, what would IsVerfied return
                }
            }
            else if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList)
            {
                return ListSignaturesFromOnePassSignatureList(factory, (Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList)obj);
            }
            else if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)
            {
                return ListSignaturesFromSignatureList((Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)obj);
            }
            return new SignatureItem[] {};
        }
        #endregion


        /// <summary>
        ///     Extract the signature ids of the signing keys from a signed-only or clear signed PGP message
        /// </summary>
        ///
        /// <remarks>
        ///     This method is different from the <see cref="ListSignatures(Stream)"/> method in that it returns
        ///     the public key ids of the keys used to issue the signatures and not the ids of the signatures themselves.

        ///     <para>
        ///         If the same key was used to sign the message several times, matching number of equal public key ids
        ///         will be returned.  
        ///     </para>
        /// </remarks>
        ///
        /// <param name="signedOnlyStream"> Input stream with the signature to examine</param>
        ///
        /// <returns> A long array with the public key ids of the keys used to sign the message </returns>

        public long[] ListSigningKeyIds(Stream signedOnlyStream)
        {
            // Passes a null private key stream, so an encrypted message throws
            // WrongPrivateKeyException instead of returning ids.
            return ListSigningKeyIds(signedOnlyStream, (Stream)null, null);
        }

        #region private key stream variant
        /// <summary>
        /// Extract the Public Key Ids of the Keys used for signing.
        /// </summary>
        /// <param name="encryptedStream">a stream with an open pgp message</param>
        /// <param name="privateKeyStream">a stream with your private key</param>
        /// <param name="privateKeyPassword">a password for your private key</param>
        /// <returns>a array with long corresponding to the Key Ids of the Keys used to issue the Signatures</returns>
        public long[] ListSigningKeyIds(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword)
        {
            Stream decodedEncryptedData = Org.BouncyCastle.Bcpg.OpenPgp.PgpUtilities.GetDecoderStream(encryptedStream);
            var factory = new PgpObjectFactory2(decodedEncryptedData);
            Object obj = null;
            try
            {
                obj = factory.NextPgpObject();
            }
            catch (IOException ioe)
            {
                if (obj == null)
                {
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
                }
                else
                {
                    throw new PGPException(ioe.Message, ioe);
                }
            }
            if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpMarker)
                obj = factory.NextPgpObject();

            if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpEncryptedDataList)
            {

                var enc = (Org.BouncyCastle.Bcpg.OpenPgp.PgpEncryptedDataList)obj;
                try
                {
                    if (privateKeyStream == null)
                        throw new WrongPrivateKeyException("The private key stream parameter is null!");

                    return ListSigningKeysFromEncryptedData(enc, null, privateKeyStream, privateKeyPassword, null);

                }
                catch (Org.BouncyCastle.Security.SignatureException)
                {
                //return empty array cause it is a bit ambiguous, what would IsVerfied return
                }
            }
            else if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedData)
            {
                try
                {
                    return ListSigningKeysFromCompressedData((Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedData)obj);
                }
                catch (Org.BouncyCastle.Security.SignatureException)
                {
                //return empty array cause it is a bit ambiguous, what would IsVerfied return
                }
            }
            else if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList)
            {
                // Signers are read from the one-pass headers alone, so the rest of the message is
                // not read.
                return ListSigningKeysFromOnePassSignatureList((Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList)obj);
            }
            else if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)
            {
                return ListSigningKeysFromSignatureList((Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)obj);
            }
            return new long[] {};
        }
        #endregion

        #region keyStore variant
        /// <summary>
        /// Extract the public key identifiers for the keys used to issue the signatures.
        /// </summary>
        /// <param name="encryptedStream">a stream with an open pgp message</param>
        /// <param name="keyStore">a keystore contating your private key</param>
        /// <param name="privateKeyPassword">a password for your private key</param>
        /// <returns> an array with long corresponding to the Key Ids of the Keys used to issue the Signatures</returns>
        public long[] ListSigningKeyIds(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword )
        {
            Stream decodedEncryptedData = Org.BouncyCastle.Bcpg.OpenPgp.PgpUtilities.GetDecoderStream(encryptedStream);
            var factory = new PgpObjectFactory2(decodedEncryptedData);
            Object obj = null;
            try
            {
                obj = factory.NextPgpObject();
            }
            catch (IOException ioe)
            {
                if (obj == null)
                {
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
                }
                else
                {
                    throw new PGPException(ioe.Message, ioe);
                }
            }
            if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpMarker)
                obj = factory.NextPgpObject();
            if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpEncryptedDataList)
            {

                var enc = (Org.BouncyCastle.Bcpg.OpenPgp.PgpEncryptedDataList)obj;
                try
                {
                    return ListSigningKeysFromEncryptedData(enc, keyStore, null, privateKeyPassword, null);
                }
                catch (Org.BouncyCastle.Security.SignatureException)
                {
                //return empty array cause it is a bit ambiguous, what would IsVerfied return
                }
            }
            else if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedData)
            {
                try
                {
                    return ListSigningKeysFromCompressedData((Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedData)obj);
                }
                catch (Org.BouncyCastle.Security.SignatureException)
                {
                //return empty array cause it is a bit ambiguous, what would IsVerfied return
                }
            }
            else if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList)
            {
                return ListSigningKeysFromOnePassSignatureList((Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList)obj);
            }
            else if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)
            {
                return ListSigningKeysFromSignatureList((Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)obj);
            }
            return new long[] {};            
        }
        #endregion

        /// <summary>
        /// Lists the files in an open pgp file - useful for seeing the original file name and its last modification time.
        /// </summary>
        /// <param name="fileName">the file name of the open pgp file(encrypted, signed etc.)</param>
        /// <param name="privateKeyFileName">the private key file name</param>
        /// <param name="privateKeyPassword">the password of the private key file</param>
        /// <returns> the <see cref="ContentItem"/> of the file - the original file name and its last modification time</returns>
        public ContentItem[] ListOpenPgpFile(string fileName, string privateKeyFileName, string privateKeyPassword)
        {
            // The private key file is opened first and both files stay open until listing
            // finishes, since the decrypted content is read lazily from the input.
            using (Stream privateKeyInput = File.OpenRead(privateKeyFileName))
            {
                using (Stream inputStream = File.OpenRead(fileName))
                {
                    return ListOpenPgpStream(inputStream, privateKeyInput, privateKeyPassword);
                }
            }
        }
        /// <summary>
        ///  Lists the files in an open pgp file - useful for seeing the original file name and its last modification time.
        /// </summary>
        /// <param name="fileName">the file name of the open pgp file(encrypted, signed etc.)</param>
        /// <param name="keyStore"> a keystore contating your private key</param>
        /// <param name="privateKeyPassword"> a password for your private key</param>
        /// <returns> the <see cref="ContentItem"/> of the file - the original file name and its last modification time</returns>
        public ContentItem[] ListOpenPgpFile(string fileName, KeyStore keyStore, string privateKeyPassword)
        {
            using (Stream inputStream = File.OpenRead(fileName))
            {
                return ListOpenPgpStream(inputStream, keyStore, privateKeyPassword);
            }
        }
        /// <summary>
        /// Lists the files in an open pgp file - useful for seeing the original file name and its last modification time.
        /// </summary>
        /// <param name="encryptedStream">the stream  which have open pgp message(encrypted, signed etc.)</param>
        /// <param name="privateKeyStream">the private key stream</param>
        /// <param name="privateKeyPassword">the password of the private key file</param>
        /// <returns> the <see cref="ContentItem"/> of the file - the original file name and its last modification time</returns>
        public ContentItem[] ListOpenPgpStream(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword)
        {
            // Starts empty so that a SignatureException caught below still returns an empty list
            // instead of null.
            ContentItem[] contents = new ContentItem[] { };
            Stream decodedEncryptedData = Org.BouncyCastle.Bcpg.OpenPgp.PgpUtilities.GetDecoderStream(encryptedStream);
            // The library factory is used here, so the PGP 2.x password form is not recognized and
            // goes to the unknown format branch.
            var factory = new Org.BouncyCastle.Bcpg.OpenPgp.PgpObjectFactory(decodedEncryptedData);
            Object obj = null;
            try
            {
                obj = factory.NextPgpObject();
            }
            catch (IOException ioe)
            {
                if (obj == null)
                {
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
                }
                else
                {
                    throw new PGPException(ioe.Message, ioe);
                }
            }
            if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpMarker)
                obj = factory.NextPgpObject();
            var hasSignature = false;
            
            if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpEncryptedDataList)
            {
                var enc = (Org.BouncyCastle.Bcpg.OpenPgp.PgpEncryptedDataList)obj;
                try
                {
                    contents = AnalyzeEncryptedData(enc, false, out hasSignature, null, privateKeyStream, privateKeyPassword, null);
                }
                catch (Org.BouncyCastle.Security.SignatureException)
                {
                    //this way we igonore the error and go on with the list
                }
            }
            else if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedData)
            {

                try
                {
                    // Compressed messages need no key, so the private key arguments are not used
                    // on this path.
                    contents = AnalyzeCompressedData((Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedData)obj, false, out hasSignature, null, null);
                }
                catch (Org.BouncyCastle.Security.SignatureException)
                {
                    //this way we igonore the error and go on with the list
                }
            }
            else if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList)
            {
                hasSignature = true;
                contents = AnalyzeSignedData((Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList)obj, factory, null, null);
            }
            else if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)
            {
                hasSignature = true;
                contents = AnalyzeSignedDataVersion3((Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)obj, factory, null, null);
            }
            else
            {
                // An empty stream also ends here; for the empty stream obj is null and GetType
                // throws NullReferenceException.
                throw new PGPException("Unknown message format: " + obj.GetType().FullName);
            }
            return contents;
        }

        /// <summary>
        /// Lists all files in the open pgp message
        /// </summary>
        /// <param name="encryptedStream">the stream  which have open pgp message(encrypted, signed etc.)</param>
        /// <param name="keyStore"> a keystore contating your private key</param>
        /// <param name="privateKeyPassword"> a password for your private key</param>
        /// <returns> the <see cref="ContentItem"/> of the file - the original file name and its last modification time</returns>
        public ContentItem[] ListOpenPgpStream(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword)
        {
            ContentItem[] contents = new ContentItem[] { };
            Stream decodedEncryptedData = Org.BouncyCastle.Bcpg.OpenPgp.PgpUtilities.GetDecoderStream(encryptedStream);
            var factory = new Org.BouncyCastle.Bcpg.OpenPgp.PgpObjectFactory(decodedEncryptedData);
            Object obj = null;
            try
            {
                obj = factory.NextPgpObject();
            }
            catch (IOException ioe)
            {
                if (obj == null)
                {
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
                }
                else
                {
                    throw new PGPException(ioe.Message, ioe);
                }

            }
            if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpMarker)
                obj = factory.NextPgpObject();

            var hasSignature = false;

            if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpEncryptedDataList)
            {
                var enc = (Org.BouncyCastle.Bcpg.OpenPgp.PgpEncryptedDataList)obj;
                try
                {
                    // A null key store passed here fails with a NullReferenceException inside the
                    // helper.
                    contents = AnalyzeEncryptedData(enc, false, out hasSignature, keyStore, null, privateKeyPassword, null);
                }
                catch (Org.BouncyCastle.Security.SignatureException)
                {
                    //this way we igonore the error and go on with the list
                }
            }
            else if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedData)
            {

                try
                {
                    contents = AnalyzeCompressedData((Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedData)obj, false, out hasSignature, null, null);
                }
                catch (Org.BouncyCastle.Security.SignatureException)
                {
                    //this way we igonore the error and go on with the list
                }
            }
            else if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList)
            {
                hasSignature = true;
                contents = AnalyzeSignedData((Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList)obj, factory, null, null);
            }
            else if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)
            {
                hasSignature = true;
                contents = AnalyzeSignedDataVersion3((Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)obj, factory, null, null);
            }
            else
            {
                throw new PGPException("Unknown message format: " + obj.GetType().FullName);
            }
            return contents;
        }
        /// <summary>
        /// Extract the detached signature's <see cref="SignatureItem"/> with the file.
        /// For more information about the detached signature see <see cref="PGPLib.CreateDetachedSignatureFile  PGPLib.CreateDetachedSignature"/>.
        /// </summary>
        /// <param name="detachedSignatureFile">the name of the detached signature's file</param>
        /// <returns> the signatures with their signature ids and creation dates<see cref="SignatureItem"/></returns>
        public SignatureItem[] ListDetachedSignatureFile(string detachedSignatureFile)
        {
            using (Stream detachedSignature = File.OpenRead(detachedSignatureFile))
            {
                return ListDetachedSignatureStream(detachedSignature);
            }
        }

        /// <summary>
        /// Extract the detached signature's <see cref="SignatureItem"/> with the file.
        /// For more information about the detached signature see <see cref="PGPLib.CreateDetachedSignatureStream PGPLib.CreateDetachedSignatureStream"/>.
        /// </summary>
        /// <param name="detachedSignatureStream"> a stream with the detached signature's to list</param>
        /// <returns> the signatures with their signature ids and creation dates<see cref="SignatureItem"/></returns>
        public SignatureItem[] ListDetachedSignatureStream(Stream detachedSignatureStream)
        {

            Stream decodedSignature = Org.BouncyCastle.Bcpg.OpenPgp.PgpUtilities.GetDecoderStream(detachedSignatureStream);
            var factory = new Org.BouncyCastle.Bcpg.OpenPgp.PgpObjectFactory(decodedSignature);
            Object obj = null;
            try
            {
                obj = factory.NextPgpObject();
            }
            catch (IOException ioe)
            {
                // Unlike the other entry points, any read error is reported as NonPGPDataException
                // without checking what was read.
                throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
            }
            // A marker packet is not skipped here, so a detached signature preceded by one is
            // rejected as an unknown format.
            if (obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)
            {
                var sigList = (Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)obj;
                // One item is returned per signature, in the order they appear in the list.
                SignatureItem[] signatures = new SignatureItem[sigList.Count];
                for (int i = 0; i < sigList.Count; ++i)
                {
                    signatures[i] = CreateSignatureItem(sigList[i]);
                }
                return signatures;
            }
            else
            {
                // When the stream is empty, obj is null and the message text ends with an empty
                // value.
                throw new NonPGPDataException("Unknown message format: " + obj);
            }
        }

        #region private helper methods
        /// <summary>
        /// Tries each public key encrypted packet in order and decrypts with the first whose key id
        /// has a matching private key in the bundle; password based packets are ignored. When
        /// signatureVerify is false the key store and public key stream are not passed on, so only
        /// content names and dates are gathered.
        /// </summary>
        private ContentItem[] AnalyzeEncryptedData(Org.BouncyCastle.Bcpg.OpenPgp.PgpEncryptedDataList enc, bool signatureVerify, out bool hasSignature, KeyStore keyStore, Stream privateKeyStream, string passwd, Stream publicKeyStream)
        {
            hasSignature = false;
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRingBundle privKeyBundle = null;
            // A private key stream takes precedence over the key store; when both are null,
            // keyStore.secCollection is read from a null reference.
            if (privateKeyStream != null)
            {
                privKeyBundle = BaseLib.CreatePgpSecretKeyRingBundle(privateKeyStream, passwd);
            }
            else
            {
                privKeyBundle = keyStore.secCollection;
            }
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPrivateKey foundKey = null;
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyEncryptedData publicKeyData = null;
            #region find keys in message
            foreach (Object pbe in enc.GetEncryptedDataObjects())
            {
                if (pbe is Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyEncryptedData)
                {
                    publicKeyData = (Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyEncryptedData)pbe;
                    // The loop stops at the first key that resolves, so with several recipients
                    // the one listed earliest that we hold a key for is used.
                    foundKey = BaseLib.GetPrivateKey(privKeyBundle, publicKeyData.KeyId, passwd);
                    if (foundKey != null)
                        break;
                }
            }
            #endregion

            // Reached both when the message has no public key encrypted packet and when none of
            // its key ids match, so both cases give the same exception.
            if (foundKey == null)
                throw new WrongPrivateKeyException("Secret key for message not found.");


            // Unlike the listing helpers, a PgpException here is not wrapped and propagates as it
            // is.
            Stream clear = publicKeyData.GetDataStream(foundKey);
            var decryptedFactory = new Org.BouncyCastle.Bcpg.OpenPgp.PgpObjectFactory(clear);
            Object signInfo = decryptedFactory.NextPgpObject();

            // The decrypted content may be compressed, one-pass signed, or a bare literal packet;
            // any other first packet is reported as an unknown message.
            if (signInfo is Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedData)
            {
                return AnalyzeCompressedData((Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedData)signInfo, signatureVerify, out hasSignature, keyStore, publicKeyStream);
            }
            else if (signInfo is Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList)
            {
                hasSignature = true;
                if (signatureVerify)
                {
                    return AnalyzeSignedData((Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList)signInfo, decryptedFactory, keyStore, publicKeyStream);
                }
                else
                {
                    return AnalyzeSignedData((Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList)signInfo, decryptedFactory, null, null);
                }
            }
            else if (signInfo is Org.BouncyCastle.Bcpg.OpenPgp.PgpLiteralData)
            {
                return AnalyzeLiteralData((Org.BouncyCastle.Bcpg.OpenPgp.PgpLiteralData)signInfo);
            }
            else
            {
                throw new PGPException("Unknown message encountered: " + signInfo.GetType());
            }

        }

        /// <summary>
        /// The compressed stream is expected to start with a literal packet, a one-pass signature
        /// list, or an old-style signature list placed before the literal data; hasSignature is set
        /// for both signature forms.
        /// </summary>
        private ContentItem[] AnalyzeCompressedData(Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedData message, bool verifySignature, out bool hasSignature, KeyStore keyStore, Stream publicKeyStream)
        {
            hasSignature = false;
            var factory = new Org.BouncyCastle.Bcpg.OpenPgp.PgpObjectFactory(message.GetDataStream());

            Object message1 = factory.NextPgpObject();
            if (message1 is Org.BouncyCastle.Bcpg.OpenPgp.PgpLiteralData)
            {
                return AnalyzeLiteralData((Org.BouncyCastle.Bcpg.OpenPgp.PgpLiteralData)message1);
            }
            else if (message1 is Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList)
            {
                hasSignature = true;
                if (verifySignature)
                {
                    return AnalyzeSignedData((Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList)message1, factory, keyStore, publicKeyStream);
                }
                else
                {
                    return AnalyzeSignedData((Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList)message1, factory, null, null);
                }
            }
            else if (message1 is Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)
            {
                hasSignature = true;
                if (verifySignature)
                {
                    return AnalyzeSignedDataVersion3((Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)message1, factory, keyStore, publicKeyStream);
                }
                else
                {
                    return AnalyzeSignedDataVersion3((Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)message1, factory, null, null);
                }
            }
            // Also reached when the compressed stream is empty, in which case message1 is null and
            // GetType throws NullReferenceException instead of this exception.
            throw new PGPException("Unknown message format: " + message1.GetType());
        }

        /// <summary>
        /// Only the literal packet after the one-pass list is read; the key store and public key
        /// stream are accepted but not used, so no signature is checked here.
        /// </summary>
        private ContentItem[] AnalyzeSignedData(Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList onePassList, Org.BouncyCastle.Bcpg.OpenPgp.PgpObjectFactory factory, KeyStore keyStore, Stream publicKeyStream)
        {
            Object literalFormat = factory.NextPgpObject();
            ContentItem[] items = new ContentItem[] { };
            if (literalFormat is Org.BouncyCastle.Bcpg.OpenPgp.PgpLiteralData)
            {
                items = AnalyzeLiteralData((Org.BouncyCastle.Bcpg.OpenPgp.PgpLiteralData)literalFormat);
            }
            else
            {
                throw new PGPException("Unknown message format: " + literalFormat.GetType());
            }
            return items;
        }

        /// <summary>
        /// Handles messages where the signature list comes before the literal data; as with the
        /// one-pass case, the signatures are not checked.
        /// </summary>
        private ContentItem[] AnalyzeSignedDataVersion3(Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList signatureList, Org.BouncyCastle.Bcpg.OpenPgp.PgpObjectFactory factory, KeyStore keyStore, Stream publicKeyStream)
        {
            Object literalFormat = factory.NextPgpObject();
            ContentItem[] items = new ContentItem[] { };
            if (literalFormat is Org.BouncyCastle.Bcpg.OpenPgp.PgpLiteralData)
            {
                items=AnalyzeLiteralData((Org.BouncyCastle.Bcpg.OpenPgp.PgpLiteralData)literalFormat);
            }
            else
            {
                throw new PGPException("Unknown message format: " + literalFormat.GetType());
            }

            return items;
        }

        /// <summary>
        /// A literal file whose name ends in .tar, in any letter case, is opened as a tar archive
        /// and one item per entry is returned; any other name yields a single item with the literal
        /// packet's own name and modification time.
        /// </summary>
        private ContentItem[] AnalyzeLiteralData(Org.BouncyCastle.Bcpg.OpenPgp.PgpLiteralData ld)
        {
            var ldFileName = ld.FileName;
            // ToUpper uses the current culture, so the ".TAR" match depends on culture casing
            // rules for the file name.
            if (ldFileName.ToUpper().EndsWith(".TAR"))
            {
                var tr = new Tar.TarReader(ld.GetInputStream());
                IList list = BaseLib.CreateArrayList();
                // The archive is read from the literal data stream as it is walked, so entries are
                // reported in archive order and the literal stream is consumed in the process.
                while (tr.MoveNext())
                {
                    list.Add(new ContentItem(tr.Current.FileName, tr.Current.getModTime()));
                }
                return BaseLib.ToArray<ContentItem>(list);
            }
            return new ContentItem[] { new ContentItem(ldFileName, ld.ModificationTime) };
        }

        /// <summary>
        /// Same key lookup as AnalyzeEncryptedData, but a decryption PgpException is wrapped
        /// through BaseLib.newPGPException, and any content that is not compressed or signed yields
        /// an empty array.
        /// </summary>
        private long[] ListSigningKeysFromEncryptedData(Org.BouncyCastle.Bcpg.OpenPgp.PgpEncryptedDataList enc, KeyStore keyStore, Stream privateKeyStream, string passwd, Stream publicKeyStream)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPrivateKey foundKey = null;
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRingBundle privKeyBundle     = null;
            if (privateKeyStream != null)
            {
                privKeyBundle = BaseLib.CreatePgpSecretKeyRingBundle(privateKeyStream, passwd);
            }
            else
            {
                privKeyBundle = keyStore.secCollection;
            }
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyEncryptedData publicKeyData = null;
            #region find keys in message
            foreach (Object pbe in enc.GetEncryptedDataObjects())
            {
                if (pbe is Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyEncryptedData)
                {
                    publicKeyData = (Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyEncryptedData)pbe;
                    foundKey = BaseLib.GetPrivateKey(privKeyBundle, publicKeyData.KeyId, passwd);
                    if (foundKey != null)
                        break;
                }
            }
            #endregion

            if (foundKey == null)
                throw new WrongPrivateKeyException("secret key for message not found.");

            Stream clear = null;
            try
            {
                clear = publicKeyData.GetDataStream(foundKey);
            }
            catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException ex)
            {
                throw BaseLib.newPGPException(ex);
            }

            var decryptedFactory = new Org.BouncyCastle.Bcpg.OpenPgp.PgpObjectFactory(clear);
            Object signInfo = decryptedFactory.NextPgpObject();

            if (signInfo is Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedData)
            {
                return ListSigningKeysFromCompressedData((Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedData)signInfo);
            }
            else if (signInfo is Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList)
            {
                return ListSigningKeysFromOnePassSignatureList((Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList)signInfo);
            }
            else if (signInfo is Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)
            {
                return ListSigningKeysFromSignatureList((Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)signInfo);
            }
            return new long[] { };
        }

        /// <summary>
        /// The signer ids are read from the first packet of the decompressed stream only; a literal
        /// packet first means no signers and an empty array.
        /// </summary>
        private long[] ListSigningKeysFromCompressedData(Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedData cData)
        {
            Stream data = null;
            try
            {
                data = cData.GetDataStream();
            }
            catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException ex)
            {
                throw BaseLib.newPGPException(ex);
            }

            Org.BouncyCastle.Bcpg.OpenPgp.PgpObjectFactory f = new Org.BouncyCastle.Bcpg.OpenPgp.PgpObjectFactory(data);
            Object signatureObj = f.NextPgpObject();
            if (signatureObj is Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList)
            {
                return ListSigningKeysFromOnePassSignatureList((Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList)signatureObj);
            }
            else if (signatureObj is Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)
            {
                return ListSigningKeysFromSignatureList((Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)signatureObj);
            }
            return new long[] { };
        }

        /// <summary>
        /// One id is produced per signature in list order, so a key that signed several times
        /// appears that many times in the result.
        /// </summary>
        private long[] ListSigningKeysFromSignatureList(Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList onePassList)
        {
            long[] ids = new long[onePassList.Count];
            for (int i = 0; i != onePassList.Count; i++)
            {
                ids[i] = onePassList[i].KeyId;
            }
            return ids;
        }

        /// <summary>
        /// The key ids come from the one-pass headers, which are read before the literal data, so
        /// no signature packet needs to be reached to list signers.
        /// </summary>
        private long[] ListSigningKeysFromOnePassSignatureList(Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList onePassList)
        {
            long[] ids = new long[onePassList.Count];
            for (int i = 0; i != onePassList.Count; i++)
            {
                ids[i] = onePassList[i].KeyId;
            }
            return ids;
        }

        /// <summary>
        /// Lists the signatures contained in a public key encrypted message.
        /// </summary>
        private SignatureItem[] ListSignaturesFromEncryptedData(Org.BouncyCastle.Bcpg.OpenPgp.PgpEncryptedDataList enc, KeyStore keyStore, Stream privateKeyStream, string passwd, Stream publicKeyStream)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPrivateKey foundKey = null;
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRingBundle privKeyBundle = null;
            if (privateKeyStream != null)
            {
                privKeyBundle = BaseLib.CreatePgpSecretKeyRingBundle(privateKeyStream, passwd);
            }
            else
            {
                privKeyBundle = keyStore.secCollection;
            }
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyEncryptedData publicKeyData = null;
            #region find keys in message
            foreach (Object pbe in enc.GetEncryptedDataObjects())
            {
                if (pbe is Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyEncryptedData)
                {
                    publicKeyData = (Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyEncryptedData)pbe;
                    foundKey = BaseLib.GetPrivateKey(privKeyBundle, publicKeyData.KeyId, passwd);
                    if (foundKey != null)
                        break;
                }
            }
            #endregion

            if (foundKey == null)
                throw new WrongPrivateKeyException("secret key for message not found.");

            Stream clear = null;
            try
            {
                clear = publicKeyData.GetDataStream(foundKey);
            }
            catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException ex)
            {
                throw BaseLib.newPGPException(ex);
            }

            var decryptedFactory = new Org.BouncyCastle.Bcpg.OpenPgp.PgpObjectFactory(clear);
            Object signInfo = decryptedFactory.NextPgpObject();

            if (signInfo is Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedData)
            {
                return ListSignaturesFromCompressedData((Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedData)signInfo);
            }
            else if (signInfo is Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList)
            {
                return ListSignaturesFromOnePassSignatureList(decryptedFactory, (Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList)signInfo);
            }
            else if (signInfo is Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)
            {
                return ListSignaturesFromSignatureList((Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)signInfo);
            }
            return new SignatureItem[] { };
        }

        /// <summary>
        /// A compressed stream that starts with a literal packet is treated as unsigned and gives
        /// an empty array.
        /// </summary>
        private SignatureItem[] ListSignaturesFromCompressedData(Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedData cData)
        {
            Stream data = null;
            try
            {
                data = cData.GetDataStream();
            }
            catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException ex)
            {
                throw BaseLib.newPGPException(ex);
            }

            var f = new Org.BouncyCastle.Bcpg.OpenPgp.PgpObjectFactory(data);
            Object signatureObj = f.NextPgpObject();
            if (signatureObj is Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList)
            {
                return ListSignaturesFromOnePassSignatureList(f, (Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList)signatureObj);
            }
            else if (signatureObj is Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)
            {
                return ListSignaturesFromSignatureList((Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)signatureObj);
            }
            return new SignatureItem[] { };
        }

        private SignatureItem[] ListSignaturesFromSignatureList(Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList onePassList)
        {
            SignatureItem[] signatures = new SignatureItem[onePassList.Count];
            for (int i = 0; i != onePassList.Count; i++)
            {
                signatures[i] = CreateSignatureItem(onePassList[i]);
            }
            return signatures;
        }

        /// <summary>
        /// The one-pass list precedes the literal data and the trailing signature list, so the
        /// factory is advanced once to skip the literal data and the next object is taken as the
        /// signature list; the one-pass list itself is only used for its position. If the literal
        /// data is followed by anything other than a signature list, the cast below throws
        /// InvalidCastException.
        /// </summary>
        private SignatureItem[] ListSignaturesFromOnePassSignatureList(Org.BouncyCastle.Bcpg.OpenPgp.PgpObjectFactory factory, Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignatureList onePassList)
        {
            // This call and the drain below consume the literal data packet; without it the next read would return
            // the literal data instead of the signatures.
            Object literalObj = factory.NextPgpObject();
            if (literalObj is Org.BouncyCastle.Bcpg.OpenPgp.PgpLiteralData)
                Org.BouncyCastle.Utilities.IO.Streams.Drain(((Org.BouncyCastle.Bcpg.OpenPgp.PgpLiteralData)literalObj).GetInputStream());
            Object signatureHolder = factory.NextPgpObject(); //signature is a PGP signature List object

            // A null object means the stream ended after the literal data, so an empty array is
            // returned rather than throwing.
            if (signatureHolder != null)
            {
                var sigList = (Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureList)signatureHolder;
                SignatureItem[] signatures = new SignatureItem[sigList.Count];
                for (int i = 0; i != sigList.Count; i++)
                {
                    signatures[i] = CreateSignatureItem(sigList[i]);
                }
                return signatures;
            }
            else
            {
                return new SignatureItem[] { };
            }
        }

        /// <summary>
        /// The signer user id is copied only when the hashed subpackets carry one; otherwise the
        /// item keeps only the key id and creation time.
        /// </summary>
        private SignatureItem CreateSignatureItem(Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature sig)
        {
            SignatureItem result = new SignatureItem(sig.KeyId, sig.CreationTime); //not always an id is present in a key signature - revocation signatures and etc
            // GetHashedSubPackets is called again for each check, so the same subpacket vector is
            // read up to three times; both null checks are needed because either level may be
            // absent.
            if (sig.GetHashedSubPackets() != null && sig.GetHashedSubPackets().GetSignerUserId() != null)
            {
                result.userId = sig.GetHashedSubPackets().GetSignerUserId();
            }
            return result;
        }
        #endregion private helper methods
            
            
     
    }
}
