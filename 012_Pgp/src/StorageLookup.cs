/*
 * Lists the subfolders and files of a WinRT storage folder and checks by exact name whether one
 * exists, blocking the caller until the asynchronous listing finishes.
 */
using System;
using System.Threading.Tasks;using System.Linq;
using System.Collections.Generic;
using Windows.Storage;
using Windows.Storage.Search;

internal sealed class StorageLookup
{

    public static async Task<IReadOnlyList<StorageFolder>> ListFoldersAsync(StorageFolder folder)
    {
        return await folder.GetFoldersAsync(CommonFolderQuery.DefaultQuery).AsTask().ConfigureAwait(false);
    }

    public static async Task<IReadOnlyList<StorageFile>> ListFilesAsync(StorageFolder folder)
    {
        return await folder.GetFilesAsync(CommonFileQuery.OrderByName).AsTask().ConfigureAwait(false);
    }

    /// <summary>
    /// Blocks on Result; ConfigureAwait(false) lets the listing finish without returning to the
    /// caller's context. Names match with case-sensitive ordinal comparison.
    /// </summary>
    public static Boolean ContainsFolder(StorageFolder folder, String nestedFolder)
    {
        var folders = ListFoldersAsync(folder).Result;

        var one = folders.FirstOrDefault( f => f.Name == nestedFolder );

        return !Object.Equals(one, null);
    }

    public static Boolean ContainsFile(StorageFolder folder, String nestedFolder)
    {
        var files = ListFilesAsync(folder).Result;

        var one = files.FirstOrDefault( f => f.Name == nestedFolder );

        return !Object.Equals(one, null);
    }
}
