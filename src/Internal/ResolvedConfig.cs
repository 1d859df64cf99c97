/*
 * Turns IxnetoOptions into a flat settings object. Each value comes from the explicit option
 * first, then from IXNETO_* environment variables read through the Hooks GetEnv delegate, then
 * from built-in defaults. Invalid values are reported through the warn callback under a config key
 * and replaced by defaults rather than failing. After copying redaction keys, resource and
 * attributes, Resolve decides whether sending is enabled: an explicit disable returns early, and
 * otherwise a missing or malformed ingest key or endpoint turns sending off with a reason.
 * TryBuildUrl turns the endpoint into the final POST URL, and ResolveCorrelation picks the
 * correlation header names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Reflection;

namespace Ixneto.Internal;

internal sealed class ResolvedConfig
{
    public string? ApiKey;
    public string Url = "";
    public string Service = "unknown_service";
    public string? Environment;
    public string? Version;
    public IxnetoLevel MinLevel = IxnetoLevel.Info;
    public bool Enabled = true;
    /// <summary>
    /// Set only when a key or endpoint problem disables sending; an explicit disable leaves it
    /// null.
    /// </summary>
    public string? DisabledReason;
    public bool Debug;
    public int BatchSize = 512;
    public int FlushIntervalMs = 1000;
    public int MaxQueueRecords = 10000;
    public long MaxQueueBytes = 8388608;
    public int MaxBatchBytes = 1048576;
    public int RequestTimeoutMs = 10000;
    public int MaxRetries = 6;
    public int ShutdownTimeoutMs = 5000;
    public string[] RedactKeys = IxnetoOptions.DefaultRedactKeys;
    public string? CaFile;
    public string? Proxy;
    public bool FlushOnProcessExit = true;
    public bool UseProxy = true;
    public List<KeyValuePair<string, object?>> Resource = new();
    public KeyValuePair<string, object?>[] Attributes = Array.Empty<KeyValuePair<string, object?>>();
    public Func<IxnetoEvent, IxnetoEvent?>? BeforeSend;
    public Func<HttpMessageHandler>? HttpHandlerFactory;
    public Action<IxnetoDiagnostic>? OnError;
    /// <summary>
    /// Resolve assigns this before returning; null! only silences the nullable warning.
    /// </summary>
    public IxnetoCorrelationSettings Correlation = null!;

    /// <summary>
    /// Clamps resolved longs into int range; for example, an env value of 5000000000 becomes
    /// int.MaxValue. Number already enforces the lower bound.
    /// </summary>
    private static int Int(long l) => (int)Math.Min(l, int.MaxValue);

    public static ResolvedConfig Resolve(IxnetoOptions o, Hooks h, Action<string, string> warn)
    {
        // These delegates and the process-exit flag are copied as they are, with no environment
        // fallback.
        var c = new ResolvedConfig { OnError = o.OnError, FlushOnProcessExit = o.FlushOnProcessExit, BeforeSend = o.BeforeSend, HttpHandlerFactory = o.HttpHandlerFactory };
        c.Correlation = ResolveCorrelation(o, h.GetEnv);
        c.ApiKey = Text(o.ApiKey, "IXNETO_INGEST_KEY");
        c.Debug = Flag(o.Debug, "IXNETO_DEBUG", false);
        // A missing Enabled leaves the environment to decide. Enabled=true forces on even when
        // IXNETO_DISABLED is set.
        bool disabled = Flag(!o.Enabled, "IXNETO_DISABLED", false);  // Enabled=false disables everything, endpoint or not
        // OTEL_SERVICE_NAME is read only when IXNETO_SERVICE is blank. With neither set, the
        // process or entry-assembly name is used.
        c.Service = Text(o.Service, "IXNETO_SERVICE", "OTEL_SERVICE_NAME") ?? ProcessName();
        c.CaFile = Text(o.CaFile, "IXNETO_CA_FILE");
        c.Proxy = Text(o.Proxy);
        c.UseProxy = o.UseProxy ?? true;
        c.Environment = Text(o.Environment, "IXNETO_ENVIRONMENT");
        c.Version = Text(o.Version, "IXNETO_SERVICE_VERSION");

        // An explicit level wins only if it is a defined enum member. An undefined one warns and
        // keeps Info without consulting the environment.
        if (o.MinLevel is { } ml && Enum.IsDefined(typeof(IxnetoLevel), ml)) c.MinLevel = ml;
        else if (o.MinLevel is { }) warn("config:minLevel", "MinLevel is not a valid level; using info");
        else if (Env("IXNETO_MIN_LEVEL") is { } envLevel)
        {
            if (LevelInfo.TryParse(envLevel, out var lv)) c.MinLevel = lv;
            else warn("config:minLevel", "IXNETO_MIN_LEVEL is not one of trace|debug|info|warn|error|fatal; using info");
        }
        // Each number follows the option, then env, then default order inside Number. MaxRetries
        // is the only one that accepts zero; every other setting needs at least one.
        c.BatchSize = Int(Number(o.BatchSize, "IXNETO_BATCH_SIZE", "BatchSize", 512, 1));
        c.FlushIntervalMs = Int(Number(o.FlushIntervalMs, "IXNETO_FLUSH_INTERVAL_MS", "FlushIntervalMs", 1000, 1));
        c.MaxQueueRecords = Int(Number(o.MaxQueueRecords, "IXNETO_MAX_QUEUE_RECORDS", "MaxQueueRecords", 10000, 1));
        c.MaxQueueBytes = Number(o.MaxQueueBytes, "IXNETO_MAX_QUEUE_BYTES", "MaxQueueBytes", 8388608, 1);
        c.MaxBatchBytes = Int(Number(o.MaxBatchBytes, "IXNETO_MAX_BATCH_BYTES", "MaxBatchBytes", 1048576, 1));
        c.RequestTimeoutMs = Int(Number(o.RequestTimeoutMs, "IXNETO_REQUEST_TIMEOUT_MS", "RequestTimeoutMs", 10000, 1));
        c.MaxRetries = Int(Number(o.MaxRetries, "IXNETO_MAX_RETRIES", "MaxRetries", 6, 0));
        c.ShutdownTimeoutMs = Int(Number(o.ShutdownTimeoutMs, "IXNETO_SHUTDOWN_TIMEOUT_MS", "ShutdownTimeoutMs", 5000, 1));

        // A null list keeps the defaults. A supplied list, even an empty one, replaces them, with
        // blank entries dropped and the rest trimmed.
        if (o.RedactKeys is not null)
        {
            var list = new List<string>();
            foreach (var k in o.RedactKeys) if (!string.IsNullOrWhiteSpace(k)) list.Add(k.Trim());
            c.RedactKeys = list.ToArray();
        }
        // Copied into new collections, so adding to the options' collections afterwards does not
        // change the resolved config.
        foreach (var kv in o.Resource) c.Resource.Add(kv);
        var attrs = new List<KeyValuePair<string, object?>>();
        foreach (var kv in o.Attributes) attrs.Add(kv);
        c.Attributes = attrs.ToArray();

        // Settings are resolved even when disabled.
        if (disabled)
        {
            // An explicit disable skips the key and endpoint checks, so DisabledReason stays null
            // and Url stays empty.
            c.Enabled = false;
            return c;
        }
        // Endpoint and AllowInsecure are read only when not disabled, so any AllowInsecure warning
        // appears only then.
        var endpoint = Text(o.Endpoint, "IXNETO_ENDPOINT");
        bool allowInsecure = Flag(o.AllowInsecure, "IXNETO_ALLOW_INSECURE", false);
        // The checks run in order and the first failure sets the reason: missing key, key with bad
        // characters, missing endpoint, then URL validation.
        if (c.ApiKey is null)
        {
            c.Enabled = false;
            c.DisabledReason = "IXNETO_INGEST_KEY is not set; logs are not being sent";
        }
        else if (HasControlChars(c.ApiKey))
        {
            c.Enabled = false;
            c.DisabledReason = "the ingest key contains invalid characters; logs are not being sent";
        }
        else if (endpoint is null)
        {
            c.Enabled = false;
            c.DisabledReason = "IXNETO_ENDPOINT is not set; logs are not being sent";
        }
        else if (!TryBuildUrl(endpoint, allowInsecure, out var url, out var why))
        {
            c.Enabled = false;
            c.DisabledReason = why + "; logs are not being sent";
        }
        else c.Url = url;
        return c;

        // Blank values count as unset, found values are trimmed, and a GetEnv that throws is
        // treated as unset.
        string? Env(string envName)
        {
            try
            {
                var raw = h.GetEnv(envName);
                return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
            }
            catch { return null; }
        }

        // Names are tried in order and the first non-blank value wins. An explicit value is
        // trimmed and always takes precedence.
        string? Text(string? explicitValue, params string[] envNames)
        {
            if (!string.IsNullOrWhiteSpace(explicitValue)) return explicitValue.Trim();
            foreach (var envName in envNames)
                if (Env(envName) is { } found) return found;
            return null;
        }

        // Accepts true/yes/on/1 and false/no/off/0 in any case, so "ON" gives true. Anything else
        // warns under config:<env> and returns def. An explicit value skips the environment
        // entirely.
        bool Flag(bool? explicitValue, string env, bool def)
        {
            if (explicitValue is { } given) return given;
            var raw = Env(env);
            if (raw is null) return def;
            switch (raw.ToLowerInvariant())
            {
                case "true": case "yes": case "on": case "1": return true;
                case "false": case "no": case "off": case "0": return false;
                default:
                    warn("config:" + env, env + " has an invalid boolean value; using the default");
                    return def;
            }
        }

        // An explicit value below min warns and yields the default, not the env value. Env text
        // must parse as an invariant integer, so "1,000" or "2.5" fall back to def.
        long Number(long? explicitValue, string env, string name, long def, long min)
        {
            if (explicitValue is { } given)
            {
                if (given >= min) return given;
                warn("config:" + name, name + " must be >= " + min.ToString() + "; using the default " + def.ToString());
                return def;
            }
            var raw = Env(env);
            if (raw is null) return def;
            if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed >= min) return parsed;
            warn("config:" + name, env + " is not a valid number >= " + min.ToString() + "; using the default " + def.ToString());
            return def;
        }
    }

    /// <summary>
    /// Resolves end-to-end correlation capture: option list, else the
    /// IXNETO_CORRELATION_HEADERS env (comma-separated), else the defaults.
    /// Case-insensitive de-dup; null/blank entries ignored.
    /// </summary>
    internal static IxnetoCorrelationSettings ResolveCorrelation(IxnetoOptions? o, Func<string, string?> getEnv)
    {
        var names = new List<string>();
        void Add(IEnumerable<string?>? src)
        {
            if (src is null) return;
            foreach (var n in src)
            {
                var t = n?.Trim();
                if (string.IsNullOrEmpty(t)) continue;
                // Keeps the first spelling seen; for example, X-Request-Id followed by
                // x-request-id keeps only X-Request-Id.
                if (!names.Exists(x => string.Equals(x, t, StringComparison.OrdinalIgnoreCase))) names.Add(t);
            }
        }

        Add(o?.CorrelationHeaders);
        // The env list is read only when the options gave no usable names, and a list of only
        // blanks counts as none.
        if (names.Count == 0)
        {
            string? env = null;
            try { env = getEnv("IXNETO_CORRELATION_HEADERS"); } catch { }
            if (!string.IsNullOrWhiteSpace(env)) Add(env.Split(','));
        }
        if (names.Count == 0) Add(IxnetoCorrelationSettings.DefaultHeaders);
        // Echoing defaults to true when either the options object or its setting is null.
        return new IxnetoCorrelationSettings(names.ToArray(), o?.EchoCorrelationHeader ?? true);
    }

    /// <summary>
    /// Text has already trimmed the key, so this catches inner spaces and control characters.
    /// </summary>
    private static bool HasControlChars(string s)
    {
        foreach (var ch in s)
            if (ch <= 0x20 || ch == 0x7F) return true;   // C0 controls, space, DEL
        return false;
    }

    /// <summary>
    /// Validates an ingest endpoint and builds the POST URL (appends /v1/logs,
    /// drops query strings and fragments). http is allowed only for loopback
    /// hosts or when allowInsecure is set.
    /// </summary>
    internal static bool TryBuildUrl(string endpoint, bool allowInsecure, out string url, out string why)
    {
        url = "";
        why = "";
        // Requires an absolute URI whose scheme is http or https; any other scheme fails with the
        // same message.
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var u) ||
            (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
        {
            why = "IXNETO_ENDPOINT is not a valid http(s) URL";
            return false;
        }
        // Plain http passes only with allowInsecure or a loopback host; https is accepted for any
        // host.
        if (u.Scheme == Uri.UriSchemeHttp && !allowInsecure && !IsLoopbackHost(u.Host))
        {
            why = "IXNETO_ENDPOINT must use https (or set AllowInsecure for a non-local http endpoint)";
            return false;
        }
        // Normalization works on the trimmed raw text rather than the parsed Uri, so the path is
        // kept. For example, a path "/ingest/?x=1" becomes "/ingest/v1/logs", and one ending
        // "/v1/logs/" stays "/v1/logs".
        var t = endpoint.Trim();
        var cut = t.IndexOfAny(new[] { '?', '#' });
        if (cut >= 0) t = t.Substring(0, cut);
        t = t.TrimEnd('/');
        url = t.EndsWith("/v1/logs", StringComparison.Ordinal) ? t : t + "/v1/logs";
        return true;
    }

    private static bool IsLoopbackHost(string host)
    {
        // Uri.Host keeps brackets around IPv6 literals, so they are stripped before comparing.
        // Only the listed names and *.localhost count as loopback.
        host = host.Trim('[', ']').ToLowerInvariant();
        return host == "localhost" || host == "127.0.0.1" || host == "::1" || host.EndsWith(".localhost", StringComparison.Ordinal);
    }

    private static string ProcessName()
    {
        try
        {
            using var p = Process.GetCurrentProcess();
            var name = p.ProcessName;
            // A process named dotnet skips the first return and tries the entry assembly name
            // next.
            if (!string.IsNullOrEmpty(name) && !string.Equals(name, "dotnet", StringComparison.OrdinalIgnoreCase)) return name;
            // `dotnet app.dll` runs as "dotnet" — fall back to the entry assembly.
            var asm = Assembly.GetEntryAssembly()?.GetName().Name;
            if (!string.IsNullOrEmpty(asm)) return asm!;
            // Reached when the process is dotnet and no entry assembly name exists, so "dotnet"
            // itself is returned. Any exception falls through to unknown_service.
            if (!string.IsNullOrEmpty(name)) return name;
        }
        catch { }
        return "unknown_service";
    }
}
