using System;

using Org.BouncyCastle.Bcpg.OpenPgp;
using CalvoRia.BC;

namespace CalvoRia {
	/// <summary>
	/// This class provides information about key pair (key ring).
	/// </summary>
	[Obsolete("Use CalvoRia.Pgp.KeyPairInformation")]
	public class KeyPairInformation : CalvoRia.Pgp.KeyPairInformation {
		
	}
}
