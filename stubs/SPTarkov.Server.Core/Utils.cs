// Stand-in for the game server's library: only what the mod uses, not the real server.
using System.Reflection;
using System.Text.Json;
using SPTarkov.DI.Annotations;

namespace SPTarkov.Server.Core.Utils
{
    /// <summary>
    /// Reads request bodies and writes replies, with System.Text.Json's default options.
    /// </summary>
    [Injectable(InjectionType.Singleton)]
    public class JsonUtil
    {
        public object? Deserialize(string json, Type type) => JsonSerializer.Deserialize(json, type);

        public string Serialize(object? value) => JsonSerializer.Serialize(value);
    }
}

namespace SPTarkov.Server.Core.Models.Utils
{
    /// <summary>
    /// Marks a type a request body is read into.
    /// </summary>
    public interface IRequestData;

    public interface ISptLogger<T>
    {
        void Info(string data);
        void Warning(string data);
        void Error(string data);
    }

    /// <summary>
    /// Writes each line to the console, with its level and the category's name.
    /// </summary>
    public class SptLogger<T> : ISptLogger<T>
    {
        public void Info(string data) => Write("Info", data);
        public void Warning(string data) => Write("Warning", data);
        public void Error(string data) => Write("Error", data);

        private static void Write(string level, string data) =>
            Console.WriteLine($"[{level}] {typeof(T).Name}: {data}");
    }
}

namespace SPTarkov.Server.Core.Models.Common
{
    /// <summary>
    /// A session id.
    /// </summary>
    public readonly record struct MongoId(string Id);
}

namespace SPTarkov.Server.Core.Models.Eft.Common
{
    /// <summary>
    /// The request type of body-less routes.
    /// </summary>
    public record EmptyRequestData : SPTarkov.Server.Core.Models.Utils.IRequestData;
}

namespace SPTarkov.Server.Core.Helpers
{
    [Injectable(InjectionType.Singleton)]
    public class ModHelper
    {
        /// <summary>
        /// The folder that holds the mod's dll.
        /// </summary>
        public string GetAbsolutePathToModFolder(Assembly modAssembly) =>
            Path.GetDirectoryName(modAssembly.Location)!;
    }
}
