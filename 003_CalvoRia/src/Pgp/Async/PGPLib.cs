using System;
using System.Security.Cryptography;

namespace CalvoRia.Pgp.Async
{
    /**
     * @deprecated Please use {@link PGPLibAsync}
     */
    [Obsolete("Please use CalvoRia.Pgp.PGPLibAsync instead")]
    public class PGPLib : PGPLibAsync
    {


    }
}
