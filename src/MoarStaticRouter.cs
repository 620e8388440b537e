/*
 * Registers ten fixed server routes, each taking a path from MoarRoutes and passing the request to
 * the matching MoarRouterCallbacks handler.
 */
using SPTarkov.DI.Annotations;
using SPTarkov.Server.Core.DI;
using SPTarkov.Server.Core.Models.Eft.Common;
using SPTarkov.Server.Core.Utils;

namespace Moar.Server;

/// <summary>
/// Scoped injection, so the route table is built whenever the container resolves this router.
/// </summary>
[Injectable(InjectionType.Scoped)]
public class MoarStaticRouter : StaticRouter
{
    /// <summary>
    /// Each RouteAction is typed with the request class its handler receives. Routes without a body
    /// use EmptyRequestData, and the add and delete spawn routes share AddSpawnRequest. Every
    /// lambda awaits its callback and passes on url, info, sessionId and output unchanged, so the
    /// handler's result is the route's result.
    /// </summary>
    public MoarStaticRouter(JsonUtil jsonUtil, MoarRouterCallbacks callbacks)
        : base(
            jsonUtil,
            [
                new RouteAction<EmptyRequestData>(
                    MoarRoutes.ClientMatchLocalEnd,
                    async (url, info, sessionId, output) =>
                        await callbacks.HandleClientMatchLocalEnd(url, info, sessionId, output)),
                new RouteAction<AddSpawnRequest>(
                    MoarRoutes.AddBotSpawn,
                    async (url, info, sessionId, output) =>
                        await callbacks.HandleAddBotSpawn(url, info, sessionId, output)),
                new RouteAction<AddSpawnRequest>(
                    MoarRoutes.DeleteBotSpawn,
                    async (url, info, sessionId, output) =>
                        await callbacks.HandleDeleteBotSpawn(url, info, sessionId, output)),
                new RouteAction<EmptyRequestData>(
                    MoarRoutes.CurrentPreset,
                    async (url, info, sessionId, output) =>
                        await callbacks.HandleGetCurrentPreset(url, info, sessionId, output)),
                new RouteAction<EmptyRequestData>(
                    MoarRoutes.AnnouncePreset,
                    async (url, info, sessionId, output) =>
                        await callbacks.HandleAnnouncePreset(url, info, sessionId, output)),
                new RouteAction<EmptyRequestData>(
                    MoarRoutes.GetDefaultConfig,
                    async (url, info, sessionId, output) =>
                        await callbacks.HandleGetDefaultConfig(url, info, sessionId, output)),
                new RouteAction<EmptyRequestData>(
                    MoarRoutes.GetServerConfigWithOverrides,
                    async (url, info, sessionId, output) =>
                        await callbacks.HandleGetServerConfigWithOverrides(url, info, sessionId, output)),
                new RouteAction<EmptyRequestData>(
                    MoarRoutes.GetPresets,
                    async (url, info, sessionId, output) =>
                        await callbacks.HandleGetPresets(url, info, sessionId, output)),
                new RouteAction<SetOverrideConfigRequest>(
                    MoarRoutes.SetOverrideConfig,
                    async (url, info, sessionId, output) =>
                        await callbacks.HandleSetOverrideConfig(url, info, sessionId, output)),
                new RouteAction<SetPresetRequest>(
                    MoarRoutes.SetPreset,
                    async (url, info, sessionId, output) =>
                        await callbacks.HandleSetPreset(url, info, sessionId, output)),
            ])
    {
    }
}
