using System;
using System.Threading.Tasks;
using System.IO;
using System.Text;
using Windows.Storage;

/// <summary>
/// This class encapsulates the Tar Entry Header used in Tar Archives.
/// </summary>
internal sealed class StorageItemEntry : EntryBase
{
    #region Constructors and Constants

    /** 
    * Initialise a default StorageItemEntry instance
    */
    private StorageItemEntry()
    {
        this.magic = new StringBuilder(TMAGIC);
        this.name = new StringBuilder();
        // The text fields start out non-null so WriteHeader can encode them without checks.
        this.linkName = new StringBuilder();		// init to empty string
        string user = String.Empty;
        this.userId = 0;
        this.groupId = 0;
        this.userName = new StringBuilder(user);
        this.groupName = new StringBuilder(String.Empty);
        this.storageFile = null;
    }

    /// <summary>
    /// Initialise an instance with a name.
    /// </summary>
    /// <param name="name">The name.</param>
    public StorageItemEntry(string name)
        : this(name, false)
    {
    }

    /// <summary>
    /// Initialise an instance with a name
    /// and a flag indicating whether the name is already
    /// stored *correctly* according to the tar
    /// spec, or whether we need to normalise it.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="preserveNamePath">if set to <c>true</c> the filename's path will not be changed</param>
    public StorageItemEntry(string name, bool preserveNamePath)
        : this()
    {
        // The name is normalised before the trailing-slash test, so "dir\" becomes "dir/" and is
        // treated as a directory.
        name = NormalizeFileName(name, preserveNamePath);

        bool isDir = name.EndsWith("/");

        this.devMajor = 0;
        this.devMinor = 0;
        this.name = new StringBuilder(name);
        this.mode = isDir ? Convert.ToInt32("40755", 8) : Convert.ToInt32("100644", 8);
        this.typeFlag = isDir ? LF_DIR : LF_NORMAL;
        this.userId = 0;
        this.groupId = 0;
        this.size = 0;
        // Seconds since 1970-01-01 for the current UTC time. One day after the epoch gives 86400.
        this.modTime = (DateTime.UtcNow.Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerSecond;
        this.linkName = new StringBuilder(string.Empty);
        this.userName = new StringBuilder(string.Empty);
        this.groupName = new StringBuilder(string.Empty);
        this.devMajor = 0;
        this.devMinor = 0;
    }

    public StorageItemEntry(string name, byte typeFlag)
        : this(name)
    {
        // The explicit type flag replaces the one the name implied.
        this.typeFlag = typeFlag;
        if (typeFlag == LF_GNU_LONGNAME)
        {
            this.magic = new StringBuilder(TMAGIC);
        }
    }
    #endregion

    #region Windows Storage API Support
    /// <summary>
    /// Initalize archive entry header from Windows Runtime file object passed. 
    /// </summary>
    /// <param name="file">The file on the filesystem to be archived</param>
    public StorageItemEntry(IStorageItem file) : this(file, string.Empty)
    {
    }

    /// <summary>
    /// Initalize archive entry header from Windows Runtime file object passed and with given relative path. 
    /// </summary>
    /// <param name="file">The file on the filesystem to be archived</param>
    /// <param name="basePath">The root path of all the items which may later be added to the archive.
    /// The path must be equal to the beginning of the file object path!</param>
    public StorageItemEntry(IStorageItem file, string basePath) : this()
    {
        storageFile = file;
        string filePath = file.Path;

        //Remove the base path from the name entry
        filePath = filePath.Substring(filePath.IndexOf(basePath, StringComparison.OrdinalIgnoreCase));

        //if it's the root folder then no need to delete anything
        if (basePath.Equals(string.Empty))
        {
            // With no base path the entry name is only the item's own name, so it is stored
            // without any parent folders.
            filePath = file.Name;
        }

        string name = NormalizeFileName(filePath, false);

        this.linkName = new StringBuilder(string.Empty);
        this.name = new StringBuilder(name);

        // The blocking .Result waits on a thread-pool task, so the await inside does not resume on
        // the caller's synchronization context. Failures surface as an AggregateException.
        var basicProperties = Task.Run(async delegate
        {
            return await file.GetBasicPropertiesAsync();
        }).Result;

        // check whether the file object corresponds to directory
        if ((file.Attributes & Windows.Storage.FileAttributes.Directory) == Windows.Storage.FileAttributes.Directory)
        {
            this.mode = Convert.ToInt32("40755", 8);
            this.typeFlag = LF_DIR;
            int nameLength = name.Length;
            // Directory names must end in '/', because IsDirectory, IsParentOf and the name-only
            // constructor use the trailing slash to recognise folders.
            if (nameLength == 0 || name[nameLength - 1] != '/')
            {
                this.name.Append('/');
            }
            /* directories should have the Size value set to zero. 
             * This doesn't gurantee that a .tar file will be invalid by the standard but some Java applications 
             * check it. The Tar/Untar tool for example.
             */
            this.size = 0;
        }
        else
        {
            this.mode = Convert.ToInt32("100644", 8);
            this.typeFlag = LF_NORMAL;
            this.size = (long)basicProperties.Size;
        }

        DateTime epoch = new DateTime(1970, 1, 1);
        // Seconds since 1970-01-01, as the tar mtime field expects. For example, 1970-01-02 00:00
        // gives 86400.
        this.modTime = (basicProperties.DateModified.Ticks - epoch.Ticks) / TimeSpan.TicksPerSecond;
        this.devMajor = 0;
        this.devMinor = 0;
    }
    #endregion

    /// <summary>
    /// Initialise an instance from a tar header buffer.
    /// </summary>
    /// <param name="header">The header buffer to read.</param>
    public StorageItemEntry(byte[] header) : this()
    {
        // storageFile stays null here, so IsDirectory and GetChildren depend only on the parsed
        // header.
        ReadHeader(header);
    }

    #region Comparison
    /// <summary>
    /// Whether the entry described by this instance has the same path as the argument.
    /// </summary>
    /// <param name="obj">The entry to compare with</param>
    /// <returns>True if both entries have the same path; otherwise false.</returns>
    public bool IsSamePath(StorageItemEntry obj)
    {
        // The name is the key field and is assumed files in the 
        // archive cannot have same name.
        //
        return this.GetPath().Equals(obj.GetPath());
    }


    /// <summary>
    /// Whether a object to compare with (should be a StorageItemEntry)
    /// </summary>
    /// <param name="obj">The object to compare with</param>
    /// <returns>True if the object is an entry with the same path</returns>
    public override bool Equals(Object obj)
    {
        // Exact type equality, so Equals is symmetric and matches GetHashCode, which hashes the
        // same path.
        if (obj == null
            || GetType() != obj.GetType())
        {
            return false;
        }

        return this.IsSamePath((StorageItemEntry) obj);
    }

    /// <summary>
    /// Get a hash code for this Object.
    /// </summary>
    /// <returns>A hash code that can be used to store this Object in a Hash Table</returns>
    public override int GetHashCode()
    {
        return this.GetPath().GetHashCode();
    }

    /// <summary>
    /// Determines whether the path of the given entry starts with the path of this entry.
    /// </summary>
    /// <param name="dest">The entry to check</param>
    /// <returns>True if this entry is a parent of the given entry</returns>
    public bool IsParentOf(StorageItemEntry dest)
    {
        // This is a plain string prefix test, so it is also true when both paths are equal. It
        // matches only whole folders when this path ends in '/'.
        return dest.GetPath().StartsWith(this.GetPath());
    }
    #endregion

    /// <summary>
    /// The name.
    /// </summary>
    public string GetPath()
    {
        return name.ToString();
    }

    /// <summary>
    /// The name.
    /// </summary>
    public string GetRawPath()
    {
        return name.ToString();
    }

    /// <summary>
    /// Changes the Name to the value given.
    /// </summary>
    /// <param name="name">New Name</param>
    public void SetPath(string name)
    {
        // The name passes through the same normalisation as in the constructors, so leading
        // slashes and drive letters are dropped.
        this.name = new StringBuilder(NormalizeFileName(name, false));
    }

    public void SetUnixMode(int mode)
    {
        this.mode = mode;
    }

    /// <summary>
    /// Gets the LinkName.
    /// </summary>
    public string GetComment()
    {
        return linkName.ToString();
    }

    /// <summary>
    /// The user id.
    /// </summary>
    public int GetUid()
    {
        return this.userId;
    }

    public void SetUid(int userId)
    {
        this.userId = userId;
    }

    /// <summary>
    /// The group id.
    /// </summary>
    public int GetGid()
    {
        return this.groupId;
    }

    public void SetGid(int groupId)
    {
        this.groupId = groupId;
    }

    /// <summary>
    /// Gets the user name
    /// </summary>
    public string GetOwner()
    {
        return this.userName.ToString();
    }

    public void SetOwner(string userName)
    {
        this.userName = new StringBuilder(userName);
    }

    /// <summary>
    /// Gets the group name
    /// </summary>
    public string GetGroup()
    {
        return this.groupName.ToString();
    }

    public void SetGroup(string groupName)
    {
        this.groupName = new StringBuilder(groupName);
    }

    /// <summary>
    /// Set user and group ids.
    /// </summary>
    /// <param name="userId">UID of the user.</param>
    /// <param name="groupId">GID of the group.</param>
    public void SetUidAndGid(int userId, int groupId)
    {
        this.SetUid(userId);
        this.SetGid(groupId);
    }

    /// <summary>
    /// Set user and group names.
    /// </summary>
    /// <param name="userName">User name.</param>
    /// <param name="groupName">Group name</param>
    public void SetOwnerAndGroup(string userName, string groupName)
    {
        this.SetOwner(userName);
        this.SetGroup(groupName);
    }

    public void SetModifiedTime(long time)
    {
        // The argument is in ticks. For example, 50,000,000 ticks becomes 5 seconds.
        this.modTime = time / TimeSpan.TicksPerSecond;
    }

    public void SetModifiedTime(DateTime time)
    {
        this.modTime = (time.Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerSecond;
    }

    public DateTime GetModifiedTime()
    {
        return new DateTime(new DateTime(1970, 1, 1).Ticks + this.modTime * TimeSpan.TicksPerSecond);
    }

    public IStorageItem GetStorageItem()
    {
        return storageFile;
    }

    public int GetUnixMode()
    {
        return mode;
    }

    public long GetSize()
    {
        return this.size;
    }

    public void SetSize(long size)
    {
        this.size = size;
    }

    /// <summary>
    /// Determines if this instance is GNU long name record
    /// </summary>
    /// <returns>true if this instance is long name record</returns>
    public bool IsLongNameEntry()
    {
        // A GNU long-name record needs both the 'L' type flag and the fixed name "././@LongLink".
        return this.typeFlag == LF_GNU_LONGNAME && this.name.ToString().Equals("././@LongLink");
    }

    /// <summary>
    /// returns if this instance describes a directory
    /// </summary>
    /// <returns>true if this instance describes a directory</returns>
    public bool IsDirectory()
    {
        // A stored item's attributes take precedence over the type flag and the name.
        if (storageFile != null)
            return (((storageFile.Attributes & Windows.Storage.FileAttributes.Directory) == Windows.Storage.FileAttributes.Directory));

        if (this.typeFlag == LF_DIR)
            return true;

        if (this.GetPath().EndsWith("/"))
            return true;

        return false;
    }

    /// <summary>
    /// Get File names present in Folder
    /// </summary>
    /// <returns>The entries of the files in the folder</returns>
    public StorageItemEntry[] GetChildren()
    {
        // Entries built from a name or a header, and entries for files, have no children and yield
        // an empty array.
        if (storageFile == null || !(((storageFile.Attributes & Windows.Storage.FileAttributes.Directory) == Windows.Storage.FileAttributes.Directory))
            )
            return new StorageItemEntry[0];

        // This blocks until every child entry has been built, on a thread-pool thread for the same
        // reason as the properties lookup.
        return Task.Run(() => RetriveFilesFormFolderAsync()).Result;
    }

    async Task<StorageItemEntry[]> RetriveFilesFormFolderAsync()
    {
        var folderPathParts = new string[2];
        folderPathParts[0] = storageFile.Path;
        folderPathParts[1] = storageFile.Name;
        var folder = await StorageFolder.GetFolderFromPathAsync(storageFile.Path);
        var allFileAtDir = await folder.GetItemsAsync();
        // One entry per item, in the order GetItemsAsync returns them.
        StorageItemEntry[] tarFiles = new StorageItemEntry[allFileAtDir.Count];
        for (int index = 0; index < allFileAtDir.Count; index++)
        {
            var itemPathParts = new string[2];
            itemPathParts[0] = allFileAtDir[index].Path;
            itemPathParts[1] = allFileAtDir[index].Name;
            var childdirFiles = allFileAtDir[index];
            // Children are built with no base path, so each child name is only the item's own
            // name, not one prefixed by this folder.
            tarFiles[index] = new StorageItemEntry(childdirFiles);
        }
        return tarFiles;
    }

    /// <summary>
    /// Write the header to the byte buffer.
    /// </summary>
    /// <param name="outBuffer">
    /// The output buffer to which to write the header.
    /// </param>
    public void WriteHeader(byte[] outBuffer)
    {
        // The fields are written in fixed order, and each call returns the offset just past its
        // field. ReadHeader must step through the same widths in the same order.
        int offset = 0;

        offset = HeaderCodec.GetNameBytes(this.name, outBuffer, offset, NAMELEN);
        offset = HeaderCodec.GetOctalBytes(this.mode, outBuffer, offset, MODELEN);
        offset = HeaderCodec.GetOctalBytes(this.userId, outBuffer, offset, UIDLEN);
        offset = HeaderCodec.GetOctalBytes(this.groupId, outBuffer, offset, GIDLEN);

        long size = this.size;
        offset = HeaderCodec.GetLongOctalBytes(size, outBuffer, offset, SIZELEN);
        offset = HeaderCodec.GetLongOctalBytes(this.modTime, outBuffer, offset, MODTIMELEN);

        // The checksum field is filled with spaces before summing, because tar defines the
        // checksum over the header with this field as eight-bit spaces. The real value is written
        // over it once every other byte is final.
        int csOffset = offset;
        for (int c = 0; c < CHKSUMLEN; ++c)
        {
            outBuffer[offset++] = (byte) ' ';
        }

        outBuffer[offset++] = this.typeFlag;
        offset = HeaderCodec.GetNameBytes(this.linkName, outBuffer, offset, NAMELEN);
        // The length is one more than the magic text, so a terminating NUL is written after it.
        offset = HeaderCodec.GetNameBytes(this.magic, outBuffer, offset, this.magic.Length + 1);
        offset = HeaderCodec.GetNameBytes(this.userName, outBuffer, offset, UNAMELEN);
        offset = HeaderCodec.GetNameBytes(this.groupName, outBuffer, offset, GNAMELEN);
        offset = HeaderCodec.GetNameBytes(new StringBuilder(string.Empty), outBuffer, offset, DEVLEN);
        offset = HeaderCodec.GetNameBytes(new StringBuilder(string.Empty), outBuffer, offset, DEVLEN);

        // The rest of the block is zeroed so bytes left from an earlier use of the buffer enter
        // neither the checksum nor the output.
        while (offset < outBuffer.Length)
        {
            outBuffer[offset++] = 0;
        }

        // Computed only after padding, because the sum covers the whole buffer.
        long checkSum = HeaderCodec.ComputeCheckSum(outBuffer);
        HeaderCodec.GetCheckSumOctalBytes(checkSum, outBuffer, csOffset, CHKSUMLEN);
    }

    /// <summary>
    /// Parse header information from a header buffer.
    /// </summary>
    /// <param name="header">
    /// The tar entry header buffer to get information from.
    /// </param>
    public void ReadHeader(byte[] header)
    {
        int offset = 0;

        name = HeaderCodec.ParseName(header, offset, NAMELEN);
        offset += NAMELEN;

        mode = (int) HeaderCodec.ParseOctal(header, offset, MODELEN);
        offset += MODELEN;

        userId = (int) HeaderCodec.ParseOctal(header, offset, UIDLEN);
        offset += UIDLEN;

        groupId = (int) HeaderCodec.ParseOctal(header, offset, GIDLEN);
        offset += GIDLEN;

        size = HeaderCodec.ParseOctal(header, offset, SIZELEN);
        offset += SIZELEN;

        modTime = HeaderCodec.ParseOctal(header, offset, MODTIMELEN);
        offset += MODTIMELEN;

        // The stored checksum is skipped and is not compared with the header contents.
        offset += CHKSUMLEN;

        typeFlag = header[offset++];

        linkName = HeaderCodec.ParseName(header, offset, NAMELEN);
        offset += NAMELEN;

        magic = HeaderCodec.ParseName(header, offset, MAGICLEN);
        offset += MAGICLEN;

        userName = HeaderCodec.ParseName(header, offset, UNAMELEN);
        offset += UNAMELEN;

        groupName = HeaderCodec.ParseName(header, offset, GNAMELEN);
        offset += GNAMELEN;

        devMajor = (int) HeaderCodec.ParseOctal(header, offset, DEVLEN);
        offset += DEVLEN;

        devMinor = (int) HeaderCodec.ParseOctal(header, offset, DEVLEN);
    }

    #region Name Name
    /// <summary>
    /// Normalise a file name for use in an archive entry
    /// </summary>
    /// <param name="fileName">file name</param>
    /// <param name="preserveAbsolutePath">if set to <c>true</c> leading slashes are kept</param>
    /// <returns>on windows phones replaces all the backslashes with forward slashes</returns>
    private static string NormalizeFileName(string fileName, bool preserveAbsolutePath)
    {
        string osName = "WinPhone";

        if (osName != null)
        {
            // Convert all File.separators (Windows '\\') to '/' in file Name.
            if (osName.StartsWith("WinPhone"))
            {
                // The length must exceed 2, so a bare "C:" is left as is. "C:\dir\a.txt" loses its
                // drive letter and then becomes "dir/a.txt".
                if (fileName.Length > 2)
                {
                    char ch1 = fileName[0];
                    char ch2 = fileName[1];
                    
                    if (ch2 == ':'
                        && (ch1 >= 'a' && ch1 <= 'z' || ch1 >= 'A' && ch1 <= 'Z'))
                    {
                        fileName = fileName.Substring(2);
                    }
                }
            }
            else if (osName.IndexOf("MAC") > -1)
            {
                int pos = fileName.IndexOf(':');
                if (pos != -1)
                {
                    fileName = fileName.Substring(pos + 1);
                }
            }
        }

        fileName = fileName.Replace('\\', '/');

        // No absolute pathNames
        // Windows (and Posix?) paths can start with "\\NetworkDrive\",
        // so we loop on starting /'s.
        while (!preserveAbsolutePath && fileName.StartsWith("/"))
        { 
            fileName = fileName.Substring(1);
        }

        return fileName;
    }
    #endregion

    #region Instance Fields
    StringBuilder name;
    int mode;
    int userId;
    int groupId;
    long size;
    long modTime;
    byte typeFlag;
    StringBuilder linkName;
    StringBuilder magic;
    StringBuilder userName;
    StringBuilder groupName;
    int devMajor;
    int devMinor;

    /// <summary>
    /// Windows Runtime IStorageItem object
    /// </summary>
    IStorageItem storageFile;
    #endregion Instance Fields

    #region Constants

    // Length of the name and link name fields of a header block
    private const int NAMELEN = 100;

    /**
     * Identifies the next file on the tape as having a long name.
     */
    private const byte LF_GNU_LONGNAME = (byte)'L';

    #endregion Constants
}
