using System.IO;

namespace CalvoRia.BC.KBX
{
    /// <summary>
    /// Reads exactly 4 + 4 + 2 + 1 + 1 = 12 bytes, matching Size, which KBXDataBlob adds to its
    /// position for each entry.
    /// </summary>
    internal class KBXUserID
    {
        /// <summary>
        /// The size (in bytes) of a KBXUserID object.
        /// </summary>
        public const int Size = 12;

        /// <summary>
        /// Based on this, we know where UserID starts
        /// </summary>
        private uint Offset;

        /// <summary>
        /// Length of this userid
        /// </summary>
        private uint Length;

        /// <summary>
        /// flags for this this UserID
        /// </summary>
        private ushort Flags;

        /// <summary>
        /// validity in a simplified form
        /// </summary>
        private byte Validity;

        /// <summary>
        /// not used
        /// </summary>
        private byte Reserved1;

         /// <summary>
         /// Read from raw stream new KBXUserID object.
         /// </summary>
         /// <param name="sIn">The input stream to read from.</param>
        public KBXUserID(Stream sIn)
        {
            // Integers are big-endian, as elsewhere in the KBX format.
            Offset =
                (uint)((sIn.ReadByte() << 24) | (sIn.ReadByte() << 16) |
                       (sIn.ReadByte() << 8) | sIn.ReadByte());

            Length =
                (uint)((sIn.ReadByte() << 24) | (sIn.ReadByte() << 16) |
                       (sIn.ReadByte() << 8) | sIn.ReadByte());

            Flags =
                (ushort)((sIn.ReadByte() << 8) | sIn.ReadByte());

            Validity = (byte)sIn.ReadByte();

            Reserved1 = (byte)sIn.ReadByte();
        }
    }
}
