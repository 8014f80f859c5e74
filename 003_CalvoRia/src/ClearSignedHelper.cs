/*
 * Makes the Pgp clear-signing helper available in this namespace unchanged.
 */
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;

using CalvoRia.BC;

namespace CalvoRia {
	/// <summary>
	/// Adds no members, so all of its behavior is inherited.
	/// </summary>
	internal class ClearSignedHelper : CalvoRia.Pgp.ClearSignedHelper {
		
	}
}
