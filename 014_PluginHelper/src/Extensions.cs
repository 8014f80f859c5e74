/*
 * Extension helpers for null-tolerant string conversion, casing, tail extraction and flag parsing,
 * used throughout the plugin classes. ToSafeString turns null into an empty string and underlies
 * most of the other helpers.
 */
namespace PluginHelper
{
    using System;
    using System.Security.Cryptography;
    using System.Text.RegularExpressions;
    using System.Globalization;

    public static class Extensions
    {
        /// <summary>
        /// Returns the last tail_length characters, so abcdef with 3 gives def. A length equal to
        /// or greater than the string's length returns the whole string.
        /// </summary>
        public static string GetLast(this string source, int tail_length)
        {
            if (tail_length < source.Length)
            {
                return source.Substring(source.Length - tail_length);
            }
            else
            {
                return source;
            }
        }

        public static string ToSafeString(this object obj)
        {
            return (obj ?? string.Empty).ToString();
        }

        public static string ToTitleCase(this object obj)
        {
            // Title-cases using fixed en-US rules with user overrides ignored, whatever the
            // current culture is.
            return new CultureInfo("en-US", false).TextInfo.ToTitleCase(ToSafeString(obj));
        }

        public static string ToHexadecimal(this object obj, string hexLenght)
        {
            // Parses the value as a decimal int and formats it with the given format string, so
            // 255 with X4 gives 00FF.
            return Convert.ToInt32(ToSafeString(obj)).ToString(hexLenght);
        }

        public static string UppercaseFirstLetter(this object obj)
        {
            string s = ToSafeString(obj);
            // Expects at least one character. The first character is upper-cased and the rest
            // lower-cased, so hELLO becomes Hello.
            return string.Concat(char.ToUpper(s[0]).ToString(), ((s.Length > 1) ? s.Substring(1).ToLower() : string.Empty));
        }

        public static string RemoveComputerName(this string source)
        {
            try
            {
                Regex reg = new Regex(@"\\(.*)");
                return reg.Matches(source)[0].Value.Replace("\\", "");
            }
            catch
            {
                return source;
            }
        }

        public static byte[] GetBytes(this object obj)
        {
            string tempString = obj.ToString();
            // Two bytes per char: the UTF-16 code units are copied raw, with no encoding step.
            byte[] bytes = new byte[tempString.Length * sizeof(char)];
            System.Buffer.BlockCopy(tempString.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        public static string ToStandardString(this DateTime datetime, bool includeDateName = false)
        {
            if(!includeDateName)
            {
                return datetime.ToString("MMMM dd, yyyy hh:mm tt");
            }
            return datetime.ToString("MMMM dd, yyyy hh:mm tt (dddd)");
        }

        public static bool ToBool<T>(this T value) where T : struct
        {
            // Only a value whose text is exactly 0 is false; any other value, including other
            // numbers, is true.
            return (value.ToString() == "0") ? false : true;
        }

        public static bool ToBool(this string value)
        {
            return (value.Trim() == "0") ? false : true;
        }

        public static bool ContainsIgnoreCase(this String original, String itemToFind)
        {
            // The comparison uses the current culture and ignores case.
            return (original.IndexOf(itemToFind, StringComparison.CurrentCultureIgnoreCase) >= 0);
        }
    }
}
