using CalvoRia.BC.KBX;
using System.IO;

namespace CalvoRia.BC.KBX
{
    /// <summary>
    /// Represents a data blob used in the KBX file format.
    /// </summary>
    class KBXDataBlob
    {
        // BLOB_TYPE_EMPTY, BLOB_TYPE_FIRST, BLOB_TYPE_KEYBLOCK, BLOB_TYPE_X509

        /// <summary>
        /// The length of the blob in bytes (4 octets).
        /// </summary>
        private uint Length;

        /// <summary>
        /// The type of the blob: 0 = Empty, 1 = First, 2 = OpenPGP, 3 = X509 (1 octet).
        /// </summary>
        private byte BlobTypeRaw;

        /// <summary>
        /// The enumerated type of the blob.
        /// </summary>
        public KBXBlobType BlobType;

        /// <summary>
        /// The version number of the blob (1 octet). Expected to be 1.
        /// </summary>
        private byte VersionNumber;

        /// <summary>
        /// Various blob flags (2 octets).
        /// </summary>
        private ushort BlobFlags;

        /// <summary>
        /// The offset of the first byte of the blob from the image structure (4 octets).
        /// </summary>
        private uint Offset;

        // Specific blob structure for BLOB_TYPE_KEYBLOCK

        /// <summary>
        /// The length of the primary key block (4 octets).
        /// </summary>
        private uint KeyBlockLength;

        /// <summary>
        /// The number of keys in the key info section (2 octets).
        /// </summary>
        private ushort NumberOfKeys;

        /// <summary>
        /// The length of the key info structure (2 octets). Expected: 28.
        /// </summary>
        private ushort KeyInfoSize;

        /// <summary>
        /// The key info structures.
        /// </summary>
        private KBXKey[] keys;

        // Assuming this section appears after the key info

        /// <summary>
        /// The length of the serial number (2 octets).
        /// </summary>
        private ushort SerialNumberLength;


        private byte[] SerialNumber;


        /// <summary>
        /// The number of user IDs (2 octets).
        /// </summary>
        private ushort NumberOfUserIDs;

        /// <summary>
        /// The size of each user ID info structure (2 octets). Expected: 12.
        /// </summary>
        private ushort UserIDSize;

        /// <summary>
        /// The user ID info structures.
        /// </summary>
        private KBXUserID[] userIds;

        /// <summary>
        /// The number of signatures in the blob (2 octets).
        /// </summary>
        private ushort NumberOfSignatures;

        /// <summary>
        /// The size of each signature info structure. Expected: 4.
        /// </summary>
        private ushort SizeOfSignature;

        /// <summary>
        /// The expiration times of the signatures.
        /// </summary>
        private uint[] SignatureExpirations;


        /// <summary>
        /// Overall value for owner trust.
        /// </summary>
        private byte Ownertrust;

        /// <summary>
        /// Valid flag bit-field.
        /// </summary>
        private byte AllValidity;

        /// <summary>
        /// Unused reserved bytes.
        /// </summary>
        private ushort Reserved1;

        /// <summary>
        /// The timestamp for rechecking the key.
        /// </summary>
        private uint RecheckAfter;

        /// <summary>
        /// The timestamp of the latest creation or self-signature.
        /// </summary>
        private uint LatestTimestamp;

        /// <summary>
        /// The timestamp when the blob was created.
        /// </summary>
        private uint BlobCreatedAt;

        /// <summary>
        /// The length of the reserved space.
        /// </summary>
        private uint ReservedSpaceLength;

        /// <summary>
        /// Reserved space for future use.
        /// </summary>
        private byte[] ReservedSpace;

        /// <summary>
        /// Additional data stored in the blob.
        /// </summary>
        private byte[] ArbitratrySpace;

        /// <summary>
        /// The primary key blob.
        /// </summary>
        public byte[] Blob;

        /// <summary>
        /// Extra space in the blob.
        /// </summary>
        private byte[] ExtraSpace;

        /// <summary>
        /// The SHA-1 hash of the blob.
        /// </summary>
        private byte[] Sha1;

        /// <summary>
        /// 5 × 1024 × 1024 = 5,242,880 bytes. Longer blobs make ReadFromStream return null.
        /// </summary>
        private const long IMAGELEN_LIMIT = 5 * 1024 * 1024;

        /// <summary>
		/// Reads a KBX data blob from the input stream.
		/// </summary>
		/// <param name="sIn">The input stream.</param>
		/// <returns>The parsed KBXDataBlob, or null if the blob exceeds the size limit.</returns>
		public static KBXDataBlob ReadFromStream(Stream sIn)
        {
            // Fields are read in their on-disk order with no seeking, so each read must match the
            // layout byte for byte. pos counts bytes consumed from the start of the blob, the
            // length field included, and every variable-size read is checked against Length first.
            KBXDataBlob dataBlob = new KBXDataBlob();

            int pos = 0;

            // Big-endian: bytes 00 00 01 2C give 300. Length covers the whole blob, these 4 bytes
            // included.
            dataBlob.Length =
                (uint)((sIn.ReadByte() << 24) | (sIn.ReadByte() << 16) |
                    (sIn.ReadByte() << 8) | sIn.ReadByte());

            pos += 4; // 32 bits

            dataBlob.BlobTypeRaw = (byte)sIn.ReadByte();
            dataBlob.BlobType = (KBXBlobType)dataBlob.BlobTypeRaw;
            pos += 1;

            // On a null return the stream sits only 5 bytes into the blob.
            if (dataBlob.Length > IMAGELEN_LIMIT)
                return null;

            dataBlob.VersionNumber = (byte)sIn.ReadByte();
            pos += 1;

            dataBlob.BlobFlags =
                (ushort)((sIn.ReadByte() << 8) | sIn.ReadByte());
            pos += 2;

            dataBlob.Offset =
                (uint)((sIn.ReadByte() << 24) | (sIn.ReadByte() << 16) |
                       (sIn.ReadByte() << 8) | sIn.ReadByte());
            pos += 4;

            // KEY BLOCK SPECIFIC

            /*
             * KEY BLOCK STRUCTURE
             * 32 bit   length of the primary key block
             * 16 bit   number of keys
             * 16 bit   length of one key info structure == 28
             * s   array of key info structures
             * n * 40 bytes  serial number (for X.509)
             * 16 bit   number of user IDs
             * 16 bit   length of one user ID info structure == 12
             * u array of user ID info structures
             * 16 bit   number of signatures
             * 16 bit   length of one signature info structure == 4
             * s   array with the signature expiration times
             * 8 bit   owner trust
             * 8 bit   all_validity (full key validity)
             * 16 bit   reserved
             * 32 bit   recheck time of this key
             * 32 bit   latest creation or self-signature time
             * 32 bit   blob created at (one must care about y2106).
             * 32 bit   length of user reserved space
             * r reserved space for future use
             * d   the actual certificate data
             * d   optional data
             * 20 byte   SHA-1 hash of this blob, just before the sha1 itself.
             */

            dataBlob.KeyBlockLength =
                (uint)((sIn.ReadByte() << 24) | (sIn.ReadByte() << 16) |
                       (sIn.ReadByte() << 8) | sIn.ReadByte());
            pos += 4;

            dataBlob.NumberOfKeys =
                (ushort)((sIn.ReadByte() << 8) | sIn.ReadByte());
            pos += 2;

            dataBlob.KeyInfoSize =
                (ushort)((sIn.ReadByte() << 8) | sIn.ReadByte());
            pos += 2;

            // The cast to long matters: 65535 × 65535 = 4,294,836,225 would overflow int.
            EnsureWithinBlob(dataBlob.Length, pos, (long)dataBlob.NumberOfKeys * dataBlob.KeyInfoSize);

            dataBlob.keys = new KBXKey[dataBlob.NumberOfKeys];

            for (int i = 0; i < dataBlob.NumberOfKeys; ++i)
            {
                // KBXKey consumes KeyInfoSize bytes when that is 28 or more, which keeps pos in
                // step with the stream.
                dataBlob.keys[i] = new KBXKey(sIn, dataBlob.KeyInfoSize);
                pos += dataBlob.KeyInfoSize;
            }

            dataBlob.SerialNumberLength =
                (ushort)((sIn.ReadByte() << 8) | sIn.ReadByte());
            pos += 2;

            EnsureWithinBlob(dataBlob.Length, pos, dataBlob.SerialNumberLength);

            dataBlob.SerialNumber = new byte[dataBlob.SerialNumberLength];
            sIn.Read(dataBlob.SerialNumber, 0, dataBlob.SerialNumber.Length);
            pos += dataBlob.SerialNumber.Length;

            dataBlob.NumberOfUserIDs =
                (ushort)((sIn.ReadByte() << 8) | sIn.ReadByte());
            pos += 2;

            dataBlob.UserIDSize =
                (ushort)((sIn.ReadByte() << 8) | sIn.ReadByte());
            pos += 2;

            // User ID entries are sized by the fixed KBXUserID.Size of 12, not by UserIDSize.
            // Signature entries below are likewise taken as 4 bytes each, not SizeOfSignature.
            EnsureWithinBlob(dataBlob.Length, pos, (long)dataBlob.NumberOfUserIDs * KBXUserID.Size);

            dataBlob.userIds = new KBXUserID[dataBlob.NumberOfUserIDs];
            for (int i = 0; i < dataBlob.NumberOfUserIDs; ++i)
            {
                dataBlob.userIds[i] = new KBXUserID(sIn);
                pos += KBXUserID.Size;
            }

            dataBlob.NumberOfSignatures =
                (ushort)((sIn.ReadByte() << 8) | sIn.ReadByte());
            pos += 2;

            dataBlob.SizeOfSignature =
                (ushort)((sIn.ReadByte() << 8) | sIn.ReadByte());
            pos += 2;

            EnsureWithinBlob(dataBlob.Length, pos, (long)dataBlob.NumberOfSignatures * 4);

            dataBlob.SignatureExpirations = new uint[dataBlob.NumberOfSignatures];

            for (int i = 0; i < dataBlob.NumberOfSignatures; ++i)
            {
                dataBlob.SignatureExpirations[i] = (uint)((sIn.ReadByte() << 24) | (sIn.ReadByte() << 16) |
                         (sIn.ReadByte() << 8) | sIn.ReadByte());

                pos += 4;
            }

            dataBlob.Ownertrust = (byte)sIn.ReadByte();
            pos += 1;

            dataBlob.AllValidity = (byte)sIn.ReadByte();
            pos += 1;

            dataBlob.Reserved1 =
                (ushort)((sIn.ReadByte() << 8) | sIn.ReadByte());
            pos += 2;

            dataBlob.RecheckAfter =
                (uint)((sIn.ReadByte() << 24) | (sIn.ReadByte() << 16) |
                       (sIn.ReadByte() << 8) | sIn.ReadByte());
            pos += 4;

            dataBlob.LatestTimestamp =
                (uint)((sIn.ReadByte() << 24) | (sIn.ReadByte() << 16) |
                       (sIn.ReadByte() << 8) | sIn.ReadByte());
            pos += 4;

            dataBlob.BlobCreatedAt =
                (uint)((sIn.ReadByte() << 24) | (sIn.ReadByte() << 16) |
                       (sIn.ReadByte() << 8) | sIn.ReadByte());
            pos += 4;

            dataBlob.ReservedSpaceLength =
                (uint)((sIn.ReadByte() << 24) | (sIn.ReadByte() << 16) |
                       (sIn.ReadByte() << 8) | sIn.ReadByte());
            pos += 4;

            EnsureWithinBlob(dataBlob.Length, pos, dataBlob.ReservedSpaceLength);

            dataBlob.ReservedSpace = new byte[dataBlob.ReservedSpaceLength];
            // A reserved length of 0 still leaves an empty array, never null.
            if (dataBlob.ReservedSpaceLength > 0)
            {
                ReadFully(sIn, dataBlob.ReservedSpace);
                pos += dataBlob.ReservedSpace.Length;
            }

            // The key block follows the reserved space and is exposed through Blob.
            EnsureWithinBlob(dataBlob.Length, pos, dataBlob.KeyBlockLength);

            dataBlob.Blob = new byte[dataBlob.KeyBlockLength];
            ReadFully(sIn, dataBlob.Blob);
            pos += dataBlob.Blob.Length;

            dataBlob.Sha1 = new byte[20];
            // Whatever lies between the key block and the trailing 20-byte SHA-1 becomes
            // ExtraSpace. Example: Length 1000 and pos 900 leave 80 extra bytes, then the hash at
            // 980..999. This check keeps that length from going negative.
            EnsureWithinBlob(dataBlob.Length, pos, dataBlob.Sha1.Length);
            dataBlob.ExtraSpace = new byte[dataBlob.Length - pos - dataBlob.Sha1.Length];
            if (dataBlob.ExtraSpace.Length != 0)
            {
                ReadFully(sIn, dataBlob.ExtraSpace);
                pos += dataBlob.ExtraSpace.Length;
            }

            // The SHA-1 occupies the last 20 bytes of the blob, so it is read only after
            // ExtraSpace.
            ReadFully(sIn, dataBlob.Sha1);

            return dataBlob;
        }

        /// <summary>
        /// Throws IOException when size bytes starting at pos would run past length; ending exactly
        /// at length is allowed. Using long avoids overflow for any uint or ushort input.
        /// </summary>
        private static void EnsureWithinBlob(uint length, long pos, long size)
        {
            if (size < 0 || pos + size > length)
                throw new IOException("Source is not a GnuPG KBX file format or it is corrupted.");
        }

        /// <summary>
        /// Fills buffer completely from the stream; throws IOException if the stream ends first.
        /// </summary>
        private static void ReadFully(Stream sIn, byte[] buffer)
        {
            int off = 0;
            while (off < buffer.Length)
            {
                int n = sIn.Read(buffer, off, buffer.Length - off);
                if (n <= 0)
                    throw new IOException("Source is not a GnuPG KBX file format or it is corrupted.");
                off += n;
            }
        }
    }
}
