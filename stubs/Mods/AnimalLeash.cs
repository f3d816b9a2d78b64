// Stand-in for the Animal Leash mod (plugin zap.animalleash): a leash on every tameable animal.
// Shift+E ties it to the player or lets it go (E is still the tame's own use); while held, the
// leash leads the animal after its holder in its brain's turn (a prefix on AnimalAI.UpdateAI).
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Mods.AnimalLeash
{
    [BepInPlugin("zap.animalleash", "Animal Leash", "1.0.0")]
    public sealed class AnimalLeashPlugin : BaseUnityPlugin
    {
        Harmony _harmony;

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
            _harmony = new Harmony("zap.animalleash");
            _harmony.Patch(AccessTools.Method(typeof(AnimalAI), nameof(AnimalAI.UpdateAI)),
                prefix: new HarmonyMethod(typeof(global::AnimalLeash.Gameplay.Leash), nameof(global::AnimalLeash.Gameplay.Leash.Lead)));
        }

        void OnDestroy() => _harmony?.UnpatchSelf();
    }
}

namespace AnimalLeash.Gameplay
{
    public sealed class Leash : MonoBehaviour, Interactable
    {
        const float Length = 2f;
        Player _holder;

        /// <summary>Whether someone holds the animal on the leash.</summary>
        public bool Holds => _holder != null && !_holder.IsDead();

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player p)) return false;
            if (!alt) return GetComponent<Tameable>()?.Interact(user, hold, alt) ?? false;
            _holder = _holder == p ? null : p;
            p.Message(MessageHud.MessageType.Center, GetComponent<Character>().GetHoverName() + (Holds ? " is on the leash" : " is let off the leash"));
            return true;
        }

        /// <summary>In place of the animal's own brain while it is held: it is led after its holder.</summary>
        public static bool Lead(AnimalAI __instance, float dt, ref bool __result)
        {
            var leash = __instance.GetComponent<Leash>();
            if (leash == null || !leash.Holds) return true;
            float away = Utils.DistanceXZ(leash._holder.transform.position, __instance.transform.position);
            if (away > Length) __instance.MoveTo(dt, leash._holder.transform.position, Length, away > 4f * Length);
            else __instance.StopMoving();
            __result = true;
            return false;
        }
    }
}
