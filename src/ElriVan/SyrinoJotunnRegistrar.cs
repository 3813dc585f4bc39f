/*
 * Registers piece prefabs with Jotunn on the Hammer table under the Syrino category. Each valid
 * prefab is given the category id, enabled, and has piece metadata applied before any duplicate
 * check. A static name set spans calls, so a prefab seen in an earlier call counts as already and
 * is not added twice, while each failure path removes the name so a later call can try again.
 * Every prefab lands in exactly one counter, so added, already, skipped and failed sum to the
 * loaded count in the closing log.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ElriVan
{
    internal static class SyrinoJotunnRegistrar
    {
        private static readonly HashSet<string> RegisteredNames = new HashSet<string>(StringComparer.Ordinal);

        internal static void RegisterPieces(IList<GameObject> prefabs)
        {
            if (prefabs == null)
                return;

            // The id comes straight from AddPieceCategory on each call and is written to every
            // Piece component below.
            Piece.PieceCategory category = PieceManager.Instance.AddPieceCategory(SyrinoBuildMenuCompat.CategoryName);
            int added = 0, already = 0, skipped = 0, failed = 0;

            for (int i = 0; i < prefabs.Count; i++)
            {
                GameObject prefab = prefabs[i];
                if (prefab == null || string.IsNullOrEmpty(prefab.name))
                {
                    skipped++;
                    continue;
                }

                Piece piece = prefab.GetComponent<Piece>();
                if (piece == null)
                {
                    skipped++;
                    if (Launch.Log != null)
                        Launch.Log.LogWarning("Jotunn registration skipped prefab without Piece: " + prefab.name);
                    continue;
                }

                // These three steps also run for names already registered, so each call refreshes
                // the category, enabled flag and metadata on the component.
                piece.m_category = category;
                piece.m_enabled = true;
                PieceMetadataCompat.Apply(piece, prefab.name);

                // Names are compared ordinally. A second prefab with the same name in one list
                // counts as already, even if it is a different object.
                if (!RegisteredNames.Add(prefab.name))
                {
                    already++;
                    continue;
                }

                // A piece Jotunn already holds under this name is adopted only when it is the same
                // prefab object. A different prefab with the same name counts as failed, is left
                // untouched, and its name is removed so a later call reports it again.
                CustomPiece existing = PieceManager.Instance.GetPiece(prefab.name);
                if (existing != null)
                {
                    if (ReferenceEquals(existing.PiecePrefab, prefab))
                    {
                        // Re-points the adopted entry to the Hammer table and the Syrino category.
                        existing.PieceTable = PieceTables.Hammer;
                        existing.Category = SyrinoBuildMenuCompat.CategoryName;
                        already++;
                    }
                    else
                    {
                        failed++;
                        RegisteredNames.Remove(prefab.name);
                        if (Launch.Log != null)
                            Launch.Log.LogError("Jotunn already owns a different prefab named '" + prefab.name + "'. Syrino piece was not registered.");
                    }
                    continue;
                }

                try
                {
                    // Built with reference fixing turned off and its usage cleared. The name stays
                    // in the set only when AddPiece returns true.
                    CustomPiece custom = new CustomPiece(prefab, PieceTables.Hammer, fixReference: false);
                    custom.Category = SyrinoBuildMenuCompat.CategoryName;
                    custom.Usage = null;

                    if (PieceManager.Instance.AddPiece(custom))
                        added++;
                    else
                    {
                        failed++;
                        RegisteredNames.Remove(prefab.name);
                        if (Launch.Log != null)
                            Launch.Log.LogError("Jotunn rejected Syrino CustomPiece '" + prefab.name + "'. Check the preceding Jotunn log for prefab/icon validation details.");
                    }
                }
                catch (Exception ex)
                {
                    failed++;
                    RegisteredNames.Remove(prefab.name);
                    if (Launch.Log != null)
                        Launch.Log.LogError("Jotunn CustomPiece registration failed for '" + prefab.name + "': " + ex);
                }
            }

            if (Launch.Log != null)
                Launch.Log.LogInfo("Direct Jotunn Syrino registration: categoryId=" + ((int)category) + ", loaded=" + prefabs.Count + ", added=" + added + ", already=" + already + ", skipped=" + skipped + ", failed=" + failed + ".");
        }
    }
}
