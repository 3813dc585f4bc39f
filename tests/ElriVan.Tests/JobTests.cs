/*
 * Drives the plug-in end to end. Each test opens a GameSession, which loads the plug-in through
 * Launch with optional config text. It then starts the game parts it needs and checks what the
 * plug-in did to the config file, prefabs, the hammer's table, HUD tabs, materials, audio and
 * Harmony patches. Each session lives in a using block, so it is disposed when its test ends.
 * Tests that change static state, such as the sync bridge or RegisterTrustedShader, put it back
 * themselves before returning.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using Xunit;

namespace ElriVan.Tests
{
    /// <summary>One test a job of the plug-in, through Launch as the host loads it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Game methods the plug-in hooks. The start test requires a patch owned by the plug-in on
        /// each of them, and the unload test requires that none remain.
        /// </summary>
        private static readonly (Type type, string method)[] PatchedMethods =
        {
            (typeof(FejdStartup), "Awake"), (typeof(Hud), "Awake"), (typeof(AudioMan), "Awake"),
            (typeof(ObjectDB), "CopyOtherDB"), (typeof(ObjectDB), "Awake"), (typeof(DungeonDB), "Start"),
            (typeof(PieceTable), "UpdateAvailable"), (typeof(ZNetScene), "Awake")
        };

        /// <summary>
        /// Counts a method as patched only when Harmony lists the plug-in's GUID among the patch
        /// owners, so patches from other sources on the same method don't pass.
        /// </summary>
        private static bool IsPatchedByPlugin((Type type, string method) target)
        {
            // GetPatchInfo gives null for a method Harmony has never patched, and the next line
            // treats that as not patched.
            Patches info = Harmony.GetPatchInfo(AccessTools.Method(target.type, target.method));
            return info != null && info.Owners.Contains(Launch.PluginGUID);
        }

        [Fact]
        public void Start_BindsEveryRecipeAndTheLock_LoadsThePrefabs_AndPatchesTheGame()
        {
            using (var session = new GameSession())
            {
                string config = File.ReadAllText(GameSession.ConfigPath);
                // Each definition must appear as a whole line of name, " = " and default recipe,
                // ending in a newline. A default of Stone:100 therefore won't match a line holding
                // Stone:100,Wood:1.
                foreach (BuildPieceDefinition definition in BuildPieceList.Definitions)
                    Assert.Contains(definition.PrefabName + " = " + definition.DefaultRecipe + "\n", config);
                // The lock is checked twice: once as written to the file and once as the bound
                // entry's live value.
                Assert.Contains("Lock Configuration = True", config);
                Assert.True(BuildPieceRecipeConfig.LockConfiguration.Value);

                // Sequence equality, so the loaded prefabs must carry the listed names in the
                // listed order, with none extra.
                Assert.Equal(BuildPieceList.buildPieces, Launch.modResourceLoader.buildPrefabs.Select(p => p.name));
                // The target's text is the failure message, so a failure names the method that
                // lacks the patch.
                Assert.All(PatchedMethods, target => Assert.True(IsPatchedByPlugin(target), target.ToString()));
            }
        }

        [Fact]
        public void PiecesIntoTheGame_AreInZNetSceneAndOnTheHammer_AndUpdateAvailablePutsBackARemovedOne()
        {
            using (var session = new GameSession())
            {
                // Both game parts are started before any check, because the checks read the
                // scene's prefab list and the hammer's table.
                session.World.StartZNetScene();
                session.World.StartObjectDB();
                // The category the plug-in registers under this name; each piece must end up in
                // it.
                Piece.PieceCategory syrino = PieceManager.Instance.GetPieceCategory("Syrino").Value;
                PieceTable table = session.World.HammerTable;
                foreach (GameObject prefab in Launch.modResourceLoader.buildPrefabs)
                {
                    Assert.Contains(prefab, session.World.Prefabs);
                    Assert.Contains(prefab, table.m_pieces);
                    Assert.True(prefab.GetComponent<Piece>().m_enabled);
                    Assert.Equal(syrino, prefab.GetComponent<Piece>().m_category);
                }
                // The table read here is the very object the iron hammer's shared item data points
                // to, so what the test changes on it is what that hammer offers.
                Assert.Same(table, session.World.ObjectDB.GetItemPrefab("HammerIron").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces);

                GameObject removed = session.Prefab("piece_cave_divider");
                // Removing a piece and calling UpdateAvailable shows that the hooked method puts a
                // missing plug-in piece back.
                table.m_pieces.Remove(removed);
                table.UpdateAvailable(null);
                Assert.Contains(removed, table.m_pieces);
            }
        }

        [Fact]
        public void Recipes_ACostSetInTheConfigBeforeStart_IsThePiecesCostAtTheStonecutter()
        {
            // The config text is given before the plug-in starts, so the piece's cost comes from
            // it rather than from the default.
            using (var session = new GameSession("piece_trollcaveroom1 = Stone:5,Wood:2"))
            {
                session.World.StartZNetScene();
                Assert.Equal("Stone:5,Wood:2", session.Recipe("piece_trollcaveroom1"));
                // Besides the cost, the piece must be built at the stonecutter.
                Assert.Equal("piece_stonecutter", session.Prefab("piece_trollcaveroom1").GetComponent<Piece>().m_craftingStation.name);
            }
        }

        [Fact]
        public void CurrencyFallback_AMissingCurrencyBecomesCoinsAtItsCoinValue()
        {
            using (var session = new GameSession())
            {
                session.World.StartZNetScene();
                // ObjectDB is started here as well, unlike in the plain recipe test, before the
                // currency costs are read.
                session.World.StartObjectDB();
                // Stone:100,RWc_Bear:40 with 1 RWc_Bear = 5 Coins.
                Assert.Equal("Stone:100,Coins:200", session.Recipe("piece_trollcaveroom1"));
                // Stone:75,RWc_Deer:5,RWc_Bear:4: both currencies land on one Coins requirement.
                Assert.Equal("Stone:75,Coins:25", session.Recipe("piece_forestcrypt_Bend1"));
            }
        }

        [Fact]
        public void LiveChange_SettingARecipeEntryReappliesThatPieceAtOnce()
        {
            using (var session = new GameSession())
            {
                session.World.StartZNetScene();
                // Changes the entry while the game runs. The cost must change without another
                // start, and the new value must also be written to the file.
                session.SetRecipe("piece_trollcaveroom1", "Wood:3");
                Assert.Equal("Wood:3", session.Recipe("piece_trollcaveroom1"));
                Assert.Contains("piece_trollcaveroom1 = Wood:3", File.ReadAllText(GameSession.ConfigPath));
            }
        }

        [Fact]
        public void Sync_TheBridgeRefusesAnAddBeforeInitialize_AndTakesItAfter()
        {
            // A config file under a random temp name, so the entry never touches the plug-in's own
            // file; the file is deleted at the end.
            var config = new ConfigFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg"));
            ConfigEntry<string> entry = config.Bind("s", "k", "Stone:1", new ConfigDescription(""));
            // Reset first, so state left by the plug-in or an earlier test can't make the first
            // add succeed.
            ServerSyncBridge.Reset();
            Assert.Throws<InvalidOperationException>(() => ServerSyncBridge.AddConfigEntry(entry));
            ServerSyncBridge.Initialize(Launch.PluginGUID, Launch.PluginName, Launch.PluginVersion);
            ServerSyncBridge.AddConfigEntry(entry);
            // Reset again, so the entry added here doesn't stay registered for later tests.
            ServerSyncBridge.Reset();
            File.Delete(config.ConfigFilePath);
        }

        [Fact]
        public void Category_IsOnTheHammersTable_AndHudTabsAreClonedAndLabelled()
        {
            using (var session = new GameSession())
            {
                // StartAll is used because the checks need the HUD as well as the hammer's table.
                session.World.StartAll();
                PieceTable table = session.World.HammerTable;
                int index = table.m_categories.IndexOf(PieceManager.Instance.GetPieceCategory("Syrino").Value);
                // The plug-in's category sits just after the game's own. With N game categories,
                // its index is N.
                Assert.Equal(Host.VanillaWorld.GameCategories.Length, index);
                Assert.Equal("$jotunn_cat_syrino", table.m_categoryLabels[index]);

                GameObject[] tabs = Hud.instance.m_pieceCategoryTabs;
                // One tab per category, so a tab was added for the new category.
                Assert.Equal(table.m_categories.Count, tabs.Length);
                Assert.Equal("Syrino", tabs[index].GetComponentInChildren<TMP_Text>().text);
                // The first tab keeps the game's label, so cloning a tab doesn't relabel the
                // existing ones.
                Assert.Equal("Misc", tabs[0].GetComponentInChildren<TMP_Text>().text);
                // The new tab has a click handler, so selecting it does something.
                Assert.NotNull(tabs[index].GetComponent<UIInputHandler>().m_onLeftDown);
            }
        }

        [Fact]
        public void MaterialFix_SwapsTheDummyForTheGamesShaderKeepingItsValues_AndCollectsNothingOnADedicatedServer()
        {
            using (var session = new GameSession())
            {
                session.World.StartZNetScene();
                // First material of the piece's renderer; the checks below read this one.
                Material stone = session.Prefab("piece_trollcaveroom1").GetComponent<MeshRenderer>().sharedMaterials[0];
                Assert.Same(session.World.PieceShader, stone.shader);
                // The shader is swapped while glossiness, colour and instancing on the material
                // stay as they were.
                Assert.Equal(0.15f, stone.GetFloat("_Glossiness"));
                Assert.Equal(0.72f, stone.GetColor("_Color").r);
                Assert.True(stone.enableInstancing);
            }

            // Marks the game as a dedicated server before the second session loads the plug-in.
            Host.VanillaWorld.StartComponent<ZNet>("_ZNet", net => net.m_dedicated = true);
            using (var session = new GameSession())
            {
                Material stone = session.Prefab("piece_trollcaveroom1").GetComponent<MeshRenderer>().sharedMaterials[0];
                // With the server flag set, the plug-in's material is not collected for later
                // material runs.
                Assert.DoesNotContain(stone, ShaderReplacment.materialsInPrefabs);
            }
        }

        [Fact]
        public void ShaderCalls_ATrustedShaderWinsOverEvidence_AndForceRefreshResolvesAgain()
        {
            using (var session = new GameSession())
            {
                session.World.StartZNetScene();
                Material stone = session.Prefab("piece_trollcaveroom1").GetComponent<MeshRenderer>().sharedMaterials[0];
                // It has the same name as a game shader and only one colour property, to show that
                // registration outranks what the loaded scene suggests.
                var trusted = new Shader("Custom/Piece", 2000, ("_Color", UnityEngine.Rendering.ShaderPropertyType.Color));
                ShaderReplacment.RegisterTrustedShader(trusted);
                try
                {
                    Assert.Same(trusted, ShaderReplacment.GetShaderByName("Custom/Piece"));
                    // The caches are refreshed and materials are processed again, so the stone
                    // material takes the registered shader.
                    ShaderReplacment.ForceRefreshAndRunMaterialFix();
                    Assert.Same(trusted, stone.shader);
                }
                finally
                {
                    // Removed in finally, so a failed assert doesn't leave the registered shader
                    // behind for later tests.
                    ShaderReplacment.RemoveTrustedShader("Custom/Piece");
                }
                ShaderReplacment.ForceRefreshAndRunMaterialFix();
                // After removal, a fresh run goes back to the shader the world draws pieces with.
                Assert.Same(session.World.PieceShader, stone.shader);
            }
        }

        [Fact]
        public void Audio_ThePluginsAudioSourcesRouteToTheMasterGroup()
        {
            using (var session = new GameSession())
            {
                session.World.StartAudioMan();
                // The true argument includes inactive children, so disabled sound objects are
                // checked too.
                AudioSource[] sources = Launch.modResourceLoader.buildPrefabs
                    .SelectMany(p => p.GetComponentsInChildren<AudioSource>(true)).ToArray();
                // Guards against the next check passing on an empty array.
                Assert.NotEmpty(sources);
                Assert.All(sources, s => Assert.Same(session.World.MasterMixer.outputAudioMixerGroup, s.outputAudioMixerGroup));
            }
        }

        [Fact]
        public void Unload_AfterOnDestroyThePatchesAreGone_AndTheConfigIsReset()
        {
            using (var session = new GameSession("piece_trollcaveroom1 = Wood:1"))
            {
                // Destroying the plug-in's component runs its OnDestroy, which the checks below
                // depend on.
                UnityEngine.Object.Destroy(session.Plugin);
                Assert.All(PatchedMethods, target => Assert.False(IsPatchedByPlugin(target), target.ToString()));
                Assert.Null(BuildPieceRecipeConfig.LockConfiguration);
                // The lookup gives the built-in default instead of the Wood:1 set in the config,
                // so the plug-in's config state was cleared.
                Assert.Equal("Stone:100,RWc_Bear:40", BuildPieceRecipeConfig.GetRecipe(BuildPieceList.Find("piece_trollcaveroom1")));
                // The sync bridge refuses adds again, as it does before Initialize.
                Assert.Throws<InvalidOperationException>(() => ServerSyncBridge.AddLockingConfigEntry(null));
            }
        }
    }
}
