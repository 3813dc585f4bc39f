using ElriVan;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace ElriVan.Tests
{
    /// <summary>The rules that a piece's build-menu category and usage tags rest on.</summary>
    public class CategoryRuleTests
    {
        [Theory]
        [InlineData(0, true)]
        [InlineData(8, true)]
        [InlineData(100, true)]
        [InlineData(-1, false)]
        [InlineData(50, false)]
        public void IsKnownCategory_TakesTheGamesIds(int id, bool known)
        {
            Assert.Equal(known, SyrinoBuildMenuCompat.IsKnownCategory((Piece.PieceCategory)id));
        }

        [Fact]
        public void IsKnownCategory_TakesTheSyrinoCategory_AndNoOtherCustomOne()
        {
            Piece.PieceCategory syrino = PieceManager.Instance.AddPieceCategory(SyrinoBuildMenuCompat.CategoryName);
            Piece.PieceCategory other = PieceManager.Instance.AddPieceCategory("SomeOtherMod");
            Assert.True(SyrinoBuildMenuCompat.IsKnownCategory(syrino));
            Assert.False(SyrinoBuildMenuCompat.IsKnownCategory(other));
        }

        [Fact]
        public void UsageTags_AreInferredFromTheNameAndCategory_KeepThoseSet_AndFallBackToCraftpiece()
        {
            var prefab = new GameObject("piece");
            Piece piece = prefab.AddComponent<Piece>();
            piece.m_resources = null;
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_usage = Piece.UsageTagFlags.Seasonal;

            PieceMetadataCompat.Apply(piece, "piece_Stone_Stair_Door_torch");
            Piece.UsageTagFlags expected = Piece.UsageTagFlags.Seasonal | Piece.UsageTagFlags.Craftpiece |
                Piece.UsageTagFlags.Stairs | Piece.UsageTagFlags.Door | Piece.UsageTagFlags.Light;
            Assert.Equal(expected, piece.m_usage);
            Assert.Empty(piece.m_resources);

            piece.m_usage = Piece.UsageTagFlags.None;
            piece.m_category = Piece.PieceCategory.Furniture;
            PieceMetadataCompat.Apply(piece, "piece_cave_new_deeproom_roof");
            Assert.Equal(Piece.UsageTagFlags.Comfort | Piece.UsageTagFlags.Building | Piece.UsageTagFlags.Structure |
                Piece.UsageTagFlags.Roof, piece.m_usage);

            piece.m_usage = Piece.UsageTagFlags.None;
            piece.m_category = PieceManager.Instance.AddPieceCategory(SyrinoBuildMenuCompat.CategoryName);
            PieceMetadataCompat.Apply(piece, "piece_skull_totem");
            Assert.Equal(Piece.UsageTagFlags.Craftpiece, piece.m_usage);
            Object.Destroy(prefab);
        }
    }
}
