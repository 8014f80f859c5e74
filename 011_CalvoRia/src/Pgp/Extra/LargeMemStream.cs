using System.IO;

namespace CalvoRia.Pgp.Extra
{
    /// <summary>
    /// In-memory buffer for temporary data (armored text, text files being re-lined).
    /// </summary>
    internal class LargeMemStream : MemoryStream
    {
    }
}
