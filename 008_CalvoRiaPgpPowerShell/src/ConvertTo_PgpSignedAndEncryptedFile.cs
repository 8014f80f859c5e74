/*
 * Cmdlet that signs and encrypts one file in a single call, using a private key file and a public
 * key file. ProcessRecord resolves the input, private key and public key paths, and defaults the
 * output to the input path plus ".pgp". It calls PGPLib.SignAndEncryptFile with optional ASCII
 * armoring and emits a FileInfo for the output. Unlike the sign-only cmdlets, it has no keystore
 * parameters.
 */
using System.Collections.Generic;
using System.Management.Automation;
using CalvoRia.Pgp;
using System.IO;
using System.ComponentModel;

namespace CalvoRia.Pgp.PowerShell 
{
	/// <summary>
	/// <para type="Creates a PGP signed and encrypted file">
	/// </summary>
	[Description("Creates a PGP signed and encrypted file")]
	[Cmdlet(VerbsData.ConvertTo, "PgpSignedAndEncryptedFile")]
    public class ConvertTo_PgpSignedAndEncryptedFile : CalvoRiaBaseCmdlet
    {

        private string _path;
        [ValidateNotNullOrEmpty]
		[Parameter(Position = 0, Mandatory = true, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true, ParameterSetName = "LiteralPath")]
		[Alias("PSPath")]
        public string LiteralPath
        {
            get { return _path; }
            set { _path = value; }
        }

        [ValidateNotNullOrEmpty]
		[Parameter(Position = 0, Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "Path")]
        public string Path
        {
            get { return _path; }
            set {
                _shouldExpandWildcards = true;
                _path = value;
            }

        }

        /// <summary>
        /// Key names the signing private key file; the public key file comes from PublicKey.
        /// </summary>
        private string _key;
		[Parameter(Position = 1, Mandatory = true, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        [Alias("PrivateKey")]
        public string Key
        {
            get { return _key; }
            set { _key = value; }
        }

        /// <summary>
        /// Optional; when omitted, a null password reaches SignAndEncryptFile.
        /// </summary>
        private string _password;
        [ValidateNotNullOrEmpty]
		[Parameter(Position = 2, Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        private string _publickey;
        [ValidateNotNullOrEmpty]
		[Parameter(Position = 3, Mandatory = true, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true)]
        public string PublicKey
        {
            get { return _publickey; }
            set { _publickey = value; }
        }

        private string _output;
		[Parameter(Position = 4, Mandatory = false)]
        public string Output
        {
            get { return _output; }
            set { _output = value; }
        }

        private bool _asciiArmor;
		[Parameter(Position = 5, Mandatory = false)]
        public SwitchParameter AsciiOutput
        {
            get { return _asciiArmor; }
            set { _asciiArmor = value; }
        }

        protected override void ProcessRecord()
        {
            List<string> resolvedPaths = ConvertFilePaths(_path);
            // All three paths are resolved before any work, so a non-filesystem key path ends the
            // cmdlet before signing starts.
            List<string> privateKeyPath = ConvertFilePaths(_key);
            List<string> publicKeyPath = ConvertFilePaths(_publickey);

            List<string> outputPath = new List<string>();
            if (string.IsNullOrEmpty(_output))
            {
                // For example, invoice.pdf becomes invoice.pdf.pgp in the same folder.
                outputPath.Add(resolvedPaths[0] + ".pgp");
            }
            else
            {
                outputPath = ConvertFilePaths(_output, false);
            }

            PGPLib Pgp = new PGPLib();
            WriteDebug("Signing file : " + resolvedPaths[0] + " to: " + outputPath[0]);
            // Only the first entry of each resolved list is used, even if a wildcard in Key or
            // PublicKey matched several files.
            Pgp.SignAndEncryptFile(resolvedPaths[0], privateKeyPath[0], _password,
                publicKeyPath[0], outputPath[0], _asciiArmor);
            // Emitted once per input record, so the next pipeline stage can act on the output
            // file.
            WriteObject(new FileInfo(outputPath[0]));
        }
    }
}
