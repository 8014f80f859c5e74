using System;

namespace CalvoRia.Tar
{
    /// <summary>
    /// Class - TarEventArgs
    /// 
    /// Is passed to the delegates.
    /// </summary>
    internal class TarEventArgs : EventArgs
    {
        /// <summary>
        /// The message is stored exactly as given; null is kept and returned by Message.
        /// </summary>
        private string msg;

        /// <summary>
        /// Initializes a new instance of the <see cref="TarEventArgs"/> class.
        /// </summary>
        /// <param name="msg">The message.</param>
        public TarEventArgs(string msg)
        {
            this.msg = msg;
        }

        /// <summary>
        /// Gets the message.
        /// </summary>
        public string Message
        {
            get { return msg; }
        }
    }
}
