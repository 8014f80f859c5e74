using System;

using CalvoRia.BC;
using CalvoRia.Pgp;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;


namespace CalvoRia {
	/// <summary>
	/// This class is obsolete.
	/// </summary>
	[Obsolete("Use CalvoRia.Pgp.RevocationLib")]
	public class RevocationLib : CalvoRia.Pgp.RevocationLib {
		
	}
}
