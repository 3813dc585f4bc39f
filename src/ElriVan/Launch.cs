/*
 * Boots the plugin under BepInEx: Awake sets up server-synced recipe configuration, registers the
 * build category, loads the asset prefabs, hands them to the builder and the Jotunn registrar, and
 * then hooks game methods through Harmony. The patched callbacks repeat category preparation and
 * piece or recipe reapplication at several points: the main menu, the HUD, ObjectDB, DungeonDB,
 * PieceTable.UpdateAvailable and ZNetScene. Every callback works on the shared static loader and
 * builder instances. Most callbacks catch and log their own exceptions, so a failing step does not
 * abort the game method being patched; a configuration failure in Awake is rethrown.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ElriVan
{
    /// <summary>
    /// Jotunn is a hard dependency with a minimum version. The other three are soft, so they load
    /// first when installed, but this plugin still loads without them.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, SyrinoBuildMenuCompat.MinimumJotunnVersion)]
    [BepInDependency(SyrinoBuildMenuCompat.LegacyBuildMenuGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(SyrinoBuildMenuCompat.HammerTimeGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(SyrinoCurrencyCompat.PluginGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Launch : BaseUnityPlugin
    {
        public const string PluginGUID = "brivovel.beldevio.ElriVan";
        public const string PluginName = "ElriVan";
        public const string PluginVersion = "1.1.9";
        /// <summary>
        /// These shared instances hold the loaded and registered prefab lists that every patch
        /// callback reads and updates.
        /// </summary>
        public static readonly ModResourceLoader modResourceLoader = new ModResourceLoader();
        public static readonly BuildPieceBuilder buildPieceBuilder = new BuildPieceBuilder();
        internal static ManualLogSource Log;

        /// <summary>
        /// Assigned in Awake before any patch is registered, because RegisterPatch patches through
        /// this field. It is set back to null in OnDestroy.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// Set only after runMaterialFix succeeds. A failed repair is therefore retried on the next
        /// ZNetScene.Awake, and a successful one is never repeated while the process lives.
        /// </summary>
        private static bool _materialsFixed;
        /// <summary>
        /// An empty array selects the parameterless overload explicitly. Passing null to
        /// RegisterPatch instead matches by name alone.
        /// </summary>
        private static readonly Type[] NoParameters = Type.EmptyTypes;
        private static readonly Type[] OneObjectDbParameter = new[] { typeof(ObjectDB) };

        private void Awake()
        {
            // Assigned first so every later step and static callback can log; the callbacks still
            // null-check Log.
            Log = Logger;
            // If sync or config setup throws, the sync bridge is reset and the exception is
            // rethrown. Awake then stops, so no assets load and no patches are registered.
            try
            {
                ServerSyncBridge.Initialize(PluginGUID, PluginName, PluginVersion);
                BuildPieceRecipeConfig.Initialize(this);
                // Config edits arrive here one prefab name at a time. OnDestroy removes this
                // handler.
                BuildPieceRecipeConfig.RecipeChanged += OnRecipeChanged;
                Log.LogInfo("Embedded ServerSync initialized (ILRepack).");
            }
            catch (Exception ex)
            {
                ServerSyncBridge.Reset();
                Log.LogError("Configuration/ServerSync initialization failed: " + ex);
                throw;
            }
            InitializeSyrinoCategoryAtStartup();
            // Load failures are only logged, so the following steps run with whatever buildPrefabs
            // holds, possibly nothing.
            SafeLoadAssets();
            buildPieceBuilder.PrepareLoadedPrefabs(modResourceLoader.buildPrefabs);
            SyrinoJotunnRegistrar.RegisterPieces(modResourceLoader.buildPrefabs);
            // A registration failure is only logged; the plugin stays loaded with whichever
            // patches were applied before the failure.
            try
            {
                _harmony = new Harmony(PluginGUID);
                RegisterHarmonyPatches();
            }
            catch (Exception ex)
            {
                Log.LogError("Harmony patch registration failed: " + ex);
            }

            // The count comes from the static definition list, not from the number of prefabs that
            // actually loaded.
            Log.LogInfo(PluginName + " " + PluginVersion + " loaded with " + BuildPieceList.Definitions.Length + " configurable build pieces.");
        }

        /// <summary>
        /// Teardown runs in roughly the reverse order of Awake. The finally block clears _harmony
        /// even when unpatching throws.
        /// </summary>
        private void OnDestroy()
        {
            BuildPieceRecipeConfig.RecipeChanged -= OnRecipeChanged;
            BuildPieceRecipeConfig.Reset();
            ServerSyncBridge.Reset();
            if (_harmony != null)
            {
                try
                {
                    _harmony.UnpatchSelf();
                }
                catch (Exception ex)
                {
                    if (Log != null)
                        Log.LogError("Harmony unpatch failed: " + ex);
                }
                finally
                {
                    _harmony = null;
                }
            }
        }

        /// <summary>
        /// Each target is patched on its own, so one unavailable game method does not block the
        /// others. Harmony runs higher priorities earlier: 800 places a prefix ahead of other mods,
        /// and 0 places a postfix after them.
        /// </summary>
        private static void RegisterHarmonyPatches()
        {
            int applied = 0;
            int missing = 0;
            RegisterPatch(typeof(FejdStartup), "Awake", NoParameters, null, "FejdStartupAwakePostfix", 0, ref applied, ref missing);
            RegisterPatch(typeof(Hud), "Awake", NoParameters, "HudAwakePrefix", "HudAwakePostfix", 800, ref applied, ref missing);
            RegisterPatch(typeof(AudioMan), "Awake", NoParameters, null, "AudioManAwakePostfix", 400, ref applied, ref missing);
            RegisterPatch(typeof(ObjectDB), "CopyOtherDB", OneObjectDbParameter, null, "ObjectDbCopyOtherDbPostfix", 0, ref applied, ref missing);
            RegisterPatch(typeof(ObjectDB), "Awake", NoParameters, null, "ObjectDbAwakePostfix", 0, ref applied, ref missing);
            // DungeonDB.Start and PieceTable.UpdateAvailable are registered twice so that the
            // prefix gets priority 800 and the postfix gets 0. A single call would give both the
            // same priority.
            RegisterPatch(typeof(DungeonDB), "Start", NoParameters, "DungeonDbStartPrefix", null, 800, ref applied, ref missing);
            RegisterPatch(typeof(DungeonDB), "Start", NoParameters, null, "DungeonDbStartPostfix", 0, ref applied, ref missing);
            // Null parameters make the lookup go by name only, whatever the method's current
            // signature is.
            RegisterPatch(typeof(PieceTable), "UpdateAvailable", null, "PieceTableUpdateAvailablePrefix", null, 800, ref applied, ref missing);
            RegisterPatch(typeof(PieceTable), "UpdateAvailable", null, null, "PieceTableUpdateAvailablePostfix", 0, ref applied, ref missing);
            RegisterPatch(typeof(ZNetScene), "Awake", NoParameters, "ZNetSceneAwakePrefix", "ZNetSceneAwakePostfix", 0, ref applied, ref missing);

            // Example: if one of the ten targets cannot be found, the warning reads "registered:
            // 9; unavailable integration points: 1".
            if (Log != null)
            {
                if (missing == 0)
                    Log.LogInfo("Valheim compatibility patches registered: " + applied + ".");
                else
                    Log.LogWarning("Valheim compatibility patches registered: " + applied + "; unavailable integration points: " + missing + ".");
            }
        }

        /// <summary>
        /// A target that is not found, or a Patch call that throws, adds to missing and returns. A
        /// callback name that does not resolve throws out of CreateHarmonyMethod instead, before
        /// the try block. That exception ends the remaining registrations through the catch in
        /// Awake.
        /// </summary>
        private static void RegisterPatch(
            Type targetType,
            string targetName,
            Type[] targetParameters,
            string prefixName,
            string postfixName,
            int priority,
            ref int applied,
            ref int missing)
        {
            var target = targetParameters == null
                ? AccessTools.Method(targetType, targetName)
                : AccessTools.Method(targetType, targetName, targetParameters);

            if (target == null)
            {
                missing++;
                if (Log != null)
                    Log.LogError("Valheim API target is missing: " + FormatMethodSignature(targetType, targetName, targetParameters) + ". This patch was skipped.");
                return;
            }

            // The prefix and postfix get the same priority. Callers that need different priorities
            // use separate calls.
            var prefix = CreateHarmonyMethod(prefixName, priority);
            var postfix = CreateHarmonyMethod(postfixName, priority);
            try
            {
                _harmony.Patch(target, prefix: prefix, postfix: postfix);
                applied++;
            }
            catch (Exception ex)
            {
                missing++;
                if (Log != null)
                    Log.LogError("Failed to patch " + FormatMethodSignature(targetType, targetName, targetParameters) + ": " + ex);
            }
        }

        /// <summary>
        /// A null or empty name means "no prefix" or "no postfix" and yields null, which
        /// Harmony.Patch accepts. Otherwise AccessTools finds the named static method on Launch,
        /// including private ones.
        /// </summary>
        private static HarmonyMethod CreateHarmonyMethod(string callbackName, int priority)
        {
            if (string.IsNullOrEmpty(callbackName)) return null;

            var callback = AccessTools.Method(typeof(Launch), callbackName);
            if (callback == null)
            {
                throw new MissingMethodException(typeof(Launch).FullName, callbackName);
            }
            return new HarmonyMethod(callback) { priority = priority };
        }

        /// <summary>
        /// Builds a log-only signature. For example, PieceTable with "UpdateAvailable" and null
        /// parameters gives the full type name followed by ".UpdateAvailable(current-signature)".
        /// Parameter types are shown by short Name, and null entries appear as "&lt;null&gt;".
        /// </summary>
        private static string FormatMethodSignature(Type type, string methodName, Type[] parameters)
        {
            var text = (type != null ? type.FullName : "<null>") + "." + methodName + "(";
            if (parameters == null) return text + "current-signature)";
            for (var index = 0; index < parameters.Length; index++)
            {
                if (index > 0) text += ", ";
                text += parameters[index] != null ? parameters[index].Name : "<null>";
            }
            return text + ")";
        }

        /// <summary>
        /// Registers the category before any assets load; a failure is logged and startup
        /// continues.
        /// </summary>
        private static void InitializeSyrinoCategoryAtStartup()
        {
            try
            {
                // The call registers the category; the id logged is the one TryGetResolvedCategory
                // reports.
                SyrinoBuildMenuCompat.GetOrCreateSyrinoCategory(Piece.PieceCategory.Misc);
                Piece.PieceCategory category;
                if (Log != null && SyrinoBuildMenuCompat.TryGetResolvedCategory(out category))
                    Log.LogInfo("Syrino category startup registration complete: id=" + (int)category + ", provider=" + SyrinoBuildMenuCompat.GetProviderDescription() + ".");
            }
            catch (Exception ex)
            {
                if (Log != null)
                    Log.LogError("Syrino category startup registration failed: " + ex);
            }
        }

        /// <summary>
        /// Swallows loader exceptions so Awake can still register pieces and patches.
        /// </summary>
        private static void SafeLoadAssets()
        {
            try
            {
                modResourceLoader.loadAssets();
            }
            catch (Exception ex)
            {
                if (Log != null)
                    Log.LogError("Failed to load mod assets: " + ex);
            }
        }

        /// <summary>
        /// Returns false when ZNet has no instance yet or the check throws, so the material repair
        /// is attempted in those cases.
        /// </summary>
        private static bool IsDedicatedServer()
        {
            try
            {
                return ZNet.instance != null && ZNet.instance.IsDedicated();
            }
            catch (Exception ex)
            {
                if (Log != null)
                    Log.LogWarning("Dedicated-server check failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Points every AudioSource in the mod's audio prefabs, including inactive children, at the
        /// master mixer's output group. It returns without changes when the mixer or its group is
        /// not available.
        /// </summary>
        private static void AudioManAwakePostfix(AudioMan __instance)
        {
            if (__instance == null || __instance.m_masterMixer == null) return;
            var group = __instance.m_masterMixer.outputAudioMixerGroup;
            if (group == null) return;
            
            try
            {
                foreach (var prefab in modResourceLoader.EnumerateAudioPrefabs())
                {
                    var sources = prefab.GetComponentsInChildren<AudioSource>(true);
                    
                    for (int i = 0; i < sources.Length; i++)
                    {
                        if (sources[i] != null) sources[i].outputAudioMixerGroup = group;
                    }
                }
            }
            catch (Exception ex)
            {
                if (Log != null)
                    Log.LogError("Audio routing repair failed: " + ex);
            }
        }

        /// <summary>
        /// Category preparation is repeated at the main menu, before the HUD wakes and after it, so
        /// it is in place whichever of these runs first.
        /// </summary>
        private static void FejdStartupAwakePostfix()
        {
            PrepareSyrinoBeforeBuildUi("after FejdStartup.Awake");
        }

        private static void HudAwakePrefix()
        {
            PrepareSyrinoBeforeBuildUi("before Hud.Awake");
        }

        private static void HudAwakePostfix()
        {
            PrepareSyrinoBeforeBuildUi("after Hud.Awake");
            // This call is outside the try in PrepareSyrinoBeforeBuildUi, so the refresh is
            // requested even when that preparation failed. An exception here is not caught by this
            // callback.
            SyrinoBuildMenuCompat.RequestCategoryUiRefresh();
        }

        /// <summary>
        /// Refreshes the category, re-prepares the loaded prefabs and requests a UI refresh, in
        /// that order. The phase text only labels the log lines.
        /// </summary>
        private static void PrepareSyrinoBeforeBuildUi(string phase)
        {
            try
            {
                SyrinoBuildMenuCompat.RefreshSyrinoCategory(Piece.PieceCategory.Misc);
                buildPieceBuilder.PrepareLoadedPrefabs(modResourceLoader.buildPrefabs);
                SyrinoBuildMenuCompat.RequestCategoryUiRefresh();
                Piece.PieceCategory category;
                // The count logged here is of loaded prefabs (buildPrefabs), not of registered
                // ones.
                if (Log != null && SyrinoBuildMenuCompat.TryGetResolvedCategory(out category))
                    Log.LogInfo("Syrino build category prepared " + phase + ": id=" + (int)category + ", provider=" + SyrinoBuildMenuCompat.GetProviderDescription() + ", loadedPieces=" + modResourceLoader.buildPrefabs.Count + ".");
            }
            catch (Exception ex)
            {
                if (Log != null)
                    Log.LogWarning("Syrino pre-HUD category preparation failed " + phase + ": " + ex);
            }
        }

        private static void ObjectDbCopyOtherDbPostfix()
        {
            TrySyncObjectDbPieceTable();
        }

        private static void ObjectDbAwakePostfix()
        {
            TrySyncObjectDbPieceTable();
        }

        /// <summary>
        /// Runs after both ObjectDB.Awake and ObjectDB.CopyOtherDB. Each time, the piece list is
        /// rebuilt first and all recipes are then reapplied.
        /// </summary>
        private static void TrySyncObjectDbPieceTable()
        {
            try
            {
                modResourceLoader.setupBuildPiecesListDB();
                buildPieceBuilder.ReapplyAllRecipes();
            }
            catch (Exception ex)
            {
                if (Log != null)
                    Log.LogError("ObjectDB PieceTable synchronization failed: " + ex);
            }
        }

        private static void DungeonDbStartPrefix()
        {
            PrepareSyrinoBuildMenuIntegration("before external PieceTable indexing", true);
        }

        private static void DungeonDbStartPostfix()
        {
            PrepareSyrinoBuildMenuIntegration("after external PieceTable indexing", true);
        }

        /// <summary>
        /// Both callers pass true, so the category refresh always runs.
        /// </summary>
        private static void PrepareSyrinoBuildMenuIntegration(string phase, bool refreshCategory)
        {
            try
            {
                if (refreshCategory)
                {
                    SyrinoBuildMenuCompat.RefreshSyrinoCategory(Piece.PieceCategory.Misc);
                }
                // Category and metadata are reapplied before the piece list database is rebuilt.
                buildPieceBuilder.ReapplyRuntimeCategoryAndMetadata();
                modResourceLoader.setupBuildPiecesListDB();

                SyrinoBuildMenuCompat.RequestCategoryUiRefresh();
                if (Log != null)
                {
                    Piece.PieceCategory resolved;
                    if (SyrinoBuildMenuCompat.TryGetResolvedCategory(out resolved))
                    {
                        // Unlike the HUD preparation log, this one counts registered prefabs.
                        Log.LogInfo("Syrino build-menu integration " + phase + ": category=" + (int)resolved + ", provider=" + SyrinoBuildMenuCompat.GetProviderDescription() + ", pieces=" + modResourceLoader.registeredBuildPrefabs.Count + ".");
                    }
                }
            }
            catch (Exception ex)
            {
                if (Log != null)
                    Log.LogError("Syrino build-menu integration failed " + phase + ": " + ex);
            }
        }

        /// <summary>
        /// Acts only on the Hammer's table. As a first-priority prefix, it reattaches missing
        /// pieces before the game builds the available list, so those pieces are included in it.
        /// </summary>
        private static void PieceTableUpdateAvailablePrefix(PieceTable __instance)
        {
            if (__instance == null || !modResourceLoader.IsHammerPieceTable(__instance)) return;

            try
            {
                buildPieceBuilder.ReapplyRuntimeCategoryAndMetadata();
                // Returns how many pieces had to be put back; zero means nothing is logged.
                var reattached = modResourceLoader.EnsureRuntimeHammerPieces(__instance);
                if (reattached > 0 && Log != null)
                    Log.LogInfo("Reattached " + reattached + " Syrino build piece(s) to Hammer before PieceTable.UpdateAvailable.");
            }
            catch (Exception ex)
            {
                if (Log != null)
                    Log.LogError("Runtime Hammer piece/category repair failed: " + ex);
            }
        }

        /// <summary>
        /// Runs at priority 0, after the game's method and after other postfixes. It exposes the
        /// category on the table and syncs the legacy HUD tabs last.
        /// </summary>
        private static void PieceTableUpdateAvailablePostfix(PieceTable __instance)
        {
            if (__instance == null || !modResourceLoader.IsHammerPieceTable(__instance)) return;

            try
            {
                SyrinoBuildMenuCompat.EnsureCategoryOnPieceTable(__instance, Piece.PieceCategory.Misc);
                SyrinoBuildMenuCompat.SyncLegacyHudTabs(__instance);
            }
            catch (Exception ex)
            {
                if (Log != null)
                    Log.LogWarning("Late Syrino category exposure failed: " + ex);
            }
        }

        private static void ZNetSceneAwakePrefix(ZNetScene __instance)
        {
            // The prefix and postfix both do nothing when the scene or its prefab list is missing.
            if (__instance == null || __instance.m_prefabs == null) return;

            try
            {
                // The category and prefab preparation happen in the prefix, so the prefabs are
                // already in m_prefabs when the original Awake runs.
                SyrinoBuildMenuCompat.GetOrCreateSyrinoCategory(Piece.PieceCategory.Misc);
                buildPieceBuilder.PrepareLoadedPrefabs(modResourceLoader.buildPrefabs);
                modResourceLoader.AddPrefabsToZnetScene(__instance);
            }
            catch (Exception ex)
            {
                if (Log != null)
                    Log.LogError("ZNetScene prefab registration failed: " + ex);
            }
        }

        /// <summary>
        /// Three independent try blocks ensure that a failure in one step does not skip the later
        /// ones.
        /// </summary>
        private static void ZNetSceneAwakePostfix(ZNetScene __instance)
        {
            if (__instance == null || __instance.m_prefabs == null) return;

            try
            {
                SyrinoBuildMenuCompat.RefreshSyrinoCategory(Piece.PieceCategory.Misc);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, not the stack trace.
                if (Log != null) Log.LogWarning("Syrino category refresh failed: " + ex.Message);
            }

            try
            {
                buildPieceBuilder.SetupBuildPieces(__instance.m_prefabs, modResourceLoader.registeredBuildPrefabs);
            }
            catch (Exception ex)
            {
                if (Log != null)
                    Log.LogError("Build-piece configuration failed: " + ex);
            }

            try
            {
                modResourceLoader.FinalizeZNetSceneSetup(__instance);
            }
            catch (Exception ex)
            {
                if (Log != null)
                    Log.LogError("ZNetScene PieceTable finalization failed: " + ex);
            }

            // Skipped on dedicated servers. It runs at most once successfully per process because
            // of _materialsFixed.
            if (!_materialsFixed && !IsDedicatedServer())
            {
                try
                {
                    ShaderReplacment.runMaterialFix();
                    _materialsFixed = true;
                }
                catch (Exception ex)
                {
                    if (Log != null)
                        Log.LogError("Shader/material repair failed: " + ex);
                }
            }
        }

        /// <summary>
        /// Handles a change to one recipe config entry. Only the named prefab's recipe is
        /// reapplied, not all of them.
        /// </summary>
        private static void OnRecipeChanged(string prefabName)
        {
            try
            {
                buildPieceBuilder.ReapplyRecipe(prefabName);
            }
            catch (Exception ex)
            {
                if (Log != null)
                    Log.LogError("Live recipe refresh failed for '" + prefabName + "': " + ex);
            }
        }
    }
}
