/*
 * Copies one stream into another through a single reused buffer of chunkSize bytes until a read
 * returns zero; CopyStream uses 4096-byte chunks.
 */
using System.IO;

internal static class StreamExtensions
{
    public static void CopyStreamInChunks(this Stream source, Stream destination, int chunkSize)
    {
        byte[] buffer = new byte[chunkSize];
        int read;
        while ((read = source.Read(buffer, 0, chunkSize)) > 0)
        {
            destination.Write(buffer, 0, read);
        }
    }

    public static void CopyStream(this Stream source, Stream destination)
    {
        CopyStreamInChunks(source, destination, 4096);
    }
}
