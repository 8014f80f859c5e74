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
    /// Verify the signature of a PGP signed file
    /// </summary>
    [Cmdlet(VerbsDiagnostic.Test, "PgpSignedFile"), Description("Test the sigature of a PGP signed or clear text signed file")]
    public class Test_PgpSignedFile : CalvoRiaBaseCmdlet {

        /// <summary>
        /// Both path parameters write this field; the bound parameter set picks the file.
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
        
        private string _key;
        [Parameter(Position = 1, Mandatory = true, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true)]
        [Alias("PublicKey")]
        [ValidateNotNullOrEmpty]
        public string Key {
            get { return _key; }
            set { _key = value; }
        }

        protected override void ProcessRecord()
        {

            /*
             * Step 1 : Convert the given file paths to fully qualified and take wildcards into account
             *
             */
            // Only the first match is checked, even if a wildcard resolves to several files.
            List<String> inputFilePaths = ConvertFilePaths(_path);

            // The key path also goes through wildcard expansion, and its first match is used as
            // the public key.
            List<String> publicKeyFilePaths = ConvertFilePaths(_key);

            PGPLib pgp = new PGPLib();


            WriteDebug("Testing the signature of file : " + inputFilePaths[0]);

            // Writes true or false to the pipeline; a bad signature gives false, not an error.
            bool correctSignature = pgp.VerifyFile(inputFilePaths[0], publicKeyFilePaths[0]);
            WriteObject(correctSignature);
        }
    }
}
