/*
 * Checks how harm, creature brawling and experience behave before, during and after an arena
 * round. Helpers build the default arena under chosen rules, spawn creatures, apply a slash hit
 * with a chosen attacker, and pull the lever and then run until Fight. The tests read health,
 * stamina, patrol points and the skill accumulator around those steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BattleArena.Core;
using BattleArena.Gameplay;
using UnityEngine;
using Xunit;

namespace BattleArena.Tests.Jobs
{
    /// <summary>Jobs 10 to 12: the combat rules, creatures fighting, experience.</summary>
    public class CombatTests
    {
        static Desk Arena(ModeChoice mode = ModeChoice.Auto, DeathRule death = DeathRule.Spare)
            => Host.Arena(new MatchRules { Mode = mode, Death = death, TimeIndex = 3 });

        static Character Spawn(string prefab, float x, float z, bool tame = false) => GameHost.Spawn(prefab, x, z, tame, 0).GetComponent<Character>();

        /// <summary>
        /// The hit is applied straight to the target, so no weapon, range or attack animation is
        /// involved.
        /// </summary>
        static void Strike(Character by, Character at, float damage)
        {
            var hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = damage }, m_point = at.transform.position };
            hit.SetAttacker(by);
            at.Damage(hit);
        }

        static void Fight(Desk desk)
        {
            GameHost.Use("ba_desk", true);
            // Runs at most 30 s of game time, until the countdown has turned into the fight.
            Engine.Run(30f, () => desk.Phase == Phase.Fight);
        }

        [Fact]
        public void CalmRoomsSidesOnlookersPvpSparingDeathAndQuietSpawnsRuleTheHarm()
        {
            using var host = Host.Start();
            var desk = Arena(ModeChoice.Rooms);
            var me = Host.Me;
            GameHost.GoTo(-5f, 10f);
            me.SetGodMode(true);
            var boar = Spawn("Boar", 5f, 10f);
            var mate = Spawn("Boar", 6f, 11f);
            var onlooker = Spawn("Skeleton_Friendly", 0f, -4f);

            // Before the lever is pulled the boar (10 hp) takes no harm, and the player's PvP is
            // off.
            Strike(me, boar, 5f);
            Assert.Equal(10f, boar.GetHealth());
            Assert.False(me.IsPVPEnabled());

            Fight(desk);
            Assert.True(me.IsPVPEnabled());
            // The mate stands in the boar's red room, so a teammate does no harm. The onlooker at
            // (0, -4) is outside both rooms and neither harms nor is harmed.
            Strike(mate, boar, 5f);
            Assert.Equal(10f, boar.GetHealth());
            Strike(boar, onlooker, 5f);
            Strike(onlooker, boar, 5f);
            Assert.Equal((40f, 10f), (onlooker.GetHealth(), boar.GetHealth()));
            // Wild spawning is held back at (30, 10) during the fight and returns once the desk is
            // Idle.
            Assert.Null(GameHost.Wild("Boar", 30f, 10f));
            Assert.Contains("  no spawn at (30, 10)", host.Shown);

            me.SetGodMode(false);
            // Under Spare a killing blow leaves the player at 1 hp and playing the rest emote.
            Strike(boar, me, 100f);
            Assert.Equal(1f, me.GetHealth());
            Assert.Equal("rest", me.Emote);
            Assert.False(me.IsDead());
            Engine.Run(120f, () => desk.Phase == Phase.Idle);
            Assert.NotNull(GameHost.Wild("Boar", 30f, 10f));

            desk.SendRules(new MatchRules { Mode = ModeChoice.Rooms, Death = DeathRule.AllDie, TimeIndex = 3 });
            me.SetGodMode(true);
            Fight(desk);
            Strike(me, boar, 100f);
            Strike(me, mate, 100f);
            Engine.Step();
            // Under AllDie both foes die; Unity's null check also covers an object that is already
            // destroyed.
            Assert.True(boar == null || boar.IsDead());
            Assert.True(mate == null || mate.IsDead());
        }

        [Fact]
        public void WeaponlessCreaturesBrawlByKindAndGetTheirPatrolBackHealedAfterTheRound()
        {
            using var host = Host.Start();
            Cfg.BrawlDamage.Value = 0.5f;
            var desk = Arena();
            var boar = Spawn("Boar", 6f, 11f, tame: true);
            // Two uses leave the tamed boar with a patrol point; the fight clears it, and the end
            // of the round restores it unchanged.
            GameHost.Use("Boar", false);
            GameHost.Use("Boar", false);
            var ai = boar.GetBaseAI();
            Assert.True(ai.GetPatrolPoint(out var patrol));
            var hen = Spawn("Hen", -5f, 10f);

            Fight(desk);
            GameHost.Wait(0.1f);
            Assert.False(ai.GetPatrolPoint(out _));
            var blows = new Dictionary<Character, float>();
            float boarHp = boar.GetHealth(), henHp = hen.GetHealth();
            // Records only the first health loss of each creature, so later blows don't change the
            // measured size.
            Engine.Run(60f, () =>
            {
                if (!blows.ContainsKey(boar) && boar.GetHealth() < boarHp) blows[boar] = boarHp - boar.GetHealth();
                if (!blows.ContainsKey(hen) && hen.GetHealth() < henHp) blows[hen] = henHp - hen.GetHealth();
                return blows.Count == 2;
            });
            // A ram from the boar's 10 hp, a peck from the hen's 15, each times BrawlDamage.
            Assert.Equal((3f + 1.6f * Mathf.Sqrt(10f)) * 0.5f, blows[hen], 2);
            // The hen's loss is (3 + 1.6 * √10) * 0.5 ≈ 4.03, and the boar's is 0.7 * (3 + 1.6 *
            // √15) * 0.5 ≈ 3.22.
            Assert.Equal(0.7f * (3f + 1.6f * Mathf.Sqrt(15f)) * 0.5f, blows[boar], 2);

            Engine.Run(120f, () => desk.Phase == Phase.Idle);
            GameHost.Wait(2f);
            Assert.True(ai.GetPatrolPoint(out var back));
            Assert.Equal(patrol, back);
            Assert.Equal((10f, 15f), (boar.GetHealth(), hen.GetHealth()));
        }

        [Fact]
        public void AWonRoundAndAFoeBroughtDownRaiseHolmgangAndAFighterSpendsLessStamina()
        {
            using var host = Host.Start();
            var desk = Arena();
            var me = Host.Me;
            GameHost.GoTo(-5f, 10f);
            me.SetGodMode(true);
            var skill = me.GetSkills().GetSkill(Experience.Skill);
            skill.m_level = 50f;
            var boar = Spawn("Boar", 5f, 10f);

            // Refills stamina to 50 before the strike, so the returned value is that strike's cost
            // alone.
            float Spent(Action strike) { me.m_stamina = 50f; strike(); return 50f - me.m_stamina; }
            float calm = Spent(() => GameHost.Hit("Boar", 1f));
            Fight(desk);
            GameHost.Wait(ArenaXp.MinSeconds);
            float before = skill.m_accumulator;
            // The strike comes MinSeconds into the fight, and before is taken after that wait, so
            // only this round's points are measured.
            float fighting = Spent(() => GameHost.Hit("Boar", 100f));
            // 0.2 % less a level: a tenth of the strike's stamina at level 50.
            Assert.Equal(GameHost.StrikeStamina * 0.1f, calm - fighting, 2);

            // The foe's half root of its health, four for the won round, times the boost and XpFactor.
            Engine.Run(30f, () => desk.Phase == Phase.Result);
            // With √10 ≈ 3.16, the foe is worth about 1.58 times the boosted factor and the win is
            // worth 4 times it.
            float xp = Cfg.XpFactor.Value * desk.XpBoost, foe = 0.5f * Mathf.Sqrt(10f) * xp, won = 4f * xp;
            Assert.Equal(foe + won, skill.m_accumulator - before, 2);

            // Past the day's budget each point counts less: divided by one plus twice the excess in budgets.
            Cfg.DailyBudget.Value = 1f;
            Engine.Run(120f, () => desk.Phase == Phase.Idle);
            Fight(desk);
            GameHost.Wait(ArenaXp.MinSeconds);
            before = skill.m_accumulator;
            GameHost.Hit("Boar", 100f);
            Engine.Run(30f, () => desk.Phase == Phase.Result);
            // today is the first round's total. The foe's points are divided by 1 + 2 * (today -
            // 1), and the win's points by the same with foe2 already added to the day's total.
            float today = foe + won, foe2 = foe / (1f + (today - 1f) * 2f), won2 = won / (1f + (today + foe2 - 1f) * 2f);
            Assert.Equal(foe2 + won2, skill.m_accumulator - before, 2);
        }
    }
}
