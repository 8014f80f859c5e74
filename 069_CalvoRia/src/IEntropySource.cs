/*
 * Contract that returns ints and fills a byte range from seed bytes and a RandomNumberGenerator.
 */
using System.Security.Cryptography;

internal interface IEntropySource
{
    int NextValue();
    int Remaining();
    int FillBuffer(byte[] output, int outputOffset, int count, byte[] seed, int seedOffset, RandomNumberGenerator random);
}
