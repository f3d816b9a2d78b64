using System;
using System.Collections.Generic;
using BattleArena.Gameplay;
using HarmonyLib;
using UnityEngine;

namespace BattleArena.UI
{
    // View-side patches for arena combat: the spectator camera and its input lock, watching
    // instead of respawning, fighters' health bars and side-coloured names.
    [HarmonyPatch]
    public static class ViewPatches
    {
        /// <summary>While above zero, hover names are left without the side colour.</summary>
        public static int PlainNames;

        // --- observer camera ---------------------------------------------------

        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        static bool Camera(GameCamera __instance, float dt)
        {
            // The camera is left to the game whenever no spectator view is running.
            if (!Spectator.Active) return true;
            try
            {
                // Returning false skips the game's own camera update, so the spectator transform
                // is the only one applied this frame.
                Spectator.Drive(__instance.transform, dt);
                return false;
            }
            catch (Exception e)
            {
                // A failure ends spectating and hands the frame back to the game, so a faulting
                // spectator camera cannot leave the view frozen.
                BattleArenaPlugin.Log.LogWarning("Spectator camera: " + e.Message);
                Spectator.Stop();
                return true;
            }
        }

        /// <summary>
        /// The audio listener is pinned to the camera itself while spectating, so sound follows the
        /// free camera.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameCamera), "UpdateListner")]
        static void Listener(GameCamera __instance)
        {
            // The listener may be missing, hence the null check.
            if (Spectator.Active && __instance.m_listner != null)
                __instance.m_listner.transform.localPosition = Vector3.zero;
        }

        /// <summary>
        /// Spectating blocks movement input so the hidden body stays put while the camera flies.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(PlayerController), "TakeInput")]
        static void NoMove(ref bool __result) { if (Spectator.Active) __result = false; }

        /// <summary>
        /// Spectating also blocks use and interaction input on the player.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "TakeInput")]
        static void NoUse(ref bool __result) { if (Spectator.Active) __result = false; }

        // --- a death in the arena turns into watching ---------------------------

        /// <summary>
        /// An ordinary respawn puts you back at your bed. When your body died during an
        /// arena round and ghost watching is on, the respawn is held and the round is watched instead.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Game), "RequestRespawn")]
        static bool HoldRespawn(bool afterDeath)
        {
            // Respawns that do not follow a death, and respawns the spectator code itself allows,
            // pass straight through.
            if (!afterDeath || Spectator.GhostRespawnAllowed) return true;
            // The pending desk is taken and cleared in one step, so a single death can hold at
            // most one respawn.
            Desk d = Spectator.PendingGhost;
            Spectator.PendingGhost = null;
            // Without a live desk in a running round, or with ghost watching turned off, the
            // normal bed respawn goes ahead.
            if (d == null || !d.Valid || d.Phase == Core.Phase.Idle || !Cfg.GhostWatch.Value)
                return true;
            Spectator.StartGhost(d);
            return false;
        }

        // --- fighters' bars stay up -------------------------------------------

        [HarmonyPostfix]
        [HarmonyPatch(typeof(EnemyHud), "TestShow")]
        static void ShowFighters(Character c, ref bool __result)
        {
            // Bars the game already shows are left alone; the other checks are cheap exits before
            // the standing lookup.
            if (__result || !Cfg.ShowFighterBars.Value || Desk.All.Count == 0 || c == null) return;
            Status s = Arena.Of(c);
            if (s.What != Standing.Fighting && s.What != Standing.Down) return;
            if (s.Desk == null) return;
            // Outside spectating, bars are forced only near the fighter's own desk.
            if (!Spectator.Active && !s.Desk.LocalNear()) return;
            __result = true;
        }

        /// <summary>
        /// Resetting the hover timer each update stops a fighter's bar from fading out; down
        /// fighters are not kept.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
        static void KeepBars(EnemyHud __instance)
        {
            if (!Cfg.ShowFighterBars.Value || Desk.All.Count == 0) return;
            foreach (KeyValuePair<Character, EnemyHud.HudData> kv in __instance.m_huds)
                if (Arena.Of(kv.Key).What == Standing.Fighting)
                    kv.Value.m_hoverTimer = 0f;
        }

        // --- nameplates in the combatants' colours -----------------------------

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "GetHoverName")]
        static void SideColour(Character __instance, ref string __result)
        {
            // PlainNames above zero means Plain is asking for the uncoloured name.
            if (Desk.All.Count == 0 || PlainNames > 0 || string.IsNullOrEmpty(__result)) return;
            Status s = Arena.Of(__instance);
            if (s.What != Standing.Fighting && s.What != Standing.Down) return;
            // Names are coloured only while the fighter's desk is running.
            if (!s.Desk.Running) return;
            __result = "<color=" + Desk.Hex(s.Side) + ">" + __result + "</color>";
        }

        /// <summary>The name as it stands without the side colour.</summary>
        public static string Plain(Character c)
        {
            // The counter rather than a flag allows nested calls; finally restores it even when
            // GetHoverName throws.
            PlainNames++;
            try { return c != null ? c.GetHoverName() : "?"; }
            finally { PlainNames--; }
        }
    }
}
