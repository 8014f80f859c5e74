/*
 * Holds the outcome of a signature check: a validity flag and a text. Both are set once by the
 * internal constructor and are exposed read-only through a ComVisible interface.
 */
using System.Runtime.InteropServices;
using CalvoRia.Pgp;

namespace CalvoRia.Pgp.WinRT
{
  [ComVisible(true)]
  public interface ISignatureVerificationResultClass
  {
    // false if the signature is not valid/verified
    bool IsValid { get; }

    string Text { get; }
  }

  public sealed class SignatureVerificationResult : ISignatureVerificationResultClass
  {
    bool valid;
    string message;

    /// <summary>
    /// Only code in this assembly can build a result, and the message is stored as given, including
    /// null.
    /// </summary>
    internal SignatureVerificationResult(bool valid, string message)
    {
      this.valid = valid;
      this.message = message;
    }

    public bool IsValid
    {
      get
      {
        return this.valid;
      }
    }


    public string Text
    {
      get
      {
        return this.message;
      }
    }

  }

}
