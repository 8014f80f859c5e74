using System.Linq;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Starts as NoSignatureFound, so a check that never reaches a signature reports that no
    /// signature was found.
    /// </summary>
    class SignatureCheck {
        public SignatureCheckResult result = CalvoRia.Pgp.SignatureCheckResult.NoSignatureFound;
    }

    /// <summary>
    /// Works like an enum whose only instances are the four static fields. The private constructor
    /// keeps outside code from making new values, and results are compared by their byte value.
    /// </summary>
    public sealed class SignatureCheckResult {
        private readonly byte Value;

        /// <summary>
        /// Signature match with the claimed singer's PGP Public key!
        /// </summary>
        public static readonly SignatureCheckResult SignatureVerified = new SignatureCheckResult(1);

        /// <summary>
        /// The signature is present, but it is broken (different hash) - I.e. the file might be downloaded from malicious third party.
        /// </summary>
        public static readonly SignatureCheckResult SignatureBroken = new SignatureCheckResult(2);

        /// <summary>
        /// NO match found between the signature's claimed signer key-id and the known ones (keyring passed, or pre-populated with keys). 
        /// </summary>
        public static readonly SignatureCheckResult PublicKeyNotMatching = new SignatureCheckResult(3);

        /// <summary>
        /// The input stream (file you are verifing signature for probably) was NOT signed. That is normal if the sender didn't use cleartext or OpenPGPsign.
        /// </summary>
        public static readonly SignatureCheckResult NoSignatureFound = new SignatureCheckResult(4);

        SignatureCheckResult(byte value)
        {
            this.Value = value;
        }

        /// <summary>
        /// Lets a result be used directly as a condition. Only SignatureVerified converts to true;
        /// broken, unmatched and missing signatures all convert to false.
        /// </summary>
        public static implicit operator bool(SignatureCheckResult value)
        {
            return value.Value == SignatureCheckResult.SignatureVerified.Value;
        }
        public static bool operator ==(SignatureCheckResult a, SignatureCheckResult b) 
        {
            return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && !ReferenceEquals(b, null) && a.Value == b.Value);
        }
        public static bool operator !=(SignatureCheckResult a, SignatureCheckResult b)
        {
            return !(a == b);
        }
        public override bool Equals(object o)
        {
            if (o is SignatureCheckResult)
            {
                return this.Value == ((SignatureCheckResult)o).Value;
            }
            // Comparing with a bool follows the implicit conversion: true equals only
            // SignatureVerified, and false equals each of the other three results.
            if (o is bool)
            {
                bool other = (bool)o;
                return ((this.Value == SignatureVerified.Value) && other) || ((this.Value != SignatureVerified.Value) && (other == false));
            }
            return false;
        }
        /// <summary>
        /// The byte value keeps the hash consistent with equality between results.
        /// </summary>
        public override int GetHashCode()
        {
            return Value;
        }

    }
}
