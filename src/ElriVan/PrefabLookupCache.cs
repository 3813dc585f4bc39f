/*
 * Maps prefab names to GameObjects from one remembered source list. Lookups are answered from a
 * Dictionary, with a linear scan of the list on a miss. When Find is given a different list object
 * than the remembered one, the index is rebuilt from that list first, so the cache follows
 * whichever list was used last.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElriVan
{
    /// <summary>
    /// Cache for prefab-name lookup. The Dictionary avoids repeatedly scanning the full
    /// prefab list while preserving same-name lookup order within the cached source list.
    /// </summary>
    internal sealed class PrefabLookupCache
    {
        private readonly Dictionary<string, GameObject> _byName =
            new Dictionary<string, GameObject>(StringComparer.Ordinal);

        /// <summary>
        /// Remembered list. Find compares it by reference, and Clear resets it together with the
        /// index.
        /// </summary>
        private List<GameObject> _source;

        public void Rebuild(List<GameObject> source)
        {
            _source = source;
            _byName.Clear();
            if (source == null)
                return;

            for (int i = 0; i < source.Count; i++)
                Remember(source[i]);
        }

        public GameObject Find(string name, List<GameObject> source = null)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;

            string normalizedName = name.Trim();
            List<GameObject> searchSource = source ?? _source;
            // Only a different list object triggers a rebuild. Prefabs added later to the same
            // list are found by the scan below and cached at that point.
            if (source != null && !ReferenceEquals(source, _source))
            {
                Rebuild(source);
                searchSource = source;
            }

            GameObject cached;
            if (_byName.TryGetValue(normalizedName, out cached))
            {
                // A cached entry is used only while Unity still reports the object alive and its
                // name unchanged. Otherwise it is dropped and the scan decides.
                if (cached != null && cached.name == normalizedName)
                    return cached;

                _byName.Remove(normalizedName);
            }

            if (searchSource == null)
                return null;

            // List.Find returns the first match, so the cache keeps the same first-wins precedence
            // as Remember.
            GameObject found = searchSource.Find(x => x != null && x.name == normalizedName);
            if (found != null)
                _byName[normalizedName] = found;

            return found;
        }

        public void Remember(GameObject prefab)
        {
            if (prefab == null || string.IsNullOrEmpty(prefab.name))
                return;

            // Preserve linear-search precedence: the first cached prefab with a
            // duplicate name wins.
            if (!_byName.ContainsKey(prefab.name))
                _byName.Add(prefab.name, prefab);
        }

        public void Clear()
        {
            _source = null;
            _byName.Clear();
        }
    }
}
