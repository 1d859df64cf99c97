/*
 * Classifies an arbitrary value as a scalar kind and fills the matching out value: l for Int and
 * Bool, d for Double, s for String. Whole numbers widen into a long, floating values go through
 * Dbl, and dates, GUIDs, time spans, enums, types and byte arrays become culture-invariant text.
 * Null, collections and non-framework objects yield None.
 */
using System.Collections;
using System.Globalization;

namespace Ixneto.Internal;

internal enum ScalarKind { None, String, Int, Double, Bool }

internal static class Scalars
{
    // Decides how a value is encoded.
    public static ScalarKind Classify(object v, out long l, out double d, out string? s)
    {
        l = 0; d = 0; s = null;
        switch (v)
        {
            case null: return ScalarKind.None;
            case string str: s = str; return ScalarKind.String;
            // Bool shares the long slot as 1 or 0 but keeps its own kind, so it stays distinct
            // from Int.
            case bool b: l = b ? 1 : 0; return ScalarKind.Bool;
            case int i: l = i; return ScalarKind.Int;
            case long i: l = i; return ScalarKind.Int;
            case short i: l = i; return ScalarKind.Int;
            case byte i: l = i; return ScalarKind.Int;
            case sbyte i: l = i; return ScalarKind.Int;
            case ushort i: l = i; return ScalarKind.Int;
            case uint i: l = i; return ScalarKind.Int;
            // A ulong above long.MaxValue cannot fit the long slot, so it becomes decimal text;
            // 18446744073709551615 is returned as that String.
            case ulong i:
                if (i <= long.MaxValue) { l = (long)i; return ScalarKind.Int; }
                s = i.ToString(CultureInfo.InvariantCulture); return ScalarKind.String;
            case double m: return Dbl(m, out d, out s);
            case float m: return Dbl(m, out d, out s);
            case decimal m: return Dbl((double)m, out d, out s);
            case char c: s = c.ToString(); return ScalarKind.String;
            case DateTime dt: s = Rfc3339(dt); return ScalarKind.String;
            case DateTimeOffset dt: s = Rfc3339(dt); return ScalarKind.String;
            case Guid g: s = g.ToString("D"); return ScalarKind.String;
            case TimeSpan t: s = t.ToString("c", CultureInfo.InvariantCulture); return ScalarKind.String;
            case Enum e: s = e.ToString(); return ScalarKind.String;
            case Type ty: s = ty.FullName ?? ty.Name; return ScalarKind.String;
            case byte[] ba: s = Convert.ToBase64String(ba); return ScalarKind.String;
            default:
                // Strings and byte arrays are handled above despite being IEnumerable; other
                // collections are left as composites.
                if (v is IDictionary || v is IEnumerable) return ScalarKind.None; // composite
                // A null ToString becomes an empty string; user-defined types fall through to
                // None.
                if (IsFrameworkType(v.GetType())) { s = v.ToString() ?? string.Empty; return ScalarKind.String; }
                return ScalarKind.None;
        }
    }

    private static ScalarKind Dbl(double x, out double d, out string? s)
    {
        d = x; s = null;
        // NaN and infinities go out as invariant text such as NaN, while d still holds the raw
        // value.
        if (double.IsNaN(x) || double.IsInfinity(x))
        { s = x.ToString(CultureInfo.InvariantCulture); return ScalarKind.String; }
        return ScalarKind.Double;
    }

    // Framework-owned types have a ToString that is meaningful data.
    public static bool IsFrameworkType(Type t)
    {
        var ns = t.Namespace;
        // A namespace like SystemX does not match, and types without a namespace are not framework
        // types.
        return ns != null && (ns == "System" || ns.StartsWith("System.", StringComparison.Ordinal)
                              || ns.StartsWith("Microsoft.", StringComparison.Ordinal));
    }

    public static string Rfc3339(DateTime dt)
    {
        // An unspecified kind is assumed to be UTC and gets the Z suffix.
        if (dt.Kind == DateTimeKind.Unspecified) dt = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
        // Local times keep their clock value with an offset such as +02:00; each form has seven
        // fractional digits.
        if (dt.Kind == DateTimeKind.Local)
            return dt.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffffzzz", CultureInfo.InvariantCulture);
        return dt.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
    }

    public static string Rfc3339(DateTimeOffset dto)
    {
        // A zero offset is written as Z rather than +00:00, matching the DateTime UTC form.
        if (dto.Offset == TimeSpan.Zero)
            return dto.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
        return dto.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffffzzz", CultureInfo.InvariantCulture);
    }
}
