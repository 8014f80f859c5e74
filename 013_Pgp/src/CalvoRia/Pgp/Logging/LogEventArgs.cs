using System;
namespace CalvoRia.Pgp.Logging
{
    /// <summary>
    /// Represents a log message
    /// </summary>
    public class LogEventArgs : EventArgs
    {
        private String message;

        /// <summary>
        /// Gets the message.
        /// </summary>
        /// <value>The message.</value>
        public String Message
        {
            get { return message; }
        }
        /// <summary>
        /// Gets the message time.
        /// </summary>
        /// <value>The message time.</value>
        public DateTime EventTime
        {
            // The time is read on every get, so it reports when the property is read, not when the
            // message was created; two reads can differ.
            get { return DateTime.Now; }
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="LogEventArgs"/> class.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        public LogEventArgs(String msg)
        {
            this.message = msg;
        }
    }
}
