// Stand-in for the game server's library: only what the mod uses, not the real server. Its data is
// the small made-up database and configs in data/, next to this dll.
using System.Text.Json;
using SPTarkov.DI.Annotations;
using SPTarkov.Server.Core.Models.Spt.Server;

namespace SPTarkov.Server.Core.Servers;

/// <summary>
/// Holds the database tables, loaded once from data/database.json.
/// </summary>
[Injectable(InjectionType.Singleton)]
public class DatabaseServer
{
    private DatabaseTables? _tables;

    public DatabaseTables GetTables() => _tables ??= StandInData.Load<DatabaseTables>("database.json");
}

/// <summary>
/// Holds one instance of each config, loaded on first use from data/configs/(type name).json.
/// </summary>
[Injectable(InjectionType.Singleton)]
public class ConfigServer
{
    private readonly Dictionary<Type, object> _configs = new();

    public T GetConfig<T>() where T : class
    {
        if (!_configs.TryGetValue(typeof(T), out var config))
            _configs[typeof(T)] = config = StandInData.Load<T>(Path.Combine("configs", typeof(T).Name + ".json"));
        return (T)config;
    }
}

internal static class StandInData
{
    public static T Load<T>(string relativePath)
    {
        var folder = Path.GetDirectoryName(typeof(StandInData).Assembly.Location)!;
        var json = File.ReadAllText(Path.Combine(folder, "data", relativePath));
        return JsonSerializer.Deserialize<T>(json)!;
    }
}
