/*
 * Offers task-returning versions of the encrypt, decrypt, sign and clear-sign calls, over strings,
 * file paths and streams, keyed by a public key, a private key, a key store entry or a password.
 * None of these methods does the PGP work itself. Each one copies its arguments and a reference to
 * this instance into a new state machine object of its own type, gives it a fresh
 * AsyncTaskMethodBuilder, starts it, and returns the builder's Task. Start runs the state machine
 * on the calling thread until it first has to wait, so part of the work can happen before the
 * caller gets the Task back.
 */
namespace CalvoRia.Pgp
{
    using System.IO;
    using System.Security;
    using System.Threading.Tasks;
    using System.Runtime.CompilerServices;
    
    public partial class PGPLibAsync : CalvoRia.Pgp.PGPLib
    {
        
        /// <summary>
        /// Adds no setup of its own: before this empty body runs, C# implicitly calls the
        /// parameterless PGPLib base constructor.
        /// </summary>
        public PGPLibAsync()
        {
        }
        
        /// <summary>
        /// This overload is chosen when the third argument is a string. A numeric argument such as
        /// 0x1A2B, or any int or long, binds to the keyId overload below instead. A null third
        /// argument can only bind here, because long is a value type. The message, key store and
        /// user id are stored as they are, and nothing is looked up or checked before Start.
        /// </summary>
        public System.Threading.Tasks.Task<string> EncryptStringAsync(string message, CalvoRia.Pgp.KeyStore keyStore, string userId)
        {
            // A new state machine object is created on every call, so two calls running at once on
            // one PGPLibAsync keep their arguments in separate objects and share only this
            // instance.
            CalvoRia.Pgp.PGPLibAsync.EncryptStringUserIdStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.EncryptStringUserIdStateMachine();
            // The input fields must be set before Start, because Start runs the state machine at
            // once and the state machine may read them. Moving these assignments below Start could
            // let it see default values.
            stateMachine.keyStore = keyStore;
            stateMachine.message = message;
            stateMachine.userId = userId;
            // owner gives the state machine a path back to this instance, and through it to the
            // members inherited from PGPLib.
            stateMachine.owner = this;
            // Create makes a fresh builder. It is stored inside the state machine, not in a local,
            // so the state machine completes the same builder whose Task this method returns.
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<string>.Create();
            // Start calls the state machine's MoveNext on the current thread right away. The
            // caller therefore gets nothing back until the work reaches its first await that has
            // not completed, or finishes. Passing the state machine by ref lets Start work on this
            // very instance rather than on a copy.
            stateMachine.builder.Start(ref stateMachine);
            // The Task is read after Start. If the work finished synchronously, the Task is
            // already complete; otherwise the builder completes it later.
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// This overload takes a numeric key id. For example, passing 42 (an int) widens to long
        /// and lands here, while the string "42" goes to the userId overload above. keyId is stored
        /// as a 64-bit value with no sign or range check, so a negative id passes through exactly
        /// as given.
        /// </summary>
        public System.Threading.Tasks.Task<string> EncryptStringAsync(string message, CalvoRia.Pgp.KeyStore keyStore, long keyId)
        {
            CalvoRia.Pgp.PGPLibAsync.EncryptStringKeyIdStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.EncryptStringKeyIdStateMachine();
            stateMachine.keyStore = keyStore;
            stateMachine.message = message;
            stateMachine.keyId = keyId;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<string>.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// This two-argument form takes the public key as a string instead of a key store plus
        /// selector. Because it has only two parameters, it can never clash with the three-argument
        /// key store overloads. It assigns no key store at all.
        /// </summary>
        public System.Threading.Tasks.Task<string> EncryptStringAsync(string message, string publicKey)
        {
            CalvoRia.Pgp.PGPLibAsync.EncryptStringPublicKeyStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.EncryptStringPublicKeyStateMachine();
            stateMachine.message = message;
            stateMachine.publicKey = publicKey;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<string>.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// Unlike the three-argument overload below, this one forwards asciiArmor to its own state
        /// machine type. The data and output paths stay plain strings: nothing in this method
        /// touches the file system, so a missing input file or an unwritable output path can only
        /// show up once the state machine runs.
        /// </summary>
        public System.Threading.Tasks.Task EncryptFileAsync(string dataFile, string publicKey, string encryptedOutputFile, bool asciiArmor)
        {
            CalvoRia.Pgp.PGPLibAsync.EncryptFileArmorStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.EncryptFileArmorStateMachine();
            stateMachine.dataFile = dataFile;
            stateMachine.publicKey = publicKey;
            stateMachine.encryptedOutputFile = encryptedOutputFile;
            stateMachine.asciiArmor = asciiArmor;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// This overload takes no asciiArmor argument and sets none; any armor choice for this path
        /// rests with its own state machine type. EncryptFileAsync(a, b, c) binds here, while
        /// EncryptFileAsync(a, b, c, true) binds to the overload above.
        /// </summary>
        public System.Threading.Tasks.Task EncryptFileAsync(string dataFile, string publicKey, string encryptedOutputFile)
        {
            CalvoRia.Pgp.PGPLibAsync.EncryptFileStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.EncryptFileStateMachine();
            stateMachine.dataFile = dataFile;
            stateMachine.publicKey = publicKey;
            stateMachine.encryptedOutputFile = encryptedOutputFile;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// Selects the key from the store by user id. With five arguments, a string in the third
        /// position picks this overload and a numeric one picks the keyId variant below. Both paths
        /// and the armor flag are forwarded unchanged.
        /// </summary>
        public System.Threading.Tasks.Task EncryptFileAsync(string dataFile, CalvoRia.Pgp.KeyStore keyStore, string userId, string encryptedOutputFile, bool asciiArmor)
        {
            CalvoRia.Pgp.PGPLibAsync.EncryptFileUserIdStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.EncryptFileUserIdStateMachine();
            stateMachine.keyStore = keyStore;
            stateMachine.dataFile = dataFile;
            stateMachine.encryptedOutputFile = encryptedOutputFile;
            stateMachine.userId = userId;
            stateMachine.asciiArmor = asciiArmor;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// Worked example: EncryptFileAsync("in.txt", store, 0x1234L, "out.pgp", true) binds here
        /// with keyId 4660. The stored fields match the user id variant apart from keyId, so a
        /// parameter added to one of these two overloads needs the same handling in the other.
        /// </summary>
        public System.Threading.Tasks.Task EncryptFileAsync(string dataFile, CalvoRia.Pgp.KeyStore keyStore, long keyId, string encryptedOutputFile, bool asciiArmor)
        {
            CalvoRia.Pgp.PGPLibAsync.EncryptFileKeyIdStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.EncryptFileKeyIdStateMachine();
            stateMachine.keyStore = keyStore;
            stateMachine.dataFile = dataFile;
            stateMachine.encryptedOutputFile = encryptedOutputFile;
            stateMachine.keyId = keyId;
            stateMachine.asciiArmor = asciiArmor;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// Every stream argument, including the public key, is held by reference in the state
        /// machine, and nothing here rewinds, copies or disposes them. Because the returned Task
        /// may still be running, keep all three streams open and untouched by other code until it
        /// completes.
        /// </summary>
        public System.Threading.Tasks.Task EncryptStreamAsync(System.IO.Stream dataStream, System.IO.Stream publicKey, System.IO.Stream encryptedOutputStream, bool asciiArmor)
        {
            CalvoRia.Pgp.PGPLibAsync.EncryptStreamStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.EncryptStreamStateMachine();
            stateMachine.dataStream = dataStream;
            stateMachine.publicKey = publicKey;
            stateMachine.encryptedOutputStream = encryptedOutputStream;
            stateMachine.asciiArmor = asciiArmor;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// The key source is keyStore plus userId instead of a key stream. dataStream and
        /// encryptedOutputStream are held by reference in the same way as in the overload above, so
        /// the same lifetime rule applies to them.
        /// </summary>
        public System.Threading.Tasks.Task EncryptStreamAsync(System.IO.Stream dataStream, CalvoRia.Pgp.KeyStore keyStore, string userId, System.IO.Stream encryptedOutputStream, bool asciiArmor)
        {
            CalvoRia.Pgp.PGPLibAsync.EncryptStreamUserIdStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.EncryptStreamUserIdStateMachine();
            stateMachine.keyStore = keyStore;
            stateMachine.dataStream = dataStream;
            stateMachine.encryptedOutputStream = encryptedOutputStream;
            stateMachine.userId = userId;
            stateMachine.asciiArmor = asciiArmor;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// null cannot be passed as keyId because long is a value type. EncryptStreamAsync(s,
        /// store, null, o, true) therefore resolves to the user id overload, and only a numeric
        /// third argument reaches this one.
        /// </summary>
        public System.Threading.Tasks.Task EncryptStreamAsync(System.IO.Stream dataStream, CalvoRia.Pgp.KeyStore keyStore, long keyId, System.IO.Stream encryptedOutputStream, bool asciiArmor)
        {
            CalvoRia.Pgp.PGPLibAsync.EncryptStreamKeyIdStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.EncryptStreamKeyIdStateMachine();
            stateMachine.keyStore = keyStore;
            stateMachine.dataStream = dataStream;
            stateMachine.encryptedOutputStream = encryptedOutputStream;
            stateMachine.keyId = keyId;
            stateMachine.asciiArmor = asciiArmor;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// Password-based string encryption takes no key material at all. The password is stored as
        /// an ordinary string field next to the message, and the call returns Task&lt;string&gt;
        /// like the key-based string overloads.
        /// </summary>
        public System.Threading.Tasks.Task<string> EncryptStringWithPasswordAsync(string message, string password)
        {
            CalvoRia.Pgp.PGPLibAsync.EncryptStringWithPasswordStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.EncryptStringWithPasswordStateMachine();
            stateMachine.message = message;
            stateMachine.password = password;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<string>.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// This has the same parameter shape as EncryptFileAsync(dataFile, publicKey,
        /// encryptedOutputFile, asciiArmor): data, secret, output, flag, all but the last being
        /// strings. Calling the wrong one of the two methods with a password or a key string
        /// therefore still compiles, and the mistake surfaces only when the state machine runs.
        /// </summary>
        public System.Threading.Tasks.Task EncryptFileWithPasswordAsync(string dataFile, string password, string encryptedOutputFile, bool asciiArmor)
        {
            CalvoRia.Pgp.PGPLibAsync.EncryptFileWithPasswordStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.EncryptFileWithPasswordStateMachine();
            stateMachine.dataFile = dataFile;
            stateMachine.password = password;
            stateMachine.encryptedOutputFile = encryptedOutputFile;
            stateMachine.asciiArmor = asciiArmor;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// Stream form of password encryption. The data and output streams are held by reference
        /// until the Task completes, while the password is a string here, not a stream as the key
        /// argument is in EncryptStreamAsync.
        /// </summary>
        public System.Threading.Tasks.Task EncryptStreamWithPasswordAsync(System.IO.Stream dataStream, string password, System.IO.Stream encryptedOutputStream, bool asciiArmor)
        {
            CalvoRia.Pgp.PGPLibAsync.EncryptStreamWithPasswordStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.EncryptStreamWithPasswordStateMachine();
            stateMachine.dataStream = dataStream;
            stateMachine.password = password;
            stateMachine.encryptedOutputStream = encryptedOutputStream;
            stateMachine.asciiArmor = asciiArmor;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// All three parameters are strings, so the encrypted text, the private key and its
        /// password are told apart only by position; swapping two of them compiles without
        /// complaint. The private key is passed as a string here, whereas DecryptFileAsync takes a
        /// privateKeyFile.
        /// </summary>
        public System.Threading.Tasks.Task<string> DecryptStringAsync(string encryptedString, string privateKey, string privateKeyPassword)
        {
            CalvoRia.Pgp.PGPLibAsync.DecryptStringStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.DecryptStringStateMachine();
            stateMachine.privateKey = privateKey;
            stateMachine.encryptedString = encryptedString;
            stateMachine.privateKeyPassword = privateKeyPassword;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<string>.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// Key store form of string decryption. No key id or user id is passed, so which private
        /// key in keyStore gets used is decided entirely after Start; only the password accompanies
        /// the store.
        /// </summary>
        public System.Threading.Tasks.Task<string> DecryptStringAsync(string encryptedString, CalvoRia.Pgp.KeyStore keyStore, string privateKeyPassword)
        {
            CalvoRia.Pgp.PGPLibAsync.DecryptStringKeyStoreStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.DecryptStringKeyStoreStateMachine();
            stateMachine.keyStore = keyStore;
            stateMachine.encryptedString = encryptedString;
            stateMachine.privateKeyPassword = privateKeyPassword;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<string>.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// This returns Task&lt;string&gt; even though an outputFile is given, unlike the
        /// encrypt-to-file overloads, which return a plain Task; the string is whatever the state
        /// machine completes the builder with. All four parameters are strings, so argument order
        /// must match the signature exactly.
        /// </summary>
        public System.Threading.Tasks.Task<string> DecryptFileAsync(string encryptedFile, string privateKeyFile, string privateKeyPassword, string outputFile)
        {
            CalvoRia.Pgp.PGPLibAsync.DecryptFileStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.DecryptFileStateMachine();
            stateMachine.encryptedFile = encryptedFile;
            stateMachine.privateKeyFile = privateKeyFile;
            stateMachine.outputFile = outputFile;
            stateMachine.privateKeyPassword = privateKeyPassword;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<string>.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// Same shape as the path-based overload above, except that the private key comes from
        /// keyStore rather than from privateKeyFile. As in the string form, no key id is passed.
        /// </summary>
        public System.Threading.Tasks.Task<string> DecryptFileAsync(string encryptedFile, CalvoRia.Pgp.KeyStore keyStore, string privateKeyPassword, string outputFile)
        {
            CalvoRia.Pgp.PGPLibAsync.DecryptFileKeyStoreStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.DecryptFileKeyStoreStateMachine();
            stateMachine.encryptedFile = encryptedFile;
            stateMachine.keyStore = keyStore;
            stateMachine.outputFile = outputFile;
            stateMachine.privateKeyPassword = privateKeyPassword;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<string>.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// Stream decryption: three streams plus a password. The private key arrives as
        /// privateKeyStream, not as a path, and all three streams stay referenced by the state
        /// machine until the Task completes, which still yields a string.
        /// </summary>
        public System.Threading.Tasks.Task<string> DecryptStreamAsync(System.IO.Stream encryptedStream, System.IO.Stream privateKeyStream, string privateKeyPassword, System.IO.Stream outputStream)
        {
            CalvoRia.Pgp.PGPLibAsync.DecryptStreamStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.DecryptStreamStateMachine();
            stateMachine.encryptedStream = encryptedStream;
            stateMachine.privateKeyStream = privateKeyStream;
            stateMachine.outputStream = outputStream;
            stateMachine.privateKeyPassword = privateKeyPassword;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<string>.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// Key store counterpart of the stream decryption above. Only encryptedStream and
        /// outputStream are streams here, and both must stay open for the life of the Task.
        /// </summary>
        public System.Threading.Tasks.Task<string> DecryptStreamAsync(System.IO.Stream encryptedStream, CalvoRia.Pgp.KeyStore keyStore, string privateKeyPassword, System.IO.Stream outputStream)
        {
            CalvoRia.Pgp.PGPLibAsync.DecryptStreamKeyStoreStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.DecryptStreamKeyStoreStateMachine();
            stateMachine.encryptedStream = encryptedStream;
            stateMachine.keyStore = keyStore;
            stateMachine.outputStream = outputStream;
            stateMachine.privateKeyPassword = privateKeyPassword;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<string>.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// String signing, with the key given as privateKeyFile. SignStringAsync(m, path, pwd) has
        /// three arguments, so it cannot collide with the four-argument key store overloads below.
        /// </summary>
        public System.Threading.Tasks.Task<string> SignStringAsync(string message, string privateKeyFile, string privateKeyPassword)
        {
            CalvoRia.Pgp.PGPLibAsync.SignStringStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.SignStringStateMachine();
            stateMachine.privateKeyFile = privateKeyFile;
            stateMachine.message = message;
            stateMachine.privateKeyPassword = privateKeyPassword;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<string>.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// SignStringAsync(m, store, 7, pwd) binds here because the int 7 widens to long.
        /// SignStringAsync(m, store, "7", pwd) binds to the userIdOrHexKeyId overload instead.
        /// </summary>
        public System.Threading.Tasks.Task<string> SignStringAsync(string message, CalvoRia.Pgp.KeyStore keyStore, long keyId, string privateKeyPassword)
        {
            CalvoRia.Pgp.PGPLibAsync.SignStringKeyIdStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.SignStringKeyIdStateMachine();
            stateMachine.keyStore = keyStore;
            stateMachine.message = message;
            stateMachine.keyId = keyId;
            stateMachine.privateKeyPassword = privateKeyPassword;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<string>.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// userIdOrHexKeyId is stored verbatim: this method does no trimming, prefix handling or
        /// hex parsing, so a value such as "0xABCD1234" reaches the state machine exactly as
        /// written.
        /// </summary>
        public System.Threading.Tasks.Task<string> SignStringAsync(string message, CalvoRia.Pgp.KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword)
        {
            CalvoRia.Pgp.PGPLibAsync.SignStringUserIdStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.SignStringUserIdStateMachine();
            stateMachine.keyStore = keyStore;
            stateMachine.message = message;
            stateMachine.userIdOrHexKeyId = userIdOrHexKeyId;
            stateMachine.privateKeyPassword = privateKeyPassword;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<string>.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// The V3 methods take the same parameters as the matching non-V3 SignStringAsync overloads
        /// but start separate state machine types. A change made to one family therefore does not
        /// carry over to the other.
        /// </summary>
        public System.Threading.Tasks.Task<string> SignStringV3Async(string message, string privateKeyFile, string privateKeyPassword)
        {
            CalvoRia.Pgp.PGPLibAsync.SignStringV3StateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.SignStringV3StateMachine();
            stateMachine.privateKeyFile = privateKeyFile;
            stateMachine.message = message;
            stateMachine.privateKeyPassword = privateKeyPassword;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<string>.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// V3 signing by numeric key id. It matches SignStringAsync(message, keyStore, keyId,
        /// privateKeyPassword) field for field; only the state machine type differs.
        /// </summary>
        public System.Threading.Tasks.Task<string> SignStringV3Async(string message, CalvoRia.Pgp.KeyStore keyStore, long keyId, string privateKeyPassword)
        {
            CalvoRia.Pgp.PGPLibAsync.SignStringV3KeyIdStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.SignStringV3KeyIdStateMachine();
            stateMachine.keyStore = keyStore;
            stateMachine.message = message;
            stateMachine.keyId = keyId;
            stateMachine.privateKeyPassword = privateKeyPassword;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<string>.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// Passing null for userIdOrHexKeyId compiles and picks this overload, since null cannot
        /// convert to long. The null is then stored without a check.
        /// </summary>
        public System.Threading.Tasks.Task<string> SignStringV3Async(string message, CalvoRia.Pgp.KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword)
        {
            CalvoRia.Pgp.PGPLibAsync.SignStringV3UserIdStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.SignStringV3UserIdStateMachine();
            stateMachine.keyStore = keyStore;
            stateMachine.message = message;
            stateMachine.userIdOrHexKeyId = userIdOrHexKeyId;
            stateMachine.privateKeyPassword = privateKeyPassword;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<string>.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// File signing from a private key file. Unlike the string signing overloads, the file
        /// forms return a plain Task: completion is the only outcome, and no string comes back to
        /// the caller.
        /// </summary>
        public System.Threading.Tasks.Task SignFileAsync(string dataFile, string privateKeyFile, string privateKeyPassword, string outputFile, bool asciiArmor)
        {
            CalvoRia.Pgp.PGPLibAsync.SignFileStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.SignFileStateMachine();
            stateMachine.dataFile = dataFile;
            stateMachine.privateKeyFile = privateKeyFile;
            stateMachine.outputFile = outputFile;
            stateMachine.privateKeyPassword = privateKeyPassword;
            stateMachine.asciiArmor = asciiArmor;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// Parameter order puts keyId before the password and outputFile after it, so in
        /// SignFileAsync(d, store, 5, pwd, "out.sig", false) the 5 is the key id and false is
        /// asciiArmor.
        /// </summary>
        public System.Threading.Tasks.Task SignFileAsync(string dataFile, CalvoRia.Pgp.KeyStore keyStore, long keyId, string privateKeyPassword, string outputFile, bool asciiArmor)
        {
            CalvoRia.Pgp.PGPLibAsync.SignFileKeyIdStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.SignFileKeyIdStateMachine();
            stateMachine.dataFile = dataFile;
            stateMachine.keyStore = keyStore;
            stateMachine.outputFile = outputFile;
            stateMachine.keyId = keyId;
            stateMachine.privateKeyPassword = privateKeyPassword;
            stateMachine.asciiArmor = asciiArmor;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// File signing by user id or hex id text. Apart from the selector's type, it stores the
        /// same fields as the keyId form above.
        /// </summary>
        public System.Threading.Tasks.Task SignFileAsync(string dataFile, CalvoRia.Pgp.KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, string outputFile, bool asciiArmor)
        {
            CalvoRia.Pgp.PGPLibAsync.SignFileUserIdStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.SignFileUserIdStateMachine();
            stateMachine.dataFile = dataFile;
            stateMachine.keyStore = keyStore;
            stateMachine.outputFile = outputFile;
            stateMachine.userIdOrHexKeyId = userIdOrHexKeyId;
            stateMachine.privateKeyPassword = privateKeyPassword;
            stateMachine.asciiArmor = asciiArmor;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// V3 file signing with a key file. The argument order is identical to SignFileAsync, so a
        /// call site can switch between the two by changing only the method name.
        /// </summary>
        public System.Threading.Tasks.Task SignFileV3Async(string dataFile, string privateKeyFile, string privateKeyPassword, string outputFile, bool asciiArmor)
        {
            CalvoRia.Pgp.PGPLibAsync.SignFileV3StateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.SignFileV3StateMachine();
            stateMachine.dataFile = dataFile;
            stateMachine.privateKeyFile = privateKeyFile;
            stateMachine.outputFile = outputFile;
            stateMachine.privateKeyPassword = privateKeyPassword;
            stateMachine.asciiArmor = asciiArmor;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// V3 file signing by numeric key id. The fields match SignFileAsync's keyId form; only the
        /// state machine type differs.
        /// </summary>
        public System.Threading.Tasks.Task SignFileV3Async(string dataFile, CalvoRia.Pgp.KeyStore keyStore, long keyId, string privateKeyPassword, string outputFile, bool asciiArmor)
        {
            CalvoRia.Pgp.PGPLibAsync.SignFileV3KeyIdStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.SignFileV3KeyIdStateMachine();
            stateMachine.dataFile = dataFile;
            stateMachine.keyStore = keyStore;
            stateMachine.outputFile = outputFile;
            stateMachine.keyId = keyId;
            stateMachine.privateKeyPassword = privateKeyPassword;
            stateMachine.asciiArmor = asciiArmor;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// V3 file signing by user id or hex id; the selector string goes through to its state
        /// machine unchanged.
        /// </summary>
        public System.Threading.Tasks.Task SignFileV3Async(string dataFile, CalvoRia.Pgp.KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, string outputFile, bool asciiArmor)
        {
            CalvoRia.Pgp.PGPLibAsync.SignFileV3UserIdStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.SignFileV3UserIdStateMachine();
            stateMachine.dataFile = dataFile;
            stateMachine.keyStore = keyStore;
            stateMachine.outputFile = outputFile;
            stateMachine.userIdOrHexKeyId = userIdOrHexKeyId;
            stateMachine.privateKeyPassword = privateKeyPassword;
            stateMachine.asciiArmor = asciiArmor;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// V3 stream signing. dataStream, privateKeyStream and outputStream stay referenced by the
        /// state machine until the Task completes, so disposing any of them earlier may break work
        /// still in progress.
        /// </summary>
        public System.Threading.Tasks.Task SignStreamV3Async(System.IO.Stream dataStream, System.IO.Stream privateKeyStream, string privateKeyPassword, System.IO.Stream outputStream, bool asciiArmor)
        {
            CalvoRia.Pgp.PGPLibAsync.SignStreamV3StateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.SignStreamV3StateMachine();
            stateMachine.dataStream = dataStream;
            stateMachine.privateKeyStream = privateKeyStream;
            stateMachine.outputStream = outputStream;
            stateMachine.privateKeyPassword = privateKeyPassword;
            stateMachine.asciiArmor = asciiArmor;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// V3 stream signing by numeric key id from keyStore. Only dataStream and outputStream are
        /// streams here, and both must outlive the returned Task.
        /// </summary>
        public System.Threading.Tasks.Task SignStreamV3Async(System.IO.Stream dataStream, CalvoRia.Pgp.KeyStore keyStore, long keyId, string privateKeyPassword, System.IO.Stream outputStream, bool asciiArmor)
        {
            CalvoRia.Pgp.PGPLibAsync.SignStreamV3KeyIdStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.SignStreamV3KeyIdStateMachine();
            stateMachine.dataStream = dataStream;
            stateMachine.keyStore = keyStore;
            stateMachine.outputStream = outputStream;
            stateMachine.keyId = keyId;
            stateMachine.privateKeyPassword = privateKeyPassword;
            stateMachine.asciiArmor = asciiArmor;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// V3 stream signing by user id or hex id; the selector string, password and armor flag are
        /// stored unchanged next to the two streams.
        /// </summary>
        public System.Threading.Tasks.Task SignStreamV3Async(System.IO.Stream dataStream, CalvoRia.Pgp.KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, System.IO.Stream outputStream, bool asciiArmor)
        {
            CalvoRia.Pgp.PGPLibAsync.SignStreamV3UserIdStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.SignStreamV3UserIdStateMachine();
            stateMachine.dataStream = dataStream;
            stateMachine.keyStore = keyStore;
            stateMachine.outputStream = outputStream;
            stateMachine.userIdOrHexKeyId = userIdOrHexKeyId;
            stateMachine.privateKeyPassword = privateKeyPassword;
            stateMachine.asciiArmor = asciiArmor;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// Non-V3 stream signing with a key stream. It has the same signature as SignStreamV3Async
        /// with a key stream, so only the method name decides which state machine family runs.
        /// </summary>
        public System.Threading.Tasks.Task SignStreamAsync(System.IO.Stream dataStream, System.IO.Stream privateKeyStream, string privateKeyPassword, System.IO.Stream outputStream, bool asciiArmor)
        {
            CalvoRia.Pgp.PGPLibAsync.SignStreamStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.SignStreamStateMachine();
            stateMachine.dataStream = dataStream;
            stateMachine.privateKeyStream = privateKeyStream;
            stateMachine.outputStream = outputStream;
            stateMachine.privateKeyPassword = privateKeyPassword;
            stateMachine.asciiArmor = asciiArmor;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// Non-V3 stream signing by numeric key id. A literal such as 5 widens to long and selects
        /// this overload rather than the user id one below.
        /// </summary>
        public System.Threading.Tasks.Task SignStreamAsync(System.IO.Stream dataStream, CalvoRia.Pgp.KeyStore keyStore, long keyId, string privateKeyPassword, System.IO.Stream outputStream, bool asciiArmor)
        {
            CalvoRia.Pgp.PGPLibAsync.SignStreamKeyIdStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.SignStreamKeyIdStateMachine();
            stateMachine.dataStream = dataStream;
            stateMachine.keyStore = keyStore;
            stateMachine.outputStream = outputStream;
            stateMachine.keyId = keyId;
            stateMachine.privateKeyPassword = privateKeyPassword;
            stateMachine.asciiArmor = asciiArmor;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// Non-V3 stream signing by user id or hex id. A null selector binds here, because null
        /// cannot convert to the long keyId of the overload above.
        /// </summary>
        public System.Threading.Tasks.Task SignStreamAsync(System.IO.Stream dataStream, CalvoRia.Pgp.KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, System.IO.Stream outputStream, bool asciiArmor)
        {
            CalvoRia.Pgp.PGPLibAsync.SignStreamUserIdStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.SignStreamUserIdStateMachine();
            stateMachine.dataStream = dataStream;
            stateMachine.keyStore = keyStore;
            stateMachine.outputStream = outputStream;
            stateMachine.userIdOrHexKeyId = userIdOrHexKeyId;
            stateMachine.privateKeyPassword = privateKeyPassword;
            stateMachine.asciiArmor = asciiArmor;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// Clear-signing takes a hash algorithm choice in place of an asciiArmor flag.
        /// hashAlgorithm is CalvoRia.Pgp.HashAlgorithm, the library's own type, not the .NET
        /// cryptography class of the same name.
        /// </summary>
        public System.Threading.Tasks.Task ClearSignStreamAsync(System.IO.Stream dataStream, System.IO.Stream privateKeyStream, string privateKeyPassword, CalvoRia.Pgp.HashAlgorithm hashAlgorithm, System.IO.Stream outputStream)
        {
            CalvoRia.Pgp.PGPLibAsync.ClearSignStreamStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.ClearSignStreamStateMachine();
            stateMachine.dataStream = dataStream;
            stateMachine.privateKeyStream = privateKeyStream;
            stateMachine.outputStream = outputStream;
            stateMachine.privateKeyPassword = privateKeyPassword;
            stateMachine.hashAlgorithm = hashAlgorithm;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        
        /// <summary>
        /// Key store form of clear-signing, with the key chosen by keyId. keyStore, keyId, the
        /// password, hashAlgorithm and both streams are stored for the state machine, and the
        /// streams must stay open until the Task completes.
        /// </summary>
        public System.Threading.Tasks.Task ClearSignStreamAsync(System.IO.Stream dataStream, CalvoRia.Pgp.KeyStore keyStore, long keyId, string privateKeyPassword, CalvoRia.Pgp.HashAlgorithm hashAlgorithm, System.IO.Stream outputStream, bool asciiArmor)
        {
            CalvoRia.Pgp.PGPLibAsync.ClearSignStreamKeyIdStateMachine stateMachine = new CalvoRia.Pgp.PGPLibAsync.ClearSignStreamKeyIdStateMachine();
            stateMachine.dataStream = dataStream;
            stateMachine.keyStore = keyStore;
            stateMachine.outputStream = outputStream;
            stateMachine.keyId = keyId;
            stateMachine.privateKeyPassword = privateKeyPassword;
            stateMachine.hashAlgorithm = hashAlgorithm;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
    }
}
