namespace Ixneto;

/// <summary>
/// A ixneto ingestion client. Records offered to it are queued in memory and delivered
/// to the gateway in OTLP/HTTP JSON batches by a single background worker. The logging
/// thread never waits on the network and never throws.
///
/// Lifecycle notes:
/// - A partial batch is sent once its oldest record is one batch interval old, when the batch
///   fills up, or on a flush.
/// - Await ShutdownAsync() / DisposeAsync() before the process exits, or records still in the
///   bounded queue are dropped.
///
/// Dispose/DisposeAsync never throw, even when delivery has halted; the accountability
/// surface for whatever was still queued is GetStats().
/// </summary>
public sealed class IxnetoClient : IDisposable, IAsyncDisposable
{
    // ----- SDK self-identification (resource attributes + the User-Agent header) -----
    internal const string SdkName = "ixneto-dotnet";
    internal const string SdkVersion = "0.2.1";

    private const int GzipThreshold = 1024;

    private readonly Internal.Hooks _h;
    internal readonly Internal.ResolvedConfig Config;

    // Immutable for the client's lifetime: the prefix/suffix of the single OTLP resourceLogs
    // envelope that carries this client's resource. Precomputed at construction.
    private readonly byte[] _prefix = Array.Empty<byte>();
    private readonly byte[] _suffix = Array.Empty<byte>();
    private readonly bool _active;
    private readonly Action<IxnetoDiagnostic>? _onError;

    // ----- bounded queue (guarded by _gate) -----
    private readonly object _gate = new();
    private readonly Queue<Entry> _q = new();
    private long _count;
    private long _bytes;
    private long _enqueued;
    private long _completed;
    private bool _flushRequested;
    private readonly List<KeyValuePair<long, TaskCompletionSource<bool>>> _waiters = new();

    // ----- delivery -----
    private HttpClient? _http;
    private Task? _worker;
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly CancellationTokenSource _cts = new();
    private int _shutdown;  // 0 = active, 1 = shutting down
    private int _disposed;

    // Set on an auth failure: deliveries pause until this UTC tick count.
    private long _disabledUntilTicks;
    private static readonly TimeSpan AuthCooloff = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan MaxRetryAfter = TimeSpan.FromSeconds(60);

    // ----- delivery counters -----
    private long _sentRecords;
    private long _sentBatches;
    private long _droppedQueueFull;
    private long _droppedRejected;
    private long _droppedRetries;
    private long _droppedShutdown;
    private long _retries;
    private volatile string? _lastError;

    // In-flight batch (guarded by _gate).
    private int _batchOutstanding;
    private long _batchOutstandingBytes;

    // ----- logging-thread scratch -----
    private static readonly DateTime EpochUtc = DateTime.UnixEpoch;
    private static readonly AsyncLocal<bool> InSdk = new();
    [ThreadStatic] private static Internal.JsonBuf? t_buf;
    [ThreadStatic] private static Internal.AttrSink? t_sink;
    [ThreadStatic] private static bool t_busy;
    // Bytes queued but not yet taken into a batch (guarded by _gate).
    private long _waitingBytes;
    private readonly Dictionary<string, DateTimeOffset> _diagLast = new();

    /// <summary>Creates a client with default options.</summary>
    public IxnetoClient(IxnetoOptions? options = null) : this(options, new Internal.Hooks()) { }

    internal IxnetoClient(IxnetoOptions? options, Internal.Hooks hooks)
    {
        _h = hooks;
        options ??= new IxnetoOptions();
        _onError = options.OnError;

        // Config problems during resolution are always written to stderr as well.
        Config = Internal.ResolvedConfig.Resolve(options, hooks, (cat, msg) => Diag(cat, msg, null, true));
        if (!Config.Enabled)
        {
            if (Config.DisabledReason is { } r)
            {
                SafeInvokeOnError(new IxnetoDiagnostic("config", r, null));
                try { _h.Stderr().WriteLine("ixneto: " + r); } catch { }
            }
            return;
        }

        try
        {
            var (pre, suf) = BuildEnvelope();
            _prefix = pre;
            _suffix = suf;
            var handler = hooks.Handler
                ?? Config.HttpHandlerFactory?.Invoke()
                ?? Internal.HttpTransport.Create(Config.CaFile, Config.Proxy, Config.UseProxy,
                    msg => Diag("config", msg, null, true));
            // An injected test handler belongs to the hook owner and is left undisposed.
            // Factory-made and default handlers are disposed with the client.
            _http = new HttpClient(handler, disposeHandler: hooks.Handler is null)
            {
                // Per-attempt timeouts are enforced via linked CancellationTokenSources.
                Timeout = System.Threading.Timeout.InfiniteTimeSpan,
            };
            _active = true;
            _worker = Task.Run(() => RunWorker(_cts.Token));

            if (Config.FlushOnProcessExit && hooks.RegisterProcessExit)
            {
                _exitHandler = (_, _) => OnProcessExit();
                AppDomain.CurrentDomain.ProcessExit += _exitHandler;
            }
        }
        catch (Exception e)
        {
            // A start failure leaves the client inactive. Logging becomes a no-op and flushes
            // report true.
            _active = false;
            Diag("internal", "client failed to start: " + e.GetType().Name, e, true);
        }
    }

    public IxnetoCorrelationSettings? Correlation => Config.Correlation;

    // ------------------------------------------------------------- logging --

    /// <summary>False after shutdown has been requested or the client failed to start.</summary>
    public bool Enabled => _active && Volatile.Read(ref _shutdown) == 0;

    public bool IsEnabled(IxnetoLevel level) => Enabled && level >= Config.MinLevel;

    public void Trace(string message, IEnumerable<KeyValuePair<string, object?>>? attributes = null,
                      Exception? exception = null) =>
        Log(IxnetoLevel.Trace, message, attributes, exception);

    public void Debug(string message, IEnumerable<KeyValuePair<string, object?>>? attributes = null,
                      Exception? exception = null) =>
        Log(IxnetoLevel.Debug, message, attributes, exception);

    public void Info(string message, IEnumerable<KeyValuePair<string, object?>>? attributes = null,
                     Exception? exception = null) =>
        Log(IxnetoLevel.Info, message, attributes, exception);

    public void Warn(string message, IEnumerable<KeyValuePair<string, object?>>? attributes = null,
                     Exception? exception = null) =>
        Log(IxnetoLevel.Warn, message, attributes, exception);

    public void Error(string message, IEnumerable<KeyValuePair<string, object?>>? attributes = null,
                      Exception? exception = null) =>
        Log(IxnetoLevel.Error, message, attributes, exception);

    public void Fatal(string message, IEnumerable<KeyValuePair<string, object?>>? attributes = null,
                      Exception? exception = null) =>
        Log(IxnetoLevel.Fatal, message, attributes, exception);

    /// <summary>
    /// Offers a record for delivery. Cheap, non-blocking, never throws: drops silently when
    /// disabled, below the minimum level, or on reentrant logging.
    /// </summary>
    public void Log(IxnetoLevel level, string? message, IEnumerable<KeyValuePair<string, object?>>? attributes = null,
                    Exception? exception = null, string? loggerName = null, DateTimeOffset? timestamp = null)
    {
        // Levels above Fatal fall outside the severity tables and are dropped.
        if (!_active || level < Config.MinLevel || level > IxnetoLevel.Fatal) return;
        // InSdk is set on SDK threads and during OnError callbacks, and t_busy is set while this
        // thread is already inside Log. Either one means the record would re-enter the SDK, so it
        // is dropped.
        if (Volatile.Read(ref _shutdown) != 0 || InSdk.Value || t_busy) return;
        // t_busy also protects the per-thread buffer and sink that BuildRecord reuses.
        t_busy = true;
        try
        {
            var rec = BuildRecord(level, message, attributes, exception, loggerName, timestamp);
            if (rec is not null && Config.BeforeSend is not null) rec = ApplyBeforeSend(rec);
            if (rec is not null) Enqueue(rec);
        }
        catch (Exception e)
        {
            _lastError = "internal error building a record: " + e.GetType().Name;
        }
        finally
        {
            t_busy = false;
        }
    }

    /// <summary>
    /// Serializes one log record in OTLP/HTTP JSON encoding using the reusable per-thread
    /// buffer.
    /// </summary>
    private byte[]? BuildRecord(IxnetoLevel level, string? message, IEnumerable<KeyValuePair<string, object?>>? attributes,
                                Exception? exception, string? loggerName, DateTimeOffset? timestamp)
    {
        // The buffer and sink are per thread and reset for each record, so concurrent loggers
        // never share one. The record bytes are taken with ToArray before the next record reuses
        // the buffer.
        var b = t_buf ??= new Internal.JsonBuf(2048);
        var sink = t_sink ??= new Internal.AttrSink();
        b.Reset();
        var now = _h.UtcNow();

        b.Ascii("{\"timeUnixNano\":\"");
        b.Long(UnixNanos(timestamp ?? now));
        b.Ascii("\",\"observedTimeUnixNano\":\"");
        b.Long(UnixNanos(now));
        b.Ascii("\",\"severityNumber\":");
        b.Long(LevelInfo.SeverityNumber(level));
        b.Ascii(",\"severityText\":\"").Ascii(LevelInfo.SeverityText(level));
        b.Ascii("\",\"body\":{\"stringValue\":");
        b.Str(Internal.Limits.Truncate(message ?? string.Empty, Internal.Limits.MaxBodyBytes));
        b.Ascii("},\"attributes\":[");

        sink.Begin(b, Config.RedactKeys);
        sink.AddString("event_id", Guid.NewGuid().ToString("D"));
        if (!string.IsNullOrEmpty(loggerName)) sink.AddString("logger.name", loggerName!);
        if (exception is not null) AddException(sink, exception);

        foreach (var kv in Config.Attributes) sink.AddTop(kv.Key, kv.Value);
        if (attributes is not null) foreach (var kv in attributes) sink.AddTop(kv.Key, kv.Value);
        // An explicit correlation_id attribute takes precedence over the ambient one.
        if (!sink.CorrelationSet)
        {
            var cid = IxnetoCorrelation.Current;
            if (cid is not null) sink.AddString("correlation_id", cid);
        }

        sink.Finish();
        b.Byte((byte)']');

        var tid = sink.TraceIdOverride;
        var sid = sink.SpanIdOverride;
        // An explicit trace or span ID attribute wins, and each missing ID is filled from the
        // ambient context separately.
        if (tid is null || sid is null)
        {
            // Fall back to the ambient trace context for whichever ID was not set explicitly.
            if (Internal.TraceContext.TryGet(out var atid, out var asid))
            {
                tid ??= atid;
                sid ??= asid;
            }
        }
        if (tid is not null) b.Ascii(",\"traceId\":\"").Ascii(tid).Byte((byte)'"');
        if (sid is not null) b.Ascii(",\"spanId\":\"").Ascii(sid).Byte((byte)'"');

        b.Byte((byte)'}');
        return b.ToArray();
    }

    /// <summary>
    /// Runs the user's BeforeSend hook over a serialized record and re-serializes its result.
    /// Never throws: a null result drops the record, and a throwing hook drops it too.
    /// </summary>
    private byte[]? ApplyBeforeSend(byte[] rec)
    {
        // A record that does not parse back as an object is sent unchanged, without running the
        // hook.
        if (MiniJson.Parse(System.Text.Encoding.UTF8.GetString(rec)) is not Dictionary<string, object?> obj)
            return rec;
        var ev = new IxnetoEvent();
        // A missing timestamp becomes "0", and a missing observed time falls back to the record
        // time.
        var tu = obj.TryGetValue("timeUnixNano", out var tuv) && tuv is string tus ? tus : "0";
        var ou = obj.TryGetValue("observedTimeUnixNano", out var ouv) && ouv is string ous ? ous : tu;
        // MiniJson yields numbers as double. Severity numbers map back in bands of four: for
        // example, 9 through 12 become Info.
        ev.Level = obj.TryGetValue("severityNumber", out var sv) && sv is double sd
            ? LevelFromSeverity((int)sd) : IxnetoLevel.Info;
        if (obj.TryGetValue("body", out var bv) && bv is Dictionary<string, object?> bobj
            && bobj.TryGetValue("stringValue", out var mv) && mv is string ms)
            ev.Message = ms;
        if (obj.TryGetValue("attributes", out var av) && av is List<object?> attrs)
        {
            foreach (var item in attrs)
            {
                if (item is not Dictionary<string, object?> kv || !kv.TryGetValue("key", out var kk) || kk is not string k)
                    continue;
                if (!kv.TryGetValue("value", out var vv) || vv is not Dictionary<string, object?> vo) continue;
                if (vo.TryGetValue("stringValue", out var s)) ev.Attributes[k] = s;
                else if (vo.TryGetValue("boolValue", out var bl)) ev.Attributes[k] = bl;
                else if (vo.TryGetValue("doubleValue", out var dv)) ev.Attributes[k] = dv;
                else if (vo.TryGetValue("intValue", out var iv) && iv is string i
                         && long.TryParse(i, System.Globalization.NumberStyles.Integer,
                             System.Globalization.CultureInfo.InvariantCulture, out var n))
                    ev.Attributes[k] = n;
            }
        }
        IxnetoEvent? result;
        try { result = Config.BeforeSend!(ev); }
        catch (Exception e)
        {
            Diag("before_send", "BeforeSend threw " + e.GetType().Name + "; the record was dropped", e);
            return null;
        }
        if (result is null) return null;
        // Levels outside the enum fall back to the record's original level.
        var lvl = Enum.IsDefined(typeof(IxnetoLevel), result.Level) ? result.Level : ev.Level;

        var b = new Internal.JsonBuf(rec.Length + 256);
        // Digits and Hex validate the round-tripped values before they are written
        // unquoted-checked into the JSON. A non-numeric timestamp becomes "0", and an ID
        // containing non-hex characters becomes empty.
        b.Ascii("{\"timeUnixNano\":\"").Ascii(Digits(tu));
        b.Ascii("\",\"observedTimeUnixNano\":\"").Ascii(Digits(ou));
        b.Ascii("\",\"severityNumber\":").Long(LevelInfo.SeverityNumber(lvl));
        b.Ascii(",\"severityText\":\"").Ascii(LevelInfo.SeverityText(lvl));
        b.Ascii("\",\"body\":{\"stringValue\":");
        b.Str(Internal.Limits.Truncate(result.Message ?? string.Empty, Internal.Limits.MaxBodyBytes));
        b.Ascii("},\"attributes\":[");
        var sink = new Internal.AttrSink();
        sink.Begin(b, Config.RedactKeys);
        // event_id is written first when the hook kept it as a string.
        if (result.Attributes.TryGetValue("event_id", out var eid) && eid is string es) sink.AddString("event_id", es);
        foreach (var kv in result.Attributes) sink.AddTop(kv.Key, kv.Value);
        sink.Finish();
        b.Byte((byte)']');
        if (obj.TryGetValue("traceId", out var tidv) && tidv is string tid) b.Ascii(",\"traceId\":\"").Ascii(Hex(tid)).Byte((byte)'"');
        if (obj.TryGetValue("spanId", out var sidv) && sidv is string sid) b.Ascii(",\"spanId\":\"").Ascii(Hex(sid)).Byte((byte)'"');
        b.Byte((byte)'}');
        return b.ToArray();
    }

    private static string Digits(string s)
    {
        foreach (var ch in s) if (ch is < '0' or > '9') return "0";
        return s;
    }

    private static string Hex(string s)
    {
        foreach (var ch in s) if (!Uri.IsHexDigit(ch)) return "";
        return s;
    }

    private static IxnetoLevel LevelFromSeverity(int n) => n switch
    {
        <= 4 => IxnetoLevel.Trace,
        <= 8 => IxnetoLevel.Debug,
        <= 12 => IxnetoLevel.Info,
        <= 16 => IxnetoLevel.Warn,
        <= 20 => IxnetoLevel.Error,
        _ => IxnetoLevel.Fatal
    };

    private static void AddException(Internal.AttrSink sink, Exception ex)
    {
        string type, message, stack;
        try { type = ex.GetType().FullName ?? ex.GetType().Name; } catch { type = "System.Exception"; }
        try { message = ex.Message ?? string.Empty; } catch { message = "[unserializable]"; }
        try { stack = ex.ToString(); } catch { stack = "[unserializable]"; }
        sink.AddString("exception.type", type);
        sink.AddString("exception.message", message);
        sink.AddString("exception.stacktrace", stack);
    }

    /// <summary>
    /// DateTimeOffset ticks are 100 ns units counted from year 1. Subtracting the epoch and
    /// multiplying by 100 gives nanoseconds, so one second after the epoch becomes 1_000_000_000.
    /// </summary>
    private static long UnixNanos(DateTimeOffset t) => (t.UtcTicks - EpochUtc.Ticks) * 100L;

    /// <summary>Counted, oldest-first-preserving bounded queue. The incoming record is dropped, never an old one.</summary>
    private void Enqueue(byte[] rec)
    {
        bool wake;
        lock (_gate)
        {
            if (_shutdown != 0) return;
            if (_count >= Config.MaxQueueRecords || _bytes + rec.Length > Config.MaxQueueBytes)
            {
                _droppedQueueFull++;
                return;
            }
            _q.Enqueue(new Entry { Data = rec, Ticks = System.Diagnostics.Stopwatch.GetTimestamp() });
            _count++;
            _enqueued++;
            _bytes += rec.Length;
            _waitingBytes += rec.Length;
            // Wake the worker on the first record so it can start timing the batch interval, and
            // again when the count or byte threshold is reached. Other enqueues leave the worker
            // asleep on its timed wait.
            wake = _q.Count == 1 || _q.Count >= Config.BatchSize || _waitingBytes >= Config.MaxBatchBytes;
        }
        if (wake) Wake();
    }

    private void Wake()
    {
        // One token is enough: the worker re-checks the queue after every wake.
        if (_wake.CurrentCount != 0) return;
        try { _wake.Release(); }
        catch (SemaphoreFullException) { }
        catch (ObjectDisposedException) { }
    }

    // --------------------------------------------------------------- stats --

    /// <summary>Snapshot of the delivery counters. Never throws.</summary>
    public IxnetoStats GetStats()
    {
        long qr, qb;
        // The queue counts are read together under the lock so Queued and QueuedBytes describe the
        // same moment.
        lock (_gate) { qr = _count; qb = _bytes; }
        var until = Interlocked.Read(ref _disabledUntilTicks);
        return new IxnetoStats
        {
            Queued = qr,
            QueuedBytes = qb,
            SentRecords = Interlocked.Read(ref _sentRecords),
            SentBatches = Interlocked.Read(ref _sentBatches),
            DroppedQueueFull = Interlocked.Read(ref _droppedQueueFull),
            DroppedRejected = Interlocked.Read(ref _droppedRejected),
            DroppedRetriesExhausted = Interlocked.Read(ref _droppedRetries),
            DroppedShutdown = Interlocked.Read(ref _droppedShutdown),
            Retries = Interlocked.Read(ref _retries),
            LastError = _lastError,
            DisabledUntil = until == 0 ? null : new DateTimeOffset(until, TimeSpan.Zero),
            Enabled = Enabled,
        };
    }

    // --------------------------------------------------------------- flush --

    /// <summary>
    /// Sends every record accepted before this call, even if its partial batch has not yet
    /// reached the normal delay, or until it is permanently dropped. Returns false when
    /// cancelled or after ShutdownTimeoutMs. Never throws.
    /// </summary>
    public Task<bool> FlushAsync(CancellationToken cancellationToken = default) =>
        FlushAsync(TimeSpan.FromMilliseconds(Config.ShutdownTimeoutMs), cancellationToken);

    /// <summary>
    /// <see cref="FlushAsync(CancellationToken)"/> with an explicit timeout.
    /// </summary>
    public async Task<bool> FlushAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        try
        {
            // An inactive client has nothing queued, so a flush trivially succeeds.
            if (!_active) return true;
            return await FlushCoreAsync(timeout, cancellationToken).ConfigureAwait(false);
        }
        catch { return false; }
    }

    /// <summary>
    /// Synchronous flush for non-async callers. Blocks until the queue drains or
    /// <paramref name="timeout"/> elapses — never call from an ASP.NET Core request handler.
    /// Use <see cref="FlushAsync(TimeSpan, CancellationToken)"/> there.
    /// </summary>
    public bool Flush(TimeSpan? timeout = null)
    {
        try
        {
            // Running the async flush on the thread pool keeps its continuations off any
            // synchronization context the caller is blocking.
            return Task.Run(() => FlushAsync(timeout ?? TimeSpan.FromMilliseconds(Config.ShutdownTimeoutMs),
                CancellationToken.None)).GetAwaiter().GetResult();
        }
        catch { return false; }
    }

    private async Task<bool> FlushCoreAsync(TimeSpan timeout, CancellationToken ct)
    {
        TaskCompletionSource<bool> tcs;
        lock (_gate)
        {
            // The goal is the enqueue count at call time. Records accepted later do not extend
            // this flush.
            var goal = _enqueued;
            // Completed counts sent and dropped records alike, so a flush with nothing outstanding
            // returns true immediately.
            if (_completed >= goal) return true;
            _flushRequested = true;
            tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _waiters.Add(new KeyValuePair<long, TaskCompletionSource<bool>>(goal, tcs));
        }
        Wake();

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Linking to the caller's token lets cancellation end the wait early. WhenAny never throws
        // here, and a cancelled delay simply wins.
        var delay = Task.Delay(timeout, cts.Token);
        var winner = await Task.WhenAny(tcs.Task, delay).ConfigureAwait(false);
        cts.Cancel(); // stop the losing delay timer
        if (winner == tcs.Task) return true;
        // Not done: remove the waiter so the queue can carry on unaffected.
        lock (_gate) _waiters.RemoveAll(w => ReferenceEquals(w.Value, tcs));
        return false;
    }

    // ------------------------------------------------------------ shutdown --

    /// <summary>
    /// Synchronous shutdown for non-async callers. Flushes up to
    /// <paramref name="timeout"/> (default ShutdownTimeoutMs), then stops the worker and
    /// unregisters the exit handler. Never throws. Idempotent.
    /// </summary>
    public void Shutdown(TimeSpan? timeout = null)
    {
        try
        {
            Task.Run(() => ShutdownAsync(timeout)).GetAwaiter().GetResult();
        }
        catch { }
    }

    /// <summary>
    /// Flushes up to <paramref name="timeout"/> (default ShutdownTimeoutMs), then stops the
    /// worker and unregisters the exit handler. Records still queued after the timeout are
    /// counted as dropped_shutdown and holders of pending flushes are released — the client
    /// never blocks forever on shutdown. Never throws. Idempotent (first call walks away with
    /// an empty queue; subsequent calls are no-ops that resolve immediately).
    /// </summary>
    public async Task ShutdownAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        if (!_active) return;
        // Only the first caller sees 0 and performs the shutdown. Every later call, concurrent or
        // not, returns at once.
        if (Interlocked.Exchange(ref _shutdown, 1) != 0) return;
        var t = timeout ?? TimeSpan.FromMilliseconds(Config.ShutdownTimeoutMs);
        try { await FlushCoreAsync(t, cancellationToken).ConfigureAwait(false); }
        catch { }

        _cts.Cancel();
        Wake();
        var w = _worker;
        if (w is not null)
        {
            // Bound the wait for the worker to 500 ms. A send stuck in progress cannot hold
            // shutdown past that.
            try { await Task.WhenAny(w, Task.Delay(500)).ConfigureAwait(false); }
            catch { }
        }

        lock (_gate)
        {
            // Anything still queued after the flush window counts as dropped. It also counts as
            // completed so that flush goals are accounted for, and every remaining waiter is then
            // released with false.
            _droppedShutdown += _count;
            _completed += _count;
            _count = 0;
            _bytes = 0;
            _waitingBytes = 0;
            _q.Clear();
            foreach (var kv in _waiters) kv.Value.TrySetResult(false);
            _waiters.Clear();
        }

        if (_exitHandler is not null)
        {
            try { AppDomain.CurrentDomain.ProcessExit -= _exitHandler!; }
            catch { }
            _exitHandler = null;
        }
        try { _http?.Dispose(); } catch { }
    }

    private void OnProcessExit()
    {
        try
        {
            // Never let a process exit block longer than two seconds.
            Shutdown(TimeSpan.FromMilliseconds(Math.Min(2000, Config.ShutdownTimeoutMs)));
        }
        catch { }
    }

    private EventHandler? _exitHandler;

    /// <summary>Shuts the client down with the default timeout. Safe to call repeatedly.</summary>
    public void Dispose()
    {
        // Dispose and DisposeAsync share one flag, so only the first of either performs the
        // shutdown.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        Shutdown();
    }

    /// <summary>Awaits <see cref="ShutdownAsync(TimeSpan?, CancellationToken)"/> with the default timeout.</summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        await ShutdownAsync().ConfigureAwait(false);
    }

    private void SafeInvokeOnError(IxnetoDiagnostic d)
    {
        var cb = _onError;
        if (cb is null) return;
        try
        {
            // The previous value is restored so a callback made from the worker does not clear the
            // worker's flag.
            var previous = InSdk.Value;
            InSdk.Value = true;
            try { cb(d); }
            finally { InSdk.Value = previous; }
        }
        catch { }
    }

    // --------------------------------------------------------- diagnostics --

    /// <summary>
    /// Routes a diagnostic to OnError and, when Debug is true or forced, to stderr rate-limited
    /// to once per category per minute. The API key is scrubbed. Never blocks, never throws.
    /// </summary>
    internal void Diag(string category, string message, Exception? ex = null, bool forceStderr = false)
    {
        try
        {
            var msg = Scrub(message);
            SafeInvokeOnError(new IxnetoDiagnostic(category, msg, ex));
            // Without Debug or forceStderr, the diagnostic goes only to OnError.
            if (!forceStderr && !(Config?.Debug ?? false)) return;

            var now = _h.UtcNow();
            lock (_diagLast)
            {
                // Stderr output is limited to one line per category per minute. OnError still
                // receives every diagnostic.
                if (_diagLast.TryGetValue(category, out var last) && now - last < TimeSpan.FromMinutes(1)) return;
                _diagLast[category] = now;
            }
            _h.Stderr().WriteLine("ixneto: " + msg);
        }
        catch { }
    }

    /// <summary>Redacts the configured API key from a diagnostic string.</summary>
    private string Scrub(string s)
    {
        var key = Config?.ApiKey;
        // An empty key is never substituted, so the message is left untouched.
        return !string.IsNullOrEmpty(key) ? s.Replace(key, "[REDACTED]") : s;
    }

    // ------------------------------------------------------------ worker --

    private async Task RunWorker(CancellationToken ct)
    {
        // AsyncLocal flows into every continuation of this worker, so diagnostics raised during
        // delivery are never logged back through this client.
        InSdk.Value = true; // everything below is SDK plumbing: nothing here routes back in
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await WaitForWorkAsync(ct).ConfigureAwait(false);
                var batch = TakeBatch();
                if (batch.Count == 0) continue;
                await DeliverAsync(batch, 0, batch.Count, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception e)
            {
                // An unexpected failure while handling a batch: never silently lose records that
                // were already taken off the queue. Count the in-flight batch (if any) as rejected
                // and complete it, then breathe briefly instead of hot-looping on a poison pill.
                int oc;
                long ob;
                // Outstanding can be partly completed already when a split batch fails midway.
                // Only the remainder is counted and completed.
                lock (_gate) { oc = _batchOutstanding; ob = _batchOutstandingBytes; }
                if (oc > 0)
                {
                    Interlocked.Add(ref _droppedRejected, oc);
                    Complete(oc, ob);
                }
                _lastError = "internal delivery error: " + e.GetType().Name;
                Diag("internal", "delivery worker error: " + e.GetType().Name, e);
                // A short pause prevents a batch that fails the same way every time from spinning
                // the worker.
                try { await Task.Delay(100, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>Waits until a batch should be cut (full, byte cap, flush, or interval elapsed).</summary>
    private async Task WaitForWorkAsync(CancellationToken ct)
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            TimeSpan wait;
            lock (_gate)
            {
                if (_q.Count == 0)
                {
                    wait = System.Threading.Timeout.InfiniteTimeSpan; // idle until a wake
                }
                else if (_q.Count >= Config.BatchSize || _waitingBytes >= Config.MaxBatchBytes || _flushRequested)
                {
                    break;
                }
                else
                {
                    // Stopwatch ticks are converted to milliseconds. For example, 5_000_000 ticks
                    // at a frequency of 10_000_000 is 500 ms.
                    var age = (System.Diagnostics.Stopwatch.GetTimestamp() - _q.Peek().Ticks)
                              * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                    if (age >= Config.FlushIntervalMs) break;
                    // The floor of 1 ms avoids a zero wait that would spin when the age is a
                    // fraction below the interval.
                    wait = TimeSpan.FromMilliseconds(Math.Max(1, Config.FlushIntervalMs - age));
                }
            }
            // A wake or the timeout both loop back to re-evaluate the queue under the lock.
            await _wake.WaitAsync(wait, ct).ConfigureAwait(false);
        }
    }

    private List<byte[]> TakeBatch()
    {
        lock (_gate)
        {
            var list = new List<byte[]>(Math.Min(Config.BatchSize, _q.Count));
            long bytes = 0;
            while (_q.Count > 0 && list.Count < Config.BatchSize)
            {
                var e = _q.Peek();
                // The first record is always taken even if it alone exceeds MaxBatchBytes, so an
                // oversized record reaches the gateway, where a 413 drops it, instead of stalling
                // the queue.
                if (list.Count > 0 && bytes + e.Data.Length > Config.MaxBatchBytes) break;
                _q.Dequeue();
                list.Add(e.Data);
                bytes += e.Data.Length;
            }
            _waitingBytes -= bytes;
            // The flush request stays set until the queue is fully drained. The worker therefore
            // keeps cutting batches without waiting for the interval until every record before the
            // flush has been taken.
            if (_q.Count == 0) _flushRequested = false;
            // Recorded so the worker's catch block can complete a batch whose delivery threw.
            _batchOutstanding = list.Count;
            _batchOutstandingBytes = bytes;
            return list;
        }
    }

    private void Complete(int records, long bytes)
    {
        lock (_gate)
        {
            _count -= records;
            _bytes -= bytes;
            _completed += records;
            _batchOutstanding -= records;
            _batchOutstandingBytes -= bytes;
            // Iterate backwards so RemoveAt does not shift entries not yet visited.
            for (int i = _waiters.Count - 1; i >= 0; i--)
            {
                // A waiter is released once completions reach its goal, whether the records were
                // sent or dropped.
                if (_waiters[i].Key <= _completed)
                {
                    _waiters[i].Value.TrySetResult(true);
                    _waiters.RemoveAt(i);
                }
            }
        }
    }

    // ---------------------------------------------------------- delivery --

    /// <summary>
    /// Delivers one batch under the retry rules. 413 splits the batch and never counts as a
    /// retry; 408/425/429/5xx and network errors retry with jittered exponential backoff up to
    /// MaxRetries; auth failures pause new deliveries for five minutes; every other status
    /// drops with a diagnostic.
    /// </summary>
    private async Task DeliverAsync(List<byte[]> recs, int start, int count, CancellationToken ct)
    {
        long bytes = 0;
        for (int i = start; i < start + count; i++) bytes += recs[i].Length;
        var encoded = Encode(recs, start, count);

        int attempt = 0;
        while (true)
        {
            await WaitCooloffAsync(ct).ConfigureAwait(false);
            var o = await SendOnceAsync(encoded, ct).ConfigureAwait(false);
            switch (o.Kind)
            {
                case Kind.Ok:
                    Interlocked.Add(ref _sentRecords, count);
                    Interlocked.Increment(ref _sentBatches);
                    // Any success ends an auth pause that may have been set by an earlier batch.
                    Interlocked.Exchange(ref _disabledUntilTicks, 0);
                    if (Config.Debug) Diag("debug:send", "sent " + count + " records");
                    Complete(count, bytes);
                    return;

                case Kind.Permanent:
                    Interlocked.Add(ref _droppedRejected, count);
                    _lastError = "HTTP " + o.Status + ": " + o.Message;
                    Diag("delivery", "gateway rejected " + count + " records (HTTP " + o.Status + "): " + o.Message);
                    Complete(count, bytes);
                    return;

                case Kind.Auth:
                    // Pause deliveries for the cooloff period, then retry the same batch.
                    var until = _h.UtcNow() + AuthCooloff;
                    Interlocked.Exchange(ref _disabledUntilTicks, until.UtcTicks);
                    _lastError = "HTTP " + o.Status + ": " + o.Message;
                    Diag("auth", "ingest key rejected (HTTP " + o.Status + "): " + o.Message +
                                 "; pausing delivery for 5 minutes");
                    continue;

                case Kind.TooLarge:
                    // A single record that is still too large cannot be split further and is
                    // dropped.
                    if (count <= 1)
                    {
                        Interlocked.Add(ref _droppedRejected, count);
                        _lastError = "HTTP 413: a single record is too large";
                        Diag("delivery", "a single record exceeds the gateway request limit and was dropped");
                        Complete(count, bytes);
                        return;
                    }
                    // A 413 halves the batch and delivers each half in order, recursing until the
                    // pieces fit or reach a single record. Splits never consume a retry attempt.
                    // For example, 10 records become 5 and 5, then 2 and 3, and so on.
                    int half = count / 2;
                    await DeliverAsync(recs, start, half, ct).ConfigureAwait(false);
                    await DeliverAsync(recs, start + half, count - half, ct).ConfigureAwait(false);
                    return;

                default: // Retry
                    _lastError = o.Status > 0 ? "HTTP " + o.Status + ": " + o.Message : o.Message;
                    // attempt counts retries already made, so MaxRetries of 3 means up to 4 sends
                    // in total.
                    if (attempt >= Config.MaxRetries)
                    {
                        Interlocked.Add(ref _droppedRetries, count);
                        Diag("delivery", "dropped " + count + " records after " + (attempt + 1) + " attempts: " + _lastError);
                        Complete(count, bytes);
                        return;
                    }
                    // Retry-After is honoured only for 429 and 503 and is capped at 60 s. Other
                    // retryable failures use the jittered backoff.
                    var delay = (o.RetryAfter is { } ra && (o.Status == 429 || o.Status == 503))
                        ? (ra > MaxRetryAfter ? MaxRetryAfter : ra)
                        : Backoff(attempt);
                    Interlocked.Increment(ref _retries);
                    attempt++;
                    await _h.Delay(delay, ct).ConfigureAwait(false);
                    continue;
            }
        }
    }

    /// <summary>
    /// Capped exponential backoff with full jitter: 500 ms base, doubling per attempt, capped
    /// at 30 s. The sleep is a uniform draw from [0, cap).
    /// </summary>
    internal TimeSpan Backoff(int attempt)
    {
        // The cap is 500 ms doubled per attempt: attempt 0 gives 500, attempt 3 gives 4000, and
        // attempt 6 would give 32000, which is limited to 30000. Clamping the exponent at 20 keeps
        // Pow finite for large attempt numbers.
        var cap = Math.Min(30000d, 500d * Math.Pow(2, Math.Min(attempt, 20)));
        var r = _h.Random();
        // The hook's random value is clamped into [0, 1) so the sleep never goes negative or
        // reaches the cap.
        if (r < 0) r = 0;
        else if (r >= 1) r = 0.999999;
        return TimeSpan.FromMilliseconds(cap * r);
    }

    private async Task WaitCooloffAsync(CancellationToken ct)
    {
        while (true)
        {
            var until = Interlocked.Read(ref _disabledUntilTicks);
            if (until == 0) return;
            var wait = new DateTimeOffset(until, TimeSpan.Zero) - _h.UtcNow();
            if (wait <= TimeSpan.Zero)
            {
                // The pause has expired, so it is cleared and later sends go ahead without
                // waiting.
                Interlocked.Exchange(ref _disabledUntilTicks, 0);
                return;
            }
            await _h.Delay(wait, ct).ConfigureAwait(false);
        }
    }

    private Encoded Encode(List<byte[]> recs, int start, int count)
    {
        // Capacity estimate for the envelope. The extra byte per record covers the comma
        // separators. For example, 3 records of 100 bytes with a 200-byte prefix and a 6-byte
        // suffix reserve 509 bytes.
        long raw = _prefix.Length + _suffix.Length + count; // commas
        for (int i = start; i < start + count; i++) raw += recs[i].Length;
        var ms = new MemoryStream((int)Math.Min(raw, int.MaxValue));
        ms.Write(_prefix, 0, _prefix.Length);
        for (int i = start; i < start + count; i++)
        {
            if (i > start) ms.WriteByte((byte)',');
            ms.Write(recs[i], 0, recs[i].Length);
        }
        ms.Write(_suffix, 0, _suffix.Length);
        var body = ms.ToArray();
        // Bodies under 1024 bytes are sent uncompressed, since gzip overhead would outweigh the
        // saving.
        if (body.Length < GzipThreshold) return new Encoded { Body = body };
        var gz = new MemoryStream(body.Length / 4 + 64);
        // The GZipStream must be disposed before ToArray so its final block and trailer are
        // written. leaveOpen keeps gz readable.
        using (var g = new System.IO.Compression.GZipStream(gz, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
            g.Write(body, 0, body.Length);
        return new Encoded { Body = gz.ToArray(), Gzip = true };
    }

    private async Task<Outcome> SendOnceAsync(Encoded enc, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Config.Url);
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Config.ApiKey);
            req.Headers.TryAddWithoutValidation("User-Agent", SdkName + "/" + SdkVersion);
            var content = new ByteArrayContent(enc.Body);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            if (enc.Gzip) content.Headers.ContentEncoding.Add("gzip");
            req.Content = content;

            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The per-attempt timeout comes from this linked source because HttpClient.Timeout is
            // infinite.
            attempt.CancelAfter(Config.RequestTimeoutMs);
            // Only the headers are awaited here. ReadMessageAsync then reads at most 4096 bytes of
            // an error body.
            using var resp = await _http!.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, attempt.Token)
                .ConfigureAwait(false);
            var status = (int)resp.StatusCode;
            if (status is >= 200 and < 300)
                return new Outcome { Kind = Kind.Ok, Status = status };

            var msg = await ReadMessageAsync(resp, attempt.Token).ConfigureAwait(false);
            var retryAfter = ParseRetryAfter(resp);
            return Classify(status, msg, retryAfter);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // host shutdown: let the worker loop exit
        }
        catch (OperationCanceledException)
        {
            return new Outcome { Kind = Kind.Retry, Message = "request timed out" };
        }
        catch (Exception e)
        {
            return new Outcome { Kind = Kind.Retry, Message = "network error: " + e.GetType().Name };
        }
    }

    private Outcome Classify(int status, string msg, TimeSpan? retryAfter)
    {
        msg = Scrub(msg);
        var o = new Outcome { Status = status, Message = msg, RetryAfter = retryAfter };
        // 401 and 403 pause deliveries, 413 splits the batch, and 408, 425, 429 and all 5xx retry.
        // Every other non-2xx status, including 3xx, is permanent.
        o.Kind = (status is 401 or 403) ? Kind.Auth
               : status == 413 ? Kind.TooLarge
               : status is 429 or 408 or 425 || status >= 500 ? Kind.Retry
               : Kind.Permanent;
        return o;
    }

    private TimeSpan? ParseRetryAfter(HttpResponseMessage resp)
    {
        try
        {
            var h = resp.Headers.RetryAfter;
            if (h is null) return null;
            // A negative delta or a past date becomes zero, so the retry happens immediately.
            if (h.Delta is { } d) return d < TimeSpan.Zero ? TimeSpan.Zero : d;
            if (h.Date is { } date)
            {
                var untilDate = date - _h.UtcNow();
                return untilDate < TimeSpan.Zero ? TimeSpan.Zero : untilDate;
            }
            return null;
        }
        catch { return null; }
    }

    /// <summary>Reads the response body (for diagnostics) without buffering unbounded error pages.</summary>
    private static async Task<string> ReadMessageAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            using var s = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
            var buf = new byte[4096];
            int n = 0, r;
            // Reads until 4096 bytes are buffered or the stream ends. Larger error pages are
            // truncated.
            while (n < buf.Length && (r = await s.ReadAsync(buf, n, buf.Length - n, ct).ConfigureAwait(false)) > 0)
                n += r;
            var body = System.Text.Encoding.UTF8.GetString(buf, 0, n);
            return ExtractMessage(body, (int)resp.StatusCode);
        }
        catch (OperationCanceledException) { throw; }
        catch { return "HTTP " + (int)resp.StatusCode; }
    }

    /// <summary>
    /// Pulls the gateway's message out of a JSON error body by its first "message" key,
    /// bounded and scrubbed by callers. Anything else falls back to the trimmed raw body,
    /// which is itself bounded.
    /// </summary>
    internal static string ExtractMessage(string body, int status)
    {
        if (string.IsNullOrWhiteSpace(body)) return "HTTP " + status;
        int i = body.IndexOf("\"message\"", StringComparison.Ordinal);
        if (i >= 0)
        {
            // An offset of 9 skips the quoted key "message", which is 9 characters including its
            // quotes.
            int colon = body.IndexOf(':', i + 9);
            int q1 = colon < 0 ? -1 : body.IndexOf('"', colon + 1);
            if (q1 >= 0)
            {
                var sb = new System.Text.StringBuilder();
                // The message is cut at 300 characters, and the raw-body fallback below at 200.
                for (int j = q1 + 1; j < body.Length && sb.Length < 300; j++)
                {
                    char c = body[j];
                    if (c == '"') return sb.ToString();
                    if (c == '\\' && j + 1 < body.Length)
                    {
                        char e = body[++j];
                        // Escapes are not decoded: \n and \t become a space, and any other escaped
                        // character is kept as is, for example \" becomes ".
                        sb.Append(e == 'n' || e == 't' ? ' ' : e); // message-grade: escapes collapse to space/char
                        continue;
                    }
                    sb.Append(c);
                }
                return sb.ToString();
            }
        }
        var trimmed = body.Trim();
        return trimmed.Length <= 200 ? trimmed : trimmed[..200];
    }

    // ------------------------------------------------------------ plumbing --

    /// <summary>
    /// Builds the once-per-client OTLP resourceLogs JSON envelope up to and including the
    /// logRecords opening bracket, and returns it as prefix/suffix so the worker can assemble
    /// each batch's single envelope by concatenating already-encoded records.
    /// </summary>
    private (byte[] prefix, byte[] suffix) BuildEnvelope()
    {
        var resource = new List<KeyValuePair<string, object?>> { new("service.name", Config.Service) };
        if (Config.Environment is not null) resource.Add(new("deployment.environment.name", Config.Environment));
        if (Config.Version is not null) resource.Add(new("service.version", Config.Version));
        foreach (var kv in Config.Resource)
        {
            // Configured resource attributes replace the built-in ones by key, so service.name can
            // be overridden, and keys that are not yet present are appended.
            var i = resource.FindIndex(x => x.Key == kv.Key);
            if (i >= 0) resource[i] = kv; else resource.Add(kv);
        }

        var b = new Internal.JsonBuf(512);
        b.Ascii("{\"resourceLogs\":[{\"resource\":{\"attributes\":[");
        var sink = new Internal.AttrSink();
        sink.Begin(b, Config.RedactKeys);
        foreach (var kv in resource) sink.AddTop(kv.Key, kv.Value);
        sink.Finish();
        b.Ascii("]},\"scopeLogs\":[{\"scope\":{\"name\":").Str(SdkName);
        b.Ascii(",\"version\":").Str(SdkVersion);
        b.Ascii("},\"logRecords\":[");
        var prefix = b.ToArray();

        // Closes, in order, logRecords, the scopeLogs entry, scopeLogs, the resourceLogs entry,
        // resourceLogs and the root object opened by the prefix.
        var suffix = System.Text.Encoding.ASCII.GetBytes("]}]}]}");
        return (prefix, suffix);
    }

    private struct Entry
    {
        public byte[] Data;
        public long Ticks;
    }

    private sealed class Encoded
    {
        public byte[] Body = Array.Empty<byte>();
        public bool Gzip;
    }

    private enum Kind { Ok, Permanent, Auth, TooLarge, Retry }

    private struct Outcome
    {
        public Kind Kind;
        public int Status;
        public TimeSpan? RetryAfter;
        public string? Message;
    }
}
