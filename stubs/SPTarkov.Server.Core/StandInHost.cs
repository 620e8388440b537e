// Stand-in for the game server's host part: joins the injectable classes, loads, and answers HTTP,
// that much and no more. It lives in the stand-in library so that the tests join the classes the
// same way the stand-in server program (stubs/SPTarkov.Server) does.
using System.Net;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using SPTarkov.DI.Annotations;
using SPTarkov.Server.Core.DI;
using SPTarkov.Server.Core.Models.Common;
using SPTarkov.Server.Core.Models.Utils;
using SPTarkov.Server.Core.Servers;
using SPTarkov.Server.Core.Utils;

namespace SPTarkov.Server.Core;

public static class StandInHost
{
    /// <summary>
    /// Registers each [Injectable] class of the assemblies with its InjectionType's lifetime, as
    /// itself and as the StaticRouter, IOnLoad or type override it derives from.
    /// </summary>
    public static ServiceProvider Join(params Assembly[] assemblies)
    {
        IServiceCollection services = new ServiceCollection();
        services.AddSingleton(typeof(ISptLogger<>), typeof(SptLogger<>));
        foreach (var type in assemblies.SelectMany(a => a.GetTypes()))
        {
            var injectable = type.GetCustomAttribute<InjectableAttribute>();
            if (injectable == null || type.IsAbstract)
                continue;

            var lifetime = injectable.InjectionType switch
            {
                InjectionType.Singleton => ServiceLifetime.Singleton,
                InjectionType.Scoped => ServiceLifetime.Scoped,
                _ => ServiceLifetime.Transient,
            };
            services.Add(new ServiceDescriptor(type, type, lifetime));
            foreach (var asType in new[] { typeof(StaticRouter), typeof(IOnLoad), injectable.TypeOverride })
            {
                if (asType != null && asType != type && asType.IsAssignableFrom(type))
                    services.Add(new ServiceDescriptor(asType, sp => sp.GetRequiredService(type), lifetime));
            }
        }

        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Loads the database, then calls each IOnLoad once, in priority order.
    /// </summary>
    public static async Task Load(IServiceProvider provider)
    {
        provider.GetRequiredService<DatabaseServer>().GetTables();
        var onLoads = provider.GetServices<IOnLoad>()
            .OrderBy(o => o.GetType().GetCustomAttribute<InjectableAttribute>()?.TypePriority ?? 0);
        foreach (var onLoad in onLoads)
            await onLoad.OnLoad();
    }

    /// <summary>
    /// Answers one request. "/client/locations", the route the game client reads map data from,
    /// gives the tables' locations as JSON. Any other URL goes to each static route that has it, in
    /// turn, with the previous result as output; the last result is the reply, null where no route
    /// has the URL.
    /// </summary>
    public static async Task<string?> Handle(IServiceProvider provider, string url, string body)
    {
        var jsonUtil = provider.GetRequiredService<JsonUtil>();
        if (url == "/client/locations")
            return jsonUtil.Serialize(provider.GetRequiredService<DatabaseServer>().GetTables().Locations);

        using var scope = provider.CreateScope();
        var sessionId = new MongoId(Guid.NewGuid().ToString("N"));
        string? output = null;
        foreach (var router in scope.ServiceProvider.GetServices<StaticRouter>().Where(r => r.CanHandle(url)))
            output = await router.HandleRoute(url, body, sessionId, output ?? "");
        return output;
    }

    /// <summary>
    /// Answers HTTP on 127.0.0.1 at the port, one request at a time, until cancelled.
    /// </summary>
    public static async Task Serve(IServiceProvider provider, int port, CancellationToken cancellation)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        await using var stop = cancellation.Register(listener.Stop);
        while (!cancellation.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (cancellation.IsCancellationRequested)
            {
                break;
            }

            try
            {
                using var reader = new StreamReader(context.Request.InputStream);
                var reply = await Handle(provider, context.Request.Url!.AbsolutePath, await reader.ReadToEndAsync());
                context.Response.StatusCode = reply == null ? 404 : 200;
                var bytes = Encoding.UTF8.GetBytes(reply ?? "no route for " + context.Request.Url.AbsolutePath);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                // A failed request is logged and the server goes on.
                Console.WriteLine($"[Error] {context.Request.Url}: {ex.Message}");
            }
        }
    }
}
