/*
 * Inspects OpenPGP data without decrypting it for the caller. It reports whether a message is
 * encrypted to public keys or with a passphrase, or is only signed, and it lists recipient key
 * IDs, signer key IDs, and the names and times of the files a message carries. Each public method
 * that takes a StorageFile opens it read-only inside a thread-pool task and hands the stream to
 * the Stream overload of the same check, wrapping the result as a WinRT async operation. The
 * Stream overloads share one opening sequence: strip any ASCII armor, read the first packet
 * object, skip one leading marker packet, then branch on that object's type. Listing signers or
 * content of an encrypted message runs a private key search and decryption first, then passes the
 * inner packets to shared helpers that open compressed data and read the signature and literal
 * packets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Storage;
using CalvoRia.Pgp.Inspect;
using System.IO;
using CalvoRia.Pgp.Inspect.Data;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;


namespace CalvoRia.Pgp.Inspect
{
    /// <summary>
    /// Has no fields; every method works only from its arguments and the streams it opens.
    /// </summary>
    public sealed class PGPInspectLib
    {

        public PGPInspectLib()
        {

        }

        /// <summary>
        /// The file stream is disposed only after the Stream overload returns, so the whole
        /// inspection finishes while the file is still open.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<bool> IsPublicKeyEncrypted(Windows.Storage.StorageFile encryptedFile)
        {
            return AsyncInfo.Run<bool>((token) => Task.Run<bool>(async () =>
            {

                using (var fileStream = await encryptedFile.OpenAsync(Windows.Storage.FileAccessMode.Read))
                {
                    return IsPublicKeyEncrypted(fileStream.AsStream());
                }

            }));
        }

        /// <summary>
        /// Returns true once the first encrypted-data list holds a public-key entry. A list with
        /// only passphrase entries gives false, and so does any message whose first object is not
        /// an encrypted list, such as signed, compressed or literal data.
        /// </summary>
        public bool IsPublicKeyEncrypted(Stream encryptedStream)
        {
            PacketReader fact;
            // GetDecoderStream returns an armor-decoding stream for ASCII-armored input and the
            // binary data otherwise, so both forms are read the same way below.
            Stream PGPFileStream = PgpUtilities.GetDecoderStream(encryptedStream);
            fact = new PacketReader(PGPFileStream);
            object pgpF = null;
            try
            {
                // pgpF is set only when this call returns, so any IOException from the first read
                // is reported as NonPGPDataException, with the original as the inner exception.
                pgpF = fact.NextPgpObject();
            }
            catch (System.IO.IOException e)
            {
                if (pgpF == null)
                {
                    throw new Exceptions.NonPGPDataException(ExceptionMessages.ProcessError, e);
                }
                else
                {
                    throw e;
                }
            }
            // A marker packet carries no content, and only one is skipped. This second read sits
            // outside the try, so an IOException from it reaches the caller unwrapped.
            if (pgpF is PgpMarker)
            {
                pgpF = fact.NextPgpObject();
            }

            // Only the first encrypted list is examined; its entries are the session key packets,
            // one for each recipient key or passphrase.
            if (pgpF is PgpEncryptedDataList)
            {
                PgpEncryptedDataList DataList = (PgpEncryptedDataList)pgpF;

                foreach (Object obj in DataList.GetEncryptedDataObjects())
                {
                    if (obj is PgpPublicKeyEncryptedData)
                    {
                        return true;


                    }
                }
            }

            return false;
        }

        public Windows.Foundation.IAsyncOperation<bool> IsPBEEncryptedAsync(Windows.Storage.StorageFile encryptedFile)
        {
            return AsyncInfo.Run<bool>((token) => Task.Run<bool>(async () =>
            {

                using (var fileStream = await encryptedFile.OpenAsync(Windows.Storage.FileAccessMode.Read))
                {
                    return IsPBEEncrypted(fileStream.AsStream());
                }

            }));
        }

        /// <summary>
        /// Follows the same reading steps as IsPublicKeyEncrypted but looks for a passphrase entry.
        /// A list that mixes one public-key entry and one passphrase entry therefore answers true
        /// here and in IsPublicKeyEncrypted.
        /// </summary>
        public bool IsPBEEncrypted(Stream encryptedStream)
        {
            PacketReader fact;
            Stream PGPFileStream = PgpUtilities.GetDecoderStream(encryptedStream);
            fact = new PacketReader(PGPFileStream);
            object pgpF = null;
            try
            {
                pgpF = fact.NextPgpObject();
            }
            catch (System.IO.IOException e)
            {
                if (pgpF == null)
                {
                    throw new Exceptions.NonPGPDataException(ExceptionMessages.ProcessError, e);
                }
                else
                {
                    throw e;
                }
            }
            if (pgpF is PgpMarker)
            {
                pgpF = fact.NextPgpObject();
            }

            if (pgpF is PgpEncryptedDataList)
            {
                PgpEncryptedDataList DataList = (PgpEncryptedDataList)pgpF;

                foreach (Object obj in DataList.GetEncryptedDataObjects())
                {
                    if (obj is PgpPbeEncryptedData)
                    {
                        return true;
                    }
                }
            }
            else if (pgpF is PbeEncryptedMarker)
            {
                // A first object of type PbeEncryptedMarker counts as passphrase encryption on its
                // own.
                return true;
            }

            return false;
        }

        public Windows.Foundation.IAsyncOperation<bool> IsSignedOnly(Windows.Storage.StorageFile signedFile)
        {
            return AsyncInfo.Run<bool>((token) => Task.Run<bool>(async () =>
            {

                using (var fileStream = await signedFile.OpenAsync(Windows.Storage.FileAccessMode.Read))
                {
                    return IsSignedOnly(fileStream.AsStream());
                }

            }));
        }

        /// <summary>
        /// Counts a message as signed only when its first object, or the first object inside a
        /// leading compressed packet, is a signature list. Encrypted messages give false, because
        /// their signatures sit inside the encryption.
        /// </summary>
        public bool IsSignedOnly(Stream signedStream)
        {

            PacketReader fact;
            Stream PGPFileStream = PgpUtilities.GetDecoderStream(signedStream);

            // Clear-signed text is recognised from the armor stream alone and answers true before
            // any packet is read.
            if (PGPFileStream is ArmoredInputStream)
            {
                ArmoredInputStream aIn = (ArmoredInputStream)PGPFileStream;
                if (aIn.IsClearText())
                {
                    return true;
                }
            }

            fact = new PacketReader(PGPFileStream);
            object pgpF = null;
            try
            {
                pgpF = fact.NextPgpObject();
            }
            catch (System.IO.IOException e)
            {
                if (pgpF == null)
                {
                    throw new Exceptions.NonPGPDataException(ExceptionMessages.ProcessError, e);
                }
                else
                {
                    throw e;
                }
            }
            if (pgpF is PgpMarker)
            {
                pgpF = fact.NextPgpObject();
            }

            if (pgpF is PgpOnePassSignatureList)
            {
                // A one-pass list comes before the signed literal data, while a plain signature
                // list precedes the data in the older layout; either one counts.
                return true;
            }
            else if (pgpF is PgpSignatureList)
            {
                return true;
            }
            else if (pgpF is PgpCompressedData)
            {
                PgpCompressedData cData = (PgpCompressedData)pgpF;
                Stream compDataIn = null;
                try
                {
                    // Errors from opening the decompressed stream are converted by
                    // PgpHelper.ToPgpException before they reach the caller.
                    compDataIn = cData.GetDataStream();
                }
                catch (PgpException ex)
                {
                    throw PgpHelper.ToPgpException(ex);
                }

                // The decompressed stream is read with the library's PgpObjectFactory, and only
                // its first object is checked. Compressed data that starts with a literal
                // therefore gives false.
                PgpObjectFactory pgpFact = new PgpObjectFactory(compDataIn);

                object message = pgpFact.NextPgpObject();
                if (message is PgpOnePassSignatureList)
                {
                    return true;
                }
                else if (message is PgpSignatureList)
                {
                    return true;
                }


            }

            return false;
        }

        public Windows.Foundation.IAsyncOperation<IList> ListEncryptionKeyIdsAsync(StorageFile encryptedFile)
        {

            return AsyncInfo.Run<IList>((token) => Task.Run<IList>(async () =>
            {

                using (var fileStream = await encryptedFile.OpenAsync(Windows.Storage.FileAccessMode.Read))
                {
                    return ListEncryptionKeyIds(fileStream.AsStream());
                }

            }));
        }

        /// <summary>
        /// Returns the key ID of every public-key entry in the first encrypted list, in list order.
        /// Passphrase entries are skipped, and a message that is not encrypted gives an empty
        /// array. Example: a message encrypted to two keys plus a passphrase yields two IDs.
        /// </summary>
        public long[] ListEncryptionKeyIds(Stream encryptedStream)
        {
            PacketReader fact;
            Stream PGPFileStream = PgpUtilities.GetDecoderStream(encryptedStream);
            fact = new PacketReader(PGPFileStream);
            object pgpF = null;
            try
            {
                pgpF = fact.NextPgpObject();
            }
            catch (System.IO.IOException e)
            {
                if (pgpF == null)
                {
                    throw new Exceptions.NonPGPDataException(ExceptionMessages.ProcessError, e);
                }
                else
                {
                    throw e;
                }
            }
            if (pgpF is PgpMarker)
            {
                pgpF = fact.NextPgpObject();
            }


            // The IDs are gathered as boxed longs in an untyped list, then unboxed into a long
            // array of the same length; with no matches the array is empty.
            IList list = PgpHelper.NewList();

            if (pgpF is PgpEncryptedDataList)
            {
                PgpEncryptedDataList DataList = (PgpEncryptedDataList)pgpF;

                foreach (Object obj in DataList.GetEncryptedDataObjects())
                {
                    if (obj is PgpPublicKeyEncryptedData)
                    {
                        PgpPublicKeyEncryptedData encr = (PgpPublicKeyEncryptedData)obj;
                        list.Add(encr.KeyId);
                    }
                }
            }

            long[] res = new long[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                res[i] = (long)list[i];
            }
            return res;
        }

        public Windows.Foundation.IAsyncOperation<IList> ListSigningKeyIds(Windows.Storage.StorageFile signedOnlyFile)
        {
            return AsyncInfo.Run<IList>((token) => Task.Run<IList>(async () =>
            {

                using (var fileStream = await signedOnlyFile.OpenAsync(Windows.Storage.FileAccessMode.Read))
                {
                    return ListSigningKeyIds(fileStream.AsStream());
                }

            }));
        }

        /// <summary>
        /// Passes no key stream. An encrypted input therefore reaches the null-key check below and
        /// throws WrongPrivateKeyException, while signed or compressed inputs need no key.
        /// </summary>
        public long[] ListSigningKeyIds(Stream signedOnlyStream)
        {
            return ListSigningKeyIds(signedOnlyStream, null, null);
        }

        /// <summary>
        /// The key file stays open until the Stream overload returns, because the secret key bundle
        /// is read from it during decryption.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<IList> ListSigningKeyIds(Windows.Storage.StorageFile encryptedFile, Windows.Storage.StorageFile privateKeyFile, string privateKeyPassword)
        {
            return AsyncInfo.Run<IList>((token) => Task.Run<IList>(async () =>
            {

                using (var encryptedStream = await encryptedFile.OpenAsync(Windows.Storage.FileAccessMode.Read))
                {
                    using (var privateKeyStream = await privateKeyFile.OpenAsync(Windows.Storage.FileAccessMode.Read))
                    {
                        return ListSigningKeyIds(encryptedStream.AsStream(), privateKeyStream.AsStream(), privateKeyPassword);
                    }
                }

            }));
        }

        /// <summary>
        /// Gives the signer key IDs for encrypted, compressed or bare signed messages. An encrypted
        /// message is first decrypted with a key read from privateKeyStream. A SignatureException
        /// raised in the encrypted or compressed branch is swallowed, and the method then returns
        /// an empty array.
        /// </summary>
        public long[] ListSigningKeyIds(Stream encryptedStream, Stream privateKeyStream, String privateKeyPassword)
        {
            PacketReader fact;
            Stream PGPFileStream = PgpUtilities.GetDecoderStream(encryptedStream);
            fact = new PacketReader(PGPFileStream);
            object pgpF = null;
            try
            {
                pgpF = fact.NextPgpObject();
            }
            catch (System.IO.IOException e)
            {
                if (pgpF == null)
                {
                    throw new Exceptions.NonPGPDataException(ExceptionMessages.ProcessError, e);
                }
                else
                {
                    throw new PGPException(e.Message, e);
                }
            }
            if (pgpF is PgpMarker)
            {
                pgpF = fact.NextPgpObject();
            }

            if (pgpF is PgpEncryptedDataList)
            {
                PgpEncryptedDataList DataList = (PgpEncryptedDataList)pgpF;
                try
                {
                    // The key stream is required here because this path passes no keyring to fall
                    // back on.
                    if (privateKeyStream == null)
                    {
                        throw new Exceptions.WrongPrivateKeyException(ExceptionMessages.WrongPassphrasePrivateKey);
                    }
                    // listContent is true here, so an encrypted message whose first inner packet
                    // is a one-pass signature list yields its signer IDs from
                    // ListCompressedDataSignatures.
                    return (ListCompressedDataSignatures(DataList, true, null, privateKeyStream, privateKeyPassword, null));
                }
                catch (Org.BouncyCastle.Security.SignatureException) { }
            }
            else if (pgpF is PgpCompressedData)
            {
                try
                {
                    // Compressed input carries no encryption, so decompressing it is enough to
                    // reach the signature lists.
                    return ListCompressedDataSignatures((PgpCompressedData)pgpF);
                }
                catch (Org.BouncyCastle.Security.SignatureException) { }
            }
            else if (pgpF is PgpOnePassSignatureList)
            {
                // A bare one-pass list or signature list gives its key IDs directly, without
                // needing a key.
                return ListOnePassSignatures((PgpOnePassSignatureList)pgpF);
            }
            else if (pgpF is PgpSignatureList)
            {
                return ListSignatures((PgpSignatureList)pgpF);
            }

            // Any other first object, such as unsigned literal data, gives an empty array.
            return new long[0];
        }

        /// <returns>Returns array with ContentItem</returns>
        public Windows.Foundation.IAsyncOperation<IList> ListOpenPgpFile(StorageFile file, StorageFile privateKeyFile, String privateKeyPassword)
        {
            return AsyncInfo.Run<IList>((token) => Task.Run<IList>(async () =>
            {

                using (var encryptedStream = await file.OpenAsync(Windows.Storage.FileAccessMode.Read))
                {
                    using (var privateKeyStream = await privateKeyFile.OpenAsync(Windows.Storage.FileAccessMode.Read))
                    {
                        return ListOpenPgpStream(encryptedStream.AsStream(), privateKeyStream.AsStream(), privateKeyPassword);
                    }
                }

            }));
        }

        /// <returns>Returns array with ContentItem</returns>
        public ContentItem[] ListOpenPgpStream(Stream encryptedStream, Stream privateKeyStream, String privateKeyPassword)
        {
            // Reads with the library's PgpObjectFactory, skips one marker, and lists the content
            // of an encrypted or compressed message. A SignatureException on either path leaves
            // the empty array as the result.
            PgpObjectFactory pgpFact;
            Stream encStream = PgpUtilities.GetDecoderStream(encryptedStream);
            pgpFact = new PgpObjectFactory(encStream);
            Object pgpF = null;
            try
            {
                pgpF = pgpFact.NextPgpObject();
            }
            catch (System.IO.IOException e)
            {
                if (pgpF == null)
                {
                    throw new Exceptions.NonPGPDataException(ExceptionMessages.ProcessError, e);
                }
                else
                {
                    throw new PGPException(e.Message, e);
                }
            }
            if (pgpF is PgpMarker)
            {
                pgpF = pgpFact.NextPgpObject();
            }
            PgpEncryptedDataList DataList;
            Boolean isSigned = false;
            ContentItem[] content = new ContentItem[0];

            if (pgpF is PgpEncryptedDataList)
            {
                DataList = (PgpEncryptedDataList)pgpF;
                try
                {
                    // Passing listContent as false keeps the keyring and key-stream arguments from
                    // being handed on to the signature handlers.
                    content = DecryptAndCheckSignature(DataList, false, out isSigned, null, privateKeyStream, privateKeyPassword, null);
                }
                catch (Org.BouncyCastle.Security.SignatureException) { }

            }
            else if (pgpF is PgpCompressedData)
            {
                try
                {
                    content = DecompressAndCheckSignature((PgpCompressedData)pgpF, false, out isSigned, null, null);
                }
                catch (Org.BouncyCastle.Security.SignatureException) { }
            }
            else
            {
                // Any other first object, such as bare literal data, is rejected with its full
                // type name in the message.
                throw new PGPException(ExceptionMessages.UnknownMessageType + pgpF.GetType().FullName);
            }

            return content;
        }

        /// <returns>Returns array with ContentItem</returns>
        private ContentItem[] DecryptAndCheckSignature(PgpEncryptedDataList cData, Boolean listContent, out Boolean isSigned, KeyStore keyring, Stream privateKeyStream, String privatePass, Stream opwKeystream)
        {
            // isSigned starts false and becomes true only when a one-pass list is found here or a
            // signature list is found during decompression. The secret keys come from
            // privateKeyStream when it is given, otherwise from the keyring's bundle.
            isSigned = false;
            Object message;

            PgpSecretKeyRingBundle pgpSec = null;
            if (privateKeyStream != null)
            {
                pgpSec = PgpHelper.ReadSecretKeyRingBundle(privateKeyStream, privatePass);
            }
            else
            {
                pgpSec = keyring.secretKeyBundle;
            }
            PgpPrivateKey privateKey = null;
            PgpPublicKeyEncryptedData encryptedData = null;
            // Tries each public-key entry in turn and stops at the first one whose key ID has a
            // secret key that FindPrivateKey unlocks with privatePass; passphrase entries are
            // ignored. Example: with entries for keys A and B and only B in the bundle,
            // encryptedData ends on B.
            foreach (Object obj in cData.GetEncryptedDataObjects())
            {
                if (obj is PgpPublicKeyEncryptedData)
                {
                    encryptedData = (PgpPublicKeyEncryptedData)obj;
                    privateKey = PgpHelper.FindPrivateKey(pgpSec, encryptedData.KeyId, privatePass.ToCharArray());
                    if (privateKey != null)
                    {
                        break;
                    }
                }
            }
            // If no entry matched, encryptedData may still hold the last entry tried, so the test
            // is on privateKey instead.
            if (privateKey == null)
            {
                throw new CalvoRia.Pgp.Exceptions.WrongPrivateKeyException(ExceptionMessages.WrongPassphrasePrivateKey);
            }

            // The message is decrypted here, and only the first object inside it is examined.
            Stream encryptionStream = encryptedData.GetDataStream(privateKey);
            PgpObjectFactory pgpFact = new PgpObjectFactory(encryptionStream);

            message = pgpFact.NextPgpObject();
            if (message is PgpCompressedData)
            {
                return DecompressAndCheckSignature((PgpCompressedData)message, listContent, out isSigned, keyring, opwKeystream);
            }
            else if (message is PgpOnePassSignatureList)
            {
                isSigned = true;
                // Both branches return the listing of the literal data that follows the one-pass
                // list. listContent only decides whether keyring and opwKeystream are passed on.
                if (listContent)
                {
                    return HandlePgpOnePassSignatureList((PgpOnePassSignatureList)message, pgpFact, keyring, opwKeystream);
                }
                else
                {
                    return HandlePgpOnePassSignatureList((PgpOnePassSignatureList)message, pgpFact, null, null);
                }
            }
            else if (message is PgpLiteralData)
            {
                return HandlePgpLiteralData((PgpLiteralData)message);
            }

            throw new PGPException(ExceptionMessages.UnknownMessageType + message.GetType());

        }

        /// <returns>Returns array with ContentItem</returns>
        private ContentItem[] DecompressAndCheckSignature(PgpCompressedData cData, Boolean listContent, out Boolean isSigned, KeyStore keyring, Stream opwKeystream)
        {
            // A literal first object is listed as unsigned. Either kind of signature list sets
            // isSigned and lists the literal that follows it. Any other object throws PGPException
            // with its type.
            isSigned = false;
            PgpObjectFactory pgpFact = new PgpObjectFactory(cData.GetDataStream());

            object message = pgpFact.NextPgpObject();
            if (message is PgpLiteralData)
            {
                return HandlePgpLiteralData((PgpLiteralData)message);
            }

            if (message is PgpOnePassSignatureList)
            {
                isSigned = true;
                if (listContent)
                {
                    return HandlePgpOnePassSignatureList((PgpOnePassSignatureList)message, pgpFact, keyring, opwKeystream);
                }
                else
                {
                    return HandlePgpOnePassSignatureList((PgpOnePassSignatureList)message, pgpFact, null, null);
                }
            }
            if (message is PgpSignatureList)
            {
                isSigned = true;
                if (listContent)
                {
                    return HandlePgpSignatureList((PgpSignatureList)message, pgpFact, keyring, opwKeystream);
                }
                else
                {
                    return HandlePgpSignatureList((PgpSignatureList)message, pgpFact, null, null);
                }
            }
            throw new PGPException(ExceptionMessages.UnknownMessageType + message.GetType());
        }
        /// <summary>
        /// Handles OnePassSignatureList objects.
        /// </summary>
        /// <returns>Returns array with ContentItem</returns>
        private ContentItem[] HandlePgpOnePassSignatureList(PgpOnePassSignatureList signatureList, PgpObjectFactory pgpFact, KeyStore keyring, Stream opwKeystream)
        {
            // The object after a one-pass list must be the literal data; only that one further
            // object is read from the factory.
            object nextPgpFact = pgpFact.NextPgpObject();
            ContentItem[] content = new ContentItem[0];
            if (nextPgpFact is PgpLiteralData)
            {
                content = HandlePgpLiteralData((PgpLiteralData)nextPgpFact);
            }
            else
            {
                throw new PGPException(ExceptionMessages.UnknownMessageType + nextPgpFact.GetType());
            }

            return content;
        }
        /// <summary>
        /// Handles SignatureList objects.
        /// </summary>
        /// <returns>Returns array with ContentItem</returns>
        private ContentItem[] HandlePgpSignatureList(PgpSignatureList signatureList, PgpObjectFactory pgpFact, KeyStore keyring, Stream opwKeystream)
        {
            // In the older layout the signature list comes first and the literal data follows, so
            // the next object must be literal or a PGPException is thrown.
            object nextPgpFact = pgpFact.NextPgpObject();
            ContentItem[] content = new ContentItem[0];
            if (nextPgpFact is PgpLiteralData)
            {
                content = HandlePgpLiteralData((PgpLiteralData)nextPgpFact);
            }
            else
            {
                throw new PGPException(ExceptionMessages.UnknownMessageType + nextPgpFact.GetType());
            }

            return content;
        }
        /// <summary>
        /// Handles LiteralData objects.
        /// </summary>
        /// <returns>Returns array with ContentItem</returns>
        private ContentItem[] HandlePgpLiteralData(PgpLiteralData literal)
        {
            // A name that ends in DataUtils.ZipArchiveExtension, compared after upper-casing, is
            // opened as an archive and listed entry by entry with each entry's name and time. Any
            // other name gives one item with the literal's name and modification time; for
            // example, report.txt yields a single item.
            string fileName = literal.FileName;
            if (fileName.ToUpper().EndsWith(DataUtils.ZipArchiveExtension))
            {
                FolderTreeWriter outZip = new FolderTreeWriter(literal.GetInputStream());
                IList outList = PgpHelper.NewList();
                // An archive with no entries leaves outList empty, and the result is an empty
                // array.
                while (outZip.GotoNextEntry())
                {
                    outList.Add(new ContentItem(outZip.GetEntry().GetName(), outZip.GetEntry().GetTime()));
                }

                return PgpHelper.ListToArray<ContentItem>(outList);
            }
            else
            {
                ContentItem[] path = new ContentItem[1];
                path[0] = new ContentItem(fileName, literal.ModificationTime);
                return path;
            }
        }


        /// <summary>
        /// Uses the same key search and decryption as DecryptAndCheckSignature but returns signer
        /// key IDs instead of content. Inside, compressed data is searched again, and a signature
        /// list always yields its IDs. A one-pass list yields IDs only when listContent is true;
        /// literal data gives an empty array.
        /// </summary>
        private long[] ListCompressedDataSignatures(PgpEncryptedDataList cData, Boolean listContent, KeyStore keyring, Stream privateKeyStream, String privatePass, Stream opwKeystream)
        {

            PgpPrivateKey privateKey = null;
            PgpSecretKeyRingBundle pgpSec = null;
            if (privateKeyStream != null)
            {
                pgpSec = PgpHelper.ReadSecretKeyRingBundle(privateKeyStream, privatePass);
            }
            else
            {
                pgpSec = keyring.secretKeyBundle;
            }

            PgpPublicKeyEncryptedData encryptedData = null;
            foreach (Object obj in cData.GetEncryptedDataObjects())
            {
                if (obj is PgpPublicKeyEncryptedData)
                {
                    encryptedData = (PgpPublicKeyEncryptedData)obj;
                    privateKey = PgpHelper.FindPrivateKey(pgpSec, encryptedData.KeyId, privatePass.ToCharArray());
                    if (privateKey != null)
                    {
                        break;
                    }
                }
            }
            if (privateKey == null)
            {
                throw new Exceptions.WrongPrivateKeyException(ExceptionMessages.WrongPassphrasePrivateKey);
            }

            Stream encryptionStream = null;
            // Failures during decryption are converted by PgpHelper.ToPgpException, unlike in
            // DecryptAndCheckSignature.
            try
            {
                encryptionStream = encryptedData.GetDataStream(privateKey);
            }
            catch (PgpException ex)
            {
                throw PgpHelper.ToPgpException(ex);
            }

            PgpObjectFactory pgpFact = new PgpObjectFactory(encryptionStream);

            Object message = pgpFact.NextPgpObject();
            if (message is PgpCompressedData)
            {
                return ListCompressedDataSignatures((PgpCompressedData)message);
            }
            else if (message is PgpOnePassSignatureList)
            {
                if (listContent)
                {
                    return ListOnePassSignatures((PgpOnePassSignatureList)message);
                }
            }
            else if (message is PgpSignatureList)
            {
                return ListSignatures((PgpSignatureList)message);
            }

            return new long[0];
        }

        /// <summary>
        /// Decompresses and checks only the first inner object; literal data or any other object
        /// gives an empty array.
        /// </summary>
        private long[] ListCompressedDataSignatures(PgpCompressedData cData)
        {
            Stream compDataIn = null;
            try
            {
                compDataIn = cData.GetDataStream();
            }
            catch (PgpException ex)
            {
                throw PgpHelper.ToPgpException(ex);
            }
            PgpObjectFactory pgpFact = new PgpObjectFactory(compDataIn);

            object message = pgpFact.NextPgpObject();

            if (message is PgpOnePassSignatureList)
            {
                return ListOnePassSignatures((PgpOnePassSignatureList)message);
            }
            else if (message is PgpSignatureList)
            {
                return ListSignatures((PgpSignatureList)message);
            }
            return new long[0];
        }

        /// <summary>
        /// Copies each signature's key ID in list order; an empty list gives an empty array.
        /// </summary>
        private long[] ListSignatures(PgpSignatureList SigList)
        {
            long[] keyIds = new long[SigList.Count];
            for (int loop = 0; loop != SigList.Count; ++loop)
            {
                keyIds[loop] = SigList[loop].KeyId;
            }

            return (keyIds);
        }

        /// <summary>
        /// Does the same as ListSignatures for one-pass entries, which name the signing key ahead
        /// of the data.
        /// </summary>
        private long[] ListOnePassSignatures(PgpOnePassSignatureList SigList)
        {
            long[] keyIds = new long[SigList.Count];
            for (int loop = 0; loop != SigList.Count; ++loop)
            {
                keyIds[loop] = SigList[loop].KeyId;
            }

            return (keyIds);
        }
    }
}
