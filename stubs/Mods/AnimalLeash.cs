// Stand-in for the Animal Leash mod (plugin zap.animalleash): a leash on every tameable animal.
// Shift+E ties it to the player or lets it go (E is still the tame's own use); while held, the
// animal is led after its holder.
using BepInEx;
using UnityEngine;

namespace Mods.AnimalLeash
{
    [BepInPlugin("zap.animalleash", "Animal Leash", "1.0.0")]
    public sealed class AnimalLeashPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            foreach (var prefab in GameHost.Prefabs.ToArray())
            {
                if (prefab.GetComponent<AnimalAI>() == null || prefab.GetComponent<Tameable>() == null) continue;
                // The leash is the animal's first use, so it is put before the tame's.
                Object.DestroyImmediate(prefab.GetComponent<Tameable>());
                prefab.AddComponent<global::AnimalLeash.Gameplay.Leash>();
                prefab.AddComponent<Tameable>();
            }
        }
    }
}

namespace AnimalLeash.Gameplay
{
    public sealed class Leash : MonoBehaviour, Interactable
    {
        const float Length = 2f;
        Player _holder;
        BaseAI _ai;
        ZNetView _nview;

        /// <summary>Whether someone holds the animal on the leash.</summary>
        public bool Holds => _holder != null && !_holder.IsDead();

        void Awake() { _ai = GetComponent<BaseAI>(); _nview = GetComponent<ZNetView>(); }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player p)) return false;
            if (!alt) return GetComponent<Tameable>()?.Interact(user, hold, alt) ?? false;
            _holder = _holder == p ? null : p;
            p.Message(MessageHud.MessageType.Center, GetComponent<Character>().GetHoverName() + (Holds ? " is on the leash" : " is let off the leash"));
            return true;
        }

        // Runs after the animal's brain, so the leash has the last word on where it goes.
        void FixedUpdate()
        {
            if (!Holds || _ai == null || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            float away = Utils.DistanceXZ(_holder.transform.position, transform.position);
            if (away > Length) _ai.MoveTo(Time.fixedDeltaTime, _holder.transform.position, Length, away > 4f * Length);
            else _ai.StopMoving();
        }
    }
}
