using System.IO;

namespace CalvoRia.BC.KBX
{
    /// <summary>
    /// One key-info entry. The 20-byte fingerprint, 4-byte offset, 2-byte flags and 2 reserved
    /// bytes make up its fixed 28 bytes.
    /// </summary>
    internal class KBXKey
    {
        /// <summary>
        /// Stores the fingerprint of the key.
        /// </summary>
        private byte[] fingerprint;

        /// <summary>
        /// Stores the offset value of the key.
        /// </summary>
        private uint Offset;

        /// <summary>
        /// Stores the key flags of the key.
        /// </summary>
        private ushort KeyFlags;

        /// <summary>
        /// Stores the reserved value 1 of the key.
        /// </summary>
        private ushort Reserved1;

        /// <summary>
        /// Stores the filler of the key.
        /// </summary>
        private byte[] filler = new byte[0];

        /// <summary>
        /// The KeyID of the KBXKey instance.      
        /// </summary>
        public byte[] KeyID = new byte[0];

        /// <summary>
        /// Define the KBXKey instance by reading it from the provided input stream.
        /// </summary>
        /// <param name="sIn">The input stream to read the KBXKey from.</param>
        /// <param name="size">The size of the record key (keyInfo).</param>
        public KBXKey(Stream sIn, int size) 
        {
            fingerprint = new byte[20];
            sIn.Read(fingerprint, 0, fingerprint.Length);

            Offset =
                (uint)((sIn.ReadByte() << 24) | (sIn.ReadByte() << 16) |
                       (sIn.ReadByte() << 8) | sIn.ReadByte());

            KeyFlags =
                (ushort)((sIn.ReadByte() << 8) | sIn.ReadByte());

            Reserved1 =
                (ushort)((sIn.ReadByte() << 8) | sIn.ReadByte());

            // Entries wider than 28 bytes carry filler that must be consumed to reach the next
            // entry. Size 32 gives 4 filler bytes; size 28 or less reads none.
            int len = size - 28;
            if (len > 0)
            {
                filler = new byte[len];
                sIn.Read(filler, 0, filler.Length);
            }
        }
    }
}
