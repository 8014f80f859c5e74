using System;

namespace CalvoRia.BC.Cipher.Math.Prime.Generator
{
    class NextPrimeFinder : SequentialSearchPrimeGeneratorBase
    {
        protected override BigInteger GenerateSearchBase(int bits, object Context)
        {
            if (Context == null)
                throw new ArgumentNullException("Context");

            // Context must hold a BigInteger or the cast throws. The loop tests the odd value built
            // here first, so it is itself returned when it is prime.
            BigInteger searchBase = new BigInteger((BigInteger)Context);	// Start at the next number

            searchBase.setBit(0);	// Make it odd

            return searchBase;
        }
    }
}
