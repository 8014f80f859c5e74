/*
 * Represents the outcome of a PGP signature check as one of five shared instances, each told apart
 * by a private byte code and convertible to bool so that only a verified signature counts as true.
 * SignatureCheck holds one such outcome.
 */
namespace CalvoRia.Pgp
{
    public sealed class SignatureCheckResult
    {
        public static readonly SignatureCheckResult SignatureVerified = new SignatureCheckResult((byte) 1);

        public static readonly SignatureCheckResult SignatureBroken = new SignatureCheckResult((byte) 2);

        public static readonly SignatureCheckResult PublicKeyNotMatching = new SignatureCheckResult((byte) 3);

        public static readonly SignatureCheckResult NoSignatureFound = new SignatureCheckResult((byte) 4);

        public static readonly SignatureCheckResult SignatureTimeBeforeKeyTime = new SignatureCheckResult((byte) 5);

        private readonly byte Value;

        private SignatureCheckResult(byte value)
        {
            this.Value = value;
        }

        /// <summary>
        /// Only SignatureVerified converts to true, so a test like if (result) treats a broken
        /// signature, a mismatched key, a missing signature and a too-early signature time alike as
        /// failure.
        /// </summary>
        public static implicit operator bool(SignatureCheckResult value)
        {
            return value.Value == SignatureVerified.Value;
        }

        public static bool operator ==(SignatureCheckResult a, SignatureCheckResult b)
        {
            return a.Value == b.Value;
        }

        public static bool operator !=(SignatureCheckResult a, SignatureCheckResult b)
        {
            return !(a.Value == b.Value);
        }

        public override bool Equals(object o)
        {
            if (o is SignatureCheckResult)
            {
                return Value == ((SignatureCheckResult) o).Value;
            }
            else if (o is bool)
            {
                // A bool is compared through the same rule as the implicit conversion, so
                // SignatureBroken.Equals(false) and SignatureVerified.Equals(true) both return
                // true.
                return (Value == SignatureVerified.Value) && ((bool) o)
                       || (Value != SignatureVerified.Value) && (!(bool) o);
            }

            return false;
        }

        public override int GetHashCode()
        {
            return Value;
        }
    }

    internal class SignatureCheck
    {
        /// <summary>
        /// Starts as NoSignatureFound, which converts to false until another result is assigned.
        /// </summary>
        public SignatureCheckResult result = SignatureCheckResult.NoSignatureFound;
    }
}
