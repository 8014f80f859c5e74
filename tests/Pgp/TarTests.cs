using System;
using System.IO;
using System.Linq;
using CalvoRia.Pgp;
using CalvoRia.Pgp.Inspect;
using Xunit;
using static Security.Tests.Pgp.PgpAsyncKeyServerTests;
using static Security.Tests.Pgp.PgpLibraryTests;

namespace Security.Tests.Pgp
{
    /// <summary>The library's tar reader, reached through PGPInspectLib on a tar archive that GNU
    /// tar made and gpg signed.</summary>
    public class TarTests
    {
        [Fact]
        public void InspectionListsTarEntriesWithTheirModificationTime()
        {
            var dir = NewFolder();
            var home = NewFolder();
            var gpg = "--homedir \"" + home + "\" --batch --pinentry-mode loopback --passphrase \"\" ";
            try
            {
                File.WriteAllText(Path.Combine(dir, "note.txt"), "hello");
                Run("tar", "-cf \"" + Path.Combine(dir, "files.tar") + "\" --mtime=\"2021-03-04 05:06:07 UTC\" -C \"" + dir + "\" note.txt");
                Run("gpg", gpg + "--quick-gen-key \"Grace <grace@example.org>\" nistp256");
                Run("gpg", gpg + "-o \"" + Path.Combine(dir, "files.tar.gpg") + "\" --sign \"" + Path.Combine(dir, "files.tar") + "\"");

                using (var s = File.OpenRead(Path.Combine(dir, "files.tar.gpg")))
                {
                    var item = new PGPInspectLib().ListOpenPgpStream(s, KeyStore.OpenInMemory(), null).Single();
                    Assert.Equal("note.txt", item.FileName);
                    Assert.Equal(new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc), item.ModificationTime.UtcDateTime);
                }
            }
            finally
            {
                Run("gpgconf", "--homedir \"" + home + "\" --kill gpg-agent");
            }
        }
    }
}
