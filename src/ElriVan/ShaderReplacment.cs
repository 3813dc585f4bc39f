/*
 * Collects materials from prefabs whose shader name starts with "Brivovel/", captures their
 * property values, and later moves each one to a real loaded shader picked from candidate names
 * built from the dummy name. Loaded Shader objects are ranked by evidence from loaded materials,
 * scene renderers, loaded shader objects and Shader.Find, and explicitly registered trusted
 * shaders always take precedence. Replace, or one of the collection aliases, must run while the
 * dummy shaders are still assigned, because that is when registrations are captured.
 * RunMaterialFix then rebuilds the shader cache, resolves each material and restores its
 * compatible properties, render queue and GI settings, with extra cutoff handling for the strict
 * cutout targets. All state lives in static collections shared by every call, and the Clear and
 * Reset methods each drop a different part of it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ElriVan
{
    public static class ShaderReplacment
    {
        /// <summary>
        /// Prefabs passed to Replace, kept in call order; duplicates are skipped through
        /// List.Contains, which uses UnityEngine.Object equality.
        /// </summary>
        public static readonly List<GameObject> prefabsToReplaceShader = new List<GameObject>();
        /// <summary>
        /// Every distinct material found on collected prefabs, in discovery order, including
        /// non-dummy ones; RunMaterialFix walks this list by index and counts the non-dummy ones as
        /// unmanaged.
        /// </summary>
        public static readonly List<Material> materialsInPrefabs = new List<Material>();

        /// <summary>
        /// Public list of every shader that has been cached or trusted, deduplicated by reference;
        /// RefreshShaderCache empties and refills it, while the other paths only append to it.
        /// </summary>
        public static readonly List<Shader> shaders = new List<Shader>();

        /// <summary>
        /// Turns on the verbose Debug.Log and Debug.LogWarning output throughout; the error for a
        /// failed shader swap is logged whether or not this is set.
        /// </summary>
        public static bool debug = false;

        // Diagnostics are opt-in.
        public static bool debugShaderDifferences = false;
        /// <summary>
        /// Read only inside AnalyseShaderDifferences, so it has an effect only while
        /// debugShaderDifferences is also on.
        /// </summary>
        public static bool debugTargetOnlyProperties = false;
        /// <summary>
        /// When set, ResolveShaderByEvidence lists every candidate for any name that has more than
        /// one loaded Shader object.
        /// </summary>
        public static bool debugShaderCollisions = false;
        /// <summary>
        /// Caps the warnings a single AnalyseShaderDifferences call writes for one dummy-target
        /// pair; zero or a negative value suppresses them, but the summary line is still written.
        /// </summary>
        public static int maxDifferenceLogsPerShaderPair = 20;

        // Last-resort value only if the dummy carried no cutoff for a target shader
        // that requires one.
        public static float fallbackCutoff = 0.5f;

        /// <summary>
        /// Shared tolerance for treating a float as non-zero: used for cutoff thresholds, the
        /// cutoff change test and the meaningful-value checks, with vectors compared by squared
        /// length against its square.
        /// </summary>
        private const float MeaningfulFloatEpsilon = 0.0001f;

        /// <summary>
        /// Snapshot built by the last RefreshShaderCache; it is assigned there and reset to null by
        /// the clearing methods.
        /// </summary>
        private static ShaderEvidenceSnapshot CurrentEvidenceSnapshot;

        // This cache only avoids repeated Resources.FindObjectsOfTypeAll calls.
        private static readonly Dictionary<string, Shader> ShaderCache = new Dictionary<string, Shader>(StringComparer.Ordinal);

        // Shaders registered explicitly by callers.
        private static readonly Dictionary<string, Shader> TrustedShaderOverrides = new Dictionary<string, Shader>(StringComparer.Ordinal);

        // Diagnostic evidence for the last resolved target generation. No console spam by default.
        private static readonly Dictionary<string, List<ShaderEvidence>> LastShaderEvidence = new Dictionary<string, List<ShaderEvidence>>(StringComparer.Ordinal);

        // Track materials by C# reference only.
        private static readonly HashSet<Material> RegisteredMaterials = new HashSet<Material>(MaterialReferenceComparer.Instance);
        /// <summary>
        /// Per-material record of the dummy shader name and its captured values, keyed by reference
        /// so the entry stays valid after the material has been switched to its target shader.
        /// </summary>
        private static readonly Dictionary<Material, MaterialRegistration> MaterialRegistrations = new Dictionary<Material, MaterialRegistration>(MaterialReferenceComparer.Instance);
        /// <summary>
        /// Materials whose latest RunMaterialFix pass ended on their target shader; failed passes
        /// remove them and the clearing methods empty the set.
        /// </summary>
        private static readonly HashSet<Material> SuccessfullyProcessedMaterials = new HashSet<Material>(MaterialReferenceComparer.Instance);
        /// <summary>
        /// Keys of the form "dummy -&gt; target" that have already been analysed, so
        /// AnalyseShaderDifferences reports each pair once until the set is cleared.
        /// </summary>
        private static readonly HashSet<string> AnalysedShaderPairs = new HashSet<string>(StringComparer.Ordinal);

        // These are not merely "surface shaders"; vegetation/grass use the legacy
        // Unity cutout mechanism where _Cutoff and RenderType cannot be disconnected.
        private static readonly HashSet<string> StrictCutoutShaderNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "Custom/Grass",
            "Custom/Vegetation"
        };

        /// <summary>
        /// Render-state property names that RestoreCompatibleProperties does not copy from the
        /// dummy when the target is a strict cutout shader, so the target keeps its own values for
        /// them.
        /// </summary>
        private static readonly HashSet<string> ProtectedCutoutStateProperties = new HashSet<string>(StringComparer.Ordinal)
        {
            "_Mode",
            "_Surface",
            "_Blend",
            "_SrcBlend",
            "_DstBlend",
            "_ZWrite",
            "_AlphaClip",
            "_AlphaClipThreshold"
        };

        /// <summary>
        /// Links a material to the dummy it was collected with; both fields are set once, at a time
        /// when the current shader still starts with "Brivovel/".
        /// </summary>
        private sealed class MaterialRegistration
        {
            public string OriginalDummyShaderName;
            /// <summary>
            /// Property values read from the dummy shader; TryApplyTargetShader replays them onto
            /// the target, and RepairStrictCutoutState reads its _Cutoff.
            /// </summary>
            public MaterialSnapshot OriginalSnapshot;
        }

        /// <summary>
        /// Values read from a material at one moment, used later to rebuild its state after its
        /// shader has been switched.
        /// </summary>
        private sealed class MaterialSnapshot
        {
            public string MaterialName;
            public string ShaderName;
            public int RenderQueue;
            /// <summary>
            /// True when the material's queue differed from its shader's default queue at capture
            /// time; only then is RenderQueue copied back for targets that are not strict cutout
            /// shaders.
            /// </summary>
            public bool HadCustomRenderQueue;
            public MaterialGlobalIlluminationFlags GlobalIlluminationFlags;
            public bool DoubleSidedGI;
            public string[] DiagnosticOriginalKeywords;
            /// <summary>
            /// Keyed by shader property name with ordinal comparison; only properties the material
            /// reports and whose type is one of the handled ones are stored.
            /// </summary>
            public readonly Dictionary<string, PropertySnapshot> Properties = new Dictionary<string, PropertySnapshot>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Holds one property value; only the fields that match Type are filled, and the rest keep
        /// their default values.
        /// </summary>
        private sealed class PropertySnapshot
        {
            public string Name;
            public ShaderPropertyType Type;
            public Texture TextureValue;
            public Vector2 TextureScale;
            public Vector2 TextureOffset;
            public float FloatValue;
            public Color ColorValue;
            public Vector4 VectorValue;
        }

        /// <summary>
        /// Ranking data for one loaded Shader object under one name; several objects can share a
        /// name, so each gets its own record.
        /// </summary>
        private sealed class ShaderEvidence
        {
            public Shader Shader;
            public int MaterialReferenceCount;
            public int LiveRendererReferenceCount;
            /// <summary>
            /// Set when Shader.Find returned this exact object for the name.
            /// </summary>
            public bool ReturnedByShaderFind;
            public bool IsSupported;
            public int PassCount;
            public int PropertyCount;

            /// <summary>
            /// True when some unregistered loaded material, or a renderer in a loaded scene, uses
            /// this shader object.
            /// </summary>
            public bool HasRuntimeEvidence
            {
                get { return MaterialReferenceCount > 0 || LiveRendererReferenceCount > 0; }
            }

            /// <summary>
            /// Weights form tiers: live renderer references, then material references, then
            /// properties, then passes, then the Shader.Find hit. The int counts are multiplied by
            /// long constants, so the products are computed as long. Example: 2 renderer refs, 3
            /// material refs, 40 properties, 2 passes and a Find hit give 2,000,000,000 + 3,000,000
            /// + 4,000 + 20 + 1 = 2,003,004,021.
            /// </summary>
            public long Score
            {
                get
                {
                    long score = 0;
                    score += LiveRendererReferenceCount * 1000000000L;
                    score += MaterialReferenceCount * 1000000L;
                    score += PropertyCount * 100L;
                    score += PassCount * 10L;
                    if (ReturnedByShaderFind) score += 1;
                    return score;
                }
            }
        }

        private sealed class ShaderEvidenceSnapshot
        {
            /// <summary>
            /// Maps a shader name to the distinct Shader objects seen under it; the inner
            /// dictionaries compare shaders by reference.
            /// </summary>
            public readonly Dictionary<string, Dictionary<Shader, ShaderEvidence>> ByName =
                new Dictionary<string, Dictionary<Shader, ShaderEvidence>>(StringComparer.Ordinal);

            /// <summary>
            /// Returns the single record for this name and object, creating it the first time;
            /// support, pass count and property count are read once, at creation. A null shader or
            /// an empty name yields null, so callers check before counting.
            /// </summary>
            public ShaderEvidence GetOrCreate(string shaderName, Shader shader)
            {
                if (shader == null || string.IsNullOrEmpty(shaderName)) return null;
                if (!ByName.TryGetValue(shaderName, out Dictionary<Shader, ShaderEvidence> byShader))
                {
                    // The reference comparer keeps two shader objects that share a name as
                    // separate entries.
                    byShader = new Dictionary<Shader, ShaderEvidence>(ShaderReferenceComparer.Instance);
                    ByName.Add(shaderName, byShader);
                }

                if (!byShader.TryGetValue(shader, out ShaderEvidence evidence))
                {
                    evidence = new ShaderEvidence
                    {
                        Shader = shader,
                        IsSupported = SafeGetIsSupported(shader),
                        PassCount = SafeGetPassCount(shader),
                        PropertyCount = SafeGetPropertyCount(shader)
                    };

                    byShader.Add(shader, evidence);
                }

                return evidence;
            }
        }

        /// <summary>
        /// Compares by C# reference and hashes with the runtime identity hash, so set and
        /// dictionary lookups do not go through UnityEngine.Object's own Equals and GetHashCode.
        /// </summary>
        private sealed class MaterialReferenceComparer : IEqualityComparer<Material>
        {
            public static readonly MaterialReferenceComparer Instance = new MaterialReferenceComparer();
            public bool Equals(Material x, Material y) { return ReferenceEquals(x, y); }
            public int GetHashCode(Material obj) { return obj == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj); }
        }

        /// <summary>
        /// Same reference-identity comparison as the material comparer, applied to Shader keys in
        /// evidence snapshots.
        /// </summary>
        private sealed class ShaderReferenceComparer : IEqualityComparer<Shader>
        {
            public static readonly ShaderReferenceComparer Instance = new ShaderReferenceComparer();
            public bool Equals(Shader x, Shader y) { return ReferenceEquals(x, y); }
            public int GetHashCode(Shader obj) { return obj == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj); }
        }

        /// <summary>
        /// Entry point for one prefab: remembers it and registers every material its renderers
        /// reference. It has to run while the dummy shaders are still assigned, because a
        /// registration can only be created then.
        /// </summary>
        public static void Replace(GameObject gameObject)
        {
            // Never collect materials on a dedicated server.
            if (IsDedicatedServer() || gameObject == null) return;
            if (!prefabsToReplaceShader.Contains(gameObject)) prefabsToReplaceShader.Add(gameObject);
            // Runs on every call, even for a prefab already listed, so materials added since the
            // previous call are picked up; RegisterMaterial ignores repeats.
            CollectMaterialsFromPrefab(gameObject);
        }

        // Compatibility alias with the original method name. It does not instantiate
        // the prefab.
        public static void GetMaterialsInPrefab(GameObject gameObject)
        {
            CollectMaterialsFromPrefab(gameObject);
        }

        // Registering a material also enables GPU instancing on it.
        public static void ForceEnableGpuInstancing(GameObject gameObject)
        {
            CollectMaterialsFromPrefab(gameObject);
        }

        // Compatibility aliases for the previous API surface.
        public static void LoadShadersFromBundles()
        {
            RefreshShaderCache();
        }

        public static void getMeShaders()
        {
            LoadShadersFromBundles();
        }

        /// <summary>
        /// Rebuilds ShaderCache and the public shaders list from scratch: trusted entries go in
        /// first, then every candidate name derived from all registrations is resolved against one
        /// shared evidence snapshot. Names that resolve to nothing are left out, so a later
        /// GetShaderByName tries them again.
        /// </summary>
        public static void RefreshShaderCache()
        {
            ShaderCache.Clear();
            shaders.Clear();
            LastShaderEvidence.Clear();

            // Explicit trusted shaders are always authoritative.
            foreach (KeyValuePair<string, Shader> entry in TrustedShaderOverrides)
            {
                if (entry.Value == null) continue;
                ShaderCache[entry.Key] = entry.Value;
                AddPublicShaderReference(entry.Value);
            }

            // Gathering all names first lets one snapshot serve every name, so the
            // Resources.FindObjectsOfTypeAll scans run once per rebuild and not once per name.
            HashSet<string> targetNames = CollectRegisteredTargetShaderNames();
            CurrentEvidenceSnapshot = BuildEvidenceSnapshot(targetNames);

            foreach (string targetName in targetNames)
            {
                // Trusted names were already cached above and must not be replaced by an
                // evidence-based pick.
                if (TrustedShaderOverrides.ContainsKey(targetName)) continue;

                // Passing false keeps this quiet unless debugShaderCollisions is set and the name
                // has several candidates.
                Shader resolved = ResolveShaderByEvidence(targetName, CurrentEvidenceSnapshot, false);
                if (resolved == null)
                {
                    // Do not cache a negative result. A dependency bundle may load later.
                    continue;
                }

                ShaderCache[targetName] = resolved;
                AddPublicShaderReference(resolved);
            }

            if (debug)
            {
                Debug.Log($"[BrivovelShaderReplacement] Shader cache rebuilt. targets={targetNames.Count}, resolved={ShaderCache.Count}, trustedOverrides={TrustedShaderOverrides.Count}");
            }
        }

        // Register a shader that is already loaded and known to be correct.
        // This deliberately does not promote the shader into the runtime evidence pass.
        public static void RegisterTrustedShader(Shader shader)
        {
            if (shader == null || string.IsNullOrWhiteSpace(shader.name)) return;
            RegisterTrustedShader(shader.name, shader);
        }

        /// <summary>
        /// Keys are trimmed before storing, so " Custom/Grass " and "Custom/Grass" map to the same
        /// entry; a later registration under the same key replaces the earlier one.
        /// </summary>
        public static void RegisterTrustedShader(string shaderName, Shader shader)
        {
            if (shader == null || string.IsNullOrWhiteSpace(shaderName)) return;
            string key = shaderName.Trim();

            TrustedShaderOverrides[key] = shader;
            ShaderCache[key] = shader;
            AddPublicShaderReference(shader);

            if (debug)
            {
                Debug.Log($"[BrivovelShaderReplacement] Explicit trusted shader '{key}', instanceID={SafeGetInstanceId(shader)}, passes={SafeGetPassCount(shader)}, properties={SafeGetPropertyCount(shader)}");
            }
        }

        /// <summary>
        /// Drops the trusted entry and its cache entry; the shader stays in the public shaders list
        /// until the next RefreshShaderCache clears it.
        /// </summary>
        public static void RemoveTrustedShader(string shaderName)
        {
            if (string.IsNullOrWhiteSpace(shaderName)) return;
            string key = shaderName.Trim();
            TrustedShaderOverrides.Remove(key);
            ShaderCache.Remove(key);
        }

        /// <summary>
        /// Lookup order is trusted override, then cache, then a fresh evidence snapshot built for
        /// this one name. A successful resolution is cached, but a null result is not, so each miss
        /// for the same name repeats the three FindObjectsOfTypeAll scans and the Shader.Find call.
        /// </summary>
        public static Shader GetShaderByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string key = name.Trim();

            if (TrustedShaderOverrides.TryGetValue(key, out Shader explicitShader) && explicitShader != null)
            {
                return explicitShader;
            }

            if (ShaderCache.TryGetValue(key, out Shader cachedShader) && cachedShader != null)
            {
                return cachedShader;
            }

            HashSet<string> singleTarget = new HashSet<string>(StringComparer.Ordinal) { key };
            ShaderEvidenceSnapshot snapshot = BuildEvidenceSnapshot(singleTarget);
            Shader resolved = ResolveShaderByEvidence(key, snapshot, false);
            if (resolved != null)
            {
                ShaderCache[key] = resolved;
                AddPublicShaderReference(resolved);
            }

            return resolved;
        }

        // Compatibility method; returns only loaded/indexed shaders, never a new shader instance.
        public static Shader findShader(string name)
        {
            return GetShaderByName(name);
        }

        /// <summary>
        /// Main repair pass, skipped on a dedicated server. Each listed material ends in exactly
        /// one counted outcome: invalid (null), unmanaged (no registration possible), missingShader
        /// (no usable target, or the swap threw), alreadyExact (already on the target object), or
        /// replaced.
        /// </summary>
        public static void RunMaterialFix()
        {
            if (IsDedicatedServer()) return;
            // Refreshing first fills the cache for every registered candidate name, so the
            // per-material GetShaderByName calls below mostly hit the cache.
            RefreshShaderCache();

            // The list is read by index against a count taken before the loop; nothing in the loop
            // adds to it.
            int total = materialsInPrefabs.Count;
            int replaced = 0;
            int alreadyExact = 0;
            int missingShader = 0;
            int unmanaged = 0;
            int invalid = 0;
            int cutoutRepairs = 0;

            for (int materialIndex = 0; materialIndex < total; materialIndex++)
            {
                Material material = materialsInPrefabs[materialIndex];
                if (material == null)
                {
                    invalid++;
                    continue;
                }

                // Instancing is switched on for every non-null listed material, including ones
                // that turn out to be unmanaged.
                material.enableInstancing = true;

                // Registration fails when the material has no stored registration and its current
                // shader is not a "Brivovel/" dummy. Registrations are captured at collection
                // time, while the dummy is still assigned. That stored name lets later runs
                // re-resolve a material that has already been swapped.
                if (!TryGetOrCreateMaterialRegistration(material, out MaterialRegistration registration))
                {
                    unmanaged++;
                    continue;
                }
                // Uses the stored dummy name rather than the current shader, so a material already
                // moved to a target is resolved again from the same candidates.
                if (!TryResolveTargetShader(registration.OriginalDummyShaderName, out Shader target, out string selectedTargetName))
                {
                    SuccessfullyProcessedMaterials.Remove(material);
                    missingShader++;
                    continue;
                }

                // This is a reference comparison: a material on a different loaded object that
                // only has the target's name is not treated as exact and goes through the full
                // swap.
                if (ReferenceEquals(material.shader, target))
                {
                    // An exact material still goes through the cutoff and queue check, so its
                    // state is corrected even when no swap is needed.
                    if (RepairStrictCutoutState(material, registration.OriginalSnapshot, target))
                    {
                        cutoutRepairs++;
                    }

                    material.enableInstancing = true;

                    // An exact target must not be skipped merely because this code instance has not
                    // touched this Material before.
                    SuccessfullyProcessedMaterials.Add(material);
                    alreadyExact++;
                    continue;
                }

                // A successful swap may also have corrected a strict cutout state; that is counted
                // separately from the replacement.
                if (TryApplyTargetShader(material, registration, target, selectedTargetName, out bool targetStateRepaired))
                {
                    if (targetStateRepaired) cutoutRepairs++;
                    SuccessfullyProcessedMaterials.Add(material);
                    replaced++;
                }
                else
                {
                    SuccessfullyProcessedMaterials.Remove(material);
                    missingShader++;
                }
            }

            if (debug)
            {
                Debug.Log($"[BrivovelShaderReplacement] Material fix finished. registered={total}, replaced={replaced}, alreadyExact={alreadyExact}, cutoutRepairs={cutoutRepairs}, missingShader={missingShader}, unmanaged={unmanaged}, invalid={invalid}");
            }
        }

        // Compatibility alias with the original method name.
        public static void runMaterialFix()
        {
            RunMaterialFix();
        }

        // Mod-facing compatibility entry point. Every registered material
        // receives a freshly resolved shader.
        public static void ForceRefreshAndRunMaterialFix()
        {
            // RunMaterialFix rebuilds ShaderCache anyway; clearing AnalysedShaderPairs lets the
            // difference analysis report every pair again.
            SuccessfullyProcessedMaterials.Clear();
            AnalysedShaderPairs.Clear();
            ShaderCache.Clear();
            CurrentEvidenceSnapshot = null;
            RunMaterialFix();
        }

        // Clearer public alias for ForceRefreshAndRunMaterialFix.
        public static void RepairAllRegisteredMaterials()
        {
            ForceRefreshAndRunMaterialFix();
        }

        // Release the C# references kept for registered materials.
        // Shared Unity material assets are not destroyed here.
        public static void ClearRegisteredMaterials()
        {
            // Drops every collected prefab and material together with their registrations, so a
            // later RunMaterialFix has nothing to process until Replace runs again; trusted
            // shaders and the public shaders list are kept.
            prefabsToReplaceShader.Clear();
            materialsInPrefabs.Clear();
            RegisteredMaterials.Clear();
            MaterialRegistrations.Clear();
            SuccessfullyProcessedMaterials.Clear();
            ShaderCache.Clear();
            LastShaderEvidence.Clear();
            AnalysedShaderPairs.Clear();
            CurrentEvidenceSnapshot = null;
        }

        // Use after an asset bundle/profile change.
        public static void ResetProcessedMaterials()
        {
            // Registrations and the cache are left as they are; only the processed set and the
            // analysed pairs are forgotten.
            SuccessfullyProcessedMaterials.Clear();
            AnalysedShaderPairs.Clear();
        }

        /// <summary>
        /// Logs the candidate table for each registered target name without changing materials or
        /// ShaderCache; the results are still stored in LastShaderEvidence.
        /// </summary>
        public static void DiagnoseRegisteredShaderCollisions()
        {
            HashSet<string> targetNames = CollectRegisteredTargetShaderNames();
            ShaderEvidenceSnapshot snapshot = BuildEvidenceSnapshot(targetNames);
            foreach (string targetName in targetNames)
            {
                ResolveShaderByEvidence(targetName, snapshot, true);
            }
        }

        /// <summary>
        /// Reads the renderers on the prefab and its children, inactive ones included, through
        /// sharedMaterials, so no material copies are created.
        /// </summary>
        private static void CollectMaterialsFromPrefab(GameObject gameObject)
        {
            if (gameObject == null) return;

            // Scan the prefab's own component references only; never instantiate it.
            Renderer[] renderers = gameObject.GetComponentsInChildren<Renderer>(true);
            if (renderers != null)
            {
                for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
                {
                    Renderer renderer = renderers[rendererIndex];
                    if (renderer == null) continue;

                    Material[] materials = renderer.sharedMaterials;

                    if (materials == null) continue;
                    for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                    {
                        RegisterMaterial(materials[materialIndex]);
                    }
                }
            }

            // InstanceRenderer components expose one material through m_material, which is
            // registered in the same way.
            InstanceRenderer[] instanceRenderers = gameObject.GetComponentsInChildren<InstanceRenderer>(true);
            if (instanceRenderers != null)
            {
                for (int instanceRendererIndex = 0; instanceRendererIndex < instanceRenderers.Length; instanceRendererIndex++)
                {
                    InstanceRenderer instanceRenderer = instanceRenderers[instanceRendererIndex];
                    if (instanceRenderer == null) continue;
                    RegisterMaterial(instanceRenderer.m_material);
                }
            }
        }

        /// <summary>
        /// Adds a material to the public list once and tries to register it; non-dummy materials
        /// still enter the list but get no registration.
        /// </summary>
        private static void RegisterMaterial(Material material)
        {
            if (material == null) return;
            material.enableInstancing = true;

            // HashSet.Add returns false for a material already seen by reference, which keeps
            // materialsInPrefabs free of duplicates.
            if (RegisteredMaterials.Add(material))
            {
                materialsInPrefabs.Add(material);
            }

            TryGetOrCreateMaterialRegistration(material, out _);
        }

        /// <summary>
        /// Returns an existing registration when it carries a dummy name. Otherwise it creates one
        /// only if the current shader is a dummy, capturing the material's present values as the
        /// source snapshot. Once created, the registration is reused even after the material has
        /// moved to a target shader, so the dummy values are never captured again.
        /// </summary>
        private static bool TryGetOrCreateMaterialRegistration(Material material, out MaterialRegistration registration)
        {
            registration = null;
            if (material == null) return false;
            if (MaterialRegistrations.TryGetValue(material, out registration))
            {
                if (registration != null && !string.IsNullOrEmpty(registration.OriginalDummyShaderName))
                {
                    return true;
                }
            }

            // Reached for materials not seen before and for entries whose stored dummy name is
            // empty; the indexer below overwrites such an entry.
            Shader originalShader = material.shader;
            if (originalShader == null || !IsDummyShader(originalShader.name)) return false;

            registration = new MaterialRegistration
            {
                OriginalDummyShaderName = originalShader.name,
                OriginalSnapshot = CaptureMaterial(material)
            };
            MaterialRegistrations[material] = registration;

            if (debug)
            {
                float cutoff = GetSnapshotFloat(registration.OriginalSnapshot, "_Cutoff", float.NaN);
                Debug.Log($"[BrivovelShaderReplacement] Registered material '{material.name}', dummy='{originalShader.name}', properties={registration.OriginalSnapshot.Properties.Count}, cutoff={(float.IsNaN(cutoff) ? "<missing>" : cutoff.ToString("0.####"))}, queue={registration.OriginalSnapshot.RenderQueue}");
            }

            return true;
        }

        /// <summary>
        /// Only names starting with "Brivovel/", matched case-sensitively, mark a material for
        /// replacement.
        /// </summary>
        private static bool IsDummyShader(string shaderName)
        {
            // Example: "Brivovel/Vegetation" matches, while "brivovel/Vegetation" and
            // "Custom/Vegetation" do not.
            return !string.IsNullOrEmpty(shaderName) && shaderName.StartsWith("Brivovel/", StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds an ordered, duplicate-free list of real shader names to try for one dummy name;
        /// earlier entries win in TryResolveTargetShader. Several blocks can fire for one name, and
        /// "Custom/" plus the stripped name is always appended last. Example:
        /// "Brivovel/Particles/Tess Bumped" gives "Lux Lit Particles/ Tess Bumped", "Lux Lit
        /// Particles/Tess Bumped", then the two plain Bumped names, then "Custom/Particles/Tess
        /// Bumped".
        /// </summary>
        private static List<string> GetTargetShaderCandidates(string oldShaderName)
        {
            List<string> candidates = new List<string>();
            if (string.IsNullOrEmpty(oldShaderName)) return candidates;

            // Only a case-sensitive "Brivovel/" prefix is removed.
            string strippedBase = oldShaderName;
            if (strippedBase.StartsWith("Brivovel/", StringComparison.Ordinal)) strippedBase = strippedBase.Substring("Brivovel/".Length);

            // Only a leading, case-sensitive "Particles/" is removed, so "Particles/Standard
            // Unlit" becomes "Standard Unlit" while "particles/Standard Unlit" stays as it is.
            string strippedParticles = RemovePrefix(strippedBase, "Particles/");

            // Keep both the canonical space form and the no-space variant.
            if (ContainsOrdinalIgnoreCase(strippedBase, "Tess Bumped"))
            {
                AddCandidate(candidates, "Lux Lit Particles/ Tess Bumped");
                AddCandidate(candidates, "Lux Lit Particles/Tess Bumped");
                AddCandidate(candidates, "Lux Lit Particles/" + strippedParticles);
            }
            // "Tess Bumped" also contains "Bumped", so a tessellated dummy falls back to the plain
            // bumped names after its own.
            if (ContainsOrdinalIgnoreCase(strippedBase, "Bumped"))
            {
                AddCandidate(candidates, "Lux Lit Particles/ Bumped");
                AddCandidate(candidates, "Lux Lit Particles/Bumped");
                AddCandidate(candidates, "Lux Lit Particles/" + strippedParticles);
            }
            if (ContainsOrdinalIgnoreCase(strippedBase, "Standard Surface"))
            {
                AddCandidate(candidates, "Particles/Standard Surface");
                AddCandidate(candidates, "Particles/Standard Surface2");
                // Example: "Brivovel/Particles/Standard Surface2" yields "Particles/Standard
                // Surface", then "Particles/Standard Surface2". The variant maps back to
                // "Particles/Standard Surface", which is a duplicate and is skipped. Last comes
                // "Custom/Particles/Standard Surface2".
                string variant = strippedParticles;
                if (ContainsOrdinalIgnoreCase(variant, "Standard Surface2"))
                {
                    variant = ReplaceOrdinalIgnoreCase(variant, "Standard Surface2", "Standard Surface");
                }
                AddCandidate(candidates, "Particles/" + variant);
            }
            // Unlit tries the "2" name first, the reverse of the surface order. Example:
            // "Brivovel/Standard Unlit" gives "Particles/Standard Unlit2", then
            // "Particles/Standard Unlit", then the variant "Particles/Standard Unlit2" again,
            // which is skipped, and finally "Custom/Standard Unlit".
            if (ContainsOrdinalIgnoreCase(strippedBase, "Standard Unlit"))
            {
                AddCandidate(candidates, "Particles/Standard Unlit2");
                AddCandidate(candidates, "Particles/Standard Unlit");
                string variant = strippedParticles;
                if (!ContainsOrdinalIgnoreCase(variant, "Standard Unlit2"))
                {
                    variant = ReplaceOrdinalIgnoreCase(variant, "Standard Unlit", "Standard Unlit2");
                }
                AddCandidate(candidates, "Particles/" + variant);
            }

            // Exact name fallback last (for example Vegetation -> Custom/Vegetation).
            AddCandidate(candidates, "Custom/" + strippedBase);
            return candidates;
        }

        private static void AddCandidate(List<string> candidates, string shaderName)
        {
            if (string.IsNullOrWhiteSpace(shaderName)) return;
            string key = shaderName.Trim();
            // Names are compared ordinally after trimming, so names that differ only in case count
            // as separate candidates.
            if (!candidates.Contains(key)) candidates.Add(key);
        }

        /// <summary>
        /// Tries the candidates in order and returns the first whose resolved shader passes
        /// IsUsableTargetShader; if none does, both outputs stay null.
        /// </summary>
        private static bool TryResolveTargetShader(string oldShaderName, out Shader targetShader, out string selectedTargetName)
        {
            targetShader = null;
            selectedTargetName = null;
            List<string> candidates = GetTargetShaderCandidates(oldShaderName);

            for (int candidateIndex = 0; candidateIndex < candidates.Count; candidateIndex++)
            {
                string candidate = candidates[candidateIndex];
                Shader resolved = GetShaderByName(candidate);
                if (!IsUsableTargetShader(resolved, candidate)) continue;

                targetShader = resolved;
                selectedTargetName = candidate;
                return true;
            }

            if (debug)
            {
                Debug.LogWarning($"[BrivovelShaderReplacement] No target shader for dummy '{oldShaderName}'. Checked: {string.Join(", ", candidates)}");
            }
            return false;
        }

        /// <summary>
        /// A resolved shader must carry exactly the candidate name, report support on this platform
        /// and have at least one pass. A trusted shader registered under a name other than its own
        /// therefore fails the name test here.
        /// </summary>
        private static bool IsUsableTargetShader(Shader shader, string expectedName)
        {
            if (shader == null) return false;
            if (!string.Equals(shader.name, expectedName, StringComparison.Ordinal))
            {
                return false;
            }
            if (!SafeGetIsSupported(shader))
            {
                if (debug) Debug.LogWarning($"[BrivovelShaderReplacement] Rejected unsupported shader '{expectedName}', instanceID={SafeGetInstanceId(shader)}");
                return false;
            }
            if (SafeGetPassCount(shader) <= 0)
            {
                if (debug) Debug.LogWarning($"[BrivovelShaderReplacement] Rejected zero-pass shader '{expectedName}', instanceID={SafeGetInstanceId(shader)}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Union of the candidate lists of every registration; the HashSet drops their order, which
        /// does not matter because this set only decides which names get evidence.
        /// </summary>
        private static HashSet<string> CollectRegisteredTargetShaderNames()
        {
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<Material, MaterialRegistration> entry in MaterialRegistrations)
            {
                MaterialRegistration registration = entry.Value;
                if (registration == null || string.IsNullOrEmpty(registration.OriginalDummyShaderName)) continue;

                // Candidate order is retained later by TryResolveTargetShader.
                List<string> candidates = GetTargetShaderCandidates(registration.OriginalDummyShaderName);
                for (int i = 0; i < candidates.Count; i++) names.Add(candidates[i]);
            }
            return names;
        }

        private static ShaderEvidenceSnapshot BuildEvidenceSnapshot(HashSet<string> targetNames)
        {
            ShaderEvidenceSnapshot snapshot = new ShaderEvidenceSnapshot();
            // Null or empty input yields an empty snapshot without scanning anything.
            if (targetNames == null || targetNames.Count == 0) return snapshot;

            // Evidence source 1: materials already created by loaded Unity assets/scenes.
            Material[] loadedMaterials = Resources.FindObjectsOfTypeAll<Material>();
            if (loadedMaterials != null)
            {
                for (int materialIndex = 0; materialIndex < loadedMaterials.Length; materialIndex++)
                {
                    Material material = loadedMaterials[materialIndex];
                    // Registered materials are excluded, so materials this code has already
                    // switched to a target cannot count as evidence for that same target.
                    if (material == null || RegisteredMaterials.Contains(material) || material.shader == null) continue;

                    Shader shader = material.shader;
                    string shaderName = shader.name;
                    if (string.IsNullOrEmpty(shaderName) || !targetNames.Contains(shaderName)) continue;

                    ShaderEvidence evidence = snapshot.GetOrCreate(shaderName, shader);
                    if (evidence != null) evidence.MaterialReferenceCount++;
                }
            }

            // Evidence source 2: actual referenced materials on currently loaded renderers.
            Renderer[] loadedRenderers = Resources.FindObjectsOfTypeAll<Renderer>();
            if (loadedRenderers != null)
            {
                for (int rendererIndex = 0; rendererIndex < loadedRenderers.Length; rendererIndex++)
                {
                    Renderer renderer = loadedRenderers[rendererIndex];
                    // Objects outside a loaded scene, such as prefab assets, are skipped. Each
                    // renderer slot adds one, so a material shared by three renderers adds three
                    // here, on top of the single count it already got from source 1.
                    if (renderer == null || renderer.gameObject == null || !renderer.gameObject.scene.IsValid() || !renderer.gameObject.scene.isLoaded) continue;

                    Material[] materials = renderer.sharedMaterials;
                    if (materials == null) continue;

                    for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                    {
                        Material material = materials[materialIndex];
                        if (material == null || RegisteredMaterials.Contains(material) || material.shader == null) continue;

                        Shader shader = material.shader;
                        string shaderName = shader.name;
                        if (string.IsNullOrEmpty(shaderName) || !targetNames.Contains(shaderName)) continue;

                        ShaderEvidence evidence = snapshot.GetOrCreate(shaderName, shader);
                        if (evidence != null) evidence.LiveRendererReferenceCount++;
                    }
                }
            }

            // Evidence source 3: the shader may be loaded even before a Material instance references it.
            Shader[] loadedShaders = Resources.FindObjectsOfTypeAll<Shader>();
            if (loadedShaders != null)
            {
                for (int shaderIndex = 0; shaderIndex < loadedShaders.Length; shaderIndex++)
                {
                    Shader shader = loadedShaders[shaderIndex];
                    if (shader == null || string.IsNullOrEmpty(shader.name)) continue;
                    if (!targetNames.Contains(shader.name)) continue;
                    // Creates an entry with zero reference counts, which can still be selected
                    // when no candidate under the name has runtime evidence.
                    snapshot.GetOrCreate(shader.name, shader);
                }
            }

            // Evidence source 4: Shader.Find by name.
            foreach (string targetName in targetNames)
            {
                Shader found = null;
                try { found = Shader.Find(targetName); }
                catch (Exception exception)
                {
                    if (debug) Debug.LogWarning($"[BrivovelShaderReplacement] Shader.Find failed for '{targetName}': {exception.Message}");
                }

                // A Shader.Find result whose name differs from the requested one is ignored, and
                // an exception is treated as not found.
                if (found == null || !string.Equals(found.name, targetName, StringComparison.Ordinal)) continue;

                ShaderEvidence evidence = snapshot.GetOrCreate(targetName, found);
                if (evidence != null) evidence.ReturnedByShaderFind = true;
            }

            return snapshot;
        }

        /// <summary>
        /// Picks one Shader object for a name. A trusted override returns at once; otherwise only
        /// supported candidates with passes are eligible, and if any eligible one has runtime
        /// evidence, eligible ones without it are dropped. The highest Score wins, and on a tie the
        /// one enumerated first stays, because the test is strictly greater. Example: an object
        /// used by one loaded material beats one with no references and 200 properties.
        /// </summary>
        private static Shader ResolveShaderByEvidence(string shaderName, ShaderEvidenceSnapshot snapshot, bool forceDiagnosticLog)
        {
            if (string.IsNullOrWhiteSpace(shaderName)) return null;
            string key = shaderName.Trim();

            if (TrustedShaderOverrides.TryGetValue(key, out Shader trusted) && trusted != null)
            {
                return trusted;
            }

            if (snapshot == null || !snapshot.ByName.TryGetValue(key, out Dictionary<Shader, ShaderEvidence> candidates))
            {
                if (debug) Debug.LogWarning($"[BrivovelShaderReplacement] No loaded shader candidates for '{key}'.");
                return null;
            }

            // This first pass only decides the mode: runtime evidence counts only on a candidate
            // that would itself be eligible.
            bool hasRuntimeEvidence = false;
            foreach (ShaderEvidence candidate in candidates.Values)
            {
                if (candidate == null || candidate.Shader == null || !candidate.IsSupported || candidate.PassCount <= 0) continue;
                if (candidate.HasRuntimeEvidence)
                {
                    hasRuntimeEvidence = true;
                    break;
                }
            }

            ShaderEvidence selected = null;
            foreach (ShaderEvidence candidate in candidates.Values)
            {
                if (candidate == null || candidate.Shader == null || !candidate.IsSupported || candidate.PassCount <= 0) continue;

                // Once a real loaded material/renderer proves that a shader name has
                // at least one usable binding, a dependency-bundle-only definition must
                // never win by having a larger property list.
                if (hasRuntimeEvidence && !candidate.HasRuntimeEvidence) continue;

                if (selected == null || candidate.Score > selected.Score) selected = candidate;
            }

            var orderedEvidence = new List<ShaderEvidence>(candidates.Values);
            // Sorted copy for diagnostics, highest score first and null entries last; it includes
            // ineligible candidates, so the top entry can differ from the selected one.
            orderedEvidence.Sort((ShaderEvidence left, ShaderEvidence right) =>
            {
                if (ReferenceEquals(left, right)) return 0;
                if (left == null) return 1;
                if (right == null) return -1;
                return right.Score.CompareTo(left.Score);
            });

            // Overwrites any earlier list for this name; it is kept only for inspection.
            LastShaderEvidence[key] = orderedEvidence;

            // A collision means more than one distinct Shader object was seen under the same name.
            bool collision = orderedEvidence.Count > 1;
            if (forceDiagnosticLog || (debugShaderCollisions && collision))
            {
                Debug.LogWarning($"[BrivovelShaderReplacement] Shader candidates for '{key}': count={orderedEvidence.Count}, runtimeEvidenceMode={hasRuntimeEvidence}, selected={(selected != null ? SafeGetInstanceId(selected.Shader).ToString() : "<none>")}");
                for (int i = 0; i < orderedEvidence.Count; i++)
                {
                    ShaderEvidence item = orderedEvidence[i];
                    if (item == null) continue;
                    bool isSelected = selected != null && ReferenceEquals(item.Shader, selected.Shader);
                    Debug.LogWarning($"[BrivovelShaderReplacement]   {(isSelected ? "[SELECTED] " : string.Empty)}instanceID={SafeGetInstanceId(item.Shader)}, supported={item.IsSupported}, passes={item.PassCount}, properties={item.PropertyCount}, externalMaterialRefs={item.MaterialReferenceCount}, externalLiveRendererRefs={item.LiveRendererReferenceCount}, Shader.Find={item.ReturnedByShaderFind}, score={item.Score}");
                }
            }

            return selected != null ? selected.Shader : null;
        }

        /// <summary>
        /// Switches one material to the target shader and rebuilds its state from the snapshot. The
        /// shader is assigned first because RestoreCompatibleProperties reads the target's property
        /// list from material.shader; queue and GI follow, and the cutout repair runs last so it
        /// can override restored values. Any exception is logged and reported as failure, leaving
        /// the material in whatever state it had reached.
        /// </summary>
        private static bool TryApplyTargetShader(Material material, MaterialRegistration registration, Shader targetShader, string selectedTargetName, out bool cutoutRepaired)
        {
            cutoutRepaired = false;
            if (material == null || registration == null || targetShader == null) return false;

            Shader oldShader = material.shader;
            string oldShaderName = oldShader != null ? oldShader.name : "<null>";
            // A registration created by TryGetOrCreateMaterialRegistration always carries a
            // snapshot; the fallback captures the current state instead, which may already belong
            // to a target shader.
            MaterialSnapshot sourceSnapshot = registration.OriginalSnapshot ?? CaptureMaterial(material);

            if (debugShaderDifferences)
            {
                AnalyseShaderDifferences(material, sourceSnapshot, targetShader, registration.OriginalDummyShaderName, selectedTargetName);
            }

            // Keywords are read only for the log line, so the property is not touched when debug
            // is off.
            string originalKeywords = debug ? FormatKeywords(material.shaderKeywords) : string.Empty;
            try
            {
                material.shader = targetShader;

                // A strict target keeps its own render state: the protected properties are not
                // restored and the queue returns to the shader default.
                bool strictCutout = IsStrictCutoutTarget(targetShader);
                int restored = RestoreCompatibleProperties(material, sourceSnapshot, strictCutout);

                // Strict cutout targets use the shader's own queue; other materials
                // keep the custom queue they carried before.
                if (strictCutout)
                {
                    // -1 makes Unity use the shader's queue, so the repair call below usually
                    // finds no queue change and reports mainly on the cutoff.
                    material.renderQueue = -1;
                }
                else if (sourceSnapshot != null && sourceSnapshot.HadCustomRenderQueue)
                {
                    material.renderQueue = sourceSnapshot.RenderQueue;
                }

                if (sourceSnapshot != null)
                {
                    material.globalIlluminationFlags = sourceSnapshot.GlobalIlluminationFlags;
                    material.doubleSidedGI = sourceSnapshot.DoubleSidedGI;
                }

                // Deliberately do not restore original shaderKeywords.
                material.enableInstancing = true;
                // Runs after the restore, so a dummy cutoff that is zero or below the tolerance is
                // replaced by fallbackCutoff instead of being left as copied.
                cutoutRepaired = RepairStrictCutoutState(material, sourceSnapshot, targetShader);

                if (debug)
                {
                    float cutoff = material.HasProperty("_Cutoff") ? material.GetFloat("_Cutoff") : float.NaN;
                    string adjustedKeywords = FormatKeywords(material.shaderKeywords);
                    Debug.Log($"[BrivovelShaderReplacement] Repaired material '{material.name}': '{oldShaderName}' [{SafeGetInstanceId(oldShader)}] -> '{targetShader.name}' [{SafeGetInstanceId(targetShader)}], restoredProperties={restored}, queue={material.renderQueue}, cutoff={(float.IsNaN(cutoff) ? "<none>" : cutoff.ToString("0.####"))}, cutoffSafety={cutoutRepaired}, keywordsBefore='{originalKeywords}', keywordsAfter='{adjustedKeywords}'");
                }

                return true;
            }
            catch (Exception exception)
            {
                // Logged even without debug; the caller counts this material as missingShader.
                Debug.LogError($"[BrivovelShaderReplacement] Failed replacing shader on material '{material.name}'. dummy='{registration.OriginalDummyShaderName}', current='{oldShaderName}', target='{targetShader.name}'. {exception}");
                return false;
            }
        }

        private static bool IsStrictCutoutTarget(Shader shader)
        {
            return shader != null && StrictCutoutShaderNames.Contains(shader.name);
        }

        /// <summary>
        /// Acts only on strict cutout targets. Returns true when it had to write a new cutoff, or
        /// when the queue read back differently after being reset to the shader default.
        /// </summary>
        private static bool RepairStrictCutoutState(Material material, MaterialSnapshot originalSnapshot, Shader targetShader)
        {
            if (material == null || targetShader == null || !IsStrictCutoutTarget(targetShader)) return false;

            bool changed = false;

            // Keep the original meaningful threshold; otherwise use the fallback
            // threshold. Non-cutout materials are not touched.
            if (material.HasProperty("_Cutoff"))
            {
                float current = material.GetFloat("_Cutoff");
                float original = GetSnapshotFloat(originalSnapshot, "_Cutoff", float.NaN);
                float safe;

                // Example: a dummy cutoff of 0.3 is kept; a missing cutoff or one of 0.00005 falls
                // back to fallbackCutoff, and a fallback of 1.7 is clamped to 1.
                if (!float.IsNaN(original) && original > MeaningfulFloatEpsilon)
                {
                    safe = Mathf.Clamp01(original);
                }
                else
                {
                    safe = Mathf.Clamp01(fallbackCutoff);
                }

                // No write happens when the chosen threshold is itself about zero, or when the
                // current value is already within the tolerance; a current 0.5 against a chosen
                // 0.3 is rewritten.
                if (safe > MeaningfulFloatEpsilon && Mathf.Abs(current - safe) > MeaningfulFloatEpsilon)
                {
                    material.SetFloat("_Cutoff", safe);
                    changed = true;
                }
            }

            // Some dummies carry custom queues such as 2000; strict cutout
            // materials use -1.
            int queueBefore = material.renderQueue;
            // Reading renderQueue after setting -1 yields the shader's queue, so a material that
            // was already on the default queue reports no change.
            material.renderQueue = -1;
            if (material.renderQueue != queueBefore)
            {
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Reads everything the material exposes through its current shader's property list.
        /// Properties the material lacks, and any whose read throws, are skipped one by one, so a
        /// partial snapshot is still returned; a null material or shader yields one with few or no
        /// values.
        /// </summary>
        private static MaterialSnapshot CaptureMaterial(Material material)
        {
            MaterialSnapshot snapshot = new MaterialSnapshot();
            if (material == null) return snapshot;

            Shader shader = material.shader;
            snapshot.MaterialName = material.name;
            snapshot.ShaderName = shader != null ? shader.name : string.Empty;
            snapshot.RenderQueue = material.renderQueue;
            // Compares against the shader's default queue, so a material whose queue equals that
            // default records no custom value.
            snapshot.HadCustomRenderQueue = shader != null && material.renderQueue != shader.renderQueue;
            snapshot.GlobalIlluminationFlags = material.globalIlluminationFlags;
            snapshot.DoubleSidedGI = material.doubleSidedGI;

            // Diagnostics only. These keywords are not copied into the target shader.
            try
            {
                string[] originalKeywords = material.shaderKeywords;
                // Cloned so the snapshot holds its own array, independent of later keyword changes
                // on the material.
                snapshot.DiagnosticOriginalKeywords = originalKeywords != null ? (string[])originalKeywords.Clone() : new string[0];
            }
            catch
            {
                snapshot.DiagnosticOriginalKeywords = new string[0];
            }

            // Without a shader there is no property list to walk, so only the general fields are
            // filled.
            if (shader == null) return snapshot;

            int propertyCount = SafeGetPropertyCount(shader);
            for (int propertyIndex = 0; propertyIndex < propertyCount; propertyIndex++)
            {
                string propertyName;
                ShaderPropertyType propertyType;

                try
                {
                    propertyName = shader.GetPropertyName(propertyIndex);
                    propertyType = shader.GetPropertyType(propertyIndex);
                }
                catch (Exception exception)
                {
                    if (debug) Debug.LogWarning($"[BrivovelShaderReplacement] Could not read shader property metadata from '{shader.name}': {exception.Message}");
                    continue;
                }

                // Shader properties that the material does not report are skipped.
                if (string.IsNullOrEmpty(propertyName) || !material.HasProperty(propertyName)) continue;

                PropertySnapshot property = new PropertySnapshot
                {
                    Name = propertyName,
                    Type = propertyType
                };

                try
                {
                    switch (propertyType)
                    {
                        case ShaderPropertyType.Texture:
                            property.TextureValue = material.GetTexture(propertyName);
                            property.TextureScale = material.GetTextureScale(propertyName);
                            property.TextureOffset = material.GetTextureOffset(propertyName);
                            break;
                        case ShaderPropertyType.Color:
                            property.ColorValue = material.GetColor(propertyName);
                            break;
                        case ShaderPropertyType.Vector:
                            property.VectorValue = material.GetVector(propertyName);
                            break;
                        case ShaderPropertyType.Float:
                        case ShaderPropertyType.Range:
                            property.FloatValue = material.GetFloat(propertyName);
                            break;
                        default:
                            // Unknown property type: skip it rather than decode it incorrectly.
                            continue;
                    }

                    // Assigned by name, so a repeated property name keeps the last value read.
                    snapshot.Properties[propertyName] = property;
                }
                catch (Exception exception)
                {
                    if (debug) Debug.LogWarning($"[BrivovelShaderReplacement] Could not capture property '{propertyName}' from material '{material.name}': {exception.Message}");
                }
            }

            return snapshot;
        }

        /// <summary>
        /// Copies snapshot values onto properties the current shader declares with a compatible
        /// type and returns how many writes succeeded. Values are written according to the target
        /// type, so a dummy Float may go into a target Range and the reverse; properties the target
        /// lacks are dropped silently.
        /// </summary>
        private static int RestoreCompatibleProperties(Material material, MaterialSnapshot snapshot, bool protectCutoutRenderState)
        {
            if (material == null || material.shader == null || snapshot == null) return 0;

            Dictionary<string, ShaderPropertyType> targetProperties = GetShaderPropertyTypes(material.shader);
            int restored = 0;

            foreach (KeyValuePair<string, PropertySnapshot> entry in snapshot.Properties)
            {
                string propertyName = entry.Key;
                PropertySnapshot sourceProperty = entry.Value;

                // Keep the target shader's own render/depth state for strict cutout targets.
                if (protectCutoutRenderState && ProtectedCutoutStateProperties.Contains(propertyName))
                {
                    continue;
                }

                if (!targetProperties.TryGetValue(propertyName, out ShaderPropertyType targetType)) continue;
                if (!ArePropertyTypesCompatible(sourceProperty.Type, targetType)) continue;
                // A second check against the material itself, after the shader's declared list.
                if (!material.HasProperty(propertyName)) continue;

                try
                {
                    switch (targetType)
                    {
                        case ShaderPropertyType.Texture:
                            material.SetTexture(propertyName, sourceProperty.TextureValue);
                            material.SetTextureScale(propertyName, sourceProperty.TextureScale);
                            material.SetTextureOffset(propertyName, sourceProperty.TextureOffset);
                            break;
                        case ShaderPropertyType.Color:
                            material.SetColor(propertyName, sourceProperty.ColorValue);
                            break;
                        case ShaderPropertyType.Vector:
                            material.SetVector(propertyName, sourceProperty.VectorValue);
                            break;
                        case ShaderPropertyType.Float:
                        case ShaderPropertyType.Range:
                            material.SetFloat(propertyName, sourceProperty.FloatValue);
                            break;
                        default:
                            continue;
                    }

                    restored++;
                }
                catch (Exception exception)
                {
                    if (debug) Debug.LogWarning($"[BrivovelShaderReplacement] Could not restore property '{propertyName}' on material '{material.name}': {exception.Message}");
                }
            }

            return restored;
        }

        /// <summary>
        /// Maps the shader's property names to their types; an index that throws is skipped, and a
        /// repeated name keeps the type read last.
        /// </summary>
        private static Dictionary<string, ShaderPropertyType> GetShaderPropertyTypes(Shader shader)
        {
            Dictionary<string, ShaderPropertyType> result = new Dictionary<string, ShaderPropertyType>(StringComparer.Ordinal);
            if (shader == null) return result;

            int propertyCount = SafeGetPropertyCount(shader);
            for (int propertyIndex = 0; propertyIndex < propertyCount; propertyIndex++)
            {
                try
                {
                    string name = shader.GetPropertyName(propertyIndex);
                    ShaderPropertyType type = shader.GetPropertyType(propertyIndex);
                    if (!string.IsNullOrEmpty(name)) result[name] = type;
                }
                catch
                {
                    // Skip only this property, not the whole shader replacement.
                }
            }

            return result;
        }

        /// <summary>
        /// Example: Range to Float passes, while Color to Vector does not, although both hold four
        /// components.
        /// </summary>
        private static bool ArePropertyTypesCompatible(ShaderPropertyType sourceType, ShaderPropertyType targetType)
        {
            if (sourceType == targetType) return true;

            // Float and Range are both scalar material values.
            bool sourceIsScalar = sourceType == ShaderPropertyType.Float || sourceType == ShaderPropertyType.Range;
            bool targetIsScalar = targetType == ShaderPropertyType.Float || targetType == ShaderPropertyType.Range;
            return sourceIsScalar && targetIsScalar;
        }

        /// <summary>
        /// Returns the fallback for a missing snapshot, a missing property or a non-scalar type, so
        /// a Color named _Cutoff is never read as a threshold.
        /// </summary>
        private static float GetSnapshotFloat(MaterialSnapshot snapshot, string propertyName, float fallback)
        {
            if (snapshot != null && !string.IsNullOrEmpty(propertyName) && snapshot.Properties.TryGetValue(propertyName, out PropertySnapshot property) && (property.Type == ShaderPropertyType.Float || property.Type == ShaderPropertyType.Range))
            {
                return property.FloatValue;
            }
            return fallback;
        }

        /// <summary>
        /// Diagnostic only, run when debugShaderDifferences is on: compares the dummy snapshot with
        /// the target's declared properties once per dummy-target pair and logs missing, mismatched
        /// and target-only properties, then a summary. It does not change the material.
        /// </summary>
        private static void AnalyseShaderDifferences(Material material, MaterialSnapshot sourceSnapshot, Shader targetShader, string oldShaderName, string targetShaderName)
        {
            if (sourceSnapshot == null || targetShader == null) return;

            string pairKey = oldShaderName + " -> " + targetShaderName;
            // The key is added before the analysis, so the pair is not analysed again even if this
            // run logs little.
            if (!AnalysedShaderPairs.Add(pairKey)) return;

            Dictionary<string, ShaderPropertyType> targetProperties = GetShaderPropertyTypes(targetShader);

            int compatibleCount = 0;
            int meaningfulMissingCount = 0;
            int typeMismatchCount = 0;
            int targetOnlyCount = 0;
            int logged = 0;

            // Dummy -> target: what is about to be changed or discarded.
            foreach (KeyValuePair<string, PropertySnapshot> entry in sourceSnapshot.Properties)
            {
                string propertyName = entry.Key;
                PropertySnapshot sourceProperty = entry.Value;

                if (!targetProperties.TryGetValue(propertyName, out ShaderPropertyType targetType))
                {
                    // A missing property at its default value is expected; only
                    // actual customisations are logged as a mismatch.
                    if (!IsMeaningfulValue(sourceProperty)) continue;

                    meaningfulMissingCount++;
                    if (CanLogAnotherDifference(ref logged))
                    {
                        Debug.LogWarning($"[BrivovelShaderReplacement] Target '{targetShaderName}' is missing source property '{propertyName}' ({sourceProperty.Type}) from material '{material.name}', value={FormatPropertyValue(sourceProperty)}");
                    }
                    continue;
                }

                if (!ArePropertyTypesCompatible(sourceProperty.Type, targetType))
                {
                    typeMismatchCount++;
                    if (CanLogAnotherDifference(ref logged))
                    {
                        Debug.LogWarning($"[BrivovelShaderReplacement] Property type mismatch for '{pairKey}', property='{propertyName}', dummy={sourceProperty.Type}, target={targetType}");
                    }
                    continue;
                }

                compatibleCount++;
            }

            // Optional target -> dummy view; normally too noisy.
            foreach (string targetProperty in targetProperties.Keys)
            {
                // Every target property the dummy did not declare is counted, even when its
                // logging is off or the cap has been reached.
                if (sourceSnapshot.Properties.ContainsKey(targetProperty)) continue;

                targetOnlyCount++;
                if (debugTargetOnlyProperties && CanLogAnotherDifference(ref logged))
                {
                    Debug.Log($"[BrivovelShaderReplacement] Target-only property for '{pairKey}': '{targetProperty}'.");
                }
            }

            Debug.Log($"[BrivovelShaderReplacement] Shader analysis '{pairKey}': dummyProperties={sourceSnapshot.Properties.Count}, targetProperties={targetProperties.Count}, compatible={compatibleCount}, meaningfulMissing={meaningfulMissingCount}, typeMismatch={typeMismatchCount}, targetOnly={targetOnlyCount}");
        }

        /// <summary>
        /// Decides whether a value differs from its type's default: a texture is assigned, a scalar
        /// is non-zero, any colour channel is non-zero, or a vector is longer than the tolerance.
        /// Unknown types never count.
        /// </summary>
        private static bool IsMeaningfulValue(PropertySnapshot property)
        {
            if (property == null) return false;

            switch (property.Type)
            {
                case ShaderPropertyType.Texture:
                    return property.TextureValue != null;
                case ShaderPropertyType.Float:
                case ShaderPropertyType.Range:
                    return Mathf.Abs(property.FloatValue) > MeaningfulFloatEpsilon;
                case ShaderPropertyType.Color:
                    return Mathf.Abs(property.ColorValue.r) > MeaningfulFloatEpsilon ||
                           Mathf.Abs(property.ColorValue.g) > MeaningfulFloatEpsilon ||
                           Mathf.Abs(property.ColorValue.b) > MeaningfulFloatEpsilon ||
                           Mathf.Abs(property.ColorValue.a) > MeaningfulFloatEpsilon;
                case ShaderPropertyType.Vector:
                    // Squared length against the squared tolerance avoids a square root and is
                    // equivalent to a length above 0.0001.
                    return property.VectorValue.sqrMagnitude > MeaningfulFloatEpsilon * MeaningfulFloatEpsilon;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Short text for one value in log lines; a missing texture and unknown types get fixed
        /// words.
        /// </summary>
        private static string FormatPropertyValue(PropertySnapshot property)
        {
            if (property == null) return "null";

            switch (property.Type)
            {
                case ShaderPropertyType.Texture:
                    return property.TextureValue != null ? property.TextureValue.name : "null";
                case ShaderPropertyType.Float:
                case ShaderPropertyType.Range:
                    return property.FloatValue.ToString("0.####");
                case ShaderPropertyType.Color:
                    return property.ColorValue.ToString();
                case ShaderPropertyType.Vector:
                    return property.VectorValue.ToString();
                default:
                    return "unsupported";
            }
        }

        /// <summary>
        /// Increments the shared counter only when it allows a log. With the cap at 20, the first
        /// 20 calls return true and later ones return false, across both loops of one analysis.
        /// </summary>
        private static bool CanLogAnotherDifference(ref int currentCount)
        {
            if (maxDifferenceLogsPerShaderPair <= 0 || currentCount >= maxDifferenceLogsPerShaderPair) return false;
            currentCount++;
            return true;
        }

        /// <summary>
        /// A linear reference check keeps the list free of duplicate objects.
        /// </summary>
        private static void AddPublicShaderReference(Shader shader)
        {
            if (shader == null) return;
            for (int i = 0; i < shaders.Count; i++)
            {
                if (ReferenceEquals(shaders[i], shader)) return;
            }
            shaders.Add(shader);
        }

        private static string FormatKeywords(string[] keywords)
        {
            if (keywords == null || keywords.Length == 0) return string.Empty;
            return string.Join(",", keywords);
        }

        /// <summary>
        /// Wraps the Unity call so a throwing shader counts as having no properties, which adds
        /// nothing to its score and gives an empty property walk.
        /// </summary>
        private static int SafeGetPropertyCount(Shader shader)
        {
            if (shader == null) return 0;
            try { return shader.GetPropertyCount(); }
            catch (Exception exception)
            {
                if (debug) Debug.LogWarning($"[BrivovelShaderReplacement] GetPropertyCount failed for '{shader.name}': {exception.Message}");
                return 0;
            }
        }

        /// <summary>
        /// A throwing read returns 0 passes, which makes the shader ineligible in both
        /// ResolveShaderByEvidence and IsUsableTargetShader.
        /// </summary>
        private static int SafeGetPassCount(Shader shader)
        {
            if (shader == null) return 0;
            try { return shader.passCount; }
            catch (Exception exception)
            {
                if (debug) Debug.LogWarning($"[BrivovelShaderReplacement] passCount failed for '{shader.name}': {exception.Message}");
                return 0;
            }
        }

        /// <summary>
        /// A throwing read counts as unsupported, which has the same ineligible effect.
        /// </summary>
        private static bool SafeGetIsSupported(Shader shader)
        {
            if (shader == null) return false;
            try { return shader.isSupported; }
            catch (Exception exception)
            {
                if (debug) Debug.LogWarning($"[BrivovelShaderReplacement] isSupported failed for '{shader.name}': {exception.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns 0 for null or destroyed objects and for a throwing call; the value is used only
        /// in log text.
        /// </summary>
        private static int SafeGetInstanceId(UnityEngine.Object unityObject)
        {
            if (unityObject == null) return 0;
            try { return unityObject.GetInstanceID(); }
            catch { return 0; }
        }

        private static bool IsDedicatedServer()
        {
            // If the check throws, the code assumes it is not running on a dedicated server and
            // carries on.
            try { return ZNet.instance != null && ZNet.instance.IsDedicated(); }
            catch { return false; }
        }

        /// <summary>
        /// Case-sensitive; returns the input unchanged when the prefix is absent or either string
        /// is empty.
        /// </summary>
        private static string RemovePrefix(string value, string prefix)
        {
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(prefix)) return value;
            return value.StartsWith(prefix, StringComparison.Ordinal) ? value.Substring(prefix.Length) : value;
        }

        /// <summary>
        /// Case-insensitive substring test that returns false when either string is empty.
        /// </summary>
        private static bool ContainsOrdinalIgnoreCase(string value, string fragment)
        {
            return !string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(fragment) && value.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Replaces only the first case-insensitive match and keeps the surrounding text as it is.
        /// Example: "Standard Unlit" with old value "standard unlit" and new value "Standard
        /// Unlit2" becomes "Standard Unlit2".
        /// </summary>
        private static string ReplaceOrdinalIgnoreCase(string source, string oldValue, string newValue)
        {
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(oldValue)) return source;
            int index = source.IndexOf(oldValue, StringComparison.OrdinalIgnoreCase);
            if (index < 0) return source;
            return source.Substring(0, index) + newValue + source.Substring(index + oldValue.Length);
        }
    }
}
