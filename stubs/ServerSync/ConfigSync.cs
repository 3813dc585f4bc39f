// Stand-in for the part of the ServerSync library that is not in src/ServerSync: ConfigSync and
// CustomSyncedValueBase. The transfer between machines runs over the game's network, which is not
// rebuilt, so this holds what it is given and the local side owns every value.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync;

internal class ConfigSync
{
    public readonly string Name;
    public string? DisplayName;
    public string? CurrentVersion;
    public string? MinimumRequiredVersion;

    private readonly Dictionary<ConfigEntryBase, OwnConfigEntryBase> allConfigs = new();
    internal readonly List<CustomSyncedValueBase> allCustomValues = new();
    private OwnConfigEntryBase? lockedConfig;

    public ConfigSync(string name)
    {
        Name = name;
    }

    public OwnConfigEntryBase AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
    {
        lockedConfig = AddConfigEntry(lockingConfig);
        return lockedConfig;
    }

    // An entry added twice keeps its one SyncedConfigEntry.
    public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
    {
        if (allConfigs.TryGetValue(configEntry, out OwnConfigEntryBase? existing)) return (SyncedConfigEntry<T>)existing;
        var syncedEntry = new SyncedConfigEntry<T>(configEntry);
        allConfigs.Add(configEntry, syncedEntry);
        return syncedEntry;
    }
}

internal abstract class CustomSyncedValueBase
{
    public object? LocalBaseValue;
    public readonly string Identifier;
    public readonly Type Type;
    public readonly int Priority;
    // No server has sent a value here, so the local side owns it.
    protected bool localIsOwner = true;

    protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
    {
        Identifier = identifier;
        Type = type;
        Priority = priority;
        configSync.allCustomValues.Add(this);
    }

    public object? BoxedValue { get; set; }
}
