/*
 * Exposes PGP sign, encrypt, decrypt and verify operations as Windows Runtime async actions and
 * operations, and translates WinJS-side enums into the core library's enums. Each public method
 * checks its reference arguments synchronously, then gives AsyncInfo.Run a delegate. That delegate
 * opens the needed StorageFile streams, runs the blocking pgp call on the thread pool, and
 * disposes the streams when that call returns. Most operations come in pairs: one form reads key
 * material from StorageFiles opened as streams, the other takes a WinRTKeyStore plus user IDs and
 * passes its Storage. Cancellation from the WinRT caller arrives as a token that is checked before
 * the work starts; once a pgp call is running it is not interrupted. Output files are truncated
 * just before they are written.
 */
namespace CalvoRia.Pgp.WinJS
{
    using System;
    using System.IO;
    using Windows.Foundation;
    using Windows.Foundation.Metadata;
    using Windows.Foundation.Collections;
    using System.Runtime.InteropServices.WindowsRuntime;
    using CompressionAlgorithmType = CalvoRia.Pgp.CompressionAlgorithm;
    internal sealed partial class PgpOperations : CalvoRia.Pgp.WinJS.IPGPLibRTClass
    {
/// <summary>
/// Signs and encrypts a file through the V3 core call, with sender and recipient keys looked up in
/// the key store by user ID. The null checks run before AsyncInfo.Run, so a missing file or store
/// throws to the caller at once instead of faulting the returned action. Strings such as user IDs
/// and the password are not checked here and are passed on as given.
/// </summary>
public Windows.Foundation.IAsyncAction SignAndEncryptFileV3Async(Windows.Storage.StorageFile dataFile, CalvoRia.Pgp.WinJS.WinRTKeyStore keyStore, System.String senderUserId, System.String senderPrivateKeyPassword, System.String recipientUserId, Windows.Storage.StorageFile outputFile, System.Boolean asciiArmor)
{
    if (dataFile == null)
    {
        throw new System.ArgumentNullException("dataFile");
    }
    else if (keyStore == null)
    {
        throw new System.ArgumentNullException("keyStore");
    }
    else if (outputFile == null)
    {
        throw new System.ArgumentNullException("outputFile");
    }
    // AsyncInfo.Run wraps the Task as an IAsyncAction and supplies a token that is cancelled when
    // the WinRT caller calls Cancel on the returned action.
    return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(
    async (cancellationToken) =>
    {
        // Both streams are opened with await before the work moves to the thread pool. They stay
        // open for the whole awaited Task.Run, because the using scope ends only after that await
        // completes.
        using (System.IO.Stream dataFileStream = await dataFile.OpenStreamForReadAsync())
       using (System.IO.Stream outputFileStream = await outputFile.OpenStreamForWriteAsync())
       {
           // The blocking pgp call runs on the thread pool. Passing the token means that a
           // cancellation before the delegate starts cancels the task without running it.
           await System.Threading.Tasks.Task.Run(
              () =>
             {
                 // This is checked again inside the delegate, before the output is touched, so a
                 // cancellation that arrives while the streams were opening leaves the existing
                 // output file as it was.
                 cancellationToken.ThrowIfCancellationRequested();
                 // The write stream starts at the beginning of the existing file. Without this
                 // truncation, a result shorter than the old content would be followed by the old
                 // file's trailing bytes.
                 outputFileStream.SetLength(0);
                 pgp.SignAndEncryptFileV3(dataFileStream, keyStore.Storage, senderUserId, senderPrivateKeyPassword, recipientUserId, outputFileStream, asciiArmor);
             }, cancellationToken);
       }
    });
}
/// <summary>
/// Does the V3 sign-and-encrypt on a string, reading the sender's private key and the recipient's
/// public key from two StorageFiles. The resulting string is the value of the returned
/// IAsyncOperation.
/// </summary>
public Windows.Foundation.IAsyncOperation<System.String> SignAndEncryptStringV3Async(System.String message, Windows.Storage.StorageFile senderPrivateKeyFile, System.String senderPrivateKeyPassword, Windows.Storage.StorageFile recipientPublicKeyFile)
{
    if (senderPrivateKeyFile == null)
    {
        throw new System.ArgumentNullException("senderPrivateKeyFile");
    }
    else if (recipientPublicKeyFile == null)
    {
        throw new System.ArgumentNullException("recipientPublicKeyFile");
    }
    return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<System.String>(
    async (cancellationToken) =>
    {
        // This check comes before the key files are opened, so an operation cancelled at this
        // point opens no streams.
        cancellationToken.ThrowIfCancellationRequested();

            // These brace-less using statements wrap the return await. Both key streams therefore
            // stay open until the worker delegate has finished with them, and are disposed
            // afterwards.
            using (System.IO.Stream senderPrivateKeyFileStream = await senderPrivateKeyFile.OpenStreamForReadAsync())
       using (System.IO.Stream recipientPublicKeyFileStream = await recipientPublicKeyFile.OpenStreamForReadAsync())
        return await System.Threading.Tasks.Task.Run(() =>
        {
            // This Task.Run is given no token, so this check is the only cancellation point once
            // the delegate has been queued.
            cancellationToken.ThrowIfCancellationRequested();

            return pgp.SignAndEncryptStringV3(message, senderPrivateKeyFileStream, senderPrivateKeyPassword, recipientPublicKeyFileStream);
        });
    });
}
/// <summary>
/// Key store form of the V3 string method. No streams are opened, so the whole call is one
/// synchronous delegate on the thread pool.
/// </summary>
public Windows.Foundation.IAsyncOperation<System.String> SignAndEncryptStringV3Async(System.String message, CalvoRia.Pgp.WinJS.WinRTKeyStore keyStore, System.String senderUserId, System.String senderPrivateKeyPassword, System.String recipientUserId)
{
    if (keyStore == null)
    {
        throw new System.ArgumentNullException("keyStore");
    }
    return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<System.String>(
    async (cancellationToken) =>
    {
        // Checked before the work is queued, so an operation already cancelled never reaches the
        // thread pool.
        cancellationToken.ThrowIfCancellationRequested();

        return await System.Threading.Tasks.Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            return pgp.SignAndEncryptStringV3(message, keyStore.Storage, senderUserId, senderPrivateKeyPassword, recipientUserId);
        });
    });
}
/// <summary>
/// Sign-and-encrypt of a file through the non-V3 core call, with both keys read from StorageFiles.
/// The four reference checks run in order, and only the first null argument is reported.
/// </summary>
public Windows.Foundation.IAsyncAction SignAndEncryptFileAsync(Windows.Storage.StorageFile dataFile, Windows.Storage.StorageFile senderPrivateKeyFile, System.String senderPrivateKeyPassword, Windows.Storage.StorageFile recipientPublicKeyFile, Windows.Storage.StorageFile outputFile, System.Boolean asciiArmor)
{
    if (dataFile == null)
    {
        throw new System.ArgumentNullException("dataFile");
    }
    else if (outputFile == null)
    {
        throw new System.ArgumentNullException("outputFile");
    }
    else if (senderPrivateKeyFile == null)
    {
        throw new System.ArgumentNullException("senderPrivateKeyFile");
    }
    else if (recipientPublicKeyFile == null)
    {
        throw new System.ArgumentNullException("recipientPublicKeyFile");
    }
    return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(
    async (cancellationToken) =>
    {
        // Four streams are opened: data, sender private key and recipient public key for reading,
        // and the output for writing. All of them are disposed in reverse order once the worker
        // task ends, whether it succeeds, throws or is cancelled.
        using (System.IO.Stream dataFileStream = await dataFile.OpenStreamForReadAsync())
       using (System.IO.Stream senderPrivateKeyFileStream = await senderPrivateKeyFile.OpenStreamForReadAsync())
       using (System.IO.Stream recipientPublicKeyFileStream = await recipientPublicKeyFile.OpenStreamForReadAsync())
       using (System.IO.Stream outputFileStream = await outputFile.OpenStreamForWriteAsync())
       {
           await System.Threading.Tasks.Task.Run(
              () =>
             {
                 cancellationToken.ThrowIfCancellationRequested();
                 // Truncation comes after the cancellation check, for the same reason as in the V3
                 // file method.
                 outputFileStream.SetLength(0);
                 pgp.SignAndEncryptFile(dataFileStream, senderPrivateKeyFileStream, senderPrivateKeyPassword, recipientPublicKeyFileStream, outputFileStream, asciiArmor);
             }, cancellationToken);
       }
    });
}
/// <summary>
/// Key store form of the non-V3 file sign-and-encrypt. Only the data and output files are opened;
/// key lookup by user ID happens inside the core call.
/// </summary>
public Windows.Foundation.IAsyncAction SignAndEncryptFileAsync(Windows.Storage.StorageFile dataFile, CalvoRia.Pgp.WinJS.WinRTKeyStore keyStore, System.String senderUserId, System.String senderPrivateKeyPassword, System.String recipientUserId, Windows.Storage.StorageFile outputFile, System.Boolean asciiArmor)
{
    if (dataFile == null)
    {
        throw new System.ArgumentNullException("dataFile");
    }
    else if (outputFile == null)
    {
        throw new System.ArgumentNullException("outputFile");
    }
    else if (keyStore == null)
    {
        throw new System.ArgumentNullException("keyStore");
    }
    return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(
    async (cancellationToken) =>
    {
        using (System.IO.Stream dataFileStream = await dataFile.OpenStreamForReadAsync())
       using (System.IO.Stream outputFileStream = await outputFile.OpenStreamForWriteAsync())
       {
           await System.Threading.Tasks.Task.Run(
              () =>
             {
                 cancellationToken.ThrowIfCancellationRequested();
                 outputFileStream.SetLength(0);
                 // keyStore.Storage is read on the worker thread when the delegate runs, not when
                 // the operation was created.
                 pgp.SignAndEncryptFile(dataFileStream, keyStore.Storage, senderUserId, senderPrivateKeyPassword, recipientUserId, outputFileStream, asciiArmor);
             }, cancellationToken);
       }
    });
}
/// <summary>
/// Non-V3 sign-and-encrypt of a string with both keys read from StorageFiles, mirroring the V3
/// string method apart from the core call.
/// </summary>
public Windows.Foundation.IAsyncOperation<System.String> SignAndEncryptStringAsync(System.String message, Windows.Storage.StorageFile senderPrivateKeyFile, System.String senderPrivateKeyPassword, Windows.Storage.StorageFile recipientPublicKeyFile)
{
    if (senderPrivateKeyFile == null)
    {
        throw new System.ArgumentNullException("senderPrivateKeyFile");
    }
    else if (recipientPublicKeyFile == null)
    {
        throw new System.ArgumentNullException("recipientPublicKeyFile");
    }
    return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<System.String>(
    async (cancellationToken) =>
    {
        // Checked before any key file is opened.
        cancellationToken.ThrowIfCancellationRequested();

            using (System.IO.Stream senderPrivateKeyFileStream = await senderPrivateKeyFile.OpenStreamForReadAsync())
       using (System.IO.Stream recipientPublicKeyFileStream = await recipientPublicKeyFile.OpenStreamForReadAsync())
        return await System.Threading.Tasks.Task.Run(() =>
        {
            // Last cancellation point: the Task.Run below has no token.
            cancellationToken.ThrowIfCancellationRequested();

            return pgp.SignAndEncryptString(message, senderPrivateKeyFileStream, senderPrivateKeyPassword, recipientPublicKeyFileStream);
        });
    });
}
/// <summary>
/// Key store form of the non-V3 string sign-and-encrypt. Keys are found by sender and recipient
/// user ID, and no file I/O happens in this wrapper.
/// </summary>
public Windows.Foundation.IAsyncOperation<System.String> SignAndEncryptStringAsync(System.String message, CalvoRia.Pgp.WinJS.WinRTKeyStore keyStore, System.String senderUserId, System.String senderPrivateKeyPassword, System.String recipientUserId)
{
    if (keyStore == null)
    {
        throw new System.ArgumentNullException("keyStore");
    }
    return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<System.String>(
    async (cancellationToken) =>
    {
        cancellationToken.ThrowIfCancellationRequested();

        return await System.Threading.Tasks.Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            return pgp.SignAndEncryptString(message, keyStore.Storage, senderUserId, senderPrivateKeyPassword, recipientUserId);
        });
    });
}
/// <summary>
/// Decrypts a file with the recipient's private key file and password, checks it against the
/// sender's public key file, and writes the decrypted data to outputFile. The operation's value is
/// the Boolean returned by the core DecryptAndVerifyFile call.
/// </summary>
public Windows.Foundation.IAsyncOperation<System.Boolean> DecryptAndVerifyFileAsync(Windows.Storage.StorageFile encryptedFile, Windows.Storage.StorageFile privateKeyFile, System.String privateKeyPassword, Windows.Storage.StorageFile senderPublicKeyFile, Windows.Storage.StorageFile outputFile)
{
    if (encryptedFile == null)
    {
        throw new System.ArgumentNullException("encryptedFile");
    }
    else if (outputFile == null)
    {
        throw new System.ArgumentNullException("outputFile");
    }
    else if (privateKeyFile == null)
    {
        throw new System.ArgumentNullException("privateKeyFile");
    }
    else if (senderPublicKeyFile == null)
    {
        throw new System.ArgumentNullException("senderPublicKeyFile");
    }
    return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<System.Boolean>(
    async (cancellationToken) =>
    {
        // All four streams are opened before the worker starts, and they remain open until the
        // awaited Task.Run returns its Boolean.
        using (System.IO.Stream encryptedFileStream = await encryptedFile.OpenStreamForReadAsync())
       using (System.IO.Stream privateKeyFileStream = await privateKeyFile.OpenStreamForReadAsync())
       using (System.IO.Stream senderPublicKeyFileStream = await senderPublicKeyFile.OpenStreamForReadAsync())
       using (System.IO.Stream outputFileStream = await outputFile.OpenStreamForWriteAsync())
        {
            return await System.Threading.Tasks.Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The output is emptied before decryption begins, so a decryption that throws can
            // leave an emptied output file behind.
            outputFileStream.SetLength(0);

            return pgp.DecryptAndVerifyFile(encryptedFileStream, privateKeyFileStream, privateKeyPassword, senderPublicKeyFileStream, outputFileStream);
        });
        }
    });
}
/// <summary>
/// Key store form of decrypt-and-verify for a file. Apart from the files, only the store and the
/// private key password are passed, so the core call draws all key material from keyStore.Storage.
/// </summary>
public Windows.Foundation.IAsyncOperation<System.Boolean> DecryptAndVerifyFileAsync(Windows.Storage.StorageFile encryptedFile, CalvoRia.Pgp.WinJS.WinRTKeyStore keyStore, System.String privateKeyPassword, Windows.Storage.StorageFile outputFile)
{
    if (encryptedFile == null)
    {
        throw new System.ArgumentNullException("encryptedFile");
    }
    else if (outputFile == null)
    {
        throw new System.ArgumentNullException("outputFile");
    }
    else if (keyStore == null)
    {
        throw new System.ArgumentNullException("keyStore");
    }
    return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<System.Boolean>(
    async (cancellationToken) =>
    {
        using (System.IO.Stream encryptedFileStream = await encryptedFile.OpenStreamForReadAsync())
       using (System.IO.Stream outputFileStream = await outputFile.OpenStreamForWriteAsync())
        {
            return await System.Threading.Tasks.Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Same truncation step as the file-key form, done after the cancellation check.
            outputFileStream.SetLength(0);

            return pgp.DecryptAndVerifyFile(encryptedFileStream, keyStore.Storage, privateKeyPassword, outputFileStream);
        });
        }
    });
}
/// <summary>
/// Decrypts and verifies a message string with a private key file and a sender public key file. It
/// returns both the Boolean and the string set through the out parameter, packed into a
/// SignatureVerificationResult.
/// </summary>
public Windows.Foundation.IAsyncOperation<CalvoRia.Pgp.WinJS.SignatureVerificationResult> DecryptAndVerifyStringAsync(System.String message, Windows.Storage.StorageFile privateKeyFile, System.String privateKeyPassword, Windows.Storage.StorageFile senderPublicKeyFile)
{
    if (senderPublicKeyFile == null)
    {
        throw new System.ArgumentNullException("senderPublicKeyFile");
    }
    else if (privateKeyFile == null)
    {
        throw new System.ArgumentNullException("privateKeyFile");
    }
    // Unlike most methods here, the whole body runs inside Task.Run, including opening the key
    // files. Task.Run's overload for an async lambda unwraps the inner task, so the operation
    // completes only when that inner work does.
    return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<CalvoRia.Pgp.WinJS.SignatureVerificationResult>(
    (cancellationToken) => System.Threading.Tasks.Task.Run<CalvoRia.Pgp.WinJS.SignatureVerificationResult>(async () =>
    {
        // Cancellation here does not cancel the operation. The operation completes normally with
        // false and an empty string, so the caller sees a failed result rather than a
        // cancellation.
        if (cancellationToken.IsCancellationRequested)
        {
            return new CalvoRia.Pgp.WinJS.SignatureVerificationResult(false, System.String.Empty);
        }

            using (System.IO.Stream privateKeyFileStream = await privateKeyFile.OpenStreamForReadAsync())
       using (System.IO.Stream senderPublicKeyFileStream = await senderPublicKeyFile.OpenStreamForReadAsync())
        {
            System.String fileNameTemp;
            // The out value is whatever DecryptAndVerifyString assigns. It is placed unchanged
            // next to the Boolean in the result.
            System.Boolean result = pgp.DecryptAndVerifyString(message, privateKeyFileStream, privateKeyPassword, senderPublicKeyFileStream, out fileNameTemp);
            return new CalvoRia.Pgp.WinJS.SignatureVerificationResult(result, fileNameTemp);
        }
    }));
}
/// <summary>
/// Key store form of string decrypt-and-verify. Nothing needs to be awaited, so the Task.Run
/// delegate is synchronous and returns the result directly.
/// </summary>
public Windows.Foundation.IAsyncOperation<CalvoRia.Pgp.WinJS.SignatureVerificationResult> DecryptAndVerifyStringAsync(System.String message, CalvoRia.Pgp.WinJS.WinRTKeyStore keyStore, System.String privateKeyPassword)
{
    if (keyStore == null)
    {
        throw new System.ArgumentNullException("keyStore");
    }
    return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<CalvoRia.Pgp.WinJS.SignatureVerificationResult>(
    (cancellationToken) => System.Threading.Tasks.Task.Run<CalvoRia.Pgp.WinJS.SignatureVerificationResult>(() =>
        {
            // As in the file-key form, a cancellation requested before the work starts yields
            // (false, empty string) rather than a cancelled operation.
            if (cancellationToken.IsCancellationRequested)
            {
                return new CalvoRia.Pgp.WinJS.SignatureVerificationResult(false, System.String.Empty);
            }
            System.String fileNameTemp;
            // The store supplies both the decryption key and the verification key, so no sender
            // key is passed here.
            System.Boolean result = pgp.DecryptAndVerifyString(message, keyStore.Storage, privateKeyPassword, out fileNameTemp);
            return new CalvoRia.Pgp.WinJS.SignatureVerificationResult(result, fileNameTemp);
        }));
}
/// <summary>
/// Writes a signature for inputFile to outputFile, kept separate from the signed data, using a
/// private key read from a StorageFile. The asciiArmor flag is passed through to the core call
/// unchanged.
/// </summary>
public Windows.Foundation.IAsyncAction DetachedSignFileAsync(Windows.Storage.StorageFile inputFile, Windows.Storage.StorageFile privateKeyFile, System.String privateKeyPassword, Windows.Storage.StorageFile outputFile, System.Boolean asciiArmor)
{
    if (inputFile == null)
    {
        throw new System.ArgumentNullException("inputFile");
    }
    else if (outputFile == null)
    {
        throw new System.ArgumentNullException("outputFile");
    }
    else if (privateKeyFile == null)
    {
        throw new System.ArgumentNullException("privateKeyFile");
    }
    return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(
    (cancellationToken) => System.Threading.Tasks.Task.Run(async () =>
    {
        cancellationToken.ThrowIfCancellationRequested();
        using (System.IO.Stream inputFileStream = await inputFile.OpenStreamForReadAsync())
       using (System.IO.Stream privateKeyFileStream = await privateKeyFile.OpenStreamForReadAsync())
       using (System.IO.Stream outputFileStream = await outputFile.OpenStreamForWriteAsync())
       {
                 // Truncation happens only after all three streams have opened, so a file that
                 // fails to open leaves the output untouched.
                 outputFileStream.SetLength(0);
                 pgp.DetachedSignFile(inputFileStream, privateKeyFileStream, privateKeyPassword, outputFileStream, asciiArmor);
       }
    }));
}
/// <summary>
/// Key store form of the detached file signature. The signing key is selected by userId inside the
/// core call and unlocked with privateKeyPassword.
/// </summary>
public Windows.Foundation.IAsyncAction DetachedSignFileAsync(Windows.Storage.StorageFile inputFile, CalvoRia.Pgp.WinJS.WinRTKeyStore keyStore, System.String userId, System.String privateKeyPassword, Windows.Storage.StorageFile outputFile, System.Boolean asciiArmor)
{
    if (inputFile == null)
    {
        throw new System.ArgumentNullException("inputFile");
    }
    else if (outputFile == null)
    {
        throw new System.ArgumentNullException("outputFile");
    }
    else if (keyStore == null)
    {
        throw new System.ArgumentNullException("keyStore");
    }
    return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(
    async (cancellationToken) =>
    {
        using (System.IO.Stream inputFileStream = await inputFile.OpenStreamForReadAsync())
       using (System.IO.Stream outputFileStream = await outputFile.OpenStreamForWriteAsync())
       {
           await System.Threading.Tasks.Task.Run(
              () =>
             {
                 // Checked before truncation; together with the token passed to Task.Run, this
                 // means a cancelled operation never empties the output.
                 cancellationToken.ThrowIfCancellationRequested();
                 outputFileStream.SetLength(0);
                 pgp.DetachedSignFile(inputFileStream, keyStore.Storage, userId, privateKeyPassword, outputFileStream, asciiArmor);
             }, cancellationToken);
       }
    });
}
/// <summary>
/// Returns a signature string for message, separate from the message itself, signed with a private
/// key read from a StorageFile.
/// </summary>
public Windows.Foundation.IAsyncOperation<System.String> DetachedSignStringAsync(System.String message, Windows.Storage.StorageFile privateKeyFile, System.String privateKeyPassword)
{
    if (privateKeyFile == null)
    {
        throw new System.ArgumentNullException("privateKeyFile");
    }
    return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<System.String>(
    async (cancellationToken) =>
    {
        // Checked before the key file is opened.
        cancellationToken.ThrowIfCancellationRequested();

            using (System.IO.Stream privateKeyFileStream = await privateKeyFile.OpenStreamForReadAsync())
        return await System.Threading.Tasks.Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            return pgp.DetachedSignString(message, privateKeyFileStream, privateKeyPassword);
        });
    });
}
/// <summary>
/// Key store form of the detached string signature. The key is chosen by userId, and no file is
/// opened in this wrapper.
/// </summary>
public Windows.Foundation.IAsyncOperation<System.String> DetachedSignStringAsync(System.String message, CalvoRia.Pgp.WinJS.WinRTKeyStore keyStore, System.String userId, System.String privateKeyPassword)
{
    if (keyStore == null)
    {
        throw new System.ArgumentNullException("keyStore");
    }
    return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<System.String>(
    async (cancellationToken) =>
    {
        cancellationToken.ThrowIfCancellationRequested();

        return await System.Threading.Tasks.Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            return pgp.DetachedSignString(message, keyStore.Storage, userId, privateKeyPassword);
        });
    });
}
/// <summary>
/// Checks a detached signature file against the input data with a public key file, yielding the
/// core call's Boolean. No output file is involved, so nothing is truncated.
/// </summary>
public Windows.Foundation.IAsyncOperation<System.Boolean> DetachedVerifyFileAsync(Windows.Storage.StorageFile inputFile, Windows.Storage.StorageFile signatureFile, Windows.Storage.StorageFile publicKeyFile)
{
    if (inputFile == null)
    {
        throw new System.ArgumentNullException("inputFile");
    }
    else if (signatureFile == null)
    {
        throw new System.ArgumentNullException("signatureFile");
    }
    else if (publicKeyFile == null)
    {
        throw new System.ArgumentNullException("publicKeyFile");
    }
    return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<System.Boolean>(
    async (cancellationToken) =>
    {
        using (System.IO.Stream inputFileStream = await inputFile.OpenStreamForReadAsync())
       using (System.IO.Stream signatureFileStream = await signatureFile.OpenStreamForReadAsync())
       using (System.IO.Stream publicKeyFileStream = await publicKeyFile.OpenStreamForReadAsync())
        {
            return await System.Threading.Tasks.Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The three streams are only read here and stay open until this call returns.
            return pgp.DetachedVerifyFile(inputFileStream, signatureFileStream, publicKeyFileStream);
        });
        }
    });
}
/// <summary>
/// Key store form of the detached file verification. WinRT methods of the same name and parameter
/// count cannot be told apart by JavaScript callers; both forms take three parameters, so this one
/// has its own name.
/// </summary>
public Windows.Foundation.IAsyncOperation<System.Boolean> DetachedVerifyFileWithKeyStoreAsync(Windows.Storage.StorageFile inputFile, Windows.Storage.StorageFile signatureFile, CalvoRia.Pgp.WinJS.WinRTKeyStore keyStore)
{
    if (inputFile == null)
    {
        throw new System.ArgumentNullException("inputFile");
    }
    else if (signatureFile == null)
    {
        throw new System.ArgumentNullException("signatureFile");
    }
    else if (keyStore == null)
    {
        throw new System.ArgumentNullException("keyStore");
    }
    return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<System.Boolean>(
    async (cancellationToken) =>
    {
        using (System.IO.Stream inputFileStream = await inputFile.OpenStreamForReadAsync())
       using (System.IO.Stream signatureFileStream = await signatureFile.OpenStreamForReadAsync())
        {
            return await System.Threading.Tasks.Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The verification key is taken from keyStore.Storage instead of a public key file.
            return pgp.DetachedVerifyFile(inputFileStream, signatureFileStream, keyStore.Storage);
        });
        }
    });
}
/// <summary>
/// Verifies a signature string against a message with a public key read from a StorageFile.
/// </summary>
public Windows.Foundation.IAsyncOperation<System.Boolean> DetachedVerifyStringAsync(System.String message, System.String signature, Windows.Storage.StorageFile publicKeyFile)
{
    if (publicKeyFile == null)
    {
        throw new System.ArgumentNullException("publicKeyFile");
    }
    return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<System.Boolean>(
    async (cancellationToken) =>
    {
        cancellationToken.ThrowIfCancellationRequested();

            using (System.IO.Stream publicKeyFileStream = await publicKeyFile.OpenStreamForReadAsync())
        return await System.Threading.Tasks.Task.Run(() =>
        {
            // Last cancellation point before verification; the Task.Run below is given no token.
            cancellationToken.ThrowIfCancellationRequested();

            return pgp.DetachedVerifyString(message, signature, publicKeyFileStream);
        });
    });
}
/// <summary>
/// Key store form of the string verification. It has its own name for the same reason as
/// DetachedVerifyFileWithKeyStoreAsync, since both forms take three parameters.
/// </summary>
public Windows.Foundation.IAsyncOperation<System.Boolean> DetachedVerifyStringWithKeyStoreAsync(System.String message, System.String signature, CalvoRia.Pgp.WinJS.WinRTKeyStore keyStore)
{
    if (keyStore == null)
    {
        throw new System.ArgumentNullException("keyStore");
    }
    return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<System.Boolean>(
    async (cancellationToken) =>
    {
        cancellationToken.ThrowIfCancellationRequested();

        return await System.Threading.Tasks.Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            return pgp.DetachedVerifyString(message, signature, keyStore.Storage);
        });
    });
}

        /// <summary>
        /// Maps each WinJS hash member to the core member of the same name through a switch rather
        /// than a cast, so the numeric values of the two enums need not match.
        /// </summary>
        internal static CalvoRia.Pgp.HashAlgorithm convertHash(CalvoRia.Pgp.WinJS.InternalHashAlgorithm hash)
        {
            switch (hash)
            {
                case CalvoRia.Pgp.WinJS.InternalHashAlgorithm.Md2: return CalvoRia.Pgp.HashAlgorithm.Md2;
                case CalvoRia.Pgp.WinJS.InternalHashAlgorithm.Md5: return CalvoRia.Pgp.HashAlgorithm.Md5;
                case CalvoRia.Pgp.WinJS.InternalHashAlgorithm.RipeMD160: return CalvoRia.Pgp.HashAlgorithm.RipeMD160;
                case CalvoRia.Pgp.WinJS.InternalHashAlgorithm.Sha1: return CalvoRia.Pgp.HashAlgorithm.Sha1;
                case CalvoRia.Pgp.WinJS.InternalHashAlgorithm.Sha224: return CalvoRia.Pgp.HashAlgorithm.Sha224;
                case CalvoRia.Pgp.WinJS.InternalHashAlgorithm.Sha256: return CalvoRia.Pgp.HashAlgorithm.Sha256;
                case CalvoRia.Pgp.WinJS.InternalHashAlgorithm.Sha384: return CalvoRia.Pgp.HashAlgorithm.Sha384;
                case CalvoRia.Pgp.WinJS.InternalHashAlgorithm.Sha512: return CalvoRia.Pgp.HashAlgorithm.Sha512;
            }
            // Any value not listed in the switch, such as (InternalHashAlgorithm)99, falls through
            // to Sha1.
            return CalvoRia.Pgp.HashAlgorithm.Sha1;
        }
        /// <summary>
        /// Maps the WinJS compression enum to the core type named by the CompressionAlgorithmType
        /// alias (CalvoRia.Pgp.CompressionAlgorithm). Four members are mapped by name.
        /// </summary>
        internal static CompressionAlgorithmType convertCompression(CalvoRia.Pgp.WinJS.InternalCompressionAlgorithm comp)
        {
            switch (comp)
            {
                case CalvoRia.Pgp.WinJS.InternalCompressionAlgorithm.Zip: return CompressionAlgorithmType.Zip;
                case CalvoRia.Pgp.WinJS.InternalCompressionAlgorithm.Zlib: return CompressionAlgorithmType.Zlib;
                case CalvoRia.Pgp.WinJS.InternalCompressionAlgorithm.Bzip2: return CompressionAlgorithmType.Bzip2;
                case CalvoRia.Pgp.WinJS.InternalCompressionAlgorithm.Uncompressed: return CompressionAlgorithmType.Uncompressed;
            }
            // An unlisted compression value falls back to Zip.
            return CompressionAlgorithmType.Zip;
        }
        /// <summary>
        /// Maps ten named cipher members one to one. The parameter is named comp, as in the
        /// compression helper.
        /// </summary>
        internal static CalvoRia.Pgp.CypherAlgorithm convertCypher(CalvoRia.Pgp.WinJS.InternalCypherAlgorithm comp)
        {
            switch (comp)
            {
                case CalvoRia.Pgp.WinJS.InternalCypherAlgorithm.Aes128: return CalvoRia.Pgp.CypherAlgorithm.Aes128;
                case CalvoRia.Pgp.WinJS.InternalCypherAlgorithm.Aes192: return CalvoRia.Pgp.CypherAlgorithm.Aes192;
                case CalvoRia.Pgp.WinJS.InternalCypherAlgorithm.Aes256: return CalvoRia.Pgp.CypherAlgorithm.Aes256;
                case CalvoRia.Pgp.WinJS.InternalCypherAlgorithm.Blowfish: return CalvoRia.Pgp.CypherAlgorithm.Blowfish;
                case CalvoRia.Pgp.WinJS.InternalCypherAlgorithm.Cast5: return CalvoRia.Pgp.CypherAlgorithm.Cast5;
                case CalvoRia.Pgp.WinJS.InternalCypherAlgorithm.Des: return CalvoRia.Pgp.CypherAlgorithm.Des;
                case CalvoRia.Pgp.WinJS.InternalCypherAlgorithm.Idea: return CalvoRia.Pgp.CypherAlgorithm.Idea;
                case CalvoRia.Pgp.WinJS.InternalCypherAlgorithm.Safer: return CalvoRia.Pgp.CypherAlgorithm.Safer;
                case CalvoRia.Pgp.WinJS.InternalCypherAlgorithm.TripleDes: return CalvoRia.Pgp.CypherAlgorithm.TripleDes;
                case CalvoRia.Pgp.WinJS.InternalCypherAlgorithm.Twofish: return CalvoRia.Pgp.CypherAlgorithm.Twofish;
            }
            // An unlisted cipher value, for example (InternalCypherAlgorithm)-1, returns Cast5.
            return CalvoRia.Pgp.CypherAlgorithm.Cast5;
        }
        /// <summary>
        /// Only Rsa and ElGamal are mapped.
        /// </summary>
        internal static CalvoRia.Pgp.KeyAlgorithm convertKeyAlgorithm(CalvoRia.Pgp.WinJS.PublicKeyAlgorithm comp)
        {
            switch (comp)
            {
                case CalvoRia.Pgp.WinJS.PublicKeyAlgorithm.Rsa: return CalvoRia.Pgp.KeyAlgorithm.Rsa;
                case CalvoRia.Pgp.WinJS.PublicKeyAlgorithm.ElGamal: return CalvoRia.Pgp.KeyAlgorithm.ElGamal;
            }
            // Any other public key algorithm value becomes Rsa.
            return CalvoRia.Pgp.KeyAlgorithm.Rsa;
        }
        /// <summary>
        /// Maps Binary, Utf8 and Text by name.
        /// </summary>
        internal static CalvoRia.Pgp.ContentDataType convertContentType(CalvoRia.Pgp.WinJS.InternalContentDataType comp)
        {
            switch (comp)
            {
                case CalvoRia.Pgp.WinJS.InternalContentDataType.Binary: return CalvoRia.Pgp.ContentDataType.Binary;
                case CalvoRia.Pgp.WinJS.InternalContentDataType.Utf8: return CalvoRia.Pgp.ContentDataType.Utf8;
                case CalvoRia.Pgp.WinJS.InternalContentDataType.Text: return CalvoRia.Pgp.ContentDataType.Text;
            }
            // An unlisted content type falls back to Binary.
            return CalvoRia.Pgp.ContentDataType.Binary;
        }
    }
}
