/*
 * Async versions of the PGP sign, encrypt, decrypt-and-verify and detached-sign operations, each
 * checking selected reference arguments for null and then running the matching synchronous method
 * of the PGPLib base class on a thread-pool thread through Task.Run. Because these are async
 * methods, an ArgumentNullException from the checks is stored in the returned Task and surfaces
 * when the caller awaits it, not at the call itself. Exceptions from the synchronous work surface
 * the same way.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace CalvoRia.Pgp
{
	public partial class PGPLibAsync : PGPLib
	{
		/// <summary>
		/// The streams are read and written on a thread-pool thread, so the caller should not touch
		/// them until the returned task completes. The trailing false passed to
		/// SignAndEncryptStream is fixed, so callers of this overload cannot choose that argument.
		/// </summary>
		public async Task SignAndEncryptStreamAsync(Stream dataStream, KeyStore keyStore, long senderPrivateKeyId, string senderPrivateKeyPassword, long recipientPublicKeyId, Stream outputStream, bool asciiArmor)
		{
			if (dataStream == null)
			{
				throw new ArgumentNullException("dataStream");
			}
			if (outputStream == null)
			{
				throw new ArgumentNullException("outputStream");
			}
			if (keyStore == null)
			{
				throw new ArgumentNullException("keyStore");
			}
			await Task.Run(() => this.SignAndEncryptStream(dataStream, keyStore, senderPrivateKeyId, senderPrivateKeyPassword, recipientPublicKeyId, outputStream, asciiArmor, false));
		}

		/// <summary>
		/// The message and privateKeyPassword are passed through unchecked, and any null handling
		/// for them is left to DecryptAndVerifyString.
		/// </summary>
		public async Task<SignatureCheckResult> DecryptAndVerifyStringAsync(string message, string privateKeyFile, string privateKeyPassword, string senderPublicKeyFile)
		{
			if (privateKeyFile == null)
			{
				throw new ArgumentNullException("privateKeyFile");
			}
			if (senderPublicKeyFile == null)
			{
				throw new ArgumentNullException("senderPublicKeyFile");
			}
			return await Task.Run(() =>
			{
				// The out value is a local that is never read, so the decrypted text is discarded.
				// Callers receive only the SignatureCheckResult.
				string plainText = string.Empty;
				return this.DecryptAndVerifyString(message, privateKeyFile, privateKeyPassword, senderPublicKeyFile, out plainText);
			});
		}

		/// <summary>
		/// Unlike the file overload, this variant takes both the private key and the sender's
		/// public key from the single keyStore argument.
		/// </summary>
		public async Task<SignatureCheckResult> DecryptAndVerifyStringAsync(string message, KeyStore keyStore, string privateKeyPassword)
		{
			if (keyStore == null)
			{
				throw new ArgumentNullException("keyStore");
			}
			return await Task.Run(() =>
			{
				string plainText = string.Empty;
				// As in the file overload, plainText is dropped once DecryptAndVerifyString
				// returns, so only the check result reaches the caller.
				return this.DecryptAndVerifyString(message, keyStore, privateKeyPassword, out plainText);
			});
		}

		/// <summary>
		/// The null checks run in parameter order, so with several null arguments the exception
		/// names the first one, for example encryptedFile before privateKeyFile.
		/// </summary>
		public async Task<SignatureCheckResult> VerifyFileWithoutExtractingAsync(string encryptedFile, string privateKeyFile, string privateKeyPassword, string senderPublicKeyFile)
		{
			if (encryptedFile == null)
			{
				throw new ArgumentNullException("encryptedFile");
			}
			if (privateKeyFile == null)
			{
				throw new ArgumentNullException("privateKeyFile");
			}
			if (senderPublicKeyFile == null)
			{
				throw new ArgumentNullException("senderPublicKeyFile");
			}
			return await Task.Run(() => this.VerifyFileWithoutExtracting(encryptedFile, privateKeyFile, privateKeyPassword, senderPublicKeyFile));
		}

		public async Task<SignatureCheckResult> VerifyFileWithoutExtractingAsync(string encryptedFile, KeyStore keyStore, string privateKeyPassword)
		{
			if (encryptedFile == null)
			{
				throw new ArgumentNullException("encryptedFile");
			}
			if (keyStore == null)
			{
				throw new ArgumentNullException("keyStore");
			}
			return await Task.Run(() => this.VerifyFileWithoutExtracting(encryptedFile, keyStore, privateKeyPassword));
		}

		/// <summary>
		/// The checks run in a different order from the parameter list: with both privateKeyStream
		/// and senderPublicKeyStream null, the exception names privateKeyStream.
		/// </summary>
		public async Task<SignatureCheckResult> VerifyStreamWithoutExtractingAsync(Stream encryptedStream, Stream senderPublicKeyStream, Stream privateKeyStream, string privateKeyPassword)
		{
			if (encryptedStream == null)
			{
				throw new ArgumentNullException("encryptedStream");
			}
			if (privateKeyStream == null)
			{
				throw new ArgumentNullException("privateKeyStream");
			}
			if (senderPublicKeyStream == null)
			{
				throw new ArgumentNullException("senderPublicKeyStream");
			}
			return await Task.Run(() => this.VerifyStreamWithoutExtracting(encryptedStream, senderPublicKeyStream, privateKeyStream, privateKeyPassword));
		}

		/// <summary>
		/// The stream is consumed on a worker thread, so its position after completion is whatever
		/// VerifyStreamWithoutExtracting leaves it at.
		/// </summary>
		public async Task<SignatureCheckResult> VerifyStreamWithoutExtractingAsync(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword)
		{
			if (encryptedStream == null)
			{
				throw new ArgumentNullException("encryptedStream");
			}
			if (keyStore == null)
			{
				throw new ArgumentNullException("keyStore");
			}
			return await Task.Run(() => this.VerifyStreamWithoutExtracting(encryptedStream, keyStore, privateKeyPassword));
		}

		/// <summary>
		/// Returns the string produced by DetachedSignString. The message itself is not
		/// null-checked here.
		/// </summary>
		public async Task<string> DetachedSignStringAsync(string message, string privateKeyFile, string privateKeyPassword)
		{
			if (privateKeyFile == null)
			{
				throw new ArgumentNullException("privateKeyFile");
			}
			return await Task.Run(() => this.DetachedSignString(message, privateKeyFile, privateKeyPassword));
		}

		/// <summary>
		/// This overload and the next differ only in how the signing key is picked from keyStore:
		/// by a numeric key id here, by a string in the next.
		/// </summary>
		public async Task<string> DetachedSignStringAsync(string message, KeyStore keyStore, long keyId, string privateKeyPassword)
		{
			if (keyStore == null)
			{
				throw new ArgumentNullException("keyStore");
			}
			return await Task.Run(() => this.DetachedSignString(message, keyStore, keyId, privateKeyPassword));
		}

		/// <summary>
		/// userIdOrHexKeyId is passed through unchanged and unchecked, and DetachedSignString
		/// interprets it.
		/// </summary>
		public async Task<string> DetachedSignStringAsync(string message, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword)
		{
			if (keyStore == null)
			{
				throw new ArgumentNullException("keyStore");
			}
			return await Task.Run(() => this.DetachedSignString(message, keyStore, userIdOrHexKeyId, privateKeyPassword));
		}

		public async Task DetachedSignFileAsync(string dataFile, string privateKeyFile, string privateKeyPassword, string outputFile, bool asciiArmor)
		{
			if (dataFile == null)
			{
				throw new ArgumentNullException("dataFile");
			}
			if (privateKeyFile == null)
			{
				throw new ArgumentNullException("privateKeyFile");
			}
			if (outputFile == null)
			{
				throw new ArgumentNullException("outputFile");
			}
			// The task carries no result, and the signature is written to outputFile in armored or
			// binary form according to asciiArmor.
			await Task.Run(() => this.DetachedSignFile(dataFile, privateKeyFile, privateKeyPassword, outputFile, asciiArmor));
		}

		public async Task DetachedSignFileAsync(string dataFile, KeyStore keyStore, long keyId, string privateKeyPassword, string outputFile, bool asciiArmor)
		{
			if (dataFile == null)
			{
				throw new ArgumentNullException("dataFile");
			}
			if (keyStore == null)
			{
				throw new ArgumentNullException("keyStore");
			}
			if (outputFile == null)
			{
				throw new ArgumentNullException("outputFile");
			}
			// Same checks as the file-key overload, with keyStore checked in place of
			// privateKeyFile.
			await Task.Run(() => this.DetachedSignFile(dataFile, keyStore, keyId, privateKeyPassword, outputFile, asciiArmor));
		}
	}
}
