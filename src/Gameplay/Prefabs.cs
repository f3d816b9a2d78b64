/*
 * Registers the arena's hammer pieces once vanilla prefabs exist. For each entry in
 * ArenaPieces.All it clones a vanilla piece, replaces the clone's children and root colliders with
 * a generated model and hand-placed boxes, and configures WearNTear and Piece. It then adds the
 * behaviour components for the piece's kind and its snap points. Each registered prefab is kept so
 * its build cost can be rebuilt from config: once at registration, again whenever
 * Cfg.RecipesChanged fires, and after Game.Start through a Harmony postfix. Init must be
 * subscribed before Jotunn raises the vanilla-prefabs event, because Add removes itself after its
 * first run.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BattleArena.Core;
using BattleArena.Visual;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BattleArena.Gameplay
{
    public static class Prefabs
    {
        /// <summary>
        /// Hammer tab names: AddPiece uses TimberCategory for PieceTab.Timber, StoneCategory for
        /// PieceTab.Stone and Category for any other tab.
        /// </summary>
        public const string Category = "Arena";
        public const string TimberCategory = "ArenaTimber";
        public const string StoneCategory = "ArenaStone";

        /// <summary>
        /// Each call adds another pair of handlers, so this is meant to run once.
        /// </summary>
        public static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Add;
            Cfg.RecipesChanged += ApplyCosts;
        }

        /// <summary>
        /// The finally block unsubscribes even after a failure. A throw part way through leaves the
        /// pieces registered before it in place and the rest missing, with one error logged.
        /// </summary>
        private static void Add()
        {
            try
            {
                GroundStake.CreateOps();
                foreach (PieceInfo info in ArenaPieces.All)
                    AddPiece(info);
            }
            catch (Exception e)
            {
                BattleArenaPlugin.Log.LogError("Could not register the arena pieces: " + e);
            }
            finally
            {
                PrefabManager.OnVanillaPrefabsAvailable -= Add;
            }
        }

        /// <summary>The vanilla piece a piece is cloned from.</summary>
        private static string BaseFor(PieceInfo p)
        {
            // Portcullis gates and ring gates clone iron_grate. Any other piece clones
            // stone_wall_1x1 when its material is exactly "stone", and wood_beam otherwise.
            if ((p.Kind == PieceKind.Gate && p.Style == GateStyle.Portcullis) || p.Kind == PieceKind.RingGate)
                return "iron_grate";
            return p.Material == "stone" ? "stone_wall_1x1" : "wood_beam";
        }

        private static void AddPiece(PieceInfo info)
        {
            GameObject model;
            Quaternion look;
            // Picks the model builder and the camera rotation used for the icon render. Kinds
            // without their own case go through KitModels, and Stand gets a steeper, more turned
            // view.
            switch (info.Kind)
            {
                case PieceKind.Desk:       model = Models.Desk(info.Material);    look = Quaternion.Euler(-28f, 150f, 0f); break;
                case PieceKind.Banner:    model = Models.Banner(info.Material);      look = Quaternion.Euler(-10f, 160f, 0f); break;
                case PieceKind.Chamber:   model = Models.Chamber(info.Material);     look = Quaternion.Euler(-10f, 160f, 0f); break;
                case PieceKind.BetBoard:  model = Models.BetBoard(info.Material);    look = Quaternion.Euler(-8f, 165f, 0f);  break;
                case PieceKind.Net:        model = Models.Net(info.Width);            look = Quaternion.Euler(-55f, 150f, 0f); break;
                case PieceKind.Barrier:   model = Models.Barrier(info.Width, info.Height, info.Material); look = Quaternion.Euler(-15f, 160f, 0f); break;
                case PieceKind.Board:     model = Models.Board(info.Material);        look = Quaternion.Euler(-8f, 165f, 0f);  break;
                case PieceKind.Gate:       model = Models.Gate(info);                  look = Quaternion.Euler(-10f, 160f, 0f); break;
                case PieceKind.ShieldGen: model = ShieldModels.Generator(info.Material); look = Quaternion.Euler(-15f, 160f, 0f); break;
                case PieceKind.DomeCore:  model = ShieldModels.Core(info.Material);      look = Quaternion.Euler(-15f, 160f, 0f); break;
                case PieceKind.RingAdapter: model = ShieldModels.Adapter();              look = Quaternion.Euler(-15f, 160f, 0f); break;
                // Everything built with the model kit, with a look that suits the shape.
                default: model = KitModels.Build(info); look = info.Kind == PieceKind.Stand ? Quaternion.Euler(-25f, 200f, 0f) : Quaternion.Euler(-15f, 160f, 0f); break;
            }
            // On a headless server no icon is rendered and the icon stays null.
            Sprite icon = GUIManager.IsHeadless() ? null : RenderIcon(model, look);
            if (info.Prefab == "ba_desk") Experience.SetIcon(icon);
            // Name and description are localization tokens made from the prefab name, e.g. ba_desk
            // gives $ba_desk and $ba_desk_desc. The empty station here is replaced by SetCost from
            // config.
            PieceConfig cfg = new PieceConfig
            {
                Name = "$" + info.Prefab,
                Description = "$" + info.Prefab + "_desc",
                PieceTable = "Hammer",
                Category = info.Tab == PieceTab.Timber ? TimberCategory
                     : info.Tab == PieceTab.Stone ? StoneCategory : Category,
                CraftingStation = "",
                Icon = icon
            };
            CustomPiece piece = new CustomPiece(info.Prefab, BaseFor(info), cfg);
            // With no clone there is nothing to attach the model to, so the generated model is
            // destroyed and this piece is skipped.
            if (piece.PiecePrefab == null)
            {
                BattleArenaPlugin.Log.LogError("Cloning " + BaseFor(info) + " failed; no " + info.Prefab + ".");
                UnityEngine.Object.Destroy(model);
                return;
            }

            GameObject go = piece.PiecePrefab;
            Transform t = go.transform;
            // Removes the clone's own children, iterating backwards because DestroyImmediate
            // shrinks childCount as it goes. It then removes the root colliders, so only the new
            // model and the boxes from AddColliders remain.
            for (int i = t.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(t.GetChild(i).gameObject);
            foreach (Collider col in go.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(col);

            // worldPositionStays is false, so the model keeps its local pose under the prefab.
            // Every child then takes the prefab's layer.
            model.transform.SetParent(t, false);
            SetLayer(model, go.layer);

            AddColliders(go, info);

            // Fragments that don't exist render as white cubes when the piece takes
            // any damage. The arena is not broken; it is either new or destroyed.
            WearNTear wnt = go.GetComponent<WearNTear>();
            // All three damage states point at the same model and fragment roots are cleared, so
            // damage never swaps in a different mesh.
            if (wnt != null)
            {
                wnt.m_new = model;
                wnt.m_worn = model;
                wnt.m_broken = model;
                wnt.m_fragmentRoots = null;
                // Only gates, barriers and nets count as supports for other pieces.
                wnt.m_supports = info.Kind == PieceKind.Gate || info.Kind == PieceKind.Barrier || info.Kind == PieceKind.Net;
                // Desk 600; banner, board, chamber and bet board 300; net 250; barrier 800. Every
                // other kind scales with width, e.g. width 2 gives 1500, width 4 gives 2500 and
                // width 10 gives 6000.
                wnt.m_health = info.Kind == PieceKind.Desk ? 600f
                    : info.Kind == PieceKind.Banner || info.Kind == PieceKind.Board || info.Kind == PieceKind.Chamber || info.Kind == PieceKind.BetBoard ? 300f
                    : info.Kind == PieceKind.Net ? 250f
                    : info.Kind == PieceKind.Barrier ? 800f
                    : info.Width < 3f ? 1500f : (info.Width < 5f ? 2500f : (info.Width < 8f ? 3500f : 6000f));
            }
            // Used without a null check, so the cloned base must carry a Piece.
            Piece placed = go.GetComponent<Piece>();
            // These pieces may sit on other pieces as well as on the ground, never in water, and
            // only gates may clip through everything.
            placed.m_groundOnly = false;
            placed.m_noInWater = true;
            placed.m_clipEverything = info.Kind == PieceKind.Gate;

            // Adds runtime behaviour per kind. Net, Barrier, Stand, Bench, Gangway, Vebond and
            // RingWall get none here.
            switch (info.Kind)
            {
                case PieceKind.Desk: go.AddComponent<Desk>(); go.AddComponent<DeskLook>(); go.AddComponent<RingLook>(); break;
                case PieceKind.Banner:
                case PieceKind.Chamber:
                    go.AddComponent<Banner>(); go.AddComponent<BannerLook>();
                    break;
                case PieceKind.BetBoard:
                    go.AddComponent<BetBoard>();
                    break;
                case PieceKind.Gate:
                case PieceKind.RingGate:
                    go.AddComponent<Gate>().Info = info; // Awake ran before this line
                    break;
                case PieceKind.Ground: go.AddComponent<GroundStake>(); break;
                case PieceKind.ShieldGen: go.AddComponent<ArenaShieldGen>(); go.AddComponent<ShieldGenLook>(); break;
                case PieceKind.DomeCore: go.AddComponent<DomeCore>(); go.AddComponent<DomeLook>(); break;
                case PieceKind.RingAdapter: go.AddComponent<RingAdapter>(); break;
                case PieceKind.Board: go.AddComponent<RollOfHonour>(); break;
            }

            AddSnapPoints(go, info);

            // The piece is kept in PiecePrefabs before its first cost is set, so ApplyCosts can
            // rebuild that cost later.
            PieceManager.Instance.AddPiece(piece);
            PiecePrefabs.Add(go);
            SetCost(go);
        }

        /// <summary>
        /// Every prefab AddPiece registered, in order; ApplyCosts walks this list and skips
        /// destroyed entries.
        /// </summary>
        private static readonly List<GameObject> PiecePrefabs = new List<GameObject>();

        // Costs are applied again when the game starts.
        [HarmonyLib.HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static class CostsOnStart
        {
            private static void Postfix() { ApplyCosts(); }
        }

        // Colliders are placed to follow the model. A box where there is no wood
        // is how pieces end up half inside one another.
        private static void AddColliders(GameObject go, PieceInfo info)
        {
            // Each Box is a local center and full size on the given object. Ring walls, ring
            // gates, stands, benches, gangways, ground stakes and Vebond pieces get no boxes here.
            switch (info.Kind)
            {
                case PieceKind.Desk:
                    Box(go, new Vector3(0f, 0.5f, 0f), new Vector3(1.9f, 1.0f, 0.85f));
                    Box(go, new Vector3(-0.15f, 1.2f, 0.32f), new Vector3(0.7f, 0.4f, 0.3f));
                    break;
                case PieceKind.Banner:
                    Box(go, new Vector3(0f, 0.16f, 0f), new Vector3(0.56f, 0.32f, 0.56f));
                    Box(go, new Vector3(0f, 1.85f, 0f), new Vector3(0.16f, 3.70f, 0.16f));
                    Box(go, new Vector3(0f, 2.20f, 0.07f), new Vector3(1.10f, 1.80f, 0.08f));
                    break;
                case PieceKind.Chamber:
                    Box(go, new Vector3(0f, 0.16f, 0f), new Vector3(0.5f, 0.32f, 0.5f));
                    Box(go, new Vector3(0f, 1.45f, 0f), new Vector3(0.16f, 2.9f, 0.16f));
                    Box(go, new Vector3(0f, 2.05f, 0.1f), new Vector3(0.9f, 0.9f, 0.08f));
                    break;
                case PieceKind.BetBoard:
                    Box(go, new Vector3(0f, 1.2f, 0f), new Vector3(1.65f, 2.4f, 0.25f));
                    Box(go, new Vector3(0f, 0.95f, -0.12f), new Vector3(1.4f, 0.15f, 0.3f));
                    break;
                case PieceKind.Net:
                    // One thin slab spanning the width on both X and Z, centered on the pivot;
                    // e.g. width 4 gives a 4 x 0.12 x 4 box.
                    Box(go, Vector3.zero, new Vector3(info.Width, 0.12f, info.Width));
                    break;
                case PieceKind.Barrier:
                    // hinges and all; it must stop what runs at it
                    Box(go, new Vector3(0f, (info.Height + 0.1f) / 2f, 0f), new Vector3(info.Width, info.Height + 0.1f, 0.24f));
                    break;
                case PieceKind.Board:
                    Box(go, new Vector3(0f, 1.1f, 0f), new Vector3(1.55f, 2.2f, 0.25f));
                    break;
                case PieceKind.ShieldGen:
                    Box(go, new Vector3(0f, 1.05f, 0f), new Vector3(1.0f, 2.1f, 1.0f));
                    break;
                case PieceKind.DomeCore:
                    Box(go, new Vector3(0f, 0.3f, 0f), new Vector3(2.4f, 0.6f, 2.4f));
                    Box(go, new Vector3(0f, 1.9f, 0f), new Vector3(0.6f, 2.6f, 0.6f));
                    break;
                case PieceKind.RingAdapter:
                    Box(go, new Vector3(0f, 0.45f, 0f), new Vector3(0.3f, 0.9f, 0.3f));
                    break;
                case PieceKind.RingWall:
                case PieceKind.RingGate:
                case PieceKind.Stand:
                case PieceKind.Bench:
                case PieceKind.Gangway:
                case PieceKind.Ground:
                case PieceKind.Vebond:
                    break;
                case PieceKind.Gate:
                // Gates and any unlisted kind land here. A style other than Portcullis gets the
                // double-door frame.
                default:
                    {
                        float w = info.Width, h = info.Height;
                        if (info.Style == GateStyle.Portcullis)
                        {
                            // 0.225 is half the 0.45 post width, so each post's inner face meets
                            // the opening's edge at w/2. Both beams span the opening plus the two
                            // posts, w + 0.9.
                            float ph = Models.PortcullisFrameHeight(h);
                            float off = w / 2f + 0.225f;
                            Box(go, new Vector3(-off, ph / 2f, 0f), new Vector3(0.45f, ph, 0.55f));
                            Box(go, new Vector3(off, ph / 2f, 0f), new Vector3(0.45f, ph, 0.55f));
                            Box(go, new Vector3(0f, h + 0.25f, 0f), new Vector3(w + 0.9f, 0.4f, 0.55f));
                            Box(go, new Vector3(0f, ph + 0.05f, 0f), new Vector3(w + 0.9f, 0.9f, 0.55f));
                            // The grid itself stops things; enough to channel them through.
                            Transform grid = Find(go, "ba_grid");
                            // This box sits on the grid child rather than the root, so it follows
                            // that child's transform.
                            if (grid != null) Box(grid.gameObject, new Vector3(0f, h / 2f, 0f), new Vector3(w, h, 0.16f));
                        }
                        else
                        {
                            // Double door: 0.7-wide posts have their inner faces at w/2 (0.35 is
                            // half a post) and reach 1.2 above the opening. The 1.2-tall lintel
                            // spans w + 1.4.
                            float ph = h + 1.2f;
                            float off = w / 2f + 0.35f;
                            Box(go, new Vector3(-off, ph / 2f, 0f), new Vector3(0.7f, ph, 0.8f));
                            Box(go, new Vector3(off, ph / 2f, 0f), new Vector3(0.7f, ph, 0.8f));
                            Box(go, new Vector3(0f, h + 0.6f, 0f), new Vector3(w + 1.4f, 1.2f, 0.9f));
                            foreach (string wing in new[] { "ba_wing_l", "ba_wing_r" })
                            {
                                Transform part = Find(go, wing);
                                if (part == null) continue;
                                // the doors stop things too, over their whole width
                                float s = wing.EndsWith("_l") ? 1f : -1f;
                                Box(part.gameObject, new Vector3(s * w / 4f, h / 2f, 0f), new Vector3(w / 2f - 0.03f, h - 0.04f, 0.2f));
                            }
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// c and s are the collider's local center and full size on where.
        /// </summary>
        private static void Box(GameObject where, Vector3 c, Vector3 s)
        {
            BoxCollider b = where.AddComponent<BoxCollider>();
            b.center = c;
            b.size = s;
        }

        /// <summary>
        /// Searches the object and all its descendants, inactive ones included, and returns the
        /// first exact name match, or null.
        /// </summary>
        private static Transform Find(GameObject go, string name)
        {
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        private static void AddSnapPoints(GameObject go, PieceInfo info)
        {
            // One point per post, at the post; the model's position is the
            // piece's full pose and everything meets there.
            List<Vector3> at = new List<Vector3>();
            // half is used by the Net, Barrier, Stand and Bench cases.
            float half = info.Width / 2f;
            switch (info.Kind)
            {
                // Four corners at ground level; e.g. width 4 gives (±2, 0, ±2).
                case PieceKind.Net:
                    foreach (float x in new[] { -half, half })
                        foreach (float c in new[] { -half, half })
                            at.Add(new Vector3(x, 0f, c));
                    break;
                // One post at each end, with a ground point and a top point.
                case PieceKind.Barrier:
                    foreach (float c in new[] { -half, half })
                    {
                        at.Add(new Vector3(c, 0f, 0f));
                        at.Add(new Vector3(c, info.Height, 0f));
                    }
                    break;
                case PieceKind.RingWall:
                case PieceKind.RingGate:
                    foreach (int side in new[] { -1, 1 })
                    {
                        // ArcMath.End gives the offset of the arc end for side -1 and for side 1.
                        // Ring gates put the upper point at 3 instead of the piece height.
                        var (dx, dz) = ArcMath.End(info.Radius, side);
                        at.Add(new Vector3(dx, 0f, dz));
                        at.Add(new Vector3(dx, info.Kind == PieceKind.RingGate ? 3f : info.Height, dz));
                    }
                    break;
                case PieceKind.Stand:
                    // Curved stands place points at radius + 0.4 and radius + 2.95 (2.55 deeper),
                    // at side times 11.25, which is half of 22.5. Straight stands use the same
                    // depths along -Z at both ends.
                    if (info.Radius > 0f)
                    {
                        foreach (int side in new[] { -1, 1 })
                            foreach (float rad in new[] { info.Radius + 0.4f, info.Radius + 0.4f + 2.55f })
                            {
                                var (pox, poz) = ArcMath.Point(info.Radius, rad, side * 22.5f / 2f);
                                at.Add(new Vector3(pox, 0f, poz));
                            }
                        break;
                    }
                    foreach (float x in new[] { -half, half })
                        foreach (float z in new[] { -0.40f, -0.40f - 2.55f })
                            at.Add(new Vector3(x, 0f, z));
                    break;
                case PieceKind.Bench:
                    foreach (float side in new[] { -half, half })
                        at.Add(new Vector3(side, 0f, 0f));
                    break;
                case PieceKind.Gangway:
                    // Points sit 0.16 outside the half width, each with a ground and a top point.
                    // For example, width 2 puts them at x ±1.16, and the straight run places them
                    // at z ±2.
                    float o = info.Width / 2f + 0.16f;
                    if (!info.Variant)
                    {
                        // One door: a run into the arena.
                        foreach (float x in new[] { -o, o })
                            foreach (float z in new[] { -2f, 2f })
                            {
                                at.Add(new Vector3(x, 0f, z));
                                at.Add(new Vector3(x, info.Height, z));
                            }
                    }
                    else
                    {
                        // A landing, doors on two sides.
                        float c0 = info.Width + 0.40f;
                        foreach (float x in new[] { -o, o })
                        {
                            at.Add(new Vector3(x, 0f, -c0 / 2f));
                            at.Add(new Vector3(x, info.Height, -c0 / 2f));
                        }
                        foreach (float z in new[] { -o, o })
                        {
                            at.Add(new Vector3(c0 / 2f, 0f, z));
                            at.Add(new Vector3(c0 / 2f, info.Height, z));
                        }
                    }
                    break;
                // One point at the origin and one a full width along +X.
                case PieceKind.Vebond:
                    at.Add(Vector3.zero);
                    at.Add(new Vector3(info.Width, 0f, 0f));
                    break;
                case PieceKind.RingAdapter:
                    at.Add(Vector3.zero);
                    break;
                // Every other kind, gates included, gets no snap points.
                default:
                    return;
            }
            // Each point is an inactive child tagged snappoint; the game's snapping reads such
            // tagged children.
            foreach (Vector3 local in at)
            {
                var snap = new GameObject("_snappoint") { tag = "snappoint" };
                snap.transform.SetParent(go.transform, false);
                snap.transform.localPosition = local;
                snap.SetActive(false);
            }
        }

        /// <summary>
        /// Covers the root and every descendant, inactive ones included.
        /// </summary>
        private static void SetLayer(GameObject go, int layer)
        {
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = layer;
        }

        /// <summary>
        /// Renders a throwaway copy reset to the origin with identity rotation, so the icon depends
        /// only on the given rotation. With UseCache off, every call renders afresh. Any failure
        /// logs a warning and yields a null icon, and the copy is destroyed either way.
        /// </summary>
        private static Sprite RenderIcon(GameObject visual, Quaternion rotation)
        {
            GameObject copy = null;
            try
            {
                copy = UnityEngine.Object.Instantiate(visual);
                copy.transform.position = Vector3.zero;
                copy.transform.rotation = Quaternion.identity;
                RenderManager.RenderRequest request = new RenderManager.RenderRequest(copy)
                {
                    Rotation = rotation,
                    Width = 128,
                    Height = 128,
                    ParticleSimulationTime = -1f,
                    UseCache = false
                };
                return RenderManager.Instance.Render(request);
            }
            catch (Exception e)
            {
                BattleArenaPlugin.Log.LogWarning("Icon failed: " + e.Message);
                return null;
            }
            finally
            {
                if (copy != null) UnityEngine.Object.DestroyImmediate(copy);
            }
        }

        /// <summary>
        /// Config is looked up under the piece's BaseToken, or under the prefab name for prefabs
        /// unknown to ArenaPieces; a missing entry gives an empty string. Items with no prefab
        /// carrying an ItemDrop are logged and left out. m_recover makes each requirement
        /// refundable when the piece is removed.
        /// </summary>
        private static void SetCost(GameObject go)
        {
            Piece piece = go.GetComponent<Piece>();
            string prefab = Utils.GetPrefabName(go);
            PieceInfo info = ArenaPieces.Get(prefab);
            string key = info != null ? info.BaseToken : prefab;
            string recipe = Cfg.Recipes.TryGetValue(key, out ConfigEntry<string> r) ? r.Value : "";
            string station = Cfg.Stations.TryGetValue(key, out ConfigEntry<string> s) ? s.Value : "";
            if (info != null)
            {
                recipe = ArenaPieces.CostFor(recipe, info.BaseMaterial, info.Material);
                station = ArenaPieces.StationFor(station, info.Material);
            }
            List<Piece.Requirement> reqs = new List<Piece.Requirement>();
            foreach (KeyValuePair<string, int> kv in RecipeText.Parse(recipe))
            {
                ItemDrop drop = PrefabManager.Instance.GetPrefab(kv.Key)?.GetComponent<ItemDrop>();
                if (drop == null)
                {
                    BattleArenaPlugin.Log.LogWarning("Cost of " + prefab + ": no item '" + kv.Key + "'.");
                    continue;
                }
                reqs.Add(new Piece.Requirement { m_resItem = drop, m_amount = kv.Value, m_recover = true });
            }
            piece.m_resources = reqs.ToArray();
            // An empty station key, or one naming no prefab or a prefab without a CraftingStation,
            // leaves the piece needing no station.
            string stationPrefab = RecipeText.Station(station).Key;
            GameObject stationGo = stationPrefab.Length == 0
                ? null : PrefabManager.Instance.GetPrefab(stationPrefab);
            piece.m_craftingStation = stationGo != null ? stationGo.GetComponent<CraftingStation>() : null;
        }

        /// <summary>
        /// Rebuilds every registered piece's cost from current config; this runs on RecipesChanged
        /// and after Game.Start.
        /// </summary>
        private static void ApplyCosts()
        {
            foreach (GameObject go in PiecePrefabs)
                if (go != null) SetCost(go);
        }
    }
}
