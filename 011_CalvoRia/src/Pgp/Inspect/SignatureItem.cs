namespace CalvoRia.Pgp.Inspect
{
    using System;

    /// <summary>
    /// Encapsulates information about Signature
    /// </summary>
    public class SignatureItem
    {

        private long keyId;

        private DateTime signatureTime;

        /// <summary>
        /// Starts empty rather than null, so UserId never returns null; other code in the assembly
        /// may set it after construction once the signer's identity is known.
        /// </summary>
        internal string userId = string.Empty;

        /// <summary>
        /// Only code in this assembly can create items.
        /// </summary>
        internal SignatureItem(long id, DateTime date)
        {
            this.keyId = id;
            this.signatureTime = date;
        }

        /// <summary>
        /// User ID of the signatory
        /// </summary>
        public string UserId
        {
            get
            {
                return this.userId;
            }
        }

        /// <summary>
        /// Key ID of the signatory public key
        /// </summary>
        public long KeyId
        {
            get
            {
                return this.keyId;
            }
        }

        /// <summary>
        /// Key ID of the signatory public key in hexadecimal code
        /// </summary>
        public String KeyIdHex
        {
            get
            {
                // Formatting is left to KeyPairInformation.KeyIdToHex, so the hexadecimal form
                // matches the one used for key pairs.
                return KeyPairInformation.KeyIdToHex(this.keyId);
            }
        }


        /// <summary>
        /// Returns the creation time of the signature
        /// </summary>
        public DateTime CreationTime
        {
            get
            {
                return this.signatureTime;
            }
        }


    }
}
