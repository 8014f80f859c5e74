/*
 * Generates an RSA key pair of the requested bit length, exports it to the Output file and writes
 * a FileInfo for it. The name and optional email form the user id, the output path is resolved,
 * the key is made in a new KeyStore, and ExportKeyRing takes it back out of that store by the
 * generated KeyId.
 */
#region  Using Directives

using System;
using System.ComponentModel;
using System.IO;
using System.Collections.Generic;
using System.Management.Automation;


using CalvoRia.Pgp;
using CalvoRia.Pgp.PowerShell;
using System.Security.Cryptography.X509Certificates;

#endregion  Using Directives

namespace CalvoRia.Pgp.PowerShell {
    [Cmdlet(VerbsCommon.New, "PgpKeyRsa"), Description("Creates a new PGP key with RSA asymmeric cipher")]

    public class New_PgpKeyRsa : CalvoRiaBaseCmdlet {

	/// <summary>
	/// Passed to GenerateRsaKeyPair unchanged; this cmdlet does no range check of its own.
	/// </summary>
	private int _size;

        [ValidateNotNullOrEmpty]
	[Parameter(Position = 0, Mandatory = true, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true)]
        [Alias("Length")]
	public int KeyLength {
	    get { return _size; }
	    set { _size = value; }
	}
	
        private string _user;

        [Alias("Name")]
        [ValidateNotNullOrEmpty]
	[Parameter(Position = 1, Mandatory = true, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true)]
	public string KeyName {
	    get { return _user; }
	    set { _user = value; }
	}
	
        private string _email;

	[Parameter(Position = 2, Mandatory = false, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true)]
        [Alias("Email")]
	public string KeyEmail {
	    get { return _email; }
	    set { _email = value; }
	}
	
        /// <summary>
        /// Defaults to an empty string, so leaving out -KeyPassword hands "" to the generator.
        /// </summary>
        private string _password = string.Empty;

	[Parameter(Position = 2, Mandatory = false, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true)]
        [Alias("Password")]
	public string KeyPassword {
	    get { return _password; }
	    set { _password = value; }
	}
	
	/// <summary>
	/// Stays DateTime.MinValue when -NotAfter is not given and is passed on as is.
	/// </summary>
	private DateTime _expiration;

	[Alias("ExpiresAt")]
	[Parameter(Position = 3, Mandatory = false, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true)]
	public DateTime NotAfter {
	    get { return _expiration; }
	    set { _expiration = value; }
	}

        private string _output;

        [ValidateNotNullOrEmpty]
	[Parameter(Position = 4, Mandatory = true)]
	public string Output  {
	    get { return _output; }
	    set { _output = value; }
	}

        private bool _asciiArmor = true;

	[Parameter(Position = 5, Mandatory = false)]
	public SwitchParameter AsciiOutput {
	    get { return _asciiArmor; }
	    set { _asciiArmor = value; }
	}

	protected override void ProcessRecord() {

            string uidString = _user;
            // For name N and email E this gives "N <E>"; with no email the id is the bare name.
            if (!string.IsNullOrEmpty(_email)) {
                uidString = string.Format("{0} <{1}>", _user, _email);
            }

            List<String> paths = ConvertFilePaths(_output, false);

	    KeyStore keyStore = new KeyStore();
	    KeyPairInformation result = null;
	    
            result = keyStore.GenerateRsaKeyPair(_size, uidString,
						      _password,
						      _expiration);
	
	    // Must use the same keyStore that generated the key, because the key is looked up there by
	    // its KeyId.
	    keyStore.ExportKeyRing(paths[0], result.KeyId, _asciiArmor);

	    // The FileInfo is built from the resolved path, not from the raw -Output text.
	    WriteObject(new System.IO.FileInfo(paths[0]));
	}
    }
}
