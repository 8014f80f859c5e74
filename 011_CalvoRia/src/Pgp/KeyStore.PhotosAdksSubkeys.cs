using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.Attr;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using System;
using System.Linq;
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.Bcpg.Sig;
using System.Collections;
using System.Collections.Generic;
using Org.BouncyCastle.Utilities.IO;
using CalvoRia.BC;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Utilities.Encoders;
using CalvoRia.Pgp.Exceptions;
using Org.BouncyCastle.Utilities;
using CalvoRia.BC.Cipher;
namespace CalvoRia.Pgp
{
    public partial class KeyStore
    {
        /// <summary>
        /// Deletes a JPEG image from key specified with key Id .
        /// </summary>
        /// <param name="keyId">Key id of the key </param>
        /// <param name="imageId">The image id.</param>
        /// <returns>true if successful, false if there was no image with the specified id</returns>
        public bool DeleteJpegImage(long keyId, int imageId)
        {
            bool success;
            PgpPublicKeyRing pgpKey = this.GetPublicKeyRing(keyId);
            if (pgpKey == null)
            {
                throw new WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }
            
            PgpPublicKey Key = pgpKey.GetPublicKey();
            int count = 0;
            // Images are numbered in order among the image attributes only; user attributes
            // without an image are skipped and do not use up an index. The same numbering is used
            // by GetJpegImageData and GetJpegImagesCount.
            foreach (PgpUserAttributeSubpacketVector imagePacket in Key.GetUserAttributes())
            {
                if (imagePacket.GetImageAttribute() != null)
                {
                    if (imageId == count)
                    {
                        // Removing the certification returns null when nothing was removed; in
                        // that case the store is left unchanged and false is returned.
                        PgpPublicKey key = PgpPublicKey.RemoveCertification(Key, imagePacket);
                        if (key != null)
                        {
                            // PGP rings are immutable, so the key is swapped out and the new ring
                            // is stored in place of the old one.
                            pgpKey = PgpPublicKeyRing.RemovePublicKey(pgpKey, Key);
                            pgpKey = PgpPublicKeyRing.InsertPublicKey(pgpKey, key);
                            ReplacePublicKeyRing(pgpKey);
                            success = true;
                        }
                        else
                        {
                            success = false;
                        }

                        
                        return success;
                        
                    }
                    count++;
                }
            }
            // This is reached when imageId is negative or not below the number of images.
            throw new System.IndexOutOfRangeException("imageId must be between 0 and GetJpegImagesCount()-1.");
        }

        public byte[] GetJpegImageData(String userId, int imageIndex)
        {
            ICollection keyCollection = this.GetPublicKeyRingCollection(userId);
           
            // Only the first ring that matches the user id is used. If more than one key shares
            // the id, the rest are ignored.
            foreach (PgpPublicKeyRing pkRing in keyCollection)
            {
                
                return GetJpegImageData(pkRing.GetPublicKey().KeyId, imageIndex);
            }
            throw new WrongPublicKeyException("No public key exists with User Id or Hex Key Id:" + userId);
            
        }
        /// <summary>
        /// Retrieves the JPEG image data from the given key.
        /// </summary>
        /// <param name="keyId">Key id of the key</param>
        /// <param name="imageIndex">Id of the requested image</param>
        /// <returns>Array of bytes containing the JPEG data</returns>
        public byte[] GetJpegImageData(long keyId, int imageIndex)
        {
            PgpPublicKeyRing pgpKey = this.GetPublicKeyRing(keyId);
            if (pgpKey == null)
            {
                throw new WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }
            PgpPublicKey Key = pgpKey.GetPublicKey();

            int count = 0;
            foreach (PgpUserAttributeSubpacketVector imagePacket in Key.GetUserAttributes())
            {
                if (imagePacket.GetImageAttribute() != null)
                {
                    if (imageIndex == count)
                    {
                        return imagePacket.GetImageAttribute().GetImageData();    
                    }
                    count++;
                }
            }
            throw new System.IndexOutOfRangeException("The specified image Id is must be between 0 and (GetJpegImagesCount-1)");
        }


        public int GetJpegImagesCount(String userId)
        {
            PgpPublicKeyRing pgpKey = FindPublicKeyRing(userId);
            // FindPublicKeyRing's result is used without a null check, so how a missing key is
            // handled depends on that method.
            return GetJpegImagesCount(pgpKey.GetPublicKey().KeyId);
        }

        /// <summary>
        /// Provides the number of attached JPEG images to a given public key.
        /// </summary>
        /// <param name="keyId">Key id of the key</param>
        /// <returns>Number of found  JPEG images</returns>
        public int GetJpegImagesCount(long keyId)
        {
            PgpPublicKeyRing pgpKey = this.GetPublicKeyRing(keyId);
            if (pgpKey == null)
            {
                throw new WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }
            PgpPublicKey Key = pgpKey.GetPublicKey();
            int count = 0;
            foreach (PgpUserAttributeSubpacketVector imagePacket in Key.GetUserAttributes())
            {
                if (imagePacket.GetImageAttribute() != null)
                {
                    count++;
                }
            }
            return count;
        }


        public int GetAdkKeysCount(String userId)
        {
            PgpPublicKeyRing pgpKey = FindPublicKeyRing(userId);
            return GetAdkKeysCount(pgpKey.GetPublicKey().KeyId);
        }

        /// <summary>
        /// Provides the number of ADK keys in the key
        /// </summary>
        /// <param name="keyId">Key id of the key</param>
        /// <returns>Number of additional decryption keys </returns>
        public int GetAdkKeysCount(long keyId)
        {
            PgpPublicKeyRing pgpKey = this.GetPublicKeyRing(keyId);
            if (pgpKey == null)
            {
                throw new WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }
            PgpPublicKey key = pgpKey.GetPublicKey();
            int count = 0;
            foreach (PgpPublicKey publicKey in pgpKey.GetPublicKeys())
            {

                foreach (PgpSignature signature in publicKey.GetSignatures())
                {
                    if (signature.GetHashedSubPackets() != null)
                    {
                        // Only subpackets whose data begins 0x80 0x11 count as ADK entries; the
                        // same two bytes are written by InternalAddAdkKey. Data shorter than two
                        // bytes would throw IndexOutOfRangeException here.
                        foreach (SignatureSubpacket SubPacket in signature.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.Placeholder))
                        {
                           
                            byte[] tagData = SubPacket.GetData();
                            // Only self-signatures (issued by the primary key) are counted, so ADK
                            // markers in third-party signatures are ignored. Every key in the ring
                            // is scanned, subkeys included.
                            if (signature.KeyId == key.KeyId && tagData[0] == BaseLib.ADK_BYTE_0 && tagData[1] == BaseLib.ADK_BYTE_1)
                            {
                                count++;
                            }
                        }
                    }
                }
            }

            return count;
        }


        public string GetAdkKeyFingerprint(String keyUserId,  int adkIndex)
        {
            PgpPublicKeyRing pgpKey = FindPublicKeyRing(keyUserId);
            return GetAdkKeyFingerprint(pgpKey.GetPublicKey().KeyId, adkIndex);
        }

        /// <summary>
        /// Gets the fingerprint of a given ADK key.
        /// </summary>
        /// <param name="keyId">Key Id of the key to return</param>
        /// <param name="adkIndex">Parameter to change the order one given fingerprint can provide several fingerprints </param>
        public string GetAdkKeyFingerprint(long keyId,  int adkIndex)
        {
            PgpPublicKeyRing pgpKey = this.GetPublicKeyRing(keyId);
            if (pgpKey == null)
            {
                throw new WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }
            PgpPublicKey key = pgpKey.GetPublicKey();
            int count = 0;
            foreach (PgpPublicKey publicKey in pgpKey.GetPublicKeys())
           {
                foreach (PgpSignature signature in publicKey.GetSignatures())
                {
                    if (signature.GetHashedSubPackets() != null)
                    {
                        foreach (SignatureSubpacket SubPacket in signature.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.Placeholder))
                        {
                            
                            byte[] tagData = SubPacket.GetData();
                            // This must match the test in GetAdkKeysCount exactly, so that every
                            // index from 0 to GetAdkKeysCount()-1 resolves here.
                            if (signature.KeyId == key.KeyId && tagData[0] == BaseLib.ADK_BYTE_0 && tagData[1] == BaseLib.ADK_BYTE_1)
                            {
                                if (count == adkIndex)
                                {
                                    // Strips the two marker bytes; what is left is the fingerprint
                                    // InternalAddAdkKey copied in. For example, a 22-byte packet
                                    // yields 20 bytes, which becomes a 40-character hex string.
                                    byte[] adk = new byte[tagData.Length - 2];
                                    Array.Copy(tagData, 2, adk, 0, tagData.Length - 2);
                                    return BaseLib.UTF8GetString(Hex.Encode(adk));    
                                }
                                count++;
                            }
                        }
                    }
                }
            }
            throw new System.IndexOutOfRangeException("The specified ADK index Id is must be between 0 and (GetAdkKeysCount-1)");
        }


        /// <summary>
        /// Adds a JPEG image as an attribute to the given key.
        /// </summary>
        /// <param name="userId">User id of the key</param>
        /// <param name="privateKeyPassword">Private key password</param>
        /// <param name="jpegImageData">Array of bytes containing the JPEG image that will be attached</param>
        public void AddJpegImage(String userId, String privateKeyPassword, byte[] jpegImageData)
        {

            PgpPublicKeyRing pgpKey = FindPublicKeyRing(userId);

            AddJpegImage(pgpKey.GetPublicKey().KeyId, privateKeyPassword, jpegImageData);

        }

        /// <summary>
        /// Adds a JPEG image as an attribute to the given key.
        /// </summary>
        /// <param name="userId">User id of the key</param>
        /// <param name="privateKeyPassword">Private key password</param>
        /// <param name="jpegImageData">Array of bytes containing the JPEG image that will be attached</param>
        public void AddJpegImage(String userId, String signingUserId, String privateKeyPassword, byte[] jpegImageData)
        {

            PgpPublicKeyRing pgpKey = FindPublicKeyRing(userId);
            PgpSecretKeyRing pgpSecr = FindSecretKeyRing(signingUserId);
            
            AddJpegImage(pgpKey.GetPublicKey().KeyId,pgpSecr.GetPublicKey().KeyId, privateKeyPassword, jpegImageData);

        }
        /// <summary>
        /// Adds a JPEG image as an attribute to the given key.
        /// </summary>
        /// <param name="keyId">Key id of the key</param>
        /// <param name="privateKeyPassword">Private key password</param>
        /// <param name="jpegImageData">Array of bytes containing the JPEG image that will be attached</param>
        public void AddJpegImage(long keyId, long signingSecretKeyId, String privateKeyPassword, byte[] jpegImageData)
        {

            InternalAddJpegImage(keyId, signingSecretKeyId, privateKeyPassword, jpegImageData);

        }

        /// <summary>
        /// Adds a JPEG image as an attribute to the given key.
        /// </summary>
        /// <param name="keyId">Key id of the key</param>
        /// <param name="privateKeyPassword">Private key password</param>
        /// <param name="jpegImageData">Array of bytes containing the JPEG image that will be attached</param>
        public void AddJpegImage(long keyId, String privateKeyPassword, byte[] jpegImageData)
        {

            // The key signs its own image, so its own secret key must be present in the store.
            InternalAddJpegImage(keyId, keyId, privateKeyPassword, jpegImageData);

        }

        /// <summary>
        /// Adds Encryption sub key with given curve type to the key . 
        /// </summary>
        /// <param name="userId">User id of the key</param>
        /// <param name="privateKeyPassword">Secret key password</param>
        /// <param name="curve">Curve type for example P256, P384, P521, etc. For the specific curves that are supported check CalvoRia.Pgp.EcCurve</param>
        /// <returns>Information about the newly created key</returns>
        public KeyPairInformation AddEncryptionSubKey(String userId, String privateKeyPassword, EcCurve curve)
        {
            PgpPublicKeyRing pgpKey = FindPublicKeyRing(userId);
            return AddEncryptionSubKey(pgpKey.GetPublicKey().KeyId, privateKeyPassword, curve);
        }


        /// <summary>
        /// Adds Encryption sub key with given curve type to the key . 
        /// </summary>
        /// <param name="keyId">Key id of the key</param>
        /// <param name="privateKeyPassword">Secret key password</param>
        /// <param name="curve">Curve type for example P256, P384, P521</param>
        /// <returns>Information about the newly created key</returns>
        public KeyPairInformation AddEncryptionSubKey(long keyId, String privateKeyPassword, EcCurve curve)
        {
            // Any curve other than P384 or P521 maps to 256. The size is turned back into a NIST
            // curve in the EC branch of the overload below.
            int keySize = 256;
            if (EcCurve.P384.Equals(curve))
            {
                keySize = 384;
            }
            else if (EcCurve.P521.Equals(curve))
            {
                keySize = 521;
            }

            return AddEncryptionSubKey(keyId, privateKeyPassword, KeyAlgorithm.EC, keySize);

        }


   

        /// <summary>
        /// Adds Encryption sub key with given algorithm and key size to the key . 
        /// </summary>
        /// <param name="userId">User id of the key</param>
        /// <param name="privateKeyPassword">Secret key password</param>
        /// <param name="keyAlgorithm">Key algorithm,possible options are KeyAlgorithm.RSA/KeyAlgorithm.ELGAMAL/KeyAlgorithm.EC </param>
        /// <param name="keySize">Key size</param>
        /// <returns>Information about the newly created key</returns>
        public KeyPairInformation AddEncryptionSubKey(String userId, String privateKeyPassword, KeyAlgorithm keyAlgorithm, int keySize)
        {

            PgpPublicKeyRing pgpKey = FindPublicKeyRing(userId);
            return AddEncryptionSubKey(pgpKey.GetPublicKey().KeyId, privateKeyPassword, keyAlgorithm, keySize);
        }


        /// <summary>
        /// Adds Encryption sub key with given algorithm and key size to the key . 
        /// </summary>
        /// <param name="keyId">Key id of the key</param>
        /// <param name="privateKeyPassword">Secret key password</param>
        /// <param name="keyAlgorithm">Key algorithm,possible options are KeyAlgorithm.RSA/KeyAlgorithm.ELGAMAL/KeyAlgorithm.EC </param>
        /// <param name="keySize">Key size</param>
        /// <returns>Information about the newly created key</returns>
        public KeyPairInformation AddEncryptionSubKey(long keyId, String privateKeyPassword, KeyAlgorithm keyAlgorithm, int keySize)
        {

            PgpSecretKeyRing keyRing = FindSecretKeyRing(keyId);

            PgpSecretKey secretKey = keyRing.GetSecretKey();

            DateTime date = DateTime.UtcNow;

            // The creation time stored in the subkey follows the store's useUtcDate setting.
            if (!useUtcDate)
            {
                date = DateTime.Now;
            }


            PgpKeyPair keyPair = null;

            if (keyAlgorithm.Equals(KeyAlgorithm.RSA))
            {
                IAsymmetricCipherKeyPairGenerator rsaKeyGen = Org.BouncyCastle.Security.GeneratorUtilities.GetKeyPairGenerator(RSA);
                SecureRandom someRandom = new SecureRandom();

                // Uses the public exponent 65537 with a certainty of 25 for the prime tests.
                // keySize is passed through without any range check.
                rsaKeyGen.Init(new RsaKeyGenerationParameters(Org.BouncyCastle.Math.BigInteger.ValueOf(0x10001), new SecureRandom(), keySize, 25));
                AsymmetricCipherKeyPair rsaPrivateKeyPair = rsaKeyGen.GenerateKeyPair();

                keyPair = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, rsaPrivateKeyPair, date);
            }
            else if (keyAlgorithm.Equals(KeyAlgorithm.ELGAMAL))
            {
                Org.BouncyCastle.Math.BigInteger elgP = new Org.BouncyCastle.Math.BigInteger("1");
                Org.BouncyCastle.Math.BigInteger elgG = new Org.BouncyCastle.Math.BigInteger("1");
                // Only 1024, 2048, 3072 and 4096 use the stored group constants. Any other size
                // generates fresh parameters, which can be slow on a phone.
                if (keySize == 1024)
                {
                    elgP = new Org.BouncyCastle.Math.BigInteger(g1024, 16);
                    elgG = new Org.BouncyCastle.Math.BigInteger(p1024, 16);
                }
                else if (keySize == 2048)
                {
                    elgP = new Org.BouncyCastle.Math.BigInteger(g2048, 16);
                    elgG = new Org.BouncyCastle.Math.BigInteger(p2048, 16);
                }
                else if (keySize == 3072)
                {
                    elgP = new Org.BouncyCastle.Math.BigInteger(g3072, 16);
                    elgG = new Org.BouncyCastle.Math.BigInteger(p3072, 16);
                }
                else if (keySize == 4096)
                {
                    elgP = new Org.BouncyCastle.Math.BigInteger(g4096, 16);
                    elgG = new Org.BouncyCastle.Math.BigInteger(p4096, 16);
                }
                else
                {
                    ElGamal generator = new ElGamal();
                    CalvoRia.BC.Cipher.Math.BigInteger[][] keys = generator.Generate(keySize);
                    elgP = new Org.BouncyCastle.Math.BigInteger(keys[0][1].ToString(16), 16);
                    elgG = new Org.BouncyCastle.Math.BigInteger(keys[0][0].ToString(16), 16);
                }

                ElGamalParameters elParam = new ElGamalParameters(elgG, elgP);
                ElGamalKeyGenerationParameters elParms = new ElGamalKeyGenerationParameters(new SecureRandom(), elParam);
                Org.BouncyCastle.Crypto.Generators.ElGamalKeyPairGenerator elGen = new Org.BouncyCastle.Crypto.Generators.ElGamalKeyPairGenerator();
                elGen.Init(elParms);
                Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair elKayPair = elGen.GenerateKeyPair();
                keyPair = new PgpKeyPair(PublicKeyAlgorithmTag.ElGamalEncrypt, elKayPair, date);
            }
            else
            {

                IAsymmetricCipherKeyPairGenerator ecKeyGen = Org.BouncyCastle.Security.GeneratorUtilities.GetKeyPairGenerator(EC);
                SecureRandom random = new SecureRandom();
                DerObjectIdentifier OID = NistNamedCurves.GetOid("P-256");

                // Sizes from 257 to 520 select P-384, sizes of 521 and above select P-521, and
                // everything else, including values below 256, falls back to P-256.
                if (keySize > 256 && keySize < 521)
                {
                    OID = NistNamedCurves.GetOid("P-384");
                }
                else if (keySize >= 521)
                {
                    OID = NistNamedCurves.GetOid("P-521");
                }
                ecKeyGen.Init(new ECKeyGenerationParameters(OID, random));
                AsymmetricCipherKeyPair aKayPair = ecKeyGen.GenerateKeyPair();
                AsymmetricCipherKeyPair aKayP = new AsymmetricCipherKeyPair(aKayPair.Public, aKayPair.Private);
                keyPair = new PgpKeyPair(PublicKeyAlgorithmTag.ECDH, aKayP, date);
            }


            PgpSignatureGenerator sGen = new PgpSignatureGenerator(
                secretKey.PublicKey.Algorithm, HashAlgorithmTag.Sha1);

            // Elliptic-curve primary keys sign with SHA-512; all other algorithms keep SHA-1.
            if (PublicKeyAlgorithmTag.ECDsa.Equals(secretKey.PublicKey.Algorithm) || PublicKeyAlgorithmTag.ECDH.Equals(secretKey.PublicKey.Algorithm))
            {
                sGen = new PgpSignatureGenerator(secretKey.PublicKey.Algorithm, HashAlgorithmTag.Sha512);
            }

            sGen.InitSign(PgpSignature.SubkeyBinding, BaseLib.ExtractPrivateKey(secretKey, privateKeyPassword));

            PgpSignatureSubpacketGenerator sHGen = new PgpSignatureSubpacketGenerator();
           
            // When pgp6Compatible is set, the binding signature carries no key-flags subpacket.
            if (!pgp6Compatible)
            {
              sHGen.SetKeyFlags(true, (int)(KeyFlags.EncryptComms | KeyFlags.EncryptStorage));
            }


            sGen.SetHashedSubpackets(sHGen.Generate());
            sGen.SetUnhashedSubpackets(null);

            IList subkeycertList = BaseLib.CreateArrayList();
            subkeycertList.Add(sGen.GenerateCertification(secretKey.PublicKey, keyPair.PublicKey)); //Subkey certificate

            SymmetricKeyAlgorithmTag encAlgorithm = BaseLib.ParseSymmetricAlgorithm(kekCypher.ToString());
            

            bool useSHA1 = true;

            PgpPublicKey pk = (PgpPublicKey)typeof(PgpPublicKey).GetConstructor(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null,
                new Type[] { typeof(PgpPublicKey), typeof(TrustPacket), typeof(IList<PgpSignature>) }, null).Invoke(new object[] { keyPair.PublicKey, null, subkeycertList.Cast<PgpSignature>().ToList() }); //create subkey
            // Rewraps the packet as a public subkey packet, keeping its algorithm, creation time
            // and key material. Without this the new key would be stored as a second primary key.
            PublicKeyPacket publicPk = (PublicKeyPacket)CalvoRia.UtilX.ReflectionUtils.GetPrivateField(pk, "publicPk");
            CalvoRia.UtilX.ReflectionUtils.SetPrivateField(pk, "publicPk", new PublicSubkeyPacket(publicPk.Algorithm, publicPk.GetTime(), publicPk.Key)); //convert to subkey packet

            bool useUTF8 = true;

            // The new secret subkey is protected with the same password as the primary key, using
            // the store's symmetric algorithm (kekCypher).
            byte[] rawPassPhrase = (byte[])CalvoRia.UtilX.ReflectionUtils.CallPrivateStaticMethod(typeof(PgpUtilities), "EncodePassPhrase", privateKeyPassword.ToCharArray(), useUTF8);
            PgpSecretKey sk = (PgpSecretKey)CalvoRia.UtilX.ReflectionUtils.CallConstructor(typeof(PgpSecretKey), keyPair.PrivateKey, pk, encAlgorithm, rawPassPhrase, false, useSHA1, new SecureRandom(), false);

            // The secret ring and the public ring are each updated. Both are replaced before Save,
            // so the two stores stay in step.
            keyRing = PgpSecretKeyRing.InsertSecretKey(keyRing, sk);


            // The public ring is looked up again by keyId because the subkey's public half must
            // also be inserted into the public key ring.
            PgpPublicKeyRing pubKeyRing = FindPublicKeyRing(keyId);//get the pub key ring again and replace it in keystore
            pubKeyRing = PgpPublicKeyRing.InsertPublicKey(pubKeyRing, sk.PublicKey);

            ReplacePublicKeyRing(pubKeyRing);
            ReplaceSecretKeyRing(keyRing);
            Save(false);
            // Returns the refreshed information for the primary key, which now includes the new
            // subkey.
            return GetKey(keyId);
        }

        /// <summary>
        /// Adds ADK key to the user. ADK keys can be used to decrypt the content that was encrypted with the user public key. Use PgpKeysManager.GetPublicKeyRingCollection to check 
        /// available keys. 
        /// </summary>
        /// <param name="userId">User Id of the user</param>
        /// <param name="privateKeyPassword">Private key password</param>
        /// <param name="adkUserId">User Id of the ADK key </param>
        /// <returns>Key info oobject of newl modified keys or null if no adkkeys were added</returns>
        public KeyPairInformation AddAdkKey(String userId, String privateKeyPassword, string adkUserId)
        {
            PgpPublicKeyRing pgpKey = FindPublicKeyRing(userId);
            PgpPublicKeyRing adkPgpKey = FindPublicKeyRing(adkUserId);
            return InternalAddAdkKey(pgpKey.GetPublicKey().KeyId, privateKeyPassword, adkPgpKey.GetPublicKey().KeyId);
        }
        /// <summary>
        /// Adds ADK key to the user. ADK keys can be used to decrypt the content that was encrypted with the user public key. Use PgpKeysManager.GetPublicKeyRingCollection to check 
        /// available keys. 
        /// </summary>
        /// <param name="keyId">Key Id of the key</param>
        /// <param name="privateKeyPassword">Private key password</param>
        /// <param name="adkKeyId">Key id of the ADK key </param>
        /// <returns>Key info oobject of newl modified keys or null if no adkkeys were added</returns>
        public KeyPairInformation AddAdkKey(long keyId, String privateKeyPassword, long adkKeyId)
        {
            return InternalAddAdkKey(keyId, privateKeyPassword, adkKeyId);
        }
        private KeyPairInformation InternalAddAdkKey(long keyId, String privateKeyPassword, long adkKeyId)
        {
            PgpPublicKeyRing pgpKey = this.GetPublicKeyRing(keyId);
            if (pgpKey == null)
            {
                throw new WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }
            PgpPublicKey key = pgpKey.GetPublicKey();
            
            PgpPublicKeyRing adkPgpKeyRing = this.GetPublicKeyRing(adkKeyId);
            if (adkPgpKeyRing == null)
            {
                throw new WrongPublicKeyException("No public key exists with key Id :" + adkKeyId);
            }
            
            PgpPublicKey adkPgpKey = adkPgpKeyRing.GetPublicKey(adkKeyId);

            PgpSecretKeyRing secretKeyRing = GetSecretKeyRing(key.KeyId);
            if (secretKeyRing == null)
            {
                throw new WrongPrivateKeyException("No secret key found. You must have the secret key with key Id :" + keyId);
            }
            
            PgpSignatureGenerator sGen = null;
            try
            {
                HashAlgorithmTag hashAlgorithm = HashAlgorithmTag.Sha1;
                if (PublicKeyAlgorithmTag.ECDsa == pgpKey.GetPublicKey().Algorithm || PublicKeyAlgorithmTag.ECDH == pgpKey.GetPublicKey().Algorithm)
                {
                    hashAlgorithm = HashAlgorithmTag.Sha512;
                }

                sGen = new PgpSignatureGenerator(pgpKey.GetPublicKey().Algorithm, hashAlgorithm);

            }
            catch (Exception ex)
            {
                throw new PGPException("creating signature generator: " + ex, ex);
            }

            // Only the first signature on the primary key that carries a KeyFlags subpacket gets
            // the ADK entry added; the method returns right after rewriting it. If no signature
            // qualifies, nothing changes and null is returned.
            foreach (PgpSignature pgpSig in key.GetSignatures())
            {
                if (pgpSig.HasSubpackets)
                {
                    PgpSignatureSubpacketVector hashed = pgpSig.GetHashedSubPackets();
                    PgpSignatureSubpacketVector unhashed = pgpSig.GetUnhashedSubPackets();
                    
                    if ((hashed != null) && hashed.GetSubpacket(SignatureSubpacketTag.KeyFlags) != null)
                    {

                        // Starts from a copy of every existing hashed subpacket, so the new
                        // self-signature keeps the old flags and preferences and only gains the
                        // ADK placeholder.
                        PgpSignatureSubpacketGeneratorExtended hGen = CopySignatureFully(hashed);

                        // The layout is two marker bytes followed by a 20-byte fingerprint.
                        // GetAdkKeysCount and GetAdkKeyFingerprint recognise entries by these
                        // first two bytes (0x80, 17 = 0x11).
                        byte[] bytes = new byte[2 + 20];
                        bytes[0] = BaseLib.ADK_BYTE_0;
                        bytes[1] = BaseLib.ADK_BYTE_1;
                        // Copies exactly 20 bytes, so the ADK key's fingerprint must be at least
                        // 20 bytes long; a shorter one makes Array.Copy throw.
                        Array.Copy(adkPgpKey.GetFingerprint(), 0, bytes, 2, 20);

                        hGen.SetPlaceholder(false, bytes);

                        hashed = hGen.Generate();

                        sGen.SetHashedSubpackets(hashed);


                        if (unhashed != null)
                        {
                            sGen.SetUnhashedSubpackets(unhashed);
                        }

                        // The old certification is removed before the replacement is generated, so
                        // the key never carries both the old and the new signature.
                        PgpPublicKey modifiedKey = PgpPublicKey.RemoveCertification(key, pgpSig);

                        // The new signature keeps the original signature type, so a user-id
                        // certification stays a user-id certification.
                        sGen.InitSign(pgpSig.SignatureType, BaseLib.ExtractPrivateKey(secretKeyRing.GetSecretKey(), privateKeyPassword));

                        sGen.SetHashedSubpackets(hashed);
                        sGen.SetUnhashedSubpackets(pgpSig.GetUnhashedSubPackets());
                        PgpSignature newPgpKeySig = null;

                        // A primary-user-id signature is reissued over the first user id on the
                        // key. Any other qualifying signature is reissued over the user id it
                        // certified, or as a direct-key signature when it belongs to no user id.
                        if (hashed.IsPrimaryUserId())
                        {
                            string userId = null;

                            foreach (String name in key.GetUserIds())
                            {
                                userId = name;
                                break;
                            }

                            newPgpKeySig = sGen.GenerateCertification(userId, modifiedKey);
                            modifiedKey = PgpPublicKey.AddCertification(modifiedKey, userId, newPgpKeySig);
                        }
                        else
                        {
                            string sigUserId = CertifiedUserId(key, pgpSig);
                            if (sigUserId != null)
                            {
                                newPgpKeySig = sGen.GenerateCertification(sigUserId, modifiedKey);
                                modifiedKey = PgpPublicKey.AddCertification(modifiedKey, sigUserId, newPgpKeySig);
                            }
                            else
                            {
                                newPgpKeySig = sGen.GenerateCertification(modifiedKey);
                                modifiedKey = PgpPublicKey.AddCertification(modifiedKey, newPgpKeySig);
                            }
                        }

                        pgpKey = PgpPublicKeyRing.RemovePublicKey(pgpKey, key);
                        pgpKey = PgpPublicKeyRing.InsertPublicKey(pgpKey, modifiedKey);

                        ReplacePublicKeyRing(pgpKey);
                        // The returned entry is read from the keys map after the ring has been
                        // replaced. Unlike AddEncryptionSubKey, this method does not call Save.
                        return (KeyPairInformation)keys[pgpKey.GetPublicKey().KeyId];
                    }
                }
            }

            return null;
            

        }


        private void InternalAddJpegImage(long keyId, long secretKeyId, String privateKeyPassword, byte[] jpegImageData)
        {

            PgpPublicKeyRing pgpKey = this.GetPublicKeyRing(keyId);
            if (pgpKey == null)
            {
                throw new WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }
            PgpPublicKey key = pgpKey.GetPublicKey();
            
            PgpSecretKeyRing secretKeyRing = GetSecretKeyRing(secretKeyId);
            if (secretKeyRing == null)
            {
                throw new WrongPrivateKeyException("No secret key found. You must have the secret key with key Id :" + secretKeyId);
            }
            PgpSignatureGenerator sGen = null;
            try
            {

                HashAlgorithmTag hashAlgorithm = HashAlgorithmTag.Sha1;
                if (PublicKeyAlgorithmTag.ECDsa == secretKeyRing.GetPublicKey().Algorithm || PublicKeyAlgorithmTag.ECDH == secretKeyRing.GetPublicKey().Algorithm)
                {
                    hashAlgorithm = HashAlgorithmTag.Sha512;
                }
                sGen = new PgpSignatureGenerator(secretKeyRing.GetPublicKey().Algorithm, hashAlgorithm);
            }
            catch (Exception ex)
            {
                throw new PGPException("creating signature generator: " + ex, ex);
            }

            try
            {

                // The image is bound with a positive certification made by the signing key, which
                // may be a different key from the one that receives the image.
                sGen.InitSign(PgpSignature.PositiveCertification, BaseLib.ExtractPrivateKey(secretKeyRing.GetSecretKey(), privateKeyPassword));


                PgpUserAttributeSubpacketVectorGenerator vGen = new PgpUserAttributeSubpacketVectorGenerator();
                vGen.SetImageAttribute(ImageAttrib.Format.Jpeg, jpegImageData);

                PgpUserAttributeSubpacketVector userAttributes = vGen.Generate();



                // Generate certification/signature
                PgpSignature certificationSignature = sGen.GenerateCertification(userAttributes, key);

                // Add to public key 
                PgpPublicKey modifiedKey = PgpPublicKey.AddCertification(key, userAttributes, certificationSignature);

                // Replace public key in public key ring

                pgpKey = PgpPublicKeyRing.RemovePublicKey(pgpKey, key);
                pgpKey = PgpPublicKeyRing.InsertPublicKey(pgpKey, modifiedKey);
            }
            catch (Exception ex)
            {
                throw new PGPException("adding image for keyId : " + keyId, ex);

            }

            // The store is updated only after every step has succeeded; any failure inside the try
            // block leaves it untouched.
            ReplacePublicKeyRing(pgpKey);
         }

        /// <summary>
        /// Adds new user id to the key. The new user id will not be the primary one.
        /// </summary>   
        /// <param name="keyId">Key id of the key</param>   
        /// <param name="privateKeyPassword">Private key password</param>
        /// <param name="newUserId">User ID to be added</param>
       
        public void AddUserId(long keyId, String privateKeyPassword, String newUserId)
        {
            PgpPublicKeyRing pgpKey = GetPublicKeyRing(keyId);
            if (pgpKey == null)
            {
                throw new WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }
            PgpPublicKey key = pgpKey.GetPublicKey();
            // The trust level is read before the ring is replaced and set again afterwards, so it
            // carries over to the rewritten key.
            TrustLevel trust = GetTrust(key.KeyId);

            PgpSignatureGenerator sGen = null;
            try
            {
                // Always uses SHA-1, even for elliptic-curve keys.
                sGen = new PgpSignatureGenerator(key.Algorithm, HashAlgorithmTag.Sha1);
            }
            catch (Exception ex)
            {
                throw new PGPException("creating signature generator: "+ex, ex);
            }

            PgpSecretKeyRing secretKeyRing = GetSecretKeyRing(key.KeyId);
            if (secretKeyRing == null)
            {
                throw new WrongPrivateKeyException("No secret key found. You must have the secret key with key Id :" + keyId);
            }
           
            try
            {
                sGen.InitSign(PgpSignature.DefaultCertification, BaseLib.ExtractPrivateKey(secretKeyRing.GetSecretKey(), privateKeyPassword));

                PgpSignature certificationSignature = sGen.GenerateCertification(newUserId, key);
           
            PgpPublicKey modifiedKey = PgpPublicKey.AddCertification(key, newUserId, certificationSignature);

          
            pgpKey = PgpPublicKeyRing.RemovePublicKey(pgpKey, key);
            pgpKey = PgpPublicKeyRing.InsertPublicKey(pgpKey, modifiedKey);
            }
            catch (Exception ex)
            {
                throw BaseLib.newPGPException("creating signature for userId : "+newUserId, ex);

            }

            ReplacePublicKeyRing(pgpKey);
            SetTrust(key.KeyId, trust);
        }

        /// <summary>
        /// Deletes a user id from the key. Only the public key ring modified (secret keys are not touched)
        /// </summary>
        /// <param name="keyId">Key id of the key</param>
        /// <param name="userId">User id to be deleted</param>
        /// <returns>true is success , false if the user id was not found</returns>
        public bool DeleteUserId(long keyId, String userId)
        {
            PgpPublicKeyRing pgpKey = this.GetPublicKeyRing(keyId);
            if (pgpKey == null)
            {
                throw new WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }

            PgpPublicKey key = pgpKey.GetPublicKey();
            // The certification returns null when the user id is not on the key, which leads to
            // the false result.
            PgpPublicKey modifiedKey = PgpPublicKey.RemoveCertification(key, userId);

            if (modifiedKey != null)
            {
                pgpKey = PgpPublicKeyRing.RemovePublicKey(pgpKey, key);
                pgpKey = PgpPublicKeyRing.InsertPublicKey(pgpKey, modifiedKey);
                ReplacePublicKeyRing(pgpKey);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The user id on the key that a signature certifies, or null when it certifies none.
        /// </summary>
        private static string CertifiedUserId(PgpPublicKey key, PgpSignature sig)
        {
            foreach (string id in key.GetUserIds())
            {
                foreach (PgpSignature idSig in key.GetSignaturesForId(id))
                {
                    if (idSig == sig)
                    {
                        return id;
                    }
                }
            }
            return null;
        }
    }
}
