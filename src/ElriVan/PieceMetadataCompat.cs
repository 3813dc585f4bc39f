/*
 * Fills in Piece usage flags from a piece's category and lowercase substrings of its prefab name,
 * and logs a summary of pieces with incomplete metadata. Apply ORs the inferred flags into
 * m_usage, so it never clears flags already set, then calls
 * SyrinoBuildMenuCompat.ApplyProviderUsageTag and falls back to Craftpiece if the piece still has
 * none. Audit counts each kind of problem across a prefab list and names at most 24 offending
 * prefabs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ElriVan
{
/// <summary>
/// Fills in missing usage tags on build pieces and reports pieces whose metadata is incomplete.
/// </summary>
internal static class PieceMetadataCompat
{
    private const int MaxAuditNames = 24;

    public static void Apply(Piece piece, string prefabName)
    {
        if (piece == null) return;
        // A null requirement list is replaced with an empty array.
        if (piece.m_resources == null) piece.m_resources = new Piece.Requirement[0];

        Piece.UsageTagFlags inferred = InferUsageTags(piece, prefabName);
        piece.m_usage |= inferred;
        SyrinoBuildMenuCompat.ApplyProviderUsageTag(piece);
        // Checked after the provider call, so every piece passed in ends with at least one usage
        // flag.
        if (piece.m_usage == Piece.UsageTagFlags.None) piece.m_usage = Piece.UsageTagFlags.Craftpiece;
    }

    public static void Audit(IList<GameObject> prefabs)
    {
        if (prefabs == null || Launch.Log == null) return;

        int total = 0;
        int noPiece = 0;
        int disabled = 0;
        int zeroUsage = 0;
        int invalidCategory = 0;
        int missingIcon = 0;
        var badNames = new List<string>();

        for (int i = 0; i < prefabs.Count; i++)
        {
            GameObject prefab = prefabs[i];
            if (prefab == null) continue;
            total++;

            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null)
            {
                noPiece++;
                // A prefab without a Piece counts only as noPiece; the other checks need the
                // component.
                RememberBadName(badNames, prefab.name + "[no Piece]");
                continue;
            }

            bool hasProblem = false;
            // One piece can raise several counters, yet its name is listed once.
            if (!piece.m_enabled) { disabled++; hasProblem = true; }
            if (piece.m_usage == Piece.UsageTagFlags.None) { zeroUsage++; hasProblem = true; }
            if (!IsValidCategory(piece.m_category)) { invalidCategory++; hasProblem = true; }
            if (piece.m_icon == null) { missingIcon++; hasProblem = true; }
            if (hasProblem) RememberBadName(badNames, prefab.name);
        }

        // Logged even when nothing is wrong, giving total=0 for an empty list.
        Launch.Log.LogInfo(
            "Build-piece metadata audit: total=" + total +
            ", noPiece=" + noPiece +
            ", disabled=" + disabled +
            ", zeroUsage=" + zeroUsage +
            ", invalidCategory=" + invalidCategory +
            ", missingIcon=" + missingIcon + ".");
        if (badNames.Count > 0)
        {
            // The list holds at most MaxAuditNames entries, so totals can exceed the names shown.
            Launch.Log.LogWarning("Build-piece metadata requires attention: " + string.Join(", ", badNames.ToArray()));
        }
    }

    private static Piece.UsageTagFlags InferUsageTags(Piece piece, string prefabName)
    {
        // Building and Structure come only from the category and the structural names below, so a
        // piece that matches nothing is left to the Craftpiece fallback in Apply.
        Piece.UsageTagFlags flags = UsageFromClassicCategory(piece.m_category);
        // The name is prefabName, else piece.name, lowercased and matched as substrings anywhere,
        // so "iron_gate_bridge" gets Door from "gate" plus Exploration, Structure and Building
        // from "bridge", on top of the category flags.
        string name = (prefabName ?? piece.name ?? string.Empty).ToLowerInvariant();

        if (ContainsAny(name, "floor", "platform", "celling", "ceiling")) flags |= Piece.UsageTagFlags.Floor;
        if (ContainsAny(name, "wall", "window")) flags |= Piece.UsageTagFlags.Wall;
        if (ContainsAny(name, "roof")) flags |= Piece.UsageTagFlags.Roof;
        if (ContainsAny(name, "stair", "ladder", "ramp", "step")) flags |= Piece.UsageTagFlags.Stairs;
        if (ContainsAny(name, "door", "gate", "hatch")) flags |= Piece.UsageTagFlags.Door;
        if (ContainsAny(name, "beam", "pole", "pillar", "column", "arch", "frame", "trim", "railing", "ledge",
                        "counter", "oriel", "slab", "corridor", "room", "chamber", "crypt", "cave", "castle",
                        "entrance", "start", "endcap", "crossroad", "divider", "chasm", "hole", "shrine",
                        "tunnel", "slope"))
        {
            flags |= Piece.UsageTagFlags.Structure | Piece.UsageTagFlags.Building;
        }
        if (ContainsAny(name, "bridge"))
        {
            flags |= Piece.UsageTagFlags.Exploration | Piece.UsageTagFlags.Structure |
                     Piece.UsageTagFlags.Building;
        }
        if (ContainsAny(name, "stake", "spike", "fence", "palisade", "barricade", "defense", "ballista", "trap"))
        {
            flags |= Piece.UsageTagFlags.Defense;
        }
        if (ContainsAny(name, "chair", "bench", "table", "bed", "throne", "stool"))
        {
            flags |= Piece.UsageTagFlags.Comfort;
        }
        if (ContainsAny(name, "torch", "light", "lantern", "brazier", "candle", "fire"))
        {
            flags |= Piece.UsageTagFlags.Light;
        }
        if (ContainsAny(name, "chest", "storage", "shelf", "rack")) flags |= Piece.UsageTagFlags.Storage;
        if (ContainsAny(name, "deco", "decor", "raven", "dragon", "head_", "head1", "head2", "vigvisir", "rune"))
        {
            flags |= Piece.UsageTagFlags.Decoration;
        }
        if (ContainsAny(name, "workbench", "forge", "cauldron", "craft", "smelter", "kiln", "oven", "windmill",
                        "spinning"))
        {
            flags |= Piece.UsageTagFlags.Crafting;
        }
        if (ContainsAny(name, "food", "cheese")) flags |= Piece.UsageTagFlags.FoodStation;
        if (ContainsAny(name, "mead")) flags |= Piece.UsageTagFlags.MeadSheet;
        if (ContainsAny(name, "feast")) flags |= Piece.UsageTagFlags.Feast;
        if (ContainsAny(name, "stack", "pile")) flags |= Piece.UsageTagFlags.Stockpile;
        if (ContainsAny(name, "seasonal", "yule", "midsummer")) flags |= Piece.UsageTagFlags.Seasonal;

        return flags;
    }

    private static Piece.UsageTagFlags UsageFromClassicCategory(Piece.PieceCategory category)
    {
        // Maps each listed category to one usage flag; Misc yields Craftpiece directly.
        switch (category)
        {
            case Piece.PieceCategory.Crafting:            return Piece.UsageTagFlags.Crafting;
            case Piece.PieceCategory.BuildingWorkbench:
            case Piece.PieceCategory.BuildingStonecutter: return Piece.UsageTagFlags.Building;
            case Piece.PieceCategory.Furniture:           return Piece.UsageTagFlags.Comfort;
            case Piece.PieceCategory.Feasts:              return Piece.UsageTagFlags.Feast;
            case Piece.PieceCategory.Food:                return Piece.UsageTagFlags.FoodStation;
            case Piece.PieceCategory.Meads:               return Piece.UsageTagFlags.MeadSheet;
            case Piece.PieceCategory.Misc:                return Piece.UsageTagFlags.Craftpiece;
            // Unlisted categories, such as a custom one, add nothing here.
            default:                                      return Piece.UsageTagFlags.None;
        }
    }

    private static bool IsValidCategory(Piece.PieceCategory category)
    {
        return SyrinoBuildMenuCompat.IsKnownCategory(category);
    }

    private static bool ContainsAny(string value, params string[] needles)
    {
        // Null or empty text matches nothing; needles are compared ordinally, so case must already
        // match.
        if (string.IsNullOrEmpty(value) || needles == null) return false;
        for (int i = 0; i < needles.Length; i++)
        {
            if (!string.IsNullOrEmpty(needles[i]) && value.IndexOf(needles[i], System.StringComparison.Ordinal) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    private static void RememberBadName(List<string> names, string name)
    {
        // Names beyond the cap are dropped, and null or empty names are never added.
        if (names.Count >= MaxAuditNames) return;
        if (!string.IsNullOrEmpty(name)) names.Add(name);
    }
}
}
