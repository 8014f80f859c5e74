/*
 * Adapts enum-typed key generation calls to the inherited string-based generator and returns the
 * stored key pairs as an array. Each enum array becomes a comma-joined list of names, and an
 * expiry date becomes a whole-day count measured from the current local time.
 */
using System;
using System.Collections;
using System.Text;
using CalvoRia.BC;
namespace CalvoRia
{
	[Obsolete("Use CalvoRia.Pgp.KeyStore")]
	public class KeyStore : CalvoRia.Pgp.KeyStore
	{
		public KeyStore(string keystoreFileName, string keystorePassword) : base(keystoreFileName, keystorePassword)
		{
		}
		public KeyPairInformation[] GetKeys()
		{
			IList list = CalvoRia.BC.BaseLib.CreateArrayList(this.keys.Values);
			return CalvoRia.BC.BaseLib.ToArray<KeyPairInformation>(list);
		}
		public virtual void GenerateKeyPair(int keySize, string userId, KeyAlgorithm keyAlgorithm, string password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes)
		{
			// Passes 0 as the final argument, where the dated overload passes its day count.
			this.GenerateKeyPair(keySize, userId, keyAlgorithm.ToString(), password, this.ToString(compressionTypes), this.ToString(hashingAlgorithmTypes), this.ToString(cipherTypes), 0);
		}
		public virtual void GenerateKeyPair(int keySize, string userId, KeyAlgorithm keyAlgorithm, string password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes, DateTime validToDate)
		{
			// Days truncates toward zero, so a date 36 hours ahead gives 1, and a past date gives
			// zero or a negative count.
			TimeSpan span = validToDate.Subtract(System.DateTime.Now);
			this.GenerateKeyPair(keySize, userId, keyAlgorithm.ToString(), password, this.ToString(compressionTypes), this.ToString(hashingAlgorithmTypes), this.ToString(cipherTypes), span.Days);
		}
		/// <summary>
		/// Joins names with commas and no spaces, so two values give "A,B"; an empty array gives an
		/// empty string, and a null array throws.
		/// </summary>
		private string ToString(CompressionAlgorithm[] compressionTypes)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < compressionTypes.Length; i++)
			{
				sb.Append(compressionTypes[i].ToString());
				if (i < compressionTypes.Length - 1)
				{
					sb.Append(",");
				}
			}
			return sb.ToString();
		}
		/// <summary>
		/// Same joining rule as the compression overload.
		/// </summary>
		private string ToString(HashAlgorithm[] hashTypes)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < hashTypes.Length; i++)
			{
				sb.Append(hashTypes[i].ToString());
				if (i < hashTypes.Length - 1)
				{
					sb.Append(",");
				}
			}
			return sb.ToString();
		}
		/// <summary>
		/// Same joining rule as the compression overload.
		/// </summary>
		private string ToString(CypherAlgorithm[] types)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < types.Length; i++)
			{
				sb.Append(types[i].ToString());
				if (i < types.Length - 1)
				{
					sb.Append(",");
				}
			}
			return sb.ToString();
		}
	}
}
