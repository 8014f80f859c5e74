/*
 * Inspects OpenPGP data without returning its plaintext. It reports whether the data is
 * key-encrypted, password-encrypted or signed only, lists recipient and signer key IDs or
 * signature details, and lists the files a message contains. Every public method either builds its
 * own packet factory over the decoder stream or delegates to one that does, reads the first
 * object, skips a leading marker, and branches on the object's runtime type. Encrypted lists are
 * opened by finding a secret key from a private key stream or a KeyStore; compressed layers are
 * unwrapped once and the inner first object is dispatched again. The class has no fields, so calls
 * share no state, but helpers that must keep reading after a one-pass list receive the same
 * factory.
 */
using System;
using System.IO;


using CalvoRia.Pgp.Exceptions;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;

using CalvoRia.BC;
using CalvoRia.Tar;
using System.Collections;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Windows.Storage;

namespace CalvoRia.Pgp.Inspect
{
    /// <summary>
    /// Offers methods for analysis of an OpenPGP encrypted stream
    /// </summary>
    public class PGPInspectLib
    {
        /// <summary>
        /// Checks if the supplied data is Public Key Encrypted
        /// </summary>
        /// <param name="encryptedStream"></param>
        /// <returns>true if the passed data is encrypted with Public Key algorithm. false if the message is PBE encrypted.</returns>
        public bool IsPublicKeyEncrypted(Stream encryptedStream)
        {
            // The stream returned by BaseLib.CleanAsciiStream replaces the caller's stream, and
            // all reading below goes through that replacement; GetDecoderStream then accepts
            // either armored or binary input.
            encryptedStream = BaseLib.CleanAsciiStream(encryptedStream);

            // read 1st object from stream
            var pgpF = new PgpObjectFactory(PgpUtilities.GetDecoderStream(encryptedStream));
            PgpObject o = null;
            // Only this first read is guarded: an IOException here means the bytes do not parse as
            // OpenPGP packets, and it is reported as NonPGPDataException with the original
            // exception kept as the cause.
            try
            {
                o = pgpF.NextPgpObject();
            }
            catch (IOException e)
            {
                if (null == o)
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
                else
                    throw e;
            }

            // if not message, probably marker
            if (o is PgpMarker)
            {
                // A marker packet carries no content, so the next object is treated as the real
                // first packet; this read is outside the try, so an IOException from it propagates
                // as it is.
                o = pgpF.NextPgpObject();
            }

            //  can be encrypted or signed stream. If signed skip it and get encrypted part
            if (o is PgpEncryptedDataList)
            {
                // Returns true as soon as any entry is public-key encrypted, even if password
                // entries are also present; for example a list holding one password entry followed
                // by one key entry gives true.
                foreach (var next in ((PgpEncryptedDataList)o).GetEncryptedDataObjects())
                {
                    if (next is PgpPublicKeyEncryptedData)
                        return true;
                }
            }

            // Reached for a list with only password entries, for any other first object such as
            // compressed or signed data, and for null at end of stream.
            return false;
        }

        /// <summary>
        /// Checks if the supplied data is PBE encrypted
        /// </summary>
        /// <param name="encryptedStream"></param>
        /// <returns>true if the passed data is encrypted with PBE .</returns>
        public bool IsPBEEncrypted(Stream encryptedStream)
        {
            // Uses PgpObjectFactory2 rather than the PgpObjectFactory used by
            // IsPublicKeyEncrypted, and hands the caller's stream to GetDecoderStream directly.
            var pgpF = new PgpObjectFactory2(PgpUtilities.GetDecoderStream(encryptedStream));

            PgpObject o = null;
            try
            {
                o = pgpF.NextPgpObject();
            }
            catch (IOException e)
            {
                if (null == o)
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
                else
                    throw e;
            }
            // if not message, probably marker
            if (o is PgpMarker)
            {
                o = pgpF.NextPgpObject();
            }

            //  can be encrypted or signed stream. If signed skip it and get encrypted part
            if (o is PgpEncryptedDataList)
            {
                foreach (var next in ((PgpEncryptedDataList)o).GetEncryptedDataObjects())
                {
                    // True on the first password-based entry, so a message encrypted to both a
                    // password and a key answers true here and also in IsPublicKeyEncrypted.
                    if (next is PgpPbeEncryptedData)
                        return true;
                }
            }
            else if (o is Pgp2xPbeEncryptedData) return true;

            // False for lists with only key entries and for other first objects; a first object of
            // type Pgp2xPbeEncryptedData, outside any encrypted data list, also counts as
            // password-based.
            return false;
        }

        /// <summary>
        /// Checks if the supplied data is only signed. (not encrypted)
        /// </summary>
        /// <param name="signedStream"></param>
        /// <returns></returns>
        public bool IsSignedOnly(Stream signedStream)
        {



            // For armored input GetDecoderStream returns an ArmoredInputStream, which lets the
            // clear-text check below inspect the armor header before any packet is parsed.
            Stream ins = PgpUtilities.GetDecoderStream(signedStream);

            // A clear-text signed message keeps its text readable and carries no encryption, so it
            // is reported as signed only without reading any packet.
            if ((ins is ArmoredInputStream) && ((ArmoredInputStream)ins).IsClearText())
            {
                return true;
            }

            // For binary or ordinary armored input the first packet decides the answer.
            var pGpObjectFactory = new PgpObjectFactory2(ins);

            PgpObject o = null;
            try
            {
                o = pGpObjectFactory.NextPgpObject();
            }
            catch (IOException e)
            {
                if (null == o)
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
                else
                    throw e;
            }
            // if not message, probably marker
            if (o is PgpMarker)
            {
                o = pGpObjectFactory.NextPgpObject();
            }

            // the stream is signed only.
            if (o is PgpOnePassSignatureList)
            {
                // One-pass signature packets come before the signed content; the content itself is
                // not read.
                return true;
            }

            // the stream is signed only. need to pre Pgp version 2.6.3
            if (o is PgpSignatureList)
            {
                return true;
            }

            //  the stream is signed only and compressed ?
            if (o is PgpCompressedData)
            {
                // check the content
                PgpCompressedData cData = (PgpCompressedData)o;
                Stream stIn = null;

                try
                {
                    // Opens the decompressed content; a PgpException from the library is rewrapped
                    // through BaseLib.newPGPException.
                    stIn = cData.GetDataStream();
                }
                catch (PgpException e)
                {

                    throw BaseLib.newPGPException(e);
                }

                // Only one compression layer is unwrapped, and only its first inner object is
                // tested against the same two signature types as at top level.
                PgpObjectFactory pgpFactory = new PgpObjectFactory(stIn);

                PgpObject message = pgpFactory.NextPgpObject();
                if (message is PgpOnePassSignatureList)
                {
                    return true;
                }
                // the stream is signed only. need to pre Pgp version 2.6.3
                if (message is PgpSignatureList)
                {
                    return true;
                }

            }


            // Encrypted data lists, unsigned literal data, compressed data without signatures
            // inside, and end of stream all give false.
            return false;

        }

        /// <summary>
        /// Lists the public keys IDs to which the message is encrypted. You still need to have access to those keys and private ones for decryption 
        /// </summary>
        /// <param name="encryptedString"></param>
        /// <returns></returns>
        public long[] ListEncryptionKeyIds(string encryptedString)
        {
            // The stream from BaseLib.ReadFileOrAsciiString is disposed by the using block once
            // the stream overload has built its array, which is complete before it returns.
            using (Stream s = BaseLib.ReadFileOrAsciiString(encryptedString, "encryptedString"))
            {
                return ListEncryptionKeyIds(s);
            }

        }

        /// <summary>
        /// Lists the public keys IDs to which the message is encrypted. You still need to have access to those keys and private ones for decryption 
        /// </summary>
        /// <param name="encryptedStream"></param>
        /// <returns></returns>
        public long[] ListEncryptionKeyIds(Stream encryptedStream)
        {
            // As in IsPublicKeyEncrypted, the stream from BaseLib.CleanAsciiStream replaces the
            // caller's stream before decoding.
            encryptedStream = BaseLib.CleanAsciiStream(encryptedStream);

            // read 1st object from stream
            var pgpF = new PgpObjectFactory2(PgpUtilities.GetDecoderStream(encryptedStream));

            PgpObject o = null;
            try
            {
                o = pgpF.NextPgpObject();
            }
            catch (IOException e)
            {
                if (null == o)
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
                else
                    throw e;
            }
            // if not message, probably marker
            if (o is PgpMarker)
            {
                o = pgpF.NextPgpObject();
            }
            // An untyped list from BaseLib.CreateArrayList collects the boxed 64-bit key IDs in
            // packet order.
            var result = BaseLib.CreateArrayList();
            //  can be encrypted or signed stream. If signed skip it and get encrypted part
            if (o is PgpEncryptedDataList)
            {
                foreach (var next in ((PgpEncryptedDataList)o).GetEncryptedDataObjects())
                {
                    // Password-based entries carry no key ID and are skipped; repeated key IDs are
                    // kept as they appear.
                    if (next is PgpPublicKeyEncryptedData)
                    {
                        PgpPublicKeyEncryptedData pbe = (PgpPublicKeyEncryptedData)next;

                        result.Add(pbe.KeyId);

                    }
                }
            }

            // Unboxes each entry into a long[]; for example entries with key 0x1111, a password
            // entry, then key 0x2222 give an array of length 2 holding 0x1111 and 0x2222. Any
            // first object other than an encrypted data list gives an empty array.
            var ret = new long[result.Count];
            for (var i = 0; i < result.Count; i++)
            {
                ret[i] = (long)result[i];
            }
            return ret;

        }

        /// <summary>
        /// Get the keyId and creation data of the revocation signature
        /// </summary>
        /// <param name="revocationCertificateText">the revocation signature as text</param>
        /// <returns></returns>
        public SignatureItem[] ListRevocationCertificateText(string revocationCertificateText)
        {
            // The text becomes bytes through BaseLib.AsciiGetBytes and is read from memory; the
            // MemoryStream is disposed after the stream overload returns its finished array.
            using (Stream s = new MemoryStream(BaseLib.AsciiGetBytes(revocationCertificateText)))
            {
                return ListRevocationCertificateStream(s);
            }
        }

        /// <summary>
        /// Get the keyId and creation data of the revocation signature
        /// </summary>
        /// <param name="revocationCertificateStream">the revocation signature as stream</param>
        /// <returns></returns>
        public SignatureItem[] ListRevocationCertificateStream(Stream revocationCertificateStream)
        {
            // read 1st object from stream
            var pgpF = new PgpObjectFactory2(PgpUtilities.GetDecoderStream(revocationCertificateStream));

            PgpObject o = null;
            try
            {
                o = pgpF.NextPgpObject();
            }
            catch (IOException e)
            {
                if (null == o)
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
                else
                    throw new PGPException(e.Message, e);
            }
            // if not message, probably marker
            if (o is PgpMarker)
            {
                o = pgpF.NextPgpObject();
            }


            // A revocation certificate is accepted either as a signature list or as a single
            // signature object, and the two shapes are handled separately below.
            var result = BaseLib.CreateArrayList();
            if (o is PgpSignatureList)
            {
                PgpSignatureList sigList = o as PgpSignatureList;
                // From a list, only signatures of type KeyRevocation are kept; any other type in
                // the same list is dropped, so the result can be shorter than the list or empty.
                for (int i = 0; i != sigList.Count; i++)
                {
                    if (sigList[i].SignatureType == PgpSignature.KeyRevocation)
                    {

                        result.Add(CreateSignatureItem(sigList[i]));
                    }
                }

                return BaseLib.ToArray<SignatureItem>(result);

            }
            else if (o is PgpSignature)
            {
                PgpSignature sig = o as PgpSignature;
                // A single signature is accepted when it revokes either a primary key or a subkey;
                // its item holds key ID and creation time only, without the signer user ID that
                // CreateSignatureItem would add.
                if (sig.SignatureType == PgpSignature.KeyRevocation || sig.SignatureType == PgpSignature.SubkeyRevocation)
                {
                    return new SignatureItem[] { new SignatureItem(sig.KeyId, sig.CreationTime) };
                }
            }

            // Any other first object, or a single signature of some other type, yields an empty
            // array.
            return new SignatureItem[0];
        }

        /// <summary>
        /// Gets the signature key IDs when only signing is applied and not encryption
        /// </summary>
        /// <param name="signedOnlyStream"></param>
        /// <returns></returns>
        public long[] ListSignatures(Stream signedOnlyStream)
        {
            // The (Stream) cast picks the private-key-stream overload of ListSigningKeyIds, since
            // a bare null would match the KeyStore overload as well; the result is therefore key
            // IDs, not SignatureItem values.
            return ListSigningKeyIds(signedOnlyStream, (Stream)null, null);
        }

        /// <summary>
        /// Gets the signature key IDs when encryption and signing are applied 
        /// </summary>
        /// <param name="encryptedStream"></param>
        /// <param name="privateKeyStream"></param>
        /// <param name="privateKeyPassword"></param>
        /// <returns></returns>
        public SignatureItem[] ListSignatures(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword)
        {
            // read 1st object from stream
            var pgpF = new PgpObjectFactory2(PgpUtilities.GetDecoderStream(encryptedStream));

            PgpObject o = null;
            try
            {
                o = pgpF.NextPgpObject();
            }
            catch (IOException e)
            {
                if (null == o)
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
                else
                    throw new PGPException(e.Message, e);
            }
            // if not message, probably marker
            if (o is PgpMarker)
            {
                o = pgpF.NextPgpObject();
            }

            // privateKeyStream is only needed when the first object is an encrypted data list;
            // compressed and signed inputs never touch it.
            if (o is PgpEncryptedDataList)
            {
                PgpEncryptedDataList enc = (PgpEncryptedDataList)o;
                // The null-key check runs inside this try, whose catch handles only
                // SignatureException; a swallowed SignatureException leads to the empty result at
                // the end.
                try
                {
                    if (privateKeyStream == null)
                        throw new WrongPrivateKeyException("The private key stream parameter is null!");
                    // keyStore is passed as null, so the helper takes secret keys only from
                    // privateKeyStream.
                    return ListSignaturesFromEncryptedData(enc, null, privateKeyStream, privateKeyPassword, null);

                }
                catch (SignatureException)
                {
                }
            }
            else if (o is PgpCompressedData)
            {
                // Compressed input needs no key; one compression layer is unwrapped and its first
                // inner object is dispatched.
                try
                {
                    return ListSignaturesFromCompressedData((PgpCompressedData)o);
                }
                catch (SignatureException)
                {
                }
            }
            else if (o is PgpOnePassSignatureList)
            {
                // The factory is passed on because the full signatures follow the literal data and
                // must be read from the same packet stream.
                return ListSignaturesFromOnePassSignatureList(pgpF, (PgpOnePassSignatureList)o);
            }
            else if (o is PgpSignatureList)
            {
                // In this layout the signature packets come first, so the list already holds
                // complete signatures and nothing more is read.
                return ListSignaturesFromSignatureList((PgpSignatureList)o);
            }

            // Literal data, end of stream, or a swallowed SignatureException end here with no
            // items.
            return new SignatureItem[0];


        }



        /// <summary>
        /// Gets the signature key IDs when encryption and signing are applied 
        /// </summary>
        /// <param name="encryptedStream"></param>
        /// <param name="keyStore"></param>
        /// <param name="privateKeyPassword"></param>
        /// <returns></returns>
        public SignatureItem[] ListSignatures(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword)
        {
            // read 1st object from stream
            var pgpF = new PgpObjectFactory2(PgpUtilities.GetDecoderStream(encryptedStream));

            PgpObject o = null;
            try
            {
                o = pgpF.NextPgpObject();
            }
            catch (IOException e)
            {
                if (null == o)
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
                else
                    throw new PGPException(e.Message, e);
            }
            // if not message, probably marker
            if (o is PgpMarker)
            {
                o = pgpF.NextPgpObject();
            }

            if (o is PgpEncryptedDataList)
            {
                PgpEncryptedDataList enc = (PgpEncryptedDataList)o;
                try
                {
                    // privateKeyStream is passed as null, so the helper takes secret keys from
                    // keyStore.secCollection; for encrypted input keyStore must therefore be
                    // non-null.
                    return ListSignaturesFromEncryptedData(enc, keyStore, null, privateKeyPassword, null);
                }
                catch (SignatureException)
                {
                }
            }
            else if (o is PgpCompressedData)
            {
                try
                {
                    return ListSignaturesFromCompressedData((PgpCompressedData)o);
                }
                catch (SignatureException)
                {
                }
            }
            else if (o is PgpOnePassSignatureList)
            {
                return ListSignaturesFromOnePassSignatureList(pgpF, (PgpOnePassSignatureList)o);
            }
            else if (o is PgpSignatureList)
            {
                return ListSignaturesFromSignatureList((PgpSignatureList)o);
            }

            return new SignatureItem[0];


        }

        #region general list key Ids
        /// <summary>
        /// Gets the signature key IDs when only signing is applied and not encryption
        /// </summary>
        /// <param name="signedOnlyStream"></param>
        /// <returns></returns>
        public long[] ListSigningKeyIds(Stream signedOnlyStream)
        {
            // With no key supplied, encrypted input cannot be opened; only compressed or
            // signed-only messages yield key IDs.
            return ListSigningKeyIds(signedOnlyStream, (Stream)null, null);
        }

        /// <summary>
        /// Gets the signature key IDs when encryption and signing are applied 
        /// </summary>
        /// <param name="encryptedStream"></param>
        /// <param name="privateKeyStream"></param>
        /// <param name="privateKeyPassword"></param>
        /// <returns></returns>
        public long[] ListSigningKeyIds(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword)
        {
            // read 1st object from stream
            var pgpF = new PgpObjectFactory2(PgpUtilities.GetDecoderStream(encryptedStream));

            PgpObject o = null;
            try
            {
                o = pgpF.NextPgpObject();
            }
            catch (IOException e)
            {
                if (null == o)
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
                else
                    throw new PGPException(e.Message, e);
            }
            // if not message, probably marker
            if (o is PgpMarker)
            {
                o = pgpF.NextPgpObject();
            }

            // Same dispatch as ListSignatures, but every branch returns plain key IDs instead of
            // SignatureItem values.
            if (o is PgpEncryptedDataList)
            {
                PgpEncryptedDataList enc = (PgpEncryptedDataList)o;
                try
                {
                    if (privateKeyStream == null)
                        throw new WrongPrivateKeyException("The private key stream parameter is null!");
                    return ListSigningKeysFromEncryptedData(enc, null, privateKeyStream, privateKeyPassword, null);

                }
                catch (SignatureException)
                {
                }
            }
            else if (o is PgpCompressedData)
            {
                try
                {
                    return ListSigningKeysFromCompressedData((PgpCompressedData)o);
                }
                catch (SignatureException)
                {
                }
            }
            else if (o is PgpOnePassSignatureList)
            {
                // One-pass headers already carry the signer key IDs, so unlike ListSignatures no
                // factory is passed and neither the literal data nor the trailing signatures are
                // read.
                return ListSigningKeysFromOnePassSignatureList((PgpOnePassSignatureList)o);
            }
            else if (o is PgpSignatureList)
            {
                return ListSigningKeysFromSignatureList((PgpSignatureList)o);
            }

            // An empty array also covers a swallowed SignatureException, unsigned literal data and
            // end of stream.
            return new long[0];


        }

        /// <summary>
        /// Gets the signature key IDs when encryption and signing are applied 
        /// </summary>
        /// <param name="encryptedStream"></param>
        /// <param name="keyStore"></param>
        /// <param name="privateKeyPassword"></param>
        /// <returns></returns>
        public long[] ListSigningKeyIds(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword)
        {
            // read 1st object from stream
            var pgpF = new PgpObjectFactory2(PgpUtilities.GetDecoderStream(encryptedStream));

            PgpObject o = null;
            try
            {
                o = pgpF.NextPgpObject();
            }
            catch (IOException e)
            {
                if (null == o)
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
                else
                    throw new PGPException(e.Message, e);
            }
            // if not message, probably marker
            if (o is PgpMarker)
            {
                o = pgpF.NextPgpObject();
            }

            if (o is PgpEncryptedDataList)
            {
                PgpEncryptedDataList enc = (PgpEncryptedDataList)o;
                try
                {
                    // Secret keys come from keyStore.secCollection here because privateKeyStream
                    // is passed as null.
                    return ListSigningKeysFromEncryptedData(enc, keyStore, null, privateKeyPassword, null);
                }
                catch (SignatureException)
                {
                }
            }
            else if (o is PgpCompressedData)
            {
                try
                {
                    return ListSigningKeysFromCompressedData((PgpCompressedData)o);
                }
                catch (SignatureException)
                {
                }
            }
            else if (o is PgpOnePassSignatureList)
            {
                return ListSigningKeysFromOnePassSignatureList((PgpOnePassSignatureList)o);
            }
            else if (o is PgpSignatureList)
            {
                return ListSigningKeysFromSignatureList((PgpSignatureList)o);
            }

            return new long[0];


        }
        #endregion



        /// <summary>
        /// Examines the content of Encrypted + Signed OpenPGP message
        /// </summary>
        /// <param name="file"></param>
        /// <param name="privateKeyFile"></param>
        /// <param name="privateKeyPassword"></param>
        /// <returns></returns>
        public async Task<List<ContentItem>> ListOpenPgpFile(StorageFile file, StorageFile privateKeyFile, string privateKeyPassword)
        {

            // Task.Run moves the synchronous packet parsing off the calling thread; the delegate
            // is async because opening a StorageFile for reading is awaited.
            return await Task.Run<List<ContentItem>>(async delegate
            {
                // The private key file is opened first; both streams stay open until
                // ListOpenPgpStream has returned its finished array, and are then disposed in
                // reverse order.
                using (Stream privateKeyStream = await privateKeyFile.OpenStreamForReadAsync())
                using (Stream stream = await file.OpenStreamForReadAsync())
                    return ListOpenPgpStream(stream, privateKeyStream, privateKeyPassword).OfType<ContentItem>().ToList();
            });
        }

        /// <summary>
        /// Examines the content of Encrypted + Signed OpenPGP message
        /// </summary>
        /// <param name="file"></param>
        /// <param name="keyStore"></param>
        /// <param name="privateKeyPassword"></param>
        /// <returns></returns>
        public async Task<List<ContentItem>> ListOpenPgpFile(StorageFile file, KeyStore keyStore, string privateKeyPassword)
        {
            // Same as the overload above, except that secret keys come from keyStore, so only the
            // message file is opened.
            return await Task.Run<List<ContentItem>>(async delegate
            {
                using (Stream stream = await file.OpenStreamForReadAsync())
                    return ListOpenPgpStream(stream, keyStore, privateKeyPassword).OfType<ContentItem>().ToList();
            });
        }

        /// <summary>
        /// Lists the files a message holds as ContentItem values without extracting them; after an
        /// optional marker, only an encrypted data list or compressed data is accepted as the first
        /// object.
        /// </summary>
        public ContentItem[] ListOpenPgpStream(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword)
        {
            // read 1st object from stream
            var pgpF = new PgpObjectFactory(PgpUtilities.GetDecoderStream(encryptedStream));

            PgpObject o = null;
            try
            {
                o = pgpF.NextPgpObject();
            }
            catch (IOException e)
            {
                if (null == o)
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
                else
                    throw new PGPException(e.Message, e);
            }
            // if not message, probably marker
            if (o is PgpMarker)
            {
                o = pgpF.NextPgpObject();
            }

            bool hasSign = false;
            // Stays as this empty array when a SignatureException is swallowed below.
            ContentItem[] result = new ContentItem[0];

            if (o is PgpEncryptedDataList)
            {
                PgpEncryptedDataList enc = (PgpEncryptedDataList)o;
                try
                {
                    // signatureVerify is false, so signed content is listed without forwarding any
                    // keys for verification.
                    result = AnalyzeEncryptedData(enc, false, out hasSign, null, privateKeyStream, privateKeyPassword, null);

                }
                catch (SignatureException)
                {

                }
            }
            else if (o is PgpCompressedData)
            {
                try
                {
                    // Compressed input needs no key, so keyStore and publicKeyStream are passed as
                    // null.
                    result = AnalyzeCompressedData((PgpCompressedData)o, false, out hasSign, null, null);
                }
                catch (SignatureException)
                {

                }
            }
            else
            {
                // Literal data, signed-only packets and any other first object are rejected with
                // the runtime type name in the message; for example a top-level
                // PgpOnePassSignatureList ends here.
                throw new PGPException("Unknown message format: " + o.GetType().FullName);
            }

            return result;
        }

        /// <summary>
        /// Same flow as the stream overload above, with secret keys taken from keyStore instead of
        /// from a private key stream.
        /// </summary>
        public ContentItem[] ListOpenPgpStream(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword)
        {
            // read 1st object from stream
            var pgpF = new PgpObjectFactory(PgpUtilities.GetDecoderStream(encryptedStream));

            PgpObject o = null;
            try
            {
                o = pgpF.NextPgpObject();
            }
            catch (IOException e)
            {
                if (null == o)
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
                else
                    throw new PGPException(e.Message, e);
            }
            // if not message, probably marker
            if (o is PgpMarker)
            {
                o = pgpF.NextPgpObject();
            }

            bool hasSign = false;
            ContentItem[] result = new ContentItem[0];

            if (o is PgpEncryptedDataList)
            {
                PgpEncryptedDataList enc = (PgpEncryptedDataList)o;
                try
                {
                    result = AnalyzeEncryptedData(enc, false, out hasSign, keyStore, null, privateKeyPassword, null);

                }
                catch (SignatureException)
                {

                }
            }
            else if (o is PgpCompressedData)
            {
                try
                {
                    result = AnalyzeCompressedData((PgpCompressedData)o, false, out hasSign, null, null);
                }
                catch (SignatureException)
                {

                }
            }
            else
            {
                throw new PGPException("Unknown message format: " + o.GetType().FullName);
            }

            return result;
        }

        /// <summary>
        /// Reads detached signature data, which holds only signature packets, and returns one
        /// SignatureItem per signature in list order.
        /// </summary>
        public SignatureItem[] ListDetachedSignatureStream(Stream detachedSignatureStream)
        {
            // Unlike the other readers, this one does not skip a leading marker, so a marker as
            // the first object leads to the format exception below.
            PgpObjectFactory factory = new PgpObjectFactory(PgpUtilities.GetDecoderStream(detachedSignatureStream));
            PgpObject o;
            try
            {
                o = factory.NextPgpObject();
            }
            catch (IOException e)
            {
                // Any IOException on the first read counts as non-OpenPGP data.
                throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
            }

            if (o is PgpSignatureList)
            {
                // detached 
                PgpSignatureList signatureList = (PgpSignatureList)o;
                SignatureItem[] result = new SignatureItem[signatureList.Count];
                for (int i = 0; i < signatureList.Count; ++i)
                {
                    result[i] = CreateSignatureItem(signatureList[i]);
                }
                return result;
            }
            else
            {
                // Everything other than a signature list, including null at end of stream, is
                // rejected; the message carries the object's string form.
                throw new NonPGPDataException("Unknown message format: " + o);
            }

        }




        /// <summary>
        /// Finds a usable secret key for one of the public-key entries, decrypts, and lists what is
        /// inside; hasSignature reports whether signature packets were met on the way.
        /// </summary>
        private ContentItem[] AnalyzeEncryptedData(PgpEncryptedDataList enc, bool signatureVerify, out bool hasSignature, KeyStore keyStore, Stream privateKeyStream, string passwd, Stream publicKeyStream)
        {
            hasSignature = false;
            PgpSecretKeyRingBundle pgpSec = null;


            // A private key stream takes precedence; keyStore is read only when privateKeyStream
            // is null and must then be non-null. passwd serves both to build the bundle and to
            // extract the private key.
            if (privateKeyStream != null)
            {
                pgpSec = BaseLib.CreatePgpSecretKeyRingBundle(privateKeyStream, passwd);
            }
            else
            {
                pgpSec = keyStore.secCollection;
            }

            PgpPrivateKey sKey = null;
            PgpPublicKeyEncryptedData pbe = null;

            // Entries are tried in list order and the first whose key ID yields a private key
            // wins; break keeps pbe on that entry, which matters because the data stream must be
            // opened from the entry that key belongs to.
            foreach (var encryptedData in enc.GetEncryptedDataObjects())
            {
                if (encryptedData is PgpPublicKeyEncryptedData)
                {
                    pbe = (PgpPublicKeyEncryptedData)encryptedData;
                    sKey = BaseLib.GetPrivateKey(pgpSec, pbe.KeyId, passwd);
                    if (sKey != null)
                    {
                        break;
                    }
                }
            }
            // Also thrown when the list holds only password-based entries, since sKey is then
            // never set.
            if (sKey == null)
            {
                throw new WrongPrivateKeyException("Secret key for message not found.");
            }




            // The decrypted stream is parsed as a new packet sequence whose first object decides
            // the branch below.
            PgpObjectFactory plainFact = new PgpObjectFactory(pbe.GetDataStream(sKey));
            PgpObject encM = plainFact.NextPgpObject();
            if (encM is PgpCompressedData)
            {

                // Compressed content goes to AnalyzeCompressedData, which sets hasSignature
                // through its own out parameter.
                return AnalyzeCompressedData((PgpCompressedData)encM, signatureVerify, out hasSignature, keyStore, publicKeyStream);
            }


            //  encrypted and signed - we need to examine the signature here
            if (encM is PgpOnePassSignatureList)
            {
                // Both branches produce the same listing; signatureVerify only decides whether
                // keyStore and publicKeyStream are forwarded.
                hasSignature = true;
                if (signatureVerify)
                {
                    return AnalyzeSignedData((PgpOnePassSignatureList)encM, plainFact, keyStore, publicKeyStream);
                }
                else
                {

                    return AnalyzeSignedData((PgpOnePassSignatureList)encM, plainFact, null, null);
                }

            }
            // encrypted only 
            if (encM is PgpLiteralData)
            {
                // Encrypted but unsigned: the literal packet itself names the content.
                return AnalyzeLiteralData((PgpLiteralData)encM);

            }

            // Any other object inside the decrypted data is rejected with its type.
            throw new PGPException("Unknown message encountered: " + encM.GetType());

        }



        /// <summary>
        /// Opens one compression layer and lists content by the first inner object, which is either
        /// literal data or signatures together with literal data.
        /// </summary>
        private ContentItem[] AnalyzeCompressedData(PgpCompressedData message, bool verifySignature, out bool hasSignature, KeyStore keyStore, Stream publicKeyStream)
        {
            hasSignature = false;
            // GetDataStream is not wrapped in a try here, so a PgpException from it reaches the
            // caller unchanged.
            PgpObjectFactory plainFact = new PgpObjectFactory(message.GetDataStream());

            PgpObject ret = plainFact.NextPgpObject();

            if (ret is PgpLiteralData)
            {
                return AnalyzeLiteralData((PgpLiteralData)ret);
            }
            else if (ret is PgpOnePassSignatureList)
            {
                hasSignature = true;
                if (verifySignature)
                {
                    return AnalyzeSignedData((PgpOnePassSignatureList)ret, plainFact, keyStore, publicKeyStream);
                }
                else
                {
                    return AnalyzeSignedData((PgpOnePassSignatureList)ret, plainFact, null, null);
                }
            }
            else if (ret is PgpSignatureList)
            {
                // In this layout the signature list comes before the content;
                // AnalyzeSignedDataVersion3 reads the literal packet that follows it.
                hasSignature = true;
                if (verifySignature)
                {
                    return AnalyzeSignedDataVersion3((PgpSignatureList)ret, plainFact, keyStore, publicKeyStream);
                }
                else
                {
                    return AnalyzeSignedDataVersion3((PgpSignatureList)ret, plainFact, null, null);
                }
            }
            // Nested compression and any other object are rejected, so only a single compression
            // layer is handled.
            throw new PGPException("Unknown message format: " + ret.GetType());
        }

        /// <summary>
        /// The caller has already read the one-pass list, so the next object from the same factory
        /// is expected to be the literal data, and anything else throws PGPException; the trailing
        /// signatures are not read.
        /// </summary>
        private ContentItem[] AnalyzeSignedData(PgpOnePassSignatureList onePassList, PgpObjectFactory factory, KeyStore keyStore, Stream publicKeyStream)
        {



            PgpObject message = factory.NextPgpObject();

            ContentItem[] result = new ContentItem[0];
            if (message is PgpLiteralData)
            {
                result = AnalyzeLiteralData((PgpLiteralData)message);
            }
            else
            {
                throw new PGPException("Unknown message format: " + message.GetType());
            }


            return result;

        }

        /// <summary>
        /// Same as AnalyzeSignedData, but for the layout where the signature list was consumed
        /// ahead of the data, so the next object must be the literal packet.
        /// </summary>
        private ContentItem[] AnalyzeSignedDataVersion3(PgpSignatureList signatureList, PgpObjectFactory factory, KeyStore keyStore, Stream publicKeyStream)
        {

            PgpObject message = factory.NextPgpObject();

            ContentItem[] result = new ContentItem[0];
            if (message is PgpLiteralData)
            {
                result = AnalyzeLiteralData((PgpLiteralData)message);
            }
            else
            {
                throw new PGPException("Unknown message format: " + message.GetType());
            }


            return result;

        }

        /// <summary>
        /// Turns a literal packet into ContentItem values: one item for an ordinary file, or one
        /// per archive entry when the packet's file name ends in .tar.
        /// </summary>
        private ContentItem[] AnalyzeLiteralData(PgpLiteralData ld)
        {
            var filename = ld.FileName;
            // The test ignores case through ToUpper; for example report.Tar and DATA.TAR both
            // count as archives, while data.tar.gz does not.
            if (filename.ToUpper().EndsWith(".TAR"))
            {
                // this is "TAR" data. It may have file content inside...
                var tarReader = new TarReader(ld.GetInputStream());

                IList ret = BaseLib.CreateArrayList();
                // Reading the archive consumes the literal data stream entry by entry; each entry
                // becomes a ContentItem of its name and modification time in archive order, and an
                // archive with no entries gives an empty array.
                while (tarReader.MoveNext())
                {
                    ret.Add(new ContentItem(tarReader.Current.FileName, tarReader.Current.getModTime()));

                }

                return BaseLib.ToArray<ContentItem>(ret);
            }

            // Non-archive content is not read at all; the name and modification time come from the
            // literal packet header.
            return new ContentItem[] { new ContentItem(filename, ld.ModificationTime) };

        }




        /// <summary>
        /// Decrypts with the first matching secret key and returns the signer key IDs found inside,
        /// or an empty array for unsigned content.
        /// </summary>
        private long[] ListSigningKeysFromEncryptedData(PgpEncryptedDataList enc, KeyStore keyStore, Stream privateKeyStream, string passwd, Stream publicKeyStream)
        {
            PgpPrivateKey sKey = null;
            PgpSecretKeyRingBundle pgpSec = null;

            // Key source precedence matches AnalyzeEncryptedData: privateKeyStream first,
            // otherwise keyStore.secCollection.
            if (privateKeyStream != null)
            {
                pgpSec = BaseLib.CreatePgpSecretKeyRingBundle(privateKeyStream, passwd);
            }
            else
            {
                pgpSec = keyStore.secCollection;
            }

            PgpPublicKeyEncryptedData pbe = null;

            foreach (var encryptedData in enc.GetEncryptedDataObjects())
            {
                if (encryptedData is PgpPublicKeyEncryptedData)
                {
                    pbe = (PgpPublicKeyEncryptedData)encryptedData;
                    sKey = BaseLib.GetPrivateKey(pgpSec, pbe.KeyId, passwd);
                    if (sKey != null)
                    {
                        break;
                    }
                }
            }
            if (sKey == null)
            {
                throw new WrongPrivateKeyException("secret key for message not found.");
            }


            Stream clear = null;

            try
            {
                // Decryption failures raised by the library as PgpException are rewrapped through
                // BaseLib.newPGPException.
                clear = pbe.GetDataStream(sKey);
            }
            catch (PgpException pgpException)
            {
                throw BaseLib.newPGPException(pgpException);
            }




            PgpObjectFactory fact = new PgpObjectFactory(clear);
            PgpObject encM = fact.NextPgpObject();
            if (encM is PgpCompressedData)
            {

                return ListSigningKeysFromCompressedData((PgpCompressedData)encM);
            }

            // The one-pass headers hold the key IDs, so the rest of the decrypted stream is left
            // unread.
            if (encM is PgpOnePassSignatureList)
            {
                return ListSigningKeysFromOnePassSignatureList((PgpOnePassSignatureList)encM);
            }

            if (encM is PgpSignatureList)
            {
                return ListSigningKeysFromSignatureList((PgpSignatureList)encM);
            }


            // Literal data here means encrypted but unsigned, so there are no key IDs to report.
            return new long[0];
        }

        /// <summary>
        /// Unwraps one compression layer and reads key IDs from whichever signature packet type
        /// comes first; any other inner content gives an empty array.
        /// </summary>
        private long[] ListSigningKeysFromCompressedData(PgpCompressedData cData)
        {
            Stream c = null;
            try
            {
                c = cData.GetDataStream();
            }
            catch (PgpException pgpException)
            {
                throw BaseLib.newPGPException(pgpException);
            }


            PgpObjectFactory plainFact = new PgpObjectFactory(c);

            PgpObject ret = plainFact.NextPgpObject();


            if (ret is PgpOnePassSignatureList)
            {
                return ListSigningKeysFromOnePassSignatureList((PgpOnePassSignatureList)ret);
            }
            else if (ret is PgpSignatureList)
            {
                return ListSigningKeysFromSignatureList((PgpSignatureList)ret);
            }


            return new long[0];
        }

        /// <summary>
        /// The parameter holds full signature packets despite its name; the result has one key ID
        /// per signature in list order, duplicates kept, and an empty list gives an empty array.
        /// </summary>
        private long[] ListSigningKeysFromSignatureList(PgpSignatureList onePassList)
        {

            long[] result = new long[onePassList.Count];


            for (int i = 0; i != onePassList.Count; i++)
            {

                result[i] = onePassList[i].KeyId;


            }

            return result;

        }

        /// <summary>
        /// Key IDs are taken from the one-pass headers; for example a list of two one-pass entries
        /// gives an array of two IDs in that order.
        /// </summary>
        private long[] ListSigningKeysFromOnePassSignatureList(PgpOnePassSignatureList onePassList)
        {

            long[] result = new long[onePassList.Count];

            for (int i = 0; i != onePassList.Count; i++)
            {

                result[i] = onePassList[i].KeyId;

            }

            return result;

        }



        /// <summary>
        /// Mirrors ListSigningKeysFromEncryptedData, but returns SignatureItem values, which
        /// require the full signature packets rather than only the headers.
        /// </summary>
        private SignatureItem[] ListSignaturesFromEncryptedData(PgpEncryptedDataList enc, KeyStore keyStore, Stream privateKeyStream, string passwd, Stream publicKeyStream)
        {
            PgpPrivateKey sKey = null;
            PgpSecretKeyRingBundle pgpSec = null;

            if (privateKeyStream != null)
            {
                pgpSec = BaseLib.CreatePgpSecretKeyRingBundle(privateKeyStream, passwd);
            }
            else
            {
                pgpSec = keyStore.secCollection;
            }

            PgpPublicKeyEncryptedData pbe = null;

            foreach (var encryptedData in enc.GetEncryptedDataObjects())
            {
                if (encryptedData is PgpPublicKeyEncryptedData)
                {
                    pbe = (PgpPublicKeyEncryptedData)encryptedData;
                    sKey = BaseLib.GetPrivateKey(pgpSec, pbe.KeyId, passwd);
                    if (sKey != null)
                    {
                        break;
                    }
                }
            }
            if (sKey == null)
            {
                throw new WrongPrivateKeyException("secret key for message not found.");
            }


            Stream clear = null;

            try
            {
                clear = pbe.GetDataStream(sKey);
            }
            catch (PgpException pgpException)
            {
                throw BaseLib.newPGPException(pgpException);
            }




            PgpObjectFactory fact = new PgpObjectFactory(clear);
            PgpObject encM = fact.NextPgpObject();
            if (encM is PgpCompressedData)
            {

                return ListSignaturesFromCompressedData((PgpCompressedData)encM);
            }

            if (encM is PgpOnePassSignatureList)
            {
                // The factory over the decrypted stream is passed on, since the signatures follow
                // the literal data within it.
                return ListSignaturesFromOnePassSignatureList(fact, (PgpOnePassSignatureList)encM);


            }

            if (encM is PgpSignatureList)
            {
                return ListSignaturesFromSignatureList((PgpSignatureList)encM);
            }


            return new SignatureItem[0];
        }

        /// <summary>
        /// Unwraps one compression layer; unlike the key-ID variant, a one-pass list here needs the
        /// factory to reach the trailing signatures.
        /// </summary>
        private SignatureItem[] ListSignaturesFromCompressedData(PgpCompressedData cData)
        {
            Stream c = null;
            try
            {
                c = cData.GetDataStream();
            }
            catch (PgpException pgpException)
            {
                throw BaseLib.newPGPException(pgpException);
            }


            PgpObjectFactory plainFact = new PgpObjectFactory(c);

            PgpObject ret = plainFact.NextPgpObject();


            if (ret is PgpOnePassSignatureList)
            {
                return ListSignaturesFromOnePassSignatureList(plainFact, (PgpOnePassSignatureList)ret);

            }

            if (ret is PgpSignatureList)
            {
                return ListSignaturesFromSignatureList((PgpSignatureList)ret);
            }

            return new SignatureItem[0];
        }

        /// <summary>
        /// Each signature in list order becomes one item; despite the parameter name, these are
        /// complete signatures.
        /// </summary>
        private SignatureItem[] ListSignaturesFromSignatureList(PgpSignatureList onePassList)
        {

            var result = new SignatureItem[onePassList.Count];


            for (int i = 0; i != onePassList.Count; i++)
            {

                result[i] = CreateSignatureItem(onePassList[i]);

            }

            return result;

        }

        /// <summary>
        /// Gets the signatures that follow the data of a OnePassSignatureList 
        /// </summary>
        /// <param name="factory"></param>
        /// <param name="onePassList"></param>
        /// <returns></returns>
        private SignatureItem[] ListSignaturesFromOnePassSignatureList(PgpObjectFactory factory, PgpOnePassSignatureList onePassList)
        {
            // The literal data must be read to its end before the factory can move past it;
            // copying it to Stream.Null drains it without keeping the content.
            PgpObject literal = factory.NextPgpObject();
            if (literal is PgpLiteralData)
            {
                ((PgpLiteralData)literal).GetInputStream().CopyTo(Stream.Null);
            }
            // After the content comes the signature list announced by the one-pass headers; it is
            // cast directly to PgpSignatureList.
            PgpObject message = factory.NextPgpObject();
            if (message != null)
            {
                PgpSignatureList pgpSignatureList = (PgpSignatureList)message;
                var result = new SignatureItem[pgpSignatureList.Count];
                for (int i = 0; i != pgpSignatureList.Count; i++)
                {
                    result[i] = CreateSignatureItem(pgpSignatureList[i]);
                }
                return result;
            }

            // End of stream after the data gives an empty array.
            return new SignatureItem[0];
        }


        /// <summary>
        /// Builds an item from the signature's key ID and creation time and adds the signer user ID
        /// only when the hashed subpackets contain one; unhashed subpackets are not consulted, so
        /// an ID placed there is not reported.
        /// </summary>
        private SignatureItem CreateSignatureItem(PgpSignature sig)
        {

            SignatureItem item = new SignatureItem(sig.KeyId, sig.CreationTime);

            if (sig.GetHashedSubPackets() != null && sig.GetHashedSubPackets().GetSignerUserId() != null)
            {
                item.userId = sig.GetHashedSubPackets().GetSignerUserId();
            }
            return item;
        }
    }
}
