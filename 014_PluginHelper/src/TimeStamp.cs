/*
 * Converts between local DateTime values, Unix seconds and Windows file times. Unix conversions
 * count from the epoch that GetUnixTime returns, and the string overloads return a fixed fallback
 * when the text is not a number.
 */
using System;

namespace PluginHelper
{
    public static class TimeStamp
    {
        public static int UnixTimeStampUTC()
        {
            return DatetimeToUTC(DateTime.Now);
        }

        public static DateTime UnixTimeStampToDateTime(long unixTimeStamp)
        {
            // The epoch has an unspecified kind, which ToLocalTime treats as UTC, so 90 gives the
            // epoch plus 90 seconds shown in local time.
            var returnDate = GetUnixTime();
            // Add the number of seconds in UNIX timestamp to be converted.
            returnDate = returnDate.AddSeconds(unixTimeStamp);
            // Return the local DateTime instead of UTC you could also return as UTC.
            return returnDate.ToLocalTime();
        }

        public static DateTime UnixTimeStampToDateTime(string unixTimeStamp)
        {
            long timeStampSeconds;
            if(long.TryParse(unixTimeStamp, out timeStampSeconds))
            { 
                return UnixTimeStampToDateTime(timeStampSeconds);
            }
            // Non-numeric text gives DateTime.MinValue rather than an exception.
            return DateTime.MinValue;
        }

        public static int DatetimeToUTC(DateTime datetime)
        {
            // ToUniversalTime treats an unspecified kind as local time; the seconds since the
            // epoch are truncated to an int.
            return (int)datetime.ToUniversalTime().Subtract(GetUnixTime()).TotalSeconds;
        }

        public static DateTime ConvertFileTimeToDateTime(string fileTimeString)
        {
            long fileTime;
            if(long.TryParse(fileTimeString, out fileTime))
            {
                return ConvertFileTimeToDateTime(fileTime);
            }
            // Unparsable text gives file time 0, the file-time origin in local time.
            return GetFileStartTime();
        }

        public static DateTime ConvertFileTimeToDateTime(long fileTimeString)
        {
          // FromFileTime already yields local time, so ToLocalTime leaves it unchanged; negative
          // values throw.
          return DateTime.FromFileTime(fileTimeString).ToLocalTime();
        }

        public static DateTime GetFileStartTime()
        {
           return DateTime.FromFileTime(0);
        }

        public static DateTime GetUnixTime()
        {
           return new DateTime(1970, 01, 01);
        }
    }
}
