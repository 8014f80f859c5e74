/*
 * Exception tagged with HResult -105; both constructors set that code, and the second also keeps
 * an underlying cause.
 */
namespace CalvoRia.Pgp.Exceptions
{
    public sealed class KeyIsRevokedException : PGPException
    {
        public KeyIsRevokedException(string message) : base(message)
        {
            HResult = -105;
        }

        public KeyIsRevokedException(string message, System.Exception underlying) : base(message, underlying)
        {
            HResult = -105;
        }
    }
}
