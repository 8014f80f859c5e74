using System;
using System.IO;
using System.Text;

namespace CalvoRia.Tar
{
    /// <summary>
    /// This class represents an entry in a Tar archive. It consists
	/// of the entry's header, as well as the entry's File. Entries
	/// can be instantiated in one of three ways, depending on how
	/// they are to be used.
	/// <p>
	/// TarEntries that are created from the header bytes read from
	/// an archive are instantiated with the TarEntry( byte[] )
	/// constructor. These entries will be used when extracting from
	/// or listing the contents of an archive. These entries have their
	/// header filled in using the header bytes. They also set the File
	/// to null, since they reference an archive entry not a file.
	/// <p>
	/// TarEntries that are created from files that are to be written
	/// into an archive are instantiated with the TarEntry( File )
	/// constructor. These entries have their header filled in using
	/// the File's information. They also keep a reference to the File
	/// for convenience when writing entries.
	/// <p>
	/// Finally, TarEntries can be constructed from nothing but a name.
	/// This allows the programmer to construct the entry by hand, for
	/// instance when only an InputStream is available for writing to
	/// the archive, and the header information is constructed from
	/// other information. In this case the header fields are set to
	/// defaults and the File is set to null.
	/// 
    /// see TarHeader
    /// </summary>
    internal class TarEntry : TarConstants
    {
        /**
	* The maximum length of a name in a tar header.
	*/
        public const int MAX_NAMELEN = 31;

        /**
        * The default directory mode
        */
        public const int DEFAULT_DIR_MODE = 0x41ED; // octal 040755

        /**
        * The default file mode
        */
        public const int DEFAULT_FILE_MODE = 0x81A4; // octal 0100644

        /**
        * Convert millis to seconds
        */
        public const int MILLIS_PER_SECOND = 1000 * 10000;

        /**
         * The name of the file in the entry.
         */
        private StringBuilder name;

        /**
         * The permission mode of the file in the entry.
         */
        private int mode;

        /**
         * The user id of the owner of the file in the entry.
         */
        private int userId;

        /**
         * The group id of the owner of the file in the entry.
         */
        private int groupId;

        /**
         * The size of the file in the entry.
         */
        private long size;


        /**
         * The modification time of the file in the entry.
         */
        private long modTime;

        /**
         * The link indicator of the entry.
         */
        private byte linkFlag;

        /**
         * The linkname of a linked file.
         */
        private StringBuilder linkName;

        /**
         * The magic tag representing a POSIX tar archive.
         */
        private StringBuilder magic;

        /**
         * The user name of the owner of the file in the entry.
         */
        private StringBuilder userName;

        /**
         * The group name of the owner of the file in the entry.
         */
        private StringBuilder groupName;

        /**
         * The major device node number of the file in the entry.
         */
        private int devMajor;

        /**
         * The minor device node number of the file in the entry.
         */
        private int devMinor;

        /**
         * The file at this entry
         */
        private FileInfo file;


        /// <summary>
        /// Prevents a default instance of the <see cref="TarEntry"/> class from being created.
        /// </summary>
        private TarEntry()
        {
            // The seven-character GNU magic, "ustar" plus two spaces. writeEntryHeader gives this
            // field MAGICLEN bytes, so it fills eight bytes including the NUL.
            this.magic = new StringBuilder(GNU_TMAGIC);

            this.name = new StringBuilder();
            this.linkName = new StringBuilder();

            string user = "";

            if (user.Length > MAX_NAMELEN)
            {
                user = user.Substring(0, MAX_NAMELEN);
            }

            this.userId = 0;
            this.groupId = 0;
            this.userName = new StringBuilder(user);
            this.groupName = new StringBuilder("");
            this.file = null;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TarEntry"/> class.
        /// </summary>
        /// <param name="name">The entry name.</param>
        public TarEntry(string name)
            : this(name, false)
        {
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="TarEntry"/> class.
        /// </summary>
        /// <param name="name">The entry name.</param>
        /// <param name="preserveLeadingSlashes">Whether to allow leading slashes or not.</param>
        public TarEntry(string name, bool preserveLeadingSlashes)
            : this()
        {

            // Normalize first: the directory test below depends on the trailing '/' that survives
            // normalization.
            name = TarEntry.normalizeFileName(name, preserveLeadingSlashes);

            // A trailing slash is the only sign of a directory here, because there is no file to
            // ask.
            bool isDir = name.EndsWith("/");

            this.devMajor = 0;
            this.devMinor = 0;
            this.name = new StringBuilder(name);
            this.mode = isDir ? DEFAULT_DIR_MODE : DEFAULT_FILE_MODE;
            this.linkFlag = isDir? this.LF_DIR : this.LF_NORMAL;
            this.userId = 0;
            this.groupId = 0;
            this.size = 0;

            this.modTime = (DateTime.UtcNow.Ticks - new DateTime(1970, 1, 1).Ticks) / 10000000L;

            this.linkName = new StringBuilder("");
            this.userName = new StringBuilder("");
            this.groupName = new StringBuilder("");

            this.devMajor = 0;
            this.devMinor = 0;
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="TarEntry"/> class.
        /// </summary>
        /// <param name="name">The name to be used for the entry.</param>
        /// <param name="linkFlag">the entry's link flag.</param>
        public TarEntry(string name, byte linkFlag)
            : this(name)
        {
            this.linkFlag = linkFlag;
            if (linkFlag == LF_GNUTYPE_LONGNAME)
            {
                magic = new StringBuilder(GNU_TMAGIC);
            }
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="TarEntry"/> class.
        /// </summary>
        /// <param name="file">The file that the entry represents.</param>
        public TarEntry(FileInfo file) : this( file, String.Empty) { }


        /// <summary>
        /// Initializes a new instance of the <see cref="TarEntry"/> class.
        /// </summary>
        /// <param name="file">The file that the entry represents.</param>
        /// <param name="parentPath">The parent dir - so we only use the "child" path in the entry name.</param>
        public TarEntry(FileInfo file, string parentPath)
            : this()
        {
            this.file = file;
            // parentPath must occur in file.FullName. Otherwise IndexOf returns -1 and Substring
            // throws. The entry name starts at parentPath itself, not after it. For example,
            // "C:\data\docs\a.txt" with parentPath "docs" becomes "docs/a.txt" once normalized.
            string start = file.FullName.Substring(file.FullName.IndexOf(parentPath, System.StringComparison.OrdinalIgnoreCase));
            // IndexOf of an empty string is 0, which would keep the whole path, so an empty parent
            // falls back to the bare file name.
            if (parentPath.Equals(System.String.Empty))
                start = file.Name;

            string fileName = TarEntry.normalizeFileName(start,false);
            this.linkName = new StringBuilder("");
            this.name = new StringBuilder(fileName);

            
            if ((file.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                this.mode = DEFAULT_DIR_MODE;
                this.linkFlag = this.LF_DIR;
                int nameLength = name.Length;
                // Directory entries must end in '/', because IsDirectory and isDescendent rely on
                // it. The slash is added only once, even if the name already has one.
                if (nameLength == 0 || name[nameLength - 1] != '/')
                {
                    this.name.Append("/");
                }
                this.size = 0;
            }
            else
            {
                this.mode = DEFAULT_FILE_MODE;
                this.linkFlag = this.LF_NORMAL;
                this.size = file.Length;
            }


            // DateTime ticks are 100 ns each, so dividing by 10,000,000 gives whole seconds
            // counted from the 1970 start. Fractions of a second are dropped.
            var diff = new DateTime(1970, 1, 1).Ticks;
            this.modTime = (file.LastWriteTimeUtc.Ticks - diff )/ 10000000L;

            this.devMajor = 0;
            this.devMinor = 0;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TarEntry"/> class.
        /// </summary>
        /// <param name="headerBuf">The header bytes from a tar archive entry.</param>
        public TarEntry(byte[] headerBuf) : this()
        {
            this.parseTarHeader(headerBuf);
        }


        /// <summary>
        /// Determines if the two entries are equal. Equality is determined
        /// by the header names being equal.
        /// </summary>
        /// <param name="it">The it.</param>
        /// <returns></returns>
        public bool Equals(TarEntry it)
        {
            // Entries are equal when their names are equal, using the default ordinal,
            // case-sensitive string comparison. Mode, size and times are ignored.
            return this.getName().Equals(it.getName());
        }


        /// <summary>
        /// Determines if the two entries are equal. Equality is determined
        /// by the header names being equal.
        /// </summary>
        /// <param name="it">The it.</param>
        /// <returns></returns>
        public override bool Equals(object it)
        {
            // The exact runtime type must match, so a subclass instance never equals a base
            // TarEntry with the same name.
            if (it == null || this.GetType() != it.GetType())
            {
                return false;
            }
            return this.Equals((TarEntry)it);
        }


        /// <summary>
        /// Hashes the name of the entry.
        /// </summary>
        /// <returns>the hash code.</returns>
        public override int GetHashCode()
        {
            // Hashes the same string that Equals compares, so entries that are equal land in the
            // same bucket.
            return this.getName().GetHashCode();
        }


        /// <summary>
        /// Determines if the given entry is a descendant of this entry.
        /// Descendancy is determined by the name of the descendant
        /// starting with this entry's name.
        /// </summary>
        /// <param name="desc">Entry to be checked as a descendent of this.</param>
        /// <returns>True if entry is a descendant of this.</returns>
        public bool isDescendent(TarEntry desc)
        {
            // A plain prefix test. An entry counts as its own descendent. The trailing '/' on
            // directory names keeps "a/" from matching "ab/c".
            return desc.getName().StartsWith(this.getName());
        }


        /// <summary>
        /// Gets this entry's name.
        /// </summary>
        /// <returns>This entry's name.</returns>
        public string getName()
        {
            return name.ToString();
        }

        public string FileName { get { return name.ToString(); } }

        /// <summary>
        /// Sets this entry's name.
        /// </summary>
        /// <param name="name">This entry's new name.</param>
        public void setName(string name)
        {
            // Names set later go through the same normalization, with leading slashes always
            // removed.
            this.name = new StringBuilder(TarEntry.normalizeFileName(name,false));
        }


        /// <summary>
        /// Sets the mode of this entry.
        /// </summary>
        /// <param name="mode">The mode for this entry.</param>
        public void setMode(int mode)
        {
            this.mode = mode;
        }


        /// <summary>
        /// Gets the link name.
        /// </summary>
        /// <returns>This entry's link name.</returns>
        public string getLinkName()
        {
            return linkName.ToString();
        }


        /// <summary>
        /// Gets this entry's user id.
        /// </summary>
        /// <returns>This entry's user id.</returns>
        public int getUserId()
        {
            return userId;
        }


        /// <summary>
        /// Sets this entry's user id.
        /// </summary>
        /// <param name="userId">This entry's new user id.</param>
        public void setUserId(int userId)
        {
            this.userId = userId;
        }


        /// <summary>
        /// Gets this entry's group id.
        /// </summary>
        /// <returns>This entry's group id.</returns>
        public int getGroupId()
        {
            return groupId;
        }


        /// <summary>
        /// Sets this entry's group id.
        /// </summary>
        /// <param name="groupId">This entry's new group id.</param>
        public void setGroupId(int groupId)
        {
            this.groupId = groupId;
        }


        /// <summary>
        /// Gets the name of the user.
        /// </summary>
        /// <returns>This entry's user name.</returns>
        public string getUserName()
        {
            return userName.ToString();
        }


        /// <summary>
        /// Sets the name of the user.
        /// </summary>
        /// <param name="userName">New user name for this entry.</param>
        public void setUserName(string userName)
        {
            this.userName = new StringBuilder(userName);
        }


        /// <summary>
        /// Gets the name of the group.
        /// </summary>
        /// <returns>This entry's group name.</returns>
        public string getGroupName()
        {
            return groupName.ToString();
        }


        /// <summary>
        /// Sets the name of the group.
        /// </summary>
        /// <param name="groupName">New group name for this entry.</param>
        public void setGroupName(string groupName)
        {
            this.groupName = new StringBuilder(groupName);
        }


        /// <summary>
        /// Sets the ids of the user and group.
        /// </summary>
        /// <param name="userId">New userid for this entry.</param>
        /// <param name="groupId">and the new group id.</param>
        public void setIds(int userId, int groupId)
        {
            this.setUserId(userId);
            this.setGroupId(groupId);
        }


        /// <summary>
        /// Sets the user and group names of this entry.
        /// </summary>
        /// <param name="userName">New user name for this entry.</param>
        /// <param name="groupName">and the new group name.</param>
        public void setNames(string userName, string groupName)
        {
            this.setUserName(userName);
            this.setGroupName(groupName);
        }


        /// <summary>
        /// Sets the modification time.
        /// </summary>
        /// <param name="time">The new modification time.</param>
        public void setModTime(long time)
        {
            // Expects ticks. 10,000,000 ticks make one second, so 25,000,000 is stored as 2.
            this.modTime = time / 10000000L;
        }


        /// <summary>
        /// Sets the modification time.
        /// </summary>
        /// <param name="time">The new modification time.</param>
        public void setModTime(DateTime time)
        {
            this.modTime = (time.ToUniversalTime().Ticks - new DateTime(1970, 1, 1).Ticks) / 10000000L;
        }


        /// <summary>
        /// Gets the modification time.
        /// </summary>
        /// <returns>The modification time.</returns>
        public DateTime getModTime()
        {
            return new DateTime(this.modTime * 10000000L + new DateTime(1970, 1, 1).Ticks, DateTimeKind.Utc);
        }


        /// <summary>
        /// Gets the underlying File.
        /// </summary>
        /// <returns>The file that the entry represents.</returns>
        public FileInfo getFile()
        {
            return this.file;
        }


        /// <summary>
        /// Gets the permission mode of this entry.
        /// </summary>
        /// <returns>This entry's permission mode.</returns>
        public int getMode()
        {
            return this.mode;
        }


        /// <summary>
        /// Gets the size of this entry.
        /// </summary>
        /// <returns>This entry's size.</returns>
        public long getSize()
        {
            return size;
        }


        /// <summary>
        /// Gets the size of this entry's content.
        /// </summary>
        /// <param name="size">This entry's new size.</param>
        public void setSize(long size)
        {
            this.size = size;
        }


        /// <summary>
        /// Determines if this is a GNU long name entry.
        /// </summary>
        /// <returns>True if this is a GNU long name entry, false if not.</returns>
        public bool isGNULongNameEntry()
        {
            return linkFlag == LF_GNUTYPE_LONGNAME
                    && name.ToString().Equals(GNU_LONGLINK);
        }


        /// <summary>
        /// Determines if this entry is a directory.
        /// </summary>
        /// <returns>True if this entry is a directory.</returns>
        public bool IsDirectory
        {
            get
            {
                // A backing file decides the answer on its own; the link flag and the name are
                // checked only when there is no file.
                if (file != null)
                    return ((file.Attributes & FileAttributes.Directory) == FileAttributes.Directory);

                if (linkFlag == this.LF_DIR)
                    return true;

                if (this.getName().EndsWith("/"))
                    return true;

                return false;
            }
        }



        /// <summary>
        /// Gets the directory entries.
        /// </summary>
        /// <returns>
        /// File entries.
        /// </returns>
        public TarEntry[] GetDirectoryEntries()
        {
            // Entries built from header bytes or from a name have no file, so they always get an
            // empty array.
            if (this.file == null || (file.Attributes & FileAttributes.Directory) != FileAttributes.Directory)
            {
                return new TarEntry[0];
            }

            System.Collections.IList list = CalvoRia.BC.BaseLib.CreateArrayList();

            // Files and subdirectories are listed. Each child is named by this entry's name
            // followed by its own name, with '/' after folders.
            foreach (FileSystemInfo child in new DirectoryInfo(this.file.FullName).GetFileSystemInfos())
            {
                TarEntry entry = new TarEntry(new FileInfo(child.FullName));
                entry.setName(this.getName() + entry.getName());
                list.Add(entry);
            }


            TarEntry[] result = new TarEntry[list.Count];
            list.CopyTo(result, 0);
            return result;
        }


        /// <summary>
        /// Writes an entry's header information to a header buffer.
        /// 
        /// This method does not use the star/GNU tar/BSD tar extensions.
        /// </summary>
        /// <param name="outbuf">The tar entry header buffer to fill in.</param>
        public void writeEntryHeader(byte[] outbuf)
        {

            // Fields are written in header order, and each helper returns the offset just past its
            // field. The layout is name 0, mode 100, uid 108, gid 116, size 124, mtime 136,
            // checksum 148, flag 156, linkname 157, magic 257, uname 265, gname 297, and the two
            // device fields at 329 and 337.
            int offset = 0;

            offset = TarUtils.getNameBytes(name, outbuf, offset, NAMELEN);
            offset = TarUtils.getOctalBytesUnix(mode, outbuf, offset, MODELEN);
            offset = TarUtils.getOctalBytesUnix(userId, outbuf, offset, UIDLEN);
            offset = TarUtils.getOctalBytesUnix(groupId, outbuf, offset, GIDLEN);
            // A 12-byte field holds 11 octal digits and a NUL, so the size tops out at
            // 077777777777 (MAXSIZE). Larger values keep only their low digits.
            offset = TarUtils.getLongOctalBytesUnix(size, outbuf, offset, SIZELEN);
            offset = TarUtils.getLongOctalBytesUnix(modTime, outbuf, offset, MODTIMELEN);

            // Remember where the checksum goes so it can be filled in after the whole header has
            // been summed.
            int csOffset = offset;

            // The tar checksum is computed with its own eight bytes counted as spaces, so the
            // field must hold spaces before summing.
            for (int c = 0; c < CHKSUMLEN; ++c)
            {
                outbuf[offset++] = (byte)0x020;
            }

            outbuf[offset++] = linkFlag;
            offset = TarUtils.getNameBytes(linkName, outbuf, offset, NAMELEN);
            offset = TarUtils.getNameBytes(magic, outbuf, offset, MAGICLEN);
            offset = TarUtils.getNameBytes(userName, outbuf, offset, UNAMELEN);
            offset = TarUtils.getNameBytes(groupName, outbuf, offset, GNAMELEN);
            // The device numbers are written as empty names, which leaves both eight-byte fields
            // all NUL.
            offset = TarUtils.getNameBytes(new StringBuilder(""), outbuf, offset, DEVLEN);
            offset = TarUtils.getNameBytes(new StringBuilder(""), outbuf, offset, DEVLEN);

            // Zero the rest of the buffer so that stale bytes from earlier use do not enter the
            // checksum.
            while (offset < outbuf.Length)
            {
                outbuf[offset++] = 0;
            }

            // Must come last: every other byte has to be final before the sum is taken.
            long checkSum = TarUtils.computeCheckSum(outbuf);
            TarUtils.getCheckSumOctalBytesUnix(checkSum, outbuf, csOffset, CHKSUMLEN);
        }


        /// <summary>
        /// Parses an entry's header information from a header buffer.
        /// </summary>
        /// <param name="header">The tar entry header buffer to get information from.</param>
        public void parseTarHeader(byte[] header)
        {
            // The widths and order here must stay in step with writeEntryHeader; a change to one
            // field shifts every field after it.
            int offset = 0;

            name = TarUtils.parseName(header, offset, NAMELEN );
            offset += NAMELEN;
            mode = (int) TarUtils.parseOctal(header, offset, MODELEN);
            offset += MODELEN;
            userId = (int) TarUtils.parseOctal( header, offset, UIDLEN);
            offset += UIDLEN;
            groupId = (int) TarUtils.parseOctal(header, offset, GIDLEN );
            offset += GIDLEN;
            size = TarUtils.parseOctal(header, offset, SIZELEN);
            offset += SIZELEN;
            modTime = TarUtils.parseOctal(header, offset, MODTIMELEN );
            offset += MODTIMELEN;
            // The checksum field is stepped over without being read.
            offset += CHKSUMLEN;
            linkFlag = header[offset++];
            linkName = TarUtils.parseName(header, offset, NAMELEN);
            offset += NAMELEN;
            // The magic stops at its first NUL, so GNU "ustar  " reads back as seven characters.
            magic = TarUtils.parseName(header, offset, MAGICLEN);
            offset += MAGICLEN;
            userName = TarUtils.parseName(header, offset, UNAMELEN);
            offset += UNAMELEN;
            groupName = TarUtils.parseName(header, offset, GNAMELEN);
            offset += GNAMELEN;
            devMajor = (int) TarUtils.parseOctal(header, offset, DEVLEN);
            offset += DEVLEN;
            devMinor = (int) TarUtils.parseOctal(header, offset, DEVLEN);
        }


        /// <summary>
        /// Strips a leading drive letter, converts directory separators
        /// to '/' and removes leading slashes unless they are to be preserved.
        /// </summary>
        /// <param name="fileName">The file name.</param>
        /// <param name="preserveLeadingSlashes">Whether to keep leading slashes.</param>
        /// <returns></returns>
        private static string normalizeFileName(string fileName,bool preserveLeadingSlashes)
        {
            string OS = "windows";

                string osname = OS;
                    if (osname != null)
                    {
                        if (osname.StartsWith("windows"))
                        {
                            // Strip off drive letters!
                            if (fileName.Length > 2)
                            {
                                char ch1 = fileName[0];
                                char ch2 = fileName[1];

                                // A drive prefix is removed only when the name is longer than two
                                // characters. "C:\x" becomes "\x", but a bare "C:" is kept.
                                if (ch2 == ':' && ((ch1 >= 'a' && ch1 <= 'z') || (ch1 >= 'A' && ch1 <= 'Z')))
                                {

                                    fileName = fileName.Substring(2);
                                }
                            }
                        }
                        else if (osname.IndexOf("netware") > -1)
                        {
                            int posi = fileName.IndexOf(':');
                            if (posi != -1)
                            {
                                fileName = fileName.Substring(posi + 1);
                            }
                        }
                    }
                

            // Backslashes become '/', which is the separator tar entries use.
            fileName = fileName.Replace(Path.DirectorySeparatorChar, '/');

            // No absolute pathnames
            // Windows (and Posix?) paths can start with "\\NetworkDrive\",
            // so we loop on starting /'s.

            while (!preserveLeadingSlashes && fileName.StartsWith("/"))
            {
                // All leading slashes are removed, so "\\server\share" ends up as "server/share".
                fileName = fileName.Substring(1);
            }

            return fileName;
        }
    }
}
