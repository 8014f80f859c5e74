using System.IO;

namespace CalvoRia.BC.KBX
{
    /// <summary>
    /// Represents the first blob in the KBX file format.
    /// Contains header information about the KBX file.
    /// </summary>
    class KBXFirstBlob
    {
        /// <summary>
        /// The length of the blob in bytes.
        /// </summary>
        public uint Length;

        /// <summary>
        /// Represents the type of the blob (always 1 for the first blob).
        /// </summary>
        private byte BlobType;

        /// <summary>
        /// Represents the version number of the blob (currently 1).
        /// </summary>
        private byte VersionNumber;

        /// <summary>
        /// Flags indicating various properties of the header.
        /// </summary>
        private ushort HeaderFlags;

        /// <summary>
        /// Magic array containing the characters 'K', 'B', 'X', and 'f'.
        /// </summary>
        private byte[] Magic;

        /// <summary>
        /// The reserved value of the blob.
        /// </summary>
        private uint Reserved1;

        /// <summary>
        /// The timestamp of when the file was created.
        /// </summary>
        private uint file_created_at;

        /// <summary>
        /// The timestamp of the last maintenance run.
        /// </summary>
        private uint last_maintenance_run;

        /// <summary>
        /// The reserved value of the blob.
        /// </summary>
        private uint Reserved2;

        /// <summary>
        /// The reserved value of the blob.
        /// </summary>
        private uint Reserved3;

        /// <summary>
        /// Determines whether the specified stream contains a KBX file.
        /// </summary>
        /// <param name="sIn">The input stream.</param>
        /// <returns>True if the stream contains a KBX file, otherwise false.</returns>
        public static bool IsKbx(Stream sIn)
        {
            // Reading Position throws NotSupportedException on a non-seekable stream. On return
            // the stream is up to 12 bytes further on.
            long pos = sIn.Position;
            // These 8 bytes are the length (4), type (1), version (1) and flags (2), so the magic
            // starts at offset 8.
            sIn.ReadByte();
            sIn.ReadByte();
            sIn.ReadByte();
            sIn.ReadByte();
            sIn.ReadByte();
            sIn.ReadByte();
            sIn.ReadByte();
            sIn.ReadByte();

            // Read the magic bytes
            byte[] magic = new byte[4];

            sIn.Read(magic, 0, magic.Length);

            // Comparing a byte with a char promotes both to int, so 'K' is compared as 75.
            if (magic[0] != 'K'
                || magic[1] != 'B'
                || magic[2] != 'X'
                || magic[3] != 'f')
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Initializes a new instance of the KBXFirstBlob class by reading from a stream.
        /// </summary>
        /// <param name="sIn">The input stream to read from.</param>
        public KBXFirstBlob(Stream sIn)
        {
            // The header is read as 4 + 1 + 1 + 2 + 4 + 4 × 5 = 32 bytes. Anything beyond that
            // which Length covers stays unread in the stream.
            Length =
                (uint)((sIn.ReadByte() << 24) | (sIn.ReadByte() << 16) |
                        (sIn.ReadByte() << 8) | sIn.ReadByte());

            // This should be 1
            BlobType = (byte)sIn.ReadByte();

            // Should be 1
            VersionNumber = (byte)sIn.ReadByte();

            HeaderFlags =
                (ushort)((sIn.ReadByte() << 8) | sIn.ReadByte());

            Magic = new byte[4];
            sIn.Read(Magic, 0, Magic.Length);

            if (Magic[0] != 'K'
                || Magic[1] != 'B'
                || Magic[2] != 'X'
                || Magic[3] != 'f')
            {
                // Rejecting here stops reading before the reserved and timestamp fields.
                throw new IOException("Source is not a GnuPG KBX file format or it is corrupted.");
            }

            // Should be 0
            Reserved1 =
                (uint)((sIn.ReadByte() << 24) | (sIn.ReadByte() << 16) |
                        (sIn.ReadByte() << 8) | sIn.ReadByte());

            file_created_at =
                (uint)((sIn.ReadByte() << 24) | (sIn.ReadByte() << 16) |
                        (sIn.ReadByte() << 8) | sIn.ReadByte());

            last_maintenance_run =
                (uint)((sIn.ReadByte() << 24) | (sIn.ReadByte() << 16) |
                        (sIn.ReadByte() << 8) | sIn.ReadByte());

            // Should be 0
            Reserved2 =
                (uint)((sIn.ReadByte() << 24) | (sIn.ReadByte() << 16) |
                        (sIn.ReadByte() << 8) | sIn.ReadByte());

            // Should be 0
            Reserved3 =
                (uint)((sIn.ReadByte() << 24) | (sIn.ReadByte() << 16) |
                        (sIn.ReadByte() << 8) | sIn.ReadByte());
        }

    }
}
