/*
 * Gives the PGPLib encryption, decryption, signing, verification, sign-and-encrypt and
 * detached-signature operations an awaitable form. Keys can come from key files or key strings,
 * streams, a KeyStore searched by user ID, or numeric key IDs. Each method either runs synchronous
 * work from the base class inside Task.Run, or wraps its strings or files in streams and awaits a
 * stream overload, disposing those streams only after the awaited call ends. The decrypt and
 * verify stream methods read the first OpenPGP packet, skip one marker packet and pass the rest to
 * the inherited Parse helpers according to the packet's type. Only the one-pass signing loop, the
 * detached signing loop and the detached verification loops poll a CancellationToken, through the
 * nested AsyncInterrupt, once per 1 MiB buffer.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CalvoRia.BC;
using CalvoRia.Pgp.Exceptions;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Inherits every key reader, parse helper and setting (Hash, IntegrityProtectArchives, the
    /// ASCII headers, defaultFileNameLabel) from PGPLib and declares no fields of its own, so each
    /// call reads those inherited settings at the moment it runs.
    /// </summary>
    public class PGPLibAsync : PGPLib
    {

        #region String Encryption

        /// <summary>
        /// Recipient keys are looked up by user ID inside the pool task, and the message is then
        /// encrypted there. If ReadPublicKeysForEncryption throws for an unknown or missing ID,
        /// that exception is stored in the returned task and reaches the caller on await.
        /// </summary>
        public async Task<string> EncryptStringAsync(string message, KeyStore keyStore, string userId, CancellationToken token = default)
        {
            return await Task.Run(() =>
            {
                PgpPublicKey[] keys = ReadPublicKeysForEncryption(keyStore, userId);
                // The string is encrypted as UTF-8 bytes; the internal encryption takes no interrupt, so the token is not
                // checked once it has started.
                return InternalEncryptString(message, keys);
            });
        }

        /// <summary>
        /// Forwards to the synchronous EncryptString overload that picks a single recipient by
        /// numeric key ID. The null check on the key store runs inside the task, so its
        /// ArgumentNullException also arrives through the awaited task.
        /// </summary>
        public async Task<string> EncryptStringAsync(string message, KeyStore keyStore, long keyId)
        {
            return await Task.Run(() =>
            {
                if (keyStore == null)
                {
                    throw new ArgumentNullException("keyStore");
                }
                else
                {
                    return EncryptString(message, keyStore, keyId);
                }
            });
        }

        /// <summary>
        /// Lets the caller choose the text encoding of the plaintext, so whoever decrypts the
        /// result must decode the bytes with that same encoding to get the original text back.
        /// </summary>
        public async Task<string> EncryptStringAsync(string message, string publicKey, Encoding encoding)
        {
            return await Task.Run(() =>
            {
                // The text is encrypted as the bytes of the given encoding, armored and without an
                // integrity check, as EncryptString does.
                using (MemoryStream output = new MemoryStream())
                {
                    // The encoded text is wrapped in a MemoryStream and stored in the message
                    // under the internal name "text.txt". A null encoding makes GetBytes throw
                    // NullReferenceException inside the task, and a null message throws from
                    // GetBytes as well.
                    EncryptStream(new MemoryStream(encoding.GetBytes(message)), "text.txt", publicKey, output, true);
                    // The output was written with armor, so every byte is ASCII and
                    // BaseLib.AsciiGetString can turn the collected buffer into the returned
                    // string without loss.
                    return BaseLib.AsciiGetString(output);
                }
            });
        }

        /// <summary>
        /// Thin wrapper: the synchronous EncryptString runs on a pool thread and its returned
        /// ciphertext string becomes the result of the task.
        /// </summary>
        public async Task<string> EncryptStringAsync(string message, string publicKey)
        {
            return await Task.Run(() => EncryptString(message, publicKey));
        }

        #endregion

        #region File Encryption

        /// <summary>
        /// Encrypts one file for the keys read from a single public key file. ASCII armor and
        /// integrity protection are on unless the caller turns them off.
        /// </summary>
        public async Task EncryptFileAsync(string dataFile, string publicKey, string encryptedOutputFile, bool asciiArmor = true, bool integrityProtect = true, CancellationToken token = default)
        {
            // Because every public method here is async, an ArgumentNullException from these
            // guards is placed in the returned task and seen when the caller awaits it, not at the
            // moment of the call. The same applies to every argument check in this class.
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (publicKey == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }
            if (encryptedOutputFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }

            // Reading the key file and encrypting both run on a pool thread. The argument checks
            // above run synchronously before that work is queued.
            await Task.Run(() =>
            {
                // The key argument is used as a file path. It is wrapped in a one-element FileInfo
                // array so that the multi-file key reader also serves the single-key case.
                PgpPublicKey[] publicKeys = ReadPublicKeysFromFiles(new FileInfo[] { new FileInfo(publicKey) });
                // Both the data path and the output path become FileInfo objects.
                // InternalEncryptFile receives the full key array along with the armor and
                // integrity flags chosen by the caller.
                InternalEncryptFile(new FileInfo(dataFile), publicKeys, new FileInfo(encryptedOutputFile), asciiArmor, integrityProtect);
            });
        }

        /// <summary>
        /// Multi-recipient form that takes one key file per recipient. It otherwise behaves like
        /// the single-key-file overload above.
        /// </summary>
        public async Task EncryptFileAsync(string dataFile, string[] publicKeys, string encryptedOutputFile, bool asciiArmor = true, bool integrityProtect = true, CancellationToken token = default)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (publicKeys == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }
            if (encryptedOutputFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }

            await Task.Run(() =>
            {
                // Array.ConvertAll maps each key path to a FileInfo in the same order. A null
                // entry inside publicKeys reaches new FileInfo(null), which throws
                // ArgumentNullException inside the task.
                PgpPublicKey[] keys = ReadPublicKeysFromFiles(Array.ConvertAll(publicKeys, f => new FileInfo(f)));
                // All keys read from all the listed files are passed together as a single array,
                // so a single encrypted output is produced for the whole recipient set.
                InternalEncryptFile(new FileInfo(dataFile), keys, new FileInfo(encryptedOutputFile), asciiArmor, integrityProtect);
            });
        }

        /// <summary>
        /// Takes recipient keys from a KeyStore by user ID instead of from files. Defaults are
        /// ASCII armor on and integrity protection on.
        /// </summary>
        public async Task EncryptFileAsync(string dataFile, KeyStore keyStore, string userId, string encryptedOutputFile, bool asciiArmor = true, bool integrityProtect = true, CancellationToken token = default)
        {
            // The user ID itself is not tested here. How a null or unmatched ID is treated is
            // decided by ReadPublicKeysForEncryption when it runs inside the task.
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (encryptedOutputFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }

            await Task.Run(() =>
            {
                // The key-store lookup runs on the pool thread together with the encryption, so
                // the caller's thread does no key work once the checks have passed.
                PgpPublicKey[] pks = ReadPublicKeysForEncryption(keyStore, userId);
                // The lookup result goes to the same InternalEncryptFile path the file-based
                // overloads use. Only the source of the key array differs.
                InternalEncryptFile(new FileInfo(dataFile), pks, new FileInfo(encryptedOutputFile), asciiArmor, integrityProtect);
            });
        }

        /// <summary>
        /// Several recipient user IDs are resolved against the key store into one key array, and
        /// the file is encrypted for that array in a single call.
        /// </summary>
        public async Task EncryptFileAsync(string dataFile, KeyStore keyStore, string[] userIds, string encryptedOutputFile, bool asciiArmor = true, bool integrityProtect = true, CancellationToken token = default)
        {
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (encryptedOutputFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }

            await Task.Run(() =>
            {
                // The whole userIds array is passed to the multi-ID lookup. A null array is not
                // caught by the guards above and is left to that lookup.
                PgpPublicKey[] pks = ReadPublicKeysForEncryption(keyStore, userIds);
                InternalEncryptFile(new FileInfo(dataFile), pks, new FileInfo(encryptedOutputFile), asciiArmor, integrityProtect);
            });
        }

        /// <summary>
        /// Recipients are chosen by numeric key IDs, avoiding the user-ID matching the string
        /// overloads rely on.
        /// </summary>
        public async Task EncryptFileAsync(string dataFile, KeyStore keyStore, long[] keyIds, string encryptedOutputFile, bool asciiArmor = true, bool integrityProtect = true, CancellationToken token = default)
        {
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (encryptedOutputFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }
            await Task.Run(() =>
            {
                PgpPublicKey[] pks = ReadPublicKeysForEncryption(keyStore, keyIds);
                InternalEncryptFile(new FileInfo(dataFile), pks, new FileInfo(encryptedOutputFile), asciiArmor, integrityProtect);
            });
        }

        /// <summary>
        /// Single key ID form. Here asciiArmor defaults to false, while the key-file, user-ID and
        /// key-ID-array overloads default it to true, so callers relying on defaults get binary
        /// output from this one.
        /// </summary>
        public async Task EncryptFileAsync(string dataFile, KeyStore keyStore, long keyId, string encryptedOutputFile, bool asciiArmor = false, bool integrityProtect = true, CancellationToken token = default)
        {
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (encryptedOutputFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }
            await Task.Run(() =>
            {
                // Even a single key ID yields an array from ReadPublicKeysForEncryption, which
                // keeps the call to InternalEncryptFile the same as in the multi-key forms.
                PgpPublicKey[] pks = ReadPublicKeysForEncryption(keyStore, keyId);
                InternalEncryptFile(new FileInfo(dataFile), pks, new FileInfo(encryptedOutputFile), asciiArmor, integrityProtect);
            });
        }

        /// <summary>
        /// Encrypts several data files into one output file. The path array and the single output
        /// path are handed to InternalEncryptFiles unchanged.
        /// </summary>
        public async Task EncryptFilesAsync(string[] dataFiles, string publicKey, string encryptedOutputFile, bool asciiArmor = true, bool integrityProtect = true, CancellationToken token = default)
        {
            if (dataFiles == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (publicKey == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }
            if (encryptedOutputFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }

            await Task.Run(() =>
            {
                // As in EncryptFileAsync, the key path becomes a one-element FileInfo array for
                // the multi-file key reader.
                PgpPublicKey[] keys = ReadPublicKeysFromFiles(new FileInfo[] { new FileInfo(publicKey) });
                // Unlike the single-file path, the data paths stay strings; InternalEncryptFiles
                // receives the raw path array and the output path string.
                InternalEncryptFiles(dataFiles, keys, encryptedOutputFile, asciiArmor, integrityProtect);
            });
        }

        /// <summary>
        /// Several data files for several recipients, each recipient given by its own key file
        /// path.
        /// </summary>
        public async Task EncryptFilesAsync(string[] dataFiles, string[] publicKeys, string encryptedOutputFile, bool asciiArmor = true, bool integrityProtect = true, CancellationToken token = default)
        {
            if (dataFiles == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (publicKeys == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }
            if (encryptedOutputFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }
            await Task.Run(() =>
            {
                // Each key path is converted in order. A null element throws ArgumentNullException
                // from the FileInfo constructor inside the task.
                PgpPublicKey[] keys = ReadPublicKeysFromFiles(Array.ConvertAll(publicKeys, f => new FileInfo(f)));
                InternalEncryptFiles(dataFiles, keys, encryptedOutputFile, asciiArmor, integrityProtect);
            });
        }

        /// <summary>
        /// Several data files encrypted to the keys found in the key store under one user ID.
        /// </summary>
        public async Task EncryptFilesAsync(string[] dataFiles, KeyStore keyStore, string userId, string encryptedOutputFile, bool asciiArmor = true, bool integrityProtect = true, CancellationToken token = default)
        {
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (dataFiles == null)
            {
                throw new ArgumentNullException("dataFiles");
            }
            if (encryptedOutputFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }

            await Task.Run(() =>
            {
                // The lookup happens once for the whole batch, so every data file is encrypted to
                // the same key set.
                PgpPublicKey[] pks = ReadPublicKeysForEncryption(keyStore, userId);
                InternalEncryptFiles(dataFiles, pks, encryptedOutputFile, asciiArmor, integrityProtect);
            });
        }

        /// <summary>
        /// Several data files and several recipient user IDs resolved from the key store in one
        /// lookup.
        /// </summary>
        public async Task EncryptFilesAsync(string[] dataFiles, KeyStore keyStore, string[] userIds, string encryptedOutputFile, bool asciiArmor = true, bool integrityProtect = true, CancellationToken token = default)
        {
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (dataFiles == null)
            {
                throw new ArgumentNullException("dataFiles");
            }
            if (encryptedOutputFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }

            await Task.Run(() =>
            {
                PgpPublicKey[] pks = ReadPublicKeysForEncryption(keyStore, userIds);
                InternalEncryptFiles(dataFiles, pks, encryptedOutputFile, asciiArmor, integrityProtect);
            });
        }

        /// <summary>
        /// Several data files to recipients chosen by numeric key IDs from the store.
        /// </summary>
        public async Task EncryptFilesAsync(string[] dataFiles, KeyStore keyStore, long[] keyIds, string encryptedOutputFile, bool asciiArmor = true, bool integrityProtect = true, CancellationToken token = default)
        {
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (dataFiles == null)
            {
                throw new ArgumentNullException("dataFiles");
            }
            if (encryptedOutputFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }

            await Task.Run(() =>
            {
                PgpPublicKey[] pks = ReadPublicKeysForEncryption(keyStore, keyIds);
                InternalEncryptFiles(dataFiles, pks, encryptedOutputFile, asciiArmor, integrityProtect);
            });
        }

        /// <summary>
        /// Batch form with one key ID. As with its single-file twin, asciiArmor defaults to false
        /// here.
        /// </summary>
        public async Task EncryptFilesAsync(string[] dataFiles, KeyStore keyStore, long keyId, string encryptedOutputFile, bool asciiArmor = false, bool integrityProtect = true, CancellationToken token = default)
        {
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (dataFiles == null)
            {
                throw new ArgumentNullException("dataFiles");
            }
            if (encryptedOutputFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }

            await Task.Run(() =>
            {
                PgpPublicKey[] pks = ReadPublicKeysForEncryption(keyStore, keyId);
                InternalEncryptFiles(dataFiles, pks, encryptedOutputFile, asciiArmor, integrityProtect);
            });
        }

        #endregion

        #region Stream Encryption

        /// <summary>
        /// Reads exactly one encryption key from the publicKey stream and encrypts dataStream under
        /// defaultFileNameLabel. Here asciiArmor has no default and must be given.
        /// </summary>
        public async Task EncryptStreamAsync(Stream dataStream, Stream publicKey, Stream encryptedOutputStream, bool asciiArmor, bool integrityProtect = true, CancellationToken token = default)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (publicKey == null)
            {
                throw new ArgumentNullException("publicKey");
            }
            if (encryptedOutputStream == null)
            {
                throw new ArgumentNullException("encryptedStream");
            }

            // All key reading and encryption happen on a pool thread. The streams are not disposed
            // by this method.
            await Task.Run(() =>
            {
                // ReadPublicKeyForEncryption returns a single key, so the call is limited to one
                // recipient even if the stream holds several keys.
                PgpPublicKey key = ReadPublicKeyForEncryption(publicKey);
                // The single key is wrapped in a one-element array because InternalEncryptStream
                // always takes an array of recipients.
                InternalEncryptStream(dataStream, defaultFileNameLabel, new PgpPublicKey[] { key }, encryptedOutputStream, asciiArmor, integrityProtect, false);
            });
        }

        /// <summary>
        /// Same as the previous overload but lets the caller set the file name stored in the
        /// literal packet of the encrypted message.
        /// </summary>
        public async Task EncryptStreamAsync(Stream dataStream, string internalFileName, Stream publicKey, Stream encryptedOutputStream, bool asciiArmor, bool integrityProtect = true, CancellationToken token = default)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (publicKey == null)
            {
                throw new ArgumentNullException("publicKey");
            }
            if (encryptedOutputStream == null)
            {
                throw new ArgumentNullException("encryptedStream");
            }
            await Task.Run(() =>
            {
                PgpPublicKey key = ReadPublicKeyForEncryption(publicKey);
                // internalFileName is passed as given; this overload does not substitute the
                // default name for a null or empty value.
                InternalEncryptStream(dataStream, internalFileName, new PgpPublicKey[] { key }, encryptedOutputStream, asciiArmor, integrityProtect, false);
            });
        }

        /// <summary>
        /// Takes the recipient key as a string instead of a stream and converts it into a stream
        /// that this method opens and disposes itself.
        /// </summary>
        public async Task EncryptStreamAsync(Stream dataStream, string internalFileName, string publicKey, Stream encryptedOutputStream, bool asciiArmor, bool integrityProtect = true, CancellationToken token = default)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (publicKey == null)
            {
                throw new ArgumentNullException("publicKey");
            }
            if (encryptedOutputStream == null)
            {
                throw new ArgumentNullException("encryptedStream");
            }
            await Task.Run(() =>
            {
                // BaseLib.ReadFileOrAsciiString builds the key stream from the string, and its
                // second argument names the parameter for that helper's own error reporting.
                using (Stream publicKeyStream = BaseLib.ReadFileOrAsciiString(publicKey, "publicKey"))
                {
                    // The key stream is read fully enough to obtain the key before encryption
                    // starts, and the using block disposes it once encryption has finished.
                    PgpPublicKey key = ReadPublicKeyForEncryption(publicKeyStream);
                    InternalEncryptStream(dataStream, internalFileName, new PgpPublicKey[] { key }, encryptedOutputStream, asciiArmor, integrityProtect, false);
                }
            });
        }

        /// <summary>
        /// Key store and user ID variant. Here asciiArmor defaults to false and the integrity check
        /// to true, unlike the file overloads, which default armor to true.
        /// </summary>
        public async Task EncryptStreamAsync(Stream dataStream, KeyStore keyStore, string userId, Stream encryptedOutputStream, bool asciiArmor = false, bool withIntegrityCheck = true, CancellationToken token = default)
        {
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (encryptedOutputStream == null)
            {
                throw new ArgumentNullException("encryptedStream");
            }
            await Task.Run(() =>
            {
                // The key-store lookup runs inside the task, just before encryption, so any lookup
                // failure arrives through the awaited task.
                PgpPublicKey[] pks = ReadPublicKeysForEncryption(keyStore, userId);
                // No internal name is supplied, so defaultFileNameLabel becomes the name stored in
                // the message.
                InternalEncryptStream(dataStream, defaultFileNameLabel, pks, encryptedOutputStream, asciiArmor, withIntegrityCheck, false);
            });
        }

        /// <summary>
        /// Same as the previous overload but lets the caller set the name stored inside the
        /// encrypted message.
        /// </summary>
        public async Task EncryptStreamAsync(Stream dataStream, string fileNameLabel, KeyStore keyStore, string userId, Stream encryptedOutputStream, bool asciiArmor = false, bool withIntegrityCheck = true, CancellationToken token = default)
        {
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (encryptedOutputStream == null)
            {
                throw new ArgumentNullException("encryptedStream");
            }
            await Task.Run(() =>
            {
                PgpPublicKey[] pks = ReadPublicKeysForEncryption(keyStore, userId);
                // fileNameLabel goes to InternalEncryptStream unchanged, with no fallback to the
                // default label.
                InternalEncryptStream(dataStream, fileNameLabel, pks, encryptedOutputStream, asciiArmor, withIntegrityCheck, false);
            });
        }

        /// <summary>
        /// Multi-recipient key-store form taking several user IDs. Recipients are resolved from the
        /// store in one call.
        /// </summary>
        public async Task EncryptStreamAsync(Stream dataStream, KeyStore keyStore, string[] userIds, Stream encryptedOutputStream, bool asciiArmor = false, bool withIntegrityCheck = true, CancellationToken token = default)
        {
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (encryptedOutputStream == null)
            {
                throw new ArgumentNullException("encryptedStream");
            }

            await Task.Run(() =>
            {
                // The resolved keys form one array, and the stream is encrypted for all of them in
                // a single InternalEncryptStream call.
                PgpPublicKey[] keys = ReadPublicKeysForEncryption(keyStore, userIds);
                InternalEncryptStream(dataStream, defaultFileNameLabel, keys, encryptedOutputStream, asciiArmor, withIntegrityCheck, false);
            });
        }

        /// <summary>
        /// Single key ID form. It validates with CheckEmptyParam rather than explicit null tests,
        /// and those checks run before any work is queued.
        /// </summary>
        public async Task EncryptStreamAsync(Stream dataStream, KeyStore keyStore, long keyId, Stream encryptedOutputStream, bool asciiArmor, bool withIntegrityCheck = true, CancellationToken token = default)
        {
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(dataStream, "dataStream");
            CheckEmptyParam(encryptedOutputStream, "encryptedOutputStream");
            await Task.Run(() =>
            {
                // Even a single key ID yields an array from the lookup, so the call to
                // InternalEncryptStream stays the same as in the array forms.
                PgpPublicKey[] pks = ReadPublicKeysForEncryption(keyStore, keyId);
                InternalEncryptStream(dataStream, defaultFileNameLabel, pks, encryptedOutputStream, asciiArmor, withIntegrityCheck, false);
            });
        }

        /// <summary>
        /// Key ID array form. It validates like the single key ID overload, with the three
        /// CheckEmptyParam calls running before the task is queued.
        /// </summary>
        public async Task EncryptStreamAsync(Stream dataStream, KeyStore keyStore, long[] keyIds, Stream encryptedOutputStream, bool asciiArmor, bool withIntegrityCheck = true, CancellationToken token = default)
        {
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(dataStream, "dataStream");
            CheckEmptyParam(encryptedOutputStream, "encryptedOutputStream");
            await Task.Run(() =>
            {
                // The key store resolves every key ID into one array, and the data is encrypted
                // for all of them in a single pass.
                PgpPublicKey[] keys = ReadPublicKeysForEncryption(keyStore, keyIds);
                InternalEncryptStream(dataStream, defaultFileNameLabel, keys, encryptedOutputStream, asciiArmor, withIntegrityCheck, false);
            });
        }

        #endregion

        #region PBE Encryption

        /*
         * PGPLib.EncryptStringPBE(string, string)
         */
        public async Task<string> EncryptStringWithPasswordAsync(string message, string password)
        {
            // The password-only EncryptStringPBE runs on a pool thread, and its string result is
            // returned unchanged.
            return await Task.Run(() =>
            {
                return EncryptStringPBE(message, password);
            });
        }

        /// <summary>
        /// Password plus public key variant. publicKeyFile must be a real file path here, because
        /// it goes straight to File.OpenRead instead of through ReadFileOrAsciiString.
        /// </summary>
        public async Task<string> EncryptStringWithPasswordAsync(string message, string publicKeyFile, string password)
        {
            return await Task.Run(() =>
            {
                // The key file is opened, read and closed inside the task, so the file handle is
                // held only while the encryption runs.
                using (Stream publicKeyStream = File.OpenRead(publicKeyFile)) return EncryptStringPBE(message, publicKeyStream, password);
            });
        }

        /// <summary>
        /// Encrypts a file with a password. The name stored in the message is the data file name
        /// without its directory, taken from Path.GetFileName.
        /// </summary>
        public async Task EncryptFileWithPasswordAsync(string dataFile, string password, string encryptedOutputFile, bool asciiArmor, CancellationToken token = default)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (password == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }
            if (encryptedOutputFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }

            // Both file streams are opened inside the task, so file-system errors such as a
            // missing data file surface through the awaited task.
            await Task.Run(() =>
            {
                // The output file is created (or truncated) before the data file is opened. If the
                // data file cannot be opened, an empty output file is therefore left behind.
                using (Stream outputStream = System.IO.File.Create(encryptedOutputFile))
                using (Stream dataStream = System.IO.File.OpenRead(dataFile))
                {
                    // This overload has no integrity flag of its own, so the inherited
                    // IntegrityProtectArchives setting decides whether integrity protection is
                    // used.
                    EncryptStreamPBE(dataStream, Path.GetFileName(dataFile), password, outputStream, asciiArmor, IntegrityProtectArchives);
                }
            });
        }

        /// <summary>
        /// Adds a recipient public key alongside the password. Unlike the string overload, the key
        /// goes through BaseLib.ReadFileOrAsciiString.
        /// </summary>
        public async Task EncryptFileWithPasswordAsync(string dataFile, string publicKeyFile, string password, string encryptedOutputFile, bool asciiArmor, CancellationToken token = default)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (password == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }
            if (encryptedOutputFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }

            await Task.Run(() =>
            {
                // The streams are opened in the order key, output, data and disposed in reverse
                // order, all after EncryptStreamPBE has returned.
                using (Stream publicKeyStream = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
                using (Stream outputStream = System.IO.File.Create(encryptedOutputFile))
                using (Stream dataStream = System.IO.File.OpenRead(dataFile))
                {
                    // The same EncryptStreamPBE overload serves both password-only and
                    // password-plus-key use; this call is the one that receives the key stream.
                    EncryptStreamPBE(dataStream, Path.GetFileName(dataFile), publicKeyStream, password, outputStream, asciiArmor, IntegrityProtectArchives);
                }
            });
        }

        /// <summary>
        /// Password-only stream encryption under defaultFileNameLabel. This method does not dispose
        /// either stream, so the caller must.
        /// </summary>
        public async Task EncryptStreamWithPasswordAsync(Stream dataStream, string password, Stream encryptedOutputStream, bool asciiArmor, CancellationToken token = default)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }
            if (encryptedOutputStream == null)
            {
                throw new ArgumentNullException("encryptedStream");
            }

            await Task.Run(() =>
            {
                // The inherited IntegrityProtectArchives setting is read when the task runs, not
                // when the method is called.
                EncryptStreamPBE(dataStream, defaultFileNameLabel, password, encryptedOutputStream, asciiArmor, IntegrityProtectArchives);
            });
        }

        /// <summary>
        /// Stream form that also encrypts to a public key. publicKeyStream is passed to
        /// EncryptStreamPBE as given.
        /// </summary>
        public async Task EncryptStreamWithPasswordAsync(Stream dataStream, Stream publicKeyStream, string password, Stream encryptedOutputStream, bool asciiArmor, CancellationToken token = default)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }
            if (encryptedOutputStream == null)
            {
                throw new ArgumentNullException("encryptedStream");
            }

            await Task.Run(() =>
            {
                // Armor is chosen by the caller, and integrity protection again comes from
                // IntegrityProtectArchives.
                EncryptStreamPBE(dataStream, defaultFileNameLabel, publicKeyStream, password, encryptedOutputStream, asciiArmor, IntegrityProtectArchives);
            });
        }

        #endregion

        #region String Decryption

        /// <summary>
        ///     Decrypts the string asynchronous.
        /// </summary>
        /// <param name="encryptedString">The encrypted string.</param>
        /// <param name="privateKey">The private key.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <returns> CalvoRia.Pgp.PGPLib.DecryptStringAsync(System.String,System.String,System.String)</returns>
        /// <exception cref="System.ArgumentNullException"></exception>
        public async Task<string> DecryptStringAsync(string encryptedString, string privateKey, string privateKeyPassword, CancellationToken token = default)
        {
            // Only the key is guarded here. A null encryptedString is left to
            // BaseLib.ReadFileOrAsciiString to reject.
            if (privateKey == null)
            {
                throw new ArgumentNullException("privateKey");
            }
            else
            {
                // 1048576 bytes (1 MiB) is only the starting capacity of the buffer. MemoryStream
                // grows past it when the plaintext is larger.
                using (MemoryStream fOut = new MemoryStream(1048576))
                {
                    // Both the ciphertext string and the key string are turned into streams by the
                    // same helper. Each is disposed only after the awaited decryption completes.
                    using (Stream dataStream = BaseLib.ReadFileOrAsciiString(encryptedString, "encryptedString"))
                    using (Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKey, "privateKeyAscii"))
                    {
                        // All the real work is done by the private-key-stream overload of
                        // DecryptStreamAsync, which also receives the token.
                        await DecryptStreamAsync(dataStream, privateKeyStream, privateKeyPassword, fOut, token);
                        // ToArray copies exactly the bytes written, whatever the stream position
                        // is, and these are decoded as UTF-8. Clear-signed input also yields its
                        // extracted text here.
                        return BaseLib.UTF8GetString(fOut.ToArray());
                    }
                }
            }
        }

        /// <summary>
        ///     Decrypts the string asynchronous.
        /// </summary>
        /// <param name="encryptedString">The string to be decrypted.</param>
        /// <param name="keyStore">The key store where the private keys are stored.</param>
        /// <param name="privateKeyPassword">The password for the private key that will be used for decryption.</param>
        /// <returns>The decrypted string</returns>
        public async Task<string> DecryptStringAsync(string encryptedString, KeyStore keyStore, string privateKeyPassword, CancellationToken token = default)
        {
            // Key store form of string decryption. The private key is found in the store instead
            // of being read from a key string.
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            // The output buffer is created first and the input stream second, and both are
            // disposed together once decoding is done.
            using (MemoryStream fOut = new MemoryStream(1048576))
            using (Stream dataStream = BaseLib.ReadFileOrAsciiString(encryptedString, "encryptedString"))
            {
                // The work is delegated to the key-store overload of DecryptStreamAsync, which
                // runs entirely inside Task.Run.
                await DecryptStreamAsync(dataStream, keyStore, privateKeyPassword, fOut, token);
                // The plaintext bytes are decoded as UTF-8. Binary content would not come back as
                // the same bytes through this string.
                return BaseLib.UTF8GetString(fOut.ToArray());
            }
        }

        #endregion

        #region File Decryption

        /// <summary>
        ///     Decrypts the file asynchronous.
        /// </summary>
        /// <param name="encryptedFile">The encrypted file.</param>
        /// <param name="privateKeyFile">The private key file.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="outputFile">The output file.</param>
        /// <returns> CalvoRia.Pgp.PGPLib.DecryptFileAsync(System.String,System.String,System.String,System.String)</returns>
        /// <exception cref="System.ArgumentNullException"></exception>
        public async Task<string> DecryptFileAsync(string encryptedFile, string privateKeyFile, string privateKeyPassword, string outputFile, CancellationToken token = default)
        {
            if (encryptedFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }
            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }

            // File.Create truncates an existing outputFile before decryption starts. If decryption
            // then fails, outputFile may be empty or only partly written.
            using (Stream fOut = File.Create(outputFile))
            using (Stream dataStream = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile"))
            using (Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
            {
                // The returned string is the file name recorded inside the message, as reported by
                // DecryptStreamAsync. The plaintext itself goes to outputFile.
                return await DecryptStreamAsync(dataStream, privateKeyStream, privateKeyPassword, fOut, token);
            }
        }

        /// <summary>
        ///     Decrypts the file asynchronous.
        /// </summary>
        /// <param name="encryptedFile">The encrypted file.</param>
        /// <param name="keyStore">The key store.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="outputFile">The output file.</param>
        /// <returns>CalvoRia.Pgp.PGPLib.DecryptFileAsync(System.String,CalvoRia.Pgp.KeyStore,System.String,System.String)</returns>
        public async Task<string> DecryptFileAsync(string encryptedFile, KeyStore keyStore, string privateKeyPassword, string outputFile, CancellationToken token = default)
        {
            if (encryptedFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }

            // The input is opened before the output file is created, so an unreadable input fails
            // before outputFile is touched.
            using (Stream inStream = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile"))
            using (Stream fOut = File.Create(outputFile))
            {
                // Private keys come from the store. The returned string is the file name recorded
                // inside the decrypted message.
                return await DecryptStreamAsync(inStream, keyStore, privateKeyPassword, fOut, token);
            }
        }

        #endregion

        #region Stream Decryption

        /// <summary>
        ///     Decrypts the stream asynchronous.
        /// </summary>
        /// <param name="encryptedStream">The encrypted stream.</param>
        /// <param name="privateKey">The private key.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="outputStream">The output stream.</param>
        /// <returns> CalvoRia.Pgp.PGPLib.DecryptStreamAsync(System.IO.Stream,System.String,System.String,System.IO.Stream)</returns>
        public async Task<string> DecryptStreamAsync(Stream encryptedStream, string privateKey, string privateKeyPassword, Stream outputStream, CancellationToken token = default)
        {
            // Converts the key string into a stream and delegates. The key stream stays open until
            // the delegated decryption has completed.
            using (Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKey, "privateKey"))
                return await DecryptStreamAsync(encryptedStream, privateKeyStream, privateKeyPassword, outputStream, token);
        }

        /// <summary>
        ///     Decrypts the stream asynchronous.
        /// </summary>
        /// <param name="encryptedStream">The encrypted stream.</param>
        /// <param name="privateKeyStream">The private key stream.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="outputStream">The output stream.</param>
        /// <returns> CalvoRia.Pgp.PGPLib.DecryptStreamAsync(System.IO.Stream,System.IO.Stream,System.String,System.IO.Stream)</returns>
        public async Task<string> DecryptStreamAsync(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword, Stream outputStream, CancellationToken token = default)
        {
            // Everything before the first await, including these checks, decoder setup and reading
            // the first packet, runs synchronously on the caller's thread. Only the packet
            // dispatch below moves to the pool.
            CheckEmptyParam(encryptedStream, "encryptedStream");
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            CheckEmptyParam(outputStream, "outputStream");

            // Default result. Each successful parse branch replaces it with the file name found in
            // the message's literal data.
            string fileName = String.Empty;
            try
            {
                // BaseLib.GetDecoderStream may return an ArmoredInputStream, as the type test
                // below expects. The using disposes this wrapper only after the awaited parsing
                // finishes.
                using (Stream inStream = BaseLib.GetDecoderStream(encryptedStream))
                {
                    // Clear-signed text is armored but is not a packet stream, so it must be
                    // caught before PgpObjectFactory tries to parse it.
                    if (inStream is ArmoredInputStream)
                    {
                        ArmoredInputStream armored = (ArmoredInputStream)inStream;
                        if (armored.IsClearText())
                        {
                            Debug("Clear text signed data found");

                            ClearSignedHelper csh = new ClearSignedHelper();
                            // No key is passed to the helper. The method returns an empty name
                            // because clear-signed data has no literal packet and therefore no
                            // stored file name.
                            csh.simpleExtract(armored, outputStream);
                            return String.Empty;
                        }
                    }

                    // The factory reads packets lazily from inStream. Only the first object read
                    // decides which parse path is taken.
                    PgpObjectFactory pgpF = new PgpObjectFactory(inStream);

                    Object message = null;
                    try
                    {
                        // This first read can fail on input that is not OpenPGP.
                        message = pgpF.NextPgpObject();
                    }
                    catch (IOException ex)
                    {
                        // An IOException here means the bytes are not a readable packet, and it is
                        // reported as NonPGPDataException with the original as the inner
                        // exception.
                        throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ex);
                    }
                    catch (IndexOutOfRangeException ex)
                    {
                        // Malformed bytes can also cause an IndexOutOfRangeException during this
                        // read. It is mapped to the same NonPGPDataException, so callers see one
                        // exception type for non-OpenPGP input.
                        throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ex);
                    }

                    // A marker packet carries no data and is skipped, but only once. A stream
                    // holding nothing but a marker leaves message null, which is rejected below.
                    if (message is PgpMarker)
                    {
                        message = pgpF.NextPgpObject();
                        Debug("Skipping marker packet.");
                    }

                    // The SignatureCheck is shared with the parse helpers, which record outcomes
                    // on it. This method returns only the file name, not that outcome.
                    SignatureCheck signatureCheck = new SignatureCheck();

                    // The dispatch closure captures message, pgpF and the caller's streams. The
                    // await sits inside the try, so a PgpException thrown on the pool thread is
                    // caught below as well.
                    return await Task.Run(() =>
                    {
                        if (message is PgpEncryptedDataList)
                        {
                            PgpEncryptedDataList encryptedData = (PgpEncryptedDataList)message;
                            // The ciphertext is opened with the private key stream and password.
                            // The false flag is the one the decrypt-and-verify methods set to
                            // true, and no sender public key is given.
                            fileName = ParseEncryptedData(encryptedData, false, signatureCheck, null, privateKeyStream, privateKeyPassword, null, outputStream);
                        }
                        else if (message is PgpCompressedData)
                        {
                            PgpCompressedData cData = (PgpCompressedData)message;
                            // Compressed data that is not encrypted needs no private key, so null
                            // is passed for every key source.
                            fileName = ParseCompressedData(cData, false, signatureCheck, null, null, outputStream);
                        }
                        else if (message is PgpOnePassSignatureList)
                        {
                            PgpOnePassSignatureList p1 = (PgpOnePassSignatureList)message;
                            // Signed-only data is unpacked with no public key supplied.
                            // ParseSignedData receives pgpF so it can read the packets that follow
                            // the one-pass signature list.
                            fileName = ParseSignedData(p1, pgpF, null, null, outputStream, signatureCheck);
                        }
                        else if (message is PgpSignatureList)
                        {
                            PgpSignatureList p3 = (PgpSignatureList)message;
                            // Handles a signature list that comes before the signed data.
                            // ParseSignedDataVersion3 reads the remaining packets from the same
                            // factory.
                            fileName = ParseSignedDataVersion3(p3, pgpF, null, null, outputStream, signatureCheck);
                        }
                        else if (message is PgpLiteralData)
                        {
                            PgpLiteralData ld = (PgpLiteralData)message;
                            // A bare literal packet is written out as it is, and its stored name
                            // is returned.
                            fileName = ParseLiteralData(ld, outputStream);
                        }
                        else if (message == null)
                        {
                            // A null object means the stream ended before any packet was read, for
                            // example on empty input or after a lone marker packet.
                            throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
                        }
                        else
                        {
                            // Any other first packet, such as a key block, is rejected. The
                            // message includes message.ToString() so the log shows what was found.
                            throw new NonPGPDataException("Unknown message format: " + message?.ToString());
                        }

                        // This becomes the result of the task, which the outer await returns to
                        // the caller.
                        return fileName;
                    });
                }
            }
            catch (PgpException ex)
            {
                // The original BouncyCastle exception is logged before it is converted.
                Debug("PGPException " + ex?.ToString());
                // BaseLib.newPGPException converts the BouncyCastle PgpException before it is
                // rethrown. NonPGPDataException and other types pass through unchanged unless they
                // derive from PgpException.
                throw BaseLib.newPGPException(ex);
            }
        }

        /// <summary>
        ///     Decrypts the stream asynchronous.
        /// </summary>
        /// <param name="encryptedStream">The encrypted stream.</param>
        /// <param name="keyStore">The key store.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="outputStream">The output stream.</param>
        /// <returns>CalvoRia.Pgp.PGPLib.DecryptStreamAsync(System.IO.Stream,CalvoRia.Pgp.KeyStore,System.String,System.IO.Stream)</returns>
        public async Task<string> DecryptStreamAsync(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword, Stream outputStream, CancellationToken token = default)
        {
            // Same dispatch as the key-stream overload, but the whole pipeline, from decoder setup
            // to the first packet read, runs inside Task.Run.
            if (encryptedStream == null)
            {
                throw new ArgumentNullException("encryptedStream");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }
            Interrupt interrupt = new AsyncInterrupt(token);
            // Because the try is inside the lambda, PgpException conversion happens on the pool
            // thread and the converted exception reaches the caller through the task.
            return await Task.Run(() =>
            {
                string fileName = String.Empty;
                try
                {
                    // The decoder wrapper is disposed when the lambda leaves this block, whether
                    // by return, by falling through or by an exception.
                    using (Stream inStream = BaseLib.GetDecoderStream(encryptedStream))
                    {
                        if (inStream is ArmoredInputStream)
                        {
                            ArmoredInputStream armored = (ArmoredInputStream)inStream;
                            if (armored.IsClearText())
                            {
                                Debug("Clear text signed data found");

                                ClearSignedHelper csh = new ClearSignedHelper();
                                csh.simpleExtract(armored, outputStream);
                                // This return leaves only the lambda. The task's result becomes
                                // the empty name, since clear-signed data carries no file name.
                                return String.Empty;
                            }
                        }

                        PgpObjectFactory pgpF = new PgpObjectFactory(inStream);

                        Object message = null;
                        try
                        {
                            // As in the stream-key overload, only this first read is wrapped, so
                            // later reads inside the parse helpers are not mapped to
                            // NonPGPDataException here.
                            message = pgpF.NextPgpObject();
                        }
                        catch (IOException ex)
                        {
                            throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ex);
                        }
                        catch (IndexOutOfRangeException ex)
                        {
                            throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ex);
                        }

                        if (message is PgpMarker)
                        {
                            Debug("Skipping marker packet.");
                            // Only one marker packet is skipped. If another marker follows, it
                            // reaches the type tests and is rejected as an unknown format.
                            message = pgpF.NextPgpObject();
                        }

                        SignatureCheck signatureCheck = new SignatureCheck();

                        if (message is PgpEncryptedDataList)
                        {
                            PgpEncryptedDataList encryptedData = (PgpEncryptedDataList)message;
                            // The key store fills the key-store slot and null fills the
                            // private-key-stream slot, the opposite of the stream overload, so the
                            // secret key comes from the store.
                            fileName = ParseEncryptedData(encryptedData, false, signatureCheck, keyStore, null, privateKeyPassword, null, outputStream);
                        }
                        else if (message is PgpCompressedData)
                        {
                            PgpCompressedData cData = (PgpCompressedData)message;
                            // Compressed content is unpacked without key material, exactly as in
                            // the stream-key overload.
                            fileName = ParseCompressedData(cData, false, signatureCheck, null, null, outputStream);
                        }
                        else if (message is PgpOnePassSignatureList)
                        {
                            PgpOnePassSignatureList p1 = (PgpOnePassSignatureList)message;
                            fileName = ParseSignedData(p1, pgpF, null, null, outputStream, signatureCheck);
                        }
                        else if (message is PgpSignatureList)
                        {
                            PgpSignatureList p3 = (PgpSignatureList)message;
                            fileName = ParseSignedDataVersion3(p3, pgpF, null, null, outputStream, signatureCheck);
                        }
                        else if (message is PgpLiteralData)
                        {
                            PgpLiteralData ld = (PgpLiteralData)message;
                            fileName = ParseLiteralData(ld, outputStream);
                        }
                        else if (message == null)
                        {
                            // Empty input, or a stream holding only a marker packet, ends up here.
                            throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
                        }
                        else
                        {
                            throw new NonPGPDataException("Unknown message format: " + message?.ToString());
                        }
                    }
                }
                catch (PgpException ex)
                {
                    Debug("PGPException " + ex?.ToString());
                    throw BaseLib.newPGPException(ex);
                }
                // Every successful branch falls through to this single return, after the decoder
                // stream has been disposed.
                return fileName;
            });
        }

        #endregion

        #region Multiple File Decryption

        /*
         * PGPLib.DecryptFileInFolder(string, string, string, string)
         */
        public async Task<string[]> DecrypToAsync(string encryptedFile, string privateKeyFile, string privateKeyPassword, string outputFolderLocation, CancellationToken token = default)
        {
            // Alias that forwards every argument, including the token, to
            // DecryptFileInFolderAsync.
            return await DecryptFileInFolderAsync(encryptedFile, privateKeyFile, privateKeyPassword, outputFolderLocation, token);
        }

        /// <summary>
        /// Decrypts into a folder instead of one output file. It returns the names reported by the
        /// Parse*To helpers for the files they wrote.
        /// </summary>
        public async Task<string[]> DecryptFileInFolderAsync(string encryptedFile, string privateKeyFile, string privateKeyPassword, string outputFolderLocation, CancellationToken token = default)
        {
            CheckEmptyParam(encryptedFile, "encryptedFile");
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(outputFolderLocation, "outputFolderLocation");

            // The input path and the target folder are logged before any file is opened.
            Debug("Decrypting file {0}", encryptedFile);
            Debug("Decrypting to {0}", outputFolderLocation);

            // Both the encrypted input and the key go through ReadFileOrAsciiString. Both streams
            // stay open until the folder decryption has finished.
            using (Stream encryptedStream = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile"))
            using (Stream privateKeyFileStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
            {
                // The actual parsing is done by the stream-key folder overload.
                return await DecryptStreamInFolderAsync(encryptedStream, privateKeyFileStream, privateKeyPassword, outputFolderLocation, token);
            }
        }

        /*
         * PGPLib.DecryptFileInFolder(string, string, string, string)
         */
        public async Task<string[]> DecryptFileInFolderAsync(string encryptedFile, KeyStore keyStore, string privateKeyPassword, string outputFolderLocation, CancellationToken token = default)
        {
            // Key store version of folder decryption. The key comes from the store, so only the
            // encrypted input needs a stream.
            CheckEmptyParam(encryptedFile, "encryptedFile");
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(outputFolderLocation, "outputFolderLocation");

            Debug("Decrypting file {0}", encryptedFile);
            Debug("Decrypting to {0}", outputFolderLocation);
            using (Stream encryptedStream = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile"))
            {
                // The encrypted stream is disposed only after the awaited folder decryption has
                // completed.
                return await DecryptStreamInFolderAsync(encryptedStream, keyStore, privateKeyPassword, outputFolderLocation, token);
            }
        }

        /*
         * PGPLib.DecryptStreamInFolder(Stream, KeyStore , string, string)
         */
        public async Task<string[]> DecryptStreamInFolderAsync(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword, string outputFolderLocation, CancellationToken token = default)
        {
            // Folder version of stream decryption. There is no clear-signed check here, so the
            // decoded stream goes directly to PgpObjectFactory.
            CheckEmptyParam(encryptedStream, "encryptedStream");
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(outputFolderLocation, "outputFolderLocation");

            // Starts as an empty array. Every successful branch overwrites it with the names
            // written under outputFolderLocation.
            string[] fileNames = new string[0];
            try
            {
                // Reading the first packet happens on the caller's thread before the await, as in
                // DecryptStreamAsync. Only the dispatch runs on the pool.
                using (Stream inStream = BaseLib.GetDecoderStream(encryptedStream))
                {
                    PgpObjectFactory pgpF = new PgpObjectFactory(inStream);

                    Object message = null;
                    try
                    {
                        message = pgpF.NextPgpObject();
                    }
                    catch (IOException ex)
                    {
                        throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ex);
                    }
                    catch (IndexOutOfRangeException ex)
                    {
                        throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ex);
                    }

                    if (message is PgpMarker)
                    {
                        Debug("Skipping marker packet.");
                        // A stream holding only a marker leaves message null after this read, and
                        // the null branch below rejects it.
                        message = pgpF.NextPgpObject();
                    }

                    return await Task.Run(() =>
                    {
                        if (message is PgpEncryptedDataList)
                        {
                            PgpEncryptedDataList encryptedData = (PgpEncryptedDataList)message;
                            // The key store fills the key-store slot and the private key stream is
                            // null. The folder path replaces the output stream used by the
                            // single-output methods.
                            fileNames = ParseEncryptedDataTo(encryptedData, false, keyStore, null, privateKeyPassword, null, outputFolderLocation);
                        }
                        else if (message is PgpCompressedData)
                        {
                            PgpCompressedData cData = (PgpCompressedData)message;
                            // Unlike DecryptStreamAsync, compressed data here also receives the
                            // key store, so the folder helper has key material available for
                            // nested content.
                            fileNames = ParseCompressedDataTo(cData, false, keyStore, null, outputFolderLocation);
                        }
                        else if (message is PgpOnePassSignatureList)
                        {
                            PgpOnePassSignatureList p1 = (PgpOnePassSignatureList)message;
                            // A new SignatureCheck is made for this call only. Its outcome is not
                            // returned, because the method returns file names.
                            fileNames = ParseSignedDataTo(p1, pgpF, null, null, outputFolderLocation, new SignatureCheck());
                        }
                        else if (message is PgpSignatureList)
                        {
                            PgpSignatureList p3 = (PgpSignatureList)message;
                            // Version 3 signed data is handled the same way, with the packets that
                            // follow read from pgpF.
                            fileNames = ParseSignedDataVersion3To(p3, pgpF, null, null, outputFolderLocation, new SignatureCheck());
                        }
                        else if (message is PgpLiteralData)
                        {
                            PgpLiteralData ld = (PgpLiteralData)message;
                            // A bare literal packet is written into the folder under its own name,
                            // with no key material involved.
                            fileNames = ParseLiteralDataTo(ld, null, outputFolderLocation);
                        }
                        else if (message == null)
                        {
                            // Empty input, or a marker followed by nothing, is reported as
                            // non-OpenPGP data.
                            throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
                        }
                        else
                        {
                            throw new NonPGPDataException("Unknown message format: " + message?.ToString());
                        }

                        return fileNames;
                    });
                }
            }
            catch (PgpException ex)
            {
                // Only the PgpException is converted. NonPGPDataException from the branches above
                // propagates as it is.
                throw BaseLib.newPGPException(ex);
            }
        }

        /*
         * PGPLib.DecryptStreamInFolder(Stream, Stream, string, string)
         */
        public async Task<string[]> DecryptStreamInFolderAsync(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword, string outputFolderLocation, CancellationToken token = default)
        {
            // Folder decryption with a private key stream. It mirrors the key-store overload with
            // the key sources swapped.
            CheckEmptyParam(encryptedStream, "encryptedStream");
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            CheckEmptyParam(outputFolderLocation, "outputFolderLocation");

            string[] fileNames = new string[0];
            try
            {
                using (Stream inStream = BaseLib.GetDecoderStream(encryptedStream))
                {
                    PgpObjectFactory pgpF = new PgpObjectFactory(inStream);
                    Object message = null;
                    try
                    {
                        message = pgpF.NextPgpObject();
                    }
                    catch (IOException ex)
                    {
                        throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ex);
                    }
                    catch (IndexOutOfRangeException ex)
                    {
                        throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ex);
                    }

                    if (message is PgpMarker)
                    {
                        Debug("Skipping PGP marker.");
                        message = pgpF.NextPgpObject();
                    }

                    return await Task.Run(() =>
                    {
                        if (message is PgpEncryptedDataList)
                        {
                            PgpEncryptedDataList encryptedData = (PgpEncryptedDataList)message;
                            // The private key stream and password open the ciphertext, and null
                            // fills the key-store slot.
                            fileNames = ParseEncryptedDataTo(encryptedData, false, null, privateKeyStream, privateKeyPassword, null, outputFolderLocation);
                        }
                        else if (message is PgpCompressedData)
                        {
                            PgpCompressedData cData = (PgpCompressedData)message;
                            // No key material is passed for compressed data in this overload,
                            // unlike the key-store variant.
                            fileNames = ParseCompressedDataTo(cData, false, null, null, outputFolderLocation);
                        }
                        else if (message is PgpOnePassSignatureList)
                        {
                            PgpOnePassSignatureList p1 = (PgpOnePassSignatureList)message;
                            fileNames = ParseSignedDataTo(p1, pgpF, null, null, outputFolderLocation, new SignatureCheck());
                        }
                        else if (message is PgpSignatureList)
                        {
                            PgpSignatureList p3 = (PgpSignatureList)message;
                            fileNames = ParseSignedDataVersion3To(p3, pgpF, null, null, outputFolderLocation, new SignatureCheck());
                        }
                        else if (message is PgpLiteralData)
                        {
                            PgpLiteralData ld = (PgpLiteralData)message;
                            fileNames = ParseLiteralDataTo(ld, null, outputFolderLocation);
                        }
                        else if (message == null)
                        {
                            throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
                        }
                        else
                        {
                            throw new NonPGPDataException("Unknown message format: " + message?.ToString());
                        }

                        return fileNames;
                    });
                }
            }
            catch (PgpException ex)
            {
                Debug("PGPException " + ex?.ToString());
                // The PgpException is logged and then converted by BaseLib.newPGPException before
                // being rethrown.
                throw BaseLib.newPGPException(ex);
            }
        }

        #endregion

        #region Signing

        #region String Signing

        /// <summary>
        /// Signs UTF-8 text into an armored one-pass signed message whose literal packet is named
        /// "text.txt". The signed message embeds the text itself.
        /// </summary>
        public async Task<string> SignStringAsync(string message, string privateKeyFile, string privateKeyPassword, CancellationToken token = default)
        {
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }
            // This overload has no message guard, so a null message makes Encoding.UTF8.GetBytes
            // throw ArgumentNullException.
            using (Stream dataStream = new MemoryStream(Encoding.UTF8.GetBytes(message)))
            using (Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
            using (MemoryStream outStream = new MemoryStream())
            {
                // Armor is forced on so that the output can be returned as text, and the token
                // goes on to the signing loop.
                await SignStreamAsync(dataStream, "text.txt", privateKeyStream, privateKeyPassword, outStream, true, token);
                // The buffer is rewound after signing, before BaseLib.AsciiGetString reads it.
                outStream.Position = 0;
                return BaseLib.AsciiGetString(outStream);
            }
        }

        /// <summary>
        /// Key ID variant that first builds the signing key stream from the key store.
        /// </summary>
        public async Task<string> SignStringAsync(string message, KeyStore keyStore, long keyId, string privateKeyPassword, CancellationToken token = default)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            // createPrivateRingStream produces the key stream that SignStreamAsync reads in place
            // of a key file. It is disposed along with the other two streams.
            using (Stream dataStream = new MemoryStream(Encoding.UTF8.GetBytes(message)))
            using (Stream privateKeyStream = createPrivateRingStream(keyStore, keyId))
            using (MemoryStream outStream = new MemoryStream())
            {
                await SignStreamAsync(dataStream, "text.txt", privateKeyStream, privateKeyPassword, outStream, true, token);
                outStream.Position = 0;
                return BaseLib.AsciiGetString(outStream);
            }
        }

        /// <summary>
        /// userIdOrHexKeyId is passed as it stands to createPrivateRingStream, which uses it to
        /// find the signing key in the store.
        /// </summary>
        public async Task<string> SignStringAsync(string message, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, CancellationToken token = default)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            using (Stream dataStream = new MemoryStream(Encoding.UTF8.GetBytes(message)))
            using (Stream privateKeyStream = createPrivateRingStream(keyStore, userIdOrHexKeyId))
            using (MemoryStream outStream = new MemoryStream())
            {
                await SignStreamAsync(dataStream, "text.txt", privateKeyStream, privateKeyPassword, outStream, true, token);
                outStream.Position = 0;
                return BaseLib.AsciiGetString(outStream);
            }
        }

        /// <summary>
        /// Wraps the synchronous SignStringV3 on a pool thread. This overload takes no token, so
        /// the operation cannot be cancelled.
        /// </summary>
        public async Task<string> SignStringV3Async(string message, string privateKeyFile, string privateKeyPassword)
        {
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }
            return await Task.Run(() =>
            {
                return SignStringV3(message, privateKeyFile, privateKeyPassword);
            });
        }

        /// <summary>
        /// V3 string signing with a key chosen by numeric key ID. Only the key store is guarded
        /// before the work is queued.
        /// </summary>
        public async Task<string> SignStringV3Async(string message, KeyStore keyStore, long keyId, string privateKeyPassword)
        {
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            return await Task.Run(() =>
            {
                return SignStringV3(message, keyStore, keyId, privateKeyPassword);
            });
        }

        /// <summary>
        /// V3 string signing with the key chosen by user ID or hex key ID. The synchronous
        /// SignStringV3 does the work on a pool thread.
        /// </summary>
        public async Task<string> SignStringV3Async(string message, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword)
        {
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            return await Task.Run(() =>
            {
                return SignStringV3(message, keyStore, userIdOrHexKeyId, privateKeyPassword);
            });
        }

        #endregion

        #region File Signing

        /// <summary>
        /// Signs a file into a one-pass signed message in outputFile. The stored name is the data
        /// file's name without its directory.
        /// </summary>
        public async Task SignFileAsync(string dataFile, string privateKey, string privateKeyPassword, string outputFile, bool asciiArmor, CancellationToken token = default)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (privateKey == null)
            {
                throw new ArgumentNullException("privateKey");
            }
            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }
            try
            {
                // The data file is opened before the output is created, so a missing data file
                // fails without touching outputFile.
                using (Stream dataStream = System.IO.File.OpenRead(dataFile))
                using (Stream outStream = System.IO.File.Create(outputFile))
                using (Stream keyStream = BaseLib.ReadFileOrAsciiString(privateKey, "privateKey"))
                {
                    // The streams stay open until SignStreamAsync, including its pool-thread loop,
                    // has finished, because the await is inside the using block.
                    await SignStreamAsync(dataStream, Path.GetFileName(dataFile), keyStream, privateKeyPassword, outStream, asciiArmor, token);
                }
            }
            catch (PgpException ex)
            {
                // Only a PgpException triggers cleanup. By now the using block has closed the
                // output, so the partial file can be deleted, and any deletion error is swallowed
                // so the signing failure is what the caller sees.
                try
                {
                    System.IO.File.Delete(outputFile);
                }
                catch (Exception)
                { }
                // The PgpException is converted through BaseLib.newPGPException. Other exceptions,
                // such as IOException or OperationCanceledException, skip this catch and leave
                // outputFile in place.
                throw BaseLib.newPGPException(ex);
            }
        }

        /// <summary>
        /// Same as the key-file overload, with the signing key taken from the store by numeric key
        /// ID.
        /// </summary>
        public async Task SignFileAsync(string dataFile, KeyStore keyStore, long keyId, string privateKeyPassword, string outputFile, bool asciiArmor, CancellationToken token = default)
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
            try
            {
                using (Stream dataStream = System.IO.File.OpenRead(dataFile))
                using (Stream outStream = System.IO.File.Create(outputFile))
                using (Stream keyStream = createPrivateRingStream(keyStore, keyId))
                {
                    // Cancellation through the token raises OperationCanceledException, which the
                    // PgpException catch does not handle, so a cancelled run keeps its partial
                    // output.
                    await SignStreamAsync(dataStream, Path.GetFileName(dataFile), keyStream, privateKeyPassword, outStream, asciiArmor, token);
                }
            }
            catch (PgpException ex)
            {
                // Deletion runs after the output stream has been disposed, and a failed delete is
                // ignored.
                try
                {
                    System.IO.File.Delete(outputFile);
                }
                catch (Exception)
                { }
                throw BaseLib.newPGPException(ex);
            }
        }

        /// <summary>
        /// Same as the key-file overload, with the signing key looked up by user ID or hex key ID.
        /// </summary>
        public async Task SignFileAsync(string dataFile, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, string outputFile, bool asciiArmor, CancellationToken token = default)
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
            try
            {
                using (Stream dataStream = System.IO.File.OpenRead(dataFile))
                using (Stream outStream = System.IO.File.Create(outputFile))
                using (Stream keyStream = createPrivateRingStream(keyStore, userIdOrHexKeyId))
                {
                    await SignStreamAsync(dataStream, Path.GetFileName(dataFile), keyStream, privateKeyPassword, outStream, asciiArmor, token);
                }
            }
            catch (PgpException ex)
            {
                try
                {
                    System.IO.File.Delete(outputFile);
                }
                catch (Exception)
                { }
                throw BaseLib.newPGPException(ex);
            }
        }

        #endregion

        #region V3 Signing

        /// <summary>
        /// V3 file signing delegated entirely to the synchronous SignFileV3 on a pool thread. There
        /// is no cleanup of outputFile at this level.
        /// </summary>
        public async Task SignFileV3Async(string dataFile, string privateKeyFile, string privateKeyPassword, string outputFile, bool asciiArmor)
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
            await Task.Run(() =>
            {
                SignFileV3(dataFile, privateKeyFile, privateKeyPassword, outputFile, asciiArmor);
            });
        }

        /// <summary>
        /// V3 file signing with a key ID into the store. The arguments are checked, then SignFileV3
        /// runs on the pool.
        /// </summary>
        public async Task SignFileV3Async(string dataFile, KeyStore keyStore, long keyId, string privateKeyPassword, string outputFile, bool asciiArmor)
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
            await Task.Run(() =>
            {
                SignFileV3(dataFile, keyStore, keyId, privateKeyPassword, outputFile, asciiArmor);
            });
        }

        /// <summary>
        /// V3 file signing with a user ID or hex key ID. It has the same shape as the two overloads
        /// above.
        /// </summary>
        public async Task SignFileV3Async(string dataFile, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, string outputFile, bool asciiArmor)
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
            await Task.Run(() =>
            {
                SignFileV3(dataFile, keyStore, userIdOrHexKeyId, privateKeyPassword, outputFile, asciiArmor);
            });
        }

        /// <summary>
        /// V3 stream signing that stores the data under defaultFileNameLabel. None of the streams
        /// are disposed here.
        /// </summary>
        public async Task SignStreamV3Async(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, Stream outputStream, bool asciiArmor)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (privateKeyStream == null)
            {
                throw new ArgumentNullException("privateKeyStream");
            }
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }
            await Task.Run(() =>
            {
                SignStreamV3(dataStream, defaultFileNameLabel, privateKeyStream, privateKeyPassword, outputStream, asciiArmor);
            });
        }

        /// <summary>
        /// V3 stream signing with the key taken from the store by numeric key ID.
        /// </summary>
        public async Task SignStreamV3Async(Stream dataStream, KeyStore keyStore, long keyId, string privateKeyPassword, Stream outputStream, bool asciiArmor)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }
            await Task.Run(() =>
            {
                SignStreamV3(dataStream, defaultFileNameLabel, keyStore, keyId, privateKeyPassword, outputStream, asciiArmor);
            });
        }

        /// <summary>
        /// V3 stream signing with the key looked up by user ID or hex key ID.
        /// </summary>
        public async Task SignStreamV3Async(Stream dataStream, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, Stream outputStream, bool asciiArmor)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }

            await Task.Run(() =>
            {
                SignStreamV3(dataStream, defaultFileNameLabel, keyStore, userIdOrHexKeyId, privateKeyPassword, outputStream, asciiArmor);
            });
        }

        #endregion

        #region Stream Signing

        /*
         * PGPLib.SignStream(System.IO.Stream, System.IO.Stream, string, System.IO.Stream, bool);
         */
        public async Task SignStreamAsync(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, Stream outputStream, bool asciiArmor, CancellationToken token = default)
        {
            // Fills in defaultFileNameLabel as the internal name and forwards everything,
            // including the token.
            await SignStreamAsync(dataStream, defaultFileNameLabel, privateKeyStream, privateKeyPassword, outputStream, asciiArmor, token);
        }

        /// <summary>
        /// Writes a one-pass signature packet, then the literal data, then the final signature
        /// packet, optionally inside a compressed packet and ASCII armor. Key reading and stream
        /// setup run on the caller's thread, while hashing and writing run on the pool and poll the
        /// token once per 1 MiB chunk.
        /// </summary>
        public async Task SignStreamAsync(Stream dataStream, string internalFileName, Stream privateKeyStream, string privateKeyPassword, Stream outputStream, bool asciiArmor, CancellationToken token = default)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (privateKeyStream == null)
            {
                throw new ArgumentNullException("privateKeyStream");
            }
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }

            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            CheckEmptyParam(dataStream, "dataStream");
            CheckEmptyParam(outputStream, "outputStream");

            // A null or empty name is replaced with defaultFileNameLabel, so the literal packet is
            // never given an empty name by this path.
            if (String.IsNullOrEmpty(internalFileName))
            {
                internalFileName = defaultFileNameLabel;
            }
            // ReadSigningSecretKey picks the secret key used for signing from privateKeyStream.
            // This read happens before the await, on the caller's thread.
            PgpSecretKey pgpSec = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

            Stream originalOutStream = null;
            // When armoring, outputStream is rebound to an ArmoredOutputStream over the caller's
            // stream, so every later write passes through the armor. originalOutStream keeps the
            // caller's stream.
            if (asciiArmor)
            {
                Debug("Output is ASCII armored");
                originalOutStream = outputStream;
                outputStream = new ArmoredOutputStream(originalOutStream);
                // The version header is set on the armored stream, so it only appears in armored
                // output.
                SetAsciiVersionHeader(outputStream);
            }

            Debug("Signature with hash algorithm {0}", Hash.ToString());
            // The secret key is unlocked with the password here. A wrong password fails at this
            // point, before the signing loop writes any data.
            PgpPrivateKey pgpPrivKey = BaseLib.ExtractPrivateKey(pgpSec, privateKeyPassword);
            // The signature uses the key's own public-key algorithm and the hash named by the
            // inherited Hash setting, converted by name through BaseLib.ParseHashAlgorithm.
            PgpSignatureGenerator sGen = new PgpSignatureGenerator(pgpSec.PublicKey.Algorithm, BaseLib.ParseHashAlgorithm(Hash.ToString()));

            // BinaryDocument is the OpenPGP binary signature type, in which the bytes are hashed
            // exactly as read, with no line-ending normalization.
            sGen.InitSign(PgpSignature.BinaryDocument, pgpPrivKey);

            // Each user ID on the key gets a fresh subpacket set holding a non-critical Signer's
            // User ID. SetHashedSubpackets replaces the previous set, so the signature carries the
            // last user ID enumerated, and none if the key has no user IDs.
            foreach (string userId in pgpSec.PublicKey.GetUserIds())
            {
                PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
                Debug("Signing for user Id {0}", userId);
                spGen.SetSignerUserId(false, userId);
                sGen.SetHashedSubpackets(spGen.Generate());
            }

            // The compression algorithm comes from PreferredCompression applied to the signing
            // key's public part.
            CompressionAlgorithmTag cAlgorithm = PreferredCompression(pgpSec.PublicKey);
            // The compressed-data generator is created in every case but is opened only when
            // compression is actually used.
            PgpCompressedDataGenerator cGen = new PgpCompressedDataGenerator(cAlgorithm);
            BcpgOutputStream bOut = null;
            // Uncompressed output writes packets straight to the output stream, which may be
            // armored. Otherwise cGen.Open wraps it, so the one-pass header, literal data and
            // signature all sit inside one compressed packet.
            if (cAlgorithm.Equals(CompressionAlgorithmTag.Uncompressed))
            {
                Debug("No Compression");
                bOut = new BcpgOutputStream(outputStream);
            }
            else
            {
                Debug("Compression algorithm is {0}", cAlgorithm.ToString());
                bOut = new BcpgOutputStream(cGen.Open(outputStream));
            }
            // Everything below runs on a pool thread. The generators and streams built above are
            // captured by the lambda.
            await Task.Run(() =>
            {
                // Wraps the caller's token. With the default token nothing can ever be cancelled,
                // so the check in the loop never throws.
                AsyncInterrupt interrupt = new AsyncInterrupt(token);
                // This using ties the packet stream's lifetime to the lambda even though it was
                // created outside it, so it is disposed after the trailing signature and
                // cGen.Close.
                using (bOut)
                {
                    // The one-pass header must come before the data so that a reader knows the
                    // hash setup before the content arrives. The false argument is the nested
                    // flag, left off because only one signature is produced.
                    sGen.GenerateOnePassVersion(false).Encode(bOut);
                    // Opens the literal packet with GetContentType's format, the stored name and
                    // the current UTC time. The 1 MiB array is the packet's partial-length buffer,
                    // so data is written in chunks of that size without knowing the total length
                    // in advance.
                    using (Stream lOut = new PgpLiteralDataGenerator().Open(bOut, GetContentType(), internalFileName, DateTime.UtcNow, new byte[1048576]))
                    {
                        byte[] buf = new byte[1048576];
                        int len = 0;
                        // Each chunk is written to the literal packet and fed to the signature
                        // hash, so the signed bytes are exactly the stored bytes. A 2.5 MiB input
                        // gives reads of 1048576, 1048576 and 524288 bytes, then 0, which ends the
                        // loop.
                        while ((len = dataStream.Read(buf, 0, buf.Length)) > 0)
                        {
                            // The check comes after a read and before the write. A cancelled token
                            // therefore throws OperationCanceledException with the output left
                            // partway through the message.
                            interrupt.ThrowIfInterrupted();
                            lOut.Write(buf, 0, len);
                            // Empty input never enters the loop, yet a valid signature over zero
                            // bytes is still produced below.
                            sGen.Update(buf, 0, len);
                        }
                    }
                    // The signature packet can only be computed after all the data has been
                    // hashed. It follows the closed literal packet, as the one-pass layout
                    // requires.
                    sGen.Generate().Encode(bOut);
                    // Closing the generator finishes the compressed packet before bOut is disposed
                    // by the enclosing using.
                    cGen.Close();
                }

                // When armor was used, outputStream refers to the ArmoredOutputStream, so
                // BaseLib.CloseAsciiStream finishes the armored block rather than the caller's own
                // stream.
                if (asciiArmor)
                {
                    BaseLib.CloseAsciiStream(outputStream);
                }
            });
        }

        /// <summary>
        /// Builds the key stream from the store by key ID and forwards with defaultFileNameLabel.
        /// The key stream is disposed when the forwarded call completes.
        /// </summary>
        public async Task SignStreamAsync(Stream dataStream, KeyStore keyStore, long keyId, string privateKeyPassword, Stream outputStream, bool asciiArmor, CancellationToken token = default)
        {
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            using (Stream privateKeyStream = createPrivateRingStream(keyStore, keyId))
            {
                await SignStreamAsync(dataStream, defaultFileNameLabel, privateKeyStream, privateKeyPassword, outputStream, asciiArmor, token);
            }
        }

        /// <summary>
        /// Same as above but passes the caller's internal file name, which SignStreamAsync replaces
        /// with the default if it is null or empty.
        /// </summary>
        public async Task SignStreamAsync(Stream dataStream, string internalFileName, KeyStore keyStore, long keyId, string privateKeyPassword, Stream outputStream, bool asciiArmor, CancellationToken token = default)
        {
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            using (Stream privateKeyStream = createPrivateRingStream(keyStore, keyId))
            {
                await SignStreamAsync(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outputStream, asciiArmor, token);
            }
        }

        /// <summary>
        /// Forwards to the labelled key-store overload using defaultFileNameLabel, and that
        /// overload builds its own key stream from the store.
        /// </summary>
        public async Task SignStreamAsync(Stream dataStream, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, Stream outputStream, bool asciiArmor, CancellationToken token = default)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }
            using (Stream privateKeyStream = createPrivateRingStream(keyStore, userIdOrHexKeyId))
            {
                // The delegated call resolves userIdOrHexKeyId against the store again and signs
                // with the key it finds.
                await SignStreamAsync(dataStream, defaultFileNameLabel, keyStore, userIdOrHexKeyId, privateKeyPassword, outputStream, asciiArmor, token);
            }
        }

        /// <summary>
        /// Looks up the signing key by user ID or hex key ID and forwards to the core stream signer
        /// with the caller's file name.
        /// </summary>
        public async Task SignStreamAsync(Stream dataStream, string internalFileName, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, Stream outputStream, bool asciiArmor, CancellationToken token = default)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }
            using (Stream privateKeyStream = createPrivateRingStream(keyStore, userIdOrHexKeyId))
            {
                // The key stream is disposed only after the awaited signing has finished writing.
                await SignStreamAsync(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outputStream, asciiArmor, token);
            }
        }

        #endregion

        #region Clear Signing

        /*
         * PGPLib.ClearSignStream(Stream, Stream, string, HashAlgorithm, Stream) 
         */
        public async Task ClearSignStreamAsync(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, HashAlgorithm hashAlgorithm, Stream outputStream, CancellationToken token = default)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (privateKeyStream == null)
            {
                throw new ArgumentNullException("privateKeyStream");
            }
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }
            // The whole clear-signing runs on the pool: the hash is chosen, the key is read, and
            // ClearSignedHelper writes the signed text to outputStream.
            await Task.Run(() =>
            {
                // The HashAlgorithm value is converted by name into BouncyCastle's
                // HashAlgorithmTag.
                HashAlgorithmTag hashAlg = BaseLib.ParseHashAlgorithm(hashAlgorithm.ToString());

                // If the parsed tag is negative, SHA-256 is used instead, so the helper always
                // receives a non-negative tag.
                if ((int)hashAlg < 0)
                {
                    hashAlg = HashAlgorithmTag.Sha256;
                }

                // The helper is built with the inherited armor version and comment headers, which
                // it uses for the armored output.
                ClearSignedHelper clearSignedHelper = new ClearSignedHelper(AsciiVersionHeader, AsciiCommentHeader);

                // The signing key is read from the stream. KeyIdToHex only formats its ID for the
                // debug log.
                PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
                Debug("Clear text signing key {0}", KeyPairInformation.KeyIdToHex(secretKey.KeyId));
                Debug("Clear text signing with hash {0}", hashAlg.ToString());
                // Password checking and signing are done by the helper, which writes straight to
                // the caller's output stream.
                clearSignedHelper.sign(dataStream, secretKey, privateKeyPassword, hashAlg, outputStream);
            });
        }

        /*
         * PGPLib.ClearSignStream(Stream, KeyStore, long , string, HashAlgorithm, Stream) 
         */
        public async Task ClearSignStreamAsync(Stream dataStream, KeyStore keyStore, long keyId, string privateKeyPassword, HashAlgorithm hashAlgorithm, Stream outputStream, CancellationToken token = default)
        {
            // Key ID variant of clear signing, with the same SHA-256 fallback for a negative tag.
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }
            await Task.Run(() =>
            {
                HashAlgorithmTag hashAlg = BaseLib.ParseHashAlgorithm(hashAlgorithm.ToString());

                if ((int)hashAlg < 0)
                {
                    hashAlg = HashAlgorithmTag.Sha256;
                }

                ClearSignedHelper clearSignedHelper = new ClearSignedHelper(AsciiVersionHeader, AsciiCommentHeader);

                // The key stream from the store exists only inside the task and is disposed after
                // signing.
                using (Stream privateKeyStream = createPrivateRingStream(keyStore, keyId))
                {
                    PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
                    Debug("Clear text signing key {0}", KeyPairInformation.KeyIdToHex(secretKey.KeyId));
                    Debug("Clear text signing with hash {0}", hashAlg.ToString());
                    clearSignedHelper.sign(dataStream, secretKey, privateKeyPassword, hashAlg, outputStream);
                }
            });
        }

        /*
         * PGPLib.ClearSignStream(Stream, user id string, string, HashAlgorithm, Stream) 
         */
        public async Task ClearSignStreamAsync(Stream dataStream, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, HashAlgorithm hashAlgorithm, Stream outputStream, CancellationToken token = default)
        {
            // User ID or hex key ID variant of clear signing. The key is looked up in the store on
            // the pool thread.
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }
            await Task.Run(() =>
            {
                HashAlgorithmTag hashAlg = BaseLib.ParseHashAlgorithm(hashAlgorithm.ToString());

                if ((int)hashAlg < 0)
                {
                    hashAlg = HashAlgorithmTag.Sha256;
                }

                ClearSignedHelper clearSignedHelper = new ClearSignedHelper(AsciiVersionHeader, AsciiCommentHeader);

                using (Stream privateKeyStream = createPrivateRingStream(keyStore, userIdOrHexKeyId))
                {
                    PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
                    Debug("Clear text signing key {0}", KeyPairInformation.KeyIdToHex(secretKey.KeyId));
                    Debug("Clear text signing with hash {0}", hashAlg.ToString());
                    clearSignedHelper.sign(dataStream, secretKey, privateKeyPassword, hashAlg, outputStream);
                }
            });
        }

        /*
         * PGPLib.ClearSignString(string, string, string, HashAlgorithm) 
         */
        public async Task<string> ClearSignStringAsync(string message, string privateKeyFile, string privateKeyPassword, HashAlgorithm hashAlgorithm, CancellationToken token = default)
        {
            // Returns the clear-signed text from the helper's string overload. The parsed tag is
            // passed on without the negative-value fallback that the stream overloads apply.
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }
            return await Task.Run(() =>
            {
                // The key string becomes a stream inside the task, and that stream is disposed
                // once the signed text has been produced.
                using (Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
                {
                    PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
                    HashAlgorithmTag hashAlg = BaseLib.ParseHashAlgorithm(hashAlgorithm.ToString());

                    ClearSignedHelper clearSignedHelper = new ClearSignedHelper(AsciiVersionHeader, AsciiCommentHeader);

                    Debug("Clear text signing with key {0}", KeyPairInformation.KeyIdToHex(secretKey.KeyId));
                    Debug("Clear text signing with hash {0}", hashAlg.ToString());
                    // Password checking and signing happen inside the helper. The returned string
                    // is the complete clear-signed block.
                    return clearSignedHelper.sign(message, secretKey, privateKeyPassword, hashAlg);
                }
            });
        }

        /*
         * PGPLib.ClearSignString(string, KeyStore , long, string, HashAlgorithm) 
         */
        public async Task<string> ClearSignStringAsync(string message, KeyStore keyStore, long keyId, string privateKeyPassword, HashAlgorithm hashAlgorithm, CancellationToken token = default)
        {
            // Clear-signs a string using a key taken from the store by key ID. The signed text is
            // returned directly.
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            return await Task.Run(() =>
            {
                using (Stream privateKeyStream = createPrivateRingStream(keyStore, keyId))
                {
                    PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
                    HashAlgorithmTag hashAlg = BaseLib.ParseHashAlgorithm(hashAlgorithm.ToString());

                    ClearSignedHelper clearSignedHelper = new ClearSignedHelper(AsciiVersionHeader, AsciiCommentHeader);

                    Debug("Clear text signing with key {0}", KeyPairInformation.KeyIdToHex(secretKey.KeyId));
                    Debug("Clear text signing with hash {0}", hashAlg.ToString());
                    return clearSignedHelper.sign(message, secretKey, privateKeyPassword, hashAlg);
                }
            });
        }

        /*
         * PGPLib.ClearSignString(string, KeyStore , string userId, string privateKeyPassword, HashAlgorithm hashAlgorithm) 
         */
        public async Task<string> ClearSignStringAsync(string message, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, HashAlgorithm hashAlgorithm, CancellationToken token = default)
        {
            // Clear-signs a string using a key looked up by user ID or hex key ID. The result
            // comes back from the helper as a string.
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            return await Task.Run(() =>
            {
                using (Stream privateKeyStream = createPrivateRingStream(keyStore, userIdOrHexKeyId))
                {
                    PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
                    HashAlgorithmTag hashAlg = BaseLib.ParseHashAlgorithm(hashAlgorithm.ToString());

                    ClearSignedHelper clearSignedHelper = new ClearSignedHelper(AsciiVersionHeader, AsciiCommentHeader);

                    Debug("Clear text signing with key {0}", KeyPairInformation.KeyIdToHex(secretKey.KeyId));
                    Debug("Clear text signing with hash {0}", hashAlg.ToString());
                    return clearSignedHelper.sign(message, secretKey, privateKeyPassword, hashAlg);
                }
            });
        }

        /*
         * PGPLib.ClearSignFile(string, string, string, HashAlgorithm, string)
         */
        public async Task ClearSignFileAsync(string dataFile, string privateKeyFile, string privateKeyPassword, HashAlgorithm hashAlgorithm, string outputFile, CancellationToken token = default)
        {
            // Clear-signs a file into outputFile, deleting outputFile again if any step fails.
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
            // Both paths are logged before any file is opened.
            Debug("Clear text signing file {0}", dataFile);
            Debug("Output file is {0}", outputFile);

            // The algorithm is parsed back from its name, case-insensitively, into the
            // HashAlgorithm value passed to the stream overload.
            HashAlgorithm hashAlgorithm1 = (HashAlgorithm)Enum.Parse(typeof(HashAlgorithm), hashAlgorithm.ToString(), true);

            try
            {
                // FileShare.ReadWrite lets the data file be read even while another process has it
                // open for writing.
                using (Stream fIn = System.IO.File.Open(dataFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Stream keyIn = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
                using (Stream signStream = System.IO.File.Create(outputFile))
                {
                    // The three streams stay open until the awaited clear-signing is done, and the
                    // using block then closes them before the catch runs.
                    await ClearSignStreamAsync(fIn, keyIn, privateKeyPassword, hashAlgorithm1, signStream, token);
                }
            }
            catch (Exception ex)
            {
                // Any exception, cancellation included, deletes the output after its stream is
                // closed. Errors from the delete are ignored so that the original exception is
                // rethrown.
                try
                {
                    System.IO.File.Delete(outputFile);
                }
                catch (Exception)
                { }
                throw ex;
            }
        }

        /*
         * PGPLib.ClearSignFile(string, KeyStore, long, string, HashAlgorithm, string)
         */
        public async Task ClearSignFileAsync(string dataFile, KeyStore keyStore, long keyId, string privateKeyPassword, HashAlgorithm hashAlgorithm, string outputFile, CancellationToken token = default)
        {
            // Clear-signs a file with a key taken from the store by key ID, with the same cleanup
            // on failure.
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
            HashAlgorithm hashAlgorithm1 = (HashAlgorithm)Enum.Parse(typeof(HashAlgorithm), hashAlgorithm.ToString(), true);

            try
            {
                // The data file is opened for reading with FileShare.ReadWrite, then the output is
                // created.
                using (Stream fIn = System.IO.File.Open(dataFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Stream signStream = System.IO.File.Create(outputFile))
                {
                    await ClearSignStreamAsync(fIn, keyStore, keyId, privateKeyPassword, hashAlgorithm1, signStream, token);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // The output file is deleted on any failure. A failed delete does not replace
                    // the original exception.
                    System.IO.File.Delete(outputFile);
                }
                catch (Exception)
                { }
                throw ex;
            }
        }

        /*
         * PGPLib.ClearSignFile(string, KeyStore, string, string,  HashAlgorithm, string)
         */
        public async Task ClearSignFileAsync(string dataFile, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, HashAlgorithm hashAlgorithm, string outputFile, CancellationToken token = default)
        {
            // Clear-signs a file with a key looked up by user ID or hex key ID, deleting the
            // output on failure.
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

            HashAlgorithm hashAlgorithm1 = (HashAlgorithm)Enum.Parse(typeof(HashAlgorithm), hashAlgorithm.ToString(), true);

            try
            {
                using (Stream fIn = System.IO.File.Open(dataFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Stream signStream = System.IO.File.Create(outputFile))
                {
                    await ClearSignStreamAsync(fIn, keyStore, userIdOrHexKeyId, privateKeyPassword, hashAlgorithm1, signStream, token);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    System.IO.File.Delete(outputFile);
                }
                catch (Exception)
                { }
                throw ex;
            }
        }

        #endregion

        #region Verification

        /*
         *  PGPLib.VerifyStringWithoutExtracting(String, string, string) 
         */
        public async Task<SignatureCheckResult> VerifyStringWithoutExtractingAsync(string signedString, string publicKeyFile, CancellationToken token = default)
        {
            // Verifies a signed string. The content extracted during verification is written to a
            // DummyStream and is not returned to the caller.
            if (publicKeyFile == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }

            using (Stream dataStream = BaseLib.ReadFileOrAsciiString(signedString, "signedString"))
            using (DummyStream fOut = new DummyStream())
            using (Stream keyStream = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKey"))
            {
                // The signature check is done by the key-stream overload of VerifyStreamAsync, and
                // this method returns only its result.
                return await VerifyStreamAsync(dataStream, keyStream, fOut, token);
            }
        }

        /*
         * PGPLib.VerifyString(String, string, string) 
         */
        public async Task<Tuple<SignatureCheckResult, string>> VerifyStringAsync(string signedString, string publicKeyFile, CancellationToken token = default)
        {
            // Verifies a signed string and also returns the signed content.
            if (publicKeyFile == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }

            using (Stream dataStream = BaseLib.ReadFileOrAsciiString(signedString, "signedString"))
            using (MemoryStream fOut = new MemoryStream())
            using (Stream keyStream = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKey"))
            {
                // Verification writes the extracted content into fOut, which is read only after
                // the awaited verification has finished.
                SignatureCheckResult signatureCheckResult = await VerifyStreamAsync(dataStream, keyStream, fOut, token);
                // The content is decoded as UTF-8 and paired with the verification result in a
                // tuple.
                string message = BaseLib.UTF8GetString(fOut);
                return new Tuple<SignatureCheckResult, string>(signatureCheckResult, message);
            }
        }

        /*
         * PGPLib.VerifyStringWithoutExtracting(String, KeyStore) 
         */
        public async Task<SignatureCheckResult> VerifyStringWithoutExtractingAsync(string signedString, KeyStore keyStore, CancellationToken token = default)
        {
            // Key store version: the signer's public key is looked up in the store, and the
            // extracted content is not returned.
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            using (Stream dataStream = BaseLib.ReadFileOrAsciiString(signedString, "signedString"))
            using (DummyStream fOut = new DummyStream())
            {
                return await VerifyStreamAsync(dataStream, keyStore, fOut, token);
            }
        }

        /*
         * PGPLib.VerifyString(String, KeyStore) 
         */
        public async Task<Tuple<SignatureCheckResult, string>> VerifyStringAsync(string signedString, KeyStore keyStore, CancellationToken token = default)
        {
            // Key store version that also returns the extracted content, decoded as UTF-8.
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            using (Stream dataStream = BaseLib.ReadFileOrAsciiString(signedString, "signedString"))
            using (MemoryStream fOut = new MemoryStream())
            {
                SignatureCheckResult signatureCheckResult = await VerifyStreamAsync(dataStream, keyStore, fOut, token);
                string message = BaseLib.UTF8GetString(fOut);
                return new Tuple<SignatureCheckResult, string>(signatureCheckResult, message);
            }
        }

        /* 
         * PGPLib.VerifyFile(String, string, string)
         */
        public async Task<SignatureCheckResult> VerifyFileAsync(string dataFile, string publicKeyFile, string outputFile, CancellationToken token = default)
        {
            // Verifies a signed file and writes its content to outputFile.
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (publicKeyFile == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }
            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }
            // The data file and key are opened before outputFile is created. The output is then
            // truncated if it already exists.
            using (Stream dataStream = System.IO.File.OpenRead(dataFile))
            using (Stream keyStream = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
            using (Stream outStream = System.IO.File.Create(outputFile))
            {
                try
                {
                    return await VerifyStreamAsync(dataStream, keyStream, outStream, token);
                }
                catch (WrongPrivateKeyException wpKe)
                {
                    // A WrongPrivateKeyException raised during verification is rethrown as
                    // FileIsEncryptedException with the same message.
                    throw new FileIsEncryptedException(wpKe.Message);
                }
            }
        }

        /* 
         * PGPLib.VerifyFile(String, string)
         */
        public async Task<SignatureCheckResult> VerifyFileAsync(string dataFile, string publicKeyFile, CancellationToken token = default)
        {
            // Verifies without saving the content. The extracted data goes into a MemoryStream
            // that is disposed with the method.
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (publicKeyFile == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }
            using (Stream dataStream = System.IO.File.OpenRead(dataFile))
            using (Stream keyStream = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
            using (Stream outStream = new MemoryStream())
            {
                try
                {
                    // Because the content is buffered in memory, a large signed file occupies
                    // memory in proportion to its content size during verification.
                    return await VerifyStreamAsync(dataStream, keyStream, outStream, token);
                }
                catch (WrongPrivateKeyException wpKe)
                {
                    // A WrongPrivateKeyException is rethrown as FileIsEncryptedException with the
                    // same message.
                    throw new FileIsEncryptedException(wpKe.Message);
                }
            }
        }

        /*
         * PGPLib.VerifyFile(String, KeyStore, string) 
         */
        public async Task<SignatureCheckResult> VerifyFileAsync(string dataFile, KeyStore keyStore, string outputFile, CancellationToken token = default)
        {
            // Key store version that writes the signed content to outputFile.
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
            using (Stream dataStream = System.IO.File.OpenRead(dataFile))
            using (Stream outStream = System.IO.File.Create(outputFile))
            {
                try
                {
                    return await VerifyStreamAsync(dataStream, keyStore, outStream, token);
                }
                catch (WrongPrivateKeyException wpKe)
                {
                    // A WrongPrivateKeyException is reported as FileIsEncryptedException with its
                    // original message.
                    throw new FileIsEncryptedException(wpKe.Message);
                }
            }
        }

        /*
         * PGPLib.VerifyFile(String, KeyStore) 
         */
        public async Task<SignatureCheckResult> VerifyFileAsync(string dataFile, KeyStore keyStore, CancellationToken token = default)
        {
            // Key store version without an output file. It uses the two-argument
            // VerifyStreamAsync, which supplies its own buffer for the content.
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            // FileShare.ReadWrite lets the file be verified while another process still has it
            // open for writing.
            using (Stream dataStream = System.IO.File.Open(dataFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                try
                {
                    return await VerifyStreamAsync(dataStream, keyStore, token);
                }
                catch (WrongPrivateKeyException wpKe)
                {
                    throw new FileIsEncryptedException(wpKe.Message);
                }
            }
        }

        /// <summary>
        /// Runs InternalVerifyStream on a pool thread and returns its SignatureCheckResult. The
        /// verified content is written to outputStream.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyStreamAsync(Stream dataStream, Stream publicKeyStream, Stream outputStream, CancellationToken token = default)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (publicKeyStream == null)
            {
                throw new ArgumentNullException("publicKeyStream");
            }
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }
            return await Task.Run(() =>
            {
                return InternalVerifyStream(dataStream, publicKeyStream, outputStream, null, String.Empty);
            });
        }

        /// <summary>
        /// Supplies its own MemoryStream as the place to put the content, and disposes it inside
        /// the task once verification returns.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyStreamAsync(Stream dataStream, Stream publicKeyStream, CancellationToken token = default)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (publicKeyStream == null)
            {
                throw new ArgumentNullException("publicKeyStream");
            }

            return await Task.Run(() =>
            {
                using (Stream outStream = new MemoryStream())
                {
                    return InternalVerifyStream(dataStream, publicKeyStream, outStream, null, String.Empty);
                }
            });
        }

        /// <summary>
        /// Key store version of stream verification. The content goes to the caller's output
        /// stream.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyStreamAsync(Stream dataStream, KeyStore keyStore, Stream outputStream, CancellationToken token = default)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }
            return await Task.Run(() =>
            {
                return InternalVerifyStream(dataStream, keyStore, outputStream, String.Empty);
            });
        }

        /// <summary>
        /// Key store version that discards the content. The internal MemoryStream is disposed when
        /// the lambda exits.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyStreamAsync(Stream dataStream, KeyStore keyStore, CancellationToken token = default)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }

            return await Task.Run(() =>
            {
                using (Stream outStream = new MemoryStream())
                {
                    return InternalVerifyStream(dataStream, keyStore, outStream, String.Empty);
                }
            });
        }

        #endregion

        #region Extraction

        public async Task<string> ExtractSignedStringAsync(string signedString)
        {
            return await Task.Run(() =>
            {
                // Runs ExtractSignedString on a pool thread and returns its result.
                return ExtractSignedString(signedString);
            });
        }

        public async Task ExtractSignedFileAsync(string signedFile, string outputFile)
        {
            await Task.Run(() =>
            {
                // The value returned by ExtractSignedFile is discarded by this non-generic task,
                // so callers see only completion or failure.
                return ExtractSignedFile(signedFile, outputFile);
            });
        }

        public async Task ExtractSignedStreamAsync(Stream signedStream, Stream outputStream)
        {
            await Task.Run(() =>
            {
                // The return value of ExtractSignedStream is dropped here as well. Neither stream
                // is disposed by this method.
                return ExtractSignedStream(signedStream, outputStream);
            });
        }

        #endregion

        #endregion

        #region Sign And Encrypt

        #region String

        /// <summary>
        ///     Signs and encrpts the string async.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="senderPrivateKeyFile">The sender private key file.</param>
        /// <param name="senderPrivateKeyPassword">The sender private key password.</param>
        /// <param name="recipientPublicKeyFile">The recipient public key file.</param>
        /// <returns> CalvoRia.Pgp.PGPLib.SignAndEncryptStringAsync(System.String,System.String,System.String,System.String)</returns>
        /// <exception cref="System.ArgumentNullException">
        /// message
        /// or
        /// senderPrivateKeyFile
        /// or
        /// recipientPublicKeyFile
        /// </exception>
        public async Task<string> SignAndEncryptStringAsync(string message, string senderPrivateKeyFile, string senderPrivateKeyPassword, string recipientPublicKeyFile, CancellationToken token = default)
        {
            // All three arguments are guarded up front, and the password is allowed to be null.
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }
            if (senderPrivateKeyFile == null)
            {
                throw new ArgumentNullException("senderPrivateKeyFile");
            }
            if (recipientPublicKeyFile == null)
            {
                throw new ArgumentNullException("recipientPublicKeyFile");
            }

            // Each key argument may be a key file path or ASCII key text, like the other overloads.
            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(message)))
            using (MemoryStream outputStream = new MemoryStream(1048576))
            using (Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(senderPrivateKeyFile, "senderPrivateKeyFile"))
            using (Stream publicKeyStream = BaseLib.ReadFileOrAsciiString(recipientPublicKeyFile, "recipientPublicKeyFile"))
            {
                // The output is always armored, so the collected bytes are ASCII text. "text.txt"
                // becomes the name stored inside the message.
                await SignAndEncryptStreamAsync(inputStream, "text.txt", privateKeyStream, senderPrivateKeyPassword, publicKeyStream, outputStream,
                          true, token);
                // ASCII is a subset of UTF-8, so decoding the armored bytes as UTF-8 gives the
                // same text.
                return BaseLib.UTF8GetString(outputStream.ToArray());
            }
        }

        /// <summary>
        ///     Signs and encrpts the string async.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="keyStore">The key store.</param>
        /// <param name="senderUserIdOrHexKeyId">The sender user id.</param>
        /// <param name="senderPrivateKeyPassword">The sender private key password.</param>
        /// <param name="recipientUserIdOrHexKeyId">The recipient user id.</param>
        /// <returns> CalvoRia.Pgp.PGPLib.SignAndEncryptStringAsync(System.String,CalvoRia.Pgp.KeyStore,System.String,System.String,System.String)</returns>
        /// <exception cref="System.ArgumentNullException">
        /// message
        /// or
        /// keyStore
        /// </exception>
        public async Task<string> SignAndEncryptStringAsync(string message, KeyStore keyStore, string senderUserIdOrHexKeyId, string senderPrivateKeyPassword,
                                                  string recipientUserIdOrHexKeyId, CancellationToken token = default)
        {
            // Key store form. Sender and recipient are both given as user IDs or hex key IDs and
            // resolved by the stream overload.
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }

            // Input is the UTF-8 bytes of the message, and output is collected in a buffer
            // starting at 1 MiB.
            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(message)))
            using (MemoryStream outputStream = new MemoryStream(1048576))
            {
                // Armor is forced on, which is what makes the UTF-8 decode below safe.
                await SignAndEncryptStreamAsync(inputStream, "text.txt", keyStore, senderUserIdOrHexKeyId, senderPrivateKeyPassword, recipientUserIdOrHexKeyId,
                    outputStream, true, token);
                return BaseLib.UTF8GetString(outputStream.ToArray());
            }
        }

        /// <summary>
        ///     Signs and encrpts the string async.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="keyStore">The key store.</param>
        /// <param name="senderKeyId">The sender key id.</param>
        /// <param name="senderPrivateKeyPassword">The sender private key password.</param>
        /// <param name="recipientKeyId">The recipient key id.</param>
        /// <returns> CalvoRia.Pgp.PGPLib.SignAndEncryptStringAsync(System.String,CalvoRia.Pgp.KeyStore,System.Int64,System.String,System.Int64)</returns>
        /// <exception cref="System.ArgumentNullException">
        /// message
        /// or
        /// keyStore
        /// </exception>
        public async Task<string> SignAndEncryptStringAsync(string message, KeyStore keyStore, long senderKeyId, string senderPrivateKeyPassword,
                                                  long recipientKeyId, CancellationToken token = default)
        {
            // Key store form with numeric key IDs for the sender and the recipient.
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }

            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(message)))
            using (MemoryStream outputStream = new MemoryStream(1048576))
            {
                // The call goes to the labelled key-ID overload so that "text.txt" is stored as
                // the name.
                await SignAndEncryptStreamAsync(inputStream, "text.txt", keyStore, senderKeyId, senderPrivateKeyPassword, recipientKeyId, outputStream,
                          true, token);
                return BaseLib.UTF8GetString(outputStream.ToArray());
            }
        }

        #endregion

        #region File

        /// <summary>
        ///     Signs and encrypts the file asynchronous.
        /// </summary>
        /// <param name="dataFile">The data file.</param>
        /// <param name="senderPrivateKeyFile">The sender private key file.</param>
        /// <param name="senderPrivateKeyPassword">The sender private key password.</param>
        /// <param name="recipientPublicKeyFile">The recipient public key file.</param>
        /// <param name="outputFile">The output file.</param>
        /// <param name="asciiArmor">The ASCII armor.</param>
        /// <returns> CalvoRia.Pgp.PGPLib.SignAndEncryptFileAsync(System.String,System.String,System.String,System.String,System.String,System.Boolean)</returns>
        /// <exception cref="System.ArgumentNullException">
        /// dataFile
        /// or
        /// outputFile
        /// or
        /// senderPrivateKeyFile
        /// or
        /// recipientPublicKeyFile
        /// </exception>
        public async Task SignAndEncryptFileAsync(string dataFile, string senderPrivateKeyFile, string senderPrivateKeyPassword, string recipientPublicKeyFile, string outputFile, bool asciiArmor, CancellationToken token = default)
        {
            // The argument checks run first, then an existence check on the data file.
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }
            if (senderPrivateKeyFile == null)
            {
                throw new ArgumentNullException("senderPrivateKeyFile");
            }
            if (recipientPublicKeyFile == null)
            {
                throw new ArgumentNullException("recipientPublicKeyFile");
            }
            // A missing data file is reported as FileNotFoundException with the path as its
            // message, before the output file is created.
            if (!System.IO.File.Exists(dataFile))
            {
                throw new FileNotFoundException(dataFile);
            }
            // The output file is created before the key inputs are read, so a key or password
            // error arises after outputFile already exists.
            using (Stream dataStream = System.IO.File.OpenRead(dataFile))
            using (Stream outputStream = System.IO.File.Create(outputFile))
            using (Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(senderPrivateKeyFile, "senderPrivateKeyFile"))
            using (Stream publicKeyStream = BaseLib.ReadFileOrAsciiString(recipientPublicKeyFile, "recipientPublicKeyFile"))
            {
                // new FileInfo(dataFile).Name stores the bare file name, without directories,
                // inside the message.
                await SignAndEncryptStreamAsync(dataStream, new FileInfo(dataFile).Name, privateKeyStream, senderPrivateKeyPassword, publicKeyStream, outputStream,
                          asciiArmor, token);
            }
        }

        /// <summary>
        ///     Signs and encrypts the file asynchronous.
        /// </summary>
        /// <param name="dataFile">The data file.</param>
        /// <param name="keyStore">The key store.</param>
        /// <param name="privateKeyUserId">The sender private key user id.</param>
        /// <param name="privateKeyPassword">The sender private key password.</param>
        /// <param name="publicKeyUserId">The recipient public key user id.</param>
        /// <param name="outputFile">The output file.</param>
        /// <param name="asciiArmor">The ASCII armor.</param>
        /// <returns> CalvoRia.Pgp.PGPLib.SignAndEncryptFileAsync(System.String,CalvoRia.Pgp.KeyStore,System.String,System.String,System.String,System.String,System.Boolean)</returns>
        /// <exception cref="System.ArgumentNullException">
        /// dataFile
        /// or
        /// outputFile
        /// or
        /// keyStore
        /// </exception>
        public async Task SignAndEncryptFileAsync(string dataFile, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, string publicKeyUserId, string outputFile, bool asciiArmor, CancellationToken token = default)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (!System.IO.File.Exists(dataFile))
            {
                throw new FileNotFoundException(dataFile);
            }
            // Both lookups run before the output file is created, so a failing sender or recipient
            // lookup throws before anything needs cleaning up.
            createPrivateRingStream(keyStore, privateKeyUserId);
            ReadPublicKeysForEncryption(keyStore, publicKeyUserId);
            // Set only in the catch, so the finally block deletes the output only when signing and
            // encryption actually failed.
            bool cleanupOnException = false;
            try
            {
                using (Stream outStream = System.IO.File.Create(outputFile))
                using (Stream dataStream = System.IO.File.OpenRead(dataFile))
                {
                    // The data file path is logged just before the streams are handed to the
                    // stream overload.
                    Debug("Signing file {0}", dataFile);
                    // The stream overload resolves the same sender and recipient from the store
                    // and does the signing and encryption on a pool thread.
                    await SignAndEncryptStreamAsync(dataStream, new FileInfo(dataFile).Name, keyStore, privateKeyUserId, privateKeyPassword, publicKeyUserId,
                              outStream, asciiArmor, token);
                }
            }
            catch (Exception ex)
            {
                // The flag marks the failure for the finally block, and the exception then
                // continues to the caller.
                cleanupOnException = true;
                throw ex;
            }
            finally
            {
                // Deletion runs after the using block has closed the output, and errors from
                // File.Delete are swallowed so the original exception propagates.
                if (cleanupOnException)
                {
                    try
                    {
                        System.IO.File.Delete(outputFile);
                    }
                    catch (Exception)
                    { }
                }
            }
        }

        /// <summary>
        ///     Signs and encrypts the file asynchronous.
        /// </summary>
        /// <param name="dataFile">The data file.</param>
        /// <param name="keyStore">The key store.</param>
        /// <param name="senderPrivateKeyId">The sender private key id.</param>
        /// <param name="senderPrivateKeyPassword">The sender private key password.</param>
        /// <param name="recipientPublicKeyId">The recipient public key id.</param>
        /// <param name="outputFile">The output file.</param>
        /// <param name="asciiArmor">The ASCII armor.</param>
        /// <returns> CalvoRia.Pgp.PGPLib.SignAndEncryptFileAsync(System.String,CalvoRia.Pgp.KeyStore,System.Int64,System.String,System.Int64,System.String,System.Boolean)</returns>
        /// <exception cref="System.ArgumentNullException">
        /// dataFile
        /// or
        /// outputFile
        /// or
        /// keyStore
        /// </exception>
        public async Task SignAndEncryptFileAsync(string dataFile, KeyStore keyStore, long senderPrivateKeyId, string senderPrivateKeyPassword,
                                        long recipientPublicKeyId, string outputFile, bool asciiArmor, CancellationToken token = default)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (!System.IO.File.Exists(dataFile))
            {
                throw new FileNotFoundException(dataFile);
            }
            // The FileInfo is created before the task and is used both to create the output and to
            // find its full path for cleanup.
            FileInfo outputFileHandle = new FileInfo(outputFile);
            await Task.Run(() =>
            {
                // The sender key stream and the recipient key array are both taken from the store
                // by numeric ID, inside the task.
                Stream senderPrivateKey = createPrivateRingStream(keyStore, senderPrivateKeyId);
                PgpPublicKey[] recipientPublicKey = ReadPublicKeysForEncryption(keyStore, recipientPublicKeyId);
                // Set only when signing and encryption throw. The finally block uses it to decide
                // whether to delete the output.
                bool cleanupOnException = false;

                try
                {
                    using (Stream outputStream = outputFileHandle.Create())
                    using (Stream dataStream = System.IO.File.OpenRead(dataFile))
                    {
                        Debug("Signing file {0}", dataFile);
                        // Unlike the stream overloads, the literal packet's time here is the data
                        // file's last access time (local time from File.GetLastAccessTime), and
                        // false is passed where they pass IntegrityProtectArchives.
                        InternalSignAndEncryptStream(dataStream, new FileInfo(dataFile).Name, senderPrivateKey, senderPrivateKeyPassword, string.Empty,
                            recipientPublicKey, outputStream, System.IO.File.GetLastAccessTime(dataFile), asciiArmor, false, false);
                    }
                }
                catch (Exception ex)
                {
                    // The flag is raised before the rethrow, so the finally block below sees it.
                    cleanupOnException = true;
                    throw ex;
                }
                finally
                {
                    if (cleanupOnException)
                    {
                        try
                        {
                            // Deletion uses the full path captured earlier. A failure to delete is
                            // ignored.
                            System.IO.File.Delete(outputFileHandle.FullName);
                        }
                        catch (Exception)
                        { }
                    }
                }
            });
        }

        #endregion

        #region Stream

        /// <summary>
        /// Wraps the single recipient key stream in a one-element array. The literal packet gets
        /// the current UTC time and the name defaultFileNameLabel.
        /// </summary>
        public async Task SignAndEncryptStreamAsync(Stream dataStream, Stream senderPrivateKeyStream, string senderPrivateKeyPassword,
                                  Stream recipientPublicKeyStream, Stream outputStream, bool asciiArmor, CancellationToken token = default)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }
            if (senderPrivateKeyStream == null)
            {
                throw new ArgumentNullException("senderPrivateKeyStream");
            }
            if (recipientPublicKeyStream == null)
            {
                throw new ArgumentNullException("recipientPublicKeyStream");
            }

            await Task.Run(() =>
            {
                // Integrity protection follows IntegrityProtectArchives. None of the streams are
                // disposed by this method.
                InternalSignAndEncryptStream(dataStream, defaultFileNameLabel, senderPrivateKeyStream, senderPrivateKeyPassword, null, new Stream[] { recipientPublicKeyStream },
                outputStream, DateTime.UtcNow, asciiArmor, IntegrityProtectArchives, false);
            });
        }

        /// <summary>
        /// Same as the previous overload but stores the caller's fileNameLabel as the internal
        /// name.
        /// </summary>
        public async Task SignAndEncryptStreamAsync(Stream dataStream, string fileNameLabel, Stream senderPrivateKeyStream, string senderPrivateKeyPassword,
                                      Stream recipientPublicKeyStream, Stream outputStream, bool asciiArmor, CancellationToken token = default)
        {

            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }
            if (senderPrivateKeyStream == null)
            {
                throw new ArgumentNullException("senderPrivateKeyStream");
            }
            if (recipientPublicKeyStream == null)
            {
                throw new ArgumentNullException("recipientPublicKeyStream");
            }

            await Task.Run(() =>
            {
                // fileNameLabel goes through unchanged to InternalSignAndEncryptStream.
                InternalSignAndEncryptStream(dataStream, fileNameLabel, senderPrivateKeyStream, senderPrivateKeyPassword, null, new Stream[] { recipientPublicKeyStream },
                outputStream, DateTime.UtcNow, asciiArmor, IntegrityProtectArchives, false);
            });
        }

        /// <summary>
        /// Multi-recipient form: the array of key streams is passed on as it is, without checking
        /// its individual elements.
        /// </summary>
        public async Task SignAndEncryptStreamAsync(Stream dataStream, string fileNameLabel, Stream senderPrivateKeyStream, string senderPrivateKeyPassword,
                                      Stream[] recipientsPublicKeyStreams, Stream outputStream, bool asciiArmor, CancellationToken token = default)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }
            if (senderPrivateKeyStream == null)
            {
                throw new ArgumentNullException("senderPrivateKeyStream");
            }
            if (recipientsPublicKeyStreams == null)
            {
                throw new ArgumentNullException("recipientsPublicKeyStreams");
            }

            await Task.Run(() =>
            {
                InternalSignAndEncryptStream(dataStream, fileNameLabel, senderPrivateKeyStream, senderPrivateKeyPassword, null, recipientsPublicKeyStreams,
                outputStream, DateTime.UtcNow, asciiArmor, IntegrityProtectArchives, false);
            });
        }

        /// <summary>
        /// Recipient keys are resolved first, then the sender's key stream is built from the store
        /// and disposed after signing.
        /// </summary>
        public async Task SignAndEncryptStreamAsync(Stream dataStream, KeyStore keyStore, string senderPrivateKeyUserIdOrHexKeyId, string senderPrivateKeyPassword,
                                      string recipientPublicKeyUserIdOrHexKeyId, Stream outputStream, bool asciiArmor, CancellationToken token = default)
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

            await Task.Run(() =>
            {
                // If the recipient lookup fails, the sender's key stream is never created.
                PgpPublicKey[] recipientPublicKeys = ReadPublicKeysForEncryption(keyStore, recipientPublicKeyUserIdOrHexKeyId);
                using (Stream senderPrivateKey = createPrivateRingStream(keyStore, senderPrivateKeyUserIdOrHexKeyId))
                {
                    InternalSignAndEncryptStream(dataStream, defaultFileNameLabel, senderPrivateKey, senderPrivateKeyPassword, null, recipientPublicKeys,
                    outputStream, DateTime.UtcNow, asciiArmor, IntegrityProtectArchives, false);
                }
            });
        }

        /// <summary>
        /// Same key-store flow with a caller-chosen internal file name.
        /// </summary>
        public async Task SignAndEncryptStreamAsync(Stream dataStream, string fileNameLabel, KeyStore keyStore, string senderPrivateKeyUserIdOrHexKeyId,
                                      string senderPrivateKeyPassword, string recipientPublicKeyUserIdOrHexKeyId, Stream outputStream, bool asciiArmor, CancellationToken token = default)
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

            await Task.Run(() =>
            {
                // Recipient keys come from the store first, then the sender key stream is built
                // and disposed once the call returns.
                PgpPublicKey[] recipientPublicKeys = ReadPublicKeysForEncryption(keyStore, recipientPublicKeyUserIdOrHexKeyId);
                using (Stream senderPrivateKey = createPrivateRingStream(keyStore, senderPrivateKeyUserIdOrHexKeyId))
                {
                    InternalSignAndEncryptStream(dataStream, fileNameLabel, senderPrivateKey, senderPrivateKeyPassword, null, recipientPublicKeys,
                    outputStream, DateTime.UtcNow, asciiArmor, IntegrityProtectArchives, false);
                }
            });
        }

        /*
         *  PGPLib.SignAndEncryptStream(Stream, KeyStore, string, string, string, Stream, bool) 
         */
        public async Task SignAndEncryptStreamAsync(Stream dataStream, string fileNameLabel, KeyStore keyStore, string senderPrivateKeyUserIdOrHexKeyId,
                                      string senderPrivateKeyPassword, string[] recipientsUserIdsOrHexKeyIds, Stream outputStream, bool asciiArmor, CancellationToken token = default)
        {
            // Key store form with several recipients, each given as a user ID or hex key ID.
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

            await Task.Run(() =>
            {
                // All recipient IDs are resolved into one key array before the sender's key stream
                // is built.
                PgpPublicKey[] recipientPublicKeys = ReadPublicKeysForEncryption(keyStore, recipientsUserIdsOrHexKeyIds);
                using (Stream senderPrivateKey = createPrivateRingStream(keyStore, senderPrivateKeyUserIdOrHexKeyId))
                {
                    InternalSignAndEncryptStream(dataStream, fileNameLabel, senderPrivateKey, senderPrivateKeyPassword, null, recipientPublicKeys,
                    outputStream, DateTime.UtcNow, asciiArmor, IntegrityProtectArchives, false);
                }
            });
        }

        /*
         * PGPLib.SignAndEncryptStream(Stream, KeyStore, long, string, long, Stream, bool) 
         */
        public async Task SignAndEncryptStreamAsync(Stream dataStream, KeyStore keyStore, long senderPrivateKeyId, string senderPrivateKeyPassword,
                                      long recipientPublicKeyId, Stream outputStream, bool asciiArmor, CancellationToken token = default)
        {
            // Key store form with numeric key IDs and the default internal name.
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
            await Task.Run(() =>
            {
                // The recipient key ID yields an array, matching the multi-recipient signature of
                // InternalSignAndEncryptStream.
                PgpPublicKey[] recipientPublicKey = ReadPublicKeysForEncryption(keyStore, recipientPublicKeyId);
                using (Stream senderPrivateKey = createPrivateRingStream(keyStore, senderPrivateKeyId))
                {
                    InternalSignAndEncryptStream(dataStream, defaultFileNameLabel, senderPrivateKey, senderPrivateKeyPassword, null, recipientPublicKey,
                    outputStream, DateTime.UtcNow, asciiArmor, IntegrityProtectArchives, false);
                }
            });
        }

        /*
         * PGPLib.SignAndEncryptStream(Stream, KeyStore, long, string, long, Stream, bool) 
         */
        public async Task SignAndEncryptStreamAsync(Stream dataStream, string fileNameLabel, KeyStore keyStore, long senderPrivateKeyId, string senderPrivateKeyPassword,
                                      long recipientPublicKeyId, Stream outputStream, bool asciiArmor, CancellationToken token = default)
        {
            // Numeric key ID form with a caller-chosen internal file name.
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
            await Task.Run(() =>
            {
                PgpPublicKey[] recipientPublicKey = ReadPublicKeysForEncryption(keyStore, recipientPublicKeyId);
                using (Stream senderPrivateKey = createPrivateRingStream(keyStore, senderPrivateKeyId))
                {
                    InternalSignAndEncryptStream(dataStream, fileNameLabel, senderPrivateKey, senderPrivateKeyPassword, null, recipientPublicKey,
                    outputStream, DateTime.UtcNow, asciiArmor, IntegrityProtectArchives, false);
                }
            });
        }

        #endregion

        #endregion

        #region  Verify and Decrypt

        #region String

        /// <summary>
        ///     Verifies the signed and encrypted string asynchronous.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="privateKeyFile">The private key file.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="senderPublicKeyFile">The sender public key file.</param>
        /// <returns> CalvoRia.Pgp.PGPLib.VerifySignedAndEncryptedStringAsync(System.String,System.String,System.String,System.String)</returns>
        /// <exception cref="System.ArgumentNullException">
        /// privateKeyFile
        /// or
        /// senderPublicKeyFile
        /// </exception>
        public async Task<SignatureCheckResult> VerifySignedAndEncryptedStringAsync(string message, string privateKeyFile, string privateKeyPassword, string senderPublicKeyFile)
        {
            // Both key arguments are guarded. The message and password are passed on unchecked.
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }
            if (senderPublicKeyFile == null)
            {
                throw new ArgumentNullException("senderPublicKeyFile");
            }

            // Only the verification result is returned. The decrypted text lands in a local
            // variable that this method does not return.
            return await Task.Run(() =>
            {
                string decrypted = string.Empty;
                // The out parameter must be supplied because DecryptAndVerifyString both decrypts
                // and verifies in one call.
                return DecryptAndVerifyString(message, privateKeyFile, privateKeyPassword, senderPublicKeyFile, out decrypted);
            });
        }

        /// <summary>
        ///     Verifies the signed and encrypted string asynchronous.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="keyStore">The key store.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <returns> CalvoRia.Pgp.PGPLib.VerifySignedAndEncryptedStringAsync(System.String,CalvoRia.Pgp.KeyStore,System.String)</returns>
        /// <exception cref="System.ArgumentNullException">keyStore</exception>
        public async Task<SignatureCheckResult> VerifySignedAndEncryptedStringAsync(string message, KeyStore keyStore, string privateKeyPassword)
        {
            // Key store version: the private key and the signer's public key both come from the
            // store.
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            return await Task.Run(() =>
            {
                string decrypted = string.Empty;
                // As above, the plaintext produced by DecryptAndVerifyString is not returned.
                return DecryptAndVerifyString(message, keyStore, privateKeyPassword, out decrypted);
            });
        }

        /// <summary>
        ///     Decrypts the and verify string asynchronous.
        /// </summary>
        /// <param name="encryptedMessage">The encrypted message.</param>
        /// <param name="privateKeyFile">The private key file.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="senderPublicKeyFile">The sender public key file.</param>
        /// <returns> CalvoRia.Pgp.PGPLib.DecryptAndVerifyStringAsync(System.String,System.String,System.String,System.String)</returns>
        /// <exception cref="System.ArgumentNullException">
        /// privateKeyFile
        /// or
        /// senderPublicKeyFile
        /// </exception>
        public async Task<Tuple<SignatureCheckResult, string>> DecryptAndVerifyStringAsync(
            string encryptedMessage, string privateKeyFile, string privateKeyPassword, string senderPublicKeyFile, CancellationToken token = default)
        {
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }
            if (senderPublicKeyFile == null)
            {
                throw new ArgumentNullException("senderPublicKeyFile");
            }

            // Ciphertext, private key and sender key each go through ReadFileOrAsciiString, and
            // all stay open until the awaited call finishes.
            using (Stream dataStream = BaseLib.ReadFileOrAsciiString(encryptedMessage, "encryptedMessage"))
            using (Stream keyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
            using (Stream pubKeyStream = BaseLib.ReadFileOrAsciiString(senderPublicKeyFile, "senderPublicKeyFile"))
            using (MemoryStream outStream = new MemoryStream())
            {
                // The plaintext is collected in outStream while the signature result is returned
                // separately.
                SignatureCheckResult signatureCheckResult = await DecryptAndVerifyStreamAsync(dataStream, keyStream, privateKeyPassword, pubKeyStream, outStream, token);
                // The plaintext is decoded as UTF-8 after decryption has completed, then paired
                // with the result.
                string message = BaseLib.UTF8GetString(outStream);
                return new Tuple<SignatureCheckResult, string>(signatureCheckResult, message);
            }
        }

        /// <summary>
        ///     Decrypts the and verify string asynchronous.
        /// </summary>
        /// <param name="encryptedMessage">The encrypted message.</param>
        /// <param name="keyStore">The key store.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <returns> CalvoRia.Pgp.PGPLib.DecryptAndVerifyStringAsync(System.String,CalvoRia.Pgp.KeyStore,System.String)</returns>
        /// <exception cref="System.ArgumentNullException">
        /// keyStore
        /// or
        /// encryptedMessage
        /// </exception>
        public async Task<Tuple<SignatureCheckResult, string>> DecryptAndVerifyStringAsync(string encryptedMessage, KeyStore keyStore, string privateKeyPassword, CancellationToken token = default)
        {
            // Both keyStore and encryptedMessage are guarded. The password is passed on as given.
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (encryptedMessage == null)
            {
                throw new ArgumentNullException("encryptedMessage");
            }

            using (Stream dataStream = BaseLib.ReadFileOrAsciiString(encryptedMessage, "encryptedMessage"))
            using (MemoryStream outStream = new MemoryStream())
            {
                // Decryption keys and the signer's public key both come from the store.
                SignatureCheckResult signatureCheckResult = await DecryptAndVerifyStreamAsync(dataStream, keyStore, privateKeyPassword, outStream, token);
                // The decrypted bytes are decoded as UTF-8 and returned alongside the signature
                // result.
                string message = BaseLib.UTF8GetString(outStream);
                return new Tuple<SignatureCheckResult, string>(signatureCheckResult, message);
            }
        }

        #endregion

        #region File

        /// <summary>
        ///     Decrypts and verifyies the file asynchronous.
        /// </summary>
        /// <param name="encryptedFile">The encrypted file.</param>
        /// <param name="privateKeyFile">The private key file.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="senderPublicKeyFile">The sender public key file.</param>
        /// <param name="outputFile">The output file.</param>
        /// <returns> CalvoRia.Pgp.PGPLib.DecryptAndVerifyFileAsync(System.String,System.String,System.String,System.String,System.String)</returns>
        /// <exception cref="System.ArgumentNullException">
        /// encryptedFile
        /// or
        /// privateKeyFile
        /// or
        /// senderPublicKeyFile
        /// </exception>
        public async Task<SignatureCheckResult> DecryptAndVerifyFileAsync(
            string encryptedFile, string privateKeyFile, string privateKeyPassword, string senderPublicKeyFile, string outputFile, CancellationToken token = default)
        {
            // outputFile is not guarded here. A null value makes File.Create throw
            // ArgumentNullException when the streams are opened.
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

            // The encrypted file must be a real path, read with File.OpenRead. Only the keys go
            // through ReadFileOrAsciiString.
            using (Stream dataStream = System.IO.File.OpenRead(encryptedFile))
            using (Stream keyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
            using (Stream pubKeyStream = BaseLib.ReadFileOrAsciiString(senderPublicKeyFile, "senderPublicKeyFile"))
            using (Stream outStream = System.IO.File.Create(outputFile))
            {
                // The returned value is the signature result. The plaintext goes into outputFile.
                return await DecryptAndVerifyStreamAsync(dataStream, keyStream, privateKeyPassword, pubKeyStream, outStream, token);
            }
        }

        /// <summary>
        ///     Decrypts and verifyies the file asynchronous.
        /// </summary>
        /// <param name="encryptedFile">The encrypted file.</param>
        /// <param name="keyStore">The key store.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="outputFile">The output file.</param>
        /// <returns> CalvoRia.Pgp.PGPLib.DecryptAndVerifyFileAsync(System.String,CalvoRia.Pgp.KeyStore,System.String,System.String)</returns>
        /// <exception cref="System.ArgumentNullException">
        /// encryptedFile
        /// or
        /// keyStore
        /// </exception>
        public async Task<SignatureCheckResult> DecryptAndVerifyFileAsync(string encryptedFile, KeyStore keyStore, string privateKeyPassword, string outputFile, CancellationToken token = default)
        {
            // Key store form of file decryption and verification, with the output written to
            // outputFile.
            if (encryptedFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }

            // The input is opened before the output is created, so a missing input leaves
            // outputFile untouched.
            using (Stream dataStream = System.IO.File.OpenRead(encryptedFile))
            using (Stream outStream = System.IO.File.Create(outputFile))
            {
                return await DecryptAndVerifyStreamAsync(dataStream, keyStore, privateKeyPassword, outStream, token);
            }
        }

        #endregion

        #region Stream

        /// <summary>
        ///     Decrypts and verifyies the stream asynchronous.
        /// </summary>
        /// <param name="encryptedStream">The encrypted stream.</param>
        /// <param name="privateKeyStream">The private key stream.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="senderPublicKeyStream">The sender public key stream.</param>
        /// <param name="outputStream">The output stream.</param>
        /// <returns> CalvoRia.Pgp.PGPLib.DecryptAndVerifyStreamAsync(System.IO.Stream,System.IO.Stream,System.String,System.IO.Stream,System.IO.Stream)</returns>
        /// <exception cref="System.ArgumentNullException">
        /// encryptedStream
        /// or
        /// privateKeyStream
        /// or
        /// senderPublicKeyStream
        /// or
        /// outputStream
        /// </exception>
        public async Task<SignatureCheckResult> DecryptAndVerifyStreamAsync(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword,
                                                  Stream senderPublicKeyStream, Stream outputStream, CancellationToken token = default)
        {
            // Decrypts and checks signatures in one pass and returns the result the parse helpers
            // record on the shared SignatureCheck. The plaintext goes to outputStream.
            CheckEmptyParam(encryptedStream, "encryptedStream");
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            CheckEmptyParam(senderPublicKeyStream, "senderPublicKeyStream");
            CheckEmptyParam(outputStream, "outputStream");

            // The decoder wrapper is created and disposed outside the task, but all reading
            // happens inside it. The using ends only after the awaited task finishes.
            using (Stream inStream = BaseLib.GetDecoderStream(encryptedStream))
            {
                return await Task.Run(() =>
                {
                    if (inStream is ArmoredInputStream)
                    {
                        ArmoredInputStream armored = (ArmoredInputStream)inStream;
                        // Clear-signed input is verified directly against the sender's public key
                        // stream, with no decryption and no private key involved.
                        if (armored.IsClearText())
                        {
                            Debug("Clear text signed data found");

                            ClearSignedHelper csh = new ClearSignedHelper();
                            // The helper's own result is returned, and the SignatureCheck below is
                            // never created for this path.
                            return csh.verify(armored, null, senderPublicKeyStream, outputStream);
                        }
                    }

                    // This is the object whose result the method returns. The helpers update it as
                    // they meet signatures.
                    SignatureCheck signatureCheck = new SignatureCheck();
                    try
                    {
                        PgpObjectFactory pgpF = new PgpObjectFactory(inStream);

                        Object message = null;
                        try
                        {
                            // Only an IOException on this first read is translated into
                            // NonPGPDataException here.
                            message = pgpF.NextPgpObject();
                        }
                        catch (IOException ex)
                        {
                            throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ex);
                        }
                        if (message is PgpMarker)
                        {
                            Debug("Skipping marker packet.");
                            // One marker packet is skipped. If the stream ends right after it,
                            // message becomes null and fails the type tests below.
                            message = pgpF.NextPgpObject();
                        }
                        // check if the file is indeed PGP encrypted/signed
                        if (message is PgpEncryptedDataList)
                        {
                            PgpEncryptedDataList encryptedData = (PgpEncryptedDataList)message;
                            // true asks for verification. Both the private key stream and the
                            // sender's public key stream are passed to the helper.
                            ParseEncryptedData(encryptedData, true, signatureCheck, null, privateKeyStream, privateKeyPassword, senderPublicKeyStream, outputStream);
                        }
                        else if (message is PgpCompressedData)
                        {
                            PgpCompressedData cData = (PgpCompressedData)message;
                            // Compressed but unencrypted content is checked against the sender's
                            // key, since there is nothing to decrypt.
                            ParseCompressedData(cData, true, signatureCheck, null, senderPublicKeyStream, outputStream);
                        }
                        else if (message is PgpOnePassSignatureList)
                        {
                            PgpOnePassSignatureList p1 = (PgpOnePassSignatureList)message;
                            // Signed-only data is verified with the sender key while pgpF supplies
                            // the packets that follow.
                            ParseSignedData(p1, pgpF, null, senderPublicKeyStream, outputStream, signatureCheck);
                        }
                        else if (message is PgpSignatureList)
                        {
                            PgpSignatureList p3 = (PgpSignatureList)message;
                            ParseSignedDataVersion3(p3, pgpF, null, senderPublicKeyStream, outputStream, signatureCheck);
                        }
                        else if (message is PgpLiteralData)
                        {
                            PgpLiteralData ld = (PgpLiteralData)message;
                            // Bare literal data has no signature, so the parse helpers record
                            // nothing and the returned result is SignatureCheck's initial value.
                            ParseLiteralData(ld, outputStream);
                        }
                        else
                        {
                            // An exhausted stream, where message is null, also lands here. The
                            // text after "Unknown message format: " is then empty.
                            throw new NonPGPDataException("Unknown message format: " + message?.ToString());
                        }
                        return signatureCheck.result;
                    }
                    catch (PgpException ex)
                    {
                        // PgpExceptions from the parse helpers are converted, while
                        // NonPGPDataException passes through unchanged.
                        throw BaseLib.newPGPException(ex);
                    }
                });
            }
        }

        /// <summary>
        ///     Decrypts and verifyies the stream asynchronous.
        /// </summary>
        /// <param name="encryptedStream">The encrypted stream.</param>
        /// <param name="keyStore">The key store.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="outputStream">The output stream.</param>
        /// <returns> CalvoRia.Pgp.PGPLib.DecryptAndVerifyStreamAsync(System.IO.Stream,CalvoRia.Pgp.KeyStore,System.String,System.IO.Stream)</returns>
        /// <exception cref="System.ArgumentNullException">
        /// encryptedStream
        /// or
        /// keyStore
        /// or
        /// outputStream
        /// </exception>
        public async Task<SignatureCheckResult> DecryptAndVerifyStreamAsync(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword, Stream outputStream, CancellationToken token = default)
        {
            // Key store form. Unlike the key-stream overload, the decoder stream is built inside
            // the task.
            CheckEmptyParam(encryptedStream, "encryptedStream");
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(outputStream, "outputStream");

            return await Task.Run(() =>
            {
                using (Stream inStream = BaseLib.GetDecoderStream(encryptedStream))
                {
                    if (inStream is ArmoredInputStream)
                    {
                        ArmoredInputStream armored = (ArmoredInputStream)inStream;
                        if (armored.IsClearText())
                        {
                            Debug("Clear text signed data found");

                            ClearSignedHelper csh = new ClearSignedHelper();
                            // Clear-signed data is verified with public keys from the store, and
                            // its result is returned directly.
                            return csh.verify(armored, keyStore, null, outputStream);
                        }
                    }

                    SignatureCheck signatureCheck = new SignatureCheck();
                    try
                    {
                        PgpObjectFactory pgpF = new PgpObjectFactory(inStream);

                        Object message = null;
                        try
                        {
                            message = pgpF.NextPgpObject();
                        }
                        catch (IOException ex)
                        {
                            throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ex);
                        }
                        if (message is PgpMarker)
                        {
                            Debug("Skipping marker packet.");
                            message = pgpF.NextPgpObject();
                        }
                        // check if the file is indeed PGP encrypted/signed
                        if (message is PgpEncryptedDataList)
                        {
                            PgpEncryptedDataList encryptedData = (PgpEncryptedDataList)message;
                            // The private key and the sender's public key both come from the
                            // store, so null fills both stream slots.
                            ParseEncryptedData(encryptedData, true, signatureCheck, keyStore, null, privateKeyPassword, null, outputStream);
                        }
                        else if (message is PgpCompressedData)
                        {
                            PgpCompressedData cData = (PgpCompressedData)message;
                            // Compressed data is checked against keys in the store.
                            ParseCompressedData(cData, true, signatureCheck, keyStore, null, outputStream);
                        }
                        else if (message is PgpOnePassSignatureList)
                        {
                            PgpOnePassSignatureList p1 = (PgpOnePassSignatureList)message;
                            ParseSignedData(p1, pgpF, keyStore, null, outputStream, signatureCheck);
                        }
                        else if (message is PgpSignatureList)
                        {
                            PgpSignatureList p3 = (PgpSignatureList)message;
                            ParseSignedDataVersion3(p3, pgpF, keyStore, null, outputStream, signatureCheck);
                        }
                        else if (message is PgpLiteralData)
                        {
                            PgpLiteralData ld = (PgpLiteralData)message;
                            ParseLiteralData(ld, outputStream);
                        }
                        else
                        {
                            // The unknown packet type is logged before the exception is thrown.
                            Debug("Unknown message format: " + message?.ToString());
                            throw new NonPGPDataException("Unknown message format: " + message?.ToString());
                        }
                        return signatureCheck.result;
                    }
                    catch (SignatureException ex)
                    {
                        // A SignatureException is not rethrown. The result is set to
                        // SignatureBroken and returned after the try, and outputStream may already
                        // hold data written before the failure.
                        Debug("SignatureException " + ex?.ToString());
                        signatureCheck.result = SignatureCheckResult.SignatureBroken;
                    }
                    catch (PgpException ex)
                    {
                        Debug("PGPException " + ex?.ToString());
                        // Other PgpExceptions are logged, converted and rethrown.
                        throw BaseLib.newPGPException(ex);
                    }
                    // Reached only after a SignatureException, which returns the SignatureBroken
                    // result.
                    return signatureCheck.result;
                }
            });
        }

        #endregion

        #region Verify only signed/encrypted data

        /// <summary>
        ///     Verifies the signed and encrypted file asynchronous.
        /// </summary>
        /// <param name="encryptedFile">The encrypted file.</param>
        /// <param name="privateKeyFile">The private key file.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="senderPublicKeyFile">The sender public key file.</param>
        /// <returns> CalvoRia.Pgp.PGPLib.VerifySignedAndEncryptedFileAsync(System.String,System.String,System.String,System.String)</returns>
        /// <exception cref="System.ArgumentNullException">
        /// encryptedFile
        /// or
        /// privateKeyFile
        /// or
        /// senderPublicKeyFile
        /// </exception>
        public async Task<SignatureCheckResult> VerifySignedAndEncryptedFileAsync(string encryptedFile, string privateKeyFile, string privateKeyPassword, string senderPublicKeyFile)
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

            return await Task.Run(() =>
            {
                // VerifyFileWithoutExtracting takes the sender's public key before the private
                // key, the reverse of this method's parameter order.
                return VerifyFileWithoutExtracting(encryptedFile, senderPublicKeyFile, privateKeyFile, privateKeyPassword);
            });
        }

        /// <summary>
        ///     Verifies the signed and encrypted file asynchronous.
        /// </summary>
        /// <param name="encryptedFile">The encrypted file.</param>
        /// <param name="keyStore">The key store.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <returns> CalvoRia.Pgp.PGPLib.VerifySignedAndEncryptedFileAsync(System.String,CalvoRia.Pgp.KeyStore,System.String)</returns>
        /// <exception cref="System.ArgumentNullException">
        /// encryptedFile
        /// or
        /// keyStore
        /// </exception>
        public async Task<SignatureCheckResult> VerifySignedAndEncryptedFileAsync(string encryptedFile, KeyStore keyStore, string privateKeyPassword)
        {
            if (encryptedFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }

            return await Task.Run(() =>
            {
                // Key store form. The private key and sender key come from the store inside the
                // synchronous call.
                return VerifyFileWithoutExtracting(encryptedFile, keyStore, privateKeyPassword);
            });
        }

        /// <summary>
        ///     Verifies the signed and encrypted stream asynchronous.
        /// </summary>
        /// <param name="encryptedStream">The encrypted stream.</param>
        /// <param name="privateKeyStream">The private key stream.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="senderPublicKeyStream">The sender public key stream.</param>
        /// <returns> CalvoRia.Pgp.PGPLib.VerifySignedAndEncryptedStreamAsync(System.IO.Stream,System.IO.Stream,System.String,System.IO.Stream)</returns>
        /// <exception cref="System.ArgumentNullException">
        /// encryptedStream
        /// or
        /// privateKeyStream
        /// or
        /// senderPublicKeyStream
        /// </exception>
        public async Task<SignatureCheckResult> VerifySignedAndEncryptedStreamAsync(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword,
                                                      Stream senderPublicKeyStream)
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

            return await Task.Run(() =>
            {
                // As with the file form, the sender key stream comes before the private key stream
                // in this call.
                return VerifyStreamWithoutExtracting(encryptedStream, senderPublicKeyStream, privateKeyStream, privateKeyPassword);
            });
        }

        /// <summary>
        ///     Verifies the signed and encrypted stream asynchronous.
        /// </summary>
        /// <param name="encryptedStream">The encrypted stream.</param>
        /// <param name="keyStore">The key store.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <returns> CalvoRia.Pgp.PGPLib.VerifySignedAndEncryptedStreamAsync(System.IO.Stream,CalvoRia.Pgp.KeyStore,System.String)</returns>
        /// <exception cref="System.ArgumentNullException">
        /// encryptedStream
        /// or
        /// keyStore
        /// </exception>
        public async Task<SignatureCheckResult> VerifySignedAndEncryptedStreamAsync(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword)
        {
            if (encryptedStream == null)
            {
                throw new ArgumentNullException("encryptedStream");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }

            return await Task.Run(() =>
            {
                // The stream is verified with keys from the store, and no plaintext is returned.
                return VerifyStreamWithoutExtracting(encryptedStream, keyStore, privateKeyPassword);
            });
        }

        #endregion

        #endregion

        #region Detached Signatures

        #region String

        /// <summary>
        /// Signs UTF-8 text and returns an armored detached signature. The message itself is not
        /// part of the output.
        /// </summary>
        public async Task<string> DetachedSignStringAsync(string message, string privateKeyFile, string privateKeyPassword, CancellationToken token = default)
        {
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }
            using (Stream dataStream = new MemoryStream(Encoding.UTF8.GetBytes(message)))
            using (MemoryStream asciiStream = new MemoryStream())
            using (Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
            {
                // Armor is forced on so that the signature can be returned as a string.
                await DetachedSignStreamAsync(dataStream, privateKeyStream, privateKeyPassword,
                          asciiStream, true, token);
                return BaseLib.AsciiGetString(asciiStream);
            }
        }

        /// <summary>
        /// Detached signature of a string with the key taken from the store by key ID.
        /// </summary>
        public async Task<string> DetachedStringAsync(string message, KeyStore keyStore, long keyId, string privateKeyPassword, CancellationToken token = default)
        {
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            using (Stream dataStream = new MemoryStream(Encoding.UTF8.GetBytes(message)))
            using (MemoryStream asciiStream = new MemoryStream())
            using (Stream privateKeyStream = createPrivateRingStream(keyStore, keyId))
            {
                // The key stream built from the store stays open until the awaited signing has
                // finished.
                await DetachedSignStreamAsync(dataStream, privateKeyStream, privateKeyPassword,
                          asciiStream, true, token);
                return BaseLib.AsciiGetString(asciiStream);
            }
        }

        /// <summary>
        /// Detached signature of a string with the key looked up by user ID or hex key ID.
        /// </summary>
        public async Task<string> DetachedSignStringAsync(string message, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, CancellationToken token = default)
        {
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            using (Stream dataStream = new MemoryStream(Encoding.UTF8.GetBytes(message)))
            using (MemoryStream asciiStream = new MemoryStream())
            using (Stream privateKeyStream = createPrivateRingStream(keyStore, userIdOrHexKeyId))
            {
                await DetachedSignStreamAsync(dataStream, privateKeyStream, privateKeyPassword,
                          asciiStream, true, token);
                return BaseLib.AsciiGetString(asciiStream);
            }
        }

        #endregion

        #region File

        /// <summary>
        /// Writes only the signature to outputFile. The data file is not modified, and it must be
        /// kept alongside the signature for verification.
        /// </summary>
        public async Task DetachedSignFileAsync(string dataFile, string privateKeyFile, string privateKeyPassword, string outputFile, bool asciiArmor, CancellationToken token = default)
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
            // The data file and key are opened before outputFile is created, and all three stay
            // open until signing completes.
            using (Stream dataStream = System.IO.File.OpenRead(dataFile))
            using (Stream keyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
            using (Stream outStream = System.IO.File.Create(outputFile))
            {
                await DetachedSignStreamAsync(dataStream, keyStream, privateKeyPassword,
                       outStream, asciiArmor, token);
            }
        }

        /// <summary>
        /// Detached file signing with the key taken from the store by key ID.
        /// </summary>
        public async Task DetachedSignFileAsync(string dataFile, KeyStore keyStore, long keyId, string privateKeyPassword, string outputFile, bool asciiArmor, CancellationToken token = default)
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
            using (Stream dataStream = System.IO.File.OpenRead(dataFile))
            using (Stream outStream = System.IO.File.Create(outputFile))
            {
                await DetachedSignStreamAsync(dataStream, keyStore, keyId, privateKeyPassword,
                   outStream, asciiArmor, token);
            }
        }

        /// <summary>
        /// Detached file signing with the key looked up by user ID or hex key ID.
        /// </summary>
        public async Task DetachedSignFileAsync(string dataFile, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, string outputFile, bool asciiArmor, CancellationToken token = default)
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
            using (Stream dataStream = System.IO.File.OpenRead(dataFile))
            using (Stream outStream = System.IO.File.Create(outputFile))
            {
                await DetachedSignStreamAsync(dataStream, keyStore, userIdOrHexKeyId, privateKeyPassword,
                   outStream, asciiArmor, token);
            }
        }

        #endregion

        #region Stream

        /// <summary>
        /// Produces a detached signature: the data is hashed but not copied, and only a signature
        /// packet from the version 3 generator is written, armored if requested.
        /// </summary>
        public async Task DetachedSignStreamAsync(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, Stream outputStream, bool asciiArmor, CancellationToken token = default)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (privateKeyStream == null)
            {
                throw new ArgumentNullException("privateKeyStream");
            }
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }
            // The interrupt is created on the caller's thread and captured by the lambda.
            // Cancellation is checked after each buffer is read.
            AsyncInterrupt interrupt = new AsyncInterrupt(token);
            await Task.Run(() =>
            {
                RewindMemoryStream(dataStream);

                Stream originalOutStream = null;
                // With armor, outputStream is rebound to an ArmoredOutputStream over the caller's
                // stream, so the signature packet is written through the armor.
                if (asciiArmor)
                {
                    originalOutStream = outputStream;
                    outputStream = new ArmoredOutputStream(originalOutStream);
                    SetAsciiVersionHeader(outputStream);
                }

                // The secret key is read and then unlocked with the password. A wrong password
                // fails here, before any signature bytes are written.
                PgpSecretKey pgpSecKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
                PgpPrivateKey pgpPrivKey = BaseLib.ExtractPrivateKey(pgpSecKey, privateKeyPassword);
                Debug("Signing with private key {0}", KeyPairInformation.KeyIdToHex(pgpPrivKey.KeyId));

                Debug("Signature has is {0}", Hash.ToString());
                // The hash comes from the inherited Hash setting, converted by name.
                HashAlgorithmTag hashAlg = BaseLib.ParseHashAlgorithm(Hash.ToString());
                // A version 3 signature packet has no subpackets, so no signer user ID is
                // embedded, unlike the one-pass signer.
                PgpV3SignatureGenerator sGen = new PgpV3SignatureGenerator(pgpSecKey.PublicKey.Algorithm,
                hashAlg);

                // BinaryDocument means the data is hashed byte for byte, with no line-ending
                // changes.
                sGen.InitSign(PgpSignature.BinaryDocument, pgpPrivKey);

                byte[] buffer = new byte[1048576];
                int len = 0;
                // Reading starts at the data stream's current position. For a 3 MiB input the loop
                // hashes three full 1048576-byte buffers, then Read returns 0 and the loop ends.
                while ((len = dataStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // On cancellation, OperationCanceledException is thrown before the chunk just
                    // read is hashed, and no signature is written.
                    interrupt.ThrowIfInterrupted();
                    sGen.Update(buffer, 0, len);
                }
                /* finilizing the signature packet */
                sGen.Generate().Encode(outputStream);

                // flush the output stream otherwise it is possible for the output to be truncated
                outputStream.Flush();

                // Closing the armored stream completes the ASCII block. Without armor, the
                // caller's stream is only flushed and left open.
                if (asciiArmor)
                {
                    BaseLib.CloseAsciiStream(outputStream);
                }
            });
        }

        /*
        *   PGPLib.DetachedSignStream(Stream, KeyStore, long, string, Stream, bool)
        */
        public async Task DetachedSignStreamAsync(Stream dataStream, KeyStore keyStore, long keyId, string privateKeyPassword, Stream outputStream, bool asciiArmor, CancellationToken token = default)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }
            // The key stream comes from the store and is disposed after the awaited signing.
            using (Stream privateKeyStream = createPrivateRingStream(keyStore, keyId))
            {
                await DetachedSignStreamAsync(dataStream, privateKeyStream, privateKeyPassword,
                          outputStream, asciiArmor, token);
            }
        }

        /*
         * PGPLib.DetachedSignStream(Stream, KeyStore, string, string, Stream, bool)
         */
        public async Task DetachedSignStreamAsync(Stream dataStream, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, Stream outputStream, bool asciiArmor, CancellationToken token = default)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }
            // Same as above but the key is found by user ID or hex key ID.
            using (Stream privateKeyStream = createPrivateRingStream(keyStore, userIdOrHexKeyId))
            {
                await DetachedSignStreamAsync(dataStream, privateKeyStream, privateKeyPassword,
                          outputStream, asciiArmor, token);
            }
        }

        #endregion

        #region Verify

        /// <summary>
        /// The message is hashed as UTF-8 bytes, so it matches only a signature made over that
        /// encoding, as DetachedSignStringAsync produces.
        /// </summary>
        public async Task<SignatureCheckResult> DetachedVerifyStringAsync(string message, string detachedSignature, string publicKeyFile, CancellationToken token = default)
        {
            if (publicKeyFile == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }
            // The signature string is turned into bytes with BaseLib.AsciiGetBytes, which suits
            // armored signature text.
            using (Stream dataStream = new MemoryStream(Encoding.UTF8.GetBytes(message)))
            using (Stream sigStream = new MemoryStream(BaseLib.AsciiGetBytes(detachedSignature)))
            using (Stream publicKeyStream = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
            {
                return await DetachedVerifyStreamAsync(dataStream, sigStream, publicKeyStream, token);
            }
        }

        /// <summary>
        /// Key store form: the verification key is found in the store by the signature's key ID.
        /// </summary>
        public async Task<SignatureCheckResult> DetachedVerifyStringAsync(string message, string detachedSignature, KeyStore keyStore, CancellationToken token = default)
        {
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            using (Stream dataStream = new MemoryStream(Encoding.UTF8.GetBytes(message)))
            using (Stream sigStream = new MemoryStream(BaseLib.AsciiGetBytes(detachedSignature)))
            {
                return await DetachedVerifyStreamAsync(dataStream, sigStream, keyStore, token);
            }
        }

        /// <summary>
        /// The data and the signature must both be real files. Only the key goes through
        /// ReadFileOrAsciiString.
        /// </summary>
        public async Task<SignatureCheckResult> DetachedVerifyFileAsync(string dataFile, string detachedSignatureFile, string publicKeyFile, CancellationToken token = default)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (publicKeyFile == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }
            if (detachedSignatureFile == null)
            {
                throw new ArgumentNullException("detachedSignatureFile");
            }
            using (Stream dataStream = System.IO.File.OpenRead(dataFile))
            using (Stream sigStream = System.IO.File.OpenRead(detachedSignatureFile))
            using (Stream keyStream = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
            {
                return await DetachedVerifyStreamAsync(dataStream, sigStream, keyStream, token);
            }
        }

        /// <summary>
        /// Key store form of detached file verification.
        /// </summary>
        public async Task<SignatureCheckResult> DetachedVerifyFileAsync(string dataFile, string detachedSignatureFile, KeyStore keyStore, CancellationToken token = default)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (detachedSignatureFile == null)
            {
                throw new ArgumentNullException("detachedSignatureFile");
            }
            using (Stream dataStream = System.IO.File.OpenRead(dataFile))
            using (Stream sigStream = System.IO.File.OpenRead(detachedSignatureFile))
            {
                return await DetachedVerifyStreamAsync(dataStream, sigStream, keyStore, token);
            }
        }

        /// <summary>
        /// Verifies a detached signature over dataStream. It returns PublicKeyNotMatching when no
        /// listed signature has a known key, and otherwise SignatureVerified or SignatureBroken.
        /// </summary>
        public async Task<SignatureCheckResult> DetachedVerifyStreamAsync(Stream dataStream, Stream detachedSignatureStream, Stream publicKeyStream, CancellationToken token = default)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (publicKeyStream == null)
            {
                throw new ArgumentNullException("publicKeyStream");
            }
            if (detachedSignatureStream == null)
            {
                throw new ArgumentNullException("detachedSignatureStream");
            }
            // Captured by the lambda. Cancellation is checked once per data buffer.
            AsyncInterrupt interrupt = new AsyncInterrupt(token);
            return await Task.Run(() =>
            {
                // The signature stream is first passed through BaseLib.CleanAsciiStream, and the
                // result replaces the parameter's value before decoding.
                detachedSignatureStream = BaseLib.CleanAsciiStream(detachedSignatureStream);
                PgpObjectFactory pgpF = new PgpObjectFactory(BaseLib.GetDecoderStream(detachedSignatureStream));

                Object message = null;
                try
                {
                    message = pgpF.NextPgpObject();
                }
                catch (IOException ex)
                {
                    // An unreadable signature input is reported as NonPGPDataException with the
                    // IOException kept as the inner exception.
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ex);
                }

                SignatureCheck signatureCheck = new SignatureCheck();
                // the message is an OpenPGP signature packet
                if (message is PgpSignatureList)
                {
                    // Only a signature list is accepted as detached signature input.
                    Debug("Found signature");
                    PgpSignatureList p3 = (PgpSignatureList)message;
                    PgpSignature sig = null;
                    PgpPublicKey key = null;
                    /*
                    * We take the first signature that can be verified using one of the
                    * available public keys
                    */
                    for (int i = 0; i < p3.Count; i++)
                    {
                        sig = p3[i];
                        Debug("Detached signature for key ID {0}", KeyPairInformation.KeyIdToHex(sig.KeyId));
                        // Each signature's key ID is looked up in publicKeyStream. On break, sig
                        // holds the matched signature. Example: a list [A, B] with only B's key
                        // present gives null for A, matches B, and B is verified.
                        key = PGPLib.ReadPublicVerificationKey(publicKeyStream, sig.KeyId);

                        if (key != null)
                        {
                            break;
                        }
                    }

                    // An empty signature list skips the loop entirely and leaves key null, so it
                    // is reported as PublicKeyNotMatching just like a list with no known keys.
                    if (key == null)
                    {
                        Debug("No matching public key found");
                        return SignatureCheckResult.PublicKeyNotMatching;
                    }
                    // The key must be bound to the signature before any data is fed in.
                    sig.InitVerify(key);

                    byte[] buffer = new byte[1048576];
                    int len = 0;
                    // The data is read to its end from its current position, so the result covers
                    // exactly the bytes from that position onward.
                    while ((len = dataStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // On cancellation, OperationCanceledException is thrown and no result is
                        // returned.
                        interrupt.ThrowIfInterrupted();
                        sig.Update(buffer, 0, len);
                    }
                    /*
                    * We only verify that the signature is correct and that the public
                    * key is the same with the one in the embedded signature. We cannot
                    * tell who is speaking or if the key or signature have expired etc.
                    */
                    if (sig.Verify())
                    {
                        Debug("Signature verified");
                        // The signature matches the data and the key found.
                        signatureCheck.result = SignatureCheckResult.SignatureVerified;
                    }
                    else
                    {
                        Debug("Signature cannot be verified. Probably is tampered.");
                        // The bytes differ from what was signed, or the signature was not made by
                        // this key.
                        signatureCheck.result = SignatureCheckResult.SignatureBroken;
                    }
                }
                // Unknown message type
                else
                {
                    // Any other packet type, or an empty signature input where message is null,
                    // throws PGPException. For null, the text after the colon is empty.
                    throw new PGPException("Unknown message format: " + message?.ToString());
                }
                return signatureCheck.result;
            });
        }

        /// <summary>
        /// Key store form of detached stream verification. It uses the same matching and hashing as
        /// the key-stream overload.
        /// </summary>
        public async Task<SignatureCheckResult> DetachedVerifyStreamAsync(Stream dataStream, Stream detachedSignatureStream, KeyStore keyStore, CancellationToken token = default)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (detachedSignatureStream == null)
            {
                throw new ArgumentNullException("detachedSignatureStream");
            }
            AsyncInterrupt interrupt = new AsyncInterrupt(token);
            return await Task.Run(() =>
            {
                detachedSignatureStream = BaseLib.CleanAsciiStream(detachedSignatureStream);
                PgpObjectFactory pgpF = new PgpObjectFactory(BaseLib.GetDecoderStream(detachedSignatureStream));

                Object message = null;
                try
                {
                    message = pgpF.NextPgpObject();
                }
                catch (IOException ex)
                {
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ex);
                }

                SignatureCheck signatureCheck = new SignatureCheck();
                // the message is an OpenPGP signature packet
                if (message is PgpSignatureList)
                {
                    Debug("Detached signature found");
                    PgpSignatureList p3 = (PgpSignatureList)message;
                    PgpSignature sig = null;
                    PgpPublicKey key = null;
                    /*
                    * We take the first signature that can be verified using one of the
                    * available public keys
                    */
                    for (int i = 0; i < p3.Count; i++)
                    {
                        sig = p3[i];
                        Debug("Detached signature for key ID {0}", KeyPairInformation.KeyIdToHex(sig.KeyId));

                        // Each signature's key ID is looked up in the store, and the first
                        // signature whose key is found is used.
                        key = PGPLib.ReadPublicVerificationKey(keyStore, sig.KeyId);

                        if (key != null)
                        {
                            break;
                        }
                    }

                    if (key == null)
                    {
                        Debug("No matching public key found");
                        // No signature in the list has a key in the store, including the case of
                        // an empty list.
                        signatureCheck.result = SignatureCheckResult.PublicKeyNotMatching;
                        return signatureCheck.result;
                    }
                    sig.InitVerify(key);

                    byte[] buffer = new byte[1048576];
                    int len = 0;
                    while ((len = dataStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // The token is checked once per 1 MiB chunk before that chunk is hashed.
                        interrupt.ThrowIfInterrupted();
                        sig.Update(buffer, 0, len);
                    }
                    /*
                    * We only verify that the signature is correct and that the public
                    * key is the same with the one in the embedded signature. We cannot
                    * tell who is speaking or if the key or signature have expired etc.
                    */
                    if (sig.Verify())
                    {
                        Debug("Signature verified");
                        signatureCheck.result = SignatureCheckResult.SignatureVerified;
                    }
                    else
                    {
                        Debug("Signature cannot be verified. Probably is tampered.");
                        signatureCheck.result = SignatureCheckResult.SignatureBroken;
                    }
                }
                // Unknown message type
                else
                {
                    // Anything other than a signature list, including a null message, is rejected
                    // with PGPException.
                    throw new PGPException("Unknown message format: " + message?.ToString());
                }
                return signatureCheck.result;
            });
        }

        #endregion

        #endregion

        /// <summary>
        /// Adapts a CancellationToken to the Interrupt base type so that the signing and
        /// verification loops can poll it. With a default token it never throws.
        /// </summary>
        internal class AsyncInterrupt : Interrupt
        {
            /// <summary>
            /// CancellationToken is a struct, so this copy does not follow later reassignments of
            /// the caller's variable, but it does see cancellation requested on its source.
            /// </summary>
            private CancellationToken token;

            internal AsyncInterrupt(CancellationToken token)
            {
                this.token = token;
            }

            /// <summary>
            /// Throws OperationCanceledException once cancellation has been requested on the
            /// token's source, and otherwise returns at once. The loops call it once per buffer, so
            /// cancellation takes effect at the next chunk.
            /// </summary>
            internal override void ThrowIfInterrupted()
            {
                token.ThrowIfCancellationRequested();
            }
        }
    }
}
