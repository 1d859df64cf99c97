using System.Collections.Generic;

namespace Ixneto;

/// <summary>
/// Resolved correlation settings: the ordered correlation headers and whether the id is echoed.
/// </summary>
public sealed class IxnetoCorrelationSettings
{
    /// <summary>The headers used when none are configured.</summary>
    public static readonly string[] DefaultHeaders = { "x-correlation-id", "x-request-id" };

    /// <summary>
    /// The list is stored as given, not copied; it may be empty, in which case OutgoingHeader falls
    /// back.
    /// </summary>
    public IxnetoCorrelationSettings(IReadOnlyList<string> headers, bool echo)
    {
        // Headers keep their configured order; the first one becomes the outbound header.
        Headers = headers;
        Echo = echo;
    }

    /// <summary>Ordered correlation headers.</summary>
    public IReadOnlyList<string> Headers { get; }

    /// <summary>Whether the correlation id is echoed.</summary>
    public bool Echo { get; }

    /// <summary>The header put on outbound requests: the first configured one, or <c>x-correlation-id</c>.</summary>
    public string OutgoingHeader => Headers.Count > 0 ? Headers[0] : "x-correlation-id";
}
