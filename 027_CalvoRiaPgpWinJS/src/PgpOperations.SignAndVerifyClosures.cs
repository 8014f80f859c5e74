/*
 * Nested operation objects each hold, as fields, the inputs for one PGP sign or verify call, and
 * their ExecuteAsync or VerifyAsync method runs that call on a thread-pool task through Task.Run.
 * Each method checks the cancellation token once, at the start of the task. It then opens the
 * StorageFile inputs as .NET streams through WindowsRuntimeStorageExtensions and passes them to
 * the shared pgp object, reached through the Service or Operations reference. The streams are
 * disposed when the call returns. Callers must set every field before calling the method.
 */
#pragma warning disable 1591

namespace CalvoRia.Pgp.WinJS
{
	internal sealed partial class PgpOperations : global::CalvoRia.Pgp.WinJS.IPGPLibRTClass
	{
		private sealed partial class SignStringV3Operation
		{
			/// <summary>
			/// Yields an empty string, not a cancelled task, when the token is already cancelled;
			/// otherwise yields whatever SignStringV3 returns for the message, the key read from
			/// privateKeyFile and the password.
			/// </summary>
			public global::System.Threading.Tasks.Task<string> ExecuteAsync(global::System.Threading.CancellationToken cancellationToken)
			{
				return global::System.Threading.Tasks.Task.Run(async delegate ()
					{
						// This is the only cancellation check, so cancelling after the task has
						// started does not interrupt the file opening or the signing.
						if (cancellationToken.IsCancellationRequested)
						{
							return string.Empty;
						}
						// The key stream stays open only for the synchronous SignStringV3 call and
						// is disposed as soon as that call returns.
						using (var privateKeyStream = await global::System.IO.WindowsRuntimeStorageExtensions.OpenStreamForReadAsync(this.privateKeyFile))
						{
							return this.Operations.pgp.SignStringV3(this.message, privateKeyStream, this.privateKeyPassword);
						}
					});
			}
		}

		/// <summary>
		/// The signing key is taken from keyStore.Storage together with userId rather than from a
		/// key file.
		/// </summary>
		private sealed class FileSignOperation
		{
			public global::CalvoRia.Pgp.WinJS.PgpOperations Service;

			public global::Windows.Storage.StorageFile dataFile;

			public global::CalvoRia.Pgp.WinJS.WinRTKeyStore keyStore;

			public global::System.String userId;

			public global::System.String privateKeyPassword;

			public global::Windows.Storage.StorageFile outputFile;

			public global::System.Boolean asciiArmor;

			public global::System.Threading.Tasks.Task ExecuteAsync(global::System.Threading.CancellationToken cancellationToken)
			{
				return global::System.Threading.Tasks.Task.Run(async delegate ()
					{
						if (cancellationToken.IsCancellationRequested)
						{
							return;
						}
						using (var targetData = await global::System.IO.WindowsRuntimeStorageExtensions.OpenStreamForReadAsync(this.dataFile))
						{
							// This opens the existing output file for writing rather than creating
							// a new one, so the file's old contents are cut off before writing.
							using (var targetStream = await global::System.IO.WindowsRuntimeStorageExtensions.OpenStreamForWriteAsync(this.outputFile))
							{
								targetStream.SetLength(0);
								// The data file's name is passed alongside its contents, and
								// asciiArmor is passed through unchanged to SignStream.
								this.Service.pgp.SignStream(targetData, this.dataFile.Name, this.keyStore.Storage, this.userId, this.privateKeyPassword, targetStream, this.asciiArmor);
							}
						}
					});
			}
		}

		/// <summary>
		/// Follows the same steps as FileSignOperation but calls SignStreamV3, which also takes the
		/// key store and user id.
		/// </summary>
		private sealed class FileSignV3Operation
		{
			public global::CalvoRia.Pgp.WinJS.PgpOperations Service;

			public global::Windows.Storage.StorageFile dataFile;

			public global::CalvoRia.Pgp.WinJS.WinRTKeyStore keyStore;

			public global::System.String userId;

			public global::System.String privateKeyPassword;

			public global::Windows.Storage.StorageFile outputFile;

			public global::System.Boolean asciiArmor;

			public global::System.Threading.Tasks.Task ExecuteAsync(global::System.Threading.CancellationToken cancellationToken)
			{
				return global::System.Threading.Tasks.Task.Run(async delegate ()
					{
						if (cancellationToken.IsCancellationRequested)
						{
							return;
						}
						using (var targetData = await global::System.IO.WindowsRuntimeStorageExtensions.OpenStreamForReadAsync(this.dataFile))
						{
							using (var targetStream = await global::System.IO.WindowsRuntimeStorageExtensions.OpenStreamForWriteAsync(this.outputFile))
							{
								// Without truncating, output shorter than the previous file would
								// leave its old trailing bytes after the new data.
								targetStream.SetLength(0);
								this.Service.pgp.SignStreamV3(targetData, this.dataFile.Name, this.keyStore.Storage, this.userId, this.privateKeyPassword, targetStream, this.asciiArmor);
							}
						}
					});
			}
		}

		/// <summary>
		/// Reads the private key from privateKeyFile, so this class has no key store or user id and
		/// calls the key-stream overload of SignStreamV3.
		/// </summary>
		private sealed class FileSignWithKeyFileV3Operation
		{
			public global::CalvoRia.Pgp.WinJS.PgpOperations Service;

			public global::Windows.Storage.StorageFile dataFile;

			public global::Windows.Storage.StorageFile privateKeyFile;

			public global::System.String privateKeyPassword;

			public global::Windows.Storage.StorageFile outputFile;

			public global::System.Boolean asciiArmor;

			public global::System.Threading.Tasks.Task ExecuteAsync(global::System.Threading.CancellationToken cancellationToken)
			{
				return global::System.Threading.Tasks.Task.Run(async delegate ()
					{
						if (cancellationToken.IsCancellationRequested)
						{
							return;
						}
						// All three streams are opened before SetLength runs, so if any of them
						// fails to open, the task faults and the output file is left untouched;
						// they are disposed in reverse order.
						using (var targetData = await global::System.IO.WindowsRuntimeStorageExtensions.OpenStreamForReadAsync(this.dataFile))
						{
							using (var keyData = await global::System.IO.WindowsRuntimeStorageExtensions.OpenStreamForReadAsync(this.privateKeyFile))
							{
								using (var targetStream = await global::System.IO.WindowsRuntimeStorageExtensions.OpenStreamForWriteAsync(this.outputFile))
								{
									targetStream.SetLength(0);
									this.Service.pgp.SignStreamV3(targetData, this.dataFile.Name, keyData, this.privateKeyPassword, targetStream, this.asciiArmor);
								}
							}
						}
					});
			}
		}

		private sealed class FileVerifyOperation
		{
			public global::CalvoRia.Pgp.WinJS.PgpOperations Service;

			public global::Windows.Storage.StorageFile dataFile;

			public global::Windows.Storage.StorageFile publicKeyFile;

			public global::Windows.Storage.StorageFile outputFile;

			/// <summary>
			/// A false result can mean either that the token was cancelled before the work began or
			/// that VerifyStream itself returned false.
			/// </summary>
			public global::System.Threading.Tasks.Task<bool> VerifyAsync(global::System.Threading.CancellationToken cancellationToken)
			{
				return global::System.Threading.Tasks.Task.Run(async delegate ()
					{
						if (cancellationToken.IsCancellationRequested)
						{
							return false;
						}
						using (var targetData = await global::System.IO.WindowsRuntimeStorageExtensions.OpenStreamForReadAsync(this.dataFile))
						{
							using (var keyData = await global::System.IO.WindowsRuntimeStorageExtensions.OpenStreamForReadAsync(this.publicKeyFile))
							{
								using (var targetStream = await global::System.IO.WindowsRuntimeStorageExtensions.OpenStreamForWriteAsync(this.outputFile))
								{
									// The output file is emptied before VerifyStream writes to it,
									// even if verification then fails.
									targetStream.SetLength(0);
									// The result is returned from inside the using blocks, so all
									// three streams are disposed before the task completes with
									// it.
									return this.Service.pgp.VerifyStream(targetData, keyData, targetStream);
								}
							}
						}
					});
			}
		}

		/// <summary>
		/// Works like SignStringV3Operation but reaches pgp through Service and calls SignString.
		/// </summary>
		private sealed class SignStringOperation
		{
			public global::CalvoRia.Pgp.WinJS.PgpOperations Service;

			public global::System.String message;

			public global::Windows.Storage.StorageFile privateKeyFile;

			public global::System.String privateKeyPassword;

			public global::System.Threading.Tasks.Task<string> ExecuteAsync(global::System.Threading.CancellationToken cancellationToken)
			{
				return global::System.Threading.Tasks.Task.Run(async delegate ()
					{
						if (cancellationToken.IsCancellationRequested)
						{
							return string.Empty;
						}
						using (var privateKeyStream = await global::System.IO.WindowsRuntimeStorageExtensions.OpenStreamForReadAsync(this.privateKeyFile))
						{
							return this.Service.pgp.SignString(this.message, privateKeyStream, this.privateKeyPassword);
						}
					});
			}
		}

		private sealed partial class SignStreamRequest
		{
			public global::CalvoRia.Pgp.WinJS.PgpOperations Owner;

			public global::System.String message;

			/// <summary>
			/// Together with userId, this key store identifies the signing key, as the
			/// Service-based file operations do with theirs.
			/// </summary>
			public global::CalvoRia.Pgp.WinJS.WinRTKeyStore keyStore;

			public global::System.String userId;

			public global::System.String privateKeyPassword;
		}
	}
}
#pragma warning restore 1591
