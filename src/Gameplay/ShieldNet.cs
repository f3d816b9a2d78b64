/*
 * These static lists of live generators, dome cores and ring adapters are filled and emptied by
 * the components' own Awake and OnDestroy, and every query here scans them. Charge and generator
 * counts are not stored; they are recomputed from each generator's Feeds test. A ring's charge is
 * therefore the fuel on its desk plus the fuel on each adapter resolving to that desk. Drain
 * converts damage into fuel and spreads it over the feeding generators as RPCs. RingShape builds a
 * desk's footprint polygon and height band, cached for 2 seconds, which RingUp and the containment
 * tests use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BattleArena.Core;
using UnityEngine;

namespace BattleArena.Gameplay
{
    /// <summary>
    ///  Shield Network — keeps track of generators, dome cores and ring adapters.
    ///
    ///  ▸ Fuel generator: takes fuel items and feeds the nearest shield connector (dome core, ring adapter or desk).
    ///  ▸ Dome Core: A ball-shaped shield on the ground with a selectable radius.
    ///  ▸ Ring Adapter: Links to the nearest desk; its generators add to that ring's charge.
    ///
    ///  The fuel (charge) is changed by its owner. Clients only send RPCs.
    /// </summary>
    public static class ShieldNet
    {
        /// <summary>
        /// Entries can be destroyed Unity objects, so each query filters with a null check.
        /// </summary>
        public static readonly List<ArenaShieldGen> Generators = new List<ArenaShieldGen>();
        public static readonly List<DomeCore> Cores = new List<DomeCore>();
        public static readonly List<RingAdapter> Adapters = new List<RingAdapter>();

        public static float Charge(Component connector)
        {
            // Sums the fuel of every valid generator whose nearest connector is this one. A
            // connector with no generators gives 0.
            return Generators.Where(g => g != null && g.Valid && g.Feeds(connector)).Sum(g => g.Fuel);
        }

        public static int Count(Component connector)
        {
            return Generators.Count(g => g != null && g.Valid && g.Feeds(connector));
        }

        /// <summary>Total charge of the connected chain from the ring. The desk itself serves as one adapter</summary>
        public static float RingCharge(Desk d)
        {
            // A null desk has no charge, so RingUp-style checks read it as off.
            if (d == null)
            {
                return 0f;
            }

            // The desk counts as a connector itself, and adapters add theirs. Example: a desk fed
            // by 20 and two adapters fed by 15 and 0 give 35.
            float sum = Charge(d);
            foreach (RingAdapter a in Adapters)
            {
                if (a != null && a.Desk == d)
                {
                    sum += Charge(a);
                }
            }

            return sum;
        }

        public static int RingGenerators(Desk d)
        {
            if (d == null)
            {
                return 0;
            }

            // Same walk as RingCharge, counting generators instead of summing fuel.
            int n = Count(d);
            foreach (RingAdapter a in Adapters)
            {
                if (a != null && a.Desk == d)
                {
                    n += Count(a);
                }
            }

            return n;
        }

        /// <summary>Deducts the fuel of the generators attached to these connectors according to the damage</summary>
        public static void Drain(IEnumerable<Component> connectors, float damage)
        {
            // Converts damage at DamagePerFuel damage per unit, with a divisor of at least 1 and
            // negative damage treated as 0. Example: 50 damage at 10 per fuel costs 5.
            float fuel = Mathf.Max(0f, damage) / Mathf.Max(1f, Cfg.DamagePerFuel.Value);
            if (fuel <= 0f)
            {
                return;
            }

            // Nulls are dropped, and the set gives the generator filter its lookup list.
            HashSet<Component> set = new HashSet<Component>(connectors.Where(c => c != null));
            // Generators that correspond to any connector in the set
            foreach (ArenaShieldGen g in Generators.Where(g => g != null && g.Valid && set.Any(g.Feeds) && g.Fuel > 0f)
                .OrderByDescending(g => g.Fuel).ToList())
            {
                // The fullest generators are drained first, one RPC each, until the cost is
                // covered. Example: a cost of 5 with generators at 4 and 3 takes 4, then 1. Any
                // cost beyond the total fuel is dropped.
                if (fuel <= 0f)
                {
                    break;
                }

                float take = Mathf.Min(fuel, g.Fuel);
                g.SendDrain(take);
                fuel -= take;
            }
        }

        /// <summary>Connectors that serve the same ring = desk + that desk's adapter</summary>
        public static IEnumerable<Component> RingConnectors(Desk d)
        {
            // The desk comes first, then each adapter resolving to it. The sequence is lazy, so
            // adapter links are read when it is enumerated.
            yield return d;
            foreach (RingAdapter a in Adapters)
            {
                if (a != null && a.Desk == d)
                {
                    yield return a;
                }
            }
        }

        public static DomeCore DomeAt(Vector3 p)
        {
            // Returns the first active core, in registration order, that contains the point. With
            // overlapping domes only that one is returned.
            foreach (DomeCore c in Cores)
            {
                if (c != null && c.Active && c.Contains(p))
                {
                    return c;
                }
            }

            return null;
        }

        public static IEnumerable<Desk> RingsUp()
        {
            foreach (Desk d in Desk.All)
            {
                if (d != null && d.Valid && RingUp(d))
                {
                    yield return d;
                }
            }
        }

        public static bool RingUp(Desk d)
        {
            // A ring shield exists only in the Countdown and Fight phases.
            if (d.Phase != Phase.Countdown && d.Phase != Phase.Fight)
            {
                return false;
            }

            if (!RingShape.Of(d).Valid)
            {
                return false;     //No shield if no wall remains
            }

            return RingCharge(d) > 0f;      //Fuel 0 = shield does not work
        }
    }

    /// <summary>
    ///  Ring shield shape.
    ///  With three or more adapters linked to the desk, the outline runs through the adapters.
    ///  Otherwise the circle is estimated from the ring wall pieces around the desk.
    /// </summary>
    public sealed class RingShape
    {
        /// <summary>
        /// Footprint polygon in world XZ: x in X, y holding world Z.
        /// </summary>
        public List<Vector2> Points = new List<Vector2>();
        /// <summary>
        /// Vertical band of the shield: Contains accepts from 4 m below Base up to Top.
        /// </summary>
        public float Base;
        public float Top;
        public Vector2 Center;
        public bool FromAdapters;

        /// <summary>
        /// Fewer than three points enclose no area, so Contains and RingUp reject the shape.
        /// </summary>
        public bool Valid => Points.Count >= 3;

        /// <summary>
        /// Per-desk shape with the time it was built.
        /// </summary>
        private static readonly Dictionary<Desk, (float at, RingShape s)> Cache =
            new Dictionary<Desk, (float, RingShape)>();

        public static RingShape Of(Desk d)
        {
            if (d == null)
            {
                // A null desk gets an empty, invalid shape that is not cached.
                return new RingShape();
            }

            // Reuses a shape younger than 2 seconds, so per-frame callers do not rescan pieces and
            // adapters.
            if (Cache.TryGetValue(d, out (float at, RingShape s) e) && Time.time - e.at < 2f)
            {
                return e.s;
            }

            RingShape s = Build(d);
            Cache[d] = (Time.time, s);
            return s;
        }

        private static RingShape Build(Desk d)
        {
            RingShape s = new RingShape();
            List<RingAdapter> ads = ShieldNet.Adapters.Where(a => a != null && a.Valid && a.Desk == d).ToList();

            if (ads.Count >= 3)
            {
                // Centroid of the linked adapters, used as the polygon's centre.
                Vector3 c = Vector3.zero;
                foreach (RingAdapter a in ads)
                {
                    c += a.transform.position;
                }

                c /= ads.Count;
                s.Center = new Vector2(c.x, c.z);
                // Sorting by angle around the centroid walks the adapters in a loop, whatever
                // order they were registered in.
                s.Points = ads.Select(a =>
                        new Vector2(a.transform.position.x, a.transform.position.z))
                    .OrderBy(p => Mathf.Atan2(p.y - s.Center.y, p.x - s.Center.x)).ToList();
                // Base is the terrain height at the centroid when ZoneSystem exists, otherwise the
                // centroid's height.
                s.Base = ZoneSystem.instance != null
                    ? ZoneSystem.instance.GetGroundHeight(c)
                    : c.y;
                s.FromAdapters = true;
            }
            else
            {
                // No adapter → Estimate the wall circle itself
                List<(Vector3 pos, float r)> walls = new List<(Vector3, float)>();
                foreach (Piece p in Piece.s_allPieces)
                {
                    if (p == null)
                    {
                        continue;
                    }

                    // Pieces are classified by prefab name; unknown prefabs are skipped.
                    PieceInfo info = ArenaPieces.Get(Utils.GetPrefabName(p.gameObject));
                    if (info == null)
                    {
                        continue;
                    }

                    if (info.Kind != PieceKind.RingWall && info.Kind != PieceKind.RingGate)
                    {
                        continue;
                    }

                    if (Vector3.Distance(p.transform.position, d.transform.position) > Cfg.LinkRange.Value + 30f)
                    {
                        continue;
                    }

                    // Each wall is shifted forward by its piece radius. If the pieces of one
                    // circle face its centre, they all land near a common point, stored with that
                    // radius.
                    walls.Add((p.transform.position + p.transform.forward * info.Radius, info.Radius));
                }

                // Grouping by radius means only pieces of one ring size vote on a centre.
                foreach (IGrouping<float, (Vector3 pos, float r)> g in walls.GroupBy(c => c.r))
                {
                    List<(Vector3 pos, float r)> list = g.ToList();
                    foreach ((Vector3 pos, float r) probe in list)
                    {
                        // A probe needs at least 8 points, itself included, within 1.5 m in XZ.
                        // The first probe that qualifies fixes the centre as the mean of those
                        // points.
                        List<(Vector3 pos, float r)> near = list
                            .Where(o => Utils.DistanceXZ(o.pos, probe.pos) < 1.5f).ToList();
                        if (near.Count < 8)      //Fewer than 8 → Not a real circle
                        {
                            continue;
                        }

                        Vector3 c = Vector3.zero;
                        foreach (var (pos, _) in near)
                        {
                            c += pos;
                        }

                        c /= near.Count;
                        s.Center = new Vector2(c.x, c.z);
                        // A 48-sided polygon approximates the circle of the group's radius around
                        // that centre.
                        const int n = 48;
                        for (int i = 0; i < n; i++)
                        {
                            float a = i * Mathf.PI * 2f / n;
                            s.Points.Add(s.Center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * g.Key);
                        }

                        s.Base = c.y;
                        break;
                    }

                    // Stops at the first group that produced a circle. If none does, Points stays
                    // empty and the shape is invalid.
                    if (s.Valid)
                    {
                        break;
                    }
                }
            }

            // Both build paths get the same height, RingShieldHeight above Base.
            s.Top = s.Base + Cfg.RingShieldHeight.Value;
            return s;
        }

        public bool Contains(Vector3 p)
        {
            if (!Valid)
            {
                return false;
            }

            if (p.y > Top || p.y < Base - 4f)
            {
                return false;
            }

            return InPolygon(new Vector2(p.x, p.z));
        }

        public bool InPolygon(Vector2 q)
        {
            bool inside = false;
            int n = Points.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                Vector2 pi = Points[i];
                Vector2 pj = Points[j];
                // Even-odd ray cast counting polygon edges that a ray from q toward +x crosses.
                // The division only runs when the edge straddles q.y, so pj.y - pi.y is never zero
                // there. Example: square 0..10 with q (5,5) crosses only the right edge, so q is
                // inside.
                if ((pi.y > q.y) != (pj.y > q.y)
                    && q.x < (pj.x - pi.x) * (q.y - pi.y) / (pj.y - pi.y) + pi.x)
                {
                    inside = !inside;
                }
            }

            return inside;
        }

        /// <summary>Direction from the position point to the center (XZ)</summary>
        public Vector3 Inward(Vector3 p)
        {
            Vector3 v = new Vector3(Center.x - p.x, 0f, Center.y - p.z);
            // Falls back to world forward when the point is within about 0.03 m of the centre,
            // where no direction exists.
            return v.sqrMagnitude > 0.001f ? v.normalized : Vector3.forward;
        }
    }
}
