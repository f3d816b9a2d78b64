using BattleArena.Visual;
using HarmonyLib;
using UnityEngine;
namespace BattleArena.Gameplay
{
    /// <summary>
    /// The stake that gives the ground around it its size, shows that size with a ring,
    /// and can level the ground to it.
    /// </summary>
    public class GroundStake : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// The radius cycles through these in order and wraps from the largest to the smallest.
        /// </summary>
        public static readonly float[] Radii = { 8f, 12f, 16f, 24f, 32f };
        private static readonly int RadiusKey = StringExtensionMethods.GetStableHashCode("ba_ground_radius");

        private ZNetView _nview;
        private RadiusRing _ring;

        private void Awake() => _nview = GetComponent<ZNetView>();
        private void Start() => _ring = RadiusRing.Attach(gameObject);

        public float Radius => _nview != null && _nview.IsValid()
            ? _nview.GetZDO().GetFloat(RadiusKey, Radii[1]) : Radii[1];

        private void Update()
        {
            if (_ring != null && Visual.Rooms.ShowMarks)
                _ring.Show(Radius, 0.2f);
        }

        public string GetHoverName() => Lang.T("ba_ground");
        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            if (_nview == null || !_nview.IsValid()) return "";
            if (_ring != null) _ring.Show(Radius, 0.5f);
            return Localization.instance.Localize(
                Lang.T("ba_ground") + "\n" +
                Lang.T("ba_ground_radius", Radius.ToString("0")) + "\n" +
                "[<color=yellow><b>$KEY_Use</b></color>] " + Lang.T("ba_key_radius") + "\n" +
                "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + Lang.T("ba_key_level"));
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player) || _nview == null || !_nview.IsValid()) return false;
            // Returning true without a change stops the press when the player lacks access to a
            // ward here.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;

            if (alt)
            {
                // Settle the ground to this ring.
                Level(transform.position, Radius);
                user.Message(MessageHud.MessageType.Center,
                    Lang.T("ba_msg_levelled", Radius.ToString("0")));
                return true;
            }

            // The next larger size is picked, e.g. 16 moves to 24, and 32 finds none and wraps to
            // 8.
            int i = System.Array.FindIndex(Radii, r => r > Radius + 0.01f);
            float next = i < 0 ? Radii[0] : Radii[i];
            // The writer claims ownership first, so the ZDO change is its own.
            _nview.ClaimOwnership();
            _nview.GetZDO().Set(RadiusKey, next);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        // --------------------------------------------------------------------
        // Fitting the ground: two terrain ops for each size. The first levels the
        // ground and paints it cleared, the second smooths the edge around it.
        // --------------------------------------------------------------------

        private static readonly System.Collections.Generic.Dictionary<float, (TerrainOp level, TerrainOp smooth)> Ops
            = new System.Collections.Generic.Dictionary<float, (TerrainOp, TerrainOp)>();

        /// <summary>
        /// Registers the ops with the ObjectDB under their objects' names, so they can be
        /// found by hash like the game's own.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.UpdateRegisters))]
        private static class RegisterOps
        {
            private static void Postfix(ObjectDB __instance)
            {
                if (__instance == null) return;
                foreach (var pair in Ops.Values)
                {
                    var level = pair.level;
                    var smooth = pair.smooth;
                    // Registered again each time the ObjectDB refreshes its registers, so the ops
                    // stay findable by hash.
                    __instance.m_terrainOpsByHash[StringExtensionMethods.GetStableHashCode(level.gameObject.name)] = level;
                    __instance.m_terrainOpsByHash[StringExtensionMethods.GetStableHashCode(smooth.gameObject.name)] = smooth;
                }
            }
        }

        /// <summary>
        /// The two ops at each of the ground's sizes.
        /// </summary>
        public static void CreateOps()
        {
            foreach (var r in Radii)
            {
                var level = NewOp("ba_level_" + r.ToString("0"));
                var ls = level.m_settings;
                ls.m_level = true;
                // Levelling reaches 1 m past the ring and painting 0.5 m past it, e.g. 13 m and
                // 12.5 m for a 12 m ring.
                ls.m_levelRadius = r + 1f;
                ls.m_paintCleared = true;
                ls.m_paintType = TerrainModifier.PaintType.Dirt;
                ls.m_paintRadius = r + 0.5f;
                ls.m_paintStrength = 1f;
                ls.m_paintExp = 0.25f;

                var smooth = NewOp("ba_smooth_" + r.ToString("0"));
                var ss = smooth.m_settings;
                ss.m_smooth = true;
                // The smoothing reaches 4 m beyond the ring, blending the levelled floor into the
                // ground around it.
                ss.m_smoothRadius = r + 4f;
                ss.m_smoothPower = 2.2f;

                // These ops are keyed by the exact radius floats, and Level finds only these.
                Ops[r] = (level, smooth);
            }
        }

        private static TerrainOp NewOp(string name)
        {
            var go = new GameObject(name);
            // Inactive, so the template never applies where it was created.
            go.SetActive(false);   // The template waits to be instanced.
            // It is kept through scene loads because ObjectDB and Spawn refer to it later.
            Object.DontDestroyOnLoad(go);
            var op = go.AddComponent<TerrainOp>();
            // Every switch is written off explicitly before the op's own settings are set.
            var s = op.m_settings;
            s.m_levelOffset = 0f;
            s.m_level = false;
            s.m_square = false;
            s.m_raise = false;
            s.m_smooth = false;
            s.m_paintCleared = false;
            s.m_paintHeightCheck = false;
            return op;
        }

        /// <summary>
        /// Settle the ground: the level first, the smooth after it, once the terrain the
        /// level changes has regenerated.
        /// </summary>
        public static void Level(Vector3 at, float radius)
        {
            // A radius not in the list does nothing.
            if (!Ops.TryGetValue(radius, out var pair)) return;
            if (ZoneSystem.instance == null) return;
            BattleArenaPlugin.Instance.StartCoroutine(LevelSoon(at, pair.level, pair.smooth));
        }

        private static System.Collections.IEnumerator LevelSoon(Vector3 at,
            TerrainOp level, TerrainOp smooth)
        {
            // Every terrain comp over the ring, and the whole ring is waited on - the smooth
            // has to read a finished neighbourhood.
            var maps = new System.Collections.Generic.List<Heightmap>();
            var comps = new System.Collections.Generic.List<TerrainComp>();
            try
            {
                // The search uses the smooth's radius, the wider of the two ops.
                Heightmap.FindHeightmap(at, smooth.GetRadius(), maps);
                foreach (var m in maps) comps.Add(m.GetAndCreateTerrainCompiler());
            }
            catch (System.Exception e)
            {
                BattleArenaPlugin.Log.LogWarning("Could not prepare the ground: " + e.Message);
                yield break;
            }

            float until = Time.time + 10f;
            // Waits for terrain comps owned here to initialise, giving up after 10 s.
            while (Time.time < until && comps.Exists(c =>
                c != null && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner() && !c.m_initialized))
                yield return null;
            // One extra frame lets the just-initialised comps settle before the op lands.
            yield return null;

            Spawn(level, at);
            // The smooth waits out the level's regeneration: it reads the neighbourhood,
            // and must read the level rather than the ground as it was before it.
            yield return new WaitForSeconds(1.5f);
            Spawn(smooth, at);
        }

        /// <summary>
        /// An op is an ordinary one-shot object, instanced where it applies. (It has no
        /// ZNetView, so Object.Instantiate rather than ZNetScene.Instantiate.)
        /// </summary>
        private static void Spawn(TerrainOp template, Vector3 at)
        {
            try
            {
                var go = Object.Instantiate(template.gameObject, at, Quaternion.identity);
                // The clone keeps the template's name, since the ops are registered under that
                // name's hash.
                go.name = template.gameObject.name;
                go.SetActive(true);
            }
            catch (System.Exception e) { BattleArenaPlugin.Log.LogWarning("Terrain op failed: " + e.Message); }
        }
    }
}
