/*
 * Stores the prefab list, rebuilds the lookup cache from it, and resolves the workbench and
 * stonecutter stations that configurable recipes refer to. SetupTables must run before Workbench
 * or Stonecutter are read. Until then, or when a station prefab or its CraftingStation component
 * is missing, the properties are null and a warning is logged.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ElriVan
{
    /// <summary>Resolves the vanilla stations referenced by configurable recipes via PrefabLookupCache.</summary>
    internal static class TableMapper
    {
        private static readonly PrefabLookupCache PrefabCache = new PrefabLookupCache();
        private static List<GameObject> _prefabs;

        /// <summary>
        /// Both properties are replaced on every SetupTables call.
        /// </summary>
        internal static CraftingStation Workbench { get; private set; }
        internal static CraftingStation Stonecutter { get; private set; }

        internal static void SetupTables(List<GameObject> prefabs)
        {
            // The list is stored before the lookups because Find receives it alongside the rebuilt
            // cache.
            _prefabs = prefabs;
            PrefabCache.Rebuild(prefabs);
            Workbench = FindStation("piece_workbench");
            Stonecutter = FindStation("piece_stonecutter");
        }

        /// <summary>
        /// A prefab without a CraftingStation falls through to the fallback. When there is no
        /// fallback, two warnings are logged and null is returned. Both current callers pass no
        /// fallback, so a missing station yields null.
        /// </summary>
        private static CraftingStation FindStation(string prefabName, CraftingStation fallback = null)
        {
            var go = PrefabCache.Find(prefabName, _prefabs);
            if (go != null)
            {
                var station = go.GetComponent<CraftingStation>();
                if (station != null) return station;
                if (Launch.Log != null)
                    Launch.Log.LogWarning("Crafting-station prefab '" + prefabName + "' has no CraftingStation component.");
            }

            if (fallback != null) return fallback;
            if (Launch.Log != null)
                Launch.Log.LogWarning("Required crafting station not found: " + prefabName);
            return null;
        }
    }
}
