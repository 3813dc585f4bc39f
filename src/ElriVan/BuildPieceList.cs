/*
 * Holds a fixed table of build-piece prefab names, each paired with a default recipe string, and
 * offers a case-sensitive lookup by name. Each default recipe is a comma-separated list of
 * ItemPrefab:Amount pairs, for example "Stone:100,RWc_Bear:40" for piece_trollcaveroom1, which is
 * the format BuildPieceRecipeConfig describes to users. BuildPieceRecipeConfig binds one config
 * entry for each element of Definitions, keyed by PrefabName, so the table sets both the config
 * keys and the order in which they are bound. buildPieces is a name-only copy of the table, built
 * once when the class is first initialized. Find scans Definitions directly and does not use that
 * copy.
 */
using System;
using UnityEngine;

namespace ElriVan
{
    /// <summary>
    /// Immutable pairing of a prefab name with its default recipe. Both setters are private and
    /// only the constructor assigns them, so a definition cannot change after the table is built.
    /// </summary>
    internal sealed class BuildPieceDefinition
    {
        /// <summary>
        /// Serves as the match key in Find and as the config key under which the recipe is bound,
        /// so renaming an entry moves its recipe to a different config key.
        /// </summary>
        internal string PrefabName { get; private set; }
        /// <summary>
        /// GetRecipe returns this when no bound config entry exists for the prefab. The text is
        /// stored as given and is never parsed in this class.
        /// </summary>
        internal string DefaultRecipe { get; private set; }

        /// <summary>
        /// Neither argument is checked. A definition built with a null name could never be returned
        /// by Find, because Find returns null for null or empty input before it scans.
        /// </summary>
        internal BuildPieceDefinition(string prefabName, string defaultRecipe)
        {
            PrefabName = prefabName;
            DefaultRecipe = defaultRecipe;
        }
    }

    /// <summary>
    /// The readonly modifier only fixes the array references. Any code in the assembly could still
    /// replace individual elements of Definitions or buildPieces.
    /// </summary>
    internal static class BuildPieceList
    {
        /// <summary>
        /// Find scans this array in order and returns the first match, so with a duplicate name the
        /// earlier entry would win in Find. The config dictionary stores entries with indexer
        /// assignment, so the later duplicate would win there instead.
        /// </summary>
        internal static readonly BuildPieceDefinition[] Definitions = new BuildPieceDefinition[]
        {
            // Trollcaves
            new BuildPieceDefinition("piece_trollcaveroom1", "Stone:100,RWc_Bear:40"),
            new BuildPieceDefinition("piece_trollcaveroom2", "Stone:100,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_ashlandsCaveCastle", "Stone:100,RWc_Lion:4"),
            new BuildPieceDefinition("piece_morgenHole1", "Stone:100,RWc_Lion:5"),
            
            // Forest Crypts
            new BuildPieceDefinition("piece_forestcrypt_Bend1", "Stone:75,RWc_Deer:5,RWc_Bear:4"),
            new BuildPieceDefinition("piece_forestcrypt_Bend2", "Stone:75,RWc_Deer:5,RWc_Bear:4"),
            new BuildPieceDefinition("piece_forestcrypt_chamber_hildir", "Stone:175,RWc_Bear:40"),
            new BuildPieceDefinition("piece_forestcrypt_Chasm01", "Stone:175,RWc_Deer:15,RWc_Bear:20"),
            new BuildPieceDefinition("piece_forestcrypt_Corridor1", "Stone:100,RWc_Bear:20"),
            new BuildPieceDefinition("piece_forestcrypt_Corridor2", "Stone:100,RWc_Bear:20"),
            new BuildPieceDefinition("piece_forestcrypt_Corridor3", "Stone:100,RWc_Bear:20"),
            new BuildPieceDefinition("piece_forestcrypt_EndCap", "Stone:10,RWc_Bear:1"),
            new BuildPieceDefinition("piece_forestcrypt_EndCap2", "Stone:10,RWc_Bear:1"),
            new BuildPieceDefinition("piece_forestcrypt_EndCap3", "Stone:10,RWc_Bear:1"),
            new BuildPieceDefinition("piece_forestcrypt_entrance_large", "Stone:125,RWc_Deer:25,RWc_Bear:20"),
            new BuildPieceDefinition("piece_forestcrypt_new_BurialChamber01", "Stone:150,RWc_Bear:20"),
            new BuildPieceDefinition("piece_forestcrypt_new_BurialChamber02", "Stone:150,RWc_Bear:20"),
            new BuildPieceDefinition("piece_forestcrypt_new_Burialchamber03", "Stone:150,RWc_Bear:20"),
            new BuildPieceDefinition("piece_forestcrypt_new_Burialchamber04", "Stone:150,RWc_Bear:20"),
            new BuildPieceDefinition("piece_forestcrypt_new_Burialchamber05", "Stone:150,RWc_Bear:30"),
            new BuildPieceDefinition("piece_forestcrypt_room1", "Stone:100,RWc_Bear:12"),
            new BuildPieceDefinition("piece_forestcrypt_room_16", "Stone:150,RWc_Bear:30"),
            new BuildPieceDefinition("piece_forestcrypt_Stairs1", "Stone:100,RWc_Bear:5"),

            // Sunken crypts
            new BuildPieceDefinition("piece_sunkencrypt_new_Corridor1", "Stone:150,RWc_Bear:10,RWc_Snake:10"),
            new BuildPieceDefinition("piece_sunkencrypt_new_Corridor2", "Stone:150,RWc_Bear:10,RWc_Snake:10"),
            new BuildPieceDefinition("piece_sunkencrypt_new_Corridor3", "Stone:150,RWc_Bear:10,RWc_Snake:10"),
            new BuildPieceDefinition("piece_sunkencrypt_new_Corridor4", "Stone:150,RWc_Bear:10,RWc_Snake:10"),
            new BuildPieceDefinition("piece_sunkencrypt_new_Corridor5", "Stone:150,RWc_Bear:10,RWc_Snake:10"),
            new BuildPieceDefinition("piece_sunkencrypt_new_Endcap1", "Stone:25,RWc_Snake:1"),
            new BuildPieceDefinition("piece_sunkencrypt_new_Endcap2", "Stone:25,RWc_Snake:1"),
            new BuildPieceDefinition("piece_sunkencrypt_new_Endcap3", "Stone:10,RWc_Snake:1"),
            new BuildPieceDefinition("piece_sunkencrypt_new_EndcapWater1", "Stone:10,RWc_Snake:1"),
            new BuildPieceDefinition("piece_sunkencrypt_new_EndcapWater2", "Stone:10,RWc_Snake:1"),
            new BuildPieceDefinition("piece_sunkencrypt_new_Room1", "Stone:175,RWc_Deer:30,RWc_Bear:10,RWc_Snake:10"),
            new BuildPieceDefinition("piece_sunkencrypt_new_Room2", "Stone:175,RWc_Deer:30,RWc_Bear:10,RWc_Snake:10"),
            new BuildPieceDefinition("piece_sunkencrypt_new_Room3", "Stone:175,RWc_Deer:30,RWc_Bear:10,RWc_Snake:10"),
            new BuildPieceDefinition("piece_sunkencrypt_new_Room4", "Stone:175,RWc_Deer:30,RWc_Bear:10,RWc_Snake:10"),
            new BuildPieceDefinition("piece_sunkencrypt_new_Stair1", "Stone:125,RWc_Deer:20,RWc_Snake:10"),
            new BuildPieceDefinition("piece_sunkencrypt_new_Start1", "Stone:100,RWc_Snake:15"),

            // Undergrounds
            new BuildPieceDefinition("piece_cave_new_corridor01", "Stone:75,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_cave_new_corridor03", "Stone:75,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_cave_new_corridor05", "Stone:75,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_cave_new_corridor06", "Stone:75,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_cave_new_corridor07", "Stone:75,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_cave_new_corridor08", "Stone:75,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_cave_new_corridor09", "Stone:75,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_cave_new_crossroads01", "Stone:150,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_cave_new_crossroads02", "Stone:150,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_cave_new_crossroads03", "Stone:150,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_cave_new_crossroads01_hole", "Stone:175,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_cave_new_slope_endcap01", "Stone:50,RWc_Wolf:1"),
            new BuildPieceDefinition("piece_cave_new_deeproom_bottom", "Stone:200,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_cave_new_deeproom_bottom_lake", "Stone:200,RWc_Wolf:2"),
            new BuildPieceDefinition("piece_cave_new_deeproom_bottom_shrine", "Stone:200,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_cave_new_deeproom_endcap", "Stone:50,RWc_Wolf:1"),
            new BuildPieceDefinition("piece_cave_new_deeproom_middle", "Stone:200,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_cave_new_deeproom_roof", "Stone:200,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_cave_new_deeproom_top", "Stone:200,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_cave_new_endcap02", "Stone:45,RWc_Wolf:1"),
            new BuildPieceDefinition("piece_cave_new_entrance02", "Stone:125,RWc_Wolf:7"),
            new BuildPieceDefinition("piece_cave_new_icecorridor01", "Stone:125,RWc_Wolf:7"),
            new BuildPieceDefinition("piece_cave_new_icecorridor02", "Stone:125,RWc_Wolf:7"),
            new BuildPieceDefinition("piece_cave_new_icecorridor03", "Stone:125,RWc_Wolf:7"),
            new BuildPieceDefinition("piece_cave_divider", "Stone:50,RWc_Wolf:2"),
            new BuildPieceDefinition("piece_cave_divider02", "Stone:50,RWc_Wolf:2"),
            new BuildPieceDefinition("piece_cave_new_crossroads01_hole_long", "Stone:200,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_cave_new_crossroads01_hole_shrine", "Stone:200,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_cave_new_crossroads01_hole_to_deeproom", "Stone:200,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_cave_new_sloperoom01", "Stone:300,RWc_Wolf:15"),
            new BuildPieceDefinition("piece_cave_new_sloperoom02", "Stone:300,RWc_Wolf:15"),
            new BuildPieceDefinition("piece_cave_new_sloperoom03", "Stone:300,RWc_Wolf:15"),
            new BuildPieceDefinition("piece_cave_new_sloperoom04", "Stone:300,RWc_Wolf:15"),
            new BuildPieceDefinition("piece_cave_new_sloperoom05", "Stone:300,RWc_Wolf:15"),
            new BuildPieceDefinition("piece_cave_new_sloperoom_w_hole", "Stone:300,RWc_Wolf:15"),
            new BuildPieceDefinition("piece_cave_shrine_corridor01", "Stone:75,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_cave_shrine_corridor02", "Stone:75,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_cave_shrine_corridor03", "Stone:75,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_cave_shrine_corridor04", "Stone:75,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_cave_shrine_corridor05", "Stone:75,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_cave_shrine_corridor06", "Stone:75,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_cave_shrine_corridor07", "Stone:75,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_cave_shrine_endcap04", "Stone:25,RWc_Wolf:1"),
            new BuildPieceDefinition("piece_cave_shrine_endcap_noshrine02", "Stone:40,RWc_Wolf:1"),
            new BuildPieceDefinition("piece_cave_shrine_hole01", "Stone:175,RWc_Wolf:12"),
            new BuildPieceDefinition("piece_cave_shrine_lootencap02", "Stone:10,RWc_Wolf:1"),
            new BuildPieceDefinition("piece_cave_shrine_room01", "Stone:125,RWc_Wolf:10"),
            new BuildPieceDefinition("piece_cave_shrine_room02", "Stone:125,RWc_Wolf:10"),
            new BuildPieceDefinition("piece_cave_shrine_shrine01", "Stone:150,RWc_Wolf:10"),
            new BuildPieceDefinition("piece_cave_shrine_shrine02", "Stone:150,RWc_Wolf:10"),
            new BuildPieceDefinition("piece_cave_shrine_shrine03", "Stone:150,RWc_Wolf:10"),
            new BuildPieceDefinition("piece_cave_shrine_shrine03_HILDIR", "Stone:150,RWc_Wolf:10"),
            new BuildPieceDefinition("piece_cave_shrine_start02", "Stone:150,RWc_Wolf:10"),
            new BuildPieceDefinition("piece_cave_shrine_start02_corridor", "Stone:75,RWc_Wolf:8"),
            new BuildPieceDefinition("piece_cave_shrine_start02_ice", "Stone:150,RWc_Wolf:10"),
            new BuildPieceDefinition("piece_cave_shrine_start02_ice_corridor", "Stone:125,RWc_Wolf:8")
        };

        /// <summary>
        /// Static field initializers run in textual order, so this field must stay below
        /// Definitions. If it were moved above, CreatePrefabNameArray would read a null Definitions
        /// and the type initializer would throw.
        /// </summary>
        internal static readonly string[] buildPieces = CreatePrefabNameArray();

        /// <summary>
        /// Copies the names index by index, so buildPieces[i] names the same piece as
        /// Definitions[i]. The copy is taken once, so later replacements of Definitions elements
        /// are not reflected in it.
        /// </summary>
        private static string[] CreatePrefabNameArray()
        {
            // Sized to Definitions.Length, so the two arrays always have the same count and
            // indices line up.
            string[] names = new string[Definitions.Length];

            for (int i = 0; i < Definitions.Length; i++)
            {
                // A null PrefabName would be copied as null without an error.
                names[i] = Definitions[i].PrefabName;
            }

            return names;
        }

        /// <summary>
        /// Linear scan over the whole table on each call. Returns null when the name is not
        /// present.
        /// </summary>
        internal static BuildPieceDefinition Find(string prefabName)
        {
            // Null or empty input returns null immediately, so an empty string never matches any
            // entry.
            if (string.IsNullOrEmpty(prefabName))
                return null;

            for (int i = 0; i < Definitions.Length; i++)
            {
                BuildPieceDefinition definition = Definitions[i];
                // The comparison is ordinal and case-sensitive.
                // "piece_forestcrypt_new_Burialchamber03" matches, but
                // "piece_forestcrypt_new_BurialChamber03" does not, even though the 01 and 02
                // entries use a capital C.
                if (string.Equals(definition.PrefabName, prefabName, StringComparison.Ordinal))
                {
                    // Returns the shared instance from the table, not a copy, so every caller sees
                    // the same definition object.
                    return definition;
                }
            }

            // Reached only after every entry has been compared without a match.
            return null;
        }
    }
}
