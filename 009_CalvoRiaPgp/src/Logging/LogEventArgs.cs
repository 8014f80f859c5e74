/*
 * Carries a log message and the local time at which it was created, both read-only for log
 * handlers.
 */
using System;

namespace CalvoRia.Pgp.Logging
{
	/// <summary>
	/// Defines log event arguments.
	/// </summary>
	public class LogEventArgs : EventArgs
	{
		private DateTime time;

		private string eventMessage;

		public LogEventArgs(string msg)
		{
			// Stamped once at construction in local time, not UTC, so EventTime does not change
			// when handlers read it later.
			time = DateTime.Now;
			eventMessage = msg;
		}


		public string Message
		{
			get { return eventMessage; }
		}


		public DateTime EventTime
		{
			get { return time; }
		}
	}
}
