// Stand-in for the Wolfborn mod: its companion wolf, Wolfborn1, which takes its experience
// (AddXP) and cannot die: a blow that would kill it leaves it at 1 hp, put out (skipped as a
// target) until it is healed above 15 %.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Mods.Wolfborn
{
    [BepInPlugin("stub.wolfborn", "Wolfborn", "1.0.0")]
    public sealed class WolfbornPlugin : BaseUnityPlugin
    {
        Harmony _harmony;

        void Awake()
        {
            ModPrefabs.Copy("Wolf", "Wolfborn1").AddComponent<global::Wolfborn.WolfbornCompanion>();
            _harmony = new Harmony("stub.wolfborn");
            _harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.RPC_Damage)),
                prefix: new HarmonyMethod(typeof(global::Wolfborn.WolfbornCompanion), nameof(global::Wolfborn.WolfbornCompanion.KeepAlive)));
        }

        void OnDestroy() => _harmony?.UnpatchSelf();
    }
}

namespace Wolfborn
{
    public sealed class WolfbornCompanion : MonoBehaviour
    {
        static readonly int XpKey = "wb_xp".GetStableHashCode();
        Character _me;

        void Awake() => _me = GetComponent<Character>();

        public void AddXP(float xp) => global::Mods.ModXp.Add(_me.m_nview, XpKey, xp);

        void Update() { if (_me.m_aiSkipTarget && _me.GetHealthPercentage() > 0.15f) _me.m_aiSkipTarget = false; }

        /// <summary>Before a blow lands that goes through: one that would kill is cut to leave 1 hp, and puts it out.</summary>
        internal static void KeepAlive(Character __instance, HitData hit, bool __runOriginal)
        {
            if (!__runOriginal || hit == null || __instance.GetComponent<WolfbornCompanion>() == null) return;
            float health = __instance.GetHealth(), dmg = hit.GetTotalDamage();
            if (dmg <= 0f || health - dmg >= 1f) return;
            float keep = Mathf.Max(0f, health - 1f) / dmg;
            var d = hit.m_damage;
            d.m_blunt *= keep; d.m_slash *= keep; d.m_pierce *= keep; d.m_fire *= keep;
            d.m_frost *= keep; d.m_poison *= keep; d.m_spirit *= keep; d.m_lightning *= keep;
            hit.m_damage = d;
            __instance.m_aiSkipTarget = true;
        }
    }
}
