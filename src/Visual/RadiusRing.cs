using System.Collections.Generic;
using BattleArena.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace BattleArena.Visual
{
    // A ring drawn on the ground around its owner on demand, made from a copy of the
    // workbench's area marker. It hides itself once its show time has run out.
    public class RadiusRing : MonoBehaviour
    {
        /// <summary>
        /// Show's default duration, so a ring shown on hover vanishes half a second after the hover
        /// stops being renewed.
        /// </summary>
        public const float HoverSeconds = 0.5f;
        public const float HoldSeconds = 0.2f;

        private const string TemplatePrefab = "piece_workbench";

        private static CircleProjector _template;
        private static float _perMeter = 0.6f;
        private static bool _warned;

        private CircleProjector _proj;
        private float _hideAt;
        private int _childCount = -1;

        public bool Visible => _proj != null && _proj.gameObject.activeSelf;

        public float Radius => _proj != null ? _proj.m_radius : 0;

        public int SegmentCount => _proj != null ? _proj.m_nrOfSegments : 0;

        public static float PerMeter => _perMeter;

        public static RadiusRing Attach(GameObject owner)
        {
            // Returns null on a headless server or for a missing owner, so callers must handle a
            // null ring.
            if (owner == null || Jotunn.Managers.GUIManager.IsHeadless()) return null;
            CircleProjector from = Template();
            if (from == null) return null;

            GameObject root = new GameObject("BA_RadiusRing");
            root.transform.SetParent(owner.transform, false);

            GameObject child = new GameObject("marker");
            // The child starts inactive so the projector's Awake runs only on first activation,
            // after the fields below have been copied in.
            child.SetActive(false);                          // Awake must read settable fields
            child.transform.SetParent(root.transform, false);
            CircleProjector proj = child.AddComponent<CircleProjector>();
            proj.m_prefab = from.m_prefab;
            proj.m_mask = from.m_mask;
            proj.m_speed = from.m_speed;
            proj.m_turns = 1;
            proj.m_start = 0;
            proj.m_sliceLines = false;                       // no radial spokes: we are drawing a ring
            proj.m_radius = 10f;
            // Segment count is computed for the starting 10 metre radius so the density matches
            // the template before the first Show.
            proj.m_nrOfSegments = RingRules.SegmentCount(10f, _perMeter);

            RadiusRing ring = root.AddComponent<RadiusRing>();
            ring._proj = proj;
            return ring;
        }

        // The workbench's area marker is the template. Its segments per metre come from
        // the marker's segment count over the station's build range.
        private static CircleProjector Template()
        {
            // The template and the per-metre density are resolved once and cached for every ring.
            if (_template != null) return _template;

            GameObject source = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(TemplatePrefab) : null;
            if (source == null)
            {
                // Before the scene is up, ask Jotunn's prefab cache.
                source = Jotunn.Managers.PrefabManager.Instance.GetPrefab(TemplatePrefab);
            }
            CraftingStation station = source != null ? source.GetComponent<CraftingStation>() : null;
            CircleProjector from = station != null && station.m_areaMarker != null
                ? station.m_areaMarker.GetComponent<CircleProjector>() : null;
            if (from == null && source != null) from = source.GetComponentInChildren<CircleProjector>(true);
            if (from == null || from.m_prefab == null)
            {
                // The warning is logged once; every later call still returns null without logging.
                if (!_warned) BattleArenaPlugin.Log.LogWarning("Radius ring: no workbench area marker found; rooms are not drawn.");
                _warned = true;
                return null;
            }

            // Falls back to the marker's own radius when there is no station or its build range is
            // not positive, so the density division always has a usable range.
            float rangeBuild = station != null && station.m_rangeBuild > 0 ? station.m_rangeBuild : from.m_radius;
            _perMeter = RingRules.PerMeter(from.m_nrOfSegments, rangeBuild);
            _template = from;
            return _template;
        }

        public void Show(float radius, float seconds = HoverSeconds)
        {
            if (_proj == null) return;
            SetRadius(radius);
            // Each call pushes the hide time forward, so repeated Show calls keep the ring up and
            // it hides only once they stop.
            _hideAt = Time.time + seconds;
            if (!_proj.gameObject.activeSelf) _proj.gameObject.SetActive(true);
        }

        public void Hide()
        {
            _hideAt = 0;
            if (_proj != null && _proj.gameObject.activeSelf) _proj.gameObject.SetActive(false);
        }

        private void SetRadius(float radius)
        {
            float drawn = RingRules.DrawRadius(radius);
            _proj.m_radius = drawn;
            _proj.m_nrOfSegments = RingRules.SegmentCount(drawn, _perMeter);
        }

        private void Update()
        {
            if (_proj == null || !_proj.gameObject.activeSelf) return;
            // Update only hides the ring; it never shows it again, so visibility is driven
            // entirely by Show.
            if (Time.time >= _hideAt) Hide();
        }

        // The projector spawns its segments as children; whenever their number changes,
        // any colliders they carry are switched off so they do not catch hover raycasts.
        private void LateUpdate()
        {
            if (_proj == null || !_proj.gameObject.activeSelf) return;
            int children = _proj.transform.childCount;
            // The collider sweep runs only when the segment count changes, not every frame.
            if (children == _childCount) return;
            _childCount = children;
            // Includes inactive children so segments spawned disabled are covered too.
            foreach (Collider collider in _proj.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        }

        // World positions of the drawn segments.
        public List<Vector3> SegmentPositions()
        {
            List<Vector3> points = new List<Vector3>();
            if (_proj == null) return points;
            foreach (Transform t in _proj.transform) points.Add(t.position);
            return points;
        }
    }
}
