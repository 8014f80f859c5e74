/*
 * Bit flags for PKCS#7 operations, combined with bitwise OR; None sets none.
 */
using System;

namespace CalvoRia.OpenSsl.Cms
{
    [Flags]
    public enum Pkcs7Options
    {
        None = 0,
        Binary = 0x1,

        NoVerify = 0x2,
        NoChain = 0x4,
        NoCertificates = 0x8,
        Detached = 0x20
    }
}
