using System;

namespace Ixneto;

/// <summary>
/// Snapshot of the SDK's queue and delivery counters plus whether the SDK is enabled.
/// Properties are read-only outside the SDK.
/// </summary>
public sealed class IxnetoStats
{
    /// <summary>Records currently waiting in the queue.</summary>
    public long Queued { get; internal set; }

    /// <summary>Bytes held by queued records and records awaiting retry.</summary>
    public long QueuedBytes { get; internal set; }

    /// <summary>Records accepted by the endpoint across every successful batch.</summary>
    public long SentRecords { get; internal set; }

    /// <summary>Successfully delivered batches.</summary>
    public long SentBatches { get; internal set; }

    /// <summary>Records dropped because the queue was full.</summary>
    public long DroppedQueueFull { get; internal set; }

    /// <summary>Records rejected by the endpoint.</summary>
    public long DroppedRejected { get; internal set; }

    /// <summary>Records given up after retrying.</summary>
    public long DroppedRetriesExhausted { get; internal set; }

    /// <summary>Records unsent when shutdown reached its deadline.</summary>
    public long DroppedShutdown { get; internal set; }

    /// <summary>Total retry attempts made after a transient failure.</summary>
    public long Retries { get; internal set; }

    /// <summary>Human-readable reason of the most recent failure, or <c>null</c>; never contains an API key.</summary>
    public string? LastError { get; internal set; }

    /// <summary>When the SDK disabled itself after an error, the instant it re-enables; <c>null</c> otherwise.</summary>
    public DateTimeOffset? DisabledUntil { get; internal set; }

    /// <summary>Whether the SDK is currently enabled.</summary>
    public bool Enabled { get; internal set; }
}
