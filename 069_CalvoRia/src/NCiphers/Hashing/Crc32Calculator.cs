namespace NCiphers.Hashing
{
    /// <summary>
    /// CRC-32 (the polynomial of zip and PNG, 0xEDB88320 reflected) over data given in parts.
    /// </summary>
    internal class Crc32Calculator
    {
        private static readonly uint[] table = CreateTable();
        private uint crc = 0xFFFFFFFF;

        private static uint[] CreateTable()
        {
            uint[] result = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                result[n] = c;
            }
            return result;
        }

        public void Update(byte[] data, int length)
        {
            for (int i = 0; i < length; i++)
            {
                crc = table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            }
        }

        public long GetValue()
        {
            return crc ^ 0xFFFFFFFF;
        }

        /// <summary>
        /// The low <paramref name="count"/> bytes of the value, most significant first.
        /// </summary>
        public static byte[] ToBytes(long value, int count)
        {
            byte[] result = new byte[count];
            for (int i = count - 1; i >= 0; i--, value >>= 8)
            {
                result[i] = (byte)value;
            }
            return result;
        }
    }
}
