/*
 * Puts a flat coloured ring on the floor under a contender while it matters. `Attach` adds the
 * component to the contender's own object, except on a headless instance. Each `LateUpdate` shows
 * the ring for a fighter, or for a calm contender during the countdown who holds an entry on the
 * desk, and hides it otherwise. The ring child is built on first show and only hidden after that,
 * never destroyed.
 */
using BattleArena.Gameplay;
using UnityEngine;

namespace BattleArena.Visual
{
    // A ring on the floor under each fighter, in the colour of its side.
    public sealed class SideRing : MonoBehaviour
    {
        /// <summary>
        /// One mesh shared by every ring, built on first use.
        /// </summary>
        private static Mesh _mesh;

        private Contender _contender;
        private Transform _ring;
        private MeshRenderer _renderer;
        /// <summary>
        /// No side holds this value, so the first shown frame always sets the material; after that
        /// it changes only when the side does.
        /// </summary>
        private int _side = int.MinValue;

        public static void Attach(Contender contender)
        {
            if (contender == null || Jotunn.Managers.GUIManager.IsHeadless())
            {
                return;
            }
            contender.gameObject.AddComponent<SideRing>()._contender = contender;
        }

        private static Mesh RingMesh()
        {
            if (_mesh != null)
            {
                return _mesh;
            }
            MeshBuilder b = new MeshBuilder();
            MeshKit.Torus(b, Vector3.zero, Quaternion.identity, 1f, 0.035f, 40, 5, 1f, 1f);
            _mesh = b.ToMesh("ba_side_ring");
            return _mesh;
        }

        private void Build()
        {
            GameObject ring = new GameObject("ba_side_ring");
            ring.transform.SetParent(transform, false);
            ring.AddComponent<MeshFilter>().sharedMesh = RingMesh();
            _renderer = ring.AddComponent<MeshRenderer>();
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            _ring = ring.transform;
        }

        private void LateUpdate()
        {
            if (_contender == null || !_contender.Valid)
            {
                return;
            }
            Status st = _contender.Status;
            bool show = Cfg.ShowSideRings.Value && st.Desk != null && (st.What == Standing.Fighting
                || (st.What == Standing.Calm && st.Desk.Phase == Core.Phase.Countdown && st.Desk.TryEntry(_contender.NView.GetZDO().m_uid, out _)));
            if (!show)
            {
                if (_ring != null && _ring.gameObject.activeSelf) _ring.gameObject.SetActive(false);
                return;
            }
            // Build sets `_ring` and `_renderer` together, so the lines below can rely on both.
            if (_ring == null) Build();
            if (!_ring.gameObject.activeSelf) _ring.gameObject.SetActive(true);
            if (st.Side != _side)
            {
                _side = st.Side;
                _renderer.sharedMaterial = Mats.Ring(Desk.ColorOf(_side));
            }
            float radius = _contender.Character.GetRadius() + 0.2f;
            _ring.position = transform.position + Vector3.up * 0.06f;
            // Identity rotation keeps the ring flat however the fighter turns.
            _ring.rotation = Quaternion.identity;
            Vector3 s = transform.lossyScale;   // the mesh is unit radius; undo the parent's scale
            // For example, a character radius of 0.5 gives 0.7, and a parent scale of 2 gives a
            // local x of 0.35, so the ring is still 0.7 in the world. The 0.01 floor stops a zero
            // scale from dividing by zero.
            _ring.localScale = new Vector3(radius / Mathf.Max(0.01f, s.x), 1f / Mathf.Max(0.01f, s.y), radius / Mathf.Max(0.01f, s.z));
        }
    }
}
