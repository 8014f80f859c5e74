using System;
using System.IO;
using System.Threading.Tasks;
using Org.BouncyCastle.Bcpg.OpenPgp;


namespace CalvoRia.Pgp
{
    public partial class PGPLibAsync : PGPLib
	{
		/// <summary>
		/// Null checks run on the caller's thread before Task.Run, so ArgumentNullException is
		/// thrown before any background work starts; privateKeyPassword is not checked and may be
		/// null.
		/// </summary>
		public async Task<string> DecryptFile (string encryptedFile, KeyStore keyStore, string privateKeyPassword, string outputFile)
		{
			if(encryptedFile == null)
				throw new ArgumentNullException("encryptedFile");
			if(keyStore == null)
				throw new ArgumentNullException("keyStore");
			if(outputFile == null)
				throw new ArgumentNullException("outputFile");

			// The blocking base decryption runs on a thread-pool thread; any exception it throws
			// surfaces when the returned task is awaited.
			return await Task.Run(() => base.DecryptFile(encryptedFile, keyStore, privateKeyPassword, outputFile));
		}
		
		/// <summary>
		/// Decryption
		/// </summary>
		/// <param name="encryptedStream"> - the encrypted source stream</param>
		/// <param name="privateKeyStream"> - the key stream of your private key</param>
		/// <param name="privateKeyPassword"> - the password of your private key. Can be null if the key is not password encrypted</param>
		/// <param name="outputStream"> - the stream where the decrypted file will be written</param>
		public async Task<string> DecryptStream (Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword, Stream outputStream)
		{
			if (encryptedStream == null)
				throw new ArgumentNullException ("encryptedStream");
			if (privateKeyStream == null)
				throw new ArgumentNullException ("privateKeyStream");
			if (outputStream == null)
				throw new ArgumentNullException ("outputStream");

			// The streams are used from a background thread, so the caller should not read, write
			// or dispose them until the task completes.
			return await Task.Run (() => base.DecryptStream (encryptedStream, privateKeyStream, privateKeyPassword, outputStream));
		}
		
		/// <summary>
		/// Decryption
		/// </summary>
		/// <param name="encryptedStream"> - the encrypted source stream</param>
		/// <param name="keyStore"> - the keyStore containing your private key</param>
		/// <param name="privateKeyPassword"> - the password of your private key. Can be null if the default secret key is not password encrypted</param>
		/// <param name="outputStream"> - the stream where the decrypted file will be written</param>
		public async Task<string> DecryptStream (Stream encryptedStream, KeyStore keyStore, string privateKeyPassword, Stream outputStream)
		{
			if (encryptedStream == null)
				throw new ArgumentNullException ("encryptedStream");
			if (keyStore == null)
				throw new ArgumentNullException ("keyStore");
			if (outputStream == null)
				throw new ArgumentNullException ("outputStream");

			return await Task.Run (() => base.DecryptStream (encryptedStream, keyStore, privateKeyPassword, outputStream));
		}
		
		/// <summary>
		/// Only the key file is checked here; message is passed to the base routine as is,
		/// including when it is null.
		/// </summary>
		public async Task<string> SignString (string message, string privateKeyFile, string privateKeyPassword)
		{
			if (privateKeyFile == null)
				throw new ArgumentNullException ("privateKeyFile");

			return await Task.Run (() => base.SignString (message, privateKeyFile, privateKeyPassword));
		}
		
		/// <summary>
		/// The keyId overload and the userIdOrHexKeyId overload differ only in how the signing key
		/// is chosen from keyStore; both check only keyStore up front.
		/// </summary>
		public async Task<string> SignString (string message, KeyStore keyStore, long keyId, string privateKeyPassword)
		{
			if (keyStore == null)
				throw new ArgumentNullException ("keyStore");

			return await Task.Run (() => base.SignString (message, keyStore, keyId, privateKeyPassword));
		}
		
		public async Task<string> SignString (string message, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword)
		{
			if (keyStore == null)
				throw new ArgumentNullException ("keyStore");

			return await Task.Run (() => base.SignString (message, keyStore, userIdOrHexKeyId, privateKeyPassword));
		}
		
		/// <summary>
		/// The V3 variants follow the same argument checks as SignString and differ only in which
		/// base routine runs.
		/// </summary>
		public async Task<string> SignStringV3 (string message, string privateKeyFile, string privateKeyPassword)
		{
			if (privateKeyFile == null)
				throw new ArgumentNullException ("privateKeyFile");

			return await Task.Run (() => base.SignStringV3 (message, privateKeyFile, privateKeyPassword));
		}
		
		public async Task<string> SignStringV3 (string message, KeyStore keyStore, long keyId, string privateKeyPassword)
		{
			if (keyStore == null)
				throw new ArgumentNullException ("keyStore");

			return await Task.Run (() => base.SignStringV3 (message, keyStore, keyId, privateKeyPassword));
		}
		
		public async Task<string> SignStringV3 (string message, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword)
		{
			if (keyStore == null)
				throw new ArgumentNullException ("keyStore");

			return await Task.Run (() => base.SignStringV3 (message, keyStore, userIdOrHexKeyId, privateKeyPassword));
		}
		
		/// <summary>
		/// Unlike SignString, this overload checks every file path before starting, so a null path
		/// never reaches the background thread.
		/// </summary>
		public async Task SignFile (string dataFile, string privateKeyFile, string privateKeyPassword, string outputFile, bool asciiArmor)
		{
			if (dataFile == null)
				throw new ArgumentNullException ("dataFile");
			if (privateKeyFile == null)
				throw new ArgumentNullException ("privateKeyFile");
			if (outputFile == null)
				throw new ArgumentNullException ("outputFile");

			await Task.Run (() => base.SignFile (dataFile, privateKeyFile, privateKeyPassword, outputFile, asciiArmor));
		}
		
		/// <summary>
		/// No arguments are checked here, so a null dataFile, keyStore or outputFile is reported
		/// only when the task is awaited, not at the call.
		/// </summary>
		public async Task SignFile (string dataFile, KeyStore keyStore, long keyId, string privateKeyPassword, string outputFile, bool asciiArmor)
		{

			await Task.Run (() => base.SignFile (dataFile, keyStore, keyId, privateKeyPassword, outputFile, asciiArmor));
		}
	}
	
}
