/*
 * Wraps the inherited synchronous key-pair generation methods of KeyStore in awaitable versions.
 * Each async method passes its arguments unchanged to a base overload inside Task.Run. The
 * generation work therefore runs on a thread-pool thread while the caller awaits. The returned
 * task completes with that overload's KeyPairInformation, or faults with its exception. This class
 * declares no fields of its own.
 */
using System;
using System.Threading.Tasks;

namespace CalvoRia.Pgp
{
    public class KeyStoreAsync : KeyStore
    {
        /// <summary>
        /// Relies entirely on the base parameterless constructor; nothing extra is set up here.
        /// </summary>
        public KeyStoreAsync() : base() { }

        /// <summary>
        /// Hands the file name and password straight to the base constructor, which does all
        /// handling of the keystore file.
        /// </summary>
        public KeyStoreAsync(string keystoreFileName, string keystorePassword) : base(keystoreFileName, keystorePassword) { }

        #region Generate Key Pair methods

        /// <summary>
        /// Task.Run keeps potentially slow key generation off the calling thread; awaiting rethrows
        /// any exception from GenerateKeyPair to this method's caller.
        /// </summary>
        public async Task<KeyPairInformation> GenerateKeyPairAsync(int keySize, string userId, string password)
        {
            return await Task.Run(() => GenerateKeyPair(keySize, userId, password));
        }
        public async Task<KeyPairInformation> GenerateKeyPairAsync(int keySize, string userId, KeyAlgorithm keyAlgorithm, string password,
            CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes)
        {
            return await Task.Run(() => GenerateKeyPair(keySize, userId, keyAlgorithm, password, compressionTypes, hashingAlgorithmTypes, cipherTypes));
        }

        /// <summary>
        /// Same as the overload above, but also forwards validToDate to the base method.
        /// </summary>
        public async Task<KeyPairInformation> GenerateKeyPairAsync(int keySize, string userId, KeyAlgorithm keyAlgorithm, string password,
            CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes, DateTime validToDate)
        {
            return await Task.Run(() => GenerateKeyPair(keySize, userId, keyAlgorithm, password, compressionTypes, hashingAlgorithmTypes, cipherTypes, validToDate));
        }

        /// <summary>
        /// Forwards to the three-argument GenerateKeyPairAsync rather than to GenerateRsaKeyPair,
        /// so the result is whatever GenerateKeyPair(keySize, userId, password) yields.
        /// </summary>
        public async Task<KeyPairInformation> GenerateRsaKeyPairAsync(int keySize, string userId, string password)
        {
            return await GenerateKeyPairAsync(keySize, userId, password);
        }

        /// <summary>
        /// Unlike the overload above, this one calls GenerateRsaKeyPair directly.
        /// </summary>
        public async Task<KeyPairInformation> GenerateRsaKeyPairAsync(int keySize, string userId, string password, DateTime validToDate)
        {
            return await Task.Run(() => GenerateRsaKeyPair(keySize, userId, password, validToDate));
        }

        /// <summary>
        /// A curve takes the place of keySize, since the curve fixes the key length.
        /// </summary>
        public async Task<KeyPairInformation> GenerateEccKeyPairAsync(EcCurve ecCurve, string userId, string password)
        {
            return await Task.Run(() => GenerateEccKeyPair(ecCurve, userId, password));
        }

        public async Task<KeyPairInformation> GenerateEccKeyPairAsync(EcCurve ecCurve, string userId, string password, DateTime validToDate)
        {
            return await Task.Run(() => GenerateEccKeyPair(ecCurve, userId, password, validToDate));
        }

        public async Task<KeyPairInformation> GenerateEccKeyPairAsync(EcCurve ecCurve, string userId, string password,
            CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes)
        {
            return await Task.Run(() => GenerateEccKeyPair(ecCurve, userId, password, compressionTypes, hashingAlgorithmTypes, cipherTypes));
        }

        public async Task<KeyPairInformation> GenerateEccKeyPairAsync(EcCurve ecCurve, string userId, string password,
            CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes, DateTime validToDate)
        {
            return await Task.Run(() => GenerateEccKeyPair(ecCurve, userId, password, compressionTypes, hashingAlgorithmTypes, cipherTypes, validToDate));
        }

        /// <summary>
        /// validToDate comes last, matching the base overload it calls.
        /// </summary>
        public async Task<KeyPairInformation> GenerateElgamalKeyPairAsync(int keySize, string userId, string password, DateTime validToDate)
        {
            return await Task.Run(() => GenerateElgamalKeyPair(keySize, userId, password, validToDate));
        }

        /// <summary>
        /// Same wrapping, with no expiry argument passed.
        /// </summary>
        public async Task<KeyPairInformation> GenerateElgamalKeyPairAsync(int keySize, string userId, string password)
        {
            return await Task.Run(() => GenerateElgamalKeyPair(keySize, userId, password));
        }

        #endregion

    }
}
