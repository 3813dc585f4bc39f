/*
 * Loads an AssetBundle embedded in this assembly, pulls named prefabs out of it, adds them to
 * ZNetScene's prefab list and appends the build pieces to the Hammer's PieceTable. The calls must
 * run in order: loadAssets fills buildPrefabs and vfxPrefabs; AddPrefabsToZnetScene registers
 * them, repairs effect references and sets _sceneRegistrationCompleted; FinalizeZNetSceneSetup
 * then recomputes registeredBuildPrefabs against the scene and wires every hammer variant and
 * ObjectDB's Hammer. The scene prefab cache and the stable-hash map are shared state, rebuilt from
 * ZNetScene.m_prefabs at the start of each pass. EnsureRuntimeHammerPieces repeats the piece
 * addition later for any table recognised as the Hammer's and reports how many pieces it added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ElriVan
{
/// <summary>
/// Loads the embedded AssetBundle, registers its prefabs in ZNetScene and adds the build pieces
/// to the Hammer's PieceTable.
/// </summary>
public class ModResourceLoader
{
    /// <summary>
    /// Filled by LoadPieces in the order of BuildPieceList.buildPieces, minus blank, duplicate,
    /// throwing or missing names; it holds every loaded piece, registered or not.
    /// </summary>
    public readonly List<GameObject> buildPrefabs = new List<GameObject>();
    public readonly List<GameObject> vfxPrefabs   = new List<GameObject>();
    /// <summary>Subset of <see cref="buildPrefabs"/> successfully registered in ZNetScene.</summary>
    public readonly List<GameObject> registeredBuildPrefabs = new List<GameObject>();

    /// <summary>
    /// Matched as a case-insensitive suffix of the manifest resource names, so the first resource
    /// whose name ends with it is used.
    /// </summary>
    private const string BundleResourceName = "pelrovan";
    /// <summary>Asset path inside the bundle.</summary>
    private const string BaseAssetPath = "Assets/Custom/Comission/AlreVex/";

    /// <summary>
    /// Rebuilt from ZNetScene.m_prefabs before each registration or finalize pass, and told through
    /// Remember about each prefab RegisterPrefab adds, so lookups in the same pass see it.
    /// </summary>
    private readonly PrefabLookupCache _scenePrefabCache = new PrefabLookupCache();
    /// <summary>
    /// Maps BrivovelHashCompat.StableHash of each scene prefab name to the first name that produced
    /// it, so RegisterPrefab can refuse a new name whose hash is already taken.
    /// </summary>
    private readonly Dictionary<int, string> _sceneHashNames = new Dictionary<int, string>();
    private readonly EffectReferenceMapper _effectReferenceMapper = new EffectReferenceMapper();

    /// <summary>
    /// Resolved once by reflection; when ObjectDB has no such field this is null and
    /// InvalidateObjectDbBuildPieceCache skips its work.
    /// </summary>
    private static readonly FieldInfo ObjectDbBuildPiecesField =
        typeof(ObjectDB).GetField(
            "m_buildPieces",
            BindingFlags.Instance |
            BindingFlags.NonPublic |
            BindingFlags.Public);
    /// <summary>
    /// Static, so the missing-field warning is logged at most once per process.
    /// </summary>
    private static bool _loggedMissingObjectDbBuildPiecesField;

    /// <summary>
    /// Each of these found in the scene is pointed at the Hammer's PieceTable in
    /// SetupBuildPiecesList; names not in the scene are skipped.
    /// </summary>
    private static readonly string[] HammerNames = new string[] {
        "Hammer", "HammerIron", "HammerDverger", "HammerBlackmetal"
    };

    private static readonly string[] OtherPrefabNames = new string[0];

    public AssetBundle assetBundle;
    /// <summary>
    /// Reset by loadAssets and set only at the end of AddPrefabsToZnetScene; setupBuildPiecesListDB
    /// does nothing until it is true.
    /// </summary>
    private bool _sceneRegistrationCompleted;

    /// <summary>
    /// Loads the embedded AssetBundle and the piece and object prefabs it contains.
    /// </summary>
    public void loadAssets()
    {
        // Clearing the lists and the flag lets a repeated call start over instead of appending the
        // same prefabs twice.
        buildPrefabs.Clear();
        vfxPrefabs.Clear();
        registeredBuildPrefabs.Clear();
        _sceneRegistrationCompleted = false;

        assetBundle = GetAssetBundleFromResources(BundleResourceName);
        // Without a bundle the lists stay empty, so later registration adds nothing.
        if (assetBundle == null) return;

        LoadPieces(BaseAssetPath + "Pieces/");
        LoadOther(BaseAssetPath + "Other/");
    }

    /// <summary>Registers loaded prefabs in vanilla <see cref="ZNetScene"/>.</summary>
    public void AddPrefabsToZnetScene(ZNetScene zNetScene)
    {
        if (zNetScene == null || zNetScene.m_prefabs == null) return;

        registeredBuildPrefabs.Clear();
        // Both lookups are rebuilt from the current scene list first, so conflicts are judged
        // against whatever the game or other mods registered before this call.
        _scenePrefabCache.Rebuild(zNetScene.m_prefabs);
        RebuildSceneHashCache(zNetScene.m_prefabs);
        RegisterPrefabCollection(vfxPrefabs, zNetScene, null);
        RegisterPrefabCollection(buildPrefabs, zNetScene, registeredBuildPrefabs);
        // Rebuilt only after our prefabs are in the scene list, so the mapper sees them before
        // each accepted build piece is repaired.
        _effectReferenceMapper.Rebuild(zNetScene.m_prefabs);
        for (int i = 0; i < registeredBuildPrefabs.Count; i++)
            _effectReferenceMapper.RepairBuildPiece(registeredBuildPrefabs[i]);
        _sceneRegistrationCompleted = true;
    }

    /// <summary>Wires Hammer's PieceTable to our custom build pieces.</summary>
    public void FinalizeZNetSceneSetup(ZNetScene zNetScene)
    {
        if (zNetScene == null || zNetScene.m_prefabs == null) return;

        // Rebuilt again because the scene list may have changed since AddPrefabsToZnetScene.
        _scenePrefabCache.Rebuild(zNetScene.m_prefabs);
        // Keeps only build prefabs that are the very object the scene holds under their name, so a
        // piece replaced by another prefab of the same name drops out.
        RefreshRegisteredBuildPrefabs(zNetScene.m_prefabs);
        SetupBuildPiecesList(zNetScene);
        // The ZNetScene Hammer and ObjectDB's Hammer may share a table; additions are deduplicated
        // by name, so the second pass adds nothing twice.
        setupBuildPiecesListDB();
    }

    /// <summary>
    /// Adds the registered build pieces to the PieceTable of the Hammer found in ObjectDB.
    /// </summary>
    public void setupBuildPiecesListDB()
    {
        ObjectDB objectDb = ObjectDB.instance;
        if (objectDb == null || objectDb.m_items == null ||
            !_sceneRegistrationCompleted) return;

        // Looks up by item name first, then scans m_items for an exact name match.
        GameObject hammer = objectDb.GetItemPrefab("Hammer");
        if (hammer == null)
        {
            hammer = objectDb.m_items.Find(x => x != null && x.name == "Hammer");
        }

        PieceTable pieceTable;
        if (!TryGetPieceTable(hammer, out pieceTable)) return;

        // After the pieces are added, ObjectDB's m_buildPieces field is set to null by reflection.
        AddBuildPrefabsToPieceTable(pieceTable, registeredBuildPrefabs);
        SyrinoBuildMenuCompat.EnsureCategoryOnPieceTable(pieceTable, Piece.PieceCategory.Misc);
        InvalidateObjectDbBuildPieceCache(objectDb);
    }

    public bool IsHammerPieceTable(PieceTable pieceTable)
    {
        if (pieceTable == null) return false;

        ObjectDB objectDb = ObjectDB.instance;
        if (objectDb == null || objectDb.m_items == null) return false;

        GameObject hammer = objectDb.GetItemPrefab("Hammer");
        if (hammer == null)
        {
            hammer = objectDb.m_items.Find(x => x != null && x.name == "Hammer");
        }

        PieceTable hammerPieceTable;
        if (!TryGetPieceTable(hammer, out hammerPieceTable)) return false;

        // A table counts as the Hammer's when it is the same instance, or when both share the same
        // non-empty name under ordinal comparison.
        return ReferenceEquals(pieceTable, hammerPieceTable) ||
               (!string.IsNullOrEmpty(pieceTable.name) &&
                string.Equals(pieceTable.name, hammerPieceTable.name, StringComparison.Ordinal));
    }

    public int EnsureRuntimeHammerPieces(PieceTable pieceTable)
    {
        if (!IsHammerPieceTable(pieceTable) || pieceTable.m_pieces == null) return 0;

        // Returns the count difference across the call: a table of 40 pieces with 3 new registered
        // pieces ends at 43, giving 3; it is 0 for a non-Hammer table.
        int before = pieceTable.m_pieces.Count;
        AddBuildPrefabsToPieceTable(pieceTable, registeredBuildPrefabs);
        SyrinoBuildMenuCompat.EnsureCategoryOnPieceTable(pieceTable, Piece.PieceCategory.Misc);
        if (ObjectDB.instance != null)
            InvalidateObjectDbBuildPieceCache(ObjectDB.instance);
        return pieceTable.m_pieces.Count - before;
    }

    public IEnumerable<GameObject> EnumerateAudioPrefabs()
    {
        // Lazily yields non-null build prefabs first, then non-null vfx prefabs, reading the lists
        // as they are at enumeration time.
        for (int i = 0; i < buildPrefabs.Count; i++)
        {
            if (buildPrefabs[i] != null) yield return buildPrefabs[i];
        }
        for (int i = 0; i < vfxPrefabs.Count; i++)
        {
            if (vfxPrefabs[i] != null) yield return vfxPrefabs[i];
        }
    }

    #region asset loading

    private void LoadPieces(string path)
    {
        LoadPrefabCollection(BuildPieceList.buildPieces, path, buildPrefabs, "piece");
    }

    private void LoadOther(string path)
    {
        LoadPrefabCollection(OtherPrefabNames, path, vfxPrefabs, "object");
    }

    private void LoadPrefabCollection(string[] prefabNames, string path, List<GameObject> destination, string assetKind)
    {
        if (prefabNames == null || destination == null || assetBundle == null) return;

        // Ordinal comparison treats names differing only in case as distinct entries.
        HashSet<string> seenNames = new HashSet<string>(StringComparer.Ordinal);
        List<string> missingAssets = new List<string>();

        for (int i = 0; i < prefabNames.Length; i++)
        {
            string prefabName = prefabNames[i];
            if (string.IsNullOrWhiteSpace(prefabName)) continue;
            if (!seenNames.Add(prefabName))
            {
                if (Launch.Log != null)
                {
                    Launch.Log.LogWarning("Duplicate " + assetKind + " entry ignored while loading: " + prefabName);
                }
                continue;
            }

            GameObject prefab = null;
            try
            {
                // Full asset path is the folder plus name plus ".prefab", for example
                // BaseAssetPath + "Pieces/" + name + ".prefab".
                prefab = assetBundle.LoadAsset<GameObject>(path + prefabName + ".prefab");
            }
            catch (Exception ex)
            {
                if (Launch.Log != null)
                {
                    Launch.Log.LogError("Failed to load " + assetKind + " '" + prefabName + "': " + ex);
                }
                // A throwing load is logged and skipped; the remaining names still load.
                continue;
            }

            if (prefab == null)
            {
                missingAssets.Add(prefabName);
                continue;
            }

            // Shader replacement runs only on prefabs that loaded, before they join the
            // destination list.
            ShaderReplacment.Replace(prefab);
            destination.Add(prefab);
        }

        if (missingAssets.Count > 0 && Launch.Log != null)
        {
            // At most 24 names are listed: with 30 missing the message gives the count 30, the
            // first 24 names and ", ...".
            int take = Math.Min(missingAssets.Count, 24);
            string sample = string.Join(", ", missingAssets.GetRange(0, take).ToArray());
            if (missingAssets.Count > take) sample += ", ...";
            Launch.Log.LogWarning(
                "AssetBundle is missing " + missingAssets.Count + " " + assetKind + " prefab(s): " + sample);
        }
    }

    /// <summary>
    /// Reads the embedded AssetBundle from this mod's resources. The resource is identified by
    /// its name suffix so it works regardless of the resource namespace.
    /// </summary>
    private AssetBundle GetAssetBundleFromResources(string filename)
    {
        Assembly exec = Assembly.GetExecutingAssembly();
        string[] resourceNames = exec.GetManifestResourceNames();

        string resourcePath = null;
        for (int i = 0; i < resourceNames.Length; i++)
        {
            // The first suffix match in GetManifestResourceNames order wins.
            if (resourceNames[i].EndsWith(filename, StringComparison.OrdinalIgnoreCase))
            {
                resourcePath = resourceNames[i];
                break;
            }
        }

        if (string.IsNullOrEmpty(resourcePath))
        {
            if (Launch.Log != null)
            {
                Launch.Log.LogError("Embedded AssetBundle resource not found: " + filename);
            }
            return null;
        }

        // The stream stays open while the bundle lives, because the bundle reads its assets from
        // it when they are loaded. It is disposed only when no bundle was made from it.
        Stream stream = exec.GetManifestResourceStream(resourcePath);
        if (stream == null)
        {
            if (Launch.Log != null)
            {
                Launch.Log.LogError("Could not open embedded AssetBundle resource: " + resourcePath);
            }
            return null;
        }

        AssetBundle bundle = AssetBundle.LoadFromStream(stream);
        if (bundle == null)
        {
            // Only here is the stream disposed, since no bundle was made from it.
            stream.Dispose();
            if (Launch.Log != null)
            {
                Launch.Log.LogError("AssetBundle.LoadFromStream returned null for: " + resourcePath);
            }
        }
        return bundle;
    }

    #endregion

    #region zNetScene registration

    private void RebuildSceneHashCache(List<GameObject> prefabs)
    {
        _sceneHashNames.Clear();
        if (prefabs == null) return;

        for (int i = 0; i < prefabs.Count; i++)
        {
            GameObject prefab = prefabs[i];
            // Null or unnamed scene prefabs are skipped; on a hash collision among existing
            // prefabs the first name is kept.
            if (prefab == null || string.IsNullOrEmpty(prefab.name)) continue;

            int hash = BrivovelHashCompat.StableHash(prefab.name);
            if (!_sceneHashNames.ContainsKey(hash)) _sceneHashNames.Add(hash, prefab.name);
        }
    }

    private void RegisterPrefabCollection(List<GameObject> prefabs, ZNetScene zNetScene, List<GameObject> registered)
    {
        if (prefabs == null) return;

        for (int i = 0; i < prefabs.Count; i++)
        {
            GameObject prefab = prefabs[i];
            bool accepted = RegisterPrefab(prefab, zNetScene);
            // Only accepted, non-null prefabs go into the registered list; null is passed for vfx,
            // which are registered but not tracked.
            if (accepted && registered != null && prefab != null) registered.Add(prefab);
        }
    }

    /// <summary>Returns true when the exact prefab exists in the scene after registration.</summary>
    private bool RegisterPrefab(GameObject prefab, ZNetScene zNetScene)
    {
        if (prefab == null || string.IsNullOrEmpty(prefab.name) || zNetScene == null ||
            zNetScene.m_prefabs == null) return false;

        // A same-named entry that is this exact object returns true, so repeating registration is
        // harmless; a different object keeps its place and ours is rejected.
        GameObject existing = _scenePrefabCache.Find(prefab.name, zNetScene.m_prefabs);
        if (existing != null)
        {
            if (existing == prefab) return true;

            if (Launch.Log != null)
            {
                Launch.Log.LogWarning("Prefab name conflict for '" + prefab.name +
                    "'. Keeping the prefab already registered by the game or another mod.");
            }
            return false;
        }

        // A name check alone is not enough: a different name with the same stable hash is refused
        // too.
        int hash = BrivovelHashCompat.StableHash(prefab.name);
        string registeredName;
        if (_sceneHashNames.TryGetValue(hash, out registeredName))
        {
            if (Launch.Log != null)
            {
                Launch.Log.LogError("Cannot register prefab '" + prefab.name +
                    "': stable hash is already used by '" + registeredName + "'.");
            }
            return false;
        }

        // Scene list, cache and hash map are updated together so later prefabs in this pass see
        // this one.
        zNetScene.m_prefabs.Add(prefab);
        _scenePrefabCache.Remember(prefab);
        _sceneHashNames[hash] = prefab.name;
        return true;
    }

    private void RefreshRegisteredBuildPrefabs(List<GameObject> scenePrefabs)
    {
        registeredBuildPrefabs.Clear();
        if (scenePrefabs == null) return;

        for (int i = 0; i < buildPrefabs.Count; i++)
        {
            GameObject prefab = buildPrefabs[i];
            if (prefab == null || string.IsNullOrEmpty(prefab.name)) continue;

            GameObject sceneObject = _scenePrefabCache.Find(prefab.name, scenePrefabs);
            if (sceneObject == prefab) registeredBuildPrefabs.Add(prefab);
        }
    }

    #endregion

    #region Hammer + Raven guide wiring

    private void SetupBuildPiecesList(ZNetScene zNetScene)
    {
        // Resolve Hammer's PieceTable from ZNetScene
        GameObject hammerObject = _scenePrefabCache.Find("Hammer", zNetScene.m_prefabs);

        PieceTable hammerPieceTable;
        if (!TryGetPieceTable(hammerObject, out hammerPieceTable))
        {
            if (Launch.Log != null)
            {
                Launch.Log.LogError("Hammer PieceTable could not be resolved in ZNetScene.");
            }
            return;
        }

        // Point every hammer variant at the same PieceTable.
        for (int i = 0; i < HammerNames.Length; i++)
        {
            GameObject obj = _scenePrefabCache.Find(HammerNames[i], zNetScene.m_prefabs);
            if (obj == null) continue;

            ItemDrop itemDrop = obj.GetComponent<ItemDrop>();
            if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
            {
                if (Launch.Log != null)
                {
                    Launch.Log.LogWarning("Build tool has invalid ItemDrop data: " + HammerNames[i]);
                }
                continue;
            }

            // Overwrites each variant's m_buildPieces with the Hammer's table.
            itemDrop.m_itemData.m_shared.m_buildPieces = hammerPieceTable;
        }

        // Resolved once and applied to each registered piece; a null raven makes SetupRavenGuide
        // do nothing.
        GameObject ravenPrefab = GetRavenGuidePrefab(zNetScene);
        for (int i = 0; i < registeredBuildPrefabs.Count; i++)
        {
            SetupRavenGuide(registeredBuildPrefabs[i], ravenPrefab);
        }

        AddBuildPrefabsToPieceTable(hammerPieceTable, registeredBuildPrefabs);
        SyrinoBuildMenuCompat.EnsureCategoryOnPieceTable(hammerPieceTable,
            Piece.PieceCategory.Misc);
    }

    private void AddBuildPrefabsToPieceTable(PieceTable pieceTable, List<GameObject> prefabs)
    {
        if (pieceTable == null || pieceTable.m_pieces == null || prefabs == null) return;

        List<GameObject> pieces = pieceTable.m_pieces;
        // Names already in the table, plus each name added in this loop, are skipped, so neither
        // existing pieces nor duplicates in the input are added twice.
        HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < pieces.Count; i++)
        {
            GameObject piece = pieces[i];
            if (piece != null && !string.IsNullOrEmpty(piece.name)) names.Add(piece.name);
        }

        for (int i = 0; i < prefabs.Count; i++)
        {
            GameObject prefab = prefabs[i];
            if (prefab == null || string.IsNullOrEmpty(prefab.name)) continue;
            if (names.Contains(prefab.name)) continue;

            GameObject existing = pieces.Find(x => x != null && x.name == prefab.name);
            if (existing != null)
            {
                names.Add(prefab.name);
                continue;
            }

            pieces.Add(prefab);
            names.Add(prefab.name);
        }
    }

    private static void InvalidateObjectDbBuildPieceCache(ObjectDB objectDb)
    {
        if (objectDb == null) return;

        if (ObjectDbBuildPiecesField == null)
        {
            if (!_loggedMissingObjectDbBuildPiecesField && Launch.Log != null)
            {
                _loggedMissingObjectDbBuildPiecesField = true;
                Launch.Log.LogWarning(
                    "ObjectDB.m_buildPieces was not found. Build-piece cache invalidation was skipped; " +
                    "verify the current Valheim API.");
            }
            return;
        }

        try
        {
            // SetValue may throw; the failure is logged as a warning on every call.
            ObjectDbBuildPiecesField.SetValue(objectDb, null);
        }
        catch (Exception ex)
        {
            if (Launch.Log != null)
            {
                Launch.Log.LogWarning("Could not invalidate ObjectDB build-piece cache: " + ex);
            }
        }
    }

    /// <summary>
    /// Resolves the "Ravens" prefab, falling back to the workbench's GuidePoint raven – or returns null.
    /// </summary>
    private GameObject GetRavenGuidePrefab(ZNetScene zNetScene)
    {
        // Tries the "Ravens" prefab, then the raven set on the workbench's GuidePoint child,
        // otherwise null.
        GameObject raven = _scenePrefabCache.Find("Ravens", zNetScene.m_prefabs);
        if (raven != null) return raven;

        GameObject workbench = _scenePrefabCache.Find("piece_workbench", zNetScene.m_prefabs);
        if (workbench == null) return null;

        Transform guidePointTransform = workbench.transform.Find("GuidePoint");
        if (guidePointTransform == null) return null;

        GuidePoint guidePoint = guidePointTransform.GetComponent<GuidePoint>();
        return guidePoint != null ? guidePoint.m_ravenPrefab : null;
    }

    /// <summary>Sets GuidePoint.m_ravenPrefab on a single prefab.</summary>
    private void SetupRavenGuide(GameObject gameObject, GameObject ravenPrefab)
    {
        if (gameObject == null || ravenPrefab == null) return;

        // Transform.Find with a plain name searches only direct children.
        Transform guidePointTransform = gameObject.transform.Find("GuidePoint");
        if (guidePointTransform == null) return;

        GuidePoint guidePoint = guidePointTransform.GetComponent<GuidePoint>();
        if (guidePoint != null) guidePoint.m_ravenPrefab = ravenPrefab;
    }

    #endregion

    private static bool TryGetPieceTable(GameObject tool, out PieceTable pieceTable)
    {
        pieceTable = null;
        if (tool == null) return false;

        ItemDrop itemDrop = tool.GetComponent<ItemDrop>();
        if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
        {
            return false;
        }

        pieceTable = itemDrop.m_itemData.m_shared.m_buildPieces;
        // True only when both the table and its m_pieces list exist, so callers may use m_pieces
        // directly.
        return pieceTable != null && pieceTable.m_pieces != null;
    }
}
}
