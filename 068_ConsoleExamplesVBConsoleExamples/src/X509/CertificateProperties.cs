/*
 * Loads a certificate from my.cert, reads its identity, validity, key and distribution-point
 * properties into locals, then prints each of its key usages as an integer.
 */
using System;
using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.X509;

namespace ConsoleExamplesVB.ConsoleExamplesVB.X509
{
    public class CertificateProperties
    {
        public CertificateProperties()
        {
        }

        public void Demo()
        {
            // load the certificate
            Certificate ca = Certificate.Load("my.cert");

            String serial = ca.SerialNumber;
            String fingerprint = ca.GetThumbprint();
            String ski = ca.GetSubjectKeyIdentifier();
            String aki = ca.GetAuthorityKeyIdentifier();

            String commonNameSubject = ca.Subject.CommonName;
            String commonNameIssuer = ca.Issuer.CommonName;
            String subject = ca.Subject.ToString();
            String issuer = ca.Issuer.ToString();

            bool validNow = ca.IsValidNow;
            DateTime validTo = ca.ValidTo;
            DateTime validFrom = ca.ValidFrom;

            bool isSelfSigned = ca.IsSelfSigned();

            // The subject's public key comes back as a PublicKey object, the same type that the
            // key demos load and save.
            PublicKey publicKey = ca.SubjectPublicKey;

            String aiaCaCertLink = ca.GetUrlOfCACertificate();
            String aiaPolicyLink = ca.GetUrlOfCertificatePolicies();
            String cdpCrlLink = ca.GetUrlOfCrlList();
            String ocspUrl = ca.GetUrlOfOcsp();

            KeyUsages[] uses = ca.GetKeyUsages();

            // Returning early here only skips an empty loop, since a foreach over an empty array
            // prints nothing.
            if (uses.Length == 0)
                // no key usages are set
                return;

            foreach (KeyUsages use in uses)
            {
                // The cast prints each enum member's numeric value rather than its name.
                Console.WriteLine((int)use);
            }
        }
    }
}
