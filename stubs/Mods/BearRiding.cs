// Stand-in for the Bear Riding mod: a bear cub's growth, which the arena feeds through the RPC
// BR_Xp; the owner counts it in the cub's ZDO (br_xp).
using BepInEx;
using UnityEngine;

namespace Mods.BearRiding
{
    [BepInPlugin("stub.bearriding", "Bear Riding", "1.0.0")]
    public sealed class BearRidingPlugin : BaseUnityPlugin
    {
        void Awake() => GameHost.Prefab("Bjorn_cub").AddComponent<global::BearRiding.Gameplay.Bearborn>();
    }
}

namespace BearRiding.Gameplay
{
    public sealed class Bearborn : MonoBehaviour
    {
        static readonly int XpKey = "br_xp".GetStableHashCode();

        void Awake()
        {
            var nview = GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            nview.Register<float>("BR_Xp", (sender, xp) => global::Mods.ModXp.Add(nview, XpKey, xp));
        }
    }
}
