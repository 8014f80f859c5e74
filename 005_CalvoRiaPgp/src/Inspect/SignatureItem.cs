using System;

namespace CalvoRia.Pgp.Inspect
{
    /// <summary>
    /// Represents a signature item
    /// </summary>
    public class SignatureItem
    {
        /// <summary>
        /// Internal, so signature items are created only by this assembly while inspecting a
        /// message.
        /// </summary>
        internal SignatureItem(long keyId, DateTime creationTime)
        {
            this.keyId = keyId;
            this.creationTime = creationTime;
        }

        private long keyId;
        private DateTime creationTime;
        /// <summary>
        /// Starts empty rather than null, so UserId never returns null; stays empty when no user
        /// identity is known for the signer, and is set only from inside this assembly.
        /// </summary>
        internal string userId = string.Empty;

        /// <summary>
        /// Gets the User Id associated with the signature
        /// </summary>
        public string UserId
        {
            get { return userId; }
        }

        /// <summary>
        /// Gets the keyId of the public key 
        /// associated with this signature
        /// </summary>
        public long KeyId
        {
            get { return this.keyId; }
        }

        /// <summary>
        /// Gets keyId of the public key, associated with him signature in hexadecimal format
        /// </summary>
        public string KeyIdHex
        {
            // Computed on every read from the numeric key id, so it always matches KeyId.
            get { return KeyPairInformation.KeyIdToHex(this.keyId); }
        }

        /// <summary>
        /// Gets the creation time of the signature 
        /// </summary>
        public DateTime CreationTime
        {
            get { return this.creationTime; }
        }
    }
}
