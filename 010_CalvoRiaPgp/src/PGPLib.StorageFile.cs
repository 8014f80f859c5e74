/*
 * Opens a write stream on a new file inside a folder given by path, through the Windows storage
 * API, as part of the partial PGPLib class.
 */
using System;
using System.IO;
using Org.BouncyCastle.Bcpg.Attr;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace CalvoRia.Pgp
{
    public partial class PGPLib
    {
		private async System.Threading.Tasks.Task<Stream> BuildWritableDocumentStream(string folderName, string fileName)
		{
			StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(folderName);
			// With no collision option given, creation fails if the file already exists rather
			// than overwriting it.
			StorageFile file = await folder.CreateFileAsync(fileName);
			return await file.OpenStreamForWriteAsync();
		}
    }
}
