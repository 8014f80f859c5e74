/*
 * Static hashing helpers built on BouncyCastle digests. Each algorithm has byte[], string, Stream
 * and FileInfo overloads, plus Hex twins. Each overload constructs a new digest and passes it to
 * the private Digest overloads. Byte arrays and UTF-8 encoded strings go to
 * DigestRunner.ComputeDigestOfData. Streams are fed in 1024-byte chunks and then finished with
 * DigestRunner.ComputeDigest, and files are opened and sent down the stream path. The Hex variants
 * format the raw bytes through ToHexString. The class holds no fields, so calls share no state and
 * need no particular order. CRC-32 has the same overload shape but uses Crc32Calculator instead of
 * an IDigest.
 */
using System;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Utilities.Encoders;
using System.IO;

namespace NCiphers.Hashing
{
    /// <summary>
    /// Callers choose an algorithm in one of two ways. They can pass a HashAlgorithms value to
    /// Digest or CreateDigestAlgorithm, or they can call a named method such as Sha256. For any
    /// given algorithm, both routes construct the same BouncyCastle digest type, so they produce
    /// identical bytes.
    /// </summary>
    public class HashTools
    {
        /// <summary>
        /// Gets hash value of text using selected Message Digest (Hashing) algorithm.
        /// </summary>
        /// <param name="hashFunction">Hashing algorithm to be used in the calculation.</param>
        /// <param name="password">Java-Like string content (.NET string) that should be converted to byte[] array and passed to the hashing algorithm. The length can be arbitrary but at least the result should be at least as the hash length.</param>
        /// <returns>The hash value</returns>
        public static byte[] Digest(HashAlgorithms hashFunction, string password)
        {
            // The string is encoded as UTF-8 before hashing, so non-ASCII text is hashed by its
            // byte form. For example, "héllo" is 5 characters but 6 bytes, because é encodes as
            // two bytes. A null string throws from Encoding.GetBytes.
            return Digest(hashFunction, Encoding.UTF8.GetBytes(password));
        }

        /// <summary>
        /// Returns a new digest that has seen no input, for callers that feed data themselves
        /// through the IDigest API. Every call builds a separate instance, and the caller owns it.
        /// </summary>
        public static IDigest CreateDigestAlgorithm(HashAlgorithms hashFunction)
        {
            // This switch covers the same 15 enum members as the switch in Digest(HashAlgorithms,
            // byte[]). A member added to HashAlgorithms must be added to both switches, or it
            // falls through to the default case and throws.
            switch (hashFunction)
            {
                case HashAlgorithms.GOST:
                    return new Gost3411Digest();
                case HashAlgorithms.MD2:
                    return new MD2Digest();
                case HashAlgorithms.MD5:
                    return new MD5Digest();
                case HashAlgorithms.MD4:
                    return new MD4Digest();
                case HashAlgorithms.RipeMD128:
                    return new RipeMD128Digest();
                case HashAlgorithms.RipeMD160:
                    return new RipeMD160Digest();
                case HashAlgorithms.RipeMD256:
                    return new RipeMD256Digest();
                case HashAlgorithms.RipeMD320:
                    return new RipeMD320Digest();
                case HashAlgorithms.SHA1:
                    return new Sha1Digest();
                case HashAlgorithms.SHA224:
                    return new Sha224Digest();
                case HashAlgorithms.SHA256:
                    return new Sha256Digest();
                case HashAlgorithms.SHA384:
                    return new Sha384Digest();
                case HashAlgorithms.SHA512:
                    return new Sha512Digest();
                case HashAlgorithms.Whirlpool:
                    // The fully qualified name resolves to the BouncyCastle Whirlpool digest. The
                    // Whirlpool helpers further down use the same qualification.
                    return new Org.BouncyCastle.Crypto.Digests.WhirlpoolDigest();
                case HashAlgorithms.Tiger:
                    return new Org.BouncyCastle.Crypto.Digests.TigerDigest();
                default:
                    // Any value without a case throws NotSupportedException, and the message is
                    // the value's ToString. This includes an integer cast to the enum that matches
                    // no member; for such a value ToString gives the number, for example "99".
                    throw new NotSupportedException(hashFunction.ToString());
            }
        }

        /// <summary>
        /// Gets hash value of input using selected Message Digest (Hashing) algorithm.
        /// </summary>
        /// <param name="hashFunction">Hashing algorithm to be used in the calculation.</param>
        /// <param name="input">The input that should be passed the hashing algorithm. The length can be arbitrary but at least the result should be at least as the hash length.</param>
        /// <returns>The hash value</returns>
        public static byte[] Digest(HashAlgorithms hashFunction, byte[] input)
        {
            // Dispatches to the named helpers, so the output length depends on the algorithm. For
            // example, MD5 gives 16 bytes, SHA-1 gives 20, SHA-256 gives 32 and SHA-512 gives 64.
            switch (hashFunction)
            {
                case HashAlgorithms.GOST:
                    // GOST calls the private Digest overload directly instead of GOST(input). Both
                    // build a Gost3411Digest and reach the same code, so the result is the same 32
                    // bytes.
                    return Digest(new Gost3411Digest(), input);
                case HashAlgorithms.MD2:
                    return MD2(input);
                case HashAlgorithms.MD5:
                    return MD5(input);
                case HashAlgorithms.MD4:
                    return MD4(input);
                case HashAlgorithms.RipeMD128:
                    return RipeMD128(input);
                case HashAlgorithms.RipeMD160:
                    return RipeMD160(input);
                case HashAlgorithms.RipeMD256:
                    return RipeMD256(input);
                case HashAlgorithms.RipeMD320:
                    return RipeMD320(input);
                case HashAlgorithms.SHA1:
                    return Sha1(input);
                case HashAlgorithms.SHA224:
                    return Sha224(input);
                case HashAlgorithms.SHA256:
                    return Sha256(input);
                case HashAlgorithms.SHA384:
                    return Sha384(input);
                case HashAlgorithms.SHA512:
                    return Sha512(input);
                case HashAlgorithms.Whirlpool:
                    return Whirlpool(input);
                case HashAlgorithms.Tiger:
                    return Tiger(input);


                default:
                    // Unmatched values fail here the same way as in CreateDigestAlgorithm: the
                    // method throws rather than returning null or an empty array.
                    throw new NotSupportedException(hashFunction.ToString());
            }
        }


        /// <summary>
        /// This is the single place where every *Hex method formats bytes. It writes two hex digits
        /// per byte, so a 32-byte SHA-256 result becomes a 64-character string.
        /// </summary>
        private static String ToHexString(byte[] a)
        {
            return Hex.ToHexString(a);
        }

        #region MessageDigest


        /// <summary>
        /// Hashes the whole array in one call. Every caller in this class passes a newly created
        /// digest, so the digest never carries input from an earlier hash.
        /// </summary>
        private static byte[] Digest(IDigest a, byte[] input)
        {
            return DigestRunner.ComputeDigestOfData(a, input);
        }

        /// <summary>
        /// Encodes the string as UTF-8, the same as Digest(HashAlgorithms, string). Hashing a
        /// string therefore gives the same bytes as hashing its UTF-8 bytes through the byte[]
        /// overloads.
        /// </summary>
        private static byte[] Digest(IDigest a, String input)
        {
            return DigestRunner.ComputeDigestOfData(a, Encoding.UTF8.GetBytes(input));
        }

        /// <summary>
        /// Checks for null before touching the file, then opens it for reading. The using block
        /// closes the file stream whether hashing finishes or throws. OpenRead throws if the file
        /// does not exist or cannot be opened.
        /// </summary>
        private static byte[] Digest(IDigest a, FileInfo file)
        {
            if (file == null) throw new ArgumentNullException("file");
            using (Stream fileStream = file.OpenRead())
            {
                return Digest(a, fileStream);
            }
        }


        /// <summary>
        /// Reads from the stream's current position to its end and leaves the stream open.
        /// Disposing the stream stays the caller's job, except on the FileInfo path, which closes
        /// its own stream.
        /// </summary>
        private static byte[] Digest(IDigest a, Stream input)
        {
            if (input == null) throw new ArgumentNullException("input");
            // The fixed 1024-byte buffer keeps memory use the same for any stream size. If each
            // Read fills the buffer, a 2500-byte stream is fed as 1024, 1024 and 452 bytes.
            byte[] buffer = new byte[1024];
            // Read may return fewer bytes than requested, so only the returned count is used. The
            // loop ends when Read returns 0, which marks the end of the stream.
            int length = input.Read(buffer, 0, 1024);
            while (length > 0)
            {
                // Only the first length bytes are passed, so bytes left over from a longer earlier
                // read are never hashed.
                a.BlockUpdate(buffer, 0, length);
                length = input.Read(buffer, 0, 1024);
            }
            // The digest is finished once, after the last chunk. An empty stream skips the loop,
            // so a digest that has seen no bytes is finished.
            return DigestRunner.ComputeDigest(a);
        }
        #endregion        

        # region HashAlgorithms
        /// <summary>
        /// Gets MD5 hash value in HEX string representation
        /// </summary>
        /// <param name="data">Data to be hashed</param>
        /// <returns>The selected hash</returns>
        public static string MD5Hex(byte[] data)
        {
            // MD5 yields 16 bytes, so every MD5Hex overload returns 32 hex characters.
            return ToHexString(MD5(data));
        }

        public static string MD5Hex(String data)
        {
            // The string form goes through MD5(String), so the text is UTF-8 encoded in the
            // private Digest overload.
            return ToHexString(MD5(data));
        }

        public static string MD5Hex(Stream data)
        {
            return ToHexString(MD5(data));
        }

        public static string MD5Hex(FileInfo file)
        {
            // The FileInfo form opens and closes the file inside Digest(IDigest, FileInfo). The
            // Stream form, by contrast, leaves its stream open.
            return ToHexString(MD5(file));
        }


        /// <summary>
        /// Each call creates its own MD5Digest, so concurrent calls share no digest state.
        /// </summary>
        public static byte[] MD5(byte[] data)
        {
            return Digest(new MD5Digest(), data);
        }

        public static byte[] MD5(String data)
        {
            return Digest(new MD5Digest(), data);
        }

        public static byte[] MD5(Stream data)
        {
            // Consumes the stream to its end. Hashing the same stream again without rewinding it
            // feeds no bytes.
            return Digest(new MD5Digest(), data);
        }

        public static byte[] MD5(FileInfo file)
        {
            return Digest(new MD5Digest(), file);
        }


        /// <summary>
        /// Gets MD4 hash value in HEX string representation
        /// </summary>
        /// <param name="data">Data to be hashed</param>
        /// <returns>The selected hash</returns>
        public static string MD4Hex(byte[] data)
        {
            // MD4 also yields 16 bytes, giving 32 hex characters. Each Hex overload maps directly
            // onto the byte overload of the same input type.
            return ToHexString(MD4(data));
        }

        public static string MD4Hex(String data)
        {
            return ToHexString(MD4(data));
        }

        public static string MD4Hex(Stream data)
        {
            return ToHexString(MD4(data));
        }

        public static string MD4Hex(FileInfo file)
        {
            return ToHexString(MD4(file));
        }

        public static byte[] MD4(byte[] data)
        {
            // As in every algorithm group, the four input forms differ only in which private
            // Digest overload receives the new MD4Digest.
            return Digest(new MD4Digest(), data);
        }

        public static byte[] MD4(String data)
        {
            return Digest(new MD4Digest(), data);
        }

        public static byte[] MD4(Stream data)
        {
            return Digest(new MD4Digest(), data);
        }

        public static byte[] MD4(FileInfo file)
        {
            return Digest(new MD4Digest(), file);
        }



        /// <summary>
        /// Gets MD2 hash value in HEX string representation
        /// </summary>
        /// <param name="data">Data to be hashed</param>
        /// <returns>The selected hash</returns>
        public static string MD2Hex(byte[] data)
        {
            // MD2 produces a 16-byte digest, which is shown as 32 hex characters.
            return ToHexString(MD2(data));
        }

        public static string MD2Hex(String data)
        {
            return ToHexString(MD2(data));
        }

        public static string MD2Hex(Stream data)
        {
            return ToHexString(MD2(data));
        }

        public static string MD2Hex(FileInfo file)
        {
            return ToHexString(MD2(file));
        }


        public static byte[] MD2(byte[] data)
        {
            // Matches the HashAlgorithms.MD2 route, since Digest(HashAlgorithms, byte[]) calls
            // this method for that value.
            return Digest(new MD2Digest(), data);
        }

        public static byte[] MD2(String data)
        {
            return Digest(new MD2Digest(), data);
        }

        public static byte[] MD2(Stream data)
        {
            return Digest(new MD2Digest(), data);
        }

        public static byte[] MD2(FileInfo file)
        {
            return Digest(new MD2Digest(), file);
        }



        /// <summary>
        /// Gets SHA1 hash value in HEX string representation
        /// </summary>
        /// <param name="data">Data to be hashed</param>
        /// <returns>The selected hash</returns>
        public static String Sha1Hex(byte[] data)
        {
            // SHA-1 yields 20 bytes, so these overloads return 40 hex characters.
            return ToHexString(Sha1(data));
        }

        public static String Sha1Hex(String data)
        {
            return ToHexString(Sha1(data));
        }

        public static String Sha1Hex(Stream data)
        {
            return ToHexString(Sha1(data));
        }

        public static String Sha1Hex(FileInfo file)
        {
            return ToHexString(Sha1(file));
        }

        public static byte[] Sha1(byte[] data)
        {
            // This method is the target of the HashAlgorithms.SHA1 case, so both routes share one
            // implementation.
            return Digest(new Sha1Digest(), data);
        }

        public static byte[] Sha1(String data)
        {
            return Digest(new Sha1Digest(), data);
        }

        public static byte[] Sha1(Stream data)
        {
            return Digest(new Sha1Digest(), data);
        }

        public static byte[] Sha1(FileInfo file)
        {
            return Digest(new Sha1Digest(), file);
        }


        /// <summary>
        /// Gets SHA224 hash value in HEX string representation
        /// </summary>
        /// <param name="data">Data to be hashed</param>
        /// <returns>The selected hash</returns>
        public static String Sha224Hex(byte[] data)
        {
            // SHA-224 yields 28 bytes, so these overloads return 56 hex characters.
            return ToHexString(Sha224(data));
        }

        public static String Sha224Hex(String data)
        {
            return ToHexString(Sha224(data));
        }

        public static String Sha224Hex(Stream data)
        {
            return ToHexString(Sha224(data));
        }

        public static String Sha224Hex(FileInfo file)
        {
            return ToHexString(Sha224(file));
        }

        public static byte[] Sha224(byte[] data)
        {
            return Digest(new Sha224Digest(), data);
        }

        public static byte[] Sha224(String data)
        {
            return Digest(new Sha224Digest(), data);
        }

        public static byte[] Sha224(Stream data)
        {
            return Digest(new Sha224Digest(), data);
        }

        public static byte[] Sha224(FileInfo file)
        {
            return Digest(new Sha224Digest(), file);
        }


        /// <summary>
        /// Gets SHA256 hash value in HEX string representation
        /// </summary>
        /// <param name="data">Data to be hashed</param>
        /// <returns>The selected hash</returns>
        public static String Sha256Hex(byte[] data)
        {
            // SHA-256 yields 32 bytes, so these overloads return 64 hex characters.
            return ToHexString(Sha256(data));
        }

        public static String Sha256Hex(String data)
        {
            return ToHexString(Sha256(data));
        }

        public static String Sha256Hex(Stream data)
        {
            return ToHexString(Sha256(data));
        }

        public static String Sha256Hex(FileInfo file)
        {
            return ToHexString(Sha256(file));
        }

        public static byte[] Sha256(byte[] data)
        {
            return Digest(new Sha256Digest(), data);
        }

        public static byte[] Sha256(String data)
        {
            return Digest(new Sha256Digest(), data);
        }

        public static byte[] Sha256(Stream data)
        {
            return Digest(new Sha256Digest(), data);
        }

        public static byte[] Sha256(FileInfo file)
        {
            return Digest(new Sha256Digest(), file);
        }


        /// <summary>
        /// Gets SHA384 hash value in HEX string representation
        /// </summary>
        /// <param name="data">Data to be hashed</param>
        /// <returns>The selected hash</returns>
        public static String Sha384Hex(byte[] data)
        {
            // SHA-384 yields 48 bytes, so these overloads return 96 hex characters.
            return ToHexString(Sha384(data));
        }

        public static String Sha384Hex(String data)
        {
            return ToHexString(Sha384(data));
        }

        public static String Sha384Hex(Stream data)
        {
            return ToHexString(Sha384(data));
        }

        public static String Sha384Hex(FileInfo file)
        {
            return ToHexString(Sha384(file));
        }

        public static byte[] Sha384(byte[] data)
        {
            return Digest(new Sha384Digest(), data);
        }

        public static byte[] Sha384(String data)
        {
            return Digest(new Sha384Digest(), data);
        }

        public static byte[] Sha384(Stream data)
        {
            return Digest(new Sha384Digest(), data);
        }

        public static byte[] Sha384(FileInfo file)
        {
            return Digest(new Sha384Digest(), file);
        }


        /// <summary>
        /// Gets SHA512 hash value in HEX string representation
        /// </summary>
        /// <param name="data">Data to be hashed</param>
        /// <returns>The selected hash</returns>
        public static String Sha512Hex(byte[] data)
        {
            // SHA-512 yields 64 bytes, so these overloads return 128 hex characters.
            return ToHexString(Sha512(data));
        }

        public static String Sha512Hex(String data)
        {
            return ToHexString(Sha512(data));
        }

        public static String Sha512Hex(Stream data)
        {
            return ToHexString(Sha512(data));
        }

        public static String Sha512Hex(FileInfo file)
        {
            return ToHexString(Sha512(file));
        }

        public static byte[] Sha512(byte[] data)
        {
            return Digest(new Sha512Digest(), data);
        }

        public static byte[] Sha512(String data)
        {
            return Digest(new Sha512Digest(), data);
        }

        public static byte[] Sha512(Stream data)
        {
            return Digest(new Sha512Digest(), data);
        }

        public static byte[] Sha512(FileInfo file)
        {
            return Digest(new Sha512Digest(), file);
        }


        /// <summary>
        /// Gets RipeMD128 hash value in HEX string representation
        /// </summary>
        /// <param name="data">Data to be hashed</param>
        /// <returns>The selected hash</returns>
        public static String RipeMD128Hex(byte[] data)
        {
            // RIPEMD-128 yields 16 bytes, the same size as MD5, so these overloads return 32 hex
            // characters.
            return ToHexString(RipeMD128(data));
        }

        public static String RipeMD128Hex(String data)
        {
            return ToHexString(RipeMD128(data));
        }

        public static String RipeMD128Hex(Stream data)
        {
            return ToHexString(RipeMD128(data));
        }

        public static String RipeMD128Hex(FileInfo file)
        {
            return ToHexString(RipeMD128(file));
        }

        public static byte[] RipeMD128(byte[] data)
        {
            return Digest(new RipeMD128Digest(), data);
        }

        public static byte[] RipeMD128(String data)
        {
            return Digest(new RipeMD128Digest(), data);
        }

        public static byte[] RipeMD128(Stream data)
        {
            return Digest(new RipeMD128Digest(), data);
        }

        public static byte[] RipeMD128(FileInfo file)
        {
            return Digest(new RipeMD128Digest(), file);
        }


        /// <summary>
        /// Gets RipeMD160 hash value in HEX string representation
        /// </summary>
        /// <param name="data">Data to be hashed</param>
        /// <returns>The selected hash</returns>
        public static String RipeMD160Hex(byte[] data)
        {
            // RIPEMD-160 yields 20 bytes, so these overloads return 40 hex characters.
            return ToHexString(RipeMD160(data));
        }

        public static String RipeMD160Hex(String data)
        {
            return ToHexString(RipeMD160(data));
        }

        public static String RipeMD160Hex(Stream data)
        {
            return ToHexString(RipeMD160(data));
        }

        public static String RipeMD160Hex(FileInfo file)
        {
            return ToHexString(RipeMD160(file));
        }

        public static byte[] RipeMD160(byte[] data)
        {
            return Digest(new RipeMD160Digest(), data);
        }

        public static byte[] RipeMD160(String data)
        {
            return Digest(new RipeMD160Digest(), data);
        }

        public static byte[] RipeMD160(Stream data)
        {
            return Digest(new RipeMD160Digest(), data);
        }

        public static byte[] RipeMD160(FileInfo file)
        {
            return Digest(new RipeMD160Digest(), file);
        }



        /// <summary>
        /// Gets RipeMD256 hash value in HEX string representation
        /// </summary>
        /// <param name="data">Data to be hashed</param>
        /// <returns>The selected hash</returns>
        public static String RipeMD256Hex(byte[] data)
        {
            // RIPEMD-256 yields 32 bytes, so these overloads return 64 hex characters.
            return ToHexString(RipeMD256(data));
        }

        public static String RipeMD256Hex(String data)
        {
            return ToHexString(RipeMD256(data));
        }

        public static String RipeMD256Hex(Stream data)
        {
            return ToHexString(RipeMD256(data));
        }

        public static String RipeMD256Hex(FileInfo file)
        {
            return ToHexString(RipeMD256(file));
        }

        public static byte[] RipeMD256(byte[] data)
        {
            return Digest(new RipeMD256Digest(), data);
        }

        public static byte[] RipeMD256(String data)
        {
            return Digest(new RipeMD256Digest(), data);
        }

        public static byte[] RipeMD256(Stream data)
        {
            return Digest(new RipeMD256Digest(), data);
        }

        public static byte[] RipeMD256(FileInfo file)
        {
            return Digest(new RipeMD256Digest(), file);
        }


        /// <summary>
        /// Gets RipeMD320 hash value in HEX string representation
        /// </summary>
        /// <param name="data">Data to be hashed</param>
        /// <returns>The selected hash</returns>
        public static String RipeMD320Hex(byte[] data)
        {
            // RIPEMD-320 yields 40 bytes, so these overloads return 80 hex characters.
            return ToHexString(RipeMD320(data));
        }

        public static String RipeMD320Hex(String data)
        {
            return ToHexString(RipeMD320(data));
        }

        public static String RipeMD320Hex(Stream data)
        {
            return ToHexString(RipeMD320(data));
        }

        public static String RipeMD320Hex(FileInfo file)
        {
            return ToHexString(RipeMD320(file));
        }

        public static byte[] RipeMD320(byte[] data)
        {
            return Digest(new RipeMD320Digest(), data);
        }

        public static byte[] RipeMD320(String data)
        {
            return Digest(new RipeMD320Digest(), data);
        }

        public static byte[] RipeMD320(Stream data)
        {
            return Digest(new RipeMD320Digest(), data);
        }

        public static byte[] RipeMD320(FileInfo file)
        {
            return Digest(new RipeMD320Digest(), file);
        }



        /// <summary>
        /// Gets Tiger hash value in HEX string representation
        /// </summary>
        /// <param name="data">Data to be hashed</param>
        /// <returns>The selected hash</returns>
        public static String TigerHex(byte[] data)
        {
            // TigerDigest yields 24 bytes, so these overloads return 48 hex characters.
            return ToHexString(Tiger(data));
        }

        public static String TigerHex(String data)
        {
            return ToHexString(Tiger(data));
        }

        public static String TigerHex(Stream data)
        {
            return ToHexString(Tiger(data));
        }

        public static String TigerHex(FileInfo file)
        {
            return ToHexString(Tiger(file));
        }

        public static byte[] Tiger(byte[] data)
        {
            return Digest(new TigerDigest(), data);
        }

        public static byte[] Tiger(String data)
        {
            return Digest(new TigerDigest(), data);
        }

        public static byte[] Tiger(Stream data)
        {
            return Digest(new TigerDigest(), data);
        }

        public static byte[] Tiger(FileInfo file)
        {
            return Digest(new TigerDigest(), file);
        }


        /// <summary>
        /// Gets Whirlpool hash value in HEX string representation
        /// </summary>
        /// <param name="data">Data to be hashed</param>
        /// <returns>The selected hash</returns>
        public static String WhirlpoolHex(byte[] data)
        {
            // Whirlpool yields 64 bytes, so these overloads return 128 hex characters.
            return ToHexString(Whirlpool(data));
        }

        public static String WhirlpoolHex(String data)
        {
            return ToHexString(Whirlpool(data));
        }

        public static String WhirlpoolHex(Stream data)
        {
            return ToHexString(Whirlpool(data));
        }

        public static String WhirlpoolHex(FileInfo file)
        {
            return ToHexString(Whirlpool(file));
        }

        public static byte[] Whirlpool(byte[] data)
        {
            return Digest(new Org.BouncyCastle.Crypto.Digests.WhirlpoolDigest(), data);
        }

        public static byte[] Whirlpool(String data)
        {
            return Digest(new Org.BouncyCastle.Crypto.Digests.WhirlpoolDigest(), data);
        }

        public static byte[] Whirlpool(Stream data)
        {
            return Digest(new Org.BouncyCastle.Crypto.Digests.WhirlpoolDigest(), data);
        }

        public static byte[] Whirlpool(FileInfo file)
        {
            return Digest(new Org.BouncyCastle.Crypto.Digests.WhirlpoolDigest(), file);
        }

        /// <summary>
        /// Gets GOST hash value in HEX string representation
        /// </summary>
        /// <param name="data">Data to be hashed</param>
        /// <returns>The selected hash</returns>
        public static String GOSTHex(byte[] data)
        {
            // Gost3411Digest yields 32 bytes, so these overloads return 64 hex characters.
            return ToHexString(GOST(data));
        }

        public static String GOSTHex(String data)
        {
            return ToHexString(GOST(data));
        }

        public static String GOSTHex(Stream data)
        {
            return ToHexString(GOST(data));
        }

        public static String GOSTHex(FileInfo file)
        {
            return ToHexString(GOST(file));
        }

        public static byte[] GOST(byte[] data)
        {
            // Produces the same bytes as the HashAlgorithms.GOST case, which builds its own
            // Gost3411Digest.
            return Digest(new Gost3411Digest(), data);
        }

        public static byte[] GOST(String data)
        {
            return Digest(new Gost3411Digest(), data);
        }

        public static byte[] GOST(Stream data)
        {
            return Digest(new Gost3411Digest(), data);
        }

        public static byte[] GOST(FileInfo file)
        {
            return Digest(new Gost3411Digest(), file);
        }


        #endregion

        #region HashAlgorithms

        /// <summary>
        /// Gets CRC-32 hash value
        /// </summary>
        /// <param name="data">Data to be hashed</param>
        /// <returns>The selected hash</returns>
        public static long CRC32(byte[] data)
        {
            // Uses Crc32Calculator instead of an IDigest. CRC-32 therefore has no case in the
            // HashAlgorithms switches, and this method returns a number rather than a byte array.
            Crc32Calculator crc32 = new Crc32Calculator();
            // Feeds the whole array in one update, using data.Length as the count, so data must be
            // non-null.
            crc32.Update(data, data.Length);
            return crc32.GetValue();
        }

        public static long CRC32(String data)
        {
            // Encodes the text as UTF-8 first, the same as the digest helpers' string overloads.
            return CRC32(System.Text.Encoding.UTF8.GetBytes(data));
        }

        public static long CRC32(Stream data)
        {
            // Rejects null up front, before any read or calculator work is done.
            if (data == null) throw new ArgumentNullException("data");
            byte[] buffer = new byte[1024];
            // Uses the same 1024-byte chunking as Digest(IDigest, Stream). Only the count returned
            // by Read is passed on, and reading stops when Read returns 0.
            int length = data.Read(buffer, 0, 1024);

            Crc32Calculator crc32 = new Crc32Calculator();
            while (length > 0)
            {
                crc32.Update(buffer, length);
                length = data.Read(buffer, 0, 1024);
            }
            // For an empty stream, this returns the value of a calculator that received no
            // updates.
            return crc32.GetValue();
        }

        public static long CRC32(FileInfo file)
        {
            if (file == null) throw new ArgumentNullException("file");
            // The using block closes the file after the CRC is computed, even if reading throws.
            using (Stream fileStream = file.OpenRead())
            {
                return CRC32(fileStream);
            }
        }


        /// <summary>
        /// Gets CRC-32 hash value in HEX string representation
        /// </summary>
        /// <param name="data">Data to be hashed</param>
        /// <returns>The selected hash</returns>
        public static string CRC32Hex(byte[] data)
        {
            // Converts the numeric CRC to 4 bytes with Crc32Calculator.ToBytes and formats them,
            // giving 8 hex characters.
            return ToHexString(Crc32Calculator.ToBytes(CRC32(data), 4));
        }

        public static string CRC32Hex(String data)
        {
            // Encodes the text as UTF-8 and routes it through CRC32Hex(byte[]), so the string and
            // byte results agree for equal bytes.
            return CRC32Hex(System.Text.Encoding.UTF8.GetBytes(data));
        }

        public static string CRC32Hex(Stream data)
        {
            return ToHexString(Crc32Calculator.ToBytes(CRC32(data), 4));
        }

        public static string CRC32Hex(FileInfo file)
        {
            // The file is read through CRC32(FileInfo), which opens and closes it before the value
            // is formatted.
            return ToHexString(Crc32Calculator.ToBytes(CRC32(file), 4));
        }
        #endregion        
    }
}
