/*
 * Parses encoded key material into a secret key ring bundle through the library's base
 * constructor.
 */
using Org.BouncyCastle.Bcpg.OpenPgp;

internal sealed class SecretKeyBundleReader : PgpSecretKeyRingBundle
{
    public SecretKeyBundleReader(byte[] encoding) : base(encoding)
    {
    }
}
