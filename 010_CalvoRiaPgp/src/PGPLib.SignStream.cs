using System;
using System.IO;
using System.Text;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Utilities;
using CalvoRia.BC;

namespace CalvoRia.Pgp
{
  public partial class PGPLib
  {
    /// <summary>
    /// Sign and encrypt the inputStream, using the key and internal file name specified
    /// </summary>
    /// <param name="dataStream">The Data stream to be signed and encrypted</param>
    /// <param name="internalFileNameLabel">The internal file name written in the container</param>
    /// <param name="privateKeyStream">The stream containing the private key, which will be used for signing</param>
    /// <param name="privateKeyPassword">The password for the private key</param>
    /// <param name="publicKeyStream">The stream containing the public key for the one to encrypt</param>
    /// <param name="outputStream">The stream which will be populated with result</param>
    /// <param name="asciiArmor">Should the output be ascii armored</param>
    /// <param name="withIntegrityCheck">Use integrity check or not, turning off is faster but for unconventional applications</param> 
    public void SignAndEncryptStream(Stream dataStream, string internalFileNameLabel, Stream privateKeyStream, string privateKeyPassword, Stream publicKeyStream, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
    {
      CheckEmptyParam(privateKeyStream, "privateKeyStream");
      CheckEmptyParam(publicKeyStream, "publicKeyStream");

      // The single public key is wrapped in a one-element array so that one and many recipients
      // share the same internal path.
      InternalSignAndEncryptStream(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, String.Empty, new Stream[] { publicKeyStream }, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
    }

    /// <summary>
    /// Sign and encrypt the stream using a single key - for self- encryption. Warning: the sender won't be able 
    /// to decrypt it's own message by default, please check method parameter to enable this according to your needs
    /// </summary>
    /// <param name="dataStream">The Data stream to be signed and encrypted</param>
    /// <param name="privateKeyStream">The stream containing the private key, which will be used for signing</param>
    /// <param name="privateKeyPassword">The password for the private key</param>
    /// <param name="publicKeyStream">The stream containing the public key for the one to encrypt</param>
    /// <param name="outputStream">The stream which will be populated with result</param>
    /// <param name="asciiArmor">Should the output be ascii armored</param>
    /// <param name="withIntegrityCheck">Use integrity check or not, turning off is faster but for unconventional applications</param> 
    public void SignAndEncryptStream(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, Stream publicKeyStream, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
    {
      CheckEmptyParam(privateKeyStream, "privateKeyStream");
      CheckEmptyParam(publicKeyStream, "publicKeyStream");

      // Same path as the labelled overload, except that defaultFileNameLabel is stored as the
      // internal file name.
      InternalSignAndEncryptStream(dataStream, defaultFileNameLabel, privateKeyStream, privateKeyPassword, String.Empty, new Stream[] { publicKeyStream }, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
    }

    /// <summary>
    /// Sign and encrypt the inputStream, using the key and internal file name specified
    /// </summary>
    /// <param name="dataStream">The Data stream to be signed and encrypted</param>
    /// <param name="internalFileNameLabel">The internal file name written in the container</param>
    /// <param name="privateKeyStream">The stream containing the private key, which will be used for signing</param>
    /// <param name="privateKeyPassword">The password for the private key</param>
    /// <param name="publicKeyStreams">The streams containing the public keys for the people who can decrypt</param>
    /// <param name="outputStream">The stream which will be populated with result</param>
    /// <param name="asciiArmor">Should the output be ascii armored</param>
    /// <param name="withIntegrityCheck">Use integrity check or not, turning off is faster but for unconventional applications</param> 
    public void SignAndEncryptStream(Stream dataStream, string internalFileNameLabel, Stream privateKeyStream, string privateKeyPassword, Stream[] publicKeyStreams, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
    {
      CheckEmptyParam(privateKeyStream, "privateKeyStream");
      CheckEmptyParam(publicKeyStreams, "publicKeyStreams");

      // The array is passed through as given. Each stream in it supplies one recipient who can
      // decrypt.
      InternalSignAndEncryptStream(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, String.Empty, publicKeyStreams, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
    }

    /// <summary>
    /// Sign and encrypt the inputStream, using the details in the keyStore. withIntegrityCheck
    /// </summary>
    /// <param name="dataStream">The Data stream to be signed and encrypted</param>
    /// <param name="internalFileNameLabel">The internal file name written in the container</param>
    /// <param name="keyStore">The key store</param>
    /// <param name="signingPrivateKeyUserId">The user id of the private key, which will be used for signing</param>
    /// <param name="signingPrivateKeyPassword">The password for the private key</param>
    /// <param name="encryptionPublicKeyUserIds">The user ids for the public keys for the people who will be able to decrypt. This param is delimited by ';'</param>
    /// <param name="outputStream">The stream which will be populated with result</param>
    /// <param name="asciiArmor">Should the output be ascii armored</param>
    /// <param name="withIntegrityCheck">Use integrity check or not, turning off is faster but for unconventional applications</param> 
    public void SignAndEncryptStream(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, string signingPrivateKeyUserId, string signingPrivateKeyPassword, string encryptionPublicKeyUserIds, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
    {
      CheckEmptyParam(keyStore, "keyStore");
      CheckEmptyParam(dataStream, "dataStream");

      // The signing key and the recipient keys are looked up before any output is produced. A
      // missing key therefore fails before outStream is touched.
      var privateRing = createPrivateRingStream(keyStore, signingPrivateKeyUserId);

      // Recipient user ids arrive as one string; the parameter documentation gives ';' as the
      // delimiter.
      var encryptionKeys = this.ReadPublicKeysForEncryption(keyStore, encryptionPublicKeyUserIds);

      bool handleFilesSeparately = false;

      // handleFilesSeparately is fixed to false for every key-store overload of this method.
      InternalSignAndEncryptStream(dataStream, internalFileNameLabel, privateRing, signingPrivateKeyPassword, String.Empty, encryptionKeys, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, handleFilesSeparately);
    }

    /// <summary>
    /// Sign and encrypt the inputStream, using the details in the keyStore.
    /// </summary>
    /// <param name="dataStream">The Data stream to be signed and encrypted</param>
    /// <param name="internalFileNameLabel">The internal file name written in the container</param>
    /// <param name="outputStream">The stream which will be populated with result</param>
    /// <param name="keyStore">The key store</param>
    /// <param name="encryptionPublicKeysUserIds">The user ids for the public keys for the people who will be able to decrypt. This param is an array of user Ids</param>
    /// <param name="signingPrivateKeyUserId">The userId for the private key , which will be used for signing</param>
    /// <param name="signingPrivateKeyPassword">The password for the private key</param>   
    /// <param name="asciiArmor">Should the output be ascii armored</param>
    /// <param name="withIntegrityCheck">Use integrity check or not, turning off is faster but for unconventional applications</param> 
    public void SignAndEncryptStream(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, string signingPrivateKeyUserId, string signingPrivateKeyPassword, string[] encryptionPublicKeysUserIds, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
    {
      CheckEmptyParam(keyStore, "keyStore");

      CheckEmptyParam(dataStream, "dataStream");

      var privateRing = createPrivateRingStream(keyStore, signingPrivateKeyUserId);

      var encryptionKeys = ReadPublicKeysForEncryption(keyStore, encryptionPublicKeysUserIds);

      bool handleFilesSeparately = false;

      InternalSignAndEncryptStream(dataStream, internalFileNameLabel, privateRing, signingPrivateKeyPassword, String.Empty, encryptionKeys, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, handleFilesSeparately);
    }

    /// <summary>
    /// Sign and encrypt the inputStream with the given internal file name, using the keys with the specified ids in the keyStore.
    /// </summary>
    /// <param name="dataStream">The Data stream to be signed and encrypted</param>
    /// <param name="internalFileNameLabel">The internal file name written in the container</param>
    /// <param name="keyStore">The key store</param>
    /// <param name="privateSigningKeyId">The unique 64-bit identifier of the private key, which will be used for signing</param>
    /// <param name="privateKeyPassword">The password for the private key</param>
    /// <param name="publicEncryptionKeyId">The unique 64-bit identifier of the public key for the one to encrypt</param>
    /// <param name="outputStream">The stream which will be populated with result</param>
    /// <param name="asciiArmor">Should the output be ascii armored</param>
    /// <param name="withIntegrityCheck">Use integrity check or not, turning off is faster but for unconventional applications</param> 
    public void SignAndEncryptStream(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, long privateSigningKeyId, string privateKeyPassword, long publicEncryptionKeyId, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
    {
      CheckEmptyParam(keyStore, "keyStore");
      CheckEmptyParam(dataStream, "dataStream");

      var encryptionKeys = ReadPublicKeysForEncryption(keyStore, publicEncryptionKeyId);

      bool handleFilesSeparately = false;

      // The private ring stream is disposed once signing and encryption finish or throw.
      using (var privateRing = createPrivateRingStream(keyStore, privateSigningKeyId))
      {
        InternalSignAndEncryptStream(dataStream, internalFileNameLabel, privateRing, privateKeyPassword, String.Empty, encryptionKeys, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, handleFilesSeparately);
      }
    }

    /// <summary>
    /// Sign and encrypt the in the Data stream using the inputStream, using the details in the keyStore.
    /// </summary>
    /// <param name="dataStream">The Data stream to be signed and encrypted</param>
    /// <param name="keyStore">The key store</param>
    /// <param name="privateSigningKeyId">The userId for the private signing key , which will be used for signing</param>
    /// <param name="privateKeyPassword">The password for the private key</param>
    /// <param name="publicEncryptionKeyId">The userId for the public key for the one to encrypt</param>
    /// <param name="outputStream">The stream which will be populated with result</param>
    /// <param name="asciiArmor">Should the output be ascii armored</param>
    /// <param name="withIntegrityCheck">Use integrity check or not, turning off is faster but for unconventional applications</param> 
    public void SignAndEncryptStream(Stream dataStream, KeyStore keyStore, long privateSigningKeyId, string privateKeyPassword, long publicEncryptionKeyId, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
    {
      CheckEmptyParam(keyStore, "keyStore");
      CheckEmptyParam(dataStream, "dataStream");

      var encryptionKeys = ReadPublicKeysForEncryption(keyStore, publicEncryptionKeyId);

      bool handleFilesSeparately = false;

      // The private ring stream is disposed once signing and encryption finish or throw. The
      // default file name label is stored as the internal name.
      using (var privateRing = createPrivateRingStream(keyStore, privateSigningKeyId))
      {
        InternalSignAndEncryptStream(dataStream, defaultFileNameLabel, privateRing, privateKeyPassword, String.Empty, encryptionKeys, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, handleFilesSeparately);
      }
    }

    /// <summary>
    /// Sign and encrypt the inputStream, using the details in the keyStore. 
    /// </summary>
    /// <param name="dataStream">The Data stream to be signed and encrypted</param>
    /// <param name="internalFileNameLabel">The internal file name written in the container</param>
    /// <param name="keyStore">The key store</param>
    /// <param name="signingKeyId">The unique 64-bit identifier of the key  which will be used for signing</param>
    /// <param name="signingKeyPassword">The password for the private key</param>
    /// <param name="encryptionKeysIds">The unique 64-bit ids for the public keys for the people who will be able to decrypt. This param is an array of key Ids</param>
    /// <param name="outputStream">The stream which will be populated with result</param>
    /// <param name="asciiArmor">Should the output be ascii armored</param>
    /// <param name="withIntegrityCheck">Use integrity check or not, turning off is faster but for unconventional applications</param> 
    public void SignAndEncryptStream(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, long signingKeyId, string signingKeyPassword, long[] encryptionKeysIds, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
    {
      CheckEmptyParam(keyStore, "keyStore");
      CheckEmptyParam(dataStream, "dataStream");

      var privateRing = createPrivateRingStream(keyStore, signingKeyId);

      var encryptionKeys = ReadPublicKeysForEncryption(keyStore, encryptionKeysIds);

      bool handleFilesSeparately = false;

      InternalSignAndEncryptStream(dataStream, internalFileNameLabel, privateRing, signingKeyPassword, String.Empty, encryptionKeys, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, handleFilesSeparately);
    }

    /// <summary>
    /// Sign and encrypt the inputStream producing an old style .pgp file,using the key and internal file name specified
    /// </summary>
    /// <param name="dataStream">The Data stream to be signed and encrypted</param>
    /// <param name="internalFileNameLabel">The internal file name written in the container</param>
    /// <param name="privateKeyStream">The stream containing the private key, which will be used for signing</param>
    /// <param name="privateKeyPassword">The password for the private key</param>
    /// <param name="publicKeyStream">The stream containing the public key for the one to encrypt</param>
    /// <param name="outputStream">The stream which will be populated with result</param>
    /// <param name="asciiArmor">Should the output be ascii armored</param>
    public void SignAndEncryptStreamV3(Stream dataStream, string internalFileNameLabel, Stream privateKeyStream, string privateKeyPassword, Stream publicKeyStream, Stream outputStream, bool asciiArmor)
    {
      CheckEmptyParam(privateKeyStream, "privateKeyStream");
      CheckEmptyParam(publicKeyStream, "publicKeyStream");
      CheckEmptyParam(dataStream, "dataStream");

      // The public key is wrapped in a one-element array so that one and many recipients share the
      // old-style internal path.
      InternalSignAndEncryptStreamV3(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, String.Empty, new Stream[] { publicKeyStream }, outputStream, DateTime.UtcNow, asciiArmor);
    }

    /// <summary>
    /// Sign and encrypt the inputStream producing an old style .pgp file,using the key and internal file name specified
    /// </summary>
    /// <param name="dataStream">The Data stream to be signed and encrypted</param>
    /// <param name="internalFileNameLabel">The internal file name written in the container</param>
    /// <param name="keyStore">The key store</param>
    /// <param name="signingPrivateKeyUserId">The userId of the private key, which will be used for signing</param>
    /// <param name="signingPrivateKeyPassword">The password for the private key</param>
    /// <param name="encryptionPublicKeyUserIds">The user ids for the public keys for the people who will be able to decrypt. This param is delimited by ';'. There must be at least one parameter</param>
    /// <param name="outputStream">The stream which will be populated with result</param>
    /// <param name="asciiArmor">Should the output be ascii armored</param>
    public void SignAndEncryptStreamV3(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, string signingPrivateKeyUserId, string signingPrivateKeyPassword, string encryptionPublicKeyUserIds, Stream outputStream, bool asciiArmor)
    {
      CheckEmptyParam(keyStore, "keyStore");
      CheckEmptyParam(dataStream, "dataStream");

      var privateRing = createPrivateRingStream(keyStore, signingPrivateKeyUserId);

      var encryptionKeys = this.ReadPublicKeysForEncryption(keyStore, encryptionPublicKeyUserIds);

      // Old-style output path; no integrity-check option is passed on this route.
      InternalSignAndEncryptStreamV3(dataStream, internalFileNameLabel, privateRing, signingPrivateKeyPassword, String.Empty, encryptionKeys, outputStream, DateTime.UtcNow, asciiArmor);
    }

    /// <summary>
    /// Sign and encrypt the inputStream producing an old style .pgp file, using pgp.jar compatible ASCII armor output (incomplete armor headers).
    /// </summary>
    /// <param name="dataStream">The Data stream to be signed and encrypted</param>
    /// <param name="internalFileNameLabel">The internal file name written in the container</param>
    /// <param name="keyStore">The key store</param>
    /// <param name="signingPrivateKeyUserId">The user id of the private key , which will be used for signing</param>
    /// <param name="signingPrivateKeyPassword">The password for the private key</param>
    /// <param name="encryptionPublicKeysUserIds">The user ids for the public keys for the people who will be able to decrypt. This param is an array of user Ids</param>
    /// <param name="outputStream">The stream which will be populated with result</param>
    /// <param name="asciiArmor">Should the output be ascii armored</param>
    public void SignAndEncryptStreamV3(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, string signingPrivateKeyUserId, string signingPrivateKeyPassword, string[] encryptionPublicKeysUserIds, Stream outputStream, bool asciiArmor)
    {
      CheckEmptyParam(keyStore, "keyStore");

      CheckEmptyParam(dataStream, "dataStream");

      var privateRing = createPrivateRingStream(keyStore, signingPrivateKeyUserId);

      var encryptionKeys = this.ReadPublicKeysForEncryption(keyStore, encryptionPublicKeysUserIds);

      InternalSignAndEncryptStreamV3(dataStream, internalFileNameLabel, privateRing, signingPrivateKeyPassword, String.Empty, encryptionKeys, outputStream, DateTime.UtcNow, asciiArmor);
    }

    /// <summary>
    /// Sign and encrypt the inputStream producing an old style .pgp file, using the details in the keyStore.
    /// </summary>
    /// <param name="dataStream">The Data stream to be signed and encrypted</param>
    /// <param name="internalFileNameLabel">The internal file name written in the container</param>
    /// <param name="keyStore">The key store</param>
    /// <param name="privateSigningKeyId">The userId for the private signing key , which will be used for signing</param>
    /// <param name="privateKeyPassword">The password for the private key</param>
    /// <param name="publicEncryptionKeyId">The userId for the public key for the one to encrypt</param>
    /// <param name="outputStream">The stream which will be populated with result</param>
    /// <param name="asciiArmor">Should the output be ascii armored</param>
    public void SignAndEncryptStreamV3(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, long privateSigningKeyId, string privateKeyPassword, long publicEncryptionKeyId, Stream outputStream, bool asciiArmor)
    {
      CheckEmptyParam(keyStore, "keyStore");
      CheckEmptyParam(dataStream, "dataStream");

      var privateRing = createPrivateRingStream(keyStore, privateSigningKeyId);

      var encryptionKeys = ReadPublicKeysForEncryption(keyStore, publicEncryptionKeyId);

      InternalSignAndEncryptStreamV3(dataStream, internalFileNameLabel, privateRing, privateKeyPassword, String.Empty, encryptionKeys, outputStream, DateTime.UtcNow, asciiArmor);
    }

    /// <summary>
    /// Sign and encrypt the inputStream producing an old style .pgp file, using the details in the keyStore.
    /// </summary>
    /// <param name="dataStream">The Data stream to be signed and encrypted</param>
    /// <param name="internalFileNameLabel">The internal file name written in the container</param>
    /// <param name="keyStore">The key store</param>
    /// <param name="signingKeyId">The unique 64-bit identifier of the key , which will be used for signing</param>
    /// <param name="signingKeyPassword">The password for the private key</param>
    /// <param name="encryptionKeysIds">The unique 64-bit Ids for the public keys for the people who will be able to decrypt. This param is an array of key Ids</param>
    /// <param name="outputStream">The stream which will be populated with result</param>
    /// <param name="asciiArmor">Should the output be ascii armored</param>
    public void SignAndEncryptStreamV3(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, long signingKeyId, string signingKeyPassword, long[] encryptionKeysIds, Stream outputStream, bool asciiArmor)
    {
      CheckEmptyParam(keyStore, "keyStore");
      CheckEmptyParam(dataStream, "dataStream");

      var privateRing = createPrivateRingStream(keyStore, signingKeyId);

      var encryptionKeys = ReadPublicKeysForEncryption(keyStore, encryptionKeysIds);

      InternalSignAndEncryptStreamV3(dataStream, internalFileNameLabel, privateRing, signingKeyPassword, String.Empty, encryptionKeys, outputStream, DateTime.UtcNow, asciiArmor);
    }

    /// <summary>
    /// Sign the inputStream using the key and internal file name specified
    /// </summary>
    /// <param name="dataStream">The Data stream to be signed and encrypted</param>
    /// <param name="internalFileName">The name of the data file we are signing</param>
    /// <param name="privateKeyFile">filename</param>
    /// <param name="privateKeyPassword">The password for the private key</param>
    /// <param name="outStream">The stream which will be populated with result</param>
    /// <param name="asciiArmor">Should the output be ascii armored</param>
    public void SignStream(Stream dataStream, string internalFileName, string privateKeyFile, string privateKeyPassword, Stream outStream, bool asciiArmor)
    {
      // The key stream is disposed when signing finishes or throws. dataStream and outStream stay
      // open for the caller.
      using (var privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
      {
        SignStream(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
      }
    }

    /// <summary>
    /// Sign the inputStream using the key and internal file name specified
    /// </summary>
    /// <param name="dataStream">The Data stream to be signed and encrypted</param>
    /// <param name="internalFileName">The name of the data file we are signing</param>
    /// <param name="privateKeyStream">The stream containing the private key, which will be used for signing</param>
    /// <param name="privateKeyPassword">The password for the private key</param>
    /// <param name="outStream">The stream which will be populated with result</param>
    /// <param name="asciiArmor">Should the output be ascii armored</param>
    public void SignStream(Stream dataStream, string internalFileName, Stream privateKeyStream, string privateKeyPassword, Stream outStream, bool asciiArmor)
    {
      CheckEmptyParam(privateKeyStream, "privateKeyStream");

      // according to spec, the internal name in the PGP Wire format should be a filename or "CONSOLE"
      // for data that comes from STDIN.  It should _NOT_ include a path/directory
      // - https://tools.ietf.org/html/rfc4880#section-5.9

      CheckEmptyParam(dataStream, "dataStream");

      CheckEmptyParam(outStream, "outStream");

      RewindMemoryStream(dataStream);

      // Both null and empty names become CONSOLE. A name made only of whitespace is not empty and
      // is written unchanged.
      if (internalFileName == null || "".Equals(internalFileName))
      {
        internalFileName = CONSOLE;
      }

      var signingKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

      if (asciiArmor)
      {
        this.Debug("Output is ASCII armored");
        // From here on, outStream refers to the armored wrapper, so every packet below is written
        // inside the armor. The caller's original stream is reached only through this wrapper.
        outStream = new ArmoredOutputStream(outStream);
        // The header must be set before the first packet is written, while the armor header block
        // is still open.
        SetAsciiVersionHeader(outStream);
      }

      Debug("Signature with hash algorithm {0}", this.hash.ToString());

      var pgpPrivateKey = BaseLib.ExtractPrivateKey(signingKey, privateKeyPassword);
      var generator = new PgpSignatureGenerator(signingKey.PublicKey.Algorithm, BaseLib.ParseHashAlgorithm(this.hash.ToString()));
      // Binary document signatures hash the bytes exactly as read, with no line-ending
      // normalisation, so the verifier must see byte-identical content.
      generator.InitSign(PgpSignature.BinaryDocument, pgpPrivateKey);

      foreach (string userId in signingKey.PublicKey.GetUserIds())
      {
        PgpSignatureSubpacketGenerator subpacketGenerator = new PgpSignatureSubpacketGenerator();
        Debug("Signing for user Id {0}", userId);
        subpacketGenerator.SetSignerUserId(false, userId);
        generator.SetHashedSubpackets(subpacketGenerator.Generate());
      }

      CompressionAlgorithmTag compressionAlgorithm = PreferredCompression(signingKey.PublicKey);

      PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(compressionAlgorithm);

      BcpgOutputStream bcOut = null;

      // The compression tag decides where packets go. Uncompressed writes them straight to
      // outStream, and any other tag wraps outStream in a compressed data packet. The tag comes
      // from the signing key's public key.
      if (compressionAlgorithm.Equals(CompressionAlgorithmTag.Uncompressed))
      {
        Debug("No Compression");
        bcOut = new BcpgOutputStream(outStream);
      }
      else
      {
        Debug("Compression algorithm is {0}", compressionAlgorithm.ToString());
        bcOut = new BcpgOutputStream(compressedDataGenerator.Open(outStream));
      }

      // Disposing bcOut ends the packet stream before the armor wrapper is closed below.
      using (bcOut)
      {
        // The one-pass header has to come before the literal packet. It lets a reader start
        // hashing while it reads the literal data, and the matching signature packet follows that
        // data below. With false the header is not marked as nested.
        generator.GenerateOnePassVersion(false).Encode(bcOut);

        var literalDataStreamGenerator = new PgpLiteralDataGenerator();

        // Opening with a buffer writes the literal packet in partial-length chunks, so the total
        // input length never has to be known in advance. The buffer is 1048576 bytes (2^20), a
        // power of two as chunked literal packets require. The current UTC time is stored as the
        // literal modification time.
        using (var fileToSignStream = literalDataStreamGenerator.Open(bcOut, GetContentType(), internalFileName, DateTime.UtcNow, new byte[1048576]))
        {
          // allocating big buffer for speed - 1 MB
          byte[] fileBuffer = new byte[1048576];
          int bytesRead = 0;
          while ((bytesRead = dataStream.Read(fileBuffer, 0, fileBuffer.Length)) > 0)
          {
            fileToSignStream.Write(fileBuffer, 0, bytesRead);
            // The bytes written to the literal packet are hashed in the same loop. This keeps the
            // signed content and the stored content identical without a second read of dataStream,
            // so the input can be a forward-only stream.
            generator.Update(fileBuffer, 0, bytesRead);
          }
        }

        // This runs only after the literal stream has been disposed, so the signature packet
        // follows the end of the literal packet. The resulting order is one-pass header, literal
        // data, signature, all inside one compressed packet when compression is used.
        generator.Generate().Encode(bcOut);

        // In the compressed branch, closing the generator ends the compressed packet after the
        // signature, so the signature is included inside the compressed data.
        compressedDataGenerator.Close();
      }

      // The armor is finished only after the packet stream above has been disposed. All packet
      // bytes must precede the armor footer.
      if (asciiArmor)
      {
        BaseLib.CloseAsciiStream(outStream);
      }
    }

    /// <summary>
    /// Sign the inputStream using the keyStore
    /// </summary>
    /// <param name="dataStream">The Data stream to be signed and encrypted</param>
    /// <param name="internalFileName">The name of the data file we are signing</param>
    /// <param name="keyStore">The key store</param>
    /// <param name="privateKeyUserId">The user id of the private key which will be used for signing</param>
    /// <param name="privateKeyPassword">The password for the private key</param>
    /// <param name="outStream">The stream which will be populated with result</param>
    /// <param name="asciiArmor">Should the output be ascii armored</param>
    public void SignStream(Stream dataStream, string internalFileName, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, Stream outStream, bool asciiArmor)
    {
      CheckEmptyParam(keyStore, "keyStore");
      CheckEmptyParam(dataStream, "dataStream");
      CheckEmptyParam(outStream, "outStream");

      // The key store lookup produces a key ring stream, which is then signed with like a
      // caller-supplied key stream.
      var privateRingStream = createPrivateRingStream(keyStore, privateKeyUserId);

      SignStream(dataStream, internalFileName, privateRingStream, privateKeyPassword, outStream, asciiArmor);
    }

    /// <summary>
    /// Sign the inputStream using the keyStore and the key specified by its keyId ( 64 bit key identifier).
    /// </summary>
    /// <param name="dataStream">The Data stream to be signed and encrypted</param>
    /// <param name="internalFileName">The name of the data file we are signing</param>
    /// <param name="keyStore">The key store</param>
    /// <param name="privateKeyId">The unique 64-bit identifier of the private key which will be used for signing</param>
    /// <param name="privateKeyPassword">The password for the private key</param>
    /// <param name="outStream">The stream which will be populated with result</param>
    /// <param name="asciiArmor">Should the output be ascii armored</param>
    public void SignStream(Stream dataStream, string internalFileName, KeyStore keyStore, long privateKeyId, string privateKeyPassword, Stream outStream, bool asciiArmor)
    {
      CheckEmptyParam(keyStore, "keyStore");
      CheckEmptyParam(dataStream, "dataStream");
      CheckEmptyParam(outStream, "outStream");

      var privateRingStream = createPrivateRingStream(keyStore, privateKeyId);

      SignStream(dataStream, internalFileName, privateRingStream, privateKeyPassword, outStream, asciiArmor);
    }

    /// <summary>
    /// Sign the inputStream produbing an old style .pgp file, using the key and internal file name specified. The signature can be verified by pgp.jar
    /// </summary>
    /// <param name="dataStream">The Data stream to be signed and encrypted</param>
    /// <param name="internalFileName">The name of the data file we are signing</param>
    /// <param name="privateKeyStream">The stream containing the private key, which will be used for signing</param>
    /// <param name="privateKeyPassword">The password for the private key</param>
    /// <param name="outStream">The stream which will be populated with result</param>
    /// <param name="asciiArmor">Should the output be ascii armored</param>
    public void SignStreamV3(Stream dataStream, string internalFileName, Stream privateKeyStream, string privateKeyPassword, Stream outStream, bool asciiArmor)
    {
      CheckEmptyParam(privateKeyStream, "privateKeyStream");

      CheckEmptyParam(dataStream, "dataStream");

      CheckEmptyParam(outStream, "outStream");
      RewindMemoryStream(dataStream);

      // Both null and empty names become CONSOLE. Names made only of whitespace are kept as given.
      if (internalFileName == null || "".Equals(internalFileName))
      {
        internalFileName = CONSOLE;
      }

      if (asciiArmor)
      {
        outStream = new ArmoredOutputStream(outStream);
        // The armor header is set before any packet is written into the armored stream.
        SetAsciiVersionHeader(outStream);
      }

      var signingKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

      var pgpPrivateKey = BaseLib.ExtractPrivateKey(signingKey, privateKeyPassword);
      var generator = new PgpSignatureGenerator(signingKey.PublicKey.Algorithm, BaseLib.ParseHashAlgorithm(this.hash.ToString()));

      // Binary document signature: the bytes are hashed unchanged, without any text
      // canonicalisation.
      generator.InitSign(PgpSignature.BinaryDocument, pgpPrivateKey);

      foreach (string userId in signingKey.PublicKey.GetUserIds())
      {
        PgpSignatureSubpacketGenerator subpacketGenerator = new PgpSignatureSubpacketGenerator();
        Debug("Signing with User Id {0}", userId);
        subpacketGenerator.SetSignerUserId(false, userId);
        generator.SetHashedSubpackets(subpacketGenerator.Generate());
      }

      CompressionAlgorithmTag compressionAlgorithm = PreferredCompression(signingKey.PublicKey);

      PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(compressionAlgorithm);

      BcpgOutputStream bcOut = null;

      // Uncompressed packets go straight to outStream; any other tag routes them through a
      // compressed data packet.
      if (compressionAlgorithm.Equals(CompressionAlgorithmTag.Uncompressed))
      {
        Debug("No compression used");
        bcOut = new BcpgOutputStream(outStream);
      }
      else
      {
        Debug("Compression used is {0}", compressionAlgorithm.ToString());
        bcOut = new BcpgOutputStream(compressedDataGenerator.Open(outStream));
      }

      // LiteralDataGenerators don't allow the input stream to be listed before the generator 
      // object initiation, So either make a copy and use it to allow generator object creation OR
      // use the file stream for generator object creation and read to the end of stream and
      // go back to beggining to make a second pass. Simple solution would be pipe streams. :-) 

      MemoryStream fileCopyStream = new MemoryStream();
      int readByte;
      // Each byte goes to both the in-memory copy and the hash in the same pass, so the signature
      // covers exactly the bytes later written as literal data. The whole input stays in memory
      // until signing ends, so memory use grows with the input size. An empty input still yields a
      // signature and an empty literal packet.
      while ((readByte = dataStream.ReadByte()) >= 0)
      {
        fileCopyStream.WriteByte((byte)readByte);
        generator.Update((byte)readByte);
      }

      // The signature packet is written here, before any literal data, which is the old-style
      // layout this method produces. There is no one-pass header, so a reader meets the signature
      // first. That is why the whole input must already have been hashed at this point, and why
      // the bytes are kept in fileCopyStream for writing afterwards.
      generator.Generate().Encode(bcOut);

      var literalDataStreamGenerator = new PgpLiteralDataGenerator();

      // The buffer overload writes partial-length chunks, so the literal length need not be
      // declared. The buffer is 1048576 bytes (2^20).
      using (var untaggedByteOutputStream = literalDataStreamGenerator.Open(bcOut, GetContentType(), internalFileName, DateTime.UtcNow, new byte[1048576]))
      {
        // The literal packet is filled from the in-memory copy, because dataStream has already
        // been read to its end for hashing.
        BaseLib.WriteLiteralData(untaggedByteOutputStream, fileCopyStream);
      }

      // This closes the compressed packet after the literal data, so the signature and the literal
      // packet both sit inside it when compression is used.
      compressedDataGenerator.Close();

      // The armor is closed last, after the compressed and literal packets are complete, so the
      // footer follows all packet data.
      if (asciiArmor)
      {
        BaseLib.CloseAsciiStream(outStream);
      }
    }

    /// <summary>
    /// Sign the inputStream producing an old style .pgp file, using the keyStore and the key specified by its user Id. The signature can be verified by pgp.jar
    /// </summary>
    /// <param name="dataStream">The Data stream to be signed and encrypted</param>
    /// <param name="internalFileName">The name of the data file we are signing</param>
    /// <param name="keyStore">The key store</param>
    /// <param name="privateKeyUserId">The user id of the private key which will be used for signing</param>
    /// <param name="privateKeyPassword">The password for the private key</param>
    /// <param name="outStream">The stream which will be populated with result</param>
    /// <param name="asciiArmor">Should the output be ascii armored</param>
    public void SignStreamV3(Stream dataStream, string internalFileName, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, Stream outStream, bool asciiArmor)
    {
      CheckEmptyParam(keyStore, "keyStore");
      CheckEmptyParam(dataStream, "dataStream");
      CheckEmptyParam(outStream, "outStream");

      var privateRingStream = createPrivateRingStream(keyStore, privateKeyUserId);

      SignStreamV3(dataStream, internalFileName, privateRingStream, privateKeyPassword, outStream, asciiArmor);
    }

    /// <summary>
    /// Sign the inputStream producing an old style .pgp file, using the keyStore and the key specified by its 64 bit id. The signature can be verified by pgp.jar
    /// </summary>
    /// <param name="dataStream">The Data stream to be signed and encrypted</param>
    /// <param name="internalFileName">The name of the data file we are signing</param>
    /// <param name="keyStore">The key store</param>
    /// <param name="privateKeyId">The unique 64-bit identifier of the private key which will be used for signing</param>
    /// <param name="privateKeyPassword">The password for the private key</param>
    /// <param name="outStream">The stream which will be populated with result</param>
    /// <param name="asciiArmor">Should the output be ascii armored</param>
    public void SignStreamV3(Stream dataStream, string internalFileName, KeyStore keyStore, long privateKeyId, string privateKeyPassword, Stream outStream, bool asciiArmor)
    {
      CheckEmptyParam(keyStore, "keyStore");
      CheckEmptyParam(dataStream, "dataStream");
      CheckEmptyParam(outStream, "outStream");

      var privateRingStream = createPrivateRingStream(keyStore, privateKeyId);

      SignStreamV3(dataStream, internalFileName, privateRingStream, privateKeyPassword, outStream, asciiArmor);
    }

    /// <summary>
    /// Makes a detached signature. This is a simplified version of what BouncyCastle has in their examples. It only makes a Signature on the file and not on the filename
    /// </summary>
    /// <param name="fileStream">A stream for the document on which the signature will be calculated</param>
    /// <param name="keyStore">The key store</param>
    /// <param name="userId">The user id of the private key which will be used for signing</param>
    /// <param name="privateKeyPassword">The password for the private key</param>
    /// <param name="outStream">The stream which will be populated with result</param>
    /// <param name="asciiArmor">Should the output be ascii armored</param>
    public void DetachedSignStream(Stream fileStream, KeyStore keyStore, string userId, string privateKeyPassword, Stream outStream, bool asciiArmor)
    {
      CheckEmptyParam(keyStore, "keyStore");

      // The user id selects the signing key in the store. keyStore is checked for null before that
      // lookup.
      var privateRingStream = createPrivateRingStream(keyStore, userId);

      DetachedSignStream(fileStream, privateRingStream, privateKeyPassword, outStream, asciiArmor);
    }

    /// <summary>
    /// Makes a detached signature. This is a simplified version of what BouncyCastle has in their examples. It only makes a Signature on the file and not on the filename
    /// </summary>
    /// <param name="fileStream">A stream for the document on which the signature will be calculated</param>
    /// <param name="keyStore">The key store</param>
    /// <param name="keyId">The 64-bit identifier of the private key which will be used for signing</param>
    /// <param name="privateKeyPassword">The password for the private key</param>
    /// <param name="outStream">The stream which will be populated with result</param>
    /// <param name="asciiArmor">Should the output be ascii armored</param>
    public void DetachedSignStream(Stream fileStream, KeyStore keyStore, long keyId, string privateKeyPassword, Stream outStream, bool asciiArmor)
    {
      CheckEmptyParam(keyStore, "keyStore");

      var privateRingStream = createPrivateRingStream(keyStore, keyId);

      DetachedSignStream(fileStream, privateRingStream, privateKeyPassword, outStream, asciiArmor);
    }

    /// <summary>
    /// Makes a detached signature. This is a simplified version of what BouncyCastle has in their examples. It only makes a Signature on the file and not on the filename
    /// </summary>
    /// <param name="dataStream">The Data stream to be signed</param>
    /// <param name="privateKeyStream">The stream containing the private key, which will be used for signing</param>
    /// <param name="privateKeyPassword">The password for the private key</param>
    /// <param name="outStream">The stream which will be populated with result</param>
    /// <param name="asciiArmor">Should the output be ascii armored</param>
    public void DetachedSignStream(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, Stream outStream, bool asciiArmor)
    {
      RewindMemoryStream(dataStream);

      if (asciiArmor)
      {
        outStream = new ArmoredOutputStream(outStream);
        // The header is set before the signature packet is written.
        SetAsciiVersionHeader(outStream);
      }

      var signingKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

      var pgpPrivateKey = BaseLib.ExtractPrivateKey(signingKey, privateKeyPassword);

      // The key id is logged in hex and does not affect the output.
      Debug("Signing with private key {0}", KeyPairInformation.KeyIdToHex(pgpPrivateKey.KeyId));

      Debug("Signature has is {0}", this.hash.ToString());

      HashAlgorithmTag hashAlgorithmTag = BaseLib.ParseHashAlgorithm(this.hash.ToString());
      // When pgp2Compatible is set, the configured hash is overridden and MD5 is always used for
      // this detached signature.
      if (this.pgp2Compatible)
      {
        hashAlgorithmTag = HashAlgorithmTag.MD5;
      }

      // A V3 signature generator is used. It carries no subpackets, so no signer user id is
      // attached to detached signatures.
      var signatureGenerator = new PgpV3SignatureGenerator(signingKey.PublicKey.Algorithm, hashAlgorithmTag);

      signatureGenerator.InitSign(PgpSignature.BinaryDocument, pgpPrivateKey);

      // reading the file content
      byte[] fileBuffer = new byte[1048576];
      int bytesRead = 0;

      // The data is hashed in 1 MB reads until Read returns 0. An empty stream yields a valid
      // signature over zero bytes.
      while ((bytesRead = dataStream.Read(fileBuffer, 0, fileBuffer.Length)) > 0)
      {
        signatureGenerator.Update(fileBuffer, 0, bytesRead);
      }

      // A detached signature holds only the signature packet. There are no one-pass or literal
      // packets, so the file name and modification time are not part of what is signed.
      signatureGenerator.Generate().Encode(outStream);

      // Buffered bytes are flushed before the armor is closed, so they are written ahead of the
      // armor footer.
      outStream.Flush();

      if (asciiArmor)
      {
        BaseLib.CloseAsciiStream(outStream);
      }

    }

    /// <summary>
    /// Sign stream and returns ASCII armored string using pgp.jar compatible ASCII armor output (incomplete armor headers).
    /// </summary>
    /// <param name="stringToSign">The string to be signed and encrypted</param>
    /// <param name="privateKeyStream">The stream which contains the private key, which will be used for signing</param>
    /// <param name="privateKeyPassword">The password for the private key</param>
    /// <returns>The ascii armored signature of the string</returns>
    public string SignString(string stringToSign, Stream privateKeyStream, string privateKeyPassword)
    {
      var signingKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

      var pgpPrivateKey = BaseLib.ExtractPrivateKey(signingKey, privateKeyPassword);

      var generator = new PgpSignatureGenerator(signingKey.PublicKey.Algorithm, BaseLib.ParseHashAlgorithm(this.hash.ToString()));

      // Binary document signature over the UTF-8 bytes, even though the literal packet below is
      // marked as text.
      generator.InitSign(PgpSignature.BinaryDocument, pgpPrivateKey);

      foreach (string userId in signingKey.PublicKey.GetUserIds())
      {
        PgpSignatureSubpacketGenerator subpacketGenerator = new PgpSignatureSubpacketGenerator();
        Debug("Signing with User Id {0}", userId);
        subpacketGenerator.SetSignerUserId(false, userId);
        generator.SetHashedSubpackets(subpacketGenerator.Generate());
      }

      CompressionAlgorithmTag compressionAlgorithm = PreferredCompression(signingKey.PublicKey);

      PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(compressionAlgorithm);

      MemoryStream signedStream = new MemoryStream();
      // signedStream is only read after this block ends, once the armor footer has been written.
      using (Stream armorStream = new ArmoredOutputStream(signedStream))
      {
        // The version header is set before any packet bytes are written, so it appears in the
        // armor header block.
        SetAsciiVersionHeader(armorStream);

        BcpgOutputStream bcOut = null;

        // Packets go straight into the armor when uncompressed; otherwise they go through a
        // compressed packet inside the armor.
        if (compressionAlgorithm.Equals(CompressionAlgorithmTag.Uncompressed))
        {
          Debug("No compression used");
          bcOut = new BcpgOutputStream(armorStream);
        }
        else
        {

          Debug("Compression used is {0}", compressionAlgorithm.ToString());
          // Compressed output goes inside the armor, so the armor text encodes the compressed
          // packet.
          bcOut = new BcpgOutputStream(compressedDataGenerator.Open(armorStream));
        }

        generator.GenerateOnePassVersion(false).Encode(bcOut);

        //  Create the Literal Data generator output stream
        PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();

        // The string is signed and stored as UTF-8. A verifier has to compare against the UTF-8
        // encoding of the text, not any other encoding.
        byte[] stringBytes = Encoding.UTF8.GetBytes(stringToSign);

        // A File is hardcoded as it is a string
        using (Stream ldOut = lData.Open(bcOut, PgpLiteralData.Text, "text.txt", stringBytes.Length, DateTime.Now))
        using (Stream inputStream = new MemoryStream(stringBytes))
        {
          // The string is already fully in memory, so one 1 MB read covers inputs up to 1048576
          // bytes; larger strings take several passes.
          byte[] fileBuffer = new byte[1048576];
          int bytesRead = 0;
          while ((bytesRead = inputStream.Read(fileBuffer, 0, fileBuffer.Length)) > 0)
          {
            ldOut.Write(fileBuffer, 0, bytesRead);
            generator.Update(fileBuffer, 0, bytesRead);
          }
        }

        // The signature is encoded after the literal stream is disposed, so it follows the literal
        // data that the one-pass header announced.
        generator.Generate().Encode(bcOut);

        // The literal and compression generators are closed inside the armor using block. This
        // lets their trailing bytes reach the armored stream before it writes the footer.
        lData.Close();

        compressedDataGenerator.Close();
      }

      // signedStream is read only after the armored stream was disposed at the end of the using
      // block. This ensures the returned text includes the armor footer.
      return BaseLib.AsciiGetString(signedStream);
    }

    /// <summary>
    /// Sign stream and returns ASCII armored string producing an old style .pgp file, using pgp.jar compatible ASCII armor output (incomplete armor headers)
    /// </summary>
    /// <param name="stringToSign">The string to be signed and encrypted</param>
    /// <param name="privateKeyStream">The stream which contains the private key, which will be used for signing</param>
    /// <param name="privateKeyPassword">The password for the private key</param>
    /// <returns>The ascii armored signature of the string</returns>
    public string SignStringV3(string stringToSign, Stream privateKeyStream, string privateKeyPassword)
    {
      MemoryStream signedStream = new MemoryStream();

      using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToSign)))
      using (ArmoredOutputStream armorStream = new ArmoredOutputStream(signedStream))
      {
        SetAsciiVersionHeader(armorStream);

        // The key is read inside the using block. If reading or unlocking it throws, the armored
        // and input streams are still disposed.
        var signingKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

        var pgpPrivateKey = BaseLib.ExtractPrivateKey(signingKey, privateKeyPassword);

        var generator = new PgpSignatureGenerator(signingKey.PublicKey.Algorithm, BaseLib.ParseHashAlgorithm(this.hash.ToString()));
        // Binary document signature over the UTF-8 bytes. Line endings in the string are signed as
        // given.
        generator.InitSign(PgpSignature.BinaryDocument, pgpPrivateKey);

        foreach (string userId in signingKey.PublicKey.GetUserIds())
        {
          PgpSignatureSubpacketGenerator subpacketGenerator = new PgpSignatureSubpacketGenerator();
          Debug("Signing with User Id {0}", userId);
          subpacketGenerator.SetSignerUserId(false, userId);
          generator.SetHashedSubpackets(subpacketGenerator.Generate());
        }

        CompressionAlgorithmTag compressionAlgorithm = PreferredCompression(signingKey.PublicKey);

        PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(compressionAlgorithm);

        BcpgOutputStream bcOut = null;

        // Packets go straight into the armor when uncompressed; otherwise they go through a
        // compressed packet inside the armor.
        if (compressionAlgorithm.Equals(CompressionAlgorithmTag.Uncompressed))
        {
          Debug("No compression used");
          bcOut = new BcpgOutputStream(armorStream);
        }
        else
        {
          Debug("Compression used is {0}", compressionAlgorithm.ToString());
          bcOut = new BcpgOutputStream(compressedDataGenerator.Open(armorStream));
        }
        // LiteralDataGenerators don't allow the input stream to be listed before the generator 
        // object initiation, So either make a copy and use it to allow generator object creation OR
        // use the file stream for generator object creation and read to the end of stream and
        // go back to beggining to make a second pass. Simple solution would be pipe streams. :-) 
        MemoryStream fileCopyStream = new MemoryStream();

        // allocating big buffer for speed - 1 MB
        byte[] fileBuffer = new byte[1048576];
        int bytesRead = 0;

        // Each chunk goes to both the copy and the hash. This keeps the hashed bytes identical to
        // those written later as literal data.
        while ((bytesRead = inputStream.Read(fileBuffer, 0, fileBuffer.Length)) > 0)
        {
          fileCopyStream.Write(fileBuffer, 0, bytesRead);
          generator.Update(fileBuffer, 0, bytesRead);
        }

        // As in SignStreamV3, the signature packet precedes the literal packet in this layout. The
        // string must therefore be hashed in full before the literal header is opened.
        generator.Generate().Encode(bcOut);

        var literalDataStreamGenerator = new PgpLiteralDataGenerator();

        // fileCopyStream was written sequentially from position 0, so its Position equals the
        // number of bytes copied. That value is the definite literal length: for "héllo" the UTF-8
        // form is 6 bytes, so the packet is declared with length 6. Writing a different number of
        // bytes would make the packet length disagree with its content.
        var untaggedByteOutputStream = literalDataStreamGenerator.Open(bcOut, PgpLiteralData.Text, "text.txt", fileCopyStream.Position, DateTime.UtcNow);

        // The literal content comes from the in-memory copy whose length was declared above. The
        // declared length and the bytes written must stay equal.
        BaseLib.WriteLiteralData(untaggedByteOutputStream, fileCopyStream);

        // The literal packet is closed before the compressed packet, which must enclose it
        // completely.
        literalDataStreamGenerator.Close();
        
        // Closing compression here comes before the armor is disposed, so the compressed bytes
        // precede the armor footer.
        compressedDataGenerator.Close();

      }

      // This read happens after the using block has disposed the armored stream. The armor footer
      // is written on close, so reading signedStream inside the block would return text without
      // it.
      return BaseLib.AsciiGetString(signedStream);
    }

    /// <summary>
    /// Sign stream and returns ASCII armored string producing an old style .pgp file, using pgp.jar compatible ASCII armor output (incomplete armor headers)
    /// </summary>
    /// <param name="stringToSign">The string to be signed and encrypted</param>
    /// <param name="privateKey">The ascii armored private key, which will be used for signing</param>
    /// <param name="privateKeyPassword">The password for the private key</param>
    /// <returns>The ascii armored signature of the string</returns>
    public string SignStringV3(string stringToSign, string privateKey, string privateKeyPassword)
    {
      // The armored key text is converted with ASCII bytes. A key string holding non-ASCII
      // characters would not round-trip here.
      using (Stream privateKeyStream = new MemoryStream(BaseLib.AsciiGetBytes(privateKey)))
      {
        return SignStringV3(stringToSign, privateKeyStream, privateKeyPassword);
      }
    }

    /// <summary>
    /// Sign stream and returns ASCII armored string using pgp.jar compatible ASCII armor output (incomplete armor headers).
    /// </summary>
    /// <param name="message">The string to be signed and encrypted</param>
    /// <param name="privateKey">The ascii armored private key, which will be used for signing</param>
    /// <param name="privateKeyPassword">The password for the private key</param>
    /// <returns>The ascii armored signature of the string</returns>
    public string SignString(string message, string privateKey, string privateKeyPassword)
    {
      // The key string is turned into a stream of ASCII bytes and disposed after signing.
      using (Stream privateKeyStream = new MemoryStream(BaseLib.AsciiGetBytes(privateKey)))
      {
        return SignString(message, privateKeyStream, privateKeyPassword);
      }
    }

    /// <summary>
    /// Sign string and return ascii armored string using pgp.jar compatible ASCII armor output (incomplete armor headers).
    /// </summary>
    /// <param name="stringToSign">The string to be signed and encrypted</param>
    /// <param name="keyStore">The key store</param>
    /// <param name="privateKeyUserId">The userId of the private key which will be used for signing</param>
    /// <param name="privateKeyPassword">The password for the private key</param>
    /// <returns>The ascii armored signature of the string</returns>
    public string SignString(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword)
    {
      CheckEmptyParam(keyStore, "keyStore");

      var privateRingStream = createPrivateRingStream(keyStore, privateKeyUserId);

      return SignString(stringToSign, privateRingStream, privateKeyPassword);
    }

    /// <summary>
    /// Sign string and return ascii armored string using pgp.jar compatible ASCII armor output (incomplete armor headers).
    /// </summary>
    /// <param name="stringToSign">The string to be signed and encrypted</param>
    /// <param name="keyStore">The key store</param>
    /// <param name="privateKeyId">The unique 64-bit identifier of the private key which will be used for signing</param>
    /// <param name="privateKeyPassword">The password for the private key</param>
    /// <returns>The ascii armored signature of the string</returns>
    public string SignString(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword)
    {
      CheckEmptyParam(keyStore, "keyStore");

      var privateRingStream = createPrivateRingStream(keyStore, privateKeyId);

      return SignString(stringToSign, privateRingStream, privateKeyPassword);
    }

    /// <summary>
    /// Sign string and return ascii armored string using pgp.jar compatible ASCII armor output (incomplete armor headers).
    /// </summary>
    /// <param name="stringToSign">The string to be signed and encrypted</param>
    /// <param name="keyStore">The key store</param>
    /// <param name="privateKeyId">The unique 64-bit identifier of the private key which will be used for signing</param>
    /// <param name="privateKeyPassword">The password for the private key</param>
    /// <returns>The ascii armored signature of the string</returns>
    public string SignStringV3(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword)
    {
      CheckEmptyParam(keyStore, "keyStore");

      var privateRingStream = createPrivateRingStream(keyStore, privateKeyId);

      return SignStringV3(stringToSign, privateRingStream, privateKeyPassword);
    }

    /// <summary>
    /// Sign string and return ascii armored string producing an old style .pgp file, using pgp.jar compatible ASCII armor output (incomplete armor headers).
    /// </summary>
    /// <param name="stringToSign">The string to be signed and encrypted</param>
    /// <param name="keyStore">The key store</param>
    /// <param name="privateKeyUserId">The userId of the private key which will be used for signing</param>
    /// <param name="privateKeyPassword">The password for the private key</param>
    /// <returns>The ascii armored signature of the string</returns>
    public string SignStringV3(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword)
    {
      CheckEmptyParam(keyStore, "keyStore");

      var privateRingStream = createPrivateRingStream(keyStore, privateKeyUserId);

      return SignStringV3(stringToSign, privateRingStream, privateKeyPassword);
    }
  }
}
