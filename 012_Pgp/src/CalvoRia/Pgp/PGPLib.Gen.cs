/*
 * Opens a writable stream for a new file in a storage folder given by path, through two nested
 * helpers whose code is identical. Each helper holds a folder path and a file name, and both must
 * be set before CreateOutputStreamAsync runs.
 */
using System;
using System.Threading.Tasks;

using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;

using CalvoRia.Pgp;

using System.IO;
using Windows.Storage;

namespace CalvoRia.Pgp  
{   
public partial class PGPLib   
{ 
   private sealed class PgpFileCreation   
   {
      internal string folderPath;
      internal string fileName;

      internal async Task<Stream> CreateOutputStreamAsync()
      {   
         StorageFolder outputFolder = await StorageFolder.GetFolderFromPathAsync(this.folderPath);
         // The one-argument CreateFileAsync fails if a file of that name already exists, so an
         // existing output is not overwritten.
         StorageFile outputFileStorageFile = await outputFolder.CreateFileAsync(this.fileName);
         // The caller owns the returned stream and must dispose it.
         return await outputFileStorageFile.OpenStreamForWriteAsync();
      }
   }
   
   private sealed class PgpStreamCreation   
   {
      internal string folderPath;
      internal string fileName;

      internal async Task<Stream> CreateOutputStreamAsync()
      {   
         StorageFolder outputFolder = await StorageFolder.GetFolderFromPathAsync(this.folderPath);
         StorageFile outputFileStorageFile = await outputFolder.CreateFileAsync(this.fileName);
         return await outputFileStorageFile.OpenStreamForWriteAsync();
      }
   }
}
}
