using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace CalvoRia.Tar
{
    /// <summary>
    /// This class encapsulates the Tar Archive Set writing functionality. Writing of the Set is done by using TarHeader instances to write headers,
    /// and then filling that entry with data
    /// <br/>
    /// The design is based on the Unix Tar implementation and the Archive Set class was designed to preserve all of the functionality of that
    /// implementation
    /// <br/>
    /// However there are some additional restrictions that have been imposed. 
    /// 
    /// * Files of zero size must be given a EntryType of '0'
    /// * Due to the restrictions of .Net Streams the user will not be permitted to write to replace a segment of the Tar Archive Set,
    /// only to add new segments to the end of the set.
    /// </summary>
	class TarWriter {
        /// <summary>
        /// Size of the read buffer that writeStream allocates on each call, about one megabyte.
        /// </summary>
        private const int DEFAULT_BUFFER_SIZE = 1024000;

        public const int LONGFILE_ERROR = 0;
        public const int LONGFILE_TRUNCATE = 1;
        public const int LONGFILE_GNU = 2;

        /// <summary>
        /// With the default of 10240 bytes per block and 512 bytes per record, each block holds 20
        /// records.
        /// </summary>
        public TarWriter(Stream os) : this(os, 10240, 512) { }

        public TarWriter(Stream os, int blockSize) : this(os, blockSize, 512) { }

        /// <summary>
        /// recordSize sets the length of recordBuf and assemBuf, and write treats recordBuf.Length
        /// as the record length.
        /// </summary>
        public TarWriter(Stream os, int blockSize, int recordSize) {
            buffer = new TarBuffer(null, os, blockSize, recordSize);
            debug = false;
            assemLen = 0;

            assemBuf = new byte[recordSize];
            recordBuf = new byte[recordSize];
            oneBuf = new byte[1];
        }

        /// <summary>
        /// Set the long file mode.
        /// </summary>
        /// <param name="longFileMode">This can be LONGFILE_ERROR(0), LONGFILE_TRUNCATE(1) or LONGFILE_GNU(2).
        /// This specifies the treatment of long file names (names &gt;= 100 characters). 
        /// Default is LONGFILE_GNU.</param>
        public void setLongFileMode(int longFileMode) {
            this.longFileMode = longFileMode;
        }
		
        /// <summary>
        /// If no mode is set, names of 100 characters or more get a GNU long-link entry.
        /// </summary>
        protected int longFileMode = LONGFILE_GNU;

        #region event-logging
        /// <summary>
        /// User can register an event handler to receive tar log messages.
        /// </summary>
        public event EventHandler<TarEventArgs> LogMessageEvent;
        #endregion

        /// <summary>
        /// Sets the debugging flag.
        /// </summary>
        /// <param name="debugF">True to turn on debugging.</param>
        public void setDebug(bool debugF) {
            debug = debugF;
        }

        /// <summary>
        /// Sets the debugging flag in the buffer.
        /// </summary>
        /// <param name="debug"/> True to turn on debugging.
        public void setBufferDebug(bool debug) {
            buffer.setDebug(debug);
        }

        /// <summary>
        /// Ends the TAR archive without closing the underlying OutputStream.  
        /// The result is that the EOF record of nulls is written.
        /// </summary>
        public void finish() {
            writeEOFRecord();
            // the TAR format requires 2 EOF records
            writeEOFRecord();
        }

        /// <summary>
        /// Ends the TAR archive and closes the underlying OutputStream.
        /// </summary>
        /// <remarks>This means that finish() is called followed by calling the
        /// TarBuffer's close().</remarks>
        public void close() {
            // The closed flag stops a second close from writing more EOF records or closing the
            // TarBuffer again.
            if( !closed ) {
                finish();
                buffer.close();
                closed = true;
            }
        }

        /// <summary>
        /// Get the record size being used by this stream's TarBuffer.
        /// </summary>
        /// <returns>The TarBuffer record size.</returns>
        public int getRecordSize() {
            return buffer.getRecordSize();
        }

        /// <summary>
        /// Put an entry on the output stream. This writes the entry's
        /// header and positions the output stream for writing
        /// the contents of the entry. Once this method is called, the
        /// stream is ready for calls to write() to write the entry's
        /// contents. Once the contents are written, closeEntry()
        /// <B>MUST</B> be called to ensure that all buffered data
        /// is completely written to the output stream.
        /// </summary>
        /// <param name="entry">
        /// The TarEntry to be written to the archive.
        /// </param>
        public void putNextEntry(TarEntry entry) {
            // The length is counted in characters, so names of 100 or more characters take the
            // long-name path.
            if( entry.getName().Length >= 100 ) {

                if( longFileMode == LONGFILE_GNU ) {
                    // create a TarEntry for the LongLink, the contents
                    // of which are the link's name
                    TarEntry longLinkEntry = 
                        new TarEntry("././@LongLink",
						     (byte)76);

                    // The size is the name plus one trailing zero byte, so a 120-character name
                    // gives a size of 121.
                    longLinkEntry.setSize(entry.getName().Length + 1);
                    // The long-link name is only 13 characters, so this recursive call does not
                    // come back into this branch.
                    putNextEntry(longLinkEntry);
                    write(TarUtils.StringToAscii(entry.getName()));
                    write(0);

                    // Closing pads the name data out to a full record before the real entry's
                    // header is written.
                    closeEntry();
                } else if( longFileMode != LONGFILE_TRUNCATE ) {
                    throw new ArgumentException("file name '" + entry.getName() + "' is too long ( > " + 100 + " bytes)");
                }
            }
			// The header takes exactly one record, and recordBuf is reused for it.
			entry.writeEntryHeader(recordBuf);
			buffer.writeRecord(recordBuf);
            
			// Directories get size 0, so any data written to a directory entry throws in write.
			currBytes = 0;
			if (entry.IsDirectory)
				currSize = 0;
			else
				currSize = entry.getSize();
			currName = entry.getName();
        }

        /// <summary>
        /// Close an entry. This method MUST be called for all file
        /// entries that contain data. The reason is that we must
        /// buffer data written to the stream in order to satisfy
        /// the buffer's block based writes. Thus, there may be
        /// data fragments still being assembled that must be written
        /// to the output stream before this entry is closed and the
        /// next entry written.
        /// </summary>
        public void closeEntry() {
            // A partial record is padded with zeros to a full record, but only the assemLen real
            // bytes are added to currBytes.
            if (assemLen > 0) {
                for (int i = assemLen; i < assemBuf.Length; ++i)
                    assemBuf[i] = 0;
                buffer.writeRecord(assemBuf);
					
                currBytes += assemLen;
                assemLen = 0;
            }
			
            // Writing fewer bytes than the header size throws here, so the archive never holds a
            // short entry.
            if (currBytes < currSize) {
                throw new IOException("entry '" + currName + "' closed at '"
                                        + currBytes
                                        + "' before the '" + currSize 
                                        + "' bytes specified in the header were written");
            }
        }
        /// <summary>
        /// Write an entry's data to the archive
        /// </summary>
        /// <param name="dataStream">The stream that contains the data to add
        /// to archive</param>
        public void writeStream(Stream dataStream) {
            // The buffer is new on each call, and the loop ends only when Read returns 0.
            byte[] buffer = new byte[DEFAULT_BUFFER_SIZE];

            int numRead;
            while( ( numRead = dataStream.Read(buffer, 0, buffer.Length) ) > 0 ) {
                write(buffer, 0, numRead);
            }
        }

        /// <summary>
        /// Writes a byte to the current tar archive entry.
        /// </summary>
        /// <param name="b">
        /// The byte written.
        /// </param>
        public void write(int b) {
            // Only the low 8 bits of b are kept, and the one-byte buffer is shared between calls.
            oneBuf[0] = (byte)b;
            
            write(oneBuf, 0, 1);
        }

        /// <summary>
        /// Writes bytes to the current tar archive entry.
        /// 
        /// This method is aware of the current entry and
        /// will throw an exception if you attempt to write
        /// bytes past the length specified for the current
        /// entry. The method is also (painfully) aware of
        /// the record buffering required by TarBuffer, and
        /// manages buffers that are not a multiple of recordsize
        /// in length, including assembling records from small
        /// buffers.
        /// </summary>
        /// <param name="wBuf">
        /// The buffer to write to the archive.
        /// </param>
		public void write(byte[] wBuf) {
        	write(wBuf, 0, wBuf.Length);
        }
        
        /// <summary>
        /// Writes bytes to the current tar archive entry.
        /// 
        /// This method is aware of the current entry and
        /// will throw an exception if you attempt to write
        /// bytes past the length specified for the current
        /// entry. The method is also (painfully) aware of
        /// the record buffering required by TarBuffer, and
        /// manages buffers that are not a multiple of 
        /// recordsize in length, including assembling records 
        /// from small buffers.
        /// </summary>
        /// <param name="wBuf">
        /// The buffer to write to the archive.
        /// </param>
        /// <param name="wOffset">
        /// The offset in the buffer from which to get bytes.
        /// </param>
        /// <param name="numToWrite">
        /// The number of bytes to write.
        /// </param>
        public void write(byte[] wBuf, int wOffset, int numToWrite) {
            // An oversized request throws before any of its bytes are buffered or written.
            if ((currBytes + assemLen + numToWrite) > currSize) {
                throw new IOException("request to write '" + numToWrite
                                        + "' bytes exceeds size in header of '"
                                        + currSize + "' bytes for entry '"
                                        + currName + "'");

                //
                // We have to deal with assembly!!!
                // The programmer can be writing little 32 byte chunks for all
                // we know, and we must assemble complete records for writing.
                //
            }
            if (assemLen > 0) {
                // Leftover bytes are completed into one record. For example, assemLen 100, record
                // 512 and numToWrite 500 give aLen 412, one record written and 88 bytes left.
                if (assemLen + numToWrite >= recordBuf.Length) {
                    int aLen = recordBuf.Length - assemLen;
                
                    System.Array.Copy(assemBuf, 0, recordBuf, 0, assemLen);
                    System.Array.Copy(wBuf, wOffset, recordBuf, 
                                         assemLen, aLen);
                    buffer.writeRecord(recordBuf);
                
                    currBytes += recordBuf.Length;
                    wOffset += aLen;
                    numToWrite -= aLen;
                    assemLen = 0;
                } else {
                    // The bytes still do not fill a record, so they are only appended to assemBuf
                    // and nothing is written.
                    System.Array.Copy(wBuf, wOffset,
                                         assemBuf, assemLen, 
                                         numToWrite);
                
                    wOffset += numToWrite;
                    assemLen += numToWrite;
                    numToWrite = 0;
                }
            }

            //
            // When we get here we have EITHER:
            //  o An empty assembly buffer.
            //  o No bytes to write (numToWrite == 0)
            //
            while (numToWrite > 0) {
                // A tail shorter than a record waits in assemBuf until more bytes arrive or
                // closeEntry pads it.
                if (numToWrite < recordBuf.Length) {
                    System.Array.Copy(wBuf, wOffset,
                                         assemBuf, assemLen, 
                                         numToWrite);

                    assemLen += numToWrite;

                    break;
                }
                
                // Full records are passed straight from the caller's array at wOffset, without
                // copying them into recordBuf.
                buffer.writeRecord(wBuf, wOffset);
				
                int num = recordBuf.Length;
                
                currBytes += num;
                numToWrite -= num;
                wOffset += num;
            }
        }


        /// <summary>
        /// Write an EOF (end of archive) record to the tar archive.
        /// An EOF record consists of a record of all zeros.
        /// </summary>
        private void writeEOFRecord() {
            // Zeroing recordBuf overwrites the last header left in it, which is no longer needed.
            for (int i = 0; i < recordBuf.Length; ++i)
                recordBuf[i] = 0;

            buffer.writeRecord(recordBuf);
        }

        ///<summary>
        ///Writes a directory (with all the files and subfolders) in 
        ///the Tar file.
        /// 
        /// * In case the base directory is requested to be archived, 
        ///   you only need to call this function once
        /// 
        ///              writeFileEntry(entryBase, true);
        ///
        ///   The recursion to the files and subfolders is done internally
        ///   by the API. The files and subfolders will be placed into the tar
        ///   file along with it's directory structure.
        ///
        /// * If includeBaseFolder is false, only the contents of the base
        ///   directory are archived, without the base directory itself.
        ///</summary>
        ///<param name="entry"></param>
        ///<param name="includeBaseFolder"></param>
        public void writeFileEntry(TarEntry entry, bool includeBaseFolder)
        {
            // Directories are walked recursively, and everything else is treated as a file whose
            // contents are copied.
            if ((entry.getFile().Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                // only archive files and its subdirectories.
                if (!includeBaseFolder) 
                {
                    DirectoryInfo directory = new DirectoryInfo(entry.getFile().FullName);

                    // BaseFolderName is the parent folder name - and is Empty in this case
                    // as base directory is not included. 
                    string BaseFolderName = "";

                    // add subdirs
                    foreach(DirectoryInfo dir in directory.GetDirectories())
                    {
                        if(!dir.Name.Equals(".."))     //Ignore the parent dir
                        {
                            TarEntry g = new TarEntry(new FileInfo(dir.FullName), BaseFolderName);

                            //parameter Name is for folder structure inside the tar.
                            writeFileEntry(g, BaseFolderName);
                        }
                    }

                    // add files
                    foreach(FileInfo file in directory.GetFiles())
                    {
                        writeFileEntry(new TarEntry(file, BaseFolderName), BaseFolderName);
                    }

                    // close the unnamed directory after writing everything in it (files and subdirs)
                    closeEntry();
                }
                else 
                {
                    // archive base directory also, and its subdirectories recursively.
                    writeFileEntry(entry, "");
                }
            }
            else 
            {
                Debug("Archiving {0}", entry.FileName);

                putNextEntry(entry);
                // Each file is opened and disposed for its own entry, and closeEntry then pads its
                // last record.
                using (Stream inputStream = entry.getFile().OpenRead())
                {
                    writeStream(inputStream);
                }
                closeEntry();
            }
        }

        /// <summary>
        /// single parameter (no include base folder boolean info) method for backwards compatibility.
        /// </summary>
        /// <param name="entry"></param>
        public void writeFileEntry(TarEntry entry) 
        {
            Debug("Archiving {0}", entry.FileName);
            this.writeFileEntry(entry, true);
        }

        /// <summary>
        /// This function needs to used in conjunction with writeFileEntry(entry, true)
        /// for getting the correct folder structure.
        /// </summary>
        /// <param name="entry"></param>
        /// <param name="parentPath"></param>
        public void writeFileEntry(TarEntry entry, string parentPath) 
        {
            if ((entry.getFile().Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                Debug("Archiving {0}", entry.FileName);

                // The directory header is written before its children, so the folder comes first
                // in the archive.
                putNextEntry(entry);

                DirectoryInfo directory = new DirectoryInfo(entry.getFile().FullName);
                // The child path prefix joins the parent path with this directory's name. For
                // example, "docs" and "img" give "docs\img" on Windows.
                string BaseFolderName = Path.Combine( parentPath, directory.Name );

                // add subdirs
                foreach(DirectoryInfo dir in directory.GetDirectories())
                {
                    if(!dir.Name.Equals(".."))     //Ignore the parent dir
                    {
                        TarEntry g = new TarEntry(new FileInfo(dir.FullName), BaseFolderName);

                        //parameter Name is for folder structure inside the tar.
                        writeFileEntry(g, BaseFolderName);
                    }
                }

                // add files
                foreach(FileInfo file in directory.GetFiles())
                {
                    writeFileEntry(new TarEntry(file, BaseFolderName), BaseFolderName);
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

        private void Debug( String message, String param ) {
            // The message is formatted only when a handler is registered.
            if( LogMessageEvent != null ) {
                TarEventArgs eventArgs = new TarEventArgs( String.Format( message, param ) );
                LogMessageEvent( this, eventArgs );
            }
        }

        protected bool debug;

        /// <summary>
        /// This counts the bytes of the current entry already handed to the buffer as whole
        /// records, not bytes still waiting in assemBuf.
        /// </summary>
        protected long currBytes;
        protected long currSize;
        protected String currName;

		private bool closed;

        protected byte[] oneBuf;
        protected byte[] recordBuf;
        /// <summary>
        /// Between calls only the first assemLen bytes of assemBuf are valid, and assemLen stays
        /// below the record length.
        /// </summary>
        protected int assemLen;
        protected byte[] assemBuf;

        protected TarBuffer buffer;
    }
}
