/*
 * Decrypts OpenPGP encrypted data, either with a passphrase or with a private key, and looks up
 * public encryption keys to encrypt to. Each decrypt method first gets a decrypted stream. It then
 * reads the first packet and hands it to a reader for compressed, one-pass signed, signed or
 * literal content, and last checks integrity protection when the packet has it. The stream
 * variants return a string; the folder variants return a string array from the file-extraction
 * helpers. Private keys come from a supplied key stream or from the KeyStore's secret bundle. The
 * lookup methods choose one encryption key per ring and, when includeAdkKeys is set, append the
 * ADK keys the KeyStore knows for that id.
 */
using CalvoRia.Pgp.Exceptions;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace CalvoRia.Pgp
{
	public partial class PGPLib
	{
		/// <summary>
		/// Method used for decryption of PBE encrypted data (output to a stream)
		/// </summary>
		private string DecryptWithPassword( PgpEncryptedDataList dataList, bool verifySignature, DecryptionContext context, string password, KeyStore keyStore, Stream publicKeyStream, Stream outputStream )
		{
			LogMessage("Starting decryption..");

			// extract the encrypted data object.
			Stream stream = null;
			// ed is set only in the scanning branch below, so the integrity check at the end of
			// the method runs only for packets found that way.
			PgpPbeEncryptedData ed = null;
			// A PasswordEncryptedDataList is opened directly with the passphrase; any other list
			// is scanned for its first PBE packet.
			if ( dataList is PasswordEncryptedDataList )
			{
				LogMessage( "Symmetric PBE key algorithm is used");
				try
				{					
					stream = ((PasswordEncryptedDataList)dataList).GetDataStream( password.ToCharArray() ); //Symmetric Key Passphrase (there is no PGPPrivateKey
				}
				catch ( PgpDataValidationException exc ) {
					// The PgpDataValidationException raised here is reported as a wrong
					// passphrase, wrapped in WrongPasswordException with the base cause attached.
					throw new WrongPasswordException ( "Wrong passphrase for symmetric encryption provided.", exc.GetBaseException(  ));
				}
			} else {
				// Only the first PgpPbeEncryptedData is tried: on success the loop breaks, and on
				// a validation failure it throws at once rather than moving on to a later PBE
				// packet. Public-key packets are skipped.
				foreach(object pbe in dataList.GetEncryptedDataObjects())
				{
					if(pbe is PgpPbeEncryptedData)
					{
						LogMessage("Symmetric PBE key algorithm is used");
						ed = (PgpPbeEncryptedData) pbe;
						try
						{
							// A null password becomes the empty string, so ToCharArray has an
							// object to call.
							stream = ed.GetDataStream((password == null ? string.Empty : password).ToCharArray()); //Symmetric Key Passphrase (there is no PGPPrivateKey
							break;
						}
						catch ( PgpDataValidationException exc ) {
							throw new WrongPasswordException ( "Wrong passphrase for symmetric encryption provided.", exc.GetBaseException(  ));
						}
					}
				}
			}

			// stream stays null when the list held no PBE packet, for example data encrypted only
			// to public keys, so the caller is told that a private key is needed.
			if(stream == null)
			{
				LogMessage("Encrypted data has no password. It is encrypted PK with privateKey.");
				throw new FileIsEncryptedException( "File is Encrypted with PK and you did not provide a PrivateKey and password to open it");
			}

			object message = null;
			string resString = string.Empty;			

			// The factory parses the decrypted bytes. Only its first object decides the content
			// type, and the signature readers receive the factory itself so they can pull the
			// packets that follow.
			PgpObjectFactory pgpF = new PgpObjectFactory(stream);

			message = pgpF.NextPgpObject();

			// Compressed data is unpacked by ReadCompressedData, which gets the same verification
			// inputs; signed forms are verified or just read; a bare literal packet is written
			// straight to outputStream.
			if (message is PgpCompressedData)			
			{
				resString = ReadCompressedData((PgpCompressedData) message, verifySignature, context, keyStore, publicKeyStream, outputStream);
			}
			else if (message is PgpOnePassSignatureList)
			{
				if (verifySignature)
				{
					// VerifyOnePassSignedData receives pgpF so it can go on to read the literal
					// data and the trailing signature packets that follow the one-pass header.
					resString = VerifyOnePassSignedData((PgpOnePassSignatureList) message, pgpF, keyStore, publicKeyStream, outputStream, context);
				}
				else
				{
					// With verifySignature false, the key store and public key stream are passed
					// as null, so the signed content is still written to outputStream without any
					// key material.
					resString = VerifyOnePassSignedData((PgpOnePassSignatureList)message, pgpF, null, null, outputStream, context);
				}
			}
			else if (message is PgpSignatureList)
			{
				if (verifySignature)
				{
					resString = VerifySignedData((PgpSignatureList) message, pgpF, keyStore, publicKeyStream, outputStream, context);
				}
				else
				{
					resString = VerifySignedData((PgpSignatureList)message, pgpF, null, null, outputStream, context);
				}
			}
			else if (message is PgpLiteralData)
			{
				resString = WriteLiteralData((PgpLiteralData)message, outputStream);
			}
			else if( message == null )
			{
					throw new NonPGPDataException("File is not PGPEncrypted data");
			}
			else
			{
				throw new NonPGPDataException("File is not PGPEncrypted data: " + message);
			}

			// This check follows the dispatch so that the content has been read through the
			// decrypted stream before the modification detection data at its end is compared. A
			// failed check throws IntegrityCheckException, which its own handler rethrows; a
			// PGPException raised inside Verify is caught and dropped, and resString is still
			// returned.
			if(ed != null && ed.IsIntegrityProtected())
			{
				try
				{
					if (!ed.Verify())
					{
						LogMessage("Integrity Check Failed!");
						throw new IntegrityCheckException( "Integrity check failed during Secret Key Encryption decryption!");
					}
				}
				catch(IntegrityCheckException)
				{
					throw;
				}
				catch(PGPException)
				{
				}
			}

			return resString;			
		}

		/// <summary>
		/// Method used for decryption of PBE encrypted data (output to a folder)
		/// </summary>
		private string[] DecryptWithPasswordGetSigners( PgpEncryptedDataList dataList, bool verifySignature, string password, KeyStore keyStore, Stream publicKeyStream, string outputFolder )
		{
			// This follows the DecryptWithPassword flow but extracts files into outputFolder. Here
			// the passphrase is used as given, with no null substitution.
			Stream stream = null;
			PgpPbeEncryptedData ed = null;
			if ( dataList is PasswordEncryptedDataList )
			{
				try
				{
					LogMessage( "Symmetric PBE key algorithm is used");
					stream = ((PasswordEncryptedDataList)dataList).GetDataStream( password.ToCharArray() ); //Symmetric Key Passphrase (there is no PGPPrivateKey
				}
				catch ( PgpDataValidationException exc ) {
					throw new WrongPasswordException ( "Wrong passphrase for symmetric encryption provided.", exc.GetBaseException(  ));
				}
			} else {
				foreach(object pbe in dataList.GetEncryptedDataObjects())
				{
					if(pbe is PgpPbeEncryptedData)
					{
						LogMessage("Symmetric PBE key algorithm is used");
						ed = (PgpPbeEncryptedData) pbe;
						try
						{
							stream = ed.GetDataStream( password.ToCharArray() ); //Symmetric Key Passphrase (there is no PGPPrivateKey
							break;
						}
						catch ( PgpDataValidationException exc ) {
							throw new WrongPasswordException ( "Wrong passphrase for symmetric encryption provided.", exc.GetBaseException(  ));
						}
					}
				}
			}

			if(stream == null)
			{
				LogMessage("Encrypted data has no password. It is encrypted PK with privateKey.");
				throw new FileIsEncryptedException( "File is Encrypted with PK and you did not provide a PrivateKey and password to open it");
			}

			object message = null;
			// It starts as an empty array, not null, until a branch assigns it.
			string[] resString = new string[]{};			

			PgpObjectFactory pgpF = new PgpObjectFactory(stream);

			message = pgpF.NextPgpObject();

			if (message is PgpCompressedData)	
			{
				resString = ExtractCompressedFiles((PgpCompressedData) message, verifySignature, keyStore, publicKeyStream, outputFolder);
			}
			else if (message is PgpOnePassSignatureList)
			{
				if (verifySignature)
				{
					// A new DecryptionContext is created for each call, since this variant
					// receives none from its caller.
					resString = VerifyOnePassSignedFiles((PgpOnePassSignatureList) message, pgpF, keyStore, publicKeyStream, outputFolder, new DecryptionContext());
				}
				else
				{
					resString = VerifyOnePassSignedFiles((PgpOnePassSignatureList) message, pgpF, null, null, outputFolder, new DecryptionContext());
				}
			}
			else if (message is PgpSignatureList)
			{
				if (verifySignature)
				{
					resString = VerifySignedFiles((PgpSignatureList) message, pgpF, keyStore, publicKeyStream, outputFolder, new DecryptionContext());
				}
				else
				{
					resString = VerifySignedFiles((PgpSignatureList) message, pgpF, null, null, outputFolder, new DecryptionContext());
				}
			}
			else if (message is PgpLiteralData)
			{

				// ExtractLiteralFiles gets null as its second argument here.
				resString = ExtractLiteralFiles((PgpLiteralData)message, null, outputFolder);
			}
			else
			{
				// A null first object also lands here, and the null adds nothing to the message.
				throw new NonPGPDataException("File is not PGPEncrypted data: " + message);
			}

			// Same integrity rule as the stream variant: only a failed Verify propagates, and a
			// PGPException from Verify is dropped.
			if(ed != null && ed.IsIntegrityProtected())
			{
				try
				{
					if (!ed.Verify())
					{
						LogMessage("Integrity Check Failed!");
						throw new IntegrityCheckException( "Integrity check failed during Secret Key Encryption decryption!");
					}
				}
				catch(IntegrityCheckException)
				{
					throw;
				}
				catch(PGPException)
				{
				}
			}

			return resString;			
		}
		/// <summary>
		/// Decrypts PK encrypted data (output to a stream)
		/// </summary>
		private string DecryptWithKeyStore( PgpEncryptedDataList dataList, bool verifySignature, DecryptionContext context, KeyStore keyStore, Stream privateKeyStream, string password, Stream publicKeyStream, Stream outputStream )
		{
			LogMessage("Starting decryption..");

			// A seekable key stream is used as it is; otherwise it is copied into a MemoryStream.
			// Either way it is rewound to position 0 before the secret keys are read, which needs
			// a seekable stream.
			Stream localCleartextFS;
			if ( privateKeyStream != null )
			{
				localCleartextFS = new MemoryStream();
				if ( privateKeyStream.CanSeek )
				{
					localCleartextFS = privateKeyStream;
				}
				else
				{
					PgpConversionHelper.CopyStream( privateKeyStream, localCleartextFS );
				}
				localCleartextFS.Position = 0;
				privateKeyStream = localCleartextFS;
			}

			PgpSecretKeyRingBundle pgpSec;
			// A supplied key stream takes precedence. Without one, the KeyStore's secret bundle is
			// used, so keyStore must be non-null in that case.
			if ( privateKeyStream != null )
			{
				pgpSec = PgpConversionHelper.ReadSecretKeys( privateKeyStream, password );
			} else {
				pgpSec = keyStore.secretKeyBundle;
			}			

			//we need to iterrrate trough all Key encrypted data Objects!!!

			WrongPasswordException delayedThrowException = null;
			PgpPrivateKey sKey = null;
			PgpPublicKeyEncryptedData pbe = null;

			// keysUsed has one slot per packet in the list, pre-filled with N/A so that non-PK
			// packets still show in the error messages. For example, a list of a PBE packet
			// followed by a PK packet gives ["N/A", hex of the PK packet's KeyId].
			string[] keysUsed = new string[dataList.Count];
			FillArray(keysUsed, "N/A");
			for(int cv = 0; cv < dataList.Count; cv++)
			{
				object anyPublicKeyEncryptedPacket = dataList[cv];
				if(anyPublicKeyEncryptedPacket is PgpPublicKeyEncryptedData)
				{
					pbe = (PgpPublicKeyEncryptedData) anyPublicKeyEncryptedPacket;
					string pbeKey = KeyPairInformation.KeyIdToHex( pbe.KeyId);
					LogMessage("Checking each PK Packet to determine if we can decrypt it with private key from provided secret key ring or the one from the KeyStore:");
					// When the packet's id equals PGP_EXTENDED_KEYID, the log shows a label
					// instead of the hex id.
					LogFormatted("\tChecking if:{0}", PGPExtendedConstants.PGP_EXTENDED_KEYID.Equals(pbeKey) ? "(Used to encrypt for more than one keyID)" : pbeKey);
					keysUsed[cv] = KeyPairInformation.KeyIdToHex( pbe.KeyId);

					try
					{
						// The lookup tries the bundle chosen above first, then the KeyStore's
						// bundle. NotifyIfPrivateKeyMissing is called on the store before that
						// second lookup.
						sKey = PgpConversionHelper.FindPrivateKey(pgpSec, pbe.KeyId, password);

						if (sKey == null && keyStore != null)
						{
							keyStore.NotifyIfPrivateKeyMissing(pbe.KeyId);

							sKey = PgpConversionHelper.FindPrivateKey(keyStore.secretKeyBundle, pbe.KeyId, password);
						}
					}
					catch ( WrongPasswordException exc ) {
						sKey = null;
						delayedThrowException = exc;
					}

					// The first packet whose private key is found ends the loop and leaves pbe
					// pointing at it; otherwise pbe ends as the last PK packet seen.
					if ( sKey != null)
					{
						break;
					}
				}
			}

			// The kept password error is thrown only when no packet could be opened with any key.
			if(sKey == null && delayedThrowException != null)
			{
				throw (delayedThrowException);
			}

			// pbe is null only when the list held no PK packet at all.
			if(pbe == null)
			{
				LogMessage("Encrypted data has no PublicKeyEncrypted packet. It it Symmetric with Passphrase Based Encryption.");
				throw new FileIsPBEEncryptedException( "File is symmetric encrypted with Password Based encryption " + 
					"(with shared passphrase to encrypt and decrypt), in order to be decrypted you need to use the Password or ByteArray BasedOpen overload."
					);
			}

			if(sKey == null)
			{
				if ( privateKeyStream != null )
				{
					// When the supplied stream yields an empty secret bundle, the stream is read
					// again as public keys, to tell a public key given by mistake apart from
					// unrelated data; pRing.Count > 0 means public keys were found.
					if ( pgpSec != null && pgpSec.Count == 0 )
					{
						PgpPublicKeyRingBundle pRing = PgpConversionHelper.ReadPublicKeys(privateKeyStream);
						if (pRing.Count >0)
						{
							throw new WrongPrivateKeyException ("Can not load the privateKey:"+ 
								string.Join(",", keysUsed) +
								" since you specified a public key instead of a private one.");
						}
						throw new WrongPrivateKeyException ("Can not load the privateKey:"+ 
							string.Join(",", keysUsed ) +
							", provided private key does not match any keyID.");
					}

					// The message names only the key id of the first secret key ring, as a hint to
					// what the supplied key holds.
					string onlyAvailable = string.Empty;
					foreach(PgpSecretKeyRing sr in pgpSec.GetKeyRings())
					{
						onlyAvailable = KeyPairInformation.KeyIdToHex( sr.GetSecretKey().KeyId);
						break;
					}

					// This is reached when the supplied key ring loaded but none of its keys
					// matched a packet's id.
					throw new WrongPrivateKeyException ("Can not load the privateKey:" + 
						string.Join(",", keysUsed) + 
						 ", that was used to encrypt! (however the decryptionKey from the private key ring is keyId:" + onlyAvailable);
				}
				// Without a supplied key stream, the message lists only the packet key ids.
				throw new WrongPrivateKeyException ( "Can not load the privateKey:" + 
					string.Join(",", keysUsed) + 
					" that was used to encrypt!");
			}
			string resString = string.Empty;
			
			// The private key unlocks the session key of the chosen packet; the content dispatch
			// below is the same as in the passphrase path.
			Stream stream = pbe.GetDataStream(sKey);

			PgpObjectFactory outF = new PgpObjectFactory(stream);

			object o2 = outF.NextPgpObject();

			if (o2 is PgpCompressedData)
			{
				resString = ReadCompressedData((PgpCompressedData) o2, verifySignature, context, keyStore, publicKeyStream, outputStream);
			}
			else if (o2 is PgpOnePassSignatureList)
			{
				LogMessage("The data is OnePassed signed with signature!");
				if ( verifySignature )
				{
					resString = VerifyOnePassSignedData((PgpOnePassSignatureList) o2, outF, keyStore, publicKeyStream, outputStream, context);
				}
				else
				{
					resString = VerifyOnePassSignedData((PgpOnePassSignatureList)o2, outF, null, null, outputStream, context);
				}
			}
			else if (o2 is PgpSignatureList)
			{
				LogMessage("The data is signed with signature!");
				if ( verifySignature )
				{
					resString = VerifySignedData((PgpSignatureList) o2, outF, keyStore, publicKeyStream, outputStream, context);
				}
				else
				{
					resString = VerifySignedData((PgpSignatureList)o2, outF, null, null, outputStream, context);
				}
			}
			else if (o2 is PgpLiteralData)
			{
				resString = WriteLiteralData((PgpLiteralData)o2, outputStream);
			}
			else
			{
				throw new NonPGPDataException("File is not PGPEncrypted data: " + o2);
			}							

			// pbe cannot be null here, since that case threw above. Integrity is verified after
			// the content has been consumed, as in the passphrase path.
			if(pbe != null && ((PgpEncryptedData) pbe).IsIntegrityProtected())
			{
				try
				{
					if (!((PgpEncryptedData) pbe).Verify())
					{
						LogMessage("Integrity Check Failed!");
						throw new IntegrityCheckException( "Integrity check failed during Secret Key Encryption decryption!");
					}
				}
				catch(IntegrityCheckException)
				{
					throw;
				}
				catch(PGPException)
				{
				}
			}
			return resString;
		}

		/// <summary>
		/// Decrypts PK encrypted data (output to a folder)
		/// </summary>
		private string[] DecryptWithKeyStoreGetSigners( PgpEncryptedDataList dataList, bool verifySignature, KeyStore keyStore, Stream privateKeyStream, string password, Stream publicKeyStream, string outputFolder )
		{
			// The key stream is prepared the same way as in DecryptWithKeyStore: buffered when it
			// cannot seek, then rewound.
			Stream localCleartextFS;
			if ( privateKeyStream != null )
			{
				localCleartextFS = new MemoryStream();
				if ( privateKeyStream.CanSeek )
				{
					localCleartextFS = privateKeyStream;
				}
				else
				{
					PgpConversionHelper.CopyStream(privateKeyStream, localCleartextFS);
				}
				localCleartextFS.Position = 0;
				privateKeyStream = localCleartextFS;
			}
			
			PgpSecretKeyRingBundle pgpSec;
			if ( privateKeyStream != null )
			{
				pgpSec = PgpConversionHelper.ReadSecretKeys( privateKeyStream, password );
			} else {
				pgpSec = keyStore.secretKeyBundle;
			}


			//we need to iterrrate trough all Key encrypted data Objects!!!

			WrongPasswordException delayedThrowException = null;
			PgpPrivateKey sKey = null;
			PgpPublicKeyEncryptedData pbe = null;

			string[] keysUsed = new string[dataList.Count];
			FillArray(keysUsed, "N/A");

			// The packet scan is the same as in DecryptWithKeyStore, except that keysUsed[cv] is
			// filled before logging and reused for the log text.
			for(int cv = 0; cv < dataList.Count; cv++)
			{
				object anyPublicKeyEncryptedPacket = dataList[cv];
				if(anyPublicKeyEncryptedPacket is PgpPublicKeyEncryptedData)
				{
					pbe = (PgpPublicKeyEncryptedData) anyPublicKeyEncryptedPacket;
					keysUsed[cv] = KeyPairInformation.KeyIdToHex( pbe.KeyId);

					LogMessage("Checking each PK Packet to determine if we can decrypt it with private key from provided secret key ring or the one from the KeyStore:");
					LogFormatted("\tChecking if:{0}", PGPExtendedConstants.PGP_EXTENDED_KEYID.Equals(keysUsed[cv]) ? "(Used to encrypt for more than one keyID)" : keysUsed[cv]);
					

					try
					{
						sKey = PgpConversionHelper.FindPrivateKey(pgpSec, pbe.KeyId, password);

						if (sKey == null && keyStore != null)
						{
							keyStore.NotifyIfPrivateKeyMissing(pbe.KeyId);

							sKey = PgpConversionHelper.FindPrivateKey(keyStore.secretKeyBundle, pbe.KeyId, password);
						}
					}
					catch ( WrongPasswordException exc ) {
						sKey = null;
						delayedThrowException = exc;
					}

					if (sKey != null)
					{
						break;
					}
				}
			}

			if(sKey == null && delayedThrowException != null)
			{
				throw (delayedThrowException);
			}

			if(pbe == null)
			{
				LogMessage("Encrypted data has no PublicKeyEncrypted packet. It it Symmetric with Passphrase Based Encryption.");
				throw new FileIsPBEEncryptedException( "File is symmetric encrypted with Password Based encryption " +
					"(with shared passphrase to encrypt and decrypt), in order to be decrypted you need to use the Password or ByteArray BasedOpen overload."
					);
			}

			if(sKey == null)
			{
				if ( privateKeyStream != null )
				{
					if ( pgpSec != null && pgpSec.Count == 0 )
					{
						PgpPublicKeyRingBundle pRing = PgpConversionHelper.ReadPublicKeys(privateKeyStream);
						if (pRing.Count >0)
						{
							throw new WrongPrivateKeyException ("Can not load the privateKey:" + 
								string.Join(",", keysUsed) +
								" since you specified a public key instead of a private one.");
						}
						throw new WrongPrivateKeyException ("Can not load the privateKey:"+ 
							string.Join(",", keysUsed) +
							", provided private key does not match any keyID.");
					}
					string onlyAvailable = string.Empty;
					foreach(PgpSecretKeyRing sr in pgpSec.GetKeyRings())
					{
						onlyAvailable = KeyPairInformation.KeyIdToHex(sr.GetSecretKey().KeyId);
						break;
					}

					throw new WrongPrivateKeyException ("Can not load the privateKey:" + 
						string.Join(",", keysUsed) + 
						 ", that was used to encrypt! (however the decryptionKey from the private key ring is keyId:" + onlyAvailable);

				}
				throw new WrongPrivateKeyException ( "Can not load the privateKey:" + 
					string.Join(",", keysUsed) + 
					" that was used to encrypt!");
			}

			string[] resString = new string[]{};
			
			// Content is extracted into outputFolder; the signature helpers receive a fresh
			// DecryptionContext.
			Stream stream = pbe.GetDataStream(sKey);

			PgpObjectFactory outF = new PgpObjectFactory(stream);

			object o2 = outF.NextPgpObject();

			if (o2 is PgpCompressedData)
			{
				resString = ExtractCompressedFiles((PgpCompressedData) o2, verifySignature, keyStore, publicKeyStream, outputFolder );
			}
			else if (o2 is PgpOnePassSignatureList)
			{
				LogMessage("The data is OnePassed signed with signature!");
				if ( verifySignature )
				{
					resString = VerifyOnePassSignedFiles((PgpOnePassSignatureList) o2, outF, keyStore, publicKeyStream, outputFolder, new DecryptionContext());
				}
				else
				{
					resString = VerifyOnePassSignedFiles((PgpOnePassSignatureList)o2, outF, null, null, outputFolder, new DecryptionContext());
				}
			}
			else if (o2 is PgpSignatureList)
			{
				LogMessage("The data is signed with signature!");
				if ( verifySignature )
				{
					resString = VerifySignedFiles((PgpSignatureList) o2, outF, keyStore, publicKeyStream, outputFolder, new DecryptionContext());
				}
				else
				{
					resString = VerifySignedFiles((PgpSignatureList)o2, outF, null, null, outputFolder, new DecryptionContext());
				}
			}
			else if (o2 is PgpLiteralData)
			{
				resString = ExtractLiteralFiles((PgpLiteralData)o2, null, outputFolder);
			}
			else
			{
				throw new NonPGPDataException("File is not PGPEncrypted data: " + o2);
			}							

			if(pbe != null && ((PgpEncryptedData) pbe).IsIntegrityProtected())
			{
				try
				{
					if (!((PgpEncryptedData) pbe).Verify())
					{
						LogMessage("Integrity Check Failed!");
						throw new IntegrityCheckException( "Integrity check failed during Secret Key Encryption decryption!");
					}
				}
				catch(IntegrityCheckException)
				{
					throw;
				}
				catch(PGPException)
				{
				}
			}
			return resString;
		}

		/// <summary>
		/// Returns a ring that holds any encryption key. The break leaves only the inner loop, so
		/// the outer loop goes on and the last qualifying ring in the bundle is returned; with
		/// none, WrongPublicKeyException is thrown.
		/// </summary>
		internal PgpPublicKeyRing ReadEncryptionKeyRing( Stream publicKeyStream )
		{
			PgpPublicKeyRing pgpKey = null;
			foreach (PgpPublicKeyRing eachKey in PgpConversionHelper.ReadPublicKeys(publicKeyStream).GetKeyRings())
			{
				foreach(PgpPublicKey key in eachKey.GetPublicKeys())
				{
					if(key.IsEncryptionKey)
					{
						pgpKey = eachKey;
						break;
					}
				}
			}
			
			if (pgpKey == null)
			{
				throw new WrongPublicKeyException("Can not load a valid encryption key from the publicKeyRing.");
			}

			return pgpKey;
		}

		/// <summary>
		/// Reads a bundle from the stream and leaves the choice of key to SelectValidEncryptionKey.
		/// </summary>
		internal PgpPublicKey ReadEncryptionKey( Stream publicKeyStream )
		{
			PgpPublicKeyRingBundle pgpPubBundle = PgpConversionHelper.ReadPublicKeys(publicKeyStream);
			return SelectValidEncryptionKey(pgpPubBundle);
		}

		/// <summary>
		/// Picks the strongest usable encryption key across every ring in the bundle. Revoked or
		/// expired keys are skipped unless the ignoreRevocation or ignoreExpiration flag is set.
		/// Each skipped key replaces delayedthrow, so only the last one's exception is kept, and it
		/// is thrown only when no key was chosen.
		/// </summary>
		internal PgpPublicKey SelectValidEncryptionKey( PgpPublicKeyRingBundle pgpPubBundle) {

			Exception delayedthrow = null;
			PgpPublicKey pgpKey = null;				
			foreach(PgpPublicKeyRing ring in pgpPubBundle.GetKeyRings())
			{					
				foreach(PgpPublicKey key in ring.GetPublicKeys())
				{
					// Revocation is tested first, so a revoked key with ignoreRevocation set still
					// goes through the expiry test. Keys that cannot encrypt, such as a signing
					// master key, can also set delayedthrow here.
					if (key.IsRevoked() && !ignoreRevocation)
					{							
						LogFormatted("The key with KeyId:{0} has been revoked, encryption will fail if it is used! Create a new keyPair to use.", KeyPairInformation.KeyIdToHex(key.KeyId));
						delayedthrow = new KeyIsRevokedException ( 
							"The key with KeyID:" + KeyPairInformation.KeyIdToHex(key.KeyId) +
							" with algorithm:" + GetFirstUserId(key) +
							" use master key to add new subkeys (and possible assign all other subkeys to be superseded by the new key) "+
							"generate new keypair, if you prefer you can manually call any of the overloads on the KeyStore down below.");							
					}
					else
						if ( key.CreationTime.AddDays( KeyPairInformation.GetValidDays( key ) ) < DateTime.Now && !ignoreExpiration)
					{

						// Expiry is the creation time plus GetValidDays days, compared with local
						// DateTime.Now. For example, a key created 100 days ago with 30 valid days
						// fails this test.
						LogFormatted("The key with KeyId:{0} has expired, encryption will fail if it is used! Create a new keyPair to use.", KeyPairInformation.KeyIdToHex(key.KeyId));
						delayedthrow = new KeyIsExpiredException( 
							"The key with KeyID:" + KeyPairInformation.KeyIdToHex(key.KeyId) +
							" with algorithm:" + GetFirstUserId(key) +
							" has expired, user master key to add new subkeys, generate new keypair, if you prefer you can manually call any of the overloads"+
							" on the KeyStore down below.");							
					}
					else
						if (key.IsEncryptionKey)
					{
						// Only a strictly greater bit strength replaces the choice, so among equal
						// strengths the first one met is kept. For example, keys of 2048, 4096 and
						// 4096 bits select the first 4096-bit key.
						if (pgpKey == null || key.BitStrength > pgpKey.BitStrength)                                                 
						{
							pgpKey = key;
						}
					}
				}										
			}

			// A revoked or expired key is reported in preference to the generic error, so the
			// caller learns why no key qualified.
			if (pgpKey == null)
			{
				if ( delayedthrow != null ) 
				{
					throw delayedthrow;
				}
				throw new WrongPublicKeyException("Can not load a valid encryption key from the provided publicKeyBundle, please verify that you used the right keyring.");
			}
			return pgpKey;
		}

		/// <summary>
		/// Returns encryption keys for each key id, followed by any additional decryption keys
		/// </summary>
		internal PgpPublicKey[] GetPublicKeysByKeyIds( KeyStore map, long[] keyIds ){
			int i;
			// The result is ordered per id: that id's encryption key, then its ADK keys. For
			// example, ids A and B with one ADK X on A give [key of A, key of X, key of B].
			IList encrPubKeys = PgpConversionHelper.CreateList();
			foreach(long l in keyIds)
			{
				// SelectEncryptionKey prefers the key whose id equals l, and checks expiry and
				// revocation on the key it returns.
				PgpPublicKeyRing pgpPub = map.GetPublicKeyRingByKeyId(l);	
				PgpPublicKey pgpKey = SelectEncryptionKey( pgpPub, l );			

				//adk Section

				KeyPairInformation[] adkPair = new KeyPairInformation[]{};
				if ( includeAdkKeys ) {
					adkPair = map.GetKnownAdkKeys( l );
				}

				encrPubKeys.Add( pgpKey ); 			
				for ( i = 0; i < adkPair.Length; i++) {
					// Each ADK ring goes through SelectValidEncryptionKey, and the chosen key is
					// then passed to CheckKeyExpiry and CheckKeyRevocation.
					PgpPublicKey pgpAdkKey = SelectValidEncryptionKey( adkPair[i].PublicRing);																
					CheckKeyExpiry( pgpAdkKey );
					CheckKeyRevocation( pgpAdkKey );
					encrPubKeys.Add( pgpAdkKey ); //Add the addtional key to the list
				}				
			}
			return PgpConversionHelper.ToTypedArray<PgpPublicKey>(encrPubKeys);
		}		

		internal PgpPublicKey[] GetPublicKeysByKeyId( KeyStore map, long keyId ){
			PgpPublicKeyRing pgpPub = map.GetPublicKeyRingByKeyId(keyId);	
			PgpPublicKey pgpKey = SelectEncryptionKey( pgpPub, keyId );			

			//adk Section
			KeyPairInformation[] adkPair = new KeyPairInformation[]{};
			if ( includeAdkKeys ) {
				adkPair = map.GetKnownAdkKeys( keyId );
			}							
			// Slot 0 holds the main key; slots 1 to n hold the ADK keys in the order
			// GetKnownAdkKeys returned them.
			PgpPublicKey[] k = new PgpPublicKey[ 1 + adkPair.Length ];
			k[0] = pgpKey;
			for ( int i = 0; i < adkPair.Length; i++) {
				k[i + 1] = SelectValidEncryptionKey( adkPair[i].PublicRing); //Add the additional keys
				CheckKeyExpiry( k[i + 1] );
				CheckKeyRevocation( k[i + 1] );
			}			
			return k;
		}

		internal PgpPublicKey[] GetPublicKeysByHexIds( KeyStore map, string[] userIds ){
			int i;
			IList encrPubKeys = PgpConversionHelper.CreateList();
			foreach(string k in userIds)
			{
				// Rings are looked up with GetPublicKeyRing by the given strings. The ADK lookup
				// uses the key id of the ring's master key from GetPublicKey().
				PgpPublicKeyRing pgpPub = map.GetPublicKeyRing(k);	
				PgpPublicKey pgpKey = GetEncryptionKey( pgpPub );			

				//adk Section

				KeyPairInformation[] adkPair = new KeyPairInformation[]{};
				if ( includeAdkKeys ) {
					adkPair = map.GetKnownAdkKeys( pgpPub.GetPublicKey().KeyId );
				}

				encrPubKeys.Add( pgpKey ); 			
				for ( i = 0; i < adkPair.Length; i++) {
					PgpPublicKey pgpAdkKey = SelectValidEncryptionKey( adkPair[i].PublicRing);																
					CheckKeyExpiry( pgpAdkKey );
					CheckKeyRevocation( pgpAdkKey );
					encrPubKeys.Add( pgpAdkKey ); //Add the addtional key to the list
				}				
			}
			return PgpConversionHelper.ToTypedArray<PgpPublicKey>(encrPubKeys);
		}		

		/// <summary>
		/// Single-id form of GetPublicKeysByHexIds; like GetPublicKeysByKeyId, it returns an array
		/// sized 1 plus the ADK count.
		/// </summary>
		internal PgpPublicKey[] GetPublicKeysByHexId( KeyStore map, string userId ) {
			PgpPublicKeyRing pgpPub = map.GetPublicKeyRing(userId);
			PgpPublicKey pgpKey = GetEncryptionKey( pgpPub );			

			//adk Section
			KeyPairInformation[] adkPair = new KeyPairInformation[]{};
			if ( includeAdkKeys ) {
				adkPair = map.GetKnownAdkKeys( pgpPub.GetPublicKey().KeyId );
			}							
			PgpPublicKey[] k = new PgpPublicKey[ 1 + adkPair.Length ];
			k[0] = pgpKey;
			for ( int i = 0; i < adkPair.Length; i++) {
				k[i + 1] = SelectValidEncryptionKey( adkPair[i].PublicRing); //Add the additional keys
				CheckKeyExpiry( k[i + 1] );
				CheckKeyRevocation( k[i + 1] );
			}			
			return k;
		}

		/// <summary>
		/// An encryption key whose id equals keyId is taken at once; otherwise the strongest
		/// encryption key in the ring is kept as a fallback, and an exact match met later still
		/// replaces it. For example, a ring with a signing master key M and encryption subkeys of
		/// 2048 and 3072 bits, asked for M, returns the 3072-bit subkey.
		/// </summary>
		internal PgpPublicKey SelectEncryptionKey( PgpPublicKeyRing pgpPub, long keyId )
		{

			PgpPublicKey pgpKey = null;			
			foreach(PgpPublicKey key in pgpPub.GetPublicKeys())
			{					
				if (key.IsEncryptionKey)
				{
					if ( key.KeyId == keyId )
					{
						pgpKey = key;
						break;
					} else {
						if (pgpKey == null || key.BitStrength > pgpKey.BitStrength)                                                 
						{
							pgpKey = key;
						}
					}
				}
			}

			if (pgpKey == null)
			{
				throw new WrongPublicKeyException("Can not load a valid encryption key from the provided publicKeyBundle, please verify that you used the right keyring.");
			}
			// The checks run only on the final choice, not on the keys passed over in the loop.
			CheckKeyExpiry( pgpKey );
			CheckKeyRevocation( pgpKey );
			return pgpKey;
		}

		/// <summary>
		/// Returns the first user id of the key, or the empty string when the key has none.
		/// </summary>
		internal string GetFirstUserId( PgpPublicKey pgpKey ) {
			IEnumerator enumerator = pgpKey.GetUserIds().GetEnumerator();
			if (enumerator.MoveNext())
			{
				return (string)enumerator.Current;
			}
			return string.Empty;
		}
	}
}
