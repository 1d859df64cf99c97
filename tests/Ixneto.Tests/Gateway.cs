using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using Ixneto.Internal;

namespace Ixneto.Tests;

/// <summary>
/// Recording HttpMessageHandler: keeps every request the client sends and answers with the
/// scripted replies in order, then 200.
/// </summary>
internal sealed class Gateway : HttpMessageHandler
{
    public readonly List<(HttpRequestMessage Request, string Body)> Requests = new();
    public readonly Queue<Func<HttpResponseMessage>> Replies = new();

    public static Func<HttpResponseMessage> Status(int code, string body = "") =>
        () => new HttpResponseMessage((HttpStatusCode)code) { Content = new StringContent(body) };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var raw = await request.Content!.ReadAsByteArrayAsync(ct);
        if (request.Content.Headers.ContentEncoding.Contains("gzip"))
            raw = new GZipStream(new MemoryStream(raw), CompressionMode.Decompress).ReadAllBytes();
        Func<HttpResponseMessage>? reply;
        lock (Requests)
        {
            Requests.Add((request, Encoding.UTF8.GetString(raw)));
            Replies.TryDequeue(out reply);
        }
        return reply?.Invoke() ?? new HttpResponseMessage(HttpStatusCode.OK);
    }

    /// <summary>Log records of every request, in sending order.</summary>
    public List<JsonElement> Records()
    {
        lock (Requests)
            return Requests.SelectMany(r => JsonDocument.Parse(r.Body).RootElement
                .GetProperty("resourceLogs")[0].GetProperty("scopeLogs")[0].GetProperty("logRecords")
                .EnumerateArray()).ToList();
    }

    /// <summary>A client wired to this gateway, with a key and a loopback endpoint unless the
    /// environment says otherwise.</summary>
    public IxnetoClient Client(IxnetoOptions options, Dictionary<string, string>? env = null, Action<Hooks>? tweak = null)
    {
        env ??= new() { ["IXNETO_INGEST_KEY"] = "test-key", ["IXNETO_ENDPOINT"] = "http://127.0.0.1:4318" };
        var hooks = new Hooks { Handler = this, RegisterProcessExit = false, GetEnv = n => env.GetValueOrDefault(n), Stderr = () => TextWriter.Null };
        tweak?.Invoke(hooks);
        return new IxnetoClient(options, hooks);
    }
}

internal static class Json
{
    /// <summary>Attributes of a record or resource as key to the AnyValue's single member.</summary>
    public static Dictionary<string, JsonElement> Attrs(this JsonElement e) =>
        e.GetProperty("attributes").EnumerateArray().ToDictionary(
            a => a.GetProperty("key").GetString()!, a => a.GetProperty("value").EnumerateObject().First().Value);

    public static string Str(this JsonElement e, string key) => e.Attrs()[key].GetString()!;

    public static byte[] ReadAllBytes(this Stream s)
    {
        var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }
}
