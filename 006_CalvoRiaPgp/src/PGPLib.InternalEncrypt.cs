using System;
using System.Text;
using System.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto.IO;
using Org.BouncyCastle.Security;
using IO = System.IO;

using CalvoRia.BC;

namespace CalvoRia.Pgp
{
	/**
     * The library uses both, .NET Managed code (C#) and  
     * OpenPGP library by Bouncy Castle ( www.bouncycastle.org) for the lower
     * level operations such as parsing and generating PGP blocks.
     */
	public partial class PGPLib
	{
		/**
         * Encrypts a string and produces data in a form
         * suitable for outputing to console or to a text file.
         * String is suitable for transfer through channels, which
         * support only character data transfer.
         *
         * @param stringToEncrypt
         *           String to encrypt - the actual string
         *
         * @param publicKeys
         *           Public key(s) of the recipient(s)
         *
         * @return
         *           Base64 encoded encrypted string block
         *           (containing also ascii header and footer lines
         *           and control characters)
         ***/
		private string InternalEncryptString(string stringToEncrypt, PgpPublicKey[] publicKeys)
		{
			MemoryStream output = new MemoryStream();
			try
			{
				using (ArmoredOutputStream armor = new ArmoredOutputStream(output))
				{
					this.SetAsciiVersionHeader(armor);

					bool wIC = false;

					// Convert compression algorithm into tag constant
					CompressionAlgorithmTag cat = BaseLib.ParseCompressionAlgorithm(this.Compression.ToString());
					// Convert cypher algorithm into tag constant
					SymmetricKeyAlgorithmTag cyat = BaseLib.ParseSymmetricAlgorithm(this.Cypher.ToString());

					// With a single recipient, that key's preferred algorithms override the
					// configured Compression and Cypher settings. With several recipients, the
					// configured values are used.
					if (publicKeys.Length == 1)
					{
						cat = this.PreferredCompression(publicKeys[0]);
						cyat = this.PreferredCypher(publicKeys[0]);

						// Turn on "with integrity check" mode for ECDH or ECDSA keys
						if (publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.ECDH) || publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.ECDsa))
						{
							wIC = true;
						}
					}

					Debug("Cipher used is {0}", cyat.ToString());

					PgpEncryptedDataGenerator cpk = new PgpEncryptedDataGenerator(cyat, wIC, new SecureRandom());
					foreach (PgpPublicKey key in publicKeys)
					{
						cpk.AddMethod(key);
						Debug("Encrypting for key Id {0}", KeyPairInformation.KeyIdToHex(key.KeyId));
					}

					// Master keys are added for every message in addition to the explicit
					// recipients. Each master public ring is read again on every call.
					foreach (KeyPairInformation info in this.masterKeysList)
					{
						PgpPublicKey key = this.ReadPublicKeyForEncryption(info.PublicRing);
						cpk.AddMethod(key);
						Debug("Encrypting for master key Id {0}", KeyPairInformation.KeyIdToHex(key.KeyId));
					}

					// The 1 MiB buffer makes the encrypted packet use partial-length chunks, so
					// the total length does not need to be known in advance.
					using (Stream cos = cpk.Open(armor, new byte[1048576]))
					{
						// The text is encoded as UTF-8 and written as a 't' literal with the fixed
						// internal name "text.txt".
						using (Stream bytes = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(stringToEncrypt.ToCharArray())))
						{
							PgpCompressedDataGenerator cdg = new PgpCompressedDataGenerator(cat);
							PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();

							if (cat.Equals(CompressionAlgorithmTag.Uncompressed))
							{
								using (Stream theLiteral = lData.Open(cos, 't', "text.txt", DateTime.UtcNow, new byte[1048576]))
								{
									BaseLib.PipeAll(bytes, theLiteral);
								}
								Debug("No compression used.");
							}
							else
							{
								using (Stream theLiteral = lData.Open(cdg.Open(cos), 't', "text.txt", DateTime.UtcNow, new byte[1048576]))
								{
									BaseLib.PipeAll(bytes, theLiteral);
								}
								Debug("Compression used is {0}", cat.ToString());
							}

							// Closes the compressed generator after the literal stream is
							// disposed, so its trailing data is written before the encrypted
							// stream closes. In the uncompressed branch it was never opened.
							cdg.Close();
						}
					}
				}

				// The armor has already been disposed and has written its trailer, so the buffer
				// holds the complete ASCII block here.
				return BaseLib.AsciiGetString(output);
			}
			catch (PgpException ex)
			{
				// Bouncy Castle PgpException is rewrapped into the library's own exception type.
				// Other exceptions pass through unchanged.
				throw BaseLib.newPGPException(ex);
			}
			finally
			{
				BaseLib.CloseAsciiStream(output);
			}
		}

		//PGPEncryptStream for version 2.x - old format packets are used and MDC is turned off. Only IDEA is used
		//Also used by DetachedSignAndEncryptStream
		internal void InternalEncryptStreamPgp2x(Stream inputStream, string fileName, PgpPublicKey[] publicKeys, System.IO.Stream outputStream, Boolean asciiArmor)
		{
			// did they specify a file name?
			if (fileName == null || fileName.Equals(string.Empty))
			{
				Debug("No internal file name label was specified. Using {0} instead.", PGPLib.CONSOLE);
				fileName = PGPLib.CONSOLE;
			}

			// get an ascii armorer
			Stream theArmorFilter = outputStream;

			if (asciiArmor)
			{
				Debug("Output is ASCII armored");
				theArmorFilter = new ArmoredOutputStream(theArmorFilter);
				this.SetAsciiVersionHeader(theArmorFilter);
			}

			// IDEA with old-format packets and no MDC is what PGP 2.x can read. Compression is not
			// applied on this path.
			SymmetricKeyAlgorithmTag SCA = SymmetricKeyAlgorithmTag.Idea;

			bool oldFormat = true; // Use old format packets because not all PGP v2.x software understand the new ones

			Debug("Cipher used is {0}", SCA.ToString());
			PgpEncryptedDataGenerator cPK = new PgpEncryptedDataGenerator(SCA, new SecureRandom(), oldFormat);

			foreach (PgpPublicKey pubKey in publicKeys)
			{
				cPK.AddMethod(pubKey);
				Debug("Encrypting for key Id {0}", KeyPairInformation.KeyIdToHex(pubKey.KeyId));
			}

			foreach (KeyPairInformation info in this.masterKeysList)
			{
				PgpPublicKey masterPubKey = this.ReadPublicKeyForEncryption(info.PublicRing);
				cPK.AddMethod(masterPubKey);
				Debug("Encrypting for master key Id {0}", KeyPairInformation.KeyIdToHex(masterPubKey.KeyId));
			}

			// first 'literalize' the stream
			MemoryStream memStream1 = new MemoryStream();

			// read the input into memory
			BaseLib.PipeAll(inputStream, memStream1);

			// the literalizor
			PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator(oldFormat);

			// create a literalized memory buffer during the process of encryption
			MemoryStream memStream2 = new MemoryStream();

			// The literal length is taken from memStream1.Position, which is the full input length
			// after PipeAll. This assumes PipeAll reads from the start of the buffer even though
			// Position sits at the end.
			using (Stream pOut = lData.Open(memStream2, this.GetContentType(), fileName, memStream1.Position, DateTime.UtcNow)) // encrypt with time stamp
			{
				BaseLib.PipeAll(memStream1, pOut);
			}

			// encrypt
			using (Stream cpkOut = cPK.Open(theArmorFilter, memStream2.Position))
			{
				BaseLib.WriteLiteralData(cpkOut, memStream2);
			}

			if (asciiArmor)
			{
				// Closes only the armor wrapper. The caller's outputStream is left to the caller.
				BaseLib.CloseAsciiStream(theArmorFilter);
			}
		}

		/* Encrypts the data stream and writes it to the specified output stream. This is the most commonly used encryption 
         * method in this library.
         */
		internal void InternalEncryptStream(Stream dataStream, string fileName, PgpPublicKey[] publicKeys, Stream outputStream, bool asciiArmor, bool withIntegrityCheck,
			bool writePgpMarker)
		{
			// rewind the data stream
			RewindMemoryStream(dataStream);

			// for version 2.x exchange compatibility - compression is off, cypher is always IDEA, old format packets are used
			if (this.pgp2Compatible)
			{
				this.InternalEncryptStreamPgp2x(dataStream, fileName, publicKeys, outputStream, asciiArmor);
				return;
			}

			// did they specify a file name?
			if (fileName == null || fileName.Equals(string.Empty))
			{
				Debug("No internal file name label was specified. Using {0} instead.", PGPLib.CONSOLE);
				fileName = PGPLib.CONSOLE;
			}

			// get an ascii armorer
			Stream theArmorFilter = outputStream;

			if (asciiArmor)
			{
				Debug("Output is ASCII armored");
				theArmorFilter = new ArmoredOutputStream(theArmorFilter);
				this.SetAsciiVersionHeader(theArmorFilter);
			}

			// Convert compression algorithm into tag constant
			CompressionAlgorithmTag cat = BaseLib.ParseCompressionAlgorithm(this.Compression.ToString());

			// Convert cypher algorithm into tag constant
			SymmetricKeyAlgorithmTag cyat = BaseLib.ParseSymmetricAlgorithm(this.Cypher.ToString());

			if (publicKeys.Length == 1)
			{
				cat = this.PreferredCompression(publicKeys[0]);
				cyat = this.PreferredCypher(publicKeys[0]);

				// Turn on "with integrity check" mode for ECDH or ECDSA keys
				if (publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.ECDH) || publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.ECDsa))
				{
					withIntegrityCheck = true;
				}
			}

			Debug("Cipher used is {0}", cyat.ToString());

			PgpEncryptedDataGenerator cpk = new PgpEncryptedDataGenerator(cyat, withIntegrityCheck, new SecureRandom());

			foreach (PgpPublicKey key in publicKeys)
			{
				cpk.AddMethod(key);
				// Unlike the other logs, the key ID is printed in decimal rather than hex.
				Debug("Encrypting for key Id {0}", key.KeyId);
			}

			foreach (KeyPairInformation info in this.masterKeysList)
			{
				PgpPublicKey key = this.ReadPublicKeyForEncryption(info.PublicRing);
				cpk.AddMethod(key);
				Debug("Encrypting for master key Id {0}", KeyPairInformation.KeyIdToHex(key.KeyId));
			}

			// write down a "marker" packet
			if (writePgpMarker)
			{
				BcpgOutputStream pOut = new BcpgOutputStream(theArmorFilter);
				this.writeMarker(pOut);
				pOut.Flush();
			}

			using (Stream cos = cpk.Open(theArmorFilter, new byte[1048576]))
			{
				PgpCompressedDataGenerator cdg = new PgpCompressedDataGenerator(cat);
				PgpLiteralDataGenerator lData = null;
				Stream theLiteral = null;

				try
				{
					lData = new PgpLiteralDataGenerator();

					if (cat.Equals(CompressionAlgorithmTag.Uncompressed))
					{
						using (theLiteral = lData.Open(cos, this.GetContentType(), fileName, DateTime.UtcNow, new byte[1048576]))
						{
							BaseLib.PipeAll(dataStream, theLiteral);
						}
						Debug("No compression used");
					}
					else
					{
						using (theLiteral = lData.Open(cdg.Open(cos), this.GetContentType(), fileName, DateTime.UtcNow, new byte[1048576]))
						{
							BaseLib.PipeAll(dataStream, theLiteral);
						}
						Debug("Compression used is {0}", cat.ToString());
					}
				}
				finally
				{
					// lData is always assigned before any throw can happen inside the try, so this
					// mainly makes sure the literal generator is closed before the compressor.
					if (lData != null)
					{
						lData.Close();
					}
				}

				cdg.Close();
			}

			if (asciiArmor)
			{
				BaseLib.CloseAsciiStream(theArmorFilter);
			}
		}

		/**
		 * Digitally sign a stream and compress it with embeded file name
		 *
		 * @param inputStream
		 * @param embeddedFileName
		 * @param privateKeyStream
		 * @param password
		 * @param publicKeyStreams
		 * @param outputStream
		 * @param armor
		 ***/
		private void InternalSignAndEncryptStream(Stream inputStream, String embeddedFileName, Stream privateKeyStream,
			String password, String pbePassword, Stream[] publicKeyStreams, Stream outputStream, DateTime accessTime, Boolean armor, Boolean withIntegrityCheck)
		{
			// by default we don't write PGP V6 marker packet
			InternalSignAndEncryptStream(inputStream, embeddedFileName, privateKeyStream, password, pbePassword, publicKeyStreams, outputStream, accessTime, armor, withIntegrityCheck,
				false);
		}

		// Like InternalSignAndEncryptStream, but conform to the PGP v2.x format
		private void InternalSignAndEncryptStreamPgp2x(Stream inputStream, String embeddedFileName, Stream privateKeyStream,
			String password, Stream[] publicKeyStreams, Stream outputStream, DateTime accessTime, Boolean armor)
		{
			// convert inputStreams to PGPPublicKeys
			PgpPublicKey[] publicKeys = new PgpPublicKey[publicKeyStreams.Length];
			for (int i = 0; i < publicKeyStreams.Length; i++)
			{
				publicKeys[i] = this.ReadPublicKeyForEncryption(publicKeyStreams[i]);
			}

			this.InternalSignAndEncryptStreamPgp2x(inputStream, embeddedFileName, privateKeyStream, password, publicKeys, outputStream, accessTime, armor);
		}

		/* Like InternalSignAndEncryptStream, but conform to the PGP v2.x format
         * Does not support PBE
         ***/
		private void InternalSignAndEncryptStreamPgp2x(Stream inputStream, String embeddedFileName, Stream privateKeyStream, String password,
			PgpPublicKey[] publicKeys,
			Stream outputStream, DateTime accessTime, Boolean armor)
		{
			// Set up the ASCII armouring
			if (armor)
			{
				Debug("Output is ASCII armored");
				outputStream = new ArmoredOutputStream(outputStream);
				this.SetAsciiVersionHeader(outputStream);
			}

			// Duplicating the stream because we need the length of the content stream
			// which is also used for computing signature. Sadly, we have to read it whole
			MemoryStream memoryCopyStream = new MemoryStream();
			// The whole input is copied into memory. Its length becomes the literal packet length,
			// and it is replayed for the detached signature.
			BaseLib.PipeAll(inputStream, memoryCopyStream);

			// Encryption is set to IDEA with old format packets.
			PgpEncryptedDataGenerator cpk = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Idea, new SecureRandom(), true);

			foreach (PgpPublicKey key in publicKeys)
			{
				cpk.AddMethod(key);
				Debug("Ecrypting for key Id {0}", KeyPairInformation.KeyIdToHex(key.KeyId));
			}

			foreach (KeyPairInformation info in this.masterKeysList)
			{
				PgpPublicKey key = this.ReadPublicKeyForEncryption(info.PublicRing);
				cpk.AddMethod(key);
				Debug("Encrypting for master key Id {0}", KeyPairInformation.KeyIdToHex(key.KeyId));
			}

			// "literalizing" the source stream by wrapping it into literal data packet
			PgpLiteralDataGenerator literalGen = new PgpLiteralDataGenerator(true); // The "true" means old format packets

			MemoryStream literalStream = new MemoryStream();
			using (Stream lOut = literalGen.Open(literalStream, this.GetContentType(), embeddedFileName, memoryCopyStream.Position, DateTime.UtcNow))
			{
				BaseLib.WriteLiteralData(lOut, memoryCopyStream);
			}

			// Make a detached signature and save it into temporary stream
			MemoryStream signatureStream = new MemoryStream();

			// Sign the memory stream copy with the secret key
			this.DetachedSignStream(BaseLib.MakeMemoryStream(memoryCopyStream), privateKeyStream, password, signatureStream, false);

			// Retrieve the signature bytes
			byte[] signatureBytes = signatureStream.ToArray();

			// Rewrite the packet header into that of a valid regular signed file
			signatureStream = new MemoryStream();
			// Turns the detached signature packet into the form of an in-line signed file: bit 0
			// of the old-format header byte is set, which moves the length type from one byte to
			// two. A zero high byte is then written and the original one-byte length follows, so
			// the length value is unchanged. This assumes the detached signature was written with
			// an old-format header and a one-byte length.
			signatureStream.WriteByte((byte)(signatureBytes[0] | 1));
			signatureStream.WriteByte(0);
			signatureStream.WriteByte(signatureBytes[1]);
			// Copies the signature body after the two header bytes, so the body length matches the
			// length just written.
			signatureStream.Write(signatureBytes, 2, signatureBytes.Length - 2);

			// Open the encryptor to the output stream
			using (Stream cpOut = cpk.Open(outputStream, signatureStream.Position + literalStream.Position))
			{
				// Write into the output stream of encryption, first the signature and then the literal data
				BaseLib.WriteLiteralData(cpOut, signatureStream);
				BaseLib.WriteLiteralData(cpOut, literalStream);
			}

			if (armor)
			{
				BaseLib.CloseAsciiStream(outputStream);
			}
		}

		/**
		 * Digitally sign a stream and compress it with embeded file name
		 *
		 * @param inputStream
		 * @param embeddedFileName
		 * @param privateKeyStream
		 * @param password
		 * @param publicKeyStreams
		 * @param outputStream
		 * @param armor
		 ***/
		private void InternalSignAndEncryptStream(Stream inputStream, String embeddedFileName, Stream privateKeyStream,
			String password, String pbePassword, Stream[] publicKeyStreams, Stream outputStream, DateTime accessTime, Boolean armor, Boolean withIntegrityCheck, bool writePgpMarker)
		{
			// convert inputStreams to PGPPublicKeys
			PgpPublicKey[] publicKeys = new PgpPublicKey[publicKeyStreams.Length];
			for (int i = 0; i < publicKeyStreams.Length; i++)
			{
				publicKeys[i] = this.ReadPublicKeyForEncryption(publicKeyStreams[i]);
			}

			this.InternalSignAndEncryptStream(inputStream, embeddedFileName, privateKeyStream, password, pbePassword, publicKeys, outputStream, accessTime, armor, withIntegrityCheck,
				writePgpMarker);
		}

		/**
		 * Digitally sign a stream and compress it with embeded file name
		 *
		 * @param inputStream
		 * @param embeddedFileName
		 * @param privateKeyStream
		 * @param password
		 * @param publicKeys
		 * @param outputStream
		 * @param armor
		 ***/
		private void InternalSignAndEncryptStream(Stream inputStream, String embeddedFileName, Stream privateKeyStream,
			String password, String pbePassword, PgpPublicKey[] publicKeys, Stream outputStream, DateTime accessTime, Boolean armor, Boolean withIntegrityCheck, bool writePgpMarker)
		{
			// reset the input stream
			RewindMemoryStream(inputStream);

			// if we are compatible with version 2.x, then use inferior implementation and exit
			if (pgp2Compatible)
			{
				this.InternalSignAndEncryptStreamPgp2x(inputStream, embeddedFileName, privateKeyStream, password, publicKeys, outputStream, accessTime, armor);
				return;
			}

			// make sure they are just sending a filename
			embeddedFileName = Path.GetFileName(embeddedFileName);

			// get signing key - and convert it if needed
			PgpSecretKey signingKey = this.ReadSigningSecretKey(privateKeyStream, password);
			// This branch cannot be reached, because pgp2Compatible has already returned above.
			if (pgp2Compatible)
			{
				InternalSignAndEncryptStreamV3(inputStream, embeddedFileName, new IO.MemoryStream(signingKey.GetEncoded()), password, string.Empty, publicKeys, outputStream,
					DateTime.UtcNow, armor);
				return;
			}

			// signature generator
			PgpSignatureGenerator sGen = null;

			// ascii armor filter
			if (armor)
			{
				Debug("Output is ASCII armored");
				outputStream = new ArmoredOutputStream(outputStream);
				this.SetAsciiVersionHeader(outputStream);
			}

			// prepend PGP 6 marker if asked
			if (writePgpMarker)
			{
				BcpgOutputStream pOut = new BcpgOutputStream(outputStream);
				this.writeMarker(pOut);
				pOut.Flush();
			}

			// Convert Compression algoeithm to tag constant
			CompressionAlgorithmTag cat = BaseLib.ParseCompressionAlgorithm(this.Compression.ToString());

			// Convert Cypher algorithm to tag constant
			SymmetricKeyAlgorithmTag cyat = BaseLib.ParseSymmetricAlgorithm(this.Cypher.ToString());

			if (publicKeys.Length == 1)
			{
				cat = this.PreferredCompression(publicKeys[0]);
				cyat = this.PreferredCypher(publicKeys[0]);

				// Turn on "with integrity check" mode for ECDH or ECDSA keys
				if (publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.ECDH) || publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.ECDsa))
				{
					withIntegrityCheck = true;
				}
			}

			Debug("Cipher used is {0}", cyat.ToString());

			// create generator and add recepients
			PgpEncryptedDataGenerator encryptedDataGenerator = new PgpEncryptedDataGenerator(cyat, withIntegrityCheck, new SecureRandom());
			// A password is added as an extra decryption method alongside the keys. A null or
			// empty password adds none.
			if (pbePassword != null && !pbePassword.Equals(string.Empty))
			{
				Debug("Encrypting with a password (PBE).");
				encryptedDataGenerator.AddMethod(pbePassword.ToCharArray());
			}

			foreach (PgpPublicKey key in publicKeys)
			{
				Debug("Encrypting with public key Id {0}", KeyPairInformation.KeyIdToHex(key.KeyId));
				encryptedDataGenerator.AddMethod(key);
			}

			foreach (KeyPairInformation info in this.masterKeysList)
			{
				PgpPublicKey key = this.ReadPublicKeyForEncryption(info.PublicRing);
				encryptedDataGenerator.AddMethod(key);
				Debug("Encrypting for master key Id {0}", KeyPairInformation.KeyIdToHex(key.KeyId));
			}

			using (Stream encryptedOut = encryptedDataGenerator.Open(outputStream, new byte[1048576]))
			{
				// extract private key
				PgpPrivateKey privateKey = BaseLib.ExtractPrivateKey(signingKey, password);

				sGen = new PgpSignatureGenerator(signingKey.PublicKey.Algorithm, BaseLib.ParseHashAlgorithm(this.Hash.ToString()));
				sGen.InitSign(PgpSignature.BinaryDocument, privateKey);
				foreach (string userId in signingKey.PublicKey.GetUserIds())
				{
					PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
					spGen.SetSignerUserId(false, userId);
					Debug("Signing with User ID {0}", userId);
					sGen.SetHashedSubpackets(spGen.Generate());
					// Only the first user ID is put into the hashed subpackets. If the key has no
					// user IDs, the signature carries no signer user ID.
					break;
				}

				// compressed content
				PgpCompressedDataGenerator compGen = new PgpCompressedDataGenerator(cat);
				// literal content marker
				PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator();
				// open signed OutputStream
				Stream signedOut = null;
				// the literal OutputStream
				Stream literalOut = null;

				if (cat == CompressionAlgorithmTag.Uncompressed)
				{
					Debug("No compression.");
					// The one-pass signature packet must come before the literal data so a reader
					// can hash the content while it streams. The matching signature packet is
					// written after the literal stream is closed.
					sGen.GenerateOnePassVersion(false).Encode(encryptedOut);
					literalOut = literalDataGenerator.Open(encryptedOut, this.GetContentType(), embeddedFileName, accessTime, new byte[65536]);
				}
				else
				{
					Debug("Compression is {0}", cat.ToString());
					// With compression, the one-pass header, the literal packet and the final
					// signature all go inside the compressed packet. Without it, they go straight
					// into the encrypted stream, so the final signature must be written to
					// whichever stream received the one-pass header.
					signedOut = compGen.Open(encryptedOut);
					sGen.GenerateOnePassVersion(false).Encode(signedOut);
					literalOut = literalDataGenerator.Open(signedOut, this.GetContentType(), embeddedFileName, accessTime, new byte[65536]);
				}

				Debug("Signing stream content with internal file name label: {0}", embeddedFileName);

				using (literalOut)
				{
					byte[] buf = new byte[65536];
					int len;
					while ((len = inputStream.Read(buf, 0, buf.Length)) > 0)
					{
						literalOut.Write(buf, 0, len);
						// The signature hashes the raw input bytes as they are written to the
						// literal packet. Both must see the same bytes in the same order.
						sGen.Update(buf, 0, len);
					}
				}

				// close literal data generator
				literalDataGenerator.Close();

				// generate and write signature
				if (signedOut == null)
				{
					sGen.Generate().Encode(encryptedOut);
				}
				else
				{
					sGen.Generate().Encode(signedOut);
					signedOut.Flush();
				}

				// close compressed data generator
				compGen.Close();
			}

			// close encrypted data
			encryptedDataGenerator.Close();

			// close ascii file
			if (armor)
			{
				BaseLib.CloseAsciiStream(outputStream);
			}
		}

		/**
		 * Digitally sign a stream and compress it
		 *
		 * @param inputStream
		 * @param embeddedFileName
		 * @param privateKeyStream
		 * @param password
		 * @param publicKeyStream
		 * @param outputStream
		 * @param armor
		 ***/
		private void InternalSignAndEncryptStreamV3(Stream inputStream, String embeddedFileName, Stream privateKeyStream,
			String password, String pbePassword, Stream publicKeyStream, Stream outputStream, DateTime accessTime, Boolean armor)
		{
			this.InternalSignAndEncryptStreamV3(inputStream, embeddedFileName, privateKeyStream, password, pbePassword, new Stream[] { publicKeyStream }, outputStream, accessTime,
				armor);
		}

		/**
		 * Digitally sign a stream and compress it
		 *
		 * @param inputStream
		 * @param embeddedFileName
		 * @param privateKeyStream
		 * @param password
		 * @param publicKeyStreams
		 * @param outputStream
		 * @param armor
		 ***/
		private void InternalSignAndEncryptStreamV3(Stream inputStream, String embeddedFileName, Stream privateKeyStream,
			String password, String pbePassword, Stream[] publicKeyStreams, Stream outputStream, DateTime accessTime, Boolean armor)
		{
			// convert inputStreams to PGPPublicKeys
			PgpPublicKey[] publicKeys = new PgpPublicKey[publicKeyStreams.Length];
			for (int i = 0; i < publicKeyStreams.Length; i++)
			{
				publicKeys[i] = this.ReadPublicKeyForEncryption(publicKeyStreams[i]);
			}

			this.InternalSignAndEncryptStreamV3(inputStream, embeddedFileName, privateKeyStream, password, pbePassword, publicKeys, outputStream, accessTime, armor);
		}

		/**
		 * Digitally sign a stream and compress it
		 *
		 * @param inputStream
		 * @param embeddedFileName
		 * @param privateKeyStream
		 * @param password
		 * @param publicKeys
		 * @param outputStream
		 * @param armor
		 ***/
		private void InternalSignAndEncryptStreamV3(Stream inputStream, String embeddedFileName, Stream privateKeyStream,
			String password, String pbePassword, PgpPublicKey[] publicKeys, Stream outputStream, DateTime accessTime, Boolean armor)
		{
			// reset the input stream
			RewindMemoryStream(inputStream);

			// make sure they are just sending a filename
			embeddedFileName = Path.GetFileName(embeddedFileName);

			// encrypted data
			PgpEncryptedDataGenerator encryptedDataGenerator = null;
			// compressed content
			PgpCompressedDataGenerator compGen = null;
			// signature generator
			PgpSignatureGenerator sigGen = null;

			// ascii armor filter
			if (armor)
			{
				Debug("Output is ASCII armored");
				outputStream = new ArmoredOutputStream(outputStream);
				this.SetAsciiVersionHeader(outputStream);
			}

			try
			{
				// Convert compression algorithm to tag constant
				CompressionAlgorithmTag cat = BaseLib.ParseCompressionAlgorithm(this.Compression.ToString());
				// Convert cypher algorithm to tag constant
				SymmetricKeyAlgorithmTag keyAlgorithm = BaseLib.ParseSymmetricAlgorithm(this.Cypher.ToString());

				if (publicKeys.Length == 1)
				{
					cat = this.PreferredCompression(publicKeys[0]);
					keyAlgorithm = this.PreferredCypher(publicKeys[0]);
				}

				// don't use MDC (modification detection code) to be compatible with PGP desktop version 6.x and below
				Boolean withIntegrityCheck = false;

				// create generator and add recepients
				encryptedDataGenerator = new PgpEncryptedDataGenerator(keyAlgorithm, withIntegrityCheck, new SecureRandom());
				if (pbePassword != null && !pbePassword.Equals(string.Empty))
				{
					Debug("Encrypting with a password (PBE)");
					encryptedDataGenerator.AddMethod(pbePassword.ToCharArray());
				}

				foreach (PgpPublicKey key in publicKeys)
				{
					Debug("Encrypting with public key Id {0}", KeyPairInformation.KeyIdToHex(key.KeyId));
					encryptedDataGenerator.AddMethod(key);
				}

				foreach (KeyPairInformation info in this.masterKeysList)
				{
					PgpPublicKey key = this.ReadPublicKeyForEncryption(info.PublicRing);
					encryptedDataGenerator.AddMethod(key);
					Debug("Encrypting for master key Id {0}", KeyPairInformation.KeyIdToHex(key.KeyId));
				}

				using (Stream encryptedOut = encryptedDataGenerator.Open(outputStream, new byte[65536]))
				{
					// compression
					compGen = new PgpCompressedDataGenerator(cat);
					// extract signing key

					PgpSecretKey signingKey = this.ReadSigningSecretKey(privateKeyStream, password);
					PgpPrivateKey privateKey = BaseLib.ExtractPrivateKey(signingKey, password);
					Debug("Signature with hash algorithm {0}", this.hash.ToString());
					sigGen = new PgpSignatureGenerator(signingKey.PublicKey.Algorithm, BaseLib.ParseHashAlgorithm(this.Hash.ToString()));
					sigGen.InitSign(PgpSignature.BinaryDocument, privateKey);
					foreach (string userId in signingKey.PublicKey.GetUserIds())
					{
						PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
						spGen.SetSignerUserId(false, userId);
						sigGen.SetHashedSubpackets(spGen.Generate());
						Debug("Signing for user Id {0}", userId);
						break;
					}

					Stream compOut = null;

					// create a memory stream - we need to guess the content length for further calculations (encoding and signature)
					using (MemoryStream memoryCopyStream = new MemoryStream(MAX_INMEMORY_FILE_SIZE))
					{

						// create signature
						byte[] buf = new byte[65536];
						int len = -1;
						while ((len = inputStream.Read(buf, 0, buf.Length)) > 0)
						{
							memoryCopyStream.Write(buf, 0, len);
							sigGen.Update(buf, 0, len);
						}

						// literal data generator  
						PgpLiteralDataGenerator literalGen = new PgpLiteralDataGenerator();
						Stream literalOut = null;

						if (cat == CompressionAlgorithmTag.Uncompressed)
						{
							// This generates the full signature before the literal data, after
							// hashing the whole input. The input is buffered in memory so it can
							// be replayed into the literal packet after the signature is written.
							sigGen.Generate().Encode(encryptedOut);
							literalOut = literalGen.Open(encryptedOut, this.GetContentType(), embeddedFileName, accessTime, new byte[65536]);
							Debug("No compression used");
						}
						else
						{
							compOut = compGen.Open(encryptedOut);
							sigGen.Generate().Encode(compOut);
							literalOut = literalGen.Open(compOut, this.GetContentType(), embeddedFileName, accessTime, new byte[65536]);
							Debug("Compression used is {0}", cat.ToString());
						}

						using (literalOut)
						{
							BaseLib.WriteLiteralData(literalOut, memoryCopyStream);
						}

						// clean up literal data
						literalGen.Close();
					}

					// compOut is set only when compression is on, so the compressed packet is
					// closed only in that case.
					if (compOut != null)
					{
						compOut.Flush();
						compGen.Close();
					}
				}

				// clean up encrypted generator
				encryptedDataGenerator.Close();
			}
			finally
			{
				if (armor)
				{
					BaseLib.CloseAsciiStream(outputStream);
				}
			}
		}

		/**
		 * "Fixes" the internal input stream by setting discardEndOfStream field to "true"
		 * 
		 * @param	crypto	the target cipher stream
		 */
		private void FixPartialInputStream(CipherStream crypto)
		{
			// Sets DiscardEndOfStream only when the cipher reads from a partial-length packet
			// stream. For any other inner stream the call does nothing.
			if (crypto.InnerStream is BcpgInputStream)
			{
				BcpgInputStream bcpg = (BcpgInputStream)crypto.InnerStream;
				if (bcpg.InnerStream is BcpgInputStream.PartialInputStream)
				{
					((BcpgInputStream.PartialInputStream)bcpg.InnerStream).DiscardEndOfStream = true;
				}
			}
		}
	}
}
