using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Utilities.IO;
using CalvoRia.Pgp;
using CalvoRia.Pgp.Exceptions;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Security.Certificates;
using CalvoRia.Pgp.Extra;



/// <summary>
/// This class contains static helper methods for key ring, stream, string and collection conversions
/// </summary>
internal sealed partial class PgpConversionHelper
{

    internal static byte[] Utf8PreambleBuffer = new byte[Encoding.UTF8.GetPreamble().Length];
	internal static MemoryStream TrimToPosition(MemoryStream newWin) // We need to include the total length of the MemoryStream because that value is bugged for this context
	{
		// The new stream shares the same buffer, without copying, and ends at the written position
		// rather than at the buffer length.
		return new MemoryStream(newWin.GetBuffer(), 0, (int) newWin.Position);
	}

	internal static String GetNewLine()
	{
		return Environment.NewLine;
	}

	internal static PGPException ToPgpException(PgpException pgpEx)
	{
		if (pgpEx is PGPException)
		{
			return pgpEx as PGPException;
		}
		else
		{
			return new PGPException(pgpEx.Message, pgpEx.InnerException);
		}
	}

	internal static PGPException ToPgpExceptionWithMessage(String msg, Exception pgpEx)
	{
		if (pgpEx is PGPException)
		{
			return pgpEx as PGPException;
		}
		else
		{
			return new PGPException(msg, pgpEx.InnerException);
		}
	}


	/// <summary>
	/// Creates a PGP KeyRing from a PKCS12 certificate
	/// </summary>
	/// <param name="inputStream">The certificate stream</param>
	/// <param name="pass">The certificate password</param>
	/// <returns>A valid PGP KeyRing</returns>
	internal static PgpSecretKeyRingBundle CreateSecretKeyRingFromPkcs12(Stream inputStream, String pass)
	{
		// A null password is treated as empty so that ToCharArray and the key ring passphrase
		// work.
		if (pass == null)
		{
			pass = String.Empty;
		}


		//read the certificate
		Pkcs12Store p12 = new Pkcs12Store(inputStream, pass.ToCharArray());

		//we just need the first keypair          
		IEnumerator aliasEnumerator = p12.Aliases.GetEnumerator();
		AsymmetricKeyEntry key12 = null;
		String alias = String.Empty;
		X509CertificateEntry certEntry = null;
		String user = String.Empty;
		DateTime notBefore = DateTime.Now;
		DateTime notAfter = DateTime.MaxValue;
		// Only the first alias that holds a private key is used; other key entries are ignored.
		while (aliasEnumerator.MoveNext())
		{
			alias = (String) aliasEnumerator.Current;
			if (p12.IsKeyEntry(alias))
			{
				key12 = p12.GetKey(alias);
				certEntry = p12.GetCertificate(alias);
				user = FormatX509Name(certEntry.Certificate.SubjectDN); //parse user id
				notBefore = certEntry.Certificate.NotBefore; //certificate validity period this cert 
				notAfter = certEntry.Certificate.NotAfter;

				//force only one key in the cert
				break;
			}
		}


		//only RSA keys are supported
		if (key12 == null)
		{
			throw new WrongPrivateKeyException("There are no private keys in the certificate!");
		}

		if (!(key12.Key is RsaPrivateCrtKeyParameters))
		{
			throw new WrongPrivateKeyException("Unsupported certificate key type: " + key12.Key);
		}
		RsaPrivateCrtKeyParameters rsaParams = (key12.Key as RsaPrivateCrtKeyParameters);


		//form a PGP KeyPair from the RSA key pair
		AsymmetricCipherKeyPair rsaKeyPair = new AsymmetricCipherKeyPair(
			new RsaKeyParameters(
			                     false, rsaParams.Modulus, rsaParams.PublicExponent
			                    ),
			new RsaPrivateCrtKeyParameters(
			                               rsaParams.Modulus, rsaParams.PublicExponent, rsaParams.Exponent,
			                               rsaParams.P, rsaParams.Q, rsaParams.DP, rsaParams.DQ, rsaParams.QInv
			                              )
			);
		// The certificate's start date becomes the PGP key creation time, which keeps the
		// fingerprint stable when the same certificate is converted again.
		PgpKeyPair pgpKeypair = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, rsaKeyPair, notBefore);

		//make a signature subpacket generator
		//this is where we set the expiration times and other meta info, the KeyRingGenerator does not provide it
		PgpSignatureSubpacketGenerator subpacketGenerator = new PgpSignatureSubpacketGenerator();

		//set the certificate expiration period        
		//because when we generate a KeyRing from the certificate its expirty is 0 => never expires
		//which is wrong; the certificate validity period must be kept
		TimeSpan validityPeriod = notAfter.Subtract(notBefore);
		double seconds = validityPeriod.TotalSeconds;
		subpacketGenerator.SetKeyExpirationTime(false, (long) seconds);
		subpacketGenerator.SetPrimaryUserId(false, true);
		// The encoded certificate is kept as notation data so the original certificate can be
		// recovered from the key ring.
		subpacketGenerator.AddCustomSubpacket(CreateBinaryNotationData("WIN-PGP-CERTIFICATE", certEntry.Certificate.GetEncoded()));
		PgpSignatureSubpacketVector subpacketVector = subpacketGenerator.Generate();


		//generate the key ring
		PgpKeyRingGenerator pgpRingGenerator = new PgpKeyRingGenerator(PgpSignature.DefaultCertification, pgpKeypair,
		                                                               user /* id*/, SymmetricKeyAlgorithmTag.Cast5, pass.ToCharArray(),
		                                                               true, subpacketVector, null, new SecureRandom());

		// The Encoded bundle type marks rings made from a certificate; FindPrivateKey relies on it
		// to use the single master key.
		return new EncodedSecretKeyRingBundle(pgpRingGenerator.GenerateSecretKeyRing().GetEncoded());
	}


	internal static String FormatX509Name(X509Name x509Name)
	{
		StringBuilder buf = new StringBuilder();
		IList ord = x509Name.GetOidList();
		IList vals = x509Name.GetValueList();

		// The name parts are written in reverse order, separated by commas; each entry is looked
		// up in DefaultSymbols, so an OID missing from that table fails the lookup.
		for (int i = ord.Count - 1; i >= 0; i--)
		{
			if (ord[i] is DerObjectIdentifier)
			{
				DerObjectIdentifier oid = (DerObjectIdentifier) ord[i];
				buf.Append(X509Name.DefaultSymbols[oid]).Append('=').Append(vals[i]);
			}
			if (i != 0)
			{
				buf.Append(",");
			}
		}
		return buf.ToString();
	}


	internal static PgpPublicKeyRingBundle ReadCertificatePublicKeys(Stream publicKeyIn)
	{
		X509CertificateParser certParser = new X509CertificateParser();
		X509Certificate cert = certParser.ReadCertificate(publicKeyIn);
		if (cert == null)
		{
			throw new CertificateException();
		}
		AsymmetricKeyParameter pubKey = cert.GetPublicKey();

		if (pubKey is RsaKeyParameters)
		{
			// Only RSA certificate keys are converted, with the certificate's start date as the
			// key creation time.
			PgpPublicKey pgpKey = new PgpPublicKey(PublicKeyAlgorithmTag.RsaGeneral, pubKey, cert.NotBefore);
			PgpPublicKeyRing pgpRing = new PgpPublicKeyRing(pgpKey.GetEncoded());
			PgpPublicKeyRingBundle pgpBundle = new ArmoredKeyRingBundle(pgpRing.GetEncoded());

			return pgpBundle;
		}
		else
		{
			throw new CertificateException(StringTable.jf(1487037325));
		}
	}

	// METHODS 
	// ********************************************************************************
	internal static Stream GetDecodedStream(Stream pgpInputStream)
	{
		long markPosition;
		int firstByte;
		// For a seekable stream one byte is read to probe for end of input; an empty remainder
		// rewinds to 0, otherwise the position is restored so the decoder sees the first byte.
		if (pgpInputStream.CanSeek)
		{
			markPosition = pgpInputStream.Position;
			firstByte = pgpInputStream.ReadByte();
			if (firstByte == -1)
			{
				pgpInputStream.Position = 0;
			}
			else
			{
				pgpInputStream.Position = markPosition;
			}
		}


		return PgpUtilities.GetDecoderStream(pgpInputStream);
	}


	/**
	* <summary>
	* Reads a <c>PgpPublicKeyRingBundle</c> from a stream
	* </summary>
	* 
	* <param name="publicKeyIn">
	* Stream containing the keyring
	* </param>
	*         
	* <returns>
	* A bundle of keyrings
	* </returns>
	* 
	* <exception cref="PgpException">
	* Something went wrong.
	* </exception>
	* 
	* <exception cref="IOException">
	* stream is not closed.
	* </exception>
	*/

	internal static PgpPublicKeyRingBundle ReadPublicKeys(Stream publicKeyIn)
	{
		/*
				 * store the original input stream from where the PgpPublicKeyRingBundle is read in a lcoal Stream
				 * so we can try to access it with Certificate factory if the BCPG:PgPPublicKeyBundle fails.
				 * The stream must support seeking
				 */
		Stream sicOrgStream = new MemoryStream();
		// A seekable input is used as it is, so its own position is reset to 0 and later moved by
		// the reads; a non-seekable input is copied into memory once so it can be read a second
		// time as a certificate.
		if (publicKeyIn.CanSeek)
		{
			sicOrgStream = publicKeyIn;
		}
		else
		{
			CopyStream(publicKeyIn, sicOrgStream);
		}

		sicOrgStream.Position = 0;
		publicKeyIn = sicOrgStream; // swap the streams

		publicKeyIn = NormalizeArmorHeader(publicKeyIn);


		publicKeyIn = PgpUtilities.GetDecoderStream(publicKeyIn);

		if (publicKeyIn is ArmoredInputStream)
		{
			ArmoredInputStream aIn = (ArmoredInputStream) publicKeyIn;

			while (!aIn.IsEndOfStream())
			{
				PgpPublicKeyRingBundle publicKey = null;
				bool hasError = false;

				// Each pass reads from the same armored stream, so a section holding no public
				// rings is skipped and the next armored block is tried, until the stream ends or a
				// parse error occurs.
				publicKey = ReadPublicKeyRings(aIn, out hasError); //we COULD not have read a keyring from a stream!

				if (publicKey.Count > 0)
				{
					return publicKey;
				}
				if (hasError)
				{
					// the stream could not be parsed as key rings, it may be a certificate
					break;
				}
			}
		}
		else
		{
			bool hasError = false;
			return ReadPublicKeyRings(publicKeyIn, out hasError);
		}
      
		
		
		/*
               * However if exiting from previous loop => we failed to collect bundle from optimized way (PgPObjectFactory)...
               * Now we need to see is this a key in BASE64 PKCS forma (this is the window certificate export format
               * or maybe it is a key in raw PKCS format (*.pkx)
               * So we will try collecting it from such thing from a X509 CertificateFactory
               */
		sicOrgStream.Position = 0;
		publicKeyIn = sicOrgStream;
		try
		{
			return ReadCertificatePublicKeys(publicKeyIn);
		}
		catch (CertificateException)
		{
		}

		return new PgpPublicKeyRingBundle(CreateList());
	}

	/**
	* <summary>
	* Reads a <c>PgpPublicKeyRingBundle</c> from a stream
	* </summary>
	* 
	* <param name="publicKeyIn">
	* Stream containing the keyring
	* </param>
	*         
	* <returns>
	* A bundle of keyrings
	* </returns>
	* 
	* <exception cref="PgpException">
	* Something went wrong.
	* </exception>
	* 
	* <exception cref="IOException">
	* stream is not closed.
	* </exception>
	*/

	private static PgpPublicKeyRingBundle ReadPublicKeyRings(Stream publicKeyIn, out bool enc)
	{
		enc = false;
		KeyPacketReader aIn = new KeyPacketReader(publicKeyIn);
		aIn.el(true); // here we allow the end of file
		IDictionary pgpRings = CreateDictionary();
		try
		{
			object o;
			while ((o = aIn.em()) != null)
			{
				PgpPublicKeyRing pgpPub = o as PgpPublicKeyRing;

				// Only the first ring seen for each master key id is kept; later rings with the
				// same id are dropped without notice.
				if (pgpPub != null && !pgpRings.Contains(pgpPub.GetPublicKey().KeyId))
				{
					pgpRings.Add(pgpPub.GetPublicKey().KeyId, pgpPub);
				}
			} // end iteration of parsing objects
		}
		catch (ObjectReadException)
		{
			enc = true;
		}
		return new PgpPublicKeyRingBundle(pgpRings.Values);
	}

	internal static PgpSecretKeyRingBundle ReadSecretKeys(Stream publicKeyIn, String password)
	{
		Stream sicOrgStream = new MemoryStream();
		if (publicKeyIn.CanSeek)
		{
			sicOrgStream = publicKeyIn;
		}
		else
		{
			CopyStream(publicKeyIn, sicOrgStream);
		}

		sicOrgStream.Position = 0;
		publicKeyIn = sicOrgStream; // swap the streams

		publicKeyIn = NormalizeArmorHeader(publicKeyIn);
		publicKeyIn = PgpUtilities.GetDecoderStream(publicKeyIn);

		if (publicKeyIn is ArmoredInputStream)
		{
			ArmoredInputStream aIn = (ArmoredInputStream) publicKeyIn;

			while (!aIn.IsEndOfStream())
			{
				PgpSecretKeyRingBundle pgpKeyBundle;
				bool hasErr;
				pgpKeyBundle = ReadSecretKeyRings(aIn, out hasErr);
				if (pgpKeyBundle.Count > 0)
				{
					return pgpKeyBundle;
				}
				if (hasErr)
				{
					break;
				}
			}
		} //we exit loop if stream did not have PGP key - unkown or unsupported exception has been raised
		else
		{
			bool hasErr;
			return ReadSecretKeyRings(publicKeyIn, out hasErr);
		}

		
		// The PKCS#12 attempt needs the raw bytes from the start; IOException and
		// InvalidCastException from it are swallowed and an empty bundle is returned.
		sicOrgStream.Position = 0;
		publicKeyIn = sicOrgStream;

		try
		{
			return CreateSecretKeyRingFromPkcs12(publicKeyIn, password);
		}
		catch (IOException)
		{
		}
		catch (InvalidCastException)
		{
		}

		return new PgpSecretKeyRingBundle(CreateList());
	}

	private static PgpSecretKeyRingBundle ReadSecretKeyRings(Stream publicKeyIn, out bool enc)
	{
		enc = false;
		KeyPacketReader aIn = new KeyPacketReader(publicKeyIn);
		aIn.el(true); // here we allow the end of file
		IList pgpRings = CreateList();
		try
		{
			object o;
			while ((o = aIn.em()) != null)
			{
				PgpSecretKeyRing pgpPriv = o as PgpSecretKeyRing;

				if (pgpPriv != null)
				{
					pgpRings.Add(pgpPriv);
				}
			} // end iteration of parsing objects
		}
		catch (ObjectReadException)
		{
			enc = true;
		}
		return new PgpSecretKeyRingBundle(pgpRings);
	}


	internal static Stream NormalizeArmoredStream(Stream fileStream)
	{
		long markPosition = fileStream.Position;
		LargeMemStream keyFileStream = CopyToLargeMemStream(fileStream);
		// Input that is not armored is returned as the copied bytes, rewound to the start.
		if (!(PgpUtilities.GetDecoderStream(keyFileStream) is ArmoredInputStream))
		{
			return keyFileStream;
		}

		string instr = DecodeUtf8(keyFileStream.ToArray());
		instr = instr.Replace("\r\n", GetNewLine());

		if (instr.IndexOf("-----BEGIN PGP ") != -1 || instr.IndexOf("-----END PGP ") != -1)
		{
			instr = instr.Replace("\r", GetNewLine());
		}

		int pos = 0;
		string nl = GetNewLine();
		while (instr.IndexOf("-----BEGIN PGP ", pos) != -1 ||
		       instr.IndexOf("-----END PGP ", pos) != -1)
		{
			if (instr.IndexOf("-----BEGIN PGP ", pos) != -1)
			{
				pos = instr.IndexOf("-----BEGIN PGP ", pos);
				int index = instr.IndexOf(nl, instr.IndexOf("-----BEGIN PGP ", pos) + 1);
				if (!instr.Substring(index + nl.Length, nl.Length).Equals(nl))
				{
					instr = instr.Substring(0, index + nl.Length) + nl + instr.Substring(index + nl.Length);
				}
			}
			else
			{
				int index = instr.IndexOf(nl, instr.IndexOf("-----END PGP ", pos) + 1);
				pos = instr.IndexOf("-----END PGP ", pos);
				if (!instr.Substring(index + nl.Length, nl.Length).Equals(nl))
				{
					instr = instr.Substring(0, index + nl.Length) + nl + instr.Substring(index + nl.Length);
				}
			}
			pos++;
		}
		string oldNewLine = GetNewLine();
		StringBuilder sb = new StringBuilder();
		StringReader sr = new StringReader(instr);

		string line = sr.ReadLine();

		do
		{
			sb.Append(line);
			line = sr.ReadLine();
			if (line != null)
			{
				sb.Append(oldNewLine);
			}
		} while (line != null);

		// The caller's stream is put back at its original position, but the normalized copy is
		// what gets returned.
		Stream s = new MemoryStream(EncodeAscii(sb.ToString()));
		if (fileStream.CanSeek)
		{
			fileStream.Position = markPosition;
		}
		return s;
	}

	internal static Stream NormalizeArmorHeader(Stream fileStream)
	{
		LargeMemStream keyFileStream = CopyToLargeMemStream(fileStream);

		// local variables must be approached with care...since they are copies, and not the originals...
		// also this must be worked around a byte position at a time...!
		int bytesRemovedAhead = 0;
		// Assumes the stream holds at least as many bytes as the UTF-8 preamble; a shorter input
		// makes Array.Copy throw. The shared static buffer is overwritten on every call.
		Array.Copy(keyFileStream.ToArray(), Utf8PreambleBuffer, Encoding.UTF8.GetPreamble().Length);
		if (ArraysEqual<byte>(Encoding.UTF8.GetPreamble(), Utf8PreambleBuffer))
		{
			// Reading the preamble moves the position past the BOM, so armor detection below sees
			// the first real character.
			keyFileStream.Read(Utf8PreambleBuffer, 0, Encoding.UTF8.GetPreamble().Length);
			bytesRemovedAhead = Encoding.UTF8.GetPreamble().Length;
		}

		if (!(PgpUtilities.GetDecoderStream(keyFileStream) is ArmoredInputStream))
		{
			return keyFileStream;
		}

		// Armor detection consumed bytes, so the position is set back to just after any BOM.
		keyFileStream.Position = bytesRemovedAhead;
		MemoryStream filteredStream = new MemoryStream();
		Stream ret;

		long markPosition = keyFileStream.Position;

		int curByte = keyFileStream.ReadByte();

		//skip space
		while (curByte == 0x20)
		{
			curByte = keyFileStream.ReadByte();
		}

		int sndByte = keyFileStream.ReadByte();
		int thrByte = keyFileStream.ReadByte();

		ret = null;
		// Text that starts with three asterisks, after leading spaces, is treated as a banner:
		// everything up to the first "---" is dropped and the dashes are written back, so the
		// armor header starts the stream.
		if (curByte == '*' && sndByte == '*' && thrByte == '*')
		{
			while (curByte != '-' || sndByte != '-' || thrByte != '-')
			{
				curByte = sndByte;
				sndByte = thrByte;
				thrByte = keyFileStream.ReadByte();
				// No "---" was found, so the banner text is returned unchanged from its original
				// start.
				if (thrByte == -1)
				{
					keyFileStream.Position = markPosition;
					return keyFileStream;
				}
			}
			filteredStream.WriteByte((byte) '-');
			filteredStream.WriteByte((byte) '-');
			filteredStream.WriteByte((byte) '-');
			while ((curByte = keyFileStream.ReadByte()) != -1)
			{
				filteredStream.WriteByte((byte) curByte);
			}
		}
		else
		{
			// No banner, so the three bytes already read are written back before the rest is
			// piped, keeping the stream unchanged.
			filteredStream.WriteByte((byte) curByte);
			filteredStream.WriteByte((byte) sndByte);
			filteredStream.WriteByte((byte) thrByte);

			Org.BouncyCastle.Utilities.IO.Streams.PipeAll(keyFileStream, filteredStream);
		}

		/*
             *  copy-paste from above, with few minor adjustments
             */
		String instr = DecodeUtf8Prefix(filteredStream.ToArray(), (int) filteredStream.Position);
		instr = instr.Replace("\r\n", GetNewLine());

		// Bare CR line ends are changed only when an armor marker is present, so other text keeps
		// its line ends.
		if (instr.IndexOf("-----BEGIN PGP ") != -1 || instr.IndexOf("-----END PGP ") != -1)
		{
			instr = instr.Replace("\r", GetNewLine());
		}

		int pos = 0;
		String nl = GetNewLine();
		// After every BEGIN or END armor line an empty line is inserted if one is missing. For
		// example, "-----BEGIN PGP PUBLIC KEY BLOCK-----" followed directly by "Version: x"
		// becomes the header line, an empty line, then "Version: x".
		while (instr.IndexOf("-----BEGIN PGP ", pos) != -1 ||
		       instr.IndexOf("-----END PGP ", pos) != -1)
		{
			if (instr.IndexOf("-----BEGIN PGP ", pos) != -1)
			{
				pos = instr.IndexOf("-----BEGIN PGP ", pos);
				int index = instr.IndexOf(nl, instr.IndexOf("-----BEGIN PGP ", pos) + 1);
				if (!instr.Substring(index + nl.Length, nl.Length).Equals(nl))
				{
					instr = instr.Substring(0, index + nl.Length) + nl + instr.Substring(index + nl.Length);
				}
			}
			else
			{
				int index = instr.IndexOf(nl, instr.IndexOf("-----END PGP ", pos) + 1);
				pos = instr.IndexOf("-----END PGP ", pos);
				if (!instr.Substring(index + nl.Length, nl.Length).Equals(nl))
				{
					instr = instr.Substring(0, index + nl.Length) + nl + instr.Substring(index + nl.Length);
				}
			}
			// The search moves one character past the marker just handled, so each marker is
			// visited once.
			pos++;
		}
		String oldNewLine = GetNewLine();
		StringBuilder sb = new StringBuilder();
		StringReader sr = new StringReader(instr);

		string line = sr.ReadLine();

		// Lines are joined again with the platform new line and no trailing new line is added.
		do
		{
			sb.Append(line);
			line = sr.ReadLine();
			if (line != null)
			{
				sb.Append(oldNewLine);
			}
		} while (line != null);

		// Characters above 0x7F become '?', so armored text must be plain ASCII to survive.
		ret = new MemoryStream(EncodeAscii(sb.ToString()));
		return ret;
	}

	private static LargeMemStream CopyToLargeMemStream(Stream fileStream)
	{
		LargeMemStream keyFileStream = new LargeMemStream();
		CopyStream(fileStream, keyFileStream);
		keyFileStream.Position = 0;
		return keyFileStream;
	}

	internal static void CopyStream(Stream inputStream, Stream outputStream)
	{
		byte[] buffer = new byte[1048576];
		int readBytes;
		while ((readBytes = inputStream.Read(buffer, 0, buffer.Length)) > 0)
		{
			outputStream.Write(buffer, 0, readBytes);
		}
	}

	internal static PgpPrivateKey FindPrivateKey(PgpSecretKeyRingBundle secredKeysBundle, long keyId, String password)
	{
		if (password == null)
		{
			password = String.Empty;
		}

		/* When no key id is given, every encryption key is tried with the passphrase;
		 * the last wrong passphrase error is thrown if none of them can be unlocked.
		 */
		if (keyId == 0)
		{
			WrongPasswordException cachedException = null;
			foreach (PgpSecretKeyRing keyRing in secredKeysBundle.GetKeyRings())
			{
				foreach (PgpSecretKey key in keyRing.GetSecretKeys())
				{
					if (key.PublicKey.IsEncryptionKey)
					{
						try
						{
							return ExtractPrivateKey(key, password);
						}
						catch (WrongPasswordException ex)
						{
							cachedException = ex;
							continue;
						}
					}
				}
			}

			if (cachedException != null)
			{
				throw cachedException;
			}
		}



		/*
             * a key ring created from a certificate holds a single key,
             * so its master key is used whatever id is requested
             */
		if (secredKeysBundle is EncodedSecretKeyRingBundle)
		{
			foreach (PgpSecretKeyRing kRing in secredKeysBundle.GetKeyRings())
			{
				return ExtractPrivateKey(kRing.GetSecretKey(), password);
			}
		}

		// When the id is not in the bundle, null is returned instead of an exception.
		PgpSecretKey secretKey = secredKeysBundle.GetSecretKey(keyId);

		if (secretKey == null)
		{
			return null;
		}

		return ExtractPrivateKey(secretKey, password);
	}



	/**
	* Generates a PgpPrivateKey from a PgpSecretKey using a password.
	* <p>
	* Throws a WrongPasswordException if the password is wrong for the secret key.
	* 
	* @param secretKey
	* @param password
	* 
	* @throws PgpException 
	*/

	internal static PgpPrivateKey ExtractPrivateKey(PgpSecretKey secretKey, string password)
	{
		PgpPrivateKey pgpPrivKey = null;
		try
		{
			if (password == null)
			{
				password = string.Empty;
			}

			pgpPrivKey = secretKey.ExtractPrivateKey(password.ToCharArray());
		}
		catch (PgpException pgpEx)
		{
			// A wrong passphrase is recognised only through the library's checksum message text;
			// any other PGP error is converted and thrown again.
			if (pgpEx.Message.ToLower().StartsWith("checksum mismatch at"))
			{
				throw new WrongPasswordException("Passphrase is incorrect for key " + secretKey.KeyId.ToString("X"), pgpEx);
			}
			throw ToPgpException(pgpEx);
		}
		return pgpPrivKey;
	}


	internal static void CloseQuietly(Stream fileStream)
	{
		try
		{
			if (fileStream != null)
			{
				// The using block disposes the stream; IOException raised on close is ignored.
				using (fileStream)
				{
				}
			}
		}
		catch (IOException)
		{
		}
	}

	/**
	* Writes the written part of a memory stream to a stream.
	*/

	internal static void WriteMemoryStream(Stream issIn, MemoryStream sikDestination)
	{
		// Only the bytes up to Position are written; the buffer may be longer than the written
		// data.
		issIn.Write(sikDestination.GetBuffer(), 0, (int) sikDestination.Position);
	}

	private static bool IsBase64Text(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return false;
		}

		for (int index = 0; index < text.Length; index++)
		{
			if (!IsBase64Char((int) text[index]))
			{
				return false;
			}
		}

		return true;
	}

	private static bool IsBase64Char(int c)
	{
		if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
		{
			return true;
		}

		switch (c)
		{
			case '+':
			case '/':
			case '=':
			// Line breaks count as valid so that wrapped Base64 text passes the check.
			case '\r':
			case '\n':
				return true;
			default:
				return false;
		}
	}

	internal static Stream OpenKeySource(String path, String paraName)
	{
		if (!string.IsNullOrEmpty(path))
		{
			// Text that contains the given markers, or long text made only of Base64 characters,
			// is taken as key content rather than a path and is returned as UTF-8 bytes.
			if ((path.IndexOf(StringTable.jf(1487036956), StringComparison.OrdinalIgnoreCase) != -1 && path.IndexOf(StringTable.jf(1487036968), StringComparison.OrdinalIgnoreCase) != -1 && path.IndexOf(StringTable.jf(1487036982), StringComparison.OrdinalIgnoreCase) != -1)
			    || (path.Length >= 256 && IsBase64Text(path)))
			{
				return new MemoryStream(GetUtf8Bytes(path));
			}
			// Longer strings are not checked as file paths.
			if (path.Length <= 260 && File.Exists(path))
			{
				return File.OpenRead(path);
			}
			throw new FileNotFoundException(string.Format(StringTable.jf(1487036988), new FileInfo(path).FullName));
		}
		throw new ArgumentNullException(paraName);
	}


	internal static String MemoryStreamToString(MemoryStream mem)
	{
		byte[] bt = mem.ToArray();
		return Encoding.UTF8.GetString(bt, 0, bt.Length);
	}

	// Strings

	/**
	* Create a UTF-8 string from a byte[]
	*/

	internal static String DecodeUtf8(byte[] bytes)
	{
		return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
	}

	/**
	* Create a UTF-8 string from a byte[]
	*/

	internal static String DecodeUtf8Prefix(byte[] bytes, int i)
	{
		return Encoding.UTF8.GetString(bytes, 0, i);
	}

	// Collections

	/**
	* Create an empty list
	*/

	internal static IList CreateList()
	{
		return new List<Object>();
	}

	internal static IList CreateListWithCapacity(int i)
	{
		return new List<Object>(i);
	}


	/**
	* Create a list as a copy of an existing collection
	*/

	internal static IList CopyToList(ICollection c)
	{
		IList tmp = new List<Object>(c.Count);

		foreach (object obj in c)
		{
			tmp.Add(obj);
		}

		return tmp;
	}


	internal static IList EnumerableToList(IEnumerable enumerable)
	{
		IList tmp = new List<Object>();

		foreach (Object obj in enumerable)
		{
			tmp.Add(obj);
		}
		return tmp;
	}

	/**
	* Create an empty dictionary
	*/

	internal static IDictionary CreateDictionary()
	{
		return new Dictionary<Object, Object>();
	}

	internal static IDictionary CreateDictionaryWithCapacity(int i)
	{
		return new Dictionary<Object, Object>(i);
	}

	/**
	* Create a dictionary as a copy of an existing one
	*  
	*/

	internal static IDictionary CopyDictionary(IDictionary c)
	{
		IDictionary tmp = new Dictionary<Object, Object>(c.Count);

		foreach (DictionaryEntry entry in c)
		{
			tmp.Add(entry.Key, entry.Value);
		}

		return tmp;
	}


	internal static T[] ToTypedArray<T>(IList list)
	{
		T[] arr = new T[list.Count];

		for (int i = 0; i < list.Count; i++)
		{
			arr[i] = (T) list[i];
		}

		return arr;
	}

	internal static byte[] GetUtf8Bytes(string content)
	{
		return Encoding.UTF8.GetBytes(content);
	}

	internal static string MemoryStreamWrittenToString(MemoryStream mem)
	{
		return Encoding.UTF8.GetString(mem.GetBuffer(), 0, (int) mem.Position);
	}

	internal static string DecodeUtf8Bytes(byte[] bts)
	{
		return Encoding.UTF8.GetString(bts, 0, bts.Length);
	}

	/// <summary>
	/// Builds a non-critical notation, not human-readable, whose value is the given bytes as they
	/// are (4 flag bytes, the name and value lengths, the name, the value), so binary data such as
	/// a DER certificate is kept intact.
	/// </summary>
	internal static Org.BouncyCastle.Bcpg.Sig.NotationData CreateBinaryNotationData(string name, byte[] value)
	{
		byte[] nameBytes = Encoding.UTF8.GetBytes(name);
		byte[] header = { 0, 0, 0, 0, (byte)(nameBytes.Length >> 8), (byte)nameBytes.Length, (byte)(value.Length >> 8), (byte)value.Length };
		return new Org.BouncyCastle.Bcpg.Sig.NotationData(false, false, Org.BouncyCastle.Utilities.Arrays.ConcatenateAll(header, nameBytes, value));
	}

	internal static byte[] EncodeAscii(string txtToConvert)
	{
		// Each char becomes one byte, so the output length equals the string length.
		byte[] retByte = new byte[txtToConvert.Length];

		for (int i = 0; i < txtToConvert.Length; i++)
		{
			char c = txtToConvert[i];

			if (c <= 0x7f)
			{
				retByte[i] = (byte) c;
			}
			else
			{
				retByte[i] = (byte) '?';
			}
		}

		return retByte;
	}

	internal static void AddRange(IList ilist, object[] objects)
	{
		foreach (object obj in objects)
		{
			ilist.Add(obj);
		}
	}

	internal static T[] ToTypedArrayFromCollection<T>(ICollection iCol)
	{
		T[] a1 = new T[iCol.Count];
		IEnumerator cEnum = iCol.GetEnumerator();
		int i = 0;
		// Assumes the collection yields exactly Count items; extra items would overflow the array.
		while (cEnum.MoveNext())
		{
			a1[i] = (T) cEnum.Current;
			++i;
		}
		return a1;
	}




	internal static CompressionAlgorithmTag ParseCompressionAlgorithm(string alg)
	{
		string upped = alg;
		if (StringTable.jf(1487037040).Equals(upped, StringComparison.OrdinalIgnoreCase))
		{
			return CompressionAlgorithmTag.ZLib;
		}
		if (StringTable.jf(1487037055).Equals(upped, StringComparison.OrdinalIgnoreCase))
		{
			return CompressionAlgorithmTag.Zip;
		}
		if (StringTable.jf(1487037061).Equals(upped, StringComparison.OrdinalIgnoreCase))
		{
			return CompressionAlgorithmTag.Uncompressed;
		}
		if (StringTable.jf(1487037080).Equals(upped, StringComparison.OrdinalIgnoreCase))
		{
			return CompressionAlgorithmTag.BZip2;
		}
		throw new ArgumentException(StringTable.jf(1487037092) + alg + StringTable.jf(1487037148));
	}


	internal static HashAlgorithmTag ParseHashAlgorithm(string alg)
	{
		if (StringTable.jf(1487036694).Equals(alg, StringComparison.OrdinalIgnoreCase))
		{
			return HashAlgorithmTag.Sha256;
		}
		if (StringTable.jf(1487036707).Equals(alg, StringComparison.OrdinalIgnoreCase))
		{
			return HashAlgorithmTag.Sha384;
		}
		if (StringTable.jf(1487036716).Equals(alg, StringComparison.OrdinalIgnoreCase))
		{
			return HashAlgorithmTag.Sha512;
		}
		if (StringTable.jf(1487036729).Equals(alg, StringComparison.OrdinalIgnoreCase))
		{
			return HashAlgorithmTag.Sha224;
		}
		if (StringTable.jf(1487036746).Equals(alg, StringComparison.OrdinalIgnoreCase))
		{
			return HashAlgorithmTag.Sha1;
		}
		if (StringTable.jf(1487036753).Equals(alg, StringComparison.OrdinalIgnoreCase))
		{
			return HashAlgorithmTag.MD5;
		}
		if (StringTable.jf(1487036767).Equals(alg, StringComparison.OrdinalIgnoreCase))
		{
			return HashAlgorithmTag.RipeMD160;
		}
		if (StringTable.jf(1487036783).Equals(alg, StringComparison.OrdinalIgnoreCase))
		{
			return HashAlgorithmTag.MD2;
		}
		throw new ArgumentException(StringTable.jf(1487036789) + alg + StringTable.jf(1487036841));
	}


	internal static SymmetricKeyAlgorithmTag ParseSymmetricKeyAlgorithm(string alg)
	{
		if (StringTable.jf(1487036926).Equals(alg, StringComparison.OrdinalIgnoreCase))
		{
			return SymmetricKeyAlgorithmTag.TripleDes;
		}
		if (StringTable.jf(1487036431).Equals(alg, StringComparison.OrdinalIgnoreCase))
		{
			return SymmetricKeyAlgorithmTag.Cast5;
		}
		if (StringTable.jf(1487036443).Equals(alg, StringComparison.OrdinalIgnoreCase))
		{
			return SymmetricKeyAlgorithmTag.Blowfish;
		}
		if (StringTable.jf(1487036458).Equals(alg, StringComparison.OrdinalIgnoreCase))
		{
			return SymmetricKeyAlgorithmTag.Aes128;
		}
		if (StringTable.jf(1487036468).Equals(alg, StringComparison.OrdinalIgnoreCase))
		{
			return SymmetricKeyAlgorithmTag.Aes192;
		}
		if (StringTable.jf(1487036486).Equals(alg, StringComparison.OrdinalIgnoreCase))
		{
			return SymmetricKeyAlgorithmTag.Aes256;
		}
		if (StringTable.jf(1487036496).Equals(alg, StringComparison.OrdinalIgnoreCase))
		{
			return SymmetricKeyAlgorithmTag.Twofish;
		}
		if (StringTable.jf(1487036514).Equals(alg, StringComparison.OrdinalIgnoreCase))
		{
			return SymmetricKeyAlgorithmTag.Des;
		}
		if (StringTable.jf(1487036520).Equals(alg, StringComparison.OrdinalIgnoreCase))
		{
			return SymmetricKeyAlgorithmTag.Idea;
		}
		if (StringTable.jf(1487036535).Equals(alg, StringComparison.OrdinalIgnoreCase))
		{
			return SymmetricKeyAlgorithmTag.Safer;
		}
		throw new ArgumentException(StringTable.jf(1487036547) + alg + StringTable.jf(1487036601));
	}


}
