namespace CalvoRia.Pgp.Exceptions
{
    /// <summary>
    /// Runtime exception that is thrown whenever you try to verify signature of a password encrypted message.
    /// </summary>
    public sealed class FileIsPBEEncryptedException : PGPException
    {
        public FileIsPBEEncryptedException(string message) : base(message)
        {
            // Uses -102, one above the general encrypted-message code, so both cases stay
            // distinguishable by HResult.
            HResult = -102;
        }

        public FileIsPBEEncryptedException(string message, System.Exception underlying) : base(message, underlying)
        {
            HResult = -102;
        }
    }
}
