using System;
using System.Globalization;
using Org.BouncyCastle.Security;

namespace CalvoRia.BC.Cipher.Math
{
	/// <summary>
	/// Big integer used by the ElGamal group generation, over System.Numerics.BigInteger; prime
	/// candidates come from BouncyCastle's probable-prime search.
	/// </summary>
	internal class BigInteger
	{
		private static readonly SecureRandom random = new SecureRandom();
		private readonly System.Numerics.BigInteger value;

		public BigInteger() : this(System.Numerics.BigInteger.Zero) { }

		public BigInteger(long value) : this(new System.Numerics.BigInteger(value)) { }

		private BigInteger(System.Numerics.BigInteger value)
		{
			this.value = value;
		}

		private static BigInteger FromBC(Org.BouncyCastle.Math.BigInteger bi)
		{
			return new BigInteger(System.Numerics.BigInteger.Parse("0" + bi.ToString(16), NumberStyles.HexNumber));
		}

		public static BigInteger genPseudoPrime(int bits)
		{
			return FromBC(Org.BouncyCastle.Math.BigInteger.ProbablePrime(bits, random));
		}

		public static BigInteger genRandom(int bits)
		{
			return FromBC(new Org.BouncyCastle.Math.BigInteger(bits, random));
		}

		public BigInteger modPow(BigInteger exp, BigInteger mod)
		{
			return new BigInteger(System.Numerics.BigInteger.ModPow(value, exp.value, mod.value));
		}

		public string ToString(int radix)
		{
			if (radix != 16)
				return value.ToString(CultureInfo.InvariantCulture);
			return value.ToString("x", CultureInfo.InvariantCulture).TrimStart('0').PadLeft(1, '0');
		}

		public override string ToString()
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}

		public static implicit operator BigInteger(long value)
		{
			return new BigInteger(value);
		}

		public static BigInteger operator -(BigInteger a, BigInteger b)
		{
			return new BigInteger(a.value - b.value);
		}

		public static bool operator ==(BigInteger a, BigInteger b)
		{
			return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && !ReferenceEquals(b, null) && a.value == b.value);
		}

		public static bool operator !=(BigInteger a, BigInteger b)
		{
			return !(a == b);
		}

		public static bool operator >=(BigInteger a, BigInteger b)
		{
			return a.value >= b.value;
		}

		public static bool operator <=(BigInteger a, BigInteger b)
		{
			return a.value <= b.value;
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
