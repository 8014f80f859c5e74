/*
 * Event data that pairs a log message with the local time at which the object is constructed.
 */
using System;

namespace CalvoRia.Pgp.Logging
{
	public class LogEventArgs:EventArgs
	{
		private DateTime eventTime;
		
		private String msg;
		
		public LogEventArgs (String msg)
		{
			// Local time, not UTC, is fixed here, so it records creation rather than handling
			// time.
			this.eventTime=DateTime.Now;
			this.msg=msg;
		}
		
		public String Message{ 

			get {
				return this.msg;
			}

		}
		
		public DateTime EventTime{ 

			get {
				return this.eventTime;
			}

		}
	}
}
