using System;
using System.Collections.Generic;
using System.Text;

namespace CalvoRia.Tar
{
    /// <summary>
    /// This class provides static utility methods for Tar file archive serializations.
    /// </summary>
    class TarUtils
    {
        /// <summary>
        /// Mask to ensure that only a byte is returned.
        /// </summary>
        const int BYTE_MASK = 0xFF;

        /// <summary>
        /// Sole contructor.
        /// </summary>
        public TarUtils()
        {
        }

        /// <summary>
        /// Parse an octal integer from a header buffer.
        /// </summary>
        /// <param name="header">Header buffer to retrieve integer from</param>
        /// <param name="offset">Position to start reading from</param>
        /// <param name="length">Maximum length of octal number</param>
        /// <returns>Parsed integer</returns>
        /// <remarks>Leading blanks and zeros are skipped.
        /// Parsing stops at a NULL, at a space after the first digit,
        /// or at the end of the field.  
        /// Returns the calcualted value as a long integer.</remarks>
        public static long parseOctal(byte[] header, int offset, int length)
        {
            // Leading blanks and zeros are skipped. Once a digit has been seen, '0' counts as a
            // digit, and a space or NUL ends the number. Example: "  0017 \0" yields 15. An empty
            // or all-blank field yields 0.
            long result = 0;
            bool stillPadding = true;

            int end = offset + length;
            for (int i = offset; i < end; ++i)
            {
                if (header[i] == 0)
                {
                    break;
                }
                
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
                result = ((result << 3) + (header[i] - '0'));
            }
            
            return result;
        }

        /// <summary>
        /// Parse an entry name from a header buffer.
        /// </summary>
        /// <param name="header">
        /// The header buffer from which to parse.
        /// </param>
        /// <param name="offset">
        /// The offset into the buffer from which to parse.
        /// </param>
        /// <param name="length">
        /// The number of header bytes to parse.
        /// </param>
        /// <returns>
        /// The header's entry name.
        /// </returns>
        public static StringBuilder parseName(byte[] header, int offset, int length)
        {
            // Each byte becomes the char with the same code (0 to 255), so names are read as
            // Latin-1. Reading stops at the first NUL or after length bytes.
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
        /// Add a name to the buffer as a byte string
        /// </summary>
        /// <param name="name">
        /// The name to add
        /// </param>
        /// <param name="buf">
        /// The buffer to add to.
        /// </param>
        /// <param name="offset">
        /// The offset into the buffer from which to start adding.
        /// </param>
        /// <param name="length">
        /// The number of header bytes to add.
        /// </param>
        /// <returns>
        /// The index of the next free byte in the buffer.
        /// </returns>
        public static int getNameBytes(StringBuilder name, byte[] buf, int offset, int length)
        {
            // Only the low 8 bits of each char are kept. Names longer than length are cut, and
            // shorter ones are zero-filled. The method returns offset + length either way.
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
        /// Put an octal representation of a value into a buffer
        /// </summary>
        /// <param name="value">
        /// the value to be converted to octal
        /// </param>
        /// <param name="buf">
        /// buffer to store the octal string
        /// </param>
        /// <param name="offset">
        /// starting offset in the buffer
        /// </param>
        /// <param name="length">
        /// length of the buffer
        /// </param>
        /// <returns>
        /// The updated offset index.
        /// </returns>
        /// <remarks>
        /// Converts a value into an octal numeric buffer.
        /// Leading spaces are filled to make the buffer fill all of the buffer
        /// except the last two bytes.  The last byte is a null and the
        /// second to last is a space.
        /// </remarks>
        public static int getOctalBytes(long value, byte[] buf, int offset, int length)
        {
            // Layout for value 8 and length 8 is "    10 \0": digits right-aligned before a space
            // and a NUL, with blanks in front. Digits that do not fit are dropped from the high
            // end. A negative value writes no digits at all.
            int idx = length - 1;

            buf[offset + idx] = 0; // Trailing null
            --idx;
            buf[offset + idx] = (byte)' '; // Trailing space
            --idx;

            if (value == 0)
            {
                buf[offset + idx] = (byte)'0'; // Only need one zero!
                --idx;
            }
            else
            {
                for (long val = value; idx >= 0 && val > 0; --idx)
                {
                    // Octal = 8
                    buf[offset + idx] = (byte)((byte)'0' + (byte)(val & 7));
                    val = val >> 3;
                }
            }

            for (; idx >= 0; --idx)
            {
                // Leading spaces
                buf[offset + idx] = (byte)' ';
            }

            return offset + length;
        }
        
        /// <summary>
        /// Like getOctalBytes, but with no trailing space and with zero padding. Value 8 and length
        /// 8 give "0000010\0".
        /// </summary>
        public static int getOctalBytesUnix(long value, byte[] buf, int offset, int length)
        {
            int idx = length - 1;

            buf[offset + idx] = 0; // Trailing null
            --idx;

            if (value == 0)
            {
                buf[offset + idx] = (byte)'0'; // Only need one zero!
                --idx;
            }
            else
            {
                for (long val = value; idx >= 0 && val > 0; --idx)
                {
                    // Octal = 8
                    buf[offset + idx] = (byte)((byte)'0' + (byte)(val & 7));
                    val = val >> 3;
                }
            }

            for (; idx >= 0; --idx)
            {
                // Leading zeros
                buf[offset + idx] = (byte)'0';
            }

            return offset + length;
        }
        
        
        /// <summary>
        /// Like getOctalBytes, but zero-padded. Value 8 and length 8 give "000010 \0".
        /// getCheckSumOctalBytesUnix then swaps the last two bytes.
        /// </summary>
        public static int getOctalBytesCHKSumUnix(long value, byte[] buf, int offset, int length)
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
                for (long val = value; idx >= 0 && val > 0; --idx)
                {
                    // Octal = 8
                    buf[offset + idx] = (byte)((byte)'0' + (byte)(val & 7));
                    val = val >> 3;
                }
            }

            for (; idx >= 0; --idx)
            {
                // Leading zeros
                buf[offset + idx] = (byte)'0';
            }

            return offset + length;
        }

        /// <summary>
        /// Add long to buffer.
        /// </summary>
        /// <remarks>
        /// The long is added to the buffer as a 11 digit octal number.
        /// One byte must be a space.  Either the most significant for the
        /// last.   Leading 0s are filled automatically.
        /// </remarks>
        /// <param name="value">The long to add to the buffer as a 11 digit octal number</param>
        /// <param name="buf">Destination byte buffer</param>
        /// <param name="offset">Starting offset in the buffer to set</param>
        /// <param name="length">Length of value to use.</param>
        /// <returns>The next free offset in the buffer</returns>
        public static int getLongOctalBytes(long value, byte[] buf, int offset, int length)
        {
            // The value is encoded into length + 1 bytes and only length bytes are copied, which
            // drops the NUL. With length 12 this gives 11 digits followed by a space.
            byte[] temp = new byte[length + 1];
            getOctalBytes(value, temp, 0, length + 1);

            for (int i = 0; i < length; ++i)
            {
                buf[offset + i] = temp[i];
            }

            return offset + length;
        }

        public static int getLongOctalBytesUnix(long value, byte[] buf, int offset, int length)
        {
            // The field is zero-padded and ends in a NUL. Length 12 gives 11 digits followed by a
            // NUL.
            byte[] temp = new byte[length];
            getOctalBytesUnix(value, temp, 0, length);

            Array.Copy(temp, 0, buf, offset, length);
            return offset + length;
        }

        /// <summary>
        /// Put an octal representation of a value into a buffer.
        /// </summary>
        /// <param name="value">
        /// The value to be converted to octal.
        /// </param>
        /// <param name="buf">
        /// The buffer to store the octal string.
        /// </param>
        /// <param name="offset">
        /// The starting offset in the buffer.
        /// </param>
        /// <param name="length">
        /// The length of the buffer.
        /// </param>
        /// <returns>
        /// The updated offset index.
        /// </returns>
        /// <remarks>
        /// Converts a value into a at most 7 digit octal numeric buffer.
        /// Leading zeros are filled to make the buffer fill all of the buffer
        /// except the last two bytes.  The last byte will be a space, and the
        /// second to last will be a null.
        /// </remarks>
        public static int getCheckSumOctalBytes(long value, byte[] buf, int offset, int length)
        {
            // This turns "    10 \0" into "    10\0 " for value 8 and length 8: digits, then NUL,
            // then space, which is the order the tar checksum field uses.
            getOctalBytes(value, buf, offset, length);
            buf[offset + length - 1] = (byte)' '; // Trailing space
            buf[offset + length - 2] = 0; // Trailing null

            return offset + length;
        }

        public static int getCheckSumOctalBytesUnix(long value, byte[] buf, int offset, int length)
        {
            // Same swap on the zero-padded form. Value 8 and length 8 give "000010\0 ".
            getOctalBytesCHKSumUnix(value, buf, offset, length);
            buf[offset + length - 1] = (byte)' '; // Trailing space
            buf[offset + length - 2] = 0; // Trailing null

            return offset + length;
        }


        /// <summary>
        /// Computes the alternative checksum of a tar entry header.
        /// The checksum field is replaced with ascii space characters,
        /// bytes with the high bit set are subtracted without that bit
        /// and all other bytes are added.
        /// </summary>
        /// <param name="buf">The tar entry's header buffer.</param>
        public static int RecalculateAltChecksum(byte[] buf)
        {
            // The eight checksum bytes at offset 148 are set to spaces before summing, as the tar
            // checksum requires. This writes into buf, so buf must be at least 156 bytes long.
            StringToAscii("        ").CopyTo(buf, 148);
            int checksum = 0;

            foreach (byte b in buf)
            {
                // A byte with the high bit set counts as negative without that bit. For example,
                // 0xC1 subtracts 0x41 (65).
                if ((b & 0x80) == 0x80)
                {
                    checksum -= b ^ 0x80;
                }
                else
                {
                    checksum += b;
                }
            }

            return checksum;
        }

        /// <summary>
        /// Compute the checksum of a tar entry header.
        /// </summary>
        public static long computeCheckSum(byte[] buf)
        {
            // Every byte is summed unsigned as the buffer stands, checksum field included, so that
            // field must hold spaces first for a standard tar checksum. A 512-byte header sums to
            // at most 130560.
            long sum = 0;
            for (int i = 0; i < buf.Length; ++i)
            {
                sum += BYTE_MASK & buf[i];
            }

            return sum;
        }

        internal static byte[] StringToAscii(string s)
        {
            // One byte is produced per UTF-16 char. Anything above 0x7F, including each half of a
            // surrogate pair, becomes '?'.
            byte[] b = new byte[s.Length];
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c <= 0x7F)
                    b[i] = (byte)c;
                else
                    b[i] = (byte)'?';
            }

            return b;
        }
    }
}
