/*
 * Issues X.509 certificates signed by the CA certificate and private key held in the instance,
 * using BouncyCastle generators. The constructor stores the CA certificate and key and copies the
 * certificate's subject into CAProperties, which becomes the issuer name of every issued
 * certificate. The CreateCertificate overloads lead into two worker forms. Each worker picks an
 * ECDSA or RSA SHA-256 signer from the CA key type, fills in the issuer, subject and public key
 * from the CSR, and adds an authority key identifier, basic constraints, and optional key usage
 * and subject alternative names. Each then adds the access, policy and CRL extensions built from
 * the URL properties. The static parsers read "name = value" lines of extension-file text into the
 * arrays those overloads accept.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using Org.BouncyCastle.X509.Extension;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Asn1.X509;


namespace CalvoRia.OpenSsl.X509
{
    /// <summary>
    /// Holds the signing CA's certificate, key and issuer name, plus the URLs written into issued
    /// certificates. All of these are plain settable properties with no validation, so a change
    /// affects only certificates issued after it.
    /// </summary>
    public class CertificateAuthority
    {
        /// <summary>
        /// OCSP responder URL. When it is null or empty, SetCaInfoExtension leaves the OCSP entry
        /// out of Authority Information Access.
        /// </summary>
        private string _urlOfOcsp;
        /// <summary>
        /// CRL location. When it is non-empty, every issued end-entity certificate gets a CRL
        /// Distribution Points extension holding this single URI.
        /// </summary>
        private string _urlOfCrlList;
        /// <summary>
        /// URL of the CA's own certificate, written as the caIssuers entry of Authority Information
        /// Access.
        /// </summary>
        private string _urlOfCACertificate;
        /// <summary>
        /// CPS URL, added as a qualifier of an anyPolicy entry in the Certificate Policies
        /// extension.
        /// </summary>
        private string _urlOfCertificatePolicies;

        private Certificate _certificate;

        /// <summary>
        /// Issuer name stamped on issued certificates. It starts as the CA certificate's subject
        /// but can be set on its own, so it can come to differ from CACertificate.
        /// </summary>
        private X509Name _properties;
        private PrivateKey _privateKey;

        /// <summary>
        /// Performs no null checks and does not check that the key matches the certificate's public
        /// key. A null caCertificate throws when its Subject is read.
        /// </summary>
        public CertificateAuthority(Certificate caCertificate, PrivateKey caPrivateKey)
        {

            this.CACertificate = caCertificate;
            this.CAPrivateKey = caPrivateKey;
            // The issuer name must equal the subject of CACertificate for relying parties to chain
            // issued certificates to it.
            this.CAProperties = caCertificate.Subject;
        }

        public string UrlOfOcsp
        {
            get
            {
                return _urlOfOcsp;
            }
            set
            {
                _urlOfOcsp = value;
            }
        }
        public string UrlOfCrlList
        {
            get
            {
                return _urlOfCrlList;
            }
            set
            {
                _urlOfCrlList = value;
            }
        }
        public string UrlOfCACertificate
        {
            get
            {
                return _urlOfCACertificate;
            }
            set
            {
                _urlOfCACertificate = value;
            }
        }
        public string UrlOfCertificatePolicies
        {
            get
            {
                return _urlOfCertificatePolicies;
            }
            set
            {
                _urlOfCertificatePolicies = value;
            }
        }
        public Certificate CACertificate
        {
            get
            {
                return _certificate;
            }
            set
            {
                _certificate = value;
            }
        }

        public X509Name CAProperties
        {
            get
            {
                return _properties;
            }
            set
            {
                _properties = value;
            }
        }

        /// <summary>
        /// Alias for CAProperties, so setting Subject changes the issuer name of later
        /// certificates.
        /// </summary>
        public X509Name Subject
        {
            get
            {
                return CAProperties;
            }
            set
            {
                CAProperties = value;
            }
        }

        public PrivateKey CAPrivateKey
        {
            get
            {
                return _privateKey;
            }
            set
            {
                _privateKey = value;
            }
        }

        /// <summary>
        /// Builds a v2 CRL with one entry, which revokes crlsn as of now with reason
        /// privilegeWithdrawn. The CRL carries an authority key identifier taken from issuerCert
        /// and a CRL number of 1 whatever crlsn is. It is signed with SHA256WithRSA, so
        /// issuerPrivKey has to be an RSA key.
        /// </summary>
        static Org.BouncyCastle.X509.X509Crl CreateCrl(Certificate issuerCert, Org.BouncyCastle.Crypto.AsymmetricKeyParameter issuerPrivKey, Org.BouncyCastle.Math.BigInteger crlsn)
        {
            var crlGen = new Org.BouncyCastle.X509.X509V2CrlGenerator();
            var now = System.DateTime.UtcNow;
            crlGen.SetIssuerDN(Org.BouncyCastle.X509.PrincipalUtilities.GetSubjectX509Principal(issuerCert.GetInnerCertificate()));
            crlGen.SetThisUpdate(now);
            // thisUpdate and nextUpdate are 100 seconds apart. Relying parties that honour
            // nextUpdate treat the list as out of date after that.
            crlGen.SetNextUpdate(now.AddSeconds(100)); //"Next CRL update time AFTER this one"
            crlGen.AddCrlEntry(crlsn, now, CrlReason.PrivilegeWithdrawn);
            crlGen.AddExtension(X509Extensions.AuthorityKeyIdentifier,
               false, new AuthorityKeyIdentifierStructure(issuerCert.GetInnerCertificate()));
            crlGen.AddExtension(X509Extensions.CrlNumber,
               false, new Org.BouncyCastle.Asn1.X509.CrlNumber(Org.BouncyCastle.Math.BigInteger.One));
            return crlGen.Generate(new Org.BouncyCastle.Crypto.Operators.Asn1SignatureFactory("SHA256WithRSA", issuerPrivKey));
        }



        /// <summary>
        /// The serial is turned into hex before delegating, for example 255 becomes "ff".
        /// </summary>
        public Certificate CreateIntermediateCACertificate(PublicKey certificatePublicKey, X509Name certificateProperties, long certificateSerialNumber, AlternativeName[] alternativeNames, int allowedCertificationPathLength, DateTime validTo)
        {
            return CreateIntermediateCACertificate(certificatePublicKey, certificateProperties, Convert.ToString(certificateSerialNumber, 16), alternativeNames, allowedCertificationPathLength, validTo);
        }

        /// <summary>
        /// Validity starts at DateTime.UtcNow. The CA's public key, private key, issuer name and
        /// serial are passed alongside the new key, so the intermediate's path-length constraint
        /// and signing are done in Certificate.BuildCertificateWithPathLength.
        /// </summary>
        public Certificate CreateIntermediateCACertificate(PublicKey certificatePublicKey, X509Name certificateProperties, string certificateSerialNumber, AlternativeName[] alternativeNames, int allowedCertificationPathLength, DateTime validTo)
        {
            return Certificate.BuildCertificateWithPathLength(
               CACertificate.GetPublicKey().ToBouncyCastleKey(), CAPrivateKey.ToBouncyCastleKey(), certificatePublicKey.ToBouncyCastleKey(),
               certificateProperties, CAProperties, alternativeNames, certificateSerialNumber, CACertificate.SerialNumber,
               allowedCertificationPathLength, DateTime.UtcNow, validTo);
        }

        /// <summary>
        /// Passes empty usage and SAN arrays, so the worker adds neither extension, and validity
        /// starts at DateTime.UtcNow. Convert.ToString(n, 16) gives two's-complement hex for
        /// negatives: -1 becomes "ffffffffffffffff", which the worker parses as the positive
        /// 18446744073709551615.
        /// </summary>
        public Certificate CreateCertificate(CertificateSigningRequest csr, long serialNumber, DateTime validTo)
        {
            KeyUsages[] usages = new KeyUsages[] { };

            return CreateCertificate(csr, new AlternativeName[] { }, Convert.ToString(serialNumber, 16), DateTime.UtcNow, validTo, usages);

        }
        public Certificate CreateCertificate(CertificateSigningRequest csr, AlternativeName[] subjectAlternativeNames, long serialNumber, DateTime validTo)
        {
            KeyUsages[] usages = new KeyUsages[] { };

            return CreateCertificate(csr, subjectAlternativeNames, Convert.ToString(serialNumber, 16), DateTime.UtcNow, validTo, usages);
        }

        /// <summary>
        /// hexSerialNumber must hold only base-16 digits; for example "1a" is parsed to 26.
        /// </summary>
        public Certificate CreateCertificate(CertificateSigningRequest csr, AlternativeName[] subjectAlternativeNames, string hexSerialNumber, DateTime validTo)
        {
            KeyUsages[] usages = new KeyUsages[] { };

            return CreateCertificate(csr, subjectAlternativeNames, hexSerialNumber, DateTime.UtcNow, validTo, usages);

        }

        /// <summary>
        /// Differs from the six-argument worker in three ways. The authority key identifier
        /// contents come from keyIdentifiers, no subject key identifier is added, and notBefore is
        /// the local DateTime.Now. keyIdentifiers must not be null, because Array.Exists throws
        /// ArgumentNullException on a null array.
        /// </summary>
        public Certificate CreateCertificate(CertificateSigningRequest csr, AuthorityKeyIdentifier[] keyIdentifiers, AlternativeName[] subjectAlternativeNames, string hexSerialNumber, DateTime validTo, KeyUsages[] usages)
        {
            Org.BouncyCastle.X509.X509V3CertificateGenerator certBldr;
            Org.BouncyCastle.Asn1.X509.X509Name issuerDN;
            Org.BouncyCastle.Math.BigInteger authorityKeyIdentifierSerialNumber;
            Org.BouncyCastle.Crypto.ISignatureFactory signatureFactory;


            // The subject and key come from the wrapped BouncyCastle request, not from csr.Subject
            // or csr.SubjectPublicKey.
            Org.BouncyCastle.Asn1.X509.X509Name subjectDN = csr.request.GetCertificationRequestInfo().Subject;
            Org.BouncyCastle.Crypto.AsymmetricKeyParameter pubKey = csr.request.GetPublicKey();

            // The CA key type decides the signature algorithm: an EC key gives ecdsa-with-SHA256
            // and an RSA key with CRT parameters gives sha256WithRSAEncryption. Any other key type
            // throws ArgumentException before anything is built.
            if (this.CAPrivateKey.ToBouncyCastleKey() is Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters)
            {
                signatureFactory = new Asn1SignatureFactory(
                         X9ObjectIdentifiers.ECDsaWithSha256.ToString(), this.CAPrivateKey.ToBouncyCastleKey());
            }
            else if (this.CAPrivateKey.ToBouncyCastleKey() is Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters)
            {
                signatureFactory = new Asn1SignatureFactory(
                         PkcsObjectIdentifiers.Sha256WithRsaEncryption.ToString(), this.CAPrivateKey.ToBouncyCastleKey());
            }
            else
            {
                throw new System.ArgumentException("Unexpected private key type: " + this.CAPrivateKey.ToBouncyCastleKey());
            }

            certBldr = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
            issuerDN = this.CAProperties.ToBouncyCastle();

            certBldr.SetIssuerDN(issuerDN);
            certBldr.SetSubjectDN(subjectDN);

            BigInteger serialNumber = new BigInteger(hexSerialNumber, 16);

            certBldr.SetSerialNumber(serialNumber);
            certBldr.SetNotAfter(validTo);
            // Local time here, whereas the other public overloads pass DateTime.UtcNow as the
            // start.
            certBldr.SetNotBefore(DateTime.Now);
            certBldr.SetPublicKey(pubKey);

            // CACertificate.SerialNumber is a hex string and is parsed back to the same number. It
            // is only used when Serial is requested.
            authorityKeyIdentifierSerialNumber = new BigInteger(CACertificate.SerialNumber, 16);
            // The checks run from the largest combination down and only one branch runs, so the
            // order of the array and any duplicates do not matter. For example, {Issuer, KeyId}
            // gives key id plus issuer name without the serial, and {Serial} alone gives only the
            // serial. An empty array adds no authority key identifier.
            if (Array.Exists(keyIdentifiers, delegate (AuthorityKeyIdentifier keyIdentifier) { return keyIdentifier == AuthorityKeyIdentifier.KeyId; })
                && Array.Exists(keyIdentifiers, delegate (AuthorityKeyIdentifier keyIdentifier) { return keyIdentifier == AuthorityKeyIdentifier.Issuer; })
                && Array.Exists(keyIdentifiers, delegate (AuthorityKeyIdentifier keyIdentifier) { return keyIdentifier == AuthorityKeyIdentifier.Serial; }))
            {
                Certificate.AddAuthorityKeyIdentifier(certBldr, issuerDN, CACertificate.GetPublicKey().ToBouncyCastleKey(), authorityKeyIdentifierSerialNumber);
            }
            else if (Array.Exists(keyIdentifiers, delegate (AuthorityKeyIdentifier keyIdentifier) { return keyIdentifier == AuthorityKeyIdentifier.KeyId; })
                && Array.Exists(keyIdentifiers, delegate (AuthorityKeyIdentifier keyIdentifier) { return keyIdentifier == AuthorityKeyIdentifier.Issuer; }))
            {
                Certificate.AddAuthorityKeyIdentifier(certBldr, issuerDN, CACertificate.GetPublicKey().ToBouncyCastleKey(), null);
            }
            else if (Array.Exists(keyIdentifiers, delegate (AuthorityKeyIdentifier keyIdentifier) { return keyIdentifier == AuthorityKeyIdentifier.KeyId; })
                && Array.Exists(keyIdentifiers, delegate (AuthorityKeyIdentifier keyIdentifier) { return keyIdentifier == AuthorityKeyIdentifier.Serial; }))
            {
                Certificate.AddAuthorityKeyIdentifier(certBldr, null, CACertificate.GetPublicKey().ToBouncyCastleKey(), authorityKeyIdentifierSerialNumber);
            }
            else if (Array.Exists(keyIdentifiers, delegate (AuthorityKeyIdentifier keyIdentifier) { return keyIdentifier == AuthorityKeyIdentifier.Issuer; })
                && Array.Exists(keyIdentifiers, delegate (AuthorityKeyIdentifier keyIdentifier) { return keyIdentifier == AuthorityKeyIdentifier.Serial; }))
            {
                Certificate.AddAuthorityKeyIdentifier(certBldr, issuerDN, null, authorityKeyIdentifierSerialNumber);
            }
            else if (Array.Exists(keyIdentifiers, delegate (AuthorityKeyIdentifier keyIdentifier) { return keyIdentifier == AuthorityKeyIdentifier.Issuer; }))
            {
                Certificate.AddAuthorityKeyIdentifier(certBldr, issuerDN, null, null);
            }
            else if (Array.Exists(keyIdentifiers, delegate (AuthorityKeyIdentifier keyIdentifier) { return keyIdentifier == AuthorityKeyIdentifier.Serial; }))
            {
                Certificate.AddAuthorityKeyIdentifier(certBldr, null, null, authorityKeyIdentifierSerialNumber);
            }
            else if (Array.Exists(keyIdentifiers, delegate (AuthorityKeyIdentifier keyIdentifier) { return keyIdentifier == AuthorityKeyIdentifier.KeyId; }))
            {
                Certificate.AddAuthorityKeyIdentifier(certBldr, null, CACertificate.GetPublicKey().ToBouncyCastleKey(), null);
            }

            // Basic constraints are added with false here. Subordinate CAs are issued through
            // CreateIntermediateCACertificate, which passes a path length instead.
            Certificate.AddBasicConstraints(certBldr, false);

            if (usages != null && usages.Length > 0)
            {
                Certificate.AddKeyUsageExtension(certBldr, usages);
            }
            if (subjectAlternativeNames != null && subjectAlternativeNames.Length > 0)
            {
                Certificate.AddSubjectAlternativeNames(certBldr, subjectAlternativeNames);
            }

            // Reads the URL properties at this moment, so their values at issue time end up in the
            // certificate.
            SetCaInfoExtension(certBldr);
            // Signs with the factory chosen from the CA key type; the CSR's key type plays no part
            // in the algorithm.
            Org.BouncyCastle.X509.X509Certificate signedCert = certBldr.Generate(signatureFactory);
            return new Certificate(signedCert);
        }

        #region Extension file parser

        /// <summary>
        /// Only the first authorityKeyIdentifier line is used. Its value is split on commas and
        /// each token is matched by substring, ignoring case. For example, "authorityKeyIdentifier
        /// = keyid:always, issuer" gives [KeyId, Issuer]. Unknown tokens are dropped and repeated
        /// tokens are kept.
        /// </summary>
        public static AuthorityKeyIdentifier[] ParseExtAuthorityKeyIdentifier(string extFileContent)
        {
            var keyIdentifiers = new List<AuthorityKeyIdentifier>();
            string[] authKeyIdentifiers = ParseValueOfExtension(extFileContent, "authorityKeyIdentifier");

            if (authKeyIdentifiers.Length > 0)
            {
                string[] usagesCsv = authKeyIdentifiers[0].Split(',');
                foreach (string usageCsv in usagesCsv)
                {
                    var usageStr = usageCsv.Trim().ToLower();
                    // Each token yields at most one value, because continue skips the remaining
                    // checks after the first substring hit.
                    if (usageStr.Contains("keyid".ToLower()))
                    {
                        keyIdentifiers.Add(AuthorityKeyIdentifier.KeyId);
                        continue;
                    }
                    if (usageStr.Contains("issuer".ToLower()))
                    {
                        keyIdentifiers.Add(AuthorityKeyIdentifier.Issuer);
                        continue;
                    }
                    if (usageStr.Contains("serial".ToLower()))
                    {
                        keyIdentifiers.Add(AuthorityKeyIdentifier.Serial);
                        continue;
                    }
                }
            }
            return keyIdentifiers.ToArray();
        }

        /// <summary>
        /// Works like the authority key identifier parser on the first keyUsage line. For example,
        /// "keyUsage = critical, digitalSignature, keyEncipherment" gives [DigitalSignature,
        /// KeyEncipherment]. "critical" matches nothing and is dropped, so criticality is not
        /// carried over. A line starting with extendedKeyUsage does not match, because the lookup
        /// uses StartsWith.
        /// </summary>
        public static KeyUsages[] ParseExtKeyUsages(string extFileContent)
        {
            var keyUsages = new List<KeyUsages>();
            string[] extKeyUsages = ParseValueOfExtension(extFileContent, "keyUsage");

            if (extKeyUsages.Length > 0)
            {
                string[] usagesCsv = extKeyUsages[0].Split(',');
                foreach (string usageCsv in usagesCsv)
                {
                    var usageStr = usageCsv.Trim().ToLower();
                    // The literals are lowered too, so camel-case names compare with the lowered
                    // token.
                    if (usageStr.Contains("digitalsignature".ToLower()))
                    {
                        keyUsages.Add(KeyUsages.DigitalSignature);
                        continue;
                    }
                    if (usageStr.Contains("nonrepudiation".ToLower()))
                    {
                        keyUsages.Add(KeyUsages.NonRepudiation);
                        continue;
                    }
                    if (usageStr.Contains("keyEncipherment".ToLower()))
                    {
                        keyUsages.Add(KeyUsages.KeyEncipherment);
                        continue;
                    }
                    if (usageStr.Contains("dataEncipherment".ToLower()))
                    {
                        keyUsages.Add(KeyUsages.DataEncipherment);
                        continue;
                    }
                    if (usageStr.Contains("crlSign".ToLower()))
                    {
                        keyUsages.Add(KeyUsages.CrlSign);
                        continue;
                    }
                    if (usageStr.Contains("decipherOnly".ToLower()))
                    {
                        keyUsages.Add(KeyUsages.DecipherOnly);
                        continue;
                    }
                    if (usageStr.Contains("encipherOnly".ToLower()))
                    {
                        keyUsages.Add(KeyUsages.EncipherOnly);
                        continue;
                    }
                    if (usageStr.Contains("keyAgreement".ToLower()))
                    {
                        keyUsages.Add(KeyUsages.KeyAgreement);
                        continue;
                    }
                    if (usageStr.Contains("keyCertSign".ToLower()))
                    {
                        keyUsages.Add(KeyUsages.KeyCertSign);
                        continue;
                    }
                }
            }
            return keyUsages.ToArray();
        }

        /// <summary>
        /// Every line starting with DNS, IP, email or URI (ignoring case) adds one name whose value
        /// is the text after the first '='. For example, "DNS.1 = example.com" gives a DnsName of
        /// "example.com". The results are grouped by type in that fixed order, not in file order.
        /// </summary>
        public static AlternativeName[] ParseExtSubjectAltNames(string extFileContent)
        {
            var alternativeNames = new List<AlternativeName>();
            foreach (string str in ParseValueOfExtension(extFileContent, "DNS"))
            {
                alternativeNames.Add(new AlternativeName(AlternativeNameType.DnsName, str));
            }
            foreach (string str in ParseValueOfExtension(extFileContent, "IP"))
            {
                alternativeNames.Add(new AlternativeName(AlternativeNameType.IpAddress, str));
            }
            foreach (string str in ParseValueOfExtension(extFileContent, "email"))
            {
                alternativeNames.Add(new AlternativeName(AlternativeNameType.EmailAddress, str));
            }
            foreach (string str in ParseValueOfExtension(extFileContent, "URI"))
            {
                alternativeNames.Add(new AlternativeName(AlternativeNameType.UrlAddress, str));
            }

            return alternativeNames.ToArray();
        }


        /// <summary>
        /// Reads the content line by line and keeps the lines whose trimmed, lowered text starts
        /// with extName. It returns the trimmed text after the first '=' of each kept line. Empty
        /// content gives an empty array, and a null extFileContent makes StringReader throw
        /// ArgumentNullException.
        /// </summary>
        private static string[] ParseValueOfExtension(string extFileContent, String extName)
        {
            List<String> outputElements = new List<string>();
            using (StringReader stringReader = new StringReader(extFileContent))
            {
                string line;
                while ((line = stringReader.ReadLine()) != null)
                {
                    if (!String.IsNullOrEmpty(line) && line.Trim().ToLower().StartsWith(extName.ToLower()))
                    {
                        if (line.Contains("="))
                        {
                            // Splits only at the first '=', so a value that itself contains '=' is
                            // kept whole.
                            outputElements.Add(line.Substring(line.IndexOf("=") + 1).Trim());
                        }
                        else
                        {
                            // A matching line without '=' stops the whole parse with
                            // IndexOutOfRangeException instead of being skipped.
                            throw new IndexOutOfRangeException(String.Format("Item `{0}` of your file does not contain '=' character.", line));
                        }
                    }
                }
            }
            return outputElements.ToArray();
        }

        #endregion

        /// <summary>
        /// Used by the shorter overloads. The caller sets the validity start, the authority key
        /// identifier always has key id, issuer name and CA serial, and a subject key identifier is
        /// made from the CSR key.
        /// </summary>
        public Certificate CreateCertificate(CertificateSigningRequest csr, AlternativeName[] subjectAlternativeNames, string hexSerialNumber, DateTime validFrom, DateTime validTo, KeyUsages[] usages)
        {
            Org.BouncyCastle.X509.X509V3CertificateGenerator certGenerator;

            Org.BouncyCastle.Crypto.AsymmetricKeyParameter pubKey;
            Org.BouncyCastle.Crypto.ISignatureFactory signatureFactory;
            Org.BouncyCastle.Asn1.X509.X509Name issuerDN;


            Org.BouncyCastle.Asn1.X509.X509Name subjectDN = csr.request.GetCertificationRequestInfo().Subject;
            pubKey = csr.request.GetPublicKey();

            if (this.CAPrivateKey.ToBouncyCastleKey() is Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters)
            {
                signatureFactory = new Asn1SignatureFactory(
                         X9ObjectIdentifiers.ECDsaWithSha256.ToString(), this.CAPrivateKey.ToBouncyCastleKey());
            }
            else if (this.CAPrivateKey.ToBouncyCastleKey() is Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters)
            {
                signatureFactory = new Asn1SignatureFactory(
                         PkcsObjectIdentifiers.Sha256WithRsaEncryption.ToString(), this.CAPrivateKey.ToBouncyCastleKey());
            }
            else
            {
                throw new System.ArgumentException("Unexpected private key type: " + this.CAPrivateKey.ToBouncyCastleKey());
            }

            certGenerator = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
            issuerDN = this.CAProperties.ToBouncyCastle();

            certGenerator.SetIssuerDN(issuerDN);
            certGenerator.SetSubjectDN(subjectDN);

            BigInteger serialNumber = new BigInteger(hexSerialNumber, 16);
            certGenerator.SetSerialNumber(serialNumber);
            certGenerator.SetNotAfter(validTo);
            certGenerator.SetNotBefore(validFrom);
            certGenerator.SetPublicKey(pubKey);

            BigInteger authorityKeyIdentifierSerialNumber = new BigInteger(CACertificate.SerialNumber, 16);
            // The CA key, issuer name and CA serial are all always included here, unlike the
            // selectable form above.
            Certificate.AddAuthorityKeyIdentifier(certGenerator, issuerDN, CACertificate.GetPublicKey().ToBouncyCastleKey(), authorityKeyIdentifierSerialNumber);

            Certificate.AddSubjectKeyIdentifier(certGenerator, pubKey);

            Certificate.AddBasicConstraints(certGenerator, false);
            if (usages != null && usages.Length > 0)
            {
                Certificate.AddKeyUsageExtension(certGenerator, usages);
            }
            if (subjectAlternativeNames != null && subjectAlternativeNames.Length > 0)
            {
                Certificate.AddSubjectAlternativeNames(certGenerator, subjectAlternativeNames);
            }


            SetCaInfoExtension(certGenerator);
            Org.BouncyCastle.X509.X509Certificate signedCert = certGenerator.Generate(signatureFactory);

            return new Certificate(signedCert);

        }


        /// <summary>
        /// All the extensions added here are non-critical. Authority Information Access is added
        /// only if at least one of UrlOfCACertificate or UrlOfOcsp is set, with caIssuers placed
        /// before OCSP.
        /// </summary>
        private void SetCaInfoExtension(Org.BouncyCastle.X509.X509V3CertificateGenerator certGenerator)
        {

            List<Org.BouncyCastle.Asn1.X509.AccessDescription> accessDescription = new List<Org.BouncyCastle.Asn1.X509.AccessDescription>();

            if (!string.IsNullOrEmpty(this.UrlOfCACertificate))
            {
                accessDescription.Add(new Org.BouncyCastle.Asn1.X509.AccessDescription(
                    Org.BouncyCastle.Asn1.X509.AccessDescription.IdADCAIssuers,
                   new GeneralName(GeneralName.UniformResourceIdentifier, this.UrlOfCACertificate)));
            }
            if (!string.IsNullOrEmpty(this.UrlOfOcsp))
            {
                accessDescription.Add(new Org.BouncyCastle.Asn1.X509.AccessDescription(
                    Org.BouncyCastle.Asn1.X509.AccessDescription.IdADOcsp,
                   new GeneralName(GeneralName.UniformResourceIdentifier, this.UrlOfOcsp)));
            }

            if (accessDescription.Count > 0)
            {
                certGenerator.AddExtension(X509Extensions.AuthorityInfoAccess, false, new Org.BouncyCastle.Asn1.DerSequence(accessDescription.ToArray()));
            }

            if (!string.IsNullOrEmpty(this.UrlOfCertificatePolicies))
            {
                // The single policy is anyPolicy with a CPS qualifier whose URL is encoded as an
                // IA5String.
                certGenerator.AddExtension(X509Extensions.CertificatePolicies, false, new Org.BouncyCastle.Asn1.X509.CertificatePolicies(
                    new PolicyInformation(new Org.BouncyCastle.Asn1.DerObjectIdentifier("2.5.29.32.0"), new Org.BouncyCastle.Asn1.DerSequence(new Org.BouncyCastle.Asn1.DerSequence(
                        new Org.BouncyCastle.Asn1.Asn1Encodable[] { PolicyQualifierID.IdQtCps, new Org.BouncyCastle.Asn1.DerIA5String(this.UrlOfCertificatePolicies) })))));
            }


            if (!string.IsNullOrEmpty(this.UrlOfCrlList))
            {
                // One distribution point whose full name is the CRL URI, with the reasons and CRL
                // issuer left null.
                certGenerator.AddExtension(X509Extensions.CrlDistributionPoints, false, new CrlDistPoint(
                    new DistributionPoint[]{ new DistributionPoint(
                                            new DistributionPointName(
                                      new GeneralNames(new GeneralName(GeneralName.UniformResourceIdentifier, this.UrlOfCrlList))), null, null)
                 }));
            }

        }


        /// <summary>
        /// Delegates wholly to Certificate.Verify with the CA public key; what that check covers is
        /// decided there.
        /// </summary>
        public bool Verify(Certificate cert)
        {
            return cert.Verify(CACertificate.GetPublicKey());
        }

        /// <summary>
        /// Selected by ParseExtAuthorityKeyIdentifier and read by the keyIdentifiers overload of
        /// CreateCertificate.
        /// </summary>
        public enum AuthorityKeyIdentifier
        {
            KeyId = 0,
            Issuer = 1,
            Serial = 2,
        }

    }


}
