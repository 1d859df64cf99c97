/*
 * Turns JSON text back into nested .NET values by walking the string with one `Reader` object.
 * `Parse` creates the `Reader`; its token methods share the cursor `_i`. Each token method starts
 * on its token's first character and leaves the cursor just past the token, so `Object` and
 * `Array` can call `Value` recursively and then check for a separator. A malformed token throws
 * `FormatException`, and reading past the end throws an index or range exception. `Parse`'s catch
 * turns either exception into `null`, just as it does for text left after the value.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Ixneto;

/// <summary>
/// Minimal JSON reader for the records the client writes itself. Objects become
/// <c>Dictionary&lt;string, object?&gt;</c>, arrays <c>List&lt;object?&gt;</c>, numbers
/// <c>double</c>, and strings, booleans and null keep their own types.
/// </summary>
internal static class MiniJson
{
    /// <summary>
    /// Parses one JSON value spanning the whole text. Malformed input or trailing text yields
    /// <c>null</c>; never throws.
    /// </summary>
    public static object? Parse(string json)
    {
        try
        {
            var p = new Reader(json);
            var value = p.Value();
            p.SkipSpace();
            // Trailing whitespace is allowed, but any other text after the value, for example "1
            // 2", gives `null`.
            return p.AtEnd ? value : null;
        }
        catch
        {
            return null;
        }
    }

    private sealed class Reader
    {
        private readonly string _s;
        private int _i;

        public Reader(string s) => _s = s;

        public bool AtEnd => _i >= _s.Length;

        public void SkipSpace()
        {
            while (_i < _s.Length && (_s[_i] == ' ' || _s[_i] == '\t' || _s[_i] == '\n' || _s[_i] == '\r')) _i++;
        }

        // Any malformed token throws; Parse turns that into null.
        public object? Value()
        {
            SkipSpace();
            if (AtEnd) throw new FormatException("unexpected end");
            // The first character picks the token kind; anything else, including '-' and digits,
            // goes to `Number`, which throws if no digits follow.
            switch (_s[_i])
            {
                case '{': return Object();
                case '[': return Array();
                case '"': return String();
                // `Word` matches only the letters, so "truex" passes here and is rejected later by
                // the caller's separator check or `Parse`'s end check.
                case 't': Word("true"); return true;
                case 'f': Word("false"); return false;
                case 'n': Word("null"); return null;
                default: return Number();
            }
        }

        private Dictionary<string, object?> Object()
        {
            var obj = new Dictionary<string, object?>();
            // Steps over the '{' that `Value` has already looked at.
            _i++;
            SkipSpace();
            // Only an empty object may close at once; after a comma a key is required, so {"a":1,}
            // fails at "key expected".
            if (Peek() == '}') { _i++; return obj; }
            while (true)
            {
                SkipSpace();
                if (Peek() != '"') throw new FormatException("key expected");
                var key = String();
                SkipSpace();
                Expect(':');
                // A repeated key keeps its last value because the indexer overwrites.
                obj[key] = Value();
                SkipSpace();
                if (Peek() == ',') { _i++; continue; }
                Expect('}');
                return obj;
            }
        }

        private List<object?> Array()
        {
            var list = new List<object?>();
            _i++;
            SkipSpace();
            // A trailing comma such as [1,] sends ']' to `Value`, which falls through to `Number`
            // and throws "digit expected".
            if (Peek() == ']') { _i++; return list; }
            while (true)
            {
                list.Add(Value());
                SkipSpace();
                if (Peek() == ',') { _i++; continue; }
                Expect(']');
                return list;
            }
        }

        private string String()
        {
            Expect('"');
            var sb = new StringBuilder();
            while (true)
            {
                // An unterminated string runs off the end here and throws
                // `IndexOutOfRangeException`, which `Parse` turns into `null`.
                var c = _s[_i++];
                if (c == '"') return sb.ToString();
                // JSON requires characters below 0x20 to be escaped, so a raw newline inside a
                // string is rejected.
                if (c < 0x20) throw new FormatException("control character in string");
                if (c != '\\') { sb.Append(c); continue; }
                var e = _s[_i++];
                switch (e)
                {
                    case '"': case '\\': case '/': sb.Append(e); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    // A surrogate pair arrives as two \u escapes, each appended as its own char.
                    case 'u':
                        sb.Append((char)int.Parse(_s.Substring(_i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture));
                        _i += 4;
                        break;
                    default: throw new FormatException("bad escape");
                }
            }
        }

        private double Number()
        {
            var start = _i;
            // Follows the JSON number grammar: optional minus, integer digits, optional fraction,
            // optional exponent. A leading '+' or ".5" fails in `Digits`.
            if (Peek() == '-') _i++;
            Digits();
            if (Peek() == '.') { _i++; Digits(); }
            if (Peek() == 'e' || Peek() == 'E')
            {
                _i++;
                if (Peek() == '+' || Peek() == '-') _i++;
                Digits();
            }
            // Only the scanned span is parsed with the invariant culture, so "1.5e3" gives 1500
            // regardless of the current locale.
            return double.Parse(_s.Substring(start, _i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private void Digits()
        {
            var start = _i;
            while (_i < _s.Length && _s[_i] >= '0' && _s[_i] <= '9') _i++;
            if (_i == start) throw new FormatException("digit expected");
        }

        private void Word(string w)
        {
            if (string.CompareOrdinal(_s, _i, w, 0, w.Length) != 0) throw new FormatException("bad literal");
            _i += w.Length;
        }

        /// <summary>
        /// Returns '\0' at the end so callers can compare without a bounds check; no caller expects
        /// '\0', so end of input fails their checks.
        /// </summary>
        private char Peek() => _i < _s.Length ? _s[_i] : '\0';

        private void Expect(char c)
        {
            if (Peek() != c) throw new FormatException("'" + c + "' expected");
            _i++;
        }
    }
}
