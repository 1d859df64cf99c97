/*
 * Holds the size caps used for records and attributes, and provides UTF-8 byte counting plus
 * byte-bounded and character-bounded truncation that avoid splitting a surrogate pair.
 */
using System.Text;

namespace Ixneto.Internal;

internal static class Limits
{
    public const int MaxBodyBytes = 32 * 1024;
    public const int MaxStringValueBytes = 8 * 1024;
    public const int MaxKeyChars = 128;
    public const int GatewayMaxAttributes = 128;
    public const int GatewayStampedAttributes = 4;
    public const int MaxAttributes = GatewayMaxAttributes - GatewayStampedAttributes; // 124
    public const int MaxFlattenSegments = 3;
    public const string TruncatedSuffix = "…[truncated]";
    private static readonly int SuffixBytes = Encoding.UTF8.GetByteCount(TruncatedSuffix);

    /// <summary>
    /// Counts the bytes as UTF-8 would encode them: a valid surrogate pair as 4 bytes and a lone
    /// surrogate as 3.
    /// </summary>
    internal static int Utf8Length(string s)
    {
        int n = 0;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c < 0x80) n += 1;
            else if (c < 0x800) n += 2;
            else if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) { n += 4; i++; }
            else n += 3;
        }
        return n;
    }

    public static string Truncate(string s, int maxBytes)
    {
        // Each UTF-16 char encodes to at most three UTF-8 bytes, so when length*3 fits the exact
        // count is skipped; for example, 100 chars against 8192 bytes returns at once.
        if (s.Length * 3L <= maxBytes || Utf8Length(s) <= maxBytes) return s;
        // The suffix's bytes come out of the budget, so the result including the suffix fits
        // maxBytes whenever maxBytes is at least the suffix size.
        int budget = maxBytes - SuffixBytes;
        if (budget < 0) budget = 0;
        int used = 0, i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            int bytes; int step = 1;
            if (c < 0x80) bytes = 1;
            else if (c < 0x800) bytes = 2;
            else if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) { bytes = 4; step = 2; }
            else bytes = 3;
            // Stops before the first character or pair that would overflow, so a four-byte pair is
            // kept or dropped whole.
            if (used + bytes > budget) break;
            used += bytes; i += step;
        }
        return s.Substring(0, i) + TruncatedSuffix;
    }

    /// <summary>
    /// Cuts to 128 chars, or to 127 when the char at index 127 is a high surrogate, so a pair
    /// straddling the cut is dropped whole.
    /// </summary>
    public static string TruncateKey(string s)
        => s.Length <= MaxKeyChars ? s : (char.IsHighSurrogate(s[MaxKeyChars - 1]) && MaxKeyChars - 1 > 0 ? s.Substring(0, MaxKeyChars - 1) : s.Substring(0, MaxKeyChars));
}
