using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using ElriVan;
using Host;
using UnityEngine;
using Xunit;

// The plug-in and the game hold static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElriVan.Tests
{
    /// <summary>
    /// One run of the game: a fresh .cfg (with the given lines), the plug-in loaded as BepInEx loads
    /// it, and the example's vanilla world, not yet started. Disposing quits: every object is
    /// destroyed, the plug-in's OnDestroy included.
    /// </summary>
    internal sealed class GameSession : IDisposable
    {
        internal const string ConfigPath = "BepInEx/config/" + Launch.PluginGUID + ".cfg";
        internal const string RecipeSection = "2 - Build Piece Recipes";

        internal readonly Launch Plugin;
        internal readonly VanillaWorld World;

        internal GameSession(string recipeLines = null, bool loadPlugin = true)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.Delete(ConfigPath);
            if (recipeLines != null) File.WriteAllText(ConfigPath, "[" + RecipeSection + "]\n" + recipeLines + "\n");
            // A new process has not repaired materials yet.
            typeof(Launch).GetField("_materialsFixed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            World = new VanillaWorld();
            if (loadPlugin) Plugin = (Launch)Chainloader.LoadPlugin(typeof(Launch));
        }

        internal GameObject Prefab(string name)
        {
            return Launch.modResourceLoader.buildPrefabs.Single(p => p.name == name);
        }

        internal string Recipe(string name)
        {
            return Describe(Prefab(name).GetComponent<Piece>().m_resources);
        }

        internal static string Describe(Piece.Requirement[] requirements)
        {
            return string.Join(",", requirements.Select(r => r.m_resItem.name + ":" + r.m_amount));
        }

        internal void SetRecipe(string name, string recipe)
        {
            Plugin.Config.Bind(RecipeSection, name, "", new BepInEx.Configuration.ConfigDescription("")).Value = recipe;
        }

        public void Dispose()
        {
            foreach (UnityEngine.Object obj in Resources.FindObjectsOfTypeAll<UnityEngine.Object>())
                UnityEngine.Object.Destroy(obj);
        }
    }
}
