/*
 * Reads the ambient activity's trace and span ids, succeeding only when its id format is W3C and
 * both ids pass IsHex as 32 and 16 hex characters that are not all zero. TryGet takes the direct
 * Activity.Current path, while TryGetReflection reaches the same members through reflection,
 * looked up once by Resolve and cached in the static fields. Reflection failures, including
 * exceptions, yield false.
 */
using System.Reflection;

namespace Ixneto.Internal;

/// <summary>
/// Self-contained W3C trace-context bridge (no OpenTelemetry dependency).
/// Fast path: System.Diagnostics.Activity.Current.
/// Fallback: System.Diagnostics.DiagnosticSource via reflection if present.
/// </summary>
internal static class TraceContext
{
    /// <summary>
    /// Volatile, so a thread reading true also sees the members Resolve cached before setting it.
    /// </summary>
    private static volatile bool _resolved;
    private static PropertyInfo? _current, _idFormat, _traceIdProp, _spanIdProp;
    private static MethodInfo? _traceHex, _spanHex;
    /// <summary>
    /// Stays null when any needed member is missing, making TryGetReflection return false.
    /// </summary>
    private static Func<object?>? _currentGetter;

    public static bool TryGet(out string? traceId, out string? spanId) => TryGetDirect(out traceId, out spanId);

    private static bool TryGetDirect(out string? traceId, out string? spanId)
    {
        traceId = null; spanId = null;
        var a = System.Diagnostics.Activity.Current;
        if (a == null || a.IdFormat != System.Diagnostics.ActivityIdFormat.W3C) return false;
        traceId = a.TraceId.ToHexString(); spanId = a.SpanId.ToHexString();
        return IsHex(traceId, 32) && IsHex(spanId, 16);
    }

    internal static bool TryGetReflection(out string? traceId, out string? spanId)
    {
        traceId = null; spanId = null;
        try
        {
            // _resolved is set after the lookups and never reset, so a failed lookup is not
            // retried. Concurrent first callers may each run Resolve.
            if (!_resolved) Resolve();
            if (_currentGetter is null) return false;
            var a = _currentGetter();
            if (a is null) return false;
            // The null-forgiving operators hold because the getter is created only after _idFormat
            // and both ToHexString methods were found.
            object? fmt = _idFormat!.GetValue(a);
            // The boxed enum is compared as an integer against W3C.
            if (fmt is null || Convert.ToInt32(fmt) != (int)System.Diagnostics.ActivityIdFormat.W3C) return false;
            traceId = (string?)_traceHex!.Invoke(_traceIdProp!.GetValue(a), null);
            spanId = (string?)_spanHex!.Invoke(_spanIdProp!.GetValue(a), null);
            return IsHex(traceId, 32) && IsHex(spanId, 16);
        }
        catch { return false; }
    }

    private static void Resolve()
    {
        try
        {
            // Passing false makes a missing assembly yield null instead of throwing.
            var t = Type.GetType("System.Diagnostics.Activity, System.Diagnostics.DiagnosticSource", false);
            if (t is null) return;
            _current = t.GetProperty("Current", BindingFlags.Public | BindingFlags.Static);
            _idFormat = t.GetProperty("IdFormat", BindingFlags.Public | BindingFlags.Instance);
            _traceIdProp = t.GetProperty("TraceId", BindingFlags.Public | BindingFlags.Instance);
            _spanIdProp = t.GetProperty("SpanId", BindingFlags.Public | BindingFlags.Instance);
            _traceHex = _traceIdProp?.PropertyType.GetMethod("ToHexString", Type.EmptyTypes);
            _spanHex = _spanIdProp?.PropertyType.GetMethod("ToHexString", Type.EmptyTypes);
            if (_current is null || _idFormat is null || _traceHex is null || _spanHex is null) return;
            var get = _current.GetMethod!;
            // Binding the static getter to a delegate avoids a reflective Invoke on every call.
            _currentGetter = (Func<object?>)Delegate.CreateDelegate(typeof(Func<object?>), get);
        }
        catch { _currentGetter = null; }
        finally { _resolved = true; }
    }

    public static bool IsHex(string? s, int len)
    {
        // A span id of sixteen zeros passes length and hex checks but fails nonZero.
        if (s == null || s.Length != len) return false;
        bool nonZero = false;
        foreach (char c in s)
        {
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false;
            if (c != '0') nonZero = true;
        }
        return nonZero; // reject all-zero ids (invalid per W3C)
    }
}
