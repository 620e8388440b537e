// Stand-in for the game server's library (SPTarkov.DI): only what the mod uses, not the real server.
namespace SPTarkov.DI.Annotations;

/// <summary>
/// The lifetime an injectable class is registered with.
/// </summary>
public enum InjectionType
{
    Singleton,
    Scoped,
    Transient,
}

/// <summary>
/// Marks a class that the host registers in its dependency-injection container.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class InjectableAttribute(
    InjectionType injectionType = InjectionType.Scoped,
    Type? typeOverride = null,
    int typePriority = 0) : Attribute
{
    public InjectionType InjectionType { get; } = injectionType;

    /// <summary>
    /// A further type the class is registered as, when given.
    /// </summary>
    public Type? TypeOverride { get; } = typeOverride;

    /// <summary>
    /// Orders the IOnLoad calls: lower first, so int.MaxValue runs last.
    /// </summary>
    public int TypePriority { get; } = typePriority;
}
