using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Utilities.Encoders;

internal sealed class DigestRunner
{
    public DigestRunner()
    {
    }

    /// <returns>A <c>string</c> representing the hex encoded digest bytes.</returns>
    /// <param name="digestBytes">The digest bytes.</param>
    public static string ToHex(byte[] digestBytes)
    {
        return Hex.ToHexString(digestBytes);
    }

    /// <returns>The completed digest hash.</returns>
    /// <param name="digest">The digest.</param>
    public static byte[] ComputeDigest(IDigest digest)
    {
        // In Bouncy Castle, DoFinal writes the hash and resets the digest, so the same instance
        // can be reused for new data.
        byte[] digestBytes = new byte[digest.GetDigestSize()];
        digest.DoFinal(digestBytes, 0);
        return digestBytes;
    }

    /// <returns>The digest hash after adding the additional bytes.</returns>
    /// <param name="digest">The digest.</param>
    /// <param name="addl">Additional bytes to add to the digest.</param>
    public static byte[] ComputeDigestOfData(IDigest digest, byte[] addl)
    {
        // addl must not be null. Its bytes are appended to whatever the digest already holds
        // before it is finalized.
        digest.BlockUpdate(addl, 0, addl.Length);
        return ComputeDigest(digest);
    }
}
