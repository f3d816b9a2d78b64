// Stand-in for the Pig Riding mod: a boar's growth, which the arena feeds through the RPC PR_Xp;
// the owner counts it in the boar's ZDO (pr_xp).
using BepInEx;
using UnityEngine;

namespace Mods.PigRiding
{
    [BepInPlugin("stub.pigriding", "Pig Riding", "1.0.0")]
    public sealed class PigRidingPlugin : BaseUnityPlugin
    {
        void Awake() => GameHost.Prefab("Boar").AddComponent<global::PigRiding.Gameplay.BoarGrowth>();
    }
}

namespace PigRiding.Gameplay
{
    public sealed class BoarGrowth : MonoBehaviour
    {
        static readonly int XpKey = "pr_xp".GetStableHashCode();

        void Awake()
        {
            var nview = GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            nview.Register<float>("PR_Xp", (sender, xp) => global::Mods.ModXp.Add(nview, XpKey, xp));
        }
    }
}
