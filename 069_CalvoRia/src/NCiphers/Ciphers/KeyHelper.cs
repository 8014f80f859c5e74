namespace NCiphers.Ciphers
{
    /// <summary>
    /// Held by <see cref="BaseCipher"/>; nothing calls a member of it.
    /// </summary>
    internal class KeyHelper
    {
    }
}
