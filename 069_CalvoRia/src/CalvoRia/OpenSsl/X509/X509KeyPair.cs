/*
 * Groups a public key, an optional private key and a certificate together with its chain. It can
 * fill all three from a .NET X509Certificate2 by loading the keys and converting the certificate
 * and each chain element to BouncyCastle-backed Certificate objects.
 */
namespace CalvoRia.OpenSsl.X509
{
    using System;

    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.Security.Certificates;
    using Org.BouncyCastle.Pkix;
    using System.Security.Cryptography.X509Certificates;
    using PublicKey = CalvoRia.OpenSsl.PublicKey;

    public class X509KeyPair
    {
        private PublicKey _publicKey;
        private PrivateKey _privateKey;
        private Certificate _certificate;


        public X509KeyPair ()
        {
        }

        /// <summary>
        /// Private stays null when cert has no private key, and HasPrivate reports exactly that.
        /// </summary>
        public X509KeyPair (X509Certificate2 cert)
        {
            this.Public = PublicKey.Load (cert.PublicKey);

            if (cert.HasPrivateKey)
            {
                this.Private = PrivateKey.Load (cert.PrivateKey);
            }

            Org.BouncyCastle.X509.X509Certificate bcCert = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate (cert);

            this.Certificate = new Certificate (bcCert);

            X509Chain tmpChain = new X509Chain ();
            tmpChain.Build (cert);

            // Each element that X509Chain.Build placed in ChainElements is wrapped and appended to
            // the certificate's chain list. ChainElements begins with cert itself, so the leaf
            // also appears as the first chain item.
            X509ChainElementEnumerator enumerator = tmpChain.ChainElements.GetEnumerator ();

            while (enumerator.MoveNext ())
            {
                Certificate chainElement = new Certificate (Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate (enumerator.Current.Certificate));
                this.Certificate.AddCertificateChainItem (chainElement);
            }
        }

        public PublicKey Public
        {
            get { return this._publicKey; }
            set { this._publicKey = value; }
        }

        public PrivateKey Private
        {
            get { return this._privateKey; }
            set { this._privateKey = value; }
        }

        public Certificate Certificate
        {
            get { return this._certificate; }
            set { this._certificate = value; }
        }

        public Boolean HasPrivate
        {
            get { return this.Private != null; }
        }
    }
}
