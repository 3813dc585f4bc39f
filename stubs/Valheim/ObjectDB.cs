// Stand-in for the game's item database, items and scene prefab list (the game is not rebuilt).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
    }

    public ItemData m_itemData = new ItemData();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    // The game's cached list of build pieces; null makes the game build it again.
    private List<Piece> m_buildPieces;

    private void Awake()
    {
        instance = this;
    }

    // The world's database takes the items of the one made in the main menu. Not inlined, so the
    // plug-in's patch reaches every caller.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_buildPieces = null;
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.Find(item => item != null && item.name == name);
    }
}

public class ZNetScene : MonoBehaviour
{
    public List<GameObject> m_prefabs = new List<GameObject>();

    // The game indexes m_prefabs by stable hash here; the plug-in reads none of that index.
    private void Awake()
    {
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // Set by the host: true when the game runs as a dedicated server.
    public bool m_dedicated;

    private void Awake()
    {
        instance = this;
    }

    public bool IsDedicated()
    {
        return m_dedicated;
    }
}
