using System.Collections.Generic;

namespace Ixneto;

/// <summary>
/// A mutable log event mapped to an OTLP log record.
/// </summary>
public sealed class IxnetoEvent
{
    /// <summary>
    /// Severity of the event.
    /// </summary>
    public IxnetoLevel Level { get; set; }

    /// <summary>
    /// Human-readable log message.
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Per-record attributes. Each value becomes a typed OTLP AnyValue.
    /// </summary>
    public IDictionary<string, object?> Attributes { get; } = new Dictionary<string, object?>();
}
