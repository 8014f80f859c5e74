using System;
using System.IO;
using System.Text;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.IO;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO;

namespace CalvoRia.BC
{
    /// <summary>
    /// PgpObjectFactory that also reads the PGP 2.x password encrypted form (a bare symmetrically
    /// encrypted packet) and, while loading keys, reports packets it cannot read as
    /// UnknownKeyPacketsException so the rings read so far can be kept.
    /// </summary>
    internal class PgpObjectFactory2 : PgpObjectFactory
    {
        private readonly BcpgInputStream bcpgIn;

        public PgpObjectFactory2(Stream inputStream) : this(inputStream as BcpgInputStream ?? new BcpgInputStream(inputStream)) { }

        private PgpObjectFactory2(BcpgInputStream bcpgIn) : base(bcpgIn)
        {
            this.bcpgIn = bcpgIn;
        }

        public bool LoadingKey { get; set; }

        public new PgpObject NextPgpObject()
        {
            if (bcpgIn.NextPacketTag() == PacketTag.SymmetricKeyEncrypted)
                return new Pgp2xPbeEncryptedData(bcpgIn);
            try
            {
                return base.NextPgpObject();
            }
            catch (IOException e)
            {
                if (LoadingKey)
                    throw new UnknownKeyPacketsException(e.Message, e);
                throw;
            }
        }
    }

    /// <summary>
    /// Thrown while loading keys when the stream holds packets that are no readable key ring.
    /// </summary>
    internal class UnknownKeyPacketsException : IOException
    {
        public UnknownKeyPacketsException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// A message encrypted with a password the PGP 2.x way: IDEA in OpenPGP CFB mode, keyed with
    /// the MD5 digest of the password, without a session key packet.
    /// </summary>
    internal class Pgp2xPbeEncryptedData : PgpEncryptedDataList
    {
        public Pgp2xPbeEncryptedData(BcpgInputStream bcpgIn) : base(bcpgIn) { }

        public Stream GetDataStream(char[] passPhrase)
        {
            InputStreamPacket data = (InputStreamPacket)typeof(PgpEncryptedDataList)
                .GetField("m_data", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(this);
            byte[] key = DigestUtilities.CalculateDigest("MD5", Encoding.UTF8.GetBytes(passPhrase));
            IBufferedCipher cipher = CipherUtilities.GetCipher("IDEA/OPENPGPCFB/NOPADDING");
            cipher.Init(false, new ParametersWithIV(ParameterUtilities.CreateKeyParameter("IDEA", key), new byte[8]));
            Stream clear = new CipherStream(data.GetInputStream(), cipher, null);
            byte[] prefix = new byte[10];
            Streams.ReadFully(clear, prefix);
            if (prefix[6] != prefix[8] || prefix[7] != prefix[9])
                throw new PgpDataValidationException("quick check failed.");
            return clear;
        }
    }

    /// <summary>
    /// Public key ring bundle made from an X.509 certificate.
    /// </summary>
    internal class PgpPublicKeyRingBundleX509 : PgpPublicKeyRingBundle
    {
        public PgpPublicKeyRingBundleX509(byte[] encoding) : base(encoding) { }
    }

    /// <summary>
    /// Secret key ring bundle made from a PKCS#12 store.
    /// </summary>
    internal class PgpSecretKeyRingBundleX509 : PgpSecretKeyRingBundle
    {
        public PgpSecretKeyRingBundleX509(byte[] encoding) : base(encoding) { }
    }
}
