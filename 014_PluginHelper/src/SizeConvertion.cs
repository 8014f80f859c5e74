/*
 * Converts byte counts to terabytes, gigabytes, megabytes or kilobytes, using powers of 1024 when
 * accurate is true and powers of 1000 otherwise. ReadableSize formats a count as text in the
 * largest unit it exceeds. Integer overloads truncate while double overloads round to two
 * decimals. The string, long and ulong ReadableSize overloads funnel into the double version,
 * except that the very largest ulong values use integer TB division.
 */
using System;

namespace PluginHelper
{
  public static class SizeConvertion
  {
        // Accurate sizes
        public static readonly ulong ACC_TB_SIZE = (ulong)Math.Pow(1024, 4);
        public static readonly ulong ACC_GB_SIZE = (ulong)Math.Pow(1024, 3);
        public static readonly ulong ACC_MB_SIZE = (ulong)Math.Pow(1024, 2);
        public static readonly ulong ACC_KB_SIZE = (ulong)Math.Pow(1024, 1);

        // "Close to accurate" sizes
        public static readonly ulong CLOSE_TB_SIZE = (ulong)Math.Pow(1000, 4);
        public static readonly ulong CLOSE_GB_SIZE = (ulong)Math.Pow(1000, 3);
        public static readonly ulong CLOSE_MB_SIZE = (ulong)Math.Pow(1000, 2);
        public static readonly ulong CLOSE_KB_SIZE = (ulong)Math.Pow(1000, 1);

        /// <summary>
        /// Equal to 1024^5 bytes; ulong counts above it skip the double path.
        /// </summary>
        private static readonly ulong LARGEST_DECIMAL_USED = (ulong)Math.Pow(1024, 5);

        public static ulong ConvertToTB(ulong bytes, bool accurate = true)
        {
            // Integer division drops the remainder, so 1.5 * 1024^4 bytes gives 1.
            return accurate ? bytes / ACC_TB_SIZE : bytes / CLOSE_TB_SIZE;
        }

        public static long ConvertToTB(long bytes, bool accurate = true)
        {
            return accurate ? bytes / (long)ACC_TB_SIZE : bytes / (long)CLOSE_TB_SIZE;
        }

        public static double ConvertToTB(double bytes, bool accurate = true)
        {
            // Rounded to two decimals, so 1.5 * 1024^4 bytes gives 1.5.
            return accurate ? Math.Round(bytes / ACC_TB_SIZE, 2) : Math.Round(bytes / CLOSE_TB_SIZE, 2);
        }

        public static ulong ConvertToGB(ulong bytes, bool accurate = true)
        {
            return accurate ? bytes / ACC_GB_SIZE : bytes / CLOSE_GB_SIZE;
        }

        public static long ConvertToGB(long bytes, bool accurate = true)
        {
            return accurate ? bytes / (long)ACC_GB_SIZE : bytes / (long)CLOSE_GB_SIZE;
        }

        public static double ConvertToGB(double bytes, bool accurate = true)
        {
            return accurate ? Math.Round(bytes / ACC_GB_SIZE, 2) : Math.Round(bytes / CLOSE_GB_SIZE, 2);
        }

        public static ulong ConvertToMB(ulong bytes, bool accurate = true)
        {
            return accurate ? bytes / ACC_MB_SIZE : bytes / CLOSE_MB_SIZE;
        }

        public static long ConvertToMB(long bytes, bool accurate = true)
        {
            return accurate ? bytes / (long)ACC_MB_SIZE : bytes / (long)CLOSE_MB_SIZE;
        }

        public static double ConvertToMB(double bytes, bool accurate = true)
        {
            return accurate ? Math.Round(bytes / ACC_MB_SIZE, 2) : Math.Round(bytes / CLOSE_MB_SIZE, 2);
        }

        public static ulong ConvertToKB(ulong bytes, bool accurate = true)
        {
            return accurate ? bytes / ACC_KB_SIZE : bytes / CLOSE_KB_SIZE;
        }

        public static long ConvertToKB(long bytes, bool accurate = true)
        {
            return accurate ? bytes / (long)ACC_KB_SIZE : bytes / (long)CLOSE_KB_SIZE;
        }

        public static double ConvertToKB(double bytes, bool accurate = true)
        {
            return accurate ? Math.Round(bytes / ACC_KB_SIZE, 2) : Math.Round(bytes / CLOSE_KB_SIZE, 2);
        }

        public static string ReadableSize(double bytes, bool accurate = true)
        {
            string returnValue = "";
            // The thresholds are strict, so exactly 1024 bytes prints "1024B" while 1536 prints
            // "1.5KB"; with accurate false, 1500 prints "1.5KB".
            if (accurate && bytes > ACC_TB_SIZE || !accurate && bytes > CLOSE_TB_SIZE)
            {
                returnValue = ConvertToTB(bytes, accurate) + "TB";
            }
            else if (accurate && bytes > ACC_GB_SIZE || !accurate && bytes > CLOSE_GB_SIZE)
            {
                returnValue = ConvertToGB(bytes, accurate) + "GB";
            }
            else if (accurate && bytes > ACC_MB_SIZE || !accurate && bytes > CLOSE_MB_SIZE)
            {
                returnValue = ConvertToMB(bytes, accurate) + "MB";
            }
            else if (accurate && bytes > ACC_KB_SIZE || !accurate && bytes > CLOSE_KB_SIZE)
            {
                returnValue = ConvertToKB(bytes, accurate) + "KB";
            }
            else
            {
                returnValue = bytes + "B";
            }
            return returnValue;
        }

        public static string ReadableSize(ulong bytes, bool accurate = true)
        {
            if (bytes <= LARGEST_DECIMAL_USED)
            {
                return ReadableSize((double)bytes, accurate);
            }
            else
            {
                // Whole terabytes only, with the fraction truncated.
                return ConvertToTB(bytes, accurate) + "TB";
            }
        }

        /// <summary>
        /// An extension on long: a negative count is formatted by its magnitude with a leading
        /// minus, so -2048 gives "-2KB".
        /// </summary>
        public static string ReadableSize(this long bytes, bool accurate = true)
        {
            if (bytes >= 0)
            {
                return ReadableSize((ulong)bytes, accurate);
            }
            else
            {
                return "-" + ReadableSize((ulong)(bytes * -1), accurate);
            }
        }

        public static string ReadableSize(string bytes, bool accurate = true)
        {
            ulong byteValue;
            // Text that is not an unsigned integer, including negative numbers, is returned
            // unchanged.
            if (ulong.TryParse(bytes, out byteValue))
            {
                return ReadableSize(byteValue, accurate);
            }
            else
            {
                return bytes;
            }
        }
    }
}
