using System.IO;
using System.IO.Compression;

namespace Watchman
{
    public static class GZip
    {
        /// <summary>
        /// Unpacks a gzip file that holds a folder: for each file its relative path (a
        /// length-prefixed string, '\' or '/' between folders), its length (Int64) and its bytes.
        /// </summary>
        public static void DecompressToDirectory(string compressedFile, string directory)
        {
            using (BinaryReader reader = new BinaryReader(new GZipStream(File.OpenRead(compressedFile), CompressionMode.Decompress)))
            {
                while (true)
                {
                    string name;
                    try { name = reader.ReadString(); }
                    catch (EndOfStreamException) { break; }

                    string path = Path.Combine(directory, name.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, reader.ReadBytes((int)reader.ReadInt64()));
                }
            }
        }
    }
}
