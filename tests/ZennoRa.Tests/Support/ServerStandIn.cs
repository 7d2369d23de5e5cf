using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using ZennoRa.StubServer;

namespace ZennoRa.Tests.Support;

/// <summary>The server stand-in, started in this process on a free loopback port from its seed file.</summary>
public sealed class ServerStandIn : IAsyncDisposable
{
    public WebApplication App { get; private set; }

    public string Url { get; private set; }

    public readonly HttpClient Client = new();

    public static async Task<ServerStandIn> StartAsync()
    {
        var app = StubServerHost.Create(new[] { "--urls", "http://127.0.0.1:0" });
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        return new ServerStandIn { App = app, Url = address.TrimEnd('/') };
    }

    /// <summary>A test hook of the server (GET /_stub/...), as text.</summary>
    public Task<string> Peek(string path) => Client.GetStringAsync(Url + path);

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
    }
}
