using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace Host
{
    /// <summary>
    /// The game's part, which no machine here has: a small vanilla world (the Hammer and its table,
    /// two crafting stations, a raven, three items, and the game shaders the placeholder's dummies
    /// map to) and the order in which the game starts its components. Each component is added to an
    /// inactive GameObject, given its data, then activated, so its Awake and Start run with the data
    /// in place and the plug-in's patches fire as in the game.
    /// </summary>
    public sealed class VanillaWorld
    {
        public static readonly Piece.PieceCategory[] GameCategories =
        {
            Piece.PieceCategory.Misc, Piece.PieceCategory.Crafting, Piece.PieceCategory.BuildingWorkbench,
            Piece.PieceCategory.BuildingStonecutter, Piece.PieceCategory.Furniture, Piece.PieceCategory.Feasts,
            Piece.PieceCategory.Food, Piece.PieceCategory.Meads
        };
        public static readonly string[] GameCategoryLabels =
        {
            "Misc", "Crafting", "Building", "Stonecutter", "Furniture", "Feasts", "Food", "Meads"
        };

        /// <summary>Every prefab of the scene, as ZNetScene holds them.</summary>
        public readonly List<GameObject> Prefabs = new List<GameObject>();
        /// <summary>The items, as ObjectDB holds them.</summary>
        public readonly List<GameObject> Items = new List<GameObject>();
        public readonly PieceTable HammerTable;
        public readonly AudioMixer MasterMixer = new AudioMixer { name = "Master" };
        public readonly Shader PieceShader;
        public readonly Shader VegetationShader;

        public ZNetScene ZNetScene { get; private set; }
        public ObjectDB ObjectDB { get; private set; }
        public Hud Hud { get; private set; }
        public Player Player { get; private set; }

        public VanillaWorld()
        {
            MasterMixer.outputAudioMixerGroup = new AudioMixerGroup { name = "Master" };
            PieceShader = new Shader("Custom/Piece", 2000,
                ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color),
                ("_Glossiness", ShaderPropertyType.Range), ("_BumpScale", ShaderPropertyType.Float),
                ("_Mode", ShaderPropertyType.Float));
            VegetationShader = new Shader("Custom/Vegetation", 2450,
                ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color),
                ("_Cutoff", ShaderPropertyType.Range), ("_SrcBlend", ShaderPropertyType.Float),
                ("_ZWrite", ShaderPropertyType.Float));

            GameObject tableObject = new GameObject("_HammerPieceTable");
            HammerTable = tableObject.AddComponent<PieceTable>();
            HammerTable.m_categories.AddRange(GameCategories);
            HammerTable.m_categoryLabels.AddRange(GameCategoryLabels);

            GameObject wall = AddPiece("wood_wall", Piece.PieceCategory.BuildingWorkbench, PieceShader);
            HammerTable.m_pieces.Add(wall);
            AddPiece("Pinetree_01", Piece.PieceCategory.Misc, VegetationShader);

            GameObject ravens = AddPrefab("Ravens");
            AddPiece("piece_stonecutter", Piece.PieceCategory.Crafting, PieceShader).AddComponent<CraftingStation>();
            GameObject workbench = AddPiece("piece_workbench", Piece.PieceCategory.Crafting, PieceShader);
            workbench.AddComponent<CraftingStation>();
            GameObject guidePoint = new GameObject("GuidePoint");
            guidePoint.transform.parent = workbench.transform;
            guidePoint.AddComponent<GuidePoint>().m_ravenPrefab = ravens;

            AddItem("Hammer").m_itemData.m_shared.m_buildPieces = HammerTable;
            AddItem("HammerIron").m_itemData.m_shared.m_buildPieces = HammerTable;
            AddItem("Stone");
            AddItem("Wood");
            AddItem("Coins");
        }

        private GameObject AddPrefab(string name)
        {
            GameObject prefab = new GameObject(name);
            Prefabs.Add(prefab);
            return prefab;
        }

        private GameObject AddPiece(string name, Piece.PieceCategory category, Shader shader)
        {
            GameObject prefab = AddPrefab(name);
            prefab.AddComponent<Piece>().m_category = category;
            prefab.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(shader) { name = name } };
            return prefab;
        }

        private ItemDrop AddItem(string name)
        {
            GameObject prefab = AddPrefab(name);
            Items.Add(prefab);
            return prefab.AddComponent<ItemDrop>();
        }

        public static T StartComponent<T>(string name, Action<T> setup = null) where T : MonoBehaviour
        {
            GameObject gameObject = new GameObject(name);
            gameObject.SetActive(false);
            T component = gameObject.AddComponent<T>();
            setup?.Invoke(component);
            gameObject.SetActive(true);
            return component;
        }

        /// <summary>The game's start-up, from the main menu to the player opening the build menu.</summary>
        public void StartAll()
        {
            StartMainMenu();
            StartZNetScene();
            StartObjectDB();
            StartDungeonDB();
            StartAudioMan();
            StartHud();
            SpawnPlayer();
            OpenBuildMenu();
        }

        public void StartMainMenu()
        {
            StartComponent<FejdStartup>("_GameMain");
        }

        public void StartZNetScene()
        {
            ZNetScene = StartComponent<ZNetScene>("_ZNetScene", scene => scene.m_prefabs = Prefabs);
        }

        public void StartObjectDB()
        {
            ObjectDB = StartComponent<ObjectDB>("_ObjectDB", db => db.m_items = Items);
        }

        public void StartDungeonDB()
        {
            StartComponent<DungeonDB>("_DungeonDB");
        }

        public void StartAudioMan()
        {
            StartComponent<AudioMan>("_AudioMan", audio => audio.m_masterMixer = MasterMixer);
        }

        /// <summary>The HUD has one build tab, with its label, per category of the game.</summary>
        public void StartHud()
        {
            Hud = StartComponent<Hud>("Hud", hud =>
            {
                var tabs = new GameObject[GameCategories.Length];
                for (int i = 0; i < tabs.Length; i++)
                {
                    tabs[i] = new GameObject("Tab" + i);
                    tabs[i].transform.parent = hud.transform;
                    GameObject label = new GameObject("Text");
                    label.transform.parent = tabs[i].transform;
                    label.AddComponent<TMP_Text>().text = GameCategoryLabels[i];
                }
                hud.m_pieceCategoryTabs = tabs;
            });
        }

        public void SpawnPlayer()
        {
            Player = StartComponent<Player>("Player", player => player.m_buildPieces = HammerTable);
            Player.m_localPlayer = Player;
        }

        /// <summary>
        /// The player takes out the Hammer: the HUD shows a tab for each category of its table, and
        /// the game works out which pieces can be placed.
        /// </summary>
        public void OpenBuildMenu()
        {
            GameObject[] tabs = Hud.m_pieceCategoryTabs;
            for (int i = 0; i < tabs.Length && i < HammerTable.m_categories.Count; i++)
                tabs[i].SetActive(true);
            HammerTable.UpdateAvailable(Player);
        }
    }
}
