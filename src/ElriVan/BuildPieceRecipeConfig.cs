/*
 * Binds one BepInEx string entry per BuildPieceList definition, plus a bool lock entry, and
 * registers each of them with the ServerSync bridge. When a recipe entry changes, RecipeChanged is
 * raised with that entry's key. ServerSyncBridge.Initialize must run before Initialize here,
 * because GetSync throws InvalidOperationException while no ConfigSync exists. GetRecipe falls
 * back to the definition default whenever no entry is stored, for example before Initialize or
 * after Reset.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ElriVan
{
    internal static class BuildPieceRecipeConfig
    {
        private const string GeneralSection = "1 - General";
        private const string RecipeSection = "2 - Build Piece Recipes";

        private static readonly Dictionary<string, ConfigEntry<string>> RecipeEntries =
            new Dictionary<string, ConfigEntry<string>>(StringComparer.Ordinal);

        internal static ConfigEntry<bool> LockConfiguration { get; private set; }
        internal static event Action<string> RecipeChanged;

        internal static void Initialize(Launch plugin)
        {
            if (plugin == null) throw new ArgumentNullException("plugin");
            // Detaches handlers from any entries stored by an earlier Initialize, so calling
            // Initialize twice does not raise RecipeChanged twice per change.
            ResetEntries();

            LockConfiguration = plugin.Config.Bind(
                GeneralSection,
                "Lock Configuration",
                true,
                new ConfigDescription("When enabled, build-piece recipe settings are controlled by the server/host for connected clients."));
            ServerSyncBridge.AddLockingConfigEntry(LockConfiguration);

            BuildPieceDefinition[] definitions = BuildPieceList.Definitions;
            for (int i = 0; i < definitions.Length; i++)
            {
                BuildPieceDefinition definition = definitions[i];
                string prefabName = definition.PrefabName;
                ConfigEntry<string> entry = plugin.Config.Bind(
                    RecipeSection,
                    prefabName,
                    definition.DefaultRecipe,
                    new ConfigDescription(
                        "Recipe for '" + prefabName + "'. Format: ItemPrefab:Amount,ItemPrefab:Amount. " +
                        "Example: Stone:100 or Stone:80,Iron:10. Use NONE for a zero-cost piece."));
                // Only recipe entries get this handler. The lock entry never does, so
                // RecipeChanged only ever reports recipe keys.
                entry.SettingChanged += OnRecipeSettingChanged;
                RecipeEntries[prefabName] = entry;
                ServerSyncBridge.AddConfigEntry(entry);
            }
        }

        internal static string GetRecipe(BuildPieceDefinition definition)
        {
            if (definition == null)
                return null;

            ConfigEntry<string> entry;
            // Dictionary keys are compared ordinally, so this lookup matches PrefabName exactly,
            // including case.
            if (RecipeEntries.TryGetValue(definition.PrefabName, out entry) && entry != null)
            {
                return entry.Value;
            }

            return definition.DefaultRecipe;
        }

        internal static void Reset()
        {
            ResetEntries();
            LockConfiguration = null;
            // Setting the event to null drops every subscriber, not just one.
            RecipeChanged = null;
        }

        private static void ResetEntries()
        {
            foreach (KeyValuePair<string, ConfigEntry<string>> pair in RecipeEntries)
            {
                // Without this unsubscribe, entries left over from an earlier Initialize would
                // keep raising RecipeChanged.
                if (pair.Value != null) pair.Value.SettingChanged -= OnRecipeSettingChanged;
            }
            RecipeEntries.Clear();
        }

        private static void OnRecipeSettingChanged(object sender, EventArgs eventArgs)
        {
            ConfigEntryBase entry = sender as ConfigEntryBase;
            if (entry == null) return;
            // Copying the event to a local first means a subscriber removed between the null check
            // and the call cannot leave the invocation working on null.
            Action<string> handler = RecipeChanged;
            // For recipe entries, the key is the prefab name, so listeners can pass it straight to
            // BuildPieceList.Find.
            if (handler != null) handler(entry.Definition.Key);
        }
    }

    internal static class ServerSyncBridge
    {
        private static ServerSync.ConfigSync _sync;

        internal static void Initialize(string pluginGuid, string displayName, string version)
        {
            // MinimumRequiredVersion is set equal to CurrentVersion, so the required version is
            // exactly the one passed in.
            _sync = new ServerSync.ConfigSync(pluginGuid)
            {
                DisplayName = displayName,
                CurrentVersion = version,
                MinimumRequiredVersion = version
            };
        }

        internal static void AddLockingConfigEntry(ConfigEntry<bool> entry)
        {
            GetSync().AddLockingConfigEntry(entry);
        }

        internal static void AddConfigEntry<T>(ConfigEntry<T> entry)
        {
            ServerSync.SyncedConfigEntry<T> syncedEntry = GetSync().AddConfigEntry(entry);
            // Marks the entry as synchronized through the ConfigSync instance, in addition to
            // registering it.
            syncedEntry.SynchronizedConfig = true;
        }

        internal static void Reset()
        {
            _sync = null;
        }

        private static ServerSync.ConfigSync GetSync()
        {
            if (_sync == null)
                throw new InvalidOperationException("ServerSyncBridge was used before successful initialization.");

            return _sync;
        }
    }
}
