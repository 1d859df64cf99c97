using System.Net;
using System.Net.Sockets;

namespace Ixneto.Tests;

public class CorrelationHandlerTests
{
    [Fact]
    public async Task CopiesTheScopeIdOntoOutboundRequests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var url = $"http://127.0.0.1:{port}/x";
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var seen = new List<string?>();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                lock (seen) seen.Add(ctx.Request.Headers["X-Correlation-Id"]);
                ctx.Response.Close();
            }
        });

        using var http = new HttpClient(new IxnetoCorrelationHandler());
        using (IxnetoCorrelation.Begin("abc"))
        {
            (await http.PostAsync(url, new StringContent("{}"))).EnsureSuccessStatusCode();
            var own = new HttpRequestMessage(HttpMethod.Get, url);
            own.Headers.Add("X-Correlation-Id", "mine");
            (await http.SendAsync(own)).EnsureSuccessStatusCode();
        }
        (await http.GetAsync(url)).EnsureSuccessStatusCode();

        Assert.Equal(new[] { "abc", "mine", null }, seen);
    }
}
