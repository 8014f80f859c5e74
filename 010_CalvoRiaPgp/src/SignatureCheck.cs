using Org.BouncyCastle.Bcpg.OpenPgp;

using Org.BouncyCastle.Bcpg;

using Org.BouncyCastle.Utilities.IO;


namespace CalvoRia.Pgp
{
	/// <summary>
	/// Instances of this class are created as result of VerifyFile, DecryptAndVerify and VerifySignature
	/// operations.
	/// </summary>
	internal class SignatureCheck
	{
		/// <summary>
		///  The result of the signature check. The default value is <code>SignatureCheckResult.NoSignatureFound</code>.
		/// </summary>
		/// <seealso cref="CalvoRia.Pgp.SignatureCheckResult"/>
		public SignatureCheckResult result = SignatureCheckResult.NoSignatureFound;
	}
}
