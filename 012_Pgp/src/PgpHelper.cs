/*
 * Reads OpenPGP public and secret key ring bundles from streams. When armored input yields no key
 * ring it falls back to other formats: an X.509 certificate for public keys, a PKCS#12 store for
 * secret keys, and finally an empty bundle. Input is first buffered and passed through
 * NormalizeArmor, which can cut text before the armor and reformats armor header lines before
 * BouncyCastle's decoder sees it. FindPrivateKey and ExtractPrivateKey then unlock a private key
 * from a secret bundle and map library errors to the program's own exceptions. The remaining
 * static methods are small stream, text and non-generic collection conversions.
 */
using System;

using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Pkix;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Utilities.IO;

using System.IO;
using CalvoRia.Pgp.Exceptions;

/// <summary>
/// Implements the specific helper methods of the WinRT platform
/// </summary>
internal sealed class PgpHelper
{

    
    /// <summary>
    /// Copies the whole buffer whatever the old stream's Position is; the clone starts at position
    /// 0, shares no storage with the old stream, and as a byte-array-backed MemoryStream it cannot
    /// grow past that length.
    /// </summary>
    internal static MemoryStream CloneStream(MemoryStream old)
    {
        return new MemoryStream(old.ToArray());
    }

    /// <summary>
    /// Returns the platform specific new line symbol(s).
    /// Needed by keys related classes to write out ASCII armored files in a correct format.
    /// </summary>
    internal static String NewLine()
    {
        return System.Environment.NewLine;
    }

    /// <summary>
    /// Returns e itself when it already is the program's exception type; otherwise the new
    /// exception carries e's message and e's inner exception, not e itself, so e's own stack trace
    /// is not kept.
    /// </summary>
    internal static CalvoRia.Pgp.PGPException ToPgpException(PgpException e)
    {
        if (e is CalvoRia.Pgp.PGPException) {
            return (e as CalvoRia.Pgp.PGPException);
        }

        return new CalvoRia.Pgp.PGPException(e.Message, e.InnerException);
    }

    /// <summary>
    /// Builds a one-key OpenPGP secret ring from the first key entry of a PKCS#12 store. The
    /// store's passphrase is reused to protect the new secret key with CAST5, and the certificate's
    /// first CN becomes the user ID, or the empty string when the subject has none.
    /// </summary>
    private static PgpSecretKeyRingBundle GenerateSecretKeyRingFromPkcs12File(Stream fs, String importedKeyPassphrase)
    {
        // A null passphrase is treated as empty so the ToCharArray calls below always have a
        // string to work on.
        if (importedKeyPassphrase == null)
        {
            importedKeyPassphrase = String.Empty;
        }

        Pkcs12Store store = new Pkcs12Store(fs, importedKeyPassphrase.ToCharArray());
        System.Collections.IEnumerator en = store.Aliases.GetEnumerator();

        AsymmetricKeyEntry privateKey = null;
        String keyEntryAlias = String.Empty;
        String subjectCN = String.Empty;

        // Aliases are visited in store order and the loop stops at the first key entry;
        // certificate-only entries are skipped, so a store holding several keys contributes only
        // one.
        while (en.MoveNext())
        {
            keyEntryAlias = ((String)en.Current);
            if (store.IsKeyEntry(keyEntryAlias))    // we want the private key
            {

                privateKey = store.GetKey(keyEntryAlias);

                X509CertificateEntry certEntry = store.GetCertificate(keyEntryAlias);

                System.Collections.IList values = certEntry.Certificate.SubjectDN.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.CN);
                
                
                if (values.Count > 0)
                {
                    subjectCN = (String)values[0];
                }
                
                break;
            }
        }


        if (privateKey == null)
        {
            throw new WrongPrivateKeyException("Private key not found");
        }

        // Only RSA keys in CRT form are accepted; any other key type is rejected here.
        if (!(privateKey.Key is RsaPrivateCrtKeyParameters))
        {
            throw new WrongPrivateKeyException("Unknown private key type: " + privateKey.Key);
        }

        RsaPrivateCrtKeyParameters rsaPrivateKey        = privateKey.Key as RsaPrivateCrtKeyParameters;
        // The public half is rebuilt from the private key's modulus and public exponent, so no
        // separate public key from the certificate is needed.
        RsaKeyParameters rsaPublicKeyParams             = new RsaKeyParameters(false, rsaPrivateKey.Modulus, rsaPrivateKey.PublicExponent);
        RsaPrivateCrtKeyParameters rsaPrivateKeyParams  = new RsaPrivateCrtKeyParameters(rsaPrivateKey.Modulus, rsaPrivateKey.PublicExponent, rsaPrivateKey.Exponent, rsaPrivateKey.P,
                                rsaPrivateKey.Q, rsaPrivateKey.DP, rsaPrivateKey.DQ, rsaPrivateKey.QInv);

        AsymmetricCipherKeyPair rsaKeyPair =
                new AsymmetricCipherKeyPair(rsaPublicKeyParams, rsaPrivateKeyParams);

        // The creation time is DateTime.UtcNow, and since OpenPGP key IDs depend on the creation
        // time, importing the same PKCS#12 file twice yields key rings with different key IDs.
        PgpKeyPair keyPair =
                new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, rsaKeyPair, DateTime.UtcNow);


        String identity = subjectCN;

        PgpSignatureSubpacketGenerator signhashgen = new PgpSignatureSubpacketGenerator();
        // The hashed subpackets mark the single user ID as the primary one.
        signhashgen.SetPrimaryUserId(false, true);
        PgpSignatureSubpacketVector packetVector = signhashgen.Generate();

    PgpKeyRingGenerator pkrGen
        = new PgpKeyRingGenerator(PgpSignature.DefaultCertification, keyPair, identity,SymmetricKeyAlgorithmTag.Cast5, importedKeyPassphrase.ToCharArray(), true, packetVector, null, new SecureRandom());

        PgpSecretKeyRing secKeyRing = pkrGen.GenerateSecretKeyRing();

        // The ring is re-encoded into this bundle type; FindPrivateKey checks for it to return the
        // first key whatever key ID is requested.
        return new SecretKeyRingBundleFromBytes(secKeyRing.GetEncoded());
    }

    /// <summary>
    /// Wraps the RSA public key of an X.509 certificate as an OpenPGP public key dated at the
    /// certificate's NotBefore, so the same certificate always maps to the same key ID. A null
    /// parse result becomes a CertificateException, which ReadKeyRingBundle catches.
    /// </summary>
    internal static PgpPublicKeyRingBundle ReadPublicKeyRingBundleFromCertificate(Stream cer)
    {
        X509CertificateParser parser    = new X509CertificateParser();
        X509Certificate cert            = parser.ReadCertificate(cer);
        if (cert == null)
        {
            throw new Org.BouncyCastle.Security.Certificates.CertificateException();
        }

        AsymmetricKeyParameter ibePublicParameters = cert.GetPublicKey();

        if (ibePublicParameters is RsaKeyParameters)
        {
            PgpPublicKey pkParams = new PgpPublicKey(PublicKeyAlgorithmTag.RsaGeneral, ibePublicParameters, cert.NotBefore);

            PgpPublicKeyRing ring   = new PgpPublicKeyRing(pkParams.GetEncoded());
            return new PublicKeyRingBundleFromBytes(ring.GetEncoded());
        }

        throw new Org.BouncyCastle.Security.Certificates.CertificateException("Only RSA keys are supported in encoded certificates.");
    }

    /// <summary>
    /// Reads the first non-empty public key ring bundle from armored or binary input. For armored
    /// input, each armored block is tried in turn until one yields keys or a parse error stops the
    /// scan; if none does, the raw bytes are retried as an X.509 certificate, and an empty bundle
    /// is returned when that fails too.
    /// </summary>
    internal static PgpPublicKeyRingBundle ReadKeyRingBundle(Stream stream)
    {
        Stream bufferStream = new MemoryStream();
        // Seekable streams are used as they are and rewound to 0; others are copied into memory so
        // the fallback below can reread the bytes from the start.
        if(stream.CanSeek)
        {
            bufferStream        = stream;
        } 
        else
        {
            CopyStream(stream, bufferStream);
        }

        bufferStream.Position   = 0;
        stream                  = bufferStream;
        // NormalizeArmor reads the buffer to its end and returns a new stream, which is why
        // bufferStream is rewound again before the certificate fallback.
        stream = NormalizeArmor(stream);
        stream  = PgpUtilities.GetDecoderStream(stream);
        if (stream is ArmoredInputStream)
        {
            ArmoredInputStream aIn = (ArmoredInputStream)stream;

            // An empty bundle without errors moves on to the next armored block; a parse error
            // ends the scan and leads to the certificate fallback.
            while (!aIn.IsEndOfStream())
            {
                PgpPublicKeyRingBundle bundle = null;
                bool hasErrors = false;
                bundle = CreateKeyRingFromStream(aIn, out hasErrors);

                if (bundle.Count > 0)
                {
                    return bundle;
                }

                if (hasErrors)
                {
                    break;
                }
            }
        }
        else
        {
            bool hadErrors = false;
            // Binary input returns whatever was parsed, even an empty bundle, without trying the
            // certificate fallback.
            return CreateKeyRingFromStream(stream, out hadErrors);
        }

        bufferStream.Position   = 0;
        stream                  = bufferStream;
        try{
            return ReadPublicKeyRingBundleFromCertificate(stream);
        }
        catch (Org.BouncyCastle.Security.Certificates.CertificateException)
        {
          
        }
        
        //If we ever get here, it's an empty or invalid keyring being imported 
        //but for the time being we fix this by constructing an empty keyring...
        return new PgpPublicKeyRingBundle(NewList());
    }

    /// <summary>
    /// Collects the public key rings read from the stream into a dictionary keyed by master key ID,
    /// so a ring whose key ID was already seen is dropped and the first copy wins. A
    /// KeyRingParseException ends reading early and sets hadErrors, and the rings read before it
    /// are still returned.
    /// </summary>
    static PgpPublicKeyRingBundle CreateKeyRingFromStream(Stream stream, out bool hadErrors)
    {
        hadErrors               = false;
        PacketReader factory    = new PacketReader(stream);

        factory.SetEofOnMarkers(true);

        System.Collections.IDictionary pubKeys = new System.Collections.Generic.Dictionary<object, object>();

        try{

            while (true)
            {

                Object obj = factory.gu();
                if (obj == null)
                {
                    break;
                }

                PgpPublicKeyRing keyring = obj as PgpPublicKeyRing;
                // Objects other than public key rings are ignored here.
                if (keyring != null && !pubKeys.Contains(keyring.GetPublicKey().KeyId))
                {
                    pubKeys.Add(keyring.GetPublicKey().KeyId, keyring);
                }

            }

        }catch(KeyRingParseException)
        {
            hadErrors   = true;
        }          

        return new PgpPublicKeyRingBundle(pubKeys.Values);
    }

    /// <summary>
    /// Mirrors ReadKeyRingBundle for secret keys, but its fallback treats the raw bytes as a
    /// PKCS#12 store unlocked with NULL_KEY_PASSPHRASE, which also becomes the passphrase of the
    /// generated OpenPGP key.
    /// </summary>
    internal static PgpSecretKeyRingBundle ReadSecretKeyRingBundle(Stream stream, String NULL_KEY_PASSPHRASE)
    {
        Stream bufferStream = new MemoryStream();
        if (stream.CanSeek)
        {
            bufferStream = stream;
        }
        else
        {
            CopyStream(stream, bufferStream);
        }

        bufferStream.Position = 0;
        stream = bufferStream;

        stream = NormalizeArmor(stream);

        stream = PgpUtilities.GetDecoderStream(stream);
        if (stream is ArmoredInputStream)
        {
            ArmoredInputStream aIn = (ArmoredInputStream)stream;

            while (!aIn.IsEndOfStream())
            {
                PgpSecretKeyRingBundle bundle = null;
                bool hasErrors = false;
                bundle = CreateSecretKeyRingFromStream(aIn, out hasErrors);

                if (bundle.Count > 0)
                {
                    return bundle;
                }

                if (hasErrors)
                {
                    break;
                }
            }
        }
        else
        {

            bool hadErrors = false;
            return CreateSecretKeyRingFromStream(stream, out hadErrors);
        }

        bufferStream.Position   = 0;
        stream                  = bufferStream;

        // IOException and InvalidCastException from the PKCS#12 path give an empty bundle; other
        // exceptions propagate to the caller.
        try
        {
            return GenerateSecretKeyRingFromPkcs12File(stream, NULL_KEY_PASSPHRASE);
        }
        catch (System.IO.IOException)
        {
        }catch(System.InvalidCastException)
        {
            //Wrong certificate passed. 
        }

        //If we ever get here, it's an empty or invalid keyring being imported 
        //but for the time being we fix this by constructing an empty keyring...
        return new PgpSecretKeyRingBundle(NewList());
    }

    /// <summary>
    /// Unlike the public reader, secret rings are kept in arrival order with no duplicate check,
    /// and the list is passed as is to the bundle constructor.
    /// </summary>
    static PgpSecretKeyRingBundle CreateSecretKeyRingFromStream(Stream stream, out bool hadErrors)
    {
        hadErrors = false;
        PacketReader factory = new PacketReader(stream);

        factory.SetEofOnMarkers(true);

        System.Collections.IList secKeys = new System.Collections.Generic.List<object>();
        try
        {

            while (true)
            {

                Object obj = factory.gu();
                if (obj == null)
                {
                    break;
                }

                PgpSecretKeyRing keyring = obj as PgpSecretKeyRing;
                if (keyring != null)
                {
                    secKeys.Add(keyring);
                }

            }

        }
        catch (KeyRingParseException)
        {
            hadErrors = true;
        }

        return new PgpSecretKeyRingBundle(secKeys);
    }

    /// <summary>
    /// Returns a seekable in-memory copy of the stream's remaining bytes, reshaped when the
    /// BouncyCastle decoder detects armor. Text before the armor is dropped when it starts with
    /// three bytes of value 42, PGP MESSAGE header and footer lines become line breaks, line
    /// endings are made platform-specific, an empty line is forced after each BEGIN and END line,
    /// and the result is re-encoded one byte per character.
    /// </summary>
    internal static Stream NormalizeArmor(Stream stream)
    {
        String outASCIIString;

        Stream bufferStream = ReadBytes(stream);

        // Non-armored input is returned as the buffered copy without further changes.
        if (!(PgpUtilities.GetDecoderStream(bufferStream) is ArmoredInputStream))
        {
            return bufferStream;
        }

        //Reset the position to begin reading the stream from it's start
        bufferStream.Position = 0;

       
        int currentChar;
        int secondChar;
        int thirdChar;
        System.IO.MemoryStream returnString = new System.IO.MemoryStream();
        Stream bufferStream2 = null;

        long initialPosition = bufferStream.Position;
        currentChar = bufferStream.ReadByte();
        // Leading bytes of value 32 are skipped; the next three bytes decide whether a prefix must
        // be cut.
        while (currentChar == 32)
        {
            currentChar     = bufferStream.ReadByte();
        }

        thirdChar       = bufferStream.ReadByte();
        secondChar      = bufferStream.ReadByte();

        bufferStream2   = null;

        if (currentChar == 42 && thirdChar == 42 && secondChar == 42)
        {
            // Slides a three-byte window until three consecutive bytes of value 45; if the stream
            // ends first, the buffer is rewound to its start and returned unchanged, skipping all
            // later reformatting.
            while (currentChar != 45 || (thirdChar != 45 || secondChar != 45))
            {
                currentChar     = thirdChar;
                thirdChar       = secondChar;
                secondChar      = bufferStream.ReadByte();
                
                if (secondChar == -1)
                {
                    bufferStream.Position = initialPosition;
                    return bufferStream;
                }
            }
            // The three matched bytes were consumed by the window, so they are written back before
            // the rest is copied.
            returnString.WriteByte(45);
            returnString.WriteByte(45);
            returnString.WriteByte(45);
                
            while ((currentChar = bufferStream.ReadByte() )!= -1)
            {
                returnString.WriteByte((byte)currentChar);
            }

        }
        else
        {
            // Without the prefix, the three bytes already read are written back in order and the
            // rest is copied; skipped leading bytes of value 32 are not restored.
            returnString.WriteByte((byte)currentChar);
            returnString.WriteByte((byte)thirdChar);
            returnString.WriteByte((byte)secondChar);

            Org.BouncyCastle.Utilities.IO.Streams.PipeAll(bufferStream, returnString);
        }

        // Position equals the written length here, so the whole buffer is decoded.
        outASCIIString = DecodeUtf8Length(returnString.ToArray(), (int)returnString.Position);

        outASCIIString = outASCIIString.Replace("-----BEGIN PGP MESSAGE-----", NewLine());
        outASCIIString = outASCIIString.Replace("-----END PGP MESSAGE-----", NewLine());

        int index       = 0;
        var newLine     = NewLine();
        // CRLF, CR and LF endings all become NewLine(); on Windows, "a\rb\nc" becomes
        // "a\r\nb\r\nc".
        outASCIIString  = outASCIIString.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", newLine);
        // Each pass prefers the next BEGIN marker at or after index over any END marker, and
        // index++ then moves the search one character past the marker just handled so it is not
        // found again.
        for(; outASCIIString.IndexOf("-----BEGIN", index ) != -1 || outASCIIString.IndexOf("-----END", index) != -1; index++)
        {
            if(outASCIIString.IndexOf("-----BEGIN", index) != -1)
            {
                index                   = outASCIIString.IndexOf("-----BEGIN", index);
                // Finds the line break ending the BEGIN line and, if the text after it is not
                // another line break, inserts one; with NewLine() as \n, "-----BEGIN X-----\nAB"
                // becomes "-----BEGIN X-----\n\nAB".
                int indexOfBackSize     = outASCIIString.IndexOf(newLine, outASCIIString.IndexOf("-----BEGIN", index ) +1);
                if(
                    !(outASCIIString.Substring( indexOfBackSize + newLine.Length, newLine.Length)
                    .Equals(newLine)))
                {
                    outASCIIString = outASCIIString.Substring(0, indexOfBackSize + newLine.Length)
                                        + newLine + outASCIIString.Substring(indexOfBackSize + newLine.Length);
                }

            }
            else
            {
                // The END line gets the same treatment; the length check also covers an END line
                // whose single line break ends the text, so "-----END X-----\n" at the very end
                // gains a second line break instead of running Substring past the end.
                int indexOfBackSize = outASCIIString.IndexOf(newLine, outASCIIString.IndexOf("-----END", index) + 1);
                index = outASCIIString.IndexOf("-----END", index);
                if (outASCIIString.Length < indexOfBackSize + 2 * newLine.Length
                    || !(outASCIIString.Substring(indexOfBackSize + newLine.Length, newLine.Length)
                    .Equals(newLine)))
                {
                    outASCIIString = outASCIIString.Substring(0, indexOfBackSize + newLine.Length)
                                        + newLine + outASCIIString.Substring(indexOfBackSize + newLine.Length);
                }
            }
        }
        
        var newLineSeparator = NewLine();

        System.Text.StringBuilder returnAsciiString = new System.Text.StringBuilder();
        System.IO.StringReader sr = new System.IO.StringReader(outASCIIString);
        
        // Rejoins the lines with NewLine(); because ReadLine drops the last line break, the text
        // loses one final line break, for example "a\n\n" becomes "a\n".
        String shorterString = sr.ReadLine();
        do
        {
            returnAsciiString.Append(shorterString);
            shorterString       = sr.ReadLine();
            if (shorterString != null)
            {
                returnAsciiString.Append(newLineSeparator);
            }
        }
        while (shorterString != null);
        
        bufferStream2           = new System.IO.MemoryStream(StringToLatin1Bytes(returnAsciiString.ToString()));

        return bufferStream2;
    }

    /// <summary>
    /// Copies from the stream's current position to its end into a new MemoryStream rewound to 0;
    /// the source stream is left at its end.
    /// </summary>
    private static Stream ReadBytes(Stream stream)
    {
        MemoryStream returnStream = new MemoryStream();
        CopyStream(stream, returnStream);
        returnStream.Position = 0;
        return returnStream;
    }

    /// <summary>
    /// Copies in 1 MiB chunks from the source's current position until Read returns 0; neither
    /// stream is rewound or flushed afterwards.
    /// </summary>
    internal static void CopyStream(Stream from, Stream to)
    {
        byte[] buffer = new byte[1024 * 1024];
        int length;
        while ((length = from.Read(buffer, 0, buffer.Length)) > 0)
        {
            to.Write(buffer, 0, length);
        }
    }

    /// <summary>
    /// A keyID of 0 returns the first secret key, across all rings in bundle order, whose public
    /// key can encrypt. Failing that, a bundle built from a PKCS#12 import returns its first ring's
    /// master key whatever keyID asks for; otherwise the key is looked up by ID, and null comes
    /// back when the bundle has no such key.
    /// </summary>
    internal static PgpPrivateKey FindPrivateKey(PgpSecretKeyRingBundle pgpSec, long keyID, char[] pass)
    {

        if (keyID == 0)
        {
            foreach (PgpSecretKeyRing kRing in pgpSec.GetKeyRings())
            {
                foreach (PgpSecretKey k in kRing.GetSecretKeys())
                {
                    if (k.PublicKey.IsEncryptionKey)
                    {
                        return PgpHelper.ExtractPrivateKey(k, new String(pass));
                    }
                }
            }

        }

        if (pgpSec is SecretKeyRingBundleFromBytes)
        {
            foreach (PgpSecretKeyRing kRing in pgpSec.GetKeyRings())
            {
                return PgpHelper.ExtractPrivateKey(kRing.GetSecretKey(), new String(pass));
            }
        }

        PgpSecretKey pgpSecretKey = pgpSec.GetSecretKey(keyID);
        if (pgpSecretKey == null)
        {
            return null;
        }

        return PgpHelper.ExtractPrivateKey(pgpSecretKey, new String(pass));
    }

    /// <summary>
    /// Unlocks the secret key with the passphrase, treating null as empty. A PgpException whose
    /// lower-cased message starts with "checksum mismatch" is reported as WrongPasswordException;
    /// any other PgpException goes through ToPgpException.
    /// </summary>
    internal static PgpPrivateKey ExtractPrivateKey(PgpSecretKey pgpSecretKey, String keyPassPhrase)
    {

        PgpPrivateKey privateKey = null;

        try
        {
            if (keyPassPhrase == null)
            {
                keyPassPhrase = String.Empty;
            }

            privateKey = pgpSecretKey.ExtractPrivateKey(keyPassPhrase.ToCharArray());
        }
        catch (PgpException e)
        {
            if (e.Message.ToLower().StartsWith("checksum mismatch"))
            {
                throw new CalvoRia.Pgp.Exceptions.WrongPasswordException("The provided password was invalid - ", e);
            }

            throw PgpHelper.ToPgpException(e);
        }

        return privateKey;
    }

    /// <summary>
    /// Closes the stream if it is not null; an IOException from Close is swallowed, while other
    /// exception types still propagate.
    /// </summary>
    internal static void CloseQuietly(Stream stream)
    {
        try
        {
            if (stream != null)
                stream.Close();
        }
        catch (System.IO.IOException)
        {
            //Never mind at this point...
        }
    }

    /// <summary>
    /// Writes all of memN's contents, whatever its Position, at stream's current position; memN's
    /// Position is not moved.
    /// </summary>
    internal static void WriteMemoryStream(Stream stream, MemoryStream memN)
    {

        byte[] data = memN.ToArray();
        stream.Write(data, 0, data.Length);
    }

    /// <summary>
    /// Decodes the full buffer as UTF-8 whatever the stream's Position is.
    /// </summary>
    internal static String MemoryStreamToUtf8(MemoryStream ms)
    {
        byte[] data = ms.ToArray();
        return System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
    }

    internal static String DecodeUtf8(byte[] bytes)
    {
        return System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);

    }

    /// <summary>
    /// Decodes only the first length bytes; a multi-byte character cut at that boundary decodes as
    /// a replacement character.
    /// </summary>
    internal static String DecodeUtf8Length(byte[] bytes, int length)
    {
        return System.Text.Encoding.UTF8.GetString(bytes, 0, length);
    }

    internal static System.Collections.IList NewList()
    {
        return new System.Collections.Generic.List<object>();
    }

    internal static System.Collections.IList NewListWithCapacity(int capacity)
    {
        return new System.Collections.Generic.List<object>(capacity);
    }

    /// <summary>
    /// Shallow copy in enumeration order into a list sized to Count; later changes to either
    /// collection do not affect the other.
    /// </summary>
    internal static System.Collections.IList CollectionToList(System.Collections.ICollection coll)
    {
        System.Collections.IList arrayList = new System.Collections.Generic.List<object>(coll.Count);
        foreach (var obj in coll)
        {
            arrayList.Add(obj);
        }

        return arrayList;
    }

    internal static System.Collections.IList EnumerableToList(System.Collections.IEnumerable coll)
    {
        System.Collections.IList arrayList = new System.Collections.Generic.List<object>();
        foreach (var obj in coll)
        {
            arrayList.Add(obj);
        }

        return arrayList;
    }

    internal static System.Collections.IDictionary NewDictionary()
    {
        return new System.Collections.Generic.Dictionary<Object, Object>();
    }

    internal static System.Collections.IDictionary NewDictionaryWithCapacity(int capacity)
    {
        return new System.Collections.Generic.Dictionary<Object, Object>(capacity);
    }

    /// <summary>
    /// Shallow copy of every entry; keys and values are the same objects as in hashTable.
    /// </summary>
    internal static System.Collections.IDictionary CopyDictionary(System.Collections.IDictionary hashTable)
    {
        System.Collections.IDictionary newTable = new System.Collections.Generic.Dictionary<object, object>(hashTable.Count);
        foreach (System.Collections.DictionaryEntry entry in hashTable)
        {
            newTable.Add(entry.Key, entry.Value);
        }

        return newTable;
    }

    /// <summary>
    /// Casts each element to T in index order; an element of another type throws
    /// InvalidCastException, and an empty list gives an empty array.
    /// </summary>
    internal static T[] ListToArray<T>(System.Collections.IList list)
    {
        T[] returnArry = new T[list.Count];
        for (int i = 0; i < list.Count; i++)
        {
            returnArry[i] = (T)list[i];
        }

        return returnArry;
    }

    /// <summary>
    /// Same result as MemoryStreamToUtf8.
    /// </summary>
    internal static String MemoryStreamToString(MemoryStream ms)
    {
        byte[] data = ms.ToArray();
        return System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
    }

    internal static String BytesToString(byte[] bytes)
    {
        return System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Maps each UTF-16 char to one byte: values up to 127 are kept and any other char becomes '?',
    /// so "é" gives one '?' and a surrogate pair gives two. The output length always equals
    /// value.Length.
    /// </summary>
    internal static byte[] StringToLatin1Bytes(String value)
    {
        byte[] retV = new byte[value.Length];
        for (var i = 0; i < value.Length; ++i)
        {
            var ch = value[i];
            if (ch <= 127)                          // 7-bits
            {
                retV[i] = (byte)ch;
            }
            else
            {
                retV[i] = (byte)'?';
            }
        }
        return retV;
    }

    internal static void AddRange(System.Collections.IList list, object[] objects)
    {
        foreach (var obj in objects)
        {
            list.Add(obj);
        }
    }

    /// <summary>
    /// The array is sized from Count before enumerating, so the collection must not change while
    /// this runs; elements are cast to T in enumeration order.
    /// </summary>
    internal static T[] CollectionToArray<T>(System.Collections.ICollection coll)
    {
        T[] arr = new T[coll.Count];
        var enumerator = coll.GetEnumerator();
        int index = 0;
        while (enumerator.MoveNext())
        {
            arr[index] = (T)enumerator.Current;
            index++;
        }

        return arr;
    }
}
