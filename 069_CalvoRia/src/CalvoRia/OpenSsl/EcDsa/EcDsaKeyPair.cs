
/*
 * Pairs an EcDsaPublicKey with an EcDsaPrivateKey on the KeyPair base. The typed properties cast
 * Public and Private with "as", so they return null if another key type was stored, and generation
 * uses one shared static OpenSslEcDsa.
 */
namespace CalvoRia.OpenSsl.EcDsa
{
    public class EcDsaKeyPair : KeyPair
    {

        public EcDsaKeyPair(EcDsaPublicKey pub, EcDsaPrivateKey priv)
            : base(pub, priv)
        {
            Public = pub;
            Private = priv;
        }

        private static OpenSslEcDsa openSslEdDsa = new OpenSslEcDsa();

        public EcDsaPublicKey PublicEdDsa
        {
            get { return Public as EcDsaPublicKey; }
            set { Public = value; }
        }

        public EcDsaPrivateKey PrivateEdDsa
        {
            get { return Private as EcDsaPrivateKey; }
            set { Private = value; }
        }

        public static EcDsaKeyPair GenerateKeyPair(EcCurve curve)
        {
            return openSslEdDsa.GenerateEcDsaKeyPair(curve);
        }
    }
}
