/*
 * Decrypts or extracts OpenPGP data from a stream, a file or a string, using a private key stream,
 * a KeyStore or a password, and writes the result to an output stream, a folder or a returned
 * string. Every entry point follows the same path: decode the input through
 * PgpConversionHelper.GetDecodedStream, read the first packet, skip one optional marker packet,
 * then dispatch on the packet type to a shared helper in PGPLib. The stream variants return the
 * helper's text message, and the folder variants return the extracted file names. Library
 * PgpExceptions are rethrown through PgpConversionHelper.ToPgpException.
 */
using System;
using System.IO;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;

namespace CalvoRia.Pgp
{
	public partial class PGPLib
	{
		/// <summary>
		/// Decrypts with a secret key read from privateKeyStream and writes the plain data to
		/// outputStream. It returns the text message produced by whichever helper handles the first
		/// packet, or an empty string for clear-text signed input.
		/// </summary>
		public string DecryptStream(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword, Stream outputStream)
		{
			// The checks run before any stream is opened, so a missing argument fails without
			// reading the input.
			CheckEmptyParam(encryptedStream, "encryptedStream");
			CheckEmptyParam(privateKeyStream, "privateKeyStream");
			try
			{				
				// The using block disposes the decoded stream on every exit, including the early
				// clear-text return and any throw.
				using (Stream s = PgpConversionHelper.GetDecodedStream(encryptedStream))
				{
					// If the encrypted message is a signed ascii-armored message
					if (s is ArmoredInputStream) {
						ArmoredInputStream armored = ((ArmoredInputStream)s);
						// A clear-text signed message is not a packet sequence, so it must be
						// handled before a PgpObjectFactory tries to parse it as packets.
						if (armored.IsClearText())
						{
							LogMessage("The PGP data is clear text signed");
							ClearTextReader helper = new ClearTextReader();
							helper.ExtractClearTextSignedMessage(armored, outputStream);
							// Only the extracted message goes to outputStream, so the caller gets
							// an empty string and no verification text from this branch.
							return string.Empty;
						}
					}
					PgpObjectFactory objFactory = new PgpObjectFactory(s);
					// the first object might be a PGP marker packet.
					Object obj = null;
					try
					{
						// An IOException on the very first read means the bytes do not parse as
						// OpenPGP packets, so it is reported as NonPGPDataException and not as a
						// generic I/O error.
						obj = objFactory.NextPgpObject();
					}
					catch (IOException ex)
					{
						throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("It seems that you are trying to decrypt some non-PGP data!", ex);
					}
					// Only one marker is skipped. A second marker would fall through to the
					// unexpected-packet branch, and an IOException from this second read is not
					// turned into NonPGPDataException.
					if (obj is PgpMarker) {
						obj = objFactory.NextPgpObject();
						LogMessage("Got PGPMarker");
					}

					// A fresh context is created for each call and is handed to whichever helper
					// handles the first packet.
					DecryptionContext context = new DecryptionContext();
					if (obj is PgpEncryptedDataList)
					{
						PgpEncryptedDataList encList = (PgpEncryptedDataList) obj;
						// The key comes from privateKeyStream; the KeyStore slot is null. Each
						// call site of DecryptWithKeyStore fills exactly one of those two
						// arguments.
						return DecryptWithKeyStore(encList, false, context, null, privateKeyStream, privateKeyPassword, null, outputStream);
					}
					else if (obj is PgpCompressedData)
					{
						PgpCompressedData p = (PgpCompressedData) obj;					
						// Compressed, signed and literal input is not encrypted, so these branches
						// need no key, and none of the key arguments are passed on.
						return ReadCompressedData(p, false, context, null, null, outputStream);
					}
					else if (obj is PgpOnePassSignatureList)
					{
						PgpOnePassSignatureList p = (PgpOnePassSignatureList) obj;
						// The factory is passed along because the packets after the one-pass
						// signature list, such as the literal data and the trailing signatures,
						// are read from the same factory.
						return VerifyOnePassSignedData(p, objFactory, null, null, outputStream, context);
					}
					else if (obj is PgpSignatureList)
					{
						PgpSignatureList p = (PgpSignatureList) obj;
						return VerifySignedData(p, objFactory, null, null, outputStream, context);
					}
					else if (obj is PgpLiteralData)
					{
						PgpLiteralData p = (PgpLiteralData)obj;
						return WriteLiteralData(p, outputStream);
					}
					else if (obj == null) {
						// A null first object means the factory found no packet at all, for
						// example on an empty stream.
						throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("It seems that you are trying to decrypt some non-PGP data!");
					} else {
						// Any other packet type is rejected, and its ToString text is added to the
						// message.
						throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Unexpected first packet found in the PGP data! " + obj);
					}
				}
			}
			catch (PgpException e) 
			{
				LogMessage("Exception at decryption: " + e);
				// The exception is logged before it is converted, so the original library text is
				// kept in the log.
				throw PgpConversionHelper.ToPgpException(e);
			}
		}

        /// <summary>
        /// Decrypts and extract the given stream using the provided PGP keys
        /// </summary>
        /// <param name="encryptedStream">stream containing the PGP data</param>
        /// <param name="keyStore">the secret keys used for decrypting</param>
        /// <param name="privateKeyPassword">the password for the first secret key in the KeyStore</param>
        /// <param name="outputStream">the output stream to which the decrypted data will be written</param>
        /// <returns>a text message for all additional information regarding the decryption (e.g. signature verification message)</returns>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">when the given data seems not to be PGP encrypted</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.IntegrityCheckException">if the data is corrupted and integrity check fails</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPasswordException">message when the given password is not correct</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.PGPException">for any other exceptional situation during the decryption</exception>
        public string DecryptStream(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword, Stream outputStream)
		{
			// Same flow as the stream-key overload, but the secret key comes from keyStore, and
			// outputStream is checked too.
			CheckEmptyParam(encryptedStream, "encryptedStream");
			CheckEmptyParam(keyStore, "keyStore");
			CheckEmptyParam(outputStream, "outputStream");
			try
			{				
				using (Stream s = PgpConversionHelper.GetDecodedStream(encryptedStream))
				{
					// If the encrypted message is a signed ascii-armored message
					if (s is ArmoredInputStream) {
						ArmoredInputStream armored = ((ArmoredInputStream)s);
						if (armored.IsClearText())
						{
							LogMessage("The PGP data is clear text signed");
							ClearTextReader helper = new ClearTextReader();
							helper.ExtractClearTextSignedMessage(armored, outputStream);
							return string.Empty;
						}
					}
					PgpObjectFactory objFactory = new PgpObjectFactory(s);
					Object obj = null;
					try
					{
						obj = objFactory.NextPgpObject();
					}
					catch (IOException ex)
					{
						throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("It seems that you are trying to decrypt some non-PGP data!", ex);
					}
					// the first object might be a PGP marker packet.
					if (obj is PgpMarker) {
						LogMessage("Got PGPMarker");
						// Here the marker is logged before the next packet is read; the result is
						// the same as in the stream-key overload.
						obj = objFactory.NextPgpObject();
					}

					DecryptionContext context = new DecryptionContext();
					if (obj is PgpEncryptedDataList)
					{
						PgpEncryptedDataList encList = (PgpEncryptedDataList) obj;						
						// The KeyStore is passed and the private key stream slot is null, which is
						// the reverse of the first overload.
						return DecryptWithKeyStore(encList, false, context, keyStore, null, privateKeyPassword, null, outputStream);
					}
					else if (obj is PgpCompressedData)
					{
						PgpCompressedData p = (PgpCompressedData) obj;					
						return ReadCompressedData(p, false, context, null, null, outputStream);
					}
					else if (obj is PgpOnePassSignatureList)
					{
						PgpOnePassSignatureList p = (PgpOnePassSignatureList) obj;
						return VerifyOnePassSignedData(p, objFactory, null, null, outputStream, context);
					}
					else if (obj is PgpSignatureList)
					{
						PgpSignatureList p = (PgpSignatureList) obj;
						return VerifySignedData(p, objFactory, null, null, outputStream, context);
					}
					else if (obj is PgpLiteralData)
					{
						PgpLiteralData p = (PgpLiteralData)obj;
						return WriteLiteralData(p, outputStream);
					}
					else if (obj == null) {
						throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("It seems that you are trying to decrypt some non-PGP data!");
					} else {
						throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Unexpected first packet found in the PGP data! " + obj);
					}
				}
			}
			catch (PgpException e) 
			{
				LogMessage("Exception at decryption: " + e);
				throw PgpConversionHelper.ToPgpException(e);
			}
		}
		
		/// <summary>
		/// Forwards to DecryptStreamInFolder with the same arguments and result.
		/// </summary>
		public string[] DecryptTo(Stream encryptedPGPStream, KeyStore keyStore, string privateKeyPassword, string outputFolderLocation)
		{
			return DecryptStreamInFolder(encryptedPGPStream, keyStore, privateKeyPassword, outputFolderLocation);
		}
		
		/// <summary>
		/// Writes decrypted content as files under outputFolderLocation and returns their names.
		/// Unlike the stream variants, it does not check for clear-text signed armor before parsing
		/// packets.
		/// </summary>
		public string[] DecryptStreamInFolder(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword, string outputFolderLocation)
		{
			CheckEmptyParam(encryptedStream, "encryptedStream");
			CheckEmptyParam(keyStore, "keyStore");
			CheckEmptyParam(outputFolderLocation, "outputFolderLocation");
			// The empty array is only a starting value. Each successful branch replaces it, and
			// every other path throws, so nothing reaches the return still empty unless a helper
			// returns an empty array.
			string[] extractedFiles = new string[0];
			try
			{				
				using (Stream s = PgpConversionHelper.GetDecodedStream(encryptedStream))
				{
					PgpObjectFactory objFactory = new PgpObjectFactory(s);
					Object obj = null;
					try
					{
						obj = objFactory.NextPgpObject();
					}
					catch (IOException ex)
					{
						throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("It seems that you are trying to decrypt some non-PGP data!", ex);
					}
					// the first object might be a PGP marker packet.
					if (obj is PgpMarker) {
						LogMessage("Got PGPMarker");
						obj = objFactory.NextPgpObject();
					}
					if (obj is PgpEncryptedDataList)
					{
						PgpEncryptedDataList encList = (PgpEncryptedDataList) obj;
						// The GetSigners helper takes no DecryptionContext, so no context is
						// created for the encrypted branch.
						extractedFiles = DecryptWithKeyStoreGetSigners(encList, false, keyStore, null, privateKeyPassword, null, outputFolderLocation);						
					}
					else if (obj is PgpCompressedData)
					{
						PgpCompressedData p = (PgpCompressedData) obj;	
						// The KeyStore is forwarded to the compressed-data extractor here, while
						// the stream-key folder overload passes null in the same place.
						extractedFiles = ExtractCompressedFiles(p, false, keyStore, null, outputFolderLocation);
					}
					else if (obj is PgpOnePassSignatureList)
					{
						PgpOnePassSignatureList p = (PgpOnePassSignatureList) obj;
						// Each signature branch builds its own DecryptionContext inline, because
						// this method has no shared one.
						extractedFiles = VerifyOnePassSignedFiles(p, objFactory, null, null, outputFolderLocation, new DecryptionContext());
					}
					else if (obj is PgpSignatureList)
					{
						PgpSignatureList p = (PgpSignatureList) obj;
						extractedFiles = VerifySignedFiles(p, objFactory, null, null, outputFolderLocation, new DecryptionContext());
					}
					else if (obj is PgpLiteralData)
					{
						PgpLiteralData p = (PgpLiteralData)obj;
						extractedFiles = ExtractLiteralFiles(p, null, outputFolderLocation);
					}					
					else if (obj == null) {
						throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("It seems that you are trying to decrypt some non-PGP data!");
					} else {
						throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Unexpected first packet found in the PGP data! " + obj);
					}
				}
			}
			catch (PgpException e) 
			{
				// This overload rethrows without logging, unlike the stream variants.
				throw PgpConversionHelper.ToPgpException(e);
			}			
			return extractedFiles;
		}
		
		/// <summary>
		/// Decrypts password-protected (PBE) data into outputStream using the password in place of
		/// a secret key. All three arguments must be non-empty.
		/// </summary>
		public string DecryptStreamPBE(Stream encryptedStream, string password, Stream outputStream)
		{
			CheckEmptyParam(encryptedStream, "encryptedStream");
			CheckEmptyParam(password, "password");
			CheckEmptyParam(outputStream, "outputStream");
			try
			{				
				using (Stream s = PgpConversionHelper.GetDecodedStream(encryptedStream))
				{
					// KeyPacketReader takes the place of PgpObjectFactory here, and the same
					// reader is later handed to the signature helpers.
					KeyPacketReader objFactory = new KeyPacketReader(s);
					// the first object might be a PGP marker packet.
					Object obj = null;
					try
					{
						obj = objFactory.ReadNextObject();
					}
					catch (IOException ex)
					{
						throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("It seems that you are trying to decrypt some non-PGP data!", ex);
					}
					if (obj is PgpMarker) {
						obj = objFactory.ReadNextObject();
					}

					DecryptionContext context = new DecryptionContext();
					if (obj is PgpEncryptedDataList)
					{
						PgpEncryptedDataList encList = (PgpEncryptedDataList) obj;						
						// The password is the only key material used, and both key slots are null.
						return DecryptWithPassword(encList, false, context, password, null, null, outputStream);
					}
					else if (obj is PgpCompressedData)
					{
						PgpCompressedData p = (PgpCompressedData) obj;
						return ReadCompressedData(p, false, context, null, null, outputStream);
					}
					else if (obj is PgpOnePassSignatureList)
					{
						PgpOnePassSignatureList p = (PgpOnePassSignatureList) obj;
						return VerifyOnePassSignedData(p, objFactory, null, null, outputStream, context);
					}
					else if (obj is PgpSignatureList)
					{
						PgpSignatureList p = (PgpSignatureList) obj;
						return VerifySignedData(p, objFactory, null, null, outputStream, context);
					}
					else if (obj is PgpLiteralData)
					{
						PgpLiteralData p = (PgpLiteralData)obj;
						return WriteLiteralData(p, outputStream);
					}
					else if (obj == null) {
						throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("It seems that you are trying to decrypt some non-PGP data!");
					} else {
						throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Unexpected first packet found in the PGP data! " + obj);
					}
				}
			}
			catch (PgpException e) 
			{				
				// A PgpException whose message, once lowercased, contains "-tag" is reported as
				// WrongPasswordException. Every other PgpException goes through the usual
				// conversion. Changing the match text changes which failures count as a wrong
				// passphrase.
				if (e.Message.ToLower().IndexOf("-tag") != -1) {
					throw new CalvoRia.Pgp.Exceptions.WrongPasswordException("Incorrect passphrase!", e);
				}
				else 
				{
					throw PgpConversionHelper.ToPgpException(e);
				}
			}
		}
		
		/// <summary>
		/// Forwards to DecryptStreamPBEInFolder with the same arguments and result.
		/// </summary>
		public string[] DecryptPBETo(Stream encryptedPGPStream, string decryptionPassword, string outputFolderLocation)
		{
			return DecryptStreamPBEInFolder(encryptedPGPStream, decryptionPassword, outputFolderLocation);
		}

		/// <summary>
		/// The password counterpart of DecryptStreamInFolder. It reads with KeyPacketReader and
		/// returns the names of the files written under outputFolderLocation.
		/// </summary>
		public string[] DecryptStreamPBEInFolder(Stream encryptedStream, string decryptionPassword, string outputFolderLocation)
		{
			CheckEmptyParam(encryptedStream, "encryptedStream");
			// decryptionPassword is not checked here, so an empty value reaches
			// DecryptWithPasswordGetSigners.
			CheckEmptyParam(outputFolderLocation, "outputFolderLocation");
			string[] extractedFiles = new string[0];
			try
			{			
				using (Stream s = PgpConversionHelper.GetDecodedStream(encryptedStream))
				{
					KeyPacketReader objFactory = new KeyPacketReader(s);
					Object obj = null;
					try
					{
						obj = objFactory.ReadNextObject();
					}
					catch (IOException ex)
					{
						throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("It seems that you are trying to decrypt some non-PGP data!", ex);
					}
					// the first object might be a PGP marker packet.
					if (obj is PgpMarker) {
						LogMessage("Got PGPMarker");
						obj = objFactory.ReadNextObject();
					}
					if (obj is PgpEncryptedDataList)
					{
						PgpEncryptedDataList encList = (PgpEncryptedDataList) obj;						
						// The password is passed straight through. Key arguments stay null in
						// every branch of this method, including the compressed branch.
						extractedFiles = DecryptWithPasswordGetSigners(encList, false, decryptionPassword, null, null, outputFolderLocation);
					}
					else if (obj is PgpCompressedData)
					{
						PgpCompressedData p = (PgpCompressedData) obj;
						extractedFiles = ExtractCompressedFiles(p, false, null, null, outputFolderLocation);
					}
					else if (obj is PgpOnePassSignatureList)
					{
						PgpOnePassSignatureList p = (PgpOnePassSignatureList) obj;
						extractedFiles = VerifyOnePassSignedFiles(p, objFactory, null, null, outputFolderLocation, new DecryptionContext());
					}
					else if (obj is PgpSignatureList)
					{
						PgpSignatureList p = (PgpSignatureList) obj;
						extractedFiles = VerifySignedFiles(p, objFactory, null, null, outputFolderLocation, new DecryptionContext());						
					}
					else if (obj is PgpLiteralData)
					{
						PgpLiteralData p = (PgpLiteralData)obj;
						extractedFiles = ExtractLiteralFiles(p, null, outputFolderLocation);						
					}
					else if (obj == null) {
						throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("It seems that you are trying to decrypt some non-PGP data!");
					} else {
						throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Unexpected first packet found in the PGP data! " + obj);
					}
				}
			}
			catch (PgpException e) 
			{
                LogMessage("Exception at decryption: " + e);
				throw PgpConversionHelper.ToPgpException(e);
			}
			return extractedFiles;
		}

		/// <summary>
		/// Opens encryptedFile and delegates to DecryptStreamPBEInFolder, which does the argument
		/// checks for the stream and password.
		/// </summary>
		public string[] DecryptFilePBEInFolder(string encryptedFile, string decryptionPassword, string outputFolderLocation)
		{
			CheckEmptyParam(outputFolderLocation, "outputFolderLocation");
			LogFormatted("encryptedFile : ", encryptedFile);
			LogFormatted("outputFolderLocation : ", outputFolderLocation);
			// OpenKeySource is used in this file for file names as well as for ASCII key and
			// message text. The stream it returns is disposed once the folder extraction returns
			// or throws.
			using (Stream encryptedPGPStream = PgpConversionHelper.OpenKeySource(encryptedFile, "encryptedFile"))
			{
				return DecryptStreamPBEInFolder(encryptedPGPStream, decryptionPassword, outputFolderLocation);
			}
		}
		
		#region DecryptTo
		/// <summary>
		/// Forwards to the stream-key DecryptStreamInFolder with the same arguments and result.
		/// </summary>
		public string[] DecryptTo(Stream encryptedPGPStream, Stream privateKeyStream, string privateKeyPassword, string outputFolderLocation)
		{
			return DecryptStreamInFolder(encryptedPGPStream, privateKeyStream, privateKeyPassword, outputFolderLocation);
		}
		
		/// <summary>
		/// Folder extraction with a secret key read from privateKeyStream. Its flow matches the
		/// KeyStore folder overload, except for which key slot is filled.
		/// </summary>
		public string[] DecryptStreamInFolder(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword, string outputFolderLocation)
		{
			CheckEmptyParam(encryptedStream, "encryptedStream");
			CheckEmptyParam(privateKeyStream, "privateKeyStream");
			CheckEmptyParam(outputFolderLocation, "outputFolderLocation");
			string[] extractedFiles = new string[0];
			try
			{				
				using (Stream s = PgpConversionHelper.GetDecodedStream(encryptedStream))
				{
					PgpObjectFactory objFactory = new PgpObjectFactory(s);
					Object obj = null;
					try
					{
						obj = objFactory.NextPgpObject();
					}
					catch (IOException ex)
					{
						throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("It seems that you are trying to decrypt some non-PGP data!", ex);
					}
					// the first object might be a PGP marker packet.
					if (obj is PgpMarker) {
						LogMessage("Got PGPMarker");
						obj = objFactory.NextPgpObject();
					}
					if (obj is PgpEncryptedDataList)
					{
						PgpEncryptedDataList encList = (PgpEncryptedDataList) obj;						
						// The KeyStore slot is null and the private key stream is passed instead.
						extractedFiles = DecryptWithKeyStoreGetSigners(encList, false, null, privateKeyStream, privateKeyPassword, null, outputFolderLocation);
					}
					else if (obj is PgpCompressedData)
					{
						PgpCompressedData p = (PgpCompressedData) obj;
						// Unlike the KeyStore folder overload, no key is forwarded to the
						// compressed-data extractor.
						extractedFiles = ExtractCompressedFiles(p, false, null, null, outputFolderLocation);
					}
					else if (obj is PgpOnePassSignatureList)
					{
						PgpOnePassSignatureList p = (PgpOnePassSignatureList) obj;
						extractedFiles = VerifyOnePassSignedFiles(p, objFactory, null, null, outputFolderLocation, new DecryptionContext());
					}
					else if (obj is PgpSignatureList)
					{
						PgpSignatureList p = (PgpSignatureList) obj;
						extractedFiles = VerifySignedFiles(p, objFactory, null, null, outputFolderLocation, new DecryptionContext());
					}
					else if (obj is PgpLiteralData)
					{
						PgpLiteralData p = (PgpLiteralData)obj;
						extractedFiles = ExtractLiteralFiles(p, null, outputFolderLocation);
					}					
					else if (obj == null) {
						throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("It seems that you are trying to decrypt some non-PGP data!");
					} else {
						throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Unexpected first packet found in the PGP data! " + obj);
					}
				}
			}
			catch (PgpException e) 
			{
				LogMessage("Exception at decryption: " + e);
				throw PgpConversionHelper.ToPgpException(e);
			}			
			return extractedFiles;
		}
		
		/// <summary>
		/// Opens both the encrypted file and the key file, then delegates to the stream-key folder
		/// extraction. The nested using blocks close both streams in reverse order after the result
		/// is returned.
		/// </summary>
		public string[] DecryptTo(string encryptedFile, string privateKeyFile, string privateKeyPassword, string outputFolderLocation)
		{
			CheckEmptyParam(encryptedFile, "encryptedFile");
			CheckEmptyParam(privateKeyFile, "privateKeyFile");
			CheckEmptyParam(outputFolderLocation, "outputFolderLocation");
			LogFormatted("encryptedFile : ", encryptedFile);
			LogFormatted("outputFolderLocation : ", outputFolderLocation);			
			using (Stream encryptedPGPStream = PgpConversionHelper.OpenKeySource(encryptedFile, "encryptedFile"))
			{
				using (Stream privateKeyRingStream = PgpConversionHelper.OpenKeySource(privateKeyFile, "privateKeyFile"))
				{
					return DecryptStreamInFolder(encryptedPGPStream, privateKeyRingStream, privateKeyPassword, outputFolderLocation);					
				}
			}
		}
		/// <summary>
		/// Opens only the encrypted file, because the key already sits in keyStore, then delegates
		/// to the KeyStore folder extraction.
		/// </summary>
		public string[] DecryptTo(string encryptedFile, KeyStore keyStore, string privateKeyPassword, string outputFolderLocation)
		{
			CheckEmptyParam(encryptedFile, "encryptedFile");
			CheckEmptyParam(keyStore, "keyStore");
			CheckEmptyParam(outputFolderLocation, "outputFolderLocation");
			LogFormatted("encryptedFile : ", encryptedFile);
			LogFormatted("outputFolderLocation : ", outputFolderLocation);			
			using (Stream encryptedPGPStream = PgpConversionHelper.OpenKeySource(encryptedFile, "encryptedFile"))
			{
				return DecryptStreamInFolder(encryptedPGPStream, keyStore, privateKeyPassword, outputFolderLocation);							
			}
		}
		
		/// <summary>
		/// Same behaviour as the string-path DecryptTo overload taking a key file, and it shares
		/// the same argument checks.
		/// </summary>
		public string[] DecryptFileInFolder(string encryptedFile, string privateKeyFile, string privateKeyPassword, string outputFolderLocation)
		{
			CheckEmptyParam(encryptedFile, "encryptedFile");
			CheckEmptyParam(privateKeyFile, "privateKeyFile");
			CheckEmptyParam(outputFolderLocation, "outputFolderLocation");
			LogFormatted("encryptedFile : ", encryptedFile);
			LogFormatted("outputFolderLocation : ", outputFolderLocation);			
			using (Stream encryptedPGPStream = PgpConversionHelper.OpenKeySource(encryptedFile, "encryptedFile"))
			{
				using (Stream privateKeyRingStream = PgpConversionHelper.OpenKeySource(privateKeyFile, "privateKeyFile"))
				{
					return DecryptStreamInFolder(encryptedPGPStream, privateKeyRingStream, privateKeyPassword, outputFolderLocation);
				}
			}
		}	
		
		/// <summary>
		/// Same behaviour as the string-path DecryptTo overload taking a KeyStore.
		/// </summary>
		public string[] DecryptFileInFolder(string encryptedFile, KeyStore keyStore, string privateKeyPassword, string outputFolderLocation)
		{
			CheckEmptyParam(encryptedFile, "encryptedFile");
			CheckEmptyParam(keyStore, "keyStore");
			CheckEmptyParam(outputFolderLocation, "outputFolderLocation");
			LogFormatted("encryptedFile : ", encryptedFile);
			LogFormatted("outputFolderLocation : ", outputFolderLocation);
			using (Stream encryptedPGPStream = PgpConversionHelper.OpenKeySource(encryptedFile, "encryptedFile"))
			{
				return DecryptStreamInFolder(encryptedPGPStream, keyStore, privateKeyPassword, outputFolderLocation);				
			}
		}
		
		#endregion

        /// <summary>
        /// Decrypts the given data from the specified ascii ecrypted string
        /// </summary>
        /// <param name="encryptedString">the PGP ascii-encrypted string</param>
        /// <param name="privateKeyAscii">a key ring, containing the PGP secret key</param>
        /// <param name="privateKeyPassword">the password for the first secret key in the PGP secret key ring</param>
        /// <returns>the decrypted string</returns>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">when the given data seems not to be PGP encrypted</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.IntegrityCheckException">if the data is corrupted and integrity check fails</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPasswordException">message when the given password is not correct</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.PGPException">for any other exceptional situation during the decryption</exception>
        public string DecryptString(string encryptedString, string privateKeyAscii, string privateKeyPassword)
		{
			// The ASCII key text is opened as a stream through OpenKeySource and passed to the
			// stream-key DecryptString overload. The key stream is disposed after that call
			// returns.
			using (Stream privateKeyStream = PgpConversionHelper.OpenKeySource(privateKeyAscii, "privateKeyAscii"))
			{
				return DecryptString(encryptedString, privateKeyStream, privateKeyPassword);
			}
		}

        /// <summary>
        /// Decrypts the given data from the specified ascii ecrypted string
        /// </summary>
        /// <param name="encryptedString">the PGP ascii-encrypted string</param>
        /// <param name="keyStore">the secret key used for decryption</param>
        /// <param name="privateKeyPassword">the password for the first secret key in the KeyStore</param>
        /// <returns>the decrypted string</returns>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">when the given data seems not to be PGP encrypted</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.IntegrityCheckException">if the data is corrupted and integrity check fails</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPasswordException">message when the given password is not correct</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.PGPException">for any other exceptional situation during the decryption</exception>
        public string DecryptString(string encryptedString, KeyStore keyStore, string privateKeyPassword)
		{
			// Only the message text and the KeyStore are checked here; privateKeyPassword is
			// passed on unchecked.
			CheckEmptyParam(encryptedString, "encryptedString");
			CheckEmptyParam(keyStore, "keyStore");
			try
			{				
				// The encrypted text itself is opened through OpenKeySource, then decoded like any
				// other input stream.
				using (Stream stringStream = PgpConversionHelper.OpenKeySource(encryptedString, "encryptedString"))
				{
					using (Stream encStream = PgpConversionHelper.GetDecodedStream(stringStream))
					{
						// Output is collected in memory before it is decoded to a string. The 1
						// MiB value is only the initial capacity, and the MemoryStream grows past
						// it as needed.
						using (MemoryStream decodedByteStream = new MemoryStream(1024 * 1024))
						{
							// If the encrypted message is a signed ascii-armored message
							if (encStream is ArmoredInputStream) {
								ArmoredInputStream armored = ((ArmoredInputStream)encStream);
								if (armored.IsClearText())
								{
									ClearTextReader helper = new ClearTextReader();
									helper.ExtractClearTextSignedMessage(armored, decodedByteStream);
									// Clear-text signed input skips packet parsing entirely, and
									// the extracted bytes are returned as text.
									return PgpConversionHelper.DecodeUtf8Bytes(decodedByteStream.ToArray());
								}
							}
							PgpObjectFactory objFactory = new PgpObjectFactory(encStream);
							// The first read here has no IOException handler, so non-PGP input can
							// surface as an IOException instead of NonPGPDataException.
							Object obj = objFactory.NextPgpObject();
							// the first object might be a PGP marker packet.
							if (obj is PgpMarker) {
								obj = objFactory.NextPgpObject();
							}

							DecryptionContext context = new DecryptionContext();
							if (obj is PgpEncryptedDataList)
							{
								PgpEncryptedDataList encList = (PgpEncryptedDataList)obj;						
								DecryptWithKeyStore(encList, false, context, keyStore, null, privateKeyPassword, null, decodedByteStream);
							}
							else if (obj is PgpCompressedData)
							{
								PgpCompressedData p = (PgpCompressedData)obj;						
								// This is the only compressed-data branch in the stream variants
								// that forwards the KeyStore to ReadCompressedData.
								ReadCompressedData(p, false, context, keyStore, null, decodedByteStream);
							}
							else if (obj is PgpOnePassSignatureList)
							{
								PgpOnePassSignatureList p = (PgpOnePassSignatureList)obj;
								VerifyOnePassSignedData(p, objFactory, null, null, decodedByteStream, context);
							}
							else if (obj is PgpSignatureList)
							{
								PgpSignatureList p = (PgpSignatureList)obj;
								VerifySignedData(p, objFactory, null, null, decodedByteStream, context);
							}
							else if (obj is PgpLiteralData)
							{
								PgpLiteralData p = (PgpLiteralData)obj;
								WriteLiteralData(p, decodedByteStream);
							}
							else if (obj == null) {
								throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("It seems that you are trying to decrypt some non-PGP data!");
							} else {
								throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Unexpected first packet found in the PGP data! " + obj);
							}
							// The helper's text message is dropped. The method returns the
							// collected output bytes decoded by DecodeUtf8Bytes.
							return PgpConversionHelper.DecodeUtf8Bytes(decodedByteStream.ToArray());					
						}
					}
				}
			}
			catch (PgpException e) 
			{
				// Only PgpException is converted here; other exceptions propagate unchanged.
				throw PgpConversionHelper.ToPgpException(e);
			}					
		}
	}
}
