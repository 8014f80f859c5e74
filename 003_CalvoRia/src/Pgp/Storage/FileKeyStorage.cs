/*
 * Keeps key data in one file named by FileName, which can be changed between calls. GetInputStream
 * opens that file for reading, and Store rewrites it from a stream in 4 KB chunks.
 */
using System.IO;

namespace CalvoRia.Pgp.Storage
{
    public class FileKeyStorage : IKeyStorage
    {
        private static int BUFFER_SIZE = 4 * 1024;

        public string FileName { get; set; }
        public Stream GetInputStream()
        {
            FileInfo info = new FileInfo(this.FileName);
            // A missing file and an empty file both give null rather than a stream, so callers
            // must check for null.
            if (!info.Exists || info.Length == 0)
            {
                return null;
            }
            return info.OpenRead();
        }

        public void Store(Stream dataStream, int dataLength)
        {
            // File.Create replaces any existing file, so earlier key data is lost even if the copy
            // then fails.
            using (Stream fileOutStream = File.Create(this.FileName))
            {
                byte[] buffer = new byte[BUFFER_SIZE];

                int read = -1;

                // Copying stops only when Read returns 0, at the end of the source stream.
                while ((read = dataStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    fileOutStream.Write(buffer, 0, read);
                }
            }
        }

        public FileKeyStorage(string fileName)
        {
            this.FileName = fileName;
        }
    }
}
