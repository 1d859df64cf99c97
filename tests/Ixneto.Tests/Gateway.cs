using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Ixneto.Internal;

namespace Ixneto.Tests;

/// <summary>
/// Recording HttpMessageHandler: keeps every request the client sends and answers with
/// <see cref="Respond"/> (request index, body), 200 when it gives null, or never when it hangs.
/// </summary>
internal sealed class Gateway : HttpMessageHandler
{
    public readonly List<(HttpRequestMessage Request, string Body, bool Gzip)> Requests = new();
    public Func<int, string, HttpResponseMessage?> Respond = (_, _) => null;
    public bool Hang;

    public static HttpResponseMessage Status(int code, string body = "") =>
        new((HttpStatusCode)code) { Content = new StringContent(body) };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var raw = await request.Content!.ReadAsByteArrayAsync(ct);
        var gzip = request.Content.Headers.ContentEncoding.Contains("gzip");
        if (gzip) raw = new GZipStream(new MemoryStream(raw), CompressionMode.Decompress).ReadAllBytes();
        var body = Encoding.UTF8.GetString(raw);
        int index;
        lock (Requests)
        {
            index = Requests.Count;
            Requests.Add((request, body, gzip));
        }
        if (Hang) await Task.Delay(Timeout.Infinite, ct);
        return Respond(index, body) ?? new HttpResponseMessage(HttpStatusCode.OK);
    }

    /// <summary>Log records of every request, in sending order.</summary>
    public List<JsonElement> Records()
    {
        lock (Requests)
            return Requests.SelectMany(r => JsonDocument.Parse(r.Body).RootElement
                .GetProperty("resourceLogs")[0].GetProperty("scopeLogs")[0].GetProperty("logRecords")
                .EnumerateArray()).ToList();
    }

    /// <summary>Number of log records in each request, in sending order.</summary>
    public IEnumerable<int> RecordCounts() => Requests.Select(r => r.Body.Split("\"severityNumber\"").Length - 1);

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

/// <summary>
/// An HttpListener on a free port of 127.0.0.1 that records each request's path and one header,
/// and answers 200.
/// </summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public readonly List<(string Path, string? Header)> Seen = new();
    public readonly string Url;

    public LocalServer(string header)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var ctx = await _listener.GetContextAsync();
                lock (Seen) Seen.Add((ctx.Request.Url!.AbsolutePath, ctx.Request.Headers[header]));
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}

/// <summary>
/// A TLS server on a free port of 127.0.0.1 whose certificate is issued by an intermediate under
/// a fresh root; the handshake sends the intermediate, and only the root is written to
/// <see cref="RootPem"/>. Answers each request with 200 and counts it.
/// </summary>
internal sealed class TlsServer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    public readonly string RootPem = Path.GetTempFileName();
    public readonly string Url;
    public int Served;

    public TlsServer()
    {
        var root = Cert("root", null);
        var intermediate = Cert("intermediate", root);
        var context = SslStreamCertificateContext.Create(Cert(null, intermediate), new X509Certificate2Collection(intermediate), offline: true);
        File.WriteAllText(RootPem, root.ExportCertificatePem());
        _listener.Start();
        Url = "https://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var tcp = await _listener.AcceptTcpClientAsync();
                try
                {
                    using var tls = new SslStream(tcp.GetStream());
                    await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificateContext = context });
                    var head = "";
                    while (!head.EndsWith("\r\n\r\n")) head += (char)tls.ReadByte();
                    var length = int.Parse(head.Split("Content-Length: ")[1].Split('\r')[0]);
                    await tls.ReadExactlyAsync(new byte[length]);
                    Interlocked.Increment(ref Served);
                    await tls.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
                }
                catch (Exception) { }
            }
        });
    }

    /// <summary>A CA certificate named <paramref name="ca"/>, or with a null name the server's own
    /// for 127.0.0.1, signed by <paramref name="issuer"/> or self-signed.</summary>
    private static X509Certificate2 Cert(string? ca, X509Certificate2? issuer)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + (ca ?? "127.0.0.1"), key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(ca != null, false, 0, true));
        if (ca == null)
        {
            var san = new SubjectAlternativeNameBuilder();
            san.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(san.Build());
        }
        var from = DateTimeOffset.UtcNow.AddDays(-1);
        return issuer == null
            ? request.CreateSelfSigned(from, from.AddDays(30))
            : request.Create(issuer, from, from.AddDays(30), RandomNumberGenerator.GetBytes(8)).CopyWithPrivateKey(key);
    }

    public void Dispose()
    {
        _listener.Stop();
        File.Delete(RootPem);
    }
}

internal static class Json
{
    /// <summary>Attributes of a record or resource as key to the AnyValue's single member.</summary>
    public static Dictionary<string, JsonElement> Attrs(this JsonElement e)
    {
        var d = new Dictionary<string, JsonElement>();
        foreach (var a in e.GetProperty("attributes").EnumerateArray())
            d[a.GetProperty("key").GetString()!] = a.GetProperty("value").EnumerateObject().First().Value;
        return d;
    }

    public static string Body(this JsonElement record) => record.GetProperty("body").GetProperty("stringValue").GetString()!;

    public static byte[] ReadAllBytes(this Stream s)
    {
        var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }
}
