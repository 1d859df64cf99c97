/*
 * Verifies how the client resolves its `Config` from `IxnetoOptions` and IXNETO_* variables. The
 * variables are read through the `Gateway`'s `GetEnv` hook, not the process environment. `Client`
 * supplies a key and a loopback endpoint, overlays the test's "NAME=value" entries, and routes
 * diagnostics into `_diags`. Each test can then assert how many warnings were raised and under
 * which category. The cases cover precedence, fallback on bad values, level aliases, the disable
 * switch and the endpoint and key rules.
 */
namespace Ixneto.Tests;

public class ConfigTests
{
    private readonly List<IxnetoDiagnostic> _diags = new();

    /// <summary>A client from options and "NAME=value" environment entries over a key and a local endpoint.</summary>
    private IxnetoClient Client(IxnetoOptions options, params string[] env)
    {
        options.OnError = _diags.Add;
        var vars = new Dictionary<string, string> { ["IXNETO_INGEST_KEY"] = "test-key", ["IXNETO_ENDPOINT"] = "http://localhost:4318" };
        // Splits at the first '=', so a value may contain '=' itself; an entry for an existing
        // name replaces the default.
        foreach (var e in env) vars[e[..e.IndexOf('=')]] = e[(e.IndexOf('=') + 1)..];
        return new Gateway().Client(options, vars);
    }

    [Fact]
    public void ExplicitOptionsBeatTheEnvironmentAndBlanksCountAsUnset()
    {
        // Explicit options win over the environment. A whitespace-only option or variable counts
        // as unset, so `Version` ends up `null`.
        using var set = Client(new IxnetoOptions { Service = "opt", BatchSize = 7 }, "IXNETO_SERVICE=env", "IXNETO_BATCH_SIZE=9");
        Assert.Equal(("opt", 7), (set.Config.Service, set.Config.BatchSize));
        using var blank = Client(new IxnetoOptions { Service = "  " }, "IXNETO_SERVICE=env", "IXNETO_BATCH_SIZE=9", "IXNETO_SERVICE_VERSION= ");
        Assert.Equal(("env", 9, (string?)null), (blank.Config.Service, blank.Config.BatchSize, blank.Config.Version));
    }

    [Theory]
    [InlineData(null, "IXNETO_BATCH_SIZE=abc", "config:BatchSize")]
    [InlineData(0, "IXNETO_DEBUG=false", "config:BatchSize")]
    [InlineData(null, "IXNETO_DEBUG=maybe", "config:IXNETO_DEBUG")]
    [InlineData(null, "IXNETO_MIN_LEVEL=loud", "config:minLevel")]
    public void InvalidValuesWarnAndFallBack(int? batchSize, string env, string category)
    {
        using var client = Client(new IxnetoOptions { BatchSize = batchSize }, env);
        // In each case the bad value falls back to the defaults (512, 6, false, Info) and raises
        // exactly one diagnostic without disabling the client; a `BatchSize` of 0 is rejected even
        // as an explicit option.
        Assert.Equal((512, 6, false, IxnetoLevel.Info), (client.Config.BatchSize, client.Config.MaxRetries, client.Config.Debug, client.Config.MinLevel));
        Assert.Equal(category, Assert.Single(_diags).Category);
        Assert.True(client.Enabled);
    }

    [Theory]
    [InlineData("warning", IxnetoLevel.Warn)]
    [InlineData("Information", IxnetoLevel.Info)]
    [InlineData("critical", IxnetoLevel.Fatal)]
    [InlineData("TRACE", IxnetoLevel.Trace)]
    public void MinLevelAcceptsAliases(string value, IxnetoLevel expected)
    {
        using var client = Client(new IxnetoOptions(), "IXNETO_MIN_LEVEL=" + value);
        Assert.Equal(expected, client.Config.MinLevel);
        Assert.Empty(_diags);
    }

    [Theory]
    [InlineData("true", null, false)]
    [InlineData("yes", true, true)]
    [InlineData("0", null, true)]
    [InlineData("false", false, false)]
    public void DisabledSwitchYieldsToAnExplicitEnabled(string disabled, bool? enabled, bool expected)
    {
        // IXNETO_DISABLED treats true and yes as disabling and 0 or false as not, while an
        // explicit `Enabled` option overrides it either way.
        using var client = Client(new IxnetoOptions { Enabled = enabled }, "IXNETO_DISABLED=" + disabled);
        Assert.Equal(expected, client.Enabled);
        Assert.Empty(_diags);
    }

    [Theory]
    [InlineData("k", "https://h.example.com/base/?q=1#frag", "false", "https://h.example.com/base/v1/logs")]
    [InlineData("k", "http://localhost:4318/v1/logs/", "false", "http://localhost:4318/v1/logs")]
    [InlineData("k", "http://[::1]:4318", "false", "http://[::1]:4318/v1/logs")]
    [InlineData("k", "http://h.example.com", "true", "http://h.example.com/v1/logs")]
    [InlineData("k", "http://h.example.com", "false", "must use https")]
    [InlineData("k", "ftp://h.example.com", "false", "not a valid http(s) URL")]
    [InlineData("k", " ", "false", "IXNETO_ENDPOINT is not set")]
    [InlineData("a\tkey", "https://h.example.com", "false", "invalid characters")]
    public void EndpointAndKeyRules(string key, string endpoint, string insecure, string expected)
    {
        // Query and fragment are dropped, and /v1/logs is appended once, absorbing a trailing
        // slash or an existing suffix. Plain http is accepted for localhost and [::1] but needs
        // IXNETO_ALLOW_INSECURE for other hosts.
        using var client = Client(new IxnetoOptions { ApiKey = key }, "IXNETO_ENDPOINT=" + endpoint, "IXNETO_ALLOW_INSECURE=" + insecure);
        if (expected.StartsWith("http"))
        {
            Assert.True(client.Enabled);
            Assert.Equal(expected, client.Config.Url);
            return;
        }
        // A bad endpoint or key disables the client and raises one diagnostic instead of throwing.
        Assert.False(client.Enabled);
        Assert.Contains(expected, Assert.Single(_diags).Message);
    }
}
