using System;

namespace CalvoRia.OpenSsl
{
    /// <summary>
    /// Contains both public and  private key of the key pair
    /// </summary>
    public class KeyPair
    {

        /// <summary>
        /// Construct a key-pair from two keys
        /// </summary>
        /// <param name="pub">Public key</param>
        /// <param name="priv">Private key</param>
        public KeyPair(PublicKey pub, PrivateKey priv)
        {
            // Neither key is checked for null, so a public-only pair can be built by passing null
            // for priv.
            Public = pub;
            Private = priv;
        }

        /// <summary>
        /// Constructs a key-pair using key-pair loaded from an X509 certificate.
        /// The X509 cert must have a private key
        /// </summary>
        /// <param name="cert">X509 certificate with private key</param>
        public KeyPair(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        {
            // Only the public key is always loaded; Private is set below only when the certificate
            // carries a private key, otherwise it stays null.
            Public = PublicKey.Load(cert.PublicKey);
            if (cert.HasPrivateKey)
            {
                Private = PrivateKey.Load(cert.PrivateKey);
            }
        }

        /// <summary>
        /// Construct a key-pair from a .NET AsymmetricAlgorithm key-pair
        /// </summary>
        /// <param name="asymmetricAlg">.NET AsymmetricAlgorith, for example RsaCryptoProvider, ec2m384 </param>
        public KeyPair(System.Security.Cryptography.AsymmetricAlgorithm asymmetricAlg)
        {
            // Unlike the certificate constructor, this one always assigns both halves, so the
            // algorithm object must hold a private key that can be exported.
            Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair keyPair = Org.BouncyCastle.Security.DotNetUtilities.GetKeyPair(asymmetricAlg);

            this.Public = PublicKey.FromBouncyCastleKey(keyPair.Public);
            this.Private = PrivateKey.FromBouncyCastleKey(keyPair.Private);
        }

        private PublicKey pub;
        /// <summary>
        /// Public key of the key pair
        /// </summary>
        public PublicKey Public
        {
            get
            {
                return pub;
            }
            set
            {
                pub = value;
            }
        }

        private PrivateKey priv;
        /// <summary>
        /// Private key of the key pair
        /// </summary>
        public PrivateKey Private
        {
            get
            {
                return priv;
            }
            set
            {
                priv = value;
            }
        }

        /// <summary>
        /// Checks whether the keypair has private key 
        /// </summary>
        public bool HasPrivate
        {
            get
            {
                // This only checks for null; the Private setter also accepts null, so the result
                // can change after construction.
                return Private != null;
            }
        }


        /// <summary>
        /// Generates a new KeyPair with givens algorithtm and key-length
        /// </summary>
        /// <param name="algorithm">KeyAlgorithm to be used</param>
        /// <param name="keyLength">Length of the key buffer</param>
        /// <returns><c>KeyPair</c> object, that contains both public (<c>PublicKey</c>) and private (<c>PrivateKey</c>) key.</returns>
        public static KeyPair GenerateKeyPair(KeyAlgorithm algorithm, KeyLength keyLength)
        {
            // keyLength is passed unchanged to the chosen generator.
            switch (algorithm)
            {
                case KeyAlgorithm.Rsa:
                    return Rsa.RsaKeyPair.GenerateKeyPair(keyLength);
                case KeyAlgorithm.Dsa:
                    Dsa.OpenSslDsa dsaEngine = new Dsa.OpenSslDsa();
                    return dsaEngine.GenerateDsaKeyPair(keyLength);
                case KeyAlgorithm.Dh:
                    Dh.OpenSslDh dhEngine = new Dh.OpenSslDh();
                    return dhEngine.GenerateDhKeyPair(keyLength);                
                default:
                    // Any other KeyAlgorithm value throws, with the value's name as the message.
                    throw new NotSupportedException(algorithm.ToString());
            }
        } 
    }
}
