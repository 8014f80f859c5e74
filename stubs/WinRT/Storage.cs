// Stand-in for Windows.Storage: StorageFile and StorageFolder over files and folders of the local
// file system (System.IO), their async opens, and transacted writes (written to a temporary file
// beside the target, which replaces the target on commit). Also the System.IO extensions
// OpenStreamForReadAsync/OpenStreamForWriteAsync of WindowsRuntimeStorageExtensions.
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public enum CreationCollisionOption { ReplaceExisting = 1 }

    public sealed class StorageFile
    {
        StorageFile(string path)
        {
            Path = System.IO.Path.GetFullPath(path);
        }

        public string Path { get; private set; }

        public string Name
        {
            get { return System.IO.Path.GetFileName(Path); }
        }

        // ReplaceExisting, the one option used: the file is created empty.
        internal static StorageFile Create(string path)
        {
            File.WriteAllBytes(path, new byte[0]);
            return new StorageFile(path);
        }

        public IAsyncOperation<IInputStream> OpenReadAsync()
        {
            return AsyncInfo.Run(token => Task.Run(() => (IInputStream)new StreamAdapter(File.OpenRead(Path))));
        }

        public IAsyncAction DeleteAsync()
        {
            return AsyncInfo.Run(token => Task.Run(() => File.Delete(Path)));
        }

        public IAsyncOperation<StorageStreamTransaction> OpenTransactedWriteAsync()
        {
            return AsyncInfo.Run(token => Task.Run(() => new StorageStreamTransaction(Path)));
        }
    }

    public sealed class StorageFolder
    {
        readonly string path;

        StorageFolder(string path)
        {
            this.path = path;
        }

        public static IAsyncOperation<StorageFolder> GetFolderFromPathAsync(string path)
        {
            return AsyncInfo.Run(token => Task.Run(() =>
            {
                if (!Directory.Exists(path))
                    throw new DirectoryNotFoundException("The system cannot find the path specified: " + path);
                return new StorageFolder(path);
            }));
        }

        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            return AsyncInfo.Run(token => Task.Run(() => StorageFile.Create(System.IO.Path.Combine(path, desiredName))));
        }
    }

    /// <summary>
    /// The written bytes go to a temporary file beside the target; CommitAsync moves it over the
    /// target, and disposing without a commit drops it, so the target changes only on commit.
    /// </summary>
    public sealed class StorageStreamTransaction : IDisposable
    {
        readonly string target;
        readonly string temp;
        readonly FileStream data;

        internal StorageStreamTransaction(string target)
        {
            this.target = target;
            this.temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            this.data = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite);
            Stream = new StreamAdapter(data);
        }

        public IOutputStream Stream { get; private set; }

        public IAsyncAction CommitAsync()
        {
            return AsyncInfo.Run(token => Task.Run(() =>
            {
                data.Dispose();
                File.Copy(temp, target, true);
                File.Delete(temp);
            }));
        }

        public void Dispose()
        {
            data.Dispose();
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStorageExtensions
    {
        public static Task<Stream> OpenStreamForReadAsync(this global::Windows.Storage.StorageFile windowsRuntimeFile)
        {
            return Task.Run(() => (Stream)new FileStream(windowsRuntimeFile.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        }

        // Opens the file for writing at its start without cutting it short, as the Windows Runtime
        // does. Other opens of the same file are not refused.
        public static Task<Stream> OpenStreamForWriteAsync(this global::Windows.Storage.StorageFile windowsRuntimeFile)
        {
            return Task.Run(() => (Stream)new FileStream(windowsRuntimeFile.Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite));
        }
    }
}
