// What an application writes: the endpoint and key come from IXNETO_ENDPOINT and
// IXNETO_INGEST_KEY, read by the library itself.
using Ixneto;

// `OnError` receives the client's diagnostics; here they are only written to the console.
var client = new IxnetoClient(new IxnetoOptions
{
    Service = "example",
    OnError = d => Console.WriteLine("example: diagnostic " + d),
});

// Nested dictionaries become dotted keys, so this password is sent as user.password, whose last
// segment the default redaction replaces with [REDACTED].
client.Info("user signed in", new Dictionary<string, object?>
{
    ["user"] = new Dictionary<string, object?> { ["name"] = "ada", ["password"] = "hunter2" },
    ["attempt"] = 2,
    ["roles"] = new List<string> { "admin", "dev" },
});

// Disposing the scope after the single `Warn` means only that record carries the correlation id.
using (IxnetoCorrelation.Begin("order-7f3a"))
    client.Warn("payment slow", new Dictionary<string, object?> { ["elapsed_ms"] = 1830.5 });

try
{
    throw new InvalidOperationException("card declined");
}
catch (Exception e)
{
    client.Error("payment failed", exception: e);
}

// Waits for queued records to be delivered or dropped and returns false if it times out, so the
// stats below account for all three records.
Console.WriteLine("example: flushed " + client.Flush());
var stats = client.GetStats();
Console.WriteLine($"example: SentRecords {stats.SentRecords}, SentBatches {stats.SentBatches}, " +
                  $"DroppedQueueFull {stats.DroppedQueueFull}, DroppedRejected {stats.DroppedRejected}, " +
                  $"DroppedRetriesExhausted {stats.DroppedRetriesExhausted}, DroppedShutdown {stats.DroppedShutdown}, " +
                  $"LastError {stats.LastError ?? "none"}");
client.Dispose();
