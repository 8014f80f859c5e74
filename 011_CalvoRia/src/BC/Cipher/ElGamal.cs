using CalvoRia.BC.Cipher.Math;

namespace CalvoRia.BC.Cipher
{
	internal class ElGamal
	{
		/// <summary>
		/// Holds one generated pair before it is split into public and private arrays; x is the
		/// secret part, p, g and y the public part.
		/// </summary>
		private struct EG_Secret_Key
		{
			//elgamal private key
			public BigInteger p;
			public BigInteger g;
			public BigInteger y;
			public BigInteger	x;
		}

		/// <summary>
		/// Null until Generate runs; each call replaces it, so GetGeneratedKey returns only the
		/// most recent pair.
		/// </summary>
		BigInteger[][] biGeneratedKey;

		public BigInteger[][] GetGeneratedKey()
		{
			return biGeneratedKey;
		}

		/* This method generates a key pair using 
	* El Gamal algorithm
	*	p = a large prime number
	*	g = a random element whose square and
	*	    q-th power (mod p) differ from 1
	*  
	*    Public Key
	*    y = g^x(mod p), where g and p are common 
	*                    parameters and
	*    x = an integer chosen at random below p - 1
	*
	*    Secret Key
	*    x = an integer
	*
	*    return value is an array of two arrays:
	*    pub_key[0] = p
	*    pub_key[1] = g
	*    pub_key[2] = y
	*    priv_key[0] = x
	*
	*/

		public BigInteger[][] Generate(int nBits)
		{
			EG_Secret_Key sk = GenerateKey(nBits);
			biGeneratedKey = new BigInteger[2][];

			biGeneratedKey[0] = new BigInteger[3] //pub_key
			{
			sk.p,
			sk.g,
			sk.y
			};

			biGeneratedKey[1] = new BigInteger[1] //priv_key
			{
			sk.x,
			};

			return biGeneratedKey;

		}

		private EG_Secret_Key GenerateKey(int nBits)
		{
			BigInteger q = new BigInteger();
			// q is drawn independently of p, so it is not guaranteed to divide p - 1.
			q = BigInteger.genPseudoPrime((nBits - 1));

			BigInteger p = BigInteger.genPseudoPrime(nBits);
			BigInteger g, gSq, gQ;
			do
			{
				g = new BigInteger();
				g = BigInteger.genRandom(nBits - 1);
				gSq = g.modPow(new BigInteger(2), p);
				gQ = g.modPow(q, p);
			}
			while ((gSq == 1) || (gQ == 1));

			BigInteger x;
			do
			{
				x = new BigInteger();
				x = BigInteger.genRandom(nBits);
			}
			while (x >= (p - (BigInteger)1));

			BigInteger y = g.modPow(x, p);
			EG_Secret_Key eg;
			eg.p = p;
			eg.g = g;
			eg.x = x;
			eg.y = y;

			return eg;
		}
	}
}
