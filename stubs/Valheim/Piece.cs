// Stand-in for the game's build pieces and piece tables (the game is not rebuilt): the fields that
// the plug-in reads and sets.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        BuildingWorkbench = 2,
        BuildingStonecutter = 3,
        Furniture = 4,
        Feasts = 5,
        Food = 6,
        Meads = 7,
        Max = 8,
        All = 100
    }

    [Flags]
    public enum UsageTagFlags
    {
        None = 0,
        Building = 1 << 0,
        Structure = 1 << 1,
        Floor = 1 << 2,
        Wall = 1 << 3,
        Roof = 1 << 4,
        Stairs = 1 << 5,
        Door = 1 << 6,
        Exploration = 1 << 7,
        Defense = 1 << 8,
        Comfort = 1 << 9,
        Light = 1 << 10,
        Storage = 1 << 11,
        Decoration = 1 << 12,
        Crafting = 1 << 13,
        FoodStation = 1 << 14,
        MeadSheet = 1 << 15,
        Feast = 1 << 16,
        Stockpile = 1 << 17,
        Seasonal = 1 << 18,
        Craftpiece = 1 << 19
    }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public PieceCategory m_category;
    public bool m_enabled = true;
    public Requirement[] m_resources = new Requirement[0];
    public UsageTagFlags m_usage;
    public Sprite m_icon;
    public CraftingStation m_craftingStation;
    public EffectList m_placeEffect = new EffectList();
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();

    // The game builds the player's list of placeable pieces here; the plug-in patches this method and
    // reads none of that list, so nothing is built. Not inlined, so the patches reach every caller.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(Player player)
    {
    }
}

public class CraftingStation : MonoBehaviour
{
}

public class WearNTear : MonoBehaviour
{
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
}

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];
}

public class GuidePoint : MonoBehaviour
{
    public GameObject m_ravenPrefab;
}

public class InstanceRenderer : MonoBehaviour
{
    public Material m_material;
}
