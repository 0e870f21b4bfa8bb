using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync;

[PublicAPI]
internal class SyncedConfigEntry<T> : OwnConfigEntryBase
{
    public readonly ConfigEntry<T> SourceConfig;

    public SyncedConfigEntry(ConfigEntry<T> sourceConfig)
    {
        SourceConfig = sourceConfig;
    }

    public override ConfigEntryBase BaseConfig => SourceConfig;
    
    public T Value
    {
        get => SourceConfig.Value;
        set => SourceConfig.Value = value;
    }

    /// <summary>
    /// While LocalBaseValue is null the config entry itself is written. Otherwise only
    /// LocalBaseValue changes and the current config value stays in effect.
    /// </summary>
    public void AssignLocalValue(T value)
    {
        bool originType = LocalBaseValue == null;

        if (originType)
        {
            Value = value;
        }
        else
        {
            LocalBaseValue = value;
        }
    }
}
