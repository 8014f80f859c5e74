using System.IO;
using System.Collections.Generic;
internal static class StringDecoder
{
    private static BinaryReader reader;
    private static byte[] data;
    private static short key;
    private static int offset;
    private static byte[] buffer;
	
    /// <summary>
    /// Decoded strings are kept by integer id; 408 is only the starting capacity.
    /// </summary>
    private static readonly Dictionary<int, string> cache = new Dictionary<int, string>(408);

    /// <summary>
    /// The project's string resolver under this name: returns the hidden string with the given id.
    /// </summary>
    internal static string q(int id) {
        return StringResolver.ya(id);
    }
}
