using Org.BouncyCastle.Security;

namespace CalvoRia.BC.Cipher.Math
{
	/// <summary>
	/// Big integer used by the ElGamal group generation, over BouncyCastle's BigInteger and its
	/// probable-prime search.
	/// </summary>
	internal class BigInteger
	{
		private static readonly SecureRandom random = new SecureRandom();
		private readonly Org.BouncyCastle.Math.BigInteger value;

		public BigInteger() : this(Org.BouncyCastle.Math.BigInteger.Zero) { }

		public BigInteger(long value) : this(Org.BouncyCastle.Math.BigInteger.ValueOf(value)) { }

		private BigInteger(Org.BouncyCastle.Math.BigInteger value)
		{
			this.value = value;
		}

		public static BigInteger genPseudoPrime(int bits)
		{
			return new BigInteger(Org.BouncyCastle.Math.BigInteger.ProbablePrime(bits, random));
		}

		public static BigInteger genRandom(int bits)
		{
			return new BigInteger(new Org.BouncyCastle.Math.BigInteger(bits, random));
		}

		public BigInteger modPow(BigInteger exp, BigInteger mod)
		{
			return new BigInteger(value.ModPow(exp.value, mod.value));
		}

		public string ToString(int radix)
		{
			return value.ToString(radix);
		}

		public static implicit operator BigInteger(long value)
		{
			return new BigInteger(value);
		}

		public static BigInteger operator -(BigInteger a, BigInteger b)
		{
			return new BigInteger(a.value.Subtract(b.value));
		}

		public static bool operator ==(BigInteger a, BigInteger b)
		{
			return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && !ReferenceEquals(b, null) && a.value.Equals(b.value));
		}

		public static bool operator !=(BigInteger a, BigInteger b)
		{
			return !(a == b);
		}

		public static bool operator >=(BigInteger a, BigInteger b)
		{
			return a.value.CompareTo(b.value) >= 0;
		}

		public static bool operator <=(BigInteger a, BigInteger b)
		{
			return a.value.CompareTo(b.value) <= 0;
		}

		public override bool Equals(object obj)
		{
			return obj is BigInteger && this == (BigInteger)obj;
		}

		public override int GetHashCode()
		{
			return value.GetHashCode();
		}
	}
}
