using System;
using System.Collections;
using System.IO;

using CalvoRia.Pgp.Exceptions;
using CalvoRia.Pgp.Logging;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.X509;

namespace CalvoRia.Pgp
{
  /// <summary>
  /// Allows reading and storing PGP keys
  /// </summary>
  public partial class KeyStore
  {
    /// <summary>
    /// Event to publish a new handler for reading keys
    /// </summary>
    /// <param name="store"></param>
    /// <param name="e"></param>
    public delegate void KeyNotFoundHandler(KeyStore store, KeyNotFoundEventArgs e);

    /// <summary>
    /// Event to publish a new handler for saving
    /// </summary>
    /// <param name="store"></param>
    /// <param name="e"></param>
    public delegate void SaveHandler(KeyStore store, EventArgs e);

    /// <summary>
    /// Event arguments used for reading keys
    /// </summary>
    public class KeyNotFoundEventArgs : EventArgs
    {       
        /// <summary>
        /// Stays zero until the KeyId setter runs; the setter also refreshes hexKeyValue, so the
        /// two always agree when set that way.
        /// </summary>
        long keyNumericId; //current key

        //current key as a String
        internal String hexKeyValue = String.Empty;

        //user specified for the key
        internal String userIdValue = String.Empty;
   
        //if true we search in the public keys repository, if false in the private keys
        internal Boolean publicKeyFlag = true;

        /// <summary>
        /// The flag is fixed here; IsPublic has no setter, so one event instance always targets the
        /// same repository.
        /// </summary>
        public KeyNotFoundEventArgs( bool isPublic )
        {
          this.publicKeyFlag = isPublic;
        }
     
       
        /// <summary>
        /// Is this a public key , or a private key event
        /// </summary>
        public bool IsPublic
        {
            get { return publicKeyFlag; }
        }

        /// <summary>
        /// The KeyId of the key we are looking for
        /// </summary>
        public long KeyId
        {
            get { return keyNumericId; }
            set
            {
                this.keyNumericId = value;
                // Derived on every set so KeyHexId never lags behind KeyId; reading KeyHexId
                // before any set gives the empty string.
                this.hexKeyValue = KeyPairInformation.KeyIdToHex(keyNumericId);
            }
        }

        //----------------------------------------------------------------------
        /// <summary>
        /// Hex representation of the KeyId
        /// </summary>
        public string KeyHexId
        {
            get { return hexKeyValue; }
        }
       
        /// <summary>
        /// If known the user id of the key
        /// </summary>
        public String UserId
        {
            get { return userIdValue; }
        }
        
    }

    private PgpSecretKeyRing FindSecretKeyRing(long keyId)
    {
      try
      {
        // A lookup failure in the bundle is reported as a wrong private key so callers see one
        // exception type for a missing or unusable secret ring.
        return this.SecretKeyBundle.GetSecretKeyRing(keyId);
      }
      catch (PgpException ex)
      {
        throw new WrongPrivateKeyException(ex.Message, ex);
      }
    }

    ///<summary>
    /// Adds a subkey dedicated for signing only to the keypair,
    ///</summary>
    private void AddSigningSubKey(PgpKeyRingGenerator ringGen, PgpKeyPair pair, PgpKeyPair masterPair)
    {
        PgpSignatureSubpacketGenerator subpacketGenerator = new PgpSignatureSubpacketGenerator();

        subpacketGenerator.SetKeyFlags(false, KeyFlags.SignData);

        PgpSignatureGenerator sGen = null;
        // The subkey signs a primary key binding over the master key, embedded in the subpackets.
        sGen = new PgpSignatureGenerator(pair.PublicKey.Algorithm, HashAlgorithmTag.Sha1);

        sGen.InitSign(PgpSignature.PrimaryKeyBinding, pair.PrivateKey);

        subpacketGenerator.SetEmbeddedSignature(false, sGen.GenerateCertification(masterPair.PublicKey, pair.PublicKey));

        // The null passes no unhashed subpackets; the subkey carries the sign-data flag and the binding.
        ringGen.AddSubKey(pair, subpacketGenerator.Generate(), null);
    }

    //**************************************************************************
    ///<summary>
    /// Adds a subkey dedicated for encryption only to the keypair
    ///</summary>
    private void AddEncryptionSubKey2(PgpKeyRingGenerator ringGen, PgpKeyPair pair)
    {
        PgpSignatureSubpacketGenerator subpackGen = new PgpSignatureSubpacketGenerator();

        subpackGen.SetKeyFlags(false, KeyFlags.EncryptComms | KeyFlags.EncryptStorage);

        // The subkey is flagged for both communications and storage encryption, and nothing else.
        ringGen.AddSubKey(pair, subpackGen.Generate(), null);
    }

    //**************************************************************************

    internal KeyPairInformation[] ImportKeys( Stream stream, String recoveryPassword )
    {
      RaiseLog( "Key import process started" );
      // Keyed by KeyId, so a ring that appears twice in the input yields one entry, the later
      // import winning.
      IDictionary importedKeys = PgpHelper.CreateHashtable();
      
      IList pgpData = LoadKeyRings( stream, recoveryPassword );
            

      foreach (object obj in pgpData)
      {
        if (obj is PgpPublicKeyRing)
        {
          PgpPublicKeyRing ring = (PgpPublicKeyRing)obj;

          //lets convert the keyring to its encoded presentation and read again
          KeyPairInformation kPair = ImportPublicKey(new MemoryStream(ring.GetEncoded()));

          importedKeys[kPair.KeyId] = kPair;
   
        }
        else if (obj is PgpSecretKeyRing)
        {
          PgpSecretKeyRing secRing = (PgpSecretKeyRing)obj;
          //lets convert the keyring to its encoded presentation and read again
          KeyPairInformation kPair = ImportPrivateKey(new MemoryStream(secRing.GetEncoded()));

          importedKeys[kPair.KeyId] = kPair;
       
                  
        }
      }

      // Saving happens once after the whole batch rather than per ring.
      SaveIfChanged( false );

      return PgpHelper.GetArrayValues<KeyPairInformation>( importedKeys.Values );
    }

    /// <summary>
    /// Loads the keys from a key file
    /// </summary>
    /// <param name="keyFile"></param>
    /// <param name="password"></param>
    /// <returns></returns>
    protected virtual IList loadKeyFile(String keyFile, String password)
    {
      using (Stream inputStream = File.OpenRead( keyFile ))
      {
        return LoadKeyRings( inputStream, password );
      }
    }

    /// <summary>
    /// Loads all types of OpenPGP objects from a stream.
    /// </summary>
    /// <param name="streamIn"></param>
    /// <param name="password"></param>
    /// <returns></returns>
    //**************************************************************************
    private IList LoadKeyRings(Stream streamIn, String password)
    {
      // Non-seekable input is copied into memory because the fallbacks below rewind to position 0
      // and read the same bytes again.
      Stream bufferedStream = new MemoryStream();

      //If can't seek stream, we have to make it as such.
      if (streamIn.CanSeek)
      {
        //If can seek, no need to wrap it into new memory one
        bufferedStream = streamIn;
      }
      else
      {
        PgpHelper.PipeAll(streamIn, bufferedStream);
      }

      // Rewind after the copy; with a seekable caller stream this also resets whatever position
      // the caller left it at.
      bufferedStream.Position = 0;
      streamIn = bufferedStream;

      Stream inStream;
      IList storage = PgpHelper.CreateArrayList();
      ArmoredInputStream armoredStream;

      bool keyNotFound = false;

      inStream = PgpHelper.PrepareStream(streamIn);
      // Returns an ArmoredInputStream for ASCII-armored data, otherwise a binary stream, which
      // decides the branch below.
      inStream = PgpUtilities.GetDecoderStream(inStream);
      //cheks automatically for binary format of the keyring
      if (inStream is ArmoredInputStream)
      {
        armoredStream = (ArmoredInputStream)inStream;
        //while the ArmoredInput Stream contains data
        while (!armoredStream.IsEndOfStream())
        {
          // An armored file can hold several armor blocks; each pass reads one block's rings.
          IList keyRing = ReadKeyRings(armoredStream, password, out keyNotFound);

          foreach (object key in keyRing)
            storage.Add( key );

          // Stop once the reader hits the packet stream end, otherwise the loop could spin on a
          // stream that reports more data but yields no packets.
          if (keyNotFound) 
            break;
        }
      }
      else
      {
        storage = ReadKeyRings( inStream, password, out keyNotFound );
      }



      //If the stream contains no keys, it may be an X.509 certificate or a secret key ring bundle
      if (storage.Count == 0)
      {
        // Nothing parsed as OpenPGP rings, so the same buffered bytes are retried as an X.509
        // certificate.
        streamIn.Position = 0;
        inStream = bufferedStream;

        try
        {
          // Returns directly on success; a CertificateException means the data is not a
          // certificate and the next format is tried.
          return GenerateKeyRingFromCertificate(streamIn, password);
        }
         catch (CertificateException) 
         {
           // This will be ignored it is normal behavior
         }
       
         //Otherwise it will try to find a PgpSecretKeyRingBundle inside the file
         if (storage.Count == 0)
         {
           streamIn.Position = 0;
           inStream = bufferedStream;

           try
           {
             // Last attempt: read the bytes as a secret key ring bundle with the given password.
             PgpSecretKeyRingBundle secringCol = PgpHelper.ReadSecretKeyRingBundle(inStream, password);

             if (secringCol != null)
             {
               foreach (object secringObj in secringCol.GetKeyRings())
               {
                 storage.Add((PgpSecretKeyRing)secringObj);
               }
             }

           }
           catch (IOException ioe)
           {
             // A checksum mismatch with a password supplied is treated as a wrong password;
             // without a password the same error is swallowed and an empty list results.
             if (!String.IsNullOrEmpty(password) && ioe.Message.IndexOf("checksum mismatch") != -1)
               throw new WrongPasswordException(ioe.Message);

             //otherwise do nothing
           }
           catch (InvalidCastException)
           {
             //do nothing
           }
           catch( NullReferenceException )
           {
               //do nothing
           }
         }

      }

      // May be empty when no format matched; callers must handle a zero-count list.
      return storage;
    }

    //**************************************************************************
    /// <summary>
    /// Creates a key ring out of an X.509 certificate
    /// </summary>
    /// <param name="ins"></param>
    /// <param name="password"></param>
    /// <returns></returns>
    private IList GenerateKeyRingFromCertificate(Stream ins, String password)
    {
      X509CertificateParser cFact = new X509CertificateParser();
      X509Certificate x509Cert;

      IList storage = PgpHelper.CreateArrayList();
      // The parser returns null rather than throwing for data that holds no certificate, hence the
      // explicit check.
      x509Cert = cFact.ReadCertificate(ins);

      if (x509Cert == null)
        throw new CertificateException();

      AsymmetricKeyParameter subKey = x509Cert.GetPublicKey();


      // Only RSA certificate keys are converted; any other key type falls to the final throw.
      if (subKey is RsaKeyParameters)
      {
        // The certificate start date becomes the PGP key creation time, so the key id stays the
        // same for repeated imports of one certificate.
        PgpPublicKey encKey = new PgpPublicKey(PublicKeyAlgorithmTag.RsaGeneral, subKey, x509Cert.NotBefore);

        String userId = PgpHelper.ParseDN(x509Cert.SubjectDN);

        //Dummy master key
        DsaParametersGenerator pGen = new DsaParametersGenerator();

        // A fresh 1024-bit DSA master key is generated on every call, so two imports of the same
        // certificate get different master key ids.
        pGen.Init(1024, 25, new SecureRandom());

        DsaKeyGenerationParameters dsaParams = new DsaKeyGenerationParameters(new SecureRandom(), pGen.GenerateParameters());
        DsaKeyPairGenerator dsaKeyGenerator = new DsaKeyPairGenerator();

        dsaKeyGenerator.Init( dsaParams );

        AsymmetricCipherKeyPair dsaPair = dsaKeyGenerator.GenerateKeyPair();

        DateTime creationTime = DateTime.UtcNow;
        // Local time is used unless subkeys are enabled, in which case UTC is kept.
        if( !IsSubkeyEnabled )
            creationTime = DateTime.Now;

        PgpKeyPair pgpMasterKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.Dsa, dsaPair, creationTime);

        // generate the certification
        PgpSignatureSubpacketGenerator signGen = new PgpSignatureSubpacketGenerator();

        // Expiry is the certificate lifetime in seconds, e.g. a certificate valid for one year
        // gives 31,536,000.
        TimeSpan validTime = x509Cert.NotAfter.Subtract( x509Cert.NotBefore );
        signGen.SetKeyExpirationTime( false, (long)validTime.TotalSeconds );
        // The whole encoded certificate is stored as a notation so it travels with the key.
        signGen.SetNotationData(false, false, "x509", PgpHelper.BytesToString(x509Cert.GetEncoded()));
        signGen.SetKeyFlags(false, KeyFlags.CertifyOther);
        signGen.SetPrimaryUserId(false, true);

        PgpKeyRingGenerator ringGen = new PgpKeyRingGenerator(PgpSignature.DefaultCertification, pgpMasterKeyPair,
                                                              userId, SymmetricKeyAlgorithmTag.Cast5,
                                                              "Dummy password for the master signing key".ToCharArray(), true, signGen.Generate(), null, new SecureRandom());

        // The RSA private part is all zeros: only the public half of this pair is usable, which is
        // why only the public ring is returned.
        AsymmetricKeyParameter privKey = new RsaPrivateCrtKeyParameters(
          new BigInteger("00"), 
          new BigInteger("00"),
          new BigInteger("00"),
          new BigInteger("00"),
          new BigInteger("00"),
          new BigInteger("00"),
          new BigInteger("00"),
          new BigInteger("00"));

        PgpKeyPair pgpRealKeyPair = new PgpKeyPair(encKey, new PgpPrivateKey(privKey, encKey.KeyId));
        PgpSignatureSubpacketGenerator pGen2 = new PgpSignatureSubpacketGenerator();

        // Marked critical; the RSA subkey is allowed to sign and to encrypt.
        pGen2.SetKeyFlags(true, KeyFlags.SignData | KeyFlags.EncryptComms | KeyFlags.EncryptStorage);
        ringGen.AddSubKey(pgpRealKeyPair, pGen2.Generate(), null);

        //We will return this key as public key
        ringGen.GenerateSecretKeyRing();
        // The secret ring generated above is discarded; only the public ring is stored.
        PgpPublicKeyRing toReturn = ringGen.GeneratePublicKeyRing();

        storage.Add(toReturn);

        return storage;
      }
      else
        throw new CertificateException("The resource is neiher X5.09 certificate, nor OpenPGP key.");

    }
    //**************************************************************************
    /// <summary>
    /// Stores the public key ring information and updates the indexes
    /// by user id, hex key id and fingerprint
    /// </summary>
    /// <param name="keyRing"></param>
    /// <returns></returns>
    private KeyPairInformation IndexPublicKeyRing(PgpPublicKeyRing keyRing)
    {
      //We search by the master public key
      KeyPairInformation publicKeyInfo = (KeyPairInformation)keyPairInfos[keyRing.GetPublicKey().KeyId];

      // A ring may already have an entry from an earlier import or from its secret ring; reuse it
      // so the private ring link is kept.
      if (publicKeyInfo == null)
      {
        //If null then create new one.
        publicKeyInfo = new KeyPairInformation( defaultComment );
        keyPairInfos.Add(keyRing.GetPublicKey().KeyId, publicKeyInfo);
      }

      publicKeyInfo.PublicRing = keyRing;


      //Import UserId mapping entries
      //Might be many public keys - sub keys
      foreach (PgpPublicKey key in keyRing.GetPublicKeys())
      {
        //*********************************
        foreach (string uId in key.GetUserIds())
        {
          // Each user id maps to a list because several keys can share one user id.
          if (userIdKeys[uId] == null)
          {
            IList userIdsForKey = PgpHelper.CreateArrayList();

            userIdsForKey.Add(key.KeyId);

            userIdKeys.Add(uId, userIdsForKey);
          }
          else
          {
            //Get the KeyId mapping list for the User
            IList userIdsForKey = (IList)userIdKeys[uId];
            //The KeyId could be there already from a previous import
            if (!userIdsForKey.Contains(key.KeyId))
            {
              userIdsForKey.Add(key.KeyId);
            }

          }
        }

        // Fingerprint index holds one key id per fingerprint; a later key with the same
        // fingerprint overwrites the entry.
        this.fingerprintKeys[PgpHelper.BytesToString(Hex.Encode(key.GetFingerprint()))] = key.KeyId;

        //Update the index HexString-->KeyId
        String hexKeyId = KeyPairInformation.KeyIdToHex(key.KeyId);

        //Same as above algorith
        if (hexKeyIds[hexKeyId] == null)
        {
          IList keysIdMapping = PgpHelper.CreateArrayList();
          keysIdMapping.Add(key.KeyId);

          this.hexKeyIds.Add(hexKeyId, keysIdMapping);
        }
        else
        {
          IList keysIdMapping = (IList)this.hexKeyIds[hexKeyId];
          if (!keysIdMapping.Contains(key.KeyId))
          {
            keysIdMapping.Add(key.KeyId);
          }
        }
        //*********************************
      }

      return publicKeyInfo;
    }
    //**************************************************************************

    /// <summary>
    /// Removes the public key from the indexes
    /// </summary>
    /// <param name="publicKey"></param>
    private void RemovePublicKeyIndex(PgpPublicKey publicKey)
    {

      //*********************************
      //Can be many entries, as PGP key may have more than one UserId
      foreach (String userId in publicKey.GetUserIds())
      {

        //Get the index User Id->Key List of Key Ids
        IList userIdsForKey = (IList)userIdKeys[userId];

        if (userIdsForKey != null)
        {
          for (int i = 0; i < userIdsForKey.Count; i++)
          {
            // Removing inside a forward loop skips the element that shifts into index i.
            if ((long)userIdsForKey[i] == publicKey.KeyId)
            {
              userIdsForKey.RemoveAt(i);
            }

            //If entry is emtpy, we don't need to store it.
            if (userIdsForKey.Count == 0)
              userIdKeys.Remove( userId );
          }
        }

      }//foreach

      // Removing an absent fingerprint is a no-op for the hashtable, so this is fine for keys
      // never indexed.
      this.fingerprintKeys.Remove( PgpHelper.BytesToString( Hex.Encode( publicKey.GetFingerprint() ) ) );

      //Update the index HexString-->KeyId
      {
        String hexKeyId = KeyPairInformation.KeyIdToHex( publicKey.KeyId );

        //Get the KeyIds mapped to this Hex id
        IList keysIdMapping = (IList)this.hexKeyIds[hexKeyId];

        if (keysIdMapping != null)
        {
          for (int i = 0; i < keysIdMapping.Count; i++)
          {
            if ((long)keysIdMapping[i] == publicKey.KeyId)
            {
              keysIdMapping.RemoveAt(i);
            }

            //If entry is empty, we might not need to store it
            if (keysIdMapping.Count == 0)
              this.hexKeyIds.Remove(hexKeyId);
          }
        }

      }

    }
    //**************************************************************************

    private void RemovePublicKeyRing(PgpPublicKeyRing publicKeyRing)
    {
      // Drops the whole pair entry, including any linked private ring.
      keyPairInfos.Remove( publicKeyRing.GetPublicKey().KeyId );

      foreach (PgpPublicKey key in publicKeyRing.GetPublicKeys())
      {
        RemovePublicKeyIndex(key);
      }
    }

    //-------------------------------------------------------------------------- 
    
    private void RemoveSecretKeyRing(PgpSecretKeyRing privateKeyRing)
    {
      bool isAlreadyImported = false;

      foreach (PgpSecretKey pgpSecretKey in privateKeyRing.GetSecretKeys())
      {
        // A secret key without a public counterpart in the bundle was indexed from the secret ring
        // alone, so its index entries go with it.
        if (!PublicKeyBundle.Contains(pgpSecretKey.KeyId))
        {
          isAlreadyImported = true;
          //Just going to update the user mapping
          RemovePublicKeyIndex(pgpSecretKey.PublicKey);
        }
      }

      if (isAlreadyImported)
      {
        keyPairInfos.Remove( privateKeyRing.GetPublicKey().KeyId );
      }
      else
      {
        KeyPairInformation publicKeyInfo = (KeyPairInformation)keyPairInfos[privateKeyRing.GetPublicKey().KeyId];

        // The public ring still exists, so only the private link is cleared; assumes the entry
        // exists and throws otherwise.
        publicKeyInfo.PrivateRing = null;

      }
    }


    //-------------------------------------------------------------------------- 

    /// <summary>
    /// Rebuilds the key information and the indexes from the key ring bundles
    /// </summary>
    internal void RebuildIndexes()
    {
      //Restore the indexes
      keyPairInfos.Clear();

      this.hexKeyIds.Clear();
      this.userIdKeys.Clear();
      this.fingerprintKeys.Clear();

      //Restore the metadata
      foreach (PgpPublicKeyRing publicKeyRing in PublicKeyBundle.GetKeyRings())
      {
        // Public rings go first so secret rings below can attach to existing entries.
        IndexPublicKeyRing(publicKeyRing);
      }

      //Might not have private keys in the file
      foreach (PgpSecretKeyRing secretKeyRing in SecretKeyBundle.GetKeyRings())
      {
        //For each private key ring we search for the corresponding public ring in the repository

        KeyPairInformation publicKeyInfo = null;
        // Secret ring with no matching public ring: a public ring is synthesised from the public
        // parts of its secret keys.
        if (!keyPairInfos.Contains(secretKeyRing.GetPublicKey().KeyId))
        {
          IList publicPgpKeys = PgpHelper.CreateArrayList();
          foreach (PgpSecretKey pgpSecretKey in secretKeyRing.GetSecretKeys())
          {
            if (pgpSecretKey.PublicKey != null)
            {
              publicPgpKeys.Add(pgpSecretKey.PublicKey);
            }
          }

          //Create a new ring from the secret key ring
          MemoryStream tempStream = new MemoryStream();
          foreach (PgpPublicKey pgpPublicKey in publicPgpKeys)
          {
            try
            {
              pgpPublicKey.Encode(tempStream);
            }
            catch (IOException ex)
            {
              throw new PGPException(ex.Message, ex);
            }
          }

          PgpPublicKeyRing ringCopy = null;
          try
          {
            ringCopy = new PgpPublicKeyRing(tempStream.ToArray());
          }
          catch (IOException ex)
          {
            throw new PGPException(ex.Message, ex);
          }

          publicKeyInfo = new KeyPairInformation(defaultComment);
          publicKeyInfo.PublicRing = ringCopy;

          // Added here before IndexPublicKeyRing, which then finds and reuses this entry instead
          // of creating another.
          keyPairInfos.Add(secretKeyRing.GetPublicKey().KeyId, publicKeyInfo);

          IndexPublicKeyRing(ringCopy);
        }
        else
        {
          publicKeyInfo = (KeyPairInformation)keyPairInfos[secretKeyRing.GetPublicKey().KeyId];
        }

        publicKeyInfo.PrivateRing = secretKeyRing;
      }//foreach
    }

    //--------------------------------------------------------------------------

    /// <summary>
    /// Reads the key rings from a stream
    /// </summary>
    /// <param name="ins"></param>
    /// <param name="password"></param>
    /// <param name="keyNotFound">set to true when the end of the stream was reached</param>
    /// <returns></returns>
    internal IList ReadKeyRings(Stream ins, String password, out Boolean keyNotFound)
    {

      keyNotFound = false;
      IList comingData = PgpHelper.CreateArrayList();

      try
      {
        PacketReader pgpfact = new PacketReader(ins);
        // Read all packets, including ones the reader would otherwise skip.
        pgpfact.SetReadAll(true);

        /*
        * Start reading all objects from the stream according to their type.
        */
        object current = pgpfact.NextPgpObject();
        while (current != null)
        {
          if (current is PgpPublicKeyRing)
          {
            PgpPublicKeyRing pPubKeyRing = (PgpPublicKeyRing)current;
            comingData.Add(pPubKeyRing);
          }
          else if (current is PgpSecretKeyRing)
          {
            PgpSecretKeyRing pPrivKeyRing = (PgpSecretKeyRing)current;

            // A null password skips the check and accepts the ring; any non-null password, even
            // empty, must unlock at least one key.
            if (password == null || CheckPassword2( pPrivKeyRing, password.ToCharArray() ) )
            {
              comingData.Add(pPrivKeyRing);
            }
            else //wrong password
            {
              throw new WrongPasswordException( "A wrong password was used while loading the private key ring" );
            }
          }
          else if (!(current is PgpExperimental) && !(current is PgpOnePassSignatureList) && !(current is PgpSignatureList) && !(current is PgpEncryptedDataList))
          {
            throw new PGPException("Type of the stream contents can not be read. Stream data type is " + current.GetType().FullName);
          }


          current = pgpfact.NextPgpObject();
        }
      }
      catch (PacketStreamEndException)
      {
        // End of the packet stream is the normal stop signal, not an error; rings read so far are
        // still returned.
        keyNotFound = true;
      }

     return comingData;
    }

    //--------------------------------------------------------------------------

    /// <summary>
    /// Check a secret key ring with the given password and see if is has any
    /// secret keys left decoded after the key ring parsing
    /// </summary>
    /// <param name="secKeyRing"></param>
    /// <param name="secPass"></param>
    /// <returns>true if some keys are found otherwise false</returns>
    internal Boolean CheckPassword2(PgpSecretKeyRing secKeyRing, Char[] secPass)
    {
      int numKeys = 0;

      foreach (PgpSecretKey secretKey in secKeyRing.GetSecretKeys())
      {
        try
        {
          // Succeeds only when the password decrypts this key; a key that cannot be extracted is
          // just not counted.
          secretKey.ExtractPrivateKey(secPass);

          numKeys++;
        }
        catch (System.Exception)
        {
          //This is the normal behavior for the master public encryption key
        }
      }

      // True if at least one key in the ring opened with the password.
      return (numKeys == 0 ? false : true);
    }

    //**************************************************************************
    /// <summary>
    /// Throws an exception describing the key that was not found
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="keyHexId"></param>
    /// <param name="message"></param>
    private static void ThrowArgumentError(String userId, String keyHexId, String message)
    {
      throw new ArgumentException(

          "A key was not found using following information:"

        + " UserId = " + userId

        + ", KeyId =" + keyHexId

        + ", The general message is " + message);
    }

    //**************************************************************************
    /// <summary>
    /// Reads the whole content of the literal data
    /// </summary>
    /// <param name="mo"></param>
    /// <returns></returns>
    internal byte[] ReadLiteralData(PgpLiteralData mo)
    {
      return Streams.ReadAll(mo.GetInputStream());
    }

    //**************************************************************************

    internal void WriteLiteralData(Stream fOut, String fileName, DateTime date, byte[] rawDataBytes)
    {
      PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();

      // 'b' marks the content as binary; the length must match the bytes written next.
      Stream pOut = lData.Open(fOut, 'b', fileName, rawDataBytes.Length, date);

      pOut.Write(rawDataBytes, 0, rawDataBytes.Length);

      // The generator is closed before the returned stream; both close the literal packet.
      lData.Close();

      pOut.Close();
    }

    //**************************************************************************

    private String NormalizeHexId(String uId)
    {
      // Accepts ids with or without a 0x prefix in either case, e.g. "0xab12" becomes "AB12".
      String returnVal = (uId.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase)) ? uId.Substring(2) : uId;
      // Uppercased to match the stored hex key ids.
      return returnVal.ToUpper();
    }

    //**************************************************************************
    private void RaiseLog(String message)
    {
      // With no handler attached the message is not built at all.
      if (logHandler != null)
      {
        LogEventArgs e = new LogEventArgs( message );
        logHandler( this, e );
      }
    }

    //**************************************************************************
    private void RaiseLogFormat(String forrmat, String message)
    {
      if (logHandler != null)
      {
        LogEventArgs e = new LogEventArgs( String.Format( forrmat, message ) );
        logHandler( this, e );
      }
    }

    //**************************************************************************
    private void RaiseLogKeyId(String forrmat, long lid)
    {
      if (logHandler != null)
      {
        // The key id is converted to hex before formatting, so the format string takes one
        // placeholder for the hex id.
        LogEventArgs e = new LogEventArgs( String.Format( forrmat, KeyPairInformation.KeyIdToHex( lid ) ) );
        logHandler( this, e );
      }
    }


  }//class KeyStore
}
