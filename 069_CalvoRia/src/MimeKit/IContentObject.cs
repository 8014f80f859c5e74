using System.IO;
using System.Threading;

namespace MimeKit
{
    /// <summary>
    /// Encapsulates the content of a MIME part.
    /// </summary>
    public interface IContentObject
    {
        /// <summary>
        /// Gets the encoding of the content.
        /// </summary>
        ContentEncoding Encoding { get; }

        /// <summary>
        /// Gets the content stream.
        /// </summary>
        Stream Stream { get; }

        /// <summary>
        /// Opens the decoded content stream.
        /// </summary>
        Stream Open();

        /// <summary>
        /// Decodes the content to the output stream.
        /// </summary>
        void DecodeTo(Stream stream, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Copies the content to the output stream.
        /// </summary>
        void WriteTo(Stream stream, CancellationToken cancellationToken = default(CancellationToken));
    }
}
