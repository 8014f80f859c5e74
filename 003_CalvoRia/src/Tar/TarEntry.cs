using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace CalvoRia.Tar
{
    /// <summary>
    /// Field widths of the tar header, in bytes, in the order they are written. The checksum starts
    /// at byte 100+8+8+8+12+12 = 148, and the link flag is at byte 156.
    /// </summary>
    internal class TarConstants
    {

        /**
        * The length of the name field in a header buffer.
        */
        internal const int NAMELEN = 100;

        /**
         * The GNU tar longlink filename provided in ././@LongLink
         */
        internal const string GNU_LONGLINK = "././@LongLink";

        /**
         * The GNU tar longlink type/flag
         * 
         */
        internal const byte LF_GNUTYPE_LONGNAME = 76;

        protected int MODELEN = 8;

        protected int UIDLEN = 8;

        protected int GIDLEN = 8;

        protected int CHKSUMLEN = 8;

        protected int SIZELEN = 12;

        protected long MAXSIZE = 0x1FFFFFFFFL;

        protected int MAGICLEN = 8;

        protected int MODTIMELEN = 12;

        protected int UNAMELEN = 32;

        protected int GNAMELEN = 32;

        protected int DEVLEN = 8;

        /// <summary>
        /// Tar type flags are ASCII digits, stored as the byte value of the character.
        /// </summary>
        protected byte LF_NORMAL = (byte)'0';

        protected byte LF_LINK = (byte)'1';

        protected byte LF_SYMLINK = (byte)'2';

        protected byte LF_CHR = (byte)'3';

        protected byte LF_BLK = (byte)'4';

        protected byte LF_DIR = (byte)'5';

        /// <summary>
        /// The GNU magic is "ustar" followed by two spaces; new entries start with the GNU form.
        /// </summary>
        protected string TMAGIC = "ustar";

        protected string GNU_TMAGIC = "ustar  ";
    }



    /**
    * This class represents an entry in a Tar archive. It consists
    * of the entry's header, as well as the entry's File. Entries
    * can be instantiated in one of three ways, depending on how
    * they are to be used.
    * <p>
    * TarEntries that are created from the header bytes read from
    * an archive are instantiated with the TarEntry( byte[] )
    * constructor. These entries will be used when extracting from
    * or listing the contents of an archive. These entries have their
    * header filled in using the header bytes. They also set the File
    * to null, since they reference an archive entry not a file.
    * <p>
    * TarEntries that are created from Files that are to be written
    * into an archive are instantiated with the TarEntry( File )
    * constructor. These entries have their header filled in using
    * the File's information. They also keep a reference to the File
    * for convenience when writing entries.
    * <p>
    * Finally, TarEntries can be constructed from nothing but a name.
    * This allows the programmer to construct the entry by hand, for
    * instance when only an InputStream is available for writing to
    * the archive, and the header information is constructed from
    * other information. In this case the header fields are set to
    * defaults and the File is set to null.
    */
    internal class TarEntry : TarConstants
    {
        /**
         * The constant for the maximum file name length.
         */
        public const int MAX_NAMELEN = 31;

        /**
         * The constant for the default directory mode.
         */
        public const int DEFAULT_DIR_MODE = 0x41ED; // octal 040755

        /**
         * The constant for the default file mode.
         */
        public const int DEFAULT_FILE_MODE = 0x81A4; // octal 0100644

        /**
         * The constant for ticks per second. 
         */
        public const int MILLIS_PER_SECOND = 10000000;

        /**
         * The name where the entry is stored.
         */
        private System.Text.StringBuilder name;

        /**
         * The file's mode.
         */
        private int mode;

        /**
         * The file's user id.
         */
        private int userId;

        /**
         * The file's group id.
         */
        private int groupId;

        /**
         * The file's size.
         */
        private long size;

        /**
         * The file's modification time.
         */
        private long modTime;

        /**
         * The link flag.
         */
        private byte linkFlag;

        /**
         * The entry's link name.
         */
        private System.Text.StringBuilder linkName;

        /**
         * The user names
         */
        private System.Text.StringBuilder magic;
        private System.Text.StringBuilder userName;
        private System.Text.StringBuilder groupName;
        private int devMajor;
        private int devMinor;

        /**
        * The File referenced by this entry.
        */
        private FileInfo file;


        /**
        * Construct an empty entry with default header fields.
        */
        private TarEntry()
        {
            // Default magic for entries built by hand or from files; parsing a header overwrites
            // it.
            magic = new System.Text.StringBuilder(GNU_TMAGIC);
            name = new System.Text.StringBuilder();
            linkName = new System.Text.StringBuilder();

            String user = "";

            if (user.Length > MAX_NAMELEN)
            {
                user = user.Substring(0, MAX_NAMELEN);
            }

            userId = 0;
            groupId = 0;
            userName = new System.Text.StringBuilder(user);
            groupName = new System.Text.StringBuilder("");
            file = null;
        }

        /**
        * Construct an entry with a name. This allows the programmer
        * to construct the entry by hand, for instance when only an
        * InputStream is available for writing to the archive, and the
        * header information is constructed from other information.
        * All header fields are set to null.
        * 
        * @param name the entry name
        */
        public TarEntry(String name)
            : this(name, false)
        {
        }

        /**
        * Construct an entry with a name. This allows the programmer
        * to construct the entry by hand, for instance when only an
        * InputStream is available for writing to the archive, and the
        * header information is constructed from other information.
        * All header fields are set to null.
        * 
        * @param name the entry name
        * @param preserveLeadingSlashes whether to allow leading slashes
        * in the name.
        */
        public TarEntry(String name, bool preserveLeadingSlashes)
            : this()
        {
            // The name is normalized before the directory check, so a Windows name ending in a
            // backslash is also seen as a directory once the backslash becomes '/'.
            name = normalizeFileName(name, preserveLeadingSlashes);
            bool isDir = name.EndsWith("/");

            devMajor = 0;
            devMinor = 0;

            this.name = new StringBuilder(name);
            mode = isDir ? DEFAULT_DIR_MODE : DEFAULT_FILE_MODE;
            linkFlag = isDir ? LF_DIR : LF_NORMAL;
            userId = 0;
            groupId = 0;
            size = 0;

            //  modification time is in seconds since Jan-1-1970
            modTime = (DateTime.UtcNow.Ticks - new DateTime(1970, 1, 1).Ticks) / MILLIS_PER_SECOND;
            linkName = new StringBuilder("");
            userName = new StringBuilder("");
            groupName = new StringBuilder("");
            devMajor = 0;
            devMinor = 0;
        }

        /**
        * Construct an entry with a name and a link flag.
        * 
        * @param name the entry name
        */
        public TarEntry(String name, byte linkFlag)
            : this(name)
        {
            // This overrides the flag derived from the name. For the GNU long-name flag the magic
            // is set to the GNU form again.
            this.linkFlag = linkFlag;
            if (linkFlag == LF_GNUTYPE_LONGNAME)
            {
                magic = new System.Text.StringBuilder(GNU_TMAGIC);
            }
        }

        /**
        * Construct an entry for a file. File is set to file, and the
        * header is constructed from information from the file.
        * 
        * @param file The file that the entry represents.
        */
        public TarEntry(FileInfo file)
            : this(file, string.Empty)
        {
        }

        /**
        * Construct an entry for a file. File is set to file, and the
        * header is constructed from information from the file.
        *
         * @param file The file that the entry represents.
        * @param parentPath The path of the file's parent.
        */
        public TarEntry(FileInfo file, String parentPath)
            : this()
        {
            this.file = file;
            String absPath = file.FullName;
            // The relative path starts at the first case-insensitive occurrence of parentPath, so
            // the parent's own name is kept. For example, C:\data\docs\a.txt with "docs" gives
            // "docs\a.txt", which is normalized to "docs/a.txt". parentPath must occur in the full
            // path; an empty parentPath matches at 0 and is then replaced by the bare file name.
            String relativePath = absPath.Substring(absPath.IndexOf(parentPath, System.StringComparison.OrdinalIgnoreCase));
            if (parentPath.Equals(string.Empty))
            {
                relativePath = file.Name;
            }
            String entryName = normalizeFileName(relativePath, false);

            linkName = new StringBuilder("");
            name = new StringBuilder(entryName);

            // A FileInfo created for a directory path reports the Directory attribute. Such
            // entries get a trailing '/' and size 0.
            if ((file.Attributes & System.IO.FileAttributes.Directory) == FileAttributes.Directory)
            {
                mode = DEFAULT_DIR_MODE;
                linkFlag = LF_DIR;

                int nameLength = name.Length;
                if (nameLength == 0 || name[nameLength - 1] != '/')
                {
                    name.Append("/");
                }
                size = 0;
            }
            else
            {
                mode = DEFAULT_FILE_MODE;
                linkFlag = LF_NORMAL;
                size = file.Length;
            }

            DateTime baseTime = new DateTime(1970, 1, 1);
            // The modification time is taken from the last write time and stored as whole seconds
            // since 1970.
            modTime = (file.LastWriteTimeUtc.Ticks - baseTime.Ticks) / TimeSpan.TicksPerSecond;

            devMajor = 0;
            devMinor = 0;
        }

        /// <summary>
        /// Header fields replace the defaults set by this(); file stays null, so IsDirectory relies
        /// on the flag and the name.
        /// </summary>
        public TarEntry(byte[] headerBuf) : this()
        {
            this.parseTarHeader(headerBuf);
        }

        /**
        * Determine if the given entry is a descendant of this entry.
        * Descendancy is determined by the name of the descendant
        * starting with this entry's name.
        * 
        * @param desc Entry to be checked as a descendent of this
        * @return True if entry is a descendant of this.
        */
        public bool isDescendent(TarEntry desc)
        {
            // This is a plain prefix test on names. "dir/" matches "dir/a", but "dir" without a
            // slash also matches "dir2/x". An entry counts as its own descendant.
            return desc.getName().StartsWith(this.getName());
        }

        /**
        * Get this entry's name.
        *
         * @return This entry's name.
        */
        public String getName()
        {
            return name.ToString();
        }

        /**
        * This entry's name.
        */
        public String FileName
        {
            get
            {
                return name.ToString();
            }
        }

        /**
        * Set this entry's name.
        * 
        * @param name This entry's new name.
        */
        public void setName(String name)
        {
            this.name = new System.Text.StringBuilder(normalizeFileName(name, false));
        }

        /**
        * Set the mode for this entry
        * 
        * @param mode The new mode for this entry.
        */
        public void setMode(int mode)
        {
            this.mode = mode;
        }

        /**
        * Get this entry's link name.
        *
         * @return This entry's link name.
        */
        public String getLinkName()
        {
            return linkName.ToString();
        }

        /**
        * Get this entry's user id.
        *
         * @return This entry's user id.
        */
        public int getUserId()
        {
            return this.userId;
        }

        /**
        * Set this entry's user id.
        * 
        * @param userId This entry's new user id.
        */
        public void setUserId(int userId)
        {
            this.userId = userId;
        }

        /**
        * Get this entry's group id.
        *
         * @return This entry's group id.
        */
        public int getGroupId()
        {
            return this.groupId;
        }

        /**
        * Set this entry's group id.
        * 
        * @param groupId This entry's new group id.
        */
        public void setGroupId(int groupId)
        {
            this.groupId = groupId;
        }

        /**
        * Get this entry's user name.
        *
         * @return This entry's user name.
        */
        public string getUserName()
        {
            return userName.ToString();
        }


        /**
        * Set this entry's user name.
        * 
        * @param userName This entry's new user name.
        */
        public void setUserName(String userName)
        {
            this.userName = new StringBuilder(userName);
        }

        /**
        * Get this entry's group name.
        * 
        * @return This entry's group name.
        */
        public String getGroupName()
        {
            return this.groupName.ToString();
        }

        /**
        * Set this entry's group name.
        * 
        * @param groupName This entry's new group name.
        */
        public void setGroupName(String groupName)
        {
            this.groupName = new StringBuilder(groupName);
        }

        /**
        * Convenience method to set this entry's group and user ids.
        * 
        * @param userId This entry's new user id.
        * @param groupId This entry's new group id.
        */
        public void setIds(int userId, int groupId)
        {
            this.setUserId(userId);
            this.setGroupId(groupId);
        }

        /**
        * Convenience method to set this entry's group and user names.
        * 
        * @param userName This entry's new user name.
        * @param groupName This entry's new group name.
        */
        public void setNames(String userName, String groupName)
        {
            this.setUserName(userName);
            this.setGroupName(groupName);
        }

        /**
        * Set this entry's modification time.
        * 
        * @param time This entry's new modification time.
        */
        public void setModTime(long time)
        {
            // Takes ticks and stores whole seconds; no 1970 offset is subtracted here. For
            // example, 25,000,000 becomes 2.
            modTime = time / TimeSpan.TicksPerSecond;
        }

        /**
        * Set this entry's modification time.
        * 
        * @param time This entry's new modification time.
        */
        public void setModTime(DateTime time)
        {
            // The time is converted to UTC first, the same way the constructors compute modTime.
            modTime = (time.ToUniversalTime().Ticks - new DateTime(1970, 1, 1).Ticks) / MILLIS_PER_SECOND;
        }

        /**
        * Get this entry's modification time.
        *
         * @return This entry's modification time.
        */
        public DateTime getModTime()
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddTicks(modTime * TimeSpan.TicksPerSecond);
        }

        /**
        * Get this entry's file.
        *
         * @return This entry's file.
        */
        public FileInfo getFile()
        {
            return file;
        }

        /**
        * Get this entry's mode.
        *
         * @return This entry's mode.
        */
        public int getMode()
        {
            return mode;
        }

        /**
        * Get this entry's file size.
        * 
        * @return This entry's file size.
        */
        public long getSize()
        {
            return size;
        }

        /**
        * Set this entry's file size.
        * 
        * @param size This entry's new file size.
        */
        public void setSize(long size)
        {
            this.size = size;
        }

        /**
        * Return whether or not this entry represents a GNU long link
        * entry in a TarArchive.
        * @return boolean
        */
        public bool isGNULongNameEntry()
        {
            // Both conditions are required: the long-name flag and a name exactly equal to
            // GNU_LONGLINK.
            return linkFlag == LF_GNUTYPE_LONGNAME && name.ToString().Equals(GNU_LONGLINK);
        }

        /**
         * Determine if the two entries are equal. Equality is determined
         * by the header names being equal.
         * 
         * @return True if the entries are equal.
         */
        public bool Equals(TarEntry it)
        {
            // Equality uses the names only, compared case-sensitively. GetHashCode uses the same
            // name, so the two stay consistent.
            return this.getName().Equals(it.getName());
        }

        public override bool Equals(Object it)
        {
            // An exact type match is required, so an instance of a subclass never equals a plain
            // TarEntry.
            if (it == null || this.GetType() != it.GetType())
            {
                return false;
            }
            return Equals((TarEntry)it);
        }

        public override int GetHashCode()
        {
            return this.getName().GetHashCode();
        }

        public bool IsDirectory
        {
            get
            {
                // For file-backed entries the file system decides; otherwise the directory flag or
                // a trailing '/' does.
                if (file != null)
                {
                    return (file.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory;
                }
                else
                {
                    if (linkFlag == LF_DIR)
                    {
                        return true;
                    }

                    if (getName().EndsWith("/"))
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        /**
        * If this entry represents a file, and the file is a directory, return
        * an array of TarEntries for this entry's child directories.
        *
         * @return An array of TarEntry's for this entry's child directories.
        */
        public TarEntry[] GetDirectoryEntries()
        {
            // Header-built entries and plain files give an empty array. Only child directories are
            // listed, never files.
            if (file == null || (file.Attributes & System.IO.FileAttributes.Directory) != System.IO.FileAttributes.Directory)
            {
                return new TarEntry[0];
            }

            System.Collections.IList list = CalvoRia.BC.BaseLib.CreateArrayList();
            DirectoryInfo dir = new DirectoryInfo(file.FullName);
            DirectoryInfo[] childrenDirs = dir.GetDirectories();


            foreach (DirectoryInfo childDir in childrenDirs)
            {
                // Each child's name is this entry's name followed by the child's folder name and
                // "/".
                TarEntry child = new TarEntry(new FileInfo(childDir.FullName));
                child.setName(getName() + childDir.Name + "/");
                list.Add(child);
            }

            TarEntry[] result = new TarEntry[list.Count];
            list.CopyTo(result, 0);

            return result;
        }

        /**
        * Write an entry's header information to a header buffer.
        * 
        * @param outbuf The tar entry header buffer to fill in.
        */
        public void writeEntryHeader(byte[] outbuf)
        {

            int offset = 0;

            offset = TarUtils.getNameBytes(this.name, outbuf, offset, NAMELEN);
            offset = TarUtils.getOctalBytesUnix(mode, outbuf, offset, MODELEN);
            offset = TarUtils.getOctalBytesUnix(userId, outbuf, offset, UIDLEN);
            offset = TarUtils.getOctalBytesUnix(groupId, outbuf, offset, GIDLEN);
            offset = TarUtils.getLongOctalBytesUnix(size, outbuf, offset, SIZELEN);
            offset = TarUtils.getLongOctalBytesUnix(modTime, outbuf, offset, MODTIMELEN);

            int csOffset = offset;

            // The checksum is summed with its own field set to spaces; the real value is written
            // into it afterwards at csOffset.
            for (int c = 0; c < CHKSUMLEN; ++c)
            {
                outbuf[offset++] = (byte)' ';
            }

            outbuf[offset++] = linkFlag;
            offset = TarUtils.getNameBytes(this.linkName, outbuf, offset, NAMELEN);
            // The magic field is always MAGICLEN bytes wide.
            offset = TarUtils.getNameBytes(this.magic, outbuf, offset, MAGICLEN);
            offset = TarUtils.getNameBytes(this.userName, outbuf, offset, UNAMELEN);
            offset = TarUtils.getNameBytes(this.groupName, outbuf, offset, GNAMELEN);
            // The device fields are written empty; devMajor and devMinor are not used here.
            offset = TarUtils.getNameBytes(new StringBuilder(""), outbuf, offset, DEVLEN);
            offset = TarUtils.getNameBytes(new StringBuilder(""), outbuf, offset, DEVLEN);

            // The rest of the buffer is zeroed so that earlier contents do not enter the checksum
            // or the output.
            while (offset < outbuf.Length)
            {
                outbuf[offset++] = 0;
            }

            long checkSum = TarUtils.computeCheckSum(outbuf);

            TarUtils.getCheckSumOctalBytesUnix(checkSum, outbuf, csOffset, CHKSUMLEN);
        }

        /**
         * Parse an entry's header information from a header buffer.
         * 
         * @param header The tar entry header buffer to get information from.
         */
        public void parseTarHeader(byte[] header)
        {
            // Fields are read in the same order they are written. The checksum field is skipped
            // and not verified.
            int offset = 0;

            name = TarUtils.parseName(header, offset, NAMELEN);
            offset += NAMELEN;
            mode = (int)TarUtils.parseOctal(header, offset, MODELEN);
            offset += MODELEN;
            userId = (int)TarUtils.parseOctal(header, offset, UIDLEN);
            offset += UIDLEN;
            groupId = (int)TarUtils.parseOctal(header, offset, GIDLEN);
            offset += GIDLEN;
            size = TarUtils.parseOctal(header, offset, SIZELEN);
            offset += SIZELEN;
            modTime = TarUtils.parseOctal(header, offset, MODTIMELEN);
            offset += MODTIMELEN;
            offset += CHKSUMLEN;
            linkFlag = header[offset++];
            linkName = TarUtils.parseName(header, offset, NAMELEN);
            offset += NAMELEN;
            magic = TarUtils.parseName(header, offset, MAGICLEN);
            offset += MAGICLEN;
            userName = TarUtils.parseName(header, offset, UNAMELEN);
            offset += UNAMELEN;
            groupName = TarUtils.parseName(header, offset, GNAMELEN);
            offset += GNAMELEN;
            devMajor = (int)TarUtils.parseOctal(header, offset, DEVLEN);
            offset += DEVLEN;
            devMinor = (int)TarUtils.parseOctal(header, offset, DEVLEN);
        }


        private static String normalizeFileName(String fileName, bool preserveLeadingSlashes)
        {
            String file = @"windows";

            if (file != null)
            {

                // A drive prefix is removed only when the name is longer than two characters. For
                // example, "C:\a\b" becomes "\a\b", then "/a/b", then "a/b"; a bare "C:" is kept.
                if (file.StartsWith("windows"))
                {
                    if (fileName.Length > 2)
                    {
                        char ch1 = fileName[0];
                        char ch2 = fileName[1];

                        if (ch2 == ':' && ((ch1 >= 'a' && ch1 <= 'z') || ch1 >= 'A' && ch1 <= 'Z'))
                        {
                            fileName = fileName.Substring(2);
                        }
                    }
                }
                else if (file.IndexOf("netware") > -1)
                {
                    int colon = fileName.IndexOf(':');
                    if (colon != -1)
                    {
                        fileName = fileName.Substring(colon + 1);
                    }
                }
            }


            // On Windows the separator is '\', so every backslash becomes '/'.
            fileName = fileName.Replace(Path.DirectorySeparatorChar, '/');

            // All leading slashes are removed unless preserveLeadingSlashes is set: "//x" becomes
            // "x".
            while (!preserveLeadingSlashes && fileName.StartsWith("/"))
            {
                fileName = fileName.Substring(1);
            }

            return fileName;
        }
    }
}
