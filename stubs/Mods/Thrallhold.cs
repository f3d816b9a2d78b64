// Stand-in for the Thrallhold mod: its thrall, TH_Thrall, a skeleton that E binds to the player
// as its master (E again sets it free); its own brain, the game's, follows the master and
// fights his foes.
using BepInEx;
using UnityEngine;

namespace Mods.Thrallhold
{
    [BepInPlugin("stub.thrallhold", "Thrallhold", "1.0.0")]
    public sealed class ThrallholdPlugin : BaseUnityPlugin
    {
        void Awake() => ModPrefabs.Copy("Skeleton_Friendly", "TH_Thrall").AddComponent<global::Thrallhold.Gameplay.Thrall>();
    }
}

namespace Thrallhold.Gameplay
{
    public sealed class Thrall : MonoBehaviour, Interactable
    {
        MonsterAI _ai;

        void Awake() => _ai = GetComponent<MonsterAI>();

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player p) || _ai == null) return false;
            bool bound = _ai.GetFollowTarget() == p.gameObject;
            _ai.SetFollowTarget(bound ? null : p.gameObject);
            p.Message(MessageHud.MessageType.Center, GetComponent<Character>().GetHoverName() + (bound ? " is set free" : " serves " + p.GetPlayerName()));
            return true;
        }
    }
}
