/*
 * Runs the library's PGP signing and verification calls on the thread pool. Each request class
 * holds the arguments for one call; its method takes a cancellation token and starts the work with
 * Task.Run. File-based requests pass themselves to an operation or worker object, which opens the
 * StorageFile streams asynchronously and then calls the matching pgp method. Cancellation is
 * checked only once, before any stream opens, and a cancelled call returns an empty string, false
 * or a completed task. Output files are truncated to zero length before writing, so bytes left
 * from a longer earlier file cannot remain.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;

namespace CalvoRia.Pgp.WinRT
{
	public sealed partial class PgpLibrary : IPGPLibRTClass
	{
		private sealed partial class PendingFileWorker
		{
			internal partial struct PendingFileStateMachine : IAsyncStateMachine
			{
				/// <summary>
				/// State controls where each call resumes: -1 on the first entry, 0 while the input
				/// stream is opening, 1 while the output stream is opening, and -2 once finished.
				/// Each call runs until an awaiter is not yet complete, then stores it, registers
				/// itself to continue, and returns.
				/// </summary>
				void IAsyncStateMachine.MoveNext()
				{
					int num = this.State;
					try
					{
						TaskAwaiter<Stream> taskAwaiter;
						if (num != 1)
						{
							if (num != 0)
							{
								// The token is read only here, on the first entry; once the
								// streams start opening, signing runs to the end even if
								// cancellation is requested later.
								if (this.Owner.cancellationToken.IsCancellationRequested)
								{
									this.State = -2;
									this.Builder.SetResult();
									return;
								}
								taskAwaiter = this.Owner.Context.dataFile.OpenStreamForReadAsync().GetAwaiter();
								if (!taskAwaiter.IsCompleted)
								{
									// The state and awaiter are saved before registering, so the
									// next MoveNext takes the resume branch instead of opening the
									// file again.
									num = (this.State = 0);
									this.Awaiter = taskAwaiter;
									this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<Stream>, PendingFileStateMachine>(ref taskAwaiter, ref this);
									return;
								}
							}
							else
							{
								taskAwaiter = this.Awaiter;
								this.Awaiter = default(TaskAwaiter<Stream>);
								num = (this.State = -1);
							}
							// The input stream is kept in a field rather than a local because it
							// must survive the suspension while the output stream opens.
							this.InputStream = taskAwaiter.GetResult();
						}
						try
						{
							// When resuming in state 1, the outer open was skipped and InputStream
							// already holds the stream, so this branch takes only the stored
							// output awaiter.
							if (num != 1)
							{
								taskAwaiter = this.Owner.Context.outputFile.OpenStreamForWriteAsync().GetAwaiter();
								if (!taskAwaiter.IsCompleted)
								{
									num = (this.State = 1);
									this.Awaiter = taskAwaiter;
									this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<Stream>, PendingFileStateMachine>(ref taskAwaiter, ref this);
									return;
								}
							}
							else
							{
								taskAwaiter = this.Awaiter;
								this.Awaiter = default(TaskAwaiter<Stream>);
								num = (this.State = -1);
							}
							Stream outputStream = taskAwaiter.GetResult();
							// Truncating first means a signature shorter than the file's old
							// contents leaves no trailing old bytes.
							outputStream.SetLength(0);
							try
							{
								this.Owner.Context.Library.pgp.SignStreamV3(this.InputStream, this.Owner.Context.dataFile.Name, this.Owner.Context.keyStore.Storage, this.Owner.Context.userId, this.Owner.Context.privateKeyPassword, outputStream, this.Owner.Context.asciiArmor);
							}
							finally
							{
								// Both finally blocks dispose only when num is negative. When the
								// method returns at the state 1 suspension, num is 1, so the input
								// stream stays open for the resumed call that still needs it.
								if (num < 0 && outputStream != null)
								{
									outputStream.Dispose();
								}
							}
						}
						finally
						{
							if (num < 0 && this.InputStream != null)
							{
								this.InputStream.Dispose();
							}
						}
						// Clearing the field after disposal leaves the finished state machine
						// holding no stream.
						this.InputStream = null;
					}
					catch (Exception exception)
					{
						// An exception from opening either file or from signing faults the
						// returned task instead of escaping MoveNext; -2 marks the machine as
						// finished.
						this.State = -2;
						this.Builder.SetException(exception);
						return;
					}
					this.State = -2;
					this.Builder.SetResult();
				}

				[DebuggerHidden]
				void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
				{
					this.Builder.SetStateMachine(stateMachine);
				}
			}
		}

		/// <summary>
		/// Holds the arguments of one V3 file-signing call. SignFileV3Async3 gives them to a new
		/// PendingFileWorker together with the token and runs worker.RunPendingFile through
		/// Task.Run, whose returned task finishes only when the inner task finishes.
		/// </summary>
		private sealed class PendingFileContext
		{
			public StorageFile dataFile;
			public StorageFile outputFile;
			public KeyStoreRT2 keyStore;
			public string userId;
			public string privateKeyPassword;
			public bool asciiArmor;
			public PgpLibrary Library;

			internal Task SignFileV3Async3(CancellationToken cancellationToken)
			{
				PendingFileWorker worker = new PendingFileWorker();
				worker.Context = this;
				worker.cancellationToken = cancellationToken;
				return Task.Run(new Func<Task>(worker.RunPendingFile));
			}
		}

		private sealed class SignStringV3FileOperation
		{
			public CancellationToken cancellationToken;
			public SignStringV3FileRequest Request;

			/// <summary>
			/// The private key is read from a file stream, which the using block disposes after
			/// SignStringV3 returns its text.
			/// </summary>
			internal async Task<string> ExecuteAsync()
			{
				if (this.cancellationToken.IsCancellationRequested)
				{
					return string.Empty;
				}
				using (Stream stream = await this.Request.privateKeyFile.OpenStreamForReadAsync())
				{
					return this.Request.Library.pgp.SignStringV3(this.Request.message, stream, this.Request.privateKeyPassword);
				}
			}
		}

		private sealed class SignStringV3FileRequest
		{
			public StorageFile privateKeyFile;
			public string message;
			public string privateKeyPassword;
			public PgpLibrary Library;

			internal Task<string> SignStringV3Async2(CancellationToken cancellationToken)
			{
				SignStringV3FileOperation operation = new SignStringV3FileOperation();
				operation.Request = this;
				operation.cancellationToken = cancellationToken;
				return Task.Run<string>(new Func<Task<string>>(operation.ExecuteAsync));
			}
		}

		private sealed class SignStringV3KeyStoreState
		{
			public string message;
			public KeyStoreRT2 keyStore;
			public string userId;
			public string privateKeyPassword;
			public PgpLibrary Library;

			internal Task<string> SignStringV3Async3(CancellationToken cancellationToken)
			{
				// The token is not passed to Task.Run, so the task never ends in the Canceled
				// state. It is checked only when the delegate runs, and cancellation shows up only
				// as an empty result.
				return Task.Run<string>(delegate
				{
					if (!cancellationToken.IsCancellationRequested)
					{
						return this.Library.pgp.SignStringV3(this.message, this.keyStore.Storage, this.userId, this.privateKeyPassword);
					}
					return string.Empty;
				});
			}
		}

		/// <summary>
		/// Reads the data file and writes a non-V3 signature into the output file, using keys from
		/// the key store.
		/// </summary>
		private sealed class SignFileOperation
		{
			public CancellationToken cancellationToken;
			public SignFileRequest Request;

			internal async Task ExecuteAsync()
			{
				if (this.cancellationToken.IsCancellationRequested)
				{
					return;
				}
				// The nested using blocks dispose the output stream before the input stream, and
				// both are disposed even if SignStream throws.
				using (Stream sourceStream = await this.Request.dataFile.OpenStreamForReadAsync())
				{
					using (Stream stream = await this.Request.outputFile.OpenStreamForWriteAsync())
					{
						stream.SetLength(0);
						this.Request.Library.pgp.SignStream(sourceStream, this.Request.dataFile.Name, this.Request.keyStore.Storage, this.Request.userId, this.Request.privateKeyPassword, stream, this.Request.asciiArmor);
					}
				}
			}
		}

		private sealed class SignFileRequest
		{
			public StorageFile dataFile;
			public StorageFile outputFile;
			public KeyStoreRT2 keyStore;
			public string userId;
			public string privateKeyPassword;
			public bool asciiArmor;
			public PgpLibrary Library;

			internal Task SignFileAsync4(CancellationToken cancellationToken)
			{
				SignFileOperation operation = new SignFileOperation();
				operation.Request = this;
				operation.cancellationToken = cancellationToken;
				return Task.Run(new Func<Task>(operation.ExecuteAsync));
			}
		}

		private sealed class SignStreamInputRequest
		{
			public IInputStream dataStream;
			public string internalFileName;
			public KeyStoreRT2 keyStore;
			public string userId;
			public string privateKeyPassword;
			public IOutputStream outputStream;
			public bool asciiArmor;
			public PgpLibrary Library;

			/// <summary>
			/// Signs caller-supplied WinRT streams rather than files; no truncation is done here,
			/// and the wrapper streams are not disposed in this method.
			/// </summary>
			internal Task SignStreamAsync2(CancellationToken cancellationToken)
			{
				return Task.Run(delegate
				{
					if (cancellationToken.IsCancellationRequested)
					{
						return;
					}
					Library.pgp.SignStream(this.dataStream.AsStreamForRead(), this.internalFileName, this.keyStore.Storage, this.userId, this.privateKeyPassword, this.outputStream.AsStreamForWrite(), this.asciiArmor);
				});
			}
		}

		private sealed class SignStringFileOperation
		{
			public CancellationToken cancellationToken;
			public SignStringFileRequest Request;

			/// <summary>
			/// Same flow as the V3 string signer, but calls SignString instead of SignStringV3.
			/// </summary>
			internal async Task<string> ExecuteAsync()
			{
				if (this.cancellationToken.IsCancellationRequested)
				{
					return string.Empty;
				}
				using (Stream stream = await this.Request.privateKeyFile.OpenStreamForReadAsync())
				{
					return this.Request.Library.pgp.SignString(this.Request.message, stream, this.Request.privateKeyPassword);
				}
			}
		}

		private sealed class SignStringFileRequest
		{
			public StorageFile privateKeyFile;
			public string message;
			public string privateKeyPassword;
			public PgpLibrary Library;

			internal Task<string> SignStringFileAsync(CancellationToken cancellationToken)
			{
				SignStringFileOperation operation = new SignStringFileOperation();
				operation.Request = this;
				operation.cancellationToken = cancellationToken;
				return Task.Run<string>(new Func<Task<string>>(operation.ExecuteAsync));
			}
		}

		private sealed class SignStringKeyStoreState
		{
			public string message;
			public KeyStoreRT2 keyStore;
			public string userId;
			public string privateKeyPassword;
			public PgpLibrary Library;

			internal Task<string> SignStringAsync2(CancellationToken cancellationToken)
			{
				return Task.Run<string>(delegate
				{
					if (!cancellationToken.IsCancellationRequested)
					{
						return this.Library.pgp.SignString(this.message, this.keyStore.Storage, this.userId, this.privateKeyPassword);
					}
					return string.Empty;
				});
			}
		}

		private sealed class VerifyFileOperation
		{
			public CancellationToken cancellationToken;
			public VerifyFileRequest Request;

			/// <summary>
			/// A cancelled call returns false without opening any of the three files.
			/// </summary>
			internal async Task<bool> ExecuteAsync()
			{
				if (this.cancellationToken.IsCancellationRequested)
				{
					return false;
				}
				using (Stream dataStream = await this.Request.dataFile.OpenStreamForReadAsync())
				{
					using (Stream publicKeyStream = await this.Request.publicKeyFile.OpenStreamForReadAsync())
					{
						// The streams open in order: data, public key, then output. If a later
						// open throws, the using blocks already entered dispose the earlier
						// streams.
						using (Stream stream = await this.Request.outputFile.OpenStreamForWriteAsync())
						{
							stream.SetLength(0);
							// The result is whatever VerifyStream returns; the output file
							// receives what it writes after being truncated.
							return this.Request.Library.pgp.VerifyStream(dataStream, publicKeyStream, stream);
						}
					}
				}
			}
		}

		private sealed class VerifyFileRequest
		{
			public StorageFile dataFile;
			public StorageFile publicKeyFile;
			public StorageFile outputFile;
			public PgpLibrary Library;

			internal Task<bool> VerifyFileAsync2(CancellationToken cancellationToken)
			{
				VerifyFileOperation operation = new VerifyFileOperation();
				operation.Request = this;
				operation.cancellationToken = cancellationToken;
				return Task.Run<bool>(new Func<Task<bool>>(operation.ExecuteAsync));
			}
		}

		private sealed class VerifyWithKeyStoreOperation
		{
			public CancellationToken cancellationToken;
			public VerifyFileKeyStoreState Request;

			/// <summary>
			/// Same as the public-key-file verifier, except the keys come from keyStore.Storage, so
			/// only two files are opened.
			/// </summary>
			internal async Task<bool> ExecuteAsync()
			{
				if (this.cancellationToken.IsCancellationRequested)
				{
					return false;
				}
				using (Stream dataStream = await this.Request.dataFile.OpenStreamForReadAsync())
				{
					using (Stream stream = await this.Request.outputFile.OpenStreamForWriteAsync())
					{
						stream.SetLength(0);
						return this.Request.Library.pgp.VerifyStream(dataStream, this.Request.keyStore.Storage, stream);
					}
				}
			}
		}

		private sealed class VerifyFileKeyStoreState
		{
			public StorageFile dataFile;
			public StorageFile outputFile;
			public KeyStoreRT2 keyStore;
			public PgpLibrary Library;

			internal Task<bool> VerifyWithKeyStoreAsync(CancellationToken cancellationToken)
			{
				VerifyWithKeyStoreOperation operation = new VerifyWithKeyStoreOperation();
				operation.Request = this;
				operation.cancellationToken = cancellationToken;
				return Task.Run<bool>(new Func<Task<bool>>(operation.ExecuteAsync));
			}
		}

		private sealed class VerifyStreamInputRequest
		{
			public IInputStream dataStream;
			public KeyStoreRT2 keyStore;
			public IOutputStream outputStream;
			public PgpLibrary Library;

			internal Task<bool> VerifyStreamAsync2(CancellationToken cancellationToken)
			{
				// Like the other key-store delegates, this returns false on cancellation and never
				// leaves the task Canceled.
				return Task.Run<bool>(delegate
				{
					if (!cancellationToken.IsCancellationRequested)
					{
						return this.Library.pgp.VerifyStream(this.dataStream.AsStreamForRead(), this.keyStore.Storage, this.outputStream.AsStreamForWrite());
					}
					return false;
				});
			}
		}

		private sealed partial class TypedOperation
		{
			public CancellationToken cancellationToken;
			public OperationContext Context;

			/// <summary>
			/// Unlike the other operations, this does not use Task.Run. It fills a
			/// VerifyFileStateMachine with State -1, and builder.Start runs its first MoveNext on
			/// the calling thread until it first suspends or completes. The builder's Task is then
			/// returned as the caller's result.
			/// </summary>
			internal Task<SignatureVerificationResult> ExecuteAsync()
			{
				VerifyFileStateMachine stateMachine = default(VerifyFileStateMachine);
				stateMachine.Context = this;
				stateMachine.Builder = AsyncTaskMethodBuilder<SignatureVerificationResult>.Create();
				stateMachine.State = -1;
				AsyncTaskMethodBuilder<SignatureVerificationResult> builder = stateMachine.Builder;
				builder.Start(ref stateMachine);
				return stateMachine.Builder.Task;
			}
		}
	}
}
