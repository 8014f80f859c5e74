/*
 * Finds secret key rings by user id or key id, imports keys from OpenPGP or X.509 input, and
 * rebuilds the in-memory lookup tables over the public and secret ring collections. Lookups go
 * through GetSecretKeyRingCollection or GetSecretKeyRing. On a miss they raise OnKeyNotFound once
 * and retry before throwing WrongPrivateKeyException. Import copies the input into a seekable
 * stream and tries OpenPGP packets first, then an X.509 certificate wrapped in a generated public
 * ring, then a secret bundle built from X.509 data; each ring found goes through ImportPublicKey
 * or ImportPrivateKey and the store is saved. On_LoadKeys and the On_ add and remove methods keep
 * the keys, keyHexIds, userIds and fingerprints tables in step with pubCollection and
 * secCollection.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.IsolatedStorage;
using CalvoRia.BC;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Pgp.Logging;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.EC;

namespace CalvoRia.Pgp
{
	public partial class KeyStore {

        /// <summary>
        /// Returns the first ring in collection order, even when several rings match the user id.
        /// </summary>
        internal PgpSecretKeyRing FindSecretKeyRing(String userId)
        {
            ICollection keyRings = GetSecretKeyRingCollection(userId);
            if (keyRings.Count == 0)
            {
                // Handler OnKeyNotFound is given one chance to supply the key; the lookup is then repeated
                // once, with no further retry.
                if ( OnKeyNotFound != null)
                {
                    KeyNotFoundEventArgs e = new KeyNotFoundEventArgs(false);

                    // A value shaped like a hex key id is handed to the handler as keyHexId,
                    // anything else as userId, so the handler can tell which kind of lookup
                    // failed.
                    if (regexHex.IsMatch(userId) || longRegexHex.IsMatch(userId))
                        e.keyHexId = userId;
                    else
                        e.userId = userId;
                    OnKeyNotFound(this, e);

                    // The lookup is repeated exactly once; if the handler added nothing, keyRings
                    // stays empty and the method throws below.
                    keyRings = GetSecretKeyRingCollection(userId);
                }
            }

            if (keyRings.Count >= 1)
            {
                IEnumerator enumerator = keyRings.GetEnumerator();
                // ICollection has no indexer, so the enumerator is advanced once to reach the
                // first element; the Count check above guarantees MoveNext succeeds.
                enumerator.MoveNext();
                return (PgpSecretKeyRing)enumerator.Current;
            }

            throw new WrongPrivateKeyException("no key found for userID: " + userId);
        }

        /// <summary>
        /// Returns the encoding of the whole secret ring that holds keyId, not just that one key,
        /// and throws WrongPrivateKeyException when no ring is found.
        /// </summary>
        public byte[] GetSecretKeyWithKeyId(long keyId)
        {
            PgpSecretKeyRing secKeyRing = FindSecretKeyRing(keyId);
            return secKeyRing.GetEncoded();
        }

        internal PgpSecretKeyRing FindSecretKeyRing(long keyId)
        {
            PgpSecretKeyRing secKeyRing = GetSecretKeyRing(keyId);

            if (secKeyRing == null)
            {
                // Same single-retry rule as the user id lookup: OnKeyNotFound may add the ring, and the ring
                // is then looked up again.
                if ( OnKeyNotFound != null)
                {
                    KeyNotFoundEventArgs e = new KeyNotFoundEventArgs(false);
                    e.KeyId = keyId;
                    OnKeyNotFound(this, e);

                    secKeyRing = GetSecretKeyRing(keyId);
                }
            }

            if (secKeyRing == null)
            {
                throw new WrongPrivateKeyException("no key found with keyID: " + keyId);
            }

            return secKeyRing;
        }

        /// <summary>
        /// Matches user ids through secCollection, with the partialMatch field allowing substring
        /// matches; the third argument is an ignore-case flag, hence the negation of
        /// caseSensitiveMatch.
        /// </summary>
        private ICollection GetSecretKeyRingCollection(string userID)
        {
            IList rVal = CalvoRia.BC.BaseLib.CreateArrayList();

            foreach (PgpSecretKeyRing secKeyRing in secCollection.GetKeyRings(userID, this.partialMatch, !caseSensitiveMatch))
            {
                rVal.Add(secKeyRing);
            }

            //if nothing is found then try the keyIdHex
            if (rVal.Count == 0)
            {
                // Falls back to a key id lookup only when name matching found nothing and the text
                // looks like a hex id, so this branch adds at most one ring.
                if (regexHex.IsMatch(userID) || longRegexHex.IsMatch(userID))
                {
                    PgpSecretKeyRing secKeyRing = GetSecretKeyRing(this.GetKeyIdForKeyIdHex(userID));
                    if (secKeyRing != null)
                    {
                        rVal.Add(secKeyRing);
                    }
                }
            }

            return rVal;
        }

        /// <summary>
        /// The bundle lookup returns null when no ring has this key id, and callers test for that;
        /// only PgpException is translated into WrongPrivateKeyException.
        /// </summary>
        private PgpSecretKeyRing GetSecretKeyRing(long keyID)
        {
            try
            {
                return secCollection.GetSecretKeyRing(keyID);
            }
            catch (PgpException e)
            {
                throw new WrongPrivateKeyException(e.Message, e);
            }
        }

        /// <summary>
        /// Adds a data-signing subkey. OpenPGP requires a signing subkey to carry a primary key
        /// binding back-signature, made with the subkey's own private key over the master and
        /// subkey public keys. That signature is embedded in the subpackets the ring generator uses
        /// for the subkey binding.
        /// </summary>
        private void AddSigningSubkey(PgpKeyRingGenerator ringGen, PgpKeyPair sigKeyPair, PgpKeyPair masterPair)
        {
            PgpSignatureSubpacketGenerator signhashgen = new PgpSignatureSubpacketGenerator();
            signhashgen.SetKeyFlags(false, KeyFlags.SignData);
            PgpSignatureGenerator signingGen = null;
            // The subkey signs a primary key binding over the master key, embedded in the hashed
            // subpackets.
            signingGen = new PgpSignatureGenerator(sigKeyPair.PublicKey.Algorithm, HashAlgorithmTag.Sha1);
            signingGen.InitSign(PgpSignature.PrimaryKeyBinding, sigKeyPair.PrivateKey);
            signhashgen.SetEmbeddedSignature(false, signingGen.GenerateCertification(masterPair.PublicKey, sigKeyPair.PublicKey));

            ringGen.AddSubKey(sigKeyPair, signhashgen.Generate(), null);
        }

        /// <summary>
        /// Encryption-only subkeys get both encryption flags and no embedded back-signature,
        /// because they never sign.
        /// </summary>
        private void AddEncryptionSubKey(PgpKeyRingGenerator ringGen, PgpKeyPair encKeyPair)
	    {
		    PgpSignatureSubpacketGenerator enchashgen = new PgpSignatureSubpacketGenerator();
		    enchashgen.SetKeyFlags(false, KeyFlags.EncryptComms | KeyFlags.EncryptStorage);	
		    ringGen.AddSubKey(encKeyPair, enchashgen.Generate(), null);
	    }

	    /// <summary>
	    /// Results are keyed by KeyId, so when the stream holds a public and a secret ring for the
	    /// same key, the later import replaces the earlier one and only one entry is returned for
	    /// that key.
	    /// </summary>
	    internal KeyPairInformation[] ImportKeyStream(Stream keyStream, string password) {
            Debug("Importing OpePGP key ring.");
		    IDictionary importedKeys = CalvoRia.BC.BaseLib.CreateHashtable();

		    IList res = loadKeyStream(keyStream, password);

		    foreach (object ring in res) {
			    if (ring is PgpPublicKeyRing) {
                    PgpPublicKeyRing publicRing = (PgpPublicKeyRing)ring;
				    // Each ring is re-encoded and fed to the stream-based import, so the ring goes
				    // through the same path as a single imported key.
				    KeyPairInformation importedKey = ImportPublicKey(new MemoryStream(publicRing.GetEncoded()));
				    importedKeys[importedKey.KeyId] = importedKey;
			    } else if (ring is PgpSecretKeyRing) {
                    PgpSecretKeyRing secretKeyRing = (PgpSecretKeyRing)ring;
				    KeyPairInformation importedKey = ImportPrivateKey(new MemoryStream(secretKeyRing.GetEncoded()));
				    importedKeys[importedKey.KeyId] = importedKey;
			    }
		    }

		    // Saved once after every ring has been imported, rather than once per ring.
		    Save(false);

            return (KeyPairInformation[])CalvoRia.BC.BaseLib.ToArray<KeyPairInformation>(importedKeys.Values);
	    }

	    /**
	     * Load keys from a file
	     * 
	     * @param keyFile the key file, may be in Ascii armored or Binary format
	     * @return <code>IList</code> containing <code>PgpPublicKeyRing</code>, <code>PgpSecretKeyRing</code>
	     * objects
	     */
	    protected virtual IList loadKeyFile(String keyFile, String password) {
		    using (Stream inStream = File.OpenRead(keyFile)) {
			    return loadKeyStream(inStream, password);
            }
	    }

	    
	    /**
	     * Load keys from a stream
	     * 
	     * @param keyStream the key stream, may be in Ascii armored or Binary format
	     * @return <code>IList</code> containing <code>PgpPublicKeyRing</code>, <code>PgpSecretKeyRing</code>
	     * objects
	     */
	    private IList loadKeyStream(Stream keyStream, String password) {
		    // A non-seekable input is copied into memory because the X.509 fallbacks below rewind
		    // to position 0 and read again. A seekable input is used as is, and its position is
		    // reset, so reading starts at the beginning whatever the caller's position was.
		    Stream mKeyStream = new MemoryStream();
		    if (keyStream.CanSeek) {
			    mKeyStream = keyStream;
		    } else {
                BaseLib.PipeAll(keyStream, mKeyStream);
		    }
		    mKeyStream.Position = 0;
		    keyStream = mKeyStream;
		    
		    // read all gpg keys
		    IList res = CalvoRia.BC.BaseLib.CreateArrayList();

		    bool mustStop = false;
		    
		    Stream decodedStream;
		    try {
			    decodedStream = CalvoRia.BC.BaseLib.CleanGnuPGBackupKeys(keyStream);
			    // GetDecoderStream returns an ArmoredInputStream for ASCII-armored input and a
			    // plain binary stream otherwise, which selects the branch below.
			    decodedStream = PgpUtilities.GetDecoderStream(decodedStream);
		    } catch (ArmoredInputException) {
			    // Binary data that does not start with a packet tag, such as DER (0x30) in a
			    // certificate or PKCS#12 store, is read as armor, whose header check fails when a
			    // line break and a dash are followed by bytes that are not UTF-8. It holds no
			    // OpenPGP key, and the X.509 readers below take it.
			    decodedStream = new MemoryStream();
		    }

		    // Armored input can hold several armor blocks, so each pass reads the packets of one
		    // block until the end is reached or unknown key packets set mustStop.
		    if (decodedStream is ArmoredInputStream) {
			    ArmoredInputStream armoredInputStream = (ArmoredInputStream) decodedStream;
			    while (!armoredInputStream.IsEndOfStream()) {
				    IList keys = loadKeysFromStream(armoredInputStream, password, out mustStop);
				    foreach (object o in keys) {
					    res.Add(o);
				    }
                    if (mustStop)
                    {
                        break;
                    }
                }
		    } else {
			    // Binary input is read in a single pass, and its list replaces res.
			    res = loadKeysFromStream(decodedStream, password, out mustStop);
		    }
		    
		    // if nothing is found that's probably X.509 key, try it
            
            if (res.Count == 0)
            {
			    // Load X.509 keys and convert it to OpenPGP keys
			    mKeyStream.Position=0;
			    decodedStream = mKeyStream;
			    try {
				    // keyStream is the same object as mKeyStream here, so the rewind just above
				    // also applies to this read.
				    res = LoadKeysFromX509Stream(keyStream, password);
                } catch (CertificateException) {
				    /* not a certificate */
                }
            }
		
		    // Third attempt, only when neither OpenPGP nor a plain X.509 certificate yielded a
		    // ring: a secret ring bundle built from X.509 data using the password.
		    if (res.Count == 0) {
			    mKeyStream.Position=0;
			    decodedStream = mKeyStream;

			    try {
                    PgpSecretKeyRingBundle keysCollection = BaseLib.CreatePgpSecretKeyRingBundleFromX509(decodedStream, password);
				    if (keysCollection != null) {
					    foreach (PgpSecretKeyRing ring in keysCollection.GetKeyRings()) {
						    res.Add(ring);
					    }
				    }
			    } catch (IOException e) {
				    // A MAC failure with a non-empty password is reported as a wrong password.
				    // Other I/O errors, cast errors and null references leave res empty, so the
				    // caller receives an empty list rather than an exception.
				    if (!String.IsNullOrEmpty(password) && e.Message.IndexOf("MAC invalid") != -1) {
					    throw new WrongPasswordException(e.Message);
				    }
			    } catch (InvalidCastException) {
			    } catch (NullReferenceException) {
            }
		    }

		    return res;
	    }

	    /**
	     * Load X509 key stored in a X.509 certificate, this method creates a virtual pgp key,
	     * as long as encryption/decription algorithms are the same nothing else is required
	     * 
	     * @param keyStream
	     * @return a list with the PGP public ring which contains the supplied key
	     */
	    private IList LoadKeysFromX509Stream(Stream keyStream, String password) {
		    // Only RSA certificates are accepted. The result holds one public ring: a freshly
		    // generated DSA master key, with the certificate's RSA key as a subkey.
		    IList decodedKeys = CalvoRia.BC.BaseLib.CreateArrayList();
		    X509CertificateParser cf = new X509CertificateParser();
		    X509Certificate certificate = cf.ReadCertificate(keyStream);
		    if (certificate == null) {
			    throw new CertificateException();
		    }
		    AsymmetricKeyParameter upk = certificate.GetPublicKey();
		    if (upk is RsaKeyParameters) {
			    // Using the certificate's NotBefore as creation time keeps the subkey's v4 key id
			    // stable across imports, since the fingerprint covers the creation time.
			    PgpPublicKey publicKey = new PgpPublicKey(PublicKeyAlgorithmTag.RsaGeneral, upk, certificate.NotBefore);

			    String key = CalvoRia.BC.BaseLib.CreateAliasFromX509Name(certificate.SubjectDN);
			    // A new DSA master key with 1024-bit parameters and certainty 25 is generated on
			    // every call, so the master key id differs each time the same certificate is
			    // imported.
			    DsaParametersGenerator dsapg = new DsaParametersGenerator();
			    dsapg.Init(1024, 25, new SecureRandom());
			    DsaKeyGenerationParameters dsaKGP = new DsaKeyGenerationParameters(new SecureRandom(), dsapg.GenerateParameters());
			    DsaKeyPairGenerator dsakpg = new DsaKeyPairGenerator();
			    dsakpg.Init(dsaKGP);
			    AsymmetricCipherKeyPair dsaKeys = dsakpg.GenerateKeyPair();

			    // useUtcDate selects whether the master key's creation time is UTC or local time.
			    DateTime dt = DateTime.UtcNow;
			    if (!useUtcDate) {
				    dt = DateTime.Now;
			    }

                PgpKeyPair masterPair = new PgpKeyPair(PublicKeyAlgorithmTag.Dsa, dsaKeys, dt);

			    PgpSignatureSubpacketGenerator sGen = new PgpSignatureSubpacketGenerator();
			    // Key expiration is the certificate's validity period in seconds; a certificate
			    // valid for 365 days gives 31,536,000.
			    TimeSpan diff = certificate.NotAfter.Subtract(certificate.NotBefore);
			    sGen.SetKeyExpirationTime(false, (long)diff.TotalSeconds);
			    // The DER-encoded certificate is stored as a notation in the master
			    // self-signature, so it travels with the generated ring.
			    sGen.AddCustomSubpacket(BaseLib.CreateBinaryNotationData("x509certificate@pgp.com", certificate.GetEncoded()));
			    sGen.SetKeyFlags(false, KeyFlags.CertifyOther);
			    sGen.SetPrimaryUserId(false, true);

                // Passphrase for the generated secret ring; only the public ring is returned from
                // this method.
                char[] noPassword = "dummy password".ToCharArray();

			    bool addSubKeys = true;
                PgpKeyRingGenerator ringGen = new PgpKeyRingGenerator(PgpSignature.DefaultCertification, masterPair, key, SymmetricKeyAlgorithmTag.Cast5,
                        noPassword, addSubKeys, sGen.Generate(), null, new SecureRandom());
			    // dummy private key
			    AsymmetricKeyParameter key2 = new RsaPrivateCrtKeyParameters(
                        ((RsaKeyParameters)upk).Modulus, BigInteger.One, BigInteger.One, new BigInteger("3"), new BigInteger("5"),
                        BigInteger.One, BigInteger.One, BigInteger.One);

                // Pairs the certificate's public key with the placeholder private part, so the
                // ring generator accepts it as a subkey; its binding signature is made by the DSA
                // master.
                PgpKeyPair pair = new PgpKeyPair(publicKey, new PgpPrivateKey(publicKey.KeyId, publicKey.PublicKeyPacket, key2));

			    // add the dummy key and sign it
			    PgpSignatureSubpacketGenerator sGen2 = new PgpSignatureSubpacketGenerator();
			    // These flags are marked critical and let the RSA subkey both sign and encrypt.
			    sGen2.SetKeyFlags(true, KeyFlags.SignData | KeyFlags.EncryptComms | KeyFlags.EncryptStorage);
			    ringGen.AddSubKey(pair, sGen2.Generate(), null);
			
			    ringGen.GenerateSecretKeyRing();
			    PgpPublicKeyRing keyRing = ringGen.GeneratePublicKeyRing();
                decodedKeys.Add(keyRing);
                return decodedKeys;

            }

		    // A non-RSA certificate throws CertificateException, which loadKeyStream catches, so
		    // such input yields no rings.
		    throw new CertificateException("No X.509 RSA key found");
	    }

        #region on-keys

        /// <summary>
        /// Finds or creates the record for the ring's master key id and replaces its PublicRing.
        /// Every key in the ring is then indexed: user id to a list of key ids, lowercase
        /// fingerprint hex to key id, and hex key id to a list of key ids. The lists skip ids
        /// already present, so adding the same ring twice leaves no duplicate entries.
        /// </summary>
        private KeyPairInformation On_AddPublicKey(PgpPublicKeyRing pubRing) {
		    KeyPairInformation info = (KeyPairInformation)keys[pubRing.GetPublicKey().KeyId];

		    if (info == null) {
			    info = new KeyPairInformation(asciiVersionHeader);
			    keys.Add(pubRing.GetPublicKey().KeyId, info);
            }

            info.PublicRing = pubRing;

			    foreach (PgpPublicKey subKey in pubRing.GetPublicKeys()) {
				    foreach (String userId in subKey.GetUserIds()) {
					    if (userIds[userId] == null) {
                            IList tmp = CalvoRia.BC.BaseLib.CreateArrayList();
						    tmp.Add(subKey.KeyId);
						    userIds.Add(userId, tmp);
					    } else {
						    IList tmp = (IList)userIds[userId];

						    if (!tmp.Contains(subKey.KeyId)) {
							    tmp.Add(subKey.KeyId);
						    }
					    }
				    }
				
				    fingerprints[BaseLib.UTF8GetString(Hex.Encode(subKey.GetFingerprint()))] = subKey.KeyId;
				
				    String hexId = KeyPairInformation.KeyIdToHex(subKey.KeyId);

				    if (keyHexIds[hexId] == null) {
					    IList tmp = CalvoRia.BC.BaseLib.CreateArrayList();
					    tmp.Add(subKey.KeyId);
					    keyHexIds.Add(hexId, tmp);
				    } else {
					    IList tmp = (IList)keyHexIds[hexId];

					    if (!tmp.Contains(subKey.KeyId)) {
						    tmp.Add(subKey.KeyId);
					    }
				    }
			    }

    			
                return info;
	    }

        /// <summary>
        /// Removes this key id from the user id and hex id lists, and drops a table entry once its
        /// list becomes empty.
        /// </summary>
        private void On_RemovePublicKey(PgpPublicKey key) {
		    foreach (string userId in key.GetUserIds()) {
			    IList tmp = (IList)userIds[userId];
			    if (tmp != null) {
				    for (int i = 0; i < tmp.Count; i++) {
					    if ((long) tmp[i] == key.KeyId)
						    tmp.RemoveAt(i);
					    if (tmp.Count == 0)
						    userIds.Remove(userId);
				    }
			    }
		    }
		
		    fingerprints.Remove(BaseLib.UTF8GetString(Hex.Encode(key.GetFingerprint())));
		
		    String hexId = KeyPairInformation.KeyIdToHex(key.KeyId);

		    IList tmp2 = (IList)keyHexIds[hexId];
		    if (tmp2 != null) {
			    for (int i=0;i<tmp2.Count;i++) {
				    if ((long) tmp2[i] == key.KeyId)
					    tmp2.RemoveAt(i);
				    if (tmp2.Count == 0)
					    keyHexIds.Remove(hexId);
			    }
		    }
	    }

        /// <summary>
        /// Drops the master record first, then the index entries of every key in the ring, master
        /// included.
        /// </summary>
        private void On_RemovePublicRing(PgpPublicKeyRing pubRing) {
		    keys.Remove(pubRing.GetPublicKey().KeyId);
		
		    foreach (PgpPublicKey key in pubRing.GetPublicKeys()) {
			    On_RemovePublicKey(key);
		    }
	    }

	    /// <summary>
	    /// If any key of the secret ring has no public counterpart in pubCollection, the record
	    /// existed only through this secret ring, so that key's index entries and the whole record
	    /// are removed. Otherwise the record stays with its public ring and only loses the private
	    /// ring.
	    /// </summary>
	    private void On_RemoveSecretRing(PgpSecretKeyRing secRing) {
		    bool removeRing = false;

		    foreach (PgpSecretKey key in secRing.GetSecretKeys()) {
			    if (!pubCollection.Contains(key.KeyId)) {
				    removeRing = true;
				    On_RemovePublicKey(key.PublicKey);
    			}
		    }

		    if (removeRing) {
			    keys.Remove(secRing.GetPublicKey().KeyId);
		    } else {
			    KeyPairInformation info = (KeyPairInformation)keys[secRing.GetPublicKey().KeyId];

			    info.PrivateRing = null;
		    }

	    }

	    /// <summary>
	    /// Rebuilds every table from scratch. Public rings are loaded first so that each secret
	    /// ring can attach to an existing record.
	    /// </summary>
	    internal void On_LoadKeys() {
		    keys.Clear();
		    keyHexIds.Clear();
		    userIds.Clear();
		    fingerprints.Clear();

		    // load all master public and put them in the right places
		   
			    foreach (PgpPublicKeyRing pubRing in pubCollection.GetKeyRings() ){ 
				    On_AddPublicKey(pubRing);
                }

		    // load all master secret keys and update their corresponding public records (if any)
		    
			    foreach (PgpSecretKeyRing secRing in secCollection.GetKeyRings() ) {
				    KeyPairInformation info = null;
				
				    // A secret ring with no public record gets a public ring built by
				    // concatenating the encoded public keys of its secret keys.
				    if (!keys.Contains(secRing.GetPublicKey().KeyId)) {
					    // no public ring, create one from the public parts of the secret keys
					    IList publicKeys = CalvoRia.BC.BaseLib.CreateArrayList();
						    foreach (PgpSecretKey key in secRing.GetSecretKeys()) {
							    if (key.PublicKey != null)
								    publicKeys.Add(key.PublicKey);
						    }
						
						    MemoryStream pubStream = new MemoryStream();
						    foreach (PgpPublicKey pubKey in publicKeys) {
							    try {
								    pubKey.Encode(pubStream);
							    } catch (IOException e) {
								    throw new PGPException(e.Message, e);
							    }
						    }
					    
					    PgpPublicKeyRing pubRing = null;
					    try {
						    pubRing = new PgpPublicKeyRing(pubStream.ToArray());
					    } catch (IOException e1) {
						    throw new PGPException(e1.Message, e1);
					    }
					    
					    // enter the fake record
					    info = new KeyPairInformation(asciiVersionHeader);
					    info.PublicRing = pubRing;
					    // The record is added before On_AddPublicKey runs, so that call finds it
					    // instead of creating a second one, and only indexes the keys.
					    keys.Add(secRing.GetPublicKey().KeyId, info);
					    
					    On_AddPublicKey(pubRing);
				    } else {
					    info = (KeyPairInformation)keys[secRing.GetPublicKey().KeyId];
				    }			

				    // Whichever branch ran, the record now carries the secret ring next to its
				    // public ring.
				    info.PrivateRing = secRing;

                }

	    }

	    /// <summary>
	    /// Reads the key rings contained in the stream.
	    /// </summary>
	    /// <param name="inStream">the input stream</param>
	    /// <param name="password">secret key password, or null to skip the check</param>
	    /// <param name="mustStop">set when unknown key packets were found</param>
	    internal IList loadKeysFromStream(Stream inStream, String password, out bool mustStop) {
		    // Reads objects until the stream ends. Public rings are always kept, secret rings only
		    // after the password check, and signature, encrypted-data and experimental packets are
		    // skipped.
		    mustStop = false;
		    IList result = CalvoRia.BC.BaseLib.CreateArrayList();
		    try {
			    PgpObjectFactory2 factory = new PgpObjectFactory2(inStream);
                factory.LoadingKey = true;
			    Object o = factory.NextPgpObject();
			
			    while (o != null) {
				    if (o is PgpPublicKeyRing) {
					    PgpPublicKeyRing publicKeyRing = (PgpPublicKeyRing) o;

					    result.Add(publicKeyRing);
				    } else if (o is PgpSecretKeyRing) {
					    PgpSecretKeyRing keyRing = (PgpSecretKeyRing) o;
                        // A null password skips the check. One secret ring that fails the check
                        // aborts the whole read with WrongPasswordException, and rings already
                        // collected are discarded.
                        if (password == null || this.IsKeyPasswordConfirmed(keyRing, password.ToCharArray()))
                        {
						    result.Add(keyRing);
					    } else {
						    throw new WrongPasswordException("Secret key password is incorrect.");
					    }
				    } else if ((o is PgpExperimental) ||
						    (o is PgpOnePassSignatureList) ||
						    (o is PgpSignatureList) ||
                            (o is PgpEncryptedDataList)) {
					    // ignore
				    } else {
					    // Any other object type stops the read with PGPException.
					    throw new PGPException("Unexpected object found in stream: " + o.GetType().FullName);
				    }

				    o = factory.NextPgpObject();
			    }
		    } catch (UnknownKeyPacketsException) {
			    // Unknown key packets end reading quietly; rings read before them are returned and
			    // the caller stops reading further armor blocks.
			    mustStop = true;
		    }

            return result;
	    }

	    /// <summary>
	    /// True when at least one key in the ring decrypts with the passphrase; a ring of a master
	    /// key and two subkeys where only one subkey decrypts gives a count of 1, so true. Any
	    /// exception counts as a failed key.
	    /// </summary>
	    internal bool IsKeyPasswordConfirmed(PgpSecretKeyRing secRing, char[] keyPass) {
		    int confirmedKeysCount = 0;
		    foreach (PgpSecretKey secKey in secRing.GetSecretKeys()) {
			    try {
				    secKey.ExtractPrivateKey(keyPass);
				    confirmedKeysCount++;
			    } catch (Exception) {
			    }
		    }
		    return confirmedKeysCount != 0;
        }

        #endregion on-keys

        /// <summary>
        /// Always throws; the message names the parameter, the rejected value and the accepted
        /// values.
        /// </summary>
        private static void GenerateKeyPairException(string argumentName, string argumentValue, string possibleValues)
        {
            throw new System.ArgumentException("Wrong value for parameter " + argumentName + ": " + argumentValue + ". Must be one of " + possibleValues);
        }

        /// <summary>
        /// Reads the whole literal data body into memory.
        /// </summary>
        internal byte[] ReadCollection(PgpLiteralData ld) {
            return Streams.ReadAll(ld.GetInputStream());
        }

        /// <summary>
        /// Writes the bytes as one binary literal data packet. The length is given in advance, so
        /// the packet carries a definite length.
        /// </summary>
        internal void WriteCollection(Stream cOut, String name, DateTime date, byte[] encoding)
        {
            PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();
            using (Stream pOut = lData.Open(
                    cOut, PgpLiteralData.Binary,
                    name, encoding.Length, date)) {
                pOut.Write(encoding, 0, encoding.Length);
                lData.Close();
            }
        }

        #region utils
        
        private string normalizeHexId(string hexId)
        {
            // Strips an optional 0x or 0X prefix and upper-cases the rest, so "0xab12" and "ab12"
            // both become "AB12".
            string tmp = hexId.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? hexId.Substring(2) : hexId;
            return tmp.ToUpper();
        }

        private void Debug(string message)
        {//for internal logging only
            // The event args are only built when a LogMessageEvent handler is subscribed.
            if (this.LogMessageEvent != null)
            {
                LogEventArgs e = new LogEventArgs(message);
                this.LogMessageEvent(this, e);
            }
        }

        /// <summary>
        /// Does the logging to LogEventArgs
        /// </summary>
        /// <param name="message"></param>
        /// <param name="param"></param>
        private void Debug(string message, string param)
        {//for internal logging only
            if (this.LogMessageEvent != null)
            {
                // The message is a format string, and param fills its {0} placeholder.
                LogEventArgs e = new LogEventArgs(string.Format(message, param));
                this.LogMessageEvent(this, e);
            }
        }

        /// <summary>
        /// Logs a message formatted with a key id in hex form
        /// </summary>
        /// <param name="message"></param>
        /// <param name="param"></param>
        private void Debug(string message, long param)
        {//for internal logging only
            if (this.LogMessageEvent != null)
            {
                // The key id is formatted as hex through KeyIdToHex before it fills the {0}
                // placeholder.
                LogEventArgs e = new LogEventArgs(string.Format(message, CalvoRia.Pgp.KeyPairInformation.KeyIdToHex(param)));
                this.LogMessageEvent(this, e);
            }
        }
        #endregion
	}
}
