using Org.BouncyCastle.Bcpg;

namespace CalvoRia.Pgp
{
	/// <summary>
	/// Revocation certificate support library. This library provides support for creating and
	/// importing revocation certificates. Revocation certificates are used to manually revoke public keys 
	/// in cases when the key is compromised ot out of use of assigned to particular person.
	/// </summary>
	public class RevocationLib
	{
		string asciiVersionHeader;
		string asciiCommentHeader;

		/// <summary>
		/// Values other than Null match the OpenPGP reason-for-revocation codes. Null is -1, which
		/// no one-byte code can hold.
		/// </summary>
		public enum RevocationReasonCode
		{
			Null = -1,
			NoReason = 0,
			KeySuperseded = 1,
			KeyCompromised = 2,
			KeyNoLongerUsed = 3,
			UserNoLongerUsed = 32,
		}


		/// <summary>
		/// Default library constructor.
		/// </summary>
		public RevocationLib()
		{}
	}
}
