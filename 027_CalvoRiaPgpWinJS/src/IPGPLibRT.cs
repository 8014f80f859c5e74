using System;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Foundation.Metadata;
using Windows.Storage;

namespace CalvoRia.Pgp.WinJS
{
    /// <summary>
    /// Only PGPLibRT may implement this interface. Members that share a name differ only in
    /// parameter count, as Windows Runtime overloading requires. Each overload has its own Overload
    /// attribute, which gives it a distinct name in the metadata. For example, three-argument
    /// EncryptFileAsync is EncryptFileAsync2 and the four-argument form is EncryptFileAsync3;
    /// EncryptFilePBEAsync1/2 and EncryptStringPBEAsync1/2 follow the same pattern. These names
    /// must stay unique within the interface, and renaming one breaks callers that bind to it.
    /// Members without the attribute keep their own name. The string-returning operations return
    /// null on failure rather than faulting, according to their comments. So callers must test for
    /// null as well as handling a faulted operation.
    /// </summary>
    [Windows.Foundation.Metadata.ExclusiveTo(typeof(CalvoRia.Pgp.WinJS.PGPLibRT))]
    [Windows.Foundation.Metadata.Guid(790499273u, 14296, 21860, 116, 6, 182, 240, 145, 217, 121, 80)]
    [Version(17235968)]
    internal interface IPGPLibRTClass
    {
        //
        // Summary:
        //     Verify signed and encrypt a file
        //
        // Parameters:
        //   encryptedFile:
        //     The encrypted file
        //
        //   privateKeyFile:
        //     Secret key (private key in RSA/AES pairs)
        //
        //   privateKeyPassword:
        //     Passphrase to unlock the key application
        //
        //   senderPublicKeyFile:
        //     Public key of person who has signed the message
        //
        //   outputFile:
        //     The file in which the result data will be exported
        //
        // Returns:
        //     is signature verified or not
        [Overload("DecryptAndVerifyFileAsync2")]
        IAsyncOperation<bool> DecryptAndVerifyFileAsync([In] StorageFile encryptedFile, [In] StorageFile privateKeyFile, [In] string privateKeyPassword, [In] StorageFile senderPublicKeyFile, [In] StorageFile outputFile);
        //
        // Summary:
        //     Decrypt a file
        //
        // Parameters:
        //   encryptedFile:
        //     The encrypted file
        //
        //   privateKeyFile:
        //     Secret key (private key in RSA/AES pairs)
        //
        //   privateKeyPassword:
        //     Passphrase to unlock the key application
        //
        //   outputFile:
        //     The file in which the result data will be exported
        //
        // Returns:
        //     Empty string if file is not labelt as "For your eyes only".
        //     The output string which corresponds to the file label if "For your eyes only"
        //     flag is set.
        //     The method returns null if something is wrong, check the error message for further
        //     info.
        IAsyncOperation<string> DecryptFileAsync([In] StorageFile encryptedFile, [In] StorageFile privateKeyFile, [In] string privateKeyPassword, [In] StorageFile outputFile);
        //
        // Summary:
        //     Decrypt a file using passphrase (password-based-encrypted)
        //
        // Parameters:
        //   encryptedFile:
        //     The encrypted file value
        //
        //   decryptionPassword:
        //     The decryption password value
        //
        //   outputFile:
        //     The file in which the result data will be exported
        //
        // Returns:
        //     Empty string if file is not labelt as "For your eyes only".
        //     The output string which corresponds to the file label if "For your eyes only"
        //     flag is set.
        //     The method returns null if something is wrong, check the error message for further
        //     info.
        IAsyncOperation<string> DecryptFilePBEAsync([In] StorageFile encryptedFile, [In] string decryptionPassword, [In] StorageFile outputFile);
        //
        // Summary:
        //     Decrypt a string
        //
        // Parameters:
        //   encryptedString:
        //     The encrypted string value
        //
        //   privateKeyFile:
        //     Secret key (private key in RSA/AES pairs)
        //
        //   privateKeyPassword:
        //     Passphrase to unlock the key application
        //
        // Returns:
        //     Decrypted string. The method returns null if something is wrong, check the error
        //     message for further info
        IAsyncOperation<string> DecryptStringAsync([In] string encryptedString, [In] StorageFile privateKeyFile, [In] string privateKeyPassword);
        //
        // Summary:
        //     Decrypt a string using passphrase (password based encryption)
        //
        // Parameters:
        //   message:
        //     PGP Encrypted string
        //
        //   decryptionPassword:
        //     The decryption password value
        //
        // Returns:
        //     Decrypted string. The method returns null if something is wrong, check the error
        //     message for further info
        IAsyncOperation<string> DecryptStringPBEAsync([In] string message, [In] string decryptionPassword);
        //
        // Summary:
        //     Signs a file and writes the resulting detached signature in the provided output
        //     file
        //
        // Parameters:
        //   inputFile:
        //     The input file which needs to be signed
        //
        //   privateKeyFile:
        //     Secret key (private key in RSA/AES pairs) in the our case
        //
        //   privateKeyPassword:
        //     Passphrase to unlock the key application
        //
        //   outputFile:
        //     The file in which the result data will be exported
        //
        //   asciiArmor:
        //     true, if the result file should be exported in ASCII armored format; false otherwise;
        //
        // Returns:
        //     Operation as async
        [Overload("DetachedSignFileAsync2")]
        IAsyncAction DetachedSignFileAsync([In] StorageFile inputFile, [In] StorageFile privateKeyFile, [In] string privateKeyPassword, [In] StorageFile outputFile, [In] bool asciiArmor);
        //
        // Summary:
        //     Sign a string message by a secret key acting as a certificate
        //
        // Parameters:
        //   message:
        //     message The message to sign
        //
        //   privateKeyFile:
        //     Secret key (Private key in RSA/AES pairs)
        //
        //   privateKeyPassword:
        //     passphrase The password to unlock the private key
        //
        // Returns:
        //     signed string, The method returns null if something is wrong, check the error
        //     message for further info
        [Overload("DetachedSignStringAsync2")]
        IAsyncOperation<string> DetachedSignStringAsync([In] string message, [In] StorageFile privateKeyFile, [In] string privateKeyPassword);
        //
        // Summary:
        //     Verifies a signature and returns the result of the validation test
        //
        // Parameters:
        //   inputFile:
        //     The input file that was signed in detach signature procedure
        //
        //   signatureFile:
        //     The path of the file containing signature for the input file in detach signature
        //     procedure
        //
        //   publicKeyFile:
        //     Public key of person who has signed the message
        //
        // Returns:
        //     "true" if the signature was verified, false otherwise
        IAsyncOperation<bool> DetachedVerifyFileAsync([In] StorageFile inputFile, [In] StorageFile signatureFile, [In] StorageFile publicKeyFile);
        //
        // Summary:
        //     Verifies a detached signature on a message and returns the result of the validation
        //     test
        //
        // Parameters:
        //   message:
        //     The value to verify the signature for
        //
        //   signature:
        //     The signature for the given value
        //
        //   publicKeyFile:
        //     Public key of person who has signed the message
        //
        // Returns:
        //     "true" if the signature was verified, false otherwise
        IAsyncOperation<bool> DetachedVerifyStringAsync([In] string message, [In] string signature, [In] StorageFile publicKeyFile);
        //
        // Summary:
        //     Encrypt a file
        //
        // Parameters:
        //   dataFile:
        //     The file to be encrypted
        //
        //   publicKeyFile:
        //     Public key file of the recipient
        //
        //   encryptedFile:
        //     the result data file will be exported
        //
        // Returns:
        //     Asynchronous operation
        [Overload("EncryptFileAsync2")]
        IAsyncAction EncryptFileAsync([In] StorageFile dataFile, [In] StorageFile publicKeyFile, [In] StorageFile encryptedFile);
        //
        // Summary:
        //     Encrypt a file
        //
        // Parameters:
        //   dataFile:
        //     The file to be encrypted
        //
        //   publicKeyFile:
        //     Public key file of the recipient
        //
        //   encryptedFile:
        //     the result data file will be exported
        //
        //
        //   asciiArmor:
        //     true, if the encrypted file must contain ASCII armored format; false otherwise;
        //
        // Returns:
        //     Asynchronous operation
        [Overload("EncryptFileAsync3")]
        IAsyncAction EncryptFileAsync([In] StorageFile dataFile, [In] StorageFile publicKeyFile, [In] StorageFile encryptedFile, [In] bool asciiArmor);
        //
        // Summary:
        //     Encrypt a file using passphrase (password-based-encrypted)
        //
        // Parameters:
        //   dataFile:
        //     The file to be encrypted
        //
        //   password:
        //     The encryption password
        //
        //   encryptedFile:
        //     the result data file will be exported to
        //
        //   asciiArmor:
        //     true, if the encrypted file must contain ASCII armored format; false otherwise;
        //
        // Returns:
        //     Asynchronous operation
        [Overload("EncryptFilePBEAsync1")]
        IAsyncAction EncryptFilePBEAsync([In] StorageFile dataFile, [In] string password, [In] StorageFile encryptedFile, [In] bool asciiArmor);
        //
        // Summary:
        //     Encrypt a file using passphrase and OpenPGP key (password-based-encrypted)
        //
        // Parameters:
        //   dataFile:
        //     The file to be encrypted
        //
        //   publicKeyFile:
        //     Public key file of the recipient
        //
        //   password:
        //     The encryption password
        //
        //   encryptedFile:
        //     the result data file will be exported to
        //
        //   asciiArmor:
        //     true, if the encrypted file must contain ASCII armored format; false otherwise;
        //
        // Returns:
        //     Asynchronous operation
        [Overload("EncryptFilePBEAsync2")]
        IAsyncAction EncryptFilePBEAsync([In] StorageFile dataFile, [In] StorageFile publicKeyFile, [In] string password, [In] StorageFile encryptedFile, [In] bool asciiArmor);
        //
        // Summary:
        //     Encrypt a string by a public key
        //
        // Parameters:
        //   message:
        //     The sting to be encrypted
        //
        //   publicKeyFile:
        //     Public key (from the receiver of the messages, all messages, encrypted with it
        //     can be decrypted only with his secret key)
        //
        // Returns:
        //     encrypted string, The method returns null if something is wrong, check the error
        //     message for further info
        [Overload("EncryptStringAsync2")]
        IAsyncOperation<string> EncryptStringAsync([In] string message, [In] StorageFile publicKeyFile);
        //
        // Summary:
        //     Encrypt a string using passphrase (password-based-encryption)
        //
        // Returns:
        //     encrypted string, The method returns null if something is wrong, check the error
        //     message for further info
        [Overload("EncryptStringPBEAsync1")]
        IAsyncOperation<string> EncryptStringPBEAsync([In] string message, [In] string password);
        //
        // Summary:
        //     Encrypt a string using passphrase and OpenPGP key (password based encrypted)
        //
        // Parameters:
        //   message:
        //     The sting to be encrypted
        //
        //   password:
        //     The password
        //
        // Returns:
        //     encrypted string, The method returns null if something is wrong, check the error
        //     message for further info
        [Overload("EncryptStringPBEAsync2")]
        IAsyncOperation<string> EncryptStringPBEAsync([In] string message, [In] StorageFile publicKeyFile, [In] string password);
        //
        // Summary:
        //     Sign and encrypt file
        //
        // Parameters:
        //   dataFile:
        //     The data file
        //
        //   senderPrivateKeyFile:
        //     Secret (Private key) of the sender
        //
        //   senderPrivateKeyPassword:
        //     Password to unlock the sender's private key
        //
        //   recipientPublicKeyFile:
        //     Public key of the receiver
        //
        //   outputFile:
        //     exported the result data file
        //
        //   asciiArmor:
        //     true, if the result data file must contain ASCII armored format; false otherwise;
        //
        // Returns:
        //     Asynchronous operation
        [Overload("SignAndEncryptFileAsync2")]
        IAsyncAction SignAndEncryptFileAsync([In] StorageFile dataFile, [In] StorageFile senderPrivateKeyFile, [In] string senderPrivateKeyPassword, [In] StorageFile recipientPublicKeyFile, [In] StorageFile outputFile, [In] bool asciiArmor);
        //
        // Summary:
        //     Signed and encrypt file
        //
        // Parameters:
        //   dataFile:
        //     The data file
        //
        //   senderPrivateKeyFile:
        //     Secret (Private key) of the sender
        //
        //   senderPrivateKeyPassword:
        //     The sender private key PASSWORD
        //
        //   recipientPublicKeyFile:
        //     Public key of the reciver
        //
        //   outputFile:
        //     exported the result data file
        //
        //   asciiArmor:
        //     true, if the result data file must contain ASCII armored format; false otherwise;
        //
        // Returns:
        //     Asynchronous operation
        [Overload("SignAndEncryptFileV3Async2")]
        IAsyncAction SignAndEncryptFileV3Async([In] StorageFile dataFile, [In] StorageFile senderPrivateKeyFile, [In] string senderPrivateKeyPassword, [In] StorageFile recipientPublicKeyFile, [In] StorageFile outputFile, [In] bool asciiArmor);
        //
        // Summary:
        //     Sign and encrypt string
        //
        // Parameters:
        //   message:
        //     The sting to be encrypted
        //
        //   senderPrivateKeyFile:
        //     Secret (Private key) of the sender
        //
        //   senderPrivateKeyPassword:
        //     Password to unlock the sender's private key
        //
        //   recipientPublicKeyFile:
        //     Public key of the recipient
        //
        // Returns:
        //     signed and encrypted string, The method returns null if something is wrong, check
        //     the error message for further info
        [Overload("SignAndEncryptStringAsync2")]
        IAsyncOperation<string> SignAndEncryptStringAsync([In] string message, [In] StorageFile senderPrivateKeyFile, [In] string senderPrivateKeyPassword, [In] StorageFile recipientPublicKeyFile);
        //
        // Summary:
        //     Sign and encrypt string
        //
        // Parameters:
        //   message:
        //     The sting to be encrypted
        //
        //   senderPrivateKeyFile:
        //     Secret (Private key) of the sender
        //
        //   senderPrivateKeyPassword:
        //     The sender private key PASSWORD
        //
        //   recipientPublicKeyFile:
        //     Public key of the recipient
        //
        // Returns:
        //     signed and encrypted string, The method returns null if something is wrong, check
        //     the error message for further info
        [Overload("SignAndEncryptStringV3Async2")]
        IAsyncOperation<string> SignAndEncryptStringV3Async([In] string message, [In] StorageFile senderPrivateKeyFile, [In] string senderPrivateKeyPassword, [In] StorageFile recipientPublicKeyFile);
        //
        // Summary:
        //     Signs a file and writes the signature and the message in the provided output
        //     StorageFile
        //
        // Parameters:
        //   dataFile:
        //     The input file which needs to be signed
        //
        //   privateKeyFile:
        //     Secret key (private key in RSA/AES pairs) in the our case
        //
        //   privateKeyPassword:
        //     Passphrase to unlock the key application
        //
        //   outputFile:
        //     The file in which the result data will be exported
        //
        //   asciiArmor:
        //     true, if the result data file must contain ASCII armored format; false otherwise;
        //
        // Returns:
        //     Operation as async
        [Overload("SignFileAsync2")]
        IAsyncAction SignFileAsync([In] StorageFile dataFile, [In] StorageFile privateKeyFile, [In] string privateKeyPassword, [In] StorageFile outputFile, [In] bool asciiArmor);
        //
        // Summary:
        //     Signs a file and writes the signature and the message in the provided output
        //     StorageFile
        //
        // Parameters:
        //   dataFile:
        //     The input file which needs to be signed
        //
        //   privateKeyFile:
        //     Secret key (private key in RSA/AES pairs) in the our case
        //
        //   privateKeyPassword:
        //     The password
        //
        //   outputFile:
        //     The file in which the result data will be exported
        //
        //   asciiArmor:
        //     true, if the result data file must contain ASCII armored format; false otherwise;
        //
        // Returns:
        //     Operation as async
        [Overload("SignFileV3Async2")]
        IAsyncAction SignFileV3Async([In] StorageFile dataFile, [In] StorageFile privateKeyFile, [In] string privateKeyPassword, [In] StorageFile outputFile, [In] bool asciiArmor);
        //
        // Summary:
        //     Sign a string message by a secret key acting as a certificate
        //
        // Parameters:
        //   message:
        //     message The message to sign
        //
        //   privateKeyFile:
        //     Secret key (Private key in RSA/AES pairs)
        //
        //   privateKeyPassword:
        //     passphrase The password to unlock the private key
        //
        // Returns:
        //     signed string, The method returns null if something is wrong, check the error
        //     message for further info
        [Overload("SignStringAsync2")]
        IAsyncOperation<string> SignStringAsync([In] string message, [In] StorageFile privateKeyFile, [In] string privateKeyPassword);
        //
        // Summary:
        //     Sign a string message by a secret key acting as a certificate
        //
        // Parameters:
        //   message:
        //     message The message to sign
        //
        //   privateKeyFile:
        //     Secret key (Private key in RSA/AES pairs)
        //
        //   privateKeyPassword:
        //     passphrase Password to unlock the private key
        //
        // Returns:
        //     signed string, The method returns null if something is wrong, check the error
        //     message for further info
        [Overload("SignStringV3Async2")]
        IAsyncOperation<string> SignStringV3Async([In] string message, [In] StorageFile privateKeyFile, [In] string privateKeyPassword);
        //
        // Summary:
        //     Read a signed file and attempts to verify the signature.
        //
        // Parameters:
        //   dataFile:
        //     The input file signed by the person (sender)
        //
        //   publicKeyFile:
        //     The public key of the sender
        //
        //   outputFile:
        //     The file in which the message will be written
        //
        // Returns:
        //     is signature verified or not
        IAsyncOperation<bool> VerifyFileAsync([In] StorageFile dataFile, [In] StorageFile publicKeyFile, [In] StorageFile outputFile);
    }

    //
    // Summary:
    //     Methods for Encryption/decryption and Signing/verifying
    [Activatable(17235968)]
    [Version(17235968)]
    public sealed class PGPLibRT : IPGPLibRTClass
    {
        /// <summary>
        /// Activatable allows plain construction. Every operation receives its keys and passwords
        /// as arguments, so none of them relies on state set through this constructor.
        /// </summary>
        public extern PGPLibRT();

        //
        // Summary:
        //     Verify signed and encrypt a file
        //
        // Parameters:
        //   encryptedFile:
        //     The encrypted file
        //
        //   privateKeyFile:
        //     Secret key (private key in RSA/AES pairs)
        //
        //   privateKeyPassword:
        //     Passphrase to unlock the key application
        //
        //   senderPublicKeyFile:
        //     Public key of person who has signed the message
        //
        //   outputFile:
        //     The file in which the result data will be exported
        //
        // Returns:
        //     is signature verified or not
        [Overload("DecryptAndVerifyFileAsync2")]
        public extern IAsyncOperation<bool> DecryptAndVerifyFileAsync([In] StorageFile encryptedFile, [In] StorageFile privateKeyFile, [In] string privateKeyPassword, [In] StorageFile senderPublicKeyFile, [In] StorageFile outputFile);
        //
        // Summary:
        //     Decrypt a file
        //
        // Parameters:
        //   encryptedFile:
        //     The encrypted file
        //
        //   privateKeyFile:
        //     Secret key (private key in RSA/AES pairs)
        //
        //   privateKeyPassword:
        //     Passphrase to unlock the key application
        //
        //   outputFile:
        //     The file in which the result data will be exported
        //
        // Returns:
        //     Empty string if file is not labelt as "For your eyes only".
        //     The output string which corresponds to the file label if "For your eyes only"
        //     flag is set.
        //     The method returns null if something is wrong, check the error message for further
        //     info.
        public extern IAsyncOperation<string> DecryptFileAsync([In] StorageFile encryptedFile, [In] StorageFile privateKeyFile, [In] string privateKeyPassword, [In] StorageFile outputFile);
        //
        // Summary:
        //     Decrypt a file using passphrase (password-based-encrypted)
        //
        // Parameters:
        //   encryptedFile:
        //     The encrypted file value
        //
        //   decryptionPassword:
        //     The decryption password value
        //
        //   outputFile:
        //     The file in which the result data will be exported
        //
        // Returns:
        //     Empty string if file is not labelt as "For your eyes only".
        //     The output string which corresponds to the file label if "For your eyes only"
        //     flag is set.
        //     The method returns null if something is wrong, check the error message for further
        //     info.
        public extern IAsyncOperation<string> DecryptFilePBEAsync([In] StorageFile encryptedFile, [In] string decryptionPassword, [In] StorageFile outputFile);
        //
        // Summary:
        //     Decrypt a string
        //
        // Parameters:
        //   encryptedString:
        //     The encrypted string value
        //
        //   privateKeyFile:
        //     Secret key (private key in RSA/AES pairs)
        //
        //   privateKeyPassword:
        //     Passphrase to unlock the key application
        //
        // Returns:
        //     Decrypted string. The method returns null if something is wrong, check the error
        //     message for further info
        public extern IAsyncOperation<string> DecryptStringAsync([In] string encryptedString, [In] StorageFile privateKeyFile, [In] string privateKeyPassword);
        //
        // Summary:
        //     Decrypt a string using passphrase (password based encryption)
        //
        // Parameters:
        //   message:
        //     PGP Encrypted string
        //
        //   decryptionPassword:
        //     The decryption password value
        //
        // Returns:
        //     Decrypted string. The method returns null if something is wrong, check the error
        //     message for further info
        public extern IAsyncOperation<string> DecryptStringPBEAsync([In] string message, [In] string decryptionPassword);
        //
        // Summary:
        //     Signs a file and writes the resulting detached signature in the provided output
        //     file
        //
        // Parameters:
        //   inputFile:
        //     The input file which needs to be signed
        //
        //   privateKeyFile:
        //     Secret key (private key in RSA/AES pairs) in the our case
        //
        //   privateKeyPassword:
        //     Passphrase to unlock the key application
        //
        //   outputFile:
        //     The file in which the result data will be exported
        //
        //   asciiArmor:
        //     true, if the result file should be exported in ASCII armored format; false otherwise;
        //
        // Returns:
        //     Operation as async
        [Overload("DetachedSignFileAsync2")]
        public extern IAsyncAction DetachedSignFileAsync([In] StorageFile inputFile, [In] StorageFile privateKeyFile, [In] string privateKeyPassword, [In] StorageFile outputFile, [In] bool asciiArmor);
        //
        // Summary:
        //     Sign a string message by a secret key acting as a certificate
        //
        // Parameters:
        //   message:
        //     message The message to sign
        //
        //   privateKeyFile:
        //     Secret key (Private key in RSA/AES pairs)
        //
        //   privateKeyPassword:
        //     passphrase The password to unlock the private key
        //
        // Returns:
        //     signed string, The method returns null if something is wrong, check the error
        //     message for further info
        [Overload("DetachedSignStringAsync2")]
        public extern IAsyncOperation<string> DetachedSignStringAsync([In] string message, [In] StorageFile privateKeyFile, [In] string privateKeyPassword);
        //
        // Summary:
        //     Verifies a signature and returns the result of the validation test
        //
        // Parameters:
        //   inputFile:
        //     The input file that was signed in detach signature procedure
        //
        //   signatureFile:
        //     The path of the file containing signature for the input file in detach signature
        //     procedure
        //
        //   publicKeyFile:
        //     Public key of person who has signed the message
        //
        // Returns:
        //     "true" if the signature was verified, false otherwise
        public extern IAsyncOperation<bool> DetachedVerifyFileAsync([In] StorageFile inputFile, [In] StorageFile signatureFile, [In] StorageFile publicKeyFile);
        //
        // Summary:
        //     Verifies a detached signature on a message and returns the result of the validation
        //     test
        //
        // Parameters:
        //   message:
        //     The value to verify the signature for
        //
        //   signature:
        //     The signature for the given value
        //
        //   publicKeyFile:
        //     Public key of person who has signed the message
        //
        // Returns:
        //     "true" if the signature was verified, false otherwise
        public extern IAsyncOperation<bool> DetachedVerifyStringAsync([In] string message, [In] string signature, [In] StorageFile publicKeyFile);
        //
        // Summary:
        //     Encrypt a file
        //
        // Parameters:
        //   dataFile:
        //     The file to be encrypted
        //
        //   publicKeyFile:
        //     Public key file of the recipient
        //
        //   encryptedFile:
        //     the result data file will be exported
        //
        // Returns:
        //     Asynchronous operation
        [Overload("EncryptFileAsync2")]
        public extern IAsyncAction EncryptFileAsync([In] StorageFile dataFile, [In] StorageFile publicKeyFile, [In] StorageFile encryptedFile);
        //
        // Summary:
        //     Encrypt a file
        //
        // Parameters:
        //   dataFile:
        //     The file to be encrypted
        //
        //   publicKeyFile:
        //     Public key file of the recipient
        //
        //   encryptedFile:
        //     the result data file will be exported
        //
        //
        //   asciiArmor:
        //     true, if the encrypted file must contain ASCII armored format; false otherwise;
        //
        // Returns:
        //     Asynchronous operation
        [Overload("EncryptFileAsync3")]
        public extern IAsyncAction EncryptFileAsync([In] StorageFile dataFile, [In] StorageFile publicKeyFile, [In] StorageFile encryptedFile, [In] bool asciiArmor);
        //
        // Summary:
        //     Encrypt a file using passphrase (password-based-encrypted)
        //
        // Parameters:
        //   dataFile:
        //     The file to be encrypted
        //
        //   password:
        //     The encryption password
        //
        //   encryptedFile:
        //     the result data file will be exported to
        //
        //   asciiArmor:
        //     true, if the encrypted file must contain ASCII armored format; false otherwise;
        //
        // Returns:
        //     Asynchronous operation
        [Overload("EncryptFilePBEAsync1")]
        public extern IAsyncAction EncryptFilePBEAsync([In] StorageFile dataFile, [In] string password, [In] StorageFile encryptedFile, [In] bool asciiArmor);
        //
        // Summary:
        //     Encrypt a file using passphrase and OpenPGP key (password-based-encrypted)
        //
        // Parameters:
        //   dataFile:
        //     The file to be encrypted
        //
        //   publicKeyFile:
        //     Public key file of the recipient
        //
        //   password:
        //     The encryption password
        //
        //   encryptedFile:
        //     the result data file will be exported to
        //
        //   asciiArmor:
        //     true, if the encrypted file must contain ASCII armored format; false otherwise;
        //
        // Returns:
        //     Asynchronous operation
        [Overload("EncryptFilePBEAsync2")]
        public extern IAsyncAction EncryptFilePBEAsync([In] StorageFile dataFile, [In] StorageFile publicKeyFile, [In] string password, [In] StorageFile encryptedFile, [In] bool asciiArmor);
        //
        // Summary:
        //     Encrypt a string by a public key
        //
        // Parameters:
        //   message:
        //     The sting to be encrypted
        //
        //   publicKeyFile:
        //     Public key (from the receiver of the messages, all messages, encrypted with it
        //     can be decrypted only with his secret key)
        //
        // Returns:
        //     encrypted string, The method returns null if something is wrong, check the error
        //     message for further info
        [Overload("EncryptStringAsync2")]
        public extern IAsyncOperation<string> EncryptStringAsync([In] string message, [In] StorageFile publicKeyFile);
        //
        // Summary:
        //     Encrypt a string using passphrase (password-based-encryption)
        //
        // Returns:
        //     encrypted string, The method returns null if something is wrong, check the error
        //     message for further info
        [Overload("EncryptStringPBEAsync1")]
        public extern IAsyncOperation<string> EncryptStringPBEAsync([In] string message, [In] string password);
        //
        // Summary:
        //     Encrypt a string using passphrase and OpenPGP key (password based encrypted)
        //
        // Parameters:
        //   message:
        //     The sting to be encrypted
        //
        //   password:
        //     The password
        //
        // Returns:
        //     encrypted string, The method returns null if something is wrong, check the error
        //     message for further info
        [Overload("EncryptStringPBEAsync2")]
        public extern IAsyncOperation<string> EncryptStringPBEAsync([In] string message, [In] StorageFile publicKeyFile, [In] string password);
        //
        // Summary:
        //     Sign and encrypt file
        //
        // Parameters:
        //   dataFile:
        //     The data file
        //
        //   senderPrivateKeyFile:
        //     Secret (Private key) of the sender
        //
        //   senderPrivateKeyPassword:
        //     Password to unlock the sender's private key
        //
        //   recipientPublicKeyFile:
        //     Public key of the receiver
        //
        //   outputFile:
        //     exported the result data file
        //
        //   asciiArmor:
        //     true, if the result data file must contain ASCII armored format; false otherwise;
        //
        // Returns:
        //     Asynchronous operation
        [Overload("SignAndEncryptFileAsync2")]
        public extern IAsyncAction SignAndEncryptFileAsync([In] StorageFile dataFile, [In] StorageFile senderPrivateKeyFile, [In] string senderPrivateKeyPassword, [In] StorageFile recipientPublicKeyFile, [In] StorageFile outputFile, [In] bool asciiArmor);
        //
        // Summary:
        //     Signed and encrypt file
        //
        // Parameters:
        //   dataFile:
        //     The data file
        //
        //   senderPrivateKeyFile:
        //     Secret (Private key) of the sender
        //
        //   senderPrivateKeyPassword:
        //     The sender private key PASSWORD
        //
        //   recipientPublicKeyFile:
        //     Public key of the reciver
        //
        //   outputFile:
        //     exported the result data file
        //
        //   asciiArmor:
        //     true, if the result data file must contain ASCII armored format; false otherwise;
        //
        // Returns:
        //     Asynchronous operation
        [Overload("SignAndEncryptFileV3Async2")]
        public extern IAsyncAction SignAndEncryptFileV3Async([In] StorageFile dataFile, [In] StorageFile senderPrivateKeyFile, [In] string senderPrivateKeyPassword, [In] StorageFile recipientPublicKeyFile, [In] StorageFile outputFile, [In] bool asciiArmor);
        //
        // Summary:
        //     Sign and encrypt string
        //
        // Parameters:
        //   message:
        //     The sting to be encrypted
        //
        //   senderPrivateKeyFile:
        //     Secret (Private key) of the sender
        //
        //   senderPrivateKeyPassword:
        //     Password to unlock the sender's private key
        //
        //   recipientPublicKeyFile:
        //     Public key of the recipient
        //
        // Returns:
        //     signed and encrypted string, The method returns null if something is wrong, check
        //     the error message for further info
        [Overload("SignAndEncryptStringAsync2")]
        public extern IAsyncOperation<string> SignAndEncryptStringAsync([In] string message, [In] StorageFile senderPrivateKeyFile, [In] string senderPrivateKeyPassword, [In] StorageFile recipientPublicKeyFile);
        //
        // Summary:
        //     Sign and encrypt string
        //
        // Parameters:
        //   message:
        //     The sting to be encrypted
        //
        //   senderPrivateKeyFile:
        //     Secret (Private key) of the sender
        //
        //   senderPrivateKeyPassword:
        //     The sender private key PASSWORD
        //
        //   recipientPublicKeyFile:
        //     Public key of the recipient
        //
        // Returns:
        //     signed and encrypted string, The method returns null if something is wrong, check
        //     the error message for further info
        [Overload("SignAndEncryptStringV3Async2")]
        public extern IAsyncOperation<string> SignAndEncryptStringV3Async([In] string message, [In] StorageFile senderPrivateKeyFile, [In] string senderPrivateKeyPassword, [In] StorageFile recipientPublicKeyFile);
        //
        // Summary:
        //     Signs a file and writes the signature and the message in the provided output
        //     StorageFile
        //
        // Parameters:
        //   dataFile:
        //     The input file which needs to be signed
        //
        //   privateKeyFile:
        //     Secret key (private key in RSA/AES pairs) in the our case
        //
        //   privateKeyPassword:
        //     Passphrase to unlock the key application
        //
        //   outputFile:
        //     The file in which the result data will be exported
        //
        //   asciiArmor:
        //     true, if the result data file must contain ASCII armored format; false otherwise;
        //
        // Returns:
        //     Operation as async
        [Overload("SignFileAsync2")]
        public extern IAsyncAction SignFileAsync([In] StorageFile dataFile, [In] StorageFile privateKeyFile, [In] string privateKeyPassword, [In] StorageFile outputFile, [In] bool asciiArmor);
        //
        // Summary:
        //     Signs a file and writes the signature and the message in the provided output
        //     StorageFile
        //
        // Parameters:
        //   dataFile:
        //     The input file which needs to be signed
        //
        //   privateKeyFile:
        //     Secret key (private key in RSA/AES pairs) in the our case
        //
        //   privateKeyPassword:
        //     The password
        //
        //   outputFile:
        //     The file in which the result data will be exported
        //
        //   asciiArmor:
        //     true, if the result data file must contain ASCII armored format; false otherwise;
        //
        // Returns:
        //     Operation as async
        [Overload("SignFileV3Async2")]
        public extern IAsyncAction SignFileV3Async([In] StorageFile dataFile, [In] StorageFile privateKeyFile, [In] string privateKeyPassword, [In] StorageFile outputFile, [In] bool asciiArmor);
        //
        // Summary:
        //     Sign a string message by a secret key acting as a certificate
        //
        // Parameters:
        //   message:
        //     message The message to sign
        //
        //   privateKeyFile:
        //     Secret key (Private key in RSA/AES pairs)
        //
        //   privateKeyPassword:
        //     passphrase The password to unlock the private key
        //
        // Returns:
        //     signed string, The method returns null if something is wrong, check the error
        //     message for further info
        [Overload("SignStringAsync2")]
        public extern IAsyncOperation<string> SignStringAsync([In] string message, [In] StorageFile privateKeyFile, [In] string privateKeyPassword);
        //
        // Summary:
        //     Sign a string message by a secret key acting as a certificate
        //
        // Parameters:
        //   message:
        //     message The message to sign
        //
        //   privateKeyFile:
        //     Secret key (Private key in RSA/AES pairs)
        //
        //   privateKeyPassword:
        //     passphrase Password to unlock the private key
        //
        // Returns:
        //     signed string, The method returns null if something is wrong, check the error
        //     message for further info
        [Overload("SignStringV3Async2")]
        public extern IAsyncOperation<string> SignStringV3Async([In] string message, [In] StorageFile privateKeyFile, [In] string privateKeyPassword);
        //
        // Summary:
        //     Read a signed file and attempts to verify the signature.
        //
        // Parameters:
        //   dataFile:
        //     The input file signed by the person (sender)
        //
        //   publicKeyFile:
        //     The public key of the sender
        //
        //   outputFile:
        //     The file in which the message will be written
        //
        // Returns:
        //     is signature verified or not
        public extern IAsyncOperation<bool> VerifyFileAsync([In] StorageFile dataFile, [In] StorageFile publicKeyFile, [In] StorageFile outputFile);
    }
}
