/*
 * Drives the client's delivery against the recording `Gateway` with scripted responses. The tests
 * cover retry limits, Retry-After handling, splitting of too-large batches, the auth pause,
 * scrubbing of error text, queue limits, level filtering and flush timeouts. `Client` replaces the
 * jitter and delay hooks, so every backoff wait is recorded in `_delays` and returns at once. That
 * keeps the tests fast and lets each one assert an exact delay.
 */
namespace Ixneto.Tests;

public class DeliveryTests
{
    private static readonly DateTimeOffset T0 = new(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
    private readonly List<TimeSpan> _delays = new();
    private readonly List<IxnetoDiagnostic> _diags = new();

    /// <summary>A client whose delays are recorded and return at once, with Random fixed at 0.5.</summary>
    private IxnetoClient Client(Gateway gw, IxnetoOptions options)
    {
        options.OnError ??= _diags.Add;
        return gw.Client(options, tweak: h =>
        {
            // Fixed jitter makes each backoff a single exact value, such as the 250 ms expected
            // for the first retry after a 500.
            h.Random = () => 0.5;
            h.Delay = (t, _) => { lock (_delays) _delays.Add(t); return Task.CompletedTask; };
        });
    }

    [Fact]
    public void ExhaustedRetriesDropTheBatch()
    {
        var gw = new Gateway { Respond = (_, _) => Gateway.Status(500) };
        using var client = Client(gw, new IxnetoOptions { MaxRetries = 2 });
        client.Info("x");
        Assert.True(client.Flush());

        var s = client.GetStats();
        // `MaxRetries` 2 means three attempts in all, one send plus two retries, after which the
        // batch is dropped and counted once.
        Assert.Equal((1L, 2L, 0L, 3), (s.DroppedRetriesExhausted, s.Retries, s.SentRecords, gw.Requests.Count));
        Assert.Contains(_diags, d => d.Category == "delivery" && d.Message.Contains("after 3 attempts"));
    }

    [Theory]
    [InlineData(429, 5, 5000)]
    [InlineData(503, 120, 60000)]
    [InlineData(500, 5, 250)]
    public void RetryAfterIsHonouredFor429And503Only(int status, int retryAfterSeconds, double expectedMs)
    {
        var gw = new Gateway
        {
            Respond = (i, _) =>
            {
                // Only the first request fails; the retry receives 200.
                if (i > 0) return null;
                var r = Gateway.Status(status);
                r.Headers.RetryAfter = new(TimeSpan.FromSeconds(retryAfterSeconds));
                return r;
            },
        };
        using var client = Client(gw, new IxnetoOptions());
        client.Info("x");
        Assert.True(client.Flush());

        // Retry-After applies to 429 and 503 and is capped at 60 s, so 120 s becomes 60000 ms;
        // after a 500 it is ignored and the normal backoff is used.
        Assert.Equal(TimeSpan.FromMilliseconds(expectedMs), Assert.Single(_delays));
        Assert.Equal(1, client.GetStats().SentRecords);
    }

    [Fact]
    public void TooLargeSplitsDownToOneRecordAndDropsIt()
    {
        var gw = new Gateway
        {
            Respond = (_, body) => body.Split("\"severityNumber\"").Length > 2 || body.Contains("big") ? Gateway.Status(413) : null,
        };
        using var client = Client(gw, new IxnetoOptions { FlushIntervalMs = 60000 });
        client.Info("a");
        client.Info("big");
        client.Info("c");
        Assert.True(client.Flush());

        var s = client.GetStats();
        Assert.Equal((2L, 1L, 0L), (s.SentRecords, s.DroppedRejected, s.Retries));
        // Trace: 3 records get 413 and split into a (sent) and [big, c]. That pair gets 413 again
        // and splits into big, which is dropped once alone, and c, which is sent. A 413 causes no
        // backoff delay.
        Assert.Equal(new[] { 3, 1, 2, 1, 1 }, gw.RecordCounts());
        Assert.Empty(_delays);
    }

    [Fact]
    public void AuthFailurePausesDeliveryForFiveMinutes()
    {
        var now = T0;
        DateTimeOffset? pausedUntil = null;
        IxnetoClient client = null!;
        var gw = new Gateway { Respond = (i, _) => i == 0 ? Gateway.Status(401, "{\"message\":\"unknown key\"}") : null };
        // Captures `DisabledUntil` at the first diagnostic, which is raised by the 401, while the
        // pause is still active.
        client = gw.Client(new IxnetoOptions { OnError = d => pausedUntil ??= client.GetStats().DisabledUntil }, tweak: h =>
        {
            h.UtcNow = () => now;
            // `Delay` advances the fake clock, so waiting out the pause moves `now` forward by
            // exactly its length.
            h.Delay = (t, _) => { now += t; return Task.CompletedTask; };
        });
        using var _ = client;
        client.Info("x");
        Assert.True(client.Flush());

        // The pause lasts five minutes from the failure; the request after it succeeds and
        // `DisabledUntil` is cleared.
        Assert.Equal(T0.AddMinutes(5), pausedUntil);
        Assert.Equal(T0.AddMinutes(5), now);
        var s = client.GetStats();
        Assert.Equal((1L, 2, (DateTimeOffset?)null), (s.SentRecords, gw.Requests.Count, s.DisabledUntil));
        Assert.Equal("HTTP 401: unknown key", s.LastError);
    }

    [Fact]
    public void RejectionKeepsTheGatewayMessageWithTheKeyScrubbed()
    {
        // The gateway message echoes the ingest key, which must appear as [REDACTED] in
        // `LastError` and in diagnostics; a 400 is dropped without retrying.
        var gw = new Gateway { Respond = (_, _) => Gateway.Status(400, "{\"code\":1,\"message\":\"key test-key: bad \\\"field\\\"\"}") };
        using var client = Client(gw, new IxnetoOptions());
        client.Info("x");
        Assert.True(client.Flush());

        var s = client.GetStats();
        Assert.Equal((1L, 0L), (s.DroppedRejected, s.Retries));
        Assert.Equal("HTTP 400: key [REDACTED]: bad \"field\"", s.LastError);
        Assert.DoesNotContain("test-key", Assert.Single(_diags).Message);
    }

    [Theory]
    [InlineData(2, null)]
    [InlineData(null, 500L)]
    public void AFullQueueDropsTheIncomingRecord(int? maxRecords, long? maxBytes)
    {
        var gw = new Gateway();
        // Either limit alone admits a and b, and 500 bytes does not fit c; the incoming record is
        // dropped, not an older one.
        using var client = Client(gw, new IxnetoOptions { MaxQueueRecords = maxRecords, MaxQueueBytes = maxBytes, FlushIntervalMs = 60000 });
        client.Info("a");
        client.Info("b");
        client.Info("c");
        Assert.Equal(2, client.GetStats().Queued);
        Assert.True(client.Flush());

        Assert.Equal((2L, 1L), (client.GetStats().SentRecords, client.GetStats().DroppedQueueFull));
        Assert.Equal(new[] { "a", "b" }, gw.Records().Select(r => r.Body()));
    }

    [Fact]
    public void LevelsBelowMinimumAndLogsFromOnErrorAreDropped()
    {
        IxnetoClient client = null!;
        var gw = new Gateway { Respond = (i, _) => i == 0 ? Gateway.Status(400) : null };
        // The 400 fires `OnError`, and the `Error` logged from inside it is dropped, so `OnError`
        // never feeds records back. `Info` is below `MinLevel` and is dropped too; `Records` still
        // lists the rejected first request.
        client = Client(gw, new IxnetoOptions { MinLevel = IxnetoLevel.Warn, OnError = _ => client.Error("from OnError") });
        using var _ = client;
        client.Info("below");
        client.Warn("first");
        Assert.True(client.Flush());
        client.Warn("second");
        Assert.True(client.Flush());

        Assert.Equal(new[] { "first", "second" }, gw.Records().Select(r => r.Body()));
    }

    [Fact]
    public async Task FlushReturnsFalseOnTimeoutAndCancellation()
    {
        // `Hang` keeps the request open, so `Flush` returns false after 100 ms, and an
        // already-cancelled token makes `FlushAsync` return false.
        var gw = new Gateway { Hang = true };
        using var client = Client(gw, new IxnetoOptions { ShutdownTimeoutMs = 100 });
        client.Info("x");
        Assert.False(client.Flush(TimeSpan.FromMilliseconds(100)));
        Assert.False(await client.FlushAsync(new CancellationToken(true)));
    }
}
