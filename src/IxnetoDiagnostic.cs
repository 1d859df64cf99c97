using System;

namespace Ixneto;

/// <summary>
/// Non-throwing SDK diagnostic delivered to <see cref="IxnetoOptions.OnError"/> and, when
/// <see cref="IxnetoOptions.Debug"/> is set, written to standard error. Within Ixneto the
/// failure modes are ingestion outcomes (auth rejected, plan limit, monthly quota exhausted)
/// and lifecycle events (shutdown timeout, dropped events) — diagnostics only, never control flow.
/// </summary>
public sealed class IxnetoDiagnostic
{
    /// <param name="category">Short stable tag: <c>config</c>, <c>auth</c>, <c>limit</c>, <c>quota</c>, <c>transport</c>, <c>shutdown</c>, <c>dropped</c>.</param>
    /// <param name="message">Human-readable detail. Never contains an API key.</param>
    /// <param name="exception">The underlying exception, when there is one.</param>
    public IxnetoDiagnostic(string category, string message, Exception? exception = null)
    {
        // No argument is validated; category and message are stored as given.
        Category = category;
        Message = message;
        Exception = exception;
    }

    /// <summary>Short stable tag: <c>config</c>, <c>auth</c>, <c>limit</c>, <c>quota</c>, <c>transport</c>, <c>shutdown</c>, <c>dropped</c>.</summary>
    public string Category { get; }

    /// <summary>Human-readable detail. Never contains an API key.</summary>
    public string Message { get; }

    /// <summary>The underlying exception, when there is one.</summary>
    public Exception? Exception { get; }

    /// <inheritdoc />
    public override string ToString() => Category + ": " + Message;
}
