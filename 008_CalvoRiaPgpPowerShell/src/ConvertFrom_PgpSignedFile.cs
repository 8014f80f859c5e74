/*
 * Cmdlet that extracts the content of a PGP signed file with PGPLib.ExtractSignedFile and writes a
 * FileInfo for the extracted file; ConvertFrom-PgpClearSignedFile inherits it unchanged. The
 * output defaults to the input path minus its last extension. Only the first resolved input path
 * is used.
 */
using CalvoRia.Pgp;
using System.Collections.Generic;
using System.Management.Automation;
using System.IO;
using System.ComponentModel;

namespace CalvoRia.Pgp.PowerShell
{
    /// <summary>
    /// <para type="Extracts the contents of a PGP signed or clear text signed file">
    /// </summary>    
    [Cmdlet(VerbsData.ConvertFrom, "PgpSignedFile")]
	[Description("Extracts the contents of a PGP signed or clear text signed file")]
    public class ConvertFrom_PgpSignedFile : CalvoRiaBaseCmdlet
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
            set
            {
                // Switches the base class to wildcard resolution; LiteralPath leaves it off.
                _shouldExpandWildcards = true;
                _path = value;
            }

        }

        private string _output;
		[Parameter(Position = 1, Mandatory = false)]
        public string Output
        {
            get { return _output; }
            set { _output = value; }
        }


        protected override void ProcessRecord()
        {
            List<string> resolvedPaths = ConvertFilePaths(_path);

            FileInfo encryptedFile;
            string output = _output;
            if (string.IsNullOrEmpty(output))
            {
                encryptedFile = new FileInfo(resolvedPaths[0]);
                // For example, C:\docs\memo.txt.sig gives C:\docs\memo.txt. Without an extension,
                // the output equals the input path.
                output = System.IO.Path.Combine(encryptedFile.Directory.FullName, System.IO.Path.GetFileNameWithoutExtension(encryptedFile.Name));
            }
            
            // Literal resolution allows an output file that does not exist yet.
            List<string> outputPath = ConvertFilePaths(output, false);

            PGPLib Pgp = new PGPLib();
            WriteDebug("Decrypting file : " + resolvedPaths[0] + " to: " + outputPath[0]);
            // No key or password is passed; extraction takes only the input and output paths.
            Pgp.ExtractSignedFile(resolvedPaths[0], outputPath[0]);
            WriteObject(new FileInfo(outputPath[0]));
        }
    }
}
