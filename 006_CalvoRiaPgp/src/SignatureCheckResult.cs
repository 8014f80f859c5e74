/*
 * Models a signature check outcome as four shared instances, each holding its own byte code.
 * Equality, hashing and conversion to bool all go by that code, and converting to bool gives true
 * only for SignatureVerified.
 */
namespace CalvoRia.Pgp 
{
    internal class SignatureCheck 
    {
        /// <summary>
        /// Starts at NoSignatureFound, so a check that never assigns a result reports that no
        /// signature was seen.
        /// </summary>
        public SignatureCheckResult result = SignatureCheckResult.NoSignatureFound;
    }

    public sealed class SignatureCheckResult
    {
        public static readonly SignatureCheckResult SignatureVerified = new SignatureCheckResult(0x1);
        public static readonly SignatureCheckResult SignatureBroken = new SignatureCheckResult(0x2);
        public static readonly SignatureCheckResult PublicKeyNotMatching = new SignatureCheckResult(0x3);
        public static readonly SignatureCheckResult NoSignatureFound = new SignatureCheckResult(0x4);

        private readonly byte Value;
        private SignatureCheckResult(byte value)
        {
            Value = value;
        }
        public static implicit operator bool(SignatureCheckResult value)
        {
            return value.Value == SignatureVerified.Value;
        }
        public static bool operator == (SignatureCheckResult a, SignatureCheckResult b)
        {
            return a.Value == b.Value;
        }
        public static bool operator != (SignatureCheckResult a, SignatureCheckResult b)
        {
            return a.Value != b.Value;
        }
        public override bool Equals(object o)
        {
            if (o is SignatureCheckResult)
                return Value == ((SignatureCheckResult)o).Value;

            // Lets a result be compared with a bool: SignatureVerified equals true, each other
            // code equals false, and any other object type gives false.
            return (o is bool && ((Value == SignatureVerified.Value && (bool)o) || (Value != SignatureVerified.Value && !(bool)o)));
        }
        public override int GetHashCode()
        {
            return Value;
        }
    }
}
