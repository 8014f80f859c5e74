/*
 * Checks a data file against a separate PGP signature file using a public key, and writes true or
 * false. Each of the three path parameters goes through ConvertFilePaths, and only the first entry
 * of each list is passed to PGPLib.DetachedVerifyFile.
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

namespace CalvoRia.Pgp.PowerShell {
    /// <summary>
    /// Verify a file against its detached PGP signature
    /// </summary>
    [Cmdlet(VerbsDiagnostic.Test, "PgpDetachedSignedFile"), Description("Test the sigature of a PGP signed or clear text signed file")]
    public class Test_PgpDetachedSignedFile : CalvoRiaBaseCmdlet {

        /// <summary>
        /// Backing field for both LiteralPath and Path; only Path also turns on wildcard expansion
        /// in the base class.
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
        /// Path of the public key file, resolved the same way as the data path.
        /// </summary>
        private string _key;
        [Parameter(Position = 1, Mandatory = true, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true)]
        [Alias("PublicKey")]
        [ValidateNotNullOrEmpty]
        public string Key {
            get { return _key; }
            set { _key = value; }
        }

        /// <summary>
        /// Path of the separate signature file that is checked against the data file.
        /// </summary>
        private string _signature;
        [Parameter(Position = 2, Mandatory = true, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public string Signature
        {
            get { return _signature; }
            set { _signature = value; }
        }

        protected override void ProcessRecord()
        {

            /*
             * Step 1 : Convert the given file paths to fully qualified and take wildcards into account
             *
             */
            List<String> inputFileReferences = ConvertFilePaths(_path);

            // Uses the same single-argument ConvertFilePaths call as the data file, so all three
            // names follow the same resolution rules.
            List<String> publicKeyFilePaths = ConvertFilePaths(_key);
            List<String> signaturePaths  = ConvertFilePaths(_signature);

            PGPLib pgp = new PGPLib();


            WriteDebug("Testing file : " + inputFileReferences[0] + " with detached signature: " + signaturePaths[0]);

            // The argument order is data file, signature, public key, which differs from the
            // parameter positions (Key is 1, Signature is 2); swapping them here would pass the
            // wrong files.
            bool correctSignature = pgp.DetachedVerifyFile(inputFileReferences[0],signaturePaths[0] , publicKeyFilePaths[0]);
            // One bool is written per record, and only for the first resolved data file.
            WriteObject(correctSignature);
        }
    }
}
