/*
 * Handles OpenPGP cleartext-signed messages with BouncyCastle: pulling the signed text out of an
 * armored input, checking its signature against a public key from a key ring, and producing new
 * clear-signed armor with v4 or v3 signatures. All these paths share one line reader,
 * readLineWrapper, which hands back each line with its ending plus one byte of look-ahead, and the
 * callers loop until that look-ahead is -1. When hashing, each line loses its line ending (and,
 * when signing, trailing spaces and tabs), and CR LF is fed between lines but not after the last.
 * The signer and verifier must strip lines the same way for signatures to match.
 */
using System;
using System.IO;
using System.Text;

using System.Security.Cryptography;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Utilities;


using CalvoRia.Pgp;
using CalvoRia.Pgp.Exceptions;

using System.Windows.Resources;
using System.Windows;


/**
 * verify a clear text signed file
 */
internal sealed class ClearSignedVerifier {
  public ClearSignedVerifier() {
  }

  /// <summary>
  /// Collects the clear-text section line by line until the armored stream leaves clear text or
  /// ends. Each line is stored without trailing spaces, tabs or line ending, followed by the local
  /// line separator, and the collected bytes are copied to outStream in 1 MiB chunks. No signature
  /// is read or checked, and the result is false.
  /// </summary>
  public bool ExtractClearText(ArmoredInputStream aIn, Stream outStream) {
    MemoryStream originalData = new MemoryStream(0x100000);
    byte[] returnCROrLF;

    //
    // write out signed section using the local line separator.
    // note: trailing white space needs to be removed from the end of
    // each line.
    //
    MemoryStream lineOut = new MemoryStream();
    // The first line is stored before IsClearText is tested, so it lands in the output even when
    // the loop below never runs.
    int lookAhead = readLineWrapper(lineOut, aIn);
    byte[] lineSep = getLineSeparatorWrapper();
    returnCROrLF = lineOut.ToArray();

    originalData.Write(returnCROrLF, 0, getTrailingWhiteSpaceLengthWrapper(returnCROrLF));
    originalData.Write(lineSep, 0, lineSep.Length);

    if (lookAhead != -1 && aIn.IsClearText()) {
      do {
        lookAhead = readLineWrapper(lineOut, lookAhead, aIn);

        returnCROrLF = lineOut.ToArray();

        originalData.Write(returnCROrLF, 0, getTrailingWhiteSpaceLengthWrapper(returnCROrLF));
        originalData.Write(lineSep, 0, lineSep.Length);
      }
      while (lookAhead != -1 && aIn.IsClearText());
    }

    MemoryStream dataStream = StartupHost.GetMemoryStreamCopy(originalData);

    byte[] outBytes;


    int noOfReadBytes;
    outBytes = new byte[1024 * 1024];
    while ((noOfReadBytes = dataStream.Read(outBytes, 0, outBytes.Length)) > 0) {
      outStream.Write(outBytes, 0, noOfReadBytes);
    }

    originalData.Close();
    return false;
  }



  /**
   * verify a clear text signed file
   */
  public bool VerifyClearSignature(ArmoredInputStream aIn, KeyStore keyRings, Stream keyRingStream, Stream outStream) {
    // Builds the same normalized copy of the signed text as ExtractClearText. This copy, not the
    // raw input, is what gets hashed below, so its stripping must match what the signer left out
    // of its hash.
    MemoryStream originalData = new MemoryStream(0x100000);
    byte[] returnCROrLF;

    //
    // write out signed section using the local line separator.
    // note: trailing white space needs to be removed from the end of
    // each line.
    //
    MemoryStream lineOut = new MemoryStream();
    int lookAhead = readLineWrapper(lineOut, aIn);
    returnCROrLF = lineOut.ToArray();

    byte[] lineSep = getLineSeparatorWrapper();
    originalData.Write(returnCROrLF, 0, getTrailingWhiteSpaceLengthWrapper(returnCROrLF));
    originalData.Write(lineSep, 0, lineSep.Length);

    if (lookAhead != -1 && aIn.IsClearText()) {
      do {
        lookAhead = readLineWrapper(lineOut, lookAhead, aIn);

        returnCROrLF = lineOut.ToArray();

        originalData.Write(returnCROrLF, 0, getTrailingWhiteSpaceLengthWrapper(returnCROrLF));
        originalData.Write(lineSep, 0, lineSep.Length);
      }
      while (lookAhead != -1 && aIn.IsClearText());
    }

    // After the clear text, the armored stream continues with the signature block, which must
    // parse as a signature list; the cast throws if the next object is anything else.
    PgpObjectFactory pgpFact = new PgpObjectFactory(aIn);
    Object o = pgpFact.NextPgpObject();
    PgpSignatureList p3 = (PgpSignatureList)o;
    PgpSignature sig = null;
    PgpPublicKey key = null;
    // Takes the first signature whose key id resolves to a public key, looking in keyRingStream
    // when one is given and otherwise in keyRings; later signatures in the list are not checked.
    // An empty list leaves key null and ends in the exception below.
    for (int i = 0; i != p3.Count; i++) {
      sig = p3[i];
      if (keyRingStream != null)
        key = PGPLib.ReadPublicKey(keyRingStream, sig.KeyId);
      else
        key = PGPLib.ReadPublicKey(keyRings, sig.KeyId);

      if (key != null) {

        break;
      }
    }

    if (key == null) {
      throw new WrongPublicKeyException("No public key for decrypting the key id ");
    }

    sig.InitVerify(key);

    // Re-reads a snapshot of the collected bytes from the start. With a CR LF separator, stored
    // text "abc\r\ndef\r\n" hashes as "abc", CR LF, "def": the last line's look-ahead is -1, so no
    // CR LF follows it.
    MemoryStream sigOutStream = new MemoryStream(originalData.ToArray(), 0, (int)originalData.Length);
    lookAhead = readLineWrapper(lineOut, sigOutStream);
    processLineWrapper(sig, lineOut.ToArray());

    if (lookAhead != -1) {
      do {
        lookAhead = readLineWrapper(lineOut, lookAhead, sigOutStream);

        sig.Update((byte)'\r');
        sig.Update((byte)'\n');

        processLineWrapper(sig, lineOut.ToArray());
      }
      while (lookAhead != -1);
    }

    bool validSignaure = false;
    if (sig.Verify()) {
      validSignaure = true;
    }


    // Output is written only after verification, so a missing key or a failed cast leaves
    // outStream untouched, while a bad signature still writes the text and returns false.
    MemoryStream sigOut = StartupHost.GetMemoryStreamCopy(originalData);

    byte[] sigOutBytes;
    int noOfReadBytes;
    sigOutBytes = new byte[1024 * 1024];
    while ((noOfReadBytes = sigOut.Read(sigOutBytes, 0, sigOutBytes.Length)) > 0) {
      outStream.Write(sigOutBytes, 0, noOfReadBytes);
    }

    originalData.Close();
    return validSignaure;
  }




  /// <summary>
  /// Encodes the string as UTF-8, clear-signs it with a v4 signature through
  /// WriteClearSignedMessage, and returns the armored result read back through StartupHost.
  /// </summary>
  public string SignClearText(string inputData, PgpSecretKey sKey, string pass, HashAlgorithmTag hashAlgorithm) {
    MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputData));
    MemoryStream outputStream = new MemoryStream(0x100000);

    WriteClearSignedMessage(inputStream, sKey, pass, hashAlgorithm, outputStream);

    return StartupHost.ReadString(outputStream);
  }

  /// <summary>
  /// Same as SignClearText but with a v3 signature, converting the output's full byte array back to
  /// a string.
  /// </summary>
  public string SignClearTextV3(string inputData, PgpSecretKey sKey, string pass, HashAlgorithmTag hashAlgorithm) {
    MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputData));
    MemoryStream outputStream = new MemoryStream(0x100000);

    WriteClearSignedMessageV3(inputStream, sKey, pass, hashAlgorithm, outputStream);

    return StartupHost.GetString(outputStream.ToArray(), (int)outputStream.Length);
  }

  /// <summary>
  /// Writes inputStream as a clear-signed armored message. Each line goes to the armor unchanged,
  /// while the hash gets it without its line ending or trailing spaces and tabs, with CR LF between lines.
  /// </summary>
  public void WriteClearSignedMessage(Stream inputStream, PgpSecretKey pgpSec, string pass, HashAlgorithmTag hashAlgorithm, Stream outputStream) {
    PgpPrivateKey pgpPrivateKey = null;

    // A PgpException whose message starts with "checksum mismatch", in any case, becomes
    // WrongPasswordException. Any other is rethrown with its message, wrapping ex's inner
    // exception rather than ex itself.
    try {
      pgpPrivateKey = pgpSec.ExtractPrivateKey(pass.ToCharArray());
    }
    catch (PgpException ex) {
      if (ex.Message.ToLower().StartsWith("checksum mismatch")) {
        throw new WrongPasswordException("Wrong password for key", ex);
      }
      else {
        throw new CalvoRia.Pgp.PGPException(ex.Message, ex.InnerException);
      }

    }


    PgpSignatureGenerator sGen = new PgpSignatureGenerator(pgpSec.PublicKey.Algorithm, hashAlgorithm);

    // CanonicalTextDocument marks the hash as covering text with CR LF line endings, which matches
    // the CR LF fed between lines below.
    sGen.InitSign(PgpSignature.CanonicalTextDocument, pgpPrivateKey);

    PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();

    // SetHashedSubpackets runs after each user id is added, so the subpackets in force at signing
    // are the ones generated on the last pass. A key without user ids gets none from this loop.
    foreach (string name in pgpSec.PublicKey.GetUserIds()) {
      // nicer to have some user ids set but not straight away.
      spGen.SetSignerUserId(false, name);
      sGen.SetHashedSubpackets(spGen.Generate());
    }


    ArmoredOutputStream aOut = new ArmoredOutputStream(outputStream);
    // BeginClearText writes the cleartext header naming hashAlgorithm, so it must come before any
    // line is written to aOut.
    aOut.BeginClearText(hashAlgorithm);

    //
    // note the last \n/\r/\r\n in the file is ignored
    //
    //


    MemoryStream lineOut = new MemoryStream();
    // Each line keeps its original ending in lineOut. writeWrapper sends the full line to the
    // armor but hashes only the part before its trailing whitespace.
    int lookAhead = readLineWrapper(lineOut, inputStream);
    int lineCount = 1;

    byte[] lineBytes = lineOut.ToArray();

    writeWrapper(aOut, sGen, lineBytes);

    if (lookAhead != -1) {
      do {
        lineCount++;
        lookAhead = readLineWrapper(lineOut, lookAhead, inputStream);

        // The CR LF separator is hashed before each line after the first and never after the last,
        // so a trailing line ending does not change the signature.
        sGen.Update((byte)'\r');
        sGen.Update((byte)'\n');

        lineBytes = lineOut.ToArray();

        writeWrapper(aOut, sGen, lineBytes);
      }
      while (lookAhead != -1);
    }

    // Ensures the armor has a line break before the signature block. Input "hi" ends without one,
    // so CR LF goes to the armor only, not the hash; "hi\n" already ends in LF and gets nothing;
    // empty input yields an empty line plus CR LF.
    if (lineCount >= 1 && (lineBytes.Length == 0 || !isLineEnding(lineBytes[lineBytes.Length - 1]))) {
      // recommendation OpenPGP to canonicalize trailing line-endings
      aOut.Write((byte)'\r');
      aOut.Write((byte)'\n');
    }

    // EndClearText leaves clear-text mode, so the signature packet written through bOut next is
    // armored, and closing aOut writes the armor footer.
    aOut.EndClearText();
    BcpgOutputStream bOut = new BcpgOutputStream(aOut);

    sGen.Generate().Encode(bOut);

    aOut.Close();
  }



  /// <summary>
  /// Clear-signs like WriteClearSignedMessage but with a v3 signature generator. No CR LF is
  /// appended to the armor when the last line lacks an ending.
  /// </summary>
  public void WriteClearSignedMessageV3(Stream inputStream, PgpSecretKey pgpSec,
    string pass, HashAlgorithmTag hashAlgorithm, Stream outputStream) {
      PgpPrivateKey pgpPrivateKey = null;

      try {
        pgpPrivateKey = pgpSec.ExtractPrivateKey(pass.ToCharArray());
      }
      catch (PgpException ex) {
        if (ex.Message.ToLower().StartsWith("checksum mismatch")) {
          throw new WrongPasswordException("Wrong password for key", ex);
        }
        else {
          throw new CalvoRia.Pgp.PGPException(ex.Message, ex.InnerException);
        }
      }

      var signerGenerator = new PgpV3SignatureGenerator(pgpSec.PublicKey.Algorithm, hashAlgorithm);
      signerGenerator.InitSign(PgpSignature.CanonicalTextDocument, pgpPrivateKey);

      var spGen = new PgpSignatureSubpacketGenerator();

      foreach (string name in pgpSec.PublicKey.GetUserIds()) {
        // nicer to have some user ids set but not straight away.
        spGen.SetSignerUserId(false, name);
      }

      var aOut = new ArmoredOutputStream(outputStream);
      aOut.BeginClearText(hashAlgorithm);

      var lineOut = new MemoryStream();
      var lookAhead = readLineWrapper(lineOut, inputStream);
      var returnCROrLFBytes = lineOut.ToArray();

      writeWrapper(aOut, signerGenerator, returnCROrLFBytes);


      if (lookAhead != -1) {
        do {
          lookAhead = readLineWrapper(lineOut, lookAhead, inputStream);

          signerGenerator.Update((byte)'\r');
          signerGenerator.Update((byte)'\n');

          writeWrapper(aOut, signerGenerator, lineOut.ToArray());
        }
        while (lookAhead != -1);
      }

      aOut.EndClearText();
      BcpgOutputStream bOut = new BcpgOutputStream(aOut);

      signerGenerator.Generate().Encode(bOut);
      aOut.Close();
  }


  /// <summary>
  /// Overload for v3 generators with the same hashing and writing as the v4 writeWrapper.
  /// </summary>
  private void writeWrapper(Stream stream, PgpV3SignatureGenerator pgpSigGenerator,
    byte[] bufferBytes) {
      // The line ending and trailing spaces and tabs are left out of the hash; the armor gets the
      // whole line.
      int length = getTrailingWhiteSpaceLengthWrapper(bufferBytes);
      // A line holding only whitespace hashes nothing but is still written to the armor.
      if (length > 0) {
        pgpSigGenerator.Update(bufferBytes, 0, length);
      }

      stream.Write(bufferBytes, 0, bufferBytes.Length);
  }

  /// <summary>
  /// Converts the platform newline from StartupHost to bytes by casting each char, which keeps only
  /// its low 8 bits; "\r\n" becomes bytes 13 and 10.
  /// </summary>
  private byte[] getLineSeparatorWrapper() {
    string nl = StartupHost.GetNewLine();
    byte[] nlBytes = new byte[nl.Length];

    for (int i = 0; i != nlBytes.Length; i++) {
      nlBytes[i] = (byte)nl[i];
    }

    return nlBytes;
  }

  /// <summary>
  /// Returns how many leading bytes remain once trailing spaces, tabs, CR and LF are dropped: "ab
  /// \t\r\n" gives 2, and an empty or all-whitespace line gives 0.
  /// </summary>
  private int getTrailingWhiteSpaceLengthWrapper(byte[] lineBytes) {
    int length = lineBytes.Length - 1;

    while (length >= 0 && isWhiteSpaceWrapper(lineBytes[length])) {
      --length;
    }

    return length + 1;
  }

  private void writeWrapper(Stream stream, PgpSignatureGenerator pgpSigGenerator, byte[] bufferBytes) {
    int length = getTrailingWhiteSpaceLengthWrapper(bufferBytes);
    if (length > 0) {
      pgpSigGenerator.Update(bufferBytes, 0, length);
    }

    stream.Write(bufferBytes, 0, bufferBytes.Length);
  }

  /// <summary>
  /// Verification strips only CR and LF here, because trailing spaces and tabs were already removed
  /// when the stored copy was built.
  /// </summary>
  private void processLineWrapper(PgpSignature pgpSig, byte[] lineBytes) {
    int length = getLengthWithoutSeparatorWrapper(lineBytes);
    if (length > 0) {
      pgpSig.Update(lineBytes, 0, length);
    }
  }

  private int getLengthWithoutSeparatorWrapper(byte[] lineBytes) {
    int length = lineBytes.Length - 1;

    while (length >= 0 && isLineEnding(lineBytes[length])) {
      length--;
    }

    return length + 1;
  }

  private bool isWhiteSpaceWrapper(byte b) {
    return isLineEnding(b) || b == '\t' || b == ' ';
  }

  private bool isLineEnding(byte b) {
    return b == '\r' || b == '\n';
  }

  //
  // read and canonicalise a single line from the input stream
  //
  private int readLineWrapper(MemoryStream lOut, Stream inputStream) {
    // Clearing lOut first lets one buffer be reused for every line. Bytes are copied up to and
    // including the first CR or LF. The result is the byte after that ending, or -1 when the
    // stream ends first, so a last line without an ending also returns -1.
    lOut.Position = 0;
    lOut.SetLength(0);

    int lookAhead = -1;

    int ch;
    while ((ch = inputStream.ReadByte()) >= 0) {
      lOut.WriteByte((byte)ch);
      if (ch == '\r' || ch == '\n') {
        lookAhead = readPassedEolWrapper(lOut, ch, inputStream);

        break;
      }
    }

    return lookAhead;
  }

  /// <summary>
  /// Continues from a byte the previous call already consumed, writing it before reading more.
  /// Callers call this only when lookAhead is not -1.
  /// </summary>
  private int readLineWrapper(MemoryStream lOut, int lookAhead, Stream inputStream) {
    lOut.Position = 0;
    lOut.SetLength(0);

    int ch = lookAhead;

    do {
      lOut.WriteByte((byte)ch);
      if (ch == '\r' || ch == '\n') {
        lookAhead = readPassedEolWrapper(lOut, ch, inputStream);

        break;
      }
    }
    while ((ch = inputStream.ReadByte()) >= 0);

    //
    // a line with nothing on it can return -1.
    //
    if (ch < 0) {
      lookAhead = -1;
    }

    return lookAhead;
  }

  //
  // read ahead to check for an end-of-line.
  //
  private int readPassedEolWrapper(MemoryStream lOut, int ch, Stream inputStream) {
    // Treats CR LF as one ending by also taking the LF. A lone CR or LF ends the line by itself,
    // so LF CR counts as two endings. The byte after the ending is returned as the next line's
    // first byte, or -1 at end.
    int nextCh = inputStream.ReadByte();

    if (ch == '\r' && nextCh == '\n') {
      lOut.WriteByte((byte)nextCh);

      nextCh = inputStream.ReadByte();
    }

    return nextCh;
  }
}
