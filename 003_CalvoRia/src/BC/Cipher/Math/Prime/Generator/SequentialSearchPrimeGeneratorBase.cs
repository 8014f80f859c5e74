/*
 * Searches upward from a start value for a prime: each pass steps an odd candidate by 2, filters
 * it with cheap divisibility checks, then the IsPrimeAcceptable hook, then PrimalityTest at
 * Confidence. Subclasses override GenerateSearchBase to pick the start and IsPrimeAcceptable to
 * reject candidates, and both receive Context unchanged.
 */
namespace CalvoRia.BC.Cipher.Math.Prime.Generator
{
    class SequentialSearchPrimeGeneratorBase : PrimeGeneratorBase
    {
        protected virtual BigInteger GenerateSearchBase(int bits, object Context)
        {
            BigInteger searchBase = BigInteger.genRandom(bits);

            searchBase.setBit(0);	// Make it odd

            return searchBase;
        }

        public override BigInteger GenerateNewPrime(int bits)
        {
            return GenerateNewPrime(bits, null);
        }

        public virtual BigInteger GenerateNewPrime(int bits, object Context)
        {

            BigInteger p = GenerateSearchBase(bits, Context);

            // Product of the primes 3 to 29
            const uint primeProd = 3234846615;

            // This remainder moves in step with p, so the checks for 3 to 29 stay on a uint.
            uint modP = p % primeProd;

            int searchLimit = this.TrialDivisionBounds;


            uint[] smallPrimes = BigInteger.smallPrimes;

            while (true)
            {
                // Determine whether its product with any small prime has a small
                // remainder
                modP += 2;
                // Wraps modP to stay below primeProd, e.g. 3234846614 + 2 gives 1.
                if (modP >= primeProd)
                {
                    modP -= primeProd;
                }

                // Update the BigInteger to match (no BigInteger division required)
                p.Incr2();


                if (modP % 3 != 0 && modP % 5 != 0 && modP % 7 != 0 && modP % 11 != 0
                    && modP % 13 != 0 && modP % 17 != 0 && modP % 19 != 0 && modP % 23 != 0
                    && modP % 29 != 0)
                {
                    bool failed = false;

                    // Divides p by the later small primes up to TrialDivisionBounds, skipping the
                    // first nine entries.
                    for (int i = 9; i < smallPrimes.Length && smallPrimes[i] <= searchLimit; ++i)
                    {
                        if (p % smallPrimes[i] == 0)
                        {
                            failed = true;
                            break;
                        }
                    }

                    if (!failed)
                    {
                        // The subclass check runs before the costlier primality test.
                        if (IsPrimeAcceptable(p, Context))
                        {
                            if (this.PrimalityTest((p), Confidence))
                            {
                                break;
                            }
                        }
                    }
                }
            }
            return p;
        }

        protected virtual bool IsPrimeAcceptable(BigInteger bi, object Context)
        {
            return true;
        }



    }
}
