/*
 * Event data that carries a log message and the local time when it was created. Both values are
 * set once and are read-only.
 */
using System;

namespace CalvoRia.Pgp.Logging
{
    public class LogEventArgs : EventArgs
    {
        private DateTime eventTime;

        private string msg;

        public LogEventArgs(string msg)
        {
            // The time is taken from DateTime.Now when the object is built, not when a handler
            // reads it.
            this.eventTime = DateTime.Now;
            this.msg = msg;
        }
    
        public string Message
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
