/*
 * Checks the OTLP resource attributes of a sent request. service.name, deployment.environment.name
 * and service.version come from options first. When the options are blank, they come from
 * IXNETO_SERVICE, IXNETO_ENVIRONMENT and IXNETO_SERVICE_VERSION instead. Entries in
 * `options.Resource` override these values, and extra keys such as host.name are appended after
 * them.
 */
using System.Text.Json;

namespace Ixneto.Tests;

public class EnvelopeTests
{
    [Theory]
    [InlineData("options", "service.name=svc,deployment.environment.name=prod,service.version=1.2")]
    [InlineData("environment", "service.name=env-svc,deployment.environment.name=env-prod,service.version=env-1")]
    [InlineData("resource", "service.name=svc,deployment.environment.name=prod,service.version=9,host.name=h1")]
    public void ResourceCarriesServiceEnvironmentAndVersion(string source, string expected)
    {
        var gw = new Gateway();
        // Blank strings count as unset, so this case takes all three values from the environment.
        var options = source == "environment"
            ? new IxnetoOptions { Service = " ", Environment = "" }
            : new IxnetoOptions { Service = "svc", Environment = "prod", Version = "1.2" };
        if (source == "resource")
        {
            options.Resource["service.version"] = "9";
            options.Resource["host.name"] = "h1";
        }
        var env = new Dictionary<string, string>
        {
            ["IXNETO_INGEST_KEY"] = "k", ["IXNETO_ENDPOINT"] = "http://localhost:4318",
            ["IXNETO_SERVICE"] = "env-svc", ["IXNETO_ENVIRONMENT"] = "env-prod", ["IXNETO_SERVICE_VERSION"] = "env-1",
        };
        using var client = gw.Client(options, env);
        client.Info("x");
        Assert.True(client.Flush());

        // Each value is read as stringValue, so the test also requires every resource attribute to
        // be a string.
        var resource = JsonDocument.Parse(gw.Requests[0].Body).RootElement.GetProperty("resourceLogs")[0].GetProperty("resource");
        var pairs = resource.GetProperty("attributes").EnumerateArray()
            .Select(a => a.GetProperty("key").GetString() + "=" + a.GetProperty("value").GetProperty("stringValue").GetString());
        Assert.Equal(expected, string.Join(",", pairs));
    }
}
