using System;

namespace MimeKit
{
    /// <summary>
    /// The compliance mode of the parser.
    /// </summary>
    /// <remarks>
    /// <para>MimeKit is a general-purpose parsing API that
    /// can often handle non-compliant input. Unfortunately,
    /// there exist a great deal of non-compliant producers.</para>
    /// <para>Some producers create non-compliant messages
    /// that are ambiguous and may be misinterpreted by MimeKit,
    /// resulting in an incorrectly parsed message. A very
    /// common example are Microsoft producers that violate
    /// the MIME spec by not quoting all <c>Content-Type</c>
    /// parameter values. In such ambiguities, MimeKit will
    /// use a heuristic to guess how to interpret the content.</para>
    /// <para>Sometimes, however, MimeKit preserves RFC
    /// compliance at the expense of handling common oddities
    /// in messages.</para>
    /// <para>In mode <see cref="RfcComplianceMode.Strict"/>,
    /// MimeKit will faithfully enforce RFC 822, RFC 2822,
    /// RFC 2045 and other RFC specifications it is aware of,
    /// whereas mode <see cref="RfcComplianceMode.Loose"/>,
    /// will attempt to use heuristics to accommodateambiguities
    /// resulting from those same violations.</para>
    /// </remarks>
    public enum RfcComplianceMode
    {
        /// <summary>
        /// Allow improperly formatted or ambigous content.
        /// </summary>
        Loose,

        /// <summary>
        /// Do not allow improperly formatted or ambiguous content.
        /// </summary>
        Strict,
    }
}
