using System;
using System.Collections.Generic;
using System.IO;
using Windows.Storage;
using System.Threading.Tasks;


internal sealed partial class FolderEnumerator 
   {

   public async Task Extract
      (
      StorageItemEntry file,
      string outputPath
      )
      {
      // A folder adds its subfolders first and then its files, each under the output path extended
      // by the folder's name.
      if (file.hi().IsOfType(StorageItemTypes.Folder))
         {
         this.a(file);

         StorageFolder outputFolder = await StorageFolder.GetFolderFromPathAsync(file.hi().Path);
         string newOutputPath = Path.Combine(outputPath, outputFolder.Name);

         IReadOnlyList<StorageFolder> allDirs = await outputFolder.GetFoldersAsync();
         foreach (StorageFolder dir in allDirs)
            {
                // Subfolders with this one name are skipped, along with everything beneath them.
                if (dir.Name.Equals( ResourceStrings.a(881132710)) == false)
                {
                    StorageItemEntry subItem = new StorageItemEntry(dir, newOutputPath);
                    this.Extract(subItem, newOutputPath);
                }
               
            }

         IReadOnlyList<StorageFile> allFiles = await outputFolder.GetFilesAsync();
         foreach (StorageFile currFile in allFiles)
            {
            this.Extract(new StorageItemEntry(currFile, newOutputPath), newOutputPath);
            }

         // Each opening call on a folder or file is paired with this closing call.
         this.c();
         }
      else
         {
         this.a(file);
         StorageFile storafeFile = (StorageFile)file.hi();
         // The file's contents are read through a stream that is disposed once they have been
         // added.
         using (Stream outputStream = await storafeFile.OpenStreamForReadAsync())
            {
            this.a(outputStream);
            }
         this.c();
         }
      }
   }
