/*
 * Runs arena rounds with the optional extra mods loaded beside the arena mod and checks that each
 * mod keeps its own behaviour: a modded hen's own peck, leashes, per-mod experience keys and a
 * companion mod's rescue. It also checks that a fight prints the same centre lines without the
 * mods. The last test runs the Example program as a child process with the self-test variables set
 * and reads the report it writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BattleArena.Core;
using BattleArena.Gameplay;
using UnityEngine;
using Xunit;

namespace BattleArena.Tests.Jobs
{
    /// <summary>Jobs 20 and 21: the other mods, the self-test.</summary>
    public class ModsTests
    {
        static Desk Arena(DeathRule death = DeathRule.Spare) => Host.Arena(new MatchRules { Death = death, TimeIndex = 3 });

        static Character Spawn(string prefab, float x, float z, bool tame = true) => GameHost.Spawn(prefab, x, z, tame, 0).GetComponent<Character>();

        /// <summary>
        /// Reads a float stored on the creature's ZDO under the stable hash of key, or 0 if it is
        /// absent.
        /// </summary>
        static float Xp(Character c, string key) => c.m_nview.GetZDO().GetFloat(key.GetStableHashCode(), 0f);

        [Fact]
        public void CluckFightersAreCalmInTheCountdownAndPeckTheArenasFoeInTheFight()
        {
            using var host = Host.Start(mods: true);
            var desk = Arena();
            var hens = new[] { Spawn("CF_CluckFighter", 5f, 8.5f), Spawn("CF_CluckFighter", 5f, 11.5f) };
            var cub = Spawn("Bjorn_cub", -5f, 10f);
            GameHost.Use("ba_desk", true);
            // One second before the countdown ends, the hens still stand 3 m apart, the gap
            // between their spawn points at 8.5 and 11.5.
            GameHost.Wait(desk.CountdownLength - 1f);
            Assert.Equal(Phase.Countdown, desk.Phase);
            Assert.Equal(3f, Utils.DistanceXZ(hens[0].transform.position, hens[1].transform.position), 1);

            // Both peck the arena's foe, not each other, with their own peck (6, or 12 from a dive), not the arena's brawl.
            var pecked = new HashSet<Character>();
            HitData seen = null;
            Engine.Run(120f, () =>
            {
                // Acts only when the cub's last hit changes; the is var pattern always matches and
                // only names the attacker.
                if (cub.m_lastHit != seen && (seen = cub.m_lastHit).GetAttacker() is var by && hens.Contains(by))
                {
                    // Each hen's hit must be 6 or 12, not the arena's brawl damage.
                    Assert.Contains(seen.GetTotalDamage(), new[] { 6f, 12f });
                    pecked.Add(by);
                }
                return desk.Phase == Phase.Result;
            });
            Assert.Equal(2, pecked.Count);
        }

        [Fact]
        public void WithoutTheModsAFightRunsAsWithThem()
        {
            // Each call starts and disposes its own Host, so the two runs never overlap.
            string[] Fight(bool mods)
            {
                using var host = Host.Start(mods);
                var desk = Arena();
                Spawn("Boar", 5f, 10f, tame: false);
                Spawn("Wolf", -5f, 10f, tame: false);
                GameHost.Use("ba_desk", true);
                Engine.Run(120f, () => desk.Phase == Phase.Idle);
                Assert.Equal(mods, GameHost.Prefab("CF_CluckFighter") != null);
                return host.Shown.Where(s => s.Contains("[center]")).ToArray();
            }
            var without = Fight(false);
            Assert.Contains("  [center] Blue wins", without);
            // The centre lines of both runs must match in full and in order.
            Assert.Equal(without, Fight(true));
        }

        [Fact]
        public void LeashesAndCompanionsAreLeftToTheirOwnMods()
        {
            using var host = Host.Start(mods: true);
            var desk = Arena(DeathRule.AllDie);
            var hen = Spawn("Hen", 4f, 9f);
            var calm = Spawn("Hen", 5f, 11f);
            // Using the hen by its ZDO id puts it on the leash. Walking to (5, 30) pulls it out of
            // the room, while the other hen stays at z 11.
            GameHost.Use("#" + hen.GetZDOID().ID, true);
            Assert.Contains("  [center] Hen is on the leash", host.Shown);
            GameHost.GoTo(5f, 30f);
            GameHost.Wait(5f);
            Assert.True(hen.transform.position.z > 20f, "the leash leads the hen out of the calm room");
            Assert.Equal(11f, calm.transform.position.z, 1);

            var boar = Spawn("Boar", 30f, 30f);
            var cub = Spawn("Bjorn_cub", 32f, 30f);
            var cluck = Spawn("CF_CluckFighter", 34f, 30f);
            var wolf = Spawn("Wolfborn1", 36f, 30f);
            // Each mod keeps its own experience key: the same grant gives 2 * XpFactor to three of
            // them and five times that to the Wolfborn.
            foreach (var c in new[] { boar, cub, cluck, wolf }) Experience.Grant(c, 2f);
            float share = 2f * Cfg.XpFactor.Value;
            Assert.Equal((share, share, share, 5f * share), (Xp(boar, "pr_xp"), Xp(cub, "br_xp"), Xp(cluck, "cf_xp"), Xp(wolf, "wb_xp")));

            // Under all-to-the-death, its own mod keeps the Wolfborn alive and out: it counts as down.
            Spawn("Wolfborn1", 5f, 10f);
            var troll = Spawn("Troll", -5f, 10f, tame: false);
            // Two Wolfborn1 now exist, and the last one listed is taken to be the one just spawned
            // in the red room.
            var wolfborn = Character.GetAllCharacters().Last(c => Utils.GetPrefabName(c.gameObject) == "Wolfborn1");
            GameHost.GoTo(0f, 0f);
            GameHost.Use("ba_desk", true);
            Engine.Run(30f, () => desk.Phase == Phase.Fight);
            var hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = 500f }, m_point = wolfborn.transform.position };
            hit.SetAttacker(troll);
            wolfborn.Damage(hit);
            GameHost.Wait(1f);
            Assert.False(wolfborn.IsDead());
            Assert.Equal(1f, wolfborn.GetHealth());
            // Down holds the round's key, so the Wolfborn counts as down in this round although it
            // is alive at 1 hp.
            Assert.Equal(desk.RoundKey, wolfborn.m_nview.GetZDO().GetInt(Keys.Down, 0));
        }

        [Fact]
        public void TheSelfTestWritesItsReportInAScratchFolderAndRefusesWithoutOne()
        {
            Environment.SetEnvironmentVariable("BATTLE_SELFTEST", "out");
            try
            {
                using var host = Host.Start();
                // With the variable set, an in-process start adds no SelfTest component; the
                // variable is cleared afterwards so later tests don't see it.
                Assert.Null(BattleArenaPlugin.Instance.GetComponent<Dev.SelfTest>());
            }
            finally { Environment.SetEnvironmentVariable("BATTLE_SELFTEST", null); }

            var dir = Path.Combine(Path.GetTempPath(), "ba-selftest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllText(Path.Combine(dir, "wait.txt"), "wait 3600\n");
                // Example.dll is found by swapping the tests' bin folder for the example's in the
                // build path.
                var example = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("example", "bin")), "Example.dll");
                var run = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
                foreach (var a in new[] { example, "wait.txt", "-savedir", "scratch" }) run.ArgumentList.Add(a);
                run.Environment["BATTLE_SELFTEST"] = "out";
                run.Environment["BATTLE_SELFTEST_WORLD"] = "1";
                run.Environment["BATTLE_SELFTEST_CALM"] = "1";
                using var p = Process.Start(run);
                // Reading stdout asynchronously keeps the child from blocking on a full pipe.
                p.BeginOutputReadLine();
                bool ended = p.WaitForExit(120000);
                // A run still going after 120 s has its whole process tree killed, and the test
                // fails.
                if (!ended) p.Kill(true);
                Assert.True(ended);
                var report = File.ReadAllLines(Path.Combine(dir, "out", "report.txt"));
                // The report's last line must show at least one pass and no fail.
                Assert.Matches(@"^RESULT pass [1-9]\d* fail 0$", report.Last());
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
