using System.Diagnostics;
using System.Net;
using Ixneto.Internal;

namespace Ixneto.Tests;

/// <summary>One short test a job of the library, run the way an application's client runs.</summary>
public class JobTests
{
    private static readonly DateTimeOffset T0 = new(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);

    [Fact]
    public void ConfiguresFromOptionsAndEnvironmentOrSaysWhyItIsOff()
    {
        var gw = new Gateway();
        var env = new Dictionary<string, string>
        {
            ["IXNETO_INGEST_KEY"] = "k-1", ["IXNETO_ENDPOINT"] = "https://ingest.example.com/", ["IXNETO_MIN_LEVEL"] = "warn",
        };
        using (var client = gw.Client(new IxnetoOptions { Service = "svc" }, env))
        {
            Assert.True(client.Enabled);
            Assert.False(client.IsEnabled(IxnetoLevel.Info));
            Assert.True(client.IsEnabled(IxnetoLevel.Error));
            Assert.Equal("x-correlation-id", client.Correlation!.OutgoingHeader);
            client.Error("x");
            Assert.True(client.Flush());
        }
        var request = Assert.Single(gw.Requests).Request;
        Assert.Equal("https://ingest.example.com/v1/logs", request.RequestUri!.ToString());
        Assert.Equal("Bearer k-1", request.Headers.Authorization!.ToString());

        env.Remove("IXNETO_INGEST_KEY");
        var diags = new List<IxnetoDiagnostic>();
        var stderr = new StringWriter();
        using var off = gw.Client(new IxnetoOptions { OnError = diags.Add }, env, h => h.Stderr = () => stderr);
        Assert.False(off.Enabled);
        var d = Assert.Single(diags);
        Assert.Equal("config", d.Category);
        Assert.Contains("IXNETO_INGEST_KEY is not set", d.Message);
        Assert.Contains("IXNETO_INGEST_KEY is not set", stderr.ToString());
    }

    [Fact]
    public void InfoSendsOneTypedOtlpRecord()
    {
        var gw = new Gateway();
        var options = new IxnetoOptions();
        options.Attributes["region"] = "eu";
        using var client = gw.Client(options, tweak: h => h.UtcNow = () => T0);
        using var activity = new Activity("op").SetIdFormat(ActivityIdFormat.W3C).Start();
        using (IxnetoCorrelation.Begin("c-1"))
            client.Info("paid", new Dictionary<string, object?> { ["s"] = "x", ["i"] = 5, ["d"] = 1.5, ["b"] = true });
        Assert.True(client.Flush());

        var rec = Assert.Single(gw.Records());
        Assert.Equal((T0.ToUnixTimeMilliseconds() * 1_000_000).ToString(), rec.GetProperty("timeUnixNano").GetString());
        Assert.Equal(9, rec.GetProperty("severityNumber").GetInt32());
        Assert.Equal("INFO", rec.GetProperty("severityText").GetString());
        Assert.Equal("paid", rec.Body());
        var a = rec.Attrs();
        Assert.Equal(new[] { "event_id", "region", "s", "i", "d", "b", "correlation_id" }, a.Keys);
        Assert.True(Guid.TryParse(a["event_id"].GetString(), out _));
        Assert.Equal(("x", "5", 1.5, true, "c-1"),
            (a["s"].GetString(), a["i"].GetString(), a["d"].GetDouble(), a["b"].GetBoolean(), a["correlation_id"].GetString()));
        Assert.Equal(activity.TraceId.ToHexString(), rec.GetProperty("traceId").GetString());
        Assert.Equal(activity.SpanId.ToHexString(), rec.GetProperty("spanId").GetString());
    }

    [Theory]
    [InlineData(2, null)]
    [InlineData(100, 600)]
    public void RecordsGoOutInBatchesGzippedFrom1024Bytes(int batchSize, int? maxBatchBytes)
    {
        var gw = new Gateway();
        using var client = gw.Client(new IxnetoOptions { BatchSize = batchSize, MaxBatchBytes = maxBatchBytes, FlushIntervalMs = 60000 });
        for (var i = 0; i < 4; i++) client.Info("m" + i);
        client.Info(new string('x', 2000));
        Assert.True(client.Flush());

        Assert.Equal(new[] { 2, 2, 1 }, gw.RecordCounts());
        Assert.Equal(new[] { false, false, true }, gw.Requests.Select(r => r.Gzip));
        Assert.All(gw.Requests, r =>
        {
            Assert.Equal("Bearer test-key", r.Request.Headers.Authorization!.ToString());
            Assert.Equal("ixneto-dotnet/0.2.1", r.Request.Headers.UserAgent.ToString());
        });
    }

    [Fact]
    public void A503IsRetried()
    {
        var gw = new Gateway { Respond = (i, _) => i == 0 ? Gateway.Status(503) : null };
        using var client = gw.Client(new IxnetoOptions(), tweak: h => h.Delay = (_, _) => Task.CompletedTask);
        client.Info("x");
        Assert.True(client.Flush());

        var stats = client.GetStats();
        Assert.Equal((1L, 1L, 2), (stats.Retries, stats.SentRecords, gw.Requests.Count));
    }

    [Fact]
    public async Task FlushReturnsOnceEveryAcceptedRecordIsSent()
    {
        var gw = new Gateway();
        using var client = gw.Client(new IxnetoOptions { FlushIntervalMs = 60000 });
        for (var i = 0; i < 3; i++) client.Info("m" + i);
        Assert.True(await client.FlushAsync());

        var stats = client.GetStats();
        Assert.Equal((3L, 0L), (stats.SentRecords, stats.Queued));
    }

    [Fact]
    public async Task ShutdownGivesUpOnAHungGatewayAtItsTimeout()
    {
        var gw = new Gateway { Hang = true };
        var client = gw.Client(new IxnetoOptions());
        client.Info("a");
        client.Info("b");
        var watch = Stopwatch.StartNew();
        client.Shutdown(TimeSpan.FromMilliseconds(200));
        Assert.InRange(watch.ElapsedMilliseconds, 150, 3000);

        var stats = client.GetStats();
        Assert.Equal((2L, 0L, false), (stats.DroppedShutdown, stats.Queued, stats.Enabled));
        client.Dispose();
        await client.DisposeAsync();
        client.Info("late");
        Assert.Equal(2, client.GetStats().DroppedShutdown);
        Assert.Single(gw.Requests);
    }

    [Fact]
    public void StatsCountAMixedRun()
    {
        var gw = new Gateway { Respond = (i, _) => i == 0 ? Gateway.Status(400, "{\"message\":\"bad\"}") : null };
        using var client = gw.Client(new IxnetoOptions { MaxQueueRecords = 2, FlushIntervalMs = 60000 });
        client.Info("a");
        client.Info("b");
        client.Info("c");
        Assert.True(client.Flush());
        client.Info("d");
        Assert.True(client.Flush());

        var s = client.GetStats();
        Assert.Equal((1L, 1L, 2L, 1L, 0L, 0L), (s.SentRecords, s.SentBatches, s.DroppedRejected, s.DroppedQueueFull, s.Queued, s.QueuedBytes));
        Assert.Equal("HTTP 400: bad", s.LastError);
        Assert.True(s.Enabled);
        Assert.Null(s.DisabledUntil);
    }

    [Fact]
    public void DebugWritesEachCategoryToStderrOncePerMinute()
    {
        var gw = new Gateway { Respond = (_, _) => Gateway.Status(400) };
        var now = T0;
        var stderr = new StringWriter();
        var diags = new List<IxnetoDiagnostic>();
        var env = new Dictionary<string, string>
        {
            ["IXNETO_INGEST_KEY"] = "k", ["IXNETO_ENDPOINT"] = "http://localhost:4318", ["IXNETO_DEBUG"] = "true",
        };
        using var client = gw.Client(new IxnetoOptions { OnError = diags.Add }, env, h =>
        {
            h.UtcNow = () => now;
            h.Stderr = () => stderr;
        });
        foreach (var step in new[] { 0, 30, 61 })
        {
            now = T0.AddSeconds(step);
            client.Info("x");
            Assert.True(client.Flush());
        }

        Assert.Equal(3, diags.Count(d => d.Category == "delivery"));
        Assert.Equal(2, stderr.ToString().Split('\n').Count(l => l.StartsWith("ixneto: gateway rejected")));
    }

    [Fact]
    public void ReachesTheGatewayThroughCustomTrustAndProxies()
    {
        var warnings = new List<string>();
        var handler = (SocketsHttpHandler)HttpTransport.Create(null, "http://user:p%3Aw@proxy.local:3128", true, warnings.Add);
        var proxy = (WebProxy)handler.Proxy!;
        var credential = (NetworkCredential)proxy.Credentials!;
        Assert.Equal(("proxy.local", 3128, "user", "p:w"), (proxy.Address!.Host, proxy.Address.Port, credential.UserName, credential.Password));
        Assert.True(handler.UseProxy);
        Assert.Empty(warnings);

        using var server = new LocalServer("Authorization");
        var diags = new List<IxnetoDiagnostic>();
        var env = new Dictionary<string, string> { ["IXNETO_INGEST_KEY"] = "k", ["IXNETO_ENDPOINT"] = server.Url };
        var hooks = new Hooks { RegisterProcessExit = false, GetEnv = n => env.GetValueOrDefault(n), Stderr = () => TextWriter.Null };
        using (var client = new IxnetoClient(new IxnetoOptions { CaFile = "/nonexistent/ca.pem", UseProxy = false, OnError = diags.Add }, hooks))
        {
            client.Info("x");
            Assert.True(client.Flush());
        }
        Assert.Contains(diags, d => d.Category == "config" && d.Message.Contains("CaFile"));
        Assert.Equal(("/v1/logs", "Bearer k"), Assert.Single(server.Seen));

        using var tls = new TlsServer();
        env["IXNETO_ENDPOINT"] = tls.Url;
        hooks.Delay = (_, _) => Task.CompletedTask;
        using (var client = new IxnetoClient(new IxnetoOptions { CaFile = tls.RootPem, UseProxy = false }, hooks))
        {
            client.Info("x");
            Assert.True(client.Flush());
            Assert.Equal((1L, 1), (client.GetStats().SentRecords, tls.Served));
        }

        var gw = new Gateway();
        using var viaFactory = new Gateway().Client(new IxnetoOptions { HttpHandlerFactory = () => gw }, tweak: h => h.Handler = null);
        viaFactory.Info("y");
        Assert.True(viaFactory.Flush());
        Assert.Single(gw.Requests);
    }

    [Fact]
    public void CorrelationScopesAndIncomingIds()
    {
        using (IxnetoCorrelation.Begin(" outer "))
        {
            Assert.Equal("outer", IxnetoCorrelation.Current);
            using (IxnetoCorrelation.Begin("not valid!")) Assert.True(Guid.TryParse(IxnetoCorrelation.Current, out _));
            Assert.Equal("outer", IxnetoCorrelation.Current);
        }
        Assert.Null(IxnetoCorrelation.Current);
        Assert.Null(IxnetoCorrelation.Normalize(new string('a', 129)));
        Assert.NotEqual(IxnetoCorrelation.NewId(), IxnetoCorrelation.NewId());

        Assert.Equal("4bf92f3577b34da6a3ce929d0e0e4736",
            IxnetoCorrelation.FromTraceparent("00-4BF92F3577B34DA6A3CE929D0E0E4736-00f067aa0ba902b7-01"));
        Assert.Null(IxnetoCorrelation.FromTraceparent("00-00000000000000000000000000000000-00f067aa0ba902b7-01"));
        Assert.Null(IxnetoCorrelation.FromTraceparent("00-4bf92f3577b34da6a3ce929d0e0e4736-00f067aa0ba902b7"));

        var settings = IxnetoCorrelation.ResolveSettings(new IxnetoOptions { CorrelationHeaders = new[] { "X-Req", "x-req", " " }, EchoCorrelationHeader = false });
        Assert.Equal(new[] { "X-Req" }, settings.Headers);
        Assert.False(settings.Echo);
        var env = new Dictionary<string, string> { ["IXNETO_CORRELATION_HEADERS"] = " a , b ", ["IXNETO_INGEST_KEY"] = "k" };
        using var fromEnv = new Gateway().Client(new IxnetoOptions { CorrelationHeaders = new[] { " " } }, env);
        Assert.Equal(new[] { "a", "b" }, fromEnv.Correlation!.Headers);
        using var defaults = new Gateway().Client(new IxnetoOptions(), new Dictionary<string, string>());
        Assert.Equal(IxnetoCorrelationSettings.DefaultHeaders, defaults.Correlation!.Headers);
    }
}
