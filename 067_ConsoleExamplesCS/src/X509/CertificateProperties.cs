/*
 * Loads my.cert and reads its serial number, thumbprint, key identifiers, names, validity dates,
 * public key, URL extensions and key usages into locals, printing only the key usages.
 */
using System;

using CalvoRia.OpenSsl.X509;

namespace ConsoleExamplesCS.X509
{
    public class CertificateProperties
    {
        public void Demo()
        {
            // read certificate
            Certificate certificate = Certificate.Load("my.cert");

            // get basic properties
            string serialNumber = certificate.SerialNumber;
            string thumbprint = certificate.GetThumbprint();
            string skid = certificate.GetSubjectKeyIdentifier();
            string akid = certificate.GetAuthorityKeyIdentifier();
            // Subject and Issuer are each read twice: once for the CommonName alone and once
            // through ToString.
            string subjectCN = certificate.Subject.CommonName;
            string issuerCN = certificate.Issuer.CommonName;
            string subject = certificate.Subject.ToString();
            string issuer = certificate.Issuer.ToString();
            bool validNow = certificate.IsValidNow;
            DateTime validTo = certificate.ValidTo;
            DateTime validFrom = certificate.ValidFrom;
            bool isSelfSigned = certificate.IsSelfSigned();

            // get the public key
            CalvoRia.OpenSsl.PublicKey pk = certificate.SubjectPublicKey;

            // get X509 v.3 Extensions 
            string urlOfCA = certificate.GetUrlOfCACertificate();
            string urlOfCP = certificate.GetUrlOfCertificatePolicies();
            string urlOfCRL = certificate.GetUrlOfCrlList();
            string urlOfOcsp = certificate.GetUrlOfOcsp();

            // get key usages
            KeyUsages[] keyUsages = certificate.GetKeyUsages();
            // isValid is true only when at least one key usage is listed, so an empty array gives
            // false.
            bool isValid = (keyUsages.Length > 0);
            // Each usage is printed on its own line under its enum name.
            foreach (KeyUsages j in keyUsages)
            {
                Console.WriteLine(j);
            }
        }
    }
}
