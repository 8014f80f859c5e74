/*
 * Holds a revocation-reason subpacket whose body is one reason byte followed by a UTF-8
 * description. It can be built from a reason and text or wrapped around a raw body, and it decodes
 * both parts back.
 */
using System;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Utilities;

internal sealed class RevocationReasonSubpacket : SignatureSubpacket
{
    public RevocationReasonSubpacket(bool critical, byte reason, string description) : base(SignatureSubpacketTag.RevocationReason, critical, false, BuildData(reason, description))
    {
    }

    public RevocationReasonSubpacket(bool hasCriticalFlag, byte[] data) : base(SignatureSubpacketTag.RevocationReason, hasCriticalFlag, false, data)
    {
    }

    private static byte[] BuildData(byte reason, string description)
    {
        // Traced: reason 3 with description "ab" gives the three-byte body {3, 0x61, 0x62}. An
        // empty description leaves only the reason byte, which GetText turns back into an empty
        // string.
        byte[] buffer = Strings.ToUtf8ByteArray(description);
        byte[] dst = new byte[1 + buffer.Length];
        dst[0] = reason;
        Array.Copy(buffer, 0, dst, 1, buffer.Length);
        return dst;
    }

    public byte GetReason()
    {
        return base.GetData()[0];
    }

    public string GetText()
    {
        byte[] data = base.GetData();
        // A body of just the reason byte has no description. An empty body throws in GetReason.
        if (data.Length == 1)
        {
            return string.Empty;
        }
        // Everything after the reason byte is copied out and decoded as UTF-8.
        byte[] dst = new byte[data.Length - 1];
        Array.Copy(data, 1, dst, 0, dst.Length);
        return Strings.FromUtf8ByteArray(dst);
    }
}
