namespace CalvoRia.Pgp
{
    public partial class PGPLib
    {
        /// <summary>
        /// A notification of the current execution status, polled by long-running work between
        /// chunks. This base is never interrupted; PGPLibAsync's AsyncInterrupt follows a
        /// CancellationToken.
        /// </summary>
        public class Interrupt
        {
            internal virtual void ThrowIfInterrupted()
            {
            }
        }
    }
}
