/*
 * Drives an arena desk end to end through the test host and checks coins, phases, messages and
 * world objects. Each test opens a host with `using` so it is torn down afterwards, sets any
 * config it relies on, and builds a desk with two fighters through Arena. It then acts as a player
 * would, with uses, clicks, keys and waits. Until runs the engine until a phase is reached and
 * then steps once more, so the checks after it see that phase's first frame.
 */
using System.Linq;
using BattleArena.Api;
using BattleArena.Core;
using BattleArena.Gameplay;
using BattleArena.UI;
using UnityEngine;
using Xunit;

namespace BattleArena.Tests.Jobs
{
    /// <summary>Jobs 13 to 19: betting, shields, watching, the HUD, sounds, the roll of honour, the API.</summary>
    public class CrowdTests
    {
        /// <summary>A desk at (0, 6) with a red room at (5, 10) and a blue one at (-5, 10), and a fighter in each.</summary>
        static Desk Arena(string red, string blue, int timeIndex = 3)
        {
            // The desk is built before the fighters. The fighters stand level with it, at x = 5
            // and x = -5 and z = 10.
            var desk = Host.Arena(new MatchRules { TimeIndex = timeIndex });
            GameHost.Spawn(red, 5f, 10f, false, 0);
            GameHost.Spawn(blue, -5f, 10f, false, 0);
            return desk;
        }

        /// <summary>
        /// Counts the local player's items under the desk's coin name; the betting test compares
        /// this count before and after each step.
        /// </summary>
        static int Coins() => Host.Me.GetInventory().CountItems(Desk.CoinName);

        /// <summary>
        /// Engine.Run gets 300 as its limit and a stop predicate. The extra Step lets the engine
        /// run once more after the phase changes.
        /// </summary>
        static void Until(Desk desk, Phase phase) { Engine.Run(300f, () => desk.Phase == phase); Engine.Step(); }

        [Fact]
        public void ABetLeavesTheInventoryClosesAtTheFightAndIsPaidProRataWithTheHouseBonusOrRefunded()
        {
            using var host = Host.Start();
            // Brawl damage is set before the arena is built; the result check below expects side 0
            // to win.
            Cfg.BrawlDamage.Value = 0.05f;
            var desk = Arena("Lox_Calf", "Hen");
            GameHost.Place("ba_betboard", 3f, 3f, 0f);
            // A second player at (2, 34, 0), with ID 99 and 30 coins, bets directly through
            // PlaceBet, so the pot holds stakes from two bettors.
            var other = Object.Instantiate(GameHost.Prefab("Player"), new Vector3(2f, 34f, 0f), Quaternion.identity).GetComponent<Player>();
            other.SetPlayerID(99L, "Other");
            other.GetInventory().AddItem("Coins", 30, 1, 0, 0L, "", false, false);
            GameHost.Give("Coins", 100);

            // Using the desk with true starts the countdown, whose length must equal the
            // configured betting window.
            GameHost.Use("ba_desk", true);
            Assert.Equal(Cfg.BetSeconds.Value, desk.CountdownLength);
            GameHost.Use("ba_betboard", false);
            GameHost.Click("Red");
            GameHost.Click("+50");
            GameHost.Click("Place the bet");
            Assert.True(desk.PlaceBet(other, 1, 30, out _));
            Engine.Step();
            // Worked: the local player picks Red, adds 50 and places the bet, while the other
            // player puts 30 on side 1. After one step 100 - 50 = 50 coins are left and the pot is
            // 50 + 30 = 80.
            Assert.Equal((50, 80), (Coins(), desk.Pot));

            Until(desk, Phase.Fight);
            Assert.False(desk.BetsOpen);
            // When the fight opens, the announcement totals the pot and counts distinct bettors.
            Assert.Contains("  [center] Bets are closed: 80 coins from 2 bettor(s)", host.Shown);
            Assert.False(desk.PlaceBet(Host.Me, 0, 10, out var why));
            // Only the text before the first ':' and '.' is compared, so extra detail in the
            // reason does not matter.
            Assert.Equal("Bets are closed", why.Split(':')[0].Split('.')[0]);

            // The house bonus is read during the fight and feeds the expected payout.
            float bonus = desk.HouseBonus;
            Until(desk, Phase.Result);
            Assert.Equal(0, desk.Winner);
            GameHost.Wait(3f);
            // Worked: red won and the local bet was the only stake on red, so pro rata it takes
            // the whole pot of 80. The bonus is rounded with a floor of 1, so a bonus of 0.1 adds
            // 8, for 50 + 80 + 8 = 138. The 3-second wait lets the payout arrive.
            Assert.Equal(50 + 80 + System.Math.Max(1, (int)System.Math.Round(80 * bonus)), Coins());

            Until(desk, Phase.Idle);
            // The first use starts a round. After a 10-coin bet on the first roster side, the
            // second use stops it, so there is no winner and the stake must come back.
            GameHost.Use("ba_desk", true);
            int before = Coins();
            Assert.True(desk.PlaceBet(Host.Me, desk.Roster[0].Side, 10, out _));
            Assert.Equal(before - 10, Coins());
            GameHost.Use("ba_desk", true);
            GameHost.Wait(3f);
            Assert.Contains("  [center] No winner: 10 coins go back to the bettors", host.Shown);
            Assert.Equal(before, Coins());
        }

        [Fact]
        public void FuelFeedsADomeThatSheltersPiecesAndStopsArrowsAndARingShieldPushesAWalkerOut()
        {
            using var host = Host.Start();
            var core = GameHost.Place("ba_dome_core", 0f, 20f, 0f).GetComponent<DomeCore>();
            GameHost.Place("ba_shield_gen", 3f, 20f, 0f);
            var bench = GameHost.Place("ba_bench", 4f, 24f, 0f).GetComponent<WearNTear>();
            GameHost.Give("BoneFragments", 20);
            GameHost.Use("ba_shield_gen", true);
            // Using the generator while the player carries bone fragments charges the dome core to
            // 10.
            Assert.Equal(10f, core.Charge);
            Assert.Contains("Feeds the arena dome", GameHost.Hover("ba_shield_gen"));

            // Standing at the core, a 50-point blow on the bench leaves its health unchanged but
            // must lower the charge.
            GameHost.GoTo(0f, 20f);
            float health = bench.GetHealthPercentage();
            GameHost.Hit("ba_bench", 50f);
            Assert.Equal(health, bench.GetHealthPercentage());
            float charge = core.Charge;
            Assert.True(charge < 10f, "the blow drains fuel");

            // The player steps outside, and an arrow at the boar inside the dome leaves it at 10
            // health while draining charge again.
            GameHost.GoTo(0f, -20f);
            var boar = GameHost.Spawn("Boar", 0f, 24f, false, 0).GetComponent<Character>();
            GameHost.Shoot(0f, 24f, 0.5f);
            Assert.Equal(10f, boar.GetHealth());
            Assert.True(core.Charge < charge, "the arrow drains fuel");
            GameHost.Use("ba_dome_core", true);
            GameHost.Shoot(0f, 24f, 0.5f);
            // With the core switched off the arrow lands. The boar may already be destroyed, which
            // Unity's null comparison covers.
            Assert.True(boar == null || boar.GetHealth() < 10f, "unlit, the arrow hits");

            var desk = Arena("Boar", "Wolf");
            foreach (var (x, z) in new[] { (0f, 24f), (14f, 0f), (-14f, 0f) }) GameHost.Place("ba_ring_adapter", x, z, 0f);
            GameHost.Place("ba_shield_gen", 3f, 3f, 0f);
            // The newest generator is addressed by its ZDO ID with a '#' prefix, rather than by
            // prefab name, which would match the earlier one.
            GameHost.Use("#" + ShieldNet.Generators.Last().GetComponent<ZNetView>().GetZDO().m_uid.ID, true);
            GameHost.GoTo(0f, 12f);
            GameHost.Use("ba_desk", true);
            GameHost.Wait(3f);
            Assert.Equal(Phase.Countdown, desk.Phase);
            // The player starts the countdown from inside the ring at z = 12 and must end up
            // beyond z = 20.
            Assert.True(Host.Me.transform.position.z > 20f, "pushed out of the ring");
        }

        [Fact]
        public void TheSpectateKeyWatchesAFightNextFighterOnDAndEscapeStopsWhileInputIsLocked()
        {
            using var host = Host.Start();
            // With brawl damage at zero, the test relies on the fight still running when K is
            // pressed.
            Cfg.BrawlDamage.Value = 0f;
            var desk = Arena("Hen", "Hen");
            GameHost.Use("ba_desk", true);
            Until(desk, Phase.Fight);

            // K must start spectating this desk and lock the player's input. D changes the watched
            // fighter, the wheel moves the camera, and Escape restores input.
            GameHost.Key("K");
            Assert.True(Spectator.Active);
            Assert.Same(desk, Spectator.Watched);
            Assert.False(Host.Me.TakeInput());
            var first = Spectator.Target;
            var camera = GameCamera.instance.transform.position;
            Engine.Step();
            GameHost.Key("D");
            Assert.NotSame(first, Spectator.Target);
            GameHost.Wheel(1f);
            Assert.NotEqual(camera, GameCamera.instance.transform.position);
            GameHost.Key("Escape");
            Assert.False(Spectator.Active);
            Assert.True(Host.Me.TakeInput());
        }

        [Fact]
        public void TheHudShowsTheStatusNearAFightAndToABettorFarOffWithNamesAndRingsInSideColours()
        {
            using var host = Host.Start();
            Cfg.BrawlDamage.Value = 0f;
            var desk = Arena("Hen", "Boar");
            GameHost.Use("ba_desk", true);
            // Waiting until 2.5 seconds before the countdown ends, the screen is expected to show
            // 3.
            GameHost.Wait(desk.CountdownLength - 2.5f);
            Assert.Equal("Red 1  ·  Blue 1", MessageHud.Plain(ArenaHud.Shown));
            Assert.Contains("\n  3\n", GameHost.Screen() + "\n");

            Until(desk, Phase.Fight);
            var look = GameHost.Look();
            // Each fighter's look line must end with its side's name hex and ring colour: the Hen
            // is side 0 and the Boar side 1.
            string hen = look.Split('\n').First(l => l.Contains("Hen")), boar = look.Split('\n').First(l => l.Contains("Boar"));
            Assert.EndsWith($"name {Desk.Hex(0).ToUpperInvariant()}, ring #{ColorUtility.ToHtmlStringRGB(Desk.ColorOf(0))}", hen);
            Assert.EndsWith($"name {Desk.Hex(1).ToUpperInvariant()}, ring #{ColorUtility.ToHtmlStringRGB(Desk.ColorOf(1))}", boar);
            // The overlay canvas made anew (as on a rejoin): the board lists the fighters on the new one.
            Object.DestroyImmediate(Jotunn.Managers.GUIManager.CustomGUIFront);
            // Half a second gives the board time to appear again on the new canvas.
            GameHost.Wait(0.5f);
            Assert.Contains("\n  Hen\n  Boar\n", GameHost.Screen());

            // 75 units south the HUD goes blank, and it returns once a wager from this player sits
            // in the desk's bets.
            Host.Me.transform.position = new Vector3(0f, 34f, -75f);
            GameHost.Wait(0.5f);
            Assert.Equal("", ArenaHud.Shown);
            desk.Bets.Add(new Wager { Player = Host.Me.GetPlayerID(), Side = 0, Stake = 50 });
            GameHost.Wait(0.5f);
            Assert.StartsWith("Red 1  ·  Blue 1", MessageHud.Plain(ArenaHud.Shown));
        }

        [Fact]
        public void TheHornPlaysAtTheCountdownAsA3DSourceFromAClipMadeOnce()
        {
            using var host = Host.Start();
            var desk = Arena("Boar", "Wolf");
            GameHost.Use("ba_desk", true);
            // The first start plays the horn as a 3D source at the desk's position.
            Assert.Contains("  sound BA_HornCall at (0.00, 34.30, 6.00) 3D", host.Shown);
            var clip = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Single(s => s.clip.name == "BA_HornCall").clip;
            GameHost.Use("ba_desk", true);
            Engine.Step();
            // A second start must reuse the very same clip instance, checked by reference.
            Assert.Same(clip, Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Last(s => s.clip.name == "BA_HornCall").clip);
        }

        [Fact]
        public void TheBoardListsTheLastTenResultsADrawAndAStoppedFightByName()
        {
            using var host = Host.Start();
            Cfg.BrawlDamage.Value = 0f;
            var desk = Arena("Hen", "Hen", timeIndex: 1);
            GameHost.Place("ba_board", -3f, 3f, 0f);
            // Each Stopped call starts the desk, stops it at once and waits for Idle.
            void Stopped() { GameHost.Use("ba_desk", true); GameHost.Use("ba_desk", true); Until(desk, Phase.Idle); }
            for (int i = 0; i < 9; i++) Stopped();
            GameHost.Use("ba_desk", true);
            Until(desk, Phase.Idle);
            // Nine stops, one full draw between two Hens, then one more stop make eleven results.
            // The board lists the last ten under its title, newest first.
            Stopped();

            var lines = GameHost.Hover("ba_board").Split('\n').Select(l => l.Trim()).ToArray();
            Assert.Equal(11, lines.Length);
            Assert.Equal("Roll of honour", lines[0]);
            Assert.Equal("Day 1 · Stopped · Team against team · 2 fighters", lines[1]);
            Assert.Equal("Day 1 · Draw · Team against team · 2 fighters", lines[2]);
        }

        [Fact]
        public void TheApiActsOnlyWhereTheDeskLetsIt()
        {
            using var host = Host.Start();
            var desk = Arena("Boar", "Wolf");
            var me = Host.Me;
            Assert.True(ArenaApi.CanStart(desk));
            ArenaApi.StartIn(desk, me, 60);
            // StartIn with a player schedules 60 seconds; CallOff resets the reading to -1.
            Assert.Equal(60f, ArenaApi.StartIn(desk), 0);
            ArenaApi.CallOff(desk, me);
            Assert.Equal(-1f, ArenaApi.StartIn(desk));

            var skeleton = GameHost.Spawn("Skeleton_Friendly", 2f, 2f, false, 0).GetComponent<Character>();
            ArenaApi.TakeModeration(desk, skeleton);
            // Once the skeleton holds moderation, the local player may not operate the desk, so
            // only the skeleton's StartNow takes effect.
            Assert.False(ArenaApi.MayOperate(desk, me));
            ArenaApi.StartNow(desk, me);
            Assert.Equal("Idle", ArenaApi.PhaseOf(desk));
            ArenaApi.StartNow(desk, skeleton);
            Assert.Equal("Countdown", ArenaApi.PhaseOf(desk));
            // SetRules returns false here, with the countdown running, and Rounds stays at 1.
            Assert.False(ArenaApi.SetRules(desk, skeleton, 2, 10, 3, 1));
            Assert.Equal(1, desk.Rules.Rounds);
        }
    }
}
