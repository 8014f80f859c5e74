using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace CalvoRia.Pgp
{
    public partial class PGPLib { }
}
