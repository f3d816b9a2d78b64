using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace BattleArena.Gameplay
{
    // Cluck Fighters' brain stands before her own combat code, so every fighter
    // thinks first and then chops: two of us pulling the chicken. She keeps him
    // while the match is on and lets him back when it is over.
    public static class CluckCompat
    {
        private static MethodInfo _combat, _pendingHit, _diveUpdate, _slowTick, _frenzy;
        private static FieldInfo _diveStart;

        public static void Patch(Harmony harmony)
        {
            var type = PluginType("zap.cluckfighters", "CluckFighters.Gameplay.Fighter");
            if (type == null) return;

            var think = AccessTools.Method(type, "Think", new Type[] { typeof(float) });
            _combat = AccessTools.Method(type, "Combat", new Type[] { typeof(float), typeof(Character), typeof(bool) });
            _pendingHit = AccessTools.Method(type, "UpdatePendingHit");
            _diveUpdate = AccessTools.Method(type, "DiveUpdate");
            _slowTick = AccessTools.Method(type, "SlowTick");
            _frenzy = AccessTools.Method(type, "UpdateFrenzy");
            _diveStart = AccessTools.Field(type, "_diveStart");

            if (think == null || _combat == null)
            {
                BattleArenaPlugin.Log.LogWarning("Cluck Fighters found, but not its brain: its fighters keep to their own rings.");
                return;
            }
            // Only Think and Combat are required; the other members are optional and skipped when
            // absent.
            harmony.Patch(think, prefix: new HarmonyMethod(typeof(CluckCompat), "ThinkPrefix") { priority = 800 });
            BattleArenaPlugin.Log.LogInfo("Cluck Fighters: fighters take part in arena fights.");
        }

        /// <summary>
        /// Returns null when the plugin is not loaded, has no instance, or the type cannot be
        /// found.
        /// </summary>
        public static Type PluginType(string guid, string typeName)
        {
            try
            {
                PluginInfo info;
                if (!Chainloader.PluginInfos.TryGetValue(guid, out info) || info.Instance == null) return null;
                return info.Instance.GetType().Assembly.GetType(typeName, false);
            }
            catch (Exception) { return null; }
        }

        private static bool ThinkPrefix(MonoBehaviour __instance, float dt, ref bool __result)
        {
            // With no desk and no banner anywhere, the cost is one list count.
            if (Desk.All.Count == 0 && Banner.All.Count == 0) return true;

            var me = __instance.GetComponent<Character>();
            var mine = Arena.Of(me);
            if (mine.What == Standing.Free) return true;

            try
            {
                var contender = Contender.Ensure(me);
                // Think's result is always set to true in arena modes, whatever branch follows, so
                // the caller sees a normal think.
                __result = true;                            // never her Think, whatever the mode

                if (mine.What != Standing.Fighting)
                {
                    contender.Think(dt, out _);
                    return false;
                }

                // Spreads the slow tick over frames: each fighter runs it once every 25 frames,
                // offset by its instance id so not all fighters tick together.
                if ((Time.frameCount + __instance.GetInstanceID()) % 25 == 0) _slowTick?.Invoke(__instance, null);
                _pendingHit?.Invoke(__instance, null);      // hens still answer a hit they have not finished taking
                // A dive start at or above zero means a dive is in progress; it is carried through
                // before any new decision is made.
                if (_diveStart != null && (float)_diveStart.GetValue(__instance) >= 0f)
                {
                    _diveUpdate?.Invoke(__instance, null);  // and finish a dive that was under way
                    return false;
                }

                bool blocking;
                contender.Think(dt, out blocking);

                var foe = Arena.NearestFoe(me);
                // With no foe left the fighter halts rather than drifting on its last order.
                if (foe == null) { me.GetBaseAI()?.StopMoving(); return false; }

                _frenzy?.Invoke(__instance, null);
                // Combat is called with the arena's nearest foe; the final true is passed on
                // unchanged.
                _combat.Invoke(__instance, new object[] { dt, foe, true });
                return false;
            }
            catch (Exception e)
            {
                BattleArenaPlugin.Log.LogWarning("Cluck Fighter in the arena: " + e.Message);
                return true;
            }
        }
    }
}
