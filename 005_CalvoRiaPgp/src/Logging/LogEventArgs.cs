using System;

namespace CalvoRia.Pgp.Logging
{
  //these are optional args that you can pass to your logging event handler
  public class LogEventArgs : EventArgs
  {
    //for storing these variables
    private DateTime time;
    private string message;

    //constructor
    public LogEventArgs(string msg)
    {
      // Captures local time when the event is created, not when the handler reads it.
      this.time = DateTime.Now;
      this.message = msg;
    }

    //read-only variable
    public string Message
    {
      get { return this.message; }
    }

    //read-only variable
    public DateTime EventTime
    {
      get { return this.time; }
    }
  }
}
