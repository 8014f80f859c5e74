using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CalvoRia.Tar
{
    /// <summary>
    /// Reads the entries of a tar archive written by TarWriter (GNU long names included).
    /// </summary>
    internal class TarReader
    {
        private Stream inStream;
        private byte[] record = new byte[512];
        private long pending;
        private TarEntry current;

        public TarReader(Stream inStream)
        {
            this.inStream = inStream;
        }

        public TarEntry Current
        {
            get { return current; }
        }

        /// <summary>
        /// Moves to the next entry, skipping any unread data of the current one.
        /// </summary>
        public bool MoveNext()
        {
            CopyData(Stream.Null);
            string longName = null;
            while (true)
            {
                if (!ReadRecord() || Array.TrueForAll(record, b => b == 0))
                    return false;
                current = new TarEntry((byte[])record.Clone());
                pending = current.IsDirectory ? 0 : current.getSize();
                if (!current.isGNULongNameEntry())
                    break;
                MemoryStream name = new MemoryStream();
                CopyData(name);
                longName = Encoding.UTF8.GetString(name.ToArray()).TrimEnd('\0');
            }
            if (longName != null)
                current.setName(longName);
            return true;
        }

        /// <summary>
        /// Writes every entry under folderName and returns the paths of the files written.
        /// </summary>
        public string[] ExtractAll(string folderName)
        {
            List<string> files = new List<string>();
            while (MoveNext())
            {
                string path = Path.Combine(folderName, current.getName().Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar));
                if (current.IsDirectory)
                {
                    Directory.CreateDirectory(path);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (FileStream fOut = File.Create(path))
                {
                    CopyData(fOut);
                }
                File.SetLastWriteTime(path, current.getModTime());
                files.Add(path);
            }
            return files.ToArray();
        }

        private void CopyData(Stream output)
        {
            long size = pending;
            while (size > 0)
            {
                if (!ReadRecord())
                    throw new IOException("unexpected end of tar archive");
                int n = (int)Math.Min(size, record.Length);
                output.Write(record, 0, n);
                size -= n;
            }
            pending = 0;
        }

        private bool ReadRecord()
        {
            int total = 0;
            while (total < record.Length)
            {
                int n = inStream.Read(record, total, record.Length - total);
                if (n <= 0)
                    return false;
                total += n;
            }
            return true;
        }
    }
}
