/*
 * Signs, verifies and hashes text, byte arrays, streams and files, with SHA-256 as the default
 * digest. Each public sign or verify overload first turns its key argument into a PrivateKey or
 * PublicKey through Load. That argument can be a string, byte array or stream, with an optional
 * password. The call then goes to a private overload of the same operation, which picks the rsa,
 * dsa or ec helper by the key's runtime type. Hashing never touches those helpers: it builds a
 * BouncyCastle digest from the HashAlgorithm value and either feeds a stream through it in chunks
 * or finishes it over a whole byte array in one call.
 */
using CalvoRia.OpenSsl.Dsa;
using CalvoRia.OpenSsl.EcDsa;
using CalvoRia.OpenSsl.Rsa;
using NCiphers.Hashing;
using Org.BouncyCastle.Security;
using System;
using System.IO;
using System.Text;

namespace CalvoRia.OpenSsl
{
    /// <summary>
    /// Its only state is the three helper instances, so one object can serve any mix of key types;
    /// the empty constructor just lets the field initialisers run.
    /// </summary>
    public class OpenSslDigest
    {

        /// <summary>
        /// Receives every operation whose loaded key is an RsaPrivateKey or RsaPublicKey; dsa and
        /// ec below play the same role for DSA and EC keys, and all three are reused across calls.
        /// </summary>
        private OpenSslRsa rsa = new OpenSslRsa();
        private OpenSslDsa dsa = new OpenSslDsa();
        private OpenSslEcDsa ec = new OpenSslEcDsa();

        public OpenSslDigest()
        { }

        /// <summary>
        /// Encodes the text as UTF-8 before signing, so the signed bytes do not depend on a code
        /// page; the result is the helper's raw signature bytes, with no text encoding step.
        /// </summary>
        public byte[] SignStringRaw(string data, string privateKey, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256) { 
            PrivateKey key = PrivateKey.Load(privateKey);
            return SignBytes(Encoding.UTF8.GetBytes(data), key, hashAlgorithm);
        }

        /// <summary>
        /// Unlike SignStringRaw, this goes through the helper's SignString and returns text;
        /// base64Encode and withNewLines are passed through unchanged, and the helper decides how
        /// they shape the output.
        /// </summary>
        public string SignString(string data, string privateKey, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256, bool base64Encode = true, bool withNewLines = true) {

            PrivateKey key = PrivateKey.Load(privateKey);
            return SignString(data, key, hashAlgorithm, base64Encode, withNewLines);
        }

        /// <summary>
        /// Same as the form without a password, except the key goes through Load(string, string)
        /// together with privateKeyPassword.
        /// </summary>
        public byte[] SignStringRaw(string data, string privateKey, string privateKeyPassword, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256) {

            PrivateKey key = PrivateKey.Load(privateKey, privateKeyPassword);
            return SignBytes(Encoding.UTF8.GetBytes(data), key, hashAlgorithm);

        }

        public string SignString(string data, string privateKey, string privateKeyPassword, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256, bool base64Encode = true, bool withNewLines = true)
        {
            PrivateKey key = PrivateKey.Load(privateKey, privateKeyPassword);
            return SignString(data, key, hashAlgorithm, base64Encode, withNewLines);
        }


        /// <summary>
        /// The signature stays a string and reaches the helper's VerifyString, which decides how
        /// that text is decoded.
        /// </summary>
        public bool VerifyString(string data, string signature, string publicKey, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256) {

            PublicKey key = PublicKey.Load(publicKey);
            return VerifyString(data, signature, key, hashAlgorithm);

        }
        /// <summary>
        /// A byte signature skips the string path: the text is UTF-8 encoded and checked through
        /// VerifyBytes, mirroring how SignStringRaw signs through SignBytes.
        /// </summary>
        public bool VerifyString(string data, byte[] signature, string publicKey, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256) {

            PublicKey key = PublicKey.Load(publicKey);
            return VerifyBytes(Encoding.UTF8.GetBytes(data), signature, key, hashAlgorithm);

        }






        /// <summary>
        /// Loads the key from bytes and hands the data stream to the helper; this class neither
        /// rewinds nor disposes that stream.
        /// </summary>
        public byte[] SignStream(Stream data, byte[] privateKeyData, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256) {

            PrivateKey key = PrivateKey.Load(privateKeyData);
            return SignStream(data, key, hashAlgorithm);
        }

        /// <summary>
        /// Load(Stream) reads the key from privateKeyStream, and that stream is also left open
        /// here.
        /// </summary>
        public byte[] SignStream(Stream data, Stream privateKeyStream, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256)
        {
            PrivateKey key = PrivateKey.Load(privateKeyStream);
            return SignStream(data, key, hashAlgorithm);
        }

        /// <summary>
        /// Uses the same Load(string) overload as the string-key sign and verify methods, so
        /// whatever key form it accepts applies here regardless of the parameter name.
        /// </summary>
        public byte[] SignStream(Stream data, string privateKeyFile, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256)
        {
            PrivateKey key = PrivateKey.Load(privateKeyFile);
            return SignStream(data, key, hashAlgorithm);
        }

        /// <summary>
        /// The key bytes and the password go through Load(byte[], string), the same overload
        /// SignBytes and SignFile use when given a password.
        /// </summary>
        public byte[] SignStream(Stream data, byte[] privateKeyFile, string privateKeyPassword, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256) {
            PrivateKey key = PrivateKey.Load(privateKeyFile, privateKeyPassword);
            return SignStream(data, key, hashAlgorithm);
        }


        /// <summary>
        /// The helper writes the signature to signatureFile, so this method returns nothing.
        /// </summary>
        public void SignFile(string fileName, byte[] privateKeyData, string signatureFile, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256)
        {

            PrivateKey key = PrivateKey.Load(privateKeyData);
            SignFile(fileName, key, signatureFile, hashAlgorithm);
        }

        public void SignFile(string fileName, string privateKeyFile, string signatureFile, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256)
        {
            PrivateKey key = PrivateKey.Load(privateKeyFile);
            SignFile(fileName, key, signatureFile, hashAlgorithm);
        }


        public void SignFile(string fileName, byte[] privateKeyFile, string privateKeyPassword, string signatureFile,
            HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256)
        {
            PrivateKey key = PrivateKey.Load(privateKeyFile, privateKeyPassword);
            SignFile(fileName, key, signatureFile, hashAlgorithm);
        }




        /// <summary>
        /// When no password string is passed, the compiler picks the two-argument key overload
        /// below instead of this one.
        /// </summary>
        public byte[] SignBytes(byte[] data, byte[] privateKeyData, string privateKeyPassword, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256) {

            PrivateKey key = PrivateKey.Load(privateKeyData, privateKeyPassword);
            return SignBytes(data, key, hashAlgorithm);
        }
        public byte[] SignBytes(byte[] data, byte[] privateKeyData, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256)
        {
            PrivateKey key = PrivateKey.Load(privateKeyData);
            return SignBytes(data, key, hashAlgorithm);
        }

        public byte[] SignBytes(byte[] data, string privateKeyFile, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256)
        {
            PrivateKey key = PrivateKey.Load(privateKeyFile);
            return SignBytes(data, key, hashAlgorithm);

        }


        /// <summary>
        /// The signature must already be in byte form; the helper reads the data stream.
        /// </summary>
        public bool VerifyStream(Stream data, byte[] signature, string publicKey, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256) {

            PublicKey key = PublicKey.Load(publicKey);
            return VerifyStream(data, signature, key, hashAlgorithm);

        }

        public bool VerifyStream(Stream data, byte[] signature, byte[] publicKeyData, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256)
        {
            PublicKey key = PublicKey.Load(publicKeyData);
            return VerifyStream(data, signature, key, hashAlgorithm);

        }

        /// <summary>
        /// Both file names go straight to the helper, which does all file reading; only the key is
        /// parsed here.
        /// </summary>
        public bool VerifyFile(string fileName, string signatureFile, string publicKey, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256)
        {
            PublicKey key = PublicKey.Load(publicKey);
            return VerifyFile(fileName, signatureFile, key, hashAlgorithm);

        }

        public bool VerifyFile(string fileName, string signatureFile, byte[] publicKeyData, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256)
        {
            PublicKey key = PublicKey.Load(publicKeyData);
            return VerifyFile(fileName, signatureFile, key, hashAlgorithm);

        }




        /// <summary>
        /// Bytes are verified as given, with no encoding step, unlike the string overloads.
        /// </summary>
        public bool VerifyBytes(byte[] data, byte[] signature, string publicKey, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256) {

            PublicKey key = PublicKey.Load(publicKey);
            return VerifyBytes(data, signature, key, hashAlgorithm);

        }

        public bool VerifyBytes(byte[] data, byte[] signature, byte[] publicKeyData, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256)
        {

            PublicKey key = PublicKey.Load(publicKeyData);
            return VerifyBytes(data, signature, key, hashAlgorithm);

        }






        /// <summary>
        /// Delegates to the static Digest, so instance and static hashing of a stream give
        /// identical bytes.
        /// </summary>
        public byte[] Hash(Stream inputData, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256) {

            return Digest(hashAlgorithm, inputData);

        }
        
        /// <summary>
        /// The hex form comes from OpenSslUtil.ToHexString applied to the same digest bytes Hash
        /// returns.
        /// </summary>
        public string HashAsHex(Stream inputData, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256) {

            return OpenSslUtil.ToHexString(Digest(hashAlgorithm, inputData));

        }

        /// <summary>
        /// Creates a fresh digest on each call, so calls share no hashing state; it reads from the
        /// stream's current position to its end and leaves the stream open.
        /// </summary>
        public  static byte[] Digest(HashAlgorithm hashAlgorithm, Stream inputData) {


            // The cast converts by underlying numeric value, so each HashAlgorithm member must
            // share its number with the matching HashAlgorithms member, or a different algorithm
            // is built.
            Org.BouncyCastle.Crypto.IDigest vDigest = HashTools.CreateDigestAlgorithm((HashAlgorithms)hashAlgorithm);

            // The buffer size only limits how many bytes each Read may return and does not change
            // the result: a 5-byte stream is read as 2, 2 and 1 bytes, giving the same hash as a
            // single 5-byte update.
            byte[] buffer = new byte[2];

            int length = -1;
            // Read returns 0 only at end of stream, and a short positive count is normal; only
            // that many bytes are fed, so bytes left over from a previous read are never hashed.
            while ((length = inputData.Read(buffer, 0, buffer.Length)) > 0)
            {

                vDigest.BlockUpdate(buffer, 0, length);

            }

            // An empty stream never enters the loop and yields the hash of zero bytes.
            return DigestUtilities.DoFinal(vDigest);

        }


        /// <summary>
        /// The using block closes the file handle even when Digest throws.
        /// </summary>
        public byte[] Hash(System.IO.FileInfo file, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256)
        {
           using(Stream stream = file.OpenRead())
            {
                return Digest(hashAlgorithm, stream);
            }

        }
        
        public string HashAsHex(System.IO.FileInfo file, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256)
        {
            using(Stream stream = file.OpenRead())
            {
                return OpenSslUtil.ToHexString(Digest(hashAlgorithm, stream));
            }
        }
        
        
        /// <summary>
        /// Static twin of Hash(FileInfo): it opens, hashes and closes the file in the same way.
        /// </summary>
        public static byte[] Digest(HashAlgorithm hashAlgorithm, FileInfo file)
        {
            using(Stream stream = file.OpenRead())
            {
                return Digest(hashAlgorithm, stream);
            }
        }





        /// <summary>
        /// DoFinal(digest, data) feeds the whole array and finishes in one call, so no read loop is
        /// needed; the result matches Digest(hashAlgorithm, data).
        /// </summary>
        public byte[] Hash(byte[] data, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256) {
            return  DigestUtilities.DoFinal(HashTools.CreateDigestAlgorithm((HashAlgorithms)hashAlgorithm), data);

        }

        public string HashAsHex(byte[] data, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256) {
            return OpenSslUtil.ToHexString(Hash(data, hashAlgorithm));

        }

        /// <summary>
        /// Static form of Hash(byte[]) with the arguments in the opposite order.
        /// </summary>
        public static byte[] Digest(HashAlgorithm hashAlgorithm, byte[] data) {

            return DigestUtilities.DoFinal(HashTools.CreateDigestAlgorithm((HashAlgorithms)hashAlgorithm), data);


        }








        /// <summary>
        /// UTF-8 fixes the byte form of the text; a null string makes GetBytes throw
        /// ArgumentNullException before any hashing starts.
        /// </summary>
        public byte[] Hash(string data, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256)
        {

            return DigestUtilities.DoFinal(HashTools.CreateDigestAlgorithm((HashAlgorithms)hashAlgorithm), Encoding.UTF8.GetBytes(data));

        }

        
        public string HashAsHex(string data, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256)
        {
            return  OpenSslUtil.ToHexString(Hash(data, hashAlgorithm));
        }
        

        
        /// <summary>
        /// Static form of Hash(string); both encode with UTF-8, so they agree for any input.
        /// </summary>
        public static byte[] Digest(HashAlgorithm hashAlgorithm, string data)
        {
            return DigestUtilities.DoFinal(HashTools.CreateDigestAlgorithm((HashAlgorithms)hashAlgorithm), Encoding.UTF8.GetBytes(data));
        }
        


        /// <summary>
        /// Tests the key's runtime type in the order RSA, DSA, EC and returns the result of the
        /// first helper that matches.
        /// </summary>
        private string SignString(string data, PrivateKey privateKey, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256, bool base64Encode = true, bool withNewLines = true) {

            if (privateKey is RsaPrivateKey)
            {
                return rsa.SignString(data, privateKey, hashAlgorithm, base64Encode, withNewLines);
                
            }
            else if (privateKey is DsaPrivateKey)
            {
                return dsa.SignString(data, privateKey, hashAlgorithm, base64Encode, withNewLines);
            }
            else if (privateKey is EcDsaPrivateKey)
            {
                return ec.SignString(data, privateKey, hashAlgorithm, base64Encode, withNewLines);
            }

            // Reached only when the key is none of the three types; a null key fails every is
            // test, and privateKey.ToString() then throws NullReferenceException instead.
            throw new NotSupportedException(hashAlgorithm.ToString() + " is not supported by " + privateKey.ToString());
        }

        /// <summary>
        /// Only the RSA branch passes a padding value, OpenSslRsa.Padding.Raw; the DSA and EC
        /// helpers take no padding argument here.
        /// </summary>
        private byte[] SignStream(Stream data, PrivateKey privateKey, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256)
        {

            if (privateKey is RsaPrivateKey)
            {
                return rsa.SignStream(data, privateKey, hashAlgorithm, OpenSslRsa.Padding.Raw);

            }
            else if (privateKey is DsaPrivateKey)
            {
                return dsa.SignStream(data, privateKey, hashAlgorithm);
            }
            else if (privateKey is EcDsaPrivateKey)
            {
                return ec.SignStream(data, privateKey, hashAlgorithm);
            }

            throw new NotSupportedException(hashAlgorithm.ToString() + " is not supported by " + privateKey.ToString());
        }

        /// <summary>
        /// Each branch returns right after its helper call, so control reaches the throw only when
        /// no key type matched.
        /// </summary>
        private void SignFile(string fileName, PrivateKey privateKey, string signatureFile, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256)
        {

            if (privateKey is RsaPrivateKey)
            {
                rsa.SignFile(fileName, privateKey, signatureFile, hashAlgorithm);
                return;

            }
            else if (privateKey is DsaPrivateKey)
            {
                dsa.SignFile(fileName, privateKey, signatureFile, hashAlgorithm);
                return;
            }
            else if (privateKey is EcDsaPrivateKey)
            {
                ec.SignFile(fileName, privateKey, signatureFile, hashAlgorithm);
                return;
            }

            throw new NotSupportedException(hashAlgorithm.ToString() + " is not supported by " + privateKey.ToString());
        }

        /// <summary>
        /// Also serves SignStringRaw, which arrives here with UTF-8 bytes of its text.
        /// </summary>
        private byte[] SignBytes(byte[] data, PrivateKey privateKey, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256)
        {

            if (privateKey is RsaPrivateKey)
            {
                return rsa.SignBytes(data, privateKey, hashAlgorithm);

            }
            else if (privateKey is DsaPrivateKey)
            {
                return dsa.SignBytes(data, privateKey, hashAlgorithm);
            }
            else if (privateKey is EcDsaPrivateKey)
            {
                return ec.SignBytes(data, privateKey, hashAlgorithm);
            }

            throw new NotSupportedException(hashAlgorithm.ToString() + " is not supported by " + privateKey.ToString());
        }

        /// <summary>
        /// Reached only from VerifyString with a string signature; byte signatures for text go to
        /// VerifyBytes instead.
        /// </summary>
        private bool VerifyString(string data, string signature, PublicKey publicKey, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256)
        {

            if (publicKey is RsaPublicKey)
            {
                return rsa.VerifyString(data, signature, publicKey, hashAlgorithm);

            }
            else if (publicKey is DsaPublicKey)
            {
                return dsa.VerifyString(data, signature, publicKey, hashAlgorithm);
            }
            else if (publicKey is EcDsaPublicKey)
            {
                return ec.VerifyString(data, signature, publicKey, hashAlgorithm);
            }

            throw new NotSupportedException(hashAlgorithm.ToString() + " is not supported by " + publicKey.ToString());
        }

        /// <summary>
        /// Shared by both public VerifyStream overloads once the key is loaded from a string or
        /// from bytes.
        /// </summary>
        private bool VerifyStream(Stream data, byte[] signature, PublicKey publicKey, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256)
        {

            if (publicKey is RsaPublicKey)
            {
                return rsa.VerifyStream(data, signature, publicKey, hashAlgorithm);

            }
            else if (publicKey is DsaPublicKey)
            {
                return dsa.VerifyStream(data, signature, publicKey, hashAlgorithm);
            }
            else if (publicKey is EcDsaPublicKey)
            {
                return ec.VerifyStream(data, signature, publicKey, hashAlgorithm);
            }

            throw new NotSupportedException(hashAlgorithm.ToString() + " is not supported by " + publicKey.ToString());
        }

        /// <summary>
        /// The helper opens and reads both files; this method only chooses which helper does it.
        /// </summary>
        private bool VerifyFile(string fileName, string signatureFile, PublicKey publicKey, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256)
        {

            if (publicKey is RsaPublicKey)
            {
                return rsa.VerifyFile(fileName, signatureFile, publicKey, hashAlgorithm);

            }
            else if (publicKey is DsaPublicKey)
            {
                return dsa.VerifyFile(fileName, signatureFile, publicKey, hashAlgorithm);
            }
            else if (publicKey is EcDsaPublicKey)
            {
                return ec.VerifyFile(fileName, signatureFile, publicKey, hashAlgorithm);
            }

            throw new NotSupportedException(hashAlgorithm.ToString() + " is not supported by " + publicKey.ToString());
        }

        /// <summary>
        /// Also handles text verified with a byte signature, after VerifyString has UTF-8 encoded
        /// it.
        /// </summary>
        private bool VerifyBytes(byte[] data, byte[] signature, PublicKey publicKey, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256)
        {

            if (publicKey is RsaPublicKey)
            {
                return rsa.VerifyBytes(data, signature, publicKey, hashAlgorithm);

            }
            else if (publicKey is DsaPublicKey)
            {
                return dsa.VerifyBytes(data, signature, publicKey, hashAlgorithm);
            }
            else if (publicKey is EcDsaPublicKey)
            {
                return ec.VerifyBytes(data, signature, publicKey, hashAlgorithm);
            }

            throw new NotSupportedException(hashAlgorithm.ToString() + " is not supported by " + publicKey.ToString());
        }

    }
}
