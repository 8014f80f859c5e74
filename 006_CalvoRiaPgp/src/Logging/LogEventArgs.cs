/*
 * Carries a log message together with the local time it was created, as event data whose two
 * values are set once in the constructor and then only read.
 */
using System;

namespace CalvoRia.Pgp.Logging
{
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(String msg)
        {
            this.eventTime = DateTime.Now;
            this.msg = msg;
        }

        private DateTime eventTime;

        private String msg;

        public String Message
        {
            get
            {
                return this.msg;
            }
        }

        public DateTime EventTime
        {
            get
            {
                return this.eventTime;
            }
        }
    }
}
