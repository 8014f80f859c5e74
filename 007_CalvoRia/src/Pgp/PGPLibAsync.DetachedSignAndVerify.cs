using System;
using System.Threading.Tasks;

namespace CalvoRia.Pgp
{
	/// <summary>
	/// Provides an asynchronous version of the <see cref="T:CalvoRia.Pgp.PGPLib" /> class.
	/// 
	/// It is pretending as a standalone class (so will shows up in Intellisense) however is a child class of PGPLib so all the methods are available
	/// </summary>
	public partial class PGPLibAsync : PGPLib
	{
		/// <summary>
		/// Asynchronously creates a detached signature with the data read from a file.
		/// </summary>
		/// <param name="dataFile">The data file.</param>
		/// <param name="keyStore">The key store.</param>
		/// <param name="userIdOrHexKeyId">The user id or hexadecimal key id of the required key or <c>null</c> to use the first available one.</param>
		/// <param name="privateKeyPassword">The private key password.</param>
		/// <param name="outputFile">The output file.</param>
		/// <param name="asciiArmor">if set to <c>true</c>, <paramref name="outputFile" /> will be ASCII(Radix-64) encoded.</param>
		public async Task DetachedSignFileAsync(string dataFile, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, string outputFile, bool asciiArmor)
		{
			// Because this method is async, these throws do not reach the caller directly. They
			// fault the returned task before any thread-pool work is queued, so the caller sees
			// the ArgumentNullException when the task is awaited.
			if (dataFile == null)
				throw new ArgumentNullException("dataFile");
			if (keyStore == null)
				throw new ArgumentNullException("keyStore");
			if (outputFile == null)
				throw new ArgumentNullException("outputFile");

			// The synchronous signer runs on a thread-pool thread, which keeps the calling (UI)
			// thread free. The file paths are read only there, so any file error surfaces on
			// await, not at call time.
			await Task.Run(() => DetachedSignFile(dataFile, keyStore, userIdOrHexKeyId, privateKeyPassword, outputFile, asciiArmor));
		}

		/// <summary>
		/// Asynchronously creates a detached signature with the data read from 
		/// <paramref name="dataStream" />.
		/// </summary>
		/// <param name="dataStream">The data stream.</param>
		/// <param name="privateKeyStream">The private key stream.</param>
		/// <param name="privateKeyPassword">The private key password.</param>
		/// <param name="outputStream">The output stream.</param>
		/// <param name="asciiArmor">if set to <c>true</c>, <paramref name="outputStream" /> will be ASCII(Radix-64) encoded.</param>
		public async Task DetachedSignStreamAsync(System.IO.Stream dataStream, System.IO.Stream privateKeyStream, string privateKeyPassword, System.IO.Stream outputStream, bool asciiArmor)
		{
			// Checked up front so that a null argument faults the task without queuing any
			// background work. Only the first null in this order is reported.
			if (dataStream == null)
				throw new ArgumentNullException("dataStream");
			if (privateKeyStream == null)
				throw new ArgumentNullException("privateKeyStream");
			if (outputStream == null)
				throw new ArgumentNullException("outputStream");

			// The streams are used from a thread-pool thread while the task runs. The caller must
			// not read, write or dispose any of them until the returned task completes.
			await Task.Run(() => DetachedSignStream(dataStream, privateKeyStream, privateKeyPassword, outputStream, asciiArmor));
		}

		/// <summary>
		/// Asynchronously creates a detached signature with the data read from <paramref name="dataStream" />.
		/// </summary>
		/// <param name="dataStream">The data stream.</param>
		/// <param name="keyStore">The key store.</param>
		/// <param name="keyId">The key id of the private key.</param>
		/// <param name="privateKeyPassword">The private key password.</param>
		/// <param name="outputStream">The output stream.</param>
		/// <param name="asciiArmor">if set to <c>true</c>, <paramref name="outputStream" /> will be ASCII(Radix-64) encoded.</param>
		public async Task DetachedSignStreamAsync(System.IO.Stream dataStream, KeyStore keyStore, long keyId, string privateKeyPassword, System.IO.Stream outputStream, bool asciiArmor)
		{
			// A null key store or stream faults the task before the background work starts. keyId
			// is a long, so it cannot be null and is passed on as given.
			if (dataStream == null)
				throw new ArgumentNullException("dataStream");
			if (keyStore == null)
				throw new ArgumentNullException("keyStore");
			if (outputStream == null)
				throw new ArgumentNullException("outputStream");

			// The caller must leave the streams untouched until the returned task completes,
			// because the signing reads and writes them on another thread.
			await Task.Run(() => DetachedSignStream(dataStream, keyStore, keyId, privateKeyPassword, outputStream, asciiArmor));
		}

		/// <summary>
		/// Asynchronously creates a detached signature with the data read from <paramref name="dataStream" />.
		/// </summary>
		/// <param name="dataStream">The data stream.</param>
		/// <param name="keyStore">The key store.</param>
		/// <param name="userIdOrHexKeyId">The user id or hexadecimal key id of the required key or <c>null</c> for the first encryption key in the file.</param>
		/// <param name="privateKeyPassword">The private key password.</param>
		/// <param name="outputStream">The output stream.</param>
		/// <param name="asciiArmor">if set to <c>true</c>, <paramref name="outputStream" /> will be ASCII(Radix-64) encoded.</param>
		public async Task DetachedSignStreamAsync(System.IO.Stream dataStream, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, System.IO.Stream outputStream, bool asciiArmor)
		{
			// userIdOrHexKeyId is left unchecked on purpose, since null is a documented value for
			// it.
			if (dataStream == null)
				throw new ArgumentNullException("dataStream");
			if (keyStore == null)
				throw new ArgumentNullException("keyStore");
			if (outputStream == null)
				throw new ArgumentNullException("outputStream");

			// The streams are shared with a thread-pool thread. The caller must not use or dispose
			// them until the task completes.
			await Task.Run(() => DetachedSignStream(dataStream, keyStore, userIdOrHexKeyId, privateKeyPassword, outputStream, asciiArmor));
		}

		/// <summary>
		/// Asynchronously verifies the signature of a string with the provided public key file.
		/// </summary>
		/// <param name="signedString">The signed string.</param>
		/// <param name="detachedSignature">The detached signature.</param>
		/// <param name="publicKeyFile">The public key file.</param>
		/// <returns>
		/// The result of the operation.
		/// </returns>
		public async Task<SignatureCheckResult> DetachedVerifyStringAsync(string signedString, string detachedSignature, string publicKeyFile)
		{
			// Only the key file path is checked here. signedString and detachedSignature are
			// handed to DetachedVerifyString exactly as given.
			if (publicKeyFile == null)
				throw new ArgumentNullException("publicKeyFile");

			// The verification result comes back through the awaited task. Any exception from the
			// synchronous check is rethrown at the await.
			return await Task.Run(() => DetachedVerifyString(signedString, detachedSignature, publicKeyFile));
		}

		/// <summary>
		/// Asynchronously verifies the signature of a string with the keystore provided.
		/// </summary>
		/// <param name="signedString">The signed string.</param>
		/// <param name="detachedSignature">The detached signature.</param>
		/// <param name="keyStore">The key store.</param>
		/// <returns>
		/// The result of the operation.
		/// </returns>
		public async Task<SignatureCheckResult> DetachedVerifyStringAsync(string signedString, string detachedSignature, KeyStore keyStore)
		{
			// Only the key store is checked here. The string arguments are handed on exactly as
			// given.
			if (keyStore == null)
				throw new ArgumentNullException("keyStore");

			return await Task.Run(() => DetachedVerifyString(signedString, detachedSignature, keyStore));
		}

		/// <summary>
		/// Asynchronously verifies the signature of a file with the provided public key file.
		/// </summary>
		/// <param name="dataFile">The signed file.</param>
		/// <param name="detachedSignatureFile">The detached signature file.</param>
		/// <param name="publicKeyFile">The public key file.</param>
		/// <returns>
		/// The result of the operation.
		/// </returns>
		public async Task<SignatureCheckResult> DetachedVerifyFileAsync(string dataFile, string detachedSignatureFile, string publicKeyFile)
		{
			// The checks run in this order, so when several arguments are null the one named is
			// publicKeyFile before detachedSignatureFile, not parameter order.
			if (dataFile == null)
				throw new ArgumentNullException("dataFile");
			if (publicKeyFile == null)
				throw new ArgumentNullException("publicKeyFile");
			if (detachedSignatureFile == null)
				throw new ArgumentNullException("detachedSignatureFile");

			// The files are opened and read on a thread-pool thread, so a missing file faults the
			// task rather than throwing at the call.
			return await Task.Run(() => DetachedVerifyFile(dataFile, detachedSignatureFile, publicKeyFile));
		}

		/// <summary>
		/// Asynchronously verifies the signature of a file with the keystore provided.
		/// </summary>
		/// <param name="dataFile">The signed file.</param>
		/// <param name="detachedSignatureFile">The detached signature file.</param>
		/// <param name="keyStore">The key store.</param>
		/// <returns>
		/// The result of the operation.
		/// </returns>
		public async Task<SignatureCheckResult> DetachedVerifyFileAsync(string dataFile, string detachedSignatureFile, KeyStore keyStore)
		{
			// The check order decides which null argument is reported. keyStore comes before
			// detachedSignatureFile.
			if (dataFile == null)
				throw new ArgumentNullException("dataFile");
			if (keyStore == null)
				throw new ArgumentNullException("keyStore");
			if (detachedSignatureFile == null)
				throw new ArgumentNullException("detachedSignatureFile");

			return await Task.Run(() => DetachedVerifyFile(dataFile, detachedSignatureFile, keyStore));
		}

		/// <summary>
		/// Asynchronously verifies the signature of a stream with the provided public key file.
		/// </summary>
		/// <param name="dataStream">The signed stream.</param>
		/// <param name="detachedSignatureStream">The detached signature stream.</param>
		/// <param name="publicKeyStream">The public key stream.</param>
		/// <returns>
		/// The result of the operation.
		/// </returns>
		public async Task<SignatureCheckResult> DetachedVerifyStreamAsync(System.IO.Stream dataStream, System.IO.Stream detachedSignatureStream, System.IO.Stream publicKeyStream)
		{
			// When several arguments are null, the one named follows this check order, not the
			// parameter order.
			if (dataStream == null)
				throw new ArgumentNullException("dataStream");
			if (publicKeyStream == null)
				throw new ArgumentNullException("publicKeyStream");
			if (detachedSignatureStream == null)
				throw new ArgumentNullException("detachedSignatureStream");

			// All three streams are read on a thread-pool thread. The caller must not touch or
			// dispose them until the task completes.
			return await Task.Run(() => DetachedVerifyStream(dataStream, detachedSignatureStream, publicKeyStream));
		}

		/// <summary>
		/// Asynchronously verifies the signature of a stream with the keystore provided.
		/// </summary>
		/// <param name="dataStream">The signed stream.</param>
		/// <param name="detachedSignatureStream">The detached signature stream.</param>
		/// <param name="keyStore">The key store.</param>
		/// <returns>
		/// The result of the operation.
		/// </returns>
		public async Task<SignatureCheckResult> DetachedVerifyStreamAsync(System.IO.Stream dataStream, System.IO.Stream detachedSignatureStream, KeyStore keyStore)
		{
			// Checked before any work is queued, so a null argument yields an already-faulted
			// task.
			if (dataStream == null)
				throw new ArgumentNullException("dataStream");
			if (keyStore == null)
				throw new ArgumentNullException("keyStore");
			if (detachedSignatureStream == null)
				throw new ArgumentNullException("detachedSignatureStream");

			// The streams are read on another thread. The caller must keep them open and unused
			// until the task completes.
			return await Task.Run(() => DetachedVerifyStream(dataStream, detachedSignatureStream, keyStore));
		}
	}
}
