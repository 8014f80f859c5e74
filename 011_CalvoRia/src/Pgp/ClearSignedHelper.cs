/*
 * Turns text into an OpenPGP clear-signed armored message and reads such messages back, optionally
 * checking the signature. Reading buffers the clear-text lines with their endings replaced by the
 * platform newline, then rereads that buffer to feed the signature. Each line is hashed with
 * trailing whitespace stripped, and CRLF is hashed only between lines. Signing streams each line
 * to the armor unchanged while hashing the same trimmed form. The readInputLine overloads share
 * one protocol: the first line is read with the form that takes no lookahead, then each returned
 * lookahead byte is passed back until it is -1.
 */
#region

using System;
using System.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using CalvoRia.BC;

#endregion

namespace CalvoRia.Pgp
{
    internal class ClearSignedHelper
    {
        /// <summary>
        /// Initial capacity of the buffering streams and size of each copy chunk; a MemoryStream
        /// grows past its initial capacity, so this sets no limit on message size.
        /// </summary>
        private const int LARGE_BUFF = 1048576;

        /// <summary>
        /// Left null by the parameterless constructor; SetAsciiVersionHeader passes this value on
        /// as it is, while the comment header is skipped when null or empty.
        /// </summary>
        private string asciiVersionHeader;
        private string asciiCommentHeader;

        public ClearSignedHelper()
        {
        }

        public ClearSignedHelper(string asciiVersionHeader, string asciiCommentHeader)
        {
            this.asciiVersionHeader = asciiVersionHeader;
            this.asciiCommentHeader = asciiCommentHeader;
        }

        /// <summary>
        /// Copies the clear text of an armored clear-signed message to outStream without checking
        /// anything, and returns false in every case. Each line loses its trailing CR/LF run and
        /// gets the platform separator instead, so "a\r\nb" comes out as "a", newline, "b",
        /// newline, with the last line terminated too.
        /// </summary>
        public bool simpleExtract(ArmoredInputStream aIn, Stream outStream)
        {
            using (MemoryStream buffer = new MemoryStream(LARGE_BUFF))
            {
                MemoryStream lineOut = new MemoryStream();

                // The first line is read before IsClearText is tested, so it is buffered even when
                // no further clear-text lines follow.
                int lookAhead  = readInputLine(lineOut, aIn);
                byte[] linsep  = getLineSeparator(); 
                byte[] lineBytes = lineOut.ToArray();

                buffer.Write(lineBytes, 0, getLengthWithoutSeparator(lineBytes));
                buffer.Write(linsep, 0, linsep.Length);

                if (lookAhead != -1 && aIn.IsClearText())
                {
                    while (lookAhead != -1 && aIn.IsClearText())
                    {
                        lookAhead = readInputLine(lineOut, lookAhead, aIn);

                        lineBytes = lineOut.ToArray();
                        buffer.Write(lineBytes, 0, getLengthWithoutSeparator(lineBytes));
                        buffer.Write(linsep, 0, linsep.Length);

                    }

                }

                MemoryStream fIn = BaseLib.MakeMemoryStream(buffer);
                int ch;
                byte[] copy = new byte[LARGE_BUFF];

                // Copies in chunks of up to LARGE_BUFF bytes until Read returns 0.
                while ((ch = fIn.Read(copy, 0, copy.Length)) > 0)
                {
                    outStream.Write(copy, 0, ch);
                }
            }

            return false;

        }

        /// <summary>
        /// Buffers the clear text the same way simpleExtract does, then reads the signature list
        /// that follows it in the armor and checks the first signature whose key can be found. It
        /// writes the buffered text to outStream whatever the result. An empty signature list, or
        /// one whose key ids resolve to no key, gives PublicKeyNotMatching.
        /// </summary>
        public SignatureCheckResult verify(ArmoredInputStream aIn, KeyStore keyStore, Stream publicKeyStream, Stream outStream)
        {
            var signatureCheckResult = SignatureCheckResult.NoSignatureFound;

            using (MemoryStream buffer = new MemoryStream(LARGE_BUFF))
            {
                MemoryStream lineOutBuffer = new MemoryStream();

                // Process clear-text into temporary file/Memory at same time
                int lookAhead = readInputLine(lineOutBuffer, aIn);
                byte[] linsep = getLineSeparator();
                byte[] lineBytes = lineOutBuffer.ToArray();

                buffer.Write(lineBytes, 0, getLengthWithoutSeparator(lineBytes));
                buffer.Write(linsep, 0, linsep.Length);

                if (lookAhead != -1 && aIn.IsClearText())
                {
                    while (lookAhead != -1 && aIn.IsClearText())
                    {
                        lookAhead = readInputLine(lineOutBuffer, lookAhead, aIn);

                        lineBytes = lineOutBuffer.ToArray();
                        buffer.Write(lineBytes, 0, getLengthWithoutSeparator(lineBytes));
                        buffer.Write(linsep, 0, linsep.Length);
                    }
                }

                // B. Now checking signature
                PgpObjectFactory pgpFact = new PgpObjectFactory(aIn);
                object obj = pgpFact.NextPgpObject();
                // The cast throws InvalidCastException when the object after the clear text is not
                // a signature list.
                PgpSignatureList sigList = (PgpSignatureList)obj;
                PgpSignature signature = null;
                PgpPublicKey publicKey = null; 

                int rigthIndex;
                // Stops at the first signature whose key id resolves to a key. When
                // publicKeyStream is given, only that stream is searched; otherwise keyStore is
                // searched.
                for (rigthIndex = 0; rigthIndex != sigList.Count; ++rigthIndex)
                {
                    signature = sigList[rigthIndex];
                    if (publicKeyStream != null)// ako signature verification-ot e so posebna datoteka
                    {
                        publicKey = PGPLib.ReadPublicVerificationKey(publicKeyStream, signature.KeyId);
                    }
                    else // ako e preku keyring-ot
                    {
                        publicKey = PGPLib.ReadPublicVerificationKey(keyStore, signature.KeyId);
                    }

                    if (publicKey != null)
                    {
                        break;
                    }
                }

                if (publicKey == null)
                {
                    signatureCheckResult = SignatureCheckResult.PublicKeyNotMatching;
                }
                else
                {
                    signature.InitVerify(publicKey);

                    // Rereads the buffered, newline-normalised text, so the hash does not depend
                    // on how the sender ended lines. ToArray copies the bytes, so buffer stays
                    // intact for the output step.
                    Stream sigIn = new MemoryStream(buffer.ToArray(), 0, (int) buffer.Length);

                    // lineOutBuffer is reused here; readInputLine empties it before each line.
                    lookAhead = readInputLine(lineOutBuffer, sigIn);

                    processLine(signature, lineOutBuffer.ToArray());

                    if (lookAhead != -1)
                    {
                        do
                        {
                            lookAhead = readInputLine(lineOutBuffer, lookAhead, sigIn);

                            // CRLF enters the hash only before each later line, never after the
                            // last. A buffer holding "a", NL, "b", NL is hashed as "a\r\nb", the
                            // canonical text a signer hashes.
                            signature.Update((byte)'\r');
                            signature.Update((byte)'\n');

                            processLine(signature, lineOutBuffer.ToArray());
                        } while (lookAhead != -1);
                    }

                    if (publicKey != null)
                    {
                        if (signature.Verify())
                        {
                            signatureCheckResult = SignatureCheckResult.SignatureVerified;
                        }
                        else
                        {
                            signatureCheckResult = SignatureCheckResult.SignatureBroken;
                        }
                    }
                }


                // C, Writing the data to output
                MemoryStream fIn = BaseLib.MakeMemoryStream(buffer );
                int ch = 0;
                byte[] copy = new byte[LARGE_BUFF];

                while ((ch = fIn.Read(copy, 0, copy.Length)) > 0)
                {
                    outStream.Write(copy, 0, ch);
                }
            }

            return signatureCheckResult;
        }

        /// <summary>
        /// Wraps the stream overload: the text is encoded as UTF-8, and the armored result is
        /// turned back into a string through BaseLib.
        /// </summary>
        public string sign(string data, PgpSecretKey pgpSecKey, string password, HashAlgorithmTag digest)
        {
            MemoryStream dataStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(data));
            MemoryStream outStream = new MemoryStream(LARGE_BUFF);

            sign(dataStream, pgpSecKey, password, digest, outStream);
            return BaseLib.UTF8GetString(outStream);


        }


        /// <summary>
        /// Same wrapper as the string sign, but it produces a version 3 signature.
        /// </summary>
        public string signV3(string data, PgpSecretKey pgpSecKey, string password, HashAlgorithmTag digest)
        {
            MemoryStream dataStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(data));
            MemoryStream outStream = new MemoryStream(LARGE_BUFF);

            signV3(dataStream,pgpSecKey,password,digest,outStream);
            return BaseLib.UTF8GetString(outStream);

        }

        /// <summary>
        /// Writes a clear-signed message in which every input line goes to the armor unchanged. The
        /// signature hashes each line with trailing whitespace removed, joined to the previous line
        /// by CRLF. For the input "a\nb", the hash sees "a\r\nb", and the armor gets "a\nb" plus an
        /// added CRLF. The signature packet is then encoded into the same armored stream after
        /// EndClearText.
        /// </summary>
        public void sign(Stream dataStream, PgpSecretKey pgpSecKey, string password, HashAlgorithmTag digest, Stream outStream)
        {
            PgpPrivateKey pgpPrivKey = null;
            PgpSignatureGenerator sig = null;

            pgpPrivKey = BaseLib.ExtractPrivateKey(pgpSecKey, password);
            sig = new PgpSignatureGenerator(pgpSecKey.PublicKey.Algorithm, digest);

            // CanonicalTextDocument declares that the hash covers text with CRLF line endings,
            // which is why CRLF, not the input's own ending, is hashed between lines.
            sig.InitSign(PgpSignature.CanonicalTextDocument, pgpPrivKey);

            PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();

            // Copy in User ids
            foreach (string userId in pgpSecKey.PublicKey.GetUserIds())
            {
                // SetSignerUserId adds to spGen, so each pass replaces the hashed subpackets with
                // all ids collected so far. The last pass carries every id, and a key with no user
                // ids gets no hashed subpackets.
                spGen.SetSignerUserId(false, userId);
                sig.SetHashedSubpackets(spGen.Generate());
            }

            using (ArmoredOutputStream aOut = new ArmoredOutputStream(outStream))
            {

                SetAsciiVersionHeader(aOut);

                aOut.BeginClearText(digest);


                MemoryStream lineOut = new MemoryStream();
                // lineOut is reused for every line, since each readInputLine call empties it
                // first.
                int lookAhead = readInputLine(lineOut, dataStream);
                int cnt = 1;
                byte[] lineSep = lineOut.ToArray();

                processLine(aOut, sig, lineSep);

                if (lookAhead != -1)
                {
                    do
                    {
                        cnt++;
                        lookAhead = readInputLine(lineOut, lookAhead, dataStream);

                        // CRLF goes into the hash only, before each later line, so the last line
                        // is never followed by one in the hash.
                        sig.Update((byte)'\r');
                        sig.Update((byte)'\n');

                        lineSep = lineOut.ToArray();
                        processLine(aOut, sig, lineSep);
                    } while (lookAhead != -1);
                }

                // dodadi \n \r ako nema nov red na kraj na clear-text-ot
                if (cnt >= 1 && lineSep.Length > 0 && !isLineEnding(lineSep[lineSep.Length - 1]))
                {
                    // The missing final newline is added to the armor only, outside the hash, so
                    // it does not change the signature. Empty input leaves lineSep empty, and
                    // nothing is added.
                    aOut.Write((byte) '\r');
                    aOut.Write((byte) '\n');
                }
                

                aOut.EndClearText();

                BcpgOutputStream bOut = new BcpgOutputStream(aOut);

                // Encoding through aOut places the signature packet in the armored block that
                // follows the clear text.
                sig.Generate().Encode(bOut);
            }
        }

        /// <summary>
        /// Makes a version 3 signature. The user ids are collected but never attached, and a final
        /// newline is written to the armored output, outside the hash, when the text lacks one.
        /// </summary>
        public void signV3(Stream dataStream, PgpSecretKey pgpSecKey, string password, HashAlgorithmTag digest, Stream outStream)
        {
            PgpPrivateKey pgpPrivKey = null;

            pgpPrivKey = BaseLib.ExtractPrivateKey(pgpSecKey, password);

            PgpV3SignatureGenerator sig = new PgpV3SignatureGenerator(pgpSecKey.PublicKey.Algorithm, digest);
            sig.InitSign(PgpSignature.CanonicalTextDocument, pgpPrivKey);


            PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();

            // Copy in User ids
            foreach (string userId in pgpSecKey.PublicKey.GetUserIds())
            {
                spGen.SetSignerUserId(false, userId);
            }

            using (ArmoredOutputStream aOut = new ArmoredOutputStream(outStream))
            {

                SetAsciiVersionHeader(aOut);

                aOut.BeginClearText(digest);

                MemoryStream lineOut = new MemoryStream();
                int lookAhead = readInputLine(lineOut, dataStream);

                processLineV3(aOut, sig, lineOut.ToArray());


                if (lookAhead != -1)
                {
                    do
                    {
                        lookAhead = readInputLine(lineOut, lookAhead, dataStream);

                        sig.Update((byte)'\r');
                        sig.Update((byte)'\n');

                        processLineV3(aOut, sig, lineOut.ToArray());
                    } while (lookAhead != -1);
                }

                // lineOut still holds the last line read, so sign's final-newline rule applies
                // here too: CRLF goes to the armor, not the hash.
                byte[] lastLine = lineOut.ToArray();
                if (lastLine.Length > 0 && !isLineEnding(lastLine[lastLine.Length - 1]))
                {
                    aOut.Write((byte) '\r');
                    aOut.Write((byte) '\n');
                }

                aOut.EndClearText();

                BcpgOutputStream bOut = new BcpgOutputStream(aOut);

                sig.Generate().Encode(bOut);
            }
        }

        /// <summary>
        /// Counterpart of the generator processLine for the version 3 generator: it hashes the line
        /// minus trailing whitespace and writes the whole line to the armor.
        /// </summary>
        private void processLineV3(Stream aOut, PgpV3SignatureGenerator sGen, byte[] line)
        {
            int lengthWithoutWhiteSpace = getLengthWithoutWhiteSpace(line);
            if (lengthWithoutWhiteSpace > 0)
            {
                sGen.Update(line, 0, lengthWithoutWhiteSpace);
            }

            aOut.Write(line, 0, line.Length);
        }

        /// <summary>
        /// Each char of BaseLib.GetNewLine() is narrowed to one byte, so "\r\n" gives {13, 10}.
        /// </summary>
        public static byte[] getLineSeparator()
        {
            string nl = BaseLib.GetNewLine();
            byte[] nlBytes = new byte[nl.Length];

            for (int i = 0; i != nlBytes.Length; i++)
            {
                nlBytes[i] = (byte)nl[i];
            }
            return nlBytes;
        }

        /// <summary>
        /// Drops every trailing CR and LF, not just one. For example, "ab\r\n\r" gives 2, and an
        /// empty or all-newline line gives 0.
        /// </summary>
        public static int getLengthWithoutSeparator(byte[] line)
        {
            int end = line.Length - 1;

            while (end >= 0 && isLineEnding(line[end]))
            {
                end--;
            }

            return end + 1;
        }


        /// <summary>
        /// Writes the whole line, ending included, to the armor, but hashes only up to the last
        /// byte that is not CR, LF, tab or space; a blank line adds nothing to the hash.
        /// </summary>
        private void processLine(Stream aOut, PgpSignatureGenerator sGen, byte[] line)
        {
            // note: trailing white space needs to be removed from the end of
            // each line RFC 4880 Section 7.1

            int lengthWithoutWhiteSpace = getLengthWithoutWhiteSpace(line);

            if (lengthWithoutWhiteSpace > 0)
            {
                sGen.Update(line, 0, lengthWithoutWhiteSpace);
            }

            aOut.Write(line, 0, line.Length);
        }

        private void processLine(PgpSignature sig, byte[] line)
        {
            // note: trailing white space needs to be removed from the end of
            // each line for signature calculation RFC 4880 Section 7.1
            int lengthWithoutWhiteSpace = getLengthWithoutWhiteSpace(line);

            if (lengthWithoutWhiteSpace > 0)
            {
                sig.Update(line, 0, lengthWithoutWhiteSpace);
            }
        }

        /// <summary>
        /// "ab \t\r\n" gives 2. A line of only whitespace gives 0, which callers treat as nothing
        /// to hash.
        /// </summary>
        private int getLengthWithoutWhiteSpace(byte[] line)
        {
            int end = line.Length - 1;

            while (end >= 0 && isWhiteSpace(line[end]))
            {
                end--;
            }

            return end + 1;
        }

        private bool isWhiteSpace(byte b)
        {
            return (b == '\r' || b == '\n' || b == '\t' || b == ' ');
        }

        public static bool isLineEnding(byte b)
        {
            return b == '\r' || b == '\n';
        }

        public static int readInputLine(MemoryStream bOut, Stream fIn)
        {
            bool containsEOL;
            return readInputLine(bOut, fIn, out containsEOL);
        }

        /// <summary>
        /// Empties bOut, then copies bytes up to and including the first CR or LF, plus an LF
        /// directly after a CR. It returns the byte after the ending as lookahead, or -1 once the
        /// stream ends. For "ab\r\ncd", bOut gets "ab\r\n" and 'c' is returned.
        /// </summary>
        public static int readInputLine(MemoryStream bOut, Stream fIn, out bool containsEOL)
        {
            containsEOL = false;
            bOut.Position = 0;
            bOut.SetLength(0);

             

            int lookAhead = -1;
            int ch;

            while ((ch = fIn.ReadByte()) >= 0)
            {
                bOut.WriteByte((byte) ch);
                if (isLineEnding((byte)ch))
                {
                    containsEOL = true;
                    lookAhead = readPassedEOL(bOut, ch, fIn);
                    break;
                }
            }

            return lookAhead;
        }


        private int readInputLine(MemoryStream bOut, int lookAhead, Stream fIn)
        {
            bool containsEOL;
            return readInputLine(bOut, lookAhead, fIn, out containsEOL);
        }

        /// <summary>
        /// Continues from a lookahead byte returned by an earlier call, which becomes this line's
        /// first byte. Callers pass it only when it is not -1, since (byte)-1 would write 255.
        /// </summary>
        public static int readInputLine(MemoryStream bOut, int lookAhead, Stream fIn, out bool containsEOL)
        {
            containsEOL = false;
            bOut.Position = 0;
            bOut.SetLength(0);
       
            int ch = lookAhead;
            do
            {
                bOut.WriteByte((byte)ch);
                if (isLineEnding((byte)ch))
                {
                    containsEOL = true;
                    lookAhead = readPassedEOL(bOut, ch, fIn);
                    break;
                }
            }
            while ((ch = fIn.ReadByte()) >= 0);

            // Without a line ending, the loop exits with ch at -1 while lookAhead still holds the
            // byte passed in, so it must be reset. After an ending, ch is that ending byte, and
            // readPassedEOL's result stands.
            if (ch < 0)
            {
                lookAhead = -1;
            }

            return lookAhead;
        }

        /// <summary>
        /// Reads one byte past a line ending; after a CR, a following LF is kept in the line and
        /// one more byte is read. "\r\nX" keeps "\n" and returns 'X', while "\n\r" returns the CR,
        /// which then reads as an empty next line.
        /// </summary>
        public static int readPassedEOL(MemoryStream bOut, int lastCh, Stream fIn)
        {
            int lookAhead = fIn.ReadByte();
            if (lastCh == '\r' && lookAhead == '\n')
            {
                bOut.WriteByte((byte)lookAhead);
                lookAhead = fIn.ReadByte();
            }
            return lookAhead;
        }

        /// <summary>
        /// Acts only on armored output streams; any other stream is left untouched.
        /// </summary>
        internal void SetAsciiVersionHeader(Stream s)
        {
            if (s is ArmoredOutputStream )
            {
                ((ArmoredOutputStream)s).SetHeader("Version", asciiVersionHeader);
                if (!string.IsNullOrEmpty(asciiCommentHeader))
                {
                    ((ArmoredOutputStream)s).SetHeader("Comment", asciiCommentHeader);
                }
            }
        }
    }
}
