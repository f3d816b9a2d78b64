/*
 * Checks match rules and the small text parsers: packing rules into an int and back, clamping of
 * choice indexes, wins needed and who is spared, lenient parsing of typed recipes, stations and
 * name lists, and ring segment counts kept within bounds.
 */
using System.Collections.Generic;
using System.Linq;
using BattleArena.Core;
using Xunit;

namespace BattleArena.Tests.Core
{
    public class MatchRulesTests
    {
        [Fact]
        public void PackRoundTripsAndUnknownValuesReadAsDefault()
        {
            var r = new MatchRules { Death = DeathRule.AllDie, TimeIndex = 5, RoundsIndex = 2, Mode = ModeChoice.EachAlone };
            var back = MatchRules.Unpack(r.Pack());
            Assert.Equal(r, back);
            Assert.Equal(15, back.TimeLimitMinutes);
            Assert.Equal(5, back.Rounds);
            Assert.Equal(MatchRules.Default, MatchRules.Unpack(0));
            // Clearing bit 0 makes any packed value read as the default, as 0 does.
            Assert.Equal(MatchRules.Default, MatchRules.Unpack(r.Pack() & ~1));
            // a death rule or mode past the last reads as the default one; a time past the end clamps
            var bad = MatchRules.Unpack(1 | 7 << 1 | 15 << 4 | 7 << 11);
            Assert.Equal(DeathRule.Spare, bad.Death);
            Assert.Equal(ModeChoice.Auto, bad.Mode);
            Assert.Equal(MatchRules.TimeLimits.Length - 1, bad.TimeIndex);
        }

        [Fact]
        public void OutOfRangeIndexesClampToTheNearestChoice()
        {
            // Indexes below the range give the first choices (0 minutes, 1 round), above it the
            // last, and high equals the rules built with indexes 5 and 2.
            var low = new MatchRules { TimeIndex = -1, RoundsIndex = -3 };
            var high = new MatchRules { TimeIndex = 9, RoundsIndex = 9 };
            Assert.Equal(0, low.TimeLimitMinutes);
            Assert.Equal(1, low.Rounds);
            Assert.Equal(15, high.TimeLimitMinutes);
            Assert.Equal(5, high.Rounds);
            Assert.Equal(new MatchRules { TimeIndex = 5, RoundsIndex = 2 }, high);
        }

        [Fact]
        public void WinsNeededIsAMajorityOfRounds()
        {
            // Index 2 is 5 rounds, so 3 of 5 wins are needed.
            Assert.Equal(new[] { 1, 2, 3 }, new[] { 0, 1, 2 }.Select(i => new MatchRules { RoundsIndex = i }.WinsNeeded));
        }

        [Fact]
        public void SparesFollowsTheDeathRule()
        {
            Assert.True(new MatchRules { Death = DeathRule.Spare }.Spares(false));
            // BeastsDie spares only when the argument is true.
            Assert.True(new MatchRules { Death = DeathRule.BeastsDie }.Spares(true));
            Assert.False(new MatchRules { Death = DeathRule.BeastsDie }.Spares(false));
            Assert.False(new MatchRules { Death = DeathRule.AllDie }.Spares(true));
        }
    }

    public class RecipeTextTests
    {
        [Fact]
        public void ParseToleratesHumanTyping()
        {
            // Counts that are missing or not numbers become 1, zero, negative and nameless entries
            // drop out, and a repeated name stays as a separate entry in order.
            var p = RecipeText.Parse(" Wood:2 ; Stone ,Resin:x, Iron:0,Bronze:-2, :4,Wood:1");
            Assert.Equal(new[] { "Wood:2", "Stone:1", "Resin:1", "Wood:1" }, p.Select(kv => kv.Key + ":" + kv.Value));
            Assert.Empty(RecipeText.Parse("  "));
        }

        [Fact]
        public void StationLevelIsAtLeastOne()
        {
            Assert.Equal(new KeyValuePair<string, int>("forge", 3), RecipeText.Station(" forge : 3"));
            Assert.Equal(new KeyValuePair<string, int>("forge", 1), RecipeText.Station("forge:0"));
            Assert.Equal(new KeyValuePair<string, int>("forge", 1), RecipeText.Station("forge:x"));
            Assert.Equal(new KeyValuePair<string, int>("", 1), RecipeText.Station(""));
        }

        [Fact]
        public void NamesIgnoreCase()
        {
            // Names compare without case and empty entries are skipped, so three names give two.
            var n = RecipeText.Names("Wood, wood;Stone, ");
            Assert.Equal(2, n.Count);
            Assert.Contains("WOOD", n);
        }
    }

    public class RingRulesTests
    {
        [Fact]
        public void SegmentsFollowTheTemplateDensityWithinBounds()
        {
            // A zero count or a radius as small as 0.05 falls back to the default density; NaN
            // radius gives the fewest segments, 500 the most.
            Assert.Equal(30, RingRules.SegmentCount(8f, RingRules.PerMeter(30, 8f)));
            Assert.Equal(RingRules.DefaultPerMeter, RingRules.PerMeter(0, 8f));
            Assert.Equal(RingRules.DefaultPerMeter, RingRules.PerMeter(30, 0.05f));
            Assert.Equal(RingRules.MinSegments, RingRules.SegmentCount(float.NaN, 0.6f));
            Assert.Equal(RingRules.MaxSegments, RingRules.SegmentCount(500f, 0.6f));
            Assert.Equal(30, RingRules.SegmentCount(8f, -1f));
            Assert.Equal(RingRules.MinRadius, RingRules.DrawRadius(float.PositiveInfinity));
        }
    }
}
