	/// <summary>
	/// The confidence factor to use in Rabin-Miller.
	/// </summary>
namespace CalvoRia.BC.Cipher.Math.Prime
{
    /// <summary>
    /// Values run from 0 (ExtraLow) to 5 (Provable) in declaration order; reordering changes them.
    /// </summary>
    enum ConfidenceFactor
    {
        ExtraLow,
        Low,
        Medium,
        High,
        ExtraHigh,
        Provable
    }
}
