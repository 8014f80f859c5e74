/*
 * Event data holding one log message, set at construction.
 */
using System;

namespace CalvoRia.Pgp.Logging
{
    public class LogEventArgs : EventArgs
    {
        private string logMessage;

        public LogEventArgs(String msg)
        {
            logMessage = msg;
        }

        public string Message
        {
            get { return logMessage; }
        }       

        public DateTime EventTime
        {
            // Reads the clock on each access, so it gives the read time, not the creation time.
            get { return DateTime.Now; }
        }
    }
}
