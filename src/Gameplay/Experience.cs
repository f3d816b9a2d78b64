using Jotunn.Configs;
using Jotunn.Managers;
using BattleArena.Core;
using HarmonyLib;
using UnityEngine;
namespace BattleArena.Gameplay
{
    /// <summary>
    /// Fighting in the arena trains the skill <i>holmgang</i>. Experience is sent to the
    /// character's owner: a player raises the skill, and a creature hands its share to
    /// whichever companion it is.
    /// 
    /// The gain is diminished and capped per day (see Core/ArenaXp).
    /// </summary>
    public static class Experience
    {
        public const string Rpc = "BA_Xp";

        /// <summary>The public id is kept so a character keeps what it learned.</summary>
        public const string SkillId = "zap.battlearena.holmgang";

        /// <summary>The running total handed out.</summary>
        public static float Total;

        // What the character has received today, and which day that was.
        private static readonly int DayKey = StringExtensionMethods.GetStableHashCode("ba_xp_day");
        private static readonly int GotKey = StringExtensionMethods.GetStableHashCode("ba_xp_got");

        public static Skills.SkillType Skill { get; private set; }

        public static void RegisterSkill()
        {
            Skill = SkillManager.Instance.AddSkill(new SkillConfig
            {
                Identifier = SkillId,
                Name = "$ba_skill",
                Description = "$ba_skill_desc",
                IncreaseStep = 1f
            });
        }

        /// <summary>Sets the skill's own icon, if one is given.</summary>
        public static void SetIcon(UnityEngine.Sprite icon)
        {
            if (icon == null) return;
            var def = SkillManager.Instance.GetSkill(SkillId);
            if (def != null) def.m_icon = icon;
        }

        /// <summary>
        /// The arena calls this; it reaches whoever is fighting.
        /// </summary>
        public static void Grant(Character to, float points)
        {
            // Zero or negative points are dropped here and again on receipt.
            if (to == null || points <= 0f || !Cfg.ArenaXp.Value) return;
            var nview = to.m_nview;
            if (nview == null || !nview.IsValid()) return;

            // The character is put on the contender list before the RPC, on whichever machine the
            // arena runs.
            Contender.Ensure(to);

            // Sent to the machine that owns the character.
            nview.InvokeRPC(Rpc, points);
        }

        /// <summary>
        /// Runs on the machine that owns the character.
        /// </summary>
        public static void Receive(Character c, float points)
        {
            // Runs only where the character's ZDO is owned, so the day counter here is written by
            // one machine at a time.
            if (c == null || points <= 0f || !Cfg.ArenaXp.Value) return;

            var zdo = c.m_nview.GetZDO();
            int now = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            // A stored day that is not today counts as nothing received yet, so the budget starts
            // over each in-game day.
            float done = zdo.GetInt(DayKey, 0) == now ? zdo.GetFloat(GotKey, 0f) : 0f;

            // The factor is applied before diminishing, so the daily budget is measured in scaled
            // points rather than raw ones.
            float give = ArenaXp.Diminish(points * Cfg.XpFactor.Value, done, Cfg.DailyBudget.Value);
            // Both keys are written even when the gain is zero, so the day is always stamped with
            // what was actually given.
            zdo.Set(DayKey, now);
            zdo.Set(GotKey, done + give);

            // The running total counts every gain, including the tiny ones that the next line
            // drops.
            Total += give;

            // Gains of a thousandth or less raise nothing, which avoids sending empty RPCs to
            // companions.
            if (give <= 0.001f) return;

            if (c is Player p)
                p.RaiseSkill(Skill, give * Cfg.SkillPerPoint.Value);
            else
                ToCreature(c, give);
        }

        /// <summary>
        /// Hand the due to whatever the character is made of. We look it up by its type name,
        /// so a mod that is not installed costs us nothing, not so much as a dependency.
        /// </summary>
        private static void ToCreature(Character c, float give)
        {
            try
            {
                var nview = c.m_nview;

                // Only the first component whose type name matches gets the gain, and every return
                // ends the search.
                var comps = c.GetComponents<MonoBehaviour>();
                foreach (MonoBehaviour comp in comps)
                {
                    if (comp == null) continue;
                    switch (comp.GetType().FullName)
                    {
                        case "PigRiding.Gameplay.BoarGrowth":
                        {
                            // These two companions take their gain by RPC on the same view, so
                            // their owner applies it.
                            nview.InvokeRPC("PR_Xp", give);
                            return;
                        }
                        
                        case "BearRiding.Gameplay.Bearborn":
                        {
                            nview.InvokeRPC("BR_Xp", give);
                            return;
                        }

                        case "CluckFighters.Gameplay.Fighter":
                        {
                            Call(comp, "AddXp", give);
                            return;
                        }

                        case "Wolfborn.WolfbornCompanion":
                        {
                            // This companion gets five times the share, e.g. 2 points given arrive
                            // as 10.
                            Call(comp, "AddXP", give * 5f);
                            return;
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // A reflection or RPC failure costs only the gain, never the arena's handling of
                // the hit.
                BattleArenaPlugin.Log.LogWarning("Arena experience: " + e.Message);
            }
        }

        private static void Call(object o, string method, float amount)
        {
            var m = AccessTools.Method(o.GetType(), method, new[] { typeof(float) });
            // A missing method, or one with a different float signature, is skipped without a
            // call.
            m?.Invoke(o, new object[] { amount });
        }

        /// <summary>
        /// Holmgang does what holmgang should: your arms last longer in the ring. Only inside
        /// the field - out on the grass they stay as they were.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
        private static class LessStamina
        {
            private static void Prefix(Player __instance, ref float v)
            {
                // With no desks anywhere, no arena lookup is made at all.
                if (v <= 0f || Desk.All.Count == 0) return;
                if (Arena.Of(__instance).What != Standing.Fighting) return;

                float level = __instance.GetSkillLevel(Skill);   // 0..100
                // The cut is 0.2% per level, clamped, e.g. level 50 cuts 10% and level 100 cuts
                // 20%.
                v *= 1f - Mathf.Clamp01(level * 0.002f);         // up to 20% at maximum
            }
        }
    }
}
