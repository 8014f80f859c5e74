using System;
using System.IO;

namespace CalvoRia.Tar
{
    /// <summary>
    /// Writes tar records to the output stream, grouped in blocks of blockSize bytes; the last
    /// block is padded with zeros on close.
    /// </summary>
    internal class TarBuffer
    {
        private Stream outStream;
        private byte[] blockBuffer;
        private int currRecIdx;
        private int recordSize;
        private int recsPerBlock;
        private bool debug;

        public TarBuffer(Stream inStream, Stream outStream, int blockSize, int recordSize)
        {
            this.outStream = outStream;
            this.recordSize = recordSize;
            this.recsPerBlock = blockSize / recordSize;
            this.blockBuffer = new byte[blockSize];
        }

        public void setDebug(bool debug)
        {
            this.debug = debug;
        }

        public int getRecordSize()
        {
            return recordSize;
        }

        public void writeRecord(byte[] record)
        {
            writeRecord(record, 0);
        }

        public void writeRecord(byte[] buf, int offset)
        {
            if (currRecIdx >= recsPerBlock)
                writeBlock();
            Array.Copy(buf, offset, blockBuffer, currRecIdx * recordSize, recordSize);
            currRecIdx++;
        }

        private void writeBlock()
        {
            outStream.Write(blockBuffer, 0, blockBuffer.Length);
            outStream.Flush();
            Array.Clear(blockBuffer, 0, blockBuffer.Length);
            currRecIdx = 0;
        }

        public void close()
        {
            if (currRecIdx > 0)
                writeBlock();
            outStream.Dispose();
        }
    }
}
