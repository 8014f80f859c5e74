/*
 * Cmdlet that encrypts files to one or more public key files. ProcessRecord resolves the input and
 * key paths. It calls PGPLib.EncryptFiles when the input expands to several files and EncryptFile
 * for a single one. Either way it writes to a single output path and emits a FileInfo for it.
 */
using System.Collections.Generic;
using System.Management.Automation;
using CalvoRia.Pgp;
using System.IO;
using System.ComponentModel;

namespace CalvoRia.Pgp.PowerShell
{
	/// <summary>
	/// <para type="PGP encrypts file(s) with specified public key(s)">
	/// </summary>
	[Cmdlet(VerbsData.ConvertTo, "PgpEncryptedFile")]
	[Description("PGP encrypts file(s) with specified public key(s)")]
    public class ConvertTo_PgpEncryptedFile : CalvoRiaBaseCmdlet
    {
	
		string _path;
        [ValidateNotNullOrEmpty]
		[Alias("PSPath")]
		[Parameter(Position = 0, Mandatory = true, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true, ParameterSetName = "LiteralPath")]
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
		
		/// <summary>
		/// When Path is used, the key path also goes through wildcard expansion, so a pattern can
		/// name several public key files.
		/// </summary>
		string _key;
        [ValidateNotNullOrEmpty]
        [Alias("PublicKey")]
		[Parameter(Position = 1, Mandatory = true, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true)]
        public string Key
        {
			get { return _key; }
			set { _key = value; }
        }

        string _output;
		[Parameter(Position = 2, Mandatory = false, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true)]
        public string Output
        {
			get { return _output; }
			set { _output = value; }
        }

		bool _asciiArmor;
		[Parameter(Position = 3, Mandatory = false)]
        public SwitchParameter AsciiOutput
        {
			get { return _asciiArmor; }
			set { _asciiArmor = value; }
        }

        protected override void ProcessRecord()
        {
            List<string> resolvedPaths = ConvertFilePaths(_path);
            // Every resolved key path is passed on as an array, not only the first.
            List<string> publicKeyPath = ConvertFilePaths(_key);

            List<string> outputPath = new List<string>();
            if (string.IsNullOrEmpty(_output))
            {
                // With several inputs, the default name comes from the first; for example, a.txt
                // and b.txt go to a.txt.pgp.
                outputPath.Add(resolvedPaths[0] + ".pgp");
            }
            else
            {
                outputPath = ConvertFilePaths(_output, false);
            }

            PGPLib Pgp = new PGPLib();
			// More than one path can only come from wildcard expansion, since LiteralPath resolves
			// to exactly one.
			if(resolvedPaths.Count > 1)
			{
				WriteDebug("Encrypting multiple files to : " + outputPath[0]);
                // All matched files go to the one output path rather than one output per input.
                Pgp.EncryptFiles(resolvedPaths.ToArray(), publicKeyPath.ToArray(), outputPath[0], _asciiArmor, false);
			}
			else
			{
                WriteDebug("Encrypting file: " + resolvedPaths[0] + " to: " + outputPath[0]);
                Pgp.EncryptFile(resolvedPaths[0], publicKeyPath.ToArray(), outputPath[0], _asciiArmor, false);
			}
            WriteObject(new FileInfo(outputPath[0]));
        }
    }
}
