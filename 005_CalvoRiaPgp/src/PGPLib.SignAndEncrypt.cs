using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using System;
using System.IO;

namespace CalvoRia.Pgp
{
    public partial class PGPLib
    {

        #region Sign and Encrypt

        #region Sign and Encrypt with embedded file name

        #region With embedded file name


        public void SignAndEncryptFile(string inputFileName, string privateKeyFile, string password, string publicKeyFile, string outputFileName, bool asciiArmor)
        {
            try
            {
                // Only the file name part (FileInfo.Name) is embedded in the message, so the
                // decrypting side sees no directory path.
                FileInfo inFileInfo = new FileInfo(inputFileName);
                // The key files are opened before the output is created, so a missing key file
                // throws before any output exists. File.Delete on a non-existent path does not
                // throw, so the catch still rethrows the original error.
                using (Stream privateKeyStream = PgpHelper.OpenFile(privateKeyFile, "privateKeyFile"))
                using (Stream publicKeyStream = PgpHelper.OpenFile(publicKeyFile, "publicKeyFile"))
                using (Stream outputStream = File.Create(outputFileName))
                {
                    // Integrity protection is passed as a literal false in this overload.
                    SignAndEncryptFile(inputFileName, inFileInfo.Name, privateKeyStream, password, publicKeyStream, outputStream, asciiArmor, false);
                }
            }

            catch (Exception ex)
            {
                // Partial output is deleted on any failure. This includes a failure that happens
                // before File.Create, in which case any existing file at that path is deleted too.
                File.Delete(outputFileName);
                throw ex;
            }
        }
        /// <summary>
        /// Signs and Encrypts file
        /// </summary>
        /// <param name="inputFileName"> The cleacontent. It may be any type of file, eg. binary, text, etc. </param>
        /// <param name="privateKeyFile">The private key which will be used for content signing</param>
        /// <param name="password">The password used to protect the provided private key</param>
        /// <param name="publicKeyFile">The public key of the recipient that will decrypt the archive. This public key should match this public key in the KeyStore which will hold the corresponding private key.</param>
        /// <param name="outputFileName">The archive with signed and encrypted container.</param>
        /// <param name="asciiArmor">Flag specifying whether the generated archive should be in ASCII text format</param> 
         public void SignAndEncryptFile(string inputFileName, string privateKeyFile, string password, string publicKeyFile, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            try
            {
                // Only the bare file name is embedded as the internal label.
                FileInfo inFileInfo = new FileInfo(inputFileName);
                using (Stream privateKeyStream = PgpHelper.OpenFile(privateKeyFile, "privateKeyFile"))
                using (Stream publicKeyStream = PgpHelper.OpenFile(publicKeyFile, "publicKeyFile"))
                using (Stream outputStream = File.Create(outputFileName))
                {

                    // The caller's withIntegrityCheck value is forwarded unchanged.
                    SignAndEncryptFile(inputFileName, inFileInfo.Name, privateKeyStream, password, publicKeyStream, outputStream, asciiArmor, withIntegrityCheck);
                }
            }
            catch (Exception ex)
            {
                // Any failure deletes outputFileName, including a pre-existing file at that path
                // if the failure happened before File.Create ran.
                File.Delete(outputFileName);
                throw ex;
            }
        }

        /// <summary>
        /// Signs and Encrypts file
        /// </summary>
        /// <param name="inputFileName"> The cleacontent. It may be any type of file, eg. binary, text, etc. </param>
        /// <param name="privateKeyFile">The private key which will be used for content signing</param>
        /// <param name="password">The password used to protect the provided private key</param>
        /// <param name="publicKeyFile">The public key of the recipient that will decrypt the archive. This public key should match this public key in the KeyStore which will hold the corresponding private key.</param>
        /// <param name="outputFileName">The archive with signed and encrypted container.</param>
        /// <param name="asciiArmor">Flag specifying whether the generated archive should be in ASCII text format</param> 
        public void SignAndEncryptFileV3(string inputFileName, string privateKeyFile, string password, string publicKeyFile, string outputFileName, bool asciiArmor)
        {
            // The FileInfo is captured up front so that finally can delete the same full path that
            // was created.
            FileInfo outputFile = new FileInfo(outputFileName);
            // This flag is set only in catch, so finally deletes the output only on failure and
            // keeps it on success.
            bool errorOccured = false;
            try
            {
                using (Stream privateKeyStream = PgpHelper.OpenFile(privateKeyFile, "privateKeyFile"))
                using (Stream publicKeyStream = PgpHelper.OpenFile(publicKeyFile, "publicKeyFile"))
                using (Stream outputStream = outputFile.Create())
                {
                    // The full input path, not just the file name, is passed as the embedded name
                    // here, unlike SignAndEncryptFile, which passes inFileInfo.Name.
                    SignAndEncryptFileV3(inputFileName, inputFileName, privateKeyStream, password, publicKeyStream, outputStream, asciiArmor);
                }
            }
            catch (Exception exc)
            {
                errorOccured = true;
                throw exc;
            }
            finally
            {
                // Deletion runs in finally after the exception has already been rethrown, so the
                // partial output is removed before the caller sees the error.
                if (errorOccured)
                    File.Delete(outputFile.FullName);
            }
        }

        /// <summary>
        /// Signs and Encrypts file
        /// </summary>
        /// <param name="inputFileName"> The cleacontent. It may be any type of file, eg. binary, text, etc. </param>
        /// <param name="privateKeyFile">The private key which will be used for content signing</param>
        /// <param name="privateKeyPassword">The password used to protect the provided private key</param>
        /// <param name="publicKeyFile">The public key of the recipient that will decrypt the archive. This public key should match this public key in the KeyStore which will hold the corresponding private key.</param>
        /// <param name="outputFileName">The archive with signed and encrypted container.</param>
        /// <param name="armor">Flag specifying whether the generated archive should be in ASCII text format</param> 
         public void SignAndEncryptFilePBE(string inputFileName, string privateKeyFile, string privateKeyPassword, string publicKeyFile, string additionalDecryptionPassword,
                string outputFileName, bool armor, bool withIntegrityCheck)
        {
            // The input's last write time is used as the literal-data timestamp below.
            FileInfo inputFile = new FileInfo(inputFileName);
            FileInfo outputFile = new FileInfo(outputFileName);
            bool errorOccured = false;
            try
            {
                // The input file is opened first, so a missing input throws before the output file
                // is created.
                using (Stream cleanStream = inputFile.OpenRead())
                using (Stream privateKeyStream = PgpHelper.OpenFile(privateKeyFile, "privateKeyFile"))
                using (Stream publicKeyStream = PgpHelper.OpenFile(publicKeyFile, "publicKeyFile"))
                using (Stream outputStream = outputFile.Create())
                {
                    // additionalDecryptionPassword is passed where the other overloads pass an
                    // empty string. The single public key is wrapped in a one-element array.
                    EncryptStreamWithSignature(cleanStream, inputFileName, privateKeyStream, privateKeyPassword, additionalDecryptionPassword, new Stream[] { publicKeyStream }, outputStream, inputFile.LastWriteTime, armor, withIntegrityCheck);
                }
            }
            catch (Exception exc)
            {
                errorOccured = true;
                throw exc;
            }
            finally
            {
                // The output is deleted only when the try failed, and a successful result is kept.
                if (errorOccured)
                    File.Delete(outputFile.FullName);
            }
        }
        /// <summary>
        /// Signs and Encrypts stream
        /// </summary>
        /// <param name="dataStream">The clean content</param>
        /// <param name="internalFileNameLabel">The name of the embedded file. It will be retrieved when decrypting archive and can be used as file name for the decrypted file</param>
        /// <param name="privateKeyStream">The private key which will be used for content signing</param>
        /// <param name="privateKeyPassword">The password used to protect the provided private key</param>
        /// <param name="publicKeyStream">The public key of the recipient that will decrypt the archive. This public key should match this public key in the KeyStore which will hold the corresponding private key.</param>
        /// <param name="outputStream">The output stream that will hold the signed and encrypted archive</param>
        /// <param name="asciiArmor">Flag specifying whether the generated archive should be in ASCII text format</param>
        public void SignAndEncryptStream(System.IO.Stream dataStream, string internalFileNameLabel,
            System.IO.Stream privateKeyStream, string privateKeyPassword, System.IO.Stream publicKeyStream, System.IO.Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            // dataStream is not checked here and reaches EncryptStreamWithSignature as given.
            this.ThrowIfNull(privateKeyStream, "privateKeyStream");
            this.ThrowIfNull(publicKeyStream, "publicKeyStream");
            // An empty string is passed in place of an extra decryption password, and the current
            // UTC time is used as the embedded timestamp.
            EncryptStreamWithSignature(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, "",
                new Stream[] { publicKeyStream }, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
        }


        /// <summary>
        /// Signs and Encrypts stream
        /// </summary>
        /// <param name="dataStream">The clean content</param>
        /// <param name="internalFileNameLabel">The name of the embedded file. It will be retrieved when decrypting archive and can be used as file name for the decrypted file</param>
        /// <param name="privateKeyStream">The private key which will be used for content signing</param>
        /// <param name="privateKeyPassword">The password used to protect the provided private key</param>
        /// <param name="publicKeyStreams">An array of public keys of the recipient that will decrypt the archive. These public keys should match those in the KeyStore which will hold the corresponding private keys.</param>
        /// <param name="outputStream">The output stream that will hold the signed and encrypted archive</param>
        /// <param name="asciiArmor">Flag specifying whether the generated archive should be in ASCII text format</param>
        public void SignAndEncryptStream(System.IO.Stream dataStream, string internalFileNameLabel,
            System.IO.Stream privateKeyStream, string privateKeyPassword, System.IO.Stream[] publicKeyStreams, System.IO.Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            this.ThrowIfNull(privateKeyStream, "privateKeyStream");
            // Only the array reference is checked. Null elements or an empty array are passed
            // through unchanged.
            this.ThrowIfNull(publicKeyStreams, "publicKeyStreams");
            EncryptStreamWithSignature(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, "",
                publicKeyStreams, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
        }
 
         /// <summary>
        /// Signs and Encrypts stream
        /// </summary>
        /// <param name="dataStream">The clean content</param>
        /// <param name="internalFileNameLabel">The name of the embedded file. It will be retrieved when decrypting archive and can be used as file name for the decrypted file</param>
        /// <param name="keyStore">The keystore that holds the private signing key</param>
        /// <param name="signingPrivateKeyUserId">The identification of the signing key (usually user id)</param>
        /// <param name="signingPrivateKeyPassword">The password for the private key used to sign</param>
        /// <param name="encryptionPublicKeyUserIds">The idenfitication of the public key (usualy user id) used to encrypt the data. It encrypts it for the recpient, who will decrypt it using a private key which corresponds to this public key.</param>
        /// <param name="outputStream">The output stream that will hold the signed and encrypted archive</param>
        /// <param name="asciiArmor">Flag specifying whether the generated archive should be in ASCII text format</param>
        public void SignAndEncryptStream(System.IO.Stream dataStream, string internalFileNameLabel, KeyStore keyStore, string signingPrivateKeyUserId, string signingPrivateKeyPassword,
            string encryptionPublicKeyUserIds, System.IO.Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            this.ThrowIfNull(keyStore, "keyStore");
            this.ThrowIfNull(dataStream, "dataStream");
            // The returned key stream is not disposed by this method.
            Stream privateKey = this.GetSecretKeysStreamByUserId(keyStore, signingPrivateKeyUserId);
            // A single user id can resolve to several public keys, and all of them become
            // recipients.
            PgpPublicKey[] publicKeys = this.GetPublicKeysForName(keyStore, encryptionPublicKeyUserIds);
            // The last argument is false because a stream is never treated as a ZIP bundle here.
            EncryptAndSign(dataStream, internalFileNameLabel, privateKey, signingPrivateKeyPassword, "", publicKeys, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, false);


        }
        /// <summary>
        /// Signs and Encrypts stream
        /// </summary>
        /// <param name="dataStream">The clean content</param>
        /// <param name="internalFileNameLabel">The name of the embedded file. It will be retrieved when decrypting archive and can be used as file name for the decrypted file</param>
        /// <param name="keyStore">The keystore that holds the private signing key</param>
        /// <param name="signingPrivateKeyUserId">The identification of the signing key (usually user id)</param>
        /// <param name="signingPrivateKeyPassword">The password for the private key used to sign</param>
        /// <param name="encryptionPublicKeysUserIds">An array of idenfitication of the public key (usualy user id) used to encrypt the data. It encrypts it for the recpient, who will decrypt it using a private key which corresponds to this public key.</param>
        /// <param name="outputStream">The output stream that will hold the signed and encrypted archive</param>
        /// <param name="asciiArmor">Flag specifying whether the generated archive should be in ASCII text format</param>
        public void SignAndEncryptStream(System.IO.Stream dataStream, string internalFileNameLabel, KeyStore keyStore, string signingPrivateKeyUserId, string signingPrivateKeyPassword,
            string[] encryptionPublicKeysUserIds, System.IO.Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            this.ThrowIfNull(keyStore, "keyStore");
            this.ThrowIfNull(dataStream, "dataStream");
            Stream privateKey = this.GetSecretKeysStreamByUserId(keyStore, signingPrivateKeyUserId);
            // Each user id in the array is resolved against the store, and every matching key
            // becomes a recipient.
            PgpPublicKey[] publicKeys = this.GetPublicKeysForNames(keyStore, encryptionPublicKeysUserIds);
            EncryptAndSign(dataStream, internalFileNameLabel, privateKey, signingPrivateKeyPassword, "", publicKeys, outputStream, DateTime.UtcNow,asciiArmor, withIntegrityCheck, false);


        }


        /// <summary>
        /// Signs and Encrypts stream
        /// </summary>
        /// <param name="dataStream">The clean content</param>
        /// <param name="internalFileNameLabel">The name of the embedded file. It will be retrieved when decrypting archive and can be used as file name for the decrypted file</param>
        /// <param name="keyStore">The keystore that holds the private signing key</param>
        /// <param name="privateSigningKeyId">The identification of the signing key (as long id)</param>
        /// <param name="privateKeyPassword">The password for the private key used to sign</param>
        /// <param name="publicEncryptionKeyId">The idenfitication of the public key (as long id) used to encrypt the data. It encrypts it for the recpient, who will decrypt it using a private key which corresponds to this public key.</param>
        /// <param name="outputStream">The output stream that will hold the signed and encrypted archive</param>
        /// <param name="asciiArmor">Flag specifying whether the generated archive should be in ASCII text format</param>
        public void SignAndEncryptStream(System.IO.Stream dataStream, string internalFileNameLabel,
            KeyStore keyStore, long privateSigningKeyId, string privateKeyPassword, long publicEncryptionKeyId, System.IO.Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            this.ThrowIfNull(keyStore, "keyStore");
            this.ThrowIfNull(dataStream, "dataStream");
            Stream privateKey = this.GetSecretKeyStreamByKeyId(keyStore, privateSigningKeyId);
            // The single id is still turned into an array, so the same EncryptAndSign path serves
            // single and multiple recipients.
            PgpPublicKey[] publicKeys = this.GetPublicKeysForId(keyStore, publicEncryptionKeyId);
            EncryptAndSign(dataStream, internalFileNameLabel, privateKey, privateKeyPassword, "", publicKeys, outputStream, DateTime.UtcNow,asciiArmor, withIntegrityCheck, false);
        }

        /// <summary>
        /// Signs and Encrypts stream
        /// </summary>
        /// <param name="dataStream">The clean content</param>
        /// <param name="internalFileNameLabel">The name of the embedded file. It will be retrieved when decrypting archive and can be used as file name for the decrypted file</param>
        /// <param name="keyStore">The keystore that holds the private signing key</param>
        /// <param name="signingKeyId">The identification of the signing key (as long id)</param>
        /// <param name="signingKeyPassword">The password for the private key used to sign</param>
        /// <param name="encryptionKeysIds">An array of identifications of the public key (as long id) used to encrypt the data.  It encrypts it for the recpient, who will decrypt it using a private key which corresponds to this public key.</param>
        /// <param name="outputStream">The output stream that will hold the signed and encrypted archive</param>
        /// <param name="asciiArmor">Flag specifying whether the generated archive should be in ASCII text format</param>
        public void SignAndEncryptStream(System.IO.Stream dataStream, string internalFileNameLabel, KeyStore keyStore, long signingKeyId, string signingKeyPassword,
            long[] encryptionKeysIds, System.IO.Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            this.ThrowIfNull(keyStore, "keyStore");
            this.ThrowIfNull(dataStream, "dataStream");
            Stream privateKey = this.GetSecretKeyStreamByKeyId(keyStore, signingKeyId);
            // Every id in the array is resolved, and the resulting keys all become recipients.
            PgpPublicKey[] publicKeys = this.GetPublicKeysForIds(keyStore, encryptionKeysIds);
            EncryptAndSign(dataStream, internalFileNameLabel, privateKey, signingKeyPassword, "", publicKeys, outputStream, DateTime.UtcNow,  asciiArmor, withIntegrityCheck, false);
        }

        #endregion With embedded file name


       #region Deprecated

         /// <summary>
        /// Signs and Encrypts stream
        /// </summary>
        /// <param name="dataStream">The clean content</param>
        /// <param name="internalFileNameLabel">The name of the embedded file. It will be retrieved when decrypting archive and can be used as file name for the decrypted file</param>
        /// <param name="privateKeyStream">The private key which will be used for content signing</param>
        /// <param name="privateKeyPassword">The password used to protect the provided private key</param>
        /// <param name="publicKeyStream">The public key of the recipient that will decrypt the archive. This public key should match this public key in the KeyStore which will hold the corresponding private key.</param>
        /// <param name="outputStream">The output stream that will hold the signed and encrypted archive</param>
        /// <param name="asciiArmor">Flag specifying whether the generated archive should be in ASCII text format</param>
        public void SignAndEncryptStreamV3(System.IO.Stream dataStream, string internalFileNameLabel,
            System.IO.Stream privateKeyStream, string privateKeyPassword, System.IO.Stream publicKeyStream, System.IO.Stream outputStream, bool asciiArmor)
        {
            this.ThrowIfNull(privateKeyStream, "privateKeyStream");
            this.ThrowIfNull(publicKeyStream, "publicKeyStream");
            this.ThrowIfNull(dataStream, "dataStream");
            // The V3 path goes through EncryptForKeyStreams and takes no integrity-check flag.
            EncryptForKeyStreams(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, "",
                new Stream[] { publicKeyStream }, outputStream, DateTime.UtcNow, asciiArmor);
        }

        /// <summary>
        /// Signs and Encrypts stream
        /// </summary>
        /// <param name="dataStream">The clean content</param>
        /// <param name="internalFileNameLabel">The name of the embedded file. It will be retrieved when decrypting archive and can be used as file name for the decrypted file</param>
        /// <param name="keyStore">The keystore that holds the private signing key</param>
        /// <param name="signingPrivateKeyUserId">The identification of the signing key (usually user id)</param>
        /// <param name="signingPrivateKeyPassword">The password for the private key used to sign</param>
        /// <param name="encryptionPublicKeyUserIds">The idenfitication of the public key (usualy user id) used to encrypt the data. It encrypts it for the recpient, who will decrypt it using a private key which corresponds to this public key.</param>
        /// <param name="outputStream">The output stream that will hold the signed and encrypted archive</param>
        /// <param name="asciiArmor">Flag specifying whether the generated archive should be in ASCII text format</param>
        public void SignAndEncryptStreamV3(System.IO.Stream dataStream, string internalFileNameLabel, KeyStore keyStore, string signingPrivateKeyUserId, string signingPrivateKeyPassword,
            string encryptionPublicKeyUserIds, System.IO.Stream outputStream, bool asciiArmor)
        {
            this.ThrowIfNull(keyStore, "keyStore");
            this.ThrowIfNull(dataStream, "dataStream");
            Stream privateKey = this.GetSecretKeysStreamByUserId(keyStore, signingPrivateKeyUserId);
            PgpPublicKey[] publicKeys = this.GetPublicKeysForName(keyStore, encryptionPublicKeyUserIds);
            // The V3 variant uses EncryptWithPublicKeys, which has no integrity-check or ZIP flag.
            EncryptWithPublicKeys(dataStream, internalFileNameLabel, privateKey, signingPrivateKeyPassword, "", publicKeys, outputStream, DateTime.UtcNow, asciiArmor);


        }
        /// <summary>
        /// Signs and Encrypts stream
        /// </summary>
        /// <param name="dataStream">The clean content</param>
        /// <param name="internalFileNameLabel">The name of the embedded file. It will be retrieved when decrypting archive and can be used as file name for the decrypted file</param>
        /// <param name="keyStore">The keystore that holds the private signing key</param>
        /// <param name="signingPrivateKeyUserId">The identification of the signing key (usually user id)</param>
        /// <param name="signingPrivateKeyPassword">The password for the private key used to sign</param>
        /// <param name="encryptionPublicKeysUserIds">An array of idenfitication of the public key (usualy user id) used to encrypt the data. It encrypts it for the recpient, who will decrypt it using a private key which corresponds to this public key.</param>
        /// <param name="outputStream">The output stream that will hold the signed and encrypted archive</param>
        /// <param name="asciiArmor">Flag specifying whether the generated archive should be in ASCII text format</param>
        public void SignAndEncryptStreamV3(System.IO.Stream dataStream, string internalFileNameLabel, KeyStore keyStore, string signingPrivateKeyUserId, string signingPrivateKeyPassword,
            string[] encryptionPublicKeysUserIds, System.IO.Stream outputStream, bool asciiArmor)
        {
            this.ThrowIfNull(keyStore, "keyStore");
            this.ThrowIfNull(dataStream, "dataStream");
            Stream privateKey = this.GetSecretKeysStreamByUserId(keyStore, signingPrivateKeyUserId);
            PgpPublicKey[] publicKeys = this.GetPublicKeysForNames(keyStore, encryptionPublicKeysUserIds);
            EncryptWithPublicKeys(dataStream, internalFileNameLabel, privateKey, signingPrivateKeyPassword, "", publicKeys, outputStream, DateTime.UtcNow, asciiArmor);


        }


        /// <summary>
        /// Signs and Encrypts stream
        /// </summary>
        /// <param name="dataStream">The clean content</param>
        /// <param name="internalFileNameLabel">The name of the embedded file. It will be retrieved when decrypting archive and can be used as file name for the decrypted file</param>
        /// <param name="keyStore">The keystore that holds the private signing key</param>
        /// <param name="privateSigningKeyId">The identification of the signing key (as long id)</param>
        /// <param name="privateKeyPassword">The password for the private key used to sign</param>
        /// <param name="publicEncryptionKeyId">The idenfitication of the public key (as long id) used to encrypt the data. It encrypts it for the recpient, who will decrypt it using a private key which corresponds to this public key.</param>
        /// <param name="outputStream">The output stream that will hold the signed and encrypted archive</param>
        /// <param name="asciiArmor">Flag specifying whether the generated archive should be in ASCII text format</param>
        public void SignAndEncryptStreamV3(System.IO.Stream dataStream, string internalFileNameLabel,
            KeyStore keyStore, long privateSigningKeyId, string privateKeyPassword, long publicEncryptionKeyId, System.IO.Stream outputStream, bool asciiArmor)
        {
            this.ThrowIfNull(keyStore, "keyStore");
            this.ThrowIfNull(dataStream, "dataStream");
            Stream privateKey = this.GetSecretKeyStreamByKeyId(keyStore, privateSigningKeyId);
            PgpPublicKey[] publicKeys = this.GetPublicKeysForId(keyStore, publicEncryptionKeyId);
            EncryptWithPublicKeys(dataStream, internalFileNameLabel, privateKey, privateKeyPassword, "", publicKeys, outputStream, DateTime.UtcNow, asciiArmor);
        }

        /// <summary>
        /// Signs and Encrypts stream
        /// </summary>
        /// <param name="dataStream">The clean content</param>
        /// <param name="internalFileNameLabel">The name of the embedded file. It will be retrieved when decrypting archive and can be used as file name for the decrypted file</param>
        /// <param name="keyStore">The keystore that holds the private signing key</param>
        /// <param name="signingKeyId">The identification of the signing key (as long id)</param>
        /// <param name="signingKeyPassword">The password for the private key used to sign</param>
        /// <param name="encryptionKeysIds">An array of identifications of the public key (as long id) used to encrypt the data.  It encrypts it for the recpient, who will decrypt it using a private key which corresponds to this public key.</param>
        /// <param name="outputStream">The output stream that will hold the signed and encrypted archive</param>
        /// <param name="asciiArmor">Flag specifying whether the generated archive should be in ASCII text format</param>
        public void SignAndEncryptStreamV3(System.IO.Stream dataStream, string internalFileNameLabel, KeyStore keyStore, long signingKeyId, string signingKeyPassword,
            long[] encryptionKeysIds, System.IO.Stream outputStream, bool asciiArmor)
        {
            this.ThrowIfNull(keyStore, "keyStore");
            this.ThrowIfNull(dataStream, "dataStream");
            Stream privateKey = this.GetSecretKeyStreamByKeyId(keyStore, signingKeyId);
            PgpPublicKey[] publicKeys = this.GetPublicKeysForIds(keyStore, encryptionKeysIds);
            EncryptWithPublicKeys(dataStream, internalFileNameLabel, privateKey, signingKeyPassword, "", publicKeys, outputStream, DateTime.UtcNow, asciiArmor);
        }

     #endregion Deprecated

        #endregion Sign and Encrypt with embedded file name



        #region Sign and Encrypt without embedded file name


        #region With embedded file name


        /// <summary>
        ///  Signs and Encrypts file. This method will embed the name of the provided file, which will be return as decryption result and can be used as decrypted file name by different tools.
        /// </summary>
        /// <param name="dataFile">The clean content</param>
        /// <param name="internalFileNameLabel">The name of the embedded file. It will be retrieved when decrypting archive and can be used as file name for the decrypted file</param>
        /// <param name="privateKeyStream">The private key which will be used for content signing</param>
        /// <param name="privateKeyPassword">The password used to protect the provided private key</param>
        /// <param name="publicKeyStream">The public key of the recipient that will decrypt the archive. This public key should match this public key in the KeyStore which will hold the corresponding private key.</param>
        /// <param name="outputStream">The output stream that will hold the signed and encrypted archive</param>
        /// <param name="armor">Flag specifying whether the generated archive should be in ASCII text format</param>
        public void SignAndEncryptFile(string dataFile, string internalFileNameLabel, System.IO.Stream privateKeyStream, string privateKeyPassword,
                    System.IO.Stream publicKeyStream, System.IO.Stream outputStream, bool armor, bool withIntegrityCheck)
        {

            // The key streams are checked before the input file is opened, so a null argument
            // throws without touching the file system.
            this.ThrowIfNull(privateKeyStream, "privateKeyStream");
            this.ThrowIfNull(publicKeyStream, "publicKeyStream");
            this.ThrowIfNull(dataFile, "dataFile");
            using (Stream inData = File.OpenRead(dataFile))
            {
                RaiseLogEventFormatted("Input file", dataFile);
                // The input's last access time, not its last write time, is passed as the
                // timestamp.
                EncryptStreamWithSignature(inData, internalFileNameLabel, privateKeyStream, privateKeyPassword, "", new Stream[] { publicKeyStream }, outputStream, File.GetLastAccessTime(dataFile), armor,withIntegrityCheck);
            }
        }


        /// <summary>
        ///  Signs and Encrypts file. This method will embed the name of the provided file, which will be return as decryption result and can be used as decrypted file name by different tools.
        /// </summary>
        /// <param name="dataFile">The clean content</param>
        /// <param name="internalFileNameLabel">The name of the embedded file. It will be retrieved when decrypting archive and can be used as file name for the decrypted file</param>
        /// <param name="privateKeyStream">The private key which will be used for content signing</param>
        /// <param name="privateKeyPassword">The password used to protect the provided private key</param>
        /// <param name="publicKeysStreams">An array of public keys of the recipient that will decrypt the archive. These public keys should match those in the KeyStore which will hold the corresponding private keys.</param>
        /// <param name="outputStream">The output stream that will hold the signed and encrypted archive</param>
        /// <param name="asciiArmor">Flag specifying whether the generated archive should be in ASCII text format</param>
        public void SignAndEncryptFile(string dataFile, string internalFileNameLabel, System.IO.Stream privateKeyStream, string privateKeyPassword,
                                   System.IO.Stream[] publicKeysStreams, System.IO.Stream outputStream, bool asciiArmor,bool withIntegrityCheck)
        {

            this.ThrowIfNull(privateKeyStream, "privateKeyStream");
            this.ThrowIfNull(publicKeysStreams, "publicKeysStreams");
            this.ThrowIfNull(dataFile, "dataFile");
            FileInfo dataInfo = new FileInfo(dataFile);
            using (Stream inData = dataInfo.OpenRead())
            {
                // The last access time of the input is used as the embedded timestamp.
                EncryptStreamWithSignature(inData, internalFileNameLabel, privateKeyStream, privateKeyPassword, "", publicKeysStreams, outputStream, dataInfo.LastAccessTime, asciiArmor, withIntegrityCheck);
            }
        }
      

        /// <summary>
        /// Signs and Encrypts file. This method will embed the file name
        /// </summary>
        /// <param name="dataFile">The clean content</param>
        /// <param name="embeddedFileName">The name of the embedded file. It will be retrieved when decrypting archive and can be used as file name for the decrypted file</param>
        /// <param name="privateKeyStream">The private key which will be used for content signing</param>
        /// <param name="privateKeyPassword">The password used to protect the provided private key</param>
        /// <param name="publicKeyStream">The public key of the recipient that will decrypt the archive. This public key should match this public key in the KeyStore which will hold the corresponding private key.</param>
        /// <param name="outputStream">The output stream that will hold the signed and encrypted archive</param>
        /// <param name="asciiArmor">Flag specifying whether the generated archive should be in ASCII text format</param>
        public void SignAndEncryptFileV3(string dataFile, string embeddedFileName, System.IO.Stream privateKeyStream, string privateKeyPassword,
                System.IO.Stream publicKeyStream, System.IO.Stream outputStream, bool asciiArmor)
        {
            // There are no null checks here, so a null dataFile fails inside the FileInfo
            // constructor.
            FileInfo dataInfo = new FileInfo(dataFile);
            using (Stream inData = dataInfo.OpenRead())
            {
                // A single public key stream is passed directly, with no array wrapping.
                EncryptForKeyStream(inData, embeddedFileName, privateKeyStream, privateKeyPassword, "", publicKeyStream, outputStream, dataInfo.LastAccessTime, asciiArmor);
            }
        }
        
        #endregion With embedded file name



        /// <summary>
        /// Signs and Encrypts file
        /// </summary>
        /// <param name="inputFileName"> The cleacontent. It may be any type of file, eg. binary, text, etc. </param>
        /// <param name="keyStore">The KeyStore instance which will be used to store private/public keys</param>
        /// <param name="signingKeyUserId">The user_id of the signing key, which private part will be used for content signing</param>
        /// <param name="signingKeyPassword">The password used to protect the signing private key</param>
        /// <param name="encryptionKeyUserId">The user_id of the public encryption key which private pair will decrypt the archive</param>
        /// <param name="outputFileName">The archive with signed and encrypted container.</param>
        /// <param name="armor">Flag specifying whether the generated archive should be in ASCII text format</param>
        public void SignAndEncryptFile(string inputFileName, KeyStore keyStore,
            string signingKeyUserId, string signingKeyPassword, string encryptionKeyUserId, string outputFileName, bool armor, bool withIntegrityCheck)
        {
            this.ThrowIfNull(keyStore, "keyStore");
            Stream privateKeyStream = null;
            Stream publicKeyStream = null;
            FileInfo outputFile = new FileInfo(outputFileName);
            bool errorOccured = false;
            // Both key lookups run before the try block, so a failure to find a key throws before
            // the output file is created and nothing needs deleting.
            Stream privateKeyCollection = this.GetSecretKeysStreamByUserId(keyStore, signingKeyUserId);
            PgpPublicKey[] publicKeyCollection = this.GetPublicKeysForName(keyStore, encryptionKeyUserId);

            try
            {
                // Despite its name, privateKeyStream holds the newly created output file here and
                // publicKeyStream holds the input data, so the arguments to EncryptAndSign below
                // are in the right slots even though the names suggest otherwise.
                using (privateKeyStream = outputFile.Create())
                using (publicKeyStream = File.OpenRead(inputFileName))
                {
                    this.RaiseLogEventFormatted("Input file", inputFileName);
                    // The last argument is errorOccured, which is still false at this point
                    // because it is only set in the catch block, so this call always gets false
                    // for that flag.
                    EncryptAndSign(publicKeyStream, new FileInfo(inputFileName).Name,
                        privateKeyCollection, signingKeyPassword, "", publicKeyCollection, privateKeyStream, File.GetLastAccessTime(inputFileName), armor, withIntegrityCheck, errorOccured);
                }
            }
            catch (Exception exc)
            {
                errorOccured = true;
                throw exc;
            }
            finally
            {
                if (errorOccured)
                    File.Delete(outputFile.FullName);
            }

        }

        /// <summary>
        /// Signs and Encrypts file
        /// </summary>
        /// <param name="inputFileName"> The cleacontent. It may be any type of file, eg. binary, text, etc. </param>
        /// <param name="keyStore">The KeyStore instance which will be used to store private/public keys</param>
        /// <param name="signingKeyUserId">The user_id of the signing key, which private part will be used for content signing</param>
        /// <param name="signingKeyPassword">The password used to protect the signing private key</param>
        /// <param name="encryptionKeyUserId">The user_id of the public encryption key which private pair will decrypt the archive</param>
        /// <param name="outputFileName">The archive with signed and encrypted container.</param>
        /// <param name="asciiArmor">Flag specifying whether the generated archive should be in ASCII text format</param>
        public void SignAndEncryptFile(string inputFileName, KeyStore keyStore,
            string signingKeyUserId, string signingKeyPassword, string encryptionKeyUserId, string outputFileName, bool asciiArmor)
        {
            this.ThrowIfNull(keyStore, "keyStore");
            Stream privateKeyStream = null;
            Stream publicKeyStream = null;
            FileInfo outputFile = new FileInfo(outputFileName);
            bool errorOccured = false;
            // Key lookups run before the try block, so a missing key throws before any output file
            // exists.
            Stream privateKeyCollection = this.GetSecretKeysStreamByUserId(keyStore, signingKeyUserId);
            PgpPublicKey[] publicKeyCollection = this.GetPublicKeysForName(keyStore, encryptionKeyUserId);

            try
            {
                // As in the integrity-check overload, privateKeyStream is the created output file
                // and publicKeyStream is the opened input file, despite their names.
                using (privateKeyStream = outputFile.Create())
                using (publicKeyStream = File.OpenRead(inputFileName))
                {
                    this.RaiseLogEventFormatted("Input file", inputFileName);
                    // Integrity protection is passed as a literal false, so this overload never
                    // adds an integrity check. errorOccured is still false at this point.
                    EncryptAndSign(publicKeyStream, new FileInfo(inputFileName).Name,
                        privateKeyCollection, signingKeyPassword, "", publicKeyCollection, privateKeyStream, File.GetLastAccessTime(inputFileName), asciiArmor, false, errorOccured);
                }
            }
            catch (Exception exc)
            {
                errorOccured = true;
                throw exc;
            }
            finally
            {
                if (errorOccured)
                    File.Delete(outputFile.FullName);
            }

        }

        /// <summary>
        /// Signs and Encrypts file
        /// </summary>
        /// <param name="inputFileName"> The cleacontent. It may be any type of file, eg. binary, text, etc. </param>
        /// <param name="keyStore">The KeyStore instance which will be used to store private/public keys</param>
        /// <param name="signingKeyUserId">The user_id of the signing key, which private part will be used for content signing</param>
        /// <param name="signingKeyPassword">The password used to protect the signing private key</param>
        /// <param name="encryptionKeysUserIds">An array of user_ids of the public encryption key which private pairs will decrypt the archive</param>
        /// <param name="outputFileName">The archive with signed and encrypted container.</param>
        /// <param name="asciiArmor">Flag specifying whether the generated archive should be in ASCII text format</param>
        public void SignAndEncryptFile(string inputFileName, KeyStore keyStore,
            string signingKeyUserId, string signingKeyPassword, string[] encryptionKeysUserIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            Stream privateKeyStream = null;
            Stream publicKeyStream = null;
            FileInfo outputFile = new FileInfo(outputFileName);
            bool errorOccured = false;
            // There is no null check on keyStore in this overload, so a null store reaches
            // GetSecretKeysStreamByUserId directly. Lookups still happen before the output file is
            // created.
            Stream privateKeyCollection = this.GetSecretKeysStreamByUserId(keyStore, signingKeyUserId);
            PgpPublicKey[] publicKeyCollection = this.GetPublicKeysForNames(keyStore, encryptionKeysUserIds);

            try
            {
                // privateKeyStream receives the output file and publicKeyStream the input data,
                // despite their names.
                using (privateKeyStream = outputFile.Create())
                using (publicKeyStream = File.OpenRead(inputFileName))
                {
                    // errorOccured is passed as the last argument but is still false here, because
                    // it is only set after an exception.
                    EncryptAndSign(publicKeyStream, new FileInfo(inputFileName).Name,
                        privateKeyCollection, signingKeyPassword, "", publicKeyCollection, privateKeyStream, File.GetLastAccessTime(inputFileName),asciiArmor, withIntegrityCheck, errorOccured);
                }
            }
            catch (Exception exc)
            {
                errorOccured = true;
                throw exc;
            }
            finally
            {
                if (errorOccured)
                    File.Delete(outputFile.FullName);
            }

        }

        /// <summary>
        /// Signs and Encrypts file
        /// </summary>
        /// <param name="inputFileName"> The cleacontent. It may be any type of file, eg. binary, text, etc. </param>
        /// <param name="keyStore">The KeyStore instance which will be used to store private/public keys</param>
        /// <param name="signingKeyId">The id (as long) of the signing key, which private part will be used for content signing</param>
        /// <param name="signingKeyPassword">The password used to protect the signing private key</param>
        /// <param name="encryptionKeyId">The id (as long) of the public encryption key which private pair will decrypt the archive</param>
        /// <param name="outputFileName">The archive with signed and encrypted container</param>
        /// <param name="asciiArmor">Flag specifying whether the generated archive should be in ASCII text format</param>
        public void SignAndEncryptFile(string inputFileName, KeyStore keyStore,
            long signingKeyId, string signingKeyPassword, long encryptionKeyId, string outputFileName, bool asciiArmor)
        {
            Stream privateKeyStream = null;
            Stream publicKeyStream = null;
            FileInfo outputFile = new FileInfo(outputFileName);
            bool errorOccured = false;
            // There is no null check on keyStore in this overload. Both lookups happen before the
            // output file is created, so a lookup failure leaves no file behind.
            Stream privateKeyCollection = this.GetSecretKeyStreamByKeyId(keyStore, signingKeyId);
            PgpPublicKey[] publicKeyCollection = this.GetPublicKeysForId(keyStore, encryptionKeyId);

            try
            {
                // privateKeyStream is the created output file and publicKeyStream the opened input
                // file, despite their names.
                using (privateKeyStream = outputFile.Create())
                using (publicKeyStream = File.OpenRead(inputFileName))
                {
                    this.RaiseLogEventFormatted("Input file", inputFileName);
                    // Integrity protection is passed as a literal false. The last argument is
                    // errorOccured, which is still false at this point.
                    EncryptAndSign(publicKeyStream, new FileInfo(inputFileName).Name,
                        privateKeyCollection, signingKeyPassword, "", publicKeyCollection, privateKeyStream, File.GetLastAccessTime(inputFileName), asciiArmor, false, errorOccured);
                }
            }
            catch (Exception exc)
            {
                errorOccured = true;
                throw exc;
            }
            finally
            {
                if (errorOccured)
                    File.Delete(outputFile.FullName);
            }

        }

        /// <summary>
        /// Signs and Encrypts file
        /// </summary>
        /// <param name="inputFileName"> The cleacontent. It may be any type of file, eg. binary, text, etc. </param>
        /// <param name="keyStore">The KeyStore instance which will be used to store private/public keys</param>
        /// <param name="signingKeyId">The id (as long) of the signing key, which private part will be used for content signing</param>
        /// <param name="signingKeyPassword">The password used to protect the signing private key</param>
        /// <param name="encryptionKeyId">The id (as long) of the public encryption key which private pair will decrypt the archive</param>
        /// <param name="outputFileName">The archive with signed and encrypted container</param>
        /// <param name="armor">Flag specifying whether the generated archive should be in ASCII text format</param>
        public void SignAndEncryptFile(string inputFileName, KeyStore keyStore,
            long signingKeyId, string signingKeyPassword, long encryptionKeyId, string outputFileName, bool armor, bool withIntegrityCheck)
        {
            Stream privateKeyStream = null;
            Stream publicKeyStream = null;
            FileInfo outputFile = new FileInfo(outputFileName);
            bool errorOccured = false;
            // Lookups run before the try block, so a missing key id throws before anything is
            // written to disk.
            Stream privateKeyCollection = this.GetSecretKeyStreamByKeyId(keyStore, signingKeyId);
            PgpPublicKey[] publicKeyCollection = this.GetPublicKeysForId(keyStore, encryptionKeyId);

            try
            {
                // privateKeyStream is the created output file and publicKeyStream the opened input
                // file, despite their names.
                using (privateKeyStream = outputFile.Create())
                using (publicKeyStream = File.OpenRead(inputFileName))
                {
                    this.RaiseLogEventFormatted("Input file", inputFileName);
                    // Unlike the sibling overloads, the last argument here is a literal false
                    // rather than errorOccured. The value passed is the same either way.
                    EncryptAndSign(publicKeyStream, new FileInfo(inputFileName).Name,
                        privateKeyCollection, signingKeyPassword, "", publicKeyCollection, privateKeyStream, File.GetLastAccessTime(inputFileName), armor, withIntegrityCheck, false);
                }
            }
            catch (Exception exc)
            {
                errorOccured = true;
                throw exc;
            }
            finally
            {
                if (errorOccured)
                    File.Delete(outputFile.FullName);
            }

        }

        #endregion


        #endregion Sign and Encrypt
        #region SignAndEncrypt files

        /// <summary>
        /// Signs and Encrypts one or multiple files. 
        /// 
        /// <br /><br /><strong>NOTE:</strong> If multiple files are specified, they will be compacted into a compressed ZIP with store (no) compression. <i>(For OPEN PGP it is not important if the file is compressed - the compression is optional)</i> The ZIP file is a special format, recognized by some of the most popular OPEN PGP tools. It allows passing of more than one file in a single encrypted file, which is otherwise not standardized by the RFC 4880 (OPEN PGP). If you will need to decrypt the multiple file archive programmatically, you should not attempt to decompress it until the whole content is decrypted. 
        /// <br /><br />
        /// Effectively, this means that OutputStream object will be populated with binary data, which is a valid ZIP archive. You can use OutputStream.CopyTo method to write the binary data to file, e.g. temp.zip
        /// </summary>
        /// <param name="inputFileNames">The cleacontent file names. One or multiple.</param>
        /// <param name="privateKeyFileName">The private key which will be used for content signing</param>
        /// <param name="password">The password used to protect the provided private key</param>
        /// <param name="publicKeyFileNames">The public key of the recipient that will decrypt the archive. This public key should match this public key in the KeyStore which will hold the corresponding private key.</param>
        /// <param name="outputFileName">The archive name with signed and encrypted container.</param>
        /// <param name="asciiArmor">Flag specifying whether the generated archive should be in ASCII text format</param> 
        public void SignAndEncryptFiles(string[] inputFileNames, string privateKeyFileName, string password, string[] publicKeyFileNames, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // Both arrays are checked before any file is opened.
            ThrowIfNull(inputFileNames, "inputFileNames");
            ThrowIfNull(publicKeyFileNames, "publicKeyFileNames");

            FileInfo signinKeyFile = new FileInfo(privateKeyFileName);
            // One stream is opened per public key file, and all of them are closed in finally. If
            // one File.OpenRead throws partway through, the streams opened before it are not
            // closed, because the try has not started yet.
            Stream[] encryptionKeysStreams = new Stream[publicKeyFileNames.Length];
            for (int i = 0; i < publicKeyFileNames.Length; i++)
            {
                // Opening the key files happens before any output is created, so a missing key
                // file leaves no output behind.
                encryptionKeysStreams[i] = File.OpenRead(publicKeyFileNames[i]);
            }
            FileInfo outputFile = new FileInfo(outputFileName);
            bool zipFile = false;
            // With a single input file, that file is encrypted directly under its own name and no
            // ZIP is made. An empty array throws IndexOutOfRangeException here.
            FileInfo dataFile = new FileInfo(inputFileNames[0]);
            FileInfo tempZipFile = null;
            // More than one input name switches to ZIP bundling, and exactly one does not.
            if (inputFileNames.Length > 1)
            {

                zipFile = true;
                // The temporary ZIP is named after the output file, without its extension, and
                // placed in the temp folder. For example, an output of "report.pgp" gives
                // "<temp>\report.zip". Two concurrent calls with the same output base name
                // therefore use the same temporary path.
                string zipName = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".zip");
                tempZipFile = new FileInfo(zipName);

                // The ZIP is fully built and completed before the try block, so an exception while
                // zipping skips the finally. In that case the temporary ZIP is not deleted and the
                // already opened key streams are not closed.
                ArchiveExtractor zipArchive = new ArchiveExtractor(tempZipFile.Create());
                // Zip progress is forwarded to the library's own log event.
                zipArchive.CompressionProgress += new EventHandler<ProgressEventArgs>(LogFromMessageSource);
                foreach (string fileName in inputFileNames)
                {
                    zipArchive.AddInputFile(new FileEntry(new FileInfo(fileName)));
                }
                // Complete must run before the ZIP is reopened for reading below, so that the
                // archive on disk is whole when it is encrypted.
                zipArchive.Complete();
                // From here on the ZIP replaces the first input file as the data to encrypt, and
                // its name becomes the embedded file name.
                dataFile = tempZipFile;
            }
            bool errorOccured = false;
            // ContentType is instance state, so it is saved here and restored in finally. A zipped
            // bundle must be encrypted as binary, but the caller's setting has to survive the
            // call.
            ContentDataType oldContentType = this.ContentType;
            try
            {
                // A ZIP is binary. Any text-mode handling of its bytes would corrupt the archive,
                // so the content type is forced to Binary only when bundling.
                if (zipFile)
                    this.ContentType = ContentDataType.Binary;
                using (Stream inData = dataFile.OpenRead())
                using (Stream privateKey = signinKeyFile.OpenRead())
                using (Stream outData = File.Create(outputFileName))
                {
                    // The final true or false tells the encryption step whether the payload is a
                    // multi-file ZIP bundle. It is true only when more than one input name was
                    // given.
                    EncryptStreamWithSignatureOptions(inData, dataFile.Name, privateKey, password, "", encryptionKeysStreams, outData, DateTime.UtcNow, asciiArmor, withIntegrityCheck, zipFile);
                }
            }
            catch (Exception exc)
            {
                errorOccured = true;
                throw exc;
            }
            finally
            {
                // The content type is restored first so that it is reset even if the temp file or
                // output deletion below throws.
                this.ContentType = oldContentType;
                // tempZipFile is non-null only on the multi-file path, so a single input file is
                // never deleted here.
                if (tempZipFile != null)
                    tempZipFile.Delete();
                // Partial output is removed only after a failure inside the try. A successful run
                // keeps the file.
                if (errorOccured)
                    File.Delete(outputFile.FullName);
                // The public key streams were opened outside any using block, so they are closed
                // here on both success and failure.
                foreach (Stream stream in encryptionKeysStreams)
                {
                    PgpHelper.CloseStream(stream);
                }
            }

        }// end SignAndEncryptFiles

        /// <summary>
        /// Signs and Encrypts one or multiple files. 
        /// 
        /// <br /><br /><strong>NOTE:</strong> If multiple files are specified, they will be compacted into a compressed ZIP with store (no) compression. <i>(For OPEN PGP it is not important if the file is compressed - the compression is optional)</i> The ZIP file is a special format, recognized by some of the most popular OPEN PGP tools. It allows passing of more than one file in a single encrypted file, which is otherwise not standardized by the RFC 4880 (OPEN PGP). If you will need to decrypt the multiple file archive programmatically, you should not attempt to decompress it until the whole content is decrypted. 
        /// <br /><br />
        /// Effectively, this means that OutputStream object will be populated with binary data, which is a valid ZIP archive. You can use OutputStream.CopyTo method to write the binary data to file, e.g. temp.zip
        /// </summary>
        /// <param name="inputFileNames">The cleacontent file names. One or multiple.</param>
        /// <param name="keyStore">The KeyStore instance which will be used to store private/public keys</param>
        /// <param name="signingPrivateKeyUserId">The user_id of the signing key, which private part will be used for content signing</param>
        /// <param name="signingPrivateKeyPassword">The password used to protect the signing private key</param>
        /// <param name="encryptionPublicKeysUserIds">An array of user_ids of the public encryption key which private pairs will decrypt the archive</param>
        /// <param name="outputFileName">The archive name with signed and encrypted container.</param>
        /// <param name="asciiArmor">Flag specifying whether the generated archive should be in ASCII text format</param> 
        public void SignAndEncryptFiles(string[] inputFileNames, KeyStore keyStore, string signingPrivateKeyUserId, string signingPrivateKeyPassword, string[] encryptionPublicKeysUserIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // encryptionPublicKeysUserIds is not checked here and is passed to
            // GetPublicKeysForNames as given.
            ThrowIfNull(inputFileNames, "inputFileNames");
            ThrowIfNull(keyStore, "keyStore");
            // The secret key stream is taken from the store before any file is touched. It is
            // disposed later by the using block that wraps privateKey.
            Stream signinKey = this.GetSecretKeysStreamByUserId(keyStore, signingPrivateKeyUserId);
            PgpPublicKey[] publicKeys = this.GetPublicKeysForNames(keyStore, encryptionPublicKeysUserIds);

            FileInfo outputFile = new FileInfo(outputFileName);
            bool zipFile = false;
            FileInfo dataFile = new FileInfo(inputFileNames[0]);
            FileInfo tempZipFile = null;
            if (inputFileNames.Length > 1)
            {

                zipFile = true;
                // The temporary ZIP path is derived from the output name, for example "out.asc"
                // gives "<temp>\out.zip". Calls sharing an output base name collide on this path.
                string zipName = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".zip");
                tempZipFile = new FileInfo(zipName);

                // The ZIP is completed before the try, so a zipping failure leaves the temporary
                // ZIP behind and does not restore state.
                ArchiveExtractor zipArchive = new ArchiveExtractor(tempZipFile.Create());
                zipArchive.CompressionProgress += new EventHandler<ProgressEventArgs>(LogFromMessageSource);
                foreach (string fileName in inputFileNames)
                {
                    zipArchive.AddInputFile(new FileEntry(new FileInfo(fileName)));
                }
                zipArchive.Complete();
                dataFile = tempZipFile;
            }
            bool errorOccured = false;
            ContentDataType oldContentType = this.ContentType;
            try
            {
                // The content type is forced to Binary only for the ZIP bundle, and the caller's
                // value is restored in finally.
                if (zipFile)
                    this.ContentType = ContentDataType.Binary;
                using (Stream inData = dataFile.OpenRead())
                using (Stream privateKey = signinKey)
                using (Stream outData = File.Create(outputFileName))
                {
                    // The last argument is true only when several inputs were bundled into a ZIP.
                    EncryptAndSign(inData, dataFile.Name, privateKey, signingPrivateKeyPassword, "", publicKeys, outData, DateTime.UtcNow, asciiArmor, withIntegrityCheck, zipFile);
                }
            }
            catch (Exception exc)
            {
                errorOccured = true;
                throw exc;
            }
            finally
            {
                // The content type is restored before cleanup so that a failing delete cannot
                // leave it changed.
                this.ContentType = oldContentType;
                if (tempZipFile != null)
                    tempZipFile.Delete();
                if (errorOccured)
                    File.Delete(outputFile.FullName);
            }

        }


        /// <summary>
        /// Signs and Encrypts one or multiple files. 
        /// 
        /// <br /><br /><strong>NOTE:</strong> If multiple files are specified, they will be compacted into a compressed ZIP with store (no) compression. <i>(For OPEN PGP it is not important if the file is compressed - the compression is optional)</i> The ZIP file is a special format, recognized by some of the most popular OPEN PGP tools. It allows passing of more than one file in a single encrypted file, which is otherwise not standardized by the RFC 4880 (OPEN PGP). If you will need to decrypt the multiple file archive programmatically, you should not attempt to decompress it until the whole content is decrypted. 
        /// <br /><br />
        /// Effectively, this means that OutputStream object will be populated with binary data, which is a valid ZIP archive. You can use OutputStream.CopyTo method to write the binary data to file, e.g. temp.zip
        /// </summary>
        /// <param name="inputFileNames">The cleacontent file names. One or multiple.</param>
        /// <param name="keyStore">The KeyStore instance which will be used to store private/public keys</param>
        /// <param name="signingPrivateKeyId">The id (as long) of the signing key, which private part will be used for content signing</param>
        /// <param name="signingPrivateKeyPassword">The password used to protect the signing private key</param>
        /// <param name="encryptionPublicKeysIds">An array of ids (as long) of the public encryption keys which private pairs will decrypt the archive</param>
        /// <param name="outputFileName">The archive name with signed and encrypted container.</param>
        /// <param name="asciiArmor">Flag specifying whether the generated archive should be in ASCII text format</param> 
        public void SignAndEncryptFiles(string[] inputFileNames, KeyStore keyStore, long signingPrivateKeyId, string signingPrivateKeyPassword, long[] encryptionPublicKeysIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            ThrowIfNull(inputFileNames, "inputFileNames");
            ThrowIfNull(keyStore, "keyStore");
            // The key lookup by id happens before any file is created, so an unknown id leaves
            // nothing on disk.
            Stream signinKey = this.GetSecretKeyStreamByKeyId(keyStore, signingPrivateKeyId);
            PgpPublicKey[] publicKeys = this.GetPublicKeysForIds(keyStore, encryptionPublicKeysIds);

            FileInfo outputFile = new FileInfo(outputFileName);
            bool zipFile = false;
            FileInfo dataFile = new FileInfo(inputFileNames[0]);
            FileInfo tempZipFile = null;
            if (inputFileNames.Length > 1)
            {

                zipFile = true;
                // The temp ZIP is named after the output base name, for example "data.gpg" gives
                // "<temp>\data.zip".
                string zipName = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".zip");
                tempZipFile = new FileInfo(zipName);

                // The ZIP is built outside the try. An exception here bypasses the cleanup in
                // finally.
                ArchiveExtractor zipArchive = new ArchiveExtractor(tempZipFile.Create());
                zipArchive.CompressionProgress += new EventHandler<ProgressEventArgs>(LogFromMessageSource);
                foreach (string fileName in inputFileNames)
                {
                    zipArchive.AddInputFile(new FileEntry(new FileInfo(fileName)));
                }
                zipArchive.Complete();
                dataFile = tempZipFile;
            }
            bool errorOccured = false;
            ContentDataType oldContentType = this.ContentType;
            try
            {
                // Binary content type is required for the ZIP bytes, and the caller's value is
                // restored in finally.
                if (zipFile)
                    this.ContentType = ContentDataType.Binary;
                using (Stream inData = dataFile.OpenRead())
                using (Stream privateKey = signinKey)
                using (Stream outData = File.Create(outputFileName))
                {
                    // The zipFile flag marks the payload as a multi-file ZIP bundle.
                    EncryptAndSign(inData, dataFile.Name, privateKey, signingPrivateKeyPassword, "", publicKeys, outData, DateTime.UtcNow, asciiArmor, withIntegrityCheck, zipFile);
                }
            }
            catch (Exception exc)
            {
                errorOccured = true;
                throw exc;
            }
            finally
            {
                // The caller's content type is restored on every exit from the try.
                this.ContentType = oldContentType;
                if (tempZipFile != null)
                    tempZipFile.Delete();
                if (errorOccured)
                    File.Delete(outputFile.FullName);
            }

        }

        #endregion SignAndEncrypt  files
    }
}
