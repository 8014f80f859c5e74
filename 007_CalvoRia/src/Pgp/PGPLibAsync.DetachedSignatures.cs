using System;
using System.Linq;
using System.Threading.Tasks;
using System.IO;

namespace CalvoRia.Pgp
{
	/// <summary>
	/// A wrapper over PGPLib exposing async methods. <b>Documentation on PGPLib and it's methods can be found on the base class.</b>
	/// </summary>
	/// <seealso cref="CalvoRia.Pgp.PGPLib"/>
	public partial class PGPLibAsync: PGPLib
	{
		/// <summary>
		/// Signs some text message with some of the private keys present in the supplied KeyStore.
		/// You can sign with a subkey by supplying its parent hex key id.
		/// 
		/// <para>In case more than one private key is found - the first one is selected.
		/// 
		/// If the selected private key is password protected - the supplied password is used to unlock the key.
		/// If the key could not be unlocked - Exception is thrown.</para>
		/// </summary>
		/// <returns>An async task returning the signed message.</returns>
		/// <param name="message">The plaintext message</param>
		/// <param name="keyStore">The KeyStore that holds the signing key</param>
		/// <param name="userIdOrHexKeyId">The id of the key owner/signer, or the hex key id</param>
		/// <param name="privateKeyPassword">The password of the signing key</param>
		public async Task<string> DetachedSignStringAsync(string message, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword)
		{
			// The work runs on a thread-pool thread through Task.Run, so the calling thread, often
			// the UI thread, is not blocked while the key is unlocked and the message signed. Any
			// exception thrown inside, including the null check below, is not raised at the call
			// itself: it faults the returned task and is rethrown only when the caller awaits it.
			return await Task.Run (() => {
			
				// This check runs on the background thread, so a null keyStore shows up as a
				// faulted task rather than an immediate throw.
				if (keyStore == null) {
					throw new ArgumentNullException ("keyStore");
				}
			
				// The base prefix calls the synchronous PGPLib method directly, so the work stays
				// synchronous inside Task.Run even if a derived class overrides
				// DetachedSignString.
				return base.DetachedSignString (message, keyStore, userIdOrHexKeyId, privateKeyPassword);
			});
		}
		
		/// <summary>
		/// Detached sign the contents of a file and output the detached signature to a target file. Uses the first private key in the file.
		/// The password protected key is unlocked with the supplied privateKeyPassword.
		/// In case more than one private key is found in the file - the first one is used.
		/// </summary>
		/// <returns>An async task that can be awaited.</returns>
		/// <param name="dataFile">The actual message, raw bytes</param>
		/// <param name="privateKeyFile">Private key file, in which search for a key.</param>
		/// <param name="privateKeyPassword">The private key's password</param>
		/// <param name="outputFile">The detached signature, raw bytes</param>
		/// <param name="asciiArmor">Whether or not to ASCII armor the output file</param>
		public async Task DetachedSignFileAsync (string dataFile, string privateKeyFile, string privateKeyPassword, string outputFile, bool asciiArmor)
		{
			// There is no null check here, so any argument validation is left entirely to the
			// synchronous base method, and its exceptions reach the caller through the awaited
			// task.
			await Task.Run (() => {
				
				base.DetachedSignFile (dataFile, privateKeyFile, privateKeyPassword, outputFile, asciiArmor);
				
			});
		}

		
		/// <summary>
		/// Detached sign the contents of a file and output the detached signature to a target file. Uses a private key with this UserId or calculated hex keyId takes precedence.
		/// The password protected key is unlocked with the supplied privateKeyPassword.
		/// 
		/// <para>This methods comes with an async task that can be awaited.</para>
		/// </summary>
		/// <returns>An async task that can be awaited.</returns>
		/// <param name="dataFile">The actual message, raw bytes</param>
		/// <param name="keyStore">KeyStore, which contains the needed private key.</param>
		/// <param name="keyId">Id of a needed private key, in decimal</param>
		/// <param name="privateKeyPassword">The private key's password</param>
		/// <param name="outputFile">The detached signature, raw bytes</param>
		/// <param name="asciiArmor">Whether or not to ASCII armor the output file</param>
		public async Task DetachedSignFileAsync (string dataFile, KeyStore keyStore, long keyId, string privateKeyPassword, string outputFile, bool asciiArmor)
		{
			// The keyId overload and the userIdOrHexKeyId overload below both sign a file from a
			// KeyStore, and differ only in how the signing key is selected.
			await Task.Run (() => {
				if (keyStore == null) {
					throw new ArgumentNullException ("keyStore");
				}
				// The keyId is passed through as a long, with no conversion from or to hex.
				base.DetachedSignFile (dataFile, keyStore, keyId, privateKeyPassword, outputFile, asciiArmor);
			});
		}

		
		/// <summary>
		/// Detached sign the contents of a file and output the detached signature to a target file. Uses a private key with this UserId.
		/// The password-protected private key is unlocked with the supplied privateKeyPassword.
		/// 
		/// <para>This methods comes with an async task that can be awaited.</para>
		/// </summary>
		/// <returns>An async task that can be awaited.</returns>
		/// <param name="dataFile">The actual message, raw bytes</param>
		/// <param name="keyStore">KeyStore, which contains the needed private key.</param>
		/// <param name="userIdOrHexKeyId">UserId of a needed private key or it's 64 bit Key ID as a HEX string for short Key IDs - 16 chars long</param>
		/// <param name="privateKeyPassword">The private key's password</param>
		/// <param name="outputFile">The detached signature, raw bytes</param>
		/// <param name="asciiArmor">Whether or not to ASCII armor the output file</param>
		public async Task DetachedSignFileAsync (string dataFile, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, string outputFile, bool asciiArmor)
		{
			await Task.Run (() => {
				if (keyStore == null) {
					throw new ArgumentNullException ("keyStore");
				}
				base.DetachedSignFile (dataFile, keyStore, userIdOrHexKeyId, privateKeyPassword, outputFile, asciiArmor);
			});
		}

		
		/// <summary>
		/// Detached sign the contents from an stream and output the detached signature to a target stream. Uses the first private key available in the PGP key data.
		/// 
		/// <para>This methods comes with an async task that can be awaited.</para>
		/// </summary>
		/// <returns>An async task that can be awaited.</returns>
		/// <param name="dataStream">Stream with the actual message from which to read</param>
		/// <param name="privateKeyStream">Stream containing the private key to use as sign the data</param>
		/// <param name="privateKeyPassword">Password for the private key in the provided stream.</param>
		/// <param name="outputStream">Stream to which to output the detached signature, raw bytes</param>
		/// <param name="asciiArmor">Whether or not to ASCII armor the output stream</param>
		public async Task DetachedSignStreamAsync (Stream dataStream, Stream privateKeyStream, string privateKeyPassword, Stream outputStream, bool asciiArmor)
		{
			// The streams are used on a background thread until the task completes. The caller
			// should not read, write, seek or dispose any of them before awaiting the task, or
			// both threads would work on the same stream position.
			await Task.Run (() => {
				
				// The checks run in a fixed order, so when several arguments are null, only the
				// first null one in this order is reported.
				if (dataStream == null) {
					throw new ArgumentNullException ("dataStream");
				}
				if (privateKeyStream == null) {
					throw new ArgumentNullException ("publicKey");
				}
				if (outputStream == null) {
					throw new ArgumentNullException ("encryptedStream");
				}
				
				// The streams are not disposed here, so the caller still owns them and must close
				// them after the await.
				base.DetachedSignStream (dataStream, privateKeyStream, privateKeyPassword, outputStream, asciiArmor);
			});
		}

		
		/// <summary>
		/// Detached sign the contents from an stream and output the detached signature to a target stream. Uses a private key with this UserId or calculated hex keyId takes precedence.
		/// 
		/// <para>This methods comes with an async task that can be awaited.</para>
		/// </summary>
		/// <returns>An async task that can be awaited.</returns>
		/// <param name="dataStream">Stream with the actual message from which to read</param>
		/// <param name="keyStore">KeyStore, which contains the needed private key.</param>
		/// <param name="keyId">Id of a needed private key, in decimal.</param>
		/// <param name="privateKeyPassword">Password for the private key in the provided stream.</param>
		/// <param name="outputStream">Stream to which to output the detached signature, raw bytes</param>
		/// <param name="asciiArmor">Whether or not to ASCII armor the output stream</param>
		public async Task DetachedSignStreamAsync (Stream dataStream, KeyStore keyStore, long keyId, string privateKeyPassword, Stream outputStream, bool asciiArmor)
		{
			// As with the other stream overloads, all three arguments are checked before any
			// signing starts, so a null argument leaves outputStream untouched.
			await Task.Run (() => {
				if (dataStream == null) {
					throw new ArgumentNullException ("dataStream");
				}
				if (keyStore == null) {
					throw new ArgumentNullException ("keyStore");
				}
				if (outputStream == null) {
					throw new ArgumentNullException ("encryptedStream");
				}
			
				// outputStream receives only the detached signature and never the data itself.
				// With asciiArmor set, the signature is written as armored text instead of raw
				// bytes.
				base.DetachedSignStream (dataStream, keyStore, keyId, privateKeyPassword, outputStream, asciiArmor);
			});
		}

		
		/// <summary>
		/// Detached sign the contents from an stream and output the detached signature to a target stream. Uses a private key with this UserId.
		/// 
		/// <para>This methods comes with an async task that can be awaited.</para>
		/// </summary>
		/// <returns>An async task that can be awaited.</returns>
		/// <param name="dataStream">Stream with the actual message from which to read</param>
		/// <param name="keyStore">KeyStore, which contains the needed private key.</param>
		/// <param name="userIdOrHexKeyId">UserId of a needed private key or it's 64 bit Key ID as a HEX string for short Key IDs - 16 chars long</param>
		/// <param name="privateKeyPassword">Password for the private key in the provided stream.</param>
		/// <param name="outputStream">Stream to which to output the detached signature, raw bytes</param>
		/// <param name="asciiArmor">Whether or not to ASCII armor the output stream</param>
		public async Task DetachedSignStreamAsync (Stream dataStream, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, Stream outputStream, bool asciiArmor)
		{
			// This overload selects the signing key by user id or hex key id, unlike the keyId
			// overload above. The null checks are the same.
			await Task.Run (() => {
				if (dataStream == null) {
					throw new ArgumentNullException ("dataStream");
				}
				if (keyStore == null) {
					throw new ArgumentNullException ("keyStore");
				}
				if (outputStream == null) {
					throw new ArgumentNullException ("encryptedStream");
				}
				base.DetachedSignStream (dataStream, keyStore, userIdOrHexKeyId, privateKeyPassword, outputStream, asciiArmor);
			});
		}
		
		/// <summary>
		/// Verifies if a string has been signed with a matching private key. <b>Uses whichever public key is first in the file.</b>
		/// 
		/// <para>This methods comes with an async task that can be awaited.</para>
		/// </summary>
		/// <returns>An async task that can be awaited returning an PGPSignatureCheckResult.</returns>
		/// <param name="signedString">String to check</param>
		/// <param name="detachedSignature">The detached signature</param>
		/// <param name="publicKeyFile">File with public keys. <b>THE FIRST ONE WILL BE USED.</b></param>
		public async Task<SignatureCheckResult> DetachedVerifyStringAsync (string signedString, string detachedSignature, string publicKeyFile)
		{
			// There is no argument check here, so a null input is handled only by the synchronous
			// base method, and any exception it throws arrives through the awaited task.
			return await Task.Run (() => {
				return base.DetachedVerifyString (signedString, detachedSignature, publicKeyFile);
			});
		}

		
		/// <summary>
		/// Verifies if a string has been signed with a corresponding private key to one of the public keys
		/// stored in the provided KeyStore.
		/// 
		/// <para>This methods comes with an async task that can be awaited.</para>
		/// </summary>
		/// <returns>An async task that can be awaited returning an PGPSignatureCheckResult.</returns>
		/// <param name="signedString">String to check</param>
		/// <param name="detachedSignature">The detached signature</param>
		/// <param name="keyStore">KeyStore containing the public keys to check against.</param>
		public async Task<SignatureCheckResult> DetachedVerifyStringAsync (string signedString, string detachedSignature, KeyStore keyStore)
		{
			// The KeyStore is used on the background thread, so changing it while this task is
			// running means two threads work on it at the same time.
			return await Task.Run (() => {
				
				return base.DetachedVerifyString (signedString, detachedSignature, keyStore);
				
				});
		}

		
		/// <summary>
		/// Verifies the detached signature of a file with the first public key stored in the supplied public key file.
		/// 
		/// <para>This methods comes with an async task that can be awaited.</para>
		/// </summary>
		/// <returns>An async task that can be awaited returning an PGPSignatureCheckResult.</returns>
		/// <param name="dataFile">File that has been signed</param>
		/// <param name="detachedSignatureFile">The file which contains the detached signature</param>
		/// <param name="publicKeyFile">The file were the public keys are stored</param>
		public async Task<SignatureCheckResult> DetachedVerifyFileAsync (string dataFile, string detachedSignatureFile, string publicKeyFile)
		{
			// The verification result is returned as the task's value. Only an exception, not a
			// failed signature match, would fault the task, and only as far as the base method
			// separates the two.
			return await Task.Run (() => {
				return base.DetachedVerifyFile (dataFile, detachedSignatureFile, publicKeyFile);
			});
		}

		
		/// <summary>
		/// Verifies the detached signature of a file searching for a matching private key in the provided KeyStore.
		/// 
		/// <para>This methods comes with an async task that can be awaited.</para>
		/// </summary>
		/// <returns>An async task that can be awaited returning an PGPSignatureCheckResult.</returns>
		/// <param name="dataFile">File that has been signed</param>
		/// <param name="keyStore">KeyStore containing the public keys for which to check against.</param>
		/// <param name="detachedSignatureFile">The file which contains the detached signature</param>
		public async Task<SignatureCheckResult> DetachedVerifyFileAsync (string dataFile, string detachedSignatureFile, KeyStore keyStore)
		{
			// The parameter order here is data file, then signature file, then key source, the
			// same as in the file-based overload above.
			return await Task.Run (() => {
				return base.DetachedVerifyFile (dataFile, detachedSignatureFile, keyStore);
			});
		}

		
		/// <summary>
		/// Verifies the detached signature of a stream with the first public key stored in the supplied public key data.
		/// 
		/// <para>This methods comes with an async task that can be awaited.</para>
		/// </summary>
		/// <returns>An async task that can be awaited returning an PGPSignatureCheckResult.</returns>
		/// <param name="dataStream">A stream with the data that has been signed</param>
		/// <param name="detachedSignatureStream">A stream with the detached signature which to check</param>
		/// <param name="publicKeyStream">A stream containing the public keys which to use to verify the detached signature.</param>
		public async Task<SignatureCheckResult> DetachedVerifyStreamAsync (Stream dataStream, Stream detachedSignatureStream, Stream publicKeyStream)
		{
			// All three streams are read on the background thread. The caller must leave them
			// alone until the task completes.
			return await Task.Run (() => {
				
				// This order of checks decides which ArgumentNullException is reported when more
				// than one stream is null.
				if (dataStream == null) {
					throw new ArgumentNullException ("dataStream");
				}
				if (publicKeyStream == null) {
					throw new ArgumentNullException ("publicKeyStream");
				}
				if (detachedSignatureStream == null) {
					throw new ArgumentNullException ("detachedSignatureStream");
				}
		
				// Streams are passed straight through without rewinding. Any position the caller
				// has already advanced is where reading begins.
				return base.DetachedVerifyStream (dataStream, detachedSignatureStream, publicKeyStream);
			});
		}

		
		/// <summary>
		/// Verifies the detached signature of a stream with the first public key stored in the supplied KeyStore object.
		/// 
		/// <para>This methods comes with an async task that can be awaited.</para>
		/// </summary>
		/// <returns>An async task that can be awaited returning an PGPSignatureCheckResult.</returns>
		/// <param name="dataStream">A stream with the data that has been signed</param>
		/// <param name="keyStore">A KeyStore containing the public key to be used to verify the detached signature.</param>
		/// <param name="detachedSignatureStream">A stream with the detached signature which to check</param>
		public async Task<SignatureCheckResult> DetachedVerifyStreamAsync (Stream dataStream, Stream detachedSignatureStream, KeyStore keyStore)
		{
			// The result of the check comes back as the value of the task once the base
			// verification has finished.
			return await Task.Run (() => {
				
				if (dataStream == null) {
					throw new ArgumentNullException ("dataStream");
				}
				if (keyStore == null) {
					throw new ArgumentNullException ("keyStore");
				}
				if (detachedSignatureStream == null) {
					throw new ArgumentNullException ("detachedSignatureStream");
				}
				return base.DetachedVerifyStream (dataStream, detachedSignatureStream, keyStore);
				
			});
		}
		
		#pragma warning restore 1591
	}
}
