using CalvoRia.BC;
using CalvoRia.Pgp.Exceptions;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;
using System;
using Org.BouncyCastle.Utilities.IO;
using System.IO;
using CalvoRia.IO;
namespace CalvoRia.Pgp
{
    public partial class PGPLib
    {
        public string DecryptStream( Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword, Stream outputStream )
        {
            CheckEmptyParam(encryptedStream, "encryptedStream");
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            string result = string.Empty;
            try
            {
                using( Stream inputStream = BaseLib.GetDecoderStream(encryptedStream) )
                {
                    // The armor check has to come before the object factory is built. A
                    // clear-signed message is plain text wrapped in armor headers, not a packet
                    // sequence, so the factory could not parse it.
                    if( inputStream is ArmoredInputStream )
                    {
                        ArmoredInputStream armor = (ArmoredInputStream)inputStream;
                        if( armor.IsClearText() )
                        {
                            Debug( "Clear text signed data found" );
                            ClearSignedHelper clearHelper = new ClearSignedHelper();
                            clearHelper.simpleExtract( armor, outputStream );
                            // Clear-signed input ends here with an empty result, because nothing
                            // is decrypted and no signature result string is produced on this
                            // path. The text has already been written to the output stream.
                            return string.Empty;
                        }
                    }
                    PgpObjectFactory pgpRoot = new PgpObjectFactory( inputStream );
                    object pgpObject = null;
                    // Only this first read is wrapped. An IOException at this point means the
                    // input does not start with a readable packet, so it is reported as
                    // NonPGPDataException. Read errors on later packets are not converted here.
                    try
                    {
                        pgpObject = pgpRoot.NextPgpObject();
                    }
                    catch( IOException e )
                    {
                        throw new NonPGPDataException( "The supplied data is not a valid OpenPGP message" , e );
                    }
                    // Only one leading marker packet is skipped. A second marker would land in the
                    // final else branch and be reported as an unknown message format.
                    if( pgpObject is PgpMarker )
                    {
                        pgpObject = pgpRoot.NextPgpObject();
                        Debug( "Skipping marker packet." );
                    }
                    // One SignatureCheck is created per call and passed down to whichever parser
                    // handles the message, so signature state never carries over between calls.
                    SignatureCheck signatureCheck = new SignatureCheck();
                    // The branches follow the possible outermost packets: an encrypted list,
                    // compressed data, a one-pass signed message, an old-style signature list that
                    // precedes its data, or bare literal data. Only the encrypted branch receives
                    // the private key stream.
                    if( pgpObject is PgpEncryptedDataList )
                    {
                        PgpEncryptedDataList encList = (PgpEncryptedDataList)pgpObject;
                        result = ParseEncryptedData( encList , false , signatureCheck , null , privateKeyStream , privateKeyPassword , null , outputStream );
                    }
                    else if( pgpObject is PgpCompressedData )
                    {
                        PgpCompressedData compressedData = (PgpCompressedData)pgpObject;
                        result = ParseCompressedData( compressedData , false , signatureCheck , null , null, outputStream );
                    }
                    else if( pgpObject is PgpOnePassSignatureList )
                    {
                        PgpOnePassSignatureList opsList = (PgpOnePassSignatureList)pgpObject;
                        result = ParseSignedData( opsList , pgpRoot , null , null , outputStream , signatureCheck );
                    }
                    else if( pgpObject is PgpSignatureList )
                    {
                        PgpSignatureList sigList = (PgpSignatureList)pgpObject;
                        result = ParseSignedDataVersion3( sigList , pgpRoot , null , null , outputStream , signatureCheck );
                    }
                    else if( pgpObject is PgpLiteralData )
                    {
                        PgpLiteralData literalData = (PgpLiteralData)pgpObject;
                        result = ParseLiteralData( literalData , outputStream );
                    }
                    else if( pgpObject == null )
                    {
                        throw new NonPGPDataException( "The supplied data is not a valid OpenPGP message" );
                    }
                    else
                    {
                        throw new NonPGPDataException( "Unknown message format: " + pgpObject );
                    }
                }
            }
            catch( PgpException e )
            {
                // BouncyCastle PgpException is logged and rethrown as the library's own exception
                // type, so callers handle a single family of exceptions.
                Debug("PGPException " + e); throw BaseLib.newPGPException(e);
            }

            return result;
        }

        /// <summary>
        /// This overload does the same as the private key stream version, but looks the decryption
        /// key up in the key store. It also rejects a null output stream up front.
        /// </summary>
        public string DecryptStream( Stream encryptedStream, KeyStore keyStore, string privateKeyPassword, Stream outputStream )
        {
            CheckEmptyParam(encryptedStream, "encryptedStream");
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(outputStream, "outputStream");
            string result = string.Empty;
            try
            {
                using( Stream inputStream = BaseLib.GetDecoderStream(encryptedStream) )
                {
                    // Clear-signed armored input is extracted directly, as in the stream-key
                    // overload, and the method then returns an empty string.
                    if( inputStream is ArmoredInputStream )
                    {
                        ArmoredInputStream armor = (ArmoredInputStream)inputStream;
                        if( armor.IsClearText() )
                        {
                            Debug( "Clear text signed data found" );
                            ClearSignedHelper clearHelper = new ClearSignedHelper();
                            clearHelper.simpleExtract( armor, outputStream );
                            return string.Empty;
                        }
                    }
                    PgpObjectFactory pgpRoot = new PgpObjectFactory( inputStream );
                    object pgpObject = null;
                    try
                {
                    pgpObject = pgpRoot.NextPgpObject();
                }
                catch( IOException e )
                {
                    throw new NonPGPDataException( "The supplied data is not a valid OpenPGP message" , e );
                }


                    // The marker is skipped at most once, as in the other overloads.
                    if( pgpObject is PgpMarker )
                {
                    Debug( "Skipping marker packet." );
                    pgpObject = pgpRoot.NextPgpObject();
                }
                    SignatureCheck signatureCheck = new SignatureCheck();
                    if( pgpObject is PgpEncryptedDataList )
                {
                    PgpEncryptedDataList encList = (PgpEncryptedDataList)pgpObject;
                    // Only the encrypted branch receives the key store. Compressed, signed and
                    // literal input is handled without any key.
                    result = ParseEncryptedData( encList , false , signatureCheck , keyStore , null , privateKeyPassword , null, outputStream );
                }
                    else if( pgpObject is PgpCompressedData )
                {
                    PgpCompressedData compressedData = (PgpCompressedData)pgpObject;
                    result = ParseCompressedData( compressedData , false , signatureCheck , null , null , outputStream );
                }
                    else if( pgpObject is PgpOnePassSignatureList )
                {
                    PgpOnePassSignatureList opsList = (PgpOnePassSignatureList)pgpObject;
                    result = ParseSignedData( opsList , pgpRoot , null , null , outputStream , signatureCheck );
                }
                    else if( pgpObject is PgpSignatureList )
                {
                    PgpSignatureList sigList = (PgpSignatureList)pgpObject;
                    result = ParseSignedDataVersion3( sigList , pgpRoot , null , null , outputStream , signatureCheck );
                }
                    else if( pgpObject is PgpLiteralData )
                {
                    PgpLiteralData literalData = (PgpLiteralData)pgpObject;
                    result = ParseLiteralData( literalData , outputStream );
                }
                    else if( pgpObject == null )
                {
                    throw new NonPGPDataException( "The supplied data is not a valid OpenPGP message" );
                }
                else
                {
                    throw new NonPGPDataException( "Unknown message format: " + pgpObject );
                }

                }
            }
            catch (PgpException e)
            {
                // Wraps BouncyCastle failures in the library's own exception type, the same way
                // the other overloads do.
                Debug("PGPException " + e); 
                throw BaseLib.newPGPException(e);
            }

            return result;
        }

        /// <summary>
        /// Method that will decrypt the data provided in the <see cref="encryptedStream"/> stream using the <see cref="privateKeyStream"/>.
        /// It will work with data signed or encrypted to multiple keys.
        /// </summary>
        /// <param name="encryptedPGPStream">The stream that contains the encrypted/signed/clear sign data that needs to be decrypted</param>
        /// <param name="privateKeyStream">The stream that contains the AsciiArmored private key that will be used to decrypt the message (if it's encrypted)</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="outputFolderLocation">Will store all the decrypted, unziped, verified files</param>
        /// <returns>An array of decrypted files (if any). The array is empty when the message is not encrypted (clear sign/ simple sign)</returns>
        public string[] DecryptTo(Stream encryptedPGPStream, Stream privateKeyStream, string privateKeyPassword, string outputFolderLocation)
        {
            // Forwards to DecryptStreamInFolder, which returns the paths of the files it wrote.
            return DecryptStreamInFolder(encryptedPGPStream, privateKeyStream, privateKeyPassword, outputFolderLocation);
        }

        /// <summary>
        /// This method writes the decrypted files into a folder and returns their names, instead of
        /// writing to one output stream. It has no clear-text branch, so armored input goes
        /// straight to the object factory.
        /// </summary>
        public string[] DecryptStreamInFolder( Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword, string outputFolderLocation)
        {
            CheckEmptyParam(encryptedStream, "encryptedStream");
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            CheckEmptyParam(outputFolderLocation, "outputFolderLocation");

            // The result starts as an empty array, so a successful parse that writes no files
            // never returns null.
            string[] result = new string[0];
            try
            {
                using( Stream inputStream = BaseLib.GetDecoderStream(encryptedStream) )
                {
                    PgpObjectFactory pgpRoot = new PgpObjectFactory( inputStream );
                    object pgpObject = null;
                    try
                    {
                        pgpObject = pgpRoot.NextPgpObject();
                    }
                    catch( IOException e )
                    {
                        throw new NonPGPDataException( "The supplied data is not a valid OpenPGP message" , e );
                    }

                    // Skips a single leading marker packet before the message type is decided.
                    if( pgpObject is PgpMarker )
                    {
                        Debug( "Skipping PGP marker." );
                        pgpObject = pgpRoot.NextPgpObject();
                    }
                    if( pgpObject is PgpEncryptedDataList )
                    {
                        PgpEncryptedDataList encList = (PgpEncryptedDataList)pgpObject;
                        result = ParseEncryptedDataTo( encList , false , null , privateKeyStream , privateKeyPassword , null , outputFolderLocation );
                    }
                    else if( pgpObject is PgpCompressedData )
                    {
                        PgpCompressedData compressedData = (PgpCompressedData)pgpObject;
                        result = ParseCompressedDataTo( compressedData , false , null , null , outputFolderLocation );
                    }
                    else if( pgpObject is PgpOnePassSignatureList )
                    {
                        PgpOnePassSignatureList opsList = (PgpOnePassSignatureList)pgpObject;
                        // Signature checking in the folder variants uses a fresh SignatureCheck
                        // created for each call.
                        result = ParseSignedDataTo( opsList , pgpRoot , null , null , outputFolderLocation , new SignatureCheck() );
                    }
                    else if( pgpObject is PgpSignatureList )
                    {
                        PgpSignatureList sigList = (PgpSignatureList)pgpObject;
                        result = ParseSignedDataVersion3To( sigList , pgpRoot , null , null , outputFolderLocation , new SignatureCheck() );
                    }
                    else if( pgpObject is PgpLiteralData )
                    {
                        PgpLiteralData literalData = (PgpLiteralData)pgpObject;
                        // Bare literal data is written into the folder without any key being used.
                        result = ParseLiteralDataTo( literalData , null , outputFolderLocation );
                    }
                    else if( pgpObject == null )
                    {
                        throw new NonPGPDataException( "The supplied data is not a valid OpenPGP message" );
                    }
                    else
                    {
                        throw new NonPGPDataException( "Unknown message format: " + pgpObject );
                    }
                }
            }
            catch( PgpException e )
            {
                Debug("PGPException " + e);
                throw BaseLib.newPGPException(e);
            }

            return result;
        }

        /// <summary>
        /// Method that will decrypt the data provided in the <see cref="encryptedStream"/> stream using the <see cref="privateKeyStream"/>.
        /// It will work with data signed or encrypted to multiple keys.
        /// </summary>
        /// <param name="encryptedPGPStream">The stream that contains the encrypted/signed/clear sign data that needs to be decrypted</param>
        /// <param name="keyStore">The keyStore that contains the private key that will be used to decrypt the message</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="outputFolderLocation">Will store all the decrypted, unziped, verified files</param>
        /// <returns>An array of decrypted files (if any). The array is empty when the message is not encrypted (clear sign/ simple sign)</returns>
        public string[] DecryptTo(Stream encryptedPGPStream, KeyStore keyStore, string privateKeyPassword, string outputFolderLocation)
        {
            return DecryptStreamInFolder(encryptedPGPStream, keyStore, privateKeyPassword, outputFolderLocation);
        }

        /// <summary>
        /// This is the key-store variant of the folder output. Unlike the stream-key variant, it
        /// also passes the key store to the compressed-data branch.
        /// </summary>
        public string[] DecryptStreamInFolder( Stream encryptedStream, KeyStore keyStore, string privateKeyPassword , string outputFolderLocation )
        {
            CheckEmptyParam(encryptedStream, "encryptedStream");
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(outputFolderLocation, "outputFolderLocation");

            string[] result = new string[0];
            try
            {

                using( Stream inputStream = BaseLib.GetDecoderStream(encryptedStream) )
                {
                    PgpObjectFactory pgpRoot = new PgpObjectFactory( inputStream );
                    object pgpObject = null;
                    try
                    {
                        pgpObject = pgpRoot.NextPgpObject();
                    }
                    catch( IOException e )
                    {
                        throw new NonPGPDataException( "The supplied data is not a valid OpenPGP message" , e );
                    }

                    if( pgpObject is PgpMarker )
                    {
                        Debug( "Skipping marker packet." );
                        pgpObject = pgpRoot.NextPgpObject();
                    }
                    if( pgpObject is PgpEncryptedDataList )
                    {
                        PgpEncryptedDataList encList = (PgpEncryptedDataList)pgpObject;
                        result = ParseEncryptedDataTo( encList , false , keyStore , null , privateKeyPassword , null , outputFolderLocation );
                    }
                    else if( pgpObject is PgpCompressedData )
                    {
                        PgpCompressedData compressedData = (PgpCompressedData)pgpObject;
                        // The key store goes along with the compressed data, so an encrypted
                        // packet nested inside the compressed one can be decrypted with it.
                        result = ParseCompressedDataTo( compressedData , false , keyStore, null , outputFolderLocation );
                    }
                    else if( pgpObject is PgpOnePassSignatureList )
                    {
                        PgpOnePassSignatureList opsList = (PgpOnePassSignatureList)pgpObject;
                        result = ParseSignedDataTo( opsList , pgpRoot , null, null , outputFolderLocation , new SignatureCheck() );
                    }
                    else if( pgpObject is PgpSignatureList )
                    {
                        PgpSignatureList sigList = (PgpSignatureList)pgpObject;
                        result = ParseSignedDataVersion3To( sigList , pgpRoot , null , null , outputFolderLocation , new SignatureCheck() );
                    }
                    else if( pgpObject is PgpLiteralData )
                    {
                        PgpLiteralData literalData = (PgpLiteralData)pgpObject;
                        result = ParseLiteralDataTo( literalData , null , outputFolderLocation );
                    }
                    else if( pgpObject == null )
                    {
                        throw new NonPGPDataException( "The supplied data is not a valid OpenPGP message" );
                    }
                    else
                    {
                        throw new NonPGPDataException( "Unknown message format: " + pgpObject );
                    }
                }
            }
            catch( PgpException e )
            {
                // This path rethrows without logging, unlike the other overloads.
                throw BaseLib.newPGPException(e);
            }

            return result;
        }


        /// <summary>
        /// Method that will decrypt the data provided in the <see cref="encryptedStream"/> stream using the password.
        /// It will work with data signed or encrypted to multiple keys.
        /// </summary>
        /// <param name="encryptedStream">The stream that contains the encrypted/signed/clear sign data that needs to be decrypted</param>
        /// <param name="password">The password that was provided when this data was generated</param>        
        /// <param name="outputStream">contains the decrybted data of the <see cref="encryptedStream"/> provided as parameter</param>
        /// <returns>A possible signature.</returns>
        public string DecryptStreamPBE( Stream encryptedStream, string password, Stream outputStream)
        {
            // An empty or null password is rejected here. The folder variant of password
            // decryption does not perform this check.
            CheckEmptyParam(encryptedStream, "encryptedStream");
            CheckEmptyParam(password, "password");
            CheckEmptyParam(outputStream, "outputStream");
            string result = string.Empty;
            try
            {
                using( Stream inputStream = BaseLib.GetDecoderStream(encryptedStream) )
                {
                    // Password-based decryption reads the packets through PgpObjectFactory2
                    // instead of PgpObjectFactory.
                    PgpObjectFactory2 pgpRoot = new PgpObjectFactory2( inputStream );
                    object pgpObject = null;
                    try
                    {
                        pgpObject = pgpRoot.NextPgpObject();
                    }
                    catch( IOException e )
                    {
                        throw new NonPGPDataException( "The supplied data is not a valid OpenPGP message" , e );
                    }

                    if( pgpObject is PgpMarker )
                    {
                        pgpObject = pgpRoot.NextPgpObject();
                    }
                    SignatureCheck signatureCheck = new SignatureCheck();
                    if( pgpObject is PgpEncryptedDataList )
                    {
                        PgpEncryptedDataList encList = (PgpEncryptedDataList)pgpObject;
                        // No private key is used on this path. The encrypted list is opened with
                        // the password only.
                        result = ParsePBEEncryptedData( encList , false , signatureCheck , password , null , null, outputStream );
                    }
                    else if( pgpObject is PgpCompressedData )
                    {
                        PgpCompressedData compressedData = (PgpCompressedData)pgpObject;
                        result = ParseCompressedData( compressedData , false , signatureCheck , null, null , outputStream );
                    }
                    else if( pgpObject is PgpOnePassSignatureList )
                    {
                        PgpOnePassSignatureList opsList = (PgpOnePassSignatureList)pgpObject;
                        result = ParseSignedData( opsList , pgpRoot , null , null , outputStream , signatureCheck );
                    }
                    else if( pgpObject is PgpSignatureList )
                    {
                        PgpSignatureList sigList = (PgpSignatureList)pgpObject;
                        result = ParseSignedDataVersion3( sigList , pgpRoot , null, null , outputStream , signatureCheck );
                    }
                    else if( pgpObject is PgpLiteralData )
                    {
                        PgpLiteralData literalData = (PgpLiteralData)pgpObject;
                        result = ParseLiteralData( literalData , outputStream );
                    }
                    else if( pgpObject == null )
                    {
                        throw new NonPGPDataException( "The supplied data is not a valid OpenPGP message" );
                    }
                    else
                    {
                        throw new NonPGPDataException( "Unknown message format: " + pgpObject );
                    }
                }
            }
            catch( PgpException e )
            {
                // A PgpException whose message contains "unknown symmetric algorithm" is reported
                // as a wrong password. A wrong password yields a key that decrypts the algorithm
                // byte into garbage. The text match ignores case through ToLower. Any other
                // PgpException is wrapped as usual.
                if (e.Message.ToLower().IndexOf("unknown symmetric algorithm") != -1)
                {
                    throw new WrongPasswordException("The provided password is incorrect.", e);
                }
                throw BaseLib.newPGPException(e);
            }
            return result;
        }
        /// <summary>
        /// Method that will decrypt the data provided in the <see cref="encryptedPGPStream"/> stream using the password.
        /// It will work with data signed or encrypted to multiple keys.
        /// </summary>
        /// <param name="encryptedPGPStream">The stream that contains the encrypted/signed/clear sign data that needs to be decrypted</param>
        /// <param name="decryptionPassword">The password that was provided when this data was generated</param>
        /// <param name="outputFolderLocation">Will store all the decrypted, unziped, verified files</param>
        /// <returns>An array of decrypted files (if any). The array is empty when the message is not encrypted (clear sign/ simple sign)</returns>

        public string[] DecryptPBETo(Stream encryptedPGPStream, string decryptionPassword, string outputFolderLocation)
        {
            return DecryptStreamPBEInFolder(encryptedPGPStream, decryptionPassword, outputFolderLocation);
        }

        /// <summary>
        /// This is the folder variant of password decryption. The password is passed on without an
        /// emptiness check.
        /// </summary>
        public string[] DecryptStreamPBEInFolder( Stream encryptedStream, string decryptionPassword, string outputFolderLocation)
        {
            CheckEmptyParam(encryptedStream, "encryptedStream");
            CheckEmptyParam(outputFolderLocation, "outputFolderLocation");

            string[] result = new string[0];
            try
            {
                using( Stream inputStream = BaseLib.GetDecoderStream(encryptedStream) )
                {
                    PgpObjectFactory2 pgpRoot = new PgpObjectFactory2( inputStream );
                    object pgpObject = null;
                    try
                    {
                        pgpObject = pgpRoot.NextPgpObject();
                    }
                    catch( IOException e )
                    {
                        throw new NonPGPDataException( "The supplied data is not a valid OpenPGP message" , e );
                    }

                    if( pgpObject is PgpMarker )
                    {
                        Debug( "Skipping PGP marker." );
                        pgpObject = pgpRoot.NextPgpObject();
                    }
                    if( pgpObject is PgpEncryptedDataList )
                    {
                        PgpEncryptedDataList encList = (PgpEncryptedDataList)pgpObject;
                        // Only the password is passed to the encrypted branch. The other
                        // parameters stay null because no key is involved.
                        result = ParsePBEEncryptedDataTo( encList , false , decryptionPassword , null , null , outputFolderLocation );
                    }
                    else if( pgpObject is PgpCompressedData )
                    {
                        PgpCompressedData compressedData = (PgpCompressedData)pgpObject;
                        result = ParseCompressedDataTo( compressedData , false , null , null , outputFolderLocation );
                    }
                    else if( pgpObject is PgpOnePassSignatureList )
                    {
                        PgpOnePassSignatureList opsList = (PgpOnePassSignatureList)pgpObject;
                        result = ParseSignedDataTo( opsList , pgpRoot , null , null , outputFolderLocation , new SignatureCheck() );
                    }
                    else if( pgpObject is PgpSignatureList )
                    {
                        PgpSignatureList sigList = (PgpSignatureList)pgpObject;
                        result = ParseSignedDataVersion3To( sigList , pgpRoot , null , null , outputFolderLocation , new SignatureCheck() );
                    }
                    else if( pgpObject is PgpLiteralData )
                    {
                        PgpLiteralData literalData = (PgpLiteralData)pgpObject;
                        result = ParseLiteralDataTo( literalData , null , outputFolderLocation );
                    }
                    else if( pgpObject == null )
                    {
                        throw new NonPGPDataException( "The supplied data is not a valid OpenPGP message" );
                    }
                    else
                    {
                        throw new NonPGPDataException( "Unknown message format: " + pgpObject );
                    }
                }
            }
            catch( PgpException e )
            {
                Debug("PGPException " + e);
                throw BaseLib.newPGPException(e);
            }

            return result;
        }


        /// <summary>
        /// Method that will decrypt the data provided in the <see cref="encryptedPGPStream"/> stream using the password.
        /// It will work with data signed or encrypted to multiple keys.
        /// </summary>
        /// <param name="encryptedFile">The stream that contains the encrypted/signed/clear sign data that needs to be decrypted</param>
        /// <param name="decryptionPassword">The password that was provided when this data was generated</param>
        /// <param name="outputFolderLocation">Will store all the decrypted, unziped, verified files</param>
        /// <returns>An array of decrypted files (if any). The array is empty when the message is not encrypted (clear sign/ simple sign)</returns>
        public string[] DecryptFilePBEInFolder(string encryptedFile, string decryptionPassword, string outputFolderLocation)
        {
            // The encrypted file argument is validated by ReadFileOrAsciiString, which also
            // receives the parameter name for its error reporting.
            CheckEmptyParam(outputFolderLocation, "outputFolderLocation");
            Debug("Decrypting file {0}" , encryptedFile);
            Debug("Decrypting to {0}" , outputFolderLocation);

            // The stream opened here is disposed as soon as the folder decryption returns or
            // throws.
            using( Stream input = BaseLib.ReadFileOrAsciiString(encryptedFile,"encryptedFile") )
            {
                return DecryptStreamPBEInFolder(input, decryptionPassword, outputFolderLocation);
            }
        }
        /// <summary>
        /// Method that will decrypt the data provided in the <see cref="encryptedPGPStream"/> stream using the <see cref="privateKeyStream"/>.
        /// It will work with data signed or encrypted to multiple keys.
        /// </summary>
        /// <param name="encryptedFile">The stream that contains the encrypted/signed/clear sign data that needs to be decrypted</param>
        /// <param name="privateKeyStream">The stream that contains the AsciiArmored private key that will be used to decrypt the message (if it's encrypted)</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="outputFolderLocation">Will store all the decrypted, unziped, verified files</param>
        /// <returns>An array of decrypted files (if any). The array is empty when the message is not encrypted (clear sign/ simple sign)</returns>
        public string[] DecryptTo(string encryptedFile, string privateKeyFile, string privateKeyPassword, string outputFolderLocation)
        {
            // All three arguments are checked before any file is opened, so a bad argument never
            // leaves a stream open.
            CheckEmptyParam(encryptedFile, "encryptedFile");
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(outputFolderLocation, "outputFolderLocation");

            Debug("Decrypting file {0}" , encryptedFile);
            Debug("Decrypting to {0}" , outputFolderLocation);

            // Either argument may be a file path or the ASCII text itself, since both go through
            // ReadFileOrAsciiString. The key stream is opened inside the input stream's using
            // block, so both are disposed in reverse order.
            using( Stream streamIn = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile") )
            {
                using( Stream streamKey = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile") )
                {
                    return DecryptStreamInFolder(streamIn, streamKey, privateKeyPassword , outputFolderLocation);
                }
            }
        }
        /// <summary>
        /// Method that will decrypt the data provided in the <see cref="encryptedPGPStream"/> stream using the <see cref="keyStore"/>.
        /// It will work with data signed or encrypted to multiple keys.
        /// </summary>
        /// <param name="encryptedFile">The stream that contains the encrypted/signed/clear sign data that needs to be decrypted</param>
        /// <param name="keyStore">The keyStore that contains the private key that will be used to decrypt the message</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="outputFolderLocation">Will store all the decrypted, unziped, verified files</param>
        /// <returns>An array of decrypted files (if any). The array is empty when the message is not encrypted (clear sign/ simple sign)</returns>
        public string[] DecryptTo(string encryptedFile, KeyStore keyStore, string privateKeyPassword, string outputFolderLocation)
        {
            // This is the key-store variant. Only the encrypted input needs to be opened as a
            // stream.
            CheckEmptyParam(encryptedFile, "encryptedFile");
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(outputFolderLocation, "outputFolderLocation");

            Debug("Decrypting file {0}" , encryptedFile);
            Debug("Decrypting to {0}" , outputFolderLocation);
            using( Stream streamIn = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile") )
            {

                return DecryptStreamInFolder(streamIn, keyStore, privateKeyPassword, outputFolderLocation);
            }
        }
        /// <summary>
        /// Method that will decrypt the data provided in the <see cref="encryptedPGPStream"/> stream using the <see cref="privateKeyStream"/>.
        /// It will work with data signed or encrypted to multiple keys.
        /// </summary>
        /// <param name="encryptedFile">The stream that contains the encrypted/signed/clear sign data that needs to be decrypted</param>
        /// <param name="privateKeyStream">The stream that contains the AsciiArmored private key that will be used to decrypt the message (if it's encrypted)</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="outputFolderLocation">Will store all the decrypted, unziped, verified files</param>
        /// <returns>An array of decrypted files (if any). The array is empty when the message is not encrypted (clear sign/ simple sign)</returns>
        public string[] DecryptFileInFolder(string encryptedFile, string privateKeyFile, string privateKeyPassword, string outputFolderLocation)
        {
            // Same behaviour as DecryptTo with a private key file, which also forwards to
            // DecryptStreamInFolder.
            CheckEmptyParam(encryptedFile, "encryptedFile");
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(outputFolderLocation, "outputFolderLocation");
            Debug("Decrypting file {0}" , encryptedFile);
            Debug("Decrypting to {0}" , outputFolderLocation);
            using( Stream streamIn = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile") )
            {
                using( Stream streamKey = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile") )
                {
                    return DecryptStreamInFolder(streamIn, streamKey, privateKeyPassword , outputFolderLocation);
                }
            }
        }
        /// <summary>
        /// Method that will decrypt the data provided in the <see cref="encryptedPGPStream"/> stream using the <see cref="keyStore"/>.
        /// It will work with data signed or encrypted to multiple keys.
        /// </summary>
        /// <param name="encryptedFile">The stream that contains the encrypted/signed/clear sign data that needs to be decrypted</param>
        /// <param name="keyStore">The keyStore that contains the private key that will be used to decrypt the message</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="outputFolderLocation">Will store all the decrypted, unziped, verified files</param>
        /// <returns>An array of decrypted files (if any). The array is empty when the message is not encrypted (clear sign/ simple sign)</returns>
        public string[] DecryptFileInFolder(string encryptedFile, KeyStore keyStore, string privateKeyPassword, string outputFolderLocation)
        {
            // Same behaviour as DecryptTo with a key store.
            CheckEmptyParam(encryptedFile, "encryptedFile");
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(outputFolderLocation, "outputFolderLocation");
            Debug("Decrypting file {0}" , encryptedFile);
            Debug("Decrypting to {0}" , outputFolderLocation);
            using( Stream streamIn = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile") )
            {
                return DecryptStreamInFolder(streamIn, keyStore, privateKeyPassword, outputFolderLocation);
            }
        }

        /// <summary>
        /// Method that will decrypt the data provided in the <see cref="encryptedString"/> using stream. The input string can be either in base64 format, provided as a filename
        /// or possibly ascii as may happen with clearsigned text strings (like MIME emails).
        /// </summary>
        /// <param name="encryptedString">A base64 encoded string of the encrypted data, an ascii clear sign string 
        /// or a filename.</param>
        /// <param name="privateKeyAscii">A string which holds the private key's ascii text or the filename of the file
        /// in which it is stored.</param>
        /// <param name="privateKeyPassword">The password required to access the secret key.  Can be an
        /// empty string if no password is required.</param>
        /// <returns>A decrypted string</returns>
        public string DecryptString(string encryptedString, string privateKeyAscii, string privateKeyPassword)
        {
            // The key text or file is opened as a stream and disposed once the stream-based
            // overload returns.
            using( Stream reader = BaseLib.ReadFileOrAsciiString(privateKeyAscii, "privateKeyAscii") )
            {
                return DecryptString(encryptedString, reader, privateKeyPassword );
            }
        }

        /// <summary>
        /// Method that will decrypt the data provided in the <see cref="encryptedString"/> using stream. The input string can be either in base64 format, provided as a filename
        /// or possibly ascii as may happen with clearsigned text strings (like MIME emails).
        /// </summary>
        /// <param name="encryptedString">A base64 encoded string of the encrypted data, an ascii clear sign string 
        /// or a filename.</param>
        /// <param name="keyStore">The <see cref="KeyStore"/> with the private key's ascii text</param>
        /// <param name="privateKeyPassword">The password required to access the secret key.  Can be an
        /// empty string if no password is required.</param>
        /// <returns>A decrypted string</returns>
        public string DecryptString(string encryptedString, KeyStore keyStore, string privateKeyPassword)
        {
            // Both arguments must be non-empty. The encrypted string can be a file path, armored
            // text or clear-signed text.
            CheckEmptyParam(encryptedString, "encryptedString");
            CheckEmptyParam(keyStore, "keyStore");
            try
            {
                // The nested usings dispose the decoder, the source stream and the buffer in
                // reverse order, including on the early return for clear-signed text.
                using( Stream encryptedStream = BaseLib.ReadFileOrAsciiString(encryptedString, "encryptedString") )
                {
                    using( Stream inputStream = BaseLib.GetDecoderStream(encryptedStream) )
                    {
                        // The buffer starts at 1048576 bytes (1 MiB) to avoid regrowth for typical
                        // messages. A MemoryStream grows on its own when the output is larger.
                        using( MemoryStream decoded = new MemoryStream( 1048576 ) )
                        {
                            if( inputStream is ArmoredInputStream )
                            {
                                ArmoredInputStream armor = (ArmoredInputStream)inputStream;
                                if( armor.IsClearText() )
                                {
                                    ClearSignedHelper clearHelper = new ClearSignedHelper();
                                    clearHelper.simpleExtract( armor , decoded );
                                    // Clear-signed text is returned as UTF-8 straight from the
                                    // extracted bytes, without going through the object factory.
                                    return BaseLib.UTF8GetString( decoded.ToArray() );
                                }
                            }
                            PgpObjectFactory pgpRoot = new PgpObjectFactory( inputStream );
                            // Unlike the stream overloads, an IOException from this first read is
                            // not converted to NonPGPDataException.
                            object pgpObject = pgpRoot.NextPgpObject();

                            if( pgpObject is PgpMarker )
                                pgpObject = pgpRoot.NextPgpObject();
                            
                            
                            SignatureCheck signatureCheck = new SignatureCheck();
                            if( pgpObject is PgpEncryptedDataList )
                            {
                                PgpEncryptedDataList encList = (PgpEncryptedDataList)pgpObject;
                                // The return values of the parse calls are ignored. This method
                                // returns only the decrypted text.
                                ParseEncryptedData( encList , false , signatureCheck , keyStore , null , privateKeyPassword , null , decoded );
                            }
                            else if( pgpObject is PgpCompressedData )
                            {
                                PgpCompressedData compressedData = (PgpCompressedData)pgpObject;
                                // The key store is passed on, so an encrypted packet inside the
                                // compressed data can still be decrypted.
                                ParseCompressedData( compressedData , false , signatureCheck , keyStore, null , decoded );
                            }
                            else if( pgpObject is PgpOnePassSignatureList )
                            {
                                PgpOnePassSignatureList opsList = (PgpOnePassSignatureList)pgpObject;
                                ParseSignedData( opsList , pgpRoot , null , null , decoded , signatureCheck );
                            }
                            else if( pgpObject is PgpSignatureList )
                            {
                                PgpSignatureList sigList = (PgpSignatureList)pgpObject;
                                ParseSignedDataVersion3( sigList , pgpRoot, null , null , decoded , signatureCheck );
                            }
                            else if( pgpObject is PgpLiteralData )
                            {
                                PgpLiteralData literalData = (PgpLiteralData)pgpObject;
                                ParseLiteralData( literalData , decoded );
                            }
                            else if( pgpObject == null )
                            {
                                throw new NonPGPDataException( "The supplied data is not a valid OpenPGP message" );
                            }
                            else
                            {
                                throw new NonPGPDataException( "Unknown message format: " + pgpObject );
                            }
                            // The decrypted bytes are interpreted as UTF-8. Binary content would
                            // not round-trip through this string.
                            return BaseLib.UTF8GetString(decoded.ToArray());
                        }
                    }
                }
            }
            catch( PgpException e )
            {
                throw BaseLib.newPGPException(e);
            }
        }

        /// <summary>
        /// Method that will decrypt the data provided in the <see cref="encryptedString"/> using stream. The input string can be in any format
        /// provided as a filename.
        /// </summary>
        /// <param name="encryptedString">a filename.</param>
        /// <param name="password">The password required to access the secret key.  Can be an
        /// empty string if no password is required.</param>
        /// <returns>A decrypted string</returns>
        public string DecryptStringPBE(string encryptedString, string password)
        {
            // The encrypted input may be a file path or the armored text itself. Argument checks
            // happen inside DecryptStreamPBE, including the check that the password is not empty.
            using( Stream reader = BaseLib.ReadFileOrAsciiString(encryptedString, "encryptedString") )
            {
                // The buffer starts at 1 MiB and grows as needed.
                using( MemoryStream ms = new MemoryStream(1048576) )
                {
                    // Any signature result string from DecryptStreamPBE is discarded. Only the
                    // decrypted text is returned.
                    DecryptStreamPBE(reader, password, ms);
                    // The whole buffer is decoded as UTF-8 after decryption finishes. The stream
                    // is disposed only after this line has run.
                    return BaseLib.UTF8GetString(ms);
                }
            }
        }

    }

}
