/*
 * Checks the wager and roster arithmetic and their text forms without a running game. Each test
 * feeds small literal inputs to the static Wagers or Roster methods and asserts exact results, and
 * the reading tests append malformed records to well-formed text to prove the readers drop them.
 */
using System.Collections.Generic;
using BattleArena.Core;
using Xunit;

namespace BattleArena.Tests.Core
{
    public class WagersTests
    {
        private static Wager W(long player, int side, int stake, string name = "") => new Wager { Player = player, Side = side, Stake = stake, Name = name };

        [Fact]
        public void HouseBonusAndXpBoostGrowWithTheTableAndAreCapped()
        {
            // Expected values pin the limits: large inputs stop at MaxBonus, and in these cases
            // XpBoost caps at 2 and floors at 1.
            Assert.Equal(0f, Wagers.HouseBonus(4, 0, 5));
            Assert.Equal(0.05f, Wagers.HouseBonus(2, 1, 0), 4);
            Assert.Equal(0.19f, Wagers.HouseBonus(4, 3, 2), 4);
            Assert.Equal(Wagers.MaxBonus, Wagers.HouseBonus(20, 20, 20));
            Assert.Equal(1.4f, Wagers.XpBoost(3, 2), 4);
            Assert.Equal(2f, Wagers.XpBoost(30, 0));
            Assert.Equal(1f, Wagers.XpBoost(-2, -1));
        }

        [Fact]
        public void SettleSplitsThePoolProRataAmongTheWinners()
        {
            var bets = new[] { W(1, 0, 40), W(2, 0, 60), W(3, 1, 200) };
            // The house adds 5 % of the 300 pool, which is 15; player 3 backed the losing side and
            // gets no entry at all.
            var pay = Wagers.Settle(bets, 0, false, 0.05f, 0, out int house);
            Assert.Equal(15, house);
            Assert.Equal(126, pay[1]);   // (300 + 15) * 40 / 100
            Assert.Equal(189, pay[2]);
            Assert.False(pay.ContainsKey(3));
            // without a bonus nobody is lifted to stake + 1
            pay = Wagers.Settle(new[] { W(1, 0, 10), W(2, 0, 10), W(2, 0, 5) }, 0, false, 0f, 0, out house);
            Assert.Equal(0, house);
            Assert.Equal(10, pay[1]);
            Assert.Equal(15, pay[2]);   // two bets of one player are summed
        }

        [Fact]
        public void WithABonusEachWinnerGetsAtLeastHisStakePlusOne()
        {
            // 1 % of a 10 pool is 0.1, yet the house adds 1; the pro-rata share of 11 is 5.5,
            // which is lifted to stake + 1 = 6.
            var pay = Wagers.Settle(new[] { W(1, 0, 5), W(2, 0, 5) }, 0, false, 0.01f, 0, out int house);
            Assert.Equal(1, house);
            Assert.Equal(6, pay[1]);
            Assert.Equal(6, pay[2]);
        }

        [Fact]
        public void TheStakeCapLimitsTheBonusBase()
        {
            // The 1000 stake counts as only 100 toward the bonus base, so the house adds 10 % of
            // 200.
            Wagers.Settle(new[] { W(1, 0, 1000), W(2, 1, 100) }, 0, false, 0.1f, 100, out int house);
            Assert.Equal(20, house);
        }

        [Fact]
        public void RefundsAndDrawsGiveEveryStakeBackAndAnUnbackedWinnerPaysNothing()
        {
            var bets = new[] { W(1, 0, 40), W(1, 0, 10), W(3, 1, 20) };
            // A refund returns each player's summed stakes (40 + 10 = 50 for player 1); side 5,
            // which nobody backed, pays nothing.
            Assert.Equal(new Dictionary<long, int> { [1] = 50, [3] = 20 }, Wagers.Settle(bets, 0, true, 0.2f, 0, out int house));
            Assert.Equal(0, house);
            Assert.Equal(new Dictionary<long, int> { [1] = 50, [3] = 20 }, Wagers.Settle(bets, Outcome.Draw, false, 0.2f, 0, out _));
            Assert.Empty(Wagers.Settle(bets, 5, false, 0.2f, 0, out house));
            Assert.Equal(0, house);
            Assert.Empty(Wagers.Settle(new Wager[0], 0, false, 0.2f, 0, out _));
        }

        [Fact]
        public void MayBetOnOneSideOnlyAndFightersOnTheirOwn()
        {
            // Player 1 already backs side 0, so side 1 is refused; the last argument is the
            // bettor's own fighting side, and a fighter for side 0 may not back side 1.
            var bets = new List<Wager> { W(1, 0, 5) };
            Assert.True(Wagers.MayBet(bets, 1, 0, null));
            Assert.False(Wagers.MayBet(bets, 1, 1, null));
            Assert.True(Wagers.MayBet(bets, 2, 1, 1));
            Assert.False(Wagers.MayBet(bets, 2, 1, 0));
        }

        [Fact]
        public void BetWireFormRoundTripsAndSkipsBadRecords()
        {
            // A ':' or ';' in a name reads back as a space. The records with a bad player, a bad
            // side, a zero stake or only two fields are skipped, while a three-field record is
            // kept with an empty name.
            var s = Wagers.Write(new[] { W(-7, 2, 30, "Ann:a;b"), W(8, 16, 1) });
            var back = Wagers.Read(s + "x:1:1:n;1:y:1:n;1:1:0:n;1:1;2:3:4");
            Assert.Equal(3, back.Count);
            Assert.Equal(W(-7, 2, 30, "Ann a b"), back[0]);
            Assert.Equal(W(8, 16, 1), back[1]);
            Assert.Equal(W(2, 3, 4), back[2]);
            Assert.Empty(Wagers.Read(null));
        }

        [Fact]
        public void DebtWireFormKeepsPositiveAmountsAndSumsRepeats()
        {
            // Zero and negative debts are not written. On reading, repeats are summed (12 + 3 =
            // 15) and negative or malformed records are dropped.
            var s = Wagers.WriteOwed(new Dictionary<long, int> { [5] = 12, [6] = 0, [7] = -3 });
            Assert.Equal("5:12;", s);
            var back = Wagers.ReadOwed(s + "5:3;6:-1;7:x;8:1:1;9:2");
            Assert.Equal(new Dictionary<long, int> { [5] = 15, [9] = 2 }, back);
        }
    }

    public class RosterTests
    {
        [Fact]
        public void RosterRoundTripsAndSkipsBadRecords()
        {
            // HomeX is rounded to two decimals (1.234 becomes 1.23). Every other appended record
            // carries flag 1, so the kept second entry is the one with 'yes' and 'x': an
            // unreadable flag reads as false and an unreadable coordinate as 0.
            var e = new RosterEntry { User = -42, Id = 7, Side = 16, IsPlayer = true, HomeX = 1.234f, HomeY = -2f, HomeZ = 3.5f };
            var s = Roster.Write(new[] { e });
            Assert.Equal("-42:7:16:1:1.23:-2:3.5;", s);
            var back = Roster.Read(s + "1:2:3:yes:x:0:0;1:-2:3:1:0:0:0;1:2:3:1:0:0;a:2:3:1:0:0:0");
            Assert.Equal(2, back.Count);
            Assert.Equal(1.23f, back[0].HomeX, 3);
            Assert.True(back[0].IsPlayer);
            Assert.False(back[1].IsPlayer);
            Assert.Equal(0f, back[1].HomeX);
        }

        [Fact]
        public void ScoreRoundTrips()
        {
            var score = new Dictionary<int, int> { [0] = 2, [16] = 1 };
            // On reading, the malformed 'x:1' and the bare '3' are skipped.
            Assert.Equal("0:2,16:1,", Roster.WriteScore(score));
            Assert.Equal(score, Roster.ReadScore(Roster.WriteScore(score) + "x:1,3"));
        }
    }
}
