// Stand-in for the game server's library: only what the mod uses, not the real server.
using SPTarkov.Server.Core.Models.Common;
using SPTarkov.Server.Core.Models.Utils;
using SPTarkov.Server.Core.Utils;

namespace SPTarkov.Server.Core.DI;

/// <summary>
/// One URL and what answers it; the generic subclass sets the type the request body is read into.
/// </summary>
public abstract class RouteAction(string url)
{
    public string Url { get; } = url;

    public abstract Type RequestType { get; }

    public abstract ValueTask<string> Run(string url, IRequestData info, MongoId sessionId, string output);
}

public class RouteAction<T>(string url, Func<string, T, MongoId, string, ValueTask<string>> action)
    : RouteAction(url) where T : IRequestData
{
    public override Type RequestType => typeof(T);

    public override ValueTask<string> Run(string url, IRequestData info, MongoId sessionId, string output) =>
        action(url, (T)info, sessionId, output);
}

/// <summary>
/// A set of fixed URLs. The host hands a request to every router that has its URL.
/// </summary>
public abstract class StaticRouter(JsonUtil jsonUtil, List<RouteAction> routes)
{
    public bool CanHandle(string url) => routes.Any(r => r.Url == url);

    /// <summary>
    /// Runs each route of the URL in turn, the body read into its request type (an empty body
    /// gives a new instance) and the previous result handed on as output.
    /// </summary>
    public async ValueTask<string> HandleRoute(string url, string body, MongoId sessionId, string output)
    {
        foreach (var route in routes.Where(r => r.Url == url))
        {
            var info = string.IsNullOrWhiteSpace(body)
                ? Activator.CreateInstance(route.RequestType)
                : jsonUtil.Deserialize(body, route.RequestType);
            output = await route.Run(url, (IRequestData)info!, sessionId, output);
        }

        return output;
    }
}

/// <summary>
/// Called by the host at start, after the database is loaded, in priority order.
/// </summary>
public interface IOnLoad
{
    Task OnLoad();
}
