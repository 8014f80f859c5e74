using System;

namespace CalvoRia.BC.Cipher.Math.Prime
{
    /// <remarks>
    /// Confidence levels for primality testing.
    /// </remarks>
    internal enum ConfidenceFactor
    {
        /// <summary>
        /// Values are set explicitly from 0 to 5, so reordering the members does not change their
        /// numbers.
        /// </summary>
        ExtraLow = 0,
        Low = 1,
        Medium = 2,
        High = 3,
        ExtraHigh = 4,
        Provable = 5
    }

    /// <summary>Tests a BigInteger for primality at the given confidence.</summary>
    internal delegate bool PrimalityTest(
        BigInteger			bi,
        ConfidenceFactor	confidence);
}
