using System.IO;
using System.Text;

namespace CalvoRia.Pgp
{
    public partial class PGPLib
    {
        /// <summary>
        /// Encrypts a given string using password based encryption (PBE)
        /// </summary>
        /// <param name="stringToEncrypt">string that should be encrypted</param>
        /// <param name="encryptionPassword">password used for encryption</param>
        /// <returns>encrypted string</returns>
        public string EncryptStringPBE(string stringToEncrypt, string encryptionPassword)
        {
            // A null stringToEncrypt fails here in Encoding.UTF8.GetBytes, before any key or
            // password is used.
            using (Stream stringStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToEncrypt)))
            {
                // 65536 is only the starting capacity. MemoryStream grows past it, so larger
                // inputs still fit, and the whole encrypted result is held in memory.
                using (MemoryStream outputStream = new MemoryStream(65536))
                {
                    // The output is read only after this call returns, so the full ciphertext must
                    // already be written to outputStream by then.
                    this.EncryptStreamPBE(stringStream, PGPLib.UNNAMED_FILE, encryptionPassword, outputStream, true, false);

                    // The caller gets a Base64 form of the encrypted bytes rather than the raw
                    // bytes.
                    return outputStream.ToBase64String();
                }
            }
        }

        /// <summary>
        /// Encrypts a given string using a mixed password-based and public key-based encryption (PBE)
        /// </summary>
        /// <param name="stringToEncrypt">string that should be encrypted</param>
        /// <param name="publicKeyStream">the public key used by the recipient to decrypt the data</param>
        /// <param name="encryptionPassword">password used for symmetric encryption</param>
        /// <returns>encrypted string</returns>
        public string EncryptStringPBE(string stringToEncrypt, Stream publicKeyStream, string encryptionPassword)
        {
            // The text is encrypted as its UTF-8 bytes, so the decrypting side must decode with
            // UTF-8 to get the same string back.
            using (Stream stringStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToEncrypt)))
            {
                using (MemoryStream outputStream = new MemoryStream(65536))
                {
                    // The password and the public key from publicKeyStream are both handed to one
                    // call. The position of publicKeyStream is left wherever that call leaves it.
                    this.EncryptStreamPBE(stringStream, PGPLib.UNNAMED_FILE, publicKeyStream, encryptionPassword, outputStream, true, false);

                    // As in the password-only overload, the result is Base64 of the output buffer.
                    return outputStream.ToBase64String();
                }
            }
        }

        /// <summary>
        /// Encrypts a string using asymetric encryption
        /// </summary>
        /// <param name="stringToEncrypt">string that should be encrypted</param>
        /// <param name="keyStore">store containing the public key for the userId parameter</param>
        /// <param name="userId">the id of the encryption key. All other keys from the keystore will be ignored.</param>
        /// <returns>encrypted string</returns>
        public string EncryptString(string stringToEncrypt, KeyStore keyStore, string userId)
        {
            // The lookup returns an array, so every key that matches userId becomes a recipient,
            // not just the first one.
            var publicKeys = this.GetPublicKeysForName(keyStore, userId);

            return this.ArmorEncryptForKeys(stringToEncrypt, publicKeys);
        }

        /// <summary>
        /// Encrypts a given string with multiple encryption keys
        /// </summary>
        /// <param name="stringToEncrypt">string that should be encrypted</param>
        /// <param name="keyStore">store containing the public keys corresponding to the encryptionKeysIds parameter</param>
        /// <param name="encryptionKeysIds">the ids of the public keys which will be used to encrypt the data - all other keys from the store will be ignored</param>
        /// <returns>encrypted string</returns>
        public string EncryptString(string stringToEncrypt, KeyStore keyStore, long[] encryptionKeysIds)
        {
            // These checks run before the key lookup, so a null argument is reported by its
            // parameter name rather than failing inside the lookup.
            this.ThrowIfNull(stringToEncrypt, "stringToEncrypt");
            this.ThrowIfNull(keyStore, "keyStore");

            // Each id in encryptionKeysIds adds its key as a recipient. The array is passed
            // through unchecked.
            var publicKeys = this.GetPublicKeysForIds(keyStore, encryptionKeysIds);
            return this.ArmorEncryptForKeys(stringToEncrypt, publicKeys);
        }

        /// <summary>
        /// Encrypts a given string with multiple encryption keys
        /// </summary>
        /// <param name="stringToEncrypt">string that should be encrypted</param>
        /// <param name="keyStore">store containing the public keys whose User Ids are in the encryptionKeysUserIds parameter</param>
        /// <param name="encryptionKeysUserIds">UserIds of the public keys stored in the store. Those will be used to encrypt the data - all other keys from the store will be ignored</param>
        /// <returns>encrypted string</returns>
        public string EncryptString(string stringToEncrypt, KeyStore keyStore, string[] encryptionKeysUserIds)
        {
            this.ThrowIfNull(stringToEncrypt, "stringToEncrypt");
            this.ThrowIfNull(keyStore, "keyStore");

            // Each user id in encryptionKeysUserIds contributes its matching keys as recipients.
            var publicKeys = this.GetPublicKeysForNames(keyStore, encryptionKeysUserIds);
            return this.ArmorEncryptForKeys(stringToEncrypt, publicKeys);
        }

        /// <summary>
        /// Encrypts a given string
        /// </summary>
        /// <param name="stringToEncrypt">string that should be encrypted</param>
        /// <param name="keyStore">store containing the public key corresponding to the keyId parameter</param>
        /// <param name="keyId">the id of the public key which will be used to encrypt the data - all other keys from the store will be ignored</param>
        /// <returns>encrypted string</returns>
        public string EncryptString(string stringToEncrypt, KeyStore keyStore, long keyId)
        {
            this.ThrowIfNull(stringToEncrypt, "stringToEncrypt");
            this.ThrowIfNull(keyStore, "keyStore");

            // A single key id still yields an array, so the same armoring helper serves the
            // single-key and multi-key overloads.
            var publicKeys = this.GetPublicKeysForId(keyStore, keyId);
            return this.ArmorEncryptForKeys(stringToEncrypt, publicKeys);
        }
    }
}
