/*
 * Decrypts a password-protected file asynchronously, and decrypts a string with a key store on a
 * worker thread. Each returns an empty string if cancellation was already requested before any
 * work starts. The file path moves through numbered states: it opens the encrypted input, then
 * opens the output, empties the output, runs the password decryption and disposes both streams.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace CalvoRia.Pgp.WinJS
{
	internal sealed partial class PgpOperations : IPGPLibRTClass
	{
		private sealed partial class DecryptFilePBEOperation
		{
			internal sealed partial class DecryptFileWithPasswordClosure
			{
				internal partial struct DecryptFileStateMachine : IAsyncStateMachine
				{
					void IAsyncStateMachine.MoveNext()
					{
						// This flag is cleared just before suspending on the output open, so the
						// finally blocks leave EncryptedStream open while the await is pending.
						bool disposeStreams = true;
						string result;
						try
						{
							// State 1 means resuming after the output open, so the input stream is
							// already held in EncryptedStream and the read step is skipped.
							if (State != 1)
							{
								TaskAwaiter<Stream> readAwaiter;
								if (State == 0)
								{
									readAwaiter = Awaiter;
									Awaiter = default(TaskAwaiter<Stream>);
									State = -1;
								}
								else
								{
									// Cancellation is checked only here, before any stream opens;
									// once reading starts the operation runs to completion.
									if (Closure.cancellationToken.IsCancellationRequested)
									{
										State = -2;
										Builder.SetResult(string.Empty);
										return;
									}

									readAwaiter = Closure.Owner.encryptedFile.OpenStreamForReadAsync().GetAwaiter();
									if (!readAwaiter.IsCompleted)
									{
										State = 0;
										Awaiter = readAwaiter;
										Builder.AwaitUnsafeOnCompleted(ref readAwaiter, ref this);
										return;
									}
								}
								EncryptedStream = readAwaiter.GetResult();
							}

							try
							{
								TaskAwaiter<Stream> writeAwaiter;
								if (State == 1)
								{
									writeAwaiter = Awaiter;
									Awaiter = default(TaskAwaiter<Stream>);
									State = -1;
								}
								else
								{
									writeAwaiter = Closure.Owner.outputFile.OpenStreamForWriteAsync().GetAwaiter();
									if (!writeAwaiter.IsCompleted)
									{
										State = 1;
										Awaiter = writeAwaiter;
										Builder.AwaitUnsafeOnCompleted(ref writeAwaiter, ref this);
										disposeStreams = false;
										return;
									}
								}
								OutputStream = writeAwaiter.GetResult();
								// Truncating to zero removes old file contents, so a shorter
								// plaintext leaves no stale trailing bytes.
								OutputStream.SetLength(0);

								try
								{
									result = Closure.Owner.Owner.pgp.DecryptStreamPBE(EncryptedStream, Closure.Owner.decryptionPassword, OutputStream);
								}
								finally
								{
									if (disposeStreams && OutputStream != null)
										OutputStream.Dispose();
								}
							}
							finally
							{
								if (disposeStreams && EncryptedStream != null)
									EncryptedStream.Dispose();
							}
						}
						catch (Exception exception)
						{
							// State -2 marks the machine finished; failures from either open or
							// the decryption surface through the returned task.
							State = -2;
							Builder.SetException(exception);
							return;
						}

						State = -2;
						Builder.SetResult(result);
					}

					void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
					{
						Builder.SetStateMachine(stateMachine);
					}
				}
			}
		}

		/// <summary>
		/// Holds the inputs the string-decryption lambda reads when the task runs, so the fields
		/// must be set before DecryptStringAsync4 is called.
		/// </summary>
		private sealed class DecryptStringContext
		{
			public PgpOperations Library;
			public string encryptedString;
			public WinRTKeyStore keyStore;
			public string privateKeyPassword;

			public Task<string> DecryptStringAsync4(CancellationToken cancellationToken)
			{
				return Task.Run(() =>
				{
					// The token is not passed to Task.Run, so it is checked only once, when the
					// delegate begins.
					if (cancellationToken.IsCancellationRequested)
						return string.Empty;

					return this.Library.pgp.DecryptString(encryptedString, keyStore.Storage, privateKeyPassword);
				});
			}
		}
	}
}
