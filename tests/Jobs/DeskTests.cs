/*
 * Plays whole rounds and the moderator panel through the game host. It checks the phases, the
 * desk's rules and moderator, and the exact lines printed to the message log. Each test builds the
 * default arena and spawns a creature per room. It then drives the desk by lever, panel clicks,
 * typed text or ArenaApi calls, running the engine until a phase is reached before asserting.
 */
using System;
using System.Linq;
using BattleArena.Api;
using BattleArena.Core;
using BattleArena.Gameplay;
using UnityEngine;
using Xunit;

namespace BattleArena.Tests.Jobs
{
    /// <summary>Jobs 7 to 9: a fight at the desk, the desk panel, announcements and fight news.</summary>
    public class DeskTests
    {
        /// <summary>
        /// Spawns the creature untamed.
        /// </summary>
        static Character Spawn(string prefab, float x, float z) => GameHost.Spawn(prefab, x, z, false, 0).GetComponent<Character>();

        [Fact]
        public void ALeverFightIsCalledFoughtToAWinnerEachFallToldOnceAndEndsIdleAndHealed()
        {
            using var host = Host.Start();
            var desk = Host.Arena();
            var boar = Spawn("Boar", 5f, 10f);
            // A boar alone is refused, and the desk stays Idle.
            GameHost.Use("ba_desk", true);
            Assert.Contains("  [center] Nobody to fight: bring at least two into the rooms", host.Shown);
            Assert.Equal(Phase.Idle, desk.Phase);

            var wolf = Spawn("Wolf", -5f, 10f);
            GameHost.Use("ba_desk", true);
            // 'Red 1 · Blue 1' counts one fighter on each side.
            Assert.Contains("  [center] Holmgang! / Team against team: Red 1  ·  Blue 1", host.Shown);
            Assert.Equal("Countdown", ArenaApi.PhaseOf(desk));
            Engine.Run(30f, () => desk.Phase == Phase.Fight);
            Engine.Step();
            Assert.Contains("  [center] Fight!", host.Shown);

            // Two blows in one frame: the fall is told once.
            foreach (var blow in new[] { 50f, 50f })
            {
                var hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = blow }, m_point = boar.transform.position };
                hit.SetAttacker(wolf);
                boar.Damage(hit);
            }
            Engine.Run(30f, () => desk.Phase == Phase.Result);
            Engine.Step();
            Assert.Single(host.Shown, s => s.Contains("Wolf brings down Boar"));
            Assert.Contains("  [center] Blue wins", host.Shown);
            // The default rules spare the boar at 1 hp, and back at Idle it is healed to full.
            Assert.Equal(1f, boar.GetHealth());

            Engine.Run(120f, () => desk.Phase == Phase.Idle);
            Assert.Equal(Phase.Idle, desk.Phase);
            Assert.Equal(boar.GetMaxHealth(), boar.GetHealth());
            Assert.StartsWith("Ready: Team against team", ArenaApi.StatusOf(desk));
        }

        [Fact]
        public void BestOfThreeKeepsScoreACrowdedChamberSitsOutAndTheLeverStopsAFight()
        {
            using var host = Host.Start();
            var desk = Host.Arena();
            // The chamber at (0, 14) holds two boars and sits out, so each round's roster has only
            // the two room fighters.
            GameHost.Place("ba_chamber", 0f, 14f, 0f);
            Spawn("Boar", 5f, 10f);
            Spawn("Wolf", -5f, 10f);
            Spawn("Boar", 0f, 14f);
            Spawn("Boar", 0f, 14f);
            // RoundsIndex 1 gives best of three. Blue takes two rounds, so the match ends after
            // round 2 with MatchWinner 1, Blue's colour index.
            desk.SendRules(new MatchRules { RoundsIndex = 1 });
            for (int round = 1; round <= 2; round++)
            {
                GameHost.Use("ba_desk", true);
                Assert.Equal(2, desk.Roster.Count);
                Engine.Run(120f, () => desk.Phase == Phase.Idle);
            }
            Assert.Contains("  [center] More than one in a chamber (Boar, Boar): its gate stays shut, they sit out this round", host.Shown);
            Assert.Contains("  [center] Blue wins round 1 (1)", host.Shown);
            Assert.Contains("  [center] Blue wins the holmgang (2)", host.Shown);
            Assert.Equal(1, desk.MatchWinner);

            GameHost.Use("ba_desk", true);
            Engine.Run(30f, () => desk.Phase == Phase.Fight);
            // A second pull during the fight stops it at once and moves the desk into Result.
            GameHost.Use("ba_desk", true);
            Assert.Equal(Phase.Result, desk.Phase);
            Assert.Contains("  [center] The fight was stopped at the desk", host.Shown);
        }

        [Fact]
        public void ThePanelSetsRulesTakesTheDeskRefusesAnotherModeratorLocksInAFightAndCloses()
        {
            using var host = Host.Start();
            var desk = Host.Arena();
            Spawn("Boar", 5f, 10f);
            Spawn("Wolf", -5f, 10f);
            var skeleton = Spawn("Skeleton_Friendly", 2f, 2f);
            GameHost.Use("ba_desk", false);
            Assert.Contains("Arena moderator", GameHost.Screen());

            GameHost.Click("Best of 3");
            Assert.Equal(3, desk.Rules.Rounds);
            GameHost.Click("Take the desk");
            GameHost.Wait(1f);
            Assert.Equal(Host.Me.GetPlayerID(), desk.ModeratorId);
            // While the player holds the desk, the skeleton's claim is refused.
            ArenaApi.TakeModeration(desk, skeleton);
            Assert.Equal("Viking", ArenaApi.ModeratorOf(desk));

            GameHost.Click("Give up the desk");
            ArenaApi.TakeModeration(desk, skeleton);
            GameHost.Wait(1f);
            // Once the player gives the desk up, the skeleton takes it, and the player's Take and
            // Pull clicks are refused with a message.
            Assert.Equal("Skeleton", ArenaApi.ModeratorOf(desk));
            GameHost.Click("Take the desk");
            GameHost.Click("Pull the lever");
            Assert.Contains("  Take the desk cannot be clicked now", host.Shown);
            Assert.Contains("  Pull the lever cannot be clicked now", host.Shown);
            Assert.Equal(Phase.Idle, desk.Phase);

            ArenaApi.ReleaseModeration(desk, skeleton);
            GameHost.Wait(1f);
            // After the skeleton releases the desk the lever works again; in Countdown a rule
            // click is refused and Rounds stays 3.
            GameHost.Click("Pull the lever");
            GameHost.Wait(1f);
            Assert.Equal(Phase.Countdown, desk.Phase);
            GameHost.Use("ba_desk", false);
            GameHost.Click("Best of 5");
            Assert.Contains("  Best of 5 cannot be clicked now", host.Shown);
            Assert.Equal(3, desk.Rules.Rounds);

            GameHost.Key("Escape");
            Assert.DoesNotContain("Arena moderator", GameHost.Screen());
        }

        [Fact]
        public void ATypedAnnouncementStandsUnderTheSpeakersNameAndFightNewsCanBeSilenced()
        {
            using var host = Host.Start();
            var desk = Host.Arena();
            Spawn("Boar", 5f, 10f);
            Spawn("Wolf", -5f, 10f);
            GameHost.Use("ba_desk", false);
            // The typed text shows in the panel and goes out under the speaker's name, and the
            // field is empty a second later.
            GameHost.Type("Hello there");
            Assert.Contains("Hello there", GameHost.Screen());
            GameHost.Click("Announce");
            Assert.Contains("  [center] Viking announces: / Hello there", host.Shown);
            GameHost.Wait(1f);
            Assert.DoesNotContain("Hello there", GameHost.Screen());

            // With fight news set to Off, a whole round reaches Result without any fall line.
            Cfg.FightMessages.Value = MessagePlace.Off;
            GameHost.Key("Escape");
            GameHost.Use("ba_desk", true);
            Engine.Run(60f, () => desk.Phase == Phase.Result);
            Assert.Equal(Phase.Result, desk.Phase);
            Assert.DoesNotContain(host.Shown, s => s.Contains("brings down"));
        }
    }
}
