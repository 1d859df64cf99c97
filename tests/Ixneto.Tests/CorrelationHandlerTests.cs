/*
 * Checks that `IxnetoCorrelationHandler` copies the active scope's id into X-Correlation-Id,
 * leaves a header the caller already set, and adds nothing outside a scope; `LocalServer` records
 * each header in arrival order.
 */
namespace Ixneto.Tests;

public class CorrelationHandlerTests
{
    [Fact]
    public async Task CopiesTheScopeIdOntoOutboundRequests()
    {
        using var server = new LocalServer("X-Correlation-Id");
        var url = server.Url + "/x";
        using var http = new HttpClient(new IxnetoCorrelationHandler());
        using (IxnetoCorrelation.Begin("abc"))
        {
            (await http.PostAsync(url, new StringContent("{}"))).EnsureSuccessStatusCode();
            var own = new HttpRequestMessage(HttpMethod.Get, url);
            own.Headers.Add("X-Correlation-Id", "mine");
            (await http.SendAsync(own)).EnsureSuccessStatusCode();
        }
        (await http.GetAsync(url)).EnsureSuccessStatusCode();

        Assert.Equal(new[] { "abc", "mine", null }, server.Seen.Select(s => s.Header));
    }
}
