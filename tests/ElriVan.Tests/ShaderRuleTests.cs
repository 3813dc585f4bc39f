/*
 * Builds materials on dummy shaders and registers them through ShaderReplacment.Replace, the way a
 * loaded prefab's materials are collected. It also creates game shaders, some drawn by a scene
 * renderer. ForceRefreshAndRunMaterialFix then runs once all shaders exist, and the tests check
 * which shader each material ends on and which values it keeps. Dispose destroys every object
 * after each test, so one test's shaders are never candidates in the next.
 */
using System;
using System.IO;
using ElriVan;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace ElriVan.Tests
{
    /// <summary>
    /// The rules that the material fix rests on: which game shader a dummy maps to, which loaded
    /// shader of that name is taken, and how a strict cutout target is set up.
    /// </summary>
    public class ShaderRuleTests : IDisposable
    {
        /// <summary>
        /// Properties that a strict cutout target and its dummies share: a colour, a cutoff range
        /// and a blend factor.
        /// </summary>
        private static readonly (string, ShaderPropertyType)[] CutoutProperties =
        {
            ("_Color", ShaderPropertyType.Color), ("_Cutoff", ShaderPropertyType.Range), ("_SrcBlend", ShaderPropertyType.Float)
        };

        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so this runs after
        /// every test.
        /// </summary>
        public void Dispose()
        {
            foreach (UnityEngine.Object obj in Resources.FindObjectsOfTypeAll<UnityEngine.Object>())
                UnityEngine.Object.Destroy(obj);
        }

        private static Material Dummy(string dummyShader, params (string, ShaderPropertyType)[] properties)
        {
            // Every dummy gets queue 2000; tests that need another queue set it on the material.
            return new Material(new Shader(dummyShader, 2000, properties)) { name = "dummy" };
        }

        // Puts the material on a bundle prefab's renderer and collects it, as the loader does.
        private static Material Collect(Material material)
        {
            var prefab = new GameObject("prefab");
            prefab.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
            // Replace records the prefab's materials for later runs of RunMaterialFix.
            ShaderReplacment.Replace(prefab);
            return material;
        }

        private static Material DummyMaterial(string dummyShader)
        {
            return Collect(Dummy(dummyShader));
        }

        // A game shader that a renderer of the loaded scene draws with.
        private static Shader LiveShader(string name, int queue = 2000, params (string, ShaderPropertyType)[] properties)
        {
            var shader = new Shader(name, queue, properties);
            // A renderer using the shader is what makes the shader count as live in the scene.
            new GameObject("scene object").AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(shader) };
            return shader;
        }

        /// <summary>
        /// Rows are dummy name, comma-separated game shaders to load, then the expected shader. Row
        /// one takes Particles/Standard Surface even though Custom/Particles/Standard Surface2 also
        /// loads. Row two takes the 2 variant over the plain one. Row three takes the name with a
        /// space after the slash.
        /// </summary>
        [Theory]
        [InlineData("Brivovel/Particles/Standard Surface2", "Particles/Standard Surface,Custom/Particles/Standard Surface2", "Particles/Standard Surface")]
        [InlineData("Brivovel/Particles/Standard Unlit", "Particles/Standard Unlit,Particles/Standard Unlit2", "Particles/Standard Unlit2")]
        [InlineData("Brivovel/Particles/Tess Bumped", "Lux Lit Particles/Bumped,Lux Lit Particles/ Tess Bumped", "Lux Lit Particles/ Tess Bumped")]
        [InlineData("Brivovel/Rock", "Custom/Rock", "Custom/Rock")]
        public void Candidates_TheFirstLoadedOneInPriorityOrderIsTaken(string dummy, string loaded, string expected)
        {
            foreach (string name in loaded.Split(','))
                LiveShader(name);
            Material material = DummyMaterial(dummy);
            ShaderReplacment.ForceRefreshAndRunMaterialFix();
            Assert.Equal(expected, material.shader.name);
        }

        [Fact]
        public void Evidence_ALiveRendererBeatsAShaderWithMoreProperties_AndUnusableShadersAreRejected()
        {
            // Two game shaders share this name. The live one has one property; the other has three
            // but is never drawn. The live one must win.
            Shader live = LiveShader("Custom/Piece", 2000, ("_Color", ShaderPropertyType.Color));
            new Shader("Custom/Piece", 2000, ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture),
                ("_BumpScale", ShaderPropertyType.Float));
            // Shaders that can't run, one unsupported and one with no passes, must leave their
            // dummies on the dummy shader.
            LiveShader("Custom/Unsupported").isSupported = false;
            LiveShader("Custom/NoPass").passCount = 0;

            Material piece = DummyMaterial("Brivovel/Piece");
            Material unsupported = DummyMaterial("Brivovel/Unsupported");
            Material noPass = DummyMaterial("Brivovel/NoPass");
            ShaderReplacment.ForceRefreshAndRunMaterialFix();

            Assert.Same(live, piece.shader);
            Assert.Equal("Brivovel/Unsupported", unsupported.shader.name);
            Assert.Equal("Brivovel/NoPass", noPass.shader.name);
        }

        [Fact]
        public void StrictCutout_KeepsTheDummysCutoffOrTakesTheFallback_UsesTheShadersQueue_AndKeepsItsRenderState()
        {
            // The cutout target has queue 2450, and the piece target below has 2000.
            Shader vegetation = LiveShader("Custom/Vegetation", 2450, CutoutProperties);
            LiveShader("Custom/Piece", 2000, CutoutProperties);

            Material kept = Dummy("Brivovel/Vegetation", CutoutProperties);
            kept.SetFloat("_Cutoff", 0.3f);
            kept.SetFloat("_SrcBlend", 5f);
            kept.SetColor("_Color", new Color(0.2f, 0.3f, 0.4f, 1f));
            // Queue 3000 on the dummy; the check below expects the target's 2450 instead.
            kept.renderQueue = 3000;
            Collect(kept);
            // Changed after collection: the colour comes back from the dummy's snapshot, while the
            // blend state, protected on a strict cutout target, stays as it is now.
            kept.SetFloat("_SrcBlend", 7f);
            kept.SetColor("_Color", new Color(1f, 1f, 1f, 1f));
            // A dummy without _Cutoff, so it must get ShaderReplacment.fallbackCutoff.
            Material noCutoff = Collect(Dummy("Brivovel/Vegetation", ("_Color", ShaderPropertyType.Color)));
            Material piece = Dummy("Brivovel/Piece", CutoutProperties);
            // This one goes to Custom/Piece and keeps its own 3000 queue, unlike the vegetation
            // target.
            piece.renderQueue = 3000;
            Collect(piece);

            ShaderReplacment.ForceRefreshAndRunMaterialFix();

            Assert.Same(vegetation, kept.shader);
            Assert.Equal(0.3f, kept.GetFloat("_Cutoff"));
            Assert.Equal(2450, kept.renderQueue);
            Assert.Equal(7f, kept.GetFloat("_SrcBlend"));
            Assert.Equal(0.2f, kept.GetColor("_Color").r);
            Assert.Equal(ShaderReplacment.fallbackCutoff, noCutoff.GetFloat("_Cutoff"));
            Assert.Equal(3000, piece.renderQueue);
        }

        [Fact]
        public void StrictCutout_ARunThatChangesNothingCountsNoRepair()
        {
            LiveShader("Custom/Vegetation", 2450, CutoutProperties);
            Material moss = Dummy("Brivovel/Vegetation", CutoutProperties);
            moss.SetFloat("_Cutoff", 0.35f);
            Collect(moss);
            // The first run makes the material exact, so the run below has nothing to change.
            ShaderReplacment.ForceRefreshAndRunMaterialFix();

            // The counters are only reported in the debug log.
            TextWriter console = Console.Out;
            // The captured console text holds the debug counters.
            var log = new StringWriter();
            Console.SetOut(log);
            ShaderReplacment.debug = true;
            try
            {
                ShaderReplacment.RunMaterialFix();
            }
            finally
            {
                // Restored in finally, so a failing run doesn't leave debug output on or the
                // console redirected for later tests.
                ShaderReplacment.debug = false;
                Console.SetOut(console);
            }

            // On the second run, one material is counted as already exact and no cutout repair is
            // counted.
            Assert.Contains("alreadyExact=1, cutoutRepairs=0,", log.ToString());
        }
    }
}
