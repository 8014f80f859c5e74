namespace MimeKit.Cryptography
{
    /// <summary>
    /// Algorithms for use with linking between DKIM entities.
    /// </summary>
    /// <remarks>
    /// <para>Used with <see cref="DkimSigner.SignatureAlgorithm"/></para>
    /// </remarks>
    public enum DkimSignatureAlgorithm
    {
        /// <summary>
        /// The rsa-sha1 algorithm.
        /// </summary>
        /// <remarks>
        /// The signing or verification algorithm used to generate or verify the signature.
        /// Signers and Verifiers MUST implement and SHOULD sign or verify using this algorithm.
        /// </remarks>
        RsaSha1,

        /// <summary>
        /// The rsa-sha256 algorithm.
        /// </summary>
        /// <remarks>
        /// Verifiers MUST implement this.
        /// A verifier conformant with versions of this specification prior to
        /// that which introduced rsa-sha256 MAY ignore signatures that specify
        /// unrecognized algorithms. To improve interoperability with those
        /// verifiers, signers MAY choose to generate multiple signatures using
        /// different algorithms, at the cost of economic efficiency.
        /// </remarks>
        RsaSha256
    }
}
