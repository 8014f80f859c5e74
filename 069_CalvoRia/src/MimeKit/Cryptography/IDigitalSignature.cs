using System;

namespace MimeKit.Cryptography
{
    /// <summary>
    /// A digital signature.
    /// </summary>
    /// <remarks>
    /// <para>A digital signature is computed by encrypting the hash of a message using a
    /// public-key encryption algorithm and then appending <see cref="SignerCertificate">information about the certificate</see> used
    /// to encrypt the hash.</para>
    /// <para>When verifying the digital signature, the hash of the message is also computed
    /// and then <see cref="IDigitalSignature.Verify()">verified against the decrypted hash</see> embedded in the digital signature.</para>
    /// </remarks>
    public interface IDigitalSignature
    {
        /// <summary>
        /// Gets the certificate for the signer.
        /// </summary>
        /// <remarks>
        /// Certificates are used by clients to verify the authenticity of digital
        /// signatures, such as a <see cref="MimeKit.MimeEntity"/> that has been signed 
        /// using the Pretty Good Privacy (PGP) or Secure/Multipurpose Internet Mail Extensions (S/MIME)
        /// cryptographic protocols.
        /// </remarks>
        /// <value>The signer certificate.</value>
        IDigitalCertificate SignerCertificate { get; }

        /// <summary>
        /// Gets the type of public key algorithm used to encrypt the hash.
        /// </summary>
        /// <remarks>
        /// The public key algorithm indicates the encryption type that is used to generate the encrypted message digest.
        /// </remarks>
        /// <value>The public key algorithm.</value>
        PublicKeyAlgorithm PublicKeyAlgorithm { get; }

        /// <summary>
        /// Gets the type of digest algorithm used.
        /// </summary>
        /// <remarks>
        /// The digest algorithm indicates the hashing algorithm was used.
        /// </remarks>
        /// <value>The digest algorithm.</value>
        DigestAlgorithm DigestAlgorithm { get; }

        /// <summary>
        /// Gets the creation date of the digital signature.
        /// </summary>
        /// <remarks>
        /// Indicates the exact date and time that the digital signature was created.
        /// </remarks>
        /// <value>The creation date of the digital signature.</value>
        DateTime CreationDate { get; }

        /// <summary>
        /// Verifies the digital signature.
        /// </summary>
        /// <remarks>
        /// Computes the hash of the message and verifies it against the digital signature.
        /// </remarks>
        /// <returns>True if the digital signature is valid; otherwise false</returns>
        bool Verify();
    }
}
