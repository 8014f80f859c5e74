using System;
using System.IO;

using CalvoRia.BC;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg;
using String = System.String;
using BaseLib = CalvoRia.BC.BaseLib;
using Org.BouncyCastle.Utilities;

namespace CalvoRia.Pgp
{
    public partial class PGPLib
    {
      #region decrypt to Stream
      /// <summary>
      /// Decrypts a given PGP stream, with a given private key to a stream with a specified password, verifying any signatures found inside. 
      /// Clear text signed input is extracted as it is.
		  /// </summary>
      /// <param name="encryptedStream">the encrypted PGP stream</param>
      /// <param name="privateKeyFile">the private PGP key file</param>
      /// <param name="privateKeyPassword">the password for the private key</param>
      /// <param name="outputStream">the stream to store the decrypted content</param>
      /// <returns>the signer's key ID if the steam was signed, otherwise empty string</returns>
      public String DecryptStream(Stream encryptedStream, String privateKeyFile, String privateKeyPassword,
                                  Stream outputStream)
      {
          // The argument may be a file path or the key text itself. The helper decides which, and
          // the parameter name is passed only for error messages.
          Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile");
          // The key stream is opened here, so it is disposed here. It is disposed after the nested
          // call has fully consumed it, whether that call returns or throws.
          using (privateKeyStream)
          {
              return DecryptStream(encryptedStream, privateKeyStream, privateKeyPassword, outputStream);
          }
      }

      /// <summary>
      /// Decrypts a given PGP stream, with a given private key to a stream with a specified password, verifying any signatures found inside. 
      /// Clear text signed input is extracted as it is.
		  /// </summary>
      /// <param name="encryptedStream">the encrypted PGP stream</param>
      /// <param name="privateKeyStream">the private PGP key stream</param>
      /// <param name="privateKeyPassword">the password for the private key</param>
      /// <param name="outputStream">the stream to store the decrypted content</param>
      /// <returns>the signer's key ID if the steam was signed, otherwise empty string</returns>
      public String DecryptStream(Stream encryptedStream, Stream privateKeyStream, String privateKeyPassword,
                                  Stream outputStream)
      {
          CheckEmptyParam(encryptedStream, "encryptedStream");
          CheckEmptyParam(privateKeyStream, "privateKeyStream");
          String signatureKeyIDStr = String.Empty;
          try
          {
              // The decoder stream is disposed when decryption finishes. The caller's encrypted
              // stream may be closed along with it.
              using (Stream armorinput = BaseLib.GetDecoderStream(encryptedStream))
              {
                  // The clear-signed check must run before a PgpObjectFactory is built. A
                  // clear-signed message begins with readable text, not packets, so the factory
                  // would fail on it or read it as garbage. Only an armored input can be
                  // clear-signed, which is why binary input skips this block.
                  if (armorinput is ArmoredInputStream)
                  {
                      ArmoredInputStream aIn = (ArmoredInputStream) armorinput;
                      // Clear-signed input is copied out as text and its signature is not checked.
                      // The method returns an empty key ID even though the message carries a
                      // signature.
                      if (aIn.IsClearText())
                      {
                          Debug("Clear text signed data found");
                          ClearSignedHelper helper = new ClearSignedHelper();
                          // hack solution
                          helper.simpleExtract(aIn, outputStream);
                          return String.Empty;
                      }
                  }

                  PgpObjectFactory pgpF = new PgpObjectFactory(armorinput);

                  PgpObject o = null;
                  // An IOException from the first read means the bytes are not packets at all. It
                  // is reported as non-PGP data rather than as a raw I/O error. Later reads are
                  // not wrapped this way, so errors deeper in the message surface unchanged.
                  try
                  {
                      o = pgpF.NextPgpObject();
                  }
                  catch (IOException e)
                  {
                      throw new Exceptions.NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
                  }

                  //
                  // the first object might be a PGP marker packet.
                  //
                  if (o is PgpMarker)
                  {
                      o = pgpF.NextPgpObject();
                      Debug("Skipping marker packet.");
                  }

                  SignatureCheck signatureCheck = new SignatureCheck();

                  // The branch order follows the outermost packet type the message can start with.
                  // Encrypted messages go through key lookup. Compressed, signed and literal
                  // messages need no private key at all, so the key stream and password go unused
                  // for them.
                  if (o is PgpEncryptedDataList)
                  {
                      PgpEncryptedDataList enc = (PgpEncryptedDataList) o;

                      // With a single key stream, the key store argument is null. The parser gets
                      // its private key from the stream only.
                      signatureKeyIDStr = ParseEncryptedData(enc, false, signatureCheck, null, privateKeyStream, privateKeyPassword,
                                             null, outputStream);
                  }
                  else if (o is PgpCompressedData)
                  {
                      PgpCompressedData cData = (PgpCompressedData) o;

                      signatureKeyIDStr = ParseCompressedData(cData, false, signatureCheck, null, null, outputStream);
                  }
                  else if (o is PgpOnePassSignatureList)
                  {
                      PgpOnePassSignatureList p1 = (PgpOnePassSignatureList) o;

                      // The factory is passed along because a one-pass signature list is followed
                      // by the literal data and then the signatures. The parser must keep reading
                      // from the same position to reach them.
                      signatureKeyIDStr = ParseSignedData(p1, pgpF, null, null, outputStream, signatureCheck);
                  }
                  else if (o is PgpSignatureList)
                      //PGP 2.6.x?
                  {
                      // Version 3 style messages put the signature list before the data rather
                      // than a one-pass header. They need a separate parser that reads the content
                      // after the signatures.
                      PgpSignatureList p3 = (PgpSignatureList) o;

                      signatureKeyIDStr = ParseSignedDataVersion3(p3, pgpF, null, null, outputStream, signatureCheck);
                  }
                  else if (o is PgpLiteralData)
                  {
                      PgpLiteralData ld = (PgpLiteralData) o;

                      // Literal data that is neither signed nor encrypted carries no signer. The
                      // parser's result is returned as is.
                      signatureKeyIDStr = ParseLiteralData(ld, outputStream);
                  }
                  else if (o == null)
                  {
                      throw new Exceptions.NonPGPDataException("The supplied data is not a valid OpenPGP message");
                  }
                  else
                  {
                      // The packet object's ToString text goes into the message so the unexpected
                      // packet type can be identified.
                      throw new Exceptions.NonPGPDataException("Unknown message format: " + o);
                  }
              }
          }
          catch (PgpException e)
          {
              Debug("PGPException " + e.ToString());
              throw BaseLib.newPGPException(e);
          }

          // This stays empty unless a parser found a signer, for example for plain literal data.
          return signatureKeyIDStr;
      }

      /// <summary>
      /// Decrypts a given PGP stream, with a given KeyStore to a stream with a specified password, verifying any signatures found inside. 
      /// Clear text signed input is extracted as it is.
		  /// </summary>
      /// <param name="encryptedStream">the encrypted PGP stream</param>
      /// <param name="keyStore">the PGP KeyStore</param>
      /// <param name="privateKeyPassword">the password for the private key</param>
      /// <param name="outputStream">the stream to store the decrypted content</param>
      /// <returns>the signer's key ID if the steam was signed, otherwise empty string</returns>
      public String DecryptStream(Stream encryptedStream, KeyStore keyStore, String privateKeyPassword,
                                  Stream outputStream)
      {
          CheckEmptyParam(encryptedStream, "encryptedStream");
          CheckEmptyParam(keyStore, "keyStore");
          CheckEmptyParam(outputStream, "outputStream");

          String signatureKeyIDStr = String.Empty;
          try
          {
              using (Stream armorinput = BaseLib.GetDecoderStream(encryptedStream))
              {
                  if (armorinput is ArmoredInputStream)
                  {
                      ArmoredInputStream aIn = (ArmoredInputStream) armorinput;
                      if (aIn.IsClearText())
                      {
                          Debug("Clear text signed data found");
                          ClearSignedHelper helper = new ClearSignedHelper();
                          // hack solution
                          helper.simpleExtract(aIn, outputStream);
                          return String.Empty;
                      }
                  }

                  PgpObjectFactory pgpF = new PgpObjectFactory(armorinput);
                  PgpObject o = null;

                  try
                  {
                      o = pgpF.NextPgpObject();
                  }
                  catch (IOException e)
                  {
                      throw new Exceptions.NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
                  }
                  //
                  // the first object might be a PGP marker packet.
                  //
                  if (o is PgpMarker)
                  {
                      Debug("Skipping marker packet.");
                      o = pgpF.NextPgpObject();
                  }

                  SignatureCheck signatureCheck = new SignatureCheck();

                  if (o is PgpEncryptedDataList)
                  {
                      PgpEncryptedDataList enc = (PgpEncryptedDataList) o;

                      // With a key store, the key stream argument is null. The parser must find
                      // the decryption key among the store's secret keys by the key IDs in the
                      // encrypted data list.
                      signatureKeyIDStr = ParseEncryptedData(enc, false, signatureCheck, keyStore, null, privateKeyPassword,
                                             null, outputStream);
                  }
                  else if (o is PgpCompressedData)
                  {
                      PgpCompressedData cData = (PgpCompressedData) o;

                      // For compressed data at the top level, this overload passes no key store.
                      // Any signature inside is handled without the store's public keys.
                      signatureKeyIDStr = ParseCompressedData(cData, false, signatureCheck, null, null, outputStream);
                  }
                  else if (o is PgpOnePassSignatureList)
                  {
                      PgpOnePassSignatureList p1 = (PgpOnePassSignatureList) o;

                      signatureKeyIDStr = ParseSignedData(p1, pgpF, null, null, outputStream, signatureCheck);
                  }
                  else if (o is PgpSignatureList)
                  {
                      PgpSignatureList p3 = (PgpSignatureList) o;

                      signatureKeyIDStr = ParseSignedDataVersion3(p3, pgpF, null, null, outputStream, signatureCheck);
                  }
                  else if (o is PgpLiteralData)
                  {
                      PgpLiteralData ld = (PgpLiteralData) o;

                      signatureKeyIDStr = ParseLiteralData(ld, outputStream);
                  }
                  else if (o == null)
                      throw new Exceptions.NonPGPDataException("The supplied data is not a valid OpenPGP message");
                  else
                  {
                      throw new Exceptions.NonPGPDataException("Unknown message format: " + o);
                  }
              }
          }
          catch (PgpException e)
          {
              Debug("PGPException " + e.ToString());
              throw BaseLib.newPGPException(e);
          }

          return signatureKeyIDStr;
      }
      #endregion

      #region decrypt to folder
      /// <summary>
      /// Decrypts a given PGP stream, with a given KeyStore and a password,
      /// to a file on a specified location on the disk.
      /// </summary>
      /// <param name="encryptedPGPStream">the stream containing encrypted PGP data</param>
      /// <param name="keyStore">the PGP KeyStore</param>
      /// <param name="privateKeyPassword">the password for the private key</param>
      /// <param name="outputFolderLocation">the location of the file that will be created as a result of the decryption</param>
      /// <returns>the names of all extracted files</returns>
      public String[] DecryptTo(Stream encryptedPGPStream,
                                KeyStore keyStore,
                                String privateKeyPassword,
                                String outputFolderLocation)
      {
          // This is a thin alias with the same behaviour and exceptions as DecryptStreamInFolder.
          return DecryptStreamInFolder(encryptedPGPStream, keyStore, privateKeyPassword, outputFolderLocation);
      }

      /// <summary>
      /// Decrypts a compressed file containing encrypted signed or signed packages
		  /// and extracts all encrypted and signed packages to a specified folder.
      /// </summary>
      /// <param name="encryptedStream">an encrypted package with packed signed and encrypted files</param>
      /// <param name="keyStore">a keyring with decryption and signature public keys</param>
      /// <param name="privateKeyPassword">the password for the private key</param>
      /// <param name="outputFolderLocation">the output folder to store the uncompressed files</param>
      /// <returns>the names of all extracted files</returns>
      public String[] DecryptStreamInFolder(Stream encryptedStream, KeyStore keyStore, String privateKeyPassword,
                                            String outputFolderLocation)
      {
          CheckEmptyParam(encryptedStream, "encryptedStream");
          CheckEmptyParam(keyStore, "keyStore");
          CheckEmptyParam(outputFolderLocation, "outputFolderLocation");
          
          String[] outputFilenames = new String[0];
          try
          {
              // The folder variants never test for clear-signed text. A clear-signed input reaches
              // the packet factory and is rejected or misread there.
              using (Stream armorinput = BaseLib.GetDecoderStream(encryptedStream))
              {
                  PgpObjectFactory pgpF = new PgpObjectFactory(armorinput);
                  PgpObject o = null;
                  try
                  {
                      o = pgpF.NextPgpObject();
                  }
                  catch (IOException e)
                  {
                      throw new Exceptions.NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
                  }
                  //
                  // the first object might be a PGP marker packet.
                  //
                  if (o is PgpMarker)
                  {
                      Debug("Skipping marker packet.");
                      o = pgpF.NextPgpObject();
                  }

                  if (o is PgpEncryptedDataList)
                  {
                      PgpEncryptedDataList enc = (PgpEncryptedDataList) o;

                      // Each extracted literal packet becomes a file in the output folder. The
                      // returned array holds their names and stays empty if nothing was written.
                      outputFilenames = ParseEncryptedDataTo(enc, false, keyStore, null, privateKeyPassword, null,
                                                             outputFolderLocation);
                  }
                  else if (o is PgpCompressedData)
                  {
                      PgpCompressedData cData = (PgpCompressedData) o;

                      outputFilenames = ParseCompressedDataTo(cData, false, keyStore, null, outputFolderLocation);
                  }
                  else if (o is PgpOnePassSignatureList)
                  {
                      PgpOnePassSignatureList p1 = (PgpOnePassSignatureList) o;

                      // A fresh SignatureCheck is made per call because the folder variants do not
                      // return a signer ID and keep no check state afterwards.
                      outputFilenames = ParseSignedDataTo(p1, pgpF, null, null,
                                                          outputFolderLocation, new SignatureCheck());
                  }
                  else if (o is PgpSignatureList)
                  {
                      PgpSignatureList p3 = (PgpSignatureList) o;

                      outputFilenames = ParseSignedDataVersion3To(p3, pgpF.NextPgpObject(), null, null,
                                                                  outputFolderLocation, new SignatureCheck());
                  }
                  else if (o is PgpLiteralData)
                  {
                      PgpLiteralData ld = (PgpLiteralData) o;

                      // The null argument means no file name is forced, so the name stored in the
                      // literal packet is used.
                      outputFilenames = ParseLiteralDataTo(ld, null, outputFolderLocation);
                  }
                  else if (o == null)
                      throw new Exceptions.NonPGPDataException("The supplied data is not a valid OpenPGP message");
                  else
                      throw new Exceptions.NonPGPDataException("Unknown message format: " + o);
              }
          }
          catch (PgpException e)
          {
              throw BaseLib.newPGPException(e);
          }
          return outputFilenames;
      }


      /// <summary>
      /// Decrypts a given PGP stream, with a given private key and a password,
      /// to a file on a specified location on the disk.
      /// </summary>
      /// <param name="encryptedPGPStream">the stream containing encrypted PGP data</param>
      /// <param name="privateKeyStream">the private PGP key stream</param>
      /// <param name="privateKeyPassword">the password for the private key</param>
      /// <param name="outputFolderLocation">the location of the file that will be created as a result of the decryption</param>
      /// <returns>the names of all extracted files</returns>
      public String[] DecryptTo(Stream encryptedPGPStream,
                                Stream privateKeyStream,
                                String privateKeyPassword,
                                String outputFolderLocation)
      {
          return
              DecryptStreamInFolder(encryptedPGPStream, privateKeyStream, privateKeyPassword, outputFolderLocation);
      }

      /// <summary>
      /// Decrypts a compressed file containing encrypted signed or signed packages
      /// and extracts all encrypted and signed packages to a specified folder.
      /// </summary>
      /// <param name="encryptedStream">an encrypted package with packed signed and encrypted files</param>
      /// <param name="privateKeyStream">the private PGP key stream</param>
      /// <param name="privateKeyPassword">the password for the private key</param>
      /// <param name="outputFolderLocation">the output folder to store the uncompressed files</param>
      /// <returns>the names of all extracted files</returns>
      public String[] DecryptStreamInFolder(Stream encryptedStream, Stream privateKeyStream, String privateKeyPassword,
                                            String outputFolderLocation)
      {
          CheckEmptyParam(encryptedStream, "encryptedStream");
          CheckEmptyParam(privateKeyStream, "privateKeyStream");
          CheckEmptyParam(outputFolderLocation, "outputFolderLocation");

          // An empty array, not null, is the result when no branch assigns a value.
          String[] outputFilenames = new String[0];
          try
          {
              using (Stream armorinput = BaseLib.GetDecoderStream(encryptedStream))
              {
                  PgpObjectFactory pgpF = new PgpObjectFactory(armorinput);
                  PgpObject o = null;
                  try
                  {
                      o = pgpF.NextPgpObject();
                  }
                  catch (IOException e)
                  {
                      throw new Exceptions.NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
                  }
                  //
                  // the first object might be a PGP marker packet.
                  //
                  if (o is PgpMarker)
                  {   
                      Debug("Skipping PGP marker.");
                      o = pgpF.NextPgpObject();
                  }

                  if (o is PgpEncryptedDataList)
                  {
                      PgpEncryptedDataList enc = (PgpEncryptedDataList) o;

                      outputFilenames = ParseEncryptedDataTo(enc, false, null, privateKeyStream, privateKeyPassword, null,
                                                             outputFolderLocation);
                  }
                  else if (o is PgpCompressedData)
                  {
                      PgpCompressedData cData = (PgpCompressedData) o;

                      outputFilenames = ParseCompressedDataTo(cData, false, null, null, outputFolderLocation);
                  }
                  else if (o is PgpOnePassSignatureList)
                  {
                      PgpOnePassSignatureList p1 = (PgpOnePassSignatureList) o;

                      outputFilenames = ParseSignedDataTo(p1, pgpF, null, null, outputFolderLocation,
                                                          new SignatureCheck());
                  }
                  else if (o is PgpSignatureList)
                  {
                      PgpSignatureList p3 = (PgpSignatureList) o;

                      outputFilenames = ParseSignedDataVersion3To(p3, pgpF.NextPgpObject(), null, null, outputFolderLocation,
                                                                  new SignatureCheck());
                  }
                  else if (o is PgpLiteralData)
                  {
                      PgpLiteralData ld = (PgpLiteralData) o;

                      outputFilenames = ParseLiteralDataTo(ld, null, outputFolderLocation);
                  }
                  else if (o == null)
                      throw new Exceptions.NonPGPDataException("The supplied data is not a valid OpenPGP message");
                  else
                      throw new Exceptions.NonPGPDataException("Unknown message format: " + o);
              }
          }
          catch (PgpException e)
          {
              Debug("PGPException " + e.ToString());
              throw BaseLib.newPGPException(e);
          }

          return outputFilenames;
      }
      #endregion

      #region decrypt with PBE Methods
      
      /// <summary>
      /// Decrypts a given PGP stream encrypted with PBE
      /// to the specified output stream.
      /// </summary>
      /// <param name="encryptedStream">the input stream</param>
      /// <param name="password">the decryption password</param>
      /// <param name="outputStream">the output stream</param>
      /// <returns>the signer's key ID if the stream was signed, otherwise empty string</returns>
      public String DecryptStreamPBE(Stream encryptedStream, String password, Stream outputStream)
      {
          CheckEmptyParam(encryptedStream, "encryptedStream");
          CheckEmptyParam(password, "password");
          CheckEmptyParam(outputStream, "outputStream");

          String signatureKeyIDStr = String.Empty;
          try
          {
              using (Stream armorinput = BaseLib.GetDecoderStream(encryptedStream))
              {
                  // The password variants use PgpObjectFactory2 rather than PgpObjectFactory.
                  // Their parsing path differs from the key-based methods from here on.
                  PgpObjectFactory2 pgpF = new PgpObjectFactory2(armorinput);
                  PgpObject o = null;

                  try
                  {
                      o = pgpF.NextPgpObject();
                  }
                  catch (IOException e)
                  {
                      throw new Exceptions.NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
                  }

                  //
                  // the first object might be a PGP marker packet.
                  //
                  if (o is PgpMarker)
                  {
                      o = pgpF.NextPgpObject();
                  }

                  SignatureCheck signatureCheck = new SignatureCheck();

                  if (o is PgpEncryptedDataList)
                  {
                      PgpEncryptedDataList enc = (PgpEncryptedDataList) o;
                      // The password both derives the session key and, when wrong, produces the
                      // failure that is mapped to WrongPasswordException below.
                      signatureKeyIDStr = ParsePBEEncryptedData(enc, false, signatureCheck, password, null, null,
                                                                outputStream);
                  }
                  else if (o is PgpCompressedData)
                  {
                      PgpCompressedData cData = (PgpCompressedData) o;

                      // Data that is only compressed or signed needs no password, so a wrong
                      // password goes unnoticed for such input.
                      signatureKeyIDStr = ParseCompressedData(cData, false, signatureCheck, null, null, outputStream);
                  }
                  else if (o is PgpOnePassSignatureList)
                  {
                      PgpOnePassSignatureList p1 = (PgpOnePassSignatureList) o;

                      signatureKeyIDStr = ParseSignedData(p1, pgpF, null, null, outputStream, signatureCheck);
                  }
                  else if (o is PgpSignatureList)
                  {
                      PgpSignatureList p3 = (PgpSignatureList) o;

                      signatureKeyIDStr = ParseSignedDataVersion3(p3, pgpF, null, null, outputStream, signatureCheck);
                  }
                  else if (o is PgpLiteralData)
                  {
                      PgpLiteralData ld = (PgpLiteralData) o;

                      signatureKeyIDStr = ParseLiteralData(ld, outputStream);
                  }
                  else if (o == null)
                  {
                      throw new Exceptions.NonPGPDataException("The supplied data is not a valid OpenPGP message");
                  }
                  else
                  {
                      throw new Exceptions.NonPGPDataException("Unknown message format: " + o);
                  }
              }
          }
          catch (PgpException e)
          {
              // A wrong passphrase on a password-encrypted packet yields a garbage session key
              // whose algorithm byte is not recognised, so this specific library message is
              // reported as a wrong password. Any other PGP failure, including another wording of
              // the same problem, falls through to the general wrapper below.
              if (e.Message.ToLower().IndexOf("unknown symmetric algorithm") != -1)
                  throw new Exceptions.WrongPasswordException("The provided password is incorrect.", e);
              else
                  throw BaseLib.newPGPException(e);
          }

          return signatureKeyIDStr;
      }

      /// <summary>
      /// Decrypts a compressed file containing encrypted (with PBE) signed or signed packages
      /// and extracts all encrypted and signed packages to a specified folder.
      /// </summary>
      /// <param name="encryptedPGPStream">an encrypted package with packed signed and encrypted files</param>
      /// <param name="decryptionPassword">the password to use to decrypt PBE encrypted packages</param>
      /// <param name="outputFolderLocation">the output folder to store the uncompressed files</param>
      /// <returns>the names of all extracted files</returns>
      public String[] DecryptPBETo(Stream encryptedPGPStream,
                                   String decryptionPassword,
                                   String outputFolderLocation)
      {
          // This is a thin alias for DecryptStreamPBEInFolder.
          return
              DecryptStreamPBEInFolder(encryptedPGPStream, decryptionPassword, outputFolderLocation);
      }

      /// <summary>
      /// Decrypts a compressed file containing encrypted (with PBE) signed or signed packages
      /// and extracts all encrypted and signed packages to a specified folder.
      /// </summary>
      /// <param name="encryptedStream">an encrypted package with packed signed and encrypted files</param>
      /// <param name="decryptionPassword">the password to use to decrypt PBE encrypted packages</param>
      /// <param name="outputFolderLocation">the output folder to store the uncompressed files</param>
      /// <returns>the names of all extracted files</returns>
      public String[] DecryptStreamPBEInFolder(Stream encryptedStream, String decryptionPassword,
                                               String outputFolderLocation)
      {
          // The password is not checked here, unlike in DecryptStreamPBE. A null or empty value
          // reaches the PBE parser as is.
          CheckEmptyParam(encryptedStream, "encryptedStream");
          CheckEmptyParam(outputFolderLocation, "outputFolderLocation");

          String[] outputFilenames = new String[0];
          try
          {
              using (Stream armorinput = BaseLib.GetDecoderStream(encryptedStream))
              {
                  PgpObjectFactory2 pgpF = new PgpObjectFactory2(armorinput);
                  PgpObject o = null;
                  try
                  {
                      o = pgpF.NextPgpObject();
                  }
                  catch (IOException e)
                  {
                      throw new Exceptions.NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
                  }
                  //
                  // the first object might be a PGP marker packet.
                  //
                  if (o is PgpMarker)
                  {
                      Debug("Skipping PGP marker.");
                      o = pgpF.NextPgpObject();
                  }

                  if (o is PgpEncryptedDataList)
                  {
                      PgpEncryptedDataList enc = (PgpEncryptedDataList) o;

                      // Both key arguments are null because password decryption needs neither a
                      // key stream nor a key store.
                      outputFilenames = ParsePBEEncryptedDataTo(enc, false, decryptionPassword, null, null,
                                                                outputFolderLocation);
                  }
                  else if (o is PgpCompressedData)
                  {
                      PgpCompressedData cData = (PgpCompressedData) o;

                      outputFilenames = ParseCompressedDataTo(cData, false, null, null, outputFolderLocation);
                  }
                  else if (o is PgpOnePassSignatureList)
                  {
                      PgpOnePassSignatureList p1 = (PgpOnePassSignatureList) o;
                      outputFilenames = ParseSignedDataTo(p1, pgpF, null, null, outputFolderLocation,
                                                          new SignatureCheck());
                  }
                  else if (o is PgpSignatureList)
                  {
                      PgpSignatureList p3 = (PgpSignatureList) o;
                      outputFilenames = ParseSignedDataVersion3To(p3, pgpF.NextPgpObject(), null, null, outputFolderLocation,
                                                                  new SignatureCheck());
                  }
                  else if (o is PgpLiteralData)
                  {
                      PgpLiteralData ld = (PgpLiteralData) o;
                      outputFilenames = ParseLiteralDataTo(ld, null, outputFolderLocation);
                  }
                  else if (o == null)
                  {
                      throw new Exceptions.NonPGPDataException("The supplied data is not a valid OpenPGP message");
                  }
                  else
                  {
                      throw new Exceptions.NonPGPDataException("Unknown message format: " + o);
                  }
              }
          }
          catch (PgpException e)
          {
              // Unlike DecryptStreamPBE, this variant does not map the unknown-algorithm message
              // to a wrong-password exception. Callers see the general PGP exception instead.
              Debug("PGPException " + e.ToString());
              throw BaseLib.newPGPException(e);
          }
          return outputFilenames;
      }

      /// <summary>
      /// Decrypts a given PGP file encrypted with PBE,
      /// to a specified location on the disk.
      /// </summary>
      /// <param name="encryptedFile">a file encrypted with PBE</param>
      /// <param name="decryptionPassword">the password to use for file decryption</param>
      /// <param name="outputFolderLocation">the output folder to store the uncompressed files</param>
      /// <returns>the names of all extracted files</returns>
      public String[] DecryptFilePBEInFolder(String encryptedFile,
                                        String decryptionPassword,
                                        String outputFolderLocation)
      {
          // Only the folder is checked here. The file argument is checked by the helper that opens
          // it, and the password is not checked at all.
          CheckEmptyParam(outputFolderLocation, "outputFolderLocation");

          Debug("Decrypting file {0}", encryptedFile);
          Debug("Decrypting to {0}", outputFolderLocation);
          // The path or text is opened here and disposed after the folder decryption returns,
          // including when it throws.
          using (Stream encryptedStream = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile"))
          {
              return DecryptStreamPBEInFolder(encryptedStream, decryptionPassword, outputFolderLocation);
          }
      }

      #endregion

      #region decrypt to file

      /// <summary>
      /// Decrypts a given PGP file, with a given private key and a password,
      /// to a file on a specified location on the disk.
      /// </summary>
      /// <param name="encryptedFile">the file containing encrypted PGP data</param>
      /// <param name="privateKeyFile">the private PGP key file</param>
      /// <param name="privateKeyPassword">the password for the private key</param>
      /// <param name="outputFolderLocation">the location of the file that will be created as a result of the decryption</param>
      /// <returns>the names of all extracted files</returns>
      public String[] DecryptTo(String encryptedFile,
                                String privateKeyFile,
                                String privateKeyPassword,
                                String outputFolderLocation)
      {
          CheckEmptyParam(encryptedFile, "encryptedFile");
          CheckEmptyParam(privateKeyFile, "privateKeyFile");
          CheckEmptyParam(outputFolderLocation, "outputFolderLocation");
          
          Debug("Decrypting file {0}", encryptedFile);
          Debug("Decrypting to {0}", outputFolderLocation);

          // The encrypted stream is opened before the key stream and disposed after it. Both stay
          // open for the whole decryption, because the key is read only when an encrypted packet
          // is met.
          using (Stream encryptedStream = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile"))
          {
              using (Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
              {
                  return DecryptStreamInFolder(encryptedStream, privateKeyStream, privateKeyPassword, outputFolderLocation);
              }
          }
      }

      /// <summary>
      /// Decrypts a given PGP file, with a given KeyStore and a password,
      /// to a file on a specified location on the disk.
      /// </summary>
      /// <param name="encryptedFile">the file containing encrypted PGP data</param>
      /// <param name="keyStore">the PGP KeyStore</param>
      /// <param name="privateKeyPassword">the password for the private key</param>
      /// <param name="outputFolderLocation">the location of the file that will be created as a result of the decryption</param>
      /// <returns>the names of all extracted files</returns>
      public String[] DecryptTo(String encryptedFile,
                                KeyStore keyStore,
                                String privateKeyPassword,
                                String outputFolderLocation)
      {
          CheckEmptyParam(encryptedFile, "encryptedFile");
          CheckEmptyParam(keyStore, "keyStore");
          CheckEmptyParam(outputFolderLocation, "outputFolderLocation");

          Debug("Decrypting file {0}", encryptedFile);
          Debug("Decrypting to {0}", outputFolderLocation);

          using (Stream encryptedStream = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile"))
          {
              return DecryptStreamInFolder(encryptedStream, keyStore, privateKeyPassword, outputFolderLocation);
          }
      }

      /// <summary>
      /// Decrypts a compressed file containing encrypted signed or signed packages
      /// and extracts all encrypted and signed packages to a specified folder.
      /// </summary>
      /// <param name="encryptedFile">an encrypted file with packed signed and encrypted files</param>
      /// <param name="privateKeyFile">the private key file</param>
      /// <param name="privateKeyPassword">the password for the private key</param>
      /// <param name="outputFolderLocation">the output folder to store the uncompressed files</param>
      /// <returns>the names of all extracted files</returns>
      public String[] DecryptFileInFolder(String encryptedFile,
                                          String privateKeyFile,
                                          String privateKeyPassword,
                                          String outputFolderLocation)
      {
          CheckEmptyParam(encryptedFile, "encryptedFile");
          CheckEmptyParam(privateKeyFile, "privateKeyFile");
          CheckEmptyParam(outputFolderLocation, "outputFolderLocation");
          
          Debug("Decrypting file {0}", encryptedFile);
          Debug("Decrypting to {0}", outputFolderLocation);

          using (Stream encryptedStream = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile"))
          {
              using (Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
              {
                  return DecryptStreamInFolder(encryptedStream, privateKeyStream, privateKeyPassword, outputFolderLocation);
              }
          }
      }

      /// <summary>
      /// Decrypts a compressed file containing encrypted signed or signed packages
      /// and extracts all encrypted and signed packages to a specified folder.
      /// </summary>
      /// <param name="encryptedFile">an encrypted file with packed signed and encrypted files</param>
      /// <param name="keyStore">a keyring with decryption and signature public keys</param>
      /// <param name="privateKeyPassword">the password for the private key</param>
      /// <param name="outputFolderLocation">the output folder to store the uncompressed files</param>
      /// <returns>the names of all extracted files</returns>
      public String[] DecryptFileInFolder(String encryptedFile,
                                          KeyStore keyStore,
                                          String privateKeyPassword,
                                          String outputFolderLocation)
      {
          CheckEmptyParam(encryptedFile, "encryptedFile");
          CheckEmptyParam(keyStore, "keyStore");
          CheckEmptyParam(outputFolderLocation, "outputFolderLocation");
          
          Debug("Decrypting file {0}", encryptedFile);
          Debug("Decrypting to {0}", outputFolderLocation);

          using (Stream encryptedStream = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile"))
          {
              return DecryptStreamInFolder(encryptedStream, keyStore, privateKeyPassword, outputFolderLocation);
          }
      }

      #endregion

      #region decrypt to text

      /// <summary>
      /// Decrypts a given ASCII-armored PGP string, with a given private key and a password
      /// and returns the result as an ASCII string
      /// </summary>
      /// <param name="encryptedString">a string containing the ASCII armored encrypted PGP message</param>
      /// <param name="privateKeyAscii">the private PGP key</param>
      /// <param name="privateKeyPassword">the password for the private key</param>
      /// <returns>decrypted message</returns>
      public String DecryptString(String encryptedString, String privateKeyAscii, String privateKeyPassword)
      {
          // The key argument may be a file path or the armored key text. The stream is disposed
          // after the nested call returns.
          using (Stream privateKey = BaseLib.ReadFileOrAsciiString(privateKeyAscii, "privateKeyAscii"))
          {
              return DecryptString(encryptedString, privateKey, privateKeyPassword);
          }
      }

      /// <summary>
      /// Decrypts a given ASCII-armored PGP string, with a given KeyStore and a password
      /// and returns the result as an ASCII string
      /// </summary>
      /// <param name="encryptedString">a string containing the ASCII armored encrypted PGP message</param>
      /// <param name="keyStore">the PGP KeyStore</param>
      /// <param name="privateKeyPassword">the password for the private key</param>
      /// <returns>decrypted message</returns>
      public String DecryptString(String encryptedString, KeyStore keyStore, String privateKeyPassword)
      {
          CheckEmptyParam(encryptedString, "encryptedString");
          CheckEmptyParam(keyStore, "keyStore");

          try
          {
              using (Stream encryptedStream = BaseLib.ReadFileOrAsciiString(encryptedString, "encryptedString"))
              {
                  using (Stream armorinput = BaseLib.GetDecoderStream(encryptedStream))
                  {
                      // 1048576 bytes is 1 MiB of initial capacity. The memory stream still grows
                      // past it for larger output, so it sets no size limit.
                      using (MemoryStream outStream = new MemoryStream(BaseLib.DEFAULT_BUFFER_SIZE))
                      {
                          if (armorinput is ArmoredInputStream)
                          {
                              ArmoredInputStream aIn = (ArmoredInputStream) armorinput;
                              if (aIn.IsClearText())
                              {
                                  ClearSignedHelper helper = new ClearSignedHelper();
                                  // hack solution
                                  helper.simpleExtract(aIn, outStream);
                                  // Extracted clear-signed text is decoded as UTF-8. Text in
                                  // another encoding may come back altered.
                                  return BaseLib.UTF8GetString(outStream.ToArray());
                              }
                          }

                          PgpObjectFactory pgpF = new PgpObjectFactory(armorinput);

                          // Unlike the stream variants, this call is not guarded. An I/O failure
                          // on non-PGP input escapes as a raw IOException instead of
                          // NonPGPDataException.
                          PgpObject o = pgpF.NextPgpObject();
                          //
                          // the first object might be a PGP marker packet.
                          //
                          if (o is PgpMarker)
                          {
                              o = pgpF.NextPgpObject();
                          }

                          SignatureCheck signatureCheck = new SignatureCheck();
                          if (o is PgpEncryptedDataList)
                          {
                              PgpEncryptedDataList enc = (PgpEncryptedDataList) o;

                              // The signer ID returned by the parser is dropped. The text variants
                              // return only the decrypted content.
                              ParseEncryptedData(enc, false, signatureCheck, keyStore, null, privateKeyPassword, null,
                                                 outStream);
                          }
                          else if (o is PgpCompressedData)
                          {
                              PgpCompressedData cData = (PgpCompressedData) o;

                              // Here the key store is passed for compressed data, so signatures
                              // inside can be checked against its public keys.
                              ParseCompressedData(cData, false, signatureCheck, keyStore, null, outStream);
                          }
                          else if (o is PgpOnePassSignatureList)
                          {
                              PgpOnePassSignatureList p1 = (PgpOnePassSignatureList) o;

                              ParseSignedData(p1, pgpF, null, null, outStream, signatureCheck);
                          }
                          else if (o is PgpSignatureList)
                          {
                              PgpSignatureList p3 = (PgpSignatureList) o;

                              ParseSignedDataVersion3(p3, pgpF, null, null, outStream, signatureCheck);
                          }
                          else if (o is PgpLiteralData)
                          {
                              PgpLiteralData ld = (PgpLiteralData) o;

                              ParseLiteralData(ld, outStream);
                          }
                          else if (o == null)
                          {
                              throw new Exceptions.NonPGPDataException("The supplied data is not a valid OpenPGP message");
                          }
                          else
                          {
                              throw new Exceptions.NonPGPDataException("Unknown message format: " + o);
                          }

                          // The whole buffer is decoded at once, so the decrypted content must fit
                          // in memory.
                          return BaseLib.UTF8GetString(outStream.ToArray());
                      }
                  }
              }
          }
          catch (PgpException e)
          {
              throw BaseLib.newPGPException(e);
          }
      }

      /// <summary>
      /// Decrypts a given PGP string, with a given password
      /// and returns the result as an ASCII string
      /// </summary>
      /// <param name="encryptedString">a string containing the encrypted PGP message</param>
      /// <param name="password">the password for the message</param>
      /// <returns>decrypted message</returns>
      public String DecryptStringPBE(String encryptedString, String password)
      {
          using (Stream encryptedStream = BaseLib.ReadFileOrAsciiString(encryptedString, "encryptedString"))
          {
              using (MemoryStream outStream = new MemoryStream(BaseLib.DEFAULT_BUFFER_SIZE))
              {
                  DecryptStreamPBE(encryptedStream, password, outStream);
                  // Any signer ID from DecryptStreamPBE is discarded. Wrong-password and non-PGP
                  // exceptions from that call reach the caller unchanged.
                  return BaseLib.UTF8GetString(outStream);
              }
          }
      }

      #endregion
  }
}
