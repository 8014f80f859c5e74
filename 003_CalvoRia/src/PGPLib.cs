using System;
using System.IO;

using CalvoRia.Pgp;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using CalvoRia.BC;

namespace CalvoRia {
	/// <summary>
	/// This class is obsolete.
	/// </summary>
	[Obsolete("Use CalvoRia.Pgp.PGPLib")]
	public class PGPLib : CalvoRia.Pgp.PGPLib {

		/// <summary>
		/// The default here only sets what this getter returns. The base class is updated only when
		/// the setter runs, so until then the base uses its own default.
		/// </summary>
		private CompressionAlgorithm compression = CompressionAlgorithm.ZIP;
		/// <summary>
		/// Gets or sets the compression algorithm used for compression.
		/// </summary>
		new public CompressionAlgorithm Compression {
			get { return compression; }
			set { 
				// The local field is written before the base property. If the parse throws, the
				// getter returns the new value while the base class keeps the old one.
				compression = value;
				// Enum.Parse matches by member name, ignoring case, so every name in the old enum
				// must also exist in the new one. Converting by integer value would be wrong,
				// because the two enums need not list their members in the same order.
				base.Compression = (CalvoRia.Pgp.CompressionAlgorithm) Enum.Parse(typeof(CalvoRia.Pgp.CompressionAlgorithm), value.ToString(), true);
			}
		}
		/// <summary>
		/// This has no initializer, so the getter returns the enum's first member, SHA1, until the
		/// setter runs. The base class's own Hash setting is not touched until then.
		/// </summary>
		private HashAlgorithm hash;
		/// <summary>
		/// Gets or sets the hash algorithm.
		/// </summary>
		public new HashAlgorithm Hash {
			get { return hash; }
			set { 
				hash = value;
				// The old enum's names are parsed case-insensitively into the new enum. A name
				// with no match there makes Enum.Parse throw ArgumentException, and by then the
				// local field has already been set.
				base.Hash = (CalvoRia.Pgp.HashAlgorithm)Enum.Parse(typeof(CalvoRia.Pgp.HashAlgorithm), value.ToString(), true);
			}
		}

		/// <summary>
		/// As with compression, this default is never copied to base.Cypher. The two can differ
		/// until the setter is called.
		/// </summary>
		private CypherAlgorithm cypher = CypherAlgorithm.CAST5;
		/// <summary>
		/// Gets or sets the symmetric cypher used for cypher session-key during Encryption.
		/// </summary>
		new public CypherAlgorithm Cypher
		{
			get { return cypher; }
			set { 
				cypher = value;
				base.Cypher = (CalvoRia.Pgp.CypherAlgorithm) Enum.Parse(typeof(CalvoRia.Pgp.CypherAlgorithm), value.ToString(), true);
			}
		}



		/// <summary>
		/// Clear-sign the contents of inputFile using <see cref="FileInfo"/> of private key (passed as argument).
		/// The result is printed out to file specified as argument.
		/// </summary>
		/// <param name="inputFile">File that is to be clear-signed.</param>
		/// <param name="privateKeyFile">Private Key File.</param>
		/// <param name="privateKeyPassword">Unlock password.</param>
		/// <param name="hashingAlgorithm">Digest Algorithm.</param>
		/// <param name="outputFile">Output file.</param>
		public void ClearSignFile(FileInfo inputFile, FileInfo privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm, FileInfo outputFile)
		{
			// The enum is passed by name to the string-typed overload in the base class, which
			// chooses how to interpret that name.
			this.ClearSignFile(inputFile.FullName, privateKeyFile.FullName, privateKeyPassword, hashingAlgorithm.ToString(), outputFile.FullName);
		}

		/// <summary>
		/// Clear-sign the contents of inputFileName using secret key id(passed as argument) from the supplied keystore. 
		/// The result is printed out to file specified as argument. 
		/// </summary>
		/// <param name="inputFileName">File that is to be clear-signed.</param>
		/// <param name="keyStore">Keystore that will be used to obtain privateKeyId secret key.</param>
		/// <param name="privateKeyUserId">The userId of a secret key that will be used to make clear-sign.</param>
		/// <param name="privateKeyPassword">Unlock password.</param>
		/// <param name="hashingAlgorithm">Digest Algorithm.</param>
		/// <param name="outputFileName">Output file after clear-signing operation.</param>
		public void ClearSignFile(String inputFileName, KeyStore keyStore, String privateKeyUserId, String privateKeyPassword, HashAlgorithm hashingAlgorithm, String outputFileName)
		{
			Stream input = null;
			Stream privateKeyCollection = null;
			Stream outputFile = null;

			try {

				// The input is opened before the key ring is built, so a missing input file fails
				// first. The finally block closes whichever streams were opened, including partial
				// ones when an exception occurs.
				input = new FileStream(inputFileName, FileMode.Open);
				privateKeyCollection = createPrivateRingStream(keyStore, privateKeyUserId);

				// FileMode.Create truncates an existing output file. This happens before signing
				// starts, so a failed signature can leave the output empty or partly written.
				outputFile = new FileStream(outputFileName, FileMode.Create);
				HashAlgorithmTag hashAlg = BaseLib.ParseHashAlgorithm(hashingAlgorithm.ToString());
				// A negative tag is treated as "no known hash", and the method falls back to
				// SHA-256. The string overloads pass the parsed tag on unchecked.
				if ((int)hashAlg < 0)
					hashAlg = HashAlgorithmTag.Sha256;

				ClearSignedHelper csh = new ClearSignedHelper();
				// This reads the signing key from the stream built for privateKeyUserId. It is
				// still read before any signing output is written.
				PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyCollection, privateKeyPassword);
				csh.sign(input, secretKey, privateKeyPassword, hashAlg, outputFile);

			} finally {
				// Streams are closed in reverse order of need. Each one may still be null if an
				// earlier open threw, so the close helper must accept null.
				BaseLib.CloseStream(input);
				BaseLib.CloseStream(privateKeyCollection);
				BaseLib.CloseStream(outputFile);
			}

		}

		/// <summary>
		/// Clear-sign the contents of inputFileName using secret key id(passed as argument) from the supplied keystore. 
		/// The result is printed out to file specified as argument. 
		/// </summary>
		/// <param name="inputFileName">File that is to be clear-signed.</param>
		/// <param name="keyStore">Keystore that will be used to obtain privateKeyId secret key.</param>
		/// <param name="privateKeyId">KeyId of a secret key that will be used to make clear-sign.</param>
		/// <param name="privateKeyPassword">Unlock password.</param>
		/// <param name="hashingAlgorithm">Digest Algorithm.</param>
		/// <param name="outputFileName">Output file after clear-signing operation.</param>
		public void ClearSignFile(String inputFileName, KeyStore keyStore, long privateKeyId, String privateKeyPassword, HashAlgorithm hashingAlgorithm, String outputFileName)
		{
			Stream input = null;
			Stream privateKeyCollection = null;
			Stream outputFile = null;

			try {

				input = new FileStream(inputFileName, FileMode.Open);
				privateKeyCollection = createPrivateRingStream(keyStore, privateKeyId);

				outputFile = new FileStream(outputFileName, FileMode.Create);
				HashAlgorithmTag hashAlg = BaseLib.ParseHashAlgorithm(hashingAlgorithm.ToString());
				// A negative tag from ParseHashAlgorithm falls back to SHA-256, the same rule as
				// the user-id overload.
				if ((int)hashAlg < 0)
					hashAlg = HashAlgorithmTag.Sha256;

				ClearSignedHelper csh = new ClearSignedHelper();
				PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyCollection, privateKeyPassword);

				csh.sign(input, secretKey, privateKeyPassword, hashAlg, outputFile);

			} finally {
				BaseLib.CloseStream(input);
				BaseLib.CloseStream(privateKeyCollection);
				BaseLib.CloseStream(outputFile);
			}

		}
		/// <summary>
		/// Clear-sign the contents of stringToSign using file-private key (passed as argument).
		/// </summary>
		/// <param name="stringToSign">Content that is to be clear-signed.</param>
		/// <param name="privateKeyFile">Private Key File.</param>
		/// <param name="privateKeyPassword">Unlock password.</param>
		/// <param name="hashingAlgorithm">Digest Algorithm.</param>
		/// <returns>Resulting string.</returns>
		public String ClearSignString(String stringToSign, FileInfo privateKeyFile, String privateKeyPassword, HashAlgorithm hashingAlgorithm) {
			// This forwards to the file-name overload using the full path.
			return this.ClearSignString(stringToSign, privateKeyFile.FullName, privateKeyPassword, hashingAlgorithm);
		}

		/// <summary>
		/// Clear-sign the contents of stringToSign using file-private key (passed as argument).
		/// </summary>
		/// <param name="stringToSign">Content that is to be clear-signed.</param>
		/// <param name="privateKeyFileName">Private Key file name.</param>
		/// <param name="privateKeyPassword">Unlock password.</param>
		/// <param name="hashingAlgorithm">Digest Algorithm.</param>
		/// <returns>Resulting string.</returns>
		public String ClearSignString(String stringToSign, String privateKeyFileName, String privateKeyPassword, HashAlgorithm hashingAlgorithm)
		{
			String signedString = null;
			Stream secretKeyOut = null;

			try {
				secretKeyOut = new FileStream(privateKeyFileName, FileMode.Open);

				PgpSecretKey pgpSecKey = ReadSigningSecretKey(secretKeyOut, privateKeyPassword);
				// Unlike the file overloads, there is no fallback for a negative tag, so whatever
				// the parser returns goes straight to the signer.
				HashAlgorithmTag hashAlg = BaseLib.ParseHashAlgorithm(hashingAlgorithm.ToString());

				ClearSignedHelper csh = new ClearSignedHelper();
				signedString = csh.sign(stringToSign, pgpSecKey, privateKeyPassword, hashAlg);

			} finally {
				BaseLib.CloseStream(secretKeyOut);
			}
			return signedString;
		}

		/// <summary>
		/// Clear-sign the contents of stringToSign using key which has privateKeyUserId from the supplied keystore.
		/// </summary>
		/// <param name="stringToSign">Content that is to be clear-signed.</param>
		/// <param name="keyStore">Keystore that will provide private key.</param>
		/// <param name="privateKeyUserId">The userId of a secret key that will be used to sign.</param>
		/// <param name="privateKeyPassword">Unlock password.</param>
		/// <param name="hashingAlgorithm">Digest Algorithm.</param>
		/// <returns>Resulting string.</returns>
		public String ClearSignString(String stringToSign, KeyStore keyStore, String privateKeyUserId, String privateKeyPassword, HashAlgorithm hashingAlgorithm)
		{
			String signedString = null;
			Stream secretKeyOut = null;

			try {
				secretKeyOut = createPrivateRingStream(keyStore, privateKeyUserId);

				PgpSecretKey pgpSecKey = ReadSigningSecretKey(secretKeyOut, privateKeyPassword);
				HashAlgorithmTag hashAlg = BaseLib.ParseHashAlgorithm(hashingAlgorithm.ToString());

				ClearSignedHelper csh = new ClearSignedHelper();
				signedString = csh.sign(stringToSign, pgpSecKey, privateKeyPassword, hashAlg);

			} finally {
				BaseLib.CloseStream(secretKeyOut);
			}
			return signedString;
		}

		/// <summary>
		/// Clear-sign the contents of stringToSign using key with ID=privateKeyId from the supplied keystore.
		/// </summary>
		/// <param name="stringToSign">Content that is to be clear-signed.</param>
		/// <param name="keyStore">Keystore that will provide private key.</param>
		/// <param name="privateKeyId">KeyId of a secret key that will be used to sign.</param>
		/// <param name="privateKeyPassword">Unlock password.</param>
		/// <param name="hashingAlgorithm">Digest Algorithm.</param>
		/// <returns>Resulting string.</returns>
		public String ClearSignString(String stringToSign, KeyStore keyStore, long privateKeyId, String privateKeyPassword, HashAlgorithm hashingAlgorithm)
		{
			String signedString = null;
			Stream secretKeyOut = null;

			try {
				secretKeyOut = createPrivateRingStream(keyStore, privateKeyId);

				PgpSecretKey pgpSecKey = ReadSigningSecretKey(secretKeyOut, privateKeyPassword);
				HashAlgorithmTag hashAlg = BaseLib.ParseHashAlgorithm(hashingAlgorithm.ToString());

				ClearSignedHelper csh = new ClearSignedHelper();
				signedString = csh.sign(stringToSign, pgpSecKey, privateKeyPassword, hashAlg);

			} finally {
				BaseLib.CloseStream(secretKeyOut);
			}
			return signedString;
		}


		/// <summary>
		/// Clear-sign the contents of stringToSign using file-private key (passed as argument).
		/// </summary>
		/// <param name="stringToSign">Content that is to be clear-signed.</param>
		/// <param name="privateKeyFile">Private Key File.</param>
		/// <param name="privateKeyPassword">Unlock password.</param>
		/// <param name="hashingAlgorithm">Digest Algorithm.</param>
		/// <returns>Resulting string.</returns>
		public String ClearSignStringV3( String stringToSign, FileInfo privateKeyFile, String privateKeyPassword, HashAlgorithm hashingAlgorithm )
		{
			String signedString = null;
			Stream secretKeyOut = null;

			try {
				// The stream is opened through FileInfo.OpenRead, which gives read-only access.
				// The file-name V3 overload below uses FileMode.Open instead.
				secretKeyOut = privateKeyFile.OpenRead();

				PgpSecretKey pgpSecKey = ReadSigningSecretKey(secretKeyOut, privateKeyPassword);
				HashAlgorithmTag hashAlg = BaseLib.ParseHashAlgorithm(hashingAlgorithm.ToString());

				ClearSignedHelper csh = new ClearSignedHelper();
				// This uses signV3 rather than sign. It otherwise follows the same steps as
				// ClearSignString.
				signedString = csh.signV3( stringToSign, pgpSecKey, privateKeyPassword, hashAlg );

			} finally {
				BaseLib.CloseStream( secretKeyOut );
			}
			return signedString;
		}

		/// <summary>
		/// Clear-sign the contents of inputFile using <see cref="FileInfo"/> of private key (passed as argument).
		/// The result is printed out to file specified as argument.
		/// </summary>
		/// <param name="inputFile">File that is to be clear-signed.</param>
		/// <param name="privateKeyFile">Private Key File.</param>
		/// <param name="privateKeyPassword">Unlock password.</param>
		/// <param name="hashingAlgorithm">Digest Algorithm.</param>
		/// <param name="outputFile">Output file.</param>
		public void ClearSignFileV3( FileInfo inputFile, FileInfo privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm, FileInfo outputFile )
		{
			// Like ClearSignFile, this forwards the hash by enum name to the base class's
			// string-based V3 method.
			this.ClearSignFileV3( inputFile.FullName, privateKeyFile.FullName, privateKeyPassword, hashingAlgorithm.ToString(), outputFile.FullName );
		}

		/// <summary>
		/// Clear-sign the contents of stringToSign using file-private key (passed as argument).
		/// </summary>
		/// <param name="stringToSign">Content that is to be clear-signed.</param>
		/// <param name="privateKeyFileName">Private Key file name.</param>
		/// <param name="privateKeyPassword">Unlock password.</param>
		/// <param name="hashingAlgorithm">Digest Algorithm.</param>
		/// <returns>Resulting string.</returns>
		public String ClearSignStringV3( String stringToSign, String privateKeyFileName, String privateKeyPassword, HashAlgorithm hashingAlgorithm )
		{
			String signedString = null;
			Stream secretKeyOut = null;

			try {
				secretKeyOut = new FileStream( privateKeyFileName, FileMode.Open );

				PgpSecretKey pgpSecKey = ReadSigningSecretKey(secretKeyOut, privateKeyPassword);
				HashAlgorithmTag hashAlg = BaseLib.ParseHashAlgorithm(hashingAlgorithm.ToString());

				ClearSignedHelper csh = new ClearSignedHelper();
				signedString = csh.signV3( stringToSign, pgpSecKey, privateKeyPassword, hashAlg );

			} finally {
				BaseLib.CloseStream( secretKeyOut );
			}
			return signedString;
		}
	}
}
