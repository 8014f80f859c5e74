namespace LogLib
{
    /// <summary>
    /// The severities Logger.Write takes, as the text it writes.
    /// </summary>
    public static class LogType
    {
        public const string DEBUG = "DEBUG";
        public const string INFO = "INFO";
        public const string WARN = "WARN";
        public const string ERROR = "ERROR";
    }
}
