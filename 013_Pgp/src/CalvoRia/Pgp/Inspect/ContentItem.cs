using System;
using Org.BouncyCastle.Bcpg;
using CalvoRia.Pgp.Exceptions;
using Org.BouncyCastle.Bcpg.OpenPgp;


namespace CalvoRia.Pgp.Inspect {
  /// <summary>
  /// Represents a Content item in an Encrypted PGP packet.
  /// Each item has a file name and a modification time
  /// </summary>
  public class ContentItem {
    /// <summary>
    /// Set only from within the library; the public properties below are read-only.
    /// </summary>
    internal string fileName;
    internal DateTime modificationTime;
    internal bool isDirectory;

    /// <summary>
    /// Items made with this constructor are always files, never directories.
    /// </summary>
    internal ContentItem(string fileName, DateTime modificationTime) : this(fileName, modificationTime, false) {
    }

    internal ContentItem(string fileName, DateTime modificationTime, bool isDirectory) {
      this.fileName = fileName;
      this.modificationTime = modificationTime;
      this.isDirectory = isDirectory;
    }

    /// <summary>
    /// Gets the file name of the item
    /// </summary>
    /// <value>A string value that represents the file name</value>
    public string FileName {
      get {
        return fileName;
      }
    }

    /// <summary>
    /// Gets the modification time of the item
    /// </summary>
    /// <value>The modification time, the time should be GMT</value>
    public DateTime ModificationTime {
      // Returned as stored; its DateTimeKind is not checked here.
      get {
        return modificationTime;
      }
    }



    /// <summary>
    /// Gets a value indicating whether this item is a file or a directory.
    /// </summary>
    /// <value><c>true</c> if this item is directory; otherwise, <c>false</c>.</value>
    public bool IsDirectory {
      get {
        return isDirectory;
      }
    }
  }
}
