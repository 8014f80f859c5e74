/*
 * Event data that reports how many bytes were processed and whether the work has finished. Both
 * values are fixed by the constructor and exposed through get-only properties.
 */
using System;

namespace CalvoRia.Pgp.Logging
{
    public class ProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Stored exactly as given; no range check is made, so zero or negative counts pass
        /// through.
        /// </summary>
        private long bytesProcessed;
        private bool finished;

        public ProgressEventArgs(long bytesCount, bool isFinished)
        {
            this.bytesProcessed = bytesCount;
            this.finished = isFinished;
        }

        public long ProcessedBytesCount
        {
            get
            {
                return this.bytesProcessed;
            }
        }

        public bool IsFinished
        {
            get
            {
                return this.finished;
            }
        }
    }
}
