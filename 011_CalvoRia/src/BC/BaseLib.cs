/*
 * Gathers shared OpenPGP helpers built on BouncyCastle. They load public and secret key ring
 * bundles, normalize armored text, extract private keys and convert X.509 and PKCS#12 material,
 * and they add small stream, encoding, collection and algorithm-name utilities. Key loading goes
 * through CreatePgpPublicKeyRingBundle or CreatePgpSecretKeyRingBundle. Each buffers the input,
 * passes it through CleanGnuPGBackupKeys, checks for armored or binary form and parses each
 * armored block with a Sub method, falling back to the certificate converters when no ring
 * appears. GetPrivateKey then unlocks a key from a secret bundle through ExtractPrivateKey.
 * CleanGnuPGBackupKeys writes the static bom buffer on every call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Pgp.Extra;
using CalvoRia.Pgp;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp; 

namespace CalvoRia.BC {

    partial class BaseLib
    {
        /// <summary>
        /// Inputs to ReadFileOrAsciiString longer than this many characters are never tried as a
        /// file path.
        /// </summary>
        internal const int MAX_FILENAME_LENGTH = 260;
        internal const byte ADK_BYTE_0 = (byte)0x80;
        internal const byte ADK_BYTE_1 = (byte)0x11;

        internal const string NOT_A_VALID_OPENPGP_MESSAGE = "The supplied data is not a valid OpenPGP message";
        internal const string UNKNOWN_MESSAGE_FORMAT = "Unknown message format: ";
        /// <summary>
        /// Notation name under which CreatePgpSecretKeyRingBundleFromX509 stores the certificate's
        /// DER bytes in the self-signature's hashed subpackets.
        /// </summary>
        internal const string X509_CERT_NOTATION = "x509certificate@pgp.com";
        /// <summary>
        /// 1,048,576 bytes (1 MiB); PipeAll allocates a fresh buffer of this size on each call.
        /// </summary>
        internal const int DEFAULT_BUFFER_SIZE = 1048576;
        /// <summary>
        /// Despite its name, this is an ordinal, case-insensitive comparison, used by
        /// ReadFileOrAsciiString and the Parse methods so that "aes_256" matches "AES_256".
        /// </summary>
        internal const StringComparison INVARIANT_CULTURE = StringComparison.OrdinalIgnoreCase;

        /// <summary>
        /// Shared scratch buffer the length of the UTF-8 preamble. CleanGnuPGBackupKeys overwrites
        /// it on every call to test for a byte order mark, so its contents only mean something
        /// right after that test.
        /// </summary>
        internal static byte[] bom = new byte[Encoding.UTF8.GetPreamble().Length];

        /// <summary>
        /// Wraps the bytes written so far, from 0 up to the current Position, in a fixed-size
        /// stream over the same buffer. Bytes past Position are left out, so the caller must leave
        /// Position at the end of its data.
        /// </summary>
        internal static MemoryStream MakeMemoryStream(MemoryStream s)
        {
            return new MemoryStream(s.GetBuffer(), 0, (int)s.Position);
        }

        internal static bool ArrayEquals(byte[] a, byte[] b)
        {
            return Org.BouncyCastle.Utilities.Arrays.AreEqual(a, b);
        }

        internal static String GetNewLine()
        {
            return Environment.NewLine;
        }

        /// <summary>
        /// Returns e itself when it already is a PGPException; otherwise builds a new one from e's
        /// message and e's inner exception.
        /// </summary>
        internal static PGPException newPGPException(Org.BouncyCastle.Bcpg.OpenPgp.PgpException e)
        {
            if (e is PGPException)
                return e as PGPException;
            return new PGPException(e.Message, e.InnerException);
        }

        /// <summary>
        /// Passes an existing PGPException through the same way; otherwise the caller's message is
        /// paired with e's inner exception, not with e itself.
        /// </summary>
        internal static PGPException newPGPException(String msg, Exception e)
        {
            if (e is PGPException)
                return e as PGPException;
            return new PGPException(msg, e.InnerException);
        }

        /// <summary>
        /// Turns the first private-key entry of a PKCS#12 store into a one-key OpenPGP secret key
        /// ring. A null password is treated as empty and is used both to open the store and to
        /// protect the new secret key.
        /// </summary>
        internal static PgpSecretKeyRingBundle CreatePgpSecretKeyRingBundleFromX509 (Stream p12Stream, String password) {
            if (password == null)
                password = String.Empty;
            // These defaults are replaced by the first key entry's certificate; when there is no
            // key entry the method throws before they are used.
            DateTime keyValidFrom = DateTime.Now;
            DateTime keyExpires = DateTime.MaxValue;
            Org.BouncyCastle.Pkcs.X509CertificateEntry certificateChain = null;
            Org.BouncyCastle.Pkcs.Pkcs12Store store = new Org.BouncyCastle.Pkcs.Pkcs12StoreBuilder().Build();
            store.Load(p12Stream, password.ToCharArray());
            IEnumerator aliasEnum = store.Aliases.GetEnumerator();
            Org.BouncyCastle.Pkcs.AsymmetricKeyEntry privateKeyFromKS = null;
            String possibleAlias = string.Empty;
            String alias = string.Empty;
            // Only the first alias that holds a key entry is used; any later key entries are
            // ignored.
            while (aliasEnum.MoveNext()) {
                possibleAlias = (String)aliasEnum.Current;
                if (store.IsKeyEntry(possibleAlias)) {
                    privateKeyFromKS = store.GetKey(possibleAlias);
                    certificateChain = store.GetCertificate(possibleAlias);
                    // The user ID comes from the certificate subject, e.g. "CN=Test, O=Example,
                    // C=US" via CreateAliasFromX509Name.
                    alias = CreateAliasFromX509Name(certificateChain.Certificate.SubjectDN);
                    keyValidFrom = certificateChain.Certificate.NotBefore;
                    keyExpires = certificateChain.Certificate.NotAfter;
                    break;
                }
            }
            if (privateKeyFromKS == null)
                throw new WrongPrivateKeyException("No private key found in this stream.");
            // Only RSA keys carrying CRT parameters are accepted; any other key type throws here.
            if (!(privateKeyFromKS.Key is Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters))
                throw new WrongPrivateKeyException("The supplied key is not an Rsa key. Key type is : " + privateKeyFromKS.Key);
            Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters rserKey = privateKeyFromKS.Key as Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters;
            // The public half is rebuilt from the modulus and public exponent, and the private
            // half copies every CRT value, so the pair comes from the PKCS#12 key alone.
            Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair RSAkp = new Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair(new Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters(false, rserKey.Modulus, rserKey.PublicExponent), new Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters(rserKey.Modulus, rserKey.PublicExponent, rserKey.Exponent, rserKey.P, rserKey.Q, rserKey.DP, rserKey.DQ, rserKey.QInv));
            // The certificate's NotBefore becomes the OpenPGP key creation time, which is part of
            // the key's fingerprint and therefore its key ID.
            PgpKeyPair keyPair = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, RSAkp, keyValidFrom);
            PgpSignatureSubpacketGenerator hashedGen = new PgpSignatureSubpacketGenerator();
            // Expiration is stored as seconds after creation: a certificate valid for 365 days
            // gives 31,536,000.
            TimeSpan keyValid = keyExpires.Subtract(keyValidFrom);
            hashedGen.SetKeyExpirationTime(false, (long)keyValid.TotalSeconds);
            hashedGen.SetPrimaryUserId(false, true);
            // The DER encoding of the certificate is stored as the notation's value, byte for byte.
            hashedGen.AddCustomSubpacket(CalvoRia.BC.BaseLib.CreateBinaryNotationData(CalvoRia.BC.BaseLib.X509_CERT_NOTATION, certificateChain.Certificate.GetEncoded()));

            PgpSignatureSubpacketVector sigSubs = hashedGen.Generate();
            // The ring is self-certified with the alias as user ID, its secret key is protected
            // with CAST5 under the password, and no unhashed subpackets are added.
            PgpKeyRingGenerator generator = new PgpKeyRingGenerator(PgpSignature.DefaultCertification, keyPair, alias, SymmetricKeyAlgorithmTag.Cast5, password.ToCharArray(), true, sigSubs, null, new Org.BouncyCastle.Security.SecureRandom());
            // Wrapping the re-encoded ring in the X509 bundle type lets GetPrivateKey recognize it
            // and answer without a key ID.
            return new PgpSecretKeyRingBundleX509(generator.GenerateSecretKeyRing().GetEncoded());
        }

          
        /// <summary>
        /// Joins the name's components as "symbol=value" in reverse of their stored order. For
        /// example, OIDs for C, O and CN with values US, Example and Test give "CN=Test, O=Example,
        /// C=US".
        /// </summary>
        internal static String CreateAliasFromX509Name(Org.BouncyCastle.Asn1.X509.X509Name name)
        {
            StringBuilder sb = new StringBuilder();
            var oidList = name.GetOidList();
            var valueList = name.GetValueList();
            for (int i = oidList.Count - 1; i >= 0; i--)
            {
                // An entry that is not an object identifier adds no text but still gets the ", "
                // separator when it is not the last one.
                if (oidList[i] is Org.BouncyCastle.Asn1.DerObjectIdentifier)
                {
                    Org.BouncyCastle.Asn1.DerObjectIdentifier oid = (Org.BouncyCastle.Asn1.DerObjectIdentifier)oidList[i];
                    sb.Append(Org.BouncyCastle.Asn1.X509.X509Name.DefaultSymbols[oid]).Append("=").Append(valueList[i]);                    
                }
                if (i != 0)
                    sb.Append(", ");
            }
           return sb.ToString();
        }

        /// <summary>
        /// Reads one certificate and wraps its RSA public key as a bare OpenPGP public key ring
        /// with no user ID or signatures. An empty stream or a non-RSA key raises
        /// CertificateException, which CreatePgpPublicKeyRingBundle catches.
        /// </summary>
        internal static PgpPublicKeyRingBundle CreatePgpPublicKeyRingBundleFromX509Stream(Stream inStream)
        {
            Org.BouncyCastle.X509.X509CertificateParser certParser = new Org.BouncyCastle.X509.X509CertificateParser();
            Org.BouncyCastle.X509.X509Certificate cert = certParser.ReadCertificate(inStream);
            if (cert == null) throw new Org.BouncyCastle.Security.Certificates.CertificateException();
            Org.BouncyCastle.Crypto.AsymmetricKeyParameter publicKey = cert.GetPublicKey();
            if (publicKey is Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters)
            {                               
                // Creation time is the certificate's NotBefore, as in the secret-key conversion,
                // so both halves built from one certificate share the same key ID.
                PgpPublicKey pubKey = new PgpPublicKey(PublicKeyAlgorithmTag.RsaGeneral, publicKey, cert.NotBefore);
                PgpPublicKeyRing pubKeyRing = new PgpPublicKeyRing(pubKey.GetEncoded());
                return new PgpPublicKeyRingBundleX509(pubKeyRing.GetEncoded());
            }
            else
                throw new Org.BouncyCastle.Security.Certificates.CertificateException("No X.509 RSA key found");
        }

        /// <summary>
        /// If a seekable stream is already at its end (for example, right after being written), it
        /// is rewound to 0 before format detection. Otherwise its position is left unchanged, and
        /// PgpUtilities then picks armored or binary decoding.
        /// </summary>
        internal static Stream GetDecoderStream(System.IO.Stream pgpStream)
        {
            if (pgpStream.CanSeek)
            {
 	            long pos = pgpStream.Position;
                int blockStart = pgpStream.ReadByte();
                if (blockStart == -1)
                    pgpStream.Position = 0L;
                else
                    pgpStream.Position = pos;
            }
            return PgpUtilities.GetDecoderStream(pgpStream);
        }

        /// <summary>
        /// Loads public key rings from armored or binary OpenPGP data, a GnuPG keybox or an X.509
        /// certificate. It returns an empty bundle when none of these yields a ring.
        /// </summary>
        internal static PgpPublicKeyRingBundle CreatePgpPublicKeyRingBundle(Stream inStream)
        {
            Stream tmpMemStream = new MemoryStream();
            // A seekable input is used directly and read from position 0, whatever the caller's
            // position. A non-seekable one is copied into memory first, so it can be reread for
            // the certificate fallback.
            if (inStream.CanSeek)
            {
                tmpMemStream = inStream;
            }
            else
                BaseLib.PipeAll(inStream, tmpMemStream);
            tmpMemStream.Position = 0;
            inStream = tmpMemStream;

            // Keybox extraction, BOM removal and header repair happen before format detection, so
            // the decoder sees plain OpenPGP data.
            inStream = CleanGnuPGBackupKeys(inStream);
            inStream = PgpUtilities.GetDecoderStream(inStream);
            if (inStream is Org.BouncyCastle.Bcpg.ArmoredInputStream)
            {
                Org.BouncyCastle.Bcpg.ArmoredInputStream aIS = (Org.BouncyCastle.Bcpg.ArmoredInputStream)inStream;
                // Each pass parses one armored block, and the first block that yields any key ring
                // wins; later blocks are not read. An unknown-key-packet failure ends the scan
                // early.
                while (!aIS.IsEndOfStream())
                {
                    PgpPublicKeyRingBundle bundle = null;
                    bool mustStop = false;
                    bundle = CreatePgpPublicKeyRingBundleSub(aIS, out mustStop);
                    if (bundle.Count > 0)
                        return bundle;
                    if (mustStop)
                        break;
                }
            }
            else
            {
                // Binary input gets a single parse with no certificate fallback, and its result is
                // returned even when it is empty.
                bool b = false;
                return CreatePgpPublicKeyRingBundleSub(inStream, out b);
            }
            // Reached only on the armored path when no block produced a ring; the buffered input
            // is reread from the start as a certificate.
            tmpMemStream.Position = 0L;
            inStream = tmpMemStream;
            try
            {
                return CreatePgpPublicKeyRingBundleFromX509Stream(inStream);
            }
            catch (Org.BouncyCastle.Security.Certificates.CertificateException)
            {
            }
            // An empty bundle, not null, tells the caller that nothing was found.
            return new PgpPublicKeyRingBundle(CreateArrayList().Cast<PgpObject>());
        }

        /// <summary>
        /// Collects public key rings until the factory returns null, keyed by master key ID, so a
        /// repeated ID keeps its first ring and later copies are dropped. Non-ring objects are
        /// skipped. On UnknownKeyPacketsException, mustStop is set and the rings read so far are
        /// still returned.
        /// </summary>
        private static PgpPublicKeyRingBundle CreatePgpPublicKeyRingBundleSub(Stream inStream, out bool mustStop)
        {
            mustStop = false;
            PgpObjectFactory2 pgpFact = new PgpObjectFactory2(inStream);
            pgpFact.LoadingKey = true;
            IDictionary keys = BaseLib.CreateHashtable();
            try
            {                
                for (PgpObject obj = pgpFact.NextPgpObject(); obj != null; ) { 
                    {
                        PgpPublicKeyRing pkRing = obj as PgpPublicKeyRing;
                        if (pkRing != null)
                        {
                            if (!keys.Contains(pkRing.GetPublicKey().KeyId))
                                keys.Add(pkRing.GetPublicKey().KeyId, pkRing);
                        }
                    }
                    obj = pgpFact.NextPgpObject();
                }
            }
            catch (UnknownKeyPacketsException)
            {
                mustStop = true;
            }
            return new PgpPublicKeyRingBundle(keys.Values.Cast<PgpObject>());
        }

        /// <summary>
        /// Secret-key counterpart of CreatePgpPublicKeyRingBundle, with the same buffering,
        /// cleaning and block-by-block scan. Its fallback reads the input as a PKCS#12 store opened
        /// with the password.
        /// </summary>
        internal static PgpSecretKeyRingBundle CreatePgpSecretKeyRingBundle(Stream inputStream, String password)
        {
            Stream tmpMemStream = new MemoryStream();
            if (inputStream.CanSeek)
            {
                tmpMemStream = inputStream;
            }
            else
                PipeAll(inputStream, tmpMemStream);
            tmpMemStream.Position = 0L;
            inputStream = tmpMemStream;
            inputStream = CleanGnuPGBackupKeys(inputStream);
            inputStream = PgpUtilities.GetDecoderStream(inputStream);
            if (inputStream is Org.BouncyCastle.Bcpg.ArmoredInputStream)
            {
                Org.BouncyCastle.Bcpg.ArmoredInputStream aIS = (Org.BouncyCastle.Bcpg.ArmoredInputStream)inputStream;
                while (!aIS.IsEndOfStream())
                {
                    bool mustStop = false;
                    PgpSecretKeyRingBundle bundle = CreatePgpSecretKeyRingBundleSub(aIS, out mustStop);
                    if (bundle.Count > 0)
                        return bundle;
                    if (mustStop)
                        break;
                }
            }
            else
            {
                bool d;
                return CreatePgpSecretKeyRingBundleSub(inputStream, out d);
            }
            tmpMemStream.Position = 0L;
            inputStream = tmpMemStream;
            // An IOException or InvalidCastException from the PKCS#12 attempt is swallowed and
            // gives an empty bundle; exceptions of other types reach the caller.
            try
            {
                return CreatePgpSecretKeyRingBundleFromX509(inputStream, password);
            }
            catch (System.IO.IOException)
            { 
            }
            catch (InvalidCastException)
            {
            }
            return new PgpSecretKeyRingBundle(CreateArrayList().Cast<PgpObject>());
        }

        /// <summary>
        /// Collects every secret key ring in stream order; unlike the public version, repeated key
        /// IDs are not filtered here. mustStop behaves the same way.
        /// </summary>
        private static PgpSecretKeyRingBundle CreatePgpSecretKeyRingBundleSub(Stream inputStream, out bool mustStop)
        {
            mustStop = false;
            PgpObjectFactory2 pgpFact = new PgpObjectFactory2(inputStream);
            pgpFact.LoadingKey = true;
            IList rings = BaseLib.CreateArrayList();
            try
            {
                object obj = null;
                while ((obj = pgpFact.NextPgpObject()) != null)
                {
                    PgpSecretKeyRing secRing = obj as PgpSecretKeyRing;
                    if (secRing != null)
                        rings.Add(secRing);
                }
            }
            catch (UnknownKeyPacketsException)
            {
                mustStop = true;
            }
            return new PgpSecretKeyRingBundle(rings.Cast<PgpObject>());
        }

        /// <summary>
        /// Copies the rest of inputStream into memory. Armored data comes back as a rebuilt ASCII
        /// copy with normalized line breaks and a blank line after the Comment or Version header;
        /// other data comes back as the in-memory copy at position 0.
        /// </summary>
        internal static Stream CleanAsciiStream(Stream inputStream)
        {
            long startPos = inputStream.Position;
            LargeMemStream memStream = createMemoryStream(inputStream);
            
            if (PgpUtilities.GetDecoderStream(memStream) is Org.BouncyCastle.Bcpg.ArmoredInputStream)
            {   
                String myTempBuffer = BaseLib.AsciiGetString(memStream.ToArray());
                // A doubled CR before LF is collapsed to one newline, and every line break made the
                // platform's newline, before the header scan, so the blank-line checks below
                // compare against clean newline pairs.
                myTempBuffer = myTempBuffer.Replace("\r\r\n", BaseLib.GetNewLine());
                myTempBuffer = myTempBuffer.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", BaseLib.GetNewLine());
                // On a platform whose newline is CR LF, this merges doubled line breaks into one
                // when either header name appears, so the loop below can insert exactly one blank
                // line where needed.
                if (myTempBuffer.IndexOf("Comment") != -1 || myTempBuffer.IndexOf("Version") != -1)
                    myTempBuffer = myTempBuffer.Replace("\r\n\r\n", BaseLib.GetNewLine());

                int startIndexOfString = 0;
                String newline = BaseLib.GetNewLine();
                // While a "Comment" remains at or after the scan position, it is handled first;
                // otherwise the next "Version" is. The code finds the end of that line and inserts
                // a newline if one does not already follow. With a "\n" newline, "Version:
                // X\nmQEN..." becomes "Version: X\n\nmQEN...".
                for (; myTempBuffer.IndexOf("Comment", startIndexOfString) != -1 || myTempBuffer.IndexOf("Version", startIndexOfString) != -1; startIndexOfString++)
                {
                    if (myTempBuffer.IndexOf("Comment", startIndexOfString) != -1)
                    {
                        startIndexOfString = myTempBuffer.IndexOf("Comment", startIndexOfString);
                        int j = myTempBuffer.IndexOf(newline, myTempBuffer.IndexOf("Comment", startIndexOfString) + 1);
                        if (!myTempBuffer.Substring(j + newline.Length, newline.Length).Equals(newline))
                            myTempBuffer = myTempBuffer.Substring(0, j + newline.Length) + newline + myTempBuffer.Substring(j + newline.Length);
                    }
                    else
                    {
                        // Here the line end is found from the Version match itself, and the scan
                        // position is moved to that match afterwards so the loop's increment steps
                        // past it.
                        int j = myTempBuffer.IndexOf(newline, myTempBuffer.IndexOf("Version", startIndexOfString) + 1);
                        startIndexOfString = myTempBuffer.IndexOf("Version", startIndexOfString);
                        if (!myTempBuffer.Substring(j + newline.Length, newline.Length).Equals(newline))
                            myTempBuffer = myTempBuffer.Substring(0, j + newline.Length) + newline + myTempBuffer.Substring(j + newline.Length);
                    }
                }


                String newLine = CalvoRia.BC.BaseLib.GetNewLine();
                StringBuilder builder = new StringBuilder();
                StringReader reader = new StringReader(myTempBuffer);
                // Rebuilding line by line puts the platform newline between lines and drops any
                // trailing newline, e.g. "a\nb\n" becomes "a", newline, "b".
                String line = reader.ReadLine();
                do
                {
                    builder.Append(line);
                    line = reader.ReadLine();
                    if (line != null)
                        builder.Append(newLine);
                } while (line != null);

                // AsciiGetBytes turns every character above 127 into '?', so the result is one
                // byte per character.
                Stream stream = new MemoryStream(BaseLib.AsciiGetBytes(builder.ToString()));
                // Only the armored path restores the caller's position; the non-armored path
                // leaves inputStream at its end.
                if (inputStream.CanSeek)
                    inputStream.Position = startPos;
                return stream; ;
            }
            return memStream;
        }

        /// <summary>
        /// Normalizes key input before parsing. A GnuPG keybox becomes the concatenation of its
        /// OpenPGP blobs, and a leading UTF-8 BOM is skipped. Armored text has a leading asterisk
        /// banner replaced by dashes and its header blank lines repaired, while binary data comes
        /// back as the in-memory copy.
        /// </summary>
        internal static Stream CleanGnuPGBackupKeys(Stream inputStream)
        {
            LargeMemStream memStream = createMemoryStream(inputStream);
            int starting = 0;
            // A GnuPG keybox (pubring.kbx) holds its OpenPGP key blocks one after another.
            if (memStream.Length > 12 && KBX.KBXFirstBlob.IsKbx(memStream))
            {
                memStream.Position = 0;
                // The first blob is the keybox header; skipping its length puts the stream at the
                // first data blob.
                memStream.Position = new KBX.KBXFirstBlob(memStream).Length;
                MemoryStream keyBlocks = new MemoryStream();
                KBX.KBXDataBlob blob;
                // Reading stops at the end of the data or when no further blob can be read; blobs
                // of any other type are dropped.
                while (memStream.Position < memStream.Length && (blob = KBX.KBXDataBlob.ReadFromStream(memStream)) != null)
                {
                    if (blob.BlobType == KBX.KBXBlobType.OpenPGP)
                        keyBlocks.Write(blob.Blob, 0, blob.Blob.Length);
                }
                keyBlocks.Position = 0;
                return keyBlocks;
            }
            memStream.Position = 0;
            // check for UTF8 preface
            Array.Copy(memStream.ToArray(), BaseLib.bom, Encoding.UTF8.GetPreamble().Length);

            if (ArrayEquals(Encoding.UTF8.GetPreamble(), BaseLib.bom))
            { // the straem has utf8 preface
                // Reading the preamble bytes moves past the BOM, so detection and copying start at
                // the first real character.
                memStream.Read(BaseLib.bom, 0, Encoding.UTF8.GetPreamble().Length);
                starting = Encoding.UTF8.GetPreamble().Length;
            }

            if (PgpUtilities.GetDecoderStream(memStream) is Org.BouncyCastle.Bcpg.ArmoredInputStream)
            { // Check to see if we have a GPG binary file or a ascii file
                Stream rTnS = null;

                // prevPos keeps the post-BOM position so the unmodified stream can be handed back
                // if no dashes follow the asterisks.
                memStream.Position = starting;
                MemoryStream dIS = new MemoryStream();
                long prevPos = memStream.Position;

                // Replace the pgp keys identification string with dashes
                int cT = memStream.ReadByte();
                // Leading spaces are skipped and are not copied to the output.
                while (cT == 0x20)
                { // 0x20 = SPACE
                    cT = memStream.ReadByte();
                }
                int nextByte = memStream.ReadByte();
                int nextbyte2 = memStream.ReadByte();
                if (cT == 0x2A && nextByte == 0x2A && nextbyte2 == 0x2A)
                { // 0x2A = *
                    // Slides a three-byte window forward until it holds three dashes, discarding
                    // everything before it. Example: "***x*** -----BEGIN" stops after the third
                    // dash; "---" is written and then the rest, "--BEGIN...", giving
                    // "-----BEGIN...".
                    while (!(cT == 0x2D && nextByte == 0x2D && nextbyte2 == 0x2D))
                    { // 0x2D = -
                        cT = nextByte;
                        nextByte = nextbyte2;
                        nextbyte2 = memStream.ReadByte();
                        // If the data ends before three dashes are seen, the original stream is
                        // returned unchanged, positioned just after any BOM.
                        if (nextbyte2 == -1)
                        {
                            memStream.Position = prevPos;
                            return memStream;
                        }
                    }
                    dIS.WriteByte(0x2D);
                    dIS.WriteByte(0x2D);
                    dIS.WriteByte(0x2D);
                    while ((cT = memStream.ReadByte()) != -1)
                    {
                        dIS.WriteByte((byte)cT);
                    }
                   
                }
                else
                {
                    // Without an asterisk prefix, the three bytes already read are written back
                    // before the rest is copied, so only leading spaces are lost.
                    dIS.WriteByte((byte)cT);
                    dIS.WriteByte((byte)nextByte);
                    dIS.WriteByte((byte)nextbyte2);
                    Org.BouncyCastle.Utilities.IO.Streams.PipeAll(memStream, dIS);
                }
                // Decodes exactly the bytes written; since dIS was only ever written to, its
                // Position equals its length.
                String myTempBuffer = BaseLib.AsciiGetString(dIS.ToArray(), (int)dIS.Position);
                // Unlike CleanAsciiStream, lone CR or LF are not converted to the platform newline
                // here, so the header scan below matches only line breaks already in the platform
                // form.
                myTempBuffer = myTempBuffer.Replace("\r\r\n", BaseLib.GetNewLine());
                if (myTempBuffer.IndexOf("Comment") != -1 || myTempBuffer.IndexOf("Version") != -1)
                    myTempBuffer = myTempBuffer.Replace("\r\n\r\n", BaseLib.GetNewLine());

                int startIndexOfString = 0;
                String newline = BaseLib.GetNewLine();
                // Same header repair as in CleanAsciiStream: a blank line is inserted after a
                // Comment or Version line that lacks one.
                for (; myTempBuffer.IndexOf("Comment", startIndexOfString) != -1 || myTempBuffer.IndexOf("Version", startIndexOfString) != -1; startIndexOfString++)
                {
                    if (myTempBuffer.IndexOf("Comment", startIndexOfString) != -1)
                    {
                        startIndexOfString = myTempBuffer.IndexOf("Comment", startIndexOfString);
                        int j = myTempBuffer.IndexOf(newline, myTempBuffer.IndexOf("Comment", startIndexOfString) + 1);
                        if (!myTempBuffer.Substring(j + newline.Length, newline.Length).Equals(newline))
                            myTempBuffer = myTempBuffer.Substring(0, j + newline.Length) + newline + myTempBuffer.Substring(j + newline.Length);
                    }
                    else
                    {
                        int j = myTempBuffer.IndexOf(newline, myTempBuffer.IndexOf("Version", startIndexOfString) + 1);
                        startIndexOfString = myTempBuffer.IndexOf("Version", startIndexOfString);
                        if (!myTempBuffer.Substring(j + newline.Length, newline.Length).Equals(newline))
                            myTempBuffer = myTempBuffer.Substring(0, j + newline.Length) + newline + myTempBuffer.Substring(j + newline.Length);
                    }
                }


                String newLine = CalvoRia.BC.BaseLib.GetNewLine();
                StringBuilder builder = new StringBuilder();
                StringReader reader = new StringReader(myTempBuffer);
                // This final loop does turn line breaks of any form into the platform newline, and
                // it drops a trailing one.
                String line = reader.ReadLine();
                do
                {
                    builder.Append(line);
                    line = reader.ReadLine();
                    if (line != null)
                        builder.Append(newLine);
                } while (line != null);

                rTnS = new MemoryStream(BaseLib.AsciiGetBytes(builder.ToString()));
                return rTnS;
            }
            // Non-armored input, such as a binary keyring, is returned as the in-memory copy
            // without other changes.
            return memStream;
        }
        /// <summary>
        /// Copies inputStream from its current position to its end into a new LargeMemStream and
        /// rewinds the copy to 0; the source is left at its end.
        /// </summary>
        private static LargeMemStream createMemoryStream(Stream inputStream)
        {
            LargeMemStream memStream = new LargeMemStream();
            PipeAll(inputStream, memStream);
            memStream.Position = 0L;
            return memStream;
        }

        /// <summary>
        /// Copies until Read returns 0, through a 1 MiB buffer; neither stream is rewound, flushed
        /// or closed here.
        /// </summary>
        internal static void PipeAll (Stream inStr, Stream outStr) {
            byte[] bf = new byte[BaseLib.DEFAULT_BUFFER_SIZE];
            int numRead;
            while ((numRead = inStr.Read(bf, 0, bf.Length)) > 0)
            {
                 outStr.Write(bf, 0, numRead);
          }
        }

        internal static PgpPrivateKey GetPrivateKey(PgpSecretKeyRingBundle pgpSec, long keyID, String password)
        {
            if (password == null)
                password = String.Empty;
            // keyID 0 means no key was named, so rings and keys are scanned in bundle order, and
            // the first encryption-capable key that the password unlocks is returned.
            if (keyID == 0)
            {
                WrongPasswordException thrownException = null;
                // if the key wasn't given get the first not null key
                foreach (PgpSecretKeyRing kRing in pgpSec.GetKeyRings())
                {
                    foreach (PgpSecretKey sKey in kRing.GetSecretKeys())
                    {
                        if (sKey.PublicKey.IsEncryptionKey)
                        {
                            try
                            {
                                return ExtractPrivateKey(sKey, password);
                            }
                            catch (WrongPasswordException w)
                            {
                                // trows very rarely, we need to process this and check if some other key unlocks. - issue with sha1 bits tamper wrongly reported
                                thrownException = w;
                                continue; // ignore password exception and take another 
                            }
                        }
                    }
                }
                // Thrown only when every encryption key tried failed with a wrong password; if the
                // bundle has no encryption key at all, control falls through.
                if (thrownException != null)
                    throw thrownException;
            }
            // A bundle built from a certificate is answered from its first ring's master secret
            // key, whatever keyID holds.
            if (pgpSec is PgpSecretKeyRingBundleX509)
            {  // if the data is given from certificate
                foreach (PgpSecretKeyRing kRing in pgpSec.GetKeyRings())
                { // only one key
                    return ExtractPrivateKey(kRing.GetSecretKey(), password);
                }
            }
            // For an ordinary bundle, an unknown keyID returns null rather than throwing. This
            // includes 0 after a scan that found no encryption key.
            if ((pgpSec.GetSecretKey(keyID) == null))
                return null;
            return ExtractPrivateKey(pgpSec.GetSecretKey(keyID), password);
        }


        /// <summary>
        /// A BouncyCastle PgpException whose message starts with "checksum mismatch", in any case,
        /// is reported as WrongPasswordException. Other PgpExceptions are converted through
        /// newPGPException, and exceptions of other types pass through unchanged.
        /// </summary>
        internal static PgpPrivateKey ExtractPrivateKey(PgpSecretKey pgpSec, String privateKeyPassword)
        {
            PgpPrivateKey privateKey = null;
            try
            {
                if (privateKeyPassword == null)
                    privateKeyPassword = string.Empty;
                privateKey = pgpSec.ExtractPrivateKey(privateKeyPassword.ToCharArray());
            }
            catch (PgpException e)
            {
                if (e.Message.ToLower().StartsWith("checksum mismatch"))
                {
                    throw new WrongPasswordException("Secret key password is incorrect", e);
                }
                else
                    throw BaseLib.newPGPException(e);
            }
            return privateKey;
        }

        /// <summary>
        /// A null stream is allowed and ignored.
        /// </summary>
        internal static void CloseStream(Stream s)
        {
            if (s != null)
                s.Close();
        }

        /// <summary>
        /// Disposes the stream and swallows an IOException raised while closing; other exceptions
        /// still propagate.
        /// </summary>
        internal static void CloseAsciiStream(Stream s)
        {
            try
            {
                if (s != null)
                {
                    using (s)
                    {
                    }
                }
            }
            catch (IOException)
            { // we are done, nothing to do here. (don't know why this wasn't handled either in BC or MS/Jscharp)
            }
        }

        /// <summary>
        /// Writes mem's buffer only from 0 to Position, not to its Length, so the caller must leave
        /// Position at the end of the data.
        /// </summary>
        internal static void WriteLiteralData(Stream lOut, MemoryStream mem) {
            lOut.Write(mem.GetBuffer(), 0, (int)mem.Position);
        }

        /// <summary>
        /// True only for a non-empty string made entirely of base64 letters, '=' padding or CR and
        /// LF.
        /// </summary>
        private static bool IsPossiblyBase64 (string s)
        { // copied from BC
            if (string.IsNullOrEmpty(s))
                return false;
            for (int i = 0; i < s.Length; i++) {
                if (!IsPossiblyBase64((int)s[i]))
                    return false;
            }
            return  true;
        }

        /// <summary>
        /// Accepts only the base64 alphabet, '=' and CR or LF; a single space or tab makes the
        /// whole string fail.
        /// </summary>
        private static bool IsPossiblyBase64(int ch)
        {
            // copied from BC
            return (ch >= 'A' && ch <= 'Z')
                || (ch >= 'a' && ch <= 'z')
                || (ch >= '0' && ch <= '9')
                || (ch == '+')
                || (ch == '/')
                || (ch == '=')
                || (ch == '\r')
                || (ch == '\n');
        }

        /// <summary>
        /// Decides whether the argument is key text or a file path. Text containing "BEGIN", "PGP"
        /// and "END" anywhere, in any case, or 256 or more base64 characters, becomes a UTF-8
        /// memory stream; otherwise an existing path of at most 260 characters is opened for
        /// reading. E.g. "keys/pub.asc" opens that file, while a 200-character base64 string with
        /// no such file throws FileNotFoundException.
        /// </summary>
        internal static Stream ReadFileOrAsciiString(String inputFile, String variableName)
        {
            if (!String.IsNullOrEmpty(inputFile))
            {
                if ((inputFile.IndexOf("BEGIN", BaseLib.INVARIANT_CULTURE) != -1
                   && inputFile.IndexOf("PGP", BaseLib.INVARIANT_CULTURE) != -1
                   && inputFile.IndexOf("END", BaseLib.INVARIANT_CULTURE) != -1)
                   || (inputFile.Length >= (32 * 8) && BaseLib.IsPossiblyBase64(inputFile)))
                {
                    return new MemoryStream(UTF8GetBytes(inputFile));
                }
                else if (inputFile.Length <= BaseLib.MAX_FILENAME_LENGTH && File.Exists(inputFile))
                {
                    return File.OpenRead(inputFile);
                }
                // The message shows the path resolved against the current directory, not the raw
                // argument.
                throw new FileNotFoundException(String.Format("File not found at the specified location: {0}", new FileInfo(inputFile).FullName));
            }
            throw new ArgumentNullException(variableName);
        }


        /// <summary>
        /// These AsciiGetString overloads decode UTF-8. This one takes the whole contents via
        /// ToArray regardless of Position, unlike UTF8GetString(MemoryStream).
        /// </summary>
        internal static String AsciiGetString(MemoryStream mem)
        {
            byte[] bytearray = mem.ToArray();
            return Encoding.UTF8.GetString(bytearray, 0, bytearray.Length);
        }

        internal static String AsciiGetString(byte[] buffer)
        {
            return Encoding.UTF8.GetString(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Decodes only the first length bytes of buffer.
        /// </summary>
        internal static String AsciiGetString(byte[] buffer, int length)
        {
            return Encoding.UTF8.GetString(buffer, 0, length);
        }

        /// <summary>
        /// These factories return generic List and Dictionary instances behind the non-generic
        /// IList and IDictionary interfaces; the dictionaries throw on a duplicate or null key in
        /// Add.
        /// </summary>
        internal static IList CreateArrayList()
        {
            return new List<object>();
        }


        internal static IList CreateArrayList(int capacity)
        {
            return new List<object>(capacity);
        }


        /// <summary>
        /// Presizes the list to collection.Count and copies the elements in enumeration order.
        /// </summary>
        internal static IList CreateArrayList(ICollection collection)
        {

            IList result = new List<object>(collection.Count);
            foreach (object elem in collection)
            {
                result.Add(elem);
            }
            return result;
        }

        internal static IList CreateArrayList(IEnumerable collection)
        {
            
            IList result = new List<object>();
            foreach (object elem in collection)
            {
                result.Add(elem);
            }
            return result;
        }

        internal static IDictionary CreateHashtable()
        {
            return new Dictionary<object, object>();
        }

        internal static IDictionary CreateHashtable(int capacity)
        {
            return new Dictionary<object, object>(capacity);
        }


        /// <summary>
        /// Shallow copy: keys and values are shared with the source dictionary.
        /// </summary>
        internal static IDictionary CreateHashtable(IDictionary dictionary)
        {
            IDictionary result = new Dictionary<object, object>(dictionary.Count);
            foreach (DictionaryEntry entry in dictionary)
            {
                result.Add(entry.Key, entry.Value);
            }
            return result;
        }

        /// <summary>
        /// Casts each element to T, so an element of another type throws InvalidCastException. For
        /// an IList argument, the compiler picks this overload over the ICollection one.
        /// </summary>
        internal static T[] ToArray<T>(IList list)
        {
            T[] result = new T[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                result[i] = (T)list[i];
            }
            return result;
        }

        internal static byte[] UTF8GetBytes(String s)
        {
            return Encoding.UTF8.GetBytes(s);
        }

        /// <summary>
        /// Decodes bytes 0 to Position straight from the underlying buffer, so data after Position
        /// is ignored.
        /// </summary>
        internal static String UTF8GetString(MemoryStream mem)
        {
            return Encoding.UTF8.GetString(mem.GetBuffer(), 0, (int)mem.Position);
        }

        internal static String UTF8GetString(byte[] bytes)
        {
            return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Builds a non-critical notation, not human-readable, whose value is the given bytes as
        /// they are (4 flag bytes, the name and value lengths, the name, the value), so binary data
        /// such as a DER certificate is kept intact.
        /// </summary>
        internal static Org.BouncyCastle.Bcpg.Sig.NotationData CreateBinaryNotationData(String name, byte[] value)
        {
            byte[] nameBytes = UTF8GetBytes(name);
            // Each length is written as two big-endian bytes, so only its low 16 bits are kept;
            // e.g. a 1,234-byte certificate gives 0x04, 0xD2.
            byte[] header = { 0, 0, 0, 0, (byte)(nameBytes.Length >> 8), (byte)nameBytes.Length, (byte)(value.Length >> 8), (byte)value.Length };
            return new Org.BouncyCastle.Bcpg.Sig.NotationData(false, false, Org.BouncyCastle.Utilities.Arrays.ConcatenateAll(header, nameBytes, value));
        }

        /// <summary>
        /// One output byte per char: ASCII characters keep their code and others become '?', e.g.
        /// "é" gives 0x3F and a surrogate pair gives two '?' bytes.
        /// </summary>
        internal static byte[] AsciiGetBytes(String s)
        {
            byte[] result = new byte[s.Length];
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch <= 127)
                {
                    result[i] = (byte)ch;
                }
                else
                {
                    result[i] = (byte)'?';
                }
            }
            return result;
        }

        /// <summary>
        /// Appends in array order; destination is not cleared first.
        /// </summary>
        internal static void AddRange(IList destination, object[] source)
        {
            
            foreach (object o in source)
            {
                destination.Add(o);
            }
        }

        /// <summary>
        /// Enumerates the collection into an array sized to its Count, casting each element to T.
        /// </summary>
        internal static T[] ToArray<T>(ICollection list)
        {
            T[] result = new T[list.Count];
            IEnumerator e = list.GetEnumerator();
            int i = 0;
            while (e.MoveNext())
            {
                result[i] = (T)e.Current;
                i++;
            }
            return result;
        }

        /// <summary>
        /// The Parse methods match whole names, ignoring case, and throw ArgumentException for
        /// anything else, including null, which equals no name. E.g. "bzip2" gives BZip2, while
        /// "BZIP" throws.
        /// </summary>
        internal static CompressionAlgorithmTag ParseCompressionAlgorithm(string compressionAlgorithmType)
        {
            string type = compressionAlgorithmType;
            if ("ZLIB".Equals(type, INVARIANT_CULTURE))
                return CompressionAlgorithmTag.ZLib;
            if ("ZIP".Equals(type, INVARIANT_CULTURE))
                return CompressionAlgorithmTag.Zip;
            if ("UNCOMPRESSED".Equals(type, INVARIANT_CULTURE))
                return CompressionAlgorithmTag.Uncompressed;
            if ("BZIP2".Equals(type, INVARIANT_CULTURE))
                return CompressionAlgorithmTag.BZip2;
            throw new ArgumentException("Wrong value for parameter compressionAlgorithm : " + compressionAlgorithmType + ". Must be one of ZLIB, ZIP, UNCOMPRESSED, BZIP2");
        }


        /// <summary>
        /// "sha256" gives Sha256, while "SHA-256" with a hyphen matches nothing and throws.
        /// </summary>
        internal static HashAlgorithmTag ParseHashAlgorithm(string hashingAlgorithmType)
        {
            string type = hashingAlgorithmType;
            if ("SHA512".Equals(type, INVARIANT_CULTURE))
                return HashAlgorithmTag.Sha512;
            if ("SHA384".Equals(type, INVARIANT_CULTURE))
                return HashAlgorithmTag.Sha384;
            if ("SHA256".Equals(type, INVARIANT_CULTURE))
                return HashAlgorithmTag.Sha256;
            if ("SHA224".Equals(type, INVARIANT_CULTURE))
                return HashAlgorithmTag.Sha224;
            if ("SHA1".Equals(type, INVARIANT_CULTURE))
                return HashAlgorithmTag.Sha1;
            if ("MD5".Equals(type, INVARIANT_CULTURE))
                return HashAlgorithmTag.MD5;
            if ("RIPEMD160".Equals(type, INVARIANT_CULTURE))
                return HashAlgorithmTag.RipeMD160;
            if ("MD2".Equals(type, INVARIANT_CULTURE))
                return HashAlgorithmTag.MD2;
            throw new ArgumentException("Wrong value for parameter hashingAlgorithm : " + hashingAlgorithmType + ". Must be one of SHA256, SHA384, SHA512, SHA224, SHA1, MD5, RIPEMD160, MD2");
        }

        /// <summary>
        /// Names use underscores: "aes_256" gives Aes256, while "AES256" throws.
        /// </summary>
        internal static SymmetricKeyAlgorithmTag ParseSymmetricAlgorithm(string symmetricAlgorithmType)
        {
            
            if ("TRIPLE_DES".Equals(symmetricAlgorithmType, INVARIANT_CULTURE))
                return SymmetricKeyAlgorithmTag.TripleDes;
            if ("CAST5".Equals(symmetricAlgorithmType, INVARIANT_CULTURE))
                return SymmetricKeyAlgorithmTag.Cast5;
            if ("BLOWFISH".Equals(symmetricAlgorithmType, INVARIANT_CULTURE))
                return SymmetricKeyAlgorithmTag.Blowfish;
            if ("AES_128".Equals(symmetricAlgorithmType, INVARIANT_CULTURE))
                return SymmetricKeyAlgorithmTag.Aes128;
            if ("AES_192".Equals(symmetricAlgorithmType, INVARIANT_CULTURE))
                return SymmetricKeyAlgorithmTag.Aes192;
            if ("AES_256".Equals(symmetricAlgorithmType, INVARIANT_CULTURE))
                return SymmetricKeyAlgorithmTag.Aes256;
            if ("TWOFISH".Equals(symmetricAlgorithmType, INVARIANT_CULTURE))
                return SymmetricKeyAlgorithmTag.Twofish;
            if ("DES".Equals(symmetricAlgorithmType, INVARIANT_CULTURE))
                return SymmetricKeyAlgorithmTag.Des;
            if ("IDEA".Equals(symmetricAlgorithmType, INVARIANT_CULTURE))
                return SymmetricKeyAlgorithmTag.Idea;
            if ("SAFER".Equals(symmetricAlgorithmType, INVARIANT_CULTURE))
                return SymmetricKeyAlgorithmTag.Safer;
            throw new ArgumentException("Wrong value for parameter symmetricAlgorithmType : " + symmetricAlgorithmType + ". Must be one of TRIPLE_DES, CAST5, BLOWFISH, AES_128, AES_192, AES_256, TWOFISH, IDEA, DES, SAFER");
        }

    }

}
