using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync;

[PublicAPI]
internal abstract class OwnConfigEntryBase
{
    /// <summary>
    /// Non-null means local assignments are stored here instead of in the config.
    /// </summary>
    public object? LocalBaseValue;
    public abstract ConfigEntryBase BaseConfig { get; }
    
    public bool SynchronizedConfig = true;
}
