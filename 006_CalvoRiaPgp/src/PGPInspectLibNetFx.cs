/*
 * Declares a public class whose only member is an empty parameterless constructor, holding no
 * state.
 */
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using CalvoRia.BC;
using Org.BouncyCastle.Bcpg.Sig;

namespace CalvoRia.Pgp
{
    public class PGPInspectLibNetFx
    {
        public PGPInspectLibNetFx()
        { }
    }

}
