/*
 * Resolves a piece category named "Syrino" through Jotunn's PieceManager and caches the id in
 * static fields. It then mirrors that id into a PieceTable's parallel m_categories and
 * m_categoryLabels lists so the Hud category tabs can show it. _hasCachedCategory is the shared
 * signal: it is true only after a successful lookup or add, and callers read it right after
 * GetOrCreateSyrinoCategory to tell a resolved id from their fallback. SyncLegacyHudTabs first
 * runs EnsureCategoryOnPieceTable, then grows Hud.m_pieceCategoryTabs by cloning the first tab
 * until there is one tab per category, and finally relabels the tabs. The one-time log flags keep
 * each info message from repeating.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using TMPro;
using UnityEngine;

namespace ElriVan
{
    internal static class SyrinoBuildMenuCompat
    {
        internal const string CategoryName = "Syrino";
        internal const string CategoryLabelToken = "$jotunn_cat_syrino";
        internal const string LegacyBuildMenuGuid = "Azumatt.LegacyBuildMenu";
        internal const string SyrinoJapanGuid = "SoltaTor.SyrinoJapan";
        internal const string JotunnGuid = "com.jotunn.jotunn";
        internal const string MinimumJotunnVersion = "2.30.1";
        internal const string HammerTimeGuid = "com.maxsch.valheim.HammerTime";

        /// <summary>
        /// True once Cache has stored an id. It is reset on failure and by RefreshSyrinoCategory.
        /// </summary>
        private static bool _hasCachedCategory;
        private static Piece.PieceCategory _cachedCategory;
        private static bool _loggedCategory;
        private static bool _loggedLegacyMirror;
        private static bool _loggedHudExpansion;

        /// <summary>
        /// Looks the category up by name first and adds it only when it is missing, so repeated
        /// calls give the same id. Any exception returns the caller's fallback and clears the cached
        /// flag, so callers do not take the fallback as the resolved category.
        /// </summary>
        internal static Piece.PieceCategory GetOrCreateSyrinoCategory(Piece.PieceCategory fallback)
        {
            try
            {
                Piece.PieceCategory? existing = PieceManager.Instance.GetPieceCategory(CategoryName);
                Piece.PieceCategory category = existing.HasValue
                    ? existing.Value
                    : PieceManager.Instance.AddPieceCategory(CategoryName);

                Cache(category);
                return category;
            }
            catch (Exception ex)
            {
                _hasCachedCategory = false;
                if (Launch.Log != null)
                    Launch.Log.LogError("Jotunn Syrino category registration failed: " + ex);
                return fallback;
            }
        }

        internal static Piece.PieceCategory RefreshSyrinoCategory(Piece.PieceCategory fallback)
        {
            // Clearing the flag first makes Cache treat the result as changed, so a successful
            // refresh always logs the id again.
            _hasCachedCategory = false;
            return GetOrCreateSyrinoCategory(fallback);
        }

        internal static bool TryGetResolvedCategory(out Piece.PieceCategory category)
        {
            // The default value is only a placeholder: category is meaningful only when this
            // returns true.
            category = GetOrCreateSyrinoCategory(default(Piece.PieceCategory));
            return _hasCachedCategory;
        }

        internal static void AssignCategory(Piece piece, Piece.PieceCategory fallback)
        {
            if (piece == null)
                return;

            Piece.PieceCategory category = GetOrCreateSyrinoCategory(fallback);
            // The flag check keeps the piece on the fallback whenever the id was not resolved.
            piece.m_category = _hasCachedCategory ? category : fallback;
        }

        internal static void ApplyProviderUsageTag(Piece piece)
        {
        }

        internal static void EnsureCategoryOnPieceTable(PieceTable pieceTable, Piece.PieceCategory fallback)
        {
            if (pieceTable == null)
                return;

            Piece.PieceCategory category = GetOrCreateSyrinoCategory(fallback);
            // Nothing is mirrored while the category is unresolved or while the table lacks either
            // list.
            if (!_hasCachedCategory || pieceTable.m_categories == null || pieceTable.m_categoryLabels == null)
                return;

            // The two lists are parallel: the label at an index belongs to the category at the
            // same index.
            int index = pieceTable.m_categories.IndexOf(category);
            if (index < 0)
            {
                pieceTable.m_categories.Add(category);
                pieceTable.m_categoryLabels.Add(CategoryLabelToken);
                index = pieceTable.m_categories.Count - 1;
            }
            else
            {
                // Pads the labels with empty strings so the index is valid. For example, 5
                // categories with Syrino at index 4 and only 3 labels gets two empty labels added,
                // and index 4 is then set to the token below.
                while (pieceTable.m_categoryLabels.Count <= index)
                    pieceTable.m_categoryLabels.Add(string.Empty);

                string existingLabel = pieceTable.m_categoryLabels[index];
                // Only an empty label or the bare name, in any letter case, is replaced with the
                // localization token. Any other label at that index is kept.
                if (string.IsNullOrEmpty(existingLabel) ||
                    string.Equals(existingLabel, CategoryName, StringComparison.OrdinalIgnoreCase))
                {
                    pieceTable.m_categoryLabels[index] = CategoryLabelToken;
                }
            }

            if (!_loggedLegacyMirror && Launch.Log != null)
            {
                _loggedLegacyMirror = true;
                Launch.Log.LogInfo(
                    "Syrino mirrored into Hammer PieceTable categories (id=" +
                    ((int)category) + ", index=" + index + ").");
            }

        }

        internal static void SyncLegacyHudTabs(PieceTable pieceTable)
        {
            // Extend the tab array rather than replacing it, preserving vanilla and mod tabs.
            if (pieceTable == null || Hud.instance == null)
                return;

            // Runs first so the table already contains Syrino when the tab count is compared with
            // the category count.
            EnsureCategoryOnPieceTable(pieceTable, default(Piece.PieceCategory));

            GameObject[] tabs = Hud.instance.m_pieceCategoryTabs;
            if (tabs == null || tabs.Length == 0)
                return;

            int categoryCount = pieceTable.m_categories.Count;
            if (categoryCount <= 0)
                return;

            int initialCount = tabs.Length;
            if (initialCount < categoryCount)
            {
                // New tabs are copies of the first tab under the same parent. They start inactive
                // and are wired to the Hud's category click handler.
                GameObject template = tabs[0];
                if (template == null)
                    return;

                // Array.Resize allocates a new array, so the result must be assigned back to
                // Hud.instance below or the clones would go unused. For example, 9 tabs and 10
                // categories adds one clone at index 9.
                Array.Resize(ref tabs, categoryCount);
                for (int index = initialCount; index < categoryCount; index++)
                {
                    GameObject clone = UnityEngine.Object.Instantiate(template, template.transform.parent);
                    clone.SetActive(false);
                    UIInputHandler input = clone.GetComponent<UIInputHandler>();
                    if (input == null)
                        input = clone.AddComponent<UIInputHandler>();
                    input.m_onLeftDown += Hud.instance.OnLeftClickCategory;
                    tabs[index] = clone;
                }

                Hud.instance.m_pieceCategoryTabs = tabs;
                if (!_loggedHudExpansion && Launch.Log != null)
                {
                    _loggedHudExpansion = true;
                    Launch.Log.LogInfo(
                        "Expanded legacy Hud category tabs from " + initialCount +
                        " to " + categoryCount + " for Syrino.");
                }
            }

            // Relabels only indices present in all three collections, so a short label list or tab
            // array is never indexed past its end.
            int count = Math.Min(
                Hud.instance.m_pieceCategoryTabs.Length,
                Math.Min(pieceTable.m_categories.Count, pieceTable.m_categoryLabels.Count));

            for (int index = 0; index < count; index++)
            {
                GameObject tab = Hud.instance.m_pieceCategoryTabs[index];
                if (tab == null)
                    continue;

                TMP_Text text = tab.GetComponentInChildren<TMP_Text>();
                if (text == null)
                    continue;

                string label = pieceTable.m_categoryLabels[index];
                // Without a Localization instance, the Syrino token is shown as the plain name and
                // any other label is shown unchanged.
                text.text = Localization.instance != null
                    ? Localization.instance.Localize(label)
                    : (label == CategoryLabelToken ? CategoryName : label);
            }
        }

        internal static void RequestCategoryUiRefresh()
        {
            PieceTable table = null;

            // The local player's current build table is preferred. Jotunn's Hammer table is the
            // fallback, requested only once ObjectDB exists, and an exception from that call
            // leaves the refresh skipped.
            if (Player.m_localPlayer != null)
                table = Player.m_localPlayer.m_buildPieces;

            if (table == null && ObjectDB.instance != null)
            {
                try
                {
                    table = PieceManager.Instance.GetPieceTable("Hammer");
                }
                catch
                {
                }
            }

            if (table != null)
                SyncLegacyHudTabs(table);
        }

        internal static bool IsKnownCategory(Piece.PieceCategory category)
        {
            // The cached id is checked first. Otherwise Jotunn is queried, and a match is cached.
            if (_hasCachedCategory && category.Equals(_cachedCategory))
                return true;

            try
            {
                Piece.PieceCategory? resolved = PieceManager.Instance.GetPieceCategory(CategoryName);
                if (resolved.HasValue && resolved.Value.Equals(category))
                {
                    Cache(resolved.Value);
                    return true;
                }
            }
            catch
            {
            }

            // Without a Syrino match, only ids 0 through 8 and 100 count as known. For example, id
            // 9 returns false unless it is the resolved Syrino id.
            int id = (int)category;
            return id == 100 || (id >= 0 && id < 9);
        }

        internal static string GetProviderDescription()
        {
            return _hasCachedCategory
                ? "Jotunn PieceManager + legacy PieceTable mirror"
                : "Jotunn category unresolved";
        }

        private static void Cache(Piece.PieceCategory category)
        {
            // Logs on the first resolution and whenever the resolved id differs from the cached
            // one. A repeat with the same id stays quiet.
            bool categoryChanged = !_hasCachedCategory || !_cachedCategory.Equals(category);
            _cachedCategory = category;
            _hasCachedCategory = true;
            if ((categoryChanged || !_loggedCategory) && Launch.Log != null)
            {
                _loggedCategory = true;
                Launch.Log.LogInfo(
                    "Syrino PieceCategory resolved through Jotunn (id=" + ((int)category) + ").");
            }
        }
    }
}
