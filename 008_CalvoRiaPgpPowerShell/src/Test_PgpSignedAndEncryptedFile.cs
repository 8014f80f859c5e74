/*
 * Checks the signature inside a signed and encrypted PGP file without writing out its contents,
 * and writes true or false. As OpenPGP requires for signed-then-encrypted data, it needs a private
 * key and its password to open the message and a public key to check the signature. Each of the
 * three file names is resolved with ConvertFilePaths, and the first entry of each goes to
 * PGPLib.VerifyFileWithoutExtracting.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Collections.Generic;
using System.Management.Automation;
using System.Security.Cryptography;


using CalvoRia.Pgp;
using CalvoRia.Pgp.PowerShell;
using System.Security.Cryptography.X509Certificates;

namespace CalvoRia.Pgp.PowerShell
{
    /// <summary>
    /// Verify the signature of a PGP signed and encrypted file without extracting it
    /// </summary>
    [Cmdlet(VerbsDiagnostic.Test, "PgpSignedAndEncryptedFile"), Description("Test the sigature of a PGP signed or clear text signed file")]
    public class Test_PgpSignedAndEncryptedFile : CalvoRiaBaseCmdlet
    {

        /// <summary>
        /// Backing field for both LiteralPath and Path; only Path turns on wildcard expansion.
        /// </summary>
        private string _path;

        /*
         * Handles the '-LiteralPath' arg.Special characters are taken as-is.
         */
        [Alias("PSPath")]
        [ValidateNotNullOrEmpty]
        [Parameter(Position = 0, Mandatory = true, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true, ParameterSetName = "LiteralPath")]
        public string LiteralPath
        {
            get { return _path; }
            set { _path = value; }
        }

        /*
         * Handles the '-Path' arg.Special characters are expanded according to Powershell rules.
         */
        [ValidateNotNullOrEmpty]
        [Parameter(Position = 0, Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "Path")]
        public string Path
        {
            get { return _path; }
            set { _shouldExpandWildcards = true; _path = value; }
        }

        /// <summary>
        /// Private key file that opens the encrypted message.
        /// </summary>
        private string _key;
        [ValidateNotNullOrEmpty]
        [Alias("PrivateKey")]
        [Parameter(Position = 1, Mandatory = true, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true)]
        public string Key
        {
            get { return _key; }
            set { _key = value; }
        }

        /// <summary>
        /// Optional and with no default, so it stays null when -Password is not given, and the
        /// library receives that null.
        /// </summary>
        private string _password;

        [ValidateNotNullOrEmpty]
        [Parameter(Position = 2, Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        /// <summary>
        /// Public key file used to check the signature.
        /// </summary>
        private string _publickey;
        [ValidateNotNullOrEmpty]
        [Parameter(Position = 3, Mandatory = true, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true)]
        public string PublicKey {
            get { return _publickey; }
            set { _publickey = value; }
        }
        
        protected override void ProcessRecord()
        {

            /*
             * Step 1 : Convert the given file paths to fully qualified and take wildcards into account
             *
             */
            List<String> inputFilePaths = ConvertFilePaths(_path);

            List<String> privateKeyFilePaths = ConvertFilePaths(_key);
            List<String> pathPublicKeys = ConvertFilePaths(_publickey);

            PGPLib pgp = new PGPLib();


            WriteDebug("Testing the signature of file : " + inputFilePaths[0]);

            // The order here is input, public key, private key, password, which is not the order
            // of the parameter positions (private key 1, public key 3); keep this order when
            // editing the call.
            bool correctSignature = pgp.VerifyFileWithoutExtracting(inputFilePaths[0],
                                                                    pathPublicKeys[0],
                                                                    privateKeyFilePaths[0],
                                                                    _password);

            // One bool per record, and only for the first resolved input file.
            WriteObject(correctSignature);
        }
    }
}
