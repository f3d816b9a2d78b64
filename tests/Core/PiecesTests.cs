/*
 * Checks the arena's pure logic with xUnit facts: the generated piece catalogue with its names,
 * tabs, swapped costs and stations, the ring arc geometry, how a creature's name and size pick its
 * blow and damage, the experience formulas, and that synthesized sounds repeat for a seed.
 */
using System;
using System.Linq;
using BattleArena.Core;
using Xunit;

namespace BattleArena.Tests.Core
{
    public class ArenaPiecesTests
    {
        [Fact]
        public void EveryFamilyComesInEachOfItsMaterialsUnderItsOwnName()
        {
            // 39 base families expand to 131 pieces, and no two pieces share a prefab name.
            Assert.Equal(39, ArenaPieces.Bases.Count);
            Assert.Equal(131, ArenaPieces.All.Count);
            Assert.Equal(ArenaPieces.All.Count, ArenaPieces.All.Select(p => p.Prefab).Distinct().Count());
            foreach (var b in ArenaPieces.Bases)
                Assert.Contains(ArenaPieces.All, p => p.BaseToken == b.Prefab && p.Material == b.Material);
            // Families offer different materials in a fixed order; the wood banner keeps the plain
            // name while the others gain a suffix.
            Assert.Equal(new[] { "wood", "darkwood", "marble", "grausten" },
                ArenaPieces.All.Where(p => p.BaseToken == ArenaPieces.Desk).Select(p => p.Material));
            Assert.Equal(new[] { "ba_banner", "ba_banner_marble", "ba_banner_grausten" },
                ArenaPieces.All.Where(p => p.BaseToken == ArenaPieces.Banner).Select(p => p.Prefab));
            // Ring walls come in every listed material, inserted after ba_ring_ rather than
            // appended.
            Assert.Equal(ArenaPieces.Materials.Select(m => $"ba_ring_{m}_tall_12"),
                ArenaPieces.All.Where(p => p.BaseToken == "ba_ring_tall_12").Select(p => p.Prefab));
            var wall = ArenaPieces.Get("ba_ring_stone_tall_12");
            // A variant keeps its family's kind, radius and height, and records the base material
            // and recipe rather than its own.
            Assert.Equal((PieceKind.RingWall, 12f, 3f, "wood", "Wood:16"), (wall.Kind, wall.Radius, wall.Height, wall.BaseMaterial, wall.DefaultRecipe));
            // Lookup is by exact name, so upper case finds nothing.
            Assert.Null(ArenaPieces.Get("BA_DESK"));
        }

        [Fact]
        public void FurnishingsGoToTheArenaTabAndTheRestByMaterial()
        {
            Assert.Equal(PieceTab.Arena, ArenaPieces.Get("ba_desk_marble").Tab);
            Assert.Equal(PieceTab.Arena, ArenaPieces.Get("ba_shield_gen_grausten").Tab);
            Assert.Equal(PieceTab.Stone, ArenaPieces.Get("ba_gate_s_marble").Tab);
            Assert.Equal(PieceTab.Timber, ArenaPieces.Get("ba_gate_s_darkwood").Tab);
            Assert.Equal(PieceTab.Timber, ArenaPieces.Get("ba_bench_back").Tab);
        }

        [Fact]
        public void CostForSwapsTheBaseResourceAndMerges()
        {
            // Same material keeps the cost; wood to marble renames Wood:20 to BlackMarble:20, wood
            // to stone makes it Stone:24, keeping the entry's place.
            Assert.Equal("Wood:20,Bronze:2", ArenaPieces.CostFor("Wood:20,Bronze:2", "wood", "wood"));
            Assert.Equal("BlackMarble:20,Bronze:2", ArenaPieces.CostFor("Wood:20,Bronze:2", "wood", "marble"));
            Assert.Equal("Stone:24,Bronze:2", ArenaPieces.CostFor("Wood:20,Bronze:2", "wood", "stone"));
            Assert.Equal("Wood:6,Resin:2,Grausten:4", ArenaPieces.CostFor("Wood:6,Resin:2,Stone:4", "stone", "grausten"));
            // With no wood to swap, FineWood:4 is appended; in the last case the swapped wood
            // merges with the Stone:2 already there into one Stone:5 at the first entry's place.
            Assert.Equal("Iron:2,FineWood:4", ArenaPieces.CostFor("Iron:2", "wood", "darkwood"));
            Assert.Equal("Stone:5,Iron:1", ArenaPieces.CostFor("Wood:2,Iron:1,Stone:2", "wood", "stone"));
        }

        [Fact]
        public void StonePiecesComeFromTheStonecutterUnlessForged()
        {
            // Only a workbench piece in a stone material moves to the stonecutter.
            Assert.Equal("piece_stonecutter", ArenaPieces.StationFor("piece_workbench", "marble"));
            Assert.Equal("forge", ArenaPieces.StationFor("forge", "stone"));
            Assert.Equal("", ArenaPieces.StationFor("", "grausten"));
            Assert.Equal("piece_workbench", ArenaPieces.StationFor("piece_workbench", "darkwood"));
        }
    }

    public class ArcMathTests
    {
        [Fact]
        public void RingGeometryClosesTheCircle()
        {
            var p = ArcMath.Point(8f, 8f, 90f);
            Assert.Equal(8f, p.X, 3);
            Assert.Equal(8f, p.Z, 3);
            Assert.Equal((0f, 0f), ArcMath.Point(8f, 8f, 0f));
            // The two ends mirror in X and sit 11.25 degrees either side of the middle (half of
            // 22.5), so Z = 8 × (1 − cos 11.25°) ≈ 0.154 and the chord is 2 × 8 × sin 11.25° ≈
            // 3.121.
            var l = ArcMath.End(8f, -1);
            var r = ArcMath.End(8f, 1);
            Assert.Equal(-r.X, l.X, 4);
            Assert.Equal(0.154f, r.Z, 3);
            Assert.Equal(ArcMath.Chord(8f), r.X - l.X, 4);
            Assert.Equal(3.121f, ArcMath.Chord(8f), 3);
            // Radii 8, 12, 16, 24 and 2 give 6, 8, 11, 16 and 4 slices.
            Assert.Equal(new[] { 6, 8, 11, 16, 4 }, new[] { 8f, 12f, 16f, 24f, 2f }.Select(ArcMath.Slices));
            Assert.Equal(360f, ArcMath.SegmentDegrees * 16);
        }
    }

    public class BrawlTests
    {
        [Fact]
        public void TheNameDecidesTheBlowAndSizeTheRest()
        {
            // A known name fixes the blow, so a piglet at size 0.2 still rams; a null name at size
            // 0.4 gives a peck.
            Assert.Equal(Blow.Peck, Brawl.BlowFor("Chicken", 1f));
            Assert.Equal(Blow.Kick, Brawl.BlowFor("Hare", 0.3f));
            Assert.Equal(Blow.Ram, Brawl.BlowFor("Boar_piggy", 0.2f));
            Assert.Equal(Blow.Bite, Brawl.BlowFor("Bjorn_cub", 0.3f));
            Assert.Equal(Blow.Ram, Brawl.BlowFor("Troll", 1f));
            Assert.Equal(Blow.Peck, Brawl.BlowFor(null, 0.4f));
        }

        [Fact]
        public void DamageGrowsWithHealthWithinBounds()
        {
            // A size 1 troll at 100 health deals 19, a wolf 1.1 times that (20.9), and damage tops
            // out at 90 for huge health.
            var ram = Brawl.For("Troll", 1f, 100f);
            Assert.Equal(19f, ram.Damage, 3);
            Assert.Equal(1.8f, ram.Interval);
            Assert.Equal(19f * 1.1f, Brawl.For("Wolf", 0.5f, 100f).Damage, 3);
            Assert.Equal(90f, Brawl.For("Troll", 1f, 1e6f).Damage);
            // Negative health still leaves a hen's peck 4.6 × 0.7 ≈ 3.22, and pecks pierce where a
            // hare's kick does not.
            var peck = Brawl.For("Hen", 0.2f, -5f);
            Assert.Equal(4.6f * 0.7f, peck.Damage, 3);
            Assert.True(peck.Pierce);
            Assert.False(Brawl.For("Hare", 0.2f, 10f).Pierce);
        }
    }

    public class ArenaXpTests
    {
        [Fact]
        public void FoesAndRoundsGivePointsThatDiminishPastTheBudget()
        {
            // A negative foe value still gives the floor of 0.5 points; a round under 20 gives
            // nothing, as does one with the second flag set.
            Assert.Equal(10f, ArenaXp.ForFoe(400f), 4);
            Assert.Equal(0.5f, ArenaXp.ForFoe(-3f));
            Assert.Equal(4f, ArenaXp.ForRound(true, false, 20f));
            Assert.Equal(1f, ArenaXp.ForRound(false, false, 60f));
            Assert.Equal(0f, ArenaXp.ForRound(true, true, 60f));
            Assert.Equal(0f, ArenaXp.ForRound(true, false, 19.9f));
            // Points under the budget stay whole, 10 at 150 of 100 halves to 5, a zero budget
            // never diminishes and negative points become 0.
            Assert.Equal(10f, ArenaXp.Diminish(10f, 90f, 100f));
            Assert.Equal(5f, ArenaXp.Diminish(10f, 150f, 100f), 4);
            Assert.Equal(10f, ArenaXp.Diminish(10f, 1000f, 0f));
            Assert.Equal(0f, ArenaXp.Diminish(-1f, 0f, 100f));
        }
    }

    public class SoundSynthTests
    {
        [Fact]
        public void ASeedRepeatsItsSamplesAtTheGivenPeak()
        {
            foreach (Sound s in Enum.GetValues(typeof(Sound)))
            {
                var a = SoundSynth.Render(s, 8000, 3);
                Assert.Equal(a, SoundSynth.Render(s, 8000, 3));
                Assert.NotEqual(a, SoundSynth.Render(s, 8000, 4));
                Assert.InRange(a.Max(Math.Abs), 0.59f, 0.851f);
            }
            // The horn call lasts 3.1 seconds, 24800 samples at 8000, and the knock a quarter
            // second.
            Assert.Equal((int)(3.1f * 8000), SoundSynth.Render(Sound.HornCall, 8000).Length);
            Assert.Equal(2000, SoundSynth.Render(Sound.Knock, 8000).Length);
        }
    }
}
