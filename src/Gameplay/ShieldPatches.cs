using System.Collections.Generic;
using System.Linq;
using BattleArena.Core;
using HarmonyLib;
using UnityEngine;

namespace BattleArena.Gameplay
{
    /// <summary>Lit shields shelter built pieces, stop missiles and keep fighters inside their ring.</summary>
    [HarmonyPatch]
    public static class ShieldPatches
    {
        public static int Stopped;

        /// <summary>A lit core is a shelter. Nothing built is hurt inside its dome.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
        private static bool DomeShelters(WearNTear __instance, HitData hit)
        {
            // Returns true to let vanilla damage run; false swallows the hit.
            if (hit == null || ShieldNet.Cores.Count == 0) return true;
            DomeCore dome = ShieldNet.DomeAt(__instance.transform.position);
            if (dome == null) return true;
            float total = hit.GetTotalDamage();
            // Zero damage passes through and drains nothing.
            if (total <= 0f) return true;
            // The dome takes the full damage as drain instead of the piece.
            ShieldNet.Drain(new Component[] { dome }, total);
            // With no hit point the effect is drawn at the piece itself.
            Visual.ShieldLook.Hit(hit.m_point != Vector3.zero ? hit.m_point : __instance.transform.position);
            return false;
        }

        /// <summary>A missile that crosses a lit dome or ring stops where it is; its damage drains the shield it met.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.FixedUpdate))]
        private static void StopMissiles(Projectile __instance)
        {
            // Only the missile's owner stops it, so each missile is handled once.
            if (ShieldNet.Generators.Count == 0 || __instance.m_didHit || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
            try
            {
                Vector3 pos = __instance.transform.position, from = __instance.m_startPoint;
                foreach (DomeCore d in ShieldNet.Cores)
                    if (d != null && d.Active && !d.Contains(from) && d.Contains(pos))
                    { Stop(__instance, new Component[] { d }); return; }
                foreach (Desk d in ShieldNet.RingsUp())
                {
                    RingShape rs = RingShape.Of(d);
                    // A ring stops a missile that has crossed its edge in either direction since
                    // launch.
                    if (rs.Contains(from) == rs.Contains(pos)) continue;
                    Stop(__instance, ShieldNet.RingConnectors(d).ToList<Component>());
                    return;
                }
            }
            catch (System.Exception e) { BattleArenaPlugin.Log.LogWarning("Shield and missile: " + e.Message); }
        }

        private static void Stop(Projectile p, IEnumerable<Component> connectors)
        {
            Vector3 place = p.transform.position;
            float hit = p.m_damage.GetTotalDamage();
            // OnHit runs first so the missile's own hit effects play before it is removed.
            p.OnHit(null, place, false, -p.transform.forward);
            if (p != null && p.m_nview != null && p.m_nview.IsValid()) ZNetScene.instance.Destroy(p.gameObject);
            Stopped++;
            // Each stop drains at least 10, however weak the missile.
            ShieldNet.Drain(connectors, Mathf.Max(10f, hit));
            Visual.ShieldLook.Hit(place);
        }

        // the round each fighter was last seen inside the ring in
        private static readonly Dictionary<Character, int> Entered = new Dictionary<Character, int>();

        private static void Nudge(Character c, Vector3 by)
        {
            Vector3 at = c.transform.position + by;
            // Both body and transform are moved so physics does not pull the character back.
            c.m_body.position = at;
            c.transform.position = at;
        }

        /// <summary>Keeps a round's fighters inside their ring and under its top, and pushes free walkers out.</summary>
        public static void Contain(Character c, Status s)
        {
            if (c == null || c.m_body == null || ShieldNet.Generators.Count == 0) return;
            // Dead characters are pruned only once the map passes 256 entries.
            if (Entered.Count > 256)
                foreach (Character k in Entered.Keys.Where(k => k == null).ToList()) Entered.Remove(k);
            foreach (Desk d in ShieldNet.RingsUp())
            {
                RingShape rs = RingShape.Of(d);
                Vector3 p = c.transform.position;
                bool fighting = (s.What == Standing.Fighting || s.What == Standing.Down) && s.Desk == d;
                bool inside = rs.InPolygon(new Vector2(p.x, p.z));
                // Push speed is 4.5 per second, scaled by frame time.
                float step = 4.5f * Time.deltaTime;

                if (fighting)
                {
                    // held inside once entered this round
                    if (inside) Entered[c] = d.RoundKey;
                    else if (Entered.TryGetValue(c, out int r) && r == d.RoundKey) Nudge(c, rs.Inward(p) * step);
                    // and kept under the top
                    if (p.y > rs.Top - 1f) Nudge(c, Vector3.down * Mathf.Min(step * 2f, p.y - (rs.Top - 1.5f)));
                    continue;
                }
                // a free walker inside the ring, within its height, is pushed out; ghosts pass
                if (s.What != Standing.Free || !inside || p.y >= rs.Top || p.y <= rs.Base - 3f) continue;
                if (c is Player player && player.InGhostMode()) continue;
                Nudge(c, -rs.Inward(p) * step);
            }
        }
    }
}
