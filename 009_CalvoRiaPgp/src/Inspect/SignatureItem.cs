using System;

namespace CalvoRia.Pgp.Inspect
{
    /// <summary>
    /// Represents the PGP signature of a PGP encrypted message 
    /// </summary>
    public class SignatureItem
    {

        /// <summary>
        /// Starts empty rather than null, so UserId returns an empty string when no identity is
        /// assigned; assembly code can fill it in after construction.
        /// </summary>
        internal string UserIdentity = string.Empty;
        private long m_KeyId;
        private DateTime m_CreationTime;

        /// <summary>
        /// Key id and creation time are fixed here and exposed read-only.
        /// </summary>
        internal SignatureItem(long keyId, DateTime creationDate)
        {
            m_KeyId = keyId;
            m_CreationTime = creationDate;
        }

        /// <summary>
        /// The user id of the signature
        /// </summary>
        public string UserId
        {
            get { return UserIdentity; }
        }

        /// <summary>
        /// The KeyId
        /// </summary>
        public long KeyId
        {
            get { return m_KeyId; }
        }

        /// <summary>
        /// The KeyId HEX string, representing the signature owner's key id
        /// </summary>
        public string KeyIdHex
        {
            get 
            {
                // Computed on each read from the numeric id, so it always matches KeyId.
                return KeyPairInformation.KeyIdToHex(m_KeyId);
            }
        }
        
        /// <summary>
        /// The creation time of the signature (not the timestamp of the whole message)
        /// </summary>
        public DateTime CreationTime 
        {
            get
            {
                return m_CreationTime;
            }
        }
        

    }
}
