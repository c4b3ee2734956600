using IxleTec.Server;
using Microsoft.AspNetCore.Builder;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxleTec.Tests;

/// <summary>
/// The alert server stand-in on a free loopback port, with its data fresh from data.json.
/// </summary>
public sealed class AlertServerFixture : IAsyncLifetime
{
    private readonly WebApplication _app = AlertServer.Create(["--urls", "http://127.0.0.1:0"]);

    public string Url { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        await _app.StartAsync();
        Url = _app.Urls.First() + "/";
        Environment.SetEnvironmentVariable("IXLETEC_SERVER_URL", Url);
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();
}
