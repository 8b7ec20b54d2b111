using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace Tests;

/// <summary>The test's own web app behind the proxy, on a free port of localhost.</summary>
public sealed class RemoteApp : IDisposable
{
    private readonly WebApplication _app;

    /// <summary>
    /// The port is chosen before the builder exists because Url, and so UseUrls, needs it.
    /// </summary>
    public int Port { get; } = ServiceProcess.FreePort();
    public string Url => $"http://localhost:{Port}/";

    public RemoteApp(Action<WebApplication> map)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(Url);
        builder.Logging.ClearProviders();
        _app = builder.Build();
        map(_app);
        // Blocks until the app listens, so the proxy can reach it as soon as the constructor
        // returns.
        _app.StartAsync().GetAwaiter().GetResult();
    }

    /// <summary>A configuration whose one host maps localhost to this app.</summary>
    public string Configuration(string overrides = "[]", string groups = "[]", string apps = "[]", string hostOverrides = "[]")
    {
        // Each argument goes in as raw YAML flow text, so it must be a valid YAML value; "[]"
        // gives an empty list.
        return $"""
            settings:
              default:
                url: {Url}
                useOverrides: true
                cors: true
              hosts:
              - domains:
                - localhost
                host: {Url}
                overrides: {hostOverrides}
            overrides: {overrides}
            groups: {groups}
            apps: {apps}
            """;
    }

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
    }
}
