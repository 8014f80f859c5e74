using System;
using System.IO;
using System.Collections.Generic;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using CalvoRia.OpenSsl.Exceptions;
using CalvoRia.OpenSsl.X509;
using System.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace CalvoRia.OpenSsl
{
    /// <summary>
    /// Represents a collection of keys and certificates usually stored in PFX file.
    /// </summary>
    public class PfxStore
    {
        /// <summary>
        /// Every alias added by any Add method is appended here, so an alias that holds both a
        /// certificate and a key appears twice. AliasesCount and GetAlias therefore count entries,
        /// not distinct names.
        /// </summary>
        private List<String> aliases = new List<string>();
        private Dictionary<String, Certificate> certs = new Dictionary<string, Certificate>();
        /// <summary>
        /// Keeps insertion order for GetCertificate(int). Dictionary enumeration order is not
        /// something index lookups should rely on.
        /// </summary>
        private List<String> certAliases = new List<string>();        
        private Dictionary<String, PrivateKey> keys = new Dictionary<string, PrivateKey>();
        /// <summary>
        /// Keeps insertion order for GetPrivateKey(int). It lists the same aliases as the keys of
        /// the keys dictionary.
        /// </summary>
        private List<String> keysAliases = new List<string>();
        /// <summary>
        /// Keeps insertion order for GetKeyPair(int). An alias is added only at the moment both
        /// halves of a pair are present.
        /// </summary>
        private List<String> keyPairsAliases = new List<string>();
        private Dictionary<String, X509KeyPair> keypairs = new Dictionary<string, X509KeyPair>();

        /// <summary>
        /// Checks if successfully added certificate with <paramref name="alias" /> has a corresponding private key after
        /// which it adds the key pair.
        /// </summary>
        /// <param name="alias">The alias for which the key pair has been added.</param>
        private void CheckForKeyPair(String alias)
        {
            // A pair is built only from the second Add call for an alias, because the first Add
            // finds only one half. Each alias can be paired once, since certs and keys reject
            // duplicate aliases.
            if (this.IsCertificate(alias) && this.IsPrivateKey(alias))
            {
                this.keyPairsAliases.Add(alias);
                Certificate cert = this.GetCertificate(alias);
                // The public half comes from the certificate, not from the private key, so the
                // pair reflects what the certificate states.
                this.keypairs.Add(alias, new X509KeyPair
                {
                    Private = this.GetPrivateKey(alias),
                    Public = cert.GetPublicKey(),
                    Certificate = cert
                });
            }
        }
        
        /// <summary>
        /// Adds the <paramref name="cert" /> certificate under the specified <paramref name="alias" />.
        /// </summary>
        /// <param name="alias">The alias.</param>
        /// <param name="cert">The cert.</param>
        public void AddCertificate(String alias, Certificate cert)
        {
            this.aliases.Add(alias);
            // Dictionary.Add throws ArgumentException on a duplicate alias, and does so after the
            // alias was already appended to aliases. A failed add therefore still leaves the alias
            // in aliases.
            this.certs.Add(alias, cert);
            this.certAliases.Add(alias);
            CheckForKeyPair(alias);
        }

        /// <summary>
        /// Adds trustedCertEntry to a PFX store with generated alias and returns the certificate alias
        /// </summary>
        /// <param name="cert"></param>
        /// <returns>generated certificate alias</returns>
        public String AddCertificate(Certificate cert)
        {
            // The alias is the subject common name. Two certificates with the same common name
            // collide, and the second Add throws on the duplicate key.
            String alias = cert.Subject.CommonName;
            this.aliases.Add(alias);
            this.certs.Add(alias, cert);
            this.certAliases.Add(alias);
            CheckForKeyPair(alias);
            return alias;
        }
        

        /// <summary>
        /// Adds private key entry to a PFX store with specified alias
        /// </summary>
        /// <param name="alias">Private Key alias</param>
        /// <param name="key">Private key to add</param>
        public void AddPrivateKey(String alias, PrivateKey key)
        {
            this.aliases.Add(alias);
            this.keys.Add(alias, key);
            this.keysAliases.Add(alias);
            CheckForKeyPair(alias);
        }

        /// <summary>
        /// Adds private key entry to a PFX store with generated certificate alias
        /// </summary>
        /// <param name="key">Private key to add</param>
        /// <returns>generated Private key alias</returns>
        public String AddPrivateKey(PrivateKey key)
        {
            // Reusing the alias of the certificate with the matching public key lets
            // CheckForKeyPair pair them. For example, AddCertificate(cert) followed by
            // AddPrivateKey(key) yields KeyPairsCount 1.
            String alias = this.FindCertificateAlias(key);
            if(alias == null)
            {
                // With no matching certificate, every such key gets this fixed alias. A second
                // unmatched key therefore throws on the duplicate dictionary key.
                alias = "Private Key";
            }
            this.aliases.Add(alias);
            this.keys.Add(alias, key);
            this.keysAliases.Add(alias);
            CheckForKeyPair(alias);
            return alias;
        }

        /// <summary>
        /// Finds a certificate with corresponding public key and returns its alias
        /// </summary>
        /// <param name="key"></param>
        /// <returns>Certificate alias that has the same public key as the one that the private key has</returns>
        private String FindCertificateAlias(PrivateKey key)
        {
            foreach(KeyValuePair<String, Certificate> kvp in this.certs)
            {
                Certificate cert = kvp.Value;
                // Keys are compared through their BouncyCastle forms, using that library's value
                // equality on key parameters. The first certificate that matches wins.
                if(cert.GetPublicKey().ToBouncyCastleKey().Equals(key.GetPublicKey().ToBouncyCastleKey()))
                {
                    // The returned alias is the one the certificate is stored under, whichever
                    // Add method stored it.
                    return kvp.Key;
                }
            }
            return null;
        }

        /// <summary>
        /// Adds private key entry to a PFX store with specified alias (alternative name to the AddPrivateKey method)
        /// </summary>
        /// <param name="alias">Private Key alias</param>
        /// <param name="key">Private key to add</param>
        public void AddKey(String alias, PrivateKey key)
        {
            AddPrivateKey(alias, key);
        }

        /// <summary>
        /// Gets the alias of the entry in this pfx store at the indicated position.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns>The alias of the entry at the indicated position.</returns>
        public String GetAlias(int index)
        {
            // The index runs over every recorded alias, including duplicates, in insertion order.
            // It throws ArgumentOutOfRangeException when out of range.
            return this.aliases[index];
        }

        /// <summary>
        ///  Returns all aliases in this PFX store
        /// </summary>
        /// <returns>Aliases in this PFX</returns>
        public String[] GetAliases()
        {
            return this.aliases.ToArray();
        }
        
        /// <summary>
        /// Returns the number of aliases in this pfx store.
        /// </summary>
        /// <value>the aliases count.</value>
        public int AliasesCount
        {
            get
            {
                return this.aliases.Count;
            }
        }

        /// <summary>
        /// Returns the number of key pairs in this pfx store.
        /// </summary>
        /// <value>The key pairs count.</value>
        public int KeyPairsCount
        {
            get
            {
                return this.keypairs.Count;
            }
        }

        /// <summary>
        /// Returns the number of private keys in this pfx store.
        /// </summary>
        /// <value>The private keys count.</value>
        public int PrivateKeysCount
        {
            get
            {
                return this.keys.Count;
            }
        }
        
        /// <summary>
        /// Returns the number of certificates in this pfx store.
        /// </summary>
        /// <value>The certificates count.</value>
        public int CertificatesCount
        {
            get
            {
                return this.certs.Count;
            }
        }

        /// <summary>
        /// Gets all private keys from pfx store.
        /// </summary>
        /// <returns>Collection of the private keys</returns>
        public PrivateKey[] GetPrivateKeys()
        {
            PrivateKey[] keys = new PrivateKey[this.keys.Count];
            this.keys.Values.CopyTo(keys, 0);
            return keys;
        }

        /// <summary>
        /// Check if there if a certificate stored under the specified <paramref name="alias"/>.
        /// </summary>
        /// <param name="alias">The alias for which we wish to check.</param>
        /// <returns>A boolean indicator whether there is a certificate stored for this <paramref name="alias"/>.</returns>
        public Boolean IsCertificate(String alias)
        {
            if (alias == null)
            {
                // The message text is passed as the parameter name, because the single-argument
                // ArgumentNullException constructor takes paramName.
                throw new ArgumentNullException("alias may not be null");
            }

            // This relies on GetCertificate returning null for an unknown alias instead of
            // throwing.
            return (this.GetCertificate(alias) != null);
        }

        /// <summary>
        /// Check if there if a private key stored under the specified <paramref name="alias"/>.
        /// </summary>
        /// <param name="alias">The alias for which we wish to check.</param>
        /// <returns>A boolean indicator whether there is a private key stored for this <paramref name="alias"/>.</returns>
        public Boolean IsPrivateKey(String alias)
        {
            if (alias == null)
            {
                throw new ArgumentNullException("alias may not be null");
            }

            return (this.GetPrivateKey(alias) != null);
        }
        
        /// <summary>
        /// Check if there if a key pair (private key and certificate(public key)) stored under the specified <paramref name="alias"/>.
        /// </summary>
        /// <param name="alias">The alias for which we wish to check.</param>
        /// <returns>A boolean indicator whether there is a key pair stored for this <paramref name="alias"/>.</returns>
        public Boolean IsKeyPair(String alias)
        {
            if (alias == null)
            {
                throw new ArgumentNullException("alias may not be null");
            }

            return (this.GetKeyPair(alias) != null);
        }

        /// <summary>
        /// Gets the private key stored under the specified <paramref name="alias" />.
        /// </summary>
        /// <param name="alias">The alias for which we look for the private key.</param>
        /// <returns>The private key stored under <paramref name="alias" />.</returns>
        public PrivateKey GetPrivateKey(String alias)
        {
            try
            {
                // A missing alias is turned into null here. A null alias still throws
                // ArgumentNullException from the dictionary, since only KeyNotFoundException is
                // caught.
                return this.keys[alias];
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the private key stored on <paramref name="idx" /> position in private keys collection.
        /// </summary>
        /// <param name="idx">The index of the private key.</param>
        /// <returns>The key stored under this index.</returns>
        public PrivateKey GetPrivateKey(int idx)
        {
            //if privateKey list (index+1) is greater than the list size return an exception
            if (idx < 0 || idx > (this.keysAliases.Count - 1))
            {
                // Valid indexes are 0 to Count-1. An empty store throws for any index, including
                // 0.
                throw new IndexOutOfRangeException();
            }

            return this.keys[this.keysAliases[idx]];
        }

        /// <summary>
        /// Gets the key pair stored under the specified <paramref name="alias" />.
        /// </summary>
        /// <param name="alias">The alias for which we look for the key pair.</param>
        /// <returns>
        /// The key pair stored under <paramref name="alias" />.
        /// </returns>
        public X509KeyPair GetKeyPair(String alias)
        {
            try
            {
                return this.keypairs[alias];
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the key pair stored on <paramref name="idx" /> position in key pairs collection.
        /// </summary>
        /// <param name="idx">The index of the key pair.</param>
        /// <returns>The key pair stored under this index.</returns>
        public X509KeyPair GetKeyPair(int idx)
        {
            //if keypairs list (index+1) is greater than the list size return an exception
            if (idx < 0 || idx > (this.keyPairsAliases.Count - 1))
            {
                throw new IndexOutOfRangeException();
            }

            return this.keypairs[this.keyPairsAliases[idx]];
        }

        /// <summary>
        /// Method that returns all the certificates in this pfx store.
        /// </summary>
        /// <returns>A collection containing all the certificates in this pfx store.</returns>
        public Certificate[] GetCertificates()
        {
            Certificate[] certs = new Certificate[this.certs.Count];
            this.certs.Values.CopyTo(certs, 0);
            return certs;
        }

        /// <summary>
        /// Get the certificate stored under the specified <paramref name="alias" />.
        /// </summary>
        /// <param name="alias">The alias for which we look for the certificate.</param>
        /// <returns>The certificate stored under <paramref name="alias" />.</returns>
        public Certificate GetCertificate(String alias)
        {
            try
            {
                return this.certs[alias];
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the certificate stored on <paramref name="idx" /> position in certificates collection.
        /// </summary>
        /// <param name="idx">The index of the certificate.</param>
        /// <returns>The certificate stored under this index.</returns>
        public Certificate GetCertificate(int idx)
        {
            //if certificate list (index+1) is greater than the list size return an exception
            if (idx < 0 || idx > (this.certAliases.Count - 1))
            {
                throw new IndexOutOfRangeException();
            }

            return this.certs[this.certAliases[idx]];
        }
        

        /// <summary>
        /// Loads the PfxStore from the specified file
        /// </summary>
        /// <param name="fileName">Input file name</param>
        /// <param name="storePassword">Store password - if the store is encrypted (in case of .pfx files)</param>
        /// <returns>Newly loaded PfxFile</returns>
        public static PfxStore Load(String fileName, String storePassword)
        {
            using (Stream fs = System.IO.File.OpenRead(fileName))
            {
                return Load(fs, storePassword);
            }
        }

        /// <summary>
        /// Loads the PfxStore from the specified data buffer
        /// </summary>
        /// <param name="storeData">data bytes</param>
        /// <param name="storePassword">Store password - if the store is encrypted (when stored in .pfx file)</param>
        /// <returns>Newly loaded PfxFile</returns>
        public static PfxStore Load(Byte[] storeData, String storePassword)
        {
            using (Stream ms = new MemoryStream(storeData))
            {
                return Load(ms, storePassword);
            }
        }

        /// <summary>
        /// Loads the PfxStore from the specified data stream
        /// </summary>
        /// <param name="storeStream">Data Stream</param>
        /// <param name="storePassword">Store password - if the store is encrypted (in case of .pfx files)</param>
        /// <returns>Newly loaded PfxFile</returns>
        public static PfxStore Load(Stream storeStream, String storePassword)
        {
            PfxStore store = new PfxStore();
            Pkcs12Store st;

            try
            {
                // decrypt the file - if ecrypted 
                (st = new Pkcs12StoreBuilder().Build()).Load(storeStream, (storePassword != null) ? storePassword.ToCharArray() : new char[0] );
            }
            catch (IOException e)
            {
                // A wrong password is detected by matching BouncyCastle's message text. If that
                // wording changes, the error surfaces as a plain IOException.
                if (e.Message.Contains("wrong password?"))
                {
                    throw new WrongPasswordException(e.Message, e);
                }
                // Rethrowing with "throw e" resets the stack trace of the original IOException.
                throw e;
            }

            foreach (string alias in st.Aliases)
            {
                // The alias is recorded here, and AddPrivateKey and AddCertificate each record it
                // again. A loaded alias with both a key and a certificate therefore appears three
                // times in aliases.
                store.aliases.Add(alias);

                Certificate cert;

                PrivateKey key = null;
                // Only private key entries are wrapped. A key type that FromBouncyCastleKey does
                // not handle throws WrongPrivateKeyException and aborts the whole load.
                if (st.IsKeyEntry(alias) && st.GetKey(alias).Key.IsPrivate)
                {
                    key = PrivateKey.FromBouncyCastleKey(st.GetKey(alias).Key);
                    // The key is added before the certificate, so CheckForKeyPair forms the pair
                    // when AddCertificate runs below.
                    store.AddPrivateKey(alias, key);
                }

                // An alias holding only a private key (a store saved without certificates) has no
                // certificate entry; cert stays null and only the key is kept.
                cert = st.GetCertificate(alias) != null ? new Certificate(st.GetCertificate(alias).Certificate) : null;
                if (cert != null)
                {
                    // add the whole chain
                    X509CertificateEntry[] chain = st.GetCertificateChain(alias);

                    if (chain != null && chain.Length > 0)
                    {
                        for (int i = 0; i < chain.Length; i++)
                        {
                            // The chain as returned by the store usually starts with the entry's
                            // own certificate, so that certificate is also appended as a chain
                            // item.
                            cert.AddCertificateChainItem(new Certificate(chain[i].Certificate));
                        }
                    } //else - no chain (Certificate + Private Key PFX) - just use the signing certificate

                    // Only the certificate itself is saved back by Save. The chain items added
                    // above are held on the object but are not written out again.
                    store.AddCertificate(alias, cert);
                }
            }

            return store;
        }

        /// <summary>
        /// Saves the PfxStore in the specified output file
        /// </summary>
        /// <param name="fileName">The output filename</param>
        /// <param name="password">Password to use if the file is to be encrypted ((it is always for pfx files) </param>
        public void Save(String fileName, String password)
        {
            using (Stream output = File.Create(fileName))
            {
                Save(output, password);
            }
        }

        public void Save(Stream outputStream, SecureString password)
        {
            // Get a pointer to an array of Unicode characters.
            IntPtr ptr1 = Marshal.SecureStringToBSTR(password);

            // Use PtrToStringBSTR to convert to a String object.  
            var pass = Marshal.PtrToStringBSTR(ptr1);
            // Zero and free the memory allocated in SecureStringToBSTR
            Marshal.ZeroFreeBSTR(ptr1);

            Save(outputStream, pass);
        }

        /// <summary>
        /// Save this PfxStore in previously created stream
        /// </summary>
        /// <param name="outputStream">Stream to write to</param>
        /// <param name="password">Password for the key protection (in case of .pfx files it is needed for the whole pfx file protection)</param>
        public void Save(Stream outputStream, String password)
        {
            // Certificates are written first, so the key loop below can look up the certificate
            // stored under the same alias and attach it as the key's chain.
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();            
            
            foreach (KeyValuePair<String, Certificate> kvp in this.certs)
            {
                store.SetCertificateEntry(kvp.Key, new X509CertificateEntry(kvp.Value.GetInnerCertificate()));   
            }

            foreach (KeyValuePair<String, PrivateKey> kvp in this.keys)
            {
                // For a key with no certificate under its alias this returns null, and a
                // one-element array holding null is passed as the chain.
                X509CertificateEntry certEntry = store.GetCertificate(kvp.Key);
                store.SetKeyEntry(kvp.Key, new AsymmetricKeyEntry(kvp.Value.ToBouncyCastleKey()), new X509CertificateEntry[] { certEntry });
            }

            // A null or empty password saves with an empty char array. A fresh SecureRandom
            // supplies the salts for this save.
            store.Save(outputStream, string.IsNullOrEmpty(password) ? new char[0] : password.ToCharArray(), new SecureRandom());            
        }

        /// <summary>
        /// Creates a X509Certificate2 for this alias in PFXStore
        /// </summary>
        /// <param name="cert">Certificate to use</param>
        /// <param name="key">Private key to use</param>
        /// <param name="password">Password to use</param>
        /// <returns>X509Certificate2</returns>
        public static X509Certificate2 CreateX509Certificate2(Certificate cert, PrivateKey key, SecureString password)
        {
            PfxStore pfxStore = new PfxStore();

            // The alias is the certificate's common name. AddPrivateKey then finds the same alias
            // through the public key match, so the store holds one pair to export.
            pfxStore.AddCertificate(cert);
            pfxStore.AddPrivateKey(key);

            using (MemoryStream ms = new MemoryStream())
            {
                // The store is round-tripped through a PKCS#12 blob in memory, because
                // X509Certificate2 accepts a certificate with its key in that form.
                pfxStore.Save(ms, password);

                // PersistKeySet keeps the imported key in the key store after the object is
                // released, and Exportable allows the key to be exported again.
                return new X509Certificate2(ms.ToArray(), password, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
            }
        }

        /// <summary>
        /// Creates a X509Certificate2 for this alias in PFXStore
        /// </summary>
        /// <param name="cert">Certificate to use</param>
        /// <param name="key">Private key to use</param>
        /// <param name="password">Password to use</param>
        /// <returns>X509Certificate2</returns>        
        public static X509Certificate2 CreateX509Certificate2(Certificate cert, PrivateKey key, string password)
        {
            PfxStore pfxStore = new PfxStore();

            pfxStore.AddCertificate(cert);
            pfxStore.AddPrivateKey(key);

            using (MemoryStream ms = new MemoryStream())
            {
                pfxStore.Save(ms, password);

                // The same password protects the blob and opens it again, so the import succeeds
                // whatever the password is, including null or empty.
                return new X509Certificate2(ms.ToArray(), password, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
            }
        }
    }

}
