using System;
using System.Text;

namespace CalvoRia.Tar
{
    /// <summary>
    /// The Class TarUtils
    /// </summary>
    class TarUtils
    {
        /// <summary>
        /// Masks a byte to 0..255 when it is added to a sum.
        /// </summary>
        private const int BYTE_MASK = 0xFF;

        /// <summary>
        /// Parses an octal.
        /// </summary>
        /// <param name="header">The header.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="length">The length.</param>
        /// <returns></returns>
        public static long parseOctal(byte[] header, int offset, int length)
        {
            long result = 0;
            bool stillPadding = true;

            int end = offset + length;
            for (int i = offset; i < end; ++i)
            {
                if (header[i] == 0)
                {
                    break;
                }

                // Once a digit has been seen, a '0' is a real digit and is added to the value,
                // while a space ends the number.
                if (header[i] == (byte)' ' || header[i] == '0')
                {
                    if (stillPadding)
                    {
                        continue;
                    }

                    if (header[i] == (byte)' ')
                    {
                        break;
                    }
                }

                stillPadding = false;
                result = (result << 3) + (header[i] - '0');
            }

            return result;
        }


        /// <summary>
        /// Parses the StringBuilder from a byte from the archive
        /// </summary>
        /// <param name="header">The header.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="length">The length.</param>
        /// <returns></returns>
        public static StringBuilder parseName(byte[] header, int offset, int length)
        {
            StringBuilder result = new StringBuilder(length);

            int end = offset + length;
            for (int i = offset; i < end; ++i)
            {
                if (header[i] == 0)
                {
                    break;
                }

                result.Append((char)header[i]);
            }

            return result;
        }

        /// <summary>
        /// Determine the number of bytes in an StringBuilder and write them into
        /// a byte buffer.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="buf">The buf.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="length">The length.</param>
        /// <returns></returns>
        public static int getNameBytes(StringBuilder name, byte[] buf, int offset, int length)
        {
            int i;

            for (i = 0; i < length && i < name.Length; ++i)
            {
                buf[offset + i] = (byte)name[i];
            }
            for (; i < length; ++i)
            {
                buf[offset + i] = 0;
            }
            return offset + length;
        }

        /// <summary>
        /// Writes an ocaal number into byte buffer, doing a bit shift
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="buf">The buf.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="length">The length.</param>
        /// <returns></returns>
        public static int getOctalBytes(long value, byte[] buf, int offset, int length)
        {
            int idx = length - 1;

            buf[offset + idx] = 0;
            --idx;
            buf[offset + idx] = (byte)' ';
            --idx;

            if (value == 0)
            {
                buf[offset + idx] = (byte)'0';
                --idx;
            }
            else
            {
                // When the value has more digits than fit, only the low-order ones are written.
                for (long val = value; idx >= 0 && val > 0; --idx)
                {
                    buf[offset + idx] = (byte)((byte)'0' + (byte)(val & 7));
                    val = val >> 3;
                }
            }

            for (; idx >= 0; --idx)
            {
                buf[offset + idx] = (byte)' ';
            }

            return offset + length;
        }

        /// <summary>
        /// Writes an ocaal number into byte buffer, doing a bit shift
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="buf">The buf.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="length">The length.</param>
        /// <returns></returns>
        public static int getOctalBytesUnix(long value, byte[] buf, int offset, int length)
        {
            int idx = length - 1;

            buf[offset + idx] = 0;
            --idx;

            if (value == 0)
            {
                buf[offset + idx] = (byte)'0';
                --idx;
            }
            else
            {
                for (long val = value; idx >= 0 && val > 0; --idx)
                {
                    buf[offset + idx] = (byte)((byte)'0' + (byte)(val & 7));
                    val = val >> 3;
                }
            }

            for (; idx >= 0; --idx)
            {
                buf[offset + idx] = (byte)'0';
            }

            return offset + length;
        }


        /// <summary>
        /// Writes octal bytes for the unix checksum byte format. 
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="buf">The buf.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="length">The length.</param>
        /// <returns></returns>
        public static int getOctalBytesCHKSumUnix(long value, byte[] buf, int offset, int length)
        {
            int idx = length - 1;

            buf[offset + idx] = 0;
            --idx;

            buf[offset + idx] = 32;
            --idx;

            if (value == 0)
            {
                buf[offset + idx] = (byte)'0';
                --idx;
            }
            else
            {
                for (long val = value; idx >= 0 && val > 0; --idx)
                {
                    buf[offset + idx] = (byte)((byte)'0' + (byte)(val & 7));
                    val = val >> 3;
                }
            }

            for (; idx >= 0; --idx)
            {
                buf[offset + idx] = (byte)'0';
            }

            return offset + length;
        }


        /// <summary>
        /// Get the value of a long encoded in octal bytes.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="buf">The buf.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="length">The length.</param>
        /// <returns></returns>
        public static int getLongOctalBytes(long value, byte[] buf, int offset, int length)
        {
            // The buffer is one byte longer so that the NUL lands past the copied range. The field
            // then ends in a space, for example 11 characters plus a space for 12 bytes.
            byte[] temp = new byte[length + 1];
            getOctalBytes(value, temp, 0, length + 1);

            for (int i = 0; i < length; ++i)
            {
                buf[offset + i] = temp[i];
            }

            return offset + length;
        }


        /// <summary>
        /// Gets the long encoded in octal bytes CHSUM unix.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="buf">The buf.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="length">The length.</param>
        /// <returns></returns>
        public static int getLongOctalBytesUnix(long value, byte[] buf, int offset, int length)
        {
            // Encodes into a scratch buffer first, so buf is changed only in this field's range.
            byte[] temp = new byte[length];
            getOctalBytesUnix(value, temp, 0, length);

            Array.Copy(temp, 0, buf, offset, length);

            return offset + length;
        }

        /// <summary>
        /// Gets the check sum encoded in octal bytes CHSUM unix.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="buf">The buf.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="length">The length.</param>
        /// <returns></returns>
        public static int getCheckSumOctalBytes(long value, byte[] buf, int offset, int length)
        {
            getOctalBytes(value, buf, offset, length);
            buf[offset + length - 1] = (byte)' ';
            buf[offset + length - 2] = 0;

            return offset + length;
        }


        /// <summary>
        /// Gets the check sum encoded in octal bytes CHSUM unix.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="buf">The buf.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="length">The length.</param>
        /// <returns></returns>
        public static int getCheckSumOctalBytesUnix(long value, byte[] buf, int offset, int length)
        {
            // The last two bytes are rewritten as NUL and then space, the tar checksum layout. 8
            // bytes hold six octal digits, for example 4660 is written as "011064\0 ".
            getOctalBytesCHKSumUnix(value, buf, offset, length);
            buf[offset + length - 1] = (byte)' ';
            buf[offset + length - 2] = 0;

            return offset + length;
        }

        /// <summary>
        /// Recalculates the alt check sum.
        /// </summary>
        /// <param name="buf">The buf.</param>
        /// <returns></returns>
        public static int RecalculateAltChecksum(byte[] buf)
        {
            // 148 is the checksum field's offset (100+8+8+8+12+12). It is set to spaces before
            // summing, as the tar checksum requires.
            StringToAscii("        ").CopyTo(buf, 148);

            int checkSum = 0;
            foreach (var b in buf)
            {
                // Bytes with the high bit set are subtracted, after clearing that bit, instead of
                // being added.
                if ((b & 0x80) == 0x80)
                {
                    checkSum -= b ^ 0x80;
                }
                else
                {
                    checkSum += b;
                }
            }

            return checkSum;
        }

        /// <summary>
        /// Computes the check sum.
        /// </summary>
        /// <param name="buf">The buf.</param>
        /// <returns></returns>
        public static long computeCheckSum(byte[] buf)
        {
            long sum = 0;

            // Unsigned sum of every byte in the buffer, so the caller decides how many bytes
            // count, and the checksum field must already hold spaces.
            for (int i = 0; i < buf.Length; ++i)
            {
                sum += BYTE_MASK & buf[i];
            }

            return sum;
        }

        /// <summary>
        /// Strings to ascii.
        /// </summary>
        /// <param name="s">The s.</param>
        /// <returns></returns>
        internal static byte[] StringToAscii(string s)
        {
            byte[] bytes = new byte[s.Length];
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Any char above 127 becomes '?', so the output always has exactly one byte per
                // char.
                if (c <= 127)
                    bytes[i] = (byte)c;
                else
                    bytes[i] = (byte)'?';
            }
            return bytes;
        }
    }
}
