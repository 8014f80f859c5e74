using CalvoRia.BC;
using CalvoRia.Pgp.Exceptions;
using System;
using System.IO;
using System.Text;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Main class that controls all PGP library operations.<br />
    /// This is a factory class that defines the interface you use to sign, encrypt, decrypt or otherwise transform data
    /// according to OpenPGP.<br />
    ///<para>See also <seealso cref="CalvoRia.Pgp.OpenPGP "/></para>First create an instance of this class by calling its constructor without any parameters.<br />
    /// Then call any methods for encryption or decryption you like, which return or take streams as arguments.<br />
    /// Instances of this class are not thread-safe and be careful when changing called methods properties since they can affect future calls.<br />
    /// <b>How Can I Perform a successfull sign and encrypt  operation </b><br />
    /// <para>Example C# code for encryption with signing</para>
    /// <code>
    /// 	PGPLib lib = new PGPLib();
    /// 	using (Stream inputStream = new FileStream("C:\\testFiles\\sample.txt", FileMode.Open))
    /// 	using (Stream encryptionKeyStream = new FileStream("C:\\keys\\EncryptionKey.asc", FileMode.Open))
    /// 	using (Stream outStream = new FileStream("C:\\testFiles\\out.pgp", FileMode.Create))
    /// 	using (Stream privateKeyStream = new FileStream("C:\\keys\\dll-test-sec.asc", FileMode.Open))
    /// 	{
    /// 		lib.SignAndEncryptStream(inputStream, privateKeyStream, "P@sswoRD2", encryptionKeyStream, outStream, false, "sample.txt");
    /// 	}
    /// </code>
    /// For detailed examples for all other methods and options see the code examples that come with the product.<br />
    /// </summary>
    public partial class PGPLib
    {
        /// <summary>
        /// Decrypt a string with a private key.
        /// </summary>
        /// <param name="encryptedString">The encrypted string to be decrypted.</param>
        /// <param name="privateKeyStream">A stream to read the private key from.</param>
        /// <param name="privateKeyPassword">The passphrase of the (first) private key, used to decrypt the data.</param>
        /// <returns></returns>
        public string DecryptString(string encryptedString, Stream privateKeyStream, string privateKeyPassword)
        {
            // Only the key stream is checked here; encryptedString is handed to
            // ReadFileOrAsciiString with its parameter name, so that call decides what an empty
            // value means.
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            try
            {
                // encryptedString may be a file name or the armored message text itself; the
                // stream built from it is disposed with the other two when the method returns.
                using (Stream encryptedDataStream = BaseLib.ReadFileOrAsciiString(encryptedString, "encryptedString"))
                using (Stream inputStream = PgpUtilities.GetDecoderStream(encryptedDataStream))
                using (MemoryStream tmp = new MemoryStream(1048576))
                {

                    // A clear-signed message can only come as armored text, so binary input skips
                    // this check.
                    if (inputStream is ArmoredInputStream)
                    {
                        // This cast is sound only because of the type test just above.
                        ArmoredInputStream aIn = (ArmoredInputStream)inputStream;

                        //detect clear text sign
                        if (aIn.IsClearText())
                        {
                            ClearSignedHelper helper = new ClearSignedHelper();
                            // This only pulls out the signed text; no key or SignatureCheck is
                            // given here, so the signature is not checked in this branch.
                            helper.simpleExtract(aIn, tmp);
                            // The clear-signed text is decoded as UTF-8, the same as the other
                            // message kinds below.
                            return tmp.ToArray().UTF8GetString();
                        }
                    }

                    PgpObjectFactory factory = new PgpObjectFactory(inputStream);

                    // find the next message in the stream
                    // We make this field object, since it might be a PGPMarker or things that aren't OpenPGP compliant first
                    PgpObject message = null;
                    try
                    {
                        // Only an IOException from the first packet is mapped to
                        // NonPGPDataException; a PgpException falls to the outer catch instead.
                        message = factory.NextPgpObject();
                    }
                    catch (IOException ex)
                    {
                        // the stream most probably isn't a PGP one
                        throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ex);
                    }

                    // PGP can start a message with a PGPMarker packet we have to skip to get to the next one.
                    if (message is PgpMarker)
                    {
                        // Only one marker packet is skipped; a second marker in a row reaches the
                        // final else and is rejected as an unknown format.
                        Debug("Skipping PGP marker.");
                        message = factory.NextPgpObject();
                    }

                    //prepare signature check
                    SignatureCheck signatureCheck = new SignatureCheck();

                    // Each branch writes its plaintext into tmp, and all of them share the one
                    // return at the end.
                    if (message is PgpEncryptedDataList)
                    {
                        PgpEncryptedDataList encList = (PgpEncryptedDataList)message;
                        ParseEncryptedData(encList, false, signatureCheck, null, privateKeyStream, privateKeyPassword, null, tmp);

                    }
                    else if (message is PgpCompressedData)
                    {
                        //the input is only compressed but NOT encrypted
                        PgpCompressedData cData = (PgpCompressedData)message;
                        // Compressed but unencrypted input needs no private key, so no key stream
                        // or password is passed on.
                        ParseCompressedData(cData, false, signatureCheck, null, null, tmp);
                    }
                    else if (message is PgpOnePassSignatureList)
                    {
                        //signed but unencrypted
                        PgpOnePassSignatureList onePassList = (PgpOnePassSignatureList)message;
                        // The factory is passed along because the literal data and signature
                        // packets follow the one-pass header in the same stream.
                        ParseSignedData(onePassList, factory, null, null, tmp, signatureCheck);
                    }
                    else if (message is PgpSignatureList)
                    {
                        //detached version 3 signature
                        PgpSignatureList signatureList = (PgpSignatureList)message;
                        // Old-style input puts the signature packets before the data, so the same
                        // factory keeps reading past them.
                        ParseSignedDataVersion3(signatureList, factory, null, null, tmp, signatureCheck);
                    }
                    else if (message is PgpLiteralData)
                    {
                        //no signature, no compression and not encrypted
                        PgpLiteralData data = (PgpLiteralData)message;
                        // Bare literal data is copied out as it stands, with no key and no check.
                        ParseLiteralData(data, tmp);
                    }
                    else if (message == null)
                    {
                        // An empty stream, or one with only a marker packet, reaches here with a
                        // null message.
                        throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
                    }
                    else
                    {
                        throw new NonPGPDataException("Unknown message format: " + message);
                    }

                    // The bytes are decoded as UTF-8, so text encrypted under another encoding
                    // will not come back as the original.
                    return tmp.ToArray().UTF8GetString();
                }

            }
            catch (PgpException ex)
            {
                // Only PgpException is wrapped; NonPGPDataException and I/O errors leave the
                // method unchanged.
                Debug("PGPException " + ex);
                throw ex.newPGPException();
            }
        }

        /// <summary>
        /// <b>Encrypt a stream with a public key and a password.</b><br />  
        /// Given a data stream create an encrypted OpenPGP message with a two-layer approach.<br />
        /// It is a combination between encryption with a password and with a public key.<br />
        /// One process that happens when we encrypt any datastream with a passphrase and a public key is literal data packet and compression packet generation.<br />
        /// Literal data packet generation
        /// <quote><b>A literal data packet generation</b> is the process of encapsulating the actual data you wish to encrypt with its name and its last modification time.</quote><br />
        /// Compression packet generation
        /// <quote><b>A compression packet generation</b> is the process of compressing a stream using the algorithm set via PGPLib.Compression</quote>
        /// </summary>
        /// <param name="dataStream">A stream containing the data to be encrypted.</param>
        /// <param name="fileNameLabel">How data is labeled inside the OpenPGP output. <br />
        /// Please see PGPLib.CONSOLE for alternative ways of setting this parameter.</param>
        /// <param name="publicKeyStream">The public key stream used to encrypt the datastream. <br />
        /// Can be from a ASCII file, or a public key stream from a <seealso cref="CalvoRia.Pgp.KeyStore "/></param>
        /// <param name="passphrase">The passphrase used to encrypt the datastream.</param>
        /// <param name="outputStream">The encrypted OpenPGP datastream.</param>
        /// <param name="asciiArmor">True if the output should be wrapped with ASCII armor.</param>
        /// <param name="withIntegrityCheck">True if data needs to be integrity checked during decription.</param>
        public void EncryptStreamPBE(Stream dataStream, string fileNameLabel, Stream publicKeyStream, string passphrase, Stream outputStream,
            bool asciiArmor, bool withIntegrityCheck)
        {
            // passphrase is not among the checked arguments in this overload.
            CheckEmptyParam(dataStream, "dataStream");
            CheckEmptyParam(publicKeyStream, "publicKeyStream");
            CheckEmptyParam(outputStream, "outputStream");

            // A null or empty label falls back to CONSOLE, so the literal packet always carries a
            // name.
            if (fileNameLabel == null || "".Equals(fileNameLabel))
            {
                fileNameLabel = CONSOLE;
            }

            if (asciiArmor)
            {
                Debug("ASCII armour output");
                // outputStream is replaced by the armor wrapper, so everything written later, and
                // the close in finally, go through the armor and not straight to the caller's
                // stream.
                outputStream = new ArmoredOutputStream(outputStream);
                SetAsciiVersionHeader(outputStream);
            }

            // The finally block must run even on failure, so that the armor footer is written
            // whenever armor was opened.
            try
            {
                // first load the first public key available from our input stream or throw an exception
                PgpPublicKey publicKey = null;
                //default cipher used - AES128...
                SymmetricKeyAlgorithmTag encryptionAlgorithm = BaseLib.ParseSymmetricAlgorithm(cypher.ToString());


                // After the check above this is always true, so the key's preferred cipher is what
                // gets used.
                if (publicKeyStream != null)
                {
                    // read the key from stream
                    publicKey = ReadPublicKeyForEncryption(publicKeyStream);

                    // set the cipher based on key preferences
                    encryptionAlgorithm = PreferredCypher(publicKey);
                }

                // start building the encrypted stream
                PgpEncryptedDataGenerator cPk = new PgpEncryptedDataGenerator(encryptionAlgorithm, withIntegrityCheck, new SecureRandom());

                // Every AddMethod adds another way to unlock the same session key, so any one of
                // the key holders or the password holder can decrypt.
                if (publicKey != null)
                {
                    // add the key to the encrypted stream
                    Debug("Encrypting with key Id {0}", KeyPairInformation.KeyIdToHex(publicKey.KeyId));
                    cPk.AddMethod(publicKey);
                }

                // add all key streams that was set via AddEncryptionKey
                foreach (KeyPairInformation keyPairInformation in masterKeysList)
                {
                    // read the key
                    PgpPublicKey masterKey = ReadPublicKeyForEncryption(keyPairInformation.PublicRing);
                    cPk.AddMethod(masterKey);
                    Debug("Encrypting for master key Id {0}", KeyPairInformation.KeyIdToHex(masterKey.KeyId));
                }

                // add the password as conventional encryption method
                cPk.AddMethod(passphrase.ToCharArray());
                Debug("Encrypting with a password");

                // open the encrypted output stream
                using (Stream cOut = cPk.Open(outputStream, new byte[1048576]))
                {
                    // the encryption we just built will include one more encryption layer - compression, so set the default compression
                    CompressionAlgorithmTag compressionAlgorithm = BaseLib.ParseCompressionAlgorithm(compression.ToString());

                    // Compression follows the recipient key's preference when a key is present,
                    // the same as the cipher choice above.
                    if (publicKey != null)  // if we have a key, get its compression and override the default one
                    {
                        compressionAlgorithm = PreferredCompression(publicKey);
                    }

                    // start building the compression layer
                    PgpCompressedDataGenerator comData = new PgpCompressedDataGenerator(compressionAlgorithm);

                    // this is the literal data generator that will wrap the binary data with file name and last modification time
                    PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();

                    // if we will not compress pipe directly
                    if (compressionAlgorithm.Equals(CompressionAlgorithmTag.Uncompressed))
                    {
                        Debug("No compression used");
                        // The label and the current UTC time are written into the literal packet
                        // header next to the data.
                        using (Stream pOut = lData.Open(cOut, GetContentType(), fileNameLabel, DateTime.UtcNow, new byte[1048576]))
                        {
                            dataStream.PipeAll(pOut);
                        }
                    }
                    else
                    {
                        // if we need to compress the literal data first
                        Debug("Compression used is {0}", compressionAlgorithm.ToString());
                        // The nesting is literal inside compressed inside encrypted; the literal
                        // stream must close first so that its last packet reaches the compressor.
                        using (Stream pOut = lData.Open(comData.Open(cOut), GetContentType(), fileNameLabel, DateTime.UtcNow, new byte[1048576]))
                        {
                            dataStream.PipeAll(pOut);
                        }
                    }
                    // close the compression layer
                    comData.Close();
                }
            }
            catch (PgpException ex)
            {
                // The BouncyCastle exception is converted to the library's own type before it
                // reaches the caller.
                throw ex.newPGPException();
            }
            finally
            {
                if (asciiArmor)
                {
                    // This only runs when the stream was wrapped above; it writes the armor footer
                    // once the encrypted packet has been closed.
                    outputStream.CloseAsciiStream();
                }
            }
        }


        /// <summary>
        /// Encrypt a stream with a password.
        /// </summary>
        /// <param name="dataStream">The stream of data to be encrypted.</param>
        /// <param name="fileNameLabel">Data encapsulated inside OPENPGP Packet fileNameLabel.</param>
        /// <param name="passphrase">The password with which the data is to be encrypted.</param>
        /// <param name="outputStream">The encrypted data.</param>
        /// <param name="asciiArmor">True if the output should be wrapped in ASCII armor.</param>
        public void EncryptStreamPBE(Stream dataStream, string fileNameLabel, string passphrase, Stream outputStream, bool asciiArmor)
        {
            // This overload always turns the integrity check off.
            EncryptStreamPBE(dataStream, fileNameLabel, passphrase, outputStream, asciiArmor, false);
        }

        /// <summary>
        /// Encrypt a stream with a password.
        /// </summary>
        /// <param name="dataStream">The stream of data to be encrypted.</param>
        /// <param name="fileNameLabel">Data encapsulated inside OPENPGP Packet fileNameLabel.</param>
        /// <param name="passphrase">The password with which the data is to be encrypted.</param>
        /// <param name="outputStream">The encrypted data.</param>
        /// <param name="asciiArmor">True if the output should be wrapped in ASCII armor.</param>
        /// <param name="withIntegrityCheck">True if data needs to be integrity checked during decription.</param>
        public void EncryptStreamPBE(Stream dataStream, string fileNameLabel, string passphrase, Stream outputStream,
            bool asciiArmor, bool withIntegrityCheck)
        {
            // This password-only form checks passphrase, because it is the only way to unlock the
            // message.
            CheckEmptyParam(dataStream, "dataStream");
            CheckEmptyParam(passphrase, "passphrase");
            CheckEmptyParam(outputStream, "outputStream");

            // A null or empty label becomes CONSOLE, the same as in the key-and-password overload.
            if (fileNameLabel == null || "".Equals(fileNameLabel))
            {
                Debug("No file name label specified");
                fileNameLabel = CONSOLE;
            }

            // After this, outputStream is the armor wrapper, and the finally block closes it.
            if (asciiArmor)
            {
                Debug("ASCII armour output");
                outputStream = new ArmoredOutputStream(outputStream);
                SetAsciiVersionHeader(outputStream);
            }
            try
            {
                // With no recipient key there are no key preferences to follow, so the cypher
                // property decides the cipher.
                SymmetricKeyAlgorithmTag encryptionAlgorithm = BaseLib.ParseSymmetricAlgorithm(cypher.ToString());
                Debug("Cipher used is {0}", encryptionAlgorithm.ToString());

                // start writing the encrypted stream
                PgpEncryptedDataGenerator cPk = new PgpEncryptedDataGenerator(encryptionAlgorithm, withIntegrityCheck, new SecureRandom());

                // add all key streams that was set via AddEncryptionKey
                foreach (KeyPairInformation keyPairInformation in masterKeysList)
                {
                    // read the key
                    PgpPublicKey masterKey = ReadPublicKeyForEncryption(keyPairInformation.PublicRing);
                    cPk.AddMethod(masterKey);
                    Debug("Encrypting for master key Id {0}", KeyPairInformation.KeyIdToHex(masterKey.KeyId));
                }
                // add the password as conventional encryption method
                cPk.AddMethod(passphrase.ToCharArray());
                Debug("Encrypting with password");

                // open the output stream
                using (Stream cOut = cPk.Open(outputStream, new byte[1048576]))
                {
                    // The compression property is used as it is; there is no key preference to
                    // override it.
                    CompressionAlgorithmTag compressionAlgorithm = BaseLib.ParseCompressionAlgorithm(compression.ToString());

                    PgpCompressedDataGenerator comData = new PgpCompressedDataGenerator(compressionAlgorithm);
                    PgpLiteralDataGenerator lData = null;

                    lData = new PgpLiteralDataGenerator();

                    // if we will not compress pipe directly
                    if (compressionAlgorithm.Equals(CompressionAlgorithmTag.Uncompressed))
                    {
                        Debug("No compression used");
                        using (Stream pOut = lData.Open(cOut, GetContentType(), fileNameLabel, DateTime.UtcNow, new byte[1048576]))
                        {
                            dataStream.PipeAll(pOut);
                        }
                    }
                    else
                    {
                        // if we need to compress the literal data first
                        Debug("Compression used is {0}", compressionAlgorithm.ToString());
                        // The literal packet goes inside the compressed packet, which goes inside
                        // the encrypted one.
                        using (Stream pOut = lData.Open(comData.Open(cOut), GetContentType(), fileNameLabel, DateTime.UtcNow, new byte[1048576]))
                        {
                            dataStream.PipeAll(pOut);
                        }
                    }
                    // This must come after the literal stream is closed and before cOut is
                    // disposed, or the compressed tail is lost.
                    comData.Close();
                }
            }
            catch (PgpException ex)
            {
                throw ex.newPGPException();
            }
            finally
            {
                // The armor footer is written even when encryption failed partway, so the output
                // may then be a closed but incomplete armored block.
                if (asciiArmor)
                {
                    outputStream.CloseAsciiStream();
                }
            }
        }

        /// <summary>
        /// <b>Encrypt a stream with a public key and a password.</b><br />
        /// </summary>
        [Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
        public void EncryptStreamPBE(Stream dataStream, Stream publicKeyStream, string passphrase, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            // The file name label is fixed to CONSOLE in this form.
            EncryptStreamPBE(dataStream, PGPLib.CONSOLE, publicKeyStream, passphrase, outputStream, asciiArmor, withIntegrityCheck);
        }


        /// <summary>
        /// Encrypt a string with a stream containing a public key.
        /// </summary>
        /// <param name="stringToEncrypt">The string to be encrypted.</param>
        /// <param name="publicKeyStream">The stream containing the public key to be used.</param>
        /// <returns></returns>
        public string EncryptString(string stringToEncrypt, Stream publicKeyStream)
        {
            // This overload throws ArgumentNullException directly instead of calling
            // CheckEmptyParam.
            if (publicKeyStream == null)
                throw new ArgumentNullException("publicKeyStream");

            // Only the first usable encryption key in the stream is read; other keys in the same
            // ring are not used.
            PgpPublicKey pgpPubKey = ReadPublicKeyForEncryption(publicKeyStream);

            return InternalEncryptString(stringToEncrypt, new PgpPublicKey[] { pgpPubKey });
        }

        /// <summary>
        /// Encrypt a string with a public key.
        /// </summary>
        /// <param name="stringToEncrypt">The string to be encrypted.</param>
        /// <param name="publicKey">The name of the file containing the public key to be used or the public key in ASCII format.</param>
        /// <returns></returns>
        public string EncryptString(string stringToEncrypt, string publicKey)
        {
            // publicKey may be a file name or the armored key text; the stream made from it is
            // disposed once encryption ends.
            using (Stream publicKeyStream = BaseLib.ReadFileOrAsciiString(publicKey, "publicKey"))
            {
                PgpPublicKey pgpPubKey = ReadPublicKeyForEncryption(publicKeyStream);
                return InternalEncryptString(stringToEncrypt, new PgpPublicKey[] { pgpPubKey });
            }
        }

        #region EncryptStreamPBE

        /// <summary>
        /// Encrypt a string with a password.
        /// </summary>
        /// <param name="stringToEncrypt">The string to be encrypted.</param>
        /// <param name="encryptionPassword">The password with which the string is to be encrypted.</param>
        /// <returns></returns>
        public string EncryptStringPBE(string stringToEncrypt, string encryptionPassword)
        {
            // The text is encoded as UTF-8, which matches the UTF-8 decoding done in
            // DecryptString.
            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToEncrypt)))
            using (MemoryStream outputStream = new MemoryStream(1048576))
            {
                // String output is always armored, uses the label "text.txt", and has no integrity
                // check, whatever the instance settings.
                EncryptStreamPBE(inputStream, "text.txt", encryptionPassword, outputStream, true, false);
                // Armored output is plain ASCII, so reading it as ASCII loses nothing.
                return outputStream.AsciiGetString();
            }
        }

        /// <summary>
        /// Encrypt a string with a password and a stream containing the public key to be used.
        /// </summary>
        /// <param name="stringToEncrypt">The string to be encrypted.</param>
        /// <param name="publicKeyStream">The stream containing the public key to be used.</param>
        /// <param name="encryptionPassword">The password with which the string is to be encrypted.</param>
        /// <returns></returns>
        public string EncryptStringPBE(string stringToEncrypt, Stream publicKeyStream, string encryptionPassword)
        {
            Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToEncrypt));

            using (MemoryStream outputStream = new MemoryStream(1048576))
            {
                // Armor is on and integrity is off; the public key still decides the cipher and
                // compression.
                EncryptStreamPBE(inputStream, "text.txt", publicKeyStream, encryptionPassword, outputStream, true, false);
                return outputStream.AsciiGetString();
            }
        }

        #endregion

        /// <summary>
        /// Encrypt a string with a public key obtained from the specified keystore.
        /// </summary>
        /// <param name="stringToEncrypt"></param>
        /// <param name="keyStore"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public string EncryptString(string stringToEncrypt, KeyStore keyStore, string userId)
        {
            // A single user id can match several keys, and all of them become recipients.
            PgpPublicKey[] pgpPubKey = ReadPublicKeysForEncryption(keyStore, userId);

            return InternalEncryptString(stringToEncrypt, pgpPubKey);
        }

        /// <summary>
        /// Encrypt a string with a public keys from the specified keystore.
        /// </summary>
        /// <param name="stringToEncrypt">The string to be encrypted.</param>
        /// <param name="keyStore">The key store from which the public keys will be obtained.</param>
        /// <param name="encryptionKeysIds">Key IDs from the key store.</param>
        /// <returns></returns>
        public string EncryptString(string stringToEncrypt, KeyStore keyStore, long[] encryptionKeysIds)
        {
            // The other keystore string overloads make these checks; the user-id form above leaves
            // them to ReadPublicKeysForEncryption.
            CheckEmptyParam(stringToEncrypt, "stringToEncrypt");
            CheckEmptyParam(keyStore, "keyStore");

            PgpPublicKey[] pgpPubKey = ReadPublicKeysForEncryption(keyStore, encryptionKeysIds);

            return InternalEncryptString(stringToEncrypt, pgpPubKey);
        }

        /// <summary>
        /// Encrypt a string with a public keys from the specified keystore.
        /// </summary>
        /// <param name="stringToEncrypt">The string to be encrypted.</param>
        /// <param name="keyStore">The key store from which the public keys will be obtained.</param>
        /// <param name="encryptionKeysUserIds">User IDs from the key store.</param>
        /// <returns></returns>
        public string EncryptString(string stringToEncrypt, KeyStore keyStore, string[] encryptionKeysUserIds)
        {
            CheckEmptyParam(stringToEncrypt, "stringToEncrypt");
            CheckEmptyParam(keyStore, "keyStore");

            PgpPublicKey[] pgpPubKeys = ReadPublicKeysForEncryption(keyStore, encryptionKeysUserIds);
            return InternalEncryptString(stringToEncrypt, pgpPubKeys);
        }

        /// <summary>
        /// Encrypt a string with a public key from the specified keystore.
        /// </summary>
        /// <param name="stringToEncrypt">The string to be encrypted.</param>
        /// <param name="keyStore">The key store from which the public key will be obtained.</param>
        /// <param name="keyId">Key ID from the key store.</param>
        /// <returns></returns>
        public string EncryptString(string stringToEncrypt, KeyStore keyStore, long keyId)
        {
            CheckEmptyParam(stringToEncrypt, "stringToEncrypt");
            CheckEmptyParam(keyStore, "keyStore");

            // Even a single key id is read into an array, so all keystore forms share one internal
            // path.
            PgpPublicKey[] pgpPubKey = ReadPublicKeysForEncryption(keyStore, keyId);

            return InternalEncryptString(stringToEncrypt, pgpPubKey);
        }

        /// <summary>
        /// Encrypt a stream with a public key using the specified file name in Literal Data Packet.
        /// </summary>
        /// <param name="dataStream">The stream of data to be encrypted.</param>
        /// <param name="internalFileName">The "File Name" that will be used inside the Literal Data packet</param>
        /// <param name="publicKeyStream">The stream containing the public key to be used.</param>
        /// <param name="outputStream">The encrypted data.</param>
        /// <param name="asciiArmor">True if the output should be wrapped in ASCII armor.</param>
        public void EncryptStream(Stream dataStream, string internalFileName, Stream publicKeyStream, Stream outputStream, bool asciiArmor)
        {
            CheckEmptyParam(publicKeyStream, "publicKeyStream");

            PgpPublicKey pgpPubKey = ReadPublicKeyForEncryption(publicKeyStream);

            // The last two false arguments go to InternalEncryptStream as they stand.
            InternalEncryptStream(dataStream, internalFileName, new PgpPublicKey[] { pgpPubKey }, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Encrypt a stream with a public key using the specified file name in Literal Data Packet.
        /// </summary>
        /// <param name="dataStream">The stream of data to be encrypted.</param>
        /// <param name="internalFileName">The "File Name" that will be used inside the Literal Data packet</param>
        /// <param name="publicKeyFile">The name of the file containing the public key to be used in PGP format or the key itself in ASCII format.</param>
        /// <param name="outputStream">The encrypted data.</param>
        /// <param name="asciiArmor">True if the output should be wrapped in ASCII armor.</param>
        public void EncryptStream(Stream dataStream, string internalFileName, string publicKeyFile, Stream outputStream, bool asciiArmor)
        {
            // publicKeyFile may be a file path or the armored key text, as the parameter doc says.
            using (Stream publicKeyStream = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
            {
                PgpPublicKey pgpPubKey = ReadPublicKeyForEncryption(publicKeyStream);
                InternalEncryptStream(dataStream, internalFileName, new PgpPublicKey[] { pgpPubKey }, outputStream, asciiArmor, false, false);
            }

        }

        /// <summary>
        /// Encrypt stream with a public key using the specified file name in Literal Data Packet.
        /// </summary>
        /// <param name="dataStream">The stream of data to be encrypted.</param>
        /// <param name="internalFileName">The "File Name" that will be used inside the Literal Data packet</param>
        /// <param name="publicKeyStream">The stream containing the public key to be used.</param>
        /// <param name="outputStream">The encrypted data.</param>
        /// <param name="asciiArmor">True if the output should be wrapped in ASCII armor.</param>
        /// <param name="withIntegrityCheck">True if data needs to be integrity checked during decription.</param>
        public void EncryptStream(Stream dataStream, string internalFileName, Stream publicKeyStream, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(publicKeyStream, "publicKeyStream");

            PgpPublicKey pgpPubKey = ReadPublicKeyForEncryption(publicKeyStream);

            InternalEncryptStream(dataStream, internalFileName, new PgpPublicKey[] { pgpPubKey }, outputStream, asciiArmor, withIntegrityCheck, false);
        }

        /// <summary>
        /// Encrypt a stream with a public key.
        /// <para>This methods used default internal file name.</para>
        /// </summary>
        /// <param name="dataStream">The stream of data to be encrypted.</param>
        /// <param name="publicKeyStream">The stream containing the public key to be used.</param>
        /// <param name="outputStream">The encrypted data.</param>
        /// <param name="asciiArmor">True if the output should be wrapped in ASCII armor.</param>
        public void EncryptStream(Stream dataStream, Stream publicKeyStream, Stream outputStream, bool asciiArmor)
        {
            CheckEmptyParam(publicKeyStream, "publicKeyStream");

            PgpPublicKey pgpPubKey = ReadPublicKeyForEncryption(publicKeyStream);

            // This form uses defaultFileNameLabel, while most other defaulting overloads use
            // CONSOLE.
            InternalEncryptStream(dataStream, defaultFileNameLabel, new PgpPublicKey[] { pgpPubKey }, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Encrypt a stream with a public key.
        /// </summary>
        /// <param name="dataStream">The stream of data to be encrypted.</param>
        /// <param name="publicKeyStream">The stream containing the public key to be used.</param>
        /// <param name="outputStream">The encrypted data.</param>
        /// <param name="asciiArmor">True if the output should be wrapped in ASCII armor.</param>
        /// <param name="withIntegrityCheck">True if data needs to be integrity checked during decription.</param>
        public void EncryptStream(Stream dataStream, Stream publicKeyStream, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(publicKeyStream, "publicKeyStream");

            PgpPublicKey pgpPubKey = ReadPublicKeyForEncryption(publicKeyStream);

            InternalEncryptStream(dataStream, defaultFileNameLabel, new PgpPublicKey[] { pgpPubKey }, outputStream, asciiArmor, withIntegrityCheck, false);
        }

        /// <summary>
        /// Encrypt with multiple keys.<br />
        /// </summary>
        /// <param name="dataStream">The stream of data to be encrypted.</param>
        /// <param name="publicKeyStreams">The streams containing the public keys to be used.</param>
        /// <param name="outputStream">The encrypted data.</param>
        /// <param name="asciiArmor">True if the output should be wrapped in ASCII armor.</param>
        /// <param name="withIntegrityCheck">True if data needs to be integrity checked during decription.
        /// </param>
        public void EncryptStream(Stream dataStream, Stream[] publicKeyStreams, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            // The label is fixed to CONSOLE in this form.
            EncryptStream(dataStream, PGPLib.CONSOLE, publicKeyStreams, outputStream, asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypt with multiple keys.<br />
        /// </summary>
        /// <param name="dataStream">The stream of data to be encrypted.</param>
        /// <param name="internalFileNameLabel">Data encapsulated inside OPENPGP Packet fileNameLabel.</param>
        /// <param name="publicKeyStreams">The streams containing the public keys to be used.</param>
        /// <param name="outputStream">The encrypted data.</param>
        /// <param name="asciiArmor">True if the output should be wrapped in ASCII armor.</param>
        /// <param name="withIntegrityCheck">True if data needs to be integrity checked during decription.</param>
        public void EncryptStream(Stream dataStream, string internalFileNameLabel, Stream[] publicKeyStreams, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            // Only the array itself is checked; a null element fails inside
            // ReadPublicKeyForEncryption.
            CheckEmptyParam(publicKeyStreams, "publicKeyStreams");

            // The keys keep the order of the streams, and each stream gives exactly one key.
            PgpPublicKey[] encKeys = new PgpPublicKey[publicKeyStreams.Length];
            for (int i = 0; i < encKeys.Length; i++)
            {
                encKeys[i] = ReadPublicKeyForEncryption(publicKeyStreams[i]);
            }

            InternalEncryptStream(dataStream, internalFileNameLabel, encKeys, outputStream, asciiArmor, withIntegrityCheck, false);
        }

        /// <summary>
        /// Encrypt a stream with a public key from the specified keystore.
        /// </summary>
        /// <param name="dataStream">The stream of data to be encrypted.</param>
        /// <param name="internalFileName">The "File Name" that will be used inside the Literal Data packet</param>
        /// <param name="keyStore">The KeyStore from which the public key will be obtained.</param>
        /// <param name="userId">The user ID of the desired key</param>
        /// <param name="outputStream">The encrypted data.</param>
        /// <param name="asciiArmor">True if the output should be wrapped in ASCII armor.</param>
        public void EncryptStream(Stream dataStream, string internalFileName, KeyStore keyStore, string userId, Stream outputStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, "keyStore");

            PgpPublicKey[] pgpPubKey = ReadPublicKeysForEncryption(keyStore, userId);

            InternalEncryptStream(dataStream, internalFileName, pgpPubKey, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Encrypt a stream with a public key from the specified keystore.
        /// </summary>
        /// <param name="dataStream">The stream of data to be encrypted.</param>
        /// <param name="internalFileName">The "File Name" that will be used inside the Literal Data packet</param>
        /// <param name="keyStore">The KeyStore from which the public key will be obtained.</param>
        /// <param name="userIds">The user IDs of the desired keys</param>
        /// <param name="outputStream">The encrypted data.</param>
        /// <param name="asciiArmor">True if the output should be wrapped in ASCII armor.</param>
        public void EncryptStream(Stream dataStream, string internalFileName, KeyStore keyStore, string[] userIds, Stream outputStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, "keyStore");

            PgpPublicKey[] pgpPubKey = ReadPublicKeysForEncryption(keyStore, userIds);

            InternalEncryptStream(dataStream, internalFileName, pgpPubKey, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Encrypt a stream with a public key from the specified keystore.
        /// <para>This method uses the default internal file name.</para>
        /// </summary>
        /// <param name="dataStream">The stream of data to be encrypted.</param>
        /// <param name="keyStore">The KeyStore from which the public key will be obtained.</param>
        /// <param name="userId">The user ID of the desired key</param>
        /// <param name="outputStream">The encrypted data.</param>
        /// <param name="asciiArmor">True if the output should be wrapped in ASCII armor.</param>
        public void EncryptStream(Stream dataStream, KeyStore keyStore, string userId, Stream outputStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, "keyStore");

            // The label is fixed to CONSOLE.
            EncryptStream(dataStream, PGPLib.CONSOLE, keyStore, userId, outputStream, asciiArmor);
        }

        /// <summary>
        /// Encrypt a stream with a public key from the specified keystore.
        /// </summary>
        /// <param name="dataStream">The stream of data to be encrypted.</param>
        /// <param name="internalFileName">The "File Name" that will be used inside the Literal Data packet</param>
        /// <param name="keyStore">The KeyStore from which the public key will be obtained.</param>
        /// <param name="keyId">The ID of the desired key</param>
        /// <param name="outputStream">The encrypted data.</param>
        /// <param name="asciiArmor">True if the output should be wrapped in ASCII armor.</param>
        public void EncryptStream(Stream dataStream, string internalFileName, KeyStore keyStore, long keyId, Stream outputStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, "keyStore");

            PgpPublicKey[] pgpPubKey = ReadPublicKeysForEncryption(keyStore, keyId);

            InternalEncryptStream(dataStream, internalFileName, pgpPubKey, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Encrypt a stream with a public key from the specified keystore.
        /// </summary>
        /// <param name="dataStream">The stream of data to be encrypted.</param>
        /// <param name="internalFileName">The "File Name" that will be used inside the Literal Data packet</param>
        /// <param name="keyStore">The KeyStore from which the public key will be obtained.</param>
        /// <param name="keyIds">The key Ids of the desired key</param>
        /// <param name="outputStream">The encrypted data.</param>
        /// <param name="asciiArmor">True if the output should be wrapped in ASCII armor.</param>
        public void EncryptStream(Stream dataStream, string internalFileName, KeyStore keyStore, long[] keyIds, Stream outputStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, "keyStore");

            PgpPublicKey[] pgpPubKey = ReadPublicKeysForEncryption(keyStore, keyIds);

            InternalEncryptStream(dataStream, internalFileName, pgpPubKey, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Encrypt a stream with a public key from the specified keystore.
        /// <para>This method uses the default internal file name.</para>
        /// </summary>
        /// <param name="dataStream">The stream of data to be encrypted.</param>
        /// <param name="keyStore">The KeyStore from which the public key will be obtained.</param>
        /// <param name="keyId">The ID of the desired key</param>
        /// <param name="outputStream">The encrypted data.</param>
        /// <param name="asciiArmor">True if the output should be wrapped in ASCII armor.</param>
        public void EncryptStream(Stream dataStream, KeyStore keyStore, long keyId, Stream outputStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, "keyStore");

            // The label is fixed to CONSOLE.
            EncryptStream(dataStream, PGPLib.CONSOLE, keyStore, keyId, outputStream, asciiArmor);
        }

        #region SignAndEncryptString, SignAndEncryptStringV3

        /// <summary>
        /// Sign and encrypt a string with a private key and a password and a public key.
        /// </summary>
        /// <param name="inputString">String to be encrypted.</param>
        /// <param name="privateKey">Key to sign the plain text with in ASCII format.</param>
        /// <param name="password">Password for the private key.</param>
        /// <param name="publicKey">Public key to encrypt the data with.</param>
        /// <returns>The encrypted data.</returns>
        public string SignAndEncryptString(string inputString, string privateKey, string password, string publicKey)
        {
            //Own file name is always set to empty string, and only recipient file name is used
            string ownFileName = string.Empty;
            // String signing forms always run with integrity checking off.
            bool withIntegrityCheck = false;
            // These string forms always pass true for detachedSignature.
            bool detachedSignature = true;

            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            using (MemoryStream outputStream = new MemoryStream(1048576))
            {
                // Both keys are read as ASCII text bytes, so here they must be armored key text; a
                // file name is not accepted the way EncryptString(string, string) accepts one.
                using (Stream privateKeyStream = new MemoryStream(privateKey.AsciiGetBytes()))
                using (Stream publicKeyStream = new MemoryStream(publicKey.AsciiGetBytes()))
                {
                    // The signing time is local DateTime.Now, while the plain encryption paths use
                    // UTC.
                    InternalSignAndEncryptStream(inputStream, "text.txt", privateKeyStream, password, ownFileName, new Stream[] { publicKeyStream },
                        outputStream, DateTime.Now, detachedSignature, withIntegrityCheck);
                }
                // The armored result is decoded as UTF-8; for ASCII armor this gives the same text
                // as ASCII decoding.
                return outputStream.ToArray().UTF8GetString();

            }

        }

        /// <summary>
        /// Sign and encrypt a string with a private key and a password and a public key from a stream.
        /// </summary>
        /// <param name="inputString">String to be encrypted.</param>
        /// <param name="privateKeyStream">Key to sign the plain text with.</param>
        /// <param name="password">Password for the private key.</param>
        /// <param name="publicKeyStream">Public key to encrypt the data with.</param>
        /// <returns>The encrypted data.</returns>
        public string SignAndEncryptString(string inputString, Stream privateKeyStream, string password, Stream publicKeyStream)
        {
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            CheckEmptyParam(publicKeyStream, "publicKeyStream");

            //Own file name is always set to empty string, and only recipient file name is used
            string ownFileName = string.Empty;
            bool withIntegrityCheck = false;
            bool detachedSignature = true;

            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            using (MemoryStream outputStream = new MemoryStream(1048576))
            {
                // The key streams are read here but not disposed; the caller still owns them.
                InternalSignAndEncryptStream(inputStream, "text.txt", privateKeyStream, password, ownFileName, new Stream[] { publicKeyStream },
                    outputStream, DateTime.Now, detachedSignature, withIntegrityCheck);
                return outputStream.ToArray().UTF8GetString();
            }
        }

        /// <summary>
        /// Sign and encrypt a string with a private key and a password and a public key from a stream.
        /// This method is V3 compatible.
        /// </summary>
        /// <param name="inputString">String to be encrypted.</param>
        /// <param name="privateKeyStream">Key to sign the plain text with.</param>
        /// <param name="password">Password for the private key.</param>
        /// <param name="publicKeyStream">Public key to encrypt the data with.</param>
        /// <returns>The encrypted data.</returns>
        public string SignAndEncryptStringV3(string inputString, Stream privateKeyStream, string password, Stream publicKeyStream)
        {
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            CheckEmptyParam(publicKeyStream, "publicKeyStream");

            //Own file name is always set to empty string, and only recipient file name is used
            string ownFileName = string.Empty;
            bool detachedSignature = true;

            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            using (MemoryStream outputStream = new MemoryStream(1048576))
            {
                // The V3 internal call takes no integrity flag.
                InternalSignAndEncryptStreamV3(inputStream, "text.txt", privateKeyStream, password, ownFileName, new Stream[] { publicKeyStream }, outputStream, DateTime.Now,
                    detachedSignature);

                return outputStream.ToArray().UTF8GetString();
            }
        }

        /// <summary>
        /// Sign and encrypt a string with a private key and a password and a public key from a key store.
        /// </summary>
        /// <param name="inputString">String to be encrypted.</param>
        /// <param name="keyStore">A <seealso cref="CalvoRia.Pgp.KeyStore "/> object to get the keys from.</param>
        /// <param name="privateSigningKeyUserId">The user id of the key the library should use to sign the file.</param>
        /// <param name="privateSigningKeyPassword">Password for the private key.</param>
        /// <param name="publicEncryptionKeyUserId">The user id of the key the library should use to encrypt the file.</param>
        /// <returns>The encrypted data.</returns>
        public string SignAndEncryptString(string inputString, KeyStore keyStore, string privateSigningKeyUserId, string privateSigningKeyPassword,
            string publicEncryptionKeyUserId)
        {
            CheckEmptyParam(keyStore, "keyStore");


            bool detachedSignature = true;
            bool withIntegrityCheck = false;

            // Recipient keys are looked up before any stream is opened, so a missing user id fails
            // before the signing key is read.
            PgpPublicKey[] recipientPublicKeys = this.ReadPublicKeysForEncryption(keyStore, publicEncryptionKeyUserId);

            //DON'T USE THE V3 STYLE SIGNING IN OPENPGP V2!!
            bool oldStyleSigning = false;

            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            using (MemoryStream outputStream = new MemoryStream(1048576))
            using (Stream secretOwnKeyStream = createPrivateRingStream(keyStore, privateSigningKeyUserId))
            {
                // The keystore forms pass the old-style flag explicitly as false.
                InternalSignAndEncryptStream(inputStream, "text.txt", secretOwnKeyStream, privateSigningKeyPassword, "", recipientPublicKeys, outputStream, DateTime.Now,
                    detachedSignature, withIntegrityCheck, oldStyleSigning);
                return outputStream.ToArray().UTF8GetString();
            }
        }

        /// <summary>
        /// Sign and encrypt a string with a private key and a password and public keys from a key store.
        /// </summary>
        /// <param name="inputString">String to be encrypted.</param>
        /// <param name="keyStore">A <see cref="CalvoRia.Pgp.KeyStore">KeyStore</see> object to get the keys from.</param>
        /// <param name="privateSigningKeyUserId">The user id of the key the library should use to sign the file.</param>
        /// <param name="privateSigningKeyPassword">Password for the private key.</param>
        /// <param name="publicEncryptionKeyUserIds">The user ids of the keys the library should use to encrypt the file.</param>
        /// <returns>The encrypted data.</returns>
        public string SignAndEncryptString(string inputString, KeyStore keyStore, string privateSigningKeyUserId, string privateSigningKeyPassword,
            string[] publicEncryptionKeyUserIds)
        {
            CheckEmptyParam(keyStore, "keyStore");


            bool detachedSignature = true;
            bool withIntegrityCheck = false;

            PgpPublicKey[] recipientPublicKeys = this.ReadPublicKeysForEncryption(keyStore, publicEncryptionKeyUserIds);

            bool useV3Signing = false;

            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            using (MemoryStream outputStream = new MemoryStream(1048576))
            using (Stream secretOwnKeyStream = createPrivateRingStream(keyStore, privateSigningKeyUserId))
            {
                InternalSignAndEncryptStream(inputStream, "text.txt", secretOwnKeyStream, privateSigningKeyPassword, "", recipientPublicKeys, outputStream, DateTime.Now,
                    detachedSignature, withIntegrityCheck, useV3Signing);
                return outputStream.ToArray().UTF8GetString();
            }
        }

        /// <summary>
        /// Sign and encrypt a string with a private key and a password and public keys from a key store.
        /// </summary>
        /// <param name="inputString">String to be encrypted.</param>
        /// <param name="keyStore">A <see cref="CalvoRia.Pgp.KeyStore ">KeyStore</see> object to get the keys from.</param>
        /// <param name="privateSigningKeyUserId">The user id of the key the library should use to sign the file.</param>
        /// <param name="privateSigningKeyPassword">Password for the private key.</param>
        /// <param name="publicEncryptionKeyIds">The ids of the keys the library should use to encrypt the file.</param>
        /// <returns>The encrypted data.</returns>
        public string SignAndEncryptString(string inputString, KeyStore keyStore, string privateSigningKeyUserId, string privateSigningKeyPassword,
            long[] publicEncryptionKeyIds)
        {
            CheckEmptyParam(keyStore, "keyStore");
            bool detachedSignature = true;
            bool withIntegrityCheck = false;
            bool useV3Signing = false;
            // One recipient is added for each key id, in the order given.
            PgpPublicKey[] recipientPublicKeys = this.ReadPublicKeysForEncryption(keyStore, publicEncryptionKeyIds);

            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            using (MemoryStream outputStream = new MemoryStream(1048576))
            using (Stream secretOwnKeyStream = createPrivateRingStream(keyStore, privateSigningKeyUserId))
            {
                InternalSignAndEncryptStream(inputStream, "text.txt", secretOwnKeyStream, privateSigningKeyPassword, "", recipientPublicKeys, outputStream, DateTime.Now,
                    detachedSignature, withIntegrityCheck, useV3Signing);
                return outputStream.ToArray().UTF8GetString();
            }
        }

        /// <summary>
        /// Sign and encrypt a string with a private key and a password and a public key from a key store.
        /// </summary>
        /// <param name="inputString">String to be encrypted.</param>
        /// <param name="keyStore">A <see cref="CalvoRia.Pgp.KeyStore ">KeyStore</see> object to get the keys from.</param>
        /// <param name="privateSigningKeyId">The id of the key the library should use to sign the file.</param>
        /// <param name="privateSigningKeyPassword">Password for the private key.</param>
        /// <param name="publicEncryptionKeyId">The id of the key the library should use to encrypt the file.</param>
        /// <returns>The encrypted data.</returns>
        public string SignAndEncryptString(string inputString, KeyStore keyStore, long privateSigningKeyId, string privateSigningKeyPassword,
            long publicEncryptionKeyId)
        {
            CheckEmptyParam(keyStore, "keyStore");

            bool detachedSignature = true;
            bool withIntegrityCheck = false;
            bool useV3Signing = false;


            PgpPublicKey[] encryptionKeys = this.ReadPublicKeysForEncryption(keyStore, publicEncryptionKeyId);

            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            using (MemoryStream outputStream = new MemoryStream(1048576))
            using (Stream ownPrivateKeyStream = createPrivateRingStream(keyStore, privateSigningKeyId))
            {
                InternalSignAndEncryptStream(inputStream, "text.txt", ownPrivateKeyStream, privateSigningKeyPassword, "", encryptionKeys, outputStream, DateTime.Now,
                    detachedSignature, withIntegrityCheck, useV3Signing);
                // This reads the whole output stream as UTF-8, giving the same result as the
                // ToArray form used above.
                return outputStream.UTF8GetString();
            }
        }

        /// <summary>
        /// Sign and encrypt a string with a private key and a password and a public key from a key store.
        /// This method is V3 compatible.
        /// </summary>
        /// <param name="inputString">String to be encrypted.</param>
        /// <param name="keyStore">A <see cref="CalvoRia.Pgp.KeyStore ">KeyStore</see> object to get the keys from.</param>
        /// <param name="privateSigningKeyUserId">The user id of the key the library should use to sign the file.</param>
        /// <param name="privateSigningKeyPassword">Password for the private key.</param>
        /// <param name="publicEncryptionKeyUserId">The user id of the key the library should use to encrypt the file.</param>
        /// <returns>The encrypted data.</returns>
        public string SignAndEncryptStringV3(string inputString, KeyStore keyStore, string privateSigningKeyUserId, string privateSigningKeyPassword,
            string publicEncryptionKeyUserId)
        {
            CheckEmptyParam(keyStore, "keyStore");

            PgpPublicKey[] encryptionKeys = this.ReadPublicKeysForEncryption(keyStore, publicEncryptionKeyUserId);

            //Own file name is always set to empty string, and only recipient file name is used
            string ownFileName = string.Empty;
            bool detachedSignature = true;

            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            using (MemoryStream outputStream = new MemoryStream(1048576))
            using (Stream secretOwnKeyStream = createPrivateRingStream(keyStore, privateSigningKeyUserId))
            {
                // The V3 internal call is given the same detached flag and takes no integrity
                // flag.
                InternalSignAndEncryptStreamV3(inputStream, "text.txt", secretOwnKeyStream, privateSigningKeyPassword, ownFileName, encryptionKeys, outputStream, DateTime.Now,
                    detachedSignature);

                return outputStream.UTF8GetString();
            }


        }

        /// <summary>
        /// Sign and encrypt a string with a private key and a password and a public key from a key store.
        /// This method is V3 compatible.
        /// </summary>
        /// <param name="inputString">String to be encrypted.</param>
        /// <param name="keyStore">A <see cref="CalvoRia.Pgp.KeyStore ">KeyStore</see> object to get the keys from.</param>
        /// <param name="privateSigningKeyId">The id of the key the library should use to sign the file.</param>
        /// <param name="privateSigningKeyPassword">Password for the private key.</param>
        /// <param name="publicEncryptionKeyId">The id of the key the library should use to encrypt the file.</param>
        /// <returns>The encrypted data.</returns>
        public string SignAndEncryptStringV3(string inputString, KeyStore keyStore, long privateSigningKeyId, string privateSigningKeyPassword,
            long publicEncryptionKeyId)
        {
            CheckEmptyParam(keyStore, "keyStore");

            PgpPublicKey[] encryptionKeys = this.ReadPublicKeysForEncryption(keyStore, publicEncryptionKeyId);

            //Own file name is always set to empty string, and only recipient file name is used
            string ownFileName = string.Empty;
            bool detachedSignature = true;


            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            using (MemoryStream outputStream = new MemoryStream(1048576))
            using (Stream secretOwnKeyStream = createPrivateRingStream(keyStore, privateSigningKeyId))
            {
                InternalSignAndEncryptStreamV3(inputStream, "text.txt", secretOwnKeyStream, privateSigningKeyPassword, ownFileName, encryptionKeys, outputStream, DateTime.Now,
                    detachedSignature);
                return outputStream.UTF8GetString();
            }
        }
        #endregion

    }

}
