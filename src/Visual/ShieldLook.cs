using System.Collections.Generic;
using System.Linq;
using BattleArena.Core;
using BattleArena.Gameplay;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace BattleArena.Visual
{
    // The shared look of the arena's shields: a translucent material for their surfaces
    // and a short memory of recent hits that makes nearby surfaces flash.
    public static class ShieldLook
    {
        private static Material _base;
        /// <summary>
        /// Hit position and the time it happened; only the newest 20 hits are kept.
        /// </summary>
        private static readonly List<(Vector3 at, float t)> Hits = new List<(Vector3, float)>();

        // A fresh instance per surface, so one fading out does not write its colour onto
        // its neighbours through a shared instance.
        public static Material NewMaterial(Color tint)
        {
            if (_base == null)
            {
                Shader sh = Shader.Find("Sprites/Default");
                // Returns null when the shader cannot be found, and the callers then skip building
                // their surfaces.
                if (sh == null) return null;
                // One base material is made lazily and shared as the copy source; every surface
                // gets its own instance of it.
                _base = new Material(sh) { name = "BA_shield", hideFlags = HideFlags.DontUnloadUnusedAsset };
                Texture2D t = Mats.LoadTexture("shield_d.png");
                if (t != null) _base.mainTexture = t;
            }
            return new Material(_base) { color = tint };
        }

        public static void Hit(Vector3 at)
        {
            Hits.Add((at, Time.time));
            while (Hits.Count > 20) Hits.RemoveAt(0);
            Sfx.Play(Sound.Knock, at);
        }

        // Brightest recent impact near a point, 1 fresh to 0 at 0.6 seconds.
        public static float Flash(Vector3 center, float radius)
        {
            float a = 0;
            foreach (var h in Hits)
            {
                float age = Time.time - h.t;
                // Hits count up to 6 metres beyond the radius, so strikes on a surface's outer
                // edge still light it.
                if (age >= 0.6f || Vector3.Distance(h.at, center) >= radius + 6f) continue;
                // Linear fade: a hit 0.3 seconds old gives 0.5.
                a = Mathf.Max(a, 1 - age / 0.6f);
            }
            return a;
        }
    }

    // A dome core's shield, drawn as a translucent hemisphere on the core's own object:
    // faint while only marked, brighter with charge while active, and flashing on hits.
    public class DomeLook : MonoBehaviour
    {
        private DomeCore _core;
        private GameObject _dome;
        private Material _mat;
        private float _shownRadius = -1;
        private static Mesh _mesh;

        private void Start() => _core = GetComponent<DomeCore>();

        private void Update()
        {
            if (_core == null || !_core.Valid || Jotunn.Managers.GUIManager.IsHeadless()) return;
            // An inactive core shows only while marks are shown and it is switched on.
            bool show = _core.Active || Rooms.ShowMarks && _core.On;
            if (!show)
            {
                if (_dome != null && _dome.activeSelf) _dome.SetActive(false);
                return;
            }
            if (_dome == null) Build();
            if (_dome == null) return;
            if (!_dome.activeSelf) _dome.SetActive(true);

            float r = _core.Radius;
            // Rescales only when the radius moves by more than a centimetre, so the transform is
            // not rewritten every frame.
            if (Mathf.Abs(r - _shownRadius) > 0.01f) { _shownRadius = r; _dome.transform.localScale = Vector3.one * r; }

            // Fuel-lit, and brighter for a moment where it was struck.
            float fuel = Mathf.Clamp01(_core.Charge / Mathf.Max(1f, Cfg.FuelPerGenerator.Value * Mathf.Max(1, ShieldNet.Count(_core))));
            float holding = _core.Active
                ? 0.10f + 0.10f * fuel
                : 0.05f;
            float a = holding + 0.35f * ShieldLook.Flash(transform.position, r);
            _mat.color = new Color(0.45f, 0.85f, 1f, a);
        }

        private void Build()
        {
            _mat = ShieldLook.NewMaterial(new Color(0.45f, 0.85f, 1f, 0.15f));
            if (_mat == null) return;
            _dome = new GameObject("ba_dome");
            _dome.transform.SetParent(transform, false);
            _dome.AddComponent<MeshFilter>().sharedMesh = DomeMesh();
            Renderer r = _dome.AddComponent<MeshRenderer>();
            r.sharedMaterial = _mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        // One dome at unit radius, a quarter circle lathed around the vertical; each
        // instance scales it to its radius.
        private static Mesh DomeMesh()
        {
            if (_mesh != null) return _mesh;
            MeshBuilder b = new MeshBuilder();
            List<Vector2> half = new List<Vector2>();
            for (int k = 0; k <= 16; k++)
            {
                float phi = (k / 16f) * Mathf.PI / 2f;
                half.Add(new Vector2(Mathf.Cos(phi), Mathf.Sin(phi)));
            }
            // A near-zero final point closes the top of the dome at the axis.
            half.Add(new Vector2(0.0001f, 1f));
            MeshKit.Lathe(b, half, 64, 24f, 5f);
            _mesh = b.ToMesh("ba_dome");
            return _mesh;
        }
    }

    // A desk's ring boundary, drawn as a translucent wall along the ring's outline:
    // brighter while the ring's shield is up, faint while marks are shown and the ring
    // has generators, and flashing on hits.
    public class RingLook : MonoBehaviour
    {
        public static GameObject Wall;

        private Desk _desk;
        private GameObject _wall;
        private Material _mat;
        private RingShape _built;

        private void Start() => _desk = GetComponent<Desk>();

        private void Update()
        {
            if (_desk == null || !_desk.Valid || Jotunn.Managers.GUIManager.IsHeadless()) return;
            RingShape shape = RingShape.Of(_desk);
            bool shielded = ShieldNet.RingUp(_desk);
            // Without a raised shield, the wall shows only as a mark around a valid ring
            // that has generators of its own.
            bool outlined = Rooms.ShowMarks && shape.Valid && ShieldNet.RingGenerators(_desk) > 0;
            if (!shielded && !outlined)
            {
                if (_wall != null && _wall.activeSelf) _wall.SetActive(false);
                return;
            }
            // The wall mesh is rebuilt only when the ring's shape changes, using value comparison
            // of the shapes.
            if (_wall == null || _built != shape) Build(shape);
            if (_wall == null) return;
            if (!_wall.activeSelf) _wall.SetActive(true);

            Vector3 mid = new Vector3(shape.Center.x, shape.Base, shape.Center.y);
            // Hits within about 36 metres of the ring's centre make the wall flash, because Flash
            // adds its 6 metre margin to this 30.
            float a = (shielded ? 0.28f : 0.08f) + 0.35f * ShieldLook.Flash(mid, 30f);
            _mat.color = new Color(1f, 0.82f, 0.45f, a);
        }

        private void Build(RingShape shape)
        {
            _built = shape;
            if (_mat == null) _mat = ShieldLook.NewMaterial(new Color(1f, 0.82f, 0.45f, 0.14f));
            if (_mat == null) return;

            if (_wall == null)
            {
                _wall = new GameObject("ba_ring_shield");
                // The static field holds the most recently built wall, so with several desks it
                // points at only one of them.
                Wall = _wall;
                _wall.AddComponent<MeshFilter>();
                Renderer r = _wall.AddComponent<MeshRenderer>();
                r.sharedMaterial = _mat;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
            }

            MeshBuilder mb = new MeshBuilder();
            // The wall runs from 1 metre below the base up to the top, so its height is the
            // shape's span plus 1.
            float height = shape.Top - shape.Base + 1f;
            float baseY = shape.Base - 1f;        // just under the floor
            float u = 0;
            for (var k = 0; k < shape.Points.Count; k++)
            {
                Vector2 p = shape.Points[k];
                Vector2 q = shape.Points[(k + 1) % shape.Points.Count];
                float len = Vector2.Distance(p, q);
                Vector3 p0 = new Vector3(p.x, baseY, p.y), q0 = new Vector3(q.x, baseY, q.y);
                // The quad's normal is its edge crossed with up.
                Vector3 n = Vector3.Cross(q0 - p0, Vector3.up).normalized;
                // U advances by the length walked around the outline, so the texture tiles every 4
                // metres without stretching along each edge.
                int a = mb.Add(p0, n, new Vector2(u / 4f, 0));
                int d = mb.Add(q0, n, new Vector2((u + len) / 4f, 0));
                int c = mb.Add(q0 + Vector3.up * height, n, new Vector2((u + len) / 4f, height / 4f));
                int e = mb.Add(p0 + Vector3.up * height, n, new Vector2(u / 4f, height / 4f));
                mb.Quad(a, d, c, e);
                u += len;
            }
            Mesh old = _wall.GetComponent<MeshFilter>().sharedMesh;
            _wall.GetComponent<MeshFilter>().sharedMesh = mb.ToMesh("ba_ring_shield");
            // The replaced mesh is destroyed so rebuilds do not leak meshes.
            if (old != null) Destroy(old);
        }

        private void OnDestroy()
        {
            // The wall is not parented to the desk, so it is removed with it here, and its mesh
            // and material with it.
            if (_wall != null)
            {
                Object.Destroy(_wall.GetComponent<MeshFilter>().sharedMesh);
                Object.Destroy(_wall);
            }
            if (_mat != null) Object.Destroy(_mat);
        }
    }

    // A shield generator's look: its crystal glows with its fuel and flares when flashed,
    // and a thin beam links it to its connector while it has fuel.
    public class ShieldGenLook : MonoBehaviour
    {
        private ArenaShieldGen _gen;
        private Renderer[] _crystal;
        private Material _glow;
        private LineRenderer _line;
        private float _flash;

        private void Start()
        {
            _gen = GetComponent<ArenaShieldGen>();
            _crystal = GetComponentsInChildren<Renderer>(true).Where(r => r.transform.name.StartsWith("crystal")).ToArray();
            if (_crystal.Length > 0)
            {
                // Per-instance emission so one shield's flare does not paint its neighbours.
                _glow = new Material(_crystal[0].sharedMaterial);
                foreach (Renderer r in _crystal) r.sharedMaterial = _glow;
            }

            if (Jotunn.Managers.GUIManager.IsHeadless()) return;
            Material mat = ShieldLook.NewMaterial(new Color(0.5f, 0.9f, 1f, 0.6f));
            if (mat == null) return;
            GameObject beam = new GameObject("ba_link");
            beam.transform.SetParent(transform, false);
            _line = beam.AddComponent<LineRenderer>();
            _line.sharedMaterial = mat;
            _line.positionCount = 2;
            _line.startWidth = 0.05f;
            _line.endWidth = 0.03f;
            _line.useWorldSpace = true;
            _line.shadowCastingMode = ShadowCastingMode.Off;
        }

        public void Flash() => _flash = 1;

        private void OnDestroy()
        {
            if (_glow != null) Destroy(_glow);
        }

        private void Update()
        {
            if (_gen == null || !_gen.Valid) return;
            float lit = Mathf.Clamp01(_gen.Fuel / Mathf.Max(1f, _gen.MaxFuel));
            // A flash fades from 1 to 0 over half a second.
            _flash = Mathf.MoveTowards(_flash, 0, Time.deltaTime * 2f);
            if (_glow != null && _glow.HasProperty("_EmissionColor"))
            {
                _glow.EnableKeyword("_EMISSION");
                // Emission goes from 0.15 when empty to 1.75 at full fuel, plus up to 2 more while
                // flashing.
                _glow.SetColor("_EmissionColor", new Color(0.3f, 0.9f, 1.4f) * (0.15f + 1.6f * lit + 2f * _flash));
            }

            if (_line == null) return;
            Component conn = _gen.Connector;
            bool show = conn != null && lit > 0;
            _line.enabled = show;
            if (!show) return;
            _line.SetPosition(0, transform.position + Vector3.up * 1.9f);
            // The beam ends lower on a desk than on other connectors.
            _line.SetPosition(1, conn.transform.position + Vector3.up * (conn is Desk ? 1.2f : 1.6f));
        }
    }

    // Procedural models for the shield parts. Each carries a separate part named
    // "crystal", which ShieldGenLook lights.
    internal static class ShieldModels
    {
        // A small lathed gem, emitted as its own part named crystal.
        private static void Crystal(Transform parent, Vector3 at, float r, float h)
        {
            PartSet cp = new PartSet();
            List<Vector2> gem = new List<Vector2> { new Vector2(0.001f, -h * 0.4f), new Vector2(r, 0), new Vector2(r * 0.8f, h * 0.35f), new Vector2(0.001f, h * 0.6f) };
            cp.Push(at, Quaternion.identity);
            MeshKit.Lathe(cp[Mats.Crystal], gem, 6, 1f, 1);
            cp.Pop();
            // Crystal is emitted as its own part named "crystal", which ShieldGenLook finds by
            // that name prefix.
            cp.Emit(parent, "crystal");
        }

        public static GameObject Generator(string mat)
        {
            GameObject go = new GameObject("ba_shield_gen_model");
            PartSet p = new PartSet();
            Material ma = Mats.Block(mat), tr = Mats.Trim(mat);
            // Plinth, four posts with trim bands, a cap plate, and a bronze ring around the crystal.
            MeshKit.Box(p[ma], new Vector3(0, 0.25f, 0), new Vector3(1, 0.5f, 1), Quaternion.identity, 1.2f);
            MeshKit.Box(p[ma], new Vector3(0, 0.60f, 0), new Vector3(0.75f, 0.2f, 0.75f), Quaternion.identity, 1.2f);
            foreach (float cx in new[] { -0.3f, 0.3f })
                foreach (float cz in new[] { -0.3f, 0.3f })
                {
                    MeshKit.Box(p[ma], new Vector3(cx, 1.35f, cz), new Vector3(0.14f, 1.3f, 0.14f), Quaternion.identity, 2f);
                    MeshKit.Box(p[tr], new Vector3(cx, 1.00f, cz), new Vector3(0.16f, 0.05f, 0.16f), Quaternion.identity, 4f);
                    MeshKit.Box(p[tr], new Vector3(cx, 1.70f, cz), new Vector3(0.16f, 0.05f, 0.16f), Quaternion.identity, 4f);
                }
            MeshKit.Box(p[ma], new Vector3(0, 2.05f, 0), new Vector3(0.8f, 0.12f, 0.8f), Quaternion.identity, 1.2f);
            MeshKit.Torus(p[Mats.Bronze], new Vector3(0, 1.35f, 0), Quaternion.identity, 0.32f, 0.025f, 20, 6, 1f, 1f);
            p.Emit(go.transform, "gen");
            Crystal(go.transform, new Vector3(0, 1.35f, 0), 0.16f, 0.9f);
            return go;
        }

        // A stepped drum, a tapering spine with three trim rings, and a crystal on top.
        public static GameObject Core(string mat)
        {
            GameObject go = new GameObject("ba_dome_core_model");
            PartSet p = new PartSet();
            Material ma = Mats.Block(mat), tr = Mats.Trim(mat);
            List<Vector2> drum = new List<Vector2> { new Vector2(0.001f, 0), new Vector2(1.3f, 0), new Vector2(1.3f, 0.25f), new Vector2(0.95f, 0.25f), new Vector2(0.95f, 0.5f), new Vector2(0.6f, 0.5f), new Vector2(0.6f, 0.62f), new Vector2(0.001f, 0.62f) };
            MeshKit.Lathe(p[ma], drum, 12, 3, 1.5f);
            List<Vector2> spine = new List<Vector2> { new Vector2(0.001f, 0.62f), new Vector2(0.32f, 0.62f), new Vector2(0.22f, 3), new Vector2(0.001f, 3) };
            MeshKit.Lathe(p[ma], spine, 4, 1, 1f);
            foreach (float h in new[] { 1f, 1.8f, 2.6f })
                MeshKit.Torus(p[tr], new Vector3(0, h, 0), Quaternion.Euler(0, 45, 0), 0.26f - (h - 1f) * 0.03f, 0.03f, 4, 4, 1f, 1f);
            p.Emit(go.transform, "core");
            Crystal(go.transform, new Vector3(0, 3.25f, 0), 0.22f, 0.8f);
            return go;
        }

        // An iron foot plate and post with a small crystal on top.
        public static GameObject Adapter()
        {
            GameObject go = new GameObject("ba_ring_adapter_model");
            PartSet p = new PartSet();
            MeshKit.Box(p[Mats.BlackIron], new Vector3(0, 0.04f, 0), new Vector3(0.3f, 0.08f, 0.3f), Quaternion.identity, 4f);
            MeshKit.Cylinder(p[Mats.BlackIron], new Vector3(0, 0.08f, 0), new Vector3(0, 0.65f, 0), 0.05f, 0.03f, 6, false, true, 1f, 1f, false);
            p.Emit(go.transform, "adapter");
            Crystal(go.transform, new Vector3(0, 0.75f, 0), 0.06f, 0.25f);
            return go;
        }
    }
}
