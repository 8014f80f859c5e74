/*
 * Wraps the library's PGP sign-and-encrypt and signature-verify calls as Windows Runtime async
 * operations. Each public method builds its IAsyncOperation or IAsyncAction with AsyncInfo.Run
 * around a Task.Run body and checks the cancellation token once before starting. It then opens any
 * StorageFile arguments as streams, hands them to the shared pgp field and disposes them when that
 * call returns. Key-store variants pass keyStore.Storage and user ids instead of opening key
 * files. Cancellation is observed only before the work begins, and a started pgp call runs to
 * completion.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;

namespace CalvoRia.Pgp.WinRT {
	public sealed partial class PgpLibrary : IPGPLibRTClass {
		#region Sign And Encrypt methods
		/// <summary>
		/// A cancelled request completes with an empty string, and both key files stay open only
		/// for the duration of the synchronous V3 call.
		/// </summary>
		public IAsyncOperation<string> SignAndEncryptStringWithKey(string message, StorageFile senderPrivateKeyFile, string senderPrivateKeyPassword, StorageFile recipientPublicKeyFile) {
			return AsyncInfo.Run<string>(cancellationToken => Task.Run<string>(async () => {
				if (cancellationToken.IsCancellationRequested) {
					return string.Empty;
				}

				using (Stream senderKeyStream = await senderPrivateKeyFile.OpenStreamForReadAsync())
				using (Stream recipientPublicKeyStream = await recipientPublicKeyFile.OpenStreamForReadAsync()) {
					return this.pgp.SignAndEncryptStringV3(message, senderKeyStream, senderPrivateKeyPassword, recipientPublicKeyStream);
				}

			}));
		}

		public IAsyncOperation<string> SignAndEncryptStringWithKeyStore(string message, KeyStoreRT2 keyStore, string senderUserId, string senderPrivateKeyPassword, string recipientUserId) {
			return AsyncInfo.Run<string>(cancellationToken => Task.Run<string>(() => {
				// There is no await here, so the body runs synchronously on the pool thread. The
				// sender and recipient keys are located in keyStore.Storage by user id.
				return !cancellationToken.IsCancellationRequested ? this.pgp.SignAndEncryptStringV3(message, keyStore.Storage, senderUserId, senderPrivateKeyPassword, recipientUserId) : string.Empty;
			}));
		}

		public IAsyncAction SignAndEncryptFileWithKey(StorageFile dataFile, StorageFile senderPrivateKeyFile, string senderPrivateKeyPassword, StorageFile recipientPublicKeyFile, StorageFile outputFile, Boolean asciiArmor) {
			return AsyncInfo.Run(cancellationToken => Task.Run(async () => {
				if (cancellationToken.IsCancellationRequested) {
					return;
				}

				using (Stream dataStream = await dataFile.OpenStreamForReadAsync())
				using (Stream senderKeyStream = await senderPrivateKeyFile.OpenStreamForReadAsync())
				using (Stream recipientPublicKeyStream = await recipientPublicKeyFile.OpenStreamForReadAsync())
				using (Stream outputStream = await outputFile.OpenStreamForWriteAsync()) {
					// Opening a file for writing does not truncate it. Resetting the length first
					// stops a shorter result from leaving trailing bytes of the file's old
					// contents.
					outputStream.SetLength(0);
					// Only the input file's name, not its full path, is passed along with the data
					// stream.
					this.pgp.SignAndEncryptStreamV3(dataStream, dataFile.Name, senderKeyStream, senderPrivateKeyPassword, recipientPublicKeyStream, outputStream, asciiArmor);
				}

			}));
		}

		public IAsyncAction SignAndEncryptFileWithKeyStore(StorageFile dataFile, StorageFile outputFile, KeyStoreRT2 keyStore, string senderUserId, string senderPrivateKeyPassword, string recipientUserId, Boolean asciiArmor) {
			return AsyncInfo.Run(cancellationToken => Task.Run(async () => {
				if (cancellationToken.IsCancellationRequested) {
					return;
				}
				using (Stream dataStream = await dataFile.OpenStreamForReadAsync())
				using (Stream outputStream = await outputFile.OpenStreamForWriteAsync()) {
					// This truncation is needed for the same reason as in
					// SignAndEncryptFileWithKey, since an existing output file may be longer than
					// the new result.
					outputStream.SetLength(0);
					this.pgp.SignAndEncryptStreamV3(dataStream, dataFile.Name, keyStore.Storage, senderUserId, senderPrivateKeyPassword, recipientUserId, outputStream, asciiArmor);
				}
			}));
		}

		public IAsyncAction SignAndEncryptFile(StorageFile dataFile, StorageFile senderPrivateKeyFile, string senderPrivateKeyPassword, StorageFile recipientPublicKeyFile, StorageFile outputFile, Boolean asciiArmor) {
			return AsyncInfo.Run(cancellationToken => Task.Run(async () => {
				if (cancellationToken.IsCancellationRequested) {
					return;
				}

				using (Stream dataStream = await dataFile.OpenStreamForReadAsync())
				using (Stream senderKeyStream = await senderPrivateKeyFile.OpenStreamForReadAsync())
				using (Stream recipientPublicKeyStream = await recipientPublicKeyFile.OpenStreamForReadAsync())
				using (Stream outputStream = await outputFile.OpenStreamForWriteAsync()) {
					outputStream.SetLength(0);
					// Unlike SignAndEncryptFileWithKey, this calls the non-V3 SignAndEncryptStream
					// and also passes the instance's withIntegrityCheck setting.
					this.pgp.SignAndEncryptStream(dataStream, dataFile.Name, senderKeyStream, senderPrivateKeyPassword, recipientPublicKeyStream, outputStream, asciiArmor, this.withIntegrityCheck);
				}

			}));
		}
		#endregion
		#region Decrypt and Verify methods
		public IAsyncOperation<SignatureVerificationResult> VerifyStringWithKey(String signedString, StorageFile publicKeyFile) {
			return AsyncInfo.Run<SignatureVerificationResult>(cancellationToken => Task.Run<SignatureVerificationResult>(async () => {
				if (cancellationToken.IsCancellationRequested) {
					// Cancellation before the work starts is reported the same way as a failed
					// check: false with an empty message.
					return new SignatureVerificationResult(false, String.Empty);
				}

				using (Stream publicKeyStream = await publicKeyFile.OpenStreamForReadAsync()) {
					// The verification outcome and the accompanying text are copied unchanged into
					// the result.
					String msg;
					var result = this.pgp.VerifyString(signedString, publicKeyStream, out msg);
					return new SignatureVerificationResult(result, msg);
				}
			}));
		}

		public IAsyncOperation<SignatureVerificationResult> VerifyStringWithKeyStore(String signedString, KeyStoreRT2 keyStore) {
			// This follows the same flow as VerifyStringWithKey, but keys come from
			// keyStore.Storage. No file is opened, so the body needs no await.
			return AsyncInfo.Run<SignatureVerificationResult>(cancellationToken => Task.Run<SignatureVerificationResult>(() => {
				if (cancellationToken.IsCancellationRequested) {
					return new SignatureVerificationResult(false, String.Empty);
				}

				String msg;
				var result = this.pgp.VerifyString(signedString, keyStore.Storage, out msg);

				return new SignatureVerificationResult(result, msg);
			}));
		}
		#endregion
	}
}
