/*
 * Converts between DateTime values and Unix timestamps, meaning whole seconds since 1970-01-01
 * UTC; casting to int drops any fractional seconds.
 */
using System;

namespace Watchman
{
    public static class TimeStamp
    {
        public static int UnixTimeStampUTC()
        {
            DateTime now = DateTime.Now;
                DateTime utcDateTime = now.ToUniversalTime();
                DateTime readonly1970 = new DateTime(1970, 1, 1);
                return (int)(utcDateTime - readonly1970).TotalSeconds;
        }
        public static System.DateTime UnixTimeStampToDateTime( string unixTimeStamp )
        {
            // Convert.ToInt64 throws on text that is not a whole number; "90" gives 1970-01-01
            // 00:01:30 UTC, which is then converted to local time.
            System.Int64 timeintxt = System.Convert.ToInt64(unixTimeStamp);
            System.DateTime dt = new System.DateTime(1970, 1, 1, 0, 0, 0, 0,System.DateTimeKind.Utc);
            dt = dt.AddSeconds(timeintxt).ToLocalTime();
            return dt;
        }
        public static int DateTimeToUnixTimeStamp(DateTime inputDate)
        {
            DateTime utcDateTime = inputDate.ToUniversalTime();
            DateTime readonly1970 = new DateTime(1970, 1, 1);
            return (int)(utcDateTime - readonly1970).TotalSeconds;
        }
    }
}
