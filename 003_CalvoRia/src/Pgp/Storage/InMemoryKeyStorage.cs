/*
 * Storage that keeps nothing: Store discards its input and GetInputStream always returns null.
 */
using System.IO;

namespace CalvoRia.Pgp.Storage
{
    public class InMemoryKeyStorage : IKeyStorage
    {
        public Stream GetInputStream()
        {
            return null;
        }

        public void Store(Stream dataStream, int dataLength)
        {
        }
    }
}
