/*
 * Takes a snapshot of one subkey from a KeyPairInformation.SubKey and stores it in a sealed object
 * for callers. The copying constructor reads every property once. After that, the getters only
 * return the stored fields, so later changes to the source subkey do not show up here. Fields are
 * internal, so assembly code can also fill an instance made by the empty constructor.
 */
using System;
using CalvoRia.Pgp;


namespace CalvoRia.Pgp.WinRT
{
    internal interface IPGPSubKeyPairClass
    {
        bool EncryptionKey { get; }
        bool SigningKey { get; }
        bool Revoked { get; }
        long KeyID { get; }
        string KeyIDHex { get; }
        string Fingerprint { get; }
        string UserId { get; }
        string[] UserIds { get; }
        int KeySize { get; }
        string Algorithm { get; }
        DateTimeOffset CreationTime { get; }
        int ValidDays { get; }
    }
    public sealed class SubKeyInfo : IPGPSubKeyPairClass
    {
        internal bool encryptionKey;
        internal bool signingKey;
        internal bool revoked;
        internal long keyID;
        internal String keyIDHex;
        internal String fingerprint;
        internal String[] userIDs;
        internal int keySize;
        internal String algorithm;
        internal DateTime creationTime;
        internal int validDays;

        /// <summary>
        /// Leaves every field at its default, with userIDs null, until assembly code assigns the
        /// fields.
        /// </summary>
        internal SubKeyInfo()
        {
        }

        internal SubKeyInfo(KeyPairInformation.SubKey operand)
        {
            this.algorithm = operand.Algorithm;
            this.encryptionKey = operand.EncryptionKey;
            this.signingKey = operand.SigningKey;
            this.creationTime = operand.CreationTime;
            this.fingerprint = operand.Fingerprint;
            this.keyID = operand.KeyID;
            this.keyIDHex = operand.KeyIDHex;
            this.keySize = operand.KeySize;
            this.revoked = operand.Revoked;
            // Clone makes a shallow copy, so replacing entries in the source array later does not
            // alter this snapshot; strings are immutable, so sharing them is harmless. A null
            // UserIds on the operand throws here.
            this.userIDs = (String[])operand.UserIds.Clone();
            this.validDays = operand.ValidDays;
        }
        
        public bool EncryptionKey
        {
            get { return encryptionKey; }
        }

        public bool SigningKey { get { return signingKey; } }

        public bool Revoked { get { return revoked; } }

        public long KeyID { get { return keyID; } }

        public string KeyIDHex { get { return keyIDHex; } }

        public string Fingerprint { get { return fingerprint; } }

        /// <summary>
        /// Returns the stored array itself, not a copy, so writes by a caller change what later
        /// calls see.
        /// </summary>
        public string[] UserIds { get { return userIDs; } }

        public string UserId
        {
            get
            {
                // Falls back to the empty string when there are no user ids; for example, an empty
                // array gives "" and ["a","b"] gives "a".
                if (userIDs.Length > 0)
                    return userIDs[0];
                return "";
            }
        }

        public int KeySize { get { return keySize; } }

        public string Algorithm { get { return algorithm; } }

        /// <summary>
        /// The implicit DateTime to DateTimeOffset conversion uses the value's Kind: Utc gets
        /// offset zero, while Local or Unspecified gets the machine's local offset.
        /// </summary>
        public DateTimeOffset CreationTime { get { return creationTime; } }

        public int ValidDays { get { return validDays; } }


    }
}
