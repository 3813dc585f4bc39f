/*
 * Turns the mod's build-piece definitions into configured Piece components. Each definition is
 * matched by prefab name against the owned build prefabs, then given the Stonecutter crafting
 * station, the Misc build category, the enabled flag and resource requirements parsed from a
 * configured recipe string, with a built-in fallback recipe. SetupBuildPieces must run first: it
 * stores both prefab lists and fills the lookup caches that the Reapply methods need, and those
 * methods return early until it has. Recipe items are looked up in the all-prefab cache and then
 * in ObjectDB, and an unavailable Syrino currency is replaced by vanilla Coins of equal value.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using Jotunn.Managers;

namespace ElriVan
{
    /// <summary>
    /// Configures the mod's build pieces: crafting station, build-menu category,
    /// metadata and resource recipes.
    /// </summary>
    public sealed class BuildPieceBuilder
    {
        /// <summary>
        /// Lookup over every known prefab, used only to resolve recipe items; FindItemDrop also
        /// feeds ObjectDB hits back into it.
        /// </summary>
        private readonly PrefabLookupCache _allPrefabCache = new PrefabLookupCache();
        /// <summary>
        /// Lookup over the mod's own build prefabs, used to find the prefab behind each definition.
        /// </summary>
        private readonly PrefabLookupCache _buildPrefabCache = new PrefabLookupCache();
        /// <summary>
        /// Both lists stay null until SetupBuildPieces succeeds, and every Reapply method checks
        /// them before doing anything.
        /// </summary>
        private List<GameObject> _allPrefabs;
        private List<GameObject> _ownedBuildPrefabs;
        /// <summary>
        /// Records which currency names have already produced a fallback warning, so each name is
        /// logged once per builder; matching is case-sensitive.
        /// </summary>
        private readonly HashSet<string> _reportedCurrencyFallbacks =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Early pass that only sets category, enabled flag and metadata on matching pieces; it
        /// sets no crafting station and no recipe.
        /// </summary>
        public void PrepareLoadedPrefabs(IList<GameObject> prefabs)
        {
            if (prefabs == null) return;

            for (int i = 0; i < prefabs.Count; i++)
            {
                GameObject prefab = prefabs[i];
                if (prefab == null || string.IsNullOrEmpty(prefab.name)) continue;

                // Prefabs that no definition claims are left untouched.
                BuildPieceDefinition definition = BuildPieceList.Find(prefab.name);
                if (definition == null) continue;

                Piece piece = prefab.GetComponent<Piece>();
                if (piece == null) continue;

                SyrinoBuildMenuCompat.AssignCategory(piece, Piece.PieceCategory.Misc);
                piece.m_enabled = true;
                PieceMetadataCompat.Apply(piece, prefab.name);
            }
        }

        public void SetupBuildPieces(
            List<GameObject> allPrefabs,
            List<GameObject> ownedBuildPrefabs)
        {
            if (allPrefabs == null || ownedBuildPrefabs == null) return;

            _allPrefabs = allPrefabs;
            _ownedBuildPrefabs = ownedBuildPrefabs;

            // Caches are rebuilt before any lookup, so they match the lists just passed in.
            _allPrefabCache.Rebuild(_allPrefabs);
            _buildPrefabCache.Rebuild(_ownedBuildPrefabs);
            // Must run before ApplyDefinition, which reads TableMapper.Stonecutter for each piece.
            TableMapper.SetupTables(_allPrefabs);

            int configured = 0;
            int failed = 0;

            foreach (BuildPieceDefinition definition in BuildPieceList.Definitions)
            {
                GameObject prefab = _buildPrefabCache.Find(definition.PrefabName, _ownedBuildPrefabs);
                // A definition whose prefab is not among the owned build prefabs is skipped and
                // counted as neither configured nor failed.
                if (prefab == null)
                {
                    continue;
                }

                try
                {
                    if (ApplyDefinition(prefab, definition))
                    {
                        configured++;
                    }
                    else
                    {
                        failed++;
                    }
                }
                catch (Exception ex)
                {
                    failed++;
                    if (Launch.Log != null) Launch.Log.LogError("Build-piece setup failed for '" + definition.PrefabName + "': " + ex);
                }
                finally
                {
                    // Runs on success, on failure and after an exception, so metadata is applied
                    // to every prefab that was found, even when its Piece is null.
                    PieceMetadataCompat.Apply(prefab.GetComponent<Piece>(), prefab.name);
                }
            }

            if (Launch.Log != null)
            {
                Launch.Log.LogInfo(
                    "Build-piece configuration finished: configured=" +
                    configured + ", failed=" + failed + ".");
            }

            PieceMetadataCompat.Audit(_ownedBuildPrefabs);
        }

        /// <summary>
        /// Re-resolves and re-applies the resource recipe for a single already-registered build
        /// piece.
        /// </summary>
        public void ReapplyRecipe(string prefabName)
        {
            // Relies on state from SetupBuildPieces, and unlike ReapplyAllRecipes it does not
            // rebuild the caches first.
            if (string.IsNullOrEmpty(prefabName) || _ownedBuildPrefabs == null || _allPrefabs == null)
            {
                return;
            }

            BuildPieceDefinition definition = BuildPieceList.Find(prefabName);
            if (definition == null) return;

            GameObject prefab = _buildPrefabCache.Find(prefabName, _ownedBuildPrefabs);
            if (prefab == null) return;

            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null) return;

            // Passes true so that a successful change is logged with the applied recipe.
            ApplyRecipe(piece, definition, true);
            PieceMetadataCompat.Apply(piece, prefab.name);
        }

        /// <summary>
        /// Re-resolves and re-applies recipes for every configured build piece.
        /// </summary>
        public void ReapplyAllRecipes()
        {
            if (_allPrefabs == null || _ownedBuildPrefabs == null)
            {
                return;
            }

            // Rebuilding picks up prefabs added to or removed from the stored lists since setup.
            _allPrefabCache.Rebuild(_allPrefabs);
            _buildPrefabCache.Rebuild(_ownedBuildPrefabs);

            foreach (BuildPieceDefinition definition in BuildPieceList.Definitions)
            {
                GameObject prefab = _buildPrefabCache.Find(definition.PrefabName, _ownedBuildPrefabs);
                if (prefab == null)
                {
                    continue;
                }

                Piece piece = prefab.GetComponent<Piece>();
                if (piece == null)
                {
                    continue;
                }

                SyrinoBuildMenuCompat.AssignCategory(piece, Piece.PieceCategory.Misc);
                piece.m_enabled = true;
                // Unlike ApplyDefinition, this leaves the crafting station as it is, and it logs
                // no success line.
                ApplyRecipe(piece, definition, false);
                PieceMetadataCompat.Apply(piece, prefab.name);
            }
        }

        /// <summary>Reapplies category assignment and compatibility metadata.</summary>
        public void ReapplyRuntimeCategoryAndMetadata()
        {
            if (_ownedBuildPrefabs == null)
            {
                return;
            }

            // Only the build cache is rebuilt, since this path resolves no recipe items.
            _buildPrefabCache.Rebuild(_ownedBuildPrefabs);

            foreach (BuildPieceDefinition definition in BuildPieceList.Definitions)
            {
                GameObject prefab = _buildPrefabCache.Find(definition.PrefabName, _ownedBuildPrefabs);
                if (prefab == null) continue;
                Piece piece = prefab.GetComponent<Piece>();
                if (piece == null) continue;
                SyrinoBuildMenuCompat.AssignCategory(piece, Piece.PieceCategory.Misc);
                piece.m_enabled = true;
                PieceMetadataCompat.Apply(piece, prefab.name);
            }
        }


        /// <summary>
        /// Returns false when the prefab has no Piece or when neither recipe could be built; in
        /// both cases the piece keeps its earlier resources.
        /// </summary>
        private bool ApplyDefinition(GameObject prefab, BuildPieceDefinition definition)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null)
            {
                if (Launch.Log != null) Launch.Log.LogError("Build prefab has no Piece component: " + prefab.name);
                return false;
            }

            // Pieces placed through this path can only be built near the stonecutter table that
            // TableMapper resolved.
            piece.m_craftingStation = TableMapper.Stonecutter;
            SyrinoBuildMenuCompat.AssignCategory(piece, Piece.PieceCategory.Misc);
            piece.m_enabled = true;
            return ApplyRecipe(piece, definition, false);
        }
        /// <summary>
        /// Applies the configured resource cost with a safe fallback. Valid configuration wins.
        /// Invalid configuration degrades to the built-in recipe. An invalid built-in recipe is
        /// logged and leaves the existing recipe unchanged.
        /// </summary>
        private bool ApplyRecipe(Piece piece, BuildPieceDefinition definition, bool logSuccess)
        {
            string recipeText = BuildPieceRecipeConfig.GetRecipe(definition);
            // Tracks which text was actually applied, so the success log shows the fallback when
            // it was used.
            string appliedRecipeText = recipeText;

            Piece.Requirement[] requirements;
            string error;
            if (!TryBuildRequirements(recipeText, out requirements, out error))
            {
                if (Launch.Log != null)
                {
                    Launch.Log.LogError(
                        "Invalid configured recipe for '" + definition.PrefabName + "': " +
                        error + ". Falling back to the built-in default '" + definition.DefaultRecipe + "'.");
                }

                // Falls back to the definition's default recipe, which goes through the same
                // parsing and item resolution as the configured one.
                appliedRecipeText = definition.DefaultRecipe;
                string fallbackError;
                if (!TryBuildRequirements(definition.DefaultRecipe, out requirements, out fallbackError))
                {
                    if (Launch.Log != null)
                    {
                        Launch.Log.LogError(
                            "Built-in fallback recipe for '" + definition.PrefabName + "' also failed: " +
                            fallbackError + ". Existing piece requirements were left unchanged.");
                    }
                    // Leaves m_resources untouched, so the piece keeps its earlier cost rather
                    // than becoming free.
                    return false;
                }
            }

            // Assigned only after a full successful build, so a part-resolved recipe never reaches
            // the piece.
            piece.m_resources = requirements;

            if (logSuccess && Launch.Log != null)
            {
                Launch.Log.LogInfo(
                    "Recipe updated for '" + definition.PrefabName + "': " +
                    NormalizeRecipeForLog(appliedRecipeText));
            }
            return true;
        }

        /// <summary>
        /// Builds the requirement array in two steps: parse the text into name and amount parts,
        /// then resolve each part to an ItemDrop and merge parts that resolve to the same prefab.
        /// </summary>
        private bool TryBuildRequirements(
            string recipeText,
            out Piece.Requirement[] requirements,
            out string error)
        {
            requirements = null;
            error = null;

            List<RecipePart> parts;
            if (!TryParseRecipe(recipeText, out parts, out error)) return false;
            // Only NONE, or text with nothing but commas and spaces, gives zero parts; both
            // produce an empty array, which means a zero-cost piece.
            if (parts.Count == 0)
            {
                requirements = new Piece.Requirement[0];
                return true;
            }

            // Keyed by the resolved prefab name, not the requested one, because different
            // requested names can map to the same item, for example a currency and Coins that both
            // end up as Coins.
            Dictionary<string, ItemDrop> itemDrops = new Dictionary<string, ItemDrop>(StringComparer.Ordinal);
            Dictionary<string, int> mutableAmounts = new Dictionary<string, int>(StringComparer.Ordinal);
            List<string> order = new List<string>();

            for (int i = 0; i < parts.Count; i++)
            {
                RecipePart part = parts[i];
                string effectiveItemName;
                int effectiveAmount;
                ItemDrop itemDrop;
                if (!TryResolveRecipeItem(
                    part.ItemPrefab,
                    part.Amount,
                    out effectiveItemName,
                    out effectiveAmount,
                    out itemDrop,
                    out error))
                {
                    return false;
                }

                int existingAmount;
                // Merging after resolution: with a recipe of "Coins:5" plus a currency part that
                // converts to 20 Coins, the result is one Coins requirement of 25.
                if (mutableAmounts.TryGetValue(effectiveItemName, out existingAmount))
                {
                    // Summed as a long so that an int overflow is reported instead of wrapping to
                    // a negative amount.
                    long combinedAmount = (long)existingAmount + effectiveAmount;
                    if (combinedAmount > int.MaxValue)
                    {
                        error = "combined amount for '" + effectiveItemName + "' exceeds Int32.MaxValue";
                        return false;
                    }

                    mutableAmounts[effectiveItemName] = (int)combinedAmount;
                    continue;
                }

                itemDrops.Add(effectiveItemName, itemDrop);
                mutableAmounts.Add(effectiveItemName, effectiveAmount);
                // Keeps the order of first appearance, so the output follows the recipe text.
                order.Add(effectiveItemName);
            }

            Piece.Requirement[] built = new Piece.Requirement[order.Count];
            for (int i = 0; i < order.Count; i++)
            {
                string itemName = order[i];
                built[i] = new Piece.Requirement
                {
                    m_resItem = itemDrops[itemName],
                    m_amount = mutableAmounts[itemName],
                    m_amountPerLevel = 0,
                    m_recover = true
                };
            }

            requirements = built;
            return true;
        }

        /// <summary>
        /// Resolves one requested recipe item. Syrino currencies degrade to vanilla Coins with
        /// the configured Coin-equivalent value. Other items must resolve, otherwise the caller
        /// uses its safe fallback chain.
        /// </summary>
        private bool TryResolveRecipeItem(
            string requestedName,
            int requestedAmount,
            out string resolvedName,
            out int resolvedAmount,
            out ItemDrop itemDrop,
            out string error)
        {
            resolvedName = null;
            resolvedAmount = requestedAmount;
            itemDrop = null;
            error = null;

            // A direct hit always wins, so currency conversion is tried only for names that don't
            // resolve to an item.
            itemDrop = FindItemDrop(requestedName);
            if (itemDrop != null)
            {
                // The key is the prefab's own name, so the requested spelling doesn't split what
                // is one item.
                resolvedName = itemDrop.gameObject != null ? itemDrop.gameObject.name : requestedName;
                return true;
            }

            int convertedAmount;
            string conversionError;
            // A false return means the name is not a known currency, so it is reported as a
            // missing item.
            if (!SyrinoCurrencyCompat.TryConvertToVanillaCoins(
                requestedName,
                requestedAmount,
                out convertedAmount,
                out conversionError))
            {
                error = "item prefab '" + requestedName + "' was not found";
                return false;
            }

            // A true return with a conversion error, such as a bad amount, still fails the whole
            // recipe.
            if (conversionError != null)
            {
                error = conversionError;
                return false;
            }

            // The fallback also needs the Coins prefab; without it the recipe fails and the
            // caller's fallback chain takes over.
            itemDrop = FindItemDrop("Coins");
            if (itemDrop == null)
            {
                error = "Syrino currency '" + requestedName +
                    "' is unavailable and vanilla fallback prefab 'Coins' was not found";
                return false;
            }

            resolvedName = itemDrop.gameObject != null ? itemDrop.gameObject.name : "Coins";
            // Amount scales by the coin value of the currency: 3 units worth 10 Coins each become
            // 30 Coins.
            resolvedAmount = convertedAmount;
            LogCurrencyFallbackOnce(requestedName);
            return true;
        }

        private void LogCurrencyFallbackOnce(string requestedName)
        {
            // HashSet.Add returns false for a name already seen, which stops repeat warnings; the
            // name is recorded even when no logger exists.
            if (!_reportedCurrencyFallbacks.Add(requestedName)) return;
            if (Launch.Log != null)
            {
                Launch.Log.LogWarning(
                    "Syrino Currency prefab '" + requestedName +
                    "' is unavailable. Recipes will temporarily use vanilla Coins with preserved " +
                    "value (1 " + requestedName + " = " +
                    SyrinoCurrencyCompat.GetCoinValue(requestedName) +
                    " Coins). Recipes are re-resolved after ObjectDB initialization.");
            }
        }

        /// <summary>
        /// Parses "Item:Amount" tokens separated by commas into parts, merging repeated names; it
        /// resolves no items here.
        /// </summary>
        private bool TryParseRecipe(
            string recipeText,
            out List<RecipePart> parts,
            out string error)
        {
            parts = new List<RecipePart>();
            error = null;

            string trimmedRecipe = recipeText == null ? string.Empty : recipeText.Trim();
            if (trimmedRecipe.Length == 0)
            {
                // Null or blank text is an error, so an unset config cannot silently make a piece
                // free.
                error = "recipe is empty; use NONE explicitly for a zero-cost piece";
                return false;
            }

            // NONE is accepted in any letter case and gives an empty part list.
            if (string.Equals(trimmedRecipe, "NONE", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string[] tokens = trimmedRecipe.Split(',');
            Dictionary<string, int> indexByItem = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < tokens.Length; i++)
            {
                string token = tokens[i].Trim();
                // Empty tokens, for example from a trailing comma in "Wood:2,", are skipped.
                if (token.Length == 0) continue;

                // The last colon splits, so an item name may itself contain colons; "A:B:3" gives
                // item "A:B" and amount 3.
                int separator = token.LastIndexOf(':');
                // Rejects tokens with no colon, a leading colon such as ":5", or a trailing one
                // such as "Wood:".
                if (separator <= 0 || separator >= token.Length - 1)
                {
                    error = "invalid token '" + token + "' (expected ItemPrefab:Amount)";
                    return false;
                }

                string itemName = token.Substring(0, separator).Trim();
                string amountText = token.Substring(separator + 1).Trim();

                int amount;
                // Zero and negative amounts are rejected along with text that is not a number.
                if (itemName.Length == 0 || !int.TryParse(amountText, out amount) || amount <= 0)
                {
                    error = "invalid token '" + token + "' (amount must be a positive integer)";
                    return false;
                }

                int existingIndex;
                // Repeats merge with case-sensitive matching: "Wood:2,Wood:3" becomes Wood:5, but
                // "wood" stays a separate part.
                if (indexByItem.TryGetValue(itemName, out existingIndex))
                {
                    long combinedAmount = (long)parts[existingIndex].Amount + amount;
                    if (combinedAmount > int.MaxValue)
                    {
                        error = "combined amount for '" + itemName + "' exceeds Int32.MaxValue";
                        return false;
                    }

                    // RecipePart is immutable, so a merge replaces the entry at the index where
                    // the item first appeared.
                    parts[existingIndex] = new RecipePart(itemName, (int)combinedAmount);
                    continue;
                }

                indexByItem.Add(itemName, parts.Count);
                parts.Add(new RecipePart(itemName, amount));
            }

            return true;
        }

        private ItemDrop FindItemDrop(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;

            // Prefer the preloaded working set; otherwise query the ObjectDB by name.
            GameObject prefab = _allPrefabCache.Find(prefabName, _allPrefabs);
            // ObjectDB is consulted only when the cache misses and an instance exists.
            if (prefab == null && ObjectDB.instance != null)
            {
                prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            }
            if (prefab != null)
            {
                _allPrefabCache.Remember(prefab);
            }

            // A prefab that is found but has no ItemDrop counts as not found, so the caller moves
            // on to currency conversion.
            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }

        private static string NormalizeRecipeForLog(string recipeText)
        {
            // Blank text is shown as NONE in the log.
            return string.IsNullOrWhiteSpace(recipeText) ? "NONE" : recipeText.Trim();
        }

        /// <summary>
        /// Immutable name and amount pair for one parsed recipe token.
        /// </summary>
        private sealed class RecipePart
        {
            internal string ItemPrefab { get; private set; }
            internal int Amount { get; private set; }

            internal RecipePart(string itemPrefab, int amount)
            {
                ItemPrefab = itemPrefab;
                Amount = amount;
            }
        }
    }
}
