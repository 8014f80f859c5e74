using System;
using System.IO;
using System.Collections;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Asn1;
using CalvoRia.Pgp.Exceptions; 
using System.Security.Cryptography;
using CalvoRia.Pgp;
using CalvoRia.BC;
using System.Collections.Generic;

namespace CalvoRia.Pgp {
    /// <summary>
    /// PGP Lib for .NET
    /// </summary>
    public partial class PGPLib : IDisposable
    {
        /// <summary>
        /// Extracts encrypted data, decompress it, verify signature and saves the data to a new local file.
        /// </summary>
        /// <param name="enc">The PGP packet containing the encrypted data; obtains from PGP data stream.</param>
        /// <param name="signatureVerify">verify the signature if the file is also signed; works only with a valid keystore;</param>
        /// <param name="keyStore">A source of public keys for signature verification; Signature is verified only when this param is provided</param>
        /// <param name="privateKeyStream">A source of private keys for decryption; use keyStore if a null value is passed;</param>
        /// <param name="passwd">Private key password; This parameter is optional and will default to null if not provided. It is used for decrypting a private key.</param>
        /// <param name="publicKeyStream">A source of a single public key used only for signature verification; keyStore will be ignored if provided; (when this param is provided the KeyStore wont't be verified during decryption)</param>
        /// <param name="outputFolderLocation">the folder where files will be decrypted in</param>
        /// <param name="interrupt">A notification of the current execution status. Use PGPLib.Interrupt class.</param>
        /// <returns>
        /// The name of the file extracted
        /// </returns>
        /// <exception cref="WrongPasswordException">Private key exception: Incorrect password</exception>
        /// <exception cref="KeyIsRevokedException">Thrown when public or private key (depending on the operation) is revoked according to PGPLib.UseRevokedKeys</exception>
        /// <exception cref="KeyIsExpiredException">Thrown when public or private key (depending on the operation) is expired according to PGPLib.UseExpiredKeys</exception>
        internal string [] ParseEncryptedDataTo(PgpEncryptedDataList enc, bool signatureVerify,
            KeyStore keyStore, Stream privateKeyStream, String passwd, Stream publicKeyStream, 
            string outputFolderLocation, Interrupt interrupt = null)
        {

            if (privateKeyStream != null)
            { 
                Stream privateKeyStreamSeek = new MemoryStream();
                if (privateKeyStream.CanSeek) // avoid double buffering
                {
                    privateKeyStreamSeek = privateKeyStream;
                }
                else
                {
                    BaseLib.PipeAll(privateKeyStream, privateKeyStreamSeek);
                }
                privateKeyStreamSeek.Position = 0;
                privateKeyStream = privateKeyStreamSeek;
            } 
            // find secret key
            
            PgpSecretKeyRingBundle pgpSec = null;

            if (privateKeyStream != null)
            {
                pgpSec = BaseLib.CreatePgpSecretKeyRingBundle(privateKeyStream, passwd);
            }
            else
            {
                pgpSec = keyStore.secCollection;
            }

            WrongPasswordException wrongPasswordException = null;

            PgpPrivateKey sKey = null;
            PgpPublicKeyEncryptedData pbe = null;
            string [] keyIds = new string[enc.Count];
            Fill(keyIds, "Password encrypted");
            for (int i = 0; i < enc.Count; i++)
            {
                object obj = enc[i];
                if (obj is PgpPublicKeyEncryptedData)
                {
                    pbe = (PgpPublicKeyEncryptedData)obj;
                    keyIds[i] = KeyPairInformation.KeyIdToHex(pbe.KeyId);
    
                    Debug("Public key encrypted data packet found");
    
                    Debug("Encrypted with key ID {0}", keyIds[i].Equals("0") ? "wildcard" : keyIds[i]);
                    try
                    {
                        sKey = BaseLib.GetPrivateKey(pgpSec, pbe.KeyId, passwd);
                        if (sKey == null && keyStore != null)
                        {
                            keyStore.TriggetPrivateKeyNotFound(pbe.KeyId);
                            pgpSec = keyStore.secCollection;
                            sKey = BaseLib.GetPrivateKey(pgpSec, pbe.KeyId, passwd);
                        }
                    }
                    catch (WrongPasswordException x)
                    {
                        // store exception
                        sKey = null;
                        wrongPasswordException = x;
                    }
    
                    if (sKey != null)
                        break;                    
                }
            }
            // handle "wrong password" exception
            if ((sKey == null) && (wrongPasswordException != null))
            {
                throw wrongPasswordException;
            }

            // handle public-key encrypted data
            if (pbe == null)
            {
                Debug("This file is encrypted with a password.");
                throw new FileIsPBEEncryptedException("This file is encrypted with a password. Use DecryptFilePBE instead.");
            } 
            // move to next object in factory if failed to obtain the private key
            else if ( (sKey == null) )
            {
                if (privateKeyStream != null)
                {
                    if (pgpSec != null && pgpSec.Count == 0)
                    {
                        if (BaseLib.CreatePgpPublicKeyRingBundle(privateKeyStream).Count > 0)
                        {
                            throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : " + String.Join(",", keyIds) + 
                                " failed, The provided key is a Public Key (You need a Private Key for decryption!)");
                        }
                        else
                        {
                            throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : " + String.Join(",", keyIds) +
                                " failed, The provided key is not a valid OpenPGP private key.");
                        }
                    }
                    
                    String key = "";
                    foreach (object keyRing in pgpSec.GetKeyRings())
                    {
                        key = KeyPairInformation.KeyIdToHex(((PgpSecretKeyRing)keyRing).GetSecretKey().KeyId);
                        break;
                    }

                    throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : " + String.Join(",", keyIds) + 
                        " failed, using incorrect private KEY-ID :" + key);
                }

                throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : " + String.Join(",", keyIds) + " failed, no matching key was found in the KeyStore.");
            }

            // read encrypted data
            Stream clear = pbe.GetDataStream(sKey);
                        
            string [] fileNames = new string []{};
            PgpObjectFactory pgpFactory = new PgpObjectFactory(clear);
            object message = pgpFactory.NextPgpObject();
            if (message is PgpCompressedData)
            {
                fileNames = ParseCompressedDataTo((PgpCompressedData)message, signatureVerify, keyStore, publicKeyStream, outputFolderLocation, interrupt);
            }
            else if (message is PgpOnePassSignatureList)
            {
                Debug("Signature found");

                if (signatureVerify)
                    fileNames = ParseSignedDataTo((PgpOnePassSignatureList)message, pgpFactory, keyStore, publicKeyStream, outputFolderLocation, new SignatureCheck(), interrupt);
                else
                    fileNames = ParseSignedDataTo((PgpOnePassSignatureList)message, pgpFactory, null, null, outputFolderLocation, new SignatureCheck(), interrupt);
            }
            else if (message is PgpSignatureList)
            {
                Debug("Signature found (version 3, old style)");
                if (signatureVerify)
                    fileNames = ParseSignedDataVersion3To((PgpSignatureList)message, pgpFactory, keyStore, publicKeyStream, outputFolderLocation, new SignatureCheck(), interrupt);
                else
                    fileNames = ParseSignedDataVersion3To((PgpSignatureList)message, pgpFactory, null, null, outputFolderLocation, new SignatureCheck(), interrupt);
            }
            else if (message is PgpLiteralData)
            {
                fileNames = ParseLiteralDataTo((PgpLiteralData)message, null, outputFolderLocation, interrupt);
            }
            else // neither data-onlypacket nor signed data packet
            {
                throw new NonPGPDataException("Unknown message format: " + message);
            }

            // finally check for integrity
            if ((pbe != null) && pbe.IsIntegrityProtected())
            {

                try
                {

                    // this method can cause IOException when the integrity is not correct
                    if (!pbe.Verify())
                    {
                        Debug("Integrity check failed!");
                        throw new IntegrityCheckException("The encrypted data is corrupted!");
                    }
                }
                catch (IntegrityCheckException)
                {
                    throw;
                }
                catch (PGPException e)
                {
                    // we actually cannot determine whether the pbe has Integrity Packet
                    //we are just catching a Exception thrown when there is not
                }
            }

            return fileNames;
        }
        
        /// <summary>
        /// Extract a valid encryption key to be used for data encryption from a specific public keyring
        /// </summary> 
        /// <exception cref="WrongPublicKeyException">There is an attempt of encryption with Public Key with invalid usage</exception>
        /// <exception cref="KeyIsRevokedException">Thrown when key is revoked according to PGPLib.UseRevokedKeys</exception>
        /// <exception cref="KeyIsExpiredException">Thrown when key is expired according to PGPLib.UseExpiredKeys</exception>
        internal PgpPublicKey[] ReadPublicKeysForEncryption(KeyStore keyStore, long[] keyIds)
        {
            IList keys = BaseLib.CreateArrayList();

            foreach (long keyId in keyIds)
            {
                PgpPublicKeyRing ring = keyStore.FindPublicKeyRing(keyId);
                PgpPublicKey key = ReadPublicKeyForEncryption(ring, keyId);

                KeyPairInformation[] adkKeys = new KeyPairInformation[0];
                if (useAdkKeys)
                {
                    adkKeys = keyStore.GetKnownAdkKeys(keyId);
                }

                // ADD key to the list
                keys.Add(key);

                // loop through ADK's - some might not be available
                for (int i1 = 0; i1 < adkKeys.Length; i1++)
                {
                    PgpPublicKey adkKey = ReadPublicKeyForEncryption(adkKeys[i1].PublicRing);

                    // the public keys are first checked - if a key is expired or revoked (and you prohibit using these there will be an exception.
                    this.CheckKeyIsExpired(adkKey);
                    this.CheckKeyIsRevoked(adkKey);

                    keys.Add(adkKey);
                }                
            }

            return BaseLib.ToArray<PgpPublicKey>(keys);
        }        

        /// <summary>
        /// Extract a valid encryption key to be used for data encryption from a specific public keyring
        /// </summary> 
        /// <exception cref="WrongPublicKeyException">There is an attempt of encryption with Public Key with invalid usage</exception>
        /// <exception cref="KeyIsRevokedException">Thrown when key is revoked according to PGPLib.UseRevokedKeys</exception>
        /// <exception cref="KeyIsExpiredException">Thrown when key is expired according to PGPLib.UseExpiredKeys</exception>
        internal PgpPublicKey[] ReadPublicKeysForEncryption(KeyStore keyStore, long keyId)
        {            
            PgpPublicKeyRing ring = keyStore.FindPublicKeyRing(keyId);
            PgpPublicKey key = ReadPublicKeyForEncryption(ring, keyId);

            KeyPairInformation[] adkKeys = new KeyPairInformation[0];
            if (useAdkKeys)
            {
                adkKeys = keyStore.GetKnownAdkKeys(keyId);
            }

            PgpPublicKey[] keys = new PgpPublicKey[1 + adkKeys.Length];
            keys[0] = key;        
            for (int i1 = 0; i1 < adkKeys.Length; i1++)
            {
                keys[i1 + 1] = ReadPublicKeyForEncryption(adkKeys[i1].PublicRing);

                // the public keys are first checked - if a key is expired or revoked (and you prohibit using these there will be an exception.
                this.CheckKeyIsExpired(keys[i1 + 1]);
                this.CheckKeyIsRevoked(keys[i1 + 1]);
            }

            return keys;
        }

        /// <summary>
        /// Extract a valid encryption key to be used for data encryption from a specific public keyring
        /// </summary> 
        /// <exception cref="WrongPublicKeyException">There is an attempt of encryption with Public Key with invalid usage</exception>
        /// <exception cref="KeyIsRevokedException">Thrown when key is revoked according to PGPLib.UseRevokedKeys</exception>
        /// <exception cref="KeyIsExpiredException">Thrown when key is expired according to PGPLib.UseExpiredKeys</exception>
        internal PgpPublicKey[] ReadPublicKeysForEncryption(KeyStore keyStore, string []userIds)
        {
            IList keys = BaseLib.CreateArrayList();

            foreach (string userId in userIds)
            {
                PgpPublicKeyRing ring = keyStore.FindPublicKeyRing(userId);
                PgpPublicKey key = ReadPublicKeyForEncryption(ring);

                KeyPairInformation[] adkKeys = new KeyPairInformation[0];
                if (useAdkKeys)
                {
                    adkKeys = keyStore.GetKnownAdkKeys(ring.GetPublicKey().KeyId);
                }

                // ADD key to the list
                keys.Add(key);

                // loop through ADK's - some might not be available
                for (int i1 = 0; i1 < adkKeys.Length; i1++)
                {
                    PgpPublicKey adkKey = ReadPublicKeyForEncryption(adkKeys[i1].PublicRing);

                    // the public keys are first checked - if a key is expired or revoked (and you prohibit using these there will be an exception.
                    this.CheckKeyIsExpired(adkKey);
                    this.CheckKeyIsRevoked(adkKey);

                    keys.Add(adkKey);
                }
            }

            return BaseLib.ToArray<PgpPublicKey>(keys);
        }
        

        /// <summary>
        /// Extract a valid encryption key to be used for data encryption from a specific public keyring
        /// </summary> 
        /// <exception cref="WrongPublicKeyException">There is an attempt of encryption with Public Key with invalid usage</exception>
        /// <exception cref="KeyIsRevokedException">Thrown when key is revoked according to PGPLib.UseRevokedKeys</exception>
        /// <exception cref="KeyIsExpiredException">Thrown when key is expired according to PGPLib.UseExpiredKeys</exception>
        internal PgpPublicKey[] ReadPublicKeysForEncryption(KeyStore keyStore, String userId)
        {
            PgpPublicKeyRing ring = keyStore.FindPublicKeyRing(userId);
            PgpPublicKey key = ReadPublicKeyForEncryption(ring);

            KeyPairInformation[] adkKeys = new KeyPairInformation[0];
            if (useAdkKeys)
            {
                adkKeys = keyStore.GetKnownAdkKeys(ring.GetPublicKey().KeyId);
            }

            PgpPublicKey[] keys = new PgpPublicKey[1 + adkKeys.Length];
            keys[0] = key;
            for (int i = 0; i < adkKeys.Length; i++)
            {
                keys[i + 1] = ReadPublicKeyForEncryption(adkKeys[i].PublicRing);

                // the public keys are first checked - if a key is expired or revoked (and you prohibit using these there will be an exception.
                this.CheckKeyIsExpired(keys[i + 1]);
                this.CheckKeyIsRevoked(keys[i + 1]);
            }

            return keys;
        }

      
        /// <summary>
        /// Extract a valid encryption key to be used for data encryption from a specific public keyring
        /// </summary> 
        /// <exception cref="WrongPublicKeyException">There is an attempt of encryption with Public Key with invalid usage</exception>
        /// <exception cref="KeyIsRevokedException">Thrown when public key is revoked according to PGPLib.UseRevokedKeys</exception>
        /// <exception cref="KeyIsExpiredException">Thrown when public key is expired according to PGPLib.UseExpiredKeys</exception>
        internal PgpPublicKey ReadPublicKeyForEncryption(PgpPublicKeyRing kRing, long keyId)
        {
            PgpPublicKey key = null;
            List<CalvoRia.Pgp.CompressionAlgorithm> compressions = new List<CalvoRia.Pgp.CompressionAlgorithm>();
            List<CalvoRia.Pgp.CypherAlgorithm> cyphers = new List<CalvoRia.Pgp.CypherAlgorithm>();
            List<CalvoRia.Pgp.HashAlgorithm> hashes = new List<CalvoRia.Pgp.HashAlgorithm>();

            foreach (PgpPublicKey k in kRing.GetPublicKeys())
            {
                if (k.IsMasterKey)
                {
                    compressions = ListPreferredCompressions(k);
                    cyphers = ListPreferredCyphers(k);
                    hashes = ListPreferredHashes(k);
                }

                if (k.IsEncryptionKey)
                {
                    if (k.KeyId == keyId)
                    {
                        key = k;
                        break;
                    }
                    else if ((key == null) || (k.BitStrength > key.BitStrength))
                    {
                        key = k;
                    }
                }
            }

            if (key == null)
                throw new WrongPublicKeyException("Can't find encryption key in key ring.");

            this.CheckKeyIsExpired(key);
            this.CheckKeyIsRevoked(key);

            return new PgpPublicKeyExt(key.PublicKeyPacket) { PreferredCyphers = cyphers, PreferredCompressions = compressions, PreferredHashes = hashes };
        }
        
        /// <summary>
        /// Extract a valid verification key to be used verifying data signature from a specific public keyring
        /// </summary>               
        /// <exception cref="WrongPublicKeyException">This key does not support verification</exception>        
        public static PgpPublicKey ReadPublicVerificationKey(KeyStore keyStore, long keyId) {
            return ReadPublicVerificationKey(keyStore.pubCollection, keyId);
        }
        
        /// <summary>
        /// Extract a valid verification key to be used verifying data signature from a specific public keyring
        /// </summary>                      
        /// <exception cref="WrongPublicKeyException">There is no key for verification</exception>        
        public static PgpPublicKey ReadPublicVerificationKey(Stream inStream, long keyId)
        {
            if (inStream.CanSeek) // protect user provided input
            {
                inStream.Position = 0;
            }

            try
            {
                PgpPublicKeyRingBundle PgpPub = BaseLib.CreatePgpPublicKeyRingBundle(inStream);

                // The Gordian Knot - x509 stream exposes interfaces simillar to BC, but it behaves slightly differently, especially this function keys remain valid,
                if (PgpPub is PgpPublicKeyRingBundleX509)
                {
                    /**
                     * As per PGPLib usage there will be only one key ring bundle...
                     */
                    IEnumerator keyrings = PgpPub.GetKeyRings().GetEnumerator();
                    if (keyrings.MoveNext())
                    {
                        return ((PgpPublicKeyRing)keyrings.Current).GetPublicKey();
                    }
                }

                if (PgpPub.Count == 0)
                {
                    throw new WrongPublicKeyException("Cannot find a public key in the supplied source");
                }

                return ReadPublicVerificationKey(PgpPub, keyId);
            }
            catch (IOException e)
            {
                if (e.Message.IndexOf("unknown object in stream", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    throw new WrongPublicKeyException("Cannot find a public key in the supplied source");
                }

                throw e;
            }
        }

        private static PgpPublicKey ReadPublicVerificationKey(PgpPublicKeyRingBundle pgpPub, long keyId)
        { 
            PgpPublicKey key = null;

            //
            // iterate through the key rings.
            //    
            IEnumerator rIt = pgpPub.GetKeyRings().GetEnumerator();
            while ((key == null) && rIt.MoveNext())
            {
                PgpPublicKeyRing kRing = (PgpPublicKeyRing)rIt.Current;
                IEnumerator kIt = kRing.GetPublicKeys().GetEnumerator();
                while ((key == null) && kIt.MoveNext())
                {
                    PgpPublicKey k = (PgpPublicKey)kIt.Current;

                    if (IsForVerification(k) && keyId == k.KeyId)
                    {
                        key = k;
                    }
                }
            }


            return key;
        }

        /// <summary>
        /// Find a key ring to be used for encryption from a given input stream.
        /// </summary>        
        /// <exception cref="WrongPublicKeyException">There is an attempt of encryption with Public Key with invalid usage</exception>        
        protected internal PgpPublicKeyRing ReadPublicKeyRingForEncryption(Stream inStream)
        {
            if (inStream.CanSeek)
            {
                inStream.Position = 0;
            }

            PgpPublicKeyRingBundle PgpPub = BaseLib.CreatePgpPublicKeyRingBundle(inStream);

            PgpPublicKeyRing foundRing = null;

            //
            // iterate through the key rings.
            //
            foreach (PgpPublicKeyRing kRing in PgpPub.GetKeyRings())
            {
                // loop through the keys to find a public encryption key
                foreach (object k in kRing.GetPublicKeys())
                {
                    if (((PgpPublicKey)k).IsEncryptionKey)
                    {
                        foundRing = kRing;
                        break;
                    }
                }
            }

            if (foundRing == null)
                throw new WrongPublicKeyException("Can't find encryption key ring.");

            return foundRing;
        }

        /// <summary>
        /// Find a key to be used for encryption from a given <paramref name="inStream">input stream</paramref>.
        /// </summary>
        /// <remarks>
        /// This function will not return an Expired, or Revoked key.<br />
        /// If you wish to treat Expired, or Revoked keys as valid keys you must use PGPLib.UseExpiredKeys and PGPLib.UseRevokedKeys
        /// </remarks>
        /// <exception cref="WrongPublicKeyException">There is an attempt of encryption with Public Key with invalid usage</exception>
        /// <exception cref="KeyIsRevokedException">Thrown when public key is revoked according to PGPLib.UseRevokedKeys</exception>
        /// <exception cref="KeyIsExpiredException">Thrown when public key is expired according to PGPLib.UseExpiredKeys</exception>
        protected internal PgpPublicKey ReadPublicKeyForEncryption(System.IO.Stream inStream)
        {
            if (inStream.CanSeek)
            {
                inStream.Position = 0;
            }

            PgpPublicKeyRingBundle PgpPub = BaseLib.CreatePgpPublicKeyRingBundle(inStream);
            return ReadPublicKeyForEncryption(PgpPub);
        }

        /// <summary>
        /// Find a key to be used for encryption from a given <paramref name="PgpPub">PGP public key bundle</paramref>.
        /// </summary>
        /// <remarks>
        /// This function will not return an Expired, or Revoked key.<br />
        /// If you wish to treat Expired, or Revoked keys as valid keys you must use PGPLib.UseExpiredKeys and PGPLib.UseRevokedKeys
        /// </remarks>
        /// <exception cref="WrongPublicKeyException">There is an attempt of encryption with Public Key with invalid usage</exception>
        /// <exception cref="KeyIsRevokedException">Thrown when public key is revoked according to PGPLib.UseRevokedKeys</exception>
        /// <exception cref="KeyIsExpiredException">Thrown when public key is expired according to PGPLib.UseExpiredKeys</exception>
        protected internal PgpPublicKey ReadPublicKeyForEncryption(PgpPublicKeyRingBundle PgpPub)
        {
            Exception backException = null;
            PgpPublicKey key = null;

            //
            // iterate through the key rings.
            //
            foreach (PgpPublicKeyRing kRing in PgpPub.GetKeyRings())
            {
                try
                {
                    key = ReadPublicKeyForEncryption(kRing);
                }
                catch (PGPException ex)
                {
                    backException = ex;
                }
                
                if (key != null)
                {
                    break;
                }
            }

            if (key == null)
            {
                if (backException != null)
                    throw backException;
                throw new WrongPublicKeyException("Can't find encryption key in key ring.");
            }

            return key;
        }

        /// <summary>
        /// Find a list of compressions preferred by the owner of the public key given as a parameter
        /// </summary> 
        private List<CalvoRia.Pgp.CompressionAlgorithm> ListPreferredCompressions(PgpPublicKey encKey)
        {
            if (encKey is PgpPublicKeyExt)
            {
                return ((PgpPublicKeyExt)encKey).PreferredCompressions;
            }

            List<CalvoRia.Pgp.CompressionAlgorithm> res = new List<CalvoRia.Pgp.CompressionAlgorithm>();

            foreach (PgpSignature sig in encKey.GetSignatures())
            {
                if (sig.GetHashedSubPackets() != null && sig.GetHashedSubPackets().GetPreferredCompressionAlgorithms() != null)
                {
                    foreach (int compressAlg in sig.GetHashedSubPackets().GetPreferredCompressionAlgorithms())
                    {
                        res.Add((CalvoRia.Pgp.CompressionAlgorithm)compressAlg);
                    }
                }
            }

            return res;
        }

        private List<CalvoRia.Pgp.HashAlgorithm> ListPreferredHashes(PgpPublicKey encKey)
        {
            if (encKey is PgpPublicKeyExt)
            {
                return ((PgpPublicKeyExt)encKey).PreferredHashes;
            }

            List<CalvoRia.Pgp.HashAlgorithm> res = new List<CalvoRia.Pgp.HashAlgorithm>();

            foreach (PgpSignature sig in encKey.GetSignatures())
            {
                if (sig.GetHashedSubPackets() != null && sig.GetHashedSubPackets().GetPreferredHashAlgorithms() != null)
                {
                    foreach (int compressAlg in sig.GetHashedSubPackets().GetPreferredHashAlgorithms())
                    {
                        res.Add((CalvoRia.Pgp.HashAlgorithm)compressAlg);
                    }
                }
            }

            return res;
        }

        private List<CalvoRia.Pgp.CypherAlgorithm> ListPreferredCyphers(PgpPublicKey encKey)
        {
            if (encKey is PgpPublicKeyExt)
            {
                return ((PgpPublicKeyExt)encKey).PreferredCyphers;
            }

            List<CalvoRia.Pgp.CypherAlgorithm> res = new List<CalvoRia.Pgp.CypherAlgorithm>();
            
            foreach (PgpSignature sig in encKey.GetSignatures())
            {
                if (sig.GetHashedSubPackets() != null && sig.GetHashedSubPackets().GetPreferredSymmetricAlgorithms() != null)
                {
                    foreach (int compressAlg in sig.GetHashedSubPackets().GetPreferredSymmetricAlgorithms())
                    {
                        res.Add((CalvoRia.Pgp.CypherAlgorithm)compressAlg);
                    }
                }
            }
            
            return res;
        }

        /// <summary>
        /// Find a key ring to be used for encryption from a given PGP key ring.
        /// </summary>
        /// <remarks>
        /// This function will not return an Expired, or Revoked key.<br />
        /// If you wish to treat Expired, or Revoked keys as valid keys you must use PGPLib.UseExpiredKeys and PGPLib.UseRevokedKeys
        /// </remarks>
        /// <exception cref="WrongPublicKeyException">There is an attempt of encryption with Public Key with invalid usage</exception>
        /// <exception cref="KeyIsRevokedException">Thrown when public key is revoked according to PGPLib.UseRevokedKeys</exception>
        /// <exception cref="KeyIsExpiredException">Thrown when public key is expired according to PGPLib.UseExpiredKeys</exception>
        protected internal PgpPublicKey ReadPublicKeyForEncryption(PgpPublicKeyRing kRing)
        {
            Exception backException = null;
            PgpPublicKey key = null;

            List<CalvoRia.Pgp.CompressionAlgorithm> compressions = new List<CalvoRia.Pgp.CompressionAlgorithm>();
            List<CalvoRia.Pgp.CypherAlgorithm> cyphers = new List<CalvoRia.Pgp.CypherAlgorithm>();
            List<CalvoRia.Pgp.HashAlgorithm> hashes = new List<CalvoRia.Pgp.HashAlgorithm>();

            // loop through the keys to find a public encryption key
            foreach (PgpPublicKey k in kRing.GetPublicKeys())
            {
                if (k.IsMasterKey)
                {
                    compressions = ListPreferredCompressions(k);
                    cyphers = ListPreferredCyphers(k);
                    hashes = ListPreferredHashes(k);
                }

                if (k.IsEncryptionKey)
                {
                    if (k.IsRevoked() && !this.useRevokedKeys)
                    {
                        this.Debug("The key {0} is revoked", KeyPairInformation.KeyIdToHex(k.KeyId));
                        backException = new KeyIsRevokedException("The key with Key Id:" + KeyPairInformation.KeyIdToHex(k.KeyId) + " [" + this.GetKeyUserId(k) + "] is revoked. See PGPLib.UseRevokedKeys for more information.");
                    }
                    else if (this.IsKeyIsExpired(k) && !this.useExpiredKeys)
                    {
                        this.Debug("The key {0} is expired", KeyPairInformation.KeyIdToHex(k.KeyId));
                        backException = new KeyIsExpiredException("The key with Key Id:" + KeyPairInformation.KeyIdToHex(k.KeyId) + " [" + this.GetKeyUserId(k) + "] has expired. See PGPLib.UseExpiredKeys for more information.");
                    }
                    else
                    {
                        // Check if the encryption key for the master key is revoked
                        foreach (PgpSignature sig in k.GetSignatures())
                        {
                            // This means that the signature is made with a MASTER KEY
                            if (sig.KeyId == kRing.GetPublicKey().KeyId)
                            {
                                // check for the flags in the key subpackets
                                if (sig.GetHashedSubPackets() != null && sig.GetHashedSubPackets().HasSubpacket(SignatureSubpacketTag.KeyFlags))
                                {
                                    if (((sig.GetHashedSubPackets().GetKeyFlags() & PgpKeyFlags.CanEncryptCommunications) == PgpKeyFlags.CanEncryptCommunications)
                                        || ((sig.GetHashedSubPackets().GetKeyFlags() & PgpKeyFlags.CanEncryptStorage) == PgpKeyFlags.CanEncryptStorage)) {
                                        // This key can be used for encryption
                                        key = k;
                                        break;
                                    }
                                }
                            }
                        }

                        if (key == null || k.BitStrength > key.BitStrength || (key.IsMasterKey && k.BitStrength == key.BitStrength))
                        {
                            key = k;
                        }
                    }


                }
            }
            
            if (key == null)
            {
                if (backException != null)
                    throw backException;
                throw new WrongPublicKeyException("Can't find encryption key in key ring.");
            }

            return new PgpPublicKeyExt(key.PublicKeyPacket) { PreferredCyphers = cyphers, PreferredCompressions = compressions, PreferredHashes = hashes };
        }

        /// <summary>        
        /// Read the first secret key we can find
        /// </summary>
        /// <exception cref="WrongPrivateKeyException">No signing private key was found</exception>
        protected internal PgpSecretKey ReadSigningSecretKey(Stream inStream, String password)
        {
            if (inStream.CanSeek)
            {
                inStream.Position = 0;
            }

            PgpSecretKeyRingBundle pgpSec = BaseLib.CreatePgpSecretKeyRingBundle(inStream, password);                        

            PgpSecretKey foundKey = null;

            //
            // iterate through the key rings.
            //
            IEnumerator rIt = pgpSec.GetKeyRings().GetEnumerator();
            while ((foundKey == null) && rIt.MoveNext())
            {
                PgpSecretKeyRing kRing = (PgpSecretKeyRing)rIt.Current;

                IEnumerator kIt = kRing.GetSecretKeys().GetEnumerator();
                while ((foundKey == null) && kIt.MoveNext())
                {
                    PgpSecretKey k = (PgpSecretKey)kIt.Current;
                    
                    if ((k.IsSigningKey) && !k.IsPrivateKeyEmpty)
                    {
                        foundKey = k;
                    }
                }
            }

            if (foundKey == null)
            {
                if (BaseLib.CreatePgpPublicKeyRingBundle(inStream).Count > 0)
                {
                    throw new WrongPrivateKeyException("A private key is expected for signing, but a public key was provided.");
                }

                throw new WrongPrivateKeyException("Can't find signing key in key ring.");
            }

            return foundKey;        
        }       

        private bool IsKeyIsExpired(PgpPublicKey key)
        {
            if (key == null)
            {
                return false;
            }

            if (this.useExpiredKeys) // expired are allowed
            {
                return false;
            }

            // no expiration set
            if (key.GetValidSeconds() <= 0)
            {
                return false;
            }

            if (key.CreationTime.AddDays(KeyPairInformation.GetValidDays(key)) < DateTime.Now)
            {
                return true;
            }

            return false;
        }

        internal string GetKeyUserId(PgpPublicKey k)
        {
            IEnumerator userIds = k.GetUserIds().GetEnumerator();
            if (userIds.MoveNext())
            {
                return (string)userIds.Current;
            }

            return String.Empty;
        }        

        internal static bool IsForVerification(PgpPublicKey key) {
            if (key.Algorithm == PublicKeyAlgorithmTag.ECDH ||
                key.Algorithm == PublicKeyAlgorithmTag.RsaEncrypt ||
                key.Algorithm == PublicKeyAlgorithmTag.ElGamalEncrypt ||
                key.Algorithm == PublicKeyAlgorithmTag.ElGamalGeneral
                || key.Algorithm == PublicKeyAlgorithmTag.DiffieHellman)
                return false;

            return HasKeyFlags(key, PgpKeyFlags.CanSign);
        }

        private static bool HasKeyFlags(PgpPublicKey encKey, int keyUsage) {
            if (encKey.IsMasterKey) {
                for (int i = 0; i != MASTER_KEY_CERTIFICATION_TYPES.Length; i++)
                {
                    foreach (PgpSignature sig in encKey.GetSignaturesOfType(MASTER_KEY_CERTIFICATION_TYPES[i])) {
                        if (!IsMatchingUsage(sig, keyUsage)) {
                            return false;
                        }
                    }
                }
            }
            else
            {
                foreach (PgpSignature sig in encKey.GetSignaturesOfType(PgpSignature.SubkeyBinding)) {
                    if (!IsMatchingUsage(sig, keyUsage)) {
                        return false;
                    }
                }
            }

            return true;
        }

        private static bool IsMatchingUsage(PgpSignature sig, int keyUsage) {
            if (sig.GetHashedSubPackets() != null || sig.GetUnhashedSubPackets() != null) {
                PgpSignatureSubpacketVector packets = sig.GetHashedSubPackets();
                if (packets.HasSubpacket(SignatureSubpacketTag.KeyFlags)) {
                    if ((packets.GetKeyFlags() & keyUsage) == 0) {
                        return false;
                    }
                }
            }

            return true;
        }

        private void WriteFileToLiteralData(Stream outputstream, char fileMode, Stream fileinputstream, string fileName, long fileLength, DateTime lastModified)
        {
            PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();
            using (Stream pOut = lData.Open(outputstream, fileMode, fileName, fileLength, lastModified))
            {
                BaseLib.PipeAll(fileinputstream, pOut);
            }
        }

        private void WriteFileToLiteralDataUnlimited(Stream outputstream, char fileMode, Stream fileinputstream, string fileName, DateTime lastModified)
        {
            PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();
            int BUFFER_SIZE = 1024 * 1024;
            using (Stream outstr = lData.Open(outputstream,
                fileMode, fileName, lastModified, new byte[BUFFER_SIZE]))
            {
		        byte[]  buf = new byte[BUFFER_SIZE];
		        int     len;
		        while ((len = fileinputstream.Read(buf, 0, buf.Length)) > 0)
		        {
			        outstr.Write(buf, 0, len);
		        }

                if (null != lData)
                {
                    lData.Close();
                }
            }
        }

        private Stream createPublicRingStream(KeyStore keyStore, String userId)
        {
            // prepare single keys source
            //create a new pub key stream
            return new MemoryStream(keyStore.GetPublicKeysWithUserId(userId));
        }

        private Stream createPublicRingStream(KeyStore keyStore, long keyId)
        {
             //create a new pub key stream
            return new MemoryStream(keyStore.GetPublicKeyWithKeyId(keyId));
        }

        internal Stream createPrivateRingStream(KeyStore keyStore, String userId)
        {
             //create a new sec key stream
            return new MemoryStream(keyStore.GetSecretKeysWithUserId(userId));
        }

        internal Stream createPrivateRingStream(KeyStore keyStore, long keyId)
        {
             //create a new sec key stream
            return new MemoryStream(keyStore.GetSecretKeyWithKeyId(keyId));
        }
    }
}
