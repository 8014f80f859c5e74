using System;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.Attr;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Utilities.Encoders;
using CalvoRia.Pgp.Exceptions;
using System.Collections;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using System.Collections.Generic;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Holds all the keys used for signing,decrypting, data encryption and Key/SignatureVerification  (Public and Secret)
    /// </summary>
    public partial class KeyStore
    {
        /// <summary>
        /// Gets the fingerprint of the ADK key used to encrypt a Secret Key
        /// </summary>
        /// <param name="keyId">The 64-bit key Identifier of the Public Key we are examining</param>
        /// <param name="adkIndex">The zero-based index of the Additional Decryption Key</param>
        /// <returns></returns>
        public string GetAdkKeyFingerprint(long keyId, int adkIndex)
        {
            //FIRST NEED TO LOOP THROUGH ALL PUBLIC KEYSIGNATURE SUBPACKETS TO SEE WHICH ONE IS AN "ADK" -  BYTE[0]=128 AND BYTE[1]=17 CUZ ITS NOT EXPOSED BY PGPSIGNTURESUBPACKET
            byte[] dataBytes = null;

            //1) Get the Public Key
            PgpPublicKeyRing pubKeyRing = this.GetPublicKeyRingByKeyId(keyId);
            // This lookup throws on a missing ring. The overloads that go through
            // FindPublicKeyRing instead rely on that method's own handling of a miss.
            if (pubKeyRing == null) throw new WrongPublicKeyException("could not  find  Public Public Key for Key Id " + keyId);
            PgpPublicKey pubKey = pubKeyRing.GetPublicKey();

            //2) go through all the signature SUBPACKETS of the key being used to encrypt this secret key
            int ijj = 0;
            // The counter runs across every key in the ring and every signature on each one, so
            // adkIndex is a position in that combined order rather than a position on one
            // signature.
            foreach (PgpPublicKey oo in pubKeyRing.GetPublicKeys())
            {
                foreach (PgpSignature sig in oo.GetSignatures())
                {
                    if (sig.GetHashedSubPackets() != null)
                    {
                        foreach (SignatureSubpacket sSP in sig.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.Placeholder))
                        {
                            //Get the data of this SigSubpacket
                            dataBytes = sSP.GetData();
                            // Only hashed subpackets on self-signatures count: the issuer must be
                            // this ring's master key, so ADK entries that another key signed onto
                            // the ring are skipped. A data array shorter than two bytes would
                            // throw here.
                            if (sig.KeyId == pubKey.KeyId && dataBytes[0] == 128 && dataBytes[1] == 17)
                            {
                                //ADK SUBPACKET FOUND!
                                if (ijj == adkIndex)
                                {
                                    //Exatract teh Fingrprint - block 2 -> 22 (the sub packet is [0..22] - block 0 is (128) and block 1 is (17))
                                    byte[] fprintbytes = new byte[dataBytes.Length - 2];
                                    // Everything after the two marker bytes is taken as the
                                    // fingerprint. ApplyAdkKey writes 22 bytes, which leaves 20
                                    // bytes here and gives a 40-character lowercase hex string.
                                    Array.Copy(dataBytes, 2, fprintbytes, 0, dataBytes.Length - 2);
                                    //HEX the hell out of the bytes and return it
                                    return System.Text.ASCIIEncoding.ASCII.GetString(Hex.Encode(fprintbytes));
                                }
                                else ijj++;
                            }
                        }
                    }
                }
            }
            //Else ADK NOT FOUND - EXCEPTION OUT!
            throw new IndexOutOfRangeException("Specified ADK Index not found");
        }

        #region JpegImages --------------
        /// <summary>
        /// The new image is appended - setting it as primary User ID. The signature used belongs to the same identity.
        /// </summary>
        /// <param name="userId">The User ID of the key to be modified</param>
        /// <param name="privateKeyPassword">The passphrase of the key - you will be asked to enter it once a signature on the new identity is being created by the key</param>
        /// <param name="jpegImageData">The JPEG image represented as data - loaded by the programmer</param>
        public void AddJpegImage(string userId, string privateKeyPassword, byte[] jpegImageData)
        {
            //First find the signing key id belong to this user id
            var pubRing = this.FindPublicKeyRing(userId);
            this.AddJpegImage(pubRing.GetPublicKey().KeyId, privateKeyPassword, jpegImageData);
        }

        /// <summary>
        /// The new image is appended - setting it as primary User ID. The signature used belongs to the 'signingUserId'
        /// </summary>
        /// <param name="userId">The User ID of the key to be modified</param>
        /// <param name="signingUserId">The User ID of the private key to be used for signature (out of the secret key ring ot this User ID)</param>
        /// <param name="privateKeyPassword">The passphrase of the key - you will be asked to enter it once a signature on the new identity is being created by the key</param>
        /// <param name="jpegImageData">The JPEG image represented as data - loaded by the programmer</param>
        public void AddJpegImage(string userId, string signingUserId, string privateKeyPassword, byte[] jpegImageData)
        {
            //First find the key id belong to this user id
            var pubRing = this.FindPublicKeyRing(userId);
            //Then find the signing key id belong to the signing user id
            var privRing = this.FindSecretKeyRing(signingUserId);
            this.AddJpegImage(pubRing.GetPublicKey().KeyId, privRing.GetPublicKey().KeyId, privateKeyPassword, jpegImageData);
        }

        /// <summary>
        /// The new image is appended - setting it as primary User ID. The signature used belongs to the 'signingSecretKeyId'
        /// </summary>
        /// <param name="keyId">The 64-bit keyId of the key to be modified</param>
        /// <param name="signingSecretKeyId">The 64-bit keyId of the private key to be used for signature (out of the secret key ring ot this KeyId)</param>
        /// <param name="privateKeyPassword">The passphrase of the key - you will be asked to enter it once a signature on the new identity is being created by the key</param>
        /// <param name="jpegImageData">The JPEG image represented as data - loaded by the programmer</param>
        public void AddJpegImage(long keyId, long signingSecretKeyId, string privateKeyPassword, byte[] jpegImageData)
        {
            this.EmbedJpegImage(keyId, signingSecretKeyId, privateKeyPassword, jpegImageData);
        }

        /// <summary>
        /// The new image is appended - setting it as primary User ID. The signature used belongs to the same identity.
        /// </summary>
        /// <param name="keyId">The 64-bit keyId of the key to be modified</param>
        /// <param name="privateKeyPassword">The passphrase of the key - you will be asked to enter it once a signature on the new identity is being created by the key</param>
        /// <param name="jpegImageData">The JPEG image represented as data - loaded by the programmer</param>
        public void AddJpegImage(long keyId, string privateKeyPassword, byte[] jpegImageData)
        {
            this.EmbedJpegImage(keyId, keyId, privateKeyPassword, jpegImageData);
        }

        #endregion

        #region SubKeys ---------------

        public KeyPairInformation AddEncryptionSubKey(string userId, string privateKeyPassword, EcCurve curve)
        {
            var pubRing = FindPublicKeyRing(userId);
            return this.AddEncryptionSubKey(pubRing.GetPublicKey().KeyId, privateKeyPassword, curve);
        }


        public KeyPairInformation AddEncryptionSubKey(long keyId, string privateKeyPassword, EcCurve curve)
        {

            // Any curve other than P384 or P521 maps to 256. The EC branch below then turns the
            // number back into a curve name.
            var keySize = 256;
            if (EcCurve.P384.Equals(curve))
            {
                keySize = 384;
            }
            else if (EcCurve.P521.Equals(curve))
            {
                keySize = 521;
            }
            return this.AddEncryptionSubKey(keyId, privateKeyPassword, KeyAlgorithm.EC, keySize);
        }

        public KeyPairInformation AddEncryptionSubKey(string userId, string privateKeyPassword, KeyAlgorithm keyAlgorithm, int keySize)
        {
            var pubRing = FindPublicKeyRing(userId);
            return this.AddEncryptionSubKey(pubRing.GetPublicKey().KeyId, privateKeyPassword, keyAlgorithm, keySize);
        }


        public KeyPairInformation AddEncryptionSubKey(long keyId, string privateKeyPassword, KeyAlgorithm keyAlgorithm, int keySize)
        {
            PgpSecretKey signKey;
            PgpKeyPair keyPair = null;
            var secretKeyRing = GetSecretKeyRingById(keyId);

            //1) Get the secret (master) key of the Secret Key Ring
            signKey = secretKeyRing.GetSecretKey();

            //2) Generate Sign/Encrypt Asymmetric Keypair
            DateTime timeStamp = DateTime.UtcNow;
            // When IsSubkeyEnabled is false the key creation time uses local time instead of UTC.
            // Changing this changes the timestamp stored in the key, and with it the fingerprint.
            if (!this.IsSubkeyEnabled)
            {
                timeStamp = DateTime.Now;
            }

            keyPair = null;

            //RSA
            if (keyAlgorithm.Equals(KeyAlgorithm.RSA))
            {
                IAsymmetricCipherKeyPairGenerator kpg = GeneratorUtilities.GetKeyPairGenerator(RSA);
                SecureRandom random = new SecureRandom();
                // The generator is seeded with a fresh SecureRandom. The local random variable is
                // unused. The value 25 is the prime certainty passed to the RSA generator.
                kpg.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537), new SecureRandom(), keySize, 25));
                AsymmetricCipherKeyPair rsaKeyPair = kpg.GenerateKeyPair();
                keyPair = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, rsaKeyPair, timeStamp);
            }
            //EL GAMAL
            else if (keyAlgorithm.Equals(KeyAlgorithm.ELGAMAL))
            {
                ElGamalKeyGenerationParameters gparam = null;
                ElGamalParamGenerator paramGenerator = new ElGamalParamGenerator();
                HexNumber[][] keySettings = paramGenerator.GenerateParameters(keySize);
                // Index [0][1] becomes the generator g and [0][0] becomes the prime p.
                // ElGamalParameters takes p first, so the two values are passed in swapped order
                // on the next line.
                BigInteger generator = new BigInteger(keySettings[0][1].ToString(16u), 16);
                BigInteger prime = new BigInteger(keySettings[0][0].ToString(16u), 16);

                ElGamalParameters elParams = new ElGamalParameters(prime, generator);
                gparam = new ElGamalKeyGenerationParameters(new SecureRandom(), elParams);
                ElGamalKeyPairGenerator kpgen = new ElGamalKeyPairGenerator();
                kpgen.Init(gparam);
                AsymmetricCipherKeyPair elGamalKeyPair = kpgen.GenerateKeyPair();
                keyPair = new PgpKeyPair(PublicKeyAlgorithmTag.ElGamalEncrypt, elGamalKeyPair, timeStamp);
            }
            //EC (Elliptic Curve)
            else
            {
                IAsymmetricCipherKeyPairGenerator kpg = GeneratorUtilities.GetKeyPairGenerator("ECDH");
                SecureRandom random = new SecureRandom();
                Org.BouncyCastle.Asn1.DerObjectIdentifier keyCurve = NistNamedCurves.GetOid("P-256");
                // Sizes from 257 to 520 map to P-384, sizes of 521 and above map to P-521, and any
                // size of 256 or less falls back to P-256. For example, 300 selects P-384.
                if (keySize > 256 && keySize < 521)
                {
                    keyCurve = NistNamedCurves.GetOid("P-384");
                }
                else if (keySize >= 521)
                {
                    keyCurve = NistNamedCurves.GetOid("P-521");
                }
                kpg.Init(new ECKeyGenerationParameters(keyCurve, random));
                AsymmetricCipherKeyPair ecdhKeyPair = kpg.GenerateKeyPair();
                ECPrivateKeyParameters priv = (ECPrivateKeyParameters)ecdhKeyPair.Private;
                // The plain EC private key is rewrapped as an ECDH key so that PgpKeyPair emits an
                // ECDH packet. The numbers 9 and 10 are the KDF hash and the key-wrap algorithm
                // ids passed to ECDHPrivateKeyParameters.
                ECDHPrivateKeyParameters ecDHPriv = new ECDHPrivateKeyParameters("ECDH", priv.D, priv.PublicKeyParamSet, 9, 10, new byte[0]);
                AsymmetricCipherKeyPair ecKeyPair = new AsymmetricCipherKeyPair(ecdhKeyPair.Public, ecDHPriv);
                keyPair = new PgpKeyPair(PublicKeyAlgorithmTag.ECDH, ecKeyPair, timeStamp);
            }

            //Create the Signature Generator for Master key
            PgpSignatureGenerator sGen = new PgpSignatureGenerator(signKey.PublicKey.Algorithm, HashAlgorithmTag.Sha1);
            // EC master keys sign with SHA-512 and all others with SHA-1, which matches the rule
            // in ApplyAdkKey and EmbedJpegImage.
            if (signKey.PublicKey.Algorithm.Equals(PublicKeyAlgorithmTag.ECDsa) || signKey.PublicKey.Algorithm.Equals(PublicKeyAlgorithmTag.ECDH))
            {
                sGen = new PgpSignatureGenerator(signKey.PublicKey.Algorithm, HashAlgorithmTag.Sha512);
            }
            sGen.InitSign(PgpSignature.SubkeyBinding, PgpHelper.GetPrivateKey(signKey, privateKeyPassword));


            //Fully Expand SubPackets for generating Sig
            PgpSignatureSubpacketGenerator sSPGen = new PgpSignatureSubpacketGenerator();


            //Adjust Flags (the subkey is for encryption)

            if (!this.EncryptSecretKeys)
            {
                sSPGen.SetKeyFlags(true, KeyFlags.EncryptComms | KeyFlags.EncryptStorage);
            }

            //Generate
            sGen.SetHashedSubpackets(sSPGen.Generate());

            //Suppose to set as well - but left null
            sGen.SetUnhashedSubpackets(null);


            //make the rings in accordance with Masters ones (adjust them)
            IList kMasterSignitures = PgpHelper.CreateList();

            //Add the Key Encrypting SubKey Binding Signature Data
            //(master)      //(sub)
            kMasterSignitures.Add(sGen.GenerateCertification(signKey.PublicKey, keyPair.PublicKey));


            Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag sKeyEncAlg = PgpHelper.ParseSymmetricAlgorithm(this.KekCypher.ToString());

            // fix the issue with PGPPublicKey constructor which marks the subkey as not master key
            PgpPublicKey publicSubKey = new PgpPublicKey(keyPair.PublicKey, null, kMasterSignitures);
            publicSubKey.publicPk = new PublicSubkeyPacket(publicSubKey.publicPk.Algorithm,
                publicSubKey.publicPk.GetTime(), publicSubKey.publicPk.Key);

            // The new secret subkey is protected with the owner's passphrase and the store's KEK
            // cipher, so one passphrase unlocks the master key and the subkey alike.
            PgpSecretKey fullKey = new PgpSecretKey(keyPair.PrivateKey, publicSubKey, sKeyEncAlg, privateKeyPassword.ToCharArray(), true, new SecureRandom());
            secretKeyRing = PgpSecretKeyRing.InsertSecretKey(secretKeyRing, fullKey);
            var pubRing = this.GetPublicKeyRingById(keyId);
            // The public and secret rings are both updated before the save, so the two stay in
            // step. The result is read back by master key id, not by the new subkey's id.
            pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, fullKey.PublicKey);
            this.ReplacePublicKeyRing(pubRing);


            this.UpdateSecretKeyRing(secretKeyRing);

            //store the changes
            this.SaveIfChanged(false);

            return this.GetKey(keyId);
        }

        /// <summary>
        /// Adds an extra ADK to the specified key - Borrows the details from 'adkUserId' key
        /// </summary>
        /// <param name="userId">The User ID of the key to be modified</param>
        /// <param name="privateKeyPassword">The passphrase of the key - you will be asked to enter it once a signature on the new identity is being created by the key</param>
        /// <param name="adkUserId">The User ID of the Public Key which data will be copied over (MUST BE PUBLIC KEY)</param>
        /// <returns></returns>
        public KeyPairInformation AddAdkKey(string userId, string privateKeyPassword, string adkUserId)
        {
            var userIdKey = FindPublicKeyRing(userId);
            var adkUserIdKey = FindPublicKeyRing(adkUserId);

            return this.ApplyAdkKey(userIdKey.GetPublicKey().KeyId, privateKeyPassword, adkUserIdKey.GetPublicKey().KeyId);
        }

        /// <summary>
        /// Adds an extra ADK to the specified key - Borrows the details from 'adkUserId' key
        /// </summary>
        /// <param name="keyId">The 64-bit KeyId of the key to be modified</param>
        /// <param name="privateKeyPassword">The passphrase of the key - you will be asked to enter it once a signature on the new identity is being created by the key</param>
        /// <param name="adkKeyId">The Public 64-bit KeyId of the Public Key which data will be copied over (MUST BE PUBLIC KEY)</param>
        /// <returns></returns>
        public KeyPairInformation AddAdkKey(long keyId, string privateKeyPassword, long adkKeyId)
        {
            return this.ApplyAdkKey(keyId, privateKeyPassword, adkKeyId);
        }


        //ADD ADK --------------
        private KeyPairInformation ApplyAdkKey(long keyId, string keyPassword, long adkKeyId)
        {
            PgpPublicKeyRing pubKeyRing = this.GetPublicKeyRingByKeyId(keyId);
            if (pubKeyRing == null) throw new WrongPublicKeyException("could not  find  Public Public Key for Key Id " + keyId);
            PgpPublicKey pubKey = pubKeyRing.GetPublicKey();

            //Get the ADK Public Key you want to add
            PgpPublicKeyRing adkPubKeyRing = this.GetPublicKeyRingByKeyId(adkKeyId);
            if (adkPubKeyRing == null) throw new WrongPublicKeyException("could not  find  Public Public Key for Key Id " + adkKeyId);
            PgpPublicKey adkPubKey = adkPubKeyRing.GetPublicKey(adkKeyId);

            //Obtain the Secret Keys
            PgpSecretKeyRing pKR = this.FindSecretKeyRing(pubKey.KeyId);
            if (pKR == null) throw new WrongPrivateKeyException("could not  find  Secret Private Key for Key Id " + keyId);
            PgpSignatureGenerator sGen = null;
            try
            {
                HashAlgorithmTag HASH_ALGORITHM = HashAlgorithmTag.Sha1; // DSA default                          

                // The hash choice follows the algorithm of the key being modified. That key's own
                // secret ring signs here, so it is also the signing algorithm.
                if (PublicKeyAlgorithmTag.ECDsa == pubKeyRing.GetPublicKey().Algorithm || PublicKeyAlgorithmTag.ECDH == pubKeyRing.GetPublicKey().Algorithm)
                {
                    HASH_ALGORITHM = HashAlgorithmTag.Sha512; // ECDSA default
                }
                sGen = new PgpSignatureGenerator(pubKeyRing.GetPublicKey().Algorithm, HASH_ALGORITHM);
            }
            catch (Exception exc)
            {
                throw new PGPException("Can't extract signing key." + exc, exc);
            }

            foreach (PgpSignature sig in pubKey.GetSignatures())
            {
                if (sig.HasSubpackets)
                {
                    PgpSignatureSubpacketVector sHSpV = sig.GetHashedSubPackets();
                    PgpSignatureSubpacketVector sSpV = sig.GetUnhashedSubPackets();

                    // Only the first signature that has hashed KeyFlags is rewritten, and the
                    // method returns straight after it. If no signature carries KeyFlags, nothing
                    // changes and the method returns null.
                    if (sHSpV != null && sHSpV.GetSubpacket(SignatureSubpacketTag.KeyFlags) != null)
                    {
                        // The builder starts from the existing hashed subpackets, so the new
                        // self-signature keeps its flags, preferences and expiry. Any ADK entries
                        // already present are copied first and the new one is appended after them.
                        SubpacketBuilder kHandle = this.CopySubpackets(sHSpV);
                        byte[] ADK_SIGNATURE_SUBPACKET_INFO = new byte[22];
                        ADK_SIGNATURE_SUBPACKET_INFO[0] = 128;
                        ADK_SIGNATURE_SUBPACKET_INFO[1] = 17;
                        // The layout is two marker bytes followed by the 20-byte ADK fingerprint,
                        // which is the same layout GetAdkKeyFingerprint reads back. A fingerprint
                        // shorter than 20 bytes makes Array.Copy throw.
                        Array.Copy(adkPubKey.GetFingerprint(), 0, ADK_SIGNATURE_SUBPACKET_INFO, 2, 20);
                        kHandle.setExperimentalAdk(false, ADK_SIGNATURE_SUBPACKET_INFO);
                        sHSpV = kHandle.getSignatureSubPacketVector();

                        sGen.SetHashedSubpackets(sHSpV);
                        if (sSpV != null)
                        {
                            sGen.SetUnhashedSubpackets(sSpV);
                        }

                        // The old self-signature is dropped before the new one is added, so the
                        // key ends up with exactly one replacement. Without this the old and new
                        // certifications would both remain.
                        PgpPublicKey updatedKey = PgpPublicKey.RemoveCertification(pubKey, sig);
                        sGen.InitSign(sig.SignatureType, PgpHelper.GetPrivateKey(pKR.GetSecretKey(), keyPassword));
                        // These setters repeat the ones above after InitSign. The unhashed set is
                        // then taken again from the original signature.
                        sGen.SetHashedSubpackets(sHSpV);
                        sGen.SetUnhashedSubpackets(sig.GetUnhashedSubPackets());

                        PgpSignature newSignature = null;
                        // A primary-user-ID signature or other user-ID certification has to be
                        // re-bound to the user ID it certified; the first user ID on the key is
                        // the fallback.
                        if (sHSpV.IsPrimaryUserId() || sig.IsCertification())
                        {
                            string identity = null;
                            var identities = pubKey.GetUserIds().GetEnumerator();
                            if (identities.MoveNext())
                                identity = (string)identities.Current;
                            foreach (string id in pubKey.GetUserIds())
                                foreach (PgpSignature idSig in pubKey.GetSignaturesForId(id))
                                    if (idSig == sig)
                                        identity = id;

                            newSignature = sGen.GenerateCertification(identity, updatedKey);
                            updatedKey = PgpPublicKey.AddCertification(updatedKey, identity, newSignature);
                        }
                        else
                        {
                            // Any other signature that carries KeyFlags is re-issued as a
                            // certification over the key itself.
                            newSignature = sGen.GenerateCertification(pubKeyRing.GetPublicKey(), updatedKey);
                            updatedKey = PgpPublicKey.AddCertification(updatedKey, newSignature);
                        }

                        pubKeyRing = PgpPublicKeyRing.RemovePublicKey(pubKeyRing, pubKey);
                        pubKeyRing = PgpPublicKeyRing.InsertPublicKey(pubKeyRing, updatedKey);
                        this.ReplacePublicKeyRing(pubKeyRing);



                        // The store is not saved here, unlike AddEncryptionSubKey. The returned
                        // entry comes from keyPairInfos and may be null if that cache has no entry
                        // for this key id.
                        return (KeyPairInformation)this.keyPairInfos[pubKeyRing.GetPublicKey().KeyId];
                    }
                }
            }
            return null;

        }
        //--------------------


        //ADD JPEG --------------
        private void EmbedJpegImage(long keyId, long signingKeyId, string keyPassword, byte[] jpegImageData)
        {
            PgpPublicKeyRing pubKeyRing = this.GetPublicKeyRingByKeyId(keyId);
            if (pubKeyRing == null) throw new WrongPublicKeyException("could not  find  Public Public Key for Key Id " + keyId);
            PgpPublicKey pubKey = pubKeyRing.GetPublicKey();


            //Obtain the Secret Keys
            PgpSecretKeyRing pKR = this.FindSecretKeyRing(signingKeyId);
            if (pKR == null) throw new WrongPrivateKeyException("could not  find  Secret Private Key for Key Id " + signingKeyId);
            PgpSignatureGenerator sGen = null;
            try
            {
                HashAlgorithmTag HASH_ALGORITHM = HashAlgorithmTag.Sha1; // DSA default                          

                if (PublicKeyAlgorithmTag.ECDsa == pKR.GetPublicKey().Algorithm || PublicKeyAlgorithmTag.ECDH == pKR.GetPublicKey().Algorithm)
                {
                    HASH_ALGORITHM = HashAlgorithmTag.Sha512; // ECDSA default
                }
                sGen = new PgpSignatureGenerator(pKR.GetPublicKey().Algorithm, HASH_ALGORITHM);
            }
            catch (Exception exc)
            {
                throw new PGPException("Can't extract signing key." + exc, exc);
            }

            //We need to generate new signer that will sign this Image ATTRIB for USER ID UPDATE -> Basically  the RIGHT one!
            PgpPublicKey key = pubKeyRing.GetPublicKey();

            try
            {
                // The signing key may come from a different ring than the key being modified,
                // which makes this a third-party certification of the photo ID.
                sGen.InitSign(PgpSignature.PositiveCertification, PgpHelper.GetPrivateKey(pKR.GetSecretKey(), keyPassword));

                PgpUserAttributeSubpacketVectorGenerator gen = new PgpUserAttributeSubpacketVectorGenerator();
                gen.SetImageAttribute(ImageAttrib.Format.Jpeg, jpegImageData);
                PgpUserAttributeSubpacketVector v = gen.Generate();
                PgpSignature newUa_certification = sGen.GenerateCertification(v, key);
                PgpPublicKey newUa_newkey = PgpPublicKey.AddCertification(key, v, newUa_certification);

                // Rings are immutable, so the master key is removed and its re-certified copy
                // inserted, and the new ring then replaces the stored one.
                pubKeyRing = PgpPublicKeyRing.RemovePublicKey(pubKeyRing, key);
                pubKeyRing = PgpPublicKeyRing.InsertPublicKey(pubKeyRing, newUa_newkey);
            }
            catch (Exception exc)
            {
                // Every failure here, not only a wrong passphrase, is reported with this message.
                throw new PGPException("Wrong Passphrase supplied for signing the new User ID image. " + keyId, exc);
            }

            this.ReplacePublicKeyRing(pubKeyRing);
        }
        //--------------------



        public void AddUserId(long keyId, string privateKeyPassword, string newUserId)
        {

            PgpPublicKeyRing pubKeyRing = this.GetPublicKeyRingByKeyId(keyId);
            if (pubKeyRing == null) throw new WrongPublicKeyException("could not  find  Public Public Key for Key Id " + keyId);
            PgpPublicKey pubKey = pubKeyRing.GetPublicKey();


            PgpSignatureGenerator sGen = null;
            PgpSecretKeyRing pKR = null;

            // The trust level is captured before the ring is replaced and restored afterwards,
            // because replacing the ring may reset the trust stored for that key.
            TrustLevel keyTrust = this.GetTrust(pubKey.KeyId);

            sGen = null;
            try
            {
                // The hash is always SHA-1 here, whatever the key algorithm, unlike the EC special
                // case in the other methods.
                sGen = new PgpSignatureGenerator(pubKey.Algorithm, HashAlgorithmTag.Sha1);
            }
            catch (Exception exc)
            {
                throw new PGPException("Can't extract signing key." + exc, exc);
            }

            pKR = this.FindSecretKeyRing(pubKey.KeyId);
            if (pKR == null) throw new WrongPrivateKeyException("could not  find  Secret Private Key for Key Id " + keyId);


            try
            {
                sGen.InitSign(PgpSignature.DefaultCertification, PgpHelper.GetPrivateKey(pKR.GetSecretKey(), privateKeyPassword));

                PgpSignature cert = sGen.GenerateCertification(newUserId, pubKey);
                PgpPublicKey newCertKey = PgpPublicKey.AddCertification(pubKey, newUserId, cert);

                pubKeyRing = PgpPublicKeyRing.RemovePublicKey(pubKeyRing, pubKey);
                pubKeyRing = PgpPublicKeyRing.InsertPublicKey(pubKeyRing, newCertKey);
            }
            catch (Exception exc)
            {
                throw PgpHelper.CreateSigningException("Wrong Passphrase supplied for signing the new User ID image. " + newUserId, exc);
            }

            this.ReplacePublicKeyRing(pubKeyRing);
            this.SetTrust(pubKey.KeyId, keyTrust);


        }

        #region DeleteUserId -------------
        public bool DeleteUserId(long keyId, string userId)
        {

            PgpPublicKeyRing pubKeyRing = this.GetPublicKeyRingByKeyId(keyId);
            if (pubKeyRing == null) throw new WrongPublicKeyException("could not  find  Public Public Key for Key Id " + keyId);
            PgpPublicKey pubKey = pubKeyRing.GetPublicKey();
            // A null result means the user ID was not found on the key, and the method then
            // reports false without touching the store.
            PgpPublicKey pubKey2 = PgpPublicKey.RemoveCertification(pubKey, userId);
            if (pubKey2 != null)
            {
                pubKeyRing = PgpPublicKeyRing.RemovePublicKey(pubKeyRing, pubKey);
                pubKeyRing = PgpPublicKeyRing.InsertPublicKey(pubKeyRing, pubKey2);
                this.ReplacePublicKeyRing(pubKeyRing);
                return true;
            }
            else
                return false;
        }
        #endregion

        #region ChangeUserId --------------
        public bool ChangeUserId(long keyId, string privateKeyPassword, string oldUserId, string newUserId)
        {

            PgpPublicKeyRing pubKeyRing = this.GetPublicKeyRingByKeyId(keyId);
            if (pubKeyRing == null) throw new WrongPublicKeyException("could not  find  Public Public Key for Key Id " + keyId);
            PgpPublicKey pubKey = pubKeyRing.GetPublicKey();

            PgpSignatureSubpacketVector sHSpV = null;
            PgpSignatureSubpacketVector sSpV = null;
            // The first certification of the old user ID that carries KeyFlags supplies the
            // subpackets for the new ID. If none does, the last signature examined still leaves
            // its raw subpacket vectors in sHSpV and sSpV.
            if (pubKey.GetSignaturesForId(oldUserId) == null)
                return false;
            foreach (PgpSignature object2 in pubKey.GetSignaturesForId(oldUserId))
            {
                if (object2.HasSubpackets)
                {
                    sHSpV = object2.GetHashedSubPackets();
                    sSpV = object2.GetUnhashedSubPackets();
                    if (sHSpV != null && sHSpV.GetSubpacket(SignatureSubpacketTag.KeyFlags) != null)
                    {
                        SubpacketBuilder kHandle = this.CopySubpackets(sHSpV);
                        sHSpV = kHandle.getSignatureSubPacketVector();
                        break;
                    }
                }
            }
            // This reassigns pubKey. If the old ID is missing, the method returns false before
            // anything is signed.
            pubKey = PgpPublicKey.RemoveCertification(pubKey, oldUserId);
            if (pubKey != null)
            {
                PgpSignatureGenerator sGen = null;
                try
                {
                    sGen = new PgpSignatureGenerator(pubKey.Algorithm, HashAlgorithmTag.Sha1);
                    if (sHSpV != null)
                        sGen.SetHashedSubpackets(sHSpV);
                    if (sSpV != null)
                        sGen.SetUnhashedSubpackets(sSpV);
                }
                catch (Exception exc)
                {
                    throw new PGPException("Can't extract signing key." + exc, exc);
                }

                PgpSecretKeyRing pKR = this.FindSecretKeyRing(pubKey.KeyId);
                if (pKR == null) throw new WrongPrivateKeyException("could not  find  Secret Private Key for Key Id " + keyId);

                try
                {
                    sGen.InitSign(PgpSignature.PositiveCertification, PgpHelper.GetPrivateKey(pKR.GetSecretKey(), privateKeyPassword));

                    PgpSignature cert = sGen.GenerateCertification(newUserId, pubKey);
                    PgpPublicKey newCertKey = PgpPublicKey.AddCertification(pubKey, newUserId, cert);

                    // This removes by the modified key, which has the same key id as the ring's
                    // master key, so the stored master key is the one replaced.
                    pubKeyRing = PgpPublicKeyRing.RemovePublicKey(pubKeyRing, pubKey);
                    pubKeyRing = PgpPublicKeyRing.InsertPublicKey(pubKeyRing, newCertKey);
                }
                catch (WrongPasswordException exc)
                {
                    throw exc;
                }
                catch (Exception exc)
                {
                    throw PgpHelper.CreateSigningException("Wrong Passphrase supplied for signing the new User ID image. " + newUserId, exc);
                }

                this.ReplacePublicKeyRing(pubKeyRing);
                return true;
            }
            return false;
        }
        #endregion

        #region SetKeyExpirationTime
        /// <summary>
        /// Sets the expiration date of the key to now + validDays
        /// </summary>
        /// <param name="keyId"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="validDays"></param>
        /// <returns></returns>
        public KeyPairInformation SetKeyExpirationTime(long keyId, string privateKeyPassword, int validDays)
        {
            var pubRing = this.GetPublicKeyRingById(keyId);
            // Days are converted to seconds, so 30 days gives 2,592,000. The int product overflows
            // once validDays exceeds 24,855.
            return this.RenewCertifications(pubRing, keyId, privateKeyPassword, validDays * 24 * 60 * 60);
        }

        /// <summary>
        /// Sets the expiration date of the key to validToDate
        /// </summary>
        /// <param name="keyId"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="validToDate"></param>
        /// <returns></returns>
        public KeyPairInformation SetKeyExpirationTime(long keyId, string privateKeyPassword, DateTime validToDate)
        {
            // The span is measured from local now, so a date in the past gives a negative number
            // of seconds.
            TimeSpan ts = validToDate.Subtract(DateTime.Now);

            var pubRing = this.GetPublicKeyRingById(keyId);
            return this.RenewCertifications(pubRing, keyId, privateKeyPassword, ts.TotalSeconds);
        }


        public KeyPairInformation SetKeyExpirationTime(string keyUserId, string privateKeyPassword, DateTime validToDate)
        {
            TimeSpan ts = validToDate.Subtract(DateTime.Now);

            var pubRing = this.FindPublicKeyRing(keyUserId);
            return this.RenewCertifications(pubRing, pubRing.GetPublicKey().KeyId, privateKeyPassword, ts.TotalSeconds);
        }

        public KeyPairInformation SetKeyExpirationTime(string keyUserId, string privateKeyPassword, int validDays)
        {

            var pubRing = this.FindPublicKeyRing(keyUserId);
            return this.RenewCertifications(pubRing, pubRing.GetPublicKey().KeyId, privateKeyPassword, validDays * 24 * 60 * 60);
        }

        public KeyPairInformation ClearKeyExpirationTime(long keyId, string privateKeyPassword)
        {
            var pubRing = this.GetPublicKeyRingById(keyId);
            // An expiry of zero seconds is what clears the expiry.
            return this.RenewCertifications(pubRing, keyId, privateKeyPassword, 0);
        }

        public KeyPairInformation ClearKeyExpirationTime(string keyUserId, string privateKeyPassword)
        {
            var pubRing = this.FindPublicKeyRing(keyUserId);
            return this.RenewCertifications(pubRing, pubRing.GetPublicKey().KeyId, privateKeyPassword, 0);
        }
        #endregion
        #endregion

        #region ------ Private Methods --------
        private SubpacketBuilder CopySubpackets(PgpSignatureSubpacketVector sSPVec)
        {
            SubpacketBuilder kHandle = new SubpacketBuilder();

            //ADK subpackets
            if (sSPVec.HasSubpacket(SignatureSubpacketTag.Placeholder))
            {
                // Each ADK entry is copied as non-critical, whatever its original criticality.
                foreach (SignatureSubpacket nSbpckt in sSPVec.GetSubpackets(SignatureSubpacketTag.Placeholder))
                {
                    kHandle.setExperimentalAdk(false, nSbpckt.GetData());
                }
            }

            //Key Issuer
            if (sSPVec.GetIssuerKeyId() != 0L)
            {
                kHandle.setIssuerKeyId(true, sSPVec.GetIssuerKeyId());
            }

            //Key Flags
            if (sSPVec.GetKeyFlags() > 0)
            {
                kHandle.setKeyFlags(false, sSPVec.GetKeyFlags());
            }

            //Notation Data
            if (sSPVec.GetNotationDataOccurences().Length > 0)
            {
                for (int i = 0; i < sSPVec.GetNotationDataOccurences().Length; i++)
                {
                    NotationData nData = sSPVec.GetNotationDataOccurences()[i];
                    kHandle.setNotationSubPacket(nData.IsCritical(), nData.IsHumanReadable, nData.GetNotationName(), nData.GetNotationValue());
                }
            }

            //Preferred Compression Algorithms
            if (sSPVec.GetPreferredCompressionAlgorithms() != null)
            {
                kHandle.setPreferredCompressionAlgorithmsSubPacket(false, sSPVec.GetPreferredCompressionAlgorithms());
            }

            //Preferred Hash Algorithms
            if (sSPVec.GetPreferredHashAlgorithms() != null)
            {
                kHandle.setPreferredHashAlgorithmsSubPacket(false, sSPVec.GetPreferredHashAlgorithms());
            }


            //Preferred Symmetric Algorithms
            if (sSPVec.GetPreferredSymmetricAlgorithms() != null)
            {
                kHandle.setPreferredSymmetricAlgorithmsSubPacket(false, sSPVec.GetPreferredSymmetricAlgorithms());
            }

            //Signature Creation Time
            sSPVec.GetSignatureCreationTime();
            // The creation time is copied unconditionally, so a rebuilt signature keeps the old
            // time instead of the current one.
            kHandle.setSignatureCreationTime(false, sSPVec.GetSignatureCreationTime());

            //Signature Expiration Time
            if (sSPVec.GetSignatureExpirationTime() > 0L)
            {
                kHandle.setSignatureExpirationTime(false, sSPVec.GetSignatureExpirationTime());
            }

            //Signer User ID
            if (sSPVec.GetSignerUserId() != null)
            {
                kHandle.setSignerUserId(false, sSPVec.GetSignerUserId());
            }

            //Primary User ID
            if (sSPVec.IsPrimaryUserId())
            {
                kHandle.setPrimaryUserId(false, true);
            }

            //Key Expiration Time
            if (sSPVec.GetKeyExpirationTime() > 0L)
            {
                kHandle.setKeyExpirationTime(false, sSPVec.GetKeyExpirationTime());
            }

            return kHandle;
        }
        #endregion

    }//end of class KeyStore
}
