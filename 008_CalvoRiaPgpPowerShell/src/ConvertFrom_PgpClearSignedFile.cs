using CalvoRia.Pgp;
using System.Management.Automation;
using System.ComponentModel;

namespace CalvoRia.Pgp.PowerShell 
{
	/// <summary>
	/// <para type="Extracts the contents of a PGP signed or clear text signed file">
	/// </summary>    
	[Description("Extracts the contents of a PGP signed or clear text signed file")]
    [Cmdlet(VerbsData.ConvertFrom, "PgpClearSignedFile")]
    public class ConvertFrom_PgpClearSignedFile : ConvertFrom_PgpSignedFile
    {
    }
}
