namespace MimeKit.Cryptography
{
    /// <summary>
    /// Canonicalization algorithms to be applied to headers for relaxed or simple canonicalization algorithms.
    /// </summary>
    /// <remarks>
    /// Used with <see cref="DkimVerifier.HeaderAlgorithm"/> and <see cref="DkimVerifier.BodyAlgorithm"/>.
    /// </remarks>
    public enum DkimCanonicalizationAlgorithm
    {
        /// <summary>
        /// The Simple canonicalization algorithm.
        /// </summary>
        Simple,

        /// <summary>
        /// The Relaxed canonicalization algorithm.
        /// </summary>
        Relaxed
    }
}
