using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using SPTarkov.Server.Core;
using SPTarkov.Server.Core.Models.Eft.Common;
using SPTarkov.Server.Core.Models.Spt.Server;
using SPTarkov.Server.Core.Servers;

// The tests share the mod's config files next to its dll, and some change them for a while.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Moar.Server.Tests;

/// <summary>
/// The stand-in server with the mod, joined and loaded as its program does, answering HTTP on a free
/// port of 127.0.0.1.
/// </summary>
internal sealed class TestServer : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _serving;
    private readonly HttpClient _client;

    public ServiceProvider Provider { get; }

    private TestServer(ServiceProvider provider)
    {
        Provider = provider;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _serving = StandInHost.Serve(provider, port, _stop.Token);
        _client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
    }

    /// <summary>
    /// Joins the stand-in's classes, the given assemblies' and the mod's, in that order; lets the
    /// test change the data; then loads.
    /// </summary>
    public static async Task<TestServer> Start(Action<DatabaseTables>? editData = null, params Assembly[] more)
    {
        var provider = StandInHost.Join([typeof(DatabaseServer).Assembly, .. more, typeof(MoarOnLoad).Assembly]);
        editData?.Invoke(provider.GetRequiredService<DatabaseServer>().GetTables());
        await StandInHost.Load(provider);
        return new TestServer(provider);
    }

    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    public Locations Locations => Get<DatabaseServer>().GetTables().Locations;

    /// <summary>
    /// Calls a route over HTTP; the body is sent as it is when a string, else as JSON.
    /// </summary>
    public async Task<string> Call(string url, object? body = null)
    {
        var content = new StringContent(body as string ?? (body == null ? "" : JsonSerializer.Serialize(body)));
        var response = await _client.PostAsync(url, content);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Sets the user's config overrides through the route, which rebuilds the waves.
    /// </summary>
    public Task Override(object overrides) => Call(MoarRoutes.SetOverrideConfig, new { overrides });

    public void Dispose()
    {
        _stop.Cancel();
        _serving.Wait();
        _client.Dispose();
        Provider.Dispose();
    }
}

/// <summary>
/// Changes one of the mod's config files next to its dll for a test, and puts it back on dispose.
/// </summary>
internal sealed class ConfigFile : IDisposable
{
    private readonly string _original;

    public string Path { get; }

    public ConfigFile(string relativePath, Action<JsonNode>? edit = null)
    {
        Path = System.IO.Path.Combine(AppContext.BaseDirectory, "config", relativePath);
        _original = File.ReadAllText(Path);
        var node = JsonNode.Parse(_original)!;
        edit?.Invoke(node);
        File.WriteAllText(Path, node.ToJsonString());
    }

    public JsonNode Read() => JsonNode.Parse(File.ReadAllText(Path))!;

    public void Dispose() => File.WriteAllText(Path, _original);
}
