using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync;

/// <summary>
/// Can be used to synchronizes a configuration across the server and all clients.
/// </summary>
[PublicAPI]
abstract class OwnConfigEntryBase
{
    public object? LocalBaseValue;

    public abstract ConfigEntryBase BaseConfig { get; }

    /// <summary>
    /// Entries are synchronized unless this is set to false.
    /// </summary>
    public bool SynchronizedConfig = true;
}

/// <inheritdoc />
[PublicAPI]
class SyncedConfigEntry<T> : OwnConfigEntryBase
{
    public readonly ConfigEntry<T> SourceConfig;

    public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => this.SourceConfig = sourceConfig;

    public override ConfigEntryBase BaseConfig => SourceConfig;

    /// <summary>Gets or sets the current value of the synchronized config entry.</summary>
    public T Value
    {
        get => SourceConfig.Value;
        set => SourceConfig.Value = value;
    }

    /// <summary>Assing a local value that isn't synced or overwritten by synced values</summary>
    public void AssignLocalValue(T value)
    {
        // A null LocalBaseValue means no local base is held, so the value goes straight into the
        // config entry. Otherwise only the stored local base changes, and the current value stays.
        if (LocalBaseValue == null)
        {
            Value = value;
        }
        else
        {
            LocalBaseValue = value;
        }
    }
}

/// <inheritdoc />
[PublicAPI]
internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
{
    /// <summary>
    /// The value of this network value.
    /// </summary>
    public T Value
    {
        get => (T)BoxedValue;
        // The ! only suppresses the nullable warning; null is still stored.
        set => BoxedValue = value!;
    }

    /// <inheritdoc />
    public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default!, int priority = 0) : base(configSync, identifier, typeof(T), priority)
    {
        // The initial value goes through the same BoxedValue setter as later writes.
        Value = value;
    }

    /// <summary>Assing a local value that isn't synced or overwritten by synced values</summary>
    public void AssignLocalValue(T value)
    {
        // When localIsOwner holds, the value is set directly. Otherwise only LocalBaseValue is
        // stored, and the current value stays.
        if (localIsOwner)
        {
            Value = value;
        }
        else
        {
            LocalBaseValue = value;
        }
    }
}
