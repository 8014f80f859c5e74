using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Pgp.Logging;
using System.Reflection;
using Org.BouncyCastle.Security;

namespace CalvoRia.Pgp
{
	
	/// <summary>
	/// Different implementations of PGP methods
	/// </summary>
	/// <remarks>
	/// The package  contains several different implementations of PGP methods, covering the following areas:
	///  \n\n\n PGP (includes methods for message encryption with users public keys, and symmetric keys) \n
	///  \n\n\n PGP digital signatures (methods used for signing and verifying of any kind of electronic data - including XML documents) \n
	///  \n\n\n PGP clear text signed messages (methods used for creation and verification of ASCII messages secured with a PGP digital signature - a perfect way to sign your e-mails or news post\n
	///  \n 
	///  \n> Usefull information: All methods are provided via the <B><A href="PGPLib_CS.htm" >
	/// PGPLib</A></B> class.
	/// </remarks>
    public partial class PGPLib
    {
        private HashAlgorithm _hashAlgorithm;
        private bool _useExpiredKeys = false;
        private bool _useRevokedKeys = false;
        private string _asciiVersionHeader;
        private string _asciiCommentHeader;
        private ContentDataType _contentType;
        private bool _pgp2Compatible = false;
        /// <summary>
        /// ZIP is used until a caller sets Compression.
        /// </summary>
        private CompressionAlgorithm _compressionAlgorithm = global::CalvoRia.Pgp.CompressionAlgorithm.ZIP;
        /// <summary>
        /// CAST5 is used until a caller sets Cypher.
        /// </summary>
        private CypherAlgorithm _cypherAlgorithm = global::CalvoRia.Pgp.CypherAlgorithm.CAST5;
        private bool _includeBaseDirectory = true;
        private bool _useADKs = true;
        /// <summary>
        /// The list holds KeyPairInformation entries, in the order they were added.
        /// </summary>
        private IList _masterKeys = PgpHelper.CreateList();
        private bool _overridePreferences = false;

		public event EventHandler<LogEventArgs> LogMessageEvent;
	
		public const String CONSOLE = "_CONSOLE";

        /// <summary>
        /// The default constructor
        /// </summary>
        public PGPLib()
        {
            // The trial check runs before any other setup, so the notice can appear even when the
            // rest of the constructor would fail.
            checkTrialExpiry();

            // The default version header is read from a throwaway armored stream over an empty
            // MemoryStream. This gives _asciiVersionHeader the library's own value until a caller
            // sets it. ApplyArmorHeaders and every ClearTextExtractor built for signing then write
            // that value.
            ArmoredOutputStream aos = new ArmoredOutputStream(new MemoryStream());
            _asciiVersionHeader = (string)ArmorHeaders.loadProperty(aos, BouncyCastleHeaderProperties.VERSION);
        }

        /// <summary>
        /// This field is static, so it is shared by every instance. Once one instance has shown the
        /// notice, later instances skip it.
        /// </summary>
        private static bool expiryMessageDisplayed = false;
        private static int[] versions = new int[] {19, 18, 17, 16};
        private static void checkTrialExpiry()
		{
			System.IO.FileInfo pgpLibDLL = new System.IO.FileInfo( Assembly.GetExecutingAssembly().GetName().CodeBase );
			
			DateTime dllLastModified = pgpLibDLL.LastWriteTime;
			
			if (!expiryMessageDisplayed)
			{
                DateTime dt = DateTime.Now;
                // Trial check, worked through: if the assembly file was last written on day 0 and
                // the code runs on day 50, the cutoff is day 5. Day 5 is later than day 0, so
                // CompareTo is positive and the notice is shown. If it runs on day 30, the cutoff
                // is day -15, and nothing is shown. In that case the flag stays false, so the
                // check runs again on every later construction.
                if (dt.AddDays(-45).CompareTo(dllLastModified) > 0)
				{
					String message = "You are using trial version of the library.\n For further details please visit www.pgp-vendor.example";
				
					// The console line is written before the dialog, so the notice still reaches a
					// console host if MessageBox.Show throws. Swallowing that exception keeps the
					// constructor from failing in processes that cannot show a window.
					try
					{
						System.Console.WriteLine("***********You are using trial version of the library.\n For further details please visit www.pgp-vendor.example***********");
						MessageBox.Show(message, "Trial expired");
					}
					catch (Exception)
					{
						//console application ommit window messages
					}
			
					// The flag is set after the try block, so it is set even when the dialog
					// threw. Because it is static, the notice appears at most once per process,
					// however many PGPLib instances are created.
					expiryMessageDisplayed = true;
				}
			}
		}

        /// <summary>
        /// <em>true</em> if the version of the library is trial, caller application should notify the user if needed
        /// </summary>
        public bool TrialVersion
        {
            get
            {
                // This getter always returns true, whatever the date check found. Callers cannot
                // use it to tell whether the notice was shown.
                return true;
            }
        }
        public bool UseADKs
        {
            get
            {
                return _useADKs;
            }
            set
            {
                _useADKs = value;
            }
        }

        /// <summary>
        /// Gets the master keys count. 
        /// </summary>
        /// <returns>The master keys count.</returns>
        public int GetMasterKeysCount()
        {
            return _masterKeys.Count;
        }
        /// <summary>
        /// Gets the master key with the specified index
        /// </summary>
        /// <param name="masterKeyIndex">Index of the master key.</param>
        /// <remarks>Returns the master key with the specified index</remarks>
        /// <returns>
        /// Null if there is no such key
        /// </returns>
        public KeyPairInformation GetMasterKey(int masterKeyIndex)
        {
            // Valid indexes run from 0 to Count - 1; for example, with 3 keys, 0 to 2 return a key
            // and 3 returns null. With no keys, Count - 1 is -1, so every index returns null.
            if (masterKeyIndex < 0 || masterKeyIndex > GetMasterKeysCount() - 1)
            {
                return null;
            }
            else
            {
                // The list is untyped. Every entry must be a KeyPairInformation, which all the
                // AddMasterKey overloads guarantee.
                return (KeyPairInformation) _masterKeys[masterKeyIndex];
            }
        }
        /// <summary>
        /// Add master key
        /// </summary>
        /// <param name="publicKeyFile">The public key file used for file encryption on master keys</param>
        /// <remarks>
        /// Master keys are used to encrypt every file encrypted. You can use one master key for all files or use different for some folders
        /// </remarks>
        /// <returns>
        /// Returns the <see cref="KeyPairInformation"/> object added.
        /// </returns>
        public KeyPairInformation AddMasterKey(System.IO.FileInfo publicKeyFile)
        {
            ThrowIfNull(publicKeyFile, "publicKeyFile");
            // The file stream is closed once the key has been read. The stored key does not depend
            // on the file staying open.
            using (Stream inputStream = publicKeyFile.OpenRead())
            {
                return AddMasterKey(inputStream);
            }
        }

        /// <summary>
        /// Add master key
        /// </summary>
        /// <param name="publicKeyFileName">The name of the public key file used for file encryption on master keys</param>
        /// <remarks>
        /// Master keys are used to encrypt every file encrypted. You can use one master key for all files or use different for some folders
        /// </remarks>
        /// <returns>
        /// Returns the <see cref="KeyPairInformation"/> object added.
        /// </returns>
        public KeyPairInformation AddMasterKey(String publicKeyFileName)
        {
            ThrowIfNull(publicKeyFileName, "publicKeyStream");
            Stream inputStream = PgpHelper.GetInputFileStream(publicKeyFileName, "publicKeyStream");
            using (inputStream)
            {
                return AddMasterKey(inputStream);
            }
        }

        /// <summary>
        /// Add master key
        /// </summary>
        /// <param name="keyStream">The public key stream used for file encryption on master keys</param>
        /// <returns>
        /// Returns the <see cref="KeyPairInformation"/> object added.
        /// </returns>
        public KeyPairInformation AddMasterKey(Stream keyStream)
        {
            ThrowIfNull(keyStream, "publicKeyFile");
            // Only the encryption public key is kept, not the whole ring it was read from.
            PgpPublicKey pubKey = ReadEncryptionPublicKey(keyStream);
            // The new ring is built from that single key's encoding, so the stored
            // KeyPairInformation holds just the one key.
            KeyPairInformation keyPairInfo = new KeyPairInformation(new PgpPublicKeyRing(pubKey.GetEncoded()));
            _masterKeys.Add(keyPairInfo);
            return keyPairInfo;
        }

        /// <summary>
        /// Adds the master key
        /// </summary>
        /// <param name="key">The <see cref="KeyPairInformation"/>object representing the key to add</param>
        /// <returns>The added <see cref="KeyPairInformation"/> object added</returns>
        public KeyPairInformation AddMasterKey(KeyPairInformation key)
        {
            // The key is stored exactly as given. Adding the same key twice keeps two entries, and
            // each is used separately.
            _masterKeys.Add(key);
            return key;
        }
        /// <summary>
        /// Deletes the master key
        /// </summary>
        /// <param name="masterKeyIndex">Index of the master key.</param>
        /// <returns>true if key removed, false if the index is out of bounds</returns>
        public bool DeleteMasterKey(int masterKeyIndex)
        {
            // Same bounds as GetMasterKey. An out-of-range index leaves the list unchanged and
            // returns false instead of throwing.
            if (masterKeyIndex < 0 || masterKeyIndex > GetMasterKeysCount() - 1)
            {
                return false;
            }
            else
            {
                // Removing an entry shifts every later key down by one. An index saved earlier may
                // then point at a different key.
                _masterKeys.RemoveAt(masterKeyIndex);
                return true;
            }
        }

        /// <summary>
        /// Include the Folder from which should files be packed
        /// </summary>
        /// <remarks>
        /// True if To include it in the root of the new structure, False if only its subfolders
        /// </remarks>
        public bool IncludeBaseFolder
        {
            get { return _includeBaseDirectory; }
            set { _includeBaseDirectory = value; }
        }
        /// <summary>
        /// Use a user provided compression and hash algorithms instead of the default to be compatible with other
        /// OpenPGP implementations
        /// </summary>
        /// <remarks>
        /// Use this property to use the compression and hash algorithms stored in the public key. The public key certifies
        /// the algorithms other OpenPGP software expects us to use. By default the library selects a strong hash
        /// and compression algorithms which do not require the sender to support them.
        /// 
        /// If you notice that algorithm or hash fingerprint in the certificate are different then you can overwrite the default
        /// allgorithms by setting this property to true (by default this property is set to false).
        /// </remarks>
        public bool OverrideKeyAlgorithmPreferences
        {
            get { return _overridePreferences; }
            set { _overridePreferences = value; }
        }

        /// <summary>
        /// Gets or sets the ASCII version header.
        /// </summary>
        /// <value>The ASCII version header.</value>
        public string AsciiVersionHeader
        {
            get
            {
                // The field holds only the bare value, which is what SetHeader receives; this
                // getter adds the label for display. For example, a stored "X" reads back as
                // "Version: X". Assigning the getter's result back to the setter therefore stores
                // "Version: X", and the next read gives "Version: Version: X".
                return "Version: " + _asciiVersionHeader;
            }
            set
            {
                RaiseLogEventFormatted(DLLMessages.DLLMSG_VALUE_CANNOT_BE_NULL, value);
                _asciiVersionHeader = value;
            }
        }
        /// <summary>
        /// Gets or sets the ASCII comment header.
        /// </summary>
        /// <value>The ASCII comment header.</value>
        public string AsciiCommentHeader
        {
            get
            {
                // The label is added even when no comment was set, so a null or empty field still
                // reads back as "Comment: ". ApplyArmorHeaders uses the field, not this getter, so
                // that text is never written to a stream.
                return "Comment: " + _asciiCommentHeader;
            }
            set
            {
                _asciiCommentHeader = value;
            }
        }

        internal void ApplyArmorHeaders(Stream outputStream)
        {
            // Only armored output carries text headers. Any other stream is returned untouched, so
            // binary output gets no Version or Comment lines.
            if (outputStream is Org.BouncyCastle.Bcpg.ArmoredOutputStream)
            {
                ((Org.BouncyCastle.Bcpg.ArmoredOutputStream)outputStream).SetHeader(BouncyCastleHeaderProperties.VERSION, _asciiVersionHeader);

                // The comment header is skipped when empty, so armored output never gets a blank
                // "Comment:" line. The version header has no such guard and is always set.
                if (!string.IsNullOrEmpty(_asciiCommentHeader))
                {
                    ((Org.BouncyCastle.Bcpg.ArmoredOutputStream)outputStream).SetHeader(BouncyCastleHeaderProperties.COMMENT, _asciiCommentHeader);
                }
            }
        }
		
		/// <summary>
		/// Gets or sets the content type for literal data packet in the PGP message.
		/// </summary>
		/// <value>The content data type.</value>
        public ContentDataType ContentType
        {
            get
            {
                return _contentType;
            }
            set
            {
				// Each setting change is logged before it is stored, so the log shows the value
				// about to be used.
				RaiseLogEventFormatted(PGPLIB_PROPERTIES.CONTENT_TYPE, value.ToString());
                _contentType = value;
            }
        }

		/// <summary>
		/// Enables backward compatibility with RFC1991 - PGP 2.6.2 clients
		/// </summary>
		/// <value><c>true</c> if pgp2 compatible; otherwise, <c>false</c>.</value>
		/// <remarks>
		/// The default value is <c>false</c>
		/// </remarks>
        public bool Pgp2Compatible
        {
            get 
            {
                return _pgp2Compatible; 
            }
            set 
            {
				// The flag is logged as the literal text "true" or "false".
				RaiseLogEventFormatted(PGPLIB_PROPERTIES.PGP_COMPATIBLE, (value?"true":"false"));
                _pgp2Compatible = value; 
            }
            }
		
		/// <summary>
		/// Gets or sets the hash algorithm used for PGP digital signatures.
		/// </summary>
		/// <value>The hashing algorithm.</value>
        public HashAlgorithm Hash
        {
            get { return _hashAlgorithm; }
            set {
				// The new algorithm is logged and then stored. Signing overloads take their own
				// hash argument as well.
				RaiseLogEventFormatted(PGPLIB_PROPERTIES.HASH_ALGORITHM, value.ToString());
				_hashAlgorithm = value;
			}
        }

		/// <summary>
		/// Gets or sets the compression algorithm.
		/// </summary>
		/// <value>The compression algorithm.</value>
        public CompressionAlgorithm Compression
        {
            get { return _compressionAlgorithm; }
            set
            {
                RaiseLogEventFormatted(PGPLIB_PROPERTIES.COMPRESSION_ALGORITHM, value.ToString());
                _compressionAlgorithm = value;
            }
        }

		/// <summary>
		/// Gets or sets the symmetric cypher algorithm.
		/// </summary>
		/// <value>The cypher algorithm.</value>
		public CypherAlgorithm Cypher
		{
			get { return _cypherAlgorithm; }
			set 
			{
				RaiseLogEventFormatted(PGPLIB_PROPERTIES.CYPHER_ALGORITHM, value.ToString());
				_cypherAlgorithm = value; 
			}
		}

        /// <summary>
        /// Gets or sets a value indicating whether to use expired public keys for encryption and private keys for decryption/signing.

        /// </summary>
        /// <value>
        /// 	<c>true</c> if [use expired keys]; otherwise, <c>false</c>.
        /// </value>
        public bool UseExpiredKeys {
            get { return _useExpiredKeys; }
            set { _useExpiredKeys = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to use revoked public keys for encryption and private keys for signing/decryption.

        /// </summary>
        /// <value>
        /// 	<c>true</c> if [use revoked keys]; otherwise, <c>false</c>.
        /// </value>
        public bool UseRevokedKeys {
            get { return _useRevokedKeys; }
            set { _useRevokedKeys = value; }
        }
		
		
		
		/// <summary>
		/// Sign a file using clear text signature
		/// </summary>
		/// <param name="privateKeyFile">File with the private PGP key used to clearsigning</param>
		/// <param name="privateKeyPassword">Password to the private key used for signing</param>
		/// <param name="hashingAlgorithm">Hash algorithm to be used</param>
		/// <param name="inputFile">File to be clear signed</param>
		/// <param name="outputFile">Output file, containing the clear PGP signed message</param>		
		public void ClearSignFile(FileInfo inputFile, FileInfo privateKeyFile, String privateKeyPassword, HashAlgorithm hashingAlgorithm, FileInfo outputFile)
        {
            ThrowIfNull(privateKeyFile, DLLMessages.DLLMSG_PRIVATE_KEY_FILE);
            ThrowIfNull(inputFile, DLLMessages.DLLMSG_INPUT_FILE_INSTANCE);
            ThrowIfNull(outputFile, DLLMessages.DLLMSG_OUTPUT_FILE_INSTANCE);
            
            // The hash enum is passed on by name to the string-based overload.
            ClearSignFile(inputFile.FullName, privateKeyFile.FullName, privateKeyPassword, hashingAlgorithm.ToString(), outputFile.FullName);
		}
		
		
		/// <summary>
		/// Sign a file using clear text signature
		/// </summary>
		/// <param name="privateKeyFile">Name of the file with the private PGP key used to clearsigning</param>
		/// <param name="privateKeyPassword">Password to the private key used for signing</param>
		/// <param name="hashingAlgorithm">Hash algorithm to be used</param>
		/// <param name="inputFile">File to be clear signed</param>
		/// <param name="outputFile">Output file, containing the clear PGP signed message</param>			
        public void ClearSignFile(String inputFile, String privateKeyFile, String privateKeyPassword, HashAlgorithm hashingAlgorithm, String outputFile)
        {
            ClearSignFile(inputFile, privateKeyFile, privateKeyPassword, hashingAlgorithm.ToString(), outputFile);
        }
		

		/// <summary>
		/// Sign a file using clear text signature
		/// </summary>
		/// <param name="privateKeyFile">Name of the file with the private PGP key used to clearsigning</param>
		/// <param name="privateKeyPassword">Password to the private key used for signing</param>
		/// <param name="hashingAlgorithm">Hash algorithm to be used</param>
		/// <param name="inputFileName">File to be clear signed</param>
		/// <param name="outputFileName">Output file, containing the clear PGP signed message</param>	
        public void ClearSignFile(String inputFileName, String privateKeyFile, String privateKeyPassword, String hashingAlgorithm, String outputFileName)
        {
            ThrowIfNull(inputFileName, DLLMessages.DLLMSG_INPUT_FILE_NAME);
            ThrowIfNull(hashingAlgorithm, DLLMessages.DLLMSG_HASH_ALGORITHM);
            ThrowIfNull(outputFileName, DLLMessages.DLLMSG_OUTPUT_FILE_NAME);

            RaiseLogEventFormatted(PGPLIB_PROPERTIES.INPUT_FILE, inputFileName);
            RaiseLogEventFormatted(PGPLIB_PROPERTIES.OUTPUT_FILE, outputFileName);

            // A hash name that cannot be parsed falls back to the Hash property.
            HashAlgorithm selectedHash;
            if (!Enum.TryParse(hashingAlgorithm, true, out selectedHash))
                selectedHash = _hashAlgorithm;

            // The using blocks dispose the output stream before the catch runs, so the partly
            // written file is closed and can be deleted. The exception is then rethrown to the
            // caller.
            try
            {
                using( Stream inputFileStream = File.OpenRead(inputFileName) ) 
                {
                    // The streams are opened in this order: input, key, output. The output file is
                    // created only once both files it depends on have opened.
                    using( Stream secretKeyStream = PgpHelper.GetInputFileStream(privateKeyFile, DLLMessages.DLLMSG_PRIVATE_KEY_FILE) ) 
                    {
                        using (Stream outStream = File.Create(outputFileName)) 
                        {
                            ClearSignStream(inputFileStream, secretKeyStream, privateKeyPassword, selectedHash, outStream);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                File.Delete(outputFileName);
                throw e;
            }
        }

        public void ClearSignFile(String inputFileName, KeyStore keyStore, String privateKeyUserId, String privateKeyPassword, HashAlgorithm hashingAlgorithm, String outputFileName)
        {
            ThrowIfNull(inputFileName, DLLMessages.DLLMSG_INPUT_FILE_NAME);
            ThrowIfNull(privateKeyUserId, DLLMessages.DLLMSG_PRIVATE_KEY_USER_NAME);
            ThrowIfNull(outputFileName, DLLMessages.DLLMSG_OUTPUT_FILE_NAME);

            // Same pattern as the file-based overloads: all streams close before the catch, and
            // the output file is removed on any failure.
            try
            {
                using (Stream inputFileStream = File.OpenRead(inputFileName))
                {
                    // The key store is asked for a stream holding the secret key for this user id.
                    // It is disposed here once signing finishes.
                    using (Stream secretKeyStream = GetSecretKeysStreamByUserId(keyStore, privateKeyUserId))
                    {
                        using (Stream outStream = File.Create(outputFileName))
                        {
                            ClearSignStream(inputFileStream, secretKeyStream, privateKeyPassword, hashingAlgorithm, outStream);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                File.Delete(outputFileName);
                throw e;
            }
        }

        public void ClearSignFile(String inputFileName, KeyStore keyStore, long privateKeyId, String privateKeyPassword, HashAlgorithm hashingAlgorithm, String outputFileName)
        {
            ThrowIfNull(keyStore, DLLMessages.DLLMSG_KEY_STORE_INSTANCE);
            ThrowIfNull(inputFileName, DLLMessages.DLLMSG_INPUT_FILE_NAME);
            ThrowIfNull(outputFileName, DLLMessages.DLLMSG_OUTPUT_FILE_NAME);

            // The key id selects the secret key within keyStore. A failure to find it surfaces
            // inside the try, so the output file is removed as well.
            try
            {
                using (Stream inputFileStream = File.OpenRead(inputFileName))
                {
                    using (Stream secretKeyStream = GetSecretKeyStreamByKeyId(keyStore, privateKeyId))
                    {
                        using (Stream outStream = File.Create(outputFileName))
                        {
                            ClearSignStream(inputFileStream, secretKeyStream, privateKeyPassword, hashingAlgorithm, outStream);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                File.Delete(outputFileName);
                throw e;
            }
        }

        /// <summary>
        /// Sign a file using complicated clear text signature format V3
        /// </summary>
        /// <param name="privateKeyFile">File with the private PGP key used to clearsigning</param>
        /// <param name="privateKeyPassword">Password to the private key used for signing</param>
        /// <param name="hashingAlgorithm">Hash algorithm to be used</param>
        /// <param name="inputFile">File to be clear signed</param>
        /// <param name="outputFile">Output file, containing the clear PGP signed message</param>	         
        public void ClearSignFileV3(FileInfo inputFile, FileInfo privateKeyFile, String privateKeyPassword, HashAlgorithm hashingAlgorithm, FileInfo outputFile)
        {
            ThrowIfNull(privateKeyFile, DLLMessages.DLLMSG_PRIVATE_KEY_FILE);
            ThrowIfNull(inputFile, DLLMessages.DLLMSG_INPUT_FILE_INSTANCE);
            ThrowIfNull(outputFile, DLLMessages.DLLMSG_OUTPUT_FILE_INSTANCE);

            ClearSignFileV3(inputFile.FullName, privateKeyFile.FullName, privateKeyPassword, hashingAlgorithm.ToString(), outputFile.FullName);
        }

        /// <summary>
        /// Sign a file using complicated clear text signature format V3 <see cref="PGPLib.ClearSignFileV3(FileInfo,FileInfo,String,HashAlgorithm,FileInfo)"/> 
        /// </summary>
        /// <param name="privateKeyFile">Name of the file with the private PGP key used to clearsigning</param>
        /// <param name="privateKeyPassword">Password to the private key used for signing</param>
        /// <param name="hashingAlgorithm">Hash algorithm to be used</param>
        /// <param name="inputFile">File to be clear signed</param>
        /// <param name="outputFile">Output file, containing the clear PGP signed message</param>	         
        public void ClearSignFileV3(String inputFile, String privateKeyFile, String privateKeyPassword, HashAlgorithm hashingAlgorithm, String outputFile)
        {
           ThrowIfNull(hashingAlgorithm, DLLMessages.DLLMSG_HASH_ALGORITHM);

           ClearSignFileV3(inputFile, privateKeyFile, privateKeyPassword, hashingAlgorithm.ToString(), outputFile);
        }

        /// <summary>
        /// Sign a file using complicated clear text signature format V3 <see cref="PGPLib.ClearSignFileV3(FileInfo,FileInfo,String,HashAlgorithm,FileInfo)"/> 
        /// </summary>
        /// <param name="privateKeyFile">Name of the file with the private PGP key used to clearsigning</param>
        /// <param name="privateKeyPassword">Password to the private key used for signing</param>
        /// <param name="hashingAlgorithm">Hash algorithm to be used</param>
        /// <param name="inputFileName">File to be clear signed</param>
        /// <param name="outputFileName">Output file, containing the clear PGP signed message</param>	         
        public void ClearSignFileV3(String inputFileName, String privateKeyFile, String privateKeyPassword, String hashingAlgorithm, String outputFileName)
        {
            ThrowIfNull(inputFileName, DLLMessages.DLLMSG_INPUT_FILE_NAME);
            ThrowIfNull(outputFileName, DLLMessages.DLLMSG_OUTPUT_FILE_NAME);
			ThrowIfNull(privateKeyFile, DLLMessages.DLLMSG_PRIVATE_KEY_FILE_NAME);

            RaiseLogEventFormatted(PGPLIB_PROPERTIES.INPUT_FILE, inputFileName);
            RaiseLogEventFormatted(PGPLIB_PROPERTIES.OUTPUT_FILE, outputFileName);

            // A hash name that cannot be parsed falls back to the Hash property.
            HashAlgorithm selectedHash;
            if (!Enum.TryParse(hashingAlgorithm, true, out selectedHash))
                selectedHash = _hashAlgorithm;

            // The V3 path has the same cleanup as ClearSignFile: the output is closed by its using
            // block and then deleted on any exception.
            try
            {
                using (Stream inputFileStream = File.OpenRead(inputFileName))
                {
                    using (Stream secretKeyStream = PgpHelper.GetInputFileStream(privateKeyFile, DLLMessages.DLLMSG_PRIVATE_KEY_FILE))
                    {
                        using (Stream outStream = File.Create(outputFileName))
                        {
                            ClearSignStreamV3(inputFileStream, secretKeyStream, privateKeyPassword, selectedHash, outStream);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                File.Delete(outputFileName);
                throw e;
            }
        }

        /// <summary>
        /// Sign a file using clear text signature
        /// </summary>
        /// <param name="privateKeyStream">A bytearray representing the content of the file with the private PGP key used for the signing</param>
        /// <param name="privateKeyPassword">Password to the private key used for signing</param>
        /// <param name="hashingAlgorithm">Hash algorithm to be used</param>
        /// <param name="dataStream">Data to be clear signed</param>
        /// <param name="outputStream">Output stream, containing the clear PGP signed message</param>		
        public void ClearSignStream(Stream dataStream, Stream privateKeyStream, String privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
        {
            ThrowIfNull(dataStream, DLLMessages.DLLMSG_INPUT_FILE_STREAM);
            ThrowIfNull(privateKeyStream, DLLMessages.DLLMSG_PRIVATE_KEY_FILE_STREAM);
            ThrowIfNull(outputStream, DLLMessages.DLLMSG_OUTPUT_FILE_STREAM);

            // The enum is passed by name, so the helper maps names to Bouncy Castle tags. A
            // negative tag marks a name it could not map. Such a name falls back to Sha256 rather
            // than failing.
            HashAlgorithmTag hashingAlgorithmTag = PgpHelper.GetInternalHashAlgotithm(hashingAlgorithm.ToString());
            if (hashingAlgorithmTag<0)//invalid hashing algorithm
                hashingAlgorithmTag = HashAlgorithmTag.Sha256;//default to SHA256
                
            // The headers are copied into the extractor when it is built. Changing
            // AsciiVersionHeader or AsciiCommentHeader during a signing run does not affect that
            // run.
            ClearTextExtractor armoredClearSigner = new ClearTextExtractor(_asciiVersionHeader, _asciiCommentHeader);
            // The secret key is resolved before anything is logged or written. A wrong password or
            // unusable key fails with the output stream still empty.
            PgpSecretKey secretKey = GetSigningSecretKey(privateKeyStream, privateKeyPassword);

            RaiseLogEventFormatted(PGPLIB_PROPERTIES.PRIVATE_KEY_ID, KeyPairInformation.KeyIdToHex(secretKey.KeyId));
            RaiseLogEventFormatted(PGPLIB_PROPERTIES.HASH_ALGORITHM, hashingAlgorithmTag.ToString());

            armoredClearSigner.SignFile(dataStream, secretKey, privateKeyPassword, hashingAlgorithmTag, outputStream);     
        }

        public void ClearSignStream(Stream dataStream, KeyStore keyStore, String privateKeyUserId, String privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
        {
            ThrowIfNull(dataStream, DLLMessages.DLLMSG_INPUT_FILE_STREAM);
            ThrowIfNull(keyStore, DLLMessages.DLLMSG_KEY_STORE_INSTANCE);
            ThrowIfNull(outputStream, DLLMessages.DLLMSG_OUTPUT_FILE_STREAM);

            // Only the key stream taken from the store is owned and disposed here. The caller's
            // data and output streams stay open.
            using (Stream secretKeyStream = GetSecretKeysStreamByUserId(keyStore, privateKeyUserId))
            {
                ClearSignStream(dataStream, secretKeyStream, privateKeyPassword, hashingAlgorithm, outputStream);
            }
        }

        public void ClearSignStream(Stream dataStream, KeyStore keyStore, long privateKeyId, String privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
        {
            ThrowIfNull(dataStream, DLLMessages.DLLMSG_INPUT_FILE_STREAM);
            ThrowIfNull(keyStore, DLLMessages.DLLMSG_KEY_STORE_INSTANCE);
            ThrowIfNull(outputStream, DLLMessages.DLLMSG_OUTPUT_FILE_STREAM);

            // The key stream fetched by id is disposed after signing. The data and output streams
            // remain the caller's to close.
            using (Stream secretKeyStream = GetSecretKeyStreamByKeyId(keyStore, privateKeyId))
            {
                ClearSignStream(dataStream, secretKeyStream, privateKeyPassword, hashingAlgorithm, outputStream);
            }
        }

        /// <summary>
        /// Sign a file using complicated clear text signature format V3 <see cref="PGPLib.ClearSignStreamV3(Stream,Stream,String,HashAlgorithm,Stream)"/> 
        /// </summary>
        /// <param name="privateKeyStream">A bytearray representing the content of the file with the private PGP key used for the signing</param>
        /// <param name="privateKeyPassword">Password to the private key used for signing</param>
        /// <param name="hashingAlgorithm">Hash algorithm to be used</param>
        /// <param name="dataStream">Data to be clear signed</param>
        /// <param name="outputStream">Output stream, containing the clear PGP signed message</param>
        public void ClearSignStreamV3(Stream dataStream, Stream privateKeyStream, String privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
        {
            ThrowIfNull(dataStream, DLLMessages.DLLMSG_INPUT_FILE_STREAM);
            ThrowIfNull(privateKeyStream, DLLMessages.DLLMSG_PRIVATE_KEY_FILE_STREAM);
            ThrowIfNull(outputStream, DLLMessages.DLLMSG_OUTPUT_FILE_STREAM);

            // Same fallback as ClearSignStream: an unmapped hash name signs with Sha256.
            HashAlgorithmTag hashingAlgorithmTag = PgpHelper.GetInternalHashAlgotithm(hashingAlgorithm.ToString());
            if (hashingAlgorithmTag < 0)//invalid hashing algorithm
                hashingAlgorithmTag = HashAlgorithmTag.Sha256;//default to SHA256

            // The V3 output differs only in the extractor call at the end. The hash choice and key
            // lookup are the same as in ClearSignStream.
            ClearTextExtractor armoredClearSigner = new ClearTextExtractor(_asciiVersionHeader, _asciiCommentHeader);
            PgpSecretKey secretKey = GetSigningSecretKey(privateKeyStream, privateKeyPassword);

            RaiseLogEventFormatted(PGPLIB_PROPERTIES.PRIVATE_KEY_ID, KeyPairInformation.KeyIdToHex(secretKey.KeyId));
            RaiseLogEventFormatted(PGPLIB_PROPERTIES.HASH_ALGORITHM, hashingAlgorithmTag.ToString());

            armoredClearSigner.SignFileV3(dataStream, secretKey, privateKeyPassword, hashingAlgorithmTag, outputStream);     
        }
        /// <summary>
        /// Sign a file using complicated clear text signature format V3 <see cref="PGPLib.ClearSignStreamV3(Stream,Stream,String,HashAlgorithm,Stream)"/> 
        /// </summary>
        /// <param name="keyStore">The key store holding the private PGP key used for the signing</param>
        /// <param name="privateKeyUserId">User id of the private key used for the signing</param>
        /// <param name="privateKeyPassword">Password to the private key used for signing</param>
        /// <param name="hashingAlgorithm">Hash algorithm to be used</param>
        /// <param name="dataStream">Data to be clear signed</param>
        /// <param name="outputStream">Output stream, containing the clear PGP signed message</param>
        public void ClearSignStreamV3(Stream dataStream, KeyStore keyStore, String privateKeyUserId, String privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
        {
            ThrowIfNull(dataStream, DLLMessages.DLLMSG_INPUT_FILE_STREAM);
            ThrowIfNull(keyStore, DLLMessages.DLLMSG_KEY_STORE_INSTANCE);
            ThrowIfNull(outputStream, DLLMessages.DLLMSG_OUTPUT_FILE_STREAM);

            using (Stream secretKeyStream = GetSecretKeysStreamByUserId(keyStore, privateKeyUserId))
            {
                ClearSignStreamV3(dataStream, secretKeyStream, privateKeyPassword, hashingAlgorithm, outputStream);
            }
        }

        /// <summary>
        /// Sign a file using complicated clear text signature format V3 <see cref="PGPLib.ClearSignStreamV3(Stream,Stream,String,HashAlgorithm,Stream)"/> 
        /// </summary>
        /// <param name="keyStore">The key store holding the private PGP key used for the signing</param>
        /// <param name="privateKeyId">Key id of the private key used for the signing</param>
        /// <param name="privateKeyPassword">Password to the private key used for signing</param>
        /// <param name="hashingAlgorithm">Hash algorithm to be used</param>
        /// <param name="dataStream">Data to be clear signed</param>
        /// <param name="outputStream">Output stream, containing the clear PGP signed message</param>
        public void ClearSignStreamV3(Stream dataStream, KeyStore keyStore, long privateKeyId, String privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
        {
            ThrowIfNull(dataStream, DLLMessages.DLLMSG_INPUT_FILE_STREAM);
            ThrowIfNull(keyStore, DLLMessages.DLLMSG_KEY_STORE_INSTANCE);
            ThrowIfNull(outputStream, DLLMessages.DLLMSG_OUTPUT_FILE_STREAM);

            using (Stream secretKeyStream = GetSecretKeyStreamByKeyId(keyStore, privateKeyId))
            {
                ClearSignStreamV3(dataStream, secretKeyStream, privateKeyPassword, hashingAlgorithm, outputStream);
            }
        }

		/// <summary>
		/// Sign a string using clear text signature
		/// </summary>
		/// <param name="stringToSign">The string to clear sign</param>
		/// <param name="privateKeyStream">The private key</param>
		/// <param name="privateKeyPassword">Password to the private key used for signing</param>
		/// <param name="hashingAlgorithm">Hash algorithm to be used</param>	
		/// <returns>The clear signed string</returns>		
        public String ClearSignString(String stringToSign, Stream privateKeyStream, String privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {
            ThrowIfNull(stringToSign, DLLMessages.DLLMSG_STRING_TO_CLEAR_SIGN);
            ThrowIfNull(privateKeyStream, DLLMessages.DLLMSG_PRIVATE_KEY_FILE_STREAM);

            // The key is read from the stream before hashing is resolved, so an unreadable key
            // fails first.
            PgpSecretKey secretKey = GetSigningSecretKey(privateKeyStream, privateKeyPassword);
            HashAlgorithmTag hashingAlgorithmTag = PgpHelper.GetInternalHashAlgotithm(hashingAlgorithm.ToString());
            
            ClearTextExtractor armoredClearSigner = new ClearTextExtractor(_asciiVersionHeader, _asciiCommentHeader);

            RaiseLogEventFormatted(PGPLIB_PROPERTIES.PRIVATE_KEY_ID, KeyPairInformation.KeyIdToHex(secretKey.KeyId));
            RaiseLogEventFormatted(PGPLIB_PROPERTIES.HASH_ALGORITHM, hashingAlgorithmTag.ToString());

            return armoredClearSigner.SignString(stringToSign, secretKey, privateKeyPassword, hashingAlgorithmTag);
        }

        public string ClearSignString(String stringToSign, KeyStore keyStore, String privateKeyUserId, String privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {
            ThrowIfNull(stringToSign, DLLMessages.DLLMSG_STRING_TO_CLEAR_SIGN);
            ThrowIfNull(keyStore, DLLMessages.DLLMSG_KEY_STORE_INSTANCE);

            // The key stream taken from the store lives only for this one signing call.
            using (Stream secretKeyStream = GetSecretKeysStreamByUserId(keyStore, privateKeyUserId))
            {
                return ClearSignString(stringToSign, secretKeyStream, privateKeyPassword, hashingAlgorithm);
            }
        }

        public String ClearSignString(String stringToSign, KeyStore keyStore, long privateKeyId, String privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {
            ThrowIfNull(stringToSign, DLLMessages.DLLMSG_STRING_TO_CLEAR_SIGN);
            ThrowIfNull(keyStore, DLLMessages.DLLMSG_KEY_STORE_INSTANCE);

            using (Stream secretKeyStream = GetSecretKeyStreamByKeyId(keyStore, privateKeyId))
            {
                return ClearSignString(stringToSign, secretKeyStream, privateKeyPassword, hashingAlgorithm);
            }
        }

		
		/// <summary>
		/// Signs the string using the most paranoid set down in the RFC document, so may not be compatible with all software
		/// </summary>
		/// <param name="stringToSign">The string to sign.</param>
		/// <param name="privateKeyFile">The private key file, containing the users private key.</param>
		/// <param name="privateKeyPassword">The private key password.</param>
		/// <param name="hashingAlgorithm">The hashing algorithm to use for the message.</param>
		/// <returns></returns>
        public String ClearSignString(String stringToSign, FileInfo privateKeyFile, String privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {
            ThrowIfNull(stringToSign, DLLMessages.DLLMSG_STRING_TO_CLEAR_SIGN);
            ThrowIfNull(privateKeyFile, DLLMessages.DLLMSG_PRIVATE_KEY_FILE);
            return ClearSignString(stringToSign, privateKeyFile.FullName, privateKeyPassword, hashingAlgorithm);
        }
		
		public String ClearSignString(String stringToSign, String privateKeyFile, String privateKeyPassword, HashAlgorithm hashingAlgorithm)
		{
            ThrowIfNull(stringToSign, DLLMessages.DLLMSG_STRING_TO_CLEAR_SIGN);
            ThrowIfNull(privateKeyFile, DLLMessages.DLLMSG_PRIVATE_KEY_FILE);
            // The key file stream is opened and closed around a single call. Repeated signing
            // reopens the file each time.
            using (Stream stream = PgpHelper.GetInputFileStream(privateKeyFile, DLLMessages.DLLMSG_PRIVATE_KEY_FILE)) 
            {
                return ClearSignString(stringToSign, stream, privateKeyPassword, hashingAlgorithm);
            }
        }
		
		
		/// <summary>
		/// Signs the string using the most paranoid set down in the RFC document, so may not be compatible with all software
		/// </summary>
		/// <param name="stringToSign">The string to sign.</param>
		/// <param name="privateKeyFile">The private key file, containing the users private key.</param>
		/// <param name="privateKeyPassword">The private key password.</param>
		/// <param name="hashingAlgorithm">The hashing algorithm to use for the message.</param>
		/// <returns></returns>
        public String ClearSignStringV3(String stringToSign, FileInfo privateKeyFile, String privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {
            ThrowIfNull(stringToSign, DLLMessages.DLLMSG_STRING_TO_CLEAR_SIGN);
            ThrowIfNull(privateKeyFile, DLLMessages.DLLMSG_PRIVATE_KEY_FILE);
            
            // The file is opened directly with OpenRead, so a missing file raises the standard
            // file exception.
            using (Stream stream = privateKeyFile.OpenRead())
            {
                return ClearSignStringV3(stringToSign, stream, privateKeyPassword, hashingAlgorithm);
            }
        }
		
		/// <summary>
		/// Signs the string using the most paranoid set down in the RFC document, so may not be compatible with all software
		/// </summary>
		/// <param name="stringToSign">The string to sign.</param>
		/// <param name="privateKeyFile">The private key file, containing the users private key.</param>
		/// <param name="privateKeyPassword">The private key password.</param>
		/// <param name="hashingAlgorithm">The hashing algorithm to use for the message.</param>
		/// <returns></returns>
        public String ClearSignStringV3(String stringToSign, String privateKeyFile, String privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {
            ThrowIfNull(stringToSign, DLLMessages.DLLMSG_STRING_TO_CLEAR_SIGN);
            ThrowIfNull(privateKeyFile, DLLMessages.DLLMSG_PRIVATE_KEY_FILE);

            using (Stream stream = PgpHelper.GetInputFileStream(privateKeyFile, DLLMessages.DLLMSG_PRIVATE_KEY_FILE))
            {
                return ClearSignStringV3(stringToSign, stream, privateKeyPassword, hashingAlgorithm);
            }
        }
		
		/// <summary>
		/// Signs the string using the most paranoid set down in the RFC document, so may not be compatible with all software
		/// </summary>
		/// <param name="stringToSign">The string to sign.</param>
		/// <param name="privateKeyStream">The users private key, as stream.</param>
		/// <param name="privateKeyPassword">The private key password.</param>
		/// <param name="hashingAlgorithm">The hashing algorithm to use for the message.</param>
		/// <returns></returns>
        public String ClearSignStringV3(String stringToSign, Stream privateKeyStream, String privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {
            ThrowIfNull(stringToSign, DLLMessages.DLLMSG_STRING_TO_CLEAR_SIGN);
            ThrowIfNull(privateKeyStream, DLLMessages.DLLMSG_PRIVATE_KEY_FILE_STREAM);

            PgpSecretKey secretKey = GetSigningSecretKey(privateKeyStream, privateKeyPassword);
            HashAlgorithmTag hashingAlgorithmTag = PgpHelper.GetInternalHashAlgotithm(hashingAlgorithm.ToString());

            ClearTextExtractor armoredClearSigner = new ClearTextExtractor(_asciiVersionHeader, _asciiCommentHeader);
            
            RaiseLogEventFormatted(PGPLIB_PROPERTIES.PRIVATE_KEY_ID, KeyPairInformation.KeyIdToHex(secretKey.KeyId));
            RaiseLogEventFormatted(PGPLIB_PROPERTIES.HASH_ALGORITHM, hashingAlgorithmTag.ToString());

            return armoredClearSigner.SignStringV3(stringToSign, secretKey, privateKeyPassword, hashingAlgorithmTag);   
        }

        public String ClearSignStringV3(String stringToSign, KeyStore keyStore, String privateKeyUserId, String privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {
            ThrowIfNull(stringToSign, DLLMessages.DLLMSG_STRING_TO_CLEAR_SIGN);
            ThrowIfNull(keyStore, DLLMessages.DLLMSG_KEY_STORE_INSTANCE);

            using (Stream secretKeyStream = GetSecretKeysStreamByUserId(keyStore, privateKeyUserId))
            {
                return ClearSignStringV3(stringToSign, secretKeyStream, privateKeyPassword, hashingAlgorithm);
            }
        }

        public String ClearSignStringV3(String stringToSign, KeyStore keyStore, long privateKeyId, String privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {
            ThrowIfNull(stringToSign, DLLMessages.DLLMSG_STRING_TO_CLEAR_SIGN);
            ThrowIfNull(keyStore, DLLMessages.DLLMSG_KEY_STORE_INSTANCE);

            using (Stream secretKeyStream = GetSecretKeyStreamByKeyId(keyStore, privateKeyId))
            {
                return ClearSignStringV3(stringToSign, secretKeyStream, privateKeyPassword, hashingAlgorithm);
            }
        }

        /// <summary>
        /// Decrypts and/or verifies a stream, containing PGP signed and/or PGP encrypted data
        /// </summary>
        /// <param name="encryptedStream">The stream containing the encrypted information</param>
        /// <param name="privateKeyStream">The stream containing your private key</param>
        /// <param name="privateKeyPassword">The password for your private key</param>
        /// <param name="senderPublicKeyStream">The stream containing the senders public key</param>
        /// <param name="outputStream">Stream, containing the decrypted data</param>
        /// <returns>The result of the signature vefirification (if the stream was signed)</returns>
        public SignatureCheckResult DecryptAndVerifyStream(Stream encryptedStream, Stream privateKeyStream, String privateKeyPassword, Stream senderPublicKeyStream, Stream outputStream)
        {
            ThrowIfNull(encryptedStream, DLLMessages.DLLMSG_ENCRYPTED_STREAM);
            ThrowIfNull(privateKeyStream, DLLMessages.DLLMSG_PRIVATE_KEY_FILE_STREAM);
            ThrowIfNull(senderPublicKeyStream, DLLMessages.DLLMSG_SENDER_PUBLIC_KEY_FILE_STREAM);
            ThrowIfNull(outputStream, DLLMessages.DLLMSG_OUTPUT_FILE_STREAM);

            //Get the encrypted data input stream
            Stream ins = PgpHelper.getDecoderStream(encryptedStream);
            
            //Test for a clearsigned message
            //If it is one, we finish the decryption here and now
            if (ins is Org.BouncyCastle.Bcpg.ArmoredInputStream)
            {
                Org.BouncyCastle.Bcpg.ArmoredInputStream ais = (Org.BouncyCastle.Bcpg.ArmoredInputStream)ins;
                // A clear-signed message has readable text before the signature, not a packet
                // sequence. It is verified here and returned at once, because PgpObjectFactory
                // would fail on the text body.
                if (ais.IsClearText())
                {
                    RaiseLogEvent("Found CLEARTEXT signed message");
                    ClearTextExtractor armoredClearSigner = new ClearTextExtractor();
                    // Keys come from the sender's public key stream here. The key store argument
                    // is null, so only one key source is used.
                    return armoredClearSigner.VerifySignatureOnlyDecrypt(ais, null, senderPublicKeyStream, outputStream);
                }
            }
            
            //Create other information holders
            DecryptionOptions decryptionOptions = new DecryptionOptions();
            PgpObjectFactory pgpFactory;
            PgpObject pgpObject = null;
            try 
            {
                pgpFactory = new PgpObjectFactory(ins);

                //The first object might be a PGP marker packet.
                pgpObject = null;
                // Only the first read is wrapped. An IOException there means the input is not a
                // PGP packet stream at all, so it is reported as NonPGPDataException rather than
                // as a PGP error.
                try
                {
                    pgpObject = pgpFactory.NextPgpObject();
                }
                catch (System.IO.IOException ioe)
                {
                    throw new NonPGPDataException(DLLMessages.DLLMSG_NOT_PGP_ENCRYPTED_SIGNED_DATA, ioe);
                }
                
                //Check if the message was just a marker and read the next object if it is.
                if (pgpObject is Org.BouncyCastle.Bcpg.OpenPgp.PgpMarker)
                {
                    RaiseLogEvent("Found marker");
                    pgpObject = pgpFactory.NextPgpObject();
                }
            
                //Encryption is handled here
                if (pgpObject is PgpEncryptedDataList)
                {
                    PgpEncryptedDataList encryptedDataList = (PgpEncryptedDataList)pgpObject;
                    DecryptToTextWithPrivateKey(encryptedDataList, true, decryptionOptions, null, privateKeyStream, privateKeyPassword, senderPublicKeyStream, outputStream);
                }
                //Sign only procession
                else if (pgpObject is PgpCompressedData)
                {
                    PgpCompressedData compressedData = (PgpCompressedData)pgpObject;
                    DecompressAndProcess(compressedData, true, decryptionOptions, null, senderPublicKeyStream, outputStream);
                }
                //Sign and encrypt
                else if (pgpObject is PgpOnePassSignatureList)
                {
                    PgpOnePassSignatureList onePassSignatureList = (PgpOnePassSignatureList)pgpObject;
                    VerifyOnePassSignatures(onePassSignatureList, pgpFactory, null, senderPublicKeyStream, outputStream, decryptionOptions);
                }
                //Sign then encrypt?
                else if (pgpObject is PgpSignatureList) 
                {
                    PgpSignatureList signatureList = (PgpSignatureList)pgpObject;
                    VerifySignatures(signatureList, pgpFactory, null, senderPublicKeyStream, outputStream, decryptionOptions);
                }
                //Completely no encryption
                else if (pgpObject is PgpLiteralData)
                {
                    PgpLiteralData literalData = (PgpLiteralData)pgpObject;
                    WriteLiteralData(literalData, outputStream);
                }
                else
                {
                    // A null first object, such as from empty input, also lands here, because none
                    // of the type tests match null.
                    throw new NonPGPDataException("No PGP document envelope structure found: " + pgpObject);
                }

				return decryptionOptions.CheckResult;
            }
            catch (PgpException e)
            {
                throw PgpHelper.ToPGPException(e);
            }
        }

        /// <summary>
        /// This overload takes every key from the key store. No stream of the sender's public key
        /// is needed.
        /// </summary>
        public SignatureCheckResult DecryptAndVerifyStream(Stream encryptedStream, KeyStore keyStore, String privateKeyPassword, Stream outputStream)
        {
            ThrowIfNull(encryptedStream, DLLMessages.DLLMSG_ENCRYPTED_STREAM);
            ThrowIfNull(keyStore, DLLMessages.DLLMSG_KEY_STORE_INSTANCE);
            ThrowIfNull(outputStream, DLLMessages.DLLMSG_OUTPUT_FILE_STREAM);

            //Get the encrypted data input stream
            Stream ins = PgpHelper.getDecoderStream(encryptedStream);

            //Test for a clearsigned message
            //If it is one, we finish the decryption here and now
            if (ins is ArmoredInputStream)
            {
                ArmoredInputStream ais = (ArmoredInputStream)ins;
                if (ais.IsClearText())
                {
                    RaiseLogEvent("Found CLEARTEXT signed message");
                    ClearTextExtractor armoredClearSigner = new ClearTextExtractor();
                    // The key store is passed and the public key stream is null, the reverse of
                    // the stream-keyed overload.
                    return armoredClearSigner.VerifySignatureOnlyDecrypt(ais, keyStore, null, outputStream);
                }
            }

            //Create other information holders
            DecryptionOptions decryptionOptions = new DecryptionOptions();
            try
            {
                PgpObjectFactory pgpFactory = new PgpObjectFactory(ins);

                //The first object might be a PGP marker packet.
                PgpObject pgpObject = null;
                try
                {
                    pgpObject = pgpFactory.NextPgpObject();
                }
                catch (System.IO.IOException ioe)
                {
                    throw new NonPGPDataException(DLLMessages.DLLMSG_NOT_PGP_ENCRYPTED_SIGNED_DATA, ioe);
                }
                //Check if the message was just a marker and read the next object if it is.
                if (pgpObject is PgpMarker)
                {
                    RaiseLogEvent("Found marker");
                    pgpObject = pgpFactory.NextPgpObject();
                }

                //Encryption is handled here
                if (pgpObject is PgpEncryptedDataList)
                {
                    PgpEncryptedDataList encryptedDataList = (PgpEncryptedDataList)pgpObject;
                    DecryptToTextWithPrivateKey(encryptedDataList, true, decryptionOptions, keyStore, null, privateKeyPassword, null, outputStream);
                }
                //Sign only procession
                else if (pgpObject is PgpCompressedData)
                {
                    PgpCompressedData compressedData = (PgpCompressedData)pgpObject;
                    DecompressAndProcess(compressedData, true, decryptionOptions, keyStore, null, outputStream);
                }
                //Sign and encrypt
                else if (pgpObject is PgpOnePassSignatureList)
                {
                    PgpOnePassSignatureList onePassSignatureList = (PgpOnePassSignatureList)pgpObject;
                    VerifyOnePassSignatures(onePassSignatureList, pgpFactory, keyStore, null, outputStream, decryptionOptions);
                }
                //Sign then encrypt?
                else if (pgpObject is PgpSignatureList)
                {
                    PgpSignatureList signatureList = (PgpSignatureList)pgpObject;
                    VerifySignatures(signatureList, pgpFactory, keyStore, null, outputStream, decryptionOptions);
                }
                //Completely no encryption
                else if (pgpObject is PgpLiteralData)
                {
                    PgpLiteralData literalData = (PgpLiteralData)pgpObject;
                    WriteLiteralData(literalData, outputStream);
                }
                else
                {
                    RaiseLogEvent("No PGP document envelope structure found: " + pgpObject);
                    throw new NonPGPDataException("No PGP document envelope structure found: " + pgpObject);
                }

                return decryptionOptions.CheckResult;
            }
            catch (Org.BouncyCastle.Security.SignatureException e)
            {
                RaiseLogEvent("Data integrity check failed! " + e);
                throw;
            }
            catch (PgpException e)
            {
                RaiseLogEvent("PGP exception thrown: " + e);
                throw PgpHelper.ToPGPException(e);
            }
        }

		
		/// <summary>
		/// Decrypts and verifies an encrypted plus signed file
		/// </summary>
		/// <param name="encryptedFile">File to decrypt</param>
		/// <param name="privateKeyFile">Your private key</param>
		/// <param name="privateKeyPassword">The password for your private key</param>
		/// <param name="publicKeyFile">The public key of the sender</param>
		/// <param name="outputFile">Output file, containing the decrypted PGP document</param>
		/// <returns><c>SignatureCheckResult</c> object, containing the result of the signature verifications</returns>
        public SignatureCheckResult DecryptAndVerifyFile(String encryptedFile, String privateKeyFile, String privateKeyPassword, String publicKeyFile, String outputFile)
        {
            ThrowIfNull(encryptedFile, DLLMessages.DLLMSG_ENCRYPTED_FILE);
            ThrowIfNull(privateKeyFile, DLLMessages.DLLMSG_PRIVATE_KEY_FILE);
            ThrowIfNull(publicKeyFile, "publicKeyFile");
            ThrowIfNull(outputFile, DLLMessages.DLLMSG_OUTPUT_FILE_INSTANCE);

            RaiseLogEvent(PGPLIB_PROPERTIES.INPUT_FILE + encryptedFile);
            RaiseLogEvent(PGPLIB_PROPERTIES.OUTPUT_FILE + outputFile);
			
            // The output file is created last, after the key and input files open, so a missing
            // input usually fails before anything is written.
            try
            {
                using (Stream privateKeyStream = PgpHelper.GetInputFileStream(privateKeyFile, DLLMessages.DLLMSG_PRIVATE_KEY_FILE_NAME))
                {
                    using (Stream senderPublicKeyStream = PgpHelper.GetInputFileStream(publicKeyFile, "publicKeyStream"))
                    {
                        using (Stream encryptedStream = PgpHelper.GetInputFileStream(encryptedFile, "encryptedFile"))
                        {
                            using (Stream outputStream = File.Create(outputFile))
                            {
                                // The result is computed inside all four using blocks. Every file
                                // is closed before the value reaches the caller.
                                return DecryptAndVerifyStream(encryptedStream, privateKeyStream, privateKeyPassword, senderPublicKeyStream, outputStream);													
                            }
                        }
                    }
                }                
            }
            catch (Exception e)
            {
                File.Delete(outputFile);
                throw e;
            }            
        }
	}
}
