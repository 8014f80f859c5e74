using CalvoRia.Pgp.Exceptions;
using CalvoRia.Pgp.Inspect;
using Org.BouncyCastle.Bcpg.OpenPgp;
using MimeKit;
using MimeKit.Cryptography;
using MimeKit.Text;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Attachment = CalvoRia.Pgp.Mail.Attachment;

namespace CalvoRia.Pgp.Mail
{
    /// <summary>
    /// Library for OpenPGP/MIME messages.
    ///  
    /// See RFC4880: http://tools.ietf.org/html/rfc4880.html
    /// See RFC2015: http://tools.ietf.org/html/rfc2015.html
    /// See RFC3156: http://www.ietf.org/rfc/rfc3156.txt
    /// </summary>

    public class PGPMailLib
    {
        private PGPInspectLib inspectLib = new PGPInspectLib();
        private PGPLib pgpLib = new PGPLib();

        /// <summary>
        /// This is the hash for the Sign and SignAndEncrypt overloads that take no hash argument.
        /// The Hash property changes it.
        /// </summary>
        private HashAlgorithm hashAlgo = HashAlgorithm.SHA1;

        /// <summary>
        /// Both flags default to false, so revoked and expired keys are refused when an encryption
        /// key is picked.
        /// </summary>
        private bool useExpiredKeys;
        private bool useRevokedKeys;

        /// <summary>
        /// Gets the signature subpackets of all signatures in a PGP Message or Key
        /// </summary>
        /// <param name="messageSource">Source of the PGP message data</param>
        /// <returns>A string representing the Signer User Id and the Key ID of the signing key - From the PGP key</returns>
        public SignatureItem[] ListSignatures(Stream messageSource)
        {
            var mimeMsg = LoadMessage(messageSource);

            return ListSignatures(mimeMsg);
        }

        private SignatureItem[] ListSignatures(MimeMessage message)
        {
            if (message.Body is MultipartSigned)
            {
                // In multipart/signed, part 1 is the detached signature and part 0 is the signed
                // content.
                var mimePart = (message.Body as MultipartSigned)[1]; //detached signature

                using (var data = new MemoryStream())
                {
                    mimePart.WriteTo(FormatOptions.Default, data, true); // this way the body is exactly the same as the body that was signed.
                    data.Position = 0;
                    return inspectLib.ListSignatures(data, (Stream)null, null);
                }
            }
            else if (message.Body.ContentType.IsMimeType("text", "plain") && message.TextBody.IndexOf("-----BEGIN PGP SIGNED MESSAGE-----") > -1)
            {
                // The clear text is no packet data, so only the signature block is inspected.
                var signatureText = message.TextBody.Substring(Math.Max(0, message.TextBody.IndexOf("-----BEGIN PGP SIGNATURE-----")));
                return inspectLib.ListSignatures(new MemoryStream(Encoding.ASCII.GetBytes(signatureText)), (Stream)null, null);
            }
            else
                return new SignatureItem[0];
        }

        public long[] ListEncryptionKeyIds(Stream messageSource)
        {
            var mimeMsg = LoadMessage(messageSource);

            return ListEncryptionKeyIds(mimeMsg);
        }

        private long[] ListEncryptionKeyIds(MimeMessage message)
        {
            if (message == null)
                throw new System.ArgumentNullException("message");
            if (!IsEncrypted(message))
                throw new System.ArgumentException("MimeMessage is not PGP encrypted");

            // A multipart/encrypted message is read from part 1. Inline messages are inspected
            // through their text body below.
            if (message.Body is MultipartEncrypted)
            {
                using (var encryptedData = new MemoryStream())
                {
                    var mimePart = (message.Body as MultipartEncrypted)[1] as MimePart;

                    mimePart.Content.DecodeTo(encryptedData);
                    encryptedData.Position = 0;
                    return inspectLib.ListEncryptionKeyIds(encryptedData);
                }
            }
            else
                return inspectLib.ListEncryptionKeyIds(message.TextBody);
        }

        /// <summary>
        /// Gets a list of attachments from a given email message
        /// </summary>
        /// <param name="mailData"> Stream with email message source/contents</param>
        /// <returns></returns>
        public List<Attachment> GetAttachments(Stream mailData)
        {
            var msg = LoadMessage(mailData);

            List<Attachment> attachmentList = new List<Attachment>();

            foreach (var attachment in msg.Attachments)
                attachmentList.Add(new Attachment(attachment));

            return attachmentList;
        }

        /// <summary>
        /// Gets the signature subpackets of all signatures in a PGP Email message
        /// </summary>
        /// <param name="messageSource">Source of the signed PGP Email message</param>
        /// <returns>A string representing the Signer User Id and the Key ID of the signing key - From the PGP key</returns>
        public SignatureItem[] GetSignatures(Stream messageSource)
        {
            var mimeMsg = LoadMessage(messageSource);

            return GetSignatures(mimeMsg);
        }

        private SignatureItem[] GetSignatures(MimeMessage message)
        {
            if (message == null)
                throw new System.ArgumentNullException("message");
            if (!IsSigned(message))
                throw new System.ArgumentException("MimeMessage is not PGP encrypted");

            if (!(message.Body is MultipartSigned))
                return ListSignatures(message);

            // Unlike ListSignatures, this decodes the signature part's transfer encoding instead
            // of writing the part out as it is.
            var mimePart = (message.Body as MultipartSigned)[1] as MimePart;

            using (var encryptedData = new MemoryStream())
            {
                mimePart.Content.DecodeTo(encryptedData);
                encryptedData.Position = 0;

                return inspectLib.ListSignatures(encryptedData, (Stream)null, null);
            }
        }

        public byte[] ExtractSignedMessage(Stream messageSource)
        {
            var mimeMsg = LoadMessage(messageSource);

            return MimeMsgToBytes(ExtractSignedMessage(mimeMsg));
        }

        public byte[] ExtractSignedMessage(byte[] mimeEmail)
        {
            using (MemoryStream emailStream = new MemoryStream(mimeEmail))
            {
                var mimeMsg = LoadMessage(emailStream);
                return MimeMsgToBytes(ExtractSignedMessage(mimeMsg));
            }
        }

        private MimeMessage ExtractSignedMessage(MimeMessage message)
        {
            if (message == null)
                throw new System.ArgumentNullException("message");

            if (!IsSigned(message))
                throw new System.ArgumentException("MimeMessage is not PGP encrypted");


            // For multipart/signed, the new message keeps the outer headers and takes part 0, the
            // signed content, as its body.
            if (message.Body is MultipartSigned)
            {
                var mimeSigned = (message.Body as MultipartSigned)[0];
                return new MimeMessage(new object[] { message.Headers, mimeSigned });
            }


            // For inline clear-signed text, the armor and signature are stripped, and the
            // remaining text becomes a new text part under the original headers.
            var extractedTxt = pgpLib.ExtractSignedString(message.TextBody);


            var signedPart = new TextPart();
            signedPart.Text = extractedTxt;

            return new MimeMessage(new object[] { message.Headers, signedPart });
        }

        /// <summary>
        /// Gets the signature subpackets of all signatures in a PGP Email message
        /// </summary>
        /// <param name="messageSource">Source of the encrypted PGP Email message</param>
        /// <param name="keyStore">The KeyStore containing the private key needed for decryption / will try all</param>
        /// <param name="privateKeyPassword">Password to unlock the private key</param>
        /// <returns>A string representing the Signer User Id and the Key ID of the signing key - From the PGP key</returns>
        public SignatureItem[] GetSignatures(Stream messageSource, KeyStore keyStore, string privateKeyPassword)
        {
            var mimeMsg = LoadMessage(messageSource);

            return GetSignatures(mimeMsg, keyStore, privateKeyPassword);
        }

        private SignatureItem[] GetSignatures(MimeMessage message, OpenPgpContext context)
        {
            // Expects the KeyStoreContext built by Decrypt, which carries the key store and
            // password used for inspection.
            var ksContext = context as KeyStoreContext;
            return GetSignatures(message, ksContext.KStore, ksContext.KeyPassword);
        }

        private SignatureItem[] GetSignatures(MimeMessage message, KeyStore keyStore, string privateKeyPassword)
        {
            if (message == null)
                throw new System.ArgumentNullException("message");

            // Signatures inside the encrypted payload can only be listed with the private key, so
            // the key store and password are passed on.
            if (!(message.Body is MultipartEncrypted))
                return inspectLib.ListSignatures(new MemoryStream(Encoding.UTF8.GetBytes(message.TextBody)), keyStore, privateKeyPassword);

            var mimePart = (message.Body as MultipartEncrypted)[1] as MimePart;

            using (var encryptedData = new MemoryStream())
            {
                mimePart.Content.DecodeTo(encryptedData);
                encryptedData.Position = 0;

                return inspectLib.ListSignatures(encryptedData, keyStore, privateKeyPassword);
            }
        }

        /// <summary>
        /// Gets the signature subpackets of all signatures in a PGP Email message
        /// </summary>
        /// <param name="messageSource">Source of the encrypted PGP Email message</param>
        /// <param name="privateKeySource">Source of the private key block / so we can try all sub keys</param>
        /// <param name="privateKeyPassword">Password to unlock the private key</param>
        /// <returns>A string representing the Signer User Id and the Key ID of the signing key - From the PGP key</returns>
        public SignatureItem[] GetSignatures(Stream messageSource, byte[] privateKeySource, string privateKeyPassword)
        {

            // The key bytes are wrapped in a memory stream and then handled like any other key
            // stream.
            return GetSignatures(messageSource, new MemoryStream(privateKeySource), privateKeyPassword);
        }

        /// <summary>
        /// Gets the signature subpackets of all signatures in a PGP Email message
        /// </summary>
        /// <param name="messageSource">Source of the encrypted PGP Email message</param>
        /// <param name="privateKeySource">Source of the private key block / so we can try all sub keys</param>
        /// <param name="privateKeyPassword">Password to unlock the private key</param>
        /// <returns>A string representing the Signer User Id and the Key ID of the signing key - From the PGP key</returns>
        public SignatureItem[] GetSignatures(Stream messageSource, Stream privateKeySource, string privateKeyPassword)
        {
            var message = LoadMessage(messageSource);

            if (message == null)
                throw new System.ArgumentNullException("message");

            if (!(message.Body is MultipartEncrypted))
                return inspectLib.ListSignatures(new MemoryStream(Encoding.UTF8.GetBytes(message.TextBody)), privateKeySource, privateKeyPassword);

            var mimePart = (message.Body as MultipartEncrypted)[1] as MimePart;

            using (var encryptedData = new MemoryStream())
            {
                mimePart.Content.DecodeTo(encryptedData);
                encryptedData.Position = 0;

                return inspectLib.ListSignatures(encryptedData, privateKeySource, privateKeyPassword);
            }
        }

        /// <summary>
        /// Gets the signature subpackets of all signatures in a PGP Email message
        /// </summary>
        /// <param name="messageSource">Source of the encrypted PGP Email message</param>
        /// <param name="privateKeyFileName">Source of the private key block / so we can try all sub keys</param>
        /// <param name="privateKeyPassword">Password to unlock the private key</param>
        /// <returns>A string representing the Signer User Id and the Key ID of the signing key - From the PGP key</returns>
        public SignatureItem[] GetSignatures(Stream messageSource, string privateKeyFileName, string privateKeyPassword)
        {
            var mimeMsg = LoadMessage(messageSource);

            return GetSignatures(mimeMsg, privateKeyFileName, privateKeyPassword);
        }

        private SignatureItem[] GetSignatures(MimeMessage message, string privateKeyFileName, string privateKeyPassword)
        {
            if (message == null)
                throw new System.ArgumentNullException("message");

            if (!(message.Body is MultipartEncrypted))
            {
                using (var keyStream = File.OpenRead(privateKeyFileName))
                    return inspectLib.ListSignatures(new MemoryStream(Encoding.UTF8.GetBytes(message.TextBody)), keyStream, privateKeyPassword);
            }

            var mimePart = (message.Body as MultipartEncrypted)[1] as MimePart;

            using (var encryptedData = new MemoryStream())
            {
                mimePart.Content.DecodeTo(encryptedData);
                encryptedData.Position = 0;

                using (var keyStream = File.OpenRead(privateKeyFileName))
                    return inspectLib.ListSignatures(encryptedData, keyStream, privateKeyPassword);
            }
        }

        /// <summary>
        /// Checks if a MimeMessage is encrypted
        /// </summary>
        /// <param name="messageSource"> The MimeMessage that need to be checked</param>
        /// <returns> True if the message is encrypted otherwise false</returns>

        public bool IsEncrypted(Stream messageSource)
        {
            var mimeMsg = LoadMessage(messageSource);
            return IsEncrypted(mimeMsg);
        }

        /// <summary>
        /// For inline messages, a plain text body that contains the armor header anywhere counts as
        /// encrypted.
        /// </summary>
        private bool IsEncrypted(MimeMessage message)
        {
            return
                (message.Body is MultipartEncrypted)
                || (message.GetTextBody(TextFormat.Plain) ?? string.Empty).Contains("BEGIN PGP MESSAGE"); // support inline OpenPGP text body
        }

        /// <summary>
        /// Checks if a MimeMessage is signed
        /// </summary>
        /// <param name="messageSource"> The MimeMessage that need to be checked</param>
        /// <returns> True if the message is signed otherwise false</returns>

        public bool IsSigned(Stream messageSource)
        {
            var mimeMsg = LoadMessage(messageSource);

            return IsSigned(mimeMsg);
        }

        private bool IsSigned(MimeMessage message)
        {
            // Signed means multipart/signed, or a text/plain body that holds the clear-sign
            // header.
            return (message.Body is MultipartSigned)
                   || (message.Body.ContentType.IsMimeType("text", "plain") && message.TextBody.IndexOf("-----BEGIN PGP SIGNED MESSAGE-----") > -1);
        }

        /// <summary>
        /// Decrypt a encrypted MIME message
        /// </summary>
        /// <param name="encryptedMessageSource"> The encrypted MIME message that need to be decrypted</param>
        /// <param name="privateKeyPath"> The path to the file containing the private key used for decryption.</param>
        /// <param name="privateKeyPassword"> The password of the private key</param>
        /// <returns> Byte Array containing the decrypted MIME message</returns>

        public byte[] Decrypt(Stream encryptedMessageSource, string privateKeyPath, string privateKeyPassword)
        {
            var ks = new KeyStore();
            ks.ImportPrivateKey(new MemoryStream(File.ReadAllBytes(privateKeyPath)));

            // This overload discards the signature result.
            SignatureCheckResult sigCheck = SignatureCheckResult.NoSignatureFound;

            return Decrypt(encryptedMessageSource, ks, privateKeyPassword, out sigCheck);
        }

        /// <summary>
        /// Decrypt a encrypted MIME message
        /// </summary>
        /// <param name="encryptedMessageSource"> The encrypted MIME message that need to be decrypted</param>
        /// <param name="privateKeyPath"> The path to the file containing the private key used for decryption.</param>
        /// <param name="privateKeyPassword"> The password of the private key</param>
        /// <param name="publicKeyPath"> The path to the file containing the public key used for signature verification.</param>
        /// <param name="signatureCheck"></param>
        /// <returns> Byte Array containing the decrypted MIME message</returns>
        public byte[] Decrypt(Stream encryptedMessageSource, string privateKeyPath, string privateKeyPassword, string publicKeyPath, out SignatureCheckResult signatureCheck)
        {
            var ks = new KeyStore();

            // The public key is optional; without a path only the private key is imported.
            if (!string.IsNullOrEmpty(publicKeyPath))
                ks.ImportPublicKey(new MemoryStream(File.ReadAllBytes(publicKeyPath)));
            ks.ImportPrivateKey(new MemoryStream(File.ReadAllBytes(privateKeyPath)));

            return Decrypt(encryptedMessageSource, ks, privateKeyPassword, out signatureCheck);
        }

        /// <summary>
        /// Decrypt a encrypted MIME message
        /// </summary>
        /// <param name="encryptedMessageSource"> The encrypted MIME message that need to be decrypted</param>
        /// <param name="keyStore"> The KeyStore containing the private key used for decryption.</param>
        /// <param name="privateKeyPassword"> The password of the private key</param>
        /// <param name="signatureCheck">An output variable to specify if there is a valid signature in the encrypted MIME message or not</param>
        /// <returns> Byte Array containing the decrypted MIME message</returns>
        public byte[] Decrypt(Stream encryptedMessageSource, KeyStore keyStore, string privateKeyPassword, out SignatureCheckResult signatureCheck)
        {
            var mimeMsg = LoadMessage(encryptedMessageSource);
            var cleartext = Decrypt(mimeMsg, keyStore, privateKeyPassword, out signatureCheck);

            // The original headers are kept, and the decrypted entity becomes the body.
            var decryptedMsg = new MimeMessage(new object[] { mimeMsg.Headers, cleartext });

            return MimeMsgToBytes(decryptedMsg);
        }

        /// <summary>
        /// Verifies the signature of a signed MIME message
        /// </summary>
        /// <param name="messageSource">The signed MIME message that needs to be verified</param>
        /// <param name="publicKeyFile">The path to the file containing the public key used for signature verification</param>
        /// <returns> Enum of type SignatureCheckResult which indicates if the signature was valid or not</returns>

        public SignatureCheckResult Verify(Stream messageSource, string publicKeyFile)
        {
            var keyStore = new KeyStore();
            // An empty path leaves the key store empty.
            if (!string.IsNullOrEmpty(publicKeyFile))
                keyStore.ImportPublicKey(new MemoryStream(File.ReadAllBytes(publicKeyFile)));

            var mimeMsg = LoadMessage(messageSource);

            return Verify(mimeMsg, keyStore);
        }

        /// <summary>
        /// Verifies the signature of a signed MIME message
        /// </summary>
        /// <param name="messageSource">The signed MIME message that needs to be verified</param>
        /// <param name="keyStore">The KeyStore containing the public key used for signature verification</param>
        /// <returns> Enum of type SignatureCheckResult which indicates if the signature was valid or not</returns>
        /// 
        public SignatureCheckResult Verify(Stream messageSource, KeyStore keyStore)
        {
            var mimeMsg = LoadMessage(messageSource);

            return Verify(mimeMsg, keyStore);
        }

        private SignatureCheckResult Verify(MimeMessage message, KeyStore keyStore)
        {
            if (message.Body is MultipartSigned)
            {
                var signedMessage = message.Body as MultipartSigned;

                var part = signedMessage[0]; //signed headers and body
                var signaturePart = signedMessage[1];

                MemoryStream clearText = new MemoryStream();
                // The signed part is written with its headers, because the signature covers the
                // part's headers and body. The signature part is written as content only.
                part.WriteTo(FormatOptions.Default, clearText, false);

                MemoryStream signature = new MemoryStream();
                signaturePart.WriteTo(FormatOptions.Default, signature, true);

                // Both parts are turned into ASCII strings before verification.
                return pgpLib.DetachedVerifyString(Encoding.ASCII.GetString(clearText.ToArray()), Encoding.ASCII.GetString(signature.ToArray()), keyStore);
            }
            else if (message.Body.ContentType.IsMimeType("text", "plain"))
            {
                //Probably inline OpenPGP signed text body
                if (message.TextBody.IndexOf("-----BEGIN PGP SIGNED MESSAGE-----") > -1)
                    return pgpLib.VerifyString(message.TextBody, keyStore);
                else
                    return SignatureCheckResult.NoSignatureFound;
            }
            else
                return SignatureCheckResult.NoSignatureFound;
        }

        private MimeEntity Decrypt(MimeMessage encryptedMessage, KeyStore keyStore, string privateKeyPassword, out SignatureCheckResult signatureCheck)
        {
            if (encryptedMessage == null)
                throw new System.ArgumentNullException("encryptedMessage");

            if (!IsEncrypted(encryptedMessage))
                throw new NonPGPDataException("This is not a PGP/MIME or PGP-inline email message");

            var context = new KeyStoreContext(keyStore);
            context.KeyPassword = privateKeyPassword;

            // This is the default for every path below that does not set the result later.
            signatureCheck = SignatureCheckResult.NoSignatureFound;

            //Handle OpenPGP/MIME enrypted message
            if (encryptedMessage.Body is MultipartEncrypted && (encryptedMessage.Body as MultipartEncrypted)[1] is MimePart)
            {
                var mimePart = (encryptedMessage.Body as MultipartEncrypted)[1] as MimePart;

                using (var encryptedData = new MemoryStream())
                {
                    // DecodeTo strips the transfer encoding and leaves the stream at its end, so
                    // it must be rewound before it is read.
                    mimePart.Content.DecodeTo(encryptedData);
                    encryptedData.Position = 0;

                    try
                    {
                        DigitalSignatureCollection signatures = new DigitalSignatureCollection(new List<IDigitalSignature>());
                        MimeEntity decrypted = context.Decrypt(encryptedData, out signatures);

                        List<SignatureCheckResult> results = new List<SignatureCheckResult>();

                        if (signatures != null && signatures.Count > 0)
                        {
                            // Each signature overwrites the result, so with several signatures
                            // only the last one's outcome is reported.
                            foreach (var sig in signatures)
                            {
                                if (sig.Verify())
                                    signatureCheck = SignatureCheckResult.SignatureVerified;
                                else
                                    signatureCheck = SignatureCheckResult.SignatureBroken;
                            }
                        }
                        else //No signature for this
                        {
                            // Decryption reported no signatures. If the encrypted payload still
                            // lists some, they are reported as PublicKeyNotMatching instead of
                            // NoSignatureFound.
                            var fromEncryptedMessageSigs = GetSignatures(encryptedMessage, context);
                            if (fromEncryptedMessageSigs.Length > 0)
                                signatureCheck = SignatureCheckResult.PublicKeyNotMatching;
                            else
                                signatureCheck = SignatureCheckResult.NoSignatureFound;
                        }

                        return decrypted;
                    }
                    catch (PrivateKeyNotFoundException pkfe)
                    {
                        throw new WrongPrivateKeyException(pkfe.Message, pkfe);
                    }
                    catch (UnauthorizedAccessException uae)
                    {
                        throw new WrongPasswordException("Invalid private key password", uae);
                    }
                }
            }
            else //Handle OpenPGP/Text encrypted message
            {
                //First we get the whole text body
                MemoryStream mimeData = new MemoryStream();
                MemoryStream result = new MemoryStream();

                // Passing false writes the body entity together with its own headers. The ASCII
                // decoding below turns any non-ASCII byte into '?'.
                encryptedMessage.Body.WriteTo(FormatOptions.Default, mimeData, false);
                var encryptedText = Encoding.ASCII.GetString(mimeData.ToArray()); ;

                //We dirty search for the OpenPGP block in the text
                int iStart = encryptedText.IndexOf("-----BEGIN PGP MESSAGE-----");
                // If the end marker comes no later than the start marker, the block is taken to
                // the end of the text.
                int iEnd = encryptedText.IndexOf("-----END PGP MESSAGE-----") + "-----END PGP MESSAGE-----".Length;

                if (iStart > -1)
                {
                    //Then isolate the block
                    encryptedText = encryptedText.Substring(iStart, ((iEnd > iStart) ? iEnd : encryptedText.Length) - iStart);

                    //decode the quoted printable stuff
                    if (!(encryptedMessage.Body is MimePart) || (encryptedMessage.Body as MimePart).ContentTransferEncoding == ContentEncoding.QuotedPrintable)
                        encryptedText = DecodeQuotedPrintable(encryptedText, null);

                    using (result)
                    {
                        using (Stream inStream = new MemoryStream(Encoding.ASCII.GetBytes(encryptedText)))
                        {
                            signatureCheck = pgpLib.DecryptAndVerifyStream(inStream, keyStore, privateKeyPassword, result);

                            result.Position = 0;
                            // The decrypted bytes become a text/plain entity; only the inline path
                            // sets this fixed content type.
                            return MimeEntity.Load(new ContentType("text", "plain"), result);
                        }
                    }
                }
                else
                {
                    // Reached when the text passed IsEncrypted but lacks the full dashed start
                    // marker. The body is returned unchanged and reported as unsigned.
                    signatureCheck = SignatureCheckResult.NoSignatureFound;
                    return encryptedMessage.Body;
                }
            }
        }


        private static string DecodeQuotedPrintable(string input, string bodycharset)
        {
            int i = 0;

            var output = new List<byte>();

            while (i < input.Length)
            {
                // Every '=' must be followed by at least two more characters. "=\r\n" is a soft
                // line break and is dropped.
                if (input[i] == '=' && input[i + 1] == '\r' && input[i + 2] == '\n') //Line Conitinues
                    i += 3;
                else if (input[i] == '=') //Hex Char
                {
                    // The two hex digits after '=' give one byte. Example: "=3D" gives 0x3D, which
                    // is '='.
                    byte hexToByte = System.Convert.ToByte(System.Convert.ToInt32(input.Substring(i + 1, 2), 16));
                    output.Add(hexToByte);
                    i += 3;
                }
                else //Regular char
                {
                    // Any other character is stored as its low byte, so the input is expected to
                    // be single-byte text.
                    output.Add((byte)input[i]);
                    i++;
                }
            }

            // A null or empty charset means UTF-8.
            if (string.IsNullOrEmpty(bodycharset))
                return System.Text.Encoding.UTF8.GetString(output.ToArray());
            // An ISO-2022-JP charset is decoded as Shift_JIS. Any other name goes to
            // Encoding.GetEncoding, which throws for names it does not know.
            if (string.Compare(bodycharset, "ISO-2022-JP", true) == 0)
                return System.Text.Encoding.GetEncoding("Shift_JIS").GetString(output.ToArray());
            else
                return System.Text.Encoding.GetEncoding(bodycharset).GetString(output.ToArray());
        }

        internal MimeMessage LoadMessage(Stream messageSource)
        {
            RewindStream(messageSource);

            try
            {
                return MimeMessage.Load(messageSource);
            }
            catch (System.FormatException fe)
            {
                throw new NonPGPDataException(fe.Message, fe);
            }
        }

        /// <summary>
        /// Encrypt a MIME message
        /// </summary>
        /// <param name="messageSource"> The message that needs to be encrypted</param>
        /// <param name="publicKeyFile"> File containing the public key which will be used to encrypt the message</param>
        /// <returns> Byte Array containing the encrypted MIME email message </returns>
        /// 

        public byte[] Encrypt(Stream messageSource, string publicKeyFile)
        {
            var mimeMsg = LoadMessage(messageSource);
            var encrypted = Encrypt(mimeMsg, publicKeyFile);

            using (MemoryStream res = new MemoryStream())
            {
                encrypted.WriteTo(res);
                return res.ToArray();
            }
        }

        /// <summary>
        /// Encrypt a MIME message
        /// </summary>
        /// <param name="messageSource"> The message that needs to be encrypted</param>
        /// <param name="ks"> The KeyStore containing the public key which will be used to encrypt the message</param>
        /// <returns> Byte Array containing the encrypted MIME email message </returns>
        /// 

        public byte[] Encrypt(Stream messageSource, KeyStore ks, string userId)
        {
            var mimeMsg = LoadMessage(messageSource);
            var encrypted = Encrypt(mimeMsg, ks, userId);

            using (MemoryStream res = new MemoryStream())
            {
                encrypted.WriteTo(res);
                return res.ToArray();
            }
        }

        /// <summary>
        /// Encrypt a MIME message
        /// </summary>
        /// <param name="messageSource"> The message that needs to be encrypted</param>
        /// <param name="ks"> The KeyStore containing the public key which will be used to encrypt the message</param>
        /// <returns> Byte Array containing the encrypted MIME email message </returns>
        /// 

        public byte[] Encrypt(Stream messageSource, KeyStore ks, long keyId)
        {
            var mimeMsg = LoadMessage(messageSource);
            var encrypted = Encrypt(mimeMsg, ks, keyId);

            using (MemoryStream res = new MemoryStream())
            {
                encrypted.WriteTo(res);
                return res.ToArray();
            }
        }

        private MimeMessage Encrypt(MimeMessage message, string publicKeyFile)
        {
            var ks = new KeyStore();
            ks.ImportPublicKey(new MemoryStream(File.ReadAllBytes(publicKeyFile)));

            // The key file is loaded into a fresh key store, and one encryption key is taken from
            // the first ring that yields one.
            var recipients = new PgpPublicKeyRingBundle(ks.GetPublicKeysData());
            var pubKey = ReadPublicKeyForEncryption(recipients);

            ICollection<PgpPublicKey> colPubKey = new LinkedList<PgpPublicKey>();
            colPubKey.Add(pubKey);

            var context = new KeyStoreContext(ks);
            message.Body = MultipartEncrypted.Encrypt(context, colPubKey, message.Body);


            return message;
        }

        private MimeMessage Encrypt(MimeMessage message, KeyStore ks, string userId)
        {
            // One encryption key is taken from every ring that matches the user id. If no ring
            // matches, the recipient list is empty.
            var recipients = new PgpPublicKeyRingBundle(ks.GetPublicKeysWithUserId(userId));

            ICollection<PgpPublicKey> colPubKey = new LinkedList<PgpPublicKey>();
            foreach (PgpPublicKeyRing kRing in recipients.GetKeyRings())
            {
                PgpPublicKey key = ReadPublicKeyForEncryption(new MemoryStream(kRing.GetEncoded()));

                // The chosen key is re-encoded and read back as a ring, which gives a standalone
                // key object for the recipient list.
                colPubKey.Add(new PgpPublicKeyRing(key.GetEncoded()).GetPublicKey());
            }

            var context = new KeyStoreContext(ks);
            message.Body = MultipartEncrypted.Encrypt(context, colPubKey, message.Body);

            return message;
        }

        private MimeMessage Encrypt(MimeMessage message, KeyStore ks, long keyId)
        {

            // The ring for the key id comes from the key store's bytes, and its encryption key is
            // then chosen by the same rules as in the other overloads.
            var recipient = new PgpPublicKeyRing(ks.GetPublicKeyWithKeyId(keyId));

            PgpPublicKey key = ReadPublicKeyForEncryption(new MemoryStream(recipient.GetEncoded()));


            ICollection<PgpPublicKey> colPubKey = new LinkedList<PgpPublicKey>();
            colPubKey.Add(new PgpPublicKeyRing(key.GetEncoded()).GetPublicKey());

            var context = new KeyStoreContext(ks);
            message.Body = MultipartEncrypted.Encrypt(context, colPubKey, message.Body);

            return message;
        }

        public byte[] SignAndEncrypt(Stream message, string privateKeyFile, string privateKeyPassword, string publicKeyFile)
        {
            return SignAndEncrypt(message, privateKeyFile, privateKeyPassword, publicKeyFile, hashAlgo);
        }

        /// <summary>
        /// Sign and encrypt a message
        /// </summary>
        /// <param name="message"> The message that needs to be signed and encrypted</param>
        /// <param name="privateKeyFile"> The file containing the private key which will be used to sign the message</param>
        /// <param name="publicKeyFile"> The file containing the public key which will be used to encrypt the message</param>
        /// <returns> Byte Array containing the signed and encrypted MIME email message </returns>
        /// 

        public byte[] SignAndEncrypt(Stream message, string privateKeyFile, string privateKeyPassword, string publicKeyFile, HashAlgorithm hash)
        {
            var mimeMsg = LoadMessage(message);
            var cryptoMsg = SignAndEncrypt(mimeMsg, privateKeyFile, privateKeyPassword, publicKeyFile, hash);

            using (MemoryStream res = new MemoryStream())
            {
                cryptoMsg.WriteTo(res);
                return res.ToArray();
            }
        }

        private MimeMessage SignAndEncrypt(MimeMessage message, string privateKeyFile, string privateKeyPassword, string publicKeyFile, HashAlgorithm hash)
        {
            ICollection<PgpPublicKey> colPubKey = new LinkedList<PgpPublicKey>();

            using (var pubKeyInput = File.OpenRead(publicKeyFile))
            {
                PgpPublicKey pgpPubKey = ReadPublicKeyForEncryption(pubKeyInput);
                colPubKey.Add(pgpPubKey);
            }

            PgpSecretKeyRing recipient = null;

            using (var secretKeyInput = File.OpenRead(privateKeyFile))
            {
                var pgpSecKey = ReadSigningSecretKey(secretKeyInput, privateKeyPassword);

                // Holds the signer's secret key ring, built from the chosen signing key.
                recipient = new PgpSecretKeyRing(pgpSecKey.GetEncoded());
            }

            // No key store is attached. The signing key is passed in directly, and the password
            // goes to the context.
            var context = new KeyStoreContext(null);
            context.KeyPassword = privateKeyPassword;

            // Any HashAlgorithm that ConvertHash does not list signs with SHA-1.
            message.Body = MultipartEncrypted.SignAndEncrypt(context, recipient.GetSecretKey(), ConvertHash(hash), colPubKey, message.Body);
            return message;
        }

        /// <summary>
        /// Sign and encrypt a message
        /// </summary>
        /// <param name="message"> The message that needs to be signed and encrypted</param>
        /// <param name="ks"> The KeyStore containing the private key which will be used to sign the message</param>
        /// <param name="privateKeyUserId"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="publicKeyUserId"></param>
        /// <returns> Byte Array containing the signed and encrypted MIME email message </returns>
        /// 

        public byte[] SignAndEncrypt(Stream message, KeyStore ks, string privateKeyUserId, string privateKeyPassword, string publicKeyUserId)
        {
            return SignAndEncrypt(message, ks, privateKeyUserId, privateKeyPassword, publicKeyUserId, hashAlgo);
        }

        public byte[] SignAndEncrypt(Stream message, KeyStore ks, string privateKeyUserId, string privateKeyPassword, string publicKeyUserId, HashAlgorithm hash)
        {
            var mimeMsg = LoadMessage(message);
            var cryptoMessage = SignAndEncrypt(mimeMsg, ks, privateKeyUserId, privateKeyPassword, publicKeyUserId, hash);

            using (MemoryStream res = new MemoryStream())
            {
                cryptoMessage.WriteTo(res);

                return res.ToArray();
            }
        }

        private MimeMessage SignAndEncrypt(MimeMessage message, KeyStore ks, string privateKeyUserId, string privateKeyPassword, string publicKeyUserId, HashAlgorithm hash)
        {
            ICollection<PgpPublicKey> colPubKey = new LinkedList<PgpPublicKey>();

            var recipients = new PgpPublicKeyRingBundle(ks.GetPublicKeysWithUserId(publicKeyUserId));

            foreach (PgpPublicKeyRing kRing in recipients.GetKeyRings())
            {
                PgpPublicKey key = ReadPublicKeyForEncryption(new MemoryStream(kRing.GetEncoded()));
                colPubKey.Add(new PgpPublicKeyRing(key.GetEncoded()).GetPublicKey());
            }

            PgpSecretKeyRing recipient = null;

            // The signing key is the first usable one among the secret keys that match the user
            // id.
            using (System.IO.Stream secretKeyInput = new MemoryStream(ks.GetSecretKeysWithUserId(privateKeyUserId)))
            {
                var pgpSecKey = ReadSigningSecretKey(secretKeyInput, privateKeyPassword);

                recipient = new PgpSecretKeyRing(pgpSecKey.GetEncoded());
            }

            var context = new KeyStoreContext(ks);
            context.KeyPassword = privateKeyPassword;

            message.Body = MultipartEncrypted.SignAndEncrypt(context, recipient.GetSecretKey(), ConvertHash(hash), colPubKey, message.Body);
            return message;
        }

        /// <summary>
        /// Sign and encrypt a message
        /// </summary>
        /// <param name="message"> The message that needs to be signed and encrypted</param>
        /// <param name="ks"> The KeyStore containing the keys that will be used to encrypt and sign the message</param>
        /// <param name="privateKeyId"> The id of the key which will be used to sign the message</param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="publicKeyId"></param>
        /// <returns> Byte Array containing the signed and encrypted MIME email message </returns>
        /// 

        public byte[] SignAndEncrypt(Stream message, KeyStore ks, long privateKeyId, string privateKeyPassword, long publicKeyId)
        {
            return SignAndEncrypt(message, ks, privateKeyId, privateKeyPassword, publicKeyId, hashAlgo);
        }

        public byte[] SignAndEncrypt(Stream message, KeyStore ks, long privateKeyId, string privateKeyPassword, long publicKeyId, HashAlgorithm hash)
        {
            var mimeMsg = LoadMessage(message);
            var cryptoMsg = SignAndEncrypt(mimeMsg, ks, privateKeyId, privateKeyPassword, publicKeyId, hash);
            using (MemoryStream res = new MemoryStream())
            {
                cryptoMsg.WriteTo(res);
                return res.ToArray();
            }
        }

        private MimeMessage SignAndEncrypt(MimeMessage message, KeyStore ks, long privateKeyId, string privateKeyPassword, long publicKeyId, HashAlgorithm hash)
        {
            var recipient = new PgpPublicKeyRing(ks.GetPublicKeyWithKeyId(publicKeyId));

            PgpPublicKey key = ReadPublicKeyForEncryption(new MemoryStream(recipient.GetEncoded()));
            ICollection<PgpPublicKey> colPubKey = new LinkedList<PgpPublicKey>();
            colPubKey.Add(new PgpPublicKeyRing(key.GetEncoded()).GetPublicKey());

            PgpSecretKeyRing sender = null;

            // The signing key is the first usable one among the secret key bytes stored for this
            // key id.
            using (System.IO.Stream secretKeyInput = new MemoryStream(ks.GetSecretKeyWithKeyId(privateKeyId)))
            {
                var pgpSecKey = ReadSigningSecretKey(secretKeyInput, privateKeyPassword);

                sender = new PgpSecretKeyRing(pgpSecKey.GetEncoded());
            }

            var context = new KeyStoreContext(ks);
            context.KeyPassword = privateKeyPassword;

            message.Body = MultipartEncrypted.SignAndEncrypt(context, sender.GetSecretKey(), ConvertHash(hash), colPubKey, message.Body);
            return message;
        }

        /// <summary>
        /// Convert a CalvoRia.Pgp.HashAlgorithm into a MimeKit.Cryptography.DigestAlgorithm
        /// </summary>
        /// <param name="hash"></param>
        /// <returns></returns>

        private DigestAlgorithm ConvertHash(HashAlgorithm hash)
        {
            switch (hash)
            {
                case HashAlgorithm.MD2:
                    return DigestAlgorithm.MD2;

                case HashAlgorithm.MD5:
                    return DigestAlgorithm.MD5;

                case HashAlgorithm.RIPEMD160:
                    return DigestAlgorithm.RipeMD160;

                case HashAlgorithm.SHA1:
                    return DigestAlgorithm.Sha1;

                case HashAlgorithm.SHA224:
                    return DigestAlgorithm.Sha224;

                case HashAlgorithm.SHA256:
                    return DigestAlgorithm.Sha256;

                case HashAlgorithm.SHA384:
                    return DigestAlgorithm.Sha384;

                case HashAlgorithm.SHA512:
                    return DigestAlgorithm.Sha512;

                default:
                    // Unlisted values fall back to SHA-1, the same as the default of the Hash
                    // property.
                    return DigestAlgorithm.Sha1;
            }
        }

        /// <summary>
        /// Sign a MIME message
        /// </summary>
        /// <param name="message"> The messages that needs to be signed</param>
        /// <param name="privateKeyFile"> File containing the private key which will be used to sign the message</param>
        /// <returns> Byte Array containing the signed MIME email message </returns>
        /// 

        public byte[] Sign(Stream message, string privateKeyFile, string privateKeyPassword)
        {
            return Sign(message, privateKeyFile, privateKeyPassword, hashAlgo);
        }
        public byte[] Sign(Stream message, string privateKeyFile, string privateKeyPassword, HashAlgorithm hash)
        {
            var mimeMsg = LoadMessage(message);
            var signedMsg = Sign(mimeMsg, privateKeyFile, privateKeyPassword, hash);

            using (MemoryStream res = new MemoryStream())
            {
                signedMsg.WriteTo(res);
                return res.ToArray();
            }
        }

        private MimeMessage Sign(MimeMessage message, string privateKeyFile, string privateKeyPassword, HashAlgorithm hash)
        {
            PgpSecretKeyRing signer = null;

            using (var secretKeyInput = File.OpenRead(privateKeyFile))
            {
                var pgpSecKey = ReadSigningSecretKey(secretKeyInput, privateKeyPassword);
                signer = new PgpSecretKeyRing(pgpSecKey.GetEncoded());
            }

            // No key store is attached. The signing key is passed in directly, and the password
            // goes to the context.
            var context = new KeyStoreContext(null);
            context.KeyPassword = privateKeyPassword;

            try
            {
                message.Body = MultipartSigned.Create(context, signer.GetSecretKey(), ConvertHash(hash), message.Body);
            }
            catch (UnauthorizedAccessException uae)
            {
                throw new WrongPasswordException("Invalid private key password", uae);
            }

            return message;
        }

        /// <summary>
        /// Sign a MIME message
        /// </summary>
        /// <param name="message"> The message that needs to be signed</param>
        /// <param name="ks"> The KeyStore containing the private key which will be used to sign the message</param>
        /// <param name="userId"> The email of the user owner of the key</param>
        /// <returns> Byte Array containing the signed MIME email message </returns>
        /// 
        public byte[] Sign(Stream message, KeyStore ks, string userId, string privateKeyPassword)
        {
            return Sign(message, ks, userId, privateKeyPassword, hashAlgo);
        }

        public byte[] Sign(Stream message, KeyStore ks, string userId, string privateKeyPassword, HashAlgorithm hash)
        {
            var mimeMsg = LoadMessage(message);
            var signedMsg = Sign(mimeMsg, ks, userId, privateKeyPassword, hash);

            using (MemoryStream res = new MemoryStream())
            {
                signedMsg.WriteTo(res);
                return res.ToArray();
            }
        }

        private MimeMessage Sign(MimeMessage message, KeyStore ks, string userId, string privateKeyPassword, HashAlgorithm hash)
        {
            PgpSecretKeyRing signer = null;

            using (System.IO.Stream secretKeyInput = new MemoryStream(ks.GetSecretKeysWithUserId(userId)))
            {
                var pgpSecKey = ReadSigningSecretKey(secretKeyInput, privateKeyPassword);

                signer = new PgpSecretKeyRing(pgpSecKey.GetEncoded());
            }

            var context = new KeyStoreContext(ks);
            context.KeyPassword = privateKeyPassword;

            try
            {
                message.Body = MultipartSigned.Create(context, signer.GetSecretKey(), ConvertHash(hash), message.Body);
            }
            catch (UnauthorizedAccessException uae)
            {
                throw new WrongPasswordException("Invalid private key password", uae);
            }

            return message;
        }

        /// <summary>
        /// Sign a MIME message
        /// </summary>
        /// <param name="message"> The message that needs to be signed</param>
        /// <param name="ks"> The KeyStore containing the private key which will be used to sign the message</param>
        /// <param name="keyId"> The id of the key</param>
        /// <returns> Byte Array containing the signed MIME email message </returns>
        /// 

        public byte[] Sign(Stream message, KeyStore ks, long keyId, string privateKeyPassword)
        {
            return Sign(message, ks, keyId, privateKeyPassword, hashAlgo);
        }
        public byte[] Sign(Stream message, KeyStore ks, long keyId, string privateKeyPassword, HashAlgorithm hash)
        {
            var mimeMsg = LoadMessage(message);
            var signedMsg = Sign(mimeMsg, ks, keyId, privateKeyPassword, hash);

            using (MemoryStream res = new MemoryStream())
            {
                signedMsg.WriteTo(res);
                return res.ToArray();
            }
        }

        private MimeMessage Sign(MimeMessage message, KeyStore ks, long keyId, string privateKeyPassword, HashAlgorithm hash)
        {
            PgpSecretKeyRing signer = null;

            using (System.IO.Stream secretKeyInput = new MemoryStream(ks.GetSecretKeyWithKeyId(keyId)))
            {
                var pgpSecKey = ReadSigningSecretKey(secretKeyInput, privateKeyPassword);

                signer = new PgpSecretKeyRing(pgpSecKey.GetEncoded());
            }

            var context = new KeyStoreContext(ks);
            context.KeyPassword = privateKeyPassword;

            try
            {
                message.Body = MultipartSigned.Create(context, signer.GetSecretKey(), ConvertHash(hash), message.Body);
            }
            catch (UnauthorizedAccessException uae)
            {
                throw new WrongPasswordException("Invalid private key password", uae);
            }

            return message;
        }

        #region Helper methods
        private static PgpPublicKeyRing ReadPublicKeyRingForEncryption(System.IO.Stream inStream)
        {
            var pgpSec = new PgpPublicKeyRingBundle(BC.BaseLib.CreatePgpPublicKeyRingBundle(inStream).GetEncoded());
            PgpPublicKeyRing kRing = null;

            // The break leaves only the inner loop, so the outer loop keeps going and the last
            // ring holding any encryption key is returned. Revocation and expiry are not checked
            // here.
            foreach (PgpPublicKeyRing kRing1 in pgpSec.GetKeyRings())
            {
                foreach (PgpPublicKey key in kRing1.GetPublicKeys())
                {
                    if (key.IsEncryptionKey)
                    {
                        kRing = kRing1;
                        break;
                    }
                }
            }


            if (kRing == null)
                throw new WrongPublicKeyException("Can't find encryption key ring.");

            return kRing;
        }

        private PgpPublicKey ReadPublicKeyForEncryption(Stream inStream)
        {
            var pgpSec = new PgpPublicKeyRingBundle(BC.BaseLib.CreatePgpPublicKeyRingBundle(inStream).GetEncoded());

            return ReadPublicKeyForEncryption(pgpSec);
        }

        private PgpPublicKey ReadPublicKeyForEncryption(PgpPublicKeyRingBundle PgpPub)
        {
            Exception exc = null;
            PgpPublicKey key = null;

            // Rings are tried in bundle order, and the first one that yields a key is used. A
            // PGPException from a ring is kept and rethrown only when no ring yields a key; other
            // exception types pass straight out.
            foreach (PgpPublicKeyRing kRing in PgpPub.GetKeyRings())
            {
                try
                {
                    key = ReadPublicKeyForEncryption(kRing);
                }
                catch (PGPException exc1)
                {
                    exc = exc1;
                }

                if (key != null)
                    break;
            }

            if (key == null)
            {
                if (exc != null)
                {
                    throw exc;
                }
                throw new WrongPublicKeyException("Can't find encryption key in key ring.");
            }

            return key;
        }

        private PgpPublicKey ReadPublicKeyForEncryption(PgpPublicKeyRing kRing)
        {
            Exception exc = null;
            PgpPublicKey key = null;

            foreach (PgpPublicKey k in kRing.GetPublicKeys())
            {
                if (k.IsEncryptionKey)
                {
                    // A revoked or expired key is skipped and its reason kept. The reason is
                    // thrown only if no key in the ring qualifies, so one usable key hides the
                    // others' problems. A later rejection overwrites an earlier one.
                    if (k.IsRevoked() && !useRevokedKeys)
                    {
                        exc = new KeyIsRevokedException("The key with Key Id:" + KeyPairInformation.KeyIdToHex(k.KeyId) + " [" + GetKeyUserId(k) + "] is revoked. See PGPLib.UseRevokedKeys for more information.");
                    }
                    else if (IsKeyIsExpired(k) && !useExpiredKeys)
                    {
                        exc = new KeyIsExpiredException("The key with Key Id:" + KeyPairInformation.KeyIdToHex(k.KeyId) + " [" + GetKeyUserId(k) + "] has expired. See PGPLib.UseExpiredKeys for more information.");
                    }
                    else if (key == null || k.BitStrength > key.BitStrength || (key.IsMasterKey == true && k.BitStrength == key.BitStrength))
                    {
                        key = k;
                    }
                }
            }

            if (key == null)
            {
                if (exc != null)
                {
                    throw exc;
                }
                throw new WrongPublicKeyException("Can't find encryption key in key ring.");
            }

            return key;
        }

        private PgpSecretKey ReadSigningSecretKey(Stream inStream, string password)
        {
            var pgpSec = new PgpSecretKeyRingBundle(BC.BaseLib.CreatePgpSecretKeyRingBundle(inStream, password).GetEncoded());
            PgpSecretKey key = null;

            IEnumerator rIt = pgpSec.GetKeyRings().GetEnumerator();

            while (key == null && rIt.MoveNext())
            {
                PgpSecretKeyRing kRing = (PgpSecretKeyRing)rIt.Current;
                IEnumerator kIt = kRing.GetSecretKeys().GetEnumerator();

                // The first key in ring order that can sign and carries private material is used,
                // so public-only stubs are passed over.
                while (key == null && kIt.MoveNext())
                {
                    PgpSecretKey k = (PgpSecretKey)kIt.Current;

                    if (k.IsSigningKey && (!k.IsPrivateKeyEmpty))
                    {
                        key = k;
                    }
                }
            }

            if (key == null)
            {
                //Report a public key instead of a private one explicitly
                PgpPublicKeyRingBundle pgpPub = new PgpPublicKeyRingBundle(BC.BaseLib.CreatePgpPublicKeyRingBundle(inStream).GetEncoded());
                if (pgpPub.Count > 0)
                    throw new WrongPrivateKeyException("A private key is expected for signing, but a public key was provided.");
                else
                    throw new WrongPrivateKeyException("Can't find signing key in key ring.");
            }

            return key;
        }

        private bool IsKeyIsExpired(PgpPublicKey key)
        {
            // A null key counts as not expired.
            if (key == null) { return false; }
            // When expired keys are allowed, no key is ever reported as expired.
            if (useExpiredKeys) { return false; }
            // ValidSeconds of 0 means the key never expires
            if (key.GetValidSeconds() <= 0) { return false; }
            // A key stays valid while its creation time plus its valid days lies after the local
            // clock. Example: a key created on day 0 with 365 valid days counts as expired from
            // day 365 on.
            if ((key.CreationTime.AddDays(GetValidDays(key))) > System.DateTime.Now) { return false; }

            return true;
        }

        private static int GetValidDays(PgpPublicKey key)
        {
            if (key.Version > 3)
            {
                // Version 4 keys store a lifetime in seconds, and dividing by 86400 keeps whole
                // days only. Example: 31,536,000 seconds gives 365 days, and 129,600 seconds gives
                // 1 day, not 1.5.
                return (int)(key.GetValidSeconds() / (24 * 60 * 60));
            }

            // Version 3 keys keep their lifetime in days.
            return (int)(key.GetValidSeconds() / (24 * 60 * 60));
        }
        /// <summary>
        /// Fetches the User Id from the supplied key
        /// </summary>
        /// <param name="k"></param>
        /// <returns>A user id on success, or an empty string.</returns>
        internal string GetKeyUserId(PgpPublicKey k)
        {
            // Only the first user id is used, for error messages. A key with none gives an empty
            // string.
            IEnumerator enumerator = k.GetUserIds().GetEnumerator();
            if (enumerator.MoveNext())
                return (string)enumerator.Current;
            else
                return string.Empty;
        }

        /// <summary>
        /// When true, the key selection may choose expired encryption keys.
        /// </summary>
        public bool UseExpiredKeys
        {
            get
            {
                return useExpiredKeys;
            }
            set
            {
                useExpiredKeys = value;
            }
        }

        /// <summary>
        /// When true, the key selection may choose revoked encryption keys.
        /// </summary>
        public bool UseRevokedKeys
        {
            get
            {
                return useRevokedKeys;
            }
            set
            {
                useRevokedKeys = value;
            }
        }

        /// <summary>
        /// Hash Algorithm to use for signing functions
        /// </summary>

        public HashAlgorithm Hash
        {
            get
            {
                return hashAlgo;
            }
            set
            {
                hashAlgo = value;
            }
        }

        private byte[] MimeMsgToBytes(MimeMessage finalMsg)
        {
            using (MemoryStream res = new MemoryStream())
            {
                finalMsg.WriteTo(res);
                return res.ToArray();
            }
        }

        private void RewindStream(Stream messageSource)
        {
            // Only a stream read to its end is rewound. A stream left partway through is parsed
            // from its current position.
            if (messageSource.CanSeek && messageSource.Position == messageSource.Length)
                messageSource.Position = 0;
        }
        #endregion

        public static void Main(string[] args)
        {
            var lib = new PGPMailLib();

            var mimeMsg = new MimeMessage();
            mimeMsg.From.Add(new MailboxAddress("Me", "me@sender.example"));
            mimeMsg.Subject = "Hello Subject";
            mimeMsg.To.Add(MailboxAddress.Parse("recipient@recipient.example"));

            BodyBuilder bldr = new BodyBuilder();
            bldr.TextBody = "Hello World Text";
            bldr.Attachments.Add(@"c:\Temp\94.eml"); //We can have binary or email attachments

            mimeMsg.Body = bldr.ToMessageBody(); //This can also be of type EmailMessage

            // Main calls the private MimeMessage overload directly and writes the encrypted
            // message to a new file.
            var encrypted = lib.Encrypt(mimeMsg, @"c:\Projects\PGPKeys\public.key");
            encrypted.WriteTo(File.Create(@"c:\Temp\95.eml"));

            //Verify a signed email message
            using (Stream fs = File.OpenRead(@"C:\Projects\PGPKeys\Mail\MSForwardedMessage.eml"))
            {
                var ret = lib.Verify(fs, @"C:\Projects\PGPKeys\Mail\MSKey.txt");
                Console.WriteLine(SignatureCheckResult.SignatureVerified.Equals(ret));
            }

            var sigCheck = SignatureCheckResult.NoSignatureFound;

            using (Stream fs = File.OpenRead(@"c:\Projects\PGPKeys\Mail\encrypted email.eml"))
            {
                var ret = lib.Decrypt(fs, @"c:\Projects\PGPKeys\private.key", "changeit");
                File.WriteAllBytes(@"c:\Projects\PGPKeys\Mail\decrypted.eml", ret);
            }

            using (Stream fs = File.OpenRead(@"c:\Projects\PGPKeys\Mail\encrypted email MIME.eml"))
            {
                var ret = lib.Decrypt(fs, @"c:\Projects\PGPKeys\private.key", "changeit");
                File.WriteAllBytes(@"c:\Projects\PGPKeys\Mail\decrypted.eml", ret);
            }

            using (Stream fs = File.OpenRead(@"c:\Projects\PGPKeys\Mail\html formatted encrypted.eml"))
            {
                var ret = lib.Decrypt(fs, @"c:\Projects\PGPKeys\private.key", "changeit");
                File.WriteAllBytes(@"c:\Projects\PGPKeys\Mail\decrypted.eml", ret);
            }

            using (Stream fs = File.OpenRead(@"c:\Projects\PGPKeys\Mail\html formatted encrypted MIME.eml"))
            {
                var ret = lib.Decrypt(fs, @"c:\Projects\PGPKeys\private.key", "changeit");
                File.WriteAllBytes(@"c:\Projects\PGPKeys\Mail\decrypted.eml", ret);
            }

            Console.ReadLine();
        }
    }

}
