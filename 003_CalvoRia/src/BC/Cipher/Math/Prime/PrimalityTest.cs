/*
 * Decides whether a number is prime at the requested confidence.
 */
namespace CalvoRia.BC.Cipher.Math.Prime
{
    delegate bool PrimalityTest(BigInteger bi, ConfidenceFactor confidence);
}
