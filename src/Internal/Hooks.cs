/*
 * Gathers the replaceable delegates for HTTP handler, clock, randomness, delays, environment
 * lookup and error output in one place, with SharedRandom backing the default Random with one
 * generator per thread.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Ixneto.Internal;

internal sealed class Hooks
{
    public HttpMessageHandler? Handler;
    public Func<DateTimeOffset> UtcNow = () => DateTimeOffset.UtcNow;
    public Func<double> Random = SharedRandom.NextDouble;
    public Func<TimeSpan, CancellationToken, Task> Delay = (t, c) => Task.Delay(t, c);
    public Func<string, string?> GetEnv = System.Environment.GetEnvironmentVariable;
    public Func<TextWriter> Stderr = () => Console.Error;
    public bool RegisterProcessExit = true;
}

// System.Random is not thread-safe; keep one per thread (worker + user threads).
internal static class SharedRandom
{
    private static readonly Random Seed = new();
    [ThreadStatic] private static Random? _local;
    public static double NextDouble()
    {
        // Each thread's first call seeds its own Random from the shared Seed under a lock, since
        // Seed is shared. Later calls on that thread skip the lock.
        if (_local is null) { int s; lock (Seed) s = Seed.Next(); _local = new Random(s); }
        return _local.NextDouble();
    }
}
