/*
 * Builds procedural models for arena kit pieces and animates the match desk. Build picks a builder
 * by piece kind. Each builder adds boxes, cylinders and tori to a PartSet keyed by material, emits
 * it under a new root, and adds BoxCollider children and Chair seats as separate objects.
 * Ring-based pieces span a 22.5-degree arc from -11.25 to 11.25 degrees, cut into
 * ArcMath.Slices(ring) slices and placed with OnRing. DeskLook finds its lever, dials and
 * hourglass by child name once in Start, then eases them each frame toward targets read from the
 * Desk's rules and running state.
 */
using System;
using BattleArena.Core;
using UnityEngine;

namespace BattleArena.Visual;

internal static class KitModels
{
    /// <summary>
    /// Step geometry shared by both stand builders. StandGap is also reused as a plain dimension:
    /// bench seat depth and leg height, and the gate lintel collider height.
    /// </summary>
    public const float StepRise = 0.42f;
    public const float StepDepth = 0.85f;
    public const float StandGap = 0.4f;
    /// <summary>
    /// Number of tiers in each stand, both curved and straight.
    /// </summary>
    private const int Steps = 3;

    /// <summary>
    /// A stand with Radius &gt; 0 follows the ring; otherwise it is straight and uses Width. For a
    /// gangway, Variant selects the corner. Any kind not listed falls through to Vebond, with Width
    /// as the rope span. A plain ring wall passes gapHalf 0, so no slice is cut out.
    /// </summary>
    public static GameObject Build(PieceInfo p) => p.Kind switch
    {
        PieceKind.RingWall => RingWall(p.Radius, p.Height, p.Material, 0),
        PieceKind.RingGate => RingGate(p.Radius, p.Material),
        PieceKind.Stand => p.Radius > 0 ? CurvedStand(p.Radius, p.Material) : StraightStand(p.Width, p.Material),
        PieceKind.Bench => Bench(p.Width, p.Variant, p.Material),
        PieceKind.Gangway => p.Variant ? GangCorner(p.Width, p.Height, p.Material) : GangStraight(p.Width, p.Height, p.Material),
        PieceKind.Ground => GroundStake(),
        _ => Vebond(p.Width),
    };

    /// <summary>
    /// Converts the planar point from ArcMath.Point into a position at height y, and yaws by -deg
    /// so a box's local axes turn with its angle along the arc.
    /// </summary>
    private static (Vector3 pos, Quaternion rot) OnRing(float ring, float r, float deg, float y)
    {
        var (x, z) = ArcMath.Point(ring, r, deg);
        return (new Vector3(x, y, z), Quaternion.Euler(0, -deg, 0));
    }

    /// <summary>
    /// Each collider gets its own child object, because a BoxCollider's center cannot carry a
    /// rotation and ring segments need one each.
    /// </summary>
    private static void Collider(Transform parent, Vector3 center, Vector3 size, Quaternion rot)
    {
        var co = new GameObject("col");
        co.transform.SetParent(parent, false);
        co.transform.localPosition = center;
        co.transform.localRotation = rot;
        co.AddComponent<BoxCollider>().size = size;
    }

    /// <summary>
    /// The collider is 0.1 tall and centered 0.05 below pos, so its top face lies exactly at pos.
    /// The attach point sits 0.02 up and 0.05 forward of the seat.
    /// </summary>
    private static void Seat(Transform parent, Vector3 pos, Quaternion rot, float width)
    {
        var co = new GameObject("seat");
        co.transform.SetParent(parent, false);
        co.transform.localPosition = pos;
        co.transform.localRotation = rot;
        var col = co.AddComponent<BoxCollider>();
        col.center = new Vector3(0, -0.05f, 0);
        col.size = new Vector3(width, 0.1f, 0.45f);
        var attach = new GameObject("attach");
        attach.transform.SetParent(co.transform, false);
        attach.transform.localPosition = new Vector3(0, 0.02f, 0.05f);
        var chair = co.AddComponent<Chair>();
        chair.m_name = "$ba_seat";
        chair.m_attachPoint = attach.transform;
        chair.m_useDistance = 2.5f;
        chair.m_detachOffset = new Vector3(0, 0.5f, 0.6f);
    }

    /// <summary>
    /// Stone material gives offset block courses plus caps; anything else gives stacked planks, a
    /// frame cap and three posts. With gapHalf &gt; 0, every slice whose center lies within gapHalf
    /// of X = 0 is left out, which is how RingGate opens a doorway.
    /// </summary>
    public static GameObject RingWall(float ring, float h, string mat, float gapHalf)
    {
        var go = new GameObject("ba_ring_model");
        var parts = new PartSet();
        bool stone = ArenaPieces.IsStone(mat);
        int slices = ArcMath.Slices(ring);
        // Example: 5 slices gives step = 4.5 degrees.
        float step = 22.5f / slices;
        // Slice centers run from -(slices-1)/2*step upward. With 5 slices they are -9, -4.5, 0,
        // 4.5 and 9 degrees, the same centers that -11.25 + n*step edges produce below.
        bool Skip(int i) { float deg = -(slices - 1) / 2f * step + i * step; return gapHalf > 0 && Mathf.Abs(ArcMath.Point(ring, ring, deg).X) < gapHalf; }
        // Chord of one slice plus 0.02 of overlap so neighbours leave no seam. Example: ring 10,
        // step 4.5 gives about 0.785 + 0.02 = 0.805.
        float chord = 2 * ring * Mathf.Sin(step / 2 * Mathf.Deg2Rad) + 0.02f;
        float depth = stone ? 0.5f : 0.12f;
        if (stone)
        {
            // The top 0.12 is reserved for the cap stones, and there are at least 2 courses.
            // Example: h = 3 gives 2.88 / 0.45 = 6.4, so 6 rows of 0.48.
            int rows = Mathf.Max(2, Mathf.RoundToInt((h - 0.12f) / 0.45f));
            float rh = (h - 0.12f) / rows;
            // stenblock i förband: varannan rad förskjuten ett segment
            for (int row = 0; row < rows; row++)
            {
                // Each block covers two slices [n, m). Odd rows start at -1, which clamps to a
                // one-slice half block. With 5 slices, even rows give 0-2, 2-4, 4-5 and odd rows
                // give 0-1, 1-3, 3-5.
                for (int run = (row % 2 == 0 ? 0 : -1); run < slices; run += 2)
                {
                    int n = Mathf.Max(0, run), m = Mathf.Min(slices, run + 2);
                    if (m <= n) continue;
                    bool gapped = false; for (int i = n; i < m; i++) gapped |= Skip(i);
                    // A block touching the doorway is trimmed to its one open slice. If both of
                    // its slices are skipped, it is dropped.
                    if (gapped) { if (!Skip(n)) m = n + 1; else if (Skip(m - 1)) continue; else n = m - 1; }
                    float lo = -11.25f + n * step, hi = -11.25f + m * step;
                    var (pos, rot) = OnRing(ring, ring, (lo + hi) / 2, rh * (row + 0.5f));
                    // Length is the chord of the block's angular span minus 0.03, leaving a
                    // visible joint between blocks.
                    float len = 2 * ring * Mathf.Sin((hi - lo) / 2 * Mathf.Deg2Rad) - 0.03f;
                    // Depth shrinks by 0.02 per row, cycling over three rows, so the wall face is
                    // uneven.
                    MeshKit.Box(parts[Mats.Block(mat)], pos, new Vector3(len, rh - 0.025f, depth - row % 3 * 0.02f), rot, 1.2f);
                }
            }
            // täcksten ovanpå varje kvarvarande segment
            for (int i = 0; i < slices; i++)
            {
                if (Skip(i)) continue;
                // A 0.12-tall cap centered at h - 0.06 fills the reserved band, so the wall top is
                // exactly at h.
                var (capPos, capRot) = OnRing(ring, ring, -(slices - 1) / 2f * step + i * step, h - 0.06f);
                MeshKit.Box(parts[Mats.Block(mat)], capPos, new Vector3(chord, 0.12f, depth + 0.1f), capRot, 1.2f);
            }
        }
        else
        {
            // Planks start 0.05 above the ground, with at least 3 ranks. Example: h = 3 gives 2.9
            // / 0.3 ≈ 9.67, so 10 ranks of 0.29.
            int ranks = Mathf.Max(3, Mathf.RoundToInt((h - 0.1f) / 0.3f));
            float rankH = (h - 0.1f) / ranks;
            for (int j = 0; j < slices; j++)
            {
                if (Skip(j)) continue;
                float deg = -(slices - 1) / 2f * step + j * step;
                for (int k = 0; k < ranks; k++)
                {
                    var (pos, rot) = OnRing(ring, ring, deg, 0.05f + rankH * (k + 0.5f));
                    MeshKit.Box(parts[Mats.Panel(mat)], pos, new Vector3(chord, rankH - 0.012f, depth), rot, 0.8f);
                }
                var (capPos, capRot) = OnRing(ring, ring, deg, h + 0.03f);
                MeshKit.Box(parts[Mats.Frame(mat)], capPos, new Vector3(chord, 0.08f, 0.2f), capRot, 0.8f);
            }
            // tre stolpar: i båda ändar och i mitten
            foreach (float deg in new[] { -11.25f, 0f, 11.25f })
            {
                // Posts use the same doorway test as Skip, but at their own angles: both ends and
                // the center.
                if (gapHalf > 0 && Mathf.Abs(ArcMath.Point(ring, ring, deg).X) < gapHalf) continue;
                var (pos, rot) = OnRing(ring, ring, deg, (h + 0.15f) / 2f);
                MeshKit.Box(parts[Mats.Frame(mat)], pos, new Vector3(0.2f, h + 0.15f, 0.2f), rot, 1f);
            }
        }
        parts.Emit(go.transform, "ring");
        // One full-height collider per remaining slice, serving both the stone and the wood wall.
        for (int i = 0; i < slices; i++)
        {
            if (Skip(i)) continue;
            var (p, rt) = OnRing(ring, ring, -(slices - 1) / 2f * step + i * step, h / 2);
            Collider(go.transform, p, new Vector3(chord, h, depth + 0.05f), rt);
        }
        return go;
    }
    private static GameObject RingGate(float ring, string mat)
    {
        const float width = 2.6f, gh = 3.2f;
        // Half-opening = half gate width + 0.45 frame post + 0.05 clearance = 1.8. Slices centered
        // within 1.8 of X = 0 are removed.
        var go = RingWall(ring, 3f, mat, width / 2 + 0.45f + 0.05f);
        // The portcullis is parented with no offset, so it stands at the wall root's local origin.
        var grid = Models.Gate(new PieceInfo { Width = width, Height = gh, Style = GateStyle.Portcullis, Material = mat });
        grid.transform.SetParent(go.transform, false);
        float fh = Models.PortcullisFrameHeight(gh);
        // 1.3 + 0.225 = 1.525 centers each post collider on the 0.45-wide frame beside the
        // opening.
        float foff = width / 2 + 0.45f / 2;
        Collider(go.transform, new Vector3(-foff, fh / 2, 0), new Vector3(0.45f, fh, 0.55f), Quaternion.identity);
        Collider(go.transform, new Vector3(foff, fh / 2, 0), new Vector3(0.45f, fh, 0.55f), Quaternion.identity);
        // Lintel collider 0.4 tall at 3.45, spanning the opening and both posts (3.5 wide).
        Collider(go.transform, new Vector3(0, gh + 0.25f, 0), new Vector3(width + 0.9f, StandGap, 0.55f), Quaternion.identity);
        // Inactive children are included. The grid collider is parented to ba_grid, so it follows
        // that transform wherever it moves.
        foreach (Transform t in grid.GetComponentsInChildren<Transform>(true))
            if (t.name == "ba_grid") Collider(t, new Vector3(0, gh / 2, 0), new Vector3(width, gh, 0.16f), Quaternion.identity);
        return go;
    }

    /// <summary>Tribun längs ringen: tre steg med stolpar och sittplatser, och ett räcke överst.</summary>
    private static GameObject CurvedStand(float ring, string mat)
    {
        var go = new GameObject("ba_stand_model");
        var parts = new PartSet();
        int slices = ArcMath.Slices(ring);
        float step = 22.5f / slices;
        for (int k = 0; k < Steps; k++)
        {
            // r is the riser radius, front the tread center, yTop the tread top. Example: ring 10,
            // k = 0 gives r 10.4, front 10.825, yTop 0.42; k = 2 gives r 12.1, yTop 1.26.
            float r = ring + StandGap + k * StepDepth, front = r + StepDepth / 2, yTop = StepRise * (k + 1);
            for (int j = 0; j < slices; j++)
            {
                float deg = -11.25f + (j + 0.5f) * step;
                float chord = 2 * front * Mathf.Sin(step / 2 * Mathf.Deg2Rad) + 0.02f;
                var (cp, cr) = OnRing(ring, front, deg, yTop - 0.04f);
                MeshKit.Box(parts[Mats.Panel(mat)], cp, new Vector3(chord, 0.08f, StepDepth - 0.02f), cr, 0.8f);
                var (l, lr) = OnRing(ring, r, deg, yTop - StepRise / 2 - 0.04f);
                MeshKit.Box(parts[Mats.Panel(mat)], l, new Vector3(2 * r * Mathf.Sin(step / 2 * Mathf.Deg2Rad) + 0.02f, StepRise, 0.05f), lr, 0.8f);
                // Solid block from the ground to the tread top under each slice, so a tier cannot
                // be entered from below.
                Collider(go.transform, OnRing(ring, front, deg, yTop / 2).pos, new Vector3(chord, yTop, StepDepth), cr);
                if (j % 2 == 0)
                {
                    var (fp, fr) = OnRing(ring, r + 0.1f, deg, yTop / 2);
                    MeshKit.Box(parts[Mats.Frame(mat)], fp, new Vector3(0.12f, yTop, 0.12f), fr, 1f);
                }
                // Posts go on even slices and seats on odd ones. The slices == 1 case still gets a
                // seat, although that single slice also gets a post.
                if (j % 2 == 1 || slices == 1)
                {
                    var (sp, sr) = OnRing(ring, r + 0.3f, deg, yTop);
                    Seat(go.transform, sp, sr, 0.7f);
                }
            }
        }
        // The back rail stands at the outer edge of the last tier. Its collider runs from the
        // ground to 1.86, so it also blocks the space behind the stand.
        float attR = ring + StandGap + Steps * StepDepth;
        for (int s = 0; s < slices; s++)
        {
            float deg = -11.25f + (s + 0.5f) * step, chord = 2 * attR * Mathf.Sin(step / 2 * Mathf.Deg2Rad) + 0.02f;
            var (tp, tr) = OnRing(ring, attR, deg, 1.76f);
            MeshKit.Box(parts[Mats.Frame(mat)], tp, new Vector3(chord, 0.08f, 0.1f), tr, 0.8f);
            Collider(go.transform, OnRing(ring, attR, deg, 0.93f).pos, new Vector3(chord, 1.86f, 0.12f), tr);
            if (s % 2 == 0)
            {
                var (bp, br) = OnRing(ring, attR, deg, 0.905f);
                MeshKit.Box(parts[Mats.Frame(mat)], bp, new Vector3(0.12f, 1.81f, 0.12f), br, 1f);
            }
        }
        parts.Emit(go.transform, "stand"); return go;
    }

    /// <summary>Rak tribun: tre steg med stolpar och tre sittplatser per steg, och ett räcke baktill.</summary>
    private static GameObject StraightStand(float w, string mat)
    {
        var go = new GameObject("ba_stand_model");
        var parts = new PartSet();
        for (int k = 0; k < Steps; k++)
        {
            // The straight stand extends toward -Z. z is the tread center, and the riser at z +
            // StepDepth/2 is the edge nearest the origin, matching the curved version.
            float z = -(StandGap + k * StepDepth + StepDepth / 2), yTop = StepRise * (k + 1);
            MeshKit.Box(parts[Mats.Panel(mat)], new Vector3(0, yTop - 0.04f, z), new Vector3(w, 0.08f, StepDepth - 0.02f), Quaternion.identity, 0.8f);
            MeshKit.Box(parts[Mats.Panel(mat)], new Vector3(0, yTop - StepRise / 2 - 0.04f, z + StepDepth / 2), new Vector3(w, StepRise, 0.05f), Quaternion.identity, 0.8f);
            foreach (float x in new[] { -w / 2 + 0.1f, 0f, w / 2 - 0.1f })
                MeshKit.Box(parts[Mats.Frame(mat)], new Vector3(x, yTop / 2, z + StepDepth / 2 - 0.1f), new Vector3(0.12f, yTop, 0.12f), Quaternion.identity, 1f);
            Collider(go.transform, new Vector3(0, yTop / 2, z), new Vector3(w, yTop, StepDepth), Quaternion.identity);
            for (int s = 0; s < 3; s++)
                Seat(go.transform, new Vector3(-w / 3 + s * w / 3, yTop, z + StepDepth / 2 - 0.3f), Quaternion.identity, 0.9f);
        }
        float fz = -(StandGap + Steps * StepDepth);
        MeshKit.Box(parts[Mats.Frame(mat)], new Vector3(0, 1.76f, fz), new Vector3(w, 0.08f, 0.1f), Quaternion.identity, 0.8f);
        foreach (float x in new[] { -w / 2 + 0.06f, w / 2 - 0.06f })
            MeshKit.Box(parts[Mats.Frame(mat)], new Vector3(x, 0.905f, fz), new Vector3(0.12f, 1.81f, 0.12f), Quaternion.identity, 1f);
        Collider(go.transform, new Vector3(0, 0.93f, fz), new Vector3(w, 1.86f, 0.12f), Quaternion.identity);
        parts.Emit(go.transform, "stand"); return go;
    }

    private static GameObject Bench(float w, bool back, string mat)
    {
        var go = new GameObject("ba_bench_model");
        var parts = new PartSet();
        // Seat board 0.07 thick at 0.44; its depth reuses StandGap (0.4).
        MeshKit.Box(parts[Mats.Panel(mat)], new Vector3(0, 0.44f, 0), new Vector3(w, 0.07f, StandGap), Quaternion.identity, 0.8f);
        foreach (float x in new[] { -w / 2 + 0.25f, 0f, w / 2 - 0.25f })
        {
            MeshKit.Box(parts[Mats.Frame(mat)], new Vector3(x, 0.2f, 0), new Vector3(0.1f, StandGap, 0.32f), Quaternion.identity, 1f);
            // Backrest posts and boards lean back 10 degrees about X.
            if (back) MeshKit.Box(parts[Mats.Frame(mat)], new Vector3(x, 0.7f, -0.2f), new Vector3(0.08f, 0.6f, 0.06f), Quaternion.Euler(-10, 0, 0), 1f);
        }
        if (back) { MeshKit.Box(parts[Mats.Panel(mat)], new Vector3(0, 0.75f, -0.22f), new Vector3(w, 0.16f, 0.04f), Quaternion.Euler(-10, 0, 0), 0.8f);
            MeshKit.Box(parts[Mats.Panel(mat)], new Vector3(0, 0.95f, -0.25f), new Vector3(w, 0.12f, 0.04f), Quaternion.Euler(-10, 0, 0), 0.8f); }
        parts.Emit(go.transform, "bench");
        // Collider dimensions reuse StepRise and StandGap as plain sizes.
        Collider(go.transform, new Vector3(0, 0.22f, 0), new Vector3(w, StepRise, StandGap), Quaternion.identity);
        // Four seats centered at -3w/8, -w/8, w/8 and 3w/8, each w/4 - 0.05 wide. Example: w = 2
        // gives -0.75, -0.25, 0.25, 0.75, each 0.45 wide.
        for (int s = 0; s < 4; s++)
            Seat(go.transform, new Vector3(-w * 3 / 8 + s * w / 4, 0.48f, 0), Quaternion.identity, w / 4 - 0.05f);
        return go;
    }

    /// <summary>Kransgång, raksträcka: plankväggar på båda sidor, stolpar och tak.</summary>
    private static GameObject GangStraight(float w, float h, string mat)
    {
        var go = new GameObject("ba_gang_model");
        var parts = new PartSet();
        foreach (float s in new[] { -1f, 1f })
        {
            float x = s * (w / 2 + 0.06f);
            // Board count rounds h / 0.32, so h below 0.16 yields no boards.
            int boards = Mathf.RoundToInt(h / 0.32f);
            for (int k = 0; k < boards; k++)
                MeshKit.Box(parts[Mats.Panel(mat)], new Vector3(x, (k + 0.5f) * h / boards), new Vector3(0.1f, h / boards - 0.012f, 4f), Quaternion.identity, 0.8f);
            foreach (float z in new[] { -1.9f, 1.9f })
                MeshKit.Box(parts[Mats.Frame(mat)], new Vector3(s * (w / 2 + 0.16f), h / 2 + 0.1f, z), new Vector3(0.22f, h + 0.2f, 0.22f), Quaternion.identity, 1f);
            Collider(go.transform, new Vector3(x, h / 2, 0), new Vector3(0.14f, h, 4f), Quaternion.identity);
        }
        Roof(parts, go.transform, w, h, 4f, 0, mat);
        parts.Emit(go.transform, "gang"); return go;
    }
    /// <summary>
    /// Roof boards about 0.3 deep run along len, overhanging w by 0.5. Three beams sit beneath at
    /// both ends and the center, and one thin collider covers the whole roof.
    /// </summary>
    private static void Roof(PartSet set, Transform root, float w, float h, float len, float zc, string mat)
    {
        int boards = Mathf.RoundToInt(len / 0.3f);
        for (int k = 0; k < boards; k++)
            MeshKit.Box(set[Mats.Panel(mat)], new Vector3(0, h + 0.06f, zc - len / 2 + (k + 0.5f) * len / boards), new Vector3(w + 0.5f, 0.06f, len / boards - 0.01f), Quaternion.identity, 0.8f);
        foreach (float z in new[] { zc - len / 2 + 0.1f, zc, zc + len / 2 - 0.1f })
            MeshKit.Box(set[Mats.Frame(mat)], new Vector3(0, h - 0.06f, z), new Vector3(w + 0.5f, 0.16f, 0.18f), Quaternion.identity, 1f);
        Collider(root, new Vector3(0, h + 0.06f, zc), new Vector3(w + 0.5f, 0.12f, len), Quaternion.identity);
    }

    /// <summary>Kransgång i hörn: två plankväggar i rät vinkel, tre stolpar och tak.</summary>
    private static GameObject GangCorner(float w, float h, string mat)
    {
        var go = new GameObject("ba_gang_model");
        var parts = new PartSet();
        // The two walls sit on the -X and +Z sides, each len = w + 0.4 long.
        float len = w + StandGap;
        int boards = Mathf.RoundToInt(h / 0.32f);
        for (int k = 0; k < boards; k++)
        {
            float y = (k + 0.5f) * h / boards, bh = h / boards - 0.012f;
            MeshKit.Box(parts[Mats.Panel(mat)], new Vector3(-(w / 2 + 0.06f), y, 0), new Vector3(0.1f, bh, len), Quaternion.identity, 0.8f);
            MeshKit.Box(parts[Mats.Panel(mat)], new Vector3(0, y, w / 2 + 0.06f), new Vector3(len, bh, 0.1f), Quaternion.identity, 0.8f);
        }
        foreach (var c in new[] { new Vector3(-(w / 2 + 0.16f), 0, w / 2 + 0.16f), new Vector3(-(w / 2 + 0.16f), 0, -len / 2 + 0.1f), new Vector3(len / 2 - 0.1f, 0, w / 2 + 0.16f) })
            MeshKit.Box(parts[Mats.Frame(mat)], c + Vector3.up * (h / 2 + 0.1f), new Vector3(0.22f, h + 0.2f, 0.22f), Quaternion.identity, 1f);
        Collider(go.transform, new Vector3(-(w / 2 + 0.06f), h / 2, 0), new Vector3(0.14f, h, len), Quaternion.identity);
        Collider(go.transform, new Vector3(0, h / 2, w / 2 + 0.06f), new Vector3(len, h, 0.14f), Quaternion.identity);
        // Passing len - 0.5 cancels Roof's 0.5 overhang, so the roof is len square.
        Roof(parts, go.transform, len - 0.5f, h, len, 0, mat);
        parts.Emit(go.transform, "gang"); return go;
    }
    private static GameObject GroundStake()
    {
        var go = new GameObject("ba_ground_model");
        var parts = new PartSet();
        // The shaft reaches 0.3 below ground and has a tapered tip from 0.9 to 1.0. The rope loops
        // each turn 31 degrees further and alternate a ±5 degree tilt.
        MeshKit.Cylinder(parts[Mats.DarkWood], new Vector3(0, -0.3f, 0), new Vector3(0, 0.9f, 0), 0.06f, 0.05f, 8, false, true, 1f, 1f, false);
        MeshKit.Cylinder(parts[Mats.DarkWood], new Vector3(0, 0.9f, 0), new Vector3(0, 1.0f, 0), 0.05f, 0.01f, 8, false, true, 1f, 1f, false);
        for (int k = 0; k < 5; k++)
            MeshKit.Torus(parts[Mats.Rope], new Vector3(0, 0.35f + k * 0.03f, 0), Quaternion.Euler(0, k * 31, k % 2 == 0 ? 5 : -5), 0.12f, 0.016f, 18, 6, 4f, 1f);
        parts.Emit(go.transform, "stake");
        Collider(go.transform, new Vector3(0, 0.45f, 0), new Vector3(0.3f, 0.9f, 0.3f), Quaternion.identity);
        return go;
    }

    /// <summary>Hasselkäpp med ett rep som hänger i en båge bort mot nästa käpp.</summary>
    private static GameObject Vebond(float span)
    {
        var go = new GameObject("ba_vebond_model");
        var parts = new PartSet();
        var wood = Mats.Hazel;
        MeshKit.Cylinder(parts[wood], new Vector3(0, -0.3f, 0), new Vector3(0.02f, 0.75f, 0), 0.045f, 0.04f, 7, false, false, 1f, 1f, false);
        MeshKit.Cylinder(parts[wood], new Vector3(0.02f, 0.75f, 0), new Vector3(-0.01f, 1.3f, 0.01f), 0.04f, 0.033f, 7, false, true, 1f, 1f, false);
        MeshKit.Cylinder(parts[wood], new Vector3(0, 1.2f, 0), new Vector3(0.09f, 1.42f, 0), 0.02f, 0.012f, 6, false, true, 1f, 1f, false);
        MeshKit.Cylinder(parts[wood], new Vector3(-0.01f, 1.3f, 0.01f), new Vector3(-0.05f, 1.45f, 0), 0.025f, 0.012f, 6, false, true, 1f, 1f, false);
        Vector3 prev = new Vector3(0.03f, 1.28f, 0);
        for (int k = 1; k <= 10; k++)
        {
            float t = k / 10f;
            // Sag parabola: the drop is 0.88·t(1-t), largest at t = 0.5 (0.22, so y 1.06). At t =
            // 1 the rope ends at x = span, height 1.28.
            var next = new Vector3(0.03f + t * (span - 0.03f), 1.28f - 0.88f * t * (1 - t), 0);
            MeshKit.Cylinder(parts[Mats.Rope], prev, next, 0.014f, 5, false, 1f, 3);
            prev = next;
        }
        // Loop where the rope is tied to the stick, at the rope's start height.
        MeshKit.Torus(parts[Mats.Rope], new Vector3(0, 1.28f, 0), Quaternion.identity, 0.05f, 0.012f, 12, 5);
        parts.Emit(go.transform, "vebond");
        Collider(go.transform, new Vector3(0, 0.6f, 0), new Vector3(0.12f, 1.4f, 0.12f), Quaternion.identity);
        return go;
    }
}

/// <summary>Skrivbordspanelen lever med matchen: hävarmen dras ner när matchen körs, urtavlorna vrider sig till valt läge och timglaset vänds medan tiden löper.</summary>
public class DeskLook : MonoBehaviour
{
    /// <summary>
    /// Slots 0-2 are filled only by children named ba_dial_0 to ba_dial_2; any other index is
    /// ignored.
    /// </summary>
    private readonly Transform[] _dials = new Transform[3];
    private Gameplay.Desk _desk;
    private Transform _lever, _hourglass;
    /// <summary>
    /// _pullUntil holds the lever down after Pull. _hourAngle keeps the hourglass angle between
    /// frames so it turns smoothly.
    /// </summary>
    private float _pullUntil, _hourAngle;
    private RadiusRing _ring;

    private void Start()
    {
        _desk = GetComponent<Gameplay.Desk>();
        foreach (var t in GetComponentsInChildren<Transform>(true))
        {
            if (t.name == "ba_lever") _lever = t;
            else if (t.name == "ba_hourglass") _hourglass = t;
            else if (t.name.StartsWith("ba_dial_") && int.TryParse(t.name.Substring(8), out int i) && i is >= 0 and < 3) _dials[i] = t;
        }
        _ring = RadiusRing.Attach(gameObject);
    }

    /// <summary>
    /// Keeps the lever down for 1.2 s even when no match is running.
    /// </summary>
    public void Pull() => _pullUntil = Time.time + 1.2f;

    private void Update()
    {
        // Nothing moves until the desk reports itself valid.
        if (_desk == null || !_desk.Valid) return;
        var rules = _desk.Rules;
        bool down = _desk.Running || Time.time < _pullUntil;
        if (_lever != null)
            _lever.localRotation = Quaternion.RotateTowards(_lever.localRotation,
                Quaternion.Euler(down ? 32f : -30f, 0, 0), 160 * Time.deltaTime);
        // The death-rule dial assumes 3 positions, and its enum value is used directly as the
        // index.
        SetDial(0, (int)rules.Death, 3);
        SetDial(1, rules.TimeIndex, MatchRules.TimeLimits.Length);
        SetDial(2, rules.RoundsIndex, MatchRules.RoundChoices.Length);
        if (_hourglass != null)
        {
            float target = _desk.Running ? 180f : 0f;
            // 240 degrees per second turns the hourglass over in 0.75 s and back again when the
            // match stops.
            _hourAngle = Mathf.MoveTowards(_hourAngle, target, 240 * Time.deltaTime);
            _hourglass.localRotation = Quaternion.Euler(0, 0, _hourAngle);
        }
        // The field radius ring is positioned and shown only while marks are on or this desk's
        // panel is open.
        if (_ring != null && (Rooms.ShowMarks || UI.DeskPanel.IsOpenFor(_desk)))
        {
            _ring.transform.position = _desk.FieldCenter;
            _ring.Show(_desk.FieldRadius, 0.2f);
        }
    }

    private void SetDial(int i, int index, int count)
    {
        var t = _dials[i]; if (t == null) return;
        // Spreads indices evenly over -75..75 degrees. Example: count 5, index 2 gives 0, and
        // index 4 gives 75. A count of 0 or 1 pins the dial at 0, avoiding division by zero.
        float target = count <= 1 ? 0 : Mathf.Lerp(-75, 75, (float)index / (count - 1));
        t.localRotation = Quaternion.RotateTowards(t.localRotation, Quaternion.Euler(0, target, 0), 200 * Time.deltaTime);
    }
}
