/*
 * Cmdlet that clear-text signs one file with a chosen hash algorithm, using a private key from
 * either a key file or a keystore. ProcessRecord resolves the input, picks an output path and
 * resolves the key or keystore. It then converts the Hash text with HashFromString, calls
 * PGPLib.ClearSignFile and writes a FileInfo for the result.
 */
using System.Collections.Generic;
using System.Management.Automation;
using CalvoRia.Pgp;
using System.IO;
using System.ComponentModel;

namespace CalvoRia.Pgp.PowerShell
{
	/// <summary>
	/// <para type="Creates a PGP clear text signed file">
	/// </summary>
	[Description("Creates a PGP clear text signed file")]
	[Cmdlet(VerbsData.ConvertTo, "PgpClearSignedFile")]
    public class ConvertTo_PgpClearSignedFile : CalvoRiaBaseCmdlet
    {
	
		/// <summary>
		/// Shared by LiteralPath and Path; only the Path setter enables wildcard expansion.
		/// </summary>
		string _path;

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
			set {
				_shouldExpandWildcards = true;
				_path = value;
			}

		}

		string _key;
		[Alias("PrivateKey")]
		[Parameter(Position = 1, Mandatory = true, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true)]
		[ValidateNotNullOrEmpty]
		[Description("Location of the private key")]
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
		[Parameter(Position = 3, Mandatory = false, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true)]
		public string Output
		{
			get { return _output; }
			set { _output = value; }
		}
		
		/// <summary>
		/// Defaults to "SHA256", the enum name, which HashFromString maps back to
		/// HashAlgorithm.SHA256.
		/// </summary>
		private string _hash = HashAlgorithm.SHA256.ToString();
		/// <summary>
		/// ValidateSet rejects other names before ProcessRecord runs, so HashFromString sees only
		/// the listed values. Both checks ignore case.
		/// </summary>
		[ValidateSet("SHA1","SHA256","SHA384","SHA512","SHA224", "MD5", "RIPEMD160", "MD2") ] 
		[Parameter(Position = 4, Mandatory = false)]
        public string Hash
        {
			get { return _hash; }
			set { _hash = value; }
        }

        protected override void ProcessRecord()
        {
            List<string> resolvedPaths = ConvertFilePaths(_path);

            List<string> outputPath = new List<string>();
            if (string.IsNullOrEmpty(_output))
            {
                // The default output appends ".pgp" to the full input path, so notes.txt becomes
                // notes.txt.pgp. This path does not go through the filesystem check again.
                outputPath.Add(resolvedPaths[0] + ".pgp");
            }
            else
            {
                outputPath = ConvertFilePaths(_output, false);
            }

            PGPLib Pgp = new PGPLib();
            WriteDebug("Clear text signing file : " + resolvedPaths[0] + " to: " + outputPath[0]);
            if (string.IsNullOrEmpty(_keyStore))
            {
                // In key-file mode, Key is resolved as a filesystem path in the same wildcard mode
                // as the input.
                List<string> privateKeyPath = ConvertFilePaths(_key);
                Pgp.ClearSignFile(resolvedPaths[0], privateKeyPath[0], _password, HashFromString(_hash), outputPath[0]);
            }
			else
			{
				List<string> keyStorePath = ConvertFilePaths(_keyStore);
				KeyStore Ks = new KeyStore(keyStorePath[0], _keyStorePassword);
                // In keystore mode, Key is passed unchanged rather than resolved as a path, and
                // the keystore file is opened with KeyStorePassword.
                Pgp.ClearSignFile(resolvedPaths[0], Ks, _key, _password, HashFromString(_hash), outputPath[0]);
			}
            WriteObject(new FileInfo(outputPath[0]));
        }
    }
}
