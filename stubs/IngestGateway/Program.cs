// Stand-in for the ingestion gateway, which can't be had here. It accepts what IxnetoClient
// sends (POST /v1/logs, bearer ingest key, OTLP logs JSON, gzip from 1024 bytes) and prints
// the records it receives. Not the real service.
//
// Usage: IngestGateway [port=4318] [ingest key] [largest body in bytes]
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;

var port = args.Length > 0 ? int.Parse(args[0]) : 4318;
var key = args.Length > 1 ? args[1] : "";
long? maxBody = args.Length > 2 ? long.Parse(args[2]) : null;

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"gateway: listening on http://127.0.0.1:{port}");
var resourcePrinted = false;

while (true)
{
    var ctx = await listener.GetContextAsync();
    int status;
    string? message;
    // A body that is not JSON, or not shaped like OTLP logs, is refused rather than ending the stand-in.
    try { (status, message) = Handle(ctx.Request); }
    catch (Exception e) when (e is JsonException or InvalidOperationException or KeyNotFoundException or InvalidDataException)
    { (status, message) = (400, "body is not OTLP logs JSON: " + e.Message); }
    ctx.Response.StatusCode = status;
    if (message != null)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { message }));
        ctx.Response.ContentType = "application/json";
        ctx.Response.OutputStream.Write(bytes);
    }
    ctx.Response.Close();
}

(int, string?) Handle(HttpListenerRequest req)
{
    if (req.HttpMethod != "POST" || req.Url!.AbsolutePath != "/v1/logs") return (404, "not found");
    if (req.Headers["Authorization"] != "Bearer " + key) return (401, "invalid ingest key");

    var body = new MemoryStream();
    if (req.Headers["Content-Encoding"] == "gzip")
        new GZipStream(req.InputStream, CompressionMode.Decompress).CopyTo(body);
    else
        req.InputStream.CopyTo(body);
    if (maxBody is { } max && body.Length > max) return (413, "request body too large");

    var root = JsonDocument.Parse(body.ToArray()).RootElement;
    if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("resourceLogs", out var resourceLogs))
        return (400, "body has no resourceLogs");

    foreach (var rl in resourceLogs.EnumerateArray())
    {
        if (!resourcePrinted && rl.TryGetProperty("resource", out var resource))
        {
            Console.WriteLine("gateway: resource " + Attributes(resource));
            resourcePrinted = true;
        }
        foreach (var sl in rl.GetProperty("scopeLogs").EnumerateArray())
        foreach (var rec in sl.GetProperty("logRecords").EnumerateArray())
        {
            var line = new StringBuilder("gateway: ");
            line.Append(rec.TryGetProperty("severityText", out var sev) ? sev.GetString() : "?");
            line.Append(' ').Append(rec.TryGetProperty("body", out var b) ? Text(b) : "");
            line.Append(' ').Append(Attributes(rec));
            if (rec.TryGetProperty("traceId", out var t)) line.Append(" traceId=").Append(t.GetString());
            if (rec.TryGetProperty("spanId", out var s)) line.Append(" spanId=").Append(s.GetString());
            Console.WriteLine(line);
        }
    }
    return (200, null);
}

static string Attributes(JsonElement owner) =>
    owner.TryGetProperty("attributes", out var attrs)
        ? string.Join(" ", attrs.EnumerateArray().Select(a => a.GetProperty("key").GetString() + "=" + Text(a.GetProperty("value"))))
        : "";

// An OTLP AnyValue holds one typed member; its value is printed as text.
static string Text(JsonElement anyValue)
{
    foreach (var member in anyValue.EnumerateObject())
        return member.Value.ValueKind == JsonValueKind.String ? member.Value.GetString()! : member.Value.GetRawText();
    return "";
}
