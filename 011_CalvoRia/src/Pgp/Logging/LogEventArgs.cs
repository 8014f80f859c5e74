/*
 * Carries a log message together with the local time at which the event arguments were created,
 * both exposed as read-only properties.
 */
using System;

namespace CalvoRia.Pgp.Logging
{
    public class LogEventArgs:EventArgs
    {
        public LogEventArgs(string msg)
        {
            this.eventTime = DateTime.Now;
            this.msg = msg;
        }

        private DateTime eventTime;

        public string Message { get { return msg; } }
        public DateTime EventTime { get { return eventTime; } }

        string msg;

    }
}
