/*
 * Holds a revocation-key signature subpacket whose body is one class byte, one algorithm byte and
 * then the fingerprint bytes. It can be built from those parts or wrapped around a raw body, and
 * it reads each part back.
 */
using System;
using Org.BouncyCastle.Bcpg;

internal sealed class RevocationKeySubpacket : SignatureSubpacket
{
    /// <summary>
    /// Wraps a body already in wire form. Its length is not checked here, so on a body shorter than
    /// two bytes the getters below fail with index or size errors.
    /// </summary>
    public RevocationKeySubpacket(bool hasCriticalFlag, byte[] data) : base(SignatureSubpacketTag.RevocationKey, hasCriticalFlag, false, data)
    {
    }

    public RevocationKeySubpacket(bool hasCriticalFlag, byte signatureClass, byte keyAlgorithm, byte[] fingerprint) : base(SignatureSubpacketTag.RevocationKey, hasCriticalFlag, false, BuildData(signatureClass, keyAlgorithm, fingerprint))
    {
    }

    private static byte[] BuildData(byte signatureClass, byte keyAlgorithm, byte[] fingerprint)
    {
        // Traced: a 20-byte fingerprint gives a 22-byte body, with the class at index 0, the
        // algorithm at 1 and the fingerprint at 2 to 21.
        byte[] dst = new byte[2 + fingerprint.Length];
        dst[0] = signatureClass;
        dst[1] = keyAlgorithm;
        Array.Copy(fingerprint, 0, dst, 2, fingerprint.Length);
        return dst;
    }

    public byte GetClass()
    {
        return base.GetData()[0];
    }

    public byte GetKeyAlgorithm()
    {
        return base.GetData()[1];
    }

    public byte[] GetKeyData()
    {
        byte[] data = base.GetData();
        // The result is a fresh array of everything after the two leading bytes, so changing it
        // leaves the subpacket's body alone.
        byte[] dst = new byte[data.Length - 2];
        Array.Copy(data, 2, dst, 0, dst.Length);
        return dst;
    }
}
