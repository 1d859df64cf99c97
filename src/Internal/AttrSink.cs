/*
 * Writes one record's attributes into a shared JsonBuf as comma-separated OTLP key/value objects.
 * Begin binds the buffer and redaction keys and resets every counter, so it must run once per
 * record before any Add call. Finish runs last and appends the dropped-count marker. AddTop
 * diverts trace and span ids into overrides and skips event_id. Other values go through AddValue,
 * which redacts, writes scalars directly and flattens nested values into dotted keys. Every write
 * passes Open, which applies the attribute cap and rolls back on overflow.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Ixneto.Internal;

internal sealed class AttrSink
{
    /// <summary>
    /// Unset until Begin runs, so any emit before Begin fails.
    /// </summary>
    private JsonBuf _b = null!;
    private string[] _redact = Array.Empty<string>();
    /// <summary>
    /// Buffer offset where the newest entry began, including its leading comma, so a rollback also
    /// removes the separator.
    /// </summary>
    private int _lastStart;
    /// <summary>
    /// Once set, each later entry only increments Dropped.
    /// </summary>
    private bool _overflowed;

    public int Count { get; private set; }
    public int Dropped { get; private set; }
    public string? TraceIdOverride { get; private set; }
    public string? SpanIdOverride { get; private set; }

    /// <summary>True when a <c>correlation_id</c> top-level attribute was emitted, so the
    /// automatic correlation must not add one.</summary>
    public bool CorrelationSet { get; private set; }

    public void Begin(JsonBuf buf, string[] redactKeys)
    {
        _b = buf;
        _redact = redactKeys;
        Count = 0;
        Dropped = 0;
        _lastStart = 0;
        _overflowed = false;
        TraceIdOverride = null;
        SpanIdOverride = null;
        CorrelationSet = false;
    }

    /// <summary>
    /// Emit one attribute. trace_id/span_id are consumed from the top-level pipeline
    /// and used as the standard trace identifiers.
    /// </summary>
    public void AddTop(string key, object? value)
    {
        if (value == null || key == null) return;
        if (value is string sValue)
        {
            // A trace_id that fails the 32-hex check is not diverted and is emitted below as an
            // ordinary attribute.
            if ((key == "traceId" || key == "trace_id") && TraceContext.IsHex(sValue, 32))
            { TraceIdOverride = sValue.ToLowerInvariant(); return; }
            if ((key == "spanId" || key == "span_id") && TraceContext.IsHex(sValue, 16))
            { SpanIdOverride = sValue.ToLowerInvariant(); return; }
        }
        if (key == "event_id") return;
        // Set before emission, so it stays true even when the cap or a skip means the entry is
        // never written.
        if (key == "correlation_id") CorrelationSet = true;
        AddValue(key, value, 1);
    }

    /// <summary>Emit a known-string attribute without the object boxing
    /// <see cref="AddTop"/> requires. Used for the automatic correlation id.</summary>
    public void AddString(string key, string value) => EmitString(key, value);

    /// <summary>
    /// Calls Open directly, so unlike AddTop it skips redaction and the trace, span and event_id
    /// handling.
    /// </summary>
    public void AddInt(string key, long value)
    {
        if (!Open(key)) return;
        _b.Ascii("{\"intValue\":\"");
        _b.Long(value);
        _b.Ascii("\"}");
        Close();
    }

    public void Finish()
    {
        if (Dropped <= 0) return;
        // The comma is needed only when entries precede the marker, and the marker adds to Count.
        if (Count > 0) _b.Byte((byte)',');
        _b.Ascii("{\"key\":\"sdk.attributes_dropped\",\"value\":{\"intValue\":\"");
        _b.Long(Dropped);
        _b.Ascii("\"}}");
        Count++;
    }

    private void AddValue(string key, object? value, int segments)
    {
        if (value == null) return;
        try
        {
            // Checked before classification, so a redacted key hides a whole nested object behind
            // one string. Flattened keys are checked too, since each Member call re-enters here.
            if (IsRedacted(key)) { EmitString(key, "[REDACTED]"); return; }
            switch (Scalars.Classify(value, out long lv, out double dv, out string? sv))
            {
                case ScalarKind.String: EmitString(key, sv!); return;
                case ScalarKind.Int: EmitInt(key, lv); return;
                case ScalarKind.Bool: EmitBool(key, lv != 0); return;
                case ScalarKind.Double: EmitDouble(key, dv); return;
            }
            // segments starts at 1 from AddTop and grows by one per nesting level. Past the limit,
            // the remainder is serialized whole.
            if (segments >= Limits.MaxFlattenSegments) { EmitString(key, JsonLite.Serialize(value, 8256)); return; }
            if (value is IDictionary dict)
            {
                foreach (DictionaryEntry de in dict)
                    Member(key, Convert.ToString(de.Key, CultureInfo.InvariantCulture) ?? "", de.Value, segments);
            }
            else if (value is IEnumerable<KeyValuePair<string, object?>> pairs)
            {
                foreach (var p in pairs) Member(key, p.Key, p.Value, segments);
            }
            else if (value is IEnumerable)
            {
                // Collections other than dictionaries and pairs are not flattened. They become one
                // JSON string.
                EmitString(key, JsonLite.Serialize(value, 8256));
            }
            else
            {
                var props = JsonLite.PropertiesOf(value.GetType());
                if (props.Length == 0) { EmitString(key, value.ToString() ?? ""); return; }
                foreach (var p in props)
                {
                    object? v;
                    // A throwing getter marks only that property. The other properties are still
                    // emitted.
                    try { v = p.GetValue(value); }
                    catch { EmitString(key + "." + p.Name, "[unserializable]"); continue; }
                    Member(key, p.Name, v, segments);
                }
            }
        }
        catch
        {
            // Entries already written for earlier members stay in the buffer.
            EmitString(key, "[unserializable]");
        }
    }

    private void Member(string prefix, string name, object? value, int segments)
    {
        // Entries with empty names are skipped, so no key ends in a bare dot.
        if (string.IsNullOrEmpty(name)) return;
        AddValue(prefix + "." + name, value, segments + 1);
    }

    private bool IsRedacted(string key)
    {
        foreach (var r in _redact)
        {
            // A redaction key matches the whole key or a dotted final segment, ignoring case. With
            // "token", "auth.Token" matches because key[4] is '.' and the suffix matches.
            // "mytoken" fails because key[1] is 'y'.
            if (key.Length < r.Length) continue;
            if (key.Length == r.Length)
            {
                if (string.Equals(key, r, StringComparison.OrdinalIgnoreCase)) return true;
            }
            else if (key[key.Length - r.Length - 1] == '.' &&
                     string.Compare(key, key.Length - r.Length, r, 0, r.Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return true;
            }
        }
        return false;
    }

    private bool Open(string key)
    {
        // The ixneto. prefix is reserved and such keys are silently skipped without counting as
        // dropped.
        if (key.Length == 0 || key.StartsWith("ixneto.", StringComparison.OrdinalIgnoreCase)) return false;
        if (_overflowed) { Dropped++; return false; }
        // On overflow the last emitted attribute is rolled back to make room for the
        // sdk.attributes_dropped marker, so a record never holds more than 124 attributes.
        if (Count >= Limits.MaxAttributes) { _b.Truncate(_lastStart); Count--; Dropped += 2; _overflowed = true; return false; }
        // Example: with the cap at N and N entries written, entry N+1 truncates back to entry N's
        // start. Dropped becomes 2, and Finish's marker restores the total to N.
        _lastStart = _b.Length;
        if (Count > 0) _b.Byte((byte)',');
        _b.Ascii("{\"key\":"); _b.Str(Limits.TruncateKey(key)); _b.Ascii(",\"value\":");
        Count++;
        return true;
    }

    private void Close() => _b.Byte((byte)'}');

    public void EmitString(string key, string value)
    {
        if (!Open(key)) return;
        // The value object closes here. Close then closes the outer key/value object.
        _b.Ascii("{\"stringValue\":"); _b.Str(Limits.Truncate(value, Limits.MaxStringValueBytes)); _b.Byte((byte)'}');
        Close();
    }

    private void EmitInt(string key, long v)
    {
        if (!Open(key)) return;
        _b.Ascii("{\"intValue\":\""); _b.Long(v); _b.Ascii("\"}");
        Close();
    }

    private void EmitBool(string key, bool v)
    {
        if (!Open(key)) return;
        _b.Ascii(v ? "{\"boolValue\":true}" : "{\"boolValue\":false}");
        Close();
    }

    private void EmitDouble(string key, double v)
    {
        if (!Open(key)) return;
        _b.Ascii("{\"doubleValue\":"); _b.Double(v); _b.Byte((byte)'}');
        Close();
    }
}
