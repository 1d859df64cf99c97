/*
 * Writes an arbitrary object graph as a compact JSON-like string, with caps on nesting depth,
 * element count and output length. Serialize starts a recursive Write. Write emits scalars that
 * Scalars.Classify reports as string, int, bool or double directly. It then handles dictionaries,
 * string-keyed pair sequences, other enumerables and, last, plain objects through their cached
 * public properties. A shared stack list holds the objects on the current path for cycle
 * detection. Member wraps each dictionary value and property read, so one throwing getter becomes
 * a marker instead of aborting the output.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Ixneto.Internal;

internal static class JsonLite
{
    private const int MaxDepth = 6;
    private const int MaxElements = 1000;
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> PropCache = new();

    /// <summary>
    /// Caches, per type, the public instance properties that take no index arguments and have a
    /// public getter, so reflection runs once per type even across threads.
    /// </summary>
    public static PropertyInfo[] PropertiesOf(Type t) => PropCache.GetOrAdd(t, type =>
    {
        var list = new List<PropertyInfo>();
        foreach (var p in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            if (p.GetIndexParameters().Length == 0 && p.CanRead && p.GetMethod != null && p.GetMethod.IsPublic) list.Add(p);
        return list.ToArray();
    });

    public static string Serialize(object? v, int maxChars)
    {
        var sb = new StringBuilder();
        // An exception that escapes Write, such as one from enumerating a collection, replaces the
        // whole result with this marker. Exceptions from single values are caught lower, in
        // Member.
        try { Write(sb, v, 0, new List<object>(), maxChars); }
        catch { return "[unserializable]"; }
        // Write only checks the length before each element, so the builder can overshoot. The
        // result is then cut to exactly maxChars characters and may end mid-value.
        if (sb.Length > maxChars) return sb.ToString(0, maxChars);
        return sb.ToString();
    }

    /// <summary>
    /// Scalars are written at any depth. Only containers at depth 6 or deeper become "[max depth]",
    /// so the top-level value is depth 0 and six container levels are emitted.
    /// </summary>
    private static void Write(StringBuilder sb, object? v, int depth, List<object> stack, int max)
    {
        // Once the length passes max, further values are skipped silently, while callers still
        // append their closing brackets.
        if (sb.Length > max) return;
        if (v is null) { sb.Append("null"); return; }
        switch (Scalars.Classify(v, out var l, out var d, out var s))
        {
            case ScalarKind.String: Quote(sb, s!); return;
            case ScalarKind.Int: sb.Append(l.ToString(CultureInfo.InvariantCulture)); return;
            // Classify reports a bool through the long out value, where nonzero means true.
            case ScalarKind.Bool: sb.Append(l != 0 ? "true" : "false"); return;
            case ScalarKind.Double: sb.Append(d.ToString("R", CultureInfo.InvariantCulture)); return;
        }
        // containers: max depth, then reference-cycle guard (stack = current path only)
        if (depth >= MaxDepth) { sb.Append("\"[max depth]\""); return; }
        // The stack holds only the ancestors of v, compared by reference. An object seen twice in
        // sibling positions is written twice, but a self-reference becomes "[cycle]".
        foreach (var e in stack) if (ReferenceEquals(e, v)) { sb.Append("\"[cycle]\""); return; }
        stack.Add(v);
        // The finally pops v even when enumeration throws, so the stack again matches the caller's
        // path.
        try
        {
            int n = 0;
            if (v is IDictionary dict)
            {
                sb.Append('{');
                foreach (DictionaryEntry en in dict)
                {
                    // The check runs before the increment takes effect, so at most 1000 entries
                    // are written and the loop stops at the 1001st.
                    if (n++ >= MaxElements) break;
                    if (sb.Length > max) break;
                    // n is already incremented here, so the comma goes before every entry except
                    // the first.
                    if (n > 1) sb.Append(',');
                    // Keys of any type are converted with the invariant culture, and a null
                    // conversion gives an empty key. Keys whose string forms collide are both
                    // written.
                    Quote(sb, Convert.ToString(en.Key, CultureInfo.InvariantCulture) ?? "");
                    sb.Append(':');
                    Member(sb, () => en.Value, depth, stack, max);
                }
                sb.Append('}');
            }
            else if (v is IEnumerable<KeyValuePair<string, object?>> pairs)
            {
                sb.Append('{');
                foreach (var kv in pairs)
                {
                    if (n++ >= MaxElements) break;
                    if (sb.Length > max) break;
                    if (n > 1) sb.Append(',');
                    Quote(sb, kv.Key ?? "");
                    sb.Append(':');
                    // Pair values go straight to Write without the Member guard, so a throw here
                    // reaches Serialize.
                    Write(sb, kv.Value, depth + 1, stack, max);
                }
                sb.Append('}');
            }
            else if (v is IEnumerable items)
            {
                sb.Append('[');
                foreach (var x in items)
                {
                    if (n++ >= MaxElements) break;
                    if (sb.Length > max) break;
                    if (n > 1) sb.Append(',');
                    Write(sb, x, depth + 1, stack, max);
                }
                sb.Append(']');
            }
            else
            {
                sb.Append('{');
                // Objects that are not enumerable are written as their properties, in the order
                // PropertiesOf returns them.
                foreach (var p in PropertiesOf(v.GetType()))
                {
                    if (n++ >= MaxElements || sb.Length > max) break;
                    if (n > 1) sb.Append(',');
                    Quote(sb, p.Name);
                    sb.Append(':');
                    Member(sb, () => p.GetValue(v), depth, stack, max);
                }
                sb.Append('}');
            }
        }
        finally { stack.RemoveAt(stack.Count - 1); }
    }

    private static void Member(StringBuilder sb, Func<object?> get, int depth, List<object> stack, int max)
    {
        object? x;
        // The value is read under its own try, so a throwing property or entry value becomes
        // "[unserializable]" while its siblings continue. The depth is incremented here on the
        // caller's behalf.
        try { x = get(); } catch { sb.Append("\"[unserializable]\""); return; }
        Write(sb, x, depth + 1, stack, max);
    }

    private static void Quote(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (var c in s)
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        sb.Append('"');
    }
}
