using System;
using System.IO;
using CalvoRia.Pgp.Exceptions;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;

namespace CalvoRia.Pgp {
	public partial class PGPLib {
		#region Sign String

		/// <summary>
		/// Signs a message using ASCII Armored RSA Private Key. Returns ASCII Armored PGP Signature
		/// </summary>
		/// <param name="stringToSign">String to sign</param>
		/// <param name="privateKeyStream">A stream with ASCII Armored RSA Private Key</param>
		/// <param name="privateKeyPassword">Private Key password</param>
		/// <returns>ASCII Armored PGP Signature</returns>
		public string SignString(string stringToSign, Stream privateKeyStream, string privateKeyPassword) {

			// Looks up the secret key and unlocks it with the password. The same password is used
			// again below to extract the private key.
			PgpSecretKey pgpSecKey = GetSecretKey(privateKeyStream, privateKeyPassword);

			// The hash algorithm comes from the instance setting, and the public-key algorithm
			// comes from the key itself. Both are fixed here, before InitSign.
			PgpSignatureGenerator sGen = new PgpSignatureGenerator(pgpSecKey.PublicKey.Algorithm, GetPgpHashAlgorithmForName(hashAlgorithm.ToString()));

			PgpPrivateKey pgpPrivateKey = PgpHelper.ExtractPrivateKey(pgpSecKey, privateKeyPassword);
			// BinaryDocument means the signature is computed over the raw UTF-8 bytes exactly as
			// written. No line-ending canonicalisation is applied, even though the literal packet
			// below is marked Text.
			sGen.InitSign(PgpSignature.BinaryDocument, pgpPrivateKey);

			var userIds = pgpSecKey.PublicKey.GetUserIds();

			// Each pass replaces the hashed subpackets set by the previous one. When the key has
			// several user IDs, only the last one is carried in the signature.
			foreach (String userId in userIds) {
				PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
				spGen.SetSignerUserId(false, userId);
				sGen.SetHashedSubpackets(spGen.Generate());
			}

			// The compression comes from the key's own preferences. If the key prefers
			// Uncompressed, the compressor is bypassed below and the packets go straight to the
			// armor.
			var compressionTag = GetPgpCompressionAlgorithmTagFromKey(pgpSecKey.PublicKey);

			PgpCompressedDataGenerator comData = new PgpCompressedDataGenerator(compressionTag);
			MemoryStream bOut = new MemoryStream();
			using (var aOut = new ArmoredOutputStream(bOut)) {
				ApplyHeader(aOut);
				BcpgOutputStream bcpgOut;
				if (compressionTag.Equals(CompressionAlgorithmTag.Uncompressed)) {
					bcpgOut = new BcpgOutputStream(aOut);
				} else {
					bcpgOut = new BcpgOutputStream(comData.Open(aOut));
				}
				// The one-pass header must come before the literal data. This lets a verifier hash
				// the content while it streams. The final signature packet at the end pairs with
				// it.
				sGen.GenerateOnePassVersion(false).Encode(bcpgOut);

				PgpLiteralDataGenerator lGen = new PgpLiteralDataGenerator();
				// Encoding is done once, so the length declared in the literal header matches the
				// bytes written. For example, "é" is 1 char but 2 bytes, so data.Length is 2.
				byte[] data = System.Text.Encoding.UTF8.GetBytes(stringToSign);
				using (Stream lOut = lGen.Open(bcpgOut,
										PgpLiteralData.Text,
										PgpLiteralData.Console,
										data.Length,
										DateTime.Now)) {

					using (Stream fIn = new MemoryStream(data)) {
						// A 1 MiB buffer means any message under 1 MiB is handled in a single
						// read.
						byte[] buf = new byte[1 << 20];
						int len;

						while ((len = fIn.Read(buf, 0, buf.Length)) > 0) {
							lOut.Write(buf, 0, len);
							// The same bytes go both to the literal packet and to the signature
							// hash. If the two diverge, the signature will not verify.
							sGen.Update(buf, 0, len);
						}
					}
				}
				// The signature is generated only after the literal stream has been disposed, so
				// the whole payload has been hashed. It is written to bcpgOut after the literal
				// packet.
				sGen.Generate().Encode(bcpgOut);
				lGen.Close();
				// The compressor must be closed before the armored stream is disposed. Otherwise
				// the compressed packet would be left unterminated inside the armor.
				comData.Close();
			}
			// This runs after the using block has ended, so the armor footer and checksum are
			// already in bOut.
			return PgpHelper.MemoryStreamToUtf8(bOut);
		}

		/// <summary>
		/// Signs a message using ASCII Armored RSA Private Key. Returns ASCII Armored PGP Signature
		/// </summary>
		/// <param name="stringToSign">String to sign</param>
		/// <param name="privateKeyStream">A stream with ASCII Armored RSA Private Key</param>
		/// <param name="privateKeyPassword">Private Key password</param>
		/// <returns>ASCII Armored PGP Signature</returns>
		public string SignStringV3(string stringToSign, Stream privateKeyStream, string privateKeyPassword) {

			// In this variant, the signature packet is written before the literal data and no
			// one-pass header is emitted. The payload is therefore fully buffered in ms before
			// anything is encoded.
			MemoryStream bOut = new MemoryStream();
			Stream fIn = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(stringToSign));

			using (ArmoredOutputStream aOut = new ArmoredOutputStream(bOut)) {
				ApplyHeader(aOut);
				PgpSecretKey pgpSecKey = GetSecretKey(privateKeyStream, privateKeyPassword);
				PgpPrivateKey key = PgpHelper.ExtractPrivateKey(pgpSecKey, privateKeyPassword);

				PgpSignatureGenerator sGen = new PgpSignatureGenerator(pgpSecKey.PublicKey.Algorithm, GetPgpHashAlgorithmForName(hashAlgorithm.ToString()));
				sGen.InitSign(PgpSignature.BinaryDocument, key);

				var userIds = pgpSecKey.PublicKey.GetUserIds();

				foreach (String userId in userIds) {
					PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
					spGen.SetSignerUserId(false, userId);
					sGen.SetHashedSubpackets(spGen.Generate());
				}

				var compressionTag = GetPgpCompressionAlgorithmTagFromKey(pgpSecKey.PublicKey);

				PgpCompressedDataGenerator comData = new PgpCompressedDataGenerator(compressionTag);
				// This path always wraps the output in the compressor, even when the key's
				// preference is Uncompressed.
				BcpgOutputStream bcpgOut = new BcpgOutputStream(comData.Open(aOut));

				{
					MemoryStream ms = new MemoryStream();
					byte[] buf = new byte[1 << 20];
					int len;

					while ((len = fIn.Read(buf, 0, buf.Length)) > 0) {
						ms.Write(buf, 0, len);
						sGen.Update(buf, 0, len);
					}
					// The signature is finished over the whole input before the literal packet is
					// opened. Moving this below the literal write would reverse the packet order.
					sGen.Generate().Encode(bcpgOut);
					PgpLiteralDataGenerator lGen = new PgpLiteralDataGenerator();
					// ms.Position equals the number of bytes copied, so it serves as the literal
					// length.
					Stream lOut = lGen.Open(bcpgOut,
											PgpLiteralData.Text,
											PgpLiteralData.Console,
											ms.Position,
											DateTime.UtcNow);
					PgpHelper.WriteMemoryStream(lOut, ms);
					lGen.Close();
					// Close order runs from the inside out, literal first and then compressor,
					// both before the armor using block ends.
					comData.Close();
				}
			}

			fIn.Dispose();
			return PgpHelper.MemoryStreamToUtf8(bOut);
		}

		public string SignStringV3(string stringToSign, string privateKey, string privateKeyPassword) {
			// ASCII-armored key text is pure ASCII. Latin-1 therefore maps each character to
			// exactly one byte, which preserves the armor.
			using (Stream keyStream = new MemoryStream(PgpHelper.StringToLatin1Bytes(privateKey))) {
				return SignStringV3(stringToSign, keyStream, privateKeyPassword);
			}
		}

		public string SignString(string message, string privateKey, string privateKeyPassword) {
			using (Stream keyStream = new MemoryStream(PgpHelper.StringToLatin1Bytes(privateKey))) {
				return SignString(message, keyStream, privateKeyPassword);
			}
		}
		#endregion

		public string SignString(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword) {
			// The key stream returned from the key store is not disposed in this overload.
			Stream privateKeyStream = GetPublicOrPrivateKeyStreamFromKeyStore(keyStore, privateKeyUserId);
			return SignString(stringToSign, privateKeyStream, privateKeyPassword);
		}

		public string SignString(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword) {
			Stream privateKeyStream = GetPublicOrPrivateKeyStreamFromKeyStore(keyStore, privateKeyId);
			return SignString(stringToSign, privateKeyStream, privateKeyPassword);
		}

		public string SignStringV3(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword) {
			Stream privateKeyStream = GetPublicOrPrivateKeyStreamFromKeyStore(keyStore, privateKeyId);
			return SignStringV3(stringToSign, privateKeyStream, privateKeyPassword);
		}

		public string SignStringV3(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword) {
			Stream privateKeyStream = GetPublicOrPrivateKeyStreamFromKeyStore(keyStore, privateKeyUserId);
			return SignStringV3(stringToSign, privateKeyStream, privateKeyPassword);
		}

		#region Detached Sign Stream
		/// <summary>Creates a detached signature of of an input stream using the current private key.</summary>
		/// <param name="fileStream">Stream containing the data to be signed.</param>
		/// <param name="keyStore">The keystore to retrieve the private key.</param>
		/// <param name="userId">the user ID identifying the private key</param>
		/// <param name="privateKeyPassword">the user password protecting the private key</param>
		/// <param name="outStream">Stream for output.</param>
		/// <param name="asciiArmor">should the stream be ASCII Armored (base 64 encoding)</param>
		public void DetachedSignStream(Stream fileStream, KeyStore keyStore, string userId, string privateKeyPassword, Stream outStream, bool asciiArmor) {
			Stream privateKeyStream = GetPublicOrPrivateKeyStreamFromKeyStore(keyStore, userId);
			DetachedSignStream(fileStream, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
		}

		/// <summary>Creates a detached signature of of an input stream using the current private key.</summary>
		/// <param name="fileStream">Stream containing the data to be signed.</param>
		/// <param name="keyStore">The keystore to retrieve the private key.</param>
		/// <param name="keyId">the ID identifying the private key</param>
		/// <param name="privateKeyPassword">the user password protecting the private key</param>
		/// <param name="outStream">Stream for output.</param>
		/// <param name="asciiArmor">should the stream be ASCII Armored (base 64 encoding)</param>
		public void DetachedSignStream(Stream fileStream, KeyStore keyStore, long keyId, string privateKeyPassword, Stream outStream, bool asciiArmor) {
			Stream privateKeyStream = GetPublicOrPrivateKeyStreamFromKeyStore(keyStore, keyId);
			DetachedSignStream(fileStream, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
		}

		/// <summary>Creates a detached signature of of an input stream using the current private key.</summary>
		/// <param name="dataStream">Stream containing the data to be signed.</param>
		/// <param name="privateKeyStream">Stream containing the private key.</param>
		/// <param name="privateKeyPassword">Password to unlock the private key.</param>
		/// <param name="outStream">Stream for output.</param>
		/// <param name="asciiArmor">if <c>true</c> Ascii armored (default) otherwise binary</param>
		public void DetachedSignStream(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, Stream outStream, bool asciiArmor) {
			// When armoring, realOutStream keeps the caller's stream. Only the armor wrapper is
			// closed at the end, and the caller's stream is left for the caller to handle.
			Stream realOutStream = null;

			if (asciiArmor) {
				realOutStream = outStream;
				outStream = new ArmoredOutputStream(realOutStream);
				ApplyHeader(outStream);
			}

			PgpSecretKey pgpSecKey = GetSecretKey(privateKeyStream, privateKeyPassword);
			PgpPrivateKey pgpPrivateKey = PgpHelper.ExtractPrivateKey(pgpSecKey, privateKeyPassword);

			// Detached signatures use the V3 generator. No hashed subpackets, such as the signer
			// user ID, are attached.
			PgpV3SignatureGenerator sigGen = new PgpV3SignatureGenerator(pgpSecKey.PublicKey.Algorithm, GetPgpHashAlgorithmForName(hashAlgorithm.ToString()));
			sigGen.InitSign(PgpSignature.BinaryDocument, pgpPrivateKey);

			byte[] buffer = new byte[1 << 20];
			int bytesRead;

			while ((bytesRead = dataStream.Read(buffer, 0, buffer.Length)) > 0) {
				sigGen.Update(buffer, 0, bytesRead);
			}

			// The signature is written only after dataStream has reached end of stream. The whole
			// input is hashed, and nothing from it is copied to the output.
			sigGen.Generate().Encode(outStream);

			outStream.Flush();

			if (asciiArmor) {
				// Closing the armor wrapper writes the footer and checksum. In binary mode,
				// outStream is only flushed and is left open.
				PgpHelper.CloseQuietly(outStream);
			}
		}
		#endregion

		#region Detached Sign String
		/// <summary>
		/// Creates a detached signature of a string using the current private key. Output is Ascii Armored.
		/// </summary>
		/// <param name="stringToSign">The message to be signed.</param>
		/// <param name="privateKeyStream">Stream containing the private key.</param>
		/// <param name="privateKeyPassword">Password to unlock the private key.</param>
		/// <returns>ASCII Armored detached signature</returns>
		public string DetachedSignString(string stringToSign, Stream privateKeyStream, string privateKeyPassword) {
			Stream fIn = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(stringToSign));
			MemoryStream bOut = new MemoryStream();

			// The signature is always armored here, so the result can be decoded as UTF-8 text.
			DetachedSignStream(fIn, privateKeyStream, privateKeyPassword, bOut, true);

			fIn.Dispose();
			// bOut is read after DetachedSignStream has closed the armor wrapper, so the footer is
			// included.
			return PgpHelper.MemoryStreamToUtf8(bOut);
		}

		public string DetachedSignString(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword) {
			Stream fIn = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(stringToSign));
			MemoryStream bOut = new MemoryStream();

			using (Stream privateKeyStream = GetPublicOrPrivateKeyStreamFromKeyStore(keyStore, privateKeyUserId)) {
				DetachedSignStream(fIn, privateKeyStream, privateKeyPassword, bOut, true);
			}

			fIn.Dispose();
			return PgpHelper.MemoryStreamToUtf8(bOut);
		}

		public string DetachedSignString(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword) {
			Stream fIn = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(stringToSign));
			MemoryStream bOut = new MemoryStream();

			using (Stream privateKeyStream = GetPublicOrPrivateKeyStreamFromKeyStore(keyStore, privateKeyId)) {
				DetachedSignStream(fIn, privateKeyStream, privateKeyPassword, bOut, true);
			}

			fIn.Dispose();
			return PgpHelper.MemoryStreamToUtf8(bOut);
		}
		#endregion

		#region Detached Verify
		/// <summary>
		/// Verifies a detached signature of the data ASCII Armored or Binary
		/// </summary>
		/// <param name="messageText">The data</param>
		/// <param name="detachedSignature">The detached signature of the data</param>
		/// <param name="publicKeyStream">Public key containing the needed verification key</param>
		/// <returns>true if data is unchanged and the signature is valid and corresponds to the specified key</returns>
		public bool DetachedVerifyString(string messageText, string detachedSignature, Stream publicKeyStream) {
			Stream fIn = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(messageText));
			// The signature is converted to bytes with Latin-1 while the message uses UTF-8. The
			// message bytes must match what was signed, and SignString signs the UTF-8 form.
			Stream sigIn = new MemoryStream(PgpHelper.StringToLatin1Bytes(detachedSignature));

			return DetachedVerifyStream(fIn, sigIn, publicKeyStream);
		}

		public bool DetachedVerifyString(string messageText, string detachedSignature, KeyStore keyStore) {
			Stream fIn = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(messageText));
			Stream sigIn = new MemoryStream(PgpHelper.StringToLatin1Bytes(detachedSignature));

			return DetachedVerifyStream(fIn, sigIn, keyStore);
		}

		/// <summary>
		/// Verifies a detached signature of the data
		/// </summary>
		/// <param name="dataFileStream">Stream with the data</param>
		/// <param name="detachedSignatureStream">Stream with the detached signature of the data</param>
		/// <param name="publicKeyStream">Public key containing the needed verification key</param>
		/// <returns>true if input file is unchanged and the signature is valid and corresponds to the specified key</returns>
		public bool DetachedVerifyStream(Stream dataFileStream, Stream detachedSignatureStream, Stream publicKeyStream) {
			// GetDecoderStream accepts either an armored or a binary signature, so both forms work
			// here.
			Stream decoderStream = PgpUtilities.GetDecoderStream(detachedSignatureStream);
			PgpObjectFactory pgpFact = new PgpObjectFactory(decoderStream);
			object obj = null;
			try {
				obj = pgpFact.NextPgpObject();
			} catch (IOException e) {
				// Unreadable input is reported as NonPGPDataException rather than as an
				// IOException.
				throw new NonPGPDataException("Non-pgp data or corrupt PGP error.", e);
			}

			if (obj is PgpSignatureList) {
				PgpSignatureList p3 = (PgpSignatureList)obj;
				PgpSignature sig = null;
				PgpPublicKey key = null;
				// The first signature whose key ID is present in the key source is used, and any
				// later signatures are ignored. If no key matches, the method returns false
				// without reading the data.
				for (int x = 0; x < p3.Count; x++) {
					sig = p3[x];
					// The same publicKeyStream is passed on every iteration, once per signature.
					key = GetPublicKey(publicKeyStream, sig.KeyId);

					if (key != null) {
						break;
					}
				}

				if (key == null) {
					return false;
				}

				// InitVerify must run before any Update call. The data is then hashed raw,
				// matching the BinaryDocument type used when signing.
				sig.InitVerify(key);

				byte[] buffer = new byte[1 << 20];
				int bytesRead = 0;
				while ((bytesRead = dataFileStream.Read(buffer, 0, buffer.Length)) > 0) {
					sig.Update(buffer, 0, bytesRead);
				}
				return sig.Verify() ? true : false;
			}

			// Anything other than a signature list, including a null at end of stream, throws an
			// exception instead of returning false.
			throw new PGPException("Unexpected file type: " + obj);
		}

		public bool DetachedVerifyStream(Stream dataFileStream, Stream detachedSignatureStream, KeyStore keyStore) {
			Stream decoderStream = PgpUtilities.GetDecoderStream(detachedSignatureStream);
			PgpObjectFactory pgpFact = new PgpObjectFactory(decoderStream);
			object obj = null;
			try {
				obj = pgpFact.NextPgpObject();
			} catch (IOException e) {
				throw new NonPGPDataException("Non-pgp data or corrupt PGP error.", e);
			}

			if (obj is PgpSignatureList) {
				PgpSignatureList p3 = (PgpSignatureList)obj;
				PgpSignature sig = null;
				PgpPublicKey key = null;
				for (int x = 0; x < p3.Count; x++) {
					sig = p3[x];
					key = GetPublicKey(keyStore, sig.KeyId);

					if (key != null) {
						break;
					}
				}

				if (key == null) {
					return false;
				}

				sig.InitVerify(key);

				byte[] buffer = new byte[1 << 20];
				int bytesRead = 0;
				while ((bytesRead = dataFileStream.Read(buffer, 0, buffer.Length)) > 0) {
					sig.Update(buffer, 0, bytesRead);
				}
				return sig.Verify() ? true : false;
			}

			throw new PGPException("Unexpected file type: " + obj);
		}

		#endregion

		#region Verify String
		/// <summary>
		/// Verifies an Ascii Armored message signed by a sender and returns his public key ID and the plain signed message text
		/// </summary>
		/// <param name="signedString">Ascii Armored signed message</param>
		/// <param name="publicKey">public key of the signer</param>
		/// <param name="plainText">The plain text of the verified message</param>
		/// <returns>True if signature is verified. False if no signature was found or signature is a mismatch</returns>
		public bool VerifyString(string signedString, string publicKey, out string plainText) {
			Stream fIn = new MemoryStream(PgpHelper.StringToLatin1Bytes(signedString));
			// The 1 MiB value is only an initial capacity. The stream grows if the plain text is
			// larger.
			MemoryStream bOut = new MemoryStream(1 << 20);
			Stream pubIn = new MemoryStream(PgpHelper.StringToLatin1Bytes(publicKey));

			bool result = VerifyStream(fIn, pubIn, bOut);
			plainText = PgpHelper.MemoryStreamToString(bOut);
			fIn.Dispose();
			bOut.Dispose();
			pubIn.Dispose();

			return result;
		}

		public bool VerifyString(string signedString, KeyStore keyStore, out string plainText) {
			// The key-store overload reads the signed text as UTF-8, whereas the key-stream
			// overloads use Latin-1. For armored input the two produce identical bytes.
			Stream fIn = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(signedString));

			MemoryStream bOut = new MemoryStream(1 << 20);

			bool result = VerifyStream(fIn, keyStore, bOut);

			byte[] outArray = bOut.ToArray();
			plainText = System.Text.Encoding.UTF8.GetString(outArray, 0, outArray.Length);

			return result;
		}

		/// <summary>
		/// Verifies an Ascii Armored message signed by a sender and returns his public key ID and the plain signed message text
		/// </summary>
		/// <param name="signedString">Ascii Armored signed message</param>
		/// <param name="publicKeyStream">public key of the signer</param>
		/// <returns>Verification success and the plain signed message text</returns>
		public Tuple<bool, string> VerifyString(string signedString, Stream publicKeyStream) {
			Stream fIn = new MemoryStream(PgpHelper.StringToLatin1Bytes(signedString));

			MemoryStream bOut = new MemoryStream(1 << 20);
			bool verified = VerifyStream(fIn, publicKeyStream, bOut);

			string plainText = PgpHelper.BytesToString(bOut.ToArray());

			var returnTuple = Tuple.Create(verified, plainText);

			fIn.Dispose();
			bOut.Dispose();

			return returnTuple;
		}

		/// <summary>
		/// Verifies a signed stream signed by a sender.
		/// </summary>
		/// <param name="dataFileStream">ASCII Armored signed stream</param>
		/// <param name="publicKeyStream">public key of the signer</param>
		/// <returns>True if signature is verified. False if no signature was found or signature is a mismatch</returns>
		public bool VerifyStream(Stream dataFileStream, Stream publicKeyStream) {
			// The recovered plain text goes to a throwaway stream, so only the verification result
			// is kept.
			return VerifyStream(dataFileStream, publicKeyStream, new MemoryStream());
		}

		/// <summary>
		/// Verifies a signed stream signed by a sender and returns the signed plain message
		/// </summary>
		/// <param name="dataFileStream">ASCII Armored signed stream</param>
		/// <param name="publicKeyStream">public key of the signer</param>
		/// <param name="outputFileStream">the plain signed message (output)</param>
		/// <returns>True if signature is verified. False if no signature was found or signature is a mismatch</returns>
		public bool VerifyStream(Stream dataFileStream, Stream publicKeyStream, Stream outputFileStream) {
			dataFileStream = PgpUtilities.GetDecoderStream(dataFileStream);

			// A cleartext-signed armor block is not made of OpenPGP packets. It is handed to
			// ClearSigner before the object factory would fail on it.
			if (dataFileStream is ArmoredInputStream) {
				ArmoredInputStream armoredInputStream = (ArmoredInputStream)dataFileStream;

				if (armoredInputStream.IsClearText()) {
					var clearSigner = new ClearSigner();
					try {
						return clearSigner.VerifyClearSignature(armoredInputStream, (KeyStore)null, publicKeyStream, outputFileStream);
					} catch (SignatureException) {
						return false;
					}
				}
			}
			PgpObjectFactory pgpObjFactory = new PgpObjectFactory(dataFileStream);
			object obj = null;
			try {
				obj = pgpObjFactory.NextPgpObject();
			} catch (IOException e) {
				throw new NonPGPDataException("Non-pgp data or corrupt PGP error.", e);
			}

			// A marker packet carries no content and is skipped once. A second marker would fall
			// through to the unexpected-type branch.
			if (obj is PgpMarker) {
				obj = pgpObjFactory.NextPgpObject(); //go on to the next object
			}

			bool signatureVerified = false;

			if (obj is PgpCompressedData) {
				try {
					// With compressed data, the callee decides signatureVerified through the out
					// parameter. Unsigned compressed content leaves it false.
					VerifyPGPCompressedData((PgpCompressedData)obj, true, out signatureVerified, (KeyStore)null, publicKeyStream, outputFileStream);
				} catch (SignatureException) {
					return false;
				}
			} else if (obj is PgpOnePassSignatureList) {    //signed message
				PgpOnePassSignatureList p1 = (PgpOnePassSignatureList)obj;
				try {
					// This is set to true before the call, so it holds only if
					// VerifyPGPSignatureList returns without throwing SignatureException.
					signatureVerified = true;
					VerifyPGPSignatureList(p1, pgpObjFactory, (KeyStore)null, publicKeyStream, outputFileStream);
				} catch (SignatureException) {
					return false;
				}
			} else if (obj is PgpSignatureList) { //detached signature
				PgpSignatureList p3 = (PgpSignatureList)obj;
				try {
					signatureVerified = true;
					VerifyPGPSignatureList(p3, pgpObjFactory, (KeyStore)null, publicKeyStream, outputFileStream);
				} catch (SignatureException) {
					return false;
				}
			} else if (obj is PgpLiteralData) {          //not signed data but literal
				PgpLiteralData ld = (PgpLiteralData)obj;
				// Literal data with no signature is still written to the output, but the method
				// returns false.
				VerifyPGPLiteralData(ld, outputFileStream);
			} else if (obj is PgpEncryptedDataList) {
				// Encrypted input is rejected with an exception. The caller must decrypt it first.
				throw new FileIsEncryptedException("File is PGP encrypted. Decrypt it first."); //handle encrypted data
			} else {
				throw new NonPGPDataException("Unexpected file type: " + obj);
			}

			return signatureVerified ? true : false;
		}

		/// <summary>
		/// Verifies a signed stream signed by a sender and returns the signed plain message
		/// </summary>
		/// <param name="dataFileStream">ASCII Armored signed stream</param>
		/// <param name="keyStore">keyStore</param>
		/// <param name="outputFileStream">the plain signed message (output)</param>
		/// <returns>True if signature is verified. False if no signature was found or signature is a mismatch</returns>
		public bool VerifyStream(Stream dataFileStream, KeyStore keyStore, Stream outputFileStream) {
			dataFileStream = PgpUtilities.GetDecoderStream(dataFileStream);

			if (dataFileStream is ArmoredInputStream) {
				ArmoredInputStream armoredInputStream = (ArmoredInputStream)dataFileStream;

				if (armoredInputStream.IsClearText()) {
					var clearSigner = new ClearSigner();
					try {
						return clearSigner.VerifyClearSignature(armoredInputStream, keyStore, (Stream)null, outputFileStream);
					} catch (SignatureException) {
						return false;
					}
				}
			}
			PgpObjectFactory pgpObjFactory = new PgpObjectFactory(dataFileStream);
			object obj = null;
			try {
				obj = pgpObjFactory.NextPgpObject();
			} catch (IOException e) {
				throw new NonPGPDataException("Non-pgp data or corrupt PGP error.", e);
			}

			if (obj is PgpMarker) {
				obj = pgpObjFactory.NextPgpObject(); //go on to the next object
			}

			var signatureVerified = false;
			if (obj is PgpCompressedData) {
				try {
					VerifyPGPCompressedData((PgpCompressedData)obj, true, out signatureVerified, keyStore, (Stream)null, outputFileStream);
				} catch (SignatureException) {
					return false;
				}
			} else if (obj is PgpOnePassSignatureList) {    //signed message
				PgpOnePassSignatureList p1 = (PgpOnePassSignatureList)obj;
				try {
					signatureVerified = true;
					VerifyPGPSignatureList(p1, pgpObjFactory, keyStore, (Stream)null, outputFileStream);
				} catch (SignatureException) {
					return false;
				}
			} else if (obj is PgpSignatureList) { //detached signature
				PgpSignatureList p3 = (PgpSignatureList)obj;
				try {
					signatureVerified = true;
					VerifyPGPSignatureList(p3, pgpObjFactory, keyStore, (Stream)null, outputFileStream);
				} catch (SignatureException) {
					return false;
				}
			} else if (obj is PgpLiteralData) {          //not signed data but literal
				PgpLiteralData ld = (PgpLiteralData)obj;
				VerifyPGPLiteralData(ld, outputFileStream);
			} else if (obj is PgpEncryptedDataList) {
				throw new FileIsEncryptedException("File is PGP encrypted. Decrypt it first."); //handle encrypted data
			} else {
				throw new PGPException("Unexpected file type: " + obj);
			}
			return signatureVerified;
		}
		#endregion

		/// <summary>
		/// Encrypts a text for the given public keys
		/// </summary>
		/// <param name="plainText">plain text to be encrypted</param>
		/// <param name="publicKeys">array of public key to use for encryption</param>
		/// <returns>ASCII armored PGP message</returns>
		private string EncryptStringForKeys(string plainText, PgpPublicKeyRing[] publicKeys) {
			Stream cOut;
			MemoryStream outputStream = new MemoryStream();
			try {
				using (ArmoredOutputStream armoredOutputStream = new ArmoredOutputStream(outputStream)) {
					this.ApplyHeader(armoredOutputStream);

					CompressionAlgorithmTag compressionTag = DetectCompressionAlgorithm(Compression.ToString());
					SymmetricKeyAlgorithmTag cypherTag = GetSymmetricKeyAlgoritmTag(Cypher.ToString());
					bool withIntegrityProtection = true;

					// With exactly one recipient, that key's preferred compression and cipher
					// override the instance settings. With several recipients, the configured
					// Compression and Cypher are used as given.
					if (publicKeys.Length == 1) {
						compressionTag = GetPreferredCompressionAlgorithm(publicKeys[0]);
						cypherTag = GetPreferredSymmetricKeyAlgoritm(publicKeys[0]);
					}

					// Integrity protection is always enabled, so the output carries a
					// modification-detection packet.
					PgpEncryptedDataGenerator encryptedDataGenerator = new PgpEncryptedDataGenerator(cypherTag, withIntegrityProtection, new Org.BouncyCastle.Security.SecureRandom());

					// A session-key packet is added for each ring, which lets any one recipient
					// decrypt. GetPublicKey selects the key from each ring.
					foreach (PgpPublicKeyRing pkr in publicKeys) {
						PgpPublicKey publicKey = this.GetPublicKey(pkr);
						encryptedDataGenerator.AddMethod(publicKey);
					}

					// Passing a 1 MiB buffer makes the generator use partial-length packets. The
					// total size therefore does not need to be known in advance.
					cOut = encryptedDataGenerator.Open(armoredOutputStream, new byte[1 << 20]);

					using (Stream bcInStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(plainText.ToCharArray()))) {
						PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(compressionTag);
						PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator();

						if (compressionTag.Equals(CompressionAlgorithmTag.Uncompressed)) {
							// If the tag is Uncompressed, the literal packet goes directly into
							// the encrypted stream and the compressor is never opened.
							using (Stream plainOut = literalDataGenerator.Open(cOut, PgpLiteralData.Text, PgpLiteralData.Console, DateTime.UtcNow, new byte[1 << 20])) {
								PgpHelper.CopyStream(bcInStream, plainOut);
							}
						} else {
							using (Stream compressedOut = literalDataGenerator.Open(compressedDataGenerator.Open(cOut), PgpLiteralData.Text, PgpLiteralData.Console, DateTime.UtcNow, new byte[1 << 20])) {
								PgpHelper.CopyStream(bcInStream, compressedOut);
							}
						}
						// This closes the compressed packet after the literal stream has closed.
						// If it was never opened, the call does nothing in practice.
						compressedDataGenerator.Close();
					}

					// The encrypted stream must be disposed before the armor using block ends.
					// This writes the integrity packet ahead of the armor footer.
					cOut.Dispose();
				}
				// This reads the buffer after the armor has been closed. The finally block then
				// releases the MemoryStream.
				return PgpHelper.MemoryStreamToUtf8(outputStream);
			} catch (PgpException pe) {
				// BouncyCastle's PgpException is converted into this library's exception type. All
				// other exceptions pass through unchanged.
				throw PgpHelper.ToPgpException(pe);
			} finally {
				PgpHelper.CloseQuietly(outputStream);
			}
		}
	}
}
