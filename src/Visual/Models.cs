/*
 * Builds the arena props (judge's desk, spawn banner, berserk chamber, bet board, gate, rope net,
 * palisade barrier and notice board) as GameObject hierarchies made from boxes, cylinders,
 * spheres, tori, lathed profiles and a cloth grid. Each builder creates a root object, adds
 * geometry to a PartSet indexed by material, and calls Emit to place the result under a transform
 * with a part name. Some parts (the hourglass, dial pointers, lever, banner cloth, portcullis
 * grille and door wings) go into their own PartSets under child transforms from MeshKit.Child, so
 * moving or rotating such a child affects only its parts. The public constants fix heights and
 * sizes that several pieces are placed against.
 */
using System.Collections.Generic;
using BattleArena.Core;
using UnityEngine;

namespace BattleArena.Visual
{
    /// <summary>
    /// Procedurally built meshes for the arena pieces, each built around the local origin.
    /// </summary>
    internal static class Models
    {
        /// <summary>
        /// Height of the desk's top surface: the top planks are centred 0.025 below it, half their
        /// 0.05 thickness, and every item resting on the desk is offset from it.
        /// </summary>
        public const float DeskTop = 1.0f;
        /// <summary>
        /// Height of the banner's cross arm; the mast top, spike, collar, rope wraps and cloth
        /// pivot are all measured from it.
        /// </summary>
        public const float BannerTop = 3.1f;
        /// <summary>
        /// Centre height of the chamber's shield; the mast top, spike and ward ropes are placed
        /// relative to it.
        /// </summary>
        public const float ChamberShield = 2.05f;
        /// <summary>
        /// Thickness of each portcullis post (0.45); it is also the depth of the winch frame heads
        /// and, in Doors, the fraction of door height (0.45·h) at which the ring pull sits.
        /// </summary>
        public const float PostPortcullis = 0.45f;
        /// <summary>
        /// Width of each door post (0.7); it is also reused as the desk ledger's width, the texture
        /// scale of the door posts and lintel, the door footing height and the brace's starting
        /// height.
        /// </summary>
        public const float PostDoors = 0.7f;

        // --- judge's desk -----------------------------------------------------------------------

        public static GameObject Desk(string mat = "wood")
        {
            var root = new GameObject("ba_desk_model");
            // Each MeshKit call adds geometry to the builder that set[material] returns, so parts
            // are grouped by material until the single Emit call for the desk.
            var set = new PartSet();
            Material wood = Mats.Frame(mat), panel = Mats.Panel(mat), trim = Mats.Trim(mat), bronze = Mats.Bronze;
            // carved legs + stretchers + lectern cheeks
            float[] xs = { -0.78f, 0.78f }, zs = { -0.33f, 0.33f };
            // Four legs at x ±0.78, z ±0.33, each 0.96 tall and centred at 0.48, so their feet sit
            // on y=0 and their tops meet the aprons just under the planks.
            foreach (float x in xs)
                foreach (float z in zs)
                    MeshKit.Box(set[wood], new Vector3(x, 0.48f, z), new Vector3(0.12f, 0.96f, 0.12f), Quaternion.identity, 1.5f);
            // Front and back aprons span 0.81 to 0.95 in height, ending at the planks' underside
            // (DeskTop − 0.05).
            MeshKit.Box(set[wood], new Vector3(0, 0.88f, -0.33f), new Vector3(1.6f, 0.14f, 0.06f), Quaternion.identity, 1.5f);
            MeshKit.Box(set[wood], new Vector3(0, 0.88f, 0.33f), new Vector3(1.6f, 0.14f, 0.06f), Quaternion.identity, 1.5f);
            // Side aprons close the frame at each leg pair; the final argument on these boxes is
            // kept at 1.5 like the other frame parts.
            foreach (float x in xs) MeshKit.Box(set[wood], new Vector3(x, 0.88f, 0), new Vector3(0.06f, 0.14f, 0.6f), Quaternion.identity, 1.5f);
            // Low stretchers at y 0.2 join each side's legs, and the crosspiece on the next call
            // ties the two sides together.
            foreach (float x in xs) MeshKit.Box(set[wood], new Vector3(x, 0.2f, 0), new Vector3(0.07f, 0.08f, 0.6f), Quaternion.identity, 1.5f);
            MeshKit.Box(set[wood], new Vector3(0, 0.2f, 0), new Vector3(1.5f, 0.08f, 0.07f), Quaternion.identity, 1.5f);
            // top planks
            for (int i = 0; i < 3; i++)
                MeshKit.Box(set[panel], new Vector3(0, DeskTop - 0.025f, -0.29f + i * 0.29f), new Vector3(1.86f, 0.05f, 0.285f), Quaternion.identity, 1.2f);
            // studs
            foreach (float x in new[] { -0.9f, 0.9f })
                foreach (float z in new[] { -0.4f, 0.4f })
                    MeshKit.Box(set[trim], new Vector3(x, DeskTop + 0.003f, z), new Vector3(0.1f, 0.012f, 0.1f), Quaternion.identity, 4f);
            // open ledger on a small stand
            var lean = Quaternion.Euler(-28f, 0, 0);
            // The ledger board is tilted back 28° about X; its width reuses PostDoors, so changing
            // the door post width also resizes this board.
            MeshKit.Box(set[panel], new Vector3(-0.15f, DeskTop + 0.17f, 0.3f), new Vector3(PostDoors, 0.03f, 0.36f), lean, 1.5f);
            // Upright stand behind the tilted board, rising 0.16 from the desk top.
            MeshKit.Box(set[wood], new Vector3(-0.15f, DeskTop + 0.08f, 0.42f), new Vector3(0.66f, 0.16f, 0.04f), Quaternion.identity, 1.5f);
            // The parchment shares the board's tilt and sits 0.02 higher and slightly forward, so
            // it lies on the board's face.
            MeshKit.Box(set[Mats.Parchment], new Vector3(-0.15f, DeskTop + 0.19f, 0.29f), new Vector3(0.56f, 0.006f, 0.28f), lean, 2f);
            set.Emit(root.transform, "desk");

            // war horn lying on the desk
            var horn = new PartSet();
            // The horn is built in its own PartSet and placed right of centre, toward the back
            // edge of the top.
            HornShape(horn, new Vector3(0.35f, DeskTop + 0.10f, 0.22f));
            horn.Emit(root.transform, "horn");

            // hourglass: bronze caps, three posts, a glass body and sand in the lower bulb
            var hg = MeshKit.Child(root.transform, "ba_hourglass", new Vector3(-0.68f, DeskTop + 0.17f, -0.05f), Quaternion.identity);
            var hgSet = new PartSet();
            foreach (float by in new[] { -0.155f, 0.155f })
            {
                // Each cap is a 0.024-thick disc of radius 0.1 centred on ±0.155, covering the
                // post ends at ±0.145.
                MeshKit.Cylinder(hgSet[bronze], new Vector3(0, by - 0.012f, 0), new Vector3(0, by + 0.012f, 0), 0.100f, 16, true);
            }
            for (int i = 0; i < 3; i++)
            {
                // Three posts at 0°, 120° and 240° on a 0.08 radius, e.g. i=1 gives (−0.04, 0,
                // 0.069).
                float a = i * 360f / 3 * Mathf.Deg2Rad;
                var c = new Vector3(Mathf.Cos(a) * 0.08f, 0, Mathf.Sin(a) * 0.08f);
                MeshKit.Cylinder(hgSet[wood], c + Vector3.down * 0.145f, c + Vector3.up * 0.145f, 0.011f, 6, false);
            }
            // The profile runs from −0.145 to 0.145, the same span as the posts, with x largest
            // (0.065) at ±0.07 and smallest (0.008) at the middle, which gives the two bulbs and
            // the narrow neck.
            var halfProfile = new List<Vector2> {
                new Vector2(0.002f, -0.145f), new Vector2(0.060f, -0.130f), new Vector2(0.065f, -0.070f),
                new Vector2(0.012f, -0.005f), new Vector2(0.008f, 0f), new Vector2(0.012f, 0.005f),
                new Vector2(0.065f, 0.070f), new Vector2(0.060f, 0.130f), new Vector2(0.002f, 0.145f) };
            MeshKit.Lathe(hgSet[Mats.Glass], halfProfile, 18);
            // The sand fills only the lower bulb, from −0.143 up to −0.07, with x at most 0.055 so
            // it stays inside the glass's 0.060–0.065.
            var sandProfile = new List<Vector2> {
                new Vector2(0.001f, -0.143f), new Vector2(0.055f, -0.128f), new Vector2(0.050f, -0.100f),
                new Vector2(0.001f, -0.070f) };
            MeshKit.Lathe(hgSet[Mats.Sand], sandProfile, 14);
            hgSet.Emit(hg, "hourglass");

            // three brass dials with pointers
            for (int di = 0; di < 3; di++)
            {
                // Dials sit in a row along the front edge (z −0.30) at x −0.30, −0.02 and 0.26,
                // resting on the desk top.
                var pos = new Vector3(-0.30f + di * 0.28f, DeskTop, -0.30f);
                var dSet = new PartSet();
                MeshKit.Cylinder(dSet[bronze], pos, pos + Vector3.up * 0.018f, 0.075f, 18, true);
                for (int i = 0; i < 6; i++)
                {
                    // Six ticks from −75° to 75° in 30° steps; sin gives x and cos gives z, so 0°
                    // points along +Z, and each tick is yawed by the same angle to face the
                    // centre.
                    float ang = (-75f + i * 30f) * Mathf.Deg2Rad;
                    MeshKit.Box(dSet[trim], pos + new Vector3(Mathf.Sin(ang) * 0.062f, 0.020f, Mathf.Cos(ang) * 0.062f),
                        new Vector3(0.008f, 0.006f, 0.018f), Quaternion.Euler(0, ang * Mathf.Rad2Deg, 0), 8f);
                }
                dSet.Emit(root.transform, "dial" + di);
                // The pointer has its own child transform 0.02 above the face, so rotating that
                // child turns only the pointer and not the ticks.
                var ptr = MeshKit.Child(root.transform, "ba_dial_" + di, pos + Vector3.up * 0.020f, Quaternion.identity);
                var pSet = new PartSet();
                // The pointer box is offset along +Z, so at zero rotation it points between the
                // two middle ticks at ±15°.
                MeshKit.Box(pSet[trim], new Vector3(0, 0.008f, 0.028f), new Vector3(0.016f, 0.014f, 0.06f), Quaternion.identity, 8f);
                MeshKit.Cylinder(pSet[trim], Vector3.zero, Vector3.up * 0.024f, 0.012f, 8);
                pSet.Emit(ptr, "pointer");
            }

            // bracket + lever at the desk's side
            var bSet = new PartSet();
            // Bracket plate on the right side of the desk, 0.38 below the top; the pin on the next
            // call runs from x 0.86 to 0.97.
            MeshKit.Box(bSet[trim], new Vector3(0.88f, DeskTop - 0.38f, 0), new Vector3(0.05f, 0.22f, 0.16f), Quaternion.identity, 4f);
            MeshKit.Cylinder(bSet[trim], new Vector3(0.86f, DeskTop - 0.38f, 0), new Vector3(0.97f, DeskTop - 0.38f, 0), 0.025f, 10);
            bSet.Emit(root.transform, "bracket");
            // The lever pivots at the pin's outer end and starts tilted −30° about X; its parts
            // are built along local +Y from that pivot.
            var lever = MeshKit.Child(root.transform, "ba_lever",
                new Vector3(0.95f, DeskTop - 0.38f, 0), Quaternion.Euler(-30f, 0, 0));
            var lSet = new PartSet();
            // Shaft 0.72 long, with an iron collar over its base, a knob at 0.75 and a leather
            // grip from 0.5 to 0.68.
            MeshKit.Cylinder(lSet[wood], Vector3.zero, Vector3.up * 0.72f, 0.030f, 10);
            MeshKit.Cylinder(lSet[trim], Vector3.up * 0.00f, Vector3.up * 0.10f, 0.036f, 10);
            MeshKit.Sphere(lSet[trim], Vector3.up * 0.75f, 0.05f, 12, 8);
            MeshKit.Cylinder(lSet[Mats.Leather], Vector3.up * 0.50f, Vector3.up * 0.68f, 0.036f, 10, false);
            lSet.Emit(lever, "arm");
            return root;
        }

        // curled war horn: bell rim at 'at', tapering toward -X into the mouthpiece
        private static void HornShape(PartSet set, Vector3 at)
        {
            // prev and prevR carry the previous sample's centre and radius, so each segment joins
            // the last one with no gap.
            Vector3 prev = Vector3.zero;
            float prevR = 0f;
            for (int i = 0; i <= 9; i++)
            {
                // Ten samples (t = 0, 1/9 … 1) give nine tapered segments.
                float t = i / 9f;
                float curl = Mathf.Lerp(-10f, 95f, t) * Mathf.Deg2Rad;
                // x runs back 0.42 along −X, y follows sin of an angle swept from −10° to 95°, and
                // z bows out to −0.10 at t=0.5 and returns; at t=0 this gives at + (0, −0.051, 0).
                var p = at + new Vector3(-0.42f * t, 0.12f * Mathf.Sin(curl) - 0.03f, -0.10f * Mathf.Sin(t * Mathf.PI));
                // Radius shrinks from 0.075 at the bell to 0.016 at the mouthpiece; the 0.8 power
                // makes it shrink faster early (at t=0.5 the blend is 0.574, not 0.5).
                float r = Mathf.Lerp(0.075f, 0.016f, Mathf.Pow(t, 0.8f));
                // No segment is built on the first pass because there is no previous point yet;
                // the last argument is true only on the final, mouthpiece segment.
                if (i > 0) MeshKit.Cylinder(set[Mats.Horn], prev, p, prevR, r, 12, false, i == 9);
                prev = p;
                prevR = r;
            }
            // The bronze ring is centred on the t=0 bell point, with radius 0.076 just over the
            // bell's 0.075.
            MeshKit.Torus(set[Mats.Bronze], at + new Vector3(0, -0.03f + 0.12f * Mathf.Sin(-10f * Mathf.Deg2Rad), 0),
                Quaternion.Euler(0, 0, 90f), 0.076f, 0.008f, 18, 6);
            // Two small dark-wood feet under the horn at x −0.05 and −0.30.
            foreach (float x in new[] { -0.05f, -0.30f })
                MeshKit.Box(set[Mats.DarkWood], at + new Vector3(x, -0.07f, -0.02f), new Vector3(0.03f, 0.08f, 0.03f), Quaternion.identity, 4f);
        }

        // --- spawn banner -----------------------------------------------------------------------

        public static GameObject Banner(string mat = "stone")
        {
            var root = new GameObject("ba_banner_model");
            var set = new PartSet();
            // Base block is 0.32 tall and centred at 0.16, so it stands on y=0; the mast starts at
            // 0.3, inside the trim band.
            MeshKit.Box(set[Mats.Block(mat)], new Vector3(0, 0.16f, 0), new Vector3(0.56f, 0.32f, 0.56f), Quaternion.identity, 1.5f);
            MeshKit.Box(set[Mats.Trim(mat)], new Vector3(0, 0.26f, 0), new Vector3(0.58f, 0.05f, 0.58f), Quaternion.identity, 4f);
            MeshKit.Cylinder(set[Mats.DarkWood], new Vector3(0, 0.3f, 0), new Vector3(0, BannerTop + 0.35f, 0), 0.06f, 10);
            // Iron spike on the mast top, tapering from radius 0.045 to 0.004; the collar on the
            // next call covers the joint.
            MeshKit.Cylinder(set[Mats.BlackIron], new Vector3(0, BannerTop + 0.35f, 0), new Vector3(0, BannerTop + 0.6f, 0),
                0.045f, 0.004f, 8, false, true);
            MeshKit.Cylinder(set[Mats.BlackIron], new Vector3(0, BannerTop + 0.3f, 0), new Vector3(0, BannerTop + 0.36f, 0), 0.07f, 10);
            // cross arm
            MeshKit.Cylinder(set[Mats.DarkWood], new Vector3(-0.6f, BannerTop, 0.06f), new Vector3(0.6f, BannerTop, 0.06f), 0.035f, 8);
            // ropes wrapping the mast
            for (int i = 0; i < 4; i++)
                MeshKit.Torus(set[Mats.Rope], new Vector3(0, BannerTop - 0.03f + i * 0.02f, 0.03f),
                    Quaternion.Euler(0, 0, (i % 2 == 0) ? 35f : -35f), 0.07f, 0.008f, 14, 5, 3f);
            // Iron balls cap both ends of the 1.2-long cross arm.
            foreach (float x in new[] { -0.6f, 0.6f })
                MeshKit.Sphere(set[Mats.BlackIron], new Vector3(x, BannerTop, 0.06f), 0.045f, 10, 6);
            set.Emit(root.transform, "banner");

            // cloth pennant hangs from the cross arm
            var pennant = MeshKit.Child(root.transform, "ba_cloth", new Vector3(0, BannerTop, 0.07f), Quaternion.identity);
            var clothSet = new PartSet();
            // A 1.05-wide cloth fits between the arm's end balls at ±0.6; it hangs 1.75 below the
            // pivot.
            Cloth(clothSet[Mats.Cloth(Color.red)], 1.05f, 1.75f);
            clothSet.Emit(pennant, "cloth");
            return root;
        }

        // --- berserk chamber --------------------------------------------------------------------

        public static GameObject Chamber(string mat = "stone")
        {
            var root = new GameObject("ba_chamber_model");
            var set = new PartSet();
            // Same plinth as the banner but 0.06 narrower; the mast runs to 0.65 above the shield
            // centre.
            MeshKit.Box(set[Mats.Block(mat)], new Vector3(0, 0.16f, 0), new Vector3(0.50f, 0.32f, 0.50f), Quaternion.identity, 1.5f);
            MeshKit.Box(set[Mats.Trim(mat)], new Vector3(0, 0.26f, 0), new Vector3(0.52f, 0.05f, 0.52f), Quaternion.identity, 4f);
            MeshKit.Cylinder(set[Mats.DarkWood], new Vector3(0, 0.3f, 0), new Vector3(0, ChamberShield + 0.65f, 0), 0.06f, 10);
            MeshKit.Cylinder(set[Mats.BlackIron], new Vector3(0, ChamberShield + 0.65f, 0), new Vector3(0, ChamberShield + 0.85f, 0),
                0.045f, 0.004f, 8, false, true);
            // round shield with an iron rim, bosses and slats
            var sc = new Vector3(0, ChamberShield, 0.1f);
            // Shield disc of radius 0.44, 0.05 thick along Z, centred 0.1 in front of the mast.
            MeshKit.Cylinder(set[Mats.Planks], sc - new Vector3(0, 0, 0.025f), sc + new Vector3(0, 0, 0.025f), 0.44f, 24, true);
            // The iron rim's ring radius equals the disc's 0.44.
            MeshKit.Torus(set[Mats.BlackIron], sc, Quaternion.Euler(90, 0, 0), 0.44f, 0.022f, 28, 6);
            // The loop runs once per face: yaw is a z offset of ±0.03, putting the slats 0.005
            // proud of each face and the bosses at ±0.048.
            foreach (float yaw in new[] { -0.03f, 0.03f })
            {
                MeshKit.Sphere(set[Mats.BlackIron], sc + new Vector3(0, 0, yaw * 1.6f), 0.085f, 12, 8);
                foreach (float x in new[] { -0.22f, 0, 0.22f })
                    MeshKit.Box(set[Mats.DarkWood], sc + new Vector3(x + 0.11f, 0, yaw),
                        new Vector3(0.012f, Mathf.Sqrt(0.44f * 0.44f - (x + 0.11f) * (x + 0.11f)) * 1.9f, 0.006f),
                        Quaternion.identity, 8f);
            }
            // ward ropes
            for (int i = 0; i < 3; i++)
                MeshKit.Torus(set[Mats.Rope], new Vector3(0, ChamberShield + 0.30f - i * 0.30f, 0.02f),
                    Quaternion.identity, 0.075f, 0.009f, 14, 5, 3f);
            set.Emit(root.transform, "chamber");
            return root;
        }

        // --- bet board --------------------------------------------------------------------------

        public static GameObject BetBoard(string mat = "wood")
        {
            var root = new GameObject("ba_betboard_model");
            var set = new PartSet();
            // posts + panel
            foreach (float x in new[] { -0.75f, 0.75f })
                MeshKit.Box(set[Mats.Frame(mat)], new Vector3(x, 1.15f, 0), new Vector3(0.12f, 2.3f, 0.12f), Quaternion.identity, 1f);
            // Panel 1.4 × 1.1 centred at 1.5 between the posts; the slate from the next call is
            // 0.012 thick and stands just in front of it at z −0.015.
            MeshKit.Box(set[Mats.Panel(mat)], new Vector3(0, 1.5f, 0.02f), new Vector3(1.4f, 1.1f, 0.06f), Quaternion.identity, 1f);
            // recessed slate with two columns of cards
            MeshKit.Box(set[Mats.BlackWood], new Vector3(0, 1.5f, -0.015f), new Vector3(1.2f, 0.92f, 0.012f), Quaternion.identity, 1.5f);
            for (int col = 0; col < 2; col++)
                for (int row = 0; row < 5; row++)
                {
                    // Left or right column; the −0.04 below shifts each card's centre left within
                    // its column.
                    float cx = col == 0 ? -0.30f : 0.30f;
                    // Card widths cycle 0.34, 0.28, 0.22 with row + col, e.g. row 2, col 1 gives
                    // 0.34 − 0 = 0.34.
                    float cw = 0.34f - ((row + col) % 3) * 0.06f;
                    // Five rows from y 1.82 down to 1.34 at z −0.024, in front of the slate's face
                    // at −0.021.
                    MeshKit.Box(set[Mats.Parchment], new Vector3(cx - 0.04f, 1.82f - row * 0.12f, -0.024f),
                        new Vector3(cw, 0.014f, 0.004f), Quaternion.identity, 8f);
                }
            // centre rule dividing the two columns
            MeshKit.Box(set[Mats.Parchment], new Vector3(0, 1.50f, -0.024f), new Vector3(0.012f, 0.80f, 0.004f), Quaternion.identity, 8f);
            // tally marks along the bottom, every fifth struck across
            for (int i = 0; i < 9; i++)
                MeshKit.Box(set[Mats.Parchment], new Vector3(-0.42f + i * 0.06f + (i % 5 == 4 ? -0.12f : 0), 1.17f, -0.024f),
                    new Vector3(0.012f, 0.14f, 0.004f), Quaternion.Euler(0, 0, (i % 5 == 4) ? 60f : 0f), 8f);
            // iron rule plate along the top
            MeshKit.Box(set[Mats.BlackIron], new Vector3(0, 2.02f, -0.03f), new Vector3(1.42f, 0.03f, 0.02f), Quaternion.identity, 4f);
            // sloped hood roof
            MeshKit.Box(set[Mats.Frame(mat)], new Vector3(0, 2.33f, 0.03f), new Vector3(1.7f, 0.05f, 0.42f), Quaternion.Euler(-12f, 0f, 0f), 1f);
            // counter shelf with a strongbox and coin stacks
            MeshKit.Box(set[Mats.Frame(mat)], new Vector3(0, 0.9f, -0.12f), new Vector3(1.4f, 0.05f, 0.28f), Quaternion.identity, 1f);
            // Strongbox 0.36 wide on the shelf's right side, spanning x 0.20–0.56 and with its
            // front face at z −0.25.
            MeshKit.Box(set[Mats.DarkWood], new Vector3(0.38f, 1.02f, -0.14f), new Vector3(0.36f, 0.2f, 0.22f), Quaternion.identity, 3f);
            // Bronze bands at x 0.24 and 0.52 are slightly larger than the box, so they stand
            // proud of it.
            foreach (float hx in new[] { 0.24f, 0.52f })
                MeshKit.Box(set[Mats.Bronze], new Vector3(hx, 1.02f, -0.14f), new Vector3(0.03f, 0.205f, 0.225f), Quaternion.identity, 4f);
            // Lock plate on the box's front face at z −0.255.
            MeshKit.Box(set[Mats.Bronze], new Vector3(0.38f, 1.05f, -0.255f), new Vector3(0.06f, 0.07f, 0.012f), Quaternion.identity, 4f);
            // Five coins stacked 0.012 apart in height, with x alternating by 0.05 and z cycling
            // through three offsets so the stack looks uneven.
            for (int i = 0; i < 5; i++)
                MeshKit.Cylinder(set[Mats.Gold], new Vector3(-0.30f + (i % 2) * 0.05f, 0.93f + i * 0.012f, -0.12f + (i % 3) * 0.02f),
                    new Vector3(-0.30f + (i % 2) * 0.05f, 0.94f + i * 0.012f, -0.12f + (i % 3) * 0.02f), 0.035f, 12);
            // Two loose coins lie flat on the shelf beside the stack.
            foreach (float px in new[] { -0.10f, 0.02f })
                MeshKit.Cylinder(set[Mats.Gold], new Vector3(px, 0.93f, -0.20f), new Vector3(px, 0.94f, -0.20f), 0.035f, 12);
            set.Emit(root.transform, "betboard");
            return root;
        }

        // double-sided cloth panel hanging down from the origin
        private static void Cloth(MeshBuilder mb, float w, float h)
        {
            // front and back faces, slightly apart; the hem curves up toward the middle
            for (int side = 0; side < 2; side++)
            {
                // The two faces sit 0.02 apart, each with its own normal (−Z front, +Z back).
                float off = side == 0 ? -0.01f : 0.01f;
                var n = new Vector3(0, 0, side == 0 ? -1f : 1f);
                // grid vertices with a ripple that grows toward the hem
                int[,] vi = new int[9, 13];
                for (int j = 0; j <= 12; j++)
                    for (int i = 0; i <= 8; i++)
                    {
                        float u = i / 8f, v = j / 12f;
                        // Taper is 1 at the side edges and 0.8 at the centre (u=0.5), so the hem
                        // is curved.
                        float taper = 1f - 0.20f * (1f - Mathf.Abs(u - 0.5f) * 2f);
                        // Rows above the hem hang straight at −h·v; only j=12 reaches v=1, and the
                        // next step sets that row to −h·taper, e.g. for h=1.75 the middle is at
                        // −1.4 and the corners at −1.75.
                        float y = -h * v * (v < 0.99f ? 1f : taper);
                        if (j == 12) y = -h * taper;
                        // The sideways ripple has amplitude 0.04·v, so the top row is flat on the
                        // pivot line and the hem moves most.
                        float z = off + 0.04f * Mathf.Sin(u * Mathf.PI * 2f + v * 1.5f) * v;
                        // Texture coords repeat twice across and 3.4 times down.
                        vi[i, j] = mb.Add(new Vector3((u - 0.5f) * w, y, z), n, new Vector2(u * 2f, v * 3.4f));
                    }
                for (int j = 0; j < 12; j++)
                    for (int i = 0; i < 8; i++)
                    {
                        // Winding is reversed on the back face so each face's triangles point the
                        // same way as its normal.
                        if (side == 0) mb.Quad(vi[i, j], vi[i + 1, j], vi[i + 1, j + 1], vi[i, j + 1]);
                        else mb.Quad(vi[i, j], vi[i, j + 1], vi[i + 1, j + 1], vi[i + 1, j]);
                    }
            }
        }

        // --- gate -------------------------------------------------------------------------------

        public static GameObject Gate(PieceInfo g)
        {
            // Only GateStyle.Portcullis gives a portcullis; every other style gives double doors.
            return g.Style == GateStyle.Portcullis
                ? Portcullis(g.Width, g.Height, g.Material)
                : Doors(g.Width, g.Height, g.Material);
        }

        /// <summary>
        /// Frame height for a portcullis opening of height h, e.g. h=3 gives 6.8.
        /// </summary>
        public static float PortcullisFrameHeight(float h) => 2 * h + 0.8f;

        private static GameObject Portcullis(float w, float h, string mat)
        {
            var root = new GameObject("ba_gate_model");
            var set = new PartSet();
            Material wood = Mats.Frame(mat), iron = Mats.BlackIron;
            float frameH = PortcullisFrameHeight(h);
            // Post centres sit half of PostPortcullis (0.225) beyond the opening's edge, so their
            // inner faces line up with ±w/2.
            float post = w / 2f + 0.225f;
            // posts and the stone footing blocks they sit on
            foreach (float sx in new[] { -1f, 1f })
            {
                // Each side has a front and back post at z ±0.17; the footing block's material is
                // marble or grausten when mat names one of those and stone otherwise.
                foreach (float zo in new[] { -0.17f, 0.17f })
                    MeshKit.Box(set[wood], new Vector3(sx * post, frameH / 2f, zo), new Vector3(PostPortcullis, frameH, 0.2f), Quaternion.identity, 1f);
                MeshKit.Box(set[Mats.Block(mat == "marble" || mat == "grausten" ? mat : "stone")], new Vector3(sx * post, 0.2f, 0), new Vector3(0.65f, 0.4f, 0.65f), Quaternion.identity, 1.5f);
            }
            // top beam (double front-and-back) + counterweight beam above it
            foreach (float zo in new[] { -0.17f, 0.17f })
            {
                // The lower beam spans h+0.05 to h+0.45 over the opening; the upper beam's top is
                // flush with frameH.
                MeshKit.Box(set[wood], new Vector3(0, h + 0.25f, zo), new Vector3(w + 0.9f, 0.4f, 0.2f), Quaternion.identity, 1f);
                MeshKit.Box(set[wood], new Vector3(0, frameH - 0.2f, zo), new Vector3(w + 0.9f + 0.3f, 0.4f, 0.2f), Quaternion.identity, 1f);
            }
            // The winch drum sits 0.25 above the frame, and its width equals the opening.
            float winchY = frameH + 0.25f;
            MeshKit.Cylinder(set[Mats.Timber(mat)], new Vector3(-w / 2f, winchY, 0), new Vector3(w / 2f, winchY, 0), 0.16f, 14);
            // winch shaft with four hand-bars, boxed frame head and windlass
            foreach (float sx in new[] { -1f, 1f })
            {
                MeshKit.Box(set[wood], new Vector3(sx * (w / 2f + 0.1f), frameH + 0.15f, 0), new Vector3(0.15f, 0.5f, PostPortcullis), Quaternion.identity, 2f);
                for (int i = 0; i < 4; i++)
                {
                    // Four hand-bars per side, each 0.5 long, rotated 90° apart about X at the
                    // drum's axle line.
                    var d = Quaternion.Euler(i * 90f, 0, 0);
                    MeshKit.Cylinder(set[wood], new Vector3(sx * (w / 2f + 0.25f), winchY, 0),
                        new Vector3(sx * (w / 2f + 0.25f), winchY, 0) + d * Vector3.up * 0.5f, 0.03f, 6);
                }
            }
            // The iron wrap is 0.1 shorter than the drum at each end, with radius 0.165 just over
            // the drum's 0.16.
            MeshKit.Cylinder(set[iron], new Vector3(-w / 2f + 0.1f, winchY, 0), new Vector3(w / 2f - 0.1f, winchY, 0), 0.165f, 14, false, 6f);
            set.Emit(root.transform, "frame");

            // grille: vertical bars + iron hooping bands + finials
            var ascend = MeshKit.Child(root.transform, "ba_grid", Vector3.zero, Quaternion.identity);
            var gSet = new PartSet();
            // At least four gaps at about 0.34 pitch, e.g. w=3 gives 9 gaps and 10 bars 0.333
            // apart.
            int bars = Mathf.Max(4, Mathf.RoundToInt(w / 0.34f));
            float pitch = w / bars;
            for (int i = 0; i <= bars; i++)
            {
                float x = -w / 2f + i * pitch;
                // Only the two end bars are clamped, to ±(w/2 − 0.04); for w=3 that is ±1.46.
                if (i == 0 || i == bars) x = Mathf.Clamp(x, -w / 2f + 0.04f, w / 2f - 0.04f); // end bars sit inside the guide rails
                // Bars run from 0.24 up to h, and a spike tapers from 0.24 down to 0.02 below
                // each.
                MeshKit.Box(gSet[iron], new Vector3(x, h / 2f + 0.12f, 0), new Vector3(0.06f, h - 0.24f, 0.06f), Quaternion.identity, 3f);
                MeshKit.Cylinder(gSet[iron], new Vector3(x, 0.24f, 0), new Vector3(x, 0.02f, 0), 0.035f, 0.004f, 6, false, true);
            }
            // At least three spacings at about 0.48, e.g. h=3 gives 6 and so 7 bands from y 0.3 up
            // to h − 0.1 = 2.9.
            int bands = Mathf.Max(3, Mathf.RoundToInt(h / 0.48f));
            for (int i = 0; i <= bands; i++)
            {
                float y = 0.3f + i * (h - 0.4f) / bands;
                MeshKit.Box(gSet[iron], new Vector3(0, y, 0.045f), new Vector3(w - 0.06f, 0.05f, 0.03f), Quaternion.identity, 3f);
            }
            // Two finials at ±0.3·w rise 0.6 above the grille's top.
            foreach (float fx in new[] { -0.3f, 0.3f })
                MeshKit.Cylinder(gSet[iron], new Vector3(fx * w, h - 0.1f, 0), new Vector3(fx * w, h + 0.6f, 0), 0.02f, 6, false);
            gSet.Emit(ascend, "grid");
            return root;
        }

        private static GameObject Doors(float w, float h, string mat)
        {
            var root = new GameObject("ba_gate_model");
            var set = new PartSet();
            Material wood = Mats.Frame(mat), metal = Mats.Trim(mat);
            float post = PostDoors;
            // Post centres sit half a post width beyond ±w/2, so their inner faces meet the
            // opening's edge.
            float x = w / 2f + post / 2;
            // The lintel spans h to h+1.2, so the posts are built to that same total height.
            float totalH = h + 1.2f;
            // posts: timber with stone footings and hinge barrels
            foreach (float sx in new[] { -1f, 1f })
            {
                MeshKit.Box(set[wood], new Vector3(sx * x, totalH / 2f, 0), new Vector3(post, totalH, 0.8f), Quaternion.identity, PostDoors);
                MeshKit.Box(set[Mats.Block(mat == "marble" || mat == "grausten" ? mat : "stone")], new Vector3(sx * x, 0.35f, 0), new Vector3(post + 0.3f, PostDoors, 1.1f), Quaternion.identity, 1f);
                // Three hinge barrels per side at bottoms 0.6 + i·(h−1.2)/2, e.g. h=3 gives 0.6,
                // 1.5, 2.4, with the top barrel ending at h−0.3.
                for (int i = 0; i < 3; i++)
                    MeshKit.Cylinder(set[metal], new Vector3(sx * (w / 2f + 0.02f), 0.6f + i * (h - 1.2f) / 2f, 0.3f),
                        new Vector3(sx * (w / 2f + 0.02f), 0.9f + i * (h - 1.2f) / 2f, 0.3f), 0.05f, 8);
            }
            // header lintel with iron band
            MeshKit.Box(set[wood], new Vector3(0, h + 0.6f, 0), new Vector3(w + 2 * post + 0.6f, 1.2f, 0.9f), Quaternion.identity, PostDoors);
            // Iron band on the lintel's front face at z −0.46, just outside its 0.45 half-depth.
            MeshKit.Box(set[metal], new Vector3(0, h + 0.6f, -0.46f), new Vector3(w + 2 * post + 0.6f, 0.12f, 0.03f), Quaternion.identity, 2f);
            set.Emit(root.transform, "frame");

            // door wings, each on its own pivot child
            foreach (float sx in new[] { -1f, 1f })
            {
                // Each wing's pivot is at its hinge line (x = ±w/2, z 0.3), and its boards are
                // built toward the centre (−sx), so rotating the child about Y swings the wing.
                var wing = MeshKit.Child(root.transform, sx < 0 ? "ba_wing_l" : "ba_wing_r", new Vector3(sx * (w / 2f), 0, 0.3f), Quaternion.identity);
                var wSet = new PartSet();
                float halfW = w / 2f - 0.03f; // a little clearance between the wings
                // At least three boards of about 0.32, e.g. w=3 gives halfW 1.47, 5 boards of
                // 0.294 each.
                int boards = Mathf.Max(3, Mathf.RoundToInt(halfW / 0.32f));
                float bw = halfW / boards;
                for (int i = 0; i < boards; i++)
                {
                    // Board centres step outward from the hinge at bw·(i + 0.5) toward the
                    // opening's centre.
                    float bx = -sx * (bw * (i + 0.5f));
                    MeshKit.Box(wSet[Mats.Timber(mat)], new Vector3(bx, h / 2f + 0.02f, 0), new Vector3(bw - 0.012f, h - 0.04f, 0.16f), Quaternion.identity, 0.8f);
                }
                // iron straps on both faces + a diagonal brace + a ring pull
                foreach (float sy in new[] { 0.6f, h / 2f, h - 0.6f })
                {
                    // Straps at 0.6, h/2 and h−0.6, mirrored on both faces at z ±0.09, just past
                    // the 0.16-thick boards.
                    MeshKit.Box(wSet[metal], new Vector3(-sx * halfW / 2f, sy, -0.09f), new Vector3(halfW - 0.05f, 0.14f, 0.025f), Quaternion.identity, 2f);
                    MeshKit.Box(wSet[metal], new Vector3(-sx * halfW / 2f, sy, 0.09f), new Vector3(halfW - 0.05f, 0.14f, 0.025f), Quaternion.identity, 2f);
                }
                // The brace runs from near the hinge at height 0.7 to near the free edge at
                // mid-height; FromToRotation turns the box's Y axis along that line and its length
                // is the distance between the points.
                var p0 = new Vector3(-sx * 0.15f, PostDoors, -0.1f);
                var p1 = new Vector3(-sx * (halfW - 0.15f), h / 2f - 0.1f, -0.1f);
                MeshKit.Box(wSet[mat == "darkwood" ? Mats.BlackWood : Mats.DarkWood], (p0 + p1) / 2, new Vector3(0.18f, (p1 - p0).magnitude, 0.05f),
                    Quaternion.FromToRotation(Vector3.up, (p1 - p0).normalized), 0.8f);
                // The ring pull hangs at 0.45·h, near the wing's free edge.
                MeshKit.Torus(wSet[metal], new Vector3(-sx * (halfW - 0.35f), h * PostPortcullis, -0.14f), Quaternion.Euler(90, 0, 0), 0.12f, 0.018f, 16, 6);
                wSet.Emit(wing, "wing");
            }
            return root;
        }

        // --- rope net ---------------------------------------------------------------------------

        public static GameObject Net(float size)
        {
            var root = new GameObject("ba_net_model");
            var set = new PartSet();
            float half = size / 2;
            // About one span per 0.4, e.g. size=2 gives 5 spans, so 6 ropes each way 0.4 apart.
            int spans = Mathf.RoundToInt(size / 0.4f);
            for (int i = 0; i <= spans; i++)
            {
                float p = -half + i * size / spans;
                // The outer ropes are 0.030 thick and the inner ones 0.012.
                float rt = (i == 0 || i == spans) ? 0.030f : 0.012f;
                MeshKit.Cylinder(set[Mats.Rope], new Vector3(p, 0, -half), new Vector3(p, 0, half), rt, 5, false, 1f, 2f);
                MeshKit.Cylinder(set[Mats.Rope], new Vector3(-half, 0, p), new Vector3(half, 0, p), rt, 5, false, 1f, 2f);
            }
            // knot nodes at interior crossings
            for (int i = 1; i < spans; i++)
                for (int j = 1; j < spans; j++)
                    MeshKit.Sphere(set[Mats.Rope], new Vector3(-half + i * size / spans, 0, -half + j * size / spans), 0.022f, 5, 3);
            set.Emit(root.transform, "net");
            return root;
        }

        // --- palisade barrier -------------------------------------------------------------------

        public static GameObject Barrier(float w, float h, string mat = "wood")
        {
            var root = new GameObject("ba_barrier_model");
            var set = new PartSet();
            float hw = w / 2f;
            // Posts are 0.24 wide and centred 0.12 in from each end, so their outer faces are
            // flush with ±w/2.
            foreach (float x in new[] { -hw + 0.12f, hw - 0.12f })
                MeshKit.Box(set[Mats.Frame(mat)], new Vector3(x, h / 2f + 0.05f, 0), new Vector3(0.24f, h + 0.1f, 0.24f), Quaternion.identity, 1f);
            // At least three rails of about 0.32, e.g. h=1.2 gives 4 rails of pitch 0.27, each
            // 0.015 short of its pitch to leave a gap.
            int rails = Mathf.Max(3, Mathf.RoundToInt(h / 0.32f));
            float rs = (h - 0.12f) / rails;
            for (int i = 0; i < rails; i++)
                MeshKit.Box(set[Mats.Panel(mat)], new Vector3(0, 0.06f + rs * (i + 0.5f), 0), new Vector3(w - 0.3f, rs - 0.015f, 0.12f), Quaternion.identity, 0.8f);
            // The top cap spans h−0.02 to h+0.08, and the trim strip on the next call sits on it
            // at h+0.085.
            MeshKit.Box(set[Mats.Frame(mat)], new Vector3(0, h + 0.03f, 0), new Vector3(w, 0.1f, 0.22f), Quaternion.identity, 0.8f);
            // iron cap strip + iron straps across the rails
            MeshKit.Box(set[Mats.Trim(mat)], new Vector3(0, h + 0.085f, 0), new Vector3(w, 0.012f, 0.23f), Quaternion.identity, 2f);
            // Straps at 0.25 and h−0.25, 0.4 in from each end, on the rails' front face.
            foreach (float cy in new[] { 0.25f, h - 0.25f })
                foreach (float x in new[] { -hw + 0.4f, hw - 0.4f })
                    MeshKit.Box(set[Mats.Trim(mat)], new Vector3(x, cy, -0.065f), new Vector3(0.5f, 0.07f, 0.012f), Quaternion.identity, 4f);
            set.Emit(root.transform, "barrier");
            return root;
        }

        // --- board monument ---------------------------------------------------------------------

        public static GameObject Board(string mat = "wood")
        {
            var root = new GameObject("ba_board_model");
            var set = new PartSet();
            foreach (float x in new[] { -0.7f, 0.7f })
                MeshKit.Box(set[Mats.Frame(mat)], new Vector3(x, 1.1f, 0), new Vector3(0.12f, 2.2f, 0.12f), Quaternion.identity, 1f);
            MeshKit.Box(set[Mats.Panel(mat)], new Vector3(0, 1.35f, 0.02f), new Vector3(1.3f, 1.0f, 0.06f), Quaternion.identity, 1f);
            // The parchment sits in front of the panel's face; ledger lines go 0.007 further
            // forward at z −0.022.
            MeshKit.Box(set[Mats.Parchment], new Vector3(0, 1.35f, -0.015f), new Vector3(1.05f, 0.8f, 0.01f), Quaternion.identity, 1.5f);
            // ledger lines
            for (int i = 0; i < 7; i++)
                MeshKit.Box(set[Mats.DarkWood], new Vector3(-0.1f + (i % 2) * 0.12f, 1.65f - i * 0.1f, -0.022f),
                    new Vector3(0.7f - (i % 3) * 0.12f, 0.012f, 0.004f), Quaternion.identity, 8f);
            // Sloped roof tilted −12° about X, like the bet board's hood; the iron plate on the
            // next call runs just below it.
            MeshKit.Box(set[Mats.Frame(mat)], new Vector3(0, 2.12f, 0.03f), new Vector3(1.6f, 0.05f, 0.4f), Quaternion.Euler(-12, 0, 0), 1f);
            MeshKit.Box(set[Mats.BlackIron], new Vector3(0, 1.86f, -0.03f), new Vector3(1.32f, 0.03f, 0.02f), Quaternion.identity, 4f);
            set.Emit(root.transform, "board");
            return root;
        }
    }
}
