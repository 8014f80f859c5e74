using System.ComponentModel;
using System.Management.Automation;
using System.Security.Cryptography;


using CalvoRia.Pgp;
using CalvoRia.Pgp.PowerShell;
using System.Security.Cryptography.X509Certificates;

namespace CalvoRia.Pgp.PowerShell {
    /// <summary>
    /// Verify the signature of a PGP clear text signed file
    /// </summary>
    [Cmdlet(VerbsDiagnostic.Test, "PgpClearSignedFile"), Description("Test the sigature of a PGP signed or clear text signed file")]
    public class Test_PgpClearSignedFile : Test_PgpSignedFile
    {
        
    }
}
