using System;


namespace CalvoRia.Pgp.Inspect
{
	/// <summary>
	/// Represents entry of PGP encrypted file/content. Instances are build by
	/// calling <code>GetContentInformation</code> method of Inspector instance.
	/// </summary>
	/// <seealso cref="CalvoRia.Pgp.Inspector"/>
	public class ContentItem
	{
		internal string fileName;
		internal DateTime modificationDate;
		internal bool directory = false;

		/// <summary>
		/// Entries built this way are always files, never directories.
		/// </summary>
		internal ContentItem(string fileName, DateTime modificationDate)
				: this(fileName, modificationDate, false)
		{}

		internal ContentItem(string fileName, DateTime modificationDate, bool directory)
		{
			this.fileName = fileName;
			this.modificationDate = modificationDate;
			this.directory = directory;
		}

        /// <summary>
        /// Gets the name of encrypted file or directory
        /// </summary>
        public string FileName
        {
            get
            {
                return fileName;
            }
        }

        /// <summary>
        /// Gets the time of last modification of encrypted file or directory
        /// </summary>
        public DateTimeOffset ModificationTime
        {
            get
            {
                // Implicit conversion depends on the DateTime kind. Utc gives a zero offset, while
                // Local or Unspecified gets the machine's local offset.
                return modificationDate;
            }
        }

        /// <summary>
        /// Determines if the content item is a directory
        /// </summary>
        public bool IsDirectory
        {
            get
            {
                return directory;
            }
        }
	}
}
