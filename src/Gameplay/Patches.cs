namespace BattleArena.Gameplay;

using System;
using Core;
using HarmonyLib;
using UnityEngine;

// The battle has to win against Valheim's own wiring, and that wiring was written for a different kind
// of world. You don't retreat, you don't follow a tame home, you don't stop swinging at the player who
// is stood on top of you. These are the gentlest changes that make all of it consistent: nothing about
// how the character fights, and everything about how the fight is ruled for.

// ReSharper disable InconsistentNaming
[HarmonyPatch]
public static class Patches
{
    // Harmony replaces this body with BaseAI.UpdateAI.
    [HarmonyReversePatch, HarmonyPatch(typeof(BaseAI), nameof(BaseAI.UpdateAI))]
    public static bool BaseUpdateAI(BaseAI instance, float dt) => false;

    // --- the chooser ---------------------------------------------------------------------------

    [HarmonyPrefix, HarmonyPriority(Priority.HigherThanNormal), HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    static bool MonsterAI_UpdateAI(MonsterAI __instance, float dt, ref bool __result) => OwnerThink(__instance, dt, ref __result);

    [HarmonyPrefix, HarmonyPriority(Priority.HigherThanNormal), HarmonyPatch(typeof(AnimalAI), nameof(AnimalAI.UpdateAI))]
    static bool AnimalAI_UpdateAI(AnimalAI __instance, float dt, ref bool __result) => OwnerThink(__instance, dt, ref __result);

    // Returns whether the original should run.
    static bool OwnerThink(BaseAI ai, float dt, ref bool result)
    {
        // With no desk and no banner there is no arena, so every creature thinks as the game
        // intends.
        if (Desk.All.Count == 0 && Banner.All.Count == 0) return true;               // not a battle — touch nothing
        Character me = ai.m_character;
        // Only the owner of the network view drives the AI; on other clients the original runs
        // untouched.
        if (me == null || ai.m_nview == null || !ai.m_nview.IsValid() || !ai.m_nview.IsOwner()) return true;
        // Standing Free only looks up an existing contender, so bystanders are never given one;
        // anyone in an arena is given one if they lack it.
        Contender c = Arena.Of(me).What == Standing.Free ? Contender.For(me) : Contender.Ensure(me);
        if (c == null || c.ForeignBrain) return true;                                // the host's PVE AI keeps a loaded wilderness monster
        try
        {
            // True from Think means the contender declines this tick and the game's own UpdateAI
            // runs instead.
            if (c.Think(dt, out result)) return true;
            // Skipping the original and calling the reverse-patched base keeps the MonsterAI or
            // AnimalAI layer out while BaseAI still moves the character.
            result = BaseUpdateAI(ai, dt);                                           // our inputs, Valheim's own deliberation
            return false;
        }
        catch (Exception e) { BattleArenaPlugin.Log.LogError("Arena brain: " + e); return true; }
    }

    // --- what it may see -------------------------------------------------------------------------

    [HarmonyPrefix, HarmonyPatch(typeof(BaseAI), nameof(BaseAI.FindEnemy))]
    static bool FindEnemy(BaseAI __instance, ref Character __result)
    {
        if (Desk.All.Count == 0 && Banner.All.Count == 0) return true;
        Status s = Arena.Of(__instance.m_character);
        if (s.What == Standing.Free) return true;                                    // not a competitor: the world's own rule
        // Only a fighting contender gets a target; down, returning or calm ones are given none, so
        // they stop attacking.
        __result = s.What == Standing.Fighting ? Arena.NearestFoe(__instance.m_character) : null;
        return false;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
    static void IsEnemy(Character a, Character b, ref bool __result)
    {
        if (Desk.All.Count == 0 && Banner.All.Count == 0) return;
        if (a == null || b == null || a == b) return;
        Status sa = Arena.Of(a), sb = Arena.Of(b);
        if (sa.What == Standing.Free && sb.What == Standing.Free) return;            // two by-standers: leave it alone
        // Once either side is fighting, the arena alone decides; otherwise a competitor and anyone
        // else count as not enemies.
        if (sa.What == Standing.Fighting || sb.What == Standing.Fighting) __result = Arena.Foes(sa, sb);
        else __result = false;                                                       // no one calm hits anyone
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.IsPVPEnabled))]
    static void Pvp(Player __instance, ref bool __result)
    {
        // Never turns PvP off, only on, and only for a player who is fighting at a desk.
        if (__result || Desk.All.Count == 0) return;
        if (Arena.Of(__instance).What == Standing.Fighting) __result = true;
    }

    // A fighter who is calm has to detach from its owner: Tameable's follow is what keeps glued clots
    // standing either side of the player while two of them try to kill each other at their feet.
    [HarmonyPrefix, HarmonyPatch(typeof(Tameable), nameof(Tameable.UpdateSavedFollowTarget))]
    static bool KeepFollowOff(Tameable __instance)
    {
        if (Desk.All.Count == 0) return true;
        Contender c = __instance.GetComponent<Contender>();
        // Follow is suppressed only while the contender says so; tames with no contender follow as
        // usual.
        return c == null || !c.HoldsOffFollow;
    }

    // --- the ruling -------------------------------------------------------------------------------

    // The gate in front of every hit, wherever it comes from.
    [HarmonyPrefix, HarmonyPriority(Priority.First), HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    static bool Damage(Character __instance, HitData hit)
    {
        if (hit == null || (Desk.All.Count == 0 && Banner.All.Count == 0)) return true;
        try
        {
            Character atk = hit.GetAttacker();
            // An attacker that was recorded but can no longer be resolved is let through rather
            // than guessed at.
            if (hit.HaveAttacker() && atk == null) return true;                      // a kill credited to a character that has gone
            bool? ok = Arena.MayHurt(atk, __instance);
            // Null from MayHurt means no ruling, so only an explicit false blocks the hit.
            return ok != false;
        }
        catch (Exception e) { BattleArenaPlugin.Log.LogWarning("Arena damage: " + e.Message); return true; }
    }

    // How one of them can be down without dying: a hit that would be lethal becomes a floor at one. This is
    // the only place that has to know a hit was lethal at all.
    [HarmonyPrefix, HarmonyPriority(Priority.First), HarmonyPatch(typeof(Character), nameof(Character.CheckDeath))]
    static bool CheckDeath(Character __instance)
    {
        // Runs only when health has reached zero on a living character, and only while a desk or
        // banner exists; everything else is left to the game's own death check.
        if (__instance.IsDead() || __instance.GetHealth() > 0f || (Desk.All.Count == 0 && Banner.All.Count == 0)) return true;
        Status s = Arena.Of(__instance);
        // A character the round marked down a moment earlier is reported by the same Down they were struck
        // with, which used to reach the rule below as a foe's kill. Within the result's second it is read
        // from its own record, and treated as the reprieve that first decision already was.
        if (s.What != Standing.Fighting && s.Desk != null && s.Desk.Phase == Phase.Result && s.Desk.PhaseSeconds < 2f
            && s.Desk.TryEntry(__instance.GetZDOID(), out var just)
            && __instance.m_nview.GetZDO().GetInt(Keys.Down, 0) != s.Desk.RoundKey) s.What = Standing.Fighting;
        // Running first and returning false replaces the death check, so other patches never see
        // the lethal hit.
        switch (s.What)
        {
            case Standing.Fighting:
                if (s.Desk == null) return true;                                     // a fight with no desk is no fight at all
                if (!s.Desk.Rules.Spares(__instance.IsPlayer()))
                {
                    // Under rules that do not spare this kind of fighter, the character is marked
                    // down and the death proceeds.
                    Contender.Ensure(__instance).MarkDown(s.Desk, "to the death");
                    // a spare one is not followed: his eyes, and the "you have met the end" ghost
                    if (__instance == Player.m_localPlayer) UI.Spectator.PendingGhost = s.Desk;
                    return true;
                }
                // A spared fighter is knocked out instead of dying, and the death check is
                // skipped.
                Contender.Ensure(__instance).KnockOut(s.Desk);
                return false;
            case Standing.Down:
            case Standing.Returning:
            case Standing.Calm:                                                      // the judge is trusted: it may finish or move on
                // Health is held at one so those already out of the fight cannot die while the
                // round resolves them.
                __instance.SetHealth(1f);
                return false;
            default: return true;
        }
    }

    [HarmonyPrefix, HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
    static bool SpareBuildings(WearNTear __instance, HitData hit)
    {
        if (hit == null || !Cfg.ProtectBuildings.Value || Desk.All.Count == 0) return true;
        Character atk = hit.GetAttacker();
        if (atk == null) return true;
        Status s = Arena.Of(atk);
        if (s.What == Standing.Free || s.Desk == null) return true;
        // Building damage by a competitor is blocked within the link range plus ten metres of its
        // desk.
        return Vector3.Distance(s.Desk.transform.position, __instance.transform.position) > Cfg.LinkRange.Value + 10f;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.IsSpawnPointGood))]
    static void NoSpawnsInFight(Vector3 spawnPoint, ref bool __result)
    {
        // Already rejected points and a disabled setting are left alone; otherwise any point
        // within twenty metres of a running desk's field is refused.
        if (!__result || !Cfg.QuietDuringFight.Value) return;
        foreach (Desk d in Desk.All)
            if (d != null && d.Valid && d.Running && d.InField(spawnPoint, 20f))
            { __result = false; return; }
    }
}
