// Stand-in helpers for the other mods' stand-ins in this folder: a mod's own creature is a copy of
// one of the game's, kept inactive under the mods' library like the game's own prefabs; a mod's
// experience is counted in its creature's ZDO.
using UnityEngine;

namespace Mods
{
    static class ModPrefabs
    {
        static GameObject _library;

        /// <summary>A copy of the game's prefab under the mod's name, in the game's prefab list.</summary>
        public static GameObject Copy(string from, string name)
        {
            if (_library == null) { _library = new GameObject("_ModPrefabs"); _library.SetActive(false); }
            var original = GameHost.Prefab(from);
            // Copied while inactive, so nothing of the copy wakes before it is a prefab.
            original.SetActive(false);
            var copy = Object.Instantiate(original);
            original.SetActive(true);
            copy.name = name;
            copy.transform.SetParent(_library.transform, false);
            copy.SetActive(true);
            GameHost.AddPrefab(copy);
            return copy;
        }
    }

    static class ModXp
    {
        /// <summary>Adds to the count under that key, on the creature's owner.</summary>
        public static void Add(ZNetView nview, int key, float xp)
        {
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            nview.GetZDO().Set(key, nview.GetZDO().GetFloat(key, 0f) + xp);
        }
    }
}
