/*
 * Cmdlet that decrypts one PGP file with either a private key file or a key from a keystore.
 * ProcessRecord resolves the input path and, when no output is given, derives an output path
 * beside the input. It resolves the key or keystore path through the base class, calls
 * PGPLib.DecryptFile and writes a FileInfo for the decrypted file to the pipeline. Both path
 * parameters share one field, and only Path turns on wildcard expansion.
 */
using System.Collections.Generic;
using System.Management.Automation;
using CalvoRia.Pgp;
using System.IO;
using System.ComponentModel;

namespace CalvoRia.Pgp.PowerShell 
{
	/// <summary>
	/// <para type="PGP decrypts file with specified private key and key password">
	/// </summary>    
	[Description("PGP decrypts file with specified private key and key password")]
	[Cmdlet(VerbsData.ConvertFrom, "PgpEncryptedFile")]
    public class ConvertFrom_PgpEncryptedFile : CalvoRiaBaseCmdlet
    {

		/// <summary>
		/// Backing field for both LiteralPath and Path; the active parameter set decides which
		/// setter fills it.
		/// </summary>
		private string _path;
		
        [Alias("PSPath")]
		[Parameter(Position = 0, Mandatory = true, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true, ParameterSetName = "LiteralPath")]
		[ValidateNotNullOrEmpty]
        public string LiteralPath
        {
			get { return _path; }
			set { _path = value; }
        }

		[Parameter(Position = 0, Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "Path")]
		[ValidateNotNullOrEmpty]
		public string Path
        {
            get { return _path; }
            set
            {
                // Turns on wildcard expansion for every later ConvertFilePaths call of this
                // cmdlet, including the key and keystore paths.
                _shouldExpandWildcards = true;
                _path = value;
            }

        }

        private string _key;
        [ValidateNotNullOrEmpty]
		[Parameter(Position = 1, Mandatory = true, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true)]
        public string Key
        {
            get { return _key; }
            set { _key = value; }
        }

        private string _password;
        [ValidateNotNullOrEmpty] 
		[Parameter(Position = 2, Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        private string _keyStore;
        [ValidateNotNullOrEmpty]
		[Parameter(Mandatory = false, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true)]
        public string KeyStore
        {
            get { return _keyStore; }
            set { _keyStore = value; }
        }

        private string _keyStorePassword;
        [ValidateNotNullOrEmpty] 
		[Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public string KeyStorePassword
        {
            get { return _keyStorePassword; }
            set { _keyStorePassword = value; }
        }

        private string _output;
		[Parameter(Position = 3, Mandatory = false)]
        public string Output
        {
            get { return _output; }
            set { _output = value; }
        }

        protected override void ProcessRecord()
        {
            // Only the first resolved path is decrypted, even when a wildcard matches several
            // files.
            List<string> resolvedPaths = ConvertFilePaths(_path);

            FileInfo encryptedFile;
            string output = _output;
            if (string.IsNullOrEmpty(output))
            {
                encryptedFile = new FileInfo(resolvedPaths[0]);
                // The default output drops the last extension and stays in the same folder; for
                // example, C:\data\report.txt.pgp becomes C:\data\report.txt. For a name without
                // an extension this yields the input path itself.
                output = System.IO.Path.Combine(encryptedFile.Directory.FullName, System.IO.Path.GetFileNameWithoutExtension(encryptedFile.Name));
            }
            // Resolved literally because the output file need not exist yet, but it still has to
            // be on the FileSystem provider.
            List<string> outputPath = ConvertFilePaths(output, false);


            PGPLib Pgp = new PGPLib();
            WriteDebug("Decrypting file : " + resolvedPaths[0] + " to: " + outputPath[0]);
            // Without KeyStore, Key is treated as a private key file path. With KeyStore, Key is
            // not used and the keystore file is opened with KeyStorePassword.
            if (string.IsNullOrEmpty(_keyStore))
            {
                List<string> privateKeyPath = ConvertFilePaths(_key);
                Pgp.DecryptFile(resolvedPaths[0], privateKeyPath[0], _password, outputPath[0]);
            }
            else
            {
                List<string> keyStorePath = ConvertFilePaths(_keyStore);
                KeyStore Ks = new KeyStore(keyStorePath[0], _keyStorePassword);
                Pgp.DecryptFile(resolvedPaths[0], Ks, _password, outputPath[0]);
            }
            WriteObject(new FileInfo(outputPath[0]));

		}

    }
}
