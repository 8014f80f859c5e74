using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using CalvoRia.BC;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Security;
using System.Resources;

#if !WINDOWS_PHONE
#endif
using CalvoRia.Pgp.Exceptions;
using Org.BouncyCastle.Utilities;
using CalvoRia.Pgp.Helpers;

namespace CalvoRia.Pgp 
{
	/// <summary>
	/// Main class for OpenPGP based file encryption and decryption.
	/// </summary>
	public partial class PGPLib : BaseLib
	{
		/// <summary>
		/// Stream based Detached signing. Signs an out the result stream from dataStream
		/// </summary>
		/// <param name="dataStream">Stream that contains the data to be signed (can be a FileStream for large files)</param>
		/// <param name="privateKeyStream">Stream that contains the private key </param>
		/// <param name="privateKeyPassword">The password for the private key, passed as string</param>
		/// <param name="outStream">Stream where the result will be written</param>
		/// <param name="asciiArmor">Flag if ASCII output should be produced</param>
		public void DetachedSignStream(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, Stream outStream, bool asciiArmor) 
		{
            RewindMemoryStream(dataStream);

            if (asciiArmor)
            {
                outStream = new ArmoredOutputStream(outStream);
                SetAsciiVersionHeader(outStream);
            }

            PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
			PgpPrivateKey pgpPrivKey = BaseLib.ExtractPrivateKey(secretKey, privateKeyPassword);
            
			Debug("Signing with private key {0}", KeyPairInformation.KeyIdToHex(pgpPrivKey.KeyId));            
            Debug("Signature has is {0}", hash.ToString());
            HashAlgorithmTag hashAlgorithm = BaseLib.ParseHashAlgorithm(hash.ToString());
            if (pgp2Compatible)
            {
                hashAlgorithm = HashAlgorithmTag.MD5;
            }

            PgpV3SignatureGenerator sGen = new PgpV3SignatureGenerator(secretKey.PublicKey.Algorithm, hashAlgorithm);

			sGen.InitSign(PgpSignature.BinaryDocument, pgpPrivKey);
			byte[] buffer = new byte[1024 * 1024];
			int count;

			while ((count = dataStream.Read(buffer, 0, buffer.Length)) > 0)
			{
				sGen.Update(buffer, 0, count);
			}

			sGen.Generate().Encode(outStream);
            outStream.Flush();
            
            if (asciiArmor)
            {
                BaseLib.CloseAsciiStream(outStream);
            }            
		}


		/// <summary>
		/// String based detached signing.
		/// </summary>
		/// <param name="stringToSign">String to be signed.</param>
		/// <param name="privateKeyStream">Stream where the private key will be read from</param>
		/// <param name="privateKeyPassword">The password for the private key, passed as string</param>
		/// <returns>The detached signature of the input string.</returns>
		public string DetachedSignString(string stringToSign, Stream privateKeyStream, string privateKeyPassword)
		{
			byte[] unicodeBytes = Encoding.UTF8.GetBytes(stringToSign);

			using (Stream sourceStream = new MemoryStream(unicodeBytes))
            using (MemoryStream outputStream = new MemoryStream())
            {
                DetachedSignStream(sourceStream, privateKeyStream, privateKeyPassword, outputStream, true);
                return BaseLib.AsciiGetString(outputStream);
            }
        }

        /// <summary>
        /// String based detached signing.
        /// </summary>
        /// <param name="stringToSign">String to be signed.</param>
        /// <param name="privateKeyFile">File or ASCII Armored string containing the private key</param>
        /// <param name="privateKeyPassword">The password for the private key</param>
        /// <returns>The detached signature of the input string.</returns>
        public string DetachedSignString(string stringToSign, string privateKeyFile, string privateKeyPassword)
        {
            using (Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
            {
                byte[] unicodeBytes = Encoding.UTF8.GetBytes(stringToSign);

                using (Stream sourceStream = new MemoryStream(unicodeBytes))
                using (MemoryStream outputStream = new MemoryStream())
                {
                    DetachedSignStream(sourceStream, privateKeyStream, privateKeyPassword, outputStream, true);
                    return BaseLib.AsciiGetString(outputStream);
                }
            }
        }

        /// <summary>
        /// String based detached signing.
        /// </summary>
        /// <param name="stringToSign">String to be signed.</param>
        /// <param name="keyStore">KeyStore containing the private key to use</param>
        /// <param name="privateKeyUserId">The UserId of the private key to be fetched from the key store</param>
        /// <param name="privateKeyPassword">The password for the private key, passed as string</param>
        /// <returns>The detached signature of the input string.</returns>
        public string DetachedSignString(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword)
        {
            CheckEmptyParam(keyStore, "keyStore");

            byte[] unicodeBytes = Encoding.UTF8.GetBytes(stringToSign);

            using (Stream sourceStream = new MemoryStream(unicodeBytes))
            using (MemoryStream outputStream = new MemoryStream())
            {
                using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId))
                {
                    DetachedSignStream(sourceStream, privateKeyStream, privateKeyPassword, outputStream, true);
                    return BaseLib.AsciiGetString(outputStream);
                }
            }
        }

        /// <summary>
        /// String based detached signing.
        /// </summary>
        /// <param name="stringToSign">String to be signed.</param>
        /// <param name="keyStore">KeyStore containing the private key to use</param>
        /// <param name="privateKeyId">The KeyId of the private key to be fetched from the KeyStore</param>
        /// <param name="privateKeyPassword">The password for the private key, passed as string</param>
        /// <returns>The detached signature of the input string.</returns>
        public string DetachedSignString(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword)
        {
            CheckEmptyParam(keyStore, "keyStore");

            byte[] unicodeBytes = Encoding.UTF8.GetBytes(stringToSign);

            using (Stream sourceStream = new MemoryStream(unicodeBytes))
            using (MemoryStream outputStream = new MemoryStream())
            {
                using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyId))
                {
                    DetachedSignStream(sourceStream, privateKeyStream, privateKeyPassword, outputStream, true);
                    return BaseLib.AsciiGetString(outputStream);
                }
            }
        }

        /// <summary>
        /// Stream based verification of a detached signature.
        /// </summary>
        /// <param name="messageText">The text to be authenticated</param>
        /// <param name="detachedSignature">The detached signature of that text</param>
        /// <param name="publicKeyStream">Stream containing the public key (can be from a file)</param>
        /// <returns>The result of the verification</returns>
        public SignatureCheckResult DetachedVerifyString(string messageText, string detachedSignature, Stream publicKeyStream)
        {
            Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(messageText));
            Stream detachedSignatureStream = new MemoryStream(AsciiGetBytes(detachedSignature));

            return DetachedVerifyStream(inputStream, detachedSignatureStream, publicKeyStream);
        }

        /// <summary>
        /// Stream based verification of a detached signature.
        /// </summary>
        /// <param name="messageText">The text to be authenticated</param>
        /// <param name="detachedSignature">The detached signature of that text</param>
        /// <param name="publicKeyFile">File or ASCII Armored string containing the public or the ASCII Armored public key.</param>
        /// <returns>The result of the verification.</returns>
        public SignatureCheckResult DetachedVerifyString(string messageText, string detachedSignature, string publicKeyFile)
        {
            using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(messageText)))
            using (Stream detachedSignatureStream = new MemoryStream(AsciiGetBytes(detachedSignature)))
            using (Stream publicKeyStream = ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
            {
                return DetachedVerifyStream(inputStream, detachedSignatureStream, publicKeyStream);
            }
        }

        /// <summary>
        /// Stream based verification of a detached signature.
        /// </summary>
        /// <param name="messageText">The text to be authenticated</param>
        /// <param name="detachedSignature">The detached signature of that text</param>
        /// <param name="keyStore">KeyStore containing the public key to be used</param>
        /// <returns>The result of the verification</returns>
        public SignatureCheckResult DetachedVerifyString(string messageText, string detachedSignature, KeyStore keyStore)
        {
            Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(messageText));
            Stream detachedSignatureStream = new MemoryStream(AsciiGetBytes(detachedSignature));

            return DetachedVerifyStream(inputStream, detachedSignatureStream, keyStore);
        }


        /// <summary>
        /// Stream based verification of a detached signature.
        /// </summary>
        /// <param name="dataStream">Stream containing the authenticated text (can be from a file)</param>
        /// <param name="detachedSignatureStream">Stream containing the detached signature (can be from a file)</param>
        /// <param name="publicKeyStream">Stream containing the public key (can be from a file)</param>
        /// <returns>The result of the verification.</returns>
		public SignatureCheckResult DetachedVerifyStream(Stream dataStream, Stream detachedSignatureStream, Stream publicKeyStream) 
		{
            CheckEmptyParam(dataStream, "dataStream");
            CheckEmptyParam(detachedSignatureStream, "detachedSignatureStream");
            CheckEmptyParam(publicKeyStream, "publicKeyStream");

            PgpObjectFactory objectFactory = new PgpObjectFactory(GetDecoderStream(detachedSignatureStream));
            object dataObject = null;

            try
            {
                dataObject = objectFactory.NextPgpObject();
            }
            catch (IOException e)
            {                
                throw new Exceptions.NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
            }

            SignatureCheck result = new SignatureCheck();

			if (dataObject is PgpSignatureList)
			{
				Debug("Found signature");
				PgpSignatureList detachedSignatureList = (PgpSignatureList) dataObject;
				PgpSignature sig = null;

				PgpPublicKey key = null;
				for (int i = 0; i < detachedSignatureList.Count; ++i)
				{
					sig = detachedSignatureList[i];
					Debug("Detached signature for key ID {0}", KeyPairInformation.KeyIdToHex(sig.KeyId));

					key = ReadPublicVerificationKey(publicKeyStream, sig.KeyId);
					if (key != null)
					{
						break;
					}
				}

				if (key == null)
				{
					Debug("No matching public key found");
					result.result = SignatureCheckResult.PublicKeyNotMatching;
					return result.result;
				}

				sig.InitVerify(key);
				byte[] buffer = new byte[1024 * 1024];
				int count;
				while ((count = dataStream.Read(buffer, 0, buffer.Length)) > 0)
				{
					sig.Update(buffer, 0, count);
				}
				if (sig.Verify())
				{
					Debug("Signature verified");
					result.result = SignatureCheckResult.SignatureVerified;
                    
				}
				else
				{
					Debug("Signature cannot be verified. Probably is tampered.");
                    result.result = SignatureCheckResult.SignatureBroken;
				}
			}
			else
			{
				throw new PGPException("Unknown message format: " + dataObject);
			}

            return result.result;           
		}

        /// <summary>
        /// Stream based verification of a detached signature.
        /// </summary>
        /// <param name="dataStream">Stream containing the authenticated text (can be from a file)</param>
        /// <param name="detachedSignatureStream">Stream containing the detached signature (can be from a file)</param>
        /// <param name="keyStore">KeyStore containing the public key to be used</param>
        /// <returns>The result of the verification</returns>
        public SignatureCheckResult DetachedVerifyStream(Stream dataStream, Stream detachedSignatureStream, KeyStore keyStore)
        {
            CheckEmptyParam(dataStream, "dataStream");
            CheckEmptyParam(detachedSignatureStream, "detachedSignatureStream");
            CheckEmptyParam(keyStore, "keyStore");

            PgpObjectFactory objectFactory = new PgpObjectFactory(GetDecoderStream(detachedSignatureStream));
            object dataObject = null;

            try
            {
                dataObject = objectFactory.NextPgpObject();
            }
            catch (IOException e)
            {                
                throw new Exceptions.NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
            }

            SignatureCheck result = new SignatureCheck();

			if (dataObject is PgpSignatureList)
			{
                Debug("Detached signature found");
				PgpSignatureList detachedSignatureList = (PgpSignatureList) dataObject;
				PgpSignature sig = null;

				PgpPublicKey key = null;
				for (int i = 0; i < detachedSignatureList.Count; ++i)
				{
					sig = detachedSignatureList[i];
					Debug("Detached signature for key ID {0}", KeyPairInformation.KeyIdToHex(sig.KeyId));

					key = ReadPublicVerificationKey(keyStore, sig.KeyId);
					if (key != null)
					{
						break;
					}
				}

				if (key == null)
				{
					Debug("No matching public key found");
					result.result = SignatureCheckResult.PublicKeyNotMatching;
					return result.result;
				}

				sig.InitVerify(key);
				byte[] buffer = new byte[1024 * 1024];
				int count;
				while ((count = dataStream.Read(buffer, 0, buffer.Length)) > 0)
				{
					sig.Update(buffer, 0, count);
				}
				if (sig.Verify())
				{
					Debug("Signature verified");
					result.result = SignatureCheckResult.SignatureVerified;
                    
				}
				else
				{
					Debug("Signature cannot be verified. Probably is tampered.");
                    result.result = SignatureCheckResult.SignatureBroken;
				}
			}
			else
			{
				throw new PGPException("Unknown message format: " + dataObject);
			}

            return result.result;
        }

        /// <param name="signedString">The string that is to be verified</param>
        /// <param name="publicKey">The public key</param>
        /// <param name="plainText">The verified plain text that was embedded in the original signed string</param>
        public SignatureCheckResult VerifyString(string signedString, string publicKey, out string plainText)
        {            
            // To support VerifyString(string signedString, FileInfo keyInfo)
            if (File.Exists(publicKey))
                return VerifyString(signedString, new FileInfo(publicKey), out plainText);

            using (Stream signedStringStream = ReadFileOrAsciiString(signedString, "signedString"))
            using (MemoryStream outputStream = new MemoryStream(1024 * 1024))
            using (Stream publicKeyStream = ReadFileOrAsciiString(publicKey, "publicKey"))
            {
                SignatureCheckResult result = VerifyStream(signedStringStream, publicKeyStream, outputStream);
                plainText = BaseLib.UTF8GetString(outputStream.ToArray());

                return result;
            }
        }

        public SignatureCheckResult VerifyString(string signedString, string publicKey)
        {
            // To support VerifyString(string signedString, FileInfo keyInfo)
            if (File.Exists(publicKey))
            {
                string plainText; //unused
                return VerifyString(signedString, new FileInfo(publicKey), out plainText);
            }

            using (Stream signedStringStream = ReadFileOrAsciiString(signedString, "signedString"))
            using (DummyStream output = new DummyStream())
            using (Stream publicKeyStream = ReadFileOrAsciiString(publicKey, "publicKey"))
            {
                return VerifyStream(signedStringStream, publicKeyStream, output);
            }
        }

        public SignatureCheckResult VerifyString(string signedString, KeyStore keyStore, out string plainText)
        {
            Stream input = new MemoryStream(Encoding.UTF8.GetBytes(signedString));
            MemoryStream output = new MemoryStream(1024 * 1024);

            SignatureCheckResult result = VerifyStream(input, keyStore, output);
            byte[] outBytes = output.ToArray();
            plainText = Encoding.UTF8.GetString(outBytes, 0, outBytes.Length);

            return result;
        }

        public SignatureCheckResult VerifyString(string signedString, KeyStore keyStore)
        {
            Stream input = new MemoryStream(Encoding.UTF8.GetBytes(signedString));
            DummyStream output = new DummyStream();

            return VerifyStream(input, keyStore, output);
        }

        public SignatureCheckResult VerifyString(string signedString, Stream publicKeyStream)
        {
            Stream input = new MemoryStream(Encoding.UTF8.GetBytes(signedString));

            return VerifyStream(input, publicKeyStream, new DummyStream());
        }

        public SignatureCheckResult VerifyString(string signedString, Stream publicKeyStream, out string plainText)
        {
            Stream input = new MemoryStream(Encoding.UTF8.GetBytes(signedString));
            MemoryStream output = new MemoryStream(1024 * 1024);

            SignatureCheckResult result = VerifyStream(input, publicKeyStream, output);
            byte[] outBytes = output.ToArray();
            plainText = BaseLib.UTF8GetString(outBytes);

            return result;
        }


        public SignatureCheckResult VerifyStream(Stream dataFileStream, KeyStore keyStore)
        {
            return VerifyStreamWithoutExtracting(dataFileStream, keyStore);
        }

        public SignatureCheckResult VerifyStreamWithoutExtracting(Stream dataFileStream, Stream publicKeyStream)
        {
            return VerifyStream(dataFileStream, publicKeyStream, new DummyStream());
        }
        
        /// <summary>
        /// Stream based verification of lightly encrypted (defense in depth) signed data, where the literal data was extracted from the original ciphertext.
        /// </summary>
        /// <param name="dataFileStream">Stream containing the PGP data to verify</param>
        /// <param name="publicKeyStream">Stream containing the public key to be used for verification</param>
        /// <param name="privateKeyStream">Stream containing the private key used to decrypt the encryption layer</param>
        /// <param name="privateKeyPassword">The password string for the private key</param>
        /// <returns>The result of the verification operation</returns>
        public SignatureCheckResult VerifyStreamWithoutExtracting(Stream dataFileStream, Stream publicKeyStream, Stream privateKeyStream, string privateKeyPassword)
        {            
            return InternalVerifyStream(dataFileStream, publicKeyStream, new DummyStream(), privateKeyStream, privateKeyPassword);
        }

        /// <summary>
        /// Signature verification method using the public key only, where we want to pipe the 
        /// literal data to a dummy stream is applicable in times when we want to throw away the data.
        /// </summary>
        /// <param name="dataFileStream">Stream to the file to be verified.</param>
        /// <param name="publicKeyStream">Stream to our public key</param>
        /// <returns>The result of the check</returns>
        public SignatureCheckResult VerifyStream(Stream dataFileStream, Stream publicKeyStream)
        {
            using (Stream outputStream = new DummyStream())
            {
                return InternalVerifyStream(dataFileStream, publicKeyStream, outputStream, null, String.Empty);
            }
        }

        /// <summary>
        /// Signature verification method using the public key only
        /// </summary>
        /// <param name="dataFileStream">Stream to the file to be verified.</param>
        /// <param name="publicKeyStream">Stream to our public key</param>
        /// <param name="outputStream">Stream where we will write the output file.</param>
        /// <returns>The result of the check</returns>
        public SignatureCheckResult VerifyStream(Stream dataFileStream, Stream publicKeyStream, Stream outputStream)
        {
            return InternalVerifyStream(dataFileStream, publicKeyStream, outputStream, null, String.Empty);
        }

        /// <summary>
        /// Signature verification method using the public key only
        /// </summary>
        /// <param name="dataFileStream">Stream to the file to be verified.</param>
        /// <param name="publicKeyFile">File or ASCII Armored string containing the public or the ASCII Armored public key.</param>
        /// <param name="outputStream">Stream where we will write the output file.</param>
        /// <returns>The result of the check</returns>
        public SignatureCheckResult VerifyStream(Stream dataFileStream, String publicKeyFile, Stream outputStream)
        {
            using (Stream publicKeyStream = ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
            {
                return InternalVerifyStream(dataFileStream, publicKeyStream, outputStream, null, String.Empty);
            }
        }

		/// <summary>
		/// Signature verification method, which checks the signature and extracts the embedded literal data. The encryption is preserved
		/// </summary>
		/// <param name="dataFileStream">Stream where we will read the input file</param>
		/// <param name="publicKeyStream">Stream where we will read the public key to be used for the verification</param>
		/// <param name="outputFileStream">Stream where we will write the literal data extracted from the signature</param>
		/// <param name="privateKeyStream">Stream where we will read the private key</param>
		/// <param name="privateKeyPassword">The private key password</param>
		/// <returns>The signature check result</returns>
        internal SignatureCheckResult InternalVerifyStream(Stream dataFileStream, Stream publicKeyStream, 
            Stream outputFileStream, Stream privateKeyStream, string privateKeyPassword)
        {
            dataFileStream = GetDecoderStream(dataFileStream);

            if (dataFileStream is ArmoredInputStream)
            {
                ArmoredInputStream armored = ((ArmoredInputStream)dataFileStream);

                // is it a clear signed file, the will be armored as well
                if (armored.IsClearText()) 
                {
                    Debug("Clear text signature found");

                    ClearSignedHelper tcs = new ClearSignedHelper();
                    try
                    {
                        return tcs.verify(armored, null, publicKeyStream, outputFileStream);
                    }
                    catch (SignatureException)
                    {
                        return  SignatureCheckResult.SignatureBroken;
                    }
                }                                
            }

            PgpObjectFactory objectFactory = new PgpObjectFactory(dataFileStream);
            object dataObject = null;

            try
            {
                dataObject = objectFactory.NextPgpObject();
            }
            catch (IOException e)
            {                
                throw new Exceptions.NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
            }

            // the first object might be a PGP marker packet.
            if (dataObject is PgpMarker)
            {
                Debug("Skipping PGP marker");
                dataObject = objectFactory.NextPgpObject();
            }
           
            SignatureCheck result = new SignatureCheck();

            // lightly encrypted signed data
            if (dataObject is PgpEncryptedDataList && privateKeyStream != null)
            {
                PgpEncryptedDataList enc = (PgpEncryptedDataList) dataObject;
                ParseEncryptedData(enc, true, result, null, privateKeyStream,
                    privateKeyPassword, publicKeyStream, outputFileStream);
            }
            else
            // compressed data with only signature, with no encryption at all
            if (dataObject is PgpCompressedData)
            {
                try
                {
                    ParseCompressedData((PgpCompressedData) dataObject,
                        true, result, null, publicKeyStream, outputFileStream);
                }
                catch (SignatureException)
                {                    
                    return  SignatureCheckResult.SignatureBroken;
                }
            }
            else
			// not encrypted data and not compressed - one pass signature packet, this is when both signature and data are in the input file
            if (dataObject is PgpOnePassSignatureList)
            {                
                PgpOnePassSignatureList opsList = (PgpOnePassSignatureList) dataObject;                
                ParseSignedData(opsList, objectFactory, null, publicKeyStream, outputFileStream, result);
            }
			else
            // detached signature of the file without encryption - only signature list
            if (dataObject is PgpSignatureList)
            {
                PgpSignatureList seClist = (PgpSignatureList) dataObject;                 
                ParseSignedDataVersion3(seClist, objectFactory, null, publicKeyStream, outputFileStream, result);
            }
            else            
            // extracted only literal data
            if (dataObject is PgpLiteralData)
            {                
                PgpLiteralData ld = (PgpLiteralData) dataObject;
                ParseLiteralData(ld, outputFileStream);                
            }
            else
            {
                if (dataObject is PgpEncryptedDataList)
                {
                    throw new Exceptions.FileIsEncryptedException("The supplied data is not only signed but also encrypted. Please use the DecryptAndVerify or Decrypt methods in order to extract the encrypted contents.");                    
                }
                else
                {
                    throw new Exceptions.NonPGPDataException("Unknown message format: " + dataObject);
                }
            }            

            return result.result;
        }

        /// <summary>
        /// This methods verifies a signature in lightly encrypted stream, still keeping the encryption but verifying the signature
        /// </summary>
        public SignatureCheckResult VerifyStreamWithoutExtracting(Stream dataFileStream, KeyStore keyStore, string privateKeyPassword)
        {
            return InternalVerifyStream(dataFileStream, keyStore, new DummyStream(), privateKeyPassword);
        }

        /// <summary>
        /// Verifies the signature from the extracted literal data from an encrypted stream
        /// </summary>
        public SignatureCheckResult VerifyStream(Stream dataFileStream, KeyStore keyStore, Stream outputStream)
        {
            return InternalVerifyStream(dataFileStream, keyStore, outputStream, String.Empty);
        }

        /// <summary>
        /// Verifies the embedded signature without extracting the 
        /// </summary>
        public SignatureCheckResult VerifyStreamWithoutExtracting(Stream dataFileStream, KeyStore keyStore)
        {
            return InternalVerifyStream(dataFileStream, keyStore, new DummyStream(), String.Empty);
        }
        
        /// <summary>
        /// Internal method that verifies the signature from stream (either with encryption or not)
        /// </summary>
        internal SignatureCheckResult InternalVerifyStream(Stream dataFileStream, KeyStore keyStore, Stream outputFileStream, string privateKeyPassword)
        {
            dataFileStream = GetDecoderStream(dataFileStream);

            if (dataFileStream is ArmoredInputStream)
            {
                ArmoredInputStream armored = ((ArmoredInputStream)dataFileStream);

                // is it a clear signed file, the will be armored as well
                if (armored.IsClearText())
                {
                    Debug("Clear text signature found");
                    
                    ClearSignedHelper tcs = new ClearSignedHelper();
                    try
                    {
                        return tcs.verify(armored, keyStore, null, outputFileStream);
                    }
                    catch (SignatureException)
                    {
                        return SignatureCheckResult.SignatureBroken;
                    }
                }
            }

            PgpObjectFactory objectFactory = new PgpObjectFactory(dataFileStream);
            object dataObject = null;

            try
            {
                dataObject = objectFactory.NextPgpObject();
            }
            catch (IOException e)
            {                
                throw new Exceptions.NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
            }

            // the first object might be a PGP marker packet.
            if (dataObject is PgpMarker)
            {
                Debug("Skipping PGP marker");
                dataObject = objectFactory.NextPgpObject();
            }

            SignatureCheck result = new SignatureCheck();

            try
            {
                if (dataObject is PgpEncryptedDataList)
                {
                    PgpEncryptedDataList enc = (PgpEncryptedDataList)dataObject;
                    ParseEncryptedData(enc, true, result, keyStore, null, privateKeyPassword, null, outputFileStream);
                }
                else
                if (dataObject is PgpCompressedData)
                {
                    ParseCompressedData((PgpCompressedData)dataObject, true, result, keyStore, null, outputFileStream);
                }
                else
                if (dataObject is PgpOnePassSignatureList)
                {
                    PgpOnePassSignatureList opsList = (PgpOnePassSignatureList)dataObject;
                    ParseSignedData(opsList, objectFactory, keyStore, null, outputFileStream, result);
                }
                else
                if (dataObject is PgpSignatureList)
                {
                    ParseSignedDataVersion3((PgpSignatureList)dataObject, objectFactory, keyStore, null, outputFileStream, result);
                }
                else
                if (dataObject is PgpLiteralData)
                {
                    PgpLiteralData ld = (PgpLiteralData)dataObject;
                    ParseLiteralData(ld, outputFileStream);
                }
                else
                {
                    throw new PGPException("Unknown message format: " + dataObject);
                }
            }
            catch (SignatureException e)
            {                
                Debug("SignatureException " + e);
                return SignatureCheckResult.SignatureBroken;
            }
            

            return result.result;
        }

        
        /// <summary>
        /// Encrypts a string into an ASCII armored OpenPGP message.
        /// </summary>
        /// <param name="stringToEncrypt">String to be encrypted</param>
        /// <param name="publicKeys">The OpenPGP public key rings of the recipients.</param>
        /// <returns>The encrypted string</returns>
        private string InternalEncryptString(string stringToEncrypt, PgpPublicKeyRing[] publicKeys)
        {            
            MemoryStream outputStream = new MemoryStream();

            try
            {
                using (ArmoredOutputStream armored = new ArmoredOutputStream(outputStream))
                {
                    SetAsciiVersionHeader(armored);
                    bool integrityCheck = !pgp2Compatible;

                    CompressionAlgorithmTag compress = BaseLib.ParseCompressionAlgorithm(Compression.ToString());
                    SymmetricKeyAlgorithmTag cipher = BaseLib.ParseSymmetricAlgorithm(Cypher.ToString());

                    // custom cypher and compression per public key is offered only for a single recipient
                    if (publicKeys.Length == 1)
                    {
                        compress = PreferredCompression(publicKeys[0].GetPublicKey());
                        cipher = PreferredCypher(publicKeys[0].GetPublicKey());

                        // Add MDC packet when the recipient key is of type 18 or 19
                        if (publicKeys[0].GetPublicKey().Algorithm.Equals(PublicKeyAlgorithmTag.ECDH) ||
                            publicKeys[0].GetPublicKey().Algorithm.Equals(PublicKeyAlgorithmTag.ECDsa))
                        {
                            integrityCheck = true;
                        }
                    }
                   
                    Debug("Cipher used is {0}", cipher.ToString());
                    PgpEncryptedDataGenerator cPk =
                        new PgpEncryptedDataGenerator(cipher, integrityCheck, new SecureRandom());

                    foreach (PgpPublicKeyRing pg in publicKeys)
                    {
                        PgpPublicKey pgpKey = ReadPublicKeyForEncryption(pg);
                        cPk.AddMethod(pgpKey);
                        
                        Debug("Encrypting for key Id {0}", KeyPairInformation.KeyIdToHex(pgpKey.KeyId));
                    }

                    foreach (KeyPairInformation keyPairInformation in masterKeysList)
                    {
                        PgpPublicKey pgpMasterKey = ReadPublicKeyForEncryption(keyPairInformation.PublicRing);
                        cPk.AddMethod(pgpMasterKey);

                        Debug("Encrypting for master key Id {0}", KeyPairInformation.KeyIdToHex(pgpMasterKey.KeyId));
                    }

                    using (Stream ct = cPk.Open(armored, new byte[1024 * 1024]))
                    using (Stream data = new MemoryStream(Encoding.UTF8.GetBytes(stringToEncrypt.ToCharArray())))
                    {
                        PgpCompressedDataGenerator comData = new PgpCompressedDataGenerator(compress);
                        PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();

                        if (compress.Equals(CompressionAlgorithmTag.Uncompressed))
                        {
                            using (Stream output = lData.Open(ct, 't', "text.txt", DateTime.UtcNow, new byte[1024 * 1024]))
                            {
                                BaseLib.PipeAll(data, output);
                            }
                            Debug("No compression used");
                        }
                        else
                        {
                            using (Stream output = lData.Open(comData.Open(ct), 't', "text.txt", DateTime.UtcNow, new byte[1024 * 1024]))
                            {
                                BaseLib.PipeAll(data, output);
                            }
                            Debug("Compression used is {0}", compress.ToString());
                        } 
            
                        comData.Close();
                    }
                }
                return BaseLib.AsciiGetString(outputStream);
            }
            catch (PgpException e)
            {                
                throw BaseLib.newPGPException(e);
            }
            finally
            {
                BaseLib.CloseAsciiStream(outputStream);
            }
        }
	}
}
