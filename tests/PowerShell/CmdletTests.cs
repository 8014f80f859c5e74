using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Xunit;
using PS = System.Management.Automation.PowerShell;

namespace Security.Tests.PowerShell
{
    /// <summary>Runs the cmdlets in PowerShell 7: a runspace that imports the built module (the
    /// dll the project reference copies beside the tests), its location in a new temporary
    /// folder.</summary>
    public class CmdletTests
    {
        const string Expired = "Your evaluation period for CalvoRia OpenPGP Library for .NET has expired";
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        Collection<PSObject> Run(string script, out ErrorRecord[] errors)
        {
            var state = InitialSessionState.CreateDefault2();
            state.ImportPSModule(new[] { Path.Combine(AppContext.BaseDirectory, "CalvoRia.Pgp.PowerShell.dll") });
            using (var ps = PS.Create(state))
            {
                ps.AddScript("Set-Location -LiteralPath '" + dir + "'\n" + script);
                var output = ps.Invoke();
                errors = ps.Streams.Error.ToArray();
                return output;
            }
        }

        Collection<PSObject> Run(string script)
        {
            ErrorRecord[] errors;
            var output = Run(script, out errors);
            Assert.True(errors.Length == 0, string.Join("\n", errors.Select(e => e.ToString())));
            return output;
        }

        string Info(string key, string info)
        {
            var o = Run("Get-PgpKeyInfo -Path " + key + " -Info " + info).Single().BaseObject;
            return o is Array a ? string.Join(",", a.Cast<object>()) : o.ToString();
        }

        [Fact]
        public void NewPgpKeyRsaWritesAKeyRingThatGetPgpKeyInfoDescribes()
        {
            var file = (FileInfo)Run("New-PgpKeyRsa -KeyLength 1024 -KeyName Alice -KeyEmail alice@example.org -KeyPassword pw -Output alice.asc").Single().BaseObject;
            Assert.Equal(Path.Combine(dir, "alice.asc"), file.FullName);
            Assert.StartsWith("-----BEGIN PGP PRIVATE KEY BLOCK-----", File.ReadAllText(file.FullName));
            Assert.Equal("Alice <alice@example.org>", Info("alice.asc", "UserId"));
            Assert.Equal("RSA", Info("alice.asc", "Algo"));
            Assert.Equal("True", Info("alice.asc", "IsPrivateKey"));
            var ids = Info("alice.asc", "KeyIds").Split(',');
            Assert.Equal(2, ids.Length);
            Assert.Equal(Info("alice.asc", "KeyId"), ids[0]);
        }

        [Fact]
        public void NewPgpKeyEccWritesABinaryKeyThatGetPgpKeyInfoDescribes()
        {
            Run("New-PgpKeyEcc -Curve NIST-P-384 -KeyName Bob -NotAfter (Get-Date).AddDays(30) -Output bob.gpg -AsciiOutput:$false");
            Assert.NotEqual((byte)'-', File.ReadAllBytes(Path.Combine(dir, "bob.gpg"))[0]);
            Assert.Equal("Bob", Info("bob.gpg", "UserId"));
            Assert.Equal("EC", Info("bob.gpg", "Algo"));
            var expires = (DateTime)Run("Get-PgpKeyInfo -LiteralPath bob.gpg -Info Expiration").Single().BaseObject;
            Assert.InRange(expires, DateTime.Now.AddDays(28), DateTime.Now.AddDays(31));
        }

        [Fact]
        public void NewPgpKeyDhDssWritesAnElGamalKeyThatGetPgpKeyInfoDescribes()
        {
            Run("New-PgpKeyDhDss -KeyLength 1024 -KeyName Carol -Output carol.asc");
            Assert.Equal("DH/DSS", Info("carol.asc", "Algo"));
            Assert.Equal("Carol", Info("carol.asc", "UserId"));
        }

        [Fact]
        public void CurveAndInfoIgnoreLetterCaseAndAPipedPathIsTheKeyDescribed()
        {
            Run("New-PgpKeyEcc -Curve nist-p-256 -KeyName Bob -Output bob.asc");
            Assert.Equal("EC", Info("bob.asc", "algo"));
            Assert.Equal("Bob", Run("'bob.asc' | Get-PgpKeyInfo").Single().ToString());
        }

        /// <summary>Each PGPLib cmdlet of a job reaches the library and reports its trial-check
        /// refusal as a PowerShell error; nothing is written.</summary>
        void RefusedByTrialCheck(params string[] calls)
        {
            Run("New-PgpKeyRsa -KeyLength 1024 -KeyName Alice -KeyPassword pw -Output alice.asc; " +
                "New-PgpKeyEcc -Curve NIST-P-256 -KeyName Bob -Output bob.asc; Set-Content msg.txt hello");
            foreach (var call in calls)
            {
                ErrorRecord[] errors;
                Assert.Empty(Run(call, out errors));
                Assert.StartsWith(Expired, errors.Single().Exception.Message);
            }
            Assert.Equal(new[] { "alice.asc", "bob.asc", "msg.txt" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void EncryptionCmdletsAreRefusedByTheTrialCheck()
        {
            RefusedByTrialCheck("ConvertTo-PgpEncryptedFile -Path msg.txt -Key bob.asc -AsciiOutput",
                "ConvertFrom-PgpEncryptedFile -Path msg.txt -Key alice.asc -Password pw",
                "ConvertTo-PgpSignedAndEncryptedFile -Path msg.txt -Key alice.asc -Password pw -PublicKey bob.asc");
        }

        [Fact]
        public void SigningCmdletsAreRefusedByTheTrialCheck()
        {
            RefusedByTrialCheck("ConvertTo-PgpSignedFile -Path msg.txt -Key alice.asc -Password pw",
                "ConvertTo-PgpClearSignedFile -Path msg.txt -Key alice.asc -Password pw -Hash SHA512",
                "ConvertTo-PgpDetachedSignedFile -Path msg.txt -Key alice.asc -Password pw");
        }

        [Fact]
        public void ExtractingAndVerifyingCmdletsAreRefusedByTheTrialCheck()
        {
            RefusedByTrialCheck("ConvertFrom-PgpSignedFile -Path msg.txt",
                "ConvertFrom-PgpClearSignedFile -Path msg.txt",
                "Test-PgpSignedFile -Path msg.txt -Key bob.asc",
                "Test-PgpClearSignedFile -Path msg.txt -Key bob.asc",
                "Test-PgpDetachedSignedFile -Path msg.txt -Key bob.asc -Signature msg.txt",
                "Test-PgpSignedAndEncryptedFile -Path msg.txt -Key alice.asc -Password pw -PublicKey bob.asc");
        }

        [Fact]
        public void PathOutsideTheFileSystemProviderIsRejected()
        {
            ErrorRecord[] errors;
            Run("New-PgpKeyRsa -KeyLength 1024 -KeyName Eve -Output Env:\\EVE_KEY", out errors);
            // Two errors written (wrong provider, invalid parameter), then the terminating one.
            Assert.Equal(new[] { "InvalidProvider", "Invalid Parameter", "Invalid Parameter" }, errors.Select(e => e.FullyQualifiedErrorId.Split(',')[0]));
            Assert.Contains("does not resolve to a path on the FileSystem provider", errors[0].Exception.Message);
            Assert.Null(Environment.GetEnvironmentVariable("EVE_KEY"));
            Assert.Empty(Directory.GetFiles(dir));
        }
    }
}
