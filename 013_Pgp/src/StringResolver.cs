/*
 * Returns strings by integer id, reading them lazily from an embedded resource stream and caching
 * the results. An entry is found by mixing the id with a stream key. It may be a redirect to
 * another id, or data that StringCipher.fk decrypts, that may be xored with the assembly's public
 * key token, and that may be decompressed. The data is then decoded either one byte per char or as
 * UTF-16. The static constructor records what kind of method first touched the class, and that
 * feeds the stream key. Later caller checks and flag tests build up state, which gates the
 * fallback result, the token xor and the decoding. Shared statics are touched only while holding
 * the cache's monitor.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

internal static partial class StringResolver
{
    /// <summary>
    /// Set by the static constructor. It is read and zeroed the first time the stream opens, so it
    /// affects only that first stream key.
    /// </summary>
    private static int callerSeed;
    private static int state;
    /// <summary>
    /// A caller-kind flag set by the static constructor from the calling method's declaring type.
    /// It is tested after the stream opens and can force state to a fixed value.
    /// </summary>
    private static CallerKind callerKind;
    /// <summary>
    /// Null until the first uncached lookup. It is cleared, together with the token and the shared
    /// key, once the cache reaches its close count.
    /// </summary>
    private static PackedStreamReader reader;
    /// <summary>
    /// Public key token of the executing assembly, or null when it has none. When applied, its
    /// first eight bytes are cycled over the entry data.
    /// </summary>
    private static byte[] publicKeyToken;
    private static StringCache cache;
    /// <summary>
    /// Derived when the stream opens and reused by later lookups. It also unmasks per-entry cipher
    /// keys.
    /// </summary>
    private static int streamKey;
    /// <summary>
    /// Non-null only when the resource header gave a nonzero length. In that case every entry uses
    /// this one key.
    /// </summary>
    private static byte[] sharedKey;
    /// <summary>
    /// Read only when there is no shared key. It holds either a fixed per-entry key length, or -1,
    /// meaning each entry stores its own length.
    /// </summary>
    private static short keyLength;

    [MethodImpl(MethodImplOptions.NoInlining)]
    static StringResolver()
    {
        int seed = 781329963;
        int offset = -188937453 - seed;
        // The capacity comes from local constants. StringCache doubles it and rounds up to a power
        // of two.
        cache = new StringCache(188937714 + seed + offset);
        int skipFrames = 1;
        StackTrace trace = new StackTrace();
        StackFrame frame = trace.GetFrame(skipFrames);
        int adjust = -~-~~-(-~~((-1767326064 ^ seed) - offset)) ^ -~-~~-~-~-~(seed + -52617017 ^ offset);
        skipFrames--;
        MethodBase method = (frame == null) ? null : frame.GetMethod();
        if (frame != null)
        {
            adjust ^= ~-(-~~-~-~(1437417792 - seed + offset));
        }
        Type declaringType = (method == null) ? null : method.DeclaringType;
        if (declaringType == typeof(RuntimeMethodHandle))
        {
            adjust ^= (-390541788 ^ seed) - offset + skipFrames;
            callerKind |= CallerKind.RuntimeHandle;
        }
        else if (declaringType == null)
        {
            adjust ^= -~~-(-~-~-~~(seed + 188966265 ^ offset));
            callerKind |= CallerKind.Unknown;
        }
        else if (declaringType.Assembly != typeof(StringResolver).Assembly)
        {
            adjust ^= (-540577286 ^ seed) - offset;
            callerKind |= CallerKind.ForeignAssembly;
        }
        else
        {
            adjust ^= ~-~-~-(-~~-~(188948677 + seed ^ offset)) - skipFrames;
            callerKind |= CallerKind.OwnAssembly;
        }
        // callerSeed starts at zero, so after this line it equals the adjustment until
        // LookupString consumes it.
        callerSeed += adjust;
    }

    /// <summary>
    /// Expands an LZ-style stream from source, starting at offset, until target is full. Each flag
    /// byte governs the next eight items, lowest bit first. A clear bit copies one literal byte. A
    /// set bit reads two bytes that give a count of (first &gt;&gt; 2) + 3 and a 10-bit distance
    /// back into the output already written.
    /// </summary>
    private static void Decompress(byte[] source, int offset, byte[] target)
    {
        int written = 0;
        int flags = 0;
        int bit = 0x80;
        int length = target.Length;
        while (written < length)
        {
            // bit starts at 0x80 so that the first shift reaches 0x100 and loads a flag byte
            // before any item is read.
            if ((bit <<= 1) == 0x100)
            {
                bit = 1;
                flags = source[offset++];
            }
            if ((flags & bit) != 0)
            {
                int count = (source[offset] >> 2) + 3;
                // Example: bytes 0x08, 0x05 give count 2 + 3 = 5 and distance 0x0805 & 0x3ff = 5,
                // so five bytes are copied starting five bytes back.
                int distance = (source[offset] << 8 | source[offset + 1]) & 0x3ff;
                offset += 2;
                int from = written - distance;
                // A distance that reaches before the start of the output ends decoding early, and
                // the rest of target stays zero.
                if (from < 0)
                {
                    return;
                }
                // Copying one byte at a time lets a match overlap the bytes it writes: distance 1
                // with count 5 repeats the last byte five times. The length test stops the copy at
                // the end of target.
                while ((--count >= 0) && (written < length))
                {
                    target[written++] = target[from++];
                }
                continue;
            }
            target[written++] = source[offset++];
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static string LookupString(int id)
    {
        int key = 1678553264;
        int mask = -2098519780 ^ key;
        StringCache lockObject = cache;
        Monitor.Enter(lockObject);
        try
        {
            string result;
            int position;
            int header;
            byte[] cipherKey;
            // Loops again only for a redirect entry, whose header equals a marker value. Its next
            // four bytes name another id, and the next pass looks that id up, cache first.
            while (true)
            {
                result = cache.Get(id);
                if (result != null)
                {
                    return result;
                }
                int streamSeed;
                // The stream is opened here on the first uncached lookup, and again on any lookup
                // after it was closed.
                if (reader == null)
                {
                    Assembly executing = Assembly.GetExecutingAssembly();
                    Assembly calling = Assembly.GetCallingAssembly();
                    state |= -1255911386 + key + mask;
                    Assembly resourceAssembly = executing;
                    // Builds the manifest resource name nine characters at a time from packed
                    // constants. If no resource has that name, the stream is null and the first
                    // read fails.
                    StringBuilder builder = new StringBuilder();
                    int chars = (key ^ 1659568384) - mask;
                    builder.Append((char) (chars >> 16)).Append((char) chars);
                    chars = -720380505 + key + mask;
                    builder.Append((char) chars).Append((char) (chars >> 16));
                    chars = key ^ -1561657060 ^ mask;
                    builder.Append((char) chars).Append((char) (chars >> 16));
                    chars = -1658306804 - key + mask;
                    builder.Append((char) chars).Append((char) (chars >> 16));
                    chars = -2098527973 ^ key ^ mask;
                    builder.Append((char) chars);
                    Stream resourceStream = resourceAssembly.GetManifestResourceStream(builder.ToString());
                    int skipFrames = 1;
                    StackTrace trace = new StackTrace();
                    // These steps repeat the constructor's caller test, but here each outcome only
                    // folds constants into state.
                    state ^= key + -1257515286 + mask | skipFrames;
                    StackFrame frame = trace.GetFrame(skipFrames);
                    skipFrames--;
                    MethodBase method = (frame == null) ? null : frame.GetMethod();
                    state ^= skipFrames + (1257521628 - key ^ mask);
                    Type callerType = (method == null) ? null : method.DeclaringType;
                    if (frame == null)
                    {
                        state ^= (-2098832657 ^ key) - mask;
                    }
                    bool unresolved = callerType == typeof(RuntimeMethodHandle);
                    state ^= -1257521596 + key + mask;
                    if (!unresolved)
                    {
                        unresolved = callerType == null;
                        if (unresolved)
                        {
                            state ^= 1257339375 - key ^ mask;
                        }
                    }
                    if (unresolved == (trace != null))
                    {
                        state = 32 ^ state;
                    }
                    state ^= (key ^ -2098521182) - mask | (skipFrames + 1);
                    reader = new PackedStreamReader(resourceStream);
                    // The first unmasked short is the shared key length. Zero means there is no
                    // shared key, and a second short follows with the per-entry key length.
                    short sharedKeyLength = (short) (reader.ReadInt16() ^ (short) ~-(-~-~~-~-~(key + -1257545718 ^ mask)));
                    if (sharedKeyLength == 0)
                    {
                        keyLength = (short) (reader.ReadInt16() ^ (short) (-~~-~-(-~-~~(2099602823 - key + mask))));
                    }
                    else
                    {
                        sharedKey = reader.ReadBytes(sharedKeyLength);
                    }
                    calling = executing;
                    AssemblyName assemblyName = new AssemblyName(calling.FullName);
                    publicKeyToken = assemblyName.GetPublicKeyToken();
                    // An empty token is turned into null, so the token test below sees either null
                    // or real bytes.
                    if ((publicKeyToken != null) && (publicKeyToken.Length == 0))
                    {
                        publicKeyToken = null;
                    }
                    // callerSeed is consumed and zeroed here, so only the first opening of the
                    // stream carries the constructor's adjustment.
                    streamSeed = callerSeed;
                    callerSeed = 0;
                    streamSeed ^= key + -1741145153 - mask;
                    int accumulator = 0;
                    int hash = streamSeed;
                    Sequences.ValueSequence sequence = new Sequences.ValueSequence(2099584770 - key | mask);
                    sequence.gr = hash;
                    // Mixes each value from the seeded sequence into hash. The result is scaled
                    // and added into streamSeed, which becomes streamKey.
                    foreach (int value in sequence)
                    {
                        hash ^= (accumulator - value) << 2;
                        accumulator += hash >> 3;
                    }
                    int scaled = hash * ((key ^ -2098522391) - mask) % (-1229780079 + key + mask);
                    int mix = ((key ^ 508938932) - mask + scaled) ^ (key + -1024815693 ^ mask);
                    streamSeed ^= ~-(-~~-~-~(-1197025026 - key - mask));
                    streamSeed += mix;
                    state = (state & key + -989086442 + mask) ^ (key ^ -2098513000 ^ mask);
                    streamKey = streamSeed;
                    // If none of the tested callerKind bits are set, state is overwritten with a
                    // fixed value, discarding everything folded in above.
                    if (((int) callerKind & ~-(-~-~-~~-~(1257521740 - key - mask))) == 0)
                    {
                        state = -2099607194 + key ^ mask;
                    }
                }
                else
                {
                    streamSeed = streamKey;
                }
                // One particular state value short-circuits the lookup with a fixed
                // three-character result, which is returned without caching.
                if (state == 1257565718 - key - mask)
                {
                    char[] fallback = new char[3];
                    fallback[0] = (char) (key + -2099584700 ^ mask);
                    fallback[1] = '0';
                    fallback[2] = (char) (2099584860 - key + mask);
                    result = new string(fallback);
                    return result;
                }
                // The stream offset is the id mixed with constants and the stream key, so ids are
                // not positions. Setting Position needs a seekable resource stream.
                position = id ^ ((key ^ 1478314417) - mask) ^ streamSeed;
                position ^= -454741435 + key + mask;
                reader.GetStream().Position = position;
                if (sharedKey != null)
                {
                    cipherKey = sharedKey;
                }
                else
                {
                    short cipherKeyLength;
                    if (keyLength == -1)
                    {
                        // A per-entry length is stored just before the entry and is unmasked with
                        // that entry's position. A length of zero leaves the key null.
                        cipherKeyLength = (short) (reader.ReadInt16() ^ (1257512255 - key - mask) ^ position);
                    }
                    else
                    {
                        cipherKeyLength = keyLength;
                    }
                    if (cipherKeyLength == 0)
                    {
                        cipherKey = null;
                    }
                    else
                    {
                        cipherKey = reader.ReadBytes(cipherKeyLength);
                        for (int i = 0; i != cipherKey.Length; i++)
                        {
                            // Stored keys are unmasked with streamKey's bytes, lowest byte first
                            // and repeating every four: byte 5 uses the shift (5 & 3) * 8 = 8.
                            cipherKey[i] ^= (byte) (streamKey >> ((i & 3) << 3));
                        }
                    }
                }
                // The header is unmasked with the position and streamSeed. The marker value means
                // a redirect. Any other value carries flag bits and, once masked, the data length.
                header = reader.ReadInt32() ^ position ^ ~-(-~~-(-~~-~((1757080436 ^ key) + mask))) ^ streamSeed;
                if (header != (2099584770 - key | mask))
                {
                    break;
                }
                byte[] redirect = reader.ReadBytes(4);
                id = ((1098264658 ^ key) + mask) ^ streamSeed;
                // The four bytes are taken in the order [2], [0], [3], [1], from low to high.
                // Because id is replaced, the result is cached under the target id, so each later
                // lookup of the original id follows the redirect again.
                id = (redirect[2] | redirect[3] << 16 | redirect[0] << 8 | redirect[1] << 24) ^ -id;
            }
            // Three header bits select skipping the cache, one-byte-per-char text and compressed
            // data. Masking then leaves the byte count.
            bool skipCache = (header & ((-48963868 ^ key) + mask)) != 0;
            bool asciiText = (header & (-1963703716 - key - mask)) != 0;
            bool compressed = (header & ((key + 1658511612) ^ mask)) != 0;
            header &= (1294278403 - key) ^ mask;
            byte[] data = StringCipher.fk(cipherKey, reader.ReadBytes(header));
            if ((publicKeyToken != null) != (state != ((key ^ -2096321918) - mask)))
            {
                for (int i = 0; i < header; i++)
                {
                    // Each token byte is rotated left by three bits, so 0x81 becomes 0x0C, and the
                    // bytes cycle through token positions 0 to 7.
                    byte tokenByte = publicKeyToken[i & 7];
                    tokenByte = (byte) (tokenByte << 3 | tokenByte >> 5);
                    data[i] = (byte) (data[i] ^ tokenByte);
                }
            }
            int check = state - 12;
            int length;
            byte[] plain;
            if (!compressed)
            {
                length = header;
                plain = data;
            }
            else
            {
                // Compressed data starts with its expanded length in the same [2], [0], [3], [1]
                // byte order: bytes {0x00, 0x00, 0x10, 0x00} give 16. The compressed stream begins
                // at offset 4.
                length = data[2] | (data[0] << 16) | (data[3] << 8) | (data[1] << 24);
                plain = new byte[length];
                Decompress(data, 4, plain);
            }
            // The one-byte-per-char path maps each byte straight to a char in the range 0 to 255,
            // and it needs state to pass this check. Otherwise the bytes are decoded as UTF-16
            // little-endian.
            if (asciiText && (check == (2101192574 - key + mask)))
            {
                char[] text = new char[length];
                for (int i = 0; i < length; i++)
                {
                    text[i] = (char) plain[i];
                }
                result = new string(text);
            }
            else
            {
                result = Encoding.Unicode.GetString(plain, 0, plain.Length);
            }
            check += key + -2099584645 - mask + (check & 3) << 5;
            // If this second state check fails, the decoded text is replaced by a number formatted
            // with a one-character format built from constants.
            if (check != (2101196702 - key + mask))
            {
                int number = (header + id) ^ key + -2098648204 - mask ^ (check & ((1257522513 - key) ^ mask));
                StringBuilder formatBuilder = new StringBuilder();
                int formatChar = (2098519580 ^ key) + mask;
                formatBuilder.Append((char) (byte) formatChar);
                result = number.ToString(formatBuilder.ToString());
            }
            // Entries without the skip flag are interned and cached. Once the cache holds a fixed
            // count, the stream is closed and the reader, token and shared key are dropped.
            if (!skipCache)
            {
                result = string.Intern(result);
                cache.Put(id, result);
                if (cache.GetCount() == ((1257521497 - key) ^ mask))
                {
                    reader.CloseStream();
                    reader = null;
                    publicKeyToken = null;
                    sharedKey = null;
                }
            }
            return result;
        }
        finally
        {
            Monitor.Exit(lockObject);
        }
    }

    /// <summary>
    /// A map from int to string using open addressing and linear probing. The table length stays a
    /// power of two, so key &amp; (length - 1) picks the start slot even for negative keys. A slot
    /// counts as empty when its Value is null.
    /// </summary>
    internal sealed class StringCache
    {
        private StringCache.CacheEntry[] entries = new StringCache.CacheEntry[0x10];
        private int count;

        public StringCache()
        {
        }

        /// <summary>
        /// Example: capacity 40 doubles to 80, and size then goes 16, 32, 64, 128. If doubling
        /// overflows to a negative value, 16 is used.
        /// </summary>
        public StringCache(int capacity)
        {
            int size = 0x10;
            capacity = capacity << 1;
            while ((size < capacity) && (size > 0))
            {
                size = size << 1;
            }
            if (size < 0)
            {
                size = 0x10;
            }
            this.entries = new StringCache.CacheEntry[size];
        }

        public int GetCount()
        {
            return this.count;
        }

        /// <summary>
        /// Doubles the table and reinserts every occupied slot under the new mask, recounting as it
        /// goes. If the doubled length overflows, the table is left unchanged.
        /// </summary>
        private void Grow()
        {
            StringCache.CacheEntry[] oldEntries = this.entries;
            int length = oldEntries.Length;
            int newLength = length * 2;
            if (newLength > 0)
            {
                StringCache.CacheEntry[] newEntries = new StringCache.CacheEntry[newLength];
                int newCount = 0;
                int i = 0;
                while (i < length)
                {
                    string value = oldEntries[i].Value;
                    if (value != null)
                    {
                        int key = oldEntries[i].Key;
                        // Example: key 21 was in slot 21 & 15 = 5 and moves to slot 21 & 31 = 21.
                        int index = key & (newLength - 1);
                        while (true)
                        {
                            if (newEntries[index].Value == null)
                            {
                                newEntries[index].Value = value;
                                newEntries[index].Key = key;
                                newCount++;
                                break;
                            }
                            index++;
                            if (index >= newLength)
                            {
                                index = 0;
                            }
                        }
                    }
                    i++;
                }
                this.entries = newEntries;
                this.count = newCount;
            }
        }

        public string Get(int key)
        {
            StringCache.CacheEntry[] table = this.entries;
            int length = table.Length;
            // Probing stops at a matching key or the first empty slot. Key 0 can match an empty
            // slot's default key, but its Value is null, so it still reads as a miss.
            int index = key & (length - 1);
            string value = null;
            while (true)
            {
                if (table[index].Key == key)
                {
                    value = table[index].Value;
                    break;
                }
                if (table[index].Value == null)
                {
                    break;
                }
                index++;
                if (index >= length)
                {
                    index = 0;
                }
            }
            return value;
        }

        /// <summary>
        /// Put overwrites the value when the key is already present and otherwise fills the first
        /// empty slot. The table grows once count passes half its length, which is the ninth insert
        /// into 16 slots.
        /// </summary>
        public void Put(int key, string value)
        {
            StringCache.CacheEntry[] table = this.entries;
            int length = table.Length;
            int limit = length >> 1;
            int index = key & (length - 1);
            while (true)
            {
                int existingKey = table[index].Key;
                bool empty = table[index].Value == null;
                if ((existingKey == key) || empty)
                {
                    table[index].Value = value;
                    if (empty)
                    {
                        table[index].Key = key;
                        this.count++;
                        if (this.count > limit)
                        {
                            this.Grow();
                        }
                    }
                    return;
                }
                index++;
                if (index >= length)
                {
                    index = 0;
                }
            }
        }

        internal struct CacheEntry
        {
            public int Key;
            public string Value;
        }
    }

    /// <summary>
    /// Reads little-endian integers and byte blocks from the resource stream. Fixed-size reads
    /// throw EndOfStreamException when the stream runs short.
    /// </summary>
    private sealed class PackedStreamReader
    {
        private Stream stream;
        private byte[] buffer = new byte[4];

        public PackedStreamReader(Stream stream)
        {
            this.stream = stream;
        }

        public Stream GetStream()
        {
            return this.stream;
        }

        public short ReadInt16()
        {
            this.Fill(2);
            // Little-endian: bytes 0x34, 0x12 give 0x1234.
            return (short) (this.buffer[0] | (this.buffer[1] << 8));
        }

        public int ReadInt32()
        {
            this.Fill(4);
            return ((this.buffer[0] | (this.buffer[1] << 8)) | (this.buffer[2] << 0x10)) | (this.buffer[3] << 0x18);
        }

        private void ThrowEndOfStream()
        {
            throw new EndOfStreamException();
        }

        private void Fill(int count)
        {
            int offset = 0;
            int read = 0;
            if (count == 1)
            {
                read = this.stream.ReadByte();
                if (read == -1)
                {
                    this.ThrowEndOfStream();
                }
                this.buffer[0] = (byte) read;
            }
            else
            {
                // Stream.Read may return fewer bytes than asked for, so the loop keeps reading
                // until count bytes arrive, and throws if a read returns none.
                do
                {
                    read = this.stream.Read(this.buffer, offset, count - offset);
                    if (read == 0)
                    {
                        this.ThrowEndOfStream();
                    }
                    offset += read;
                }
                while (offset < count);
            }
        }

        /// <summary>
        /// After this call the reader is unusable, because both the stream and the buffer are null.
        /// </summary>
        public void CloseStream()
        {
            Stream current = this.stream;
            this.stream = null;
            if (current != null)
            {
                current.Close();
            }
            this.buffer = null;
        }

        /// <summary>
        /// Unlike Fill, a short stream does not throw here. The result is trimmed to the bytes
        /// actually read, so callers can receive fewer than count.
        /// </summary>
        public byte[] ReadBytes(int count)
        {
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException();
            }
            byte[] result = new byte[count];
            int offset = 0;
            do
            {
                int read = this.stream.Read(result, offset, count);
                if (read == 0)
                {
                    break;
                }
                offset += read;
                count -= read;
            }
            while (count > 0);
            if (offset != result.Length)
            {
                byte[] trimmed = new byte[offset];
                Buffer.BlockCopy(result, 0, trimmed, 0, offset);
                result = trimmed;
            }
            return result;
        }
    }
}
