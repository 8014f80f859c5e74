/*
 * Read-only record of one entry's name, modification time and directory flag, filled by internal
 * constructors and exposed through getters.
 */
using System;

namespace CalvoRia.Pgp.Inspect
{
    public class ContentItem
    {
        internal string FileNameValue;

        internal DateTime ModificationTimeValue;

        internal bool IsDirectoryFlag;

        /// <summary>
        /// The two-argument form treats the entry as a file, passing false for the directory flag.
        /// </summary>
        internal ContentItem(string FileName, DateTime ChangeDate) : this(FileName, ChangeDate, false)
        {
            
        }

        internal ContentItem(string FileName, DateTime ChangeDate, bool directory)
        {
            this.FileNameValue = FileName;
            this.ModificationTimeValue = ChangeDate;
	        this.IsDirectoryFlag = directory;
        }

	    public string FileName
	    {
		    get
		    {
			    return FileNameValue;
		    }
	    }

	    /// <summary>
	    /// The stored DateTime is converted implicitly to DateTimeOffset on each read.
	    /// </summary>
	    public DateTimeOffset ModificationTime
	    {
		    get
		    {
			    return ModificationTimeValue;
		    }
	    }

	    public bool IsDirectory
	    {
		    get
		    {
			    return IsDirectoryFlag;
		    }
	    }
    }
}
