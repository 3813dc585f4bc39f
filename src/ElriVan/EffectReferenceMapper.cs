using System.Collections.Generic;
using UnityEngine;

namespace ElriVan
{
    // Fixes broken effect-prefab references on build pieces by swapping
    // each referenced effect prefab for the scene prefab of the same name.
    internal sealed class EffectReferenceMapper
    {
        private readonly PrefabLookupCache _prefabCache = new PrefabLookupCache();
        private List<GameObject> _scenePrefabs;

        /// <summary>
        /// Rebuilds both the internal name→prefab cache and the private
        /// scene-prefab fallback snapshot used by RepairEffectList.
        /// </summary>
        internal void Rebuild(List<GameObject> scenePrefabs)
        {
            // Stores the caller's list reference, not a copy, so later changes to that list are
            // seen by RepairEffectList.
            _scenePrefabs = scenePrefabs;
            _prefabCache.Rebuild(scenePrefabs);
        }

        /// <summary>
        /// Repairs broken effect-prefab references on a single build-piece
        /// prefab. Covers <see cref="Piece.m_placeEffect"/> and
        /// <see cref="WearNTear"/> hit/destroyed effect lists.
        /// </summary>
        internal void RepairBuildPiece(GameObject prefab)
        {
            // Does nothing until Rebuild has supplied a scene-prefab list.
            if (prefab == null || _scenePrefabs == null) return;

            var piece = prefab.GetComponent<Piece>();
            if (piece != null)
                RepairEffectList(piece.m_placeEffect);

            var wearNTear = prefab.GetComponent<WearNTear>();
            if (wearNTear != null)
            {
                RepairEffectList(wearNTear.m_hitEffect);
                RepairEffectList(wearNTear.m_destroyedEffect);
            }
        }

        private void RepairEffectList(EffectList effectList)
        {
            if (effectList == null) return;
            EffectList.EffectData[] data = effectList.m_effectPrefabs;
            if (data == null || data.Length == 0) return;

            for (int i = 0; i < data.Length; i++)
            {
                // Null or unnamed prefabs are left untouched. A name with no replacement also
                // leaves the entry unchanged.
                if (data[i].m_prefab == null) continue;

                string name = data[i].m_prefab.name;
                if (string.IsNullOrEmpty(name)) continue;

                GameObject replacement = _prefabCache.Find(name, _scenePrefabs);
                if (replacement != null)
                    data[i].m_prefab = replacement;
            }
        }
    }
}
