using System;
using System.IO;
using System.Threading.Tasks;

namespace CalvoRia.Pgp
{
	public partial class PGPLibAsync : PGPLib
	{
		/////////////////////////////////////////
		//// Async Operations
		//////////////////////////////////////////////

		#region signFileAsync

		/// <summary>
		/// Creates a version 3 signature for a stream using a private key from a key store
		/// and writes the result to the output stream
		/// </summary>
		/// <param name="dataStream">the stream to sign</param>
		/// <param name="keyStore">the key store holding the private key</param>
		/// <param name="userIdOrHexKeyId">user id or hexadecimal key id of the private key</param>
		/// <param name="privateKeyPassword">private key password</param>
		/// <param name="outputStream">where the signed data is written</param>
		/// <param name="asciiArmor">whether the output is ASCII armored</param>
		public async Task SignStreamV3Async(Stream dataStream, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, Stream outputStream, bool asciiArmor)
		{
			// The null checks run before Task.Run, so a missing argument throws while the method
			// runs synchronously up to its first await and faults the returned task before any
			// background work is queued; the key id string and password are passed through
			// unchecked.
			if (dataStream == null) throw new ArgumentNullException("dataStream");
			if (keyStore == null) throw new ArgumentNullException("keyStore");
			if (outputStream == null) throw new ArgumentNullException("outputStream");

			// The blocking base call runs on a thread-pool thread so the caller's thread, such as
			// the UI thread, is not held during signing; exceptions from the base call surface
			// when the returned task is awaited.
			await Task.Run(() => 
			{
				// defaultFileNameLabel is passed as the file name for the signed data because a
				// stream carries no name of its own.
				base.SignStreamV3(dataStream, defaultFileNameLabel, keyStore, userIdOrHexKeyId, privateKeyPassword, outputStream, asciiArmor);
			});
		}

		/// <summary>
		/// Signs with the private key read from privateKeyStream; the key stream is read on the
		/// background thread, so it must stay open and unused by the caller until the task
		/// completes.
		/// </summary>
		public async Task SignStreamAsync(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, Stream outputStream, bool asciiArmor)
		{
			if (dataStream == null) throw new ArgumentNullException("dataStream");
			if (privateKeyStream == null) throw new ArgumentNullException("privateKeyStream");
			if (outputStream == null) throw new ArgumentNullException("outputStream");

			await Task.Run(() =>
			{
				base.SignStream(dataStream, defaultFileNameLabel, privateKeyStream, privateKeyPassword, outputStream, asciiArmor);
			});
		}

        /// <summary>
        /// Selects the signing key from the key store by its numeric key id; only the stream and
        /// store references are checked for null.
        /// </summary>
        public async Task SignStreamAsync(Stream dataStream, KeyStore keyStore, long keyId, string privateKeyPassword, Stream outputStream, bool asciiArmor)
		{
			if (dataStream == null) throw new ArgumentNullException("dataStream");
			if (keyStore == null) throw new ArgumentNullException("keyStore");
			if (outputStream == null) throw new ArgumentNullException("outputStream");

			await Task.Run(() =>
			{
				base.SignStream(dataStream, defaultFileNameLabel, keyStore, keyId, privateKeyPassword, outputStream, asciiArmor);
			});
		}

		/// <summary>
		/// Selects the signing key by user id or hexadecimal key id; that string is passed on
		/// unchecked.
		/// </summary>
		public async Task SignStreamAsync(Stream dataStream, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, Stream outputStream, bool asciiArmor)
		{
			if (dataStream == null) throw new ArgumentNullException("dataStream");
			if (keyStore == null) throw new ArgumentNullException("keyStore");
			if (outputStream == null) throw new ArgumentNullException("outputStream");

			await Task.Run(() =>
			{
				base.SignStream(dataStream, defaultFileNameLabel, keyStore, userIdOrHexKeyId, privateKeyPassword, outputStream, asciiArmor);
			});
		}


		#endregion

		#region clearSignText

		/// <summary>
		/// Only the key file path is checked here; a null message is handed to the base call on the
		/// background thread, so any error it raises surfaces when the task is awaited rather than
		/// at the call.
		/// </summary>
		public async Task<string> ClearSignStringAsync(string message, string privateKeyFile, string privateKeyPassword, HashAlgorithm hashAlgorithm)
		{
			if (privateKeyFile == null) throw new ArgumentNullException("privateKeyFile");

			return await Task.Run(() => 
			{
				// The clear-signed text produced by the base call becomes the result of the
				// awaited task.
				return base.ClearSignString(message, privateKeyFile, privateKeyPassword, hashAlgorithm);
			});

		}

		/// <summary>
		/// Clear-signs the message with the key store entry matching the numeric key id.
		/// </summary>
		public async Task<string> ClearSignStringAsync(string message, KeyStore keyStore, long keyId, string privateKeyPassword, HashAlgorithm hashAlgorithm)
		{
			if (keyStore == null) throw new ArgumentNullException("keyStore");

			return await Task.Run(() =>
			{
				return base.ClearSignString(message, keyStore, keyId, privateKeyPassword, hashAlgorithm);
			});		
		}

		/// <summary>
		/// Clear-signs the message with the key store entry matching the user id or hexadecimal key
		/// id.
		/// </summary>
		public async Task<string> ClearSignStringAsync(string message, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, HashAlgorithm hashAlgorithm)
		{
			if (keyStore == null) throw new ArgumentNullException("keyStore");

			return await Task.Run(() =>
			{
				return base.ClearSignString(message, keyStore, userIdOrHexKeyId, privateKeyPassword, hashAlgorithm);
			});
		}
		#endregion

		#region clear-sign file
		/// <summary>
		/// Create clear-signature for a file and save the output to another file 
		/// using a private key store file and its password
		/// </summary>
		/// <param name="dataFile">the file to sign</param>
		/// <param name="privateKeyFile">key ring file path</param>
		/// <param name="privateKeyPassword">key ring password</param>
		/// <param name="hashAlgorithm">hash algorithm such as SHA-256</param>
		/// <param name="outputFile">result file path</param>
		public async Task ClearSignFileAsync(String dataFile, String privateKeyFile, String privateKeyPassword, HashAlgorithm hashAlgorithm, String outputFile)
		{
			if (dataFile == null) throw new ArgumentNullException("dataFile");
			if (privateKeyFile == null) throw new ArgumentNullException("privateKeyFile");
			if (outputFile == null) throw new ArgumentNullException("outputFile");

			// The file reads and writes happen on the background thread, so the data and output
			// files should not be touched by the caller until the returned task completes.
			await Task.Run(() => 
			{
				base.ClearSignFile(dataFile, privateKeyFile, privateKeyPassword, hashAlgorithm, outputFile);
			});
		}
		#endregion

		#region clear-sign streams

        /// <summary>
        /// Create clear-signature for a stream using a private key from a key store and
        /// write the result to an already opened stream.
        /// Both streams must be already opened and will be left open.
        /// </summary>
        /// <param name="dataStream">the stream to sign</param>
        /// <param name="keyStore">the already opened key store</param>
        /// <param name="keyId">key id of the private key</param>
        /// <param name="privateKeyPassword">key ring password</param>
        /// <param name="hashAlgorithm">hash algorithm such as SHA-256</param>
        /// <param name="outputStream">where the clear-signed stream to be written</param>
        public async Task ClearSignStreamAsync(Stream dataStream, KeyStore keyStore, long keyId, String privateKeyPassword, HashAlgorithm hashAlgorithm, Stream outputStream)
		{
			if (dataStream == null) throw new ArgumentNullException("dataStream");
			if (keyStore == null) throw new ArgumentNullException("keyStore");
			if (outputStream == null) throw new ArgumentNullException("outputStream");
			
			// The streams are read and written on another thread while the caller continues, so
			// the caller must not use or dispose them until the returned task completes.
			await Task.Run(() => 
			{
				base.ClearSignStream(dataStream, keyStore, keyId, privateKeyPassword, hashAlgorithm, outputStream);
			});
		}
		
		/// <summary>
		/// Create clear-signature for a stream using a private key stream and
		/// write the result to an already opened stream.
		/// Both streams must be already opened and will be left open.
		/// </summary>
        /// <param name="dataStream">the stream to sign</param>
        /// <param name="privateKeyStream">the already opened private key stream</param>
        /// <param name="privateKeyPassword">key ring password</param>
        /// <param name="hashAlgorithm">hash algorithm such as SHA-256</param>
        /// <param name="outputStream">where the clear-signed stream to be written</param>
		public async Task ClearSignStreamAsync(Stream dataStream, Stream privateKeyStream, String privateKeyPassword, HashAlgorithm hashAlgorithm, Stream outputStream)
		{
			if (dataStream == null) throw new ArgumentNullException("dataStream");
			if (privateKeyStream == null) throw new ArgumentNullException("privateKeyStream");
			if (outputStream == null) throw new ArgumentNullException("outputStream");
				
			// The key stream is also read on the background thread and must stay open until the
			// task completes, like the data and output streams.
			await Task.Run(() => 
			{	
				base.ClearSignStream(dataStream, privateKeyStream, privateKeyPassword, hashAlgorithm, outputStream);
			});
		}
		
		/// <summary>
		/// Create clear-signature for a stream using a private key from a key store and
		/// write the result to an already opened stream.
		/// Both streams must be already opened and will be left open.
		/// </summary>
        /// <param name="dataStream">the stream to sign</param>
        /// <param name="keyStore">the already opened key store</param>
        /// <param name="userIdOrHexKeyId">user id or hexadecimal key id of the private key</param>
        /// <param name="privateKeyPassword">key ring password</param>
        /// <param name="hashAlgorithm">hash algorithm such as SHA-256</param>
        /// <param name="outputStream">where the clear-signed stream to be written</param>
		public async Task ClearSignStreamAsync(Stream dataStream, KeyStore keyStore, string userIdOrHexKeyId, String privateKeyPassword, HashAlgorithm hashAlgorithm, Stream outputStream)
		{
			if (dataStream == null) throw new ArgumentNullException("dataStream");
			if (keyStore == null) throw new ArgumentNullException("keyStore");
			if (outputStream == null) throw new ArgumentNullException("outputStream");

			// Selects the signing key by user id or hexadecimal key id; that string and the
			// password are passed on unchecked.
			await Task.Run(() => 
			{
				base.ClearSignStream(dataStream, keyStore, userIdOrHexKeyId, privateKeyPassword, hashAlgorithm, outputStream);
			});
		}

		#endregion
	}
}
