/*
 * Inspects OpenPGP data without writing out its content. It reports whether a message is
 * public-key encrypted, passphrase encrypted or signed only, and lists recipient key ids, signer
 * key ids, signature details, revocation signatures and the names of enclosed files. Every public
 * entry point follows the same path: it wraps the input with PgpUtilities.GetDecoderStream so
 * armored and binary input both work, reads the first packet object, skips one marker packet, then
 * branches on the object's type. Encrypted lists are opened with a secret key taken from either a
 * key stream or a KeyStore. Private helpers then walk the decrypted packets, descending one level
 * into compressed data and, for one-pass signed data, reading past the literal data to reach the
 * trailing signatures.
 */
using System;
using System.Collections;
using System.IO;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Utilities.IO;

using CalvoRia.BC;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Tar;

namespace CalvoRia.Pgp.Inspect
{
	/// <summary>
	/// Holds no fields, so each call builds its own factories and streams and calls do not affect
	/// one another.
	/// </summary>
	[Serializable()]
	public class PGPInspectLib
	{
		public PGPInspectLib ()
		{
		}

		/// <summary>
		/// Returns true when the first non-marker object is an encrypted data list holding at least
		/// one public-key encrypted session packet. A list with only passphrase packets, or any
		/// other first object such as compressed or signed data, returns false.
		/// </summary>
		public bool IsPublicKeyEncrypted (Stream encryptedStream)
		{
			// The cleaned stream replaces the parameter, so all later reads go through
			// BaseLib.CleanAsciiStream's result.
			encryptedStream = BaseLib.CleanAsciiStream (encryptedStream);

			Stream s = PgpUtilities.GetDecoderStream (encryptedStream);

			PgpObjectFactory pgpF = new PgpObjectFactory (s);
			object o = null;
			// If NextPgpObject throws, the assignment never completes, so o is still null in the
			// handler and the first branch turns the read failure into a NonPGPDataException
			// wrapping the original error.
			try {
				o = pgpF.NextPgpObject ();
			} catch (IOException e) {
				if (o == null)
					throw new NonPGPDataException ("The supplied data is not a valid OpenPGP message", e);
				throw e;
			}

			//
			// the first object might be a PGP marker packet.
			//
			if (o is PgpMarker) {
				// Only one marker is skipped. At end of input o becomes null, which matches none
				// of the branches below, so the method returns false.
				o = pgpF.NextPgpObject ();
			}

			if (o is PgpEncryptedDataList) {
				PgpEncryptedDataList enc = (PgpEncryptedDataList)o;

				// Passphrase packets in the same list are passed over, and the first public-key
				// packet ends the scan.
				foreach (object obj in enc.GetEncryptedDataObjects()) {
					if (obj is PgpPublicKeyEncryptedData)
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Same shape as IsPublicKeyEncrypted, but it reads with PgpObjectFactory2 and answers for
		/// passphrase encryption instead. A message encrypted to both a passphrase and a public key
		/// makes both checks return true.
		/// </summary>
		public bool IsPBEEncrypted (Stream encryptedStream)
		{
			Stream s = PgpUtilities.GetDecoderStream (encryptedStream);

			PgpObjectFactory2 pgpF = new PgpObjectFactory2 (s);
			object o = null;
			try {
				o = pgpF.NextPgpObject ();
			} catch (IOException e) {
				if (o == null)
					throw new NonPGPDataException ("The supplied data is not a valid OpenPGP message", e);
				throw e;
			}

			//
			// the first object might be a PGP marker packet.
			//
			if (o is PgpMarker) {
				o = pgpF.NextPgpObject ();
			}

			if (o is PgpEncryptedDataList) {
				PgpEncryptedDataList enc = (PgpEncryptedDataList)o;
				foreach (object obj in enc.GetEncryptedDataObjects()) {
					if (obj is PgpPbeEncryptedData)
						return true;
				}
			} else if (o is Pgp2xPbeEncryptedData) {
				// This object comes straight from the factory rather than from inside an encrypted
				// list, so it is tested on its own.
				return true;
			}
			return false;
		}

		/// <summary>
		/// Detects if a file is only signed, without encryption.
		/// </summary>
		/// <param name="signedStream">Stream with the decrypted data.</param>
		/// <returns>True if contains signatures.</returns>
		public bool IsSignedOnly (Stream signedStream)
		{
			// For armored input the decoder returns an ArmoredInputStream, which lets the
			// clear-signed form be detected before any packet parsing; that form counts as signed
			// only without looking further.
			Stream s = PgpUtilities.GetDecoderStream (signedStream);

			if (s is ArmoredInputStream) {
				ArmoredInputStream smAIn = (ArmoredInputStream)s;
				if (smAIn.IsClearText()) {
					// stream is in CLEARTEXT FORMAT!
					return true;
				}
			}

			PgpObjectFactory2 pgpFact = new PgpObjectFactory2 (s);
			object o = null;
			try
			{
				o = pgpFact.NextPgpObject ();
			} catch (IOException e)
			{
				if (o == null)
					throw new NonPGPDataException ("The supplied data is not a valid OpenPGP message", e);
				throw e;
			}

			//
			// the first object might be a PGP marker packet.
			//
			if (o is PgpMarker) {
				o = pgpFact.NextPgpObject();
			}

			// Top-level one-pass lists (signatures after the data) and plain signature lists
			// (signatures before the data) both mean signed without encryption. An encrypted list
			// or a bare literal packet falls through to false.
			if (o is PgpOnePassSignatureList || o is PgpSignatureList) {
				return true;
			} else if (o is PgpCompressedData) {
				PgpCompressedData cData = (PgpCompressedData)o;

				Stream dataStreamCompressed2 = null;
				try {
					dataStreamCompressed2 = cData.GetDataStream ();
				} catch (PgpException pe) {
					// BouncyCastle's PgpException is rethrown as the library's own exception type
					// through BaseLib.newPGPException.
					throw BaseLib.newPGPException (pe);
				}
				// Only the first object inside the compressed data is tested. A compressed packet
				// nested inside another is not opened, so that case reports false.
				PgpObjectFactory facCompressed2 = new PgpObjectFactory (dataStreamCompressed2);
				object oCompressed = facCompressed2.NextPgpObject();
				if (oCompressed is PgpOnePassSignatureList || oCompressed is PgpSignatureList) {
					return true;
				}
			}

			return false;
		}


		/// <summary>
		/// Accepts a file name or ASCII armored text, as resolved by BaseLib.ReadFileOrAsciiString.
		/// The stream it opens is disposed when the overload below returns or throws.
		/// </summary>
		public long [] ListEncryptionKeyIds (string encryptedString) {

			// the string may be a file name or ASCII armored data
			using (Stream encryptedStream = BaseLib.ReadFileOrAsciiString(encryptedString, "encryptedString")) {
				return ListEncryptionKeyIds(encryptedStream);
			}
		}

		/// <summary>
		/// Returns the key id of each public-key encrypted session packet, in the order the packets
		/// appear. Passphrase packets are not listed, and any first object other than an encrypted
		/// list gives an empty array. Duplicates are kept, so two packets for the same key give
		/// that id twice.
		/// </summary>
		public long [] ListEncryptionKeyIds (Stream encryptedStream) {

			encryptedStream = BaseLib.CleanAsciiStream (encryptedStream);

			Stream s = PgpUtilities.GetDecoderStream (encryptedStream);

			PgpObjectFactory2 pgpF = new PgpObjectFactory2 (s);
			object o = null;
			try {
				o = pgpF.NextPgpObject ();
			} catch (IOException e) {
				if (o == null)
					throw new NonPGPDataException ("The supplied data is not a valid OpenPGP message", e);
				throw e;
			}

			//
			// the first object might be a PGP marker packet.
			//
			if (o is PgpMarker) {
				o = pgpF.NextPgpObject ();
			}

			// generate array list
			IList arl = BaseLib.CreateArrayList ();

			if (o is PgpEncryptedDataList) {
				PgpEncryptedDataList enc = (PgpEncryptedDataList)o;

				foreach (object obj in enc.GetEncryptedDataObjects()) {
					if (obj is PgpPublicKeyEncryptedData) {
						PgpPublicKeyEncryptedData pbe = (PgpPublicKeyEncryptedData)obj;
						// KeyId is a long, stored boxed in the non-generic list and unboxed by the
						// cast in the copy loop below.
						arl.Add (pbe.KeyId);
					}
				}
			}
			// convert list to array
			long [] toReturn = new long [arl.Count];
			// Copies the ids in list order: ids A then B give {A, B}, and no matches give a
			// zero-length array.
			for (int i=0; i<arl.Count; i++)
				toReturn [i] = (long)arl [i];

			return toReturn;
		}


		/// <summary>
		/// Converts the text to bytes with BaseLib.AsciiGetBytes and parses it as a certificate
		/// stream; the memory stream is disposed afterwards.
		/// </summary>
		public SignatureItem[] ListRevocationCertificateText(String revocationCertificateText)
		{
			using (Stream revocationCertificateStream = new MemoryStream(BaseLib.AsciiGetBytes(revocationCertificateText))) {
				return ListRevocationCertificateStream(revocationCertificateStream);
			}
		}

		/// <summary>
		/// Reads and returns the revocation signatures inside the revocation certificate.
		/// </summary>
		/// <param name="revocationCertificateStream">The stream with the revocation certificate.</param>
		/// <returns>Array of the revocation signatures in this certificate.</returns>
		public SignatureItem[] ListRevocationCertificateStream(Stream revocationCertificateStream)
		{
			Stream inputStream = PgpUtilities.GetDecoderStream(revocationCertificateStream);

			PgpObjectFactory2 pgpFact = new PgpObjectFactory2(inputStream);
			Object o = null;
			try
			{
				// As in the other readers, o is still null when this throws, so the data is
				// reported as not OpenPGP.
				o = pgpFact.NextPgpObject();
			}
			catch(IOException ex)
			{
				if (o == null)
					throw new NonPGPDataException ("The supplied data is not a valid OpenPGP message", ex);

				throw new PGPException(ex.Message, ex);
			}

			//
			// the first object might be a PGP marker packet.
			//
			if (o is PgpMarker)
				o = pgpFact.NextPgpObject();

			// From a signature list only KeyRevocation signatures are kept, each built by
			// CreateSignatureItem so a hashed signer user id is included. Other types, including
			// subkey revocations, are dropped: a list holding one key revocation and one
			// certification gives one item.
			if (o is PgpSignatureList) {
				PgpSignatureList revocationList = o as PgpSignatureList;

				IList toReturn = BaseLib.CreateArrayList ();
				for(int i=0; i != revocationList.Count; i++)
					if (revocationList[i].SignatureType == PgpSignature.KeyRevocation)
						toReturn.Add(CreateSignatureItem(revocationList[i]));

				return BaseLib.ToArray<SignatureItem>(toReturn);
			}
			else if (o is PgpSignature)
			{
				PgpSignature sig = o as PgpSignature;

				// A single signature object is accepted for both key and subkey revocations, but
				// its item carries only the key id and creation time, without the user id lookup.
				if (sig.SignatureType == PgpSignature.KeyRevocation
					|| sig.SignatureType == PgpSignature.SubkeyRevocation)
				{
					SignatureItem item = new SignatureItem(sig.KeyId, sig.CreationTime);
					return new SignatureItem[] { item };
				}
			}

			// Anything else, including a single signature of another type, yields an empty array
			// rather than an error.
			return new SignatureItem[] { };
		}


		/// <summary>
		/// Despite the name, returns signer key ids by delegating to ListSigningKeyIds with no
		/// private key, so encrypted input ends in WrongPrivateKeyException.
		/// </summary>
		public long [] ListSignatures(Stream signedOnlyStream) {
			return ListSigningKeyIds (signedOnlyStream, (Stream)null, null);
		}

		/// <summary>
		/// Lists the signatures of a message, decrypting it with a private key stream if needed.
		/// </summary>
		public SignatureItem[] ListSignatures (Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword) {
			// Dispatches on the first non-marker object. Encrypted lists are decrypted with the
			// supplied key stream, compressed data is opened, and top-level one-pass or plain
			// signature lists are read directly. Each path yields items with key id, creation time
			// and any hashed signer user id.
			Stream s = PgpUtilities.GetDecoderStream (encryptedStream);
			PgpObjectFactory2 pgpF = new PgpObjectFactory2 (s);

			object o = null;
			try {
				o = pgpF.NextPgpObject ();
			} catch (IOException e) {
				if (o == null)
					throw new NonPGPDataException ("The supplied data is not a valid OpenPGP message", e);
				throw new PGPException (e.Message, e);
			}

			//
			// the first object might be a PGP marker packet.
			//
			if (o is PgpMarker) {
				o = pgpF.NextPgpObject ();
			}

			if (o is PgpEncryptedDataList) {
				PgpEncryptedDataList enc = (PgpEncryptedDataList)o;

				try {

					// The null check sits inside the try, but WrongPrivateKeyException is not a
					// SignatureException, so it reaches the caller; only unencrypted input can be
					// listed without a key.
					if (privateKeyStream == null) {
						throw new WrongPrivateKeyException ("The private key stream parameter is null!");
					}

					// A SignatureException from the helper is swallowed by the handler below, so
					// control falls through to the empty-array return at the end.
					return ListSignaturesFromEncryptedData(enc, null, privateKeyStream, privateKeyPassword, null);
				} catch (Org.BouncyCastle.Security.SignatureException ) {
					//  ignore that here, we want details on sig at least
				}
			} else if (o is PgpCompressedData) {
				try {
					return ListSignaturesFromCompressedData((PgpCompressedData)o);
				} catch (Org.BouncyCastle.Security.SignatureException ) {
					//  ignore that here, we want details on sig at least
				}
			} else if (o is PgpOnePassSignatureList) {
				// The same factory is passed on because a one-pass message's signatures follow its
				// literal data in this stream, so the helper must keep reading from where this
				// read stopped.
				return ListSignaturesFromOnePassSignatureList(pgpF, (PgpOnePassSignatureList)o);
			} else if (o is PgpSignatureList) {
				return ListSignaturesFromSignatureList((PgpSignatureList)o);
			}

			// Reached for an unrecognised first object, for null at end of input, or after a
			// swallowed SignatureException.
			return new SignatureItem[] {};
		}

		/// <summary>
		/// Lists the signatures of a message, decrypting it with a key from the key store if needed.
		/// </summary>
		public SignatureItem[] ListSignatures (Stream encryptedStream, KeyStore keyStore, string privateKeyPassword) {
			// Same dispatch as the key stream overload, but the secret key rings come from the
			// KeyStore. The store is consulted only when the message is encrypted.
			Stream s = PgpUtilities.GetDecoderStream (encryptedStream);
			PgpObjectFactory2 pgpF = new PgpObjectFactory2 (s);

			object o = null;
			try {
				o = pgpF.NextPgpObject ();
			} catch (IOException e) {
				if (o == null)
					throw new NonPGPDataException ("The supplied data is not a valid OpenPGP message", e);
				throw new PGPException (e.Message, e);
			}

			//
			// the first object might be a PGP marker packet.
			//
			if (o is PgpMarker) {
				o = pgpF.NextPgpObject ();
			}

			if (o is PgpEncryptedDataList) {
				PgpEncryptedDataList enc = (PgpEncryptedDataList)o;

				try {
					return ListSignaturesFromEncryptedData(enc, keyStore, null, privateKeyPassword, null);
				} catch (Org.BouncyCastle.Security.SignatureException ) {
					//  ignore that here, we want details on sig at least
				}
			} else if (o is PgpCompressedData) {
				try {
					return ListSignaturesFromCompressedData((PgpCompressedData)o);
				} catch (Org.BouncyCastle.Security.SignatureException ) {
					//  ignore that here, we want details on sig at least
				}
			} else if (o is PgpOnePassSignatureList) {
				return ListSignaturesFromOnePassSignatureList(pgpF, (PgpOnePassSignatureList)o);
			} else if (o is PgpSignatureList) {
				return ListSignaturesFromSignatureList((PgpSignatureList)o);
			}

			return new SignatureItem[] {};
		}


		/// <summary>
		/// Single-argument form for unencrypted input; an encrypted message throws
		/// WrongPrivateKeyException because no key stream is given.
		/// </summary>
		public long [] ListSigningKeyIds (Stream signedOnlyStream) {
			return ListSigningKeyIds (signedOnlyStream, (Stream)null, null);
		}

		/// <summary>
		/// Lists the signing key ids of a message, decrypting it with a private key stream if needed.
		/// </summary>
		public long[] ListSigningKeyIds (Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword)
		{
			// Mirrors ListSignatures but returns raw key ids. For one-pass lists the ids come from
			// the one-pass packets themselves, so the factory is not passed on and the literal
			// data is never read.
			Stream s = PgpUtilities.GetDecoderStream (encryptedStream);
			PgpObjectFactory2 pgpF = new PgpObjectFactory2 (s);

			object o = null;
			try {
				o = pgpF.NextPgpObject ();
			} catch (IOException e) {
				if (o == null)
					throw new NonPGPDataException ("The supplied data is not a valid OpenPGP message", e);
				throw new PGPException (e.Message, e);
			}

			//
			// the first object might be a PGP marker packet.
			//
			if (o is PgpMarker) {
				o = pgpF.NextPgpObject ();
			}

			if (o is PgpEncryptedDataList) {
				PgpEncryptedDataList enc = (PgpEncryptedDataList)o;

				try {

					if (privateKeyStream == null) {
						throw new WrongPrivateKeyException ("The private key stream parameter is null!");
					}

					return ListSigningKeysFromEncryptedData (enc, null, privateKeyStream, privateKeyPassword, null);
				} catch (Org.BouncyCastle.Security.SignatureException ) {
					//  ignore that here, we want details on sig at least
				}
			} else if (o is PgpCompressedData) {
				try {
					return ListSigningKeysFromCompressedData ((PgpCompressedData)o);
				} catch (Org.BouncyCastle.Security.SignatureException ) {
					//  ignore that here, we want details on sig at least
				}
			} else if (o is PgpOnePassSignatureList) {
				return ListSigningKeysFromOnePassSignatureList ((PgpOnePassSignatureList)o);
			} else if (o is PgpSignatureList) {
				return ListSigningKeysFromSignatureList ((PgpSignatureList)o);
			}

			return new long[] {};
		}

		/// <summary>
		/// Lists the signing key ids of a message, decrypting it with a key from the key store if needed.
		/// </summary>
		public long[] ListSigningKeyIds (Stream encryptedStream, KeyStore keyStore, string privateKeyPassword)
		{
			// KeyStore form of the key id listing; its branches match the key stream overload,
			// with the secret key rings taken from the store.
			Stream s = PgpUtilities.GetDecoderStream (encryptedStream);
			PgpObjectFactory2 pgpF = new PgpObjectFactory2 (s);

			object o = null;
			try {
				o = pgpF.NextPgpObject ();
			} catch (IOException e) {
				if (o == null)
					throw new NonPGPDataException ("The supplied data is not a valid OpenPGP message", e);
				throw new PGPException (e.Message, e);
			}

			//
			// the first object might be a PGP marker packet.
			//
			if (o is PgpMarker) {
				o = pgpF.NextPgpObject ();
			}

			if (o is PgpEncryptedDataList) {
				PgpEncryptedDataList enc = (PgpEncryptedDataList)o;

				try {
					return ListSigningKeysFromEncryptedData (enc, keyStore, null, privateKeyPassword, null);
				} catch (Org.BouncyCastle.Security.SignatureException ) {
					//  ignore that here, we want details on sig at least
				}
			} else if (o is PgpCompressedData) {
				try {
					return ListSigningKeysFromCompressedData ((PgpCompressedData)o);
				} catch (Org.BouncyCastle.Security.SignatureException ) {
					//  ignore that here, we want details on sig at least
				}
			} else if (o is PgpOnePassSignatureList) {
				return ListSigningKeysFromOnePassSignatureList ((PgpOnePassSignatureList)o);
			} else if (o is PgpSignatureList) {
				return ListSigningKeysFromSignatureList ((PgpSignatureList)o);
			}

			return new long[] {};
		}


		/// <summary>
		/// The private key file is opened before the data file, so a missing key file fails before
		/// the message is touched; both files are closed when listing ends.
		/// </summary>
		public ContentItem [] ListOpenPgpFile(String fileName, String privateKeyFileName, String privateKeyPassword)
		{
			using (Stream te = File.OpenRead (privateKeyFileName)) {
				using (Stream inputStream = File.OpenRead (fileName)) {
					return ListOpenPgpStream (inputStream, te, privateKeyPassword);
				}
			}
		}

		/// <summary>
		/// Opens only the message file; the secret keys come from the store.
		/// </summary>
		public ContentItem [] ListOpenPgpFile(String fileName, KeyStore keyStore, string privateKeyPassword)
		{
			using (Stream inputStream = File.OpenRead (fileName)) {
				return ListOpenPgpStream (inputStream, keyStore, privateKeyPassword);
			}
		}

		/// <summary>
		/// Lists the files contained in an OpenPGP message, decrypting it with a private key stream if needed.
		/// </summary>
		public ContentItem [] ListOpenPgpStream (Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword)
		{
			// Lists file names and modification times. A literal packet yields one entry, or one
			// entry per archive member when its name ends in .tar. The hasSignature result is
			// discarded.
			Stream s = PgpUtilities.GetDecoderStream (encryptedStream);

			PgpObjectFactory pgpF = new PgpObjectFactory (s);
			object o = null;
			try {
				o = pgpF.NextPgpObject ();
			} catch (IOException e) {
				if (o == null)
					throw new NonPGPDataException ("The supplied data is not a valid OpenPGP message", e);
				throw new PGPException (e.Message, e);
			}

			//
			// the first object might be a PGP marker packet.
			//
			if (o is PgpMarker) {
				o = pgpF.NextPgpObject ();
			}

			bool hasSignature = false;
			ContentItem [] toReturn = new ContentItem[]{};

			if (o is PgpEncryptedDataList) {
				PgpEncryptedDataList enc = (PgpEncryptedDataList)o;

				try {
					// Passing false for signature verification makes the helpers call the
					// signed-data readers with null key store and public key stream.
					toReturn = AnalyzeEncryptedData(enc, false, out hasSignature, null, privateKeyStream, privateKeyPassword, null);
				} catch (Org.BouncyCastle.Security.SignatureException ) {
					//  ignore that here, we want details on sig at least
				}
			} else if (o is PgpCompressedData) {
				try {
					toReturn = AnalyzeCompressedData((PgpCompressedData)o, false, out hasSignature, null, null);
				} catch (Org.BouncyCastle.Security.SignatureException ) {
					//  ignore that here, we want details on sig at least
				}
			} else {
				// Unlike the signature listings, any other first object, including an unencrypted
				// signed or literal message, is rejected here with its type name.
				throw new PGPException ("Unknown message format: " + o.GetType().FullName);
			}

			return toReturn;
		}


		/// <summary>
		/// KeyStore form of the listing: same branches as the key stream overload, with the secret
		/// key rings taken from the store.
		/// </summary>
		public ContentItem [] ListOpenPgpStream (Stream encryptedStream, KeyStore keyStore, string privateKeyPassword) {
			Stream s = PgpUtilities.GetDecoderStream (encryptedStream);

			PgpObjectFactory pgpF = new PgpObjectFactory (s);
			object o = null;
			try {
				o = pgpF.NextPgpObject ();
			} catch (IOException e) {
				if (o == null)
					throw new NonPGPDataException ("The supplied data is not a valid OpenPGP message", e);
				throw new PGPException (e.Message, e);
			}

			// the first object might be a PGP marker packet.
			if (o is PgpMarker) {
				o = pgpF.NextPgpObject ();
			}

			bool hasSignature = false;
			ContentItem [] toReturn = new ContentItem[]{};

			if (o is PgpEncryptedDataList) {
				PgpEncryptedDataList enc = (PgpEncryptedDataList)o;

				try {
					toReturn = AnalyzeEncryptedData(enc, false, out hasSignature, keyStore, null, privateKeyPassword, null);
				} catch (Org.BouncyCastle.Security.SignatureException ) {
					//  ignore that here, we want details on sig at least
				}
			} else if (o is PgpCompressedData) {
				try {
					toReturn = AnalyzeCompressedData((PgpCompressedData)o, false, out hasSignature, null, null);
				} catch (Org.BouncyCastle.Security.SignatureException ) {
					//  ignore that here, we want details on sig at least
				}
			} else {
				throw new PGPException ("Unknown message format: " + o.GetType().FullName);
			}

			return toReturn;
		}


		public SignatureItem[] ListDetachedSignatureFile(string detachedSignatureFile)
		{
			using (Stream inputStream = File.OpenRead(detachedSignatureFile))
			{
				return ListDetachedSignatureStream(inputStream);
			}
		}

		/// <summary>
		/// In this stream you expect to have PgpSignatureList to read
		/// </summary>
		/// <param name="detachedSignatureStream">The stream with the detached signature.</param>
		/// <returns>The signatures contained in the stream.</returns>
		public SignatureItem[] ListDetachedSignatureStream(Stream detachedSignatureStream)
		{
			// Expects a detached signature, so the first object must be a signature list. No
			// marker packet is skipped here, and any read error or other object is reported as
			// NonPGPDataException.
			Stream s = PgpUtilities.GetDecoderStream(detachedSignatureStream);

			PgpObjectFactory pgpF = new PgpObjectFactory(s);
			Object o = null;
			try
			{
				o = pgpF.NextPgpObject();
			}
			catch(IOException e)
			{
				throw new NonPGPDataException ("The supplied data is not a valid OpenPGP message", e);
			}

			if (o is PgpSignatureList) {
				PgpSignatureList pList = (PgpSignatureList)o;
				// Produces one item per signature, in list order, each with the signer user id
				// when its hashed subpackets carry one.
				SignatureItem[] toReturn = new SignatureItem[pList.Count];
				for(int i=0; i<pList.Count; i++)
					toReturn[i] = CreateSignatureItem (pList[i]);

				return toReturn;
			} else {
				throw new NonPGPDataException ("Unknown message format: " + o);
			}
		}



		//----------------------------------------------
		private ContentItem[] AnalyzeEncryptedData (PgpEncryptedDataList enc, bool signatureVerify, out bool hasSignature,
			KeyStore keyStore, Stream privateKeyStream, string passwd, Stream publicKeyStream)
		{
			// Starts false and becomes true only on a signed path, including one reached through
			// AnalyzeCompressedData.
			hasSignature = false;

			PgpSecretKeyRingBundle secBundle;
			// A key stream takes precedence over the KeyStore. The passphrase is used both when
			// building the bundle and when extracting the private key.
			if (privateKeyStream != null) {
				secBundle = BaseLib.CreatePgpSecretKeyRingBundle (privateKeyStream, passwd);
			} else {
				secBundle = keyStore.secCollection;
			}

			PgpPrivateKey privateKey = null;
			PgpPublicKeyEncryptedData pbe = null;
			// The first public-key packet whose secret key is in the bundle wins, and passphrase
			// packets are skipped. For packets addressed to keys A then B where only B is held,
			// pbe ends at B's packet and privateKey is B's key.
			foreach (object pbeObj in enc.GetEncryptedDataObjects()) {
				if (pbeObj is PgpPublicKeyEncryptedData) {
					pbe = (PgpPublicKeyEncryptedData)pbeObj;

					privateKey = BaseLib.GetPrivateKey (secBundle, pbe.KeyId, passwd);
					if (privateKey != null) {
						break;
					}
				}
			}

			// No match, which includes an encrypted list holding only passphrase packets, is
			// reported as WrongPrivateKeyException.
			if (privateKey == null) {
				throw new WrongPrivateKeyException ("Secret key for message not found.");
			}
			Stream clear = pbe.GetDataStream (privateKey);

			PgpObjectFactory fact = new PgpObjectFactory (clear);
			// Only the first decrypted object decides the path: compressed data is unpacked
			// further, one-pass signed data is read past its list, and a literal packet is listed
			// directly.
			object message = fact.NextPgpObject ();

			if (message is PgpCompressedData) {
				return AnalyzeCompressedData ((PgpCompressedData)message, signatureVerify, out hasSignature, keyStore, publicKeyStream);
			} else if (message is PgpOnePassSignatureList) {
				hasSignature = true;
				if (signatureVerify) {
					return AnalyzeSignedData ((PgpOnePassSignatureList)message, fact, keyStore, publicKeyStream);
				} else {
					return AnalyzeSignedData ((PgpOnePassSignatureList)message, fact, null, null);
				}
			} else if (message is PgpLiteralData) {
				return AnalyzeLiteralData ((PgpLiteralData)message);
			} else {
				throw new PGPException ("Unknown message encountered: " + message.GetType ());
			}
		}

		private ContentItem[] AnalyzeCompressedData (PgpCompressedData message, bool verifySignature,
			out bool hasSignature, KeyStore keyStore, Stream publicKeyStream)
		{
			hasSignature = false;

			// Opens the compressed payload and branches on its first object, so the listing sees
			// through one layer of compression.
			PgpObjectFactory factory = new PgpObjectFactory (message.GetDataStream ());
			object obj = factory.NextPgpObject ();

			if (obj is PgpLiteralData) {
				return AnalyzeLiteralData ((PgpLiteralData)obj);
			} else if (obj is PgpOnePassSignatureList) {
				hasSignature = true;
				if (verifySignature) {
					return AnalyzeSignedData ((PgpOnePassSignatureList)obj, factory, keyStore, publicKeyStream);
				} else {
					return AnalyzeSignedData ((PgpOnePassSignatureList)obj, factory, null, null);
				}
			} else if (obj is PgpSignatureList) {
				// A plain signature list at this position means the signatures precede the literal
				// data, which is why the Version3 reader is used.
				hasSignature = true;
				if (verifySignature) {
					return AnalyzeSignedDataVersion3 ((PgpSignatureList)obj, factory, keyStore, publicKeyStream);
				} else {
					return AnalyzeSignedDataVersion3 ((PgpSignatureList)obj, factory, null, null);
				}
			} else {
				throw new PGPException ("Unknown message format: " + obj.GetType ());
			}
		}


		private ContentItem[] AnalyzeSignedData (PgpOnePassSignatureList onePassList, PgpObjectFactory factory,
			KeyStore keyStore, Stream publicKeyStream)
		{
			// The object after the one-pass list must be the literal data. The trailing signatures
			// are not read, since only the contents are listed.
			object pgpObj = factory.NextPgpObject ();
			ContentItem[] items = new ContentItem[]{};

			if (pgpObj is PgpLiteralData) {
				items = AnalyzeLiteralData ((PgpLiteralData)pgpObj);
			} else {
				throw new PGPException ("Unknown message format: " + pgpObj.GetType ());
			}

			return items;
		}

		private ContentItem[] AnalyzeSignedDataVersion3 (PgpSignatureList signatureList, PgpObjectFactory factory,
			KeyStore keyStore, Stream publicKeyStream)
		{
			// With the signatures ahead of the data, the next object must be the literal packet.
			object pgpObj = factory.NextPgpObject ();
			ContentItem[] items = new ContentItem[]{};

			if (pgpObj is PgpLiteralData) {
				items = AnalyzeLiteralData ((PgpLiteralData)pgpObj);
			} else {
				throw new PGPException ("Unknown message format: " + pgpObj.GetType ());
			}

			return items;
		}


		private ContentItem[] AnalyzeLiteralData (PgpLiteralData ld)
		{
			// The name stored in the literal packet decides whether it is treated as an archive.
			String fileName = ld.FileName;

			// The suffix test is case-insensitive through ToUpper, so report.tar and REPORT.TAR
			// both list their archive members, while report.txt yields a single item.
			if (fileName.ToUpper ().EndsWith (".TAR")) {
				TarReader reader = new TarReader (ld.GetInputStream ());

				IList al = BaseLib.CreateArrayList ();
				// Each TarReader entry becomes an item with its own name and modification time;
				// the literal packet's own name is not included.
				while (reader.MoveNext()) {
					al.Add (new ContentItem (reader.Current.FileName, reader.Current.getModTime ()));
				}

				return BaseLib.ToArray<ContentItem>(al);
			}

			// here it is only a single file
			return new ContentItem[] {new ContentItem (fileName, ld.ModificationTime)};
		}



		/// <summary>
		/// Decrypts like AnalyzeEncryptedData, then returns the key ids found in the first
		/// decrypted object, descending into compressed data. Any other first object, such as
		/// unsigned literal data, yields an empty array.
		/// </summary>
		private long[] ListSigningKeysFromEncryptedData (PgpEncryptedDataList enc, KeyStore keyStore,
			Stream privateKeyStream, string passwd,
			Stream publicKeyStream)
		{
			PgpPrivateKey privateKey = null;
			PgpSecretKeyRingBundle secBundle;

			if (privateKeyStream != null) {
				secBundle = BaseLib.CreatePgpSecretKeyRingBundle (privateKeyStream, passwd);
			} else {
				secBundle = keyStore.secCollection;
			}

			PgpPublicKeyEncryptedData pbe = null;
			foreach (object pbeObj in enc.GetEncryptedDataObjects()) {
				if (pbeObj is PgpPublicKeyEncryptedData) {
					pbe = (PgpPublicKeyEncryptedData)pbeObj;

					privateKey = BaseLib.GetPrivateKey (secBundle, pbe.KeyId, passwd);
					if (privateKey != null) {
						break;
					}
				}
			}

			if (privateKey == null) {
				throw new WrongPrivateKeyException ("secret key for message not found.");
			}

			// Decryption errors from BouncyCastle are converted through BaseLib.newPGPException.
			Stream clear = null;
			try {
				clear = pbe.GetDataStream (privateKey);
			} catch (PgpException pe) {
				throw BaseLib.newPGPException (pe);
			}
			PgpObjectFactory fact = new PgpObjectFactory (clear);
			object message = fact.NextPgpObject ();

			if (message is PgpCompressedData) {
				return ListSigningKeysFromCompressedData ((PgpCompressedData)message);
			} else if (message is PgpOnePassSignatureList) {
				return ListSigningKeysFromOnePassSignatureList ((PgpOnePassSignatureList)message);
			} else if (message is PgpSignatureList) {
				return ListSigningKeysFromSignatureList ((PgpSignatureList)message);
			}

			return new long[]{};
		}

		private long[] ListSigningKeysFromCompressedData (PgpCompressedData cData)
		{
			Stream dataStreamCompressed2 = null;
			try {
				dataStreamCompressed2 = cData.GetDataStream ();
			} catch (PgpException pe) {
				throw BaseLib.newPGPException (pe);
			}
			PgpObjectFactory facCompressed2 = new PgpObjectFactory (dataStreamCompressed2);
			object oCompressed = facCompressed2.NextPgpObject();

			// Unlike AnalyzeCompressedData, an unrecognised object inside the compressed data
			// yields an empty array instead of an exception.
			if (oCompressed is PgpOnePassSignatureList) {
				return ListSigningKeysFromOnePassSignatureList ((PgpOnePassSignatureList)oCompressed);
			} else if (oCompressed is PgpSignatureList) {
				return ListSigningKeysFromSignatureList ((PgpSignatureList)oCompressed);
			}
			return new long[]{};
		}

		private long[] ListSigningKeysFromSignatureList (PgpSignatureList pgpSigList)
		{
			// The result keeps signature order and count; a list with no signatures gives an empty
			// array.
			long[] toReturn = new long[pgpSigList.Count];

			for (int i=0; i != pgpSigList.Count; i++) {
				toReturn[i] = pgpSigList[i].KeyId;
			}
			return toReturn;
		}

		/// <summary>
		/// One-pass packets precede the data and already carry the key ids, so nothing beyond the
		/// list is read.
		/// </summary>
		private long[] ListSigningKeysFromOnePassSignatureList (PgpOnePassSignatureList onePassList)
		{
			long[] toReturn = new long[onePassList.Count];

			for (int i=0; i != onePassList.Count; i++) {
				toReturn[i] = onePassList[i].KeyId;
			}
			return toReturn;
		}


		/// <summary>
		/// Same decryption as ListSigningKeysFromEncryptedData, but it produces full signature
		/// items. The factory over the decrypted stream is passed on in the one-pass case so the
		/// trailing signatures can be reached.
		/// </summary>
		private SignatureItem[] ListSignaturesFromEncryptedData(PgpEncryptedDataList enc, KeyStore keyStore,
			Stream privateKeyStream, string passwd,
			Stream publicKeyStream)
		{
			PgpPrivateKey privateKey = null;
			PgpSecretKeyRingBundle secBundle;

			if (privateKeyStream != null) {
				secBundle = BaseLib.CreatePgpSecretKeyRingBundle (privateKeyStream, passwd);
			} else {
				secBundle = keyStore.secCollection;
			}

			PgpPublicKeyEncryptedData pbe = null;
			foreach (object pbeObj in enc.GetEncryptedDataObjects()) {
				if (pbeObj is PgpPublicKeyEncryptedData) {
					pbe = (PgpPublicKeyEncryptedData)pbeObj;

					privateKey = BaseLib.GetPrivateKey (secBundle, pbe.KeyId, passwd);
					if (privateKey != null) {
						break;
					}
				}
			}

			if (privateKey == null) {
				throw new WrongPrivateKeyException ("secret key for message not found.");
			}

			Stream clear = null;
			try {
				clear = pbe.GetDataStream (privateKey);
			} catch (PgpException pe) {
				throw BaseLib.newPGPException (pe);
			}
			PgpObjectFactory fact = new PgpObjectFactory (clear);
			object message = fact.NextPgpObject ();

			if (message is PgpCompressedData) {
				return ListSignaturesFromCompressedData ((PgpCompressedData)message);
			} else if (message is PgpOnePassSignatureList) {
				return ListSignaturesFromOnePassSignatureList (fact, (PgpOnePassSignatureList)message);
			} else if (message is PgpSignatureList) {
				return ListSignaturesFromSignatureList ((PgpSignatureList)message);
			}

			return new SignatureItem[]{};
		}

		/// <summary>
		/// Only the first object inside the compressed data is examined. The same factory continues
		/// into the one-pass path, so the literal data and then the signatures are read from it in
		/// sequence.
		/// </summary>
		private SignatureItem[] ListSignaturesFromCompressedData (PgpCompressedData cData)
		{
			Stream dataStreamCompressed2 = null;
			try {
				dataStreamCompressed2 = cData.GetDataStream ();
			} catch (PgpException pe) {
				throw BaseLib.newPGPException (pe);
			}
			PgpObjectFactory facCompressed2 = new PgpObjectFactory (dataStreamCompressed2);
			object oCompressed = facCompressed2.NextPgpObject();

			if (oCompressed is PgpOnePassSignatureList) {
				return ListSignaturesFromOnePassSignatureList (facCompressed2, (PgpOnePassSignatureList)oCompressed);
			} else if (oCompressed is PgpSignatureList) {
				return ListSignaturesFromSignatureList ((PgpSignatureList)oCompressed);
			}
			return new SignatureItem[]{};
		}

		private SignatureItem[] ListSignaturesFromSignatureList (PgpSignatureList pgpSigList)
		{
			SignatureItem[] toReturn = new SignatureItem[pgpSigList.Count];

			for (int i=0; i != pgpSigList.Count; i++) {
				toReturn[i] = CreateSignatureItem(pgpSigList[i]);
			}
			return toReturn;
		}

		/// <summary>
		/// One-pass packets carry only key ids, so the creation time and signer user id must come
		/// from the signature packets that follow the data.
		/// </summary>
		private SignatureItem[] ListSignaturesFromOnePassSignatureList(PgpObjectFactory factory,
			PgpOnePassSignatureList onePassList)
		{
			// message data
			object pgpObj = factory.NextPgpObject ();
			// The literal data must be read to its end before the factory can return the next
			// object; its bytes are discarded.
			if (pgpObj is PgpLiteralData)
				Streams.Drain (((PgpLiteralData)pgpObj).GetInputStream ());
			// Signature data
			object pgpSig = factory.NextPgpObject ();

			// At end of input the result is empty. Otherwise the object is cast to
			// PgpSignatureList, so any other packet type here fails the cast.
			if (pgpSig != null) {
				PgpSignatureList p3 = (PgpSignatureList)pgpSig;
				SignatureItem[] toReturn = new SignatureItem[p3.Count];
				for (int i=0; i != p3.Count; i++) {
					toReturn[i] = CreateSignatureItem(p3[i]);
				}
				return toReturn;
			}

			return new SignatureItem[]{};
		}

		/// <summary>
		/// Creates the SignatureItem with UserID info if any.
		/// </summary>
		/// <param name="sig">The signature to describe.</param>
		/// <returns>The signature item.</returns>
		private SignatureItem CreateSignatureItem(PgpSignature sig)
		{
			// The key id and creation time come from the signature itself.
			SignatureItem sitem = new SignatureItem (sig.KeyId, sig.CreationTime);

			// UserID Packet -> Signer's OpenPGP User ID...
			if (sig.GetHashedSubPackets () != null && sig.GetHashedSubPackets().GetSignerUserId () != null) {
				// Only the hashed subpacket area is consulted, so a signer user id present only in
				// the unhashed area is not reported.
				sitem.userId = sig.GetHashedSubPackets().GetSignerUserId ();
			}

			return sitem;
		}
	}
}
