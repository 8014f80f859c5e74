/*
 * Writes a sequence of entries into a storage folder, creating subfolders and files, and returns
 * the paths it recorded. WriteEntriesAsync advances with hu() and reads the current entry from
 * hs(). Each name is checked by IsRelativeEntryName before anything is created for it, and file
 * content is written by a(stream).
 */
using System;
using System.Collections;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;

internal sealed partial class FolderTreeWriter
   {
   internal async Task<string[]> WriteEntriesAsync(StorageFolder outputFolder)
      {
      IList writtenFiles = PgpHelper.NewList();
      while (this.hu())
         {
         if (!IsRelativeEntryName(this.hs().b()))
            {
            // Throwing here ends the loop, so entries already written stay on disk and no array is
            // returned.
            throw new IOException("Entry name points outside the output folder: " + this.hs().b());
            }
         if (this.hs().ho())
            {
            if (!StorageLookup.ContainsFolder(outputFolder, this.hs().b()))
               {
               await outputFolder.CreateFolderAsync(this.hs().b());
               }
            writtenFiles.Add(Path.Combine(outputFolder.Path, this.hs().a()));
            }
         else
            {
            string outputFile = Path.Combine(outputFolder.Path, this.hs().b());
            string fileName = Path.GetFileName(outputFile);
            string directory = outputFile.Remove(outputFile.Length - fileName.Length, fileName.Length);
            if (!StorageLookup.ContainsFolder(outputFolder, directory))
               {
               await outputFolder.CreateFolderAsync(directory);
               }

            StorageFile outputStorageFile = await outputFolder.CreateFileAsync(outputFile);
            using (Stream outputStream = await outputStorageFile.OpenStreamForWriteAsync())
               {
               this.a(outputStream);
               }
            writtenFiles.Add(outputFile);
            }
         }
      return PgpHelper.ListToArray<string>(writtenFiles);
      }

   private static bool IsRelativeEntryName(string name)
      {
      if (name == null)
         {
         return true;
         }
      if (Path.IsPathRooted(name))
         {
         return false;
         }
      // Both separators are checked and each segment is trimmed, so "a/../b" and "a\ .. \b" are
      // rejected while "a/..b" passes.
      foreach (string segment in name.Split('/', '\\'))
         {
         if (segment.Trim() == "..")
            {
            return false;
            }
         }
      return true;
      }
   }
