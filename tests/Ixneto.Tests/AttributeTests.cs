/*
 * Pins down how the client turns a record's attribute dictionary into OTLP attributes. `Send`
 * builds a client on the recording `Gateway`, logs one `Info` record, flushes, and returns that
 * single record's JSON. Each test then reads the attributes through `Attrs`, keyed by name.
 * Together the tests cover flattening of nested values, typed conversions, truncation, secret
 * redaction, the attribute cap and lifting of trace ids.
 */
using System.Text;
using System.Text.Json;

namespace Ixneto.Tests;

public class AttributeTests
{
    private static JsonElement Send(Dictionary<string, object?> attributes, IxnetoOptions? options = null)
    {
        var gw = new Gateway();
        using var client = gw.Client(options ?? new IxnetoOptions());
        client.Info("m", attributes);
        Assert.True(client.Flush());
        // `Assert.Single` also checks that exactly one record reached the gateway.
        return Assert.Single(gw.Records());
    }

    [Fact]
    public void ValuesAreFlattenedTypedAndTruncated()
    {
        var a = Send(new()
        {
            ["a"] = new Dictionary<string, object?> { ["b"] = new { c = new { d = 1 }, e = "x" } },
            ["list"] = new object[] { "x", 1, true },
            ["nan"] = double.NaN,
            ["big"] = ulong.MaxValue,
            ["unspecified"] = new DateTime(2026, 1, 2, 3, 4, 5),
            ["offset"] = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.FromHours(2)),
            ["bytes"] = new byte[] { 1, 2, 3 },
            ["ixneto.internal"] = "skipped",
            [new string('k', 200)] = new string('é', 5000),
        }).Attrs();

        // Dictionaries and anonymous objects become dotted keys, but the object found at the third
        // segment is sent as JSON text instead of being flattened further.
        Assert.Equal("{\"d\":1}", a["a.b.c"].GetString());
        Assert.Equal("x", a["a.b.e"].GetString());
        // Arrays are not flattened into indexed keys; they arrive as one JSON string.
        Assert.Equal("[\"x\",1,true]", a["list"].GetString());
        // NaN becomes the string "NaN", `ulong.MaxValue` is sent as decimal text because it
        // exceeds the int64 range of an OTLP integer, and bytes become base64.
        Assert.Equal(("NaN", "18446744073709551615", "AQID"), (a["nan"].GetString(), a["big"].GetString(), a["bytes"].GetString()));
        // A `DateTime` of unspecified kind is written as UTC with a Z suffix, while a
        // `DateTimeOffset` keeps its own offset.
        Assert.Equal("2026-01-02T03:04:05.0000000Z", a["unspecified"].GetString());
        Assert.Equal("2026-01-02T03:04:05.0000000+02:00", a["offset"].GetString());
        // Keys under the ixneto. prefix are skipped, and skipping them does not produce an
        // sdk.attributes_dropped count.
        Assert.DoesNotContain("ixneto.internal", a.Keys);
        Assert.DoesNotContain("sdk.attributes_dropped", a.Keys);
        // The 200-character key is cut to 128 characters. The 5000 'é' value, which is 10000 UTF-8
        // bytes, is cut to at most 8192 bytes, including the marker.
        var value = a[new string('k', 128)].GetString()!;
        Assert.EndsWith("…[truncated]", value);
        Assert.InRange(Encoding.UTF8.GetByteCount(value), 8180, 8192);
    }

    [Theory]
    [InlineData("password", null, true)]
    [InlineData("user.Token", null, true)]
    [InlineData("mytoken", null, false)]
    [InlineData("password", "custom", false)]
    [InlineData("svc.custom", "custom", true)]
    public void SecretsAreRedactedByWholeKeyOrLastSegment(string key, string? redactKey, bool redacted)
    {
        // Without `RedactKeys`, defaults such as password and token match the whole key or its
        // last dotted segment, case-insensitively, so mytoken is kept. Setting `RedactKeys`
        // replaces those defaults.
        var options = new IxnetoOptions { RedactKeys = redactKey is null ? null : new[] { redactKey } };
        var a = Send(new() { [key] = "s3cr3t", ["nested"] = new Dictionary<string, object?> { [key] = "s3cr3t" } }, options).Attrs();
        var expected = redacted ? "[REDACTED]" : "s3cr3t";
        Assert.Equal((expected, expected), (a[key].GetString(), a["nested." + key].GetString()));
    }

    [Fact]
    public void AttributesAreCappedAt124WithADroppedCount()
    {
        // The record keeps 124 attributes in total. Some slots go to the client's own attributes
        // and to sdk.attributes_dropped, whose value counts the k-keys left out.
        var a = Send(Enumerable.Range(0, 200).ToDictionary(i => "k" + i, i => (object?)i)).Attrs();
        Assert.Equal(124, a.Count);
        var kept = a.Keys.Count(k => k.StartsWith('k'));
        Assert.Equal((200 - kept).ToString(), a["sdk.attributes_dropped"].GetString());
    }

    [Fact]
    public void HexTraceIdsAreLiftedAndMalformedOnesKept()
    {
        // A 32-hex trace_id is lowercased and moved into the record's traceId field. A span_id
        // that is not valid hex stays as an ordinary attribute, and no spanId is set.
        var rec = Send(new() { ["trace_id"] = "4BF92F3577B34DA6A3CE929D0E0E4736", ["span_id"] = "not-a-span" });
        Assert.Equal("4bf92f3577b34da6a3ce929d0e0e4736", rec.GetProperty("traceId").GetString());
        Assert.False(rec.TryGetProperty("spanId", out _));
        var a = rec.Attrs();
        Assert.DoesNotContain("trace_id", a.Keys);
        Assert.Equal("not-a-span", a["span_id"].GetString());
    }
}
