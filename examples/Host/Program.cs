/*
 * Drives the plug-in through a whole game start without the game. The chainloader creates the
 * plug-in so its Awake runs, and then the vanilla world starts its components in the game's order,
 * which lets the plug-in's patches act on them. Everything after that only reads the results. It
 * reports the plug-in's pieces on the Hammer's table grouped by category and matched to the HUD
 * tab at the same index, the cost and station of a few named pieces, the materials moved to game
 * shaders, and the audio routed to the master group.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ElriVan;
using TMPro;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// The start. Loads the plug-in as BepInEx does, starts the game on a small vanilla world, prints
    /// what a player would see of the plug-in, then quits as the game does. Run it from the
    /// repository root: the plug-in's config is BepInEx/config/brivovel.beldevio.ElriVan.cfg there.
    /// </summary>
    public static class Program
    {
        private static readonly string[] ShownPieces =
        {
            "piece_trollcaveroom1", "piece_forestcrypt_Bend1", "piece_sunkencrypt_new_Room1", "piece_cave_shrine_room01"
        };

        public static void Main()
        {
            // The plug-in must load before the world starts, so that its patches are already in
            // place when StartAll runs the components' Awake and Start.
            BaseUnityPlugin plugin = Chainloader.LoadPlugin(typeof(Launch));
            var world = new VanillaWorld();
            world.StartAll();

            Console.WriteLine();
            Console.WriteLine("== What a player sees ==");
            // Only table entries that are among the plug-in's build prefabs are kept, so the
            // world's own wood_wall is left out.
            var pieces = world.HammerTable.m_pieces.Where(p => Launch.modResourceLoader.buildPrefabs.Contains(p)).ToList();
            foreach (var group in pieces.GroupBy(p => p.GetComponent<Piece>().m_category))
            {
                int index = world.HammerTable.m_categories.IndexOf(group.Key);
                GameObject[] tabs = world.Hud.m_pieceCategoryTabs;
                TMP_Text label = index >= 0 && index < tabs.Length ? tabs[index].GetComponentInChildren<TMP_Text>() : null;
                Console.WriteLine("Hammer table: " + group.Count() + " ElriVan pieces in category id " + (int)group.Key +
                    ", tab '" + (label != null ? label.text : "<none>") + "'");
            }

            foreach (string name in ShownPieces)
            {
                // FirstOrDefault gives null when no plug-in piece on the table has this name,
                // which leads to the branch below.
                Piece piece = pieces.Select(p => p.GetComponent<Piece>()).FirstOrDefault(p => p.name == name);
                if (piece == null)
                {
                    Console.WriteLine(name + ": not on the Hammer's table");
                    continue;
                }
                // A piece with no requirements joins to an empty string, which is printed as free.
                string cost = string.Join(", ", piece.m_resources.Select(r => r.m_resItem.name + " x" + r.m_amount));
                Console.WriteLine(name + ": " + (cost.Length > 0 ? cost : "free") + " at " +
                    (piece.m_craftingStation != null ? piece.m_craftingStation.name : "<no station>"));
            }

            var materials = ShaderReplacment.materialsInPrefabs;
            // A material counts only when its shader is the same Shader instance the world
            // created, not just one with the same name.
            var gameShaders = materials.Where(m => m.shader == world.PieceShader || m.shader == world.VegetationShader).ToList();
            Console.WriteLine("Materials: " + gameShaders.Count + " of " + materials.Count + " use a game shader (" +
                string.Join(", ", gameShaders.Select(m => m.name + " -> " + m.shader.name)) + ")");

            // Passing true also collects audio sources on inactive children of each prefab.
            var sources = Launch.modResourceLoader.EnumerateAudioPrefabs().SelectMany(p => p.GetComponentsInChildren<AudioSource>(true)).ToList();
            Console.WriteLine("Audio: " + sources.Count(s => s.outputAudioMixerGroup == world.MasterMixer.outputAudioMixerGroup) +
                " of " + sources.Count + " audio sources route to the master group");
            Console.WriteLine();

            UnityEngine.Object.Destroy(plugin);
            Console.WriteLine("Quit: the plug-in was destroyed.");
        }
    }
}
