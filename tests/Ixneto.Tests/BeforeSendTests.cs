/*
 * Exercises the `BeforeSend` hook, which gets each event before sending and may edit it or drop
 * it. The first test edits the message and attributes and checks that the client's event_id and
 * the correlation_id survive the edit. The second drops an event by returning `null` or by
 * throwing; only the throw is reported, under the before_send diagnostic. The last test sends text
 * with quotes, escapes, non-ASCII characters, a surrogate pair and a control character through the
 * hook and back.
 */
namespace Ixneto.Tests;

public class BeforeSendTests
{
    [Fact]
    public void EditedEventIsSentWithItsIdsKept()
    {
        var gw = new Gateway();
        using var client = gw.Client(new IxnetoOptions
        {
            BeforeSend = e => { e.Message = "edited " + e.Message; e.Attributes["added"] = true; return e; },
        });
        using (IxnetoCorrelation.Begin("req-1")) client.Warn("hello", new Dictionary<string, object?> { ["n"] = 3 });
        Assert.True(client.Flush());

        var rec = Assert.Single(gw.Records());
        Assert.Equal("edited hello", rec.Body());
        // 13 is the OTLP severity number for WARN, so the level is unchanged by the edit.
        Assert.Equal(13, rec.GetProperty("severityNumber").GetInt32());
        var attrs = rec.Attrs();
        Assert.True(Guid.TryParse(attrs["event_id"].GetString(), out _));
        Assert.Equal("req-1", attrs["correlation_id"].GetString());
        // The integer attribute 3 arrives as a string value.
        Assert.Equal("3", attrs["n"].GetString());
        Assert.True(attrs["added"].GetBoolean());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void NullOrThrowDropsTheEvent(bool hookThrows)
    {
        var gw = new Gateway();
        var diags = new List<IxnetoDiagnostic>();
        using var client = gw.Client(new IxnetoOptions
        {
            OnError = diags.Add,
            BeforeSend = e => e.Message != "drop" ? e : hookThrows ? throw new InvalidOperationException() : null,
        });
        client.Info("drop");
        client.Info("keep");
        Assert.True(client.Flush());

        var rec = Assert.Single(gw.Records());
        Assert.Equal("keep", rec.Body());
        // Returning `null` drops the event silently; only a throwing hook raises a before_send
        // diagnostic, and the next event is still sent.
        Assert.Equal(hookThrows, diags.Any(d => d.Category == "before_send"));
    }

    [Fact]
    public void EscapedTextSurvivesTheRoundTrip()
    {
        const string text = "say \"hi\"\\ \n\tnext line: é ü 日本 😀 \u0001";
        var gw = new Gateway();
        using var client = gw.Client(new IxnetoOptions { BeforeSend = e => { e.Attributes["seen"] = true; return e; } });
        client.Info(text, new Dictionary<string, object?> { ["s"] = text });
        Assert.True(client.Flush());

        var rec = Assert.Single(gw.Records());
        Assert.Equal(text, rec.Body());
        Assert.Equal(text, rec.Attrs()["s"].GetString());
        Assert.True(rec.Attrs()["seen"].GetBoolean());
    }
}
