using SPTarkov.DI.Annotations;
using SPTarkov.Server.Core.DI;

namespace Moar.Server;

/// <summary>
/// Builds the waves for the first raid when the server starts. The highest priority runs it last,
/// after the database is loaded.
/// </summary>
[Injectable(InjectionType.Singleton, null, int.MaxValue)]
public class MoarOnLoad : IOnLoad
{
    private readonly MoarSpawnService _spawnService;

    public MoarOnLoad(MoarSpawnService spawnService)
    {
        _spawnService = spawnService;
    }

    public Task OnLoad()
    {
        _spawnService.BuildWaves();
        return Task.CompletedTask;
    }
}
