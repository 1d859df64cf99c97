/*
 * Builds JSON as UTF-8 bytes in a reusable array. _n counts the bytes written, and each write
 * calls Ensure first to grow _b. Truncate lets callers roll back to an earlier Length. Reset
 * reuses the array between records, and ToArray copies the written bytes out.
 */
using System;
using System.Globalization;

namespace Ixneto.Internal;

/// <summary>
/// Growable UTF-8 byte buffer for hand-written JSON.
/// </summary>
internal sealed class JsonBuf
{
    private const string HexDigits = "0123456789abcdef";
    private const long MaxCapacity = 2147483583;
    private const int ShrinkThreshold = 1024 * 1024;
    private const int InitialCapacity = 1024;

    private byte[] _b;
    private int _n;

    public JsonBuf(int capacity = InitialCapacity) => _b = new byte[capacity];

    public int Length => _n;

    /// <summary>Empty the buffer, releasing an oversized backing array.</summary>
    public void Reset()
    {
        _n = 0;
        // Drops arrays above 1 MiB so one large record does not pin memory on a reused buffer.
        if (_b.Length > ShrinkThreshold) _b = new byte[InitialCapacity];
    }

    /// <summary>Cut the buffer back to <paramref name="length"/>; out-of-range values are ignored.</summary>
    public void Truncate(int length)
    {
        if (length >= 0 && length <= _n) _n = length;
    }

    private void Ensure(int count)
    {
        if (_n + count <= _b.Length) return;
        // Doubles the array, or grows it to the exact need if that is larger, up to MaxCapacity.
        // Example: length 1024 with _n 1000 and count 100 gives max(2048, 1100) = 2048.
        var grown = Math.Max(_b.Length * 2L, (long)_n + count);
        Array.Resize(ref _b, (int)Math.Min(grown, MaxCapacity));
    }

    public void Byte(byte c)
    {
        Ensure(1);
        _b[_n++] = c;
    }

    public void Raw(ReadOnlySpan<byte> s)
    {
        Ensure(s.Length);
        s.CopyTo(new Span<byte>(_b, _n, s.Length));
        _n += s.Length;
    }

    /// <summary>Append an ASCII-only string as is.</summary>
    public JsonBuf Ascii(string s)
    {
        // Reserves one byte per char. Each char is cast straight to a byte, so callers must pass
        // ASCII only.
        Ensure(s.Length);
        foreach (var c in s) _b[_n++] = (byte)c;
        return this;
    }

    /// <summary>
    /// Invariant culture keeps locale separators out of the JSON number text.
    /// </summary>
    public void Long(long v) => Ascii(v.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// "R" gives a round-trippable form.
    /// </summary>
    public void Double(double d) => Ascii(d.ToString("R", CultureInfo.InvariantCulture));

    /// <summary>Append a quoted, escaped JSON string encoded as UTF-8.</summary>
    public void Str(string s)
    {
        // Covers the quotes plus an all-ASCII body. Escapes and multi-byte chars reserve their
        // extra room in the loop.
        Ensure(s.Length + 2);
        _b[_n++] = (byte)'"';
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (c < 0x80)
            {
                if (c >= ' ' && c != '"' && c != '\\')
                {
                    Ensure(1);
                    _b[_n++] = (byte)c;
                    continue;
                }
                Ensure(6);
                _b[_n++] = (byte)'\\';
                switch (c)
                {
                    case '"': _b[_n++] = (byte)'"'; break;
                    case '\\': _b[_n++] = (byte)'\\'; break;
                    case '\n': _b[_n++] = (byte)'n'; break;
                    case '\r': _b[_n++] = (byte)'r'; break;
                    case '\t': _b[_n++] = (byte)'t'; break;
                    case '\b': _b[_n++] = (byte)'b'; break;
                    case '\f': _b[_n++] = (byte)'f'; break;
                    default:
                        _b[_n++] = (byte)'u';
                        _b[_n++] = (byte)'0';
                        _b[_n++] = (byte)'0';
                        _b[_n++] = (byte)HexDigits[c >> 4];
                        _b[_n++] = (byte)HexDigits[c & 0xF];
                        break;
                }
                continue;
            }

            if (c < 0x800)
            {
                Ensure(2);
                // Example: U+00E9 writes 0xC3 0xA9, since 0xE9>>6 is 3 and 0xE9&0x3F is 0x29.
                _b[_n++] = (byte)(0xC0 | (c >> 6));
                _b[_n++] = (byte)(0x80 | (c & 0x3F));
            }
            else if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                var cp = char.ConvertToUtf32(c, s[i + 1]);
                i++;
                Ensure(4);
                // Example: U+1F600, from a surrogate pair, writes F0 9F 98 80.
                _b[_n++] = (byte)(0xF0 | (cp >> 18));
                _b[_n++] = (byte)(0x80 | ((cp >> 12) & 0x3F));
                _b[_n++] = (byte)(0x80 | ((cp >> 6) & 0x3F));
                _b[_n++] = (byte)(0x80 | (cp & 0x3F));
            }
            else
            {
                // A lone surrogate cannot be encoded; write the replacement character instead.
                if (char.IsSurrogate(c)) c = '\uFFFD';
                Ensure(3);
                _b[_n++] = (byte)(0xE0 | (c >> 12));
                _b[_n++] = (byte)(0x80 | ((c >> 6) & 0x3F));
                _b[_n++] = (byte)(0x80 | (c & 0x3F));
            }
        }
        Ensure(1);
        _b[_n++] = (byte)'"';
    }

    public byte[] ToArray()
    {
        // Copies only the _n written bytes, so the buffer can be reset and reused.
        var copy = new byte[_n];
        Buffer.BlockCopy(_b, 0, copy, 0, _n);
        return copy;
    }
}
