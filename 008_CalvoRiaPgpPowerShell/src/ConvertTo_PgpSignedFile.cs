/*
 * Cmdlet that produces a PGP signed file from one input, signing with either a private key file or
 * a key held in a keystore. ProcessRecord resolves the input and sets the output to the input path
 * plus ".pgp" unless Output is given. It calls the matching PGPLib.SignFile overload with optional
 * ASCII armoring and writes a FileInfo for the result.
 */
using System.Collections.Generic;
using System.Management.Automation;
using CalvoRia.Pgp;
using System.IO;
using System.ComponentModel;

namespace CalvoRia.Pgp.PowerShell 
{
	/// <summary>
	/// <para type="Creates a PGP signed file">
	/// </summary>
	[Description("Creates a PGP signed file")]
	[Cmdlet(VerbsData.ConvertTo, "PgpSignedFile")]
    public class ConvertTo_PgpSignedFile : CalvoRiaBaseCmdlet
    {
	
		/// <summary>
		/// Holds whichever of LiteralPath or Path was bound; only Path enables wildcard expansion.
		/// </summary>
		string _path;
        [ValidateNotNullOrEmpty]

        [Alias("PSPath")]
		[Parameter(Position = 0, Mandatory = true, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true, ParameterSetName = "LiteralPath")]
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

        string _key;
        [ValidateNotNullOrEmpty]
        [Alias("PrivateKey")]
		[Parameter(Position = 1, Mandatory = true, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true)]
        public string Key
        {
			get { return _key; }
			set { _key = value; }
        }

		string _password;
        [ValidateNotNullOrEmpty]
		[Parameter(Position = 2, Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
		public string Password
		{
			get { return _password; }
			set { _password = value; }
		}

		string _keyStore;
        [ValidateNotNullOrEmpty]
		[Parameter(Mandatory = false, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true)]
		public string KeyStore
		{
			get { return _keyStore; }
			set { _keyStore = value; }
		}

		string _keyStorePassword;
        [ValidateNotNullOrEmpty] 
		[Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
		public string KeyStorePassword
		{
			get { return _keyStorePassword; }
			set { _keyStorePassword = value; }
		}

        string _output;
		/// <summary>
		/// Output has no position here, so it must be given by name or bound from a pipeline
		/// property.
		/// </summary>
		[Parameter(Mandatory = false, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true)]
		public string Output
		{
			get { return _output; }
			set { _output = value; }
		}

		/// <summary>
		/// Defaults to false; -AsciiOutput sets it for either signing overload.
		/// </summary>
		bool _asciiArmor;
		[Parameter(Mandatory = false)]
        public SwitchParameter AsciiOutput
        {
			get { return _asciiArmor; }
			set { _asciiArmor = value; }
        }

        protected override void ProcessRecord()
        {
            // Only resolvedPaths[0] is signed when a wildcard matches several files.
            List<string> resolvedPaths = ConvertFilePaths(_path);

            List<string> outputPath = new List<string>();
            if (string.IsNullOrEmpty(_output))
            {
                // For example, C:\src\build.log gives C:\src\build.log.pgp.
                outputPath.Add(resolvedPaths[0] + ".pgp");
            }
            else
            {
                outputPath = ConvertFilePaths(_output, false);
            }

            PGPLib Pgp = new PGPLib();
            WriteDebug("Signing file : " + resolvedPaths[0] + " to: " + outputPath[0]);
			// A non-empty KeyStore selects keystore mode, in which Key is not resolved as a file
			// path.
			if (string.IsNullOrEmpty(_keyStore))
            {
                List<string> privateKeyPath = ConvertFilePaths(_key);
                // Key-file mode resolves Key through the base class and uses its first match.
                Pgp.SignFile(resolvedPaths[0], privateKeyPath[0], _password, outputPath[0], _asciiArmor);
            }
			else
			{
				List<string> keyStorePath = ConvertFilePaths(_keyStore);
				// The keystore file is opened with KeyStorePassword, which is null when omitted.
				KeyStore Ks = new KeyStore(keyStorePath[0], _keyStorePassword);
                // Key is passed unchanged to the keystore overload.
                Pgp.SignFile(resolvedPaths[0], Ks, _key, _password, outputPath[0], _asciiArmor);
			}
            WriteObject(new FileInfo(outputPath[0]));
        }
    }
}
