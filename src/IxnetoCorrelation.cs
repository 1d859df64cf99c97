using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Ixneto.Internal;

namespace Ixneto;

/// <summary>
/// Ambient correlation id — copy it onto outbound requests and stamp it on every record
/// emitted underneath. A call-scoped correlation id.
///
/// It is carried on an <see cref="AsyncLocal{T}"/>, so it flows through <c>async</c>/<c>await</c>
/// and into anything that still has the caller's <see cref="ExecutionContext"/>. Tasks started
/// with <c>Task.Run</c> capture the context when they start, so do the thread pool and
/// <c>Parallel</c> — setting the id after such a task has started has no effect on it.
/// </summary>
public static class IxnetoCorrelation
{
    /// <summary>
    /// The slot holds only the string; each Begin writes a new value, so an inner scope never
    /// alters the value a parent context already captured.
    /// </summary>
    private static readonly AsyncLocal<string?> Slot = new AsyncLocal<string?>();

    /// <summary>The current correlation id, or <c>null</c> outside a scope.</summary>
    public static string? Current => Slot.Value;

    /// <summary>
    /// Set the correlation id for the enclosing scope, restoring the previous value on dispose.
    /// A missing, invalid, or empty id is replaced by a fresh random one — the scope always has an id.
    /// </summary>
    public static IDisposable Begin(string? id = null)
    {
        // Captured before the write so Dispose can restore exactly the enclosing scope's id,
        // including null.
        var previous = Slot.Value;
        Slot.Value = Normalize(id) ?? NewId();
        return new Scope(previous);
    }

    /// <summary>A fresh correlation id: a random (version 4) UUID.</summary>
    public static string NewId() => Guid.NewGuid().ToString("D");

    /// <summary>
    /// Accept a supplied id if it is usable (trimmed, 1–128 characters, a safe charset);
    /// anything else becomes <c>null</c>.
    /// </summary>
    public static string? Normalize(string? id)
    {
        if (id == null) return null;
        var t = id.Trim();
        // 128 is the inclusive upper bound; whitespace-only input trims to length 0 and is
        // rejected.
        if (t.Length == 0 || t.Length > 128) return null;
        foreach (var c in t)
        {
            // Only ASCII letters, digits and - _ . : pass, so the id can go into a header value
            // without escaping.
            var safe = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ||
                       (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.' || c == ':';
            if (!safe) return null;
        }
        return t;
    }

    /// <summary>
    /// The trace id of a usable W3C <c>traceparent</c> header
    /// (<c>{version}-{32 hex trace id}-{16 hex span id}-{2 hex flags}</c>), or <c>null</c> when
    /// the header is missing, malformed, or carries the all-zero invalid trace id.
    /// </summary>
    public static string? FromTraceparent(string? traceparent)
    {
        if (traceparent == null) return null;
        var t = traceparent.Trim();
        // 55 = 2 version + 1 + 32 trace + 1 + 16 span + 1 + 2 flags; the dashes sit at offsets 2,
        // 35 and 52.
        if (t.Length != 55 || t[2] != '-' || t[35] != '-' || t[52] != '-') return null;
        if (!IsHex(t, 0, 2) || !IsHex(t, 3, 32) || !IsHex(t, 36, 16) || !IsHex(t, 53, 2)) return null;
        var trace = t.Substring(3, 32);
        var allZero = true;
        foreach (var c in trace)
            if (c != '0') { allZero = false; break; }
        // Lowercased so mixed-case headers yield the same id.
        return allZero ? null : trace.ToLowerInvariant();
    }

    /// <summary>
    /// The caller must ensure start + length stays within s; FromTraceparent checks the total
    /// length first.
    /// </summary>
    private static bool IsHex(string s, int start, int length)
    {
        for (var i = start; i < start + length; i++)
        {
            var c = s[i];
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false;
        }
        return true;
    }

    /// <summary>
    /// Resolve the correlation settings from <paramref name="options"/> and the process environment.
    /// </summary>
    public static IxnetoCorrelationSettings ResolveSettings(IxnetoOptions options) =>
        ResolvedConfig.ResolveCorrelation(options, Environment.GetEnvironmentVariable);

    private sealed class Scope : IDisposable
    {
        private readonly string? _previous;
        private int _done;
        public Scope(string? previous) => _previous = previous;
        public void Dispose()
        {
            // Exchange makes Dispose idempotent: a second or concurrent dispose does not restore
            // the slot again over a later scope's value.
            if (Interlocked.Exchange(ref _done, 1) == 0) Slot.Value = _previous;
        }
    }
}

/// <summary>
/// HTTP client handler that copies the ambient correlation id onto outbound requests.
/// <c>HttpClient httpClient = new(new IxnetoCorrelationHandler());</c>
/// </summary>
public sealed class IxnetoCorrelationHandler : DelegatingHandler
{
    private readonly string _header;

    /// <param name="headerName">
    /// Outgoing header to propagate. Defaults to <c>X-Correlation-Id</c>.
    /// </param>
    public IxnetoCorrelationHandler(string headerName = "X-Correlation-Id") : base(new HttpClientHandler()) => _header = headerName;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        try
        {
            var id = IxnetoCorrelation.Current;
            // An id the caller set explicitly on the request is kept; TryAddWithoutValidation
            // skips header-format checks and relies on the charset Normalize enforces.
            if (id != null && !request.Headers.Contains(_header)) request.Headers.TryAddWithoutValidation(_header, id);
        }
        catch
        {
            // Never let propagation throw into a live HTTP call.
        }
        // Runs whether or not the header was added, so a propagation failure never blocks the
        // request.
        return base.SendAsync(request, cancellationToken);
    }
}
