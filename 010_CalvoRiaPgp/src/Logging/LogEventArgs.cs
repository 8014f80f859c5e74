using System;

namespace CalvoRia.Pgp.Logging
{
	/// <summary>
	/// Provides arguments for logging events.
	/// </summary>
	public class LogEventArgs : EventArgs
	{
		DateTime eventTime;
		string msg;

		/// <summary>
		/// Constructs LogEventArgs instance pointing to the event time and message.
		/// </summary>
		/// <param name="msg">message to be logged</param>
		public LogEventArgs(string msg)
		{
			// Local time is taken when the args are built, not when a handler reads them.
			this.eventTime = DateTime.Now;
			this.msg = msg;
		}

        /// <summary>
        /// Gets the log message written
        /// </summary>
		public string Message
		{
			get { return (msg); }
		}

        /// <summary>
        /// Gets the time of the log event
        /// </summary>
		public DateTimeOffset EventTime
		{
			// Implicit conversion. Since eventTime has Local kind, the offset is the machine's
			// current local offset.
			get { return (eventTime); }
		}
	}
}
