/*
 * Translates an integer error code from the PGP layer into a PGPErrorKind value that Windows
 * Runtime callers can read. The mapper keeps no state, so calls from any thread, in any order,
 * give the same answer. The attributes mark the class as agile and usable from both threading
 * models, and tie its static members to IPGPErrorStatic.
 */
namespace CalvoRia.Pgp.WinRT
{
    [global::System.Runtime.CompilerServices.SpecialName]
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.ThreadingAttribute(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.VersionAttribute(17760265u)]
    [global::Windows.Foundation.Metadata.ActivatableAttribute(17760265u)]
    [global::Windows.Foundation.Metadata.StaticAttribute(typeof(global::CalvoRia.Pgp.WinRT.IPGPErrorStatic), 17760265u)]
    internal sealed class PgpErrorStatusMapper : global::CalvoRia.Pgp.WinRT.IPGPErrorClass
    {
        /// <summary>
        /// Compares hresult with the PGPException codes and returns the matching kind. For example,
        /// passing PGPException.WrongPasswordException returns WrongPassword. C# requires case
        /// labels to be constants, so two codes with equal values would stop the build.
        /// </summary>
        public static global::CalvoRia.Pgp.WinRT.PGPErrorKind GetStatus([global::System.Runtime.InteropServices.In] int hresult)
        {
            switch (hresult)
            {
                case global::CalvoRia.Pgp.PGPException.GeneralException:
                    return global::CalvoRia.Pgp.WinRT.PGPErrorKind.GeneralPgpError;
                case global::CalvoRia.Pgp.PGPException.FileIsEncryptedException:
                    return global::CalvoRia.Pgp.WinRT.PGPErrorKind.FileIsEncrypted;
                case global::CalvoRia.Pgp.PGPException.FileIsPBEEncryptedException:
                    return global::CalvoRia.Pgp.WinRT.PGPErrorKind.FileIsPBEEncrypted;
                // A failed integrity check is reported as FileIsCorrupted, not under a kind named
                // after the check.
                case global::CalvoRia.Pgp.PGPException.IntegrityCheckException:
                    return global::CalvoRia.Pgp.WinRT.PGPErrorKind.FileIsCorrupted;
                case global::CalvoRia.Pgp.PGPException.KeyIsExpiredException:
                    return global::CalvoRia.Pgp.WinRT.PGPErrorKind.KeyIsExpired;
                case global::CalvoRia.Pgp.PGPException.KeyIsRevokedException:
                    return global::CalvoRia.Pgp.WinRT.PGPErrorKind.KeyIsRevoked;
                case global::CalvoRia.Pgp.PGPException.NonPGPDataException:
                    return global::CalvoRia.Pgp.WinRT.PGPErrorKind.NonPGPData;
                case global::CalvoRia.Pgp.PGPException.WrongPasswordException:
                    return global::CalvoRia.Pgp.WinRT.PGPErrorKind.WrongPassword;
                case global::CalvoRia.Pgp.PGPException.WrongPrivateKeyException:
                    return global::CalvoRia.Pgp.WinRT.PGPErrorKind.WrongPrivateKey;
                case global::CalvoRia.Pgp.PGPException.WrongPublicKeyException:
                    return global::CalvoRia.Pgp.WinRT.PGPErrorKind.WrongPublicKey;
                // Any unlisted code, including zero or an unrelated HRESULT, returns Unknown
                // instead of throwing.
                default:
                    return global::CalvoRia.Pgp.WinRT.PGPErrorKind.Unknown;
            }
        }
    }
}
