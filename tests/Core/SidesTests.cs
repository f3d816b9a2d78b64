/*
 * Checks how entrants split into sides and how fights end: colours give teams or a duel, one
 * colour gives lords or a free-for-all, lone entrants fight by room with a carrier joining its
 * rider, and winners come from who stands, average health or match wins.
 */
using System.Collections.Generic;
using BattleArena.Core;
using Xunit;

namespace BattleArena.Tests.Core
{
    public class SidesTests
    {
        private static Entrant P(string id, int color, string name = null) => new Entrant { Id = id, Color = color, IsPlayer = true, PlayerName = name ?? id };
        private static Entrant B(string id, int color, string follows = null) => new Entrant { Id = id, Color = color, Follows = follows };
        private static Entrant Lone(string id, string room, bool player = false, string follows = null, bool carries = false)
            => new Entrant { Id = id, Alone = true, Room = room, IsPlayer = player, PlayerName = player ? id : null, Follows = follows, Carries = carries };

        [Fact]
        public void ColoursMakeTeamsOrADuel()
        {
            // With several colours each side is the colour number; one player per colour makes a
            // duel, more makes teams.
            var teams = Sides.Form(new[] { P("a", 0), B("wolf", 0), B("boar", 3) }, ModeChoice.Auto, out var side);
            Assert.Equal(Mode.Teams, teams);
            Assert.Equal(0, side["wolf"]);
            Assert.Equal(3, side["boar"]);
            Assert.Equal(Mode.Duel, Sides.Form(new[] { P("a", 0), P("b", 1) }, ModeChoice.Auto, out _));
            Assert.Equal(Mode.Teams, Sides.Form(new[] { P("a", 0), P("c", 0), P("b", 1) }, ModeChoice.Auto, out _));
        }

        [Fact]
        public void OneColourMakesLordsOrEachPersonAlone()
        {
            // Under one colour each player gets a party side from FirstParty up and a beast
            // following a player joins it; with one player and no beast following anyone, all
            // three fight apart.
            var lords = Sides.Form(new[] { P("a", 2), P("b", 2), B("wolf", 2, "a") }, ModeChoice.Auto, out var side);
            Assert.Equal(Mode.Lords, lords);
            Assert.Equal(side["a"], side["wolf"]);
            Assert.NotEqual(side["a"], side["b"]);
            Assert.True(side["a"] >= Sides.FirstParty);
            Assert.Equal(Mode.FreeForAll, Sides.Form(new[] { P("a", 2), B("wolf", 2), B("boar", 2, "nobody") }, ModeChoice.Auto, out side));
            Assert.Equal(3, new HashSet<int>(side.Values).Count);
        }

        [Fact]
        public void EachAloneGivesEveryoneASide()
        {
            Assert.Equal(Mode.FreeForAll, Sides.Form(new[] { P("a", 0), P("c", 0), B("w", 0, "a") }, ModeChoice.EachAlone, out var side));
            // EachAlone ignores colours and Follows, numbering sides 16, 17, 18 in entrant order.
            Assert.Equal(new[] { 16, 17, 18 }, new[] { side["a"], side["c"], side["w"] });
        }

        [Fact]
        public void OneSideOrTooFewIsNoFight()
        {
            // With only one side, even when Rooms is asked for, there is no fight and the side map
            // stays empty.
            Assert.Equal(Mode.None, Sides.Form(new[] { P("a", 1), B("w", 1) }, ModeChoice.Rooms, out var side));
            Assert.Empty(side);
            Assert.Equal(Mode.None, Sides.Form(new[] { P("a", 1) }, ModeChoice.Auto, out side));
            Assert.Equal(Mode.None, Sides.Form(null, ModeChoice.Auto, out side));
        }

        [Fact]
        public void LoneChambersFightEachAloneAndACarrierJoinsItsRider()
        {
            var all = new[] { Lone("boar", "B"), Lone("rider", "A", player: true), Lone("horse", "A", follows: "rider", carries: true), Lone("pony", "C", follows: "rider", carries: true) };
            Assert.Equal(Mode.FreeForAll, Sides.Form(all, ModeChoice.Auto, out var side));
            Assert.Equal(16, side["rider"]);   // rooms in order: A before B
            Assert.Equal(17, side["boar"]);
            Assert.Equal(side["rider"], side["horse"]);
            Assert.Equal(18, side["pony"]);   // no rider in its room
            // a lone entrant beside a colour team still makes it a free-for-all
            Assert.Equal(Mode.FreeForAll, Sides.Form(new[] { P("a", 0), P("b", 1), Lone("boar", "B") }, ModeChoice.Auto, out _));
        }

        [Fact]
        public void CrowdedChambersHoldTwoThatCarryNothing()
        {
            // A is crowded with two non-carriers; B is not, since d carries, and e is not alone.
            var all = new[] { Lone("a", "A"), Lone("b", "A"), Lone("c", "B"), Lone("d", "B", carries: true), P("e", 0) };
            Assert.Equal(new HashSet<string> { "A" }, Sides.Crowded(all));
            Assert.Empty(Sides.Crowded(null));
        }
    }

    public class OutcomeTests
    {
        private static FighterState F(int side, bool up, float hp = 1f) => new FighterState { Side = side, Standing = up, Health = hp };

        [Fact]
        public void LastSideStandingWins()
        {
            // Only side 2 still has someone standing, so it wins; all standing stays open, none
            // standing is a draw.
            Assert.Equal(2, Outcome.LastStanding(new[] { F(1, false), F(2, true), F(2, false) }));
            Assert.Equal(Outcome.Open, Outcome.LastStanding(new[] { F(1, true), F(2, true) }));
            Assert.Equal(Outcome.Draw, Outcome.LastStanding(new[] { F(1, false), F(2, false) }));
        }

        [Fact]
        public void ByHealthAveragesTheDownAsZeroWithADrawMargin()
        {
            // side 1: (0.9 + 0) / 2 = 0.45; side 2: 0.5
            Assert.Equal(2, Outcome.ByHealth(new[] { F(1, true, 0.9f), F(1, false, 0.9f), F(2, true, 0.5f) }));
            // 0.5 against 0.503 falls within the draw margin, no fighters is a draw, and a lone
            // side wins.
            Assert.Equal(Outcome.Draw, Outcome.ByHealth(new[] { F(1, true, 0.5f), F(2, true, 0.503f) }));
            Assert.Equal(Outcome.Draw, Outcome.ByHealth(new FighterState[0]));
            Assert.Equal(4, Outcome.ByHealth(new[] { F(4, true, 0.1f) }));
        }

        [Fact]
        public void MatchWinnerNeedsTheWinCount()
        {
            // Side 3 reaches the 2 wins needed; with no side there, the match stays open.
            Assert.Equal(3, Outcome.MatchWinner(new Dictionary<int, int> { [1] = 1, [3] = 2 }, 2));
            Assert.Equal(Outcome.Open, Outcome.MatchWinner(new Dictionary<int, int> { [1] = 1, [3] = 1 }, 2));
        }
    }
}
