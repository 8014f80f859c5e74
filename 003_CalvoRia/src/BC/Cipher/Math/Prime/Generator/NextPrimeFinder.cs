using System;

namespace CalvoRia.BC.Cipher.Math.Prime.Generator
{
    class NextPrimeFinder : SequentialSearchPrimeGeneratorBase
    {
        protected override BigInteger GenerateSearchBase(int bits, object Context)
        {
            if (Context == null)
                throw new ArgumentNullException("Context");

            // Context must hold a BigInteger or the cast throws. The loop adds 2 before its first
            // test, so the base starts one below the context: the first candidate is the smallest
            // odd number above it.
            BigInteger searchBase = new BigInteger((BigInteger)Context - (BigInteger)1);	// Start below the next number

            searchBase.setBit(0);	// Make it odd

            return searchBase;
        }
    }
}
