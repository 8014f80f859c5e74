namespace CalvoRia.Pgp
{
    /// <summary>
    /// Closed set of results: the constructor is private, so only the four static instances exist,
    /// and equality compares the stored byte, not the reference.
    /// </summary>
    public sealed class SignatureCheckResult
    {
        /// <summary>
        /// Represents valid signature for the .NET framework code base, can be used in if-else like statements to check the validity of
        /// the signature or in a switch case statements.
        /// </summary>
        public static readonly SignatureCheckResult SignatureVerified = new SignatureCheckResult((byte)1);
        /// <summary>
        /// Represents broken signature for the .NET framework code base, can be used in if-else like statements to check the validity of
        /// the signature or in a switch case statements.
        /// </summary>
        public static readonly SignatureCheckResult SignatureBroken= new SignatureCheckResult((byte)2);
        /// <summary>
        /// Represents signature created with different than provided public key for the .NET framework code base, can be used in if-else like statements to check the validity of
        /// the signature or in a switch case statements.
        /// </summary>
        public static readonly SignatureCheckResult PublicKeyNotMatching= new SignatureCheckResult((byte)3);
        /// <summary>
        /// Represents data where no signature can be found, for the .NET framework code base, can be used in if-else like statements to check the validity of
        /// the signature or in a switch case statements.
        /// </summary>
        public static readonly SignatureCheckResult NoSignatureFound= new SignatureCheckResult((byte)4);

        private readonly byte value;
        private SignatureCheckResult(byte bar)
        {
            value = bar;
        }

        /// <summary>
        /// Converts to true only for SignatureVerified; broken, mismatched key and no signature all
        /// become false. A null argument throws.
        /// </summary>
        public static implicit operator bool(SignatureCheckResult value)
        {
            return value.value == SignatureVerified.value ? true : false;
        }

        /// <summary>
        /// Compares byte values, so a null operand on either side throws rather than returning
        /// false.
        /// </summary>
        public static bool operator == (SignatureCheckResult a, SignatureCheckResult b)
        {
            return a.value == b.value ? true : false;
        }

        public static bool operator != (SignatureCheckResult a, SignatureCheckResult b)
        {
            return a.value != b.value ? true : false;
        }

        /// <summary>
        /// A bool argument matches by truth value: SignatureVerified equals true, and every other
        /// result equals false.
        /// </summary>
        public override bool Equals(object o)
        {
            if (o is SignatureCheckResult)
                return this.value == ((SignatureCheckResult) o).value;
            else if (o is bool)
                return (value == SignatureVerified.value && (bool) o) || (value != SignatureVerified.value && !((bool) o));
            else
                return false;
        }
        
        /// <summary>
        /// The stored byte (1 to 4) is the hash, so equal results hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return value;
        }
    }
}
