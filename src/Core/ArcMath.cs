using System;
using System.Collections.Generic;
using System.Linq;

namespace BattleArena.Core
{
    // Pure geometry for the circuit rings. A ring is built from straight slices,
    // each spanning SegmentDegrees of the circle, whose ends trace that circle.
    public static class ArcMath
    {
        /// <summary>
        /// Every ring is cut into slices of this many degrees, so sixteen slices close a full
        /// circle. End, Chord and Slices all take their angle from here.
        /// </summary>
        public const float SegmentDegrees = 22.5f;

        // The four rings the table offers.
        public static readonly float[] Radii = { 8f, 12f, 16f, 24f };

        // A point `r` from the ring's center, leaned `deg` degrees from straight
        // ahead. The ring's center sits `ringRadius` ahead of the origin, so the
        // origin itself lies on the ring.
        public static (float X, float Z) Point(float ringRadius, float r, float deg)
        {
            // Degrees become radians. At deg 0 the point is (0, ringRadius - r), straight ahead
            // toward the center.
            double a = deg * Math.PI / 180.0;
            // Z is measured from the origin, not from the center. With r == ringRadius and deg 0
            // this gives (0, 0). With ringRadius 8, r 8 and deg 90 it gives (8, 8).
            return ((float)(r * Math.Sin(a)), (float)(ringRadius - r * Math.Cos(a)));
        }

        // Where a side's end stands: half a slice to that side, on the ring itself.
        public static (float X, float Z) End(float ringRadius, int side)
        {
            // The side should be -1 or +1, giving ±11.25°. For radius 8 the end lands at about
            // (±1.56, 0.15), so the two ends of one slice are 3.12 apart.
            return Point(ringRadius, ringRadius, side * SegmentDegrees / 2f);
        }

        // How far apart a slice's two ends are: both sit on the ring's circle, so the
        // chord between them spans 22.5°. That is the slice's width.
        public static float Chord(float ringRadius)
        {
            // The half angle is 11.25°, so the chord is 2·r·sin(11.25°). For radius 8 that is
            // about 3.12 m, and for radius 24 about 9.36 m.
            return 2f * ringRadius * (float)Math.Sin(SegmentDegrees * Math.PI / 360.0);
        }

        // How many 0.6 m pieces one slice's arc takes, never fewer than four.
        public static int Slices(float ringRadius)
        {
            // The arc length is r·θ. Radius 8 gives 3.14 m / 0.6 = 5.24, rounded up to 6. Radius
            // 12 gives 8, radius 16 gives 11 and radius 24 gives 16. The floor of four only
            // matters for radii under about 6.9 m.
            return Math.Max(4, (int)Math.Ceiling(ringRadius * SegmentDegrees * Math.PI / 180.0 / 0.6));
        }
    }

    // Everything the build catalogue knows about one piece. Kept free of game types.
    public sealed class PieceInfo
    {
        public string Prefab;
        public string BaseToken;     // the family this one is stamped from
        public PieceKind Kind;
        public string DefaultRecipe; // "Item:amount,Item:amount"
        public string DefaultStation;
        public float Width, Height;
        public GateStyle Style;
        public string Fits;
        public float Radius;         // the ring this piece belongs to
        public string Material = "wood";
        public string BaseMaterial = "wood";
        public bool Variant;         // a spelling of the base prefab, not another material
        public PieceTab Tab;
    }

    public static class ArenaPieces
    {
        public const string Desk = "ba_desk";
        public const string Banner = "ba_banner";
        public const string Net = "ba_net";
        public const string Board = "ba_board";
        public const string Chamber = "ba_chamber";
        public const string BetBoard = "ba_betboard";

        public static readonly string[] Materials = { "wood", "darkwood", "stone", "marble", "grausten" };
        private static readonly string[] AllMaterials = Materials;
        private static readonly string[] Timber = { "wood", "darkwood" };

        public static bool IsStone(string m)
        {
            return m == "stone" || m == "marble" || m == "grausten";
        }

        // The small gate's doorway, shared by the ring gates.
        public const float RingGateWidth = 2.6f;
        public const float RingGateHeight = 3.2f;

        // Every (prefab, material) pair.
        public static readonly List<PieceInfo> All = new List<PieceInfo>();

        // One entry per family, as first registered. Everything else is
        // stamped from it, so adding a material can never leave a piece behind.
        public static readonly List<PieceInfo> Bases = new List<PieceInfo>();

        static ArenaPieces()
        {
            // Registers one family. The base goes into Bases, and one copy per listed material
            // goes into All.
            void Add(PieceInfo b, string[] materials, Func<string, string> nameOf = null)
            {
                // This is set before any copy is made, so every material's copy carries the
                // family's own prefab as its BaseToken.
                b.BaseToken = b.Prefab;
                // A family that is not made in wood takes its first material as its base.
                if (b.Material == "wood" && materials[0] != "wood") b.Material = b.BaseMaterial = materials[0];
                // Bases keeps the same object that was passed in, not one of the copies.
                Bases.Add(b);
                // Furnishing kinds always go to the furnishing tab, whatever their material. Every
                // other kind is sorted into the stone or wood tab by its material.
                bool furnishing = b.Kind == PieceKind.Desk || b.Kind == PieceKind.Banner || b.Kind == PieceKind.Board
                    || b.Kind == PieceKind.Net || b.Kind == PieceKind.Ground || b.Kind == PieceKind.Vebond
                    || b.Kind == PieceKind.ShieldGen || b.Kind == PieceKind.DomeCore || b.Kind == PieceKind.RingAdapter
                    || b.Kind == PieceKind.Chamber || b.Kind == PieceKind.BetBoard;
                for (int i = 0; i < materials.Length; i++)
                {
                    string m = materials[i];
                    PieceInfo c = Copy(b);
                    c.Material = m;
                    // Without nameOf, the first material keeps the bare prefab name and the others
                    // get "_material" added. With nameOf, every material, the first included, is
                    // named by it.
                    c.Prefab = nameOf != null ? nameOf(m) : (i == 0 ? b.Prefab : b.Prefab + "_" + m);
                    c.Tab = furnishing ? PieceTab.Arena : (IsStone(m) ? PieceTab.Stone : PieceTab.Timber);
                    All.Add(c);
                }
            }

            // Furnishings.
            Add(new PieceInfo { Prefab = Desk, Kind = PieceKind.Desk, DefaultRecipe = "Wood:20,Bronze:2,LeatherScraps:4", DefaultStation = "piece_workbench" },
                new[] { "wood", "darkwood", "marble", "grausten" });
            Add(new PieceInfo { Prefab = Banner, Kind = PieceKind.Banner, DefaultRecipe = "Wood:6,LeatherScraps:4,Resin:2,Stone:4", DefaultStation = "piece_workbench", Material = "stone", BaseMaterial = "stone" },
                new[] { "stone", "marble", "grausten" });
            Add(new PieceInfo { Prefab = Chamber, Kind = PieceKind.Chamber, DefaultRecipe = "Wood:4,Stone:4,Resin:1", DefaultStation = "piece_workbench", Material = "stone", BaseMaterial = "stone" },
                new[] { "stone", "marble", "grausten" });
            Add(new PieceInfo { Prefab = BetBoard, Kind = PieceKind.BetBoard, DefaultRecipe = "Wood:8,Bronze:1,LeatherScraps:2", DefaultStation = "piece_workbench" },
                Timber);
            Add(new PieceInfo { Prefab = Board, Kind = PieceKind.Board, DefaultRecipe = "Wood:6,LeatherScraps:2", DefaultStation = "piece_workbench" },
                Timber);
            Add(new PieceInfo { Prefab = Net, Kind = PieceKind.Net, Width = 4f, Height = 4f, DefaultRecipe = "LeatherScraps:4,Resin:2,Wood:2", DefaultStation = "piece_workbench" },
                new[] { "wood" });

            // Circuit fittings, listed with the furnishings.
            Add(new PieceInfo { Prefab = "ba_ground", Kind = PieceKind.Ground, DefaultRecipe = "Wood:2", DefaultStation = "piece_workbench" },
                new[] { "wood" });
            Add(new PieceInfo { Prefab = "ba_vebond", Kind = PieceKind.Vebond, Width = 4f, DefaultRecipe = "Wood:2,LeatherScraps:1", DefaultStation = "" },
                new[] { "wood" });
            Add(new PieceInfo { Prefab = "ba_shield_gen", Kind = PieceKind.ShieldGen, DefaultRecipe = "Stone:20,Iron:6,SurtlingCore:2", DefaultStation = "forge", Material = "stone", BaseMaterial = "stone" },
                new[] { "stone", "marble", "grausten" });
            Add(new PieceInfo { Prefab = "ba_dome_core", Kind = PieceKind.DomeCore, DefaultRecipe = "Stone:30,Iron:10,SurtlingCore:4", DefaultStation = "forge", Material = "stone", BaseMaterial = "stone" },
                new[] { "stone", "marble", "grausten" });
            Add(new PieceInfo { Prefab = "ba_ring_adapter", Kind = PieceKind.RingAdapter, DefaultRecipe = "Iron:2,SurtlingCore:1", DefaultStation = "forge", Material = "stone", BaseMaterial = "stone" },
                new[] { "stone" });

            // Free gates, sized for what stands in them.
            Add(new PieceInfo { Prefab = "ba_gate_s", Kind = PieceKind.Gate, Width = RingGateWidth, Height = RingGateHeight, Style = GateStyle.Portcullis, DefaultRecipe = "Wood:12,Bronze:4", DefaultStation = "forge", Fits = "players, wolves, boars, Dvergr" },
                AllMaterials);
            Add(new PieceInfo { Prefab = "ba_gate_m", Kind = PieceKind.Gate, Width = 4.2f, Height = 5.2f, Style = GateStyle.Portcullis, DefaultRecipe = "Wood:20,Iron:8", DefaultStation = "forge", Fits = "bears, lox, Fenrir" },
                AllMaterials);
            Add(new PieceInfo { Prefab = "ba_gate_l", Kind = PieceKind.Gate, Width = 7f, Height = 8.6f, Style = GateStyle.Doors, DefaultRecipe = "Wood:40,Iron:12", DefaultStation = "forge", Fits = "trolls, golems, moose" },
                AllMaterials);
            Add(new PieceInfo { Prefab = "ba_gate_xl", Kind = PieceKind.Gate, Width = 11f, Height = 14f, Style = GateStyle.Doors, DefaultRecipe = "Wood:80,Iron:24", DefaultStation = "forge", Fits = "dragons, bosses" },
                AllMaterials);

            // Boundary lines.
            Add(new PieceInfo { Prefab = "ba_barrier", Kind = PieceKind.Barrier, Width = 4f, Height = 1.4f, DefaultRecipe = "Wood:8", DefaultStation = "piece_workbench" },
                AllMaterials);
            Add(new PieceInfo { Prefab = "ba_barrier_tall", Kind = PieceKind.Barrier, Width = 4f, Height = 3f, DefaultRecipe = "Wood:14", DefaultStation = "piece_workbench" },
                AllMaterials);

            // Circuit walls at the four fixed radii, low and tall. The material is
            // woven into the prefab name.
            foreach (var r in ArcMath.Radii)
            {
                foreach (var (tall, h) in new[] { ("low", 1.4f), ("tall", 3.0f) })
                {
                    // This wall's wood cost in slices, and a tall wall costs double. At radius 16,
                    // for example, a low wall costs Wood:10 and a tall one Wood:20.
                    int slicesFull = r <= 8 ? 6 : r <= 12 ? 8 : r <= 16 ? 10 : 14;
                    int total = tall == "tall" ? slicesFull * 2 : slicesFull;
                    Add(new PieceInfo
                    {
                        Prefab = $"ba_ring_{tall}_{r:0}", Kind = PieceKind.RingWall, Radius = r,
                        Height = h, DefaultRecipe = $"Wood:{total}", DefaultStation = "piece_workbench",
                    }, AllMaterials, m => $"ba_ring_{m}_{tall}_{r:0}");
                }
            }

            // Ring gates at the three larger radii.
            foreach (var r in new[] { 12f, 16f, 24f })
            {
                Add(new PieceInfo
                {
                    Prefab = $"ba_ringgate_{r:0}", Kind = PieceKind.RingGate, Radius = r,
                    Width = RingGateWidth, Height = RingGateHeight, Style = GateStyle.Portcullis,
                    DefaultRecipe = "Wood:24,Bronze:4", DefaultStation = "forge",
                }, AllMaterials, m => $"ba_ringgate_{m}_{r:0}");
            }

            // Stands, one per radius plus a straight one.
            foreach (var r in ArcMath.Radii)
            {
                Add(new PieceInfo
                {
                    Prefab = $"ba_stand_{r:0}", Kind = PieceKind.Stand, Radius = r,
                    DefaultRecipe = r <= 12 ? "Wood:16" : "Wood:24", DefaultStation = "piece_workbench",
                }, Timber);
            }
            Add(new PieceInfo { Prefab = "ba_stand_straight", Kind = PieceKind.Stand, Width = 4f, DefaultRecipe = "Wood:16", DefaultStation = "piece_workbench" },
                Timber);

            // Benches, plain and with a back.
            Add(new PieceInfo { Prefab = "ba_bench", Kind = PieceKind.Bench, Width = 4f, DefaultRecipe = "Wood:6", DefaultStation = "piece_workbench" },
                Timber);
            Add(new PieceInfo { Prefab = "ba_bench_back", Kind = PieceKind.Bench, Width = 4f, Variant = true, DefaultRecipe = "Wood:8", DefaultStation = "piece_workbench" },
                Timber);

            // Gangways in two sizes, each straight and as a corner.
            Add(new PieceInfo { Prefab = "ba_gang_s", Kind = PieceKind.Gangway, Width = 2.9f, Height = 3.5f, DefaultRecipe = "Wood:20", DefaultStation = "piece_workbench" },
                Timber);
            Add(new PieceInfo { Prefab = "ba_gang_s_corner", Kind = PieceKind.Gangway, Width = 2.9f, Height = 3.5f, Variant = true, DefaultRecipe = "Wood:20", DefaultStation = "piece_workbench" },
                Timber);
            Add(new PieceInfo { Prefab = "ba_gang_m", Kind = PieceKind.Gangway, Width = 4.5f, Height = 5.5f, DefaultRecipe = "Wood:30", DefaultStation = "piece_workbench" },
                Timber);
            Add(new PieceInfo { Prefab = "ba_gang_m_corner", Kind = PieceKind.Gangway, Width = 4.5f, Height = 5.5f, Variant = true, DefaultRecipe = "Wood:30", DefaultStation = "piece_workbench" },
                Timber);
        }

        private static PieceInfo Copy(PieceInfo b)
        {
            return new PieceInfo
            {
                Prefab = b.Prefab, BaseToken = b.BaseToken, Kind = b.Kind, DefaultRecipe = b.DefaultRecipe,
                DefaultStation = b.DefaultStation, Width = b.Width, Height = b.Height, Style = b.Style,
                Fits = b.Fits, Radius = b.Radius, Material = b.Material, BaseMaterial = b.BaseMaterial,
                Variant = b.Variant,
            };
        }

        // The resource a material is built from.
        public static string ResourceOf(string m)
        {
            switch (m)
            {
                case "darkwood": return "FineWood";
                case "stone": return "Stone";
                case "marble": return "BlackMarble";
                case "grausten": return "Grausten";
                default: return "Wood";
            }
        }

        // A material's version of a cost written for the base material. Every
        // ingredient that is the base material's resource becomes the material's
        // own resource; if there was none, four of it are added. Equal items are
        // then merged.
        public static string CostFor(string baseCost, string baseMaterial, string material)
        {
            // If the material is unchanged, the text comes back as given, with no stone surcharge
            // and no merging.
            if (material == baseMaterial) return baseCost;
            string from = ResourceOf(baseMaterial), to = ResourceOf(material);
            var parts = new List<string>();
            bool replaced = false;
            foreach (var p in RecipeText.Parse(baseCost))
            {
                if (p.Key == from)
                {
                    // Stone costs a fifth more, rounded up.
                    int n = material == "stone" ? (int)Math.Ceiling(p.Value * 1.2) : p.Value;
                    parts.Add(to + ":" + n);
                    replaced = true;
                }
                else parts.Add(p.Key + ":" + p.Value);
            }
            // A cost with none of the base resource still gets four of the new one, so each
            // material variant costs some of its own resource.
            if (!replaced) parts.Add(to + ":4");
            // Ingredients are grouped by name in the order they first appear, and their amounts
            // are summed. Every part was built as "name:int" just above, so int.Parse sees only
            // numbers written here.
            return string.Join(",", parts.GroupBy(p => p.Split(':')[0])
                .Select(g => g.Key + ":" + g.Sum(p => int.Parse(p.Split(':')[1]))));
        }

        // A stone piece built at any named station other than the forge comes
        // from the stonecutter instead.
        public static string StationFor(string baseStation, string material)
        {
            if (!IsStone(material)) return baseStation;
            // An empty station stays empty and the forge stays the forge. Any other station,
            // whatever its name, becomes the stonecutter.
            return string.IsNullOrEmpty(baseStation) || baseStation == "forge" ? baseStation : "piece_stonecutter";
        }

        public static PieceInfo Get(string prefab)
        {
            // This is a linear scan that returns the first match, or null for an unknown prefab.
            // The name must match exactly, including case.
            foreach (var p in All) if (p.Prefab == prefab) return p;
            return null;
        }
    }

    // Experience for fights and rounds.
    public static class ArenaXp
    {
        public const float MinSeconds = 20f;

        // Half the square root of the foe's health, and never under a half.
        public static float ForFoe(float foeMaxHealth)
        {
            // The health is raised to 1 first, so zero or negative health gives 0.5. For 400
            // health this gives 10.
            return 0.5f * (float)Math.Sqrt(Math.Max(1f, foeMaxHealth));
        }

        // Nothing for an aborted round or one shorter than MinSeconds; one point
        // for a loss, four for a win.
        public static float ForRound(bool won, bool aborted, float seconds)
        {
            // Aborted rounds and short ones give nothing, even when they were won.
            if (aborted || seconds < MinSeconds)
            {
                return 0f;
            }
            if (!won)
            {
                return 1f;
            }

            return 4f;
        }

        // Once more than `budget` of XP was won this day, what else comes is divided
        // by one plus twice the excess measured in budgets. A non-positive budget
        // turns this off.
        public static float Diminish(float points, float gotToday, float budget)
        {
            if (points <= 0f)
            {
                return 0f;
            }

            if (budget <= 0f)
            {
                return points;
            }

            float over = Math.Max(0f, gotToday - budget);
            // With budget 100 and 150 already won today, the excess is 50 and the divisor is 1 +
            // 0.5·2 = 2, so points are halved. Up to the budget, points pass through whole.
            return points / (1f + over / budget * 2f);
        }
    }
}
