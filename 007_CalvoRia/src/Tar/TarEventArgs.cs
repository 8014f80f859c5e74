using System;

namespace CalvoRia.Tar
{
    /// <summary>
    /// The TarEventArgs class represents a message to be logged via the 
    /// TarWriter.LogMessageEvent event.
    /// </summary>
    class TarEventArgs : EventArgs
    {
        /// <summary>
        /// Holds text already formatted by TarWriter. It is stored and returned unchanged, null
        /// included.
        /// </summary>
        private string msg;

        /// <summary>
        /// Instantiates a new TarEventArgs object.
        /// </summary>
        /// <param name="msg">
        /// The Log message.
        /// </param>
        public TarEventArgs(string msg)
        {
            this.msg = msg;
        }

        /// <summary>
        /// Gets the log message.
        /// </summary>
        /// <value>
        /// The log message.
        /// </value>
        public string Message
        {
            get { return msg; }
        }
    }
}
