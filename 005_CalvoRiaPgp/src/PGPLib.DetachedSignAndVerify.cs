/*
 * Creates and checks OpenPGP signatures with BouncyCastle, both detached signatures kept apart
 * from the data and signatures carried inside a PGP message. The file, string and key-store
 * overloads turn their inputs into streams and pass them to one stream method per task:
 * DetachedSignStream for signing, the two DetachedVerifyStream overloads for detached checks, and
 * VerifyStreamCore or VerifyStreamWithKeyStore for embedded and clear-signed messages. Signing and
 * detached checking feed the data in 64 KiB chunks to a signature object, while embedded checking
 * branches on the first packet to shared helpers for decryption, decompression and signature
 * lists. Outcomes come back as a SignatureCheckResult held in a DecryptionOptions object, and
 * input that cannot be parsed raises NonPGPDataException, PGPException or
 * FileIsEncryptedException. Two private helpers pass a file, or a directory first packed into a
 * temporary archive, to EncryptFileForKeys.
 */
using System;
using System.IO;
using System.Text;
using CalvoRia.Pgp.Exceptions;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// OpenPGP library instance
    /// </summary>
    public partial class PGPLib
    {                

        /// <summary>
        /// Detach sign a file 
        /// </summary>        
        /// <param name="fileName"></param>
        /// <param name="keyStore"></param>
        /// <param name="userId"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="detachedSignatureFileName"></param>
        /// <param name="asciiArmor"></param>        
        public void DetachedSignFile(String fileName, KeyStore keyStore, string userId, String privateKeyPassword, String  detachedSignatureFileName, bool asciiArmor)        
        {
            // The key store is checked before any file is opened, so a null store fails without
            // creating an empty signature file.
            ThrowIfNull(keyStore, "keyStore");
            RaiseLogEventFormatted("fileName", fileName);
            RaiseLogEventFormatted("detachedSignatureFileName", detachedSignatureFileName);
            try
            {
                // The three streams are declared inside the try, so on any exception they are
                // disposed before the catch runs. This closes the new signature file before the
                // catch deletes it.
                using (Stream fileStream = File.OpenRead(fileName))
                using (Stream privateKeyStream = GetSecretKeysStreamByUserId(keyStore, userId))
                using (Stream outStream = File.Create(detachedSignatureFileName))
                {
                    // The secret key is looked up by user id. Everything after the lookup is the
                    // shared stream overload.
                    DetachedSignStream(fileStream, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
                }
            }
            catch (Exception ex)
            {                
                // Deletes the signature file after any failure so that no partial signature is
                // left behind. File.Delete does not throw when the path does not exist, so this
                // also holds when the failure came before File.Create.
                File.Delete(detachedSignatureFileName);
                throw ex;
            }
        }

        /// <summary>
        /// Detach sign a file 
        /// </summary>        
        /// <param name="fileName"></param>
        /// <param name="keyStore"></param>
        /// <param name="keyId"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="detachedSignatureFileName"></param>
        /// <param name="asciiArmor"></param>        
        public void DetachedSignFile(String fileName, KeyStore keyStore, long keyId, String privateKeyPassword, String detachedSignatureFileName, bool asciiArmor)        
        {
            // Same steps as the user-id overload. Only the secret key lookup differs: here it uses
            // the numeric key id.
            ThrowIfNull(keyStore, "keyStore");
            RaiseLogEventFormatted("fileName", fileName);
            RaiseLogEventFormatted("detachedSignatureFileName", detachedSignatureFileName);
            try
            {
                // The streams are disposed when the block ends, including on failure, which closes
                // the output file before the catch below deletes it.
                using (Stream fileStream = File.OpenRead(fileName))
                using (Stream privateKeyStream = GetSecretKeyStreamByKeyId(keyStore, keyId))
                using (Stream outStream = File.Create(detachedSignatureFileName))                    
                {
                    DetachedSignStream(fileStream, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
                }
            }
            catch (Exception ex)
            {                
                // Any failure, including a key id that is not in the store, removes the output
                // file.
                File.Delete(detachedSignatureFileName);
                throw ex;
            }
        }
        
        /// <summary>
        /// Detach sign a stream
        /// </summary>        
        /// <param name="fileStream"></param>
        /// <param name="keyStore"></param>
        /// <param name="userId"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="outStream"></param>
        /// <param name="asciiArmor"></param>        
        public void DetachedSignStream(Stream fileStream, KeyStore keyStore, String userId, String privateKeyPassword, Stream outStream, bool asciiArmor)        
        {
            // Only the store is checked here. The data and output streams go unchecked to the core
            // overload.
            ThrowIfNull(keyStore, "keyStore");            
            // The secret key stream comes from the store and is read by the core overload to find
            // the signing key.
            Stream privateKeyStream = GetSecretKeysStreamByUserId(keyStore, userId);
            DetachedSignStream (fileStream, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
            
        }
        /// <summary>
        /// Detach sign a stream
        /// </summary>        
        /// <param name="fileStream"></param>
        /// <param name="keyStore"></param>
        /// <param name="keyId"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="outStream"></param>
        /// <param name="asciiArmor"></param>        
        public void DetachedSignStream(Stream fileStream, KeyStore keyStore, long keyId, String privateKeyPassword, Stream outStream, bool asciiArmor)        
        {
            ThrowIfNull(keyStore, "keyStore");            
            // The key is resolved by numeric id instead of user id. The rest matches the overload
            // above.
            Stream privateKeyStream = GetSecretKeyStreamByKeyId(keyStore, keyId);
            DetachedSignStream(fileStream, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
            
        }

        /// <summary>
        /// Detach sign a stream
        /// </summary>        
        /// <param name="dataStream"></param>
        /// <param name="privateKeyStream"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="outStream"></param>
        /// <param name="asciiArmor"></param>        
        public void DetachedSignStream(Stream dataStream, Stream privateKeyStream, String privateKeyPassword, Stream outStream, bool asciiArmor)        
        {
            // This runs before any byte is read, because the loop below hashes from the stream's
            // current position to its end.
            RewindIfEmpty(dataStream);            
            
            // fileOut keeps the caller's raw stream once outStream is swapped for the armoring
            // wrapper.
            Stream fileOut = null;

            if (asciiArmor)
            {                
                fileOut = outStream;
                // From here on, every byte written to outStream passes through ASCII armor into
                // the caller's stream.
                outStream = new ArmoredOutputStream(fileOut);
                VerifyNotNullArgument(outStream);
            }
            
            // The signing key is chosen and unlocked with the password before the data is read, so
            // a bad key or password fails before any hashing work is done.
            PgpSecretKey pgpSec = GetSigningSecretKey(privateKeyStream, privateKeyPassword);            
            PgpPrivateKey pgpPrivKey = PgpHelper.ExtractPrivateKey(pgpSec, privateKeyPassword);
            
            // Logs the key id of the unlocked private key in hex form.
            RaiseLogEventFormatted(StringTable.ec(-543265353), KeyPairInformation.KeyIdToHex(pgpPrivKey.KeyId));
            RaiseLogEventFormatted(StringTable.ec(-543265388), hashAlgorithm.ToString());
                     
            // The hash comes from the instance's hashAlgorithm setting, converted through its
            // string name into a BouncyCastle tag.
            HashAlgorithmTag hashAlgoTag = PgpHelper.GetHashAlgorithmTag(hashAlgorithm.ToString());            
            // When forceDefaultHash is set, the configured algorithm is ignored and MD5 is used
            // instead.
            if (forceDefaultHash)
            {
                hashAlgoTag = HashAlgorithmTag.MD5; 
            }

            // Builds a version 3 signature from the secret key's public-key algorithm and the
            // chosen hash. The BinaryDocument type makes the signature cover the exact bytes, with
            // no line-ending normalisation.
            PgpV3SignatureGenerator sigGenerator = new PgpV3SignatureGenerator(pgpSec.PublicKey.Algorithm, hashAlgoTag);
            sigGenerator.InitSign(PgpSignature.BinaryDocument, pgpPrivKey);

                        
            // 1 << 16 is 65536 bytes per read. The loop ends when Read returns 0, so an empty
            // stream yields a valid signature over zero bytes.
            byte[] buffer = new byte[1 << 16];
            int ch = 0;

            while ((ch = dataStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                sigGenerator.Update(buffer, 0, ch);
            }
                        
            // Generate finishes the hash and signs it. Encode writes only the signature packet,
            // and not the data, which is what makes the output detached.
            sigGenerator.Generate().Encode(outStream);

            outStream.Flush();

            // Only the armoring wrapper created above needs finishing. A binary output stream is
            // left as it is for the caller.
            if (asciiArmor)
            {
                PgpHelper.FinishArmoredOutputStream(outStream);
            }        
        }

        /// <summary>
        /// Detach sign a string
        /// </summary>        
        /// <param name="stringToSign"></param>
        /// <param name="privateKeyStream"></param>
        /// <param name="privateKeyPassword"></param>        
        public String DetachedSignString(String stringToSign, Stream privateKeyStream, String privateKeyPassword) 
        {
            // ASCIIEncoding.UTF8 is the ordinary UTF-8 encoding reached through a derived class,
            // so non-ASCII text is signed as its UTF-8 bytes. DetachedVerifyString encodes the
            // message the same way.
            Stream fileStream = new MemoryStream(ASCIIEncoding.UTF8.GetBytes(stringToSign));
            try 
            {
                // Holds the armored signature until it is read back as text.
                MemoryStream outStream = new MemoryStream();

                try
                {
                    // Always armored (true), so the signature can be returned as a string.
                    DetachedSignStream(fileStream, privateKeyStream, privateKeyPassword, outStream, true);
                    // The text is read while outStream is still open. The finally blocks dispose
                    // it only after this value is taken.
                    return PgpHelper.GetStreamContentAsUTF8(outStream);
                }
                finally
                {
                    // The nested finally blocks dispose both memory streams even when signing
                    // throws, for example on a wrong password.
                    outStream.Dispose();
                }
            } 
            finally 
            {
                fileStream.Dispose();
            }
        }

        /// <summary>
        /// Detach sign a string
        /// </summary>        
        /// <param name="stringToSign"></param>
        /// <param name="keyStore"></param>
        /// <param name="privateKeyUserId"></param>
        /// <param name="privateKeyPassword"></param>        
        public String DetachedSignString(String stringToSign, KeyStore keyStore, String privateKeyUserId, String privateKeyPassword)
        {
            ThrowIfNull(keyStore, "keyStore");
            // UTF-8, as in the stream-key overload, so either overload produces a signature over
            // the same bytes for the same text.
            Stream fileStream = new MemoryStream(ASCIIEncoding.UTF8.GetBytes(stringToSign));
            try
            {
                MemoryStream outStream = new MemoryStream();

                try
                {
                    // The key stream taken from the store is disposed as soon as signing finishes
                    // or fails.
                    using (Stream privateKeyStream = GetSecretKeysStreamByUserId(keyStore, privateKeyUserId))
                    {
                        DetachedSignStream(fileStream, privateKeyStream, privateKeyPassword, outStream, true);
                        return PgpHelper.GetStreamContentAsUTF8(outStream);
                    }
                }
                finally
                {
                    outStream.Dispose();
                }
            }
            finally
            {
                fileStream.Dispose();
            }
        }

        /// <summary>
        /// Detach sign a string
        /// </summary>        
        /// <param name="stringToSign"></param>
        /// <param name="keyStore"></param>
        /// <param name="privateKeyId"></param>
        /// <param name="privateKeyPassword"></param>        
        public String DetachedSignString(String stringToSign, KeyStore keyStore, long privateKeyId, String privateKeyPassword)
        {
            ThrowIfNull(keyStore, "keyStore");
            // Matches the user-id overload except that the key is found by numeric id.
            Stream fileStream = new MemoryStream(ASCIIEncoding.UTF8.GetBytes(stringToSign));
            try
            {
                MemoryStream outStream = new MemoryStream();

                try
                {
                    // The store lookup by key id supplies the secret key stream, and the using
                    // block disposes it after signing.
                    using (Stream privateKeyStream = GetSecretKeyStreamByKeyId(keyStore, privateKeyId))
                    {
                        DetachedSignStream(fileStream, privateKeyStream, privateKeyPassword, outStream, true);
                        return PgpHelper.GetStreamContentAsUTF8(outStream);
                    }
                }
                finally
                {
                    outStream.Dispose();
                }
            }
            finally
            {
                fileStream.Dispose();
            }
        }

        /// <summary>
        /// Detach verify a string
        /// </summary>        
        /// <param name="messageText"></param>
        /// <param name="detachedSignature"></param>        
        /// <param name="publicKeyStream"></param>        
        public SignatureCheckResult DetachedVerifyString(String messageText, String detachedSignature, Stream publicKeyStream) 
        {
            // The message is encoded as UTF-8, the same as in DetachedSignString, so a string
            // signed there checks out here when the text is identical.
            Stream textDataStream = new MemoryStream(ASCIIEncoding.UTF8.GetBytes(messageText));
            // The signature text goes through GetASCIIBytes, so it is expected to be the armored
            // ASCII produced by DetachedSignString.
            Stream detachedSignatureStream = new MemoryStream(PgpHelper.GetASCIIBytes(detachedSignature));
            // All parsing and checking happens in the stream overload, which reads the key from
            // the given key stream.
            return DetachedVerifyStream(textDataStream, detachedSignatureStream, publicKeyStream);
        }

        /// <summary>
        /// Detach verify a string
        /// </summary>        
        /// <param name="messageText"></param>
        /// <param name="detachedSignature"></param>        
        /// <param name="keyStore"></param>        
        public SignatureCheckResult DetachedVerifyString(String messageText, String detachedSignature, KeyStore keyStore)
        {
            Stream textDataStream = new MemoryStream(ASCIIEncoding.UTF8.GetBytes(messageText));
            Stream detachedSignatureStream = new MemoryStream(PgpHelper.GetASCIIBytes(detachedSignature));
            // Same as the key-stream overload, except that the key is searched for in the store.
            return DetachedVerifyStream(textDataStream, detachedSignatureStream, keyStore);
        }        

        /// <summary>
        /// Detach verify a file
        /// </summary>        
        /// <param name="dataFileName"></param>
        /// <param name="detachedSignatureFileName"></param>
        /// <param name="publicKeyFileName"></param>        
        public SignatureCheckResult DetachedVerifyFile(String dataFileName, String detachedSignatureFileName, String publicKeyFileName) 
        {
            // The data and signature files are opened directly, while the key argument goes
            // through GetStreamFromFileOrString. All three are disposed once the check returns or
            // throws.
            using (Stream dataFileStream = File.OpenRead(dataFileName))
            using (Stream detachedSignatureStream = File.OpenRead(detachedSignatureFileName))
            using (Stream publicKeyStream = PgpHelper.GetStreamFromFileOrString(publicKeyFileName, "publicKeyFile")) 
            {
                return DetachedVerifyStream(dataFileStream, detachedSignatureStream, publicKeyStream);
            }
        }

        /// <summary>
        /// Detach verify a file
        /// </summary>        
        /// <param name="dataFileName"></param>
        /// <param name="detachedSignatureFileName"></param>
        /// <param name="keyStore"></param>        
        public SignatureCheckResult DetachedVerifyFile(String dataFileName, String detachedSignatureFileName, KeyStore keyStore)
        {
            // No key file is opened here, because the store supplies the public key.
            using (Stream dataFileStream = File.OpenRead(dataFileName))
            using (Stream detachedSignatureStream = File.OpenRead(detachedSignatureFileName))
            {
                return DetachedVerifyStream(dataFileStream, detachedSignatureStream, keyStore);
            }
        }

        /// <summary>
        /// Detach verify a stream
        /// </summary>        
        /// <param name="dataStream"></param>
        /// <param name="detachedSignatureStream"></param>
        /// <param name="publicKeyStream"></param>        
        public SignatureCheckResult DetachedVerifyStream(Stream dataStream, Stream detachedSignatureStream, Stream publicKeyStream) 
        {            
            // All three inputs are checked before any parsing, so a null argument never yields a
            // verification result.
            ThrowIfNull(dataStream, "dataStream");
            ThrowIfNull(detachedSignatureStream, "detachedSignatureStream");
            ThrowIfNull(publicKeyStream, "publicKeyStream" );            

            // GetDecoderStream wraps the signature stream, and the result can be an
            // ArmoredInputStream (VerifyStreamCore tests for one). Packets are then parsed from
            // this wrapper.
            Stream _detachedSignatureStream = PgpHelper.GetDecoderStream(detachedSignatureStream);
            PgpObjectFactory pgpFactory = new PgpObjectFactory(_detachedSignatureStream);

            PgpObject pgpObject = null;
            
            try
            {
		        // Only the first object is read. An IOException here means the bytes are not PGP
		        // data and is rethrown as NonPGPDataException, with the original exception kept as
		        // the inner exception.
		        pgpObject = pgpFactory.NextPgpObject();
	        }
            catch (System.IO.IOException ex)
            {
                throw new NonPGPDataException("The data to be verified is not PGP data !", ex);
            }
            
        	// In this method, DecryptionOptions serves only as a holder for the result value.
        	DecryptionOptions result = new DecryptionOptions();

            // A detached signature must begin with a signature list. Any other object, including a
            // null from the factory, goes to the PGPException branch.
            if (pgpObject is PgpSignatureList) 
            {
                RaiseLogEvent("Detached Signature");

                PgpSignatureList signatureList = (PgpSignatureList) pgpObject;

                PgpSignature pgpSignature = null;                
                PgpPublicKey pgpPublicKey = null;   

                // Walks the signatures in order and stops at the first one whose key is found. For
                // example, with entries signed by keys A and B where only B is available, B's
                // signature is the one checked.
                for (int i = 0; i < signatureList.Count; i++) 
                {
                    pgpSignature = signatureList[i];
                    RaiseLogEventFormatted("Compare with KeyID: ", KeyPairInformation.KeyIdToHex(pgpSignature.KeyId));

                    // Searches the given key material for the public key matching this signature's
                    // key id.
                    pgpPublicKey = FindPublicKeyInStream(publicKeyStream, pgpSignature.KeyId);

                    if (pgpPublicKey != null) 
                    {
                        break;
                    }
                }

                // Also reached for an empty list, because pgpPublicKey stays null.
                // PublicKeyNotMatching is then returned without reading the data stream.
                if (pgpPublicKey == null) 
                {
                    RaiseLogEvent("Could not find keyID for this signature");

                    result.SignatureCheckResultEnum = SignatureCheckResult.PublicKeyNotMatching;
                    return result.SignatureCheckResultEnum;
                }

                // Binds the found key to the signature that named it. The data must be fed in
                // after this call and before Verify.
                pgpSignature.InitVerify (pgpPublicKey);                
                    
                // Same 64 KiB chunking as in signing. The data is hashed from its current position
                // to its end.
                byte[] buffer = new byte[1 << 16];
                int n;
                while ((n = dataStream.Read(buffer, 0, buffer.Length)) > 0) 
                {
                    pgpSignature.Update(buffer, 0, n);                    
                }

                // A mismatch is reported as SignatureBroken and not as an exception. Only parsing
                // and lookup problems throw.
                if (pgpSignature.Verify()) 
                {
                    RaiseLogEvent("Signature verified");

                    result.SignatureCheckResultEnum = SignatureCheckResult.SignatureVerified;                    
                } 
                else 
                {
                    RaiseLogEvent("Signature verification failed");

                    result.SignatureCheckResultEnum = SignatureCheckResult.SignatureBroken;
                }                
	        }
            else
            {
                // The message includes the object's ToString, which is empty when the factory
                // returned null.
                throw new PGPException("File contents is not known signature type: " + pgpObject);
            }
        
            // Only the verified and broken outcomes reach this line. The no-key case has already
            // returned.
            return result.SignatureCheckResultEnum;
        }

        /// <summary>
        /// Detach verify a stream
        /// </summary>        
        /// <param name="dataStream"></param>
        /// <param name="detachedSignatureStream"></param>
        /// <param name="keyStore"></param>        
        public SignatureCheckResult DetachedVerifyStream(Stream dataStream, Stream detachedSignatureStream, KeyStore keyStore)
        {
            // Same guard order as the key-stream overload, with the store checked instead of a key
            // stream.
            ThrowIfNull(dataStream, "dataStream");
            ThrowIfNull(detachedSignatureStream, "detachedSignatureStream");
            ThrowIfNull(keyStore, "keyStore");

            // Parsing is the same as in the key-stream overload.
            Stream _detachedSignatureStream = PgpHelper.GetDecoderStream(detachedSignatureStream);
            PgpObjectFactory pgpFactory = new PgpObjectFactory(_detachedSignatureStream);

            PgpObject pgpObject = null;
            
            try
            {
		        // An IOException on the first object is reported as NonPGPDataException.
		        pgpObject = pgpFactory.NextPgpObject();
	        }
            catch (System.IO.IOException ex)
            {
                throw new NonPGPDataException("The data to be verified is not PGP data !", ex);
            }
            
        	DecryptionOptions result = new DecryptionOptions();

            // Anything other than a signature list, null included, raises PGPException below.
            if (pgpObject is PgpSignatureList) 
            {
                RaiseLogEvent("Detached Signature");

                PgpSignatureList signatureList = (PgpSignatureList) pgpObject;

                PgpSignature pgpSignature = null;                
                PgpPublicKey pgpPublicKey = null;   

                // The first signature whose key id is present in the store wins, and later entries
                // are not tried.
                for (int i = 0; i < signatureList.Count; i++) 
                {
                    pgpSignature = signatureList[i];
                    RaiseLogEventFormatted("Compare with KeyID: ", KeyPairInformation.KeyIdToHex(pgpSignature.KeyId));

                    // The lookup is in the key store, which is the only difference from the
                    // key-stream overload.
                    pgpPublicKey = FindPublicKeyInStore(keyStore, pgpSignature.KeyId);

                    if (pgpPublicKey != null) 
                    {
                        break;
                    }
                }

                // An empty list or no matching key returns PublicKeyNotMatching before the data is
                // read.
                if (pgpPublicKey == null) 
                {
                    RaiseLogEvent("Could not find keyID for this signature");

                    result.SignatureCheckResultEnum = SignatureCheckResult.PublicKeyNotMatching;
                    return result.SignatureCheckResultEnum;
                }

                // Binds the store key, then hashes the whole data stream in 64 KiB reads.
                pgpSignature.InitVerify (pgpPublicKey);                
                    
                byte[] buffer = new byte[1 << 16];
                int n;
                while ((n = dataStream.Read(buffer, 0, buffer.Length)) > 0) 
                {
                    pgpSignature.Update(buffer, 0, n);                    
                }

                // The result is SignatureVerified or SignatureBroken depending on whether the hash
                // check passes.
                if (pgpSignature.Verify()) 
                {
                    RaiseLogEvent("Signature verified");

                    result.SignatureCheckResultEnum = SignatureCheckResult.SignatureVerified;                    
                } 
                else 
                {
                    RaiseLogEvent("Signature verification failed");

                    result.SignatureCheckResultEnum = SignatureCheckResult.SignatureBroken;
                }                
	        }
            else
            {
                throw new PGPException("File contents is not known signature type: " + pgpObject);
            }
        
            return result.SignatureCheckResultEnum;
        }        

        #region Verify inline-signed files

        /// <summary>
        /// Verifies the signed string.
        /// </summary>
        /// <param name="signedString">The signed string</param>        
        /// <param name="publicKeyFile">File containing the public key</param>
        /// <param name="plainText">Resulting plainText of the signed message</param>
        /// <returns>Result of the check.</returns>
        public SignatureCheckResult VerifyString(string signedString, FileInfo publicKeyFile, out string plainText)
        {
            // Checked up front, because publicKeyFile.OpenRead would otherwise fail only after the
            // signed data stream had been opened.
            if (publicKeyFile == null)
                throw new ArgumentNullException("publicKeyFile");

            // signedString goes through GetStreamFromFileOrString, labelled "signedString".
            using (Stream encryptedDataStream = PgpHelper.GetStreamFromFileOrString(signedString, "signedString"))
            {
                // 65536 is only the starting capacity, and the stream grows as the plain text is
                // written.
                MemoryStream outStream = new MemoryStream(65536);
                try
                {
                    using (Stream publicKeyStream = publicKeyFile.OpenRead())
                    {
                        // The verifier writes the signed message's plain text into outStream,
                        // which is read back as UTF-8 before the finally disposes it.
                        SignatureCheckResult result = VerifyStream(encryptedDataStream, publicKeyStream, outStream);                        
                        plainText = PgpHelper.GetStreamContentAsUTF8(outStream);
                        return result;                        
                    }                    
                }
                finally
                {
                    outStream.Dispose();
                }
            }
        }

        /// <summary>
        /// Verifies the signed (inline signature) string.
        /// </summary>
        /// <param name="signedString">The signed (inline signature) string.</param>
        /// <param name="publicKey">The public key as ASCII string or path to file</param>
        /// <param name="plainText">Resulting plainText of the signed message</param>
        /// <returns>Result of the check.</returns>
        public SignatureCheckResult VerifyString(string signedString, string publicKey, out string plainText)
        {
            // An existing file path is handed to the FileInfo overload. Any other value is passed
            // to GetStreamFromFileOrString below.
            if (File.Exists (publicKey))
            {
                return VerifyString(signedString, new FileInfo (publicKey), out plainText);
            }

            using (Stream encryptedDataStream = PgpHelper.GetStreamFromFileOrString(signedString, "signedString"))
            {
                MemoryStream outStream = new MemoryStream(65536);
                try
                {
                    // The key stream is disposed when verification returns or throws, before
                    // outStream is disposed in the finally.
                    using (  Stream publicKeyStream = PgpHelper.GetStreamFromFileOrString(publicKey, "publicKey"))
                    {
                        SignatureCheckResult result =  VerifyStream(encryptedDataStream, publicKeyStream, outStream);
                        plainText = PgpHelper.GetStreamContentAsUTF8(outStream);
                        return result;                        
                    }
                }
                finally
                {
                    outStream.Dispose();
                }
            }
        }

        /// <summary>
        /// Verifies the signed (inline signature) string.
        /// </summary>
        /// <param name="signedString">The signed (inline signature) string.</param>
        /// <param name="keyStore">Keyring to be used for the verification.</param>
        /// <param name="plainText">Resulting plainText of the signed message</param>
        /// <returns>Result of the check.</returns>
        public SignatureCheckResult VerifyString(string signedString, KeyStore keyStore, out string plainText)
        {
            // The signed text is encoded as UTF-8 and the extracted plain text is decoded as UTF-8
            // below.
            Stream inStream = new MemoryStream(ASCIIEncoding.UTF8.GetBytes(signedString));
            MemoryStream outStream = new MemoryStream(65536);                             

            // The key store supplies the public key, and the extracted message lands in outStream.
            SignatureCheckResult result = VerifyStream(inStream, keyStore, outStream);
            
            byte[] plainText_b = outStream.ToArray();
            plainText = ASCIIEncoding.UTF8.GetString(plainText_b, 0, plainText_b.Length);
            
            return result;
        }


        /// <summary>
        /// Verifies the specified signed string (inline signature)
        /// </summary>
        /// <param name="signedString">The signed string</param>        
        /// <param name="publicKeyStream">The public key stream.</param>
        /// <returns>Result of the check.</returns>
        public SignatureCheckResult VerifyString(string signedString, Stream publicKeyStream)
        {            
            // A NullOutputStream takes the extracted message, so only the check result is
            // returned.
            Stream encryptedDataStream = new MemoryStream(PgpHelper.GetASCIIBytes(signedString));            

            return VerifyStream(encryptedDataStream, publicKeyStream, new NullOutputStream());
        }
        /// <summary>
        /// Verifies the specified signed string (inline signature) and writes any plain text in the signed message to the 'plainText' out param.
        /// </summary>
        /// <param name="signedString">The signed string</param>        
        /// <param name="publicKeyStream">The public key stream.</param>
        /// <param name="plainText">Resulting plainText of the signed message</param>
        /// <returns>Result of the check.</returns>
        public SignatureCheckResult VerifyString(string signedString, Stream publicKeyStream, out string plainText)
        {
            // Uses GetASCIIBytes for the input and GetASCIIString for the output, unlike the
            // KeyStore overload, which uses UTF-8 both ways.
            Stream encryptedDataStreamIn = new MemoryStream(PgpHelper.GetASCIIBytes(signedString));
            MemoryStream encryptedDataStreamOut = new MemoryStream(65536);
            // Any plain text found in the message is written to encryptedDataStreamOut, which is
            // then read as a byte array.
            SignatureCheckResult verifyResult = VerifyStream(encryptedDataStreamIn, publicKeyStream, encryptedDataStreamOut);
            
            byte[] plainText_b = encryptedDataStreamOut.ToArray();
            plainText = PgpHelper.GetASCIIString(plainText_b);
            return verifyResult;
        }

        #endregion


        #region Verify inline-signed streams
        /// <summary>
        /// Method does not extract output message
        /// </summary>
        /// <param name="dataFileStream"></param>
        /// <param name="publicKeyStream"></param>        
        /// <returns></returns>
        public SignatureCheckResult VerifyStream(Stream dataFileStream, Stream publicKeyStream) 
        {            
            // Only an alias, so both names behave the same way.
            return VerifyStreamWithoutExtracting(dataFileStream, publicKeyStream);
        }

        /// <summary>
        /// Method does not extract output message
        /// </summary>
        /// <param name="dataFileStream"></param>
        /// <param name="publicKeyStream"></param>        
        /// <returns></returns>
        public SignatureCheckResult VerifyStreamWithoutExtracting (Stream dataFileStream, Stream publicKeyStream) 
        {            
            // A NullOutputStream takes the extracted message, so only the check result is kept.
            return VerifyStream (dataFileStream, publicKeyStream, new NullOutputStream());
        }

        public SignatureCheckResult VerifyStreamWithoutExtracting(Stream dataFileStream, Stream publicKeyStream, Stream privateKeyStream, string privateKeyPassword)
        {
            // Supplying a private key stream lets VerifyStreamCore decrypt an encrypted message
            // before checking its signatures.
            return VerifyStreamCore(dataFileStream, publicKeyStream, new NullOutputStream(), privateKeyStream, privateKeyPassword);            
        }

        /// <summary>
        /// Verify a PGP message
        /// </summary>
        /// <param name="dataFileStream"></param>
        /// <param name="publicKeyStream"></param>
        /// <param name="outputStream"></param>        
        /// <returns></returns>
        public SignatureCheckResult VerifyStream(Stream dataFileStream, Stream publicKeyStream, Stream outputStream) 
        {
            // With a null private key stream, encrypted input reaches the FileIsEncryptedException
            // branch in VerifyStreamCore.
            return VerifyStreamCore(dataFileStream, publicKeyStream, outputStream, null, string.Empty);
        }

        public SignatureCheckResult VerifyStream(Stream dataFileStream, string publicKeyFile, Stream outputStream)
        {
            // publicKeyFile goes through GetStreamFromFileOrString, and the stream is disposed
            // after verification.
            using (Stream publicKeyStream = PgpHelper.GetStreamFromFileOrString(publicKeyFile, "publicKeyFile"))
            {
                return VerifyStreamCore(dataFileStream, publicKeyStream, outputStream, null, string.Empty);
            }
        }

        /// <summary>
        /// Verify a PGP message
        /// </summary>
        /// <param name="dataFileStream"></param>
        /// <param name="publicKeyStream"></param>
        /// <param name="outputStream"></param>
        /// <param name="privateKeyStream"></param>
        /// <param name="privateKeyPassword"></param>
        /// <returns></returns>
        internal SignatureCheckResult VerifyStreamCore(Stream dataFileStream, Stream publicKeyStream, Stream outputStream, Stream privateKeyStream, string privateKeyPassword) 
        {                
        	// GetDecoderStream wraps the input, and the wrapper is then tested for armor.
        	Stream encIn = PgpHelper.GetDecoderStream(dataFileStream);
            PgpObject pgpObject = null;

            // Clear-signed text must be caught before packet parsing, because its readable text
            // comes ahead of the armored signature and is not a packet.
            if (encIn is ArmoredInputStream)
            {
                ArmoredInputStream clearsignStream = (ArmoredInputStream)encIn;
                // IsClearText reports whether the armor header introduced clear-signed text. If
                // not, the armored data is parsed as packets below.
                if (clearsignStream.IsClearText())
                {
                    RaiseLogEvent("Clearsigned");

                    ClearTextExtractor clearSign = new ClearTextExtractor();

                    SignatureCheckResult result;
                    try
                    {
                        // A null key store tells the extractor to use publicKeyStream. A
                        // SignatureException becomes SignatureBroken, and other exceptions
                        // propagate.
                        result = clearSign.DecodeClearSignedStream(clearsignStream, null, publicKeyStream, outputStream);
                    }
                    catch (SignatureException)
                    {
                        result = SignatureCheckResult.SignatureBroken;                        
                    }

                    return result;
                }
            }

        	// Packets are parsed from the same decoded stream that was tested for clear text
        	// above.
        	PgpObjectFactory factory = new PgpObjectFactory(encIn);
            pgpObject = null;
            
            try
            {
		        // An IOException on the first packet means the input is not PGP data.
		        pgpObject = factory.NextPgpObject();
	        }
            catch (System.IO.IOException ex)
            {
                throw new NonPGPDataException("The data to be verified is not PGP data !", ex);
            }
            
            // A leading marker packet is skipped once. This second NextPgpObject call is outside
            // the try, so an IOException from it is not turned into NonPGPDataException.
            if (pgpObject is PgpMarker) 
            {
                RaiseLogEvent("Data contains a PGPMarker");

                pgpObject = factory.NextPgpObject ();
            }

        	// For plain literal data no helper sets a result, so the value DecryptionOptions
        	// starts with is returned.
        	DecryptionOptions verifyResult = new DecryptionOptions();            

            // Decryption is tried only when a private key stream was given. Encrypted input
            // without one falls through to the FileIsEncryptedException branch further down, so
            // the order of these branches matters.
            if (pgpObject is PgpEncryptedDataList && privateKeyStream!=null) 
            {
                PgpEncryptedDataList encList = (PgpEncryptedDataList)pgpObject;
                // Both key streams and outputStream are passed on, so the decrypted content is
                // written to the same output.
                DecryptToTextWithPrivateKey(encList, true, verifyResult, null, privateKeyStream, privateKeyPassword, publicKeyStream, outputStream);
            } 
            else if (pgpObject is PgpCompressedData) 
            {
                try
                {
                    // Only this branch turns a SignatureException into SignatureBroken. In the
                    // one-pass and signature-list branches, such an exception propagates to the
                    // caller.
                    DecompressAndProcess((PgpCompressedData) pgpObject, true, verifyResult, null, publicKeyStream, outputStream);
                }
                catch (SignatureException)
                {
                    verifyResult.SignatureCheckResultEnum = SignatureCheckResult.SignatureBroken;
                    return verifyResult.SignatureCheckResultEnum;
                }
                
            } 
            else if (pgpObject is PgpOnePassSignatureList) 
            {                
                PgpOnePassSignatureList l = (PgpOnePassSignatureList)pgpObject;
                // The factory is passed along because, in an OpenPGP message, the one-pass
                // signatures come before the literal data and the matching signature packets
                // follow it.
                VerifyOnePassSignatures(l, factory, null, publicKeyStream, outputStream, verifyResult);
        	} 
            else if (pgpObject is PgpSignatureList) 
            {
                PgpSignatureList l = (PgpSignatureList)pgpObject;                
                // The signature list comes first here, and the factory supplies the packets that
                // follow.
                VerifySignatures(l, factory, null, publicKeyStream, outputStream, verifyResult);                
            } 
            else if (pgpObject is PgpLiteralData) 
            {
                PgpLiteralData l = (PgpLiteralData)pgpObject;
                // Unsigned literal data is copied to the output with no signature check.
                WriteLiteralData(l, outputStream);
            }
            else if (pgpObject is PgpEncryptedDataList)
            {
                // Reached only when no private key stream was supplied.
                throw new FileIsEncryptedException("The file you are trying to verify is encrypted !");
            } 
            else 
            {
                // NonPGPDataException is raised here, while VerifyStreamWithKeyStore raises
                // PGPException for the same case.
                throw new NonPGPDataException("File contents is not known signature type: " + pgpObject);
            }

            return verifyResult.SignatureCheckResultEnum;
        }        


        /// <summary>
        /// Verify a PGP message
        /// </summary>
        /// <param name="dataFileStream"></param>        
        /// <param name="keyStore"></param>
        /// <param name="privateKeyPassword"></param>
        /// <returns></returns>
        public SignatureCheckResult VerifyStreamWithoutExtracting(Stream dataFileStream, KeyStore keyStore, string privateKeyPassword)
        {            
            // The message is discarded into a NullOutputStream, and privateKeyPassword is kept for
            // decrypting encrypted input with the store's keys.
            return VerifyStreamWithKeyStore(dataFileStream, keyStore, new NullOutputStream(), privateKeyPassword);
        }

        /// <summary>
        /// Verify a PGP message
        /// </summary>
        /// <param name="dataFileStream"></param>        
        /// <param name="keyStore"></param>
        /// <param name="outputStream"></param>        
        /// <returns></returns>
        public SignatureCheckResult VerifyStream(Stream dataFileStream, KeyStore keyStore, Stream outputStream)
        {
            // An empty password is passed, so encrypted input can only be opened with keys that
            // this password unlocks.
            return VerifyStreamWithKeyStore(dataFileStream, keyStore, outputStream, string.Empty);
        }

        /// <summary>
        /// Verify a PGP message
        /// </summary>
        /// <param name="dataFileStream"></param>        
        /// <param name="keyStore"></param>        
        /// <returns></returns>
        public SignatureCheckResult VerifyStreamWithoutExtracting(Stream dataFileStream, KeyStore keyStore)
        {
            // Both the output and the password are left empty, so only the check result matters
            // here.
            return VerifyStreamWithKeyStore(dataFileStream, keyStore, new NullOutputStream(), String.Empty);
        }

        /// <summary>
        /// Verify a PGP message
        /// </summary>
        /// <param name="dataFileStream"></param>        
        /// <param name="keyStore"></param>
        /// <param name="outputStream"></param>
        /// <param name="privateKeyPassword"></param>
        /// <returns></returns>
        internal SignatureCheckResult VerifyStreamWithKeyStore(Stream dataFileStream, KeyStore keyStore, Stream outputStream, string privateKeyPassword)
        {
            // GetDecoderStream wraps the input so that armored input can be recognised below.
            Stream inStream = PgpHelper.GetDecoderStream(dataFileStream);
            PgpObject pgpObject = null;

            //check whether the stream is clearsigned PGP signature
            if (inStream is ArmoredInputStream)
            {
                ArmoredInputStream clearsignStream = (ArmoredInputStream)inStream;
                if (clearsignStream.IsClearText())
                {
                    RaiseLogEvent("Clearsigned");

                    ClearTextExtractor clearSign = new ClearTextExtractor();

                    SignatureCheckResult result;
                    try
                    {
                        // Here the key store supplies the keys and the key stream argument is
                        // null, the reverse of VerifyStreamCore.
                        result = clearSign.DecodeClearSignedStream(clearsignStream, keyStore, null, outputStream);
                    }
                    catch (SignatureException)
                    {
                        // A SignatureException while decoding clear-signed text counts as a broken
                        // signature and is not thrown.
                        result = SignatureCheckResult.SignatureBroken;                        
                    }

                    return result;
                }
            }

            // Packets are read from the decoded stream used for the clear-text test.
            PgpObjectFactory factory = new PgpObjectFactory(inStream);
            pgpObject = null;
            
            try
            {
		        // An IOException on the first packet is reported as NonPGPDataException.
		        pgpObject = factory.NextPgpObject();
	        }
            catch (System.IO.IOException ex)
            {
                throw new NonPGPDataException("The data to be verified is not PGP data !", ex);
            }
            
            // the first object might be a PGP marker packet.            
            if (pgpObject is PgpMarker) 
            {
                RaiseLogEvent("Data contains a PGPMarker");

                pgpObject = factory.NextPgpObject();
            }

            // The helpers record their outcome in this object, and its value is returned at the
            // end.
            DecryptionOptions verifyResult = new DecryptionOptions();
            try
            {
                // Unlike VerifyStreamCore, encrypted data is always attempted here with the
                // store's keys and privateKeyPassword, and there is no FileIsEncryptedException
                // branch.
                if(pgpObject is PgpEncryptedDataList)
                {
                    PgpEncryptedDataList encList = (PgpEncryptedDataList)pgpObject;
                    DecryptToTextWithPrivateKey(encList, true, verifyResult, keyStore, null, privateKeyPassword, null, outputStream);
                } 
                else if (pgpObject is PgpCompressedData) 
                {
                    // Compressed content is unpacked and checked against the store, with a null
                    // key stream.
                    DecompressAndProcess((PgpCompressedData) pgpObject, true, verifyResult, keyStore, (Stream)null, outputStream);
                } 
                else if (pgpObject is PgpOnePassSignatureList) 
                {                
                    PgpOnePassSignatureList l = (PgpOnePassSignatureList)pgpObject;
                    // The factory is passed so that the literal data and the trailing signatures
                    // can be read after the one-pass list.
                    VerifyOnePassSignatures(l, factory, keyStore, (Stream) null, outputStream, verifyResult);
        	    } 
                else if (pgpObject is PgpSignatureList) 
                {
                    PgpSignatureList l = (PgpSignatureList)pgpObject;                
                    VerifySignatures(l, factory, keyStore, (Stream) null, outputStream, verifyResult);                
                } 
                else if (pgpObject is PgpLiteralData) 
                {
                    PgpLiteralData l = (PgpLiteralData)pgpObject;
                    // Literal data without signatures is copied out unchecked.
                    WriteLiteralData(l, outputStream);
                }
                else 
                {
                    // This throw is inside the try, but it only escapes if it is not a
                    // SignatureException, so it reaches the caller as PGPException.
                    throw new PGPException("File contents is not known signature type: " + pgpObject);
                }               
            }
            catch (SignatureException sigEx)
            {
                // Every SignatureException from any branch becomes SignatureBroken. The log text
                // notes that a missing public key can be the cause.
                RaiseLogEvent("Caught a SignatureException - could be that there is no corresponding public key : " + sigEx);

                verifyResult.SignatureCheckResultEnum = SignatureCheckResult.SignatureBroken;                
                return verifyResult.SignatureCheckResultEnum;
            }

            return verifyResult.SignatureCheckResultEnum;
        }        

        #endregion

        /// <summary>
        /// Verify inline signature for a file.
        /// </summary>        
        /// <param name="dataFileName">Package to verify</param>
        /// <param name="publicKeyFileName">The public key</param>        
        /// <returns>Result of the check.</returns>
        public SignatureCheckResult VerifyFile(string dataFileName, string publicKeyFileName)
        {   
            // Only an alias for VerifyFileWithoutExtracting.
            return VerifyFileWithoutExtracting(dataFileName, publicKeyFileName);                                
        }

        /// <summary>
        /// Verify inline signature for a file without extracting the signed message or creating a file for the decrypted message.
        /// </summary>
        /// <param name="dataFileName">Package to verify</param>
        /// <param name="publicKeyFileName">The public key</param>
        /// <returns>Check result</returns>
        public SignatureCheckResult VerifyFileWithoutExtracting(string dataFileName, string publicKeyFileName)
        {
            // Both arguments go through GetStreamFromFileOrString and are disposed once the check
            // finishes.
            using (Stream publicKeyStream = PgpHelper.GetStreamFromFileOrString(publicKeyFileName, "publicKeyFile"))
            using (Stream dataFileStream = PgpHelper.GetStreamFromFileOrString(dataFileName, "dataFileStream"))
            {                
                return VerifyStream(dataFileStream, publicKeyStream);                
            }
        }

        /// <summary>
        /// Verify inline signature for a file without extracting the signed message or creating a file for the decrypted message.
        /// </summary>
        /// <param name="dataFileName">Package to verify</param>
        /// <param name="publicKeyFileName">The public key</param>
        /// <param name="privateKeyFile">The private key file</param>
        /// <param name="privateKeyPassword">The private key password</param>
        /// <returns>Check result</returns>
        public SignatureCheckResult VerifyFileWithoutExtracting(string dataFileName, string publicKeyFileName, string privateKeyFile, string privateKeyPassword)
        {
            using (Stream publicKeyStream = PgpHelper.GetStreamFromFileOrString(publicKeyFileName, "publicKeyFile"))
            using (Stream dataFileStream = PgpHelper.GetStreamFromFileOrString(dataFileName, "dataFileStream"))
            using (Stream privateKeyStream = PgpHelper.GetStreamFromFileOrString(privateKeyFile, "privateKeyFile"))
            {
                // The private key stream lets an encrypted file be decrypted before its signatures
                // are checked. The message itself is discarded.
                return VerifyStreamCore(dataFileStream, publicKeyStream, new NullOutputStream(), privateKeyStream, privateKeyPassword);
            }
        }


        /// <summary>
        /// Verify a file
        /// </summary>        
        /// <param name="dataFileName"></param>
        /// <param name="publicKeyFileName"></param>
        /// <param name="outputFileName"></param>        
        /// <returns></returns>
        public SignatureCheckResult VerifyFile(String dataFileName, String publicKeyFileName, String outputFileName) 
        {
            // Set only after all three streams are open, so a failure while opening the inputs or
            // creating the output never deletes a file that already existed at outputFileName.
            bool outputCreated = false;
            try
            {
                using (Stream publicKeyStream = PgpHelper.GetStreamFromFileOrString(publicKeyFileName, "publicKeyFile"))
                using (Stream dataFileStream = PgpHelper.GetStreamFromFileOrString(dataFileName, "dataFileStream"))
                using (Stream outputStream = System.IO.File.Create(outputFileName))
                {
                    outputCreated = true;
                    // Returning from inside the using block disposes the output file before the
                    // result reaches the caller.
                    return VerifyStream(dataFileStream, publicKeyStream, outputStream);
                }
            }
            catch (Exception ex)
            {                
                if (outputCreated)
                {
                    // The using block has already closed the output by the time the catch runs, so
                    // the partial file can be deleted.
                    File.Delete(outputFileName);
                }
                throw ex;
            }

        }

        /// <summary>
        /// Verify a file
        /// </summary>        
        /// <param name="dataFileName"></param>        
        /// <param name="keyStore"></param>
        /// <param name="outputFileName"></param>        
        /// <returns></returns>
        public SignatureCheckResult VerifyFile(String dataFileName, KeyStore keyStore, String outputFileName)
        {
            // Same rule as the key-file overload: the output file is deleted only if this call
            // created it.
            bool outputCreated = false;
            try
            {
                using (Stream dataFileStream = System.IO.File.OpenRead(dataFileName))
                using (Stream outputStream = System.IO.File.Create(outputFileName))
                {
                    outputCreated = true;
                    // The key store supplies the keys, and the message is written to the output
                    // file.
                    return VerifyStream(dataFileStream, keyStore, outputStream);
                }
            }
            catch (Exception ex)
            {
                if (outputCreated)
                {
                    // Removes the partly written output after any failure during verification.
                    File.Delete(outputFileName);
                }
                throw ex;
            }
        }

        /// <summary>
        /// Verify a file without extracting the data 
        /// </summary>
        /// <param name="dataFileName"></param>        
        /// <param name="keyStore"></param>
        /// <param name="privateKeyPassword"></param>
        /// <returns></returns>
        public SignatureCheckResult VerifyFileWithoutExtracting(string dataFileName, KeyStore keyStore, string privateKeyPassword)
        {
            using (Stream dataFileStream = System.IO.File.OpenRead(dataFileName))
            {
                // The password lets encrypted files be opened with keys from the store. The
                // message is discarded.
                return VerifyStreamWithoutExtracting(dataFileStream, keyStore, privateKeyPassword);
            }
        }

        /// <summary>
        /// Verify a file
        /// </summary>
        /// <param name="dataFileName"></param>
        /// <param name="keyStore"></param>
        /// <returns></returns>
        public SignatureCheckResult VerifyFile(string dataFileName, KeyStore keyStore)
        {
            // Only an alias for VerifyFileWithoutExtracting.
            return VerifyFileWithoutExtracting(dataFileName, keyStore);
        }

        /// <summary>
        /// Verify a file without extracting the data
        /// </summary>
        /// <param name="dataFileName"></param>
        /// <param name="keyStore"></param>
        /// <returns></returns>
        public SignatureCheckResult VerifyFileWithoutExtracting(string dataFileName, KeyStore keyStore)
        {
            using (Stream dataFileStream = System.IO.File.OpenRead(dataFileName))
            {
                try
                {
                    // No password is given, so encrypted files are opened only with keys that an
                    // empty password unlocks.
                    return VerifyStreamWithoutExtracting(dataFileStream, keyStore);
                }
                catch (WrongPrivateKeyException ex)
                {
                    // A WrongPrivateKeyException is reported as FileIsEncryptedException and keeps
                    // the same message.
                    throw new FileIsEncryptedException(ex.Message);
                }
            }
        }


        /// <summary>
        /// Files are passed on unchanged. A directory is first packed into an archive in the temp
        /// folder, and that archive is then encrypted with resultsInDirectories set to true.
        /// </summary>
        private void ExtractDirectoryIfNeeded(FileInfo packageFile, PgpPublicKey[] keys, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            bool resultsInDirectories = false;
            FileInfo resultFileToCreate = packageFile;

            // The path is treated as a directory only if its attributes include the Directory
            // flag.
            if ((packageFile.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                resultsInDirectories = true;
                // The archive name comes from outputFile without its extension plus a StringTable
                // suffix. For example, an outputFile named report.pgp gives a temp file that
                // starts with report.
                string resultFileToCreateTemp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileNameWithoutExtension(outputFile.Name) + StringTable.ec(-543272588));
                resultFileToCreate = new FileInfo(resultFileToCreateTemp);

                // The archive is written into the newly created temp file. Progress events are
                // forwarded to LogFromMessageSource, and the keepStructure field is passed with
                // the directory entry.
                ArchiveExtractor archive = new ArchiveExtractor(resultFileToCreate.Create());
                archive.AddProgressHandler(new EventHandler<ProgressEventArgs>(this.LogFromMessageSource));
                archive.AddEntry(new FileEntry(packageFile), keepStructure);
                // The archive is finished before EncryptFileForKeys reads the temp file.
                archive.Finish();
            }
            
            // Encrypts either the original file or the temp archive for the given public keys.
            this.EncryptFileForKeys(resultFileToCreate, keys, outputFile, asciiArmor, withIntegrityCheck, resultsInDirectories);            
        }

        private void ExtractWithPublicKeyFiles(FileInfo packageFile, FileInfo[] publicKeyFiles, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck, bool resultsInDirectories)
        {
            // All public key files are read into keys first. The caller's resultsInDirectories
            // flag is then passed through unchanged.
            PgpPublicKey[] keys = this.ReadPublicKeyFiles(publicKeyFiles);
            this.EncryptFileForKeys(packageFile, keys, outputFile, asciiArmor, withIntegrityCheck, resultsInDirectories);
        }

    }
}
