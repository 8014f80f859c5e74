using System;
using System.IO;

namespace CalvoRia.Tar
{
    /// <summary>
    /// The TarWriter writes entries to a tar archive. 
    /// It produces a tar archive of the specified
    /// output stream.
    /// </summary>
    class TarWriter
    {
        /// <summary>
        /// Default buffer size
        /// </summary>
        const int DEFAULT_BUFFER_SIZE = 1024000;

        protected bool debug;
        protected long currSize;
        protected string currName;
        protected long currBytes;
        protected byte[] oneBuf;
        protected byte[] recordBuf;
        protected int assemLen;
        protected byte[] assemBuf;
        protected TarBuffer buffer;
        private bool closed;

        /// <summary>
        /// Raised whenever an entry is archived
        /// </summary>
        public event EventHandler<TarEventArgs> LogMessageEvent;

        /// <summary>
        /// Defaults are 10240-byte blocks, each holding twenty 512-byte tar records.
        /// </summary>
        public TarWriter(Stream os) : this(os, 10240, 512)
        {
        }

       
        /// <summary>
        /// Keeps 512-byte records and changes only the block size.
        /// </summary>
        public TarWriter(Stream os, int blockSize) : this(os, blockSize, 512)
        {
        }

        /// <summary>
        /// tar 헤더에 파일을 저장할 때, 특성을 지정하는 상수 (터무니없이 긴 파일이름에 대응하는 방식을 지정)
        /// ERROR : 파일 이름에 대한 예외 발생
        /// TRUNCATE : 파일 이름을 자름
        /// GNU : GNU 방식으로 보존 (기본값)
        /// </summary>
        public const int LONGFILE_ERROR = 0;
        public const int LONGFILE_TRUNCATE = 1;
        public const int LONGFILE_GNU = 2;
        /// <summary>
        /// GNU is the default, so long names go into a preceding LongLink entry instead of failing.
        /// </summary>
        protected int longFileMode = LONGFILE_GNU;

        public TarWriter(Stream os, int blockSize, int recordSize)
        {
            // recordBuf and assemBuf must each be exactly one record long, because write uses
            // recordBuf.Length as the record size.
            this.buffer = new TarBuffer(null, os, blockSize, recordSize);
            this.debug = false;
            this.assemLen = 0;
            this.assemBuf = new byte[recordSize];
            this.recordBuf = new byte[recordSize];
            this.oneBuf = new byte[1]; // 1 바이트만 요청한다
        }

        public void setLongFileMode(int longFileMode)
        {
            // Any value other than LONGFILE_GNU or LONGFILE_TRUNCATE behaves like LONGFILE_ERROR
            // in putNextEntry.
            this.longFileMode = longFileMode;
        }

        /// <summary>
        /// Sets the debugging flag.
        /// </summary>
        /// <param name="debugF">
        /// True to turn on debugging.
        /// </param>
        public void setDebug(bool debugF)
        {
            this.debug = debugF;
        }

        /// <summary>
        /// Sets the debugging flag in this object's TarBuffer.
        /// </summary>
        /// <param name="debug">
        /// True to enable debugging.
        /// </param>
        public void setBufferDebug(bool debug)
        {
            this.buffer.setDebug(debug);
        }

        /// <summary>
        /// Ends the archieve by writing two zero-filled records at the end of the archive.
        /// </summary>
        public void finish()
        {
            // Two zero-filled records mark the end of the archive for tar readers.
            this.writeEOFRecord();
            this.writeEOFRecord();
        }

        /// <summary>
        /// Ends the archieve by calling the <see cref="finish"/> method, and then
        /// releasing the output stream.
        /// </summary>
        public void close()
        {
            // The closed flag turns repeat calls into no-ops, so the end records are written and
            // the TarBuffer is closed only once.
            if (!this.closed)
            {
                this.finish();
                this.buffer.close();
                closed = true;
            }
        }

        /// <summary>
        /// Get the record size being used by this TarWriter instance.
        /// </summary>
        /// <returns>
        /// The TarWriter record size.
        /// </returns>
        public int getRecordSize()
        {
            return this.buffer.getRecordSize();
        }

        /// <summary>
        /// Put an entry on the output stream.
        /// </summary>
        /// <param name="entry">
        /// The TarEntry to be put to the archieve. The header.name is most
        /// of the important part of the entry to set.
        /// </param>
        /// <exception cref="ArgumentException">
        /// File name is too long to be archived
        /// </exception>
        public void putNextEntry(TarEntry entry)
        {
            // The limit is counted in chars, not bytes. Example: a 120-char name produces a
            // LongLink entry of 121 bytes (the name plus a NUL), padded to one 512-byte record,
            // followed by the real header.
            if (entry.getName().Length >= 100)
            {
                if (longFileMode == LONGFILE_GNU)
                {
                    // The LongLink name is 13 chars long, so this recursive call never takes the
                    // long-name branch again.
                    TarEntry longNameEntry = new TarEntry("././@LongLink", (byte)'L');
                    longNameEntry.setSize(entry.getName().Length + 1);
                    putNextEntry(longNameEntry);
                    // write the name
                    write(TarUtils.StringToAscii(entry.getName()));
                    write(0);
                    closeEntry();
                }
                else if (longFileMode != LONGFILE_TRUNCATE)
                {
                    throw new ArgumentException("file name '" + entry.getName()
                                                + "' is too long ( > "
                                                + 100 + " bytes)");
                }
            }

            // In TRUNCATE mode the name reaches writeEntryHeader unchanged.
            entry.writeEntryHeader(recordBuf);
            buffer.writeRecord(recordBuf);

            // Directories get a size of 0, so any data written to them throws.
            currBytes = 0;

            if (entry.IsDirectory)
                currSize = 0;
            else
                currSize = (long)entry.getSize();

            currName = entry.getName();
        }

        private void Debug(string message, string param)
        {
            // With no subscriber, the message is not even formatted.
            if (null != LogMessageEvent)
            {
                string formattedMessage = string.Format(message, param);

                TarEventArgs e = new TarEventArgs(formattedMessage);

                LogMessageEvent(this, e);
            }
        }

        /// <summary>
        /// Close an entry. This method MUST be called for all file
        /// entries that contain data. The reason is that we must
        /// buffer data written to the stream in order to satisfy
        /// the buffer's record based writes. Thus, there may be
        /// data fragments still being assembled that must be written
        /// to the output stream before this entry is closed and the
        /// next entry written.
        /// </summary>
        public void closeEntry()
        {
            // A partial record is zero-padded to full length before it is written, but only its
            // real byte count is added to currBytes.
            if (this.assemLen > 0)
            {
                for (int i = this.assemLen; i < this.assemBuf.Length; ++i)
                {
                    this.assemBuf[i] = 0;
                }

                this.buffer.writeRecord(this.assemBuf);

                this.currBytes += this.assemLen;
                this.assemLen = 0;
            }

            // This throws after the padded record has already been written to the buffer.
            if (this.currBytes < this.currSize)
            {
                string errorText = string.Format(
                    "entry '{0}' closed at '{1}' before the '{2}' bytes specified in the header were written",
                    this.currName, this.currBytes, this.currSize);

                throw new IOException(errorText);
            }
        }

        /// <summary>
        /// Writes a tar stream to the output tar archive.
        /// </summary>
        public void writeStream(Stream dataStream)
        {
            // copy the stream through a buffer
            byte[] buffer = new byte[DEFAULT_BUFFER_SIZE];
            // The local buffer hides the TarBuffer field of the same name, and data reaches that
            // field through this.write. Reading stops at the first read that returns 0.
            int r = 0;
            while ((r = dataStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                this.write(buffer, 0, r);
            }
        }

        /// <summary>
        /// Writes a byte to the current tar archive entry.
        /// This method simply calls Write(byte[], int, int).
        /// </summary>
        /// <param name="b">
        /// The byte written.
        /// </param>
        public void write(int b)
        {
            this.oneBuf[0] = (byte)b;

            this.write(this.oneBuf, 0, 1);
        }

        /// <summary>
        /// Writes bytes to the current tar archive entry.
        /// This method simply calls Write(byte[], int, int).
        /// </summary>
        /// <param name="wBuf">
        /// The byte array to write.
        /// </param>
        public void write(byte[] wBuf)
        {
            this.write(wBuf, 0, wBuf.Length);
        }

        /// <summary>
        /// Writes bytes to the current tar archive entry. This method
        /// is aware of the current entry and will throw an exception if
        /// you attempt to write bytes past the length specified for the
        /// current entry. The method is also (painfully) aware of the
        /// record buffering required by TarBuffer, and manages buffers
        /// that are not a multiple of recordsize in length, including
        /// assembling records from small buffers.
        /// </summary>
        /// <param name="wBuf">
        /// The buffer to write to the archive.
        /// </param>
        /// <param name="wOffset">
        /// The offset in the buffer from which to get
        /// bytes.
        /// </param>
        /// <param name="numToWrite">
        /// The number of bytes to write.
        /// </param>
        public void write(byte[] wBuf, int wOffset, int numToWrite)
        {
            // The check runs before anything is copied, so a rejected write leaves every buffer
            // unchanged.
            if ((this.currBytes + this.assemLen + numToWrite) > this.currSize)
            {
                string errorText = string.Format(
                    "request to write '{0}' bytes exceeds size in header of '{1}' bytes for entry '{2}'",
                    numToWrite, this.currSize, this.currName);

                throw new IOException(errorText);
            }

            //
            // We have to deal with assembly!!!
            // The programmer can be writing little 32 byte chunks for all
            // we know, and we must assemble complete records for writing.
            //
            if (this.assemLen > 0)
            {
                // When enough data is present for a full record, the pending bytes are topped up
                // from wBuf and flushed. Example: assemLen 500, numToWrite 100, record size 512;
                // 12 bytes complete the record and 88 go on to the loop.
                if ((this.assemLen + numToWrite) >= this.recordBuf.Length)
                {
                    int aLen = this.recordBuf.Length - this.assemLen;

                    Array.Copy(this.assemBuf, 0, this.recordBuf, 0,
                               this.assemLen);
                    Array.Copy(wBuf, wOffset, this.recordBuf,
                               this.assemLen, aLen);
                    this.buffer.writeRecord(this.recordBuf);

                    // currBytes grows only when a record is flushed, and then by the whole record,
                    // which includes the bytes that were pending earlier.
                    this.currBytes += this.recordBuf.Length;
                    wOffset += aLen;
                    numToWrite -= aLen;
                    this.assemLen = 0;
                }
                else
                {
                    // Still short of a full record, so the bytes are appended and wait for more
                    // data or for closeEntry.
                    Array.Copy(wBuf, wOffset, this.assemBuf, this.assemLen,
                               numToWrite);

                    wOffset += numToWrite;
                    this.assemLen += numToWrite;
                    numToWrite = 0;
                }
            }

            //
            // When we get here we have EITHER:
            //   o An empty "assemble" buffer.
            //   o No bytes to write (numToWrite == 0)
            //
            while (numToWrite > 0)
            {
                // A tail smaller than a record is parked in assemBuf. Execution only reaches here
                // with assemLen at 0.
                if (numToWrite < this.recordBuf.Length)
                {
                    Array.Copy(wBuf, wOffset, this.assemBuf, this.assemLen,
                               numToWrite);

                    this.assemLen += numToWrite;
                    break;
                }

                // Whole records go straight from the caller's buffer without being copied.
                this.buffer.writeRecord(wBuf, wOffset);

                int recordLength = this.recordBuf.Length;

                this.currBytes += recordLength;
                numToWrite -= recordLength;
                wOffset += recordLength;
            }
        }

        private void writeEOFRecord()
        {
            // recordBuf is reused, so it is cleared completely before it serves as an end record.
            for (int i = 0; i < this.recordBuf.Length; ++i)
            {
                this.recordBuf[i] = 0;
            }

            this.buffer.writeRecord(this.recordBuf);
        }

        /// <remarks>
        /// 파일 또는 디렉터리를 tar 파일에 저장한다. 저장을 원할 경우, 다음의 과정을 거친다.
        /// 
        /// <code>
        /// static void Main(string[] args)
        /// { 
        ///    using (Stream output = File.Create("c:/output.tar")) { 
        ///        TarWriter tarWriter = new TarWriter(output);
        ///        
        ///        tarWriter.writeFileEntry(new TarEntry(new FileInfo("c:/folder_or_file"), string.Empty), true);
        ///        tarWriter.close();
        ///    }
        /// }
        /// </code>
        /// </remarks>
        public void writeFileEntry(TarEntry entry, bool includeBaseFolder)
        {
            //
            // getting the sub folders
            //
            if ((entry.getFile().Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                // Without the base folder, only the folder's contents are written, at the archive
                // root with an empty relative path, and no header is written for the folder
                // itself.
                if (!includeBaseFolder)
                {
                    DirectoryInfo folder = new DirectoryInfo(entry.getFile().FullName);

                    string relativeDirectoryPath = string.Empty;

                    foreach (DirectoryInfo subFolder in folder.GetDirectories())
                    {
                        if (subFolder.Name.Equals(".."))
                            continue;

                        TarEntry subEntry = new TarEntry(new FileInfo(subFolder.FullName), relativeDirectoryPath);

                        writeFileEntry(subEntry, relativeDirectoryPath);
                    }

                    //
                    // Writing files in the current folder
                    //
                    foreach (FileInfo file in folder.GetFiles())
                    {
                        writeFileEntry(new TarEntry(file, relativeDirectoryPath), relativeDirectoryPath);
                    }

                    closeEntry();
                }
                else
                {
                    // With the base folder, the string overload writes the folder's own header
                    // first and names its contents under it.
                    writeFileEntry(entry, string.Empty);
                }
            }
            else
            {
                Debug("Archiving {0}", entry.FileName);

                putNextEntry(entry);

                // The size in the header must match the bytes read from the file, or write or
                // closeEntry throws.
                using (Stream inputStream = entry.getFile().OpenRead())
                {
                    writeStream(inputStream);
                }

                closeEntry();
            }
        }

        /// <summary>
        /// Yet another helper method to simplify archieving from different sources into a tar. 
        /// </summary>
        /// <param name="entry">Tar entry</param>
        public void writeFileEntry(TarEntry entry)
        {
            Debug("Archiving {0}", entry.FileName);

            writeFileEntry(entry, true);
        }

        public void writeFileEntry(TarEntry entry, string parentPath)
        {
            //
            // getting the sub folders
            //
            if ((entry.getFile().Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                Debug("Archiving {0}", entry.FileName);

                // The directory header goes out first with size 0, then the subfolders, then the
                // files, each named under parentPath plus this folder's name.
                putNextEntry(entry);

                DirectoryInfo folder = new DirectoryInfo(entry.getFile().FullName);

                // Example: parentPath "" and folder "docs" give "docs", and its subfolder "img"
                // then gets "docs", the separator and "img" through Path.Combine.
                string relativeDirectoryPath = Path.Combine(parentPath, folder.Name);

                foreach (DirectoryInfo subFolder in folder.GetDirectories())
                {
                    if (subFolder.Name.Equals(".."))
                        continue;

                    TarEntry subEntry = new TarEntry(new FileInfo(subFolder.FullName), relativeDirectoryPath);

                    writeFileEntry(subEntry, relativeDirectoryPath);
                }

                //
                // Writing files in the current folder
                //
                foreach (FileInfo file in folder.GetFiles())
                {
                    writeFileEntry(new TarEntry(file, relativeDirectoryPath), relativeDirectoryPath);
                }

                closeEntry();
            }
            else
            {
                Debug("Archiving {0}", entry.FileName);

                putNextEntry(entry);

                using (Stream inputStream = entry.getFile().OpenRead())
                {
                    writeStream(inputStream);
                }

                closeEntry();
            }
        }
    }
}
