/*
 * Shared test helpers: one catalog server on a free loopback port, a request logger and a progress
 * collector. Parallel runs are off, so tests sharing the server or UiText's language never
 * overlap.
 */
using Belnonex.Installation;
using Belnonex.Stubs;
using Microsoft.AspNetCore.Builder;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Belnonex.Tests;

/// <summary>The catalog server stand-in, started once on a free loopback port.</summary>
public sealed class Server : IAsyncLifetime
{
    WebApplication? app;
    public Uri Catalog { get; private set; } = null!;
    /// <summary>
    /// Port 0 lets the system pick; Urls then holds the port actually bound.
    /// </summary>
    public async Task InitializeAsync() { app = await CatalogServer.StartAsync(0); Catalog = new(app.Urls.First() + "/catalog.json"); }
    public async Task DisposeAsync() => await app!.DisposeAsync();
    /// <summary>
    /// Loads the catalog anew on each call, so a test may change the returned Game freely.
    /// </summary>
    public async Task<Game> Game(string id) => (await new Installer(Installer.CreateHttp()).LoadAsync(Catalog, default)).Games.Single(g => g.Id == id);
    public static string Temp() => Directory.CreateTempSubdirectory("belnonex-test-").FullName;
}

/// <summary>Records each request as "path range status".</summary>
sealed class Recorder() : DelegatingHandler(new SocketsHttpHandler())
{
    public readonly List<string> Seen = [];
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var response = await base.SendAsync(request, ct);
        // Logged after the response, as in "/pandaria-1.zip bytes=100- 206"; a request without
        // Range leaves that field empty.
        Seen.Add($"{request.RequestUri!.AbsolutePath} {request.Headers.Range} {(int)response.StatusCode}");
        return response;
    }
}

/// <summary>Keeps every report in order, on the reporting thread.</summary>
sealed class Reports(Action<InstallProgress>? onReport = null) : List<InstallProgress>, IProgress<InstallProgress>
{
    public void Report(InstallProgress value) { Add(value); onReport?.Invoke(value); }
}
