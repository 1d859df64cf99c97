using System;
using System.Collections.Generic;
using System.Net.Http;

namespace Ixneto;

/// <summary>
/// Options that configure the SDK at initialization.
/// </summary>
public sealed class IxnetoOptions
{
    /// <summary>The organization API key.</summary>
    public string? ApiKey { get; set; }

    /// <summary>Ingestion host.</summary>
    public string? Endpoint { get; set; }

    /// <summary>Allows a plain <c>http://</c> endpoint.</summary>
    public bool? AllowInsecure { get; set; }

    /// <summary>
    /// Path of a PEM file whose certificates are trusted as additional roots; when unset only
    /// the system certificate store is trusted.
    /// </summary>
    public string? CaFile { get; set; }

    /// <summary>
    /// Explicit forward-proxy URL, e.g. <c>http://proxy.internal:3128</c>.
    /// </summary>
    public string? Proxy { get; set; }

    /// <summary>
    /// Whether the system proxy settings are used when no explicit <see cref="Proxy"/> is given.
    /// </summary>
    public bool? UseProxy { get; set; }

    /// <summary>
    /// Service identity as <c>service.name</c>.
    /// </summary>
    public string? Service { get; set; }

    /// <summary>
    /// Deployment environment as <c>deployment.environment.name</c>.
    /// </summary>
    public string? Environment { get; set; }

    /// <summary>Application version as <c>service.version</c>.</summary>
    public string? Version { get; set; }

    /// <summary>Extra resource attributes.</summary>
    public IDictionary<string, object?> Resource { get; } = new Dictionary<string, object?>();

    /// <summary>Global record attributes applied to every event, with per-record attributes winning.</summary>
    public IDictionary<string, object?> Attributes { get; } = new Dictionary<string, object?>();

    /// <summary>Minimum severity to accept.</summary>
    public IxnetoLevel? MinLevel { get; set; }

    /// <summary>Master switch; false makes every <c>Log</c> call a no-op.</summary>
    public bool? Enabled { get; set; }

    /// <summary>Maximum records per batch.</summary>
    public int? BatchSize { get; set; }

    /// <summary>Flush cadence in milliseconds.</summary>
    public int? FlushIntervalMs { get; set; }

    /// <summary>Back-pressure bound: the number of records the queue holds; records dropped when full are counted in <see cref="IxnetoStats.DroppedQueueFull"/>.</summary>
    public int? MaxQueueRecords { get; set; }

    /// <summary>Byte bound on the retained queue.</summary>
    public long? MaxQueueBytes { get; set; }

    /// <summary>Maximum body bytes per send.</summary>
    public int? MaxBatchBytes { get; set; }

    /// <summary>Per-send HTTP timeout in milliseconds.</summary>
    public int? RequestTimeoutMs { get; set; }

    /// <summary>Retry limit per batch.</summary>
    public int? MaxRetries { get; set; }

    /// <summary>Extra redaction keys, in addition to the always-on defaults: <c>password</c> <c>passwd</c> <c>secret</c> <c>token</c> <c>authorization</c> <c>api_key</c> <c>apikey</c> <c>cookie</c> <c>set-cookie</c>.</summary>
    public IList<string>? RedactKeys { get; set; }

    /// <summary>
    /// Receives SDK diagnostics such as rejections, exhausted batches, shutdown timeouts and
    /// dropped records.
    /// </summary>
    public Action<IxnetoDiagnostic>? OnError { get; set; }

    /// <summary>Write diagnostics to standard error.</summary>
    public bool? Debug { get; set; }

    /// <summary>
    /// Ordered headers carrying the correlation id, case-insensitive. The first entry is the
    /// header put on outbound requests.
    /// </summary>
    public IList<string>? CorrelationHeaders { get; set; }

    /// <summary>
    /// Echo the correlation id on the HTTP response. The id is a correlation id, not a secret.
    /// </summary>
    public bool EchoCorrelationHeader { get; set; } = true;

    /// <summary>
    /// A pure synchronous transform applied immediately before serialization. The returned object is the
    /// one serialized; returning <c>null</c> drops that event.
    /// </summary>
    public Func<IxnetoEvent, IxnetoEvent?>? BeforeSend { get; set; }

    /// <summary>
    /// Supplies the HTTP message handler used instead of the built-in one.
    /// </summary>
    public Func<HttpMessageHandler>? HttpHandlerFactory { get; set; }

    /// <summary>
    /// Flush the queue at normal process exit.
    /// </summary>
    public bool FlushOnProcessExit { get; set; } = true;

    /// <summary>
    /// Upper bound in milliseconds for the shutdown drain.
    /// </summary>
    public int? ShutdownTimeoutMs { get; set; }

    /// <summary>
    /// These keys match case-insensitively either a whole key or its last dotted segment, so
    /// "user.password" is redacted too.
    /// </summary>
    internal static readonly string[] DefaultRedactKeys =
    {
        "password", "passwd", "secret", "token", "authorization", "api_key", "apikey", "cookie", "set-cookie"
    };
}
