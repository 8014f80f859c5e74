/*
 * Turns decrypted OpenPGP packet streams into output, either one output stream or files written
 * under an output folder. Password-encrypted input is decrypted in ParsePBEEncryptedData or
 * ParsePBEEncryptedDataTo. The plaintext is then dispatched by packet type to the compressed-data,
 * signed-data (one-pass or old-style) or literal-data parsers, and a compressed packet dispatches
 * again on its own contents. Signature checks get their key from a public key stream or a
 * KeyStore. The signature is initialised before the literal data is read, fed every data byte
 * while it is copied, and checked afterwards, with the outcome stored in the caller's
 * SignatureCheck.
 */
using System;
using System.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Pgp.Extra;
using CalvoRia.BC;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Linq;
using Org.BouncyCastle.Utilities.Date;

namespace CalvoRia.Pgp {
	public partial class PGPLib {

		/// <summary>
		/// Writes one literal data packet into folderName and returns the created paths. A name
		/// ending in ".tar" in any letter case (for example "Backup.TAR") is unpacked by TarReader
		/// into possibly many files. Any other name produces a single file, whose path is returned
		/// as a one-element array.
		/// </summary>
		private string[] ParseLiteralDataTo(PgpLiteralData ld, PgpOnePassSignature signature, string folderName) {
			Debug("Found literal data packet");
			string totalFileExtension = ld.FileName;

			if (totalFileExtension.ToUpper().EndsWith(".TAR")) {
				Debug("Found multiple file archive");
				using var s = ld.GetInputStream();
				// When a one-pass signature is given, the whole payload is read and hashed into
				// memory before the tar reader sees any of it, so every byte reaches the signature
				// whatever the reader consumes; with no signature the raw stream goes straight to
				// TarReader.
				var tr = new Tar.TarReader(BufferLiteralData(s, signature, null));
				return tr.ExtractAll(folderName);
			} else {
				// The path check runs before the output stream is created, so a rejected name
				// never opens a file outside the folder.
				EnsureInsideFolder(folderName, ld.FileName);
				using Stream fOut = Task.Run(async () => await OutputFileStream.CreateStreamsForOutputFolder(folderName, ld.FileName)).Result;
				// The "output" substitute affects only the log message and the returned path; the
				// stream above was already opened with the packet's own name.
				if (String.IsNullOrEmpty(totalFileExtension)) {
					totalFileExtension = "output";
				}

				Debug("Decrypted file original name is {0}", totalFileExtension);

				// The signature, null or initialised by the caller, is handed on so the
				// ParseLiteralData overload can feed it the data it writes.
				ParseLiteralData(ld, signature, fOut);
				return new[] { Path.Combine(folderName, totalFileExtension) };
			}
		}

		/// <summary>
		/// Throws PGPException if fileName, resolved against folderName, would land outside that
		/// folder. An empty fileName passes unchecked, and an empty folderName means the current
		/// directory. Example with the current directory "/w": folder "out" and name "../x.txt"
		/// give base "/w/out" and target "/w/x.txt", which lacks the prefix "/w/out/", so it
		/// throws; name "a/b.txt" gives "/w/out/a/b.txt" and passes.
		/// </summary>
		private static void EnsureInsideFolder(string folderName, string fileName) {
			if (String.IsNullOrEmpty(fileName)) {
				return;
			}
			string basePath = Path.GetFullPath(String.IsNullOrEmpty(folderName) ? "." : folderName);
			string target = Path.GetFullPath(Path.Combine(basePath, fileName));
			// The trailing separator stops a sibling such as "/w/outside" from matching the base
			// "/w/out" by plain prefix; the comparison below also ignores letter case.
			string prefix = basePath.EndsWith(Path.DirectorySeparatorChar) ? basePath : basePath + Path.DirectorySeparatorChar;
			if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
				throw new PGPException("The file name in the message points outside the output folder: " + fileName);
			}
		}

		/// <summary>
		/// Returns input unchanged when there is no signature at all. Otherwise it reads input to
		/// its end, updating whichever of the one-pass or old-style signature is non-null with
		/// every chunk, and keeps a copy in a LargeMemStream. The whole payload is therefore held
		/// in memory.
		/// </summary>
		private static Stream BufferLiteralData(Stream input, PgpOnePassSignature onePass, PgpSignature sig) {
			if (onePass == null && sig == null) {
				return input;
			}
			var ms = new LargeMemStream();
			// 1 MiB read buffer; a Read result of 0 ends the loop.
			byte[] buf = new byte[1048576];
			int len;
			while ((len = input.Read(buf, 0, buf.Length)) > 0) {
				if (onePass != null) {
					onePass.Update(buf, 0, len);
				}
				if (sig != null) {
					sig.Update(buf, 0, len);
				}
				ms.Write(buf, 0, len);
			}
			ms.Flush();
			// Rewound so the consumer reads the buffered copy from its first byte.
			ms.Position = 0;
			return ms;
		}

		/// <summary>
		/// Copies an old-style (version 3) signed literal packet into fOut, updating the signature,
		/// if any, with the bytes as they come from the packet, and returns the packet's stored
		/// file name. Text is rewritten line by line unless the format value is 8 or
		/// keepLineEndings is set; otherwise bytes are copied unchanged.
		/// </summary>
		private string ParseLiteralDataVersion3(PgpLiteralData ld, PgpSignature signature, Stream fOut) {
			Debug("Found literal data packet");

			string fileName = ld.FileName;

			Debug("Decrypted file original name is {0}", fileName);

			using (Stream inputStreamFromLiteralData = ld.GetInputStream()) {
				// FixPartialInputStream is applied only when the literal data stream is a
				// BcpgInputStream; other stream types are read as they are.
				if (inputStreamFromLiteralData is BcpgInputStream) {
					FixPartialInputStream((BcpgInputStream)inputStreamFromLiteralData);
				}
				byte[] buf = new byte[1048576];
				int len;

				// Text path: the signature must see the original bytes, so the data is first
				// hashed and buffered in full, and only the buffered copy is rewritten.
				if (ld.Format != 8 && !keepLineEndings) {

					using (var memoryStream = new LargeMemStream()) {

						while ((len = inputStreamFromLiteralData.Read(buf, 0, buf.Length)) > 0) {

							if (signature != null) {
								signature.Update(buf, 0, len);
							}

							memoryStream.Write(buf, 0, len);

						}

						memoryStream.Flush();
						memoryStream.Position = 0;

						MemoryStream lineOut = new();
						bool crLf = false;

						// The first call has no lookahead character. It returns the character read
						// after the line, or -1 at end of input, and reports through crLf whether
						// the line ended with a separator.
						int ch = ClearSignedHelper.readInputLine(lineOut, memoryStream, out crLf);
						byte[] lineSep = ClearSignedHelper.getLineSeparator();
						byte[] data = lineOut.ToArray();
						// Each line is written without its own separator; the separator from
						// getLineSeparator is appended only when crLf says the line had one, so a
						// final unterminated line stays unterminated.
						fOut.Write(data, 0, ClearSignedHelper.getLengthWithoutSeparator(data));

						if (crLf) {
							fOut.Write(lineSep, 0, lineSep.Length);
						}

						// Later calls pass the previous lookahead character back in so it is not
						// lost between lines; the loop stops once -1 is returned.
						while (ch != -1) {
							ch = ClearSignedHelper.readInputLine(lineOut, ch, memoryStream, out crLf);
							data = lineOut.ToArray();
							fOut.Write(data, 0, ClearSignedHelper.getLengthWithoutSeparator(data));

							if (crLf) {
								fOut.Write(lineSep, 0, lineSep.Length);
							}
						}
					}
				} else {
					// Binary path: streams chunk by chunk straight to fOut, hashing each chunk
					// before it is written, with no full buffering.
					while ((len = inputStreamFromLiteralData.Read(buf, 0, buf.Length)) > 0) {
						if (signature != null) {
							signature.Update(buf, 0, len);
						}
						fOut.Write(buf, 0, len);
					}
				}
			}

			return fileName;
		}

		/// <summary>
		/// Folder counterpart of ParseLiteralDataVersion3 for old-style signatures. It uses the
		/// same ".tar" test as ParseLiteralDataTo and returns the extracted paths or the single
		/// written file path.
		/// </summary>
		private string[] ParseLiteralDataVersion3To(PgpLiteralData ld,
													PgpSignature ops,
													string folderName) {
			Debug("Found literal data packet");
			string fileName = ld.FileName;
			if (fileName.ToUpper().EndsWith(".TAR")) {
				Debug("Found multiple file archive");
				// The old-style signature goes in BufferLiteralData's second signature slot. The
				// tar content is hashed as raw bytes, with no line rewriting.
				var tr = new Tar.TarReader(BufferLiteralData(ld.GetInputStream(), null, ops));
				return tr.ExtractAll(folderName);
			} else {
				// Same containment check as the single-file branch of ParseLiteralDataTo, done
				// before the stream is opened.
				EnsureInsideFolder(folderName, fileName);
				using Stream fOut = Task.Run(async () => await OutputFileStream.CreateStreamsForOutputFolder(folderName, fileName)).Result;
				Debug("Decrypted file original name is {0}", fileName);

				ParseLiteralDataVersion3(ld, ops, fOut);
				return new[] { Path.Combine(folderName, fileName) };
			}
		}

		/// <summary>
		/// If the message is compressed, decompress it and handle the content
		/// </summary>
		/// <param name="message">the encrypted data to parse</param>
		/// <param name="verifySignature">flag indicating whether the signature inside the packet should be verified 
		/// using the public key or not</param>
		/// <param name="signatureCheck">check result if 'verifySignature' is true, could be omitted if the signature is not verified</param>
		/// <param name="publicKeyStream">the key of the signer, if we expect a signed message, if the message is not
		/// would be the key that we must have to decrypt it</param>
		/// <param name="outputFileStream">parsed data</param>
		/// <returns>the filename of the decrypted stream content</returns>
		private string ParseCompressedData(PgpCompressedData message,
										   bool verifySignature,
										   SignatureCheck signatureCheck,
										   KeyStore keyStore,
										   Stream publicKeyStream,
										   Stream outputFileStream) {
			// Decompresses the packet and dispatches on the first object inside it: literal data,
			// a one-pass signature list, or an old-style signature list. Anything else, including
			// an empty stream (null prints as nothing), ends in NonPGPDataException.
			Debug("Decrypted data compression algorithm is {0}", message.Algorithm.ToString());
			PgpObjectFactory pgpFact = new(message.GetDataStream());
			object next = pgpFact.NextPgpObject();
			if (next is PgpLiteralData) {
				// A bare literal packet carries no signature, so signatureCheck is left untouched
				// on this path.
				return ParseLiteralData((PgpLiteralData)next, outputFileStream);
			} else if (next is PgpOnePassSignatureList) {
				// When verification is off, null key sources make the signed-data parser skip key
				// lookup and leave signatureCheck unchanged, while still writing the content.
				if (verifySignature) {
					return ParseSignedData((PgpOnePassSignatureList)next, pgpFact, keyStore, publicKeyStream, outputFileStream, signatureCheck);
				}
				return ParseSignedData((PgpOnePassSignatureList)next, pgpFact, null, null, outputFileStream, signatureCheck);
			} else if (next is PgpSignatureList) {
				if (verifySignature) {
					return ParseSignedDataVersion3((PgpSignatureList)next, pgpFact, keyStore, publicKeyStream, outputFileStream, signatureCheck);
				}
				return ParseSignedDataVersion3((PgpSignatureList)next, pgpFact, null, null, outputFileStream, signatureCheck);
			} else {
				throw new NonPGPDataException("Unknown message format: " + next);
			}
		}

		/// <summary>
		/// If the message is compressed, decompress it and save the result in the given folder
		/// </summary>
		/// <param name="message">the encrypted data to parse</param>
		/// <param name="outputFolderLocation">the location on disk to save the output files/folders</param>
		/// <returns>list of all newly created files</returns>
		private string[] ParseCompressedDataTo(PgpCompressedData message,
											   bool verifySignature,
											   KeyStore keyStore,
											   Stream publicKeyStream,
											   string outputFolderLocation) {
			// Folder version of ParseCompressedData with the same dispatch order. Every signed
			// branch passes a fresh SignatureCheck that this method does not return, so its
			// callers see only the created paths and any exception.
			Debug("Found compressed packet");
			Debug("Compressed algorithm is {0}", message.Algorithm.ToString());
			PgpObjectFactory pgpFact = new(message.GetDataStream());
			object next = pgpFact.NextPgpObject();
			if (next is PgpLiteralData) {
				return ParseLiteralDataTo((PgpLiteralData)next, null, outputFolderLocation);
			} else if (next is PgpOnePassSignatureList) {
				if (verifySignature) {
					return ParseSignedDataTo((PgpOnePassSignatureList)next, pgpFact, keyStore, publicKeyStream, outputFolderLocation, new SignatureCheck());
				}
				return ParseSignedDataTo((PgpOnePassSignatureList)next, pgpFact, null, null, outputFolderLocation, new SignatureCheck());
			} else if (next is PgpSignatureList) {
				if (verifySignature) {
					return ParseSignedDataVersion3To((PgpSignatureList)next, pgpFact, keyStore, publicKeyStream, outputFolderLocation, new SignatureCheck());
				}
				return ParseSignedDataVersion3To((PgpSignatureList)next, pgpFact, null, null, outputFolderLocation, new SignatureCheck());
			} else {
				throw new NonPGPDataException("Unknown message format: " + next);
			}
		}

		/// <summary>
		/// Handles a one-pass signed message, whose signature packet follows the literal data. It
		/// picks a verification key, streams the content through the signature, then reads the
		/// trailing signature list and records the result in result. With no key source it just
		/// writes the content.
		/// </summary>
		private string ParseSignedData(PgpOnePassSignatureList onePassList,
									   PgpObjectFactory factory,
									   KeyStore keyStore,
									   Stream publicKeyStream,
									   Stream outputFileStream,
									   SignatureCheck result) {
			Debug("Found signature");
			PgpOnePassSignature signature = null;
			PgpPublicKey publicKey = null;
			// Takes the first one-pass entry whose key id resolves, preferring publicKeyStream
			// over keyStore. Example: entries [unknown id, known id K] log the unknown id, then
			// stop at K with signature set to the second entry. If no entry resolves, publicKey
			// stays null and signature is never initialised.
			if (publicKeyStream != null || keyStore != null) {
				for (int i = 0; i != onePassList.Count; i++) {
					signature = onePassList[i];
					if (publicKeyStream != null) {
						publicKey = ReadPublicVerificationKey(publicKeyStream, signature.KeyId);
					} else {
						publicKey = ReadPublicVerificationKey(keyStore, signature.KeyId);
					}
					if (publicKey != null) {
						Debug("Signed with key {0}", publicKey.KeyId);
						break;
					}
					Debug("Signed with unknown key {0}", signature.KeyId);
				}
				// InitVerify must come before the literal data is read, because the data is hashed
				// while it is written.
				if (publicKey != null) {
					signature.InitVerify(publicKey);
				}
			}
			// Only a literal packet may follow the one-pass list here; any other object raises
			// PGPException.
			object next = factory.NextPgpObject();
			string fileName = "";
			if (next is PgpLiteralData) {
				if (publicKey != null) {
					fileName = ParseLiteralData((PgpLiteralData)next, signature, outputFileStream);
				} else {
					fileName = ParseLiteralData((PgpLiteralData)next, outputFileStream);
				}
			} else {
				throw new PGPException("Unknown message format: " + next);
			}
			if (publicKeyStream != null || keyStore != null) {
				if (publicKey == null) {
					Debug("The signature of the message does not correspond to the provided public key.");
					result.result = SignatureCheckResult.PublicKeyNotMatching;
				} else {
					// The signature list sits after the literal data in the packet order, so it
					// can only be read now. If it is missing (null), result keeps whatever value
					// it had.
					object signatureListObject = factory.NextPgpObject();
					if (signatureListObject != null) {
						if (signature != null) {
							PgpSignatureList signatureList = (PgpSignatureList)signatureListObject;
							if (!signature.Verify(signatureList[0])) {
								Debug("The signature of the message did not passed verification.");
								result.result = SignatureCheckResult.SignatureBroken;
							} else {
								result.result = SignatureCheckResult.SignatureVerified;
							}
						}
					}
				}
			}
			return fileName;
		}

		/// <summary>
		/// Folder counterpart of ParseSignedData. Unlike that method, it reads the trailing
		/// signature object even when no key was found. It verifies only when both a signature and
		/// a key are present, and an unknown key sets PublicKeyNotMatching without a verification
		/// attempt.
		/// </summary>
		private string[] ParseSignedDataTo(PgpOnePassSignatureList onePassList, PgpObjectFactory factory, KeyStore keyStore,
			Stream publicKeyStream, string outputFolderLocation, SignatureCheck signatureCheck) {
			Debug("Found signature");
			PgpOnePassSignature signature = null;
			PgpPublicKey publicKey = null;
			if (publicKeyStream != null || keyStore != null) {
				for (int i = 0; i != onePassList.Count; i++) {
					signature = onePassList[i];
					if (publicKeyStream != null) {
						publicKey = ReadPublicVerificationKey(publicKeyStream, signature.KeyId);
					} else {
						publicKey = ReadPublicVerificationKey(keyStore, signature.KeyId);
					}
					if (publicKey != null) {
						break;
					}
				}
				if (publicKey != null) {
					signature.InitVerify(publicKey);
				}
			}
			object next = factory.NextPgpObject();
			string[] fileName = new string[0];
			if (next is PgpLiteralData) {
				if (publicKey != null) {
					fileName = ParseLiteralDataTo((PgpLiteralData)next, signature, outputFolderLocation);
				} else {
					fileName = ParseLiteralDataTo((PgpLiteralData)next, null, outputFolderLocation);
				}
			} else {
				throw new NonPGPDataException("Unknown message format: " + next);
			}
			if (publicKeyStream != null || keyStore != null) {
				if (publicKey == null) {
					Debug("The signature of the message does not correspond to the provided public key.");
					signatureCheck.result = SignatureCheckResult.PublicKeyNotMatching;
				}
				object signatureListObject = factory.NextPgpObject();
				if (signatureListObject != null) {
					if (signature != null && publicKey != null) {
						PgpSignatureList signatureList = (PgpSignatureList)signatureListObject;
						if (!signature.Verify(signatureList[0])) {
							Debug("The signature of the message did not passed verification.");
							signatureCheck.result = SignatureCheckResult.SignatureBroken;
						} else {
							Debug("The signature of the message passed verification.");
							signatureCheck.result = SignatureCheckResult.SignatureVerified;
						}
					}
				}
			}
			return fileName;
		}

		/// <summary>
		/// Handles an old-style message where the signature list comes before the data and no
		/// trailing list follows. The matched signature is hashed over the literal content and then
		/// checked with the parameterless Verify.
		/// </summary>
		private string ParseSignedDataVersion3(PgpSignatureList signatureList, PgpObjectFactory factory,
			KeyStore keyStore, Stream publicKeyStream, Stream outputFileStream, SignatureCheck signatureCheck) {
			Debug("Found signature (version 3, old style)");
			PgpSignature signature = null;
			PgpPublicKey publicKey = null;
			if (publicKeyStream != null || keyStore != null) {
				for (int i = 0; i < signatureList.Count; i++) {
					signature = signatureList[i];
					
					// Only binary-document, canonical-text and default-certification signatures
					// are considered for key lookup; other types are skipped without logging.
					if (signature.SignatureType == PgpSignature.BinaryDocument
						|| signature.SignatureType == PgpSignature.CanonicalTextDocument
						|| signature.SignatureType == PgpSignature.DefaultCertification) {
						if (publicKeyStream != null) {
							publicKey = ReadPublicVerificationKey(publicKeyStream, signature.KeyId);
						} else {
							publicKey = ReadPublicVerificationKey(keyStore, signature.KeyId);
						}
						Debug("Signature algorithm is {0}", signature.HashAlgorithm.ToString());
						if (publicKey != null) {
							Debug("Message signed with Key Id {0}", KeyPairInformation.KeyIdToHex(publicKey.KeyId));
							break;
						} else {
							Debug("Message signed with Unknown Key Id {0}", KeyPairInformation.KeyIdToHex(signature.KeyId));
						}
					}
				}
				if (publicKey != null) {
					signature.InitVerify(publicKey);
				}
			}
			object next = factory.NextPgpObject();
			string fileName = "";
			if (next is PgpLiteralData) {
				if (publicKey != null) {
					fileName = ParseLiteralDataVersion3((PgpLiteralData)next, signature, outputFileStream);
				} else {
					fileName = ParseLiteralDataVersion3((PgpLiteralData)next, null, outputFileStream);
				}
			} else {
				throw new NonPGPDataException("Unknown message format: " + next);
			}
			if (publicKeyStream != null || keyStore != null) {
				if (publicKey == null) {
					Debug("The signature of the message does not correspond to the provided public key.");
					signatureCheck.result = SignatureCheckResult.PublicKeyNotMatching;
				} else if (!signature.Verify()) {
					Debug("The signature of the message did not passed verification.");
					signatureCheck.result = SignatureCheckResult.SignatureBroken;
				} else {
					Debug("The signature of the message passed verification.");
					signatureCheck.result = SignatureCheckResult.SignatureVerified;
				}
			}
			return fileName;
		}

		/// <summary>
		/// Folder counterpart of ParseSignedDataVersion3. next may be the object factory itself,
		/// from which the literal packet is then pulled, or an already-read object.
		/// </summary>
		private string[] ParseSignedDataVersion3To(PgpSignatureList signatureList, object next, KeyStore keyStore,
			Stream publicKeyStream, string outputFolderLocation, SignatureCheck signatureCheck) {
			Debug("Found signature (version 3, old style)");
			PgpSignature signature = null;
			PgpPublicKey publicKey = null;
			if (publicKeyStream != null || keyStore != null) {
				for (int i = 0; i < signatureList.Count; i++) {
					signature = signatureList[i];
					if (signature.SignatureType == PgpSignature.BinaryDocument
						|| signature.SignatureType == PgpSignature.CanonicalTextDocument
						|| signature.SignatureType == PgpSignature.DefaultCertification) {
						if (publicKeyStream != null) {
							publicKey = ReadPublicVerificationKey(publicKeyStream, signature.KeyId);
						} else {
							publicKey = ReadPublicVerificationKey(keyStore, signature.KeyId);
						}
						if (publicKey != null) {
							break;
						}
					}
				}
				if (publicKey != null) {
					signature.InitVerify(publicKey);
				}
			}
			// Callers in this file pass the factory, so the literal packet is read here, after the
			// signature has been initialised.
			if (next is PgpObjectFactory) {
				next = ((PgpObjectFactory)next).NextPgpObject();
			}
			string[] fileName = new string[0];
			if (next is PgpLiteralData) {
				if (publicKey != null) {
					fileName = ParseLiteralDataVersion3To((PgpLiteralData)next, signature, outputFolderLocation);
				} else {
					fileName = ParseLiteralDataVersion3To((PgpLiteralData)next, null, outputFolderLocation);
				}
			} else {
				throw new NonPGPDataException("Unknown message format: " + next);
			}
			if (publicKeyStream != null || keyStore != null) {
				if (publicKey == null) {
					Debug("The signature of the message does not correspond to the provided public key.");
					signatureCheck.result = SignatureCheckResult.PublicKeyNotMatching;
				}

				else if (!signature.Verify()) {
					Debug("The signature of the message did not passed verification.");
					signatureCheck.result = SignatureCheckResult.SignatureBroken;
				} else {
					signatureCheck.result = SignatureCheckResult.SignatureVerified;
				}
			}
			return fileName;
		}

		/// <summary>
		/// Handle the message content if the message is encrypted with password
		/// </summary>
		/// <param name="enc">the encrypted data to parse</param>
		/// <param name="signatureVerify">flag indicating whether the signature inside the packet should be verified 
		/// using the public key or not</param>
		/// <param name="signatureCheck">check result if 'signatureVerify' is true, could be omitted if the signature is not verified</param>
		/// <param name="keyStore">instance of key store</param>
		/// <param name="publicKeyStream">the key of the signer, if we expect a signed message, if the message is not
		/// would be the key that we must have to decrypt it</param>
		/// <param name="passwd">the decryption password</param>
		/// <param name="outputFileStream">parsed data</param>
		/// <returns>the filename of the decrypted stream content</returns>
		private string ParsePBEEncryptedData(PgpEncryptedDataList enc,
											 bool signatureVerify,
											 SignatureCheck signatureCheck,
											 string passwd,
											 KeyStore keyStore,
											 Stream publicKeyStream,
											 Stream outputFileStream) {
			Debug("Found encrypted packet");
			Stream clear = null;
			PgpPbeEncryptedData pbe = null;

			// The Pgp2xPbeEncryptedData kind is decrypted as a whole with the password; a
			// PgpDataValidationException from it is reported as WrongPasswordException.
			if (enc is Pgp2xPbeEncryptedData) {
				Debug("Found password encrypted packet");
				try {
					clear = ((Pgp2xPbeEncryptedData)enc).GetDataStream(passwd.ToCharArray());
				} catch (PgpDataValidationException exception) {
					throw new WrongPasswordException("The provided password is incorrect.", exception.GetBaseException());
				}
			} else {
				// Otherwise the first password-based packet in the list is tried. A wrong password
				// throws at once, so any later password packets are never attempted, and a null
				// password is treated as empty here.
				foreach (object pked in enc.GetEncryptedDataObjects()) {
					if (pked is PgpPbeEncryptedData)
					{
						Debug("Found password encrypted packet");
						pbe = (PgpPbeEncryptedData)pked;
						try {
							clear = pbe.GetDataStream((passwd == null ? "" : passwd).ToCharArray());
							break;
						} catch (PgpDataValidationException exception) {
							throw new WrongPasswordException("The provided password is incorrect.", exception.GetBaseException());
						}
					}
				}
			}

			// No password packet yielded a stream, so the message is treated as key-encrypted and
			// rejected with FileIsEncryptedException.
			if (clear == null) {
				Debug("No password encrypted packet found");
				throw new FileIsEncryptedException("The file is encrypted with an OpenPGP key. Use DecryptFile instead.");
			}

			string fileName = string.Empty;

			// The decrypted stream is parsed as a fresh packet sequence with the same dispatch as
			// ParseCompressedData, plus a compressed-data case; a null first object means the
			// plaintext held no packets.
			PgpObjectFactory pgpFact = new(clear);
			object message = pgpFact.NextPgpObject();

			if (message is PgpCompressedData) {
				fileName = ParseCompressedData((PgpCompressedData)message, signatureVerify, signatureCheck, keyStore, publicKeyStream, outputFileStream);
			} else if (message is PgpOnePassSignatureList) {

				if (signatureVerify) {
					fileName = ParseSignedData((PgpOnePassSignatureList)message, pgpFact, keyStore, publicKeyStream, outputFileStream, signatureCheck);
				} else {
					fileName = ParseSignedData((PgpOnePassSignatureList)message, pgpFact, null, null, outputFileStream, signatureCheck);
				}

			} else if (message is PgpSignatureList) {
				if (signatureVerify) {
					fileName = ParseSignedDataVersion3((PgpSignatureList)message, pgpFact, keyStore, publicKeyStream, outputFileStream, signatureCheck);
				} else {
					fileName = ParseSignedDataVersion3((PgpSignatureList)message, pgpFact, null, null, outputFileStream, signatureCheck);
				}
			} else if (message is PgpLiteralData) {
				fileName = ParseLiteralData((PgpLiteralData)message, outputFileStream);
			} else if (message == null) {
				throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
			} else {
				throw new NonPGPDataException("Unknown message format: " + message);
			}

			// The integrity check is attempted only after the content has been parsed and written,
			// since it covers the whole decrypted stream. Pgp2x messages leave pbe null and skip
			// it.
			if (pbe != null && pbe.IsIntegrityProtected()) {

				try {
					if (!pbe.Verify()) {
						Debug("Integrity check failed!");
						throw new IntegrityCheckException("The encrypted data is corrupted!");
					}
				} catch (PGPException) {}
			}

			return fileName;
		}

		/// <summary>
		/// Handles the message content if the message is encrypted with password
		/// </summary>
		/// <param name="enc">the encrypted data to parse</param>
		/// <param name="signatureVerify">Whether to verify the inner signature if there is any. </param>
		/// <param name="passwd">password to use for decryption</param>
		/// <param name="keyStore">instance of key store</param>
		/// <param name="publicKeyStream">the verification key, if any</param>
		/// <param name="outputFolderLocation">the location on disk to save the output files/folders</param>
		/// <returns>list of all newly created files</returns>
		private string[] ParsePBEEncryptedDataTo(PgpEncryptedDataList enc,
												 bool signatureVerify,
												 string passwd,
												 KeyStore keyStore,
												 Stream publicKeyStream,
												 string outputFolderLocation) {
			// Folder version of ParsePBEEncryptedData with the same decryption and dispatch steps.
			// The results of the signed branches go into fresh SignatureCheck objects, and the
			// method returns the list of created files.
			Stream clear = null;
			PgpPbeEncryptedData pbe = null;

			if (enc is Pgp2xPbeEncryptedData) {
				try {
					Debug("Found password encrypted packet");
					clear = ((Pgp2xPbeEncryptedData)enc).GetDataStream(passwd.ToCharArray());
				} catch (PgpDataValidationException exception) {
					throw new WrongPasswordException("The provided password is incorrect.", exception.GetBaseException());
				}
			} else {
				foreach (object pked in enc.GetEncryptedDataObjects()) {
					if (pked is PgpPbeEncryptedData) {
						Debug("Found password encrypted packet");
						pbe = (PgpPbeEncryptedData)pked;
						try {
							// Here the password is used as given, with no empty-string substitute
							// for null.
							clear = pbe.GetDataStream(passwd.ToCharArray());
							break;
						} catch (PgpDataValidationException exception) {
							throw new WrongPasswordException("The provided password is incorrect.", exception.GetBaseException());
						}
					}
				}
			}

			// The message names DecryptTo, the folder-based entry point, rather than DecryptFile.
			if (clear == null) {
				Debug("No password encrypted packet found");
				throw new FileIsEncryptedException("The file is encrypted with an OpenPGP key. Use DecryptTo instead.");
			}
			string[] fileName = new string[0];

			PgpObjectFactory pgpFact = new(clear);
			object message = pgpFact.NextPgpObject();

			// The dispatch has no separate null case, so an empty plaintext reaches the final
			// branch as an unknown format.
			if (message is PgpCompressedData) {
				fileName = ParseCompressedDataTo((PgpCompressedData)message, signatureVerify, keyStore, publicKeyStream, outputFolderLocation);
			} else if (message is PgpOnePassSignatureList) {
				if (signatureVerify) {
					fileName = ParseSignedDataTo((PgpOnePassSignatureList)message, pgpFact, keyStore, publicKeyStream, outputFolderLocation, new SignatureCheck());
				} else {
					fileName = ParseSignedDataTo((PgpOnePassSignatureList)message, pgpFact, null, null, outputFolderLocation, new SignatureCheck());
				}

			} else if (message is PgpSignatureList) {
				if (signatureVerify) {
					fileName = ParseSignedDataVersion3To((PgpSignatureList)message, pgpFact, keyStore, publicKeyStream, outputFolderLocation, new SignatureCheck());
				} else {
					fileName = ParseSignedDataVersion3To((PgpSignatureList)message, pgpFact, null, null, outputFolderLocation, new SignatureCheck());
				}

			} else if (message is PgpLiteralData) {
				fileName = ParseLiteralDataTo((PgpLiteralData)message, null, outputFolderLocation);
			} else {
				throw new NonPGPDataException("Unknown message format: " + message);
			}

			// Same post-parse integrity check as in ParsePBEEncryptedData, run after all files
			// have been written.
			if (pbe != null && pbe.IsIntegrityProtected()) {
				try {
					if (!pbe.Verify()) {
						Debug("Integrity check failed!");
						throw new IntegrityCheckException("The encrypted data is corrupted!");
					}
				} catch (PGPException) {}
			}
			return fileName;
		}

	}
}
