/*
 * Declares ordered confidence levels, from ExtraLow 0 to Provable 5, and a delegate type for tests
 * that decide whether a BigInteger is prime.
 */
using System;

using CalvoRia.BC.Cipher.Math;

namespace CalvoRia.BC.Cipher.Math.Prime
{
	internal enum ConfidenceFactor : int
	{
		ExtraLow	= 0,
		Low			= 1,
		Medium		= 2,
		High		= 3,
		ExtraHigh	= 4,
		Provable	= 5
	}

	internal delegate bool PrimalityTest(BigInteger bi, ConfidenceFactor confidence);
}
