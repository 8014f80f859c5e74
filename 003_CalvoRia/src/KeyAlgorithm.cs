using CalvoRia.Pgp;

namespace CalvoRia {
	/// <summary>
	/// Key algorithm
	/// </summary>
	[System.Obsolete("Use CalvoRia.Pgp.KeyAlgorithm")]
	public enum KeyAlgorithm {

		/// <summary>
		/// RSA key
		/// </summary>
		RSA,
		/// <summary>
		/// ElGamal key
		/// </summary>
		ELGAMAL
	}
}
