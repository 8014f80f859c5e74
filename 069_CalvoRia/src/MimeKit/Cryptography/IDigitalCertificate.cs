using System;

namespace MimeKit.Cryptography
{
    /// <summary>
    /// A cryptographically signed verification certificate.
    /// </summary>
    /// <remarks>
    /// <para>In general, a certificate consists of a public key and information that
    /// is signed by some trusted authority who has vouched for on its accuracy. Certificates
    /// may expire, be compromised or become otherwise unusable.</para>
    /// <para>In MimeKit, <see cref="IDigitalCertificate"/> instances are used to verify the
    /// <see cref="IDigitalSignature">digital signatures</see> of other entities such as SMIME or PGP <see cref="MimeKit.MimeEntity"/> instances.</para>
    /// </remarks>
    public interface IDigitalCertificate
    {
        /// <summary>
        /// Gets the type of public key algorithm the certificate uses.
        /// </summary>
        /// <remarks>
        /// The public key algorithm indicates the encryption type that is used to generate both the public key of the certificate and the encrypted message digest of a <see cref="IDigitalSignature"/>.
        /// </remarks>
        /// <value>The public key algorithm.</value>
        PublicKeyAlgorithm PublicKeyAlgorithm { get; }

        /// <summary>
        /// Gets the creation date of the certificate.
        /// </summary>
        /// <remarks>
        /// Indicates the exact date and time that the certificate was created.
        /// </remarks>
        /// <value>The creation date of the certificate.</value>
        DateTime CreationDate { get; }

        /// <summary>
        /// Gets the expiration date of the certificate.
        /// </summary>
        /// <remarks>
        /// Indicates the exact date and time that the certificate will expire.
        /// </remarks>
        /// <value>The expiration date of the certificate.</value>
        DateTime ExpirationDate { get; }

        /// <summary>
        /// Gets the digital fingerprint of the certificate.
        /// </summary>
        /// <remarks>
        /// Represents the hashed value of the certificate that can be used as a unique identifier.
        /// </remarks>
        /// <value>The fingerprint.</value>
        string Fingerprint { get; }

        /// <summary>
        /// Gets the email address of the certificate.
        /// </summary>
        /// <remarks>
        /// Indicates the email address used in the construction of the certificate.
        /// </remarks>
        /// <value>The email address.</value>
        string Email { get; }

        /// <summary>
        /// Gets the owner's name of the certificate.
        /// </summary>
        /// <remarks>
        /// Represents the plain-text name string for the owner of the certificate.
        /// </remarks>
        /// <value>The name of the certificate.</value>
        string Name { get; }
    }
}
