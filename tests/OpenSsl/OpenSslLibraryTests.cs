using System;
using System.IO;
using System.Text;
using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Dh;
using CalvoRia.OpenSsl.EcDsa;
using CalvoRia.OpenSsl.Rsa;
using CalvoRia.OpenSsl.X509;
using NCiphers.Ciphers;
using NCiphers.Hashing;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace Security.Tests.OpenSsl
{
    public class OpenSslLibraryTests
    {
        private static readonly RsaKeyPair CaKeys = RsaKeyPair.GenerateKeyPair(KeyLength.Length2048);
        private static readonly RsaKeyPair UserKeys = RsaKeyPair.GenerateKeyPair(KeyLength.Length2048);

        [Fact]
        public void KeyPairsRoundTripThroughPem()
        {
            EcDsaKeyPair ec = EcDsaKeyPair.GenerateKeyPair(EcCurve.SecP384r1);
            foreach (KeyPair pair in new KeyPair[] { UserKeys, ec })
            {
                PrivateKey priv = PrivateKey.Load(Encoding.ASCII.GetBytes(pair.Private.ToPemString()));
                Assert.Equal(pair.Private.GetType(), priv.GetType());
                Assert.Equal(pair.Private.GetEncoded(), priv.GetEncoded());
                Assert.Equal(pair.Public.GetEncoded(), PublicKey.Load(Encoding.ASCII.GetBytes(pair.Public.ToPemString())).GetEncoded());
                Assert.Equal(pair.Public.GetEncoded(), priv.GetPublicKey().GetEncoded());
            }
        }

        [Fact]
        public void RsaKeysRebuiltFromTheirUnsignedBytesAreTheSameKeys()
        {
            var p = ((System.Security.Cryptography.RSA)UserKeys.Private.ToAsymmetricAlgorithm()).ExportParameters(true);
            Assert.Equal(UserKeys.Public.GetEncoded(), new RsaPublicKey(p.Modulus, 65537).GetEncoded());
            Assert.Equal(UserKeys.Private.GetEncoded(), new RsaPrivateKey(p.Modulus, 65537, p.D, p.P, p.Q, p.DP, p.DQ, p.InverseQ).GetEncoded());
        }

        [Fact]
        public void EcKeyPairsAreMadeOnBinaryCurves()
        {
            foreach (EcCurve curve in new[] { EcCurve.SecT163r2, EcCurve.SecT163k1 })
            {
                EcDsaKeyPair pair = EcDsaKeyPair.GenerateKeyPair(curve);
                Assert.Equal(pair.Public.GetEncoded(), pair.Private.GetPublicKey().GetEncoded());
            }
        }

        [Fact]
        public void EcSignsStreamWithPasswordProtectedKey()
        {
            EcDsaKeyPair ec = EcDsaKeyPair.GenerateKeyPair(EcCurve.SecP384r1);
            StringWriter pem = new StringWriter();
            var writer = new Org.BouncyCastle.OpenSsl.PemWriter(pem);
            writer.WriteObject(new Org.BouncyCastle.OpenSsl.MiscPemGenerator(PrivateKeyFactory.CreateKey(ec.Private.GetEncoded()), "AES-256-CBC", "secret".ToCharArray(), new SecureRandom()));
            writer.Writer.Flush();
            byte[] data = Encoding.UTF8.GetBytes("signed text");

            OpenSslEcDsa ecDsa = new OpenSslEcDsa();
            byte[] signature = ecDsa.SignStream(new MemoryStream(data), pem.ToString(), "secret");
            Assert.True(ecDsa.VerifyStream(new MemoryStream(data), signature, ec.Public));
        }

        [Fact]
        public void CaSignsCsrAndOnlyTheUntamperedCertificateVerifies()
        {
            Certificate caCert = Certificate.CreateRootCACertificate(CaKeys.Public, CaKeys.Private, new X509Name { CommonName = "Test CA", CountryCode = "US" });
            CertificateSigningRequest csr = new CertificateSigningRequest(UserKeys.Public, UserKeys.Private, new X509Name { CommonName = "John Doe", Organization = "Northwind" });
            Certificate cert = new CertificateAuthority(caCert, CaKeys.Private).CreateCertificate(CertificateSigningRequest.Load(Encoding.ASCII.GetBytes(csr.ToString())), 1000, DateTime.UtcNow.AddYears(1));

            Assert.Equal("John Doe", cert.Subject.CommonName);
            Assert.Equal("Northwind", cert.Subject.Organization);
            Assert.Equal("Test CA", cert.Issuer.CommonName);
            Assert.True(cert.Verify(caCert));
            Assert.False(cert.Verify(Certificate.CreateRootCACertificate(UserKeys.Public, UserKeys.Private, new X509Name { CommonName = "Test CA" })));

            byte[] der = cert.GetEncoded();
            der[der.Length - 10] ^= 1;
            string pem = "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n";
            Assert.False(Certificate.Load(Encoding.ASCII.GetBytes(pem)).Verify(caCert));
        }

        [Fact]
        public void CertificatePoliciesNameAPolicyAndAnIa5CpsUrl()
        {
            Certificate caCert = Certificate.CreateRootCACertificate(CaKeys.Public, CaKeys.Private, new X509Name { CommonName = "Test CA", CountryCode = "US" });
            CertificateSigningRequest csr = new CertificateSigningRequest(UserKeys.Public, UserKeys.Private, new X509Name { CommonName = "John Doe" });
            CertificateAuthority ca = new CertificateAuthority(caCert, CaKeys.Private) { UrlOfCertificatePolicies = "https://ca.example.org/cps" };
            Certificate cert = ca.CreateCertificate(csr, 1000, DateTime.UtcNow.AddYears(1));

            var extension = new X509CertificateParser().ReadCertificate(cert.GetEncoded()).CertificateStructure.TbsCertificate.Extensions.GetExtension(Org.BouncyCastle.Asn1.X509.X509Extensions.CertificatePolicies);
            var policy = Org.BouncyCastle.Asn1.X509.CertificatePolicies.GetInstance(extension.GetParsedValue()).GetPolicyInformation()[0];
            var qualifier = Org.BouncyCastle.Asn1.X509.PolicyQualifierInfo.GetInstance(policy.PolicyQualifiers[0]);
            Assert.Equal("2.5.29.32.0", policy.PolicyIdentifier.Id);
            Assert.Equal(Org.BouncyCastle.Asn1.X509.PolicyQualifierID.IdQtCps, qualifier.PolicyQualifierId);
            Assert.IsType<Org.BouncyCastle.Asn1.DerIA5String>(qualifier.Qualifier);
            Assert.Equal("https://ca.example.org/cps", cert.GetUrlOfCertificatePolicies());
        }

        [Fact]
        public void Pkcs12StoreKeepsKeyAndCertificateAndNeedsItsPassword()
        {
            Certificate cert = Certificate.CreateSelfSignedCertificate(UserKeys.Public, UserKeys.Private, new X509Name { CommonName = "Stored" });
            PfxStore store = new PfxStore();
            store.AddCertificate("me", cert);
            store.AddKey("me", UserKeys.Private);
            MemoryStream saved = new MemoryStream();
            store.Save(saved, "secret");

            PfxStore read = PfxStore.Load(saved.ToArray(), "secret");
            Assert.True(read.IsKeyPair("me"));
            Assert.Equal(UserKeys.Private.GetEncoded(), read.GetPrivateKey("me").GetEncoded());
            Assert.Equal("Stored", read.GetCertificate("me").Subject.CommonName);
            Assert.ThrowsAny<Exception>(() => PfxStore.Load(saved.ToArray(), "wrong"));
        }

        [Fact]
        public void KeyAddedWithoutAliasPairsWithCertificateStoredUnderAlias()
        {
            Certificate cert = Certificate.CreateSelfSignedCertificate(UserKeys.Public, UserKeys.Private, new X509Name { CommonName = "Stored" });
            PfxStore store = new PfxStore();
            store.AddCertificate("me", cert);

            Assert.Equal("me", store.AddPrivateKey(UserKeys.Private));
            Assert.True(store.IsKeyPair("me"));
        }

        [Fact]
        public void Pkcs12StoreHoldingOnlyAKeyLoads()
        {
            // A P-256 key saved alone by: openssl pkcs12 -export -nocerts -passout pass:secret
            PfxStore store = PfxStore.Load(Convert.FromBase64String("MIIBfgIBAzCCATQGCSqGSIb3DQEHAaCCASUEggEhMIIBHTCCARkGCSqGSIb3DQEHAaCCAQoEggEGMIIBAjCB/wYLKoZIhvcNAQwKAQKgge8wgewwVwYJKoZIhvcNAQUNMEowKQYJKoZIhvcNAQUMMBwECFjXBTfAeiBTAgIIADAMBggqhkiG9w0CCQUAMB0GCWCGSAFlAwQBAgQQcXULyQO034QOrAD8SBCgnASBkCo7Cz3i9xcv3s2X78QXcYDUcAhoQmADp/0rgMhpByZg+U/Dn9x+8DXD9ITqdozappjxfjxUBfpONMxPhxWYDlMTXrv9qZBm5BlydR0ygf5uACXYeCLh/c9QxwvdEcpH2plVHzihbXeKjOWmKvBg6BA0ANsem5UV9Lxa9+Nydfqob6tz19HbFaHIUalzTyjPgTBBMDEwDQYJYIZIAWUDBAIBBQAEICHMxU0GDTxNRQG0CtJm64E+CWIqe1IueAN/KHcTGJVtBAiKx6glU2yZuAICCAA="), "secret");
            Assert.Equal(1, store.PrivateKeysCount);
            Assert.Equal(0, store.CertificatesCount);
        }

        [Fact]
        public void DigestAndCrc32GiveTheStandardValues()
        {
            Assert.Equal("BA-78-16-BF-8F-01-CF-EA-41-41-40-DE-5D-AE-22-23-B0-03-61-A3-96-17-7A-9C-B4-10-FF-61-F2-00-15-AD",
                BitConverter.ToString(OpenSslDigest.Digest(HashAlgorithm.Sha256, "abc")));
            Assert.Equal("cbf43926", HashTools.CRC32Hex("123456789").ToLowerInvariant());
        }

        [Fact]
        public void DhSharedSecretIsTheSameFromBothSides()
        {
            DHKeyPairGenerator generator = new DHKeyPairGenerator();
            generator.Init(new DHKeyGenerationParameters(new SecureRandom(), DHStandardGroups.rfc3526_2048));
            var a = generator.GenerateKeyPair();
            var b = generator.GenerateKeyPair();
            OpenSslDh dh = new OpenSslDh();

            byte[] s1 = dh.ComputeSharedSecret(PublicKey.Load(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(b.Public).GetDerEncoded()), PrivateKey.Load(PrivateKeyInfoFactory.CreatePrivateKeyInfo(a.Private).GetDerEncoded()));
            byte[] s2 = dh.ComputeSharedSecret(PublicKey.Load(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(a.Public).GetDerEncoded()), PrivateKey.Load(PrivateKeyInfoFactory.CreatePrivateKeyInfo(b.Private).GetDerEncoded()));
            Assert.Equal(s1, s2);
        }

        [Fact]
        public void DhPublicKeyDerivedFromPrivateKeyMatchesTheGeneratedOne()
        {
            DHKeyPairGenerator generator = new DHKeyPairGenerator();
            generator.Init(new DHKeyGenerationParameters(new SecureRandom(), new DHParameters(DHStandardGroups.rfc3526_2048.P, DHStandardGroups.rfc3526_2048.G)));
            var a = generator.GenerateKeyPair();

            PrivateKey priv = PrivateKey.Load(PrivateKeyInfoFactory.CreatePrivateKeyInfo(a.Private).GetDerEncoded());
            Assert.Equal(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(a.Public).GetDerEncoded(), priv.GetPublicKey().GetEncoded());
        }

        [Fact]
        public void LoadedEd25519PrivateKeyNamesItsAlgorithm()
        {
            var generator = new Ed25519KeyPairGenerator();
            generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
            PrivateKey key = PrivateKey.Load(PrivateKeyInfoFactory.CreatePrivateKeyInfo(generator.GenerateKeyPair().Private).GetDerEncoded());
            Assert.Equal(KeyAlgorithm.EdDsa, key.Algorithm);
        }

        [Fact]
        public void AesCipherMatchesTheFrameworkAndRoundTrips()
        {
            byte[] key = new byte[32], iv = new byte[16], data = Encoding.UTF8.GetBytes("seventeen bytes!!");
            new Random(1).NextBytes(key);
            AES aes = new AES(CipherBlockMode.CBC, 32);
            byte[] encrypted = aes.EncryptBytes(data, key, iv);

            using (var framework = System.Security.Cryptography.Aes.Create())
            {
                Assert.Equal(framework.CreateEncryptor(key, iv).TransformFinalBlock(data, 0, data.Length), encrypted);
            }
            Assert.Equal(data, aes.DecryptBytes(encrypted, key, iv));
        }

        [Fact]
        public void DesCipherMatchesTheFramework()
        {
            byte[] key = new byte[8], iv = new byte[8], data = Encoding.UTF8.GetBytes("seventeen bytes!!");
            new Random(2).NextBytes(key);
            byte[] encrypted = new Des(CipherBlockMode.CBC).EncryptBytes(data, key, iv);

            using (var framework = System.Security.Cryptography.DES.Create())
            {
                Assert.Equal(framework.CreateEncryptor(key, iv).TransformFinalBlock(data, 0, data.Length), encrypted);
            }
        }

        [Fact]
        public void Cast5UsesEveryByteOfASixteenByteKey()
        {
            byte[] key = new byte[16], other = new byte[16], iv = new byte[8], data = Encoding.UTF8.GetBytes("seventeen bytes!!");
            new Random(3).NextBytes(key);
            key.CopyTo(other, 0);
            other[15] ^= 1;
            Cast5 cast5 = new Cast5(CipherBlockMode.CBC);
            Assert.NotEqual(cast5.EncryptBytes(data, key, iv), cast5.EncryptBytes(data, other, iv));
        }

        [Fact]
        public void LicenceCheckedClassesRefuse()
        {
            Assert.Throws<OpenSslException>(() => new OpenSslRsa());
            Assert.Throws<OpenSslException>(() => new OpenSslCipher());
        }
    }
}
