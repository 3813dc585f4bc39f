/*
 * Checks how a recipe text becomes a piece's cost and what happens when it fails. It also covers
 * how registration handles name and stable-hash clashes, re-adding pieces after an ObjectDB copy,
 * and the name cache used for prefab lookups. The parser cases first set a valid cost of Wood:1
 * and then the test cost. That way a bad cost is seen to go back to the default, not to keep the
 * previous value.
 */
using System.Collections.Generic;
using System.Linq;
using ElriVan;
using UnityEngine;
using Xunit;

namespace ElriVan.Tests
{
    /// <summary>The rules that pricing and registering the pieces rest on.</summary>
    public class RecipeRuleTests
    {
        /// <summary>
        /// The piece used throughout. Its fallback cost is its default with the currency turned
        /// into coins.
        /// </summary>
        private const string Piece1 = "piece_trollcaveroom1";
        // Its built-in default, Stone:100,RWc_Bear:40, with the currency mod absent.
        private const string Fallback = "Stone:100,Coins:200";

        /// <summary>
        /// Rows are config text, then the expected cost. Repeats merge at the first entry's place,
        /// so Wood 2 plus 3 gives Wood:5. Spaces and empty entries are dropped, and none means no
        /// cost. Coins:5 plus 4 RWc_Bear at 5 coins each merges into Coins:25. Every other row is a
        /// fault and gives the default; both 2147483647 rows pass int's range once added.
        /// </summary>
        [Theory]
        [InlineData("Wood:2,Stone:1,Wood:3", "Wood:5,Stone:1")]
        [InlineData(" Stone : 7 ,, ", "Stone:7")]
        [InlineData("none", "")]
        [InlineData("Coins:5,RWc_Bear:4", "Coins:25")]
        [InlineData("", Fallback)]
        [InlineData("Stone", Fallback)]
        [InlineData(":5", Fallback)]
        [InlineData("Stone:", Fallback)]
        [InlineData("Stone:0", Fallback)]
        [InlineData("Stone:-2", Fallback)]
        [InlineData("Iron:5", Fallback)]
        [InlineData("Stone:2147483647,Stone:1", Fallback)]
        [InlineData("Coins:2147483647,RWc_Deer:1", Fallback)]
        [InlineData("RWc_Raven:3000000", Fallback)]
        public void Parser_MergesRepeats_AndFallsBackToTheDefaultOnAnyFault(string recipe, string expected)
        {
            using (var session = new GameSession(Piece1 + " = Wood:1"))
            {
                session.World.StartZNetScene();
                // Starting from Wood:1 shows that a faulty text yields the default, not the
                // previous cost.
                Assert.Equal("Wood:1", session.Recipe(Piece1));
                session.SetRecipe(Piece1, recipe);
                Assert.Equal(expected, session.Recipe(Piece1));
            }
        }

        [Fact]
        public void Parser_WhenTheDefaultFailsToo_LeavesTheCostAsItWas()
        {
            using (var session = new GameSession())
            {
                session.World.StartZNetScene();
                Piece piece = session.Prefab(Piece1).GetComponent<Piece>();
                // The reference is kept to check later that the array is not replaced.
                Piece.Requirement[] before = piece.m_resources;
                // Without Coins, the default's currency has nowhere to fall back to.
                Object.Destroy(session.World.Prefabs.Single(p => p.name == "Coins"));
                // Iron:1 fails, and so does the default, because its currency can't become coins.
                session.SetRecipe(Piece1, "Iron:1");
                // Same array reference, so the piece's cost was not rebuilt at all.
                Assert.Same(before, piece.m_resources);
            }
        }

        [Fact]
        public void ZNetScene_RefusesAPieceWhoseNameOrStableHashIsTaken()
        {
            // Two names of one stable hash, found by trying names until two collide.
            var seen = new Dictionary<int, string>();
            string clashA = null, clashB = null;
            // TryGetValue sets clashA to null on a miss, so the loop runs until some hash is seen
            // a second time. clashA then holds the earlier name and clashB the later one.
            for (int i = 0; clashA == null; i++)
            {
                string name = "clash" + i;
                if (seen.TryGetValue(name.GetStableHashCode(), out clashA)) clashB = name;
                else seen.Add(name.GetStableHashCode(), name);
            }

            using (var session = new GameSession())
            {
                // A game prefab that takes the plug-in's piece name before the scene starts.
                var vanillaNamesake = new GameObject(Piece1);
                session.World.Prefabs.Add(vanillaNamesake);
                session.World.Prefabs.Add(new GameObject(clashA));
                GameObject clashing = session.Prefab("piece_cave_divider");
                // clashA is already a game prefab, so this plug-in piece, renamed to clashB, now
                // shares its stable hash.
                clashing.name = clashB;
                GameObject ours = session.Prefab(Piece1);

                session.World.StartZNetScene();
                Assert.DoesNotContain(ours, session.World.Prefabs);
                Assert.DoesNotContain(ours, session.World.HammerTable.m_pieces);
                Assert.Contains(vanillaNamesake, session.World.Prefabs);
                Assert.DoesNotContain(clashing, session.World.Prefabs);
                // A piece without a clash still lands on the hammer, so refusal is per piece.
                Assert.Contains(session.Prefab("piece_trollcaveroom2"), session.World.HammerTable.m_pieces);
            }
        }

        [Fact]
        public void ObjectDbCopy_PutsThePiecesBackOnTheHammer()
        {
            using (var session = new GameSession())
            {
                session.World.StartZNetScene();
                session.World.StartObjectDB();
                // Strips only the plug-in's pieces from the hammer.
                session.World.HammerTable.m_pieces.RemoveAll(p => Launch.modResourceLoader.buildPrefabs.Contains(p));
                // A second ObjectDB copying the first runs the hooked CopyOtherDB.
                Host.VanillaWorld.StartComponent<ObjectDB>("_ObjectDB2").CopyOtherDB(session.World.ObjectDB);
                Assert.All(Launch.modResourceLoader.buildPrefabs, p => Assert.Contains(p, session.World.HammerTable.m_pieces));
            }
        }

        [Fact]
        public void PrefabLookupCache_DropsARenamedOrDestroyedEntry_AndKeepsTheFirstOfTwoNames()
        {
            var first = new GameObject("Wood");
            var second = new GameObject("Wood");
            var list = new List<GameObject> { first, second };
            var cache = new PrefabLookupCache();
            cache.Rebuild(list);
            // The lookup trims the name. Of two prefabs with one name, the first in the list wins.
            Assert.Same(first, cache.Find(" Wood "));

            first.name = "Log";
            // After a rename, the cache no longer returns the entry under its old name. The second
            // Wood answers, and the renamed prefab is found by its new name.
            Assert.Same(second, cache.Find("Wood"));
            Assert.Same(first, cache.Find("Log"));

            Object.Destroy(second);
            // The destroyed entry is dropped, and no other Wood is left.
            Assert.Null(cache.Find("Wood"));

            var other = new List<GameObject> { new GameObject("Stone") };
            // A name missing from the cache is found in the list passed with it.
            Assert.Same(other[0], cache.Find("Stone", other));
            Object.Destroy(first);
            Object.Destroy(other[0]);
        }
    }
}
