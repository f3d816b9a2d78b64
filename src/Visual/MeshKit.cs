using System;
using System.Collections.Generic;
using UnityEngine;

namespace BattleArena.Visual
{
    // The model kit's primitives. Each puts its geometry into the builder it is given, in the
    // builder's current frame: positions, normals, UVs scaled by the uv factors, and triangles
    // wound so they face along their normals.
    internal static class MeshKit
    {
        // A box around its centre, turned by rot. UVs are metres on each face times uv.
        public static void Box(MeshBuilder mb, Vector3 center, Vector3 size, Quaternion rot, float uv)
        {
            var axes = new[] { Vector3.right, Vector3.up, Vector3.forward };
            for (int k = 0; k < 3; k++)
            {
                Vector3 u = axes[(k + 1) % 3], v = axes[(k + 2) % 3];
                float su = Vector3.Dot(size, u), sv = Vector3.Dot(size, v), sn = Vector3.Dot(size, axes[k]);
                foreach (float sign in new[] { -1f, 1f })
                {
                    Vector3 n = axes[k] * sign;
                    Grid(mb, 1, 1, (i, j) => (center + rot * (n * (sn / 2f) + u * ((i - 0.5f) * su) + v * ((j - 0.5f) * sv)),
                        rot * n, new Vector2(i * su * uv, j * sv * uv)));
                }
            }
        }

        // A straight tube of one radius, capped at both ends unless caps is false.
        public static void Cylinder(MeshBuilder mb, Vector3 from, Vector3 to, float r, int sides, bool caps = true, float uvAround = 1f, float uvAlong = 1f)
            => Cylinder(mb, from, to, r, r, sides, caps, caps, uvAround, uvAlong);

        // A tube from radius r0 at 'from' to r1 at 'to'; each end is capped on its own. flat gives
        // every side its own face normal instead of a round shading.
        public static void Cylinder(MeshBuilder mb, Vector3 from, Vector3 to, float r0, float r1, int sides,
            bool capStart, bool capEnd, float uvAround = 1f, float uvAlong = 1f, bool flat = false)
        {
            Vector3 axis = to - from;
            float len = axis.magnitude;
            if (len < 1e-6f || sides < 3) return;
            Vector3 d = axis / len;
            Vector3 a = Vector3.Cross(d, Mathf.Abs(d.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
            Vector3 b = Vector3.Cross(d, a);
            Vector3 Radial(float t) { float th = t * 2f * Mathf.PI; return a * Mathf.Cos(th) + b * Mathf.Sin(th); }
            // Outward across the slope of a tapering side.
            Vector3 Normal(Vector3 radial) => (radial * len + d * (r0 - r1)).normalized;

            if (flat)
            {
                for (int s = 0; s < sides; s++)
                {
                    Vector3 n = Normal(Radial((s + 0.5f) / sides));
                    int s0 = s;
                    Grid(mb, 1, 1, (i, j) => (from + axis * j + Radial((float)(s0 + i) / sides) * (j == 0 ? r0 : r1), n,
                        new Vector2((float)(s0 + i) / sides * uvAround, j * uvAlong)));
                }
            }
            else
                Grid(mb, sides, 1, (i, j) =>
                {
                    Vector3 radial = Radial((float)i / sides);
                    return (from + axis * j + radial * (j == 0 ? r0 : r1), Normal(radial), new Vector2((float)i / sides * uvAround, j * uvAlong));
                });

            if (capStart) Disc(mb, from, -d, r0, sides, Radial, uvAround);
            if (capEnd) Disc(mb, to, d, r1, sides, Radial, uvAround);
        }

        // A flat disc facing n, as a fan around its centre.
        static void Disc(MeshBuilder mb, Vector3 center, Vector3 n, float r, int sides, Func<float, Vector3> radial, float uv)
        {
            if (r <= 1e-6f) return;
            Grid(mb, sides, 1, (i, j) =>
            {
                Vector3 dir = radial((float)i / sides);
                var flatUv = new Vector2(0.5f + dir.x * 0.5f * j, 0.5f + dir.z * 0.5f * j) * uv;
                return (center + dir * (r * j), n, flatUv);
            });
        }

        // A ball of n segments around and m from pole to pole.
        public static void Sphere(MeshBuilder mb, Vector3 center, float r, int n, int m)
        {
            Grid(mb, n, m, (i, j) =>
            {
                float th = (float)i / n * 2f * Mathf.PI, ph = ((float)j / m - 0.5f) * Mathf.PI;
                var dir = new Vector3(Mathf.Cos(ph) * Mathf.Cos(th), Mathf.Sin(ph), Mathf.Cos(ph) * Mathf.Sin(th));
                return (center + dir * r, dir, new Vector2((float)i / n, (float)j / m));
            });
        }

        // A ring of radius R and tube radius r around the local up axis, turned by rot: n segments
        // around the ring, m around the tube.
        public static void Torus(MeshBuilder mb, Vector3 center, Quaternion rot, float R, float r, int n, int m, float uvAround = 1f, float uvTube = 1f)
        {
            Grid(mb, n, m, (i, j) =>
            {
                float th = (float)i / n * 2f * Mathf.PI, ph = (float)j / m * 2f * Mathf.PI;
                var dir = new Vector3(Mathf.Cos(ph) * Mathf.Cos(th), Mathf.Sin(ph), Mathf.Cos(ph) * Mathf.Sin(th));
                var ring = new Vector3(Mathf.Cos(th), 0f, Mathf.Sin(th)) * R;
                return (center + rot * (ring + dir * r), rot * dir, new Vector2((float)i / n * uvAround, (float)j / m * uvTube));
            });
        }

        // The profile (x the radius, y the height) turned about the up axis. Each step of the
        // profile keeps its own normal, so steps and rims stay crisp.
        public static void Lathe(MeshBuilder mb, List<Vector2> profile, int segments, float uvAround = 1f, float uvAlong = 1f)
        {
            float total = 0f;
            for (int k = 1; k < profile.Count; k++) total += Vector2.Distance(profile[k - 1], profile[k]);
            if (total <= 0f || segments < 3) return;
            float run = 0f;
            for (int k = 1; k < profile.Count; k++)
            {
                Vector2 p0 = profile[k - 1], p1 = profile[k];
                float step = Vector2.Distance(p0, p1);
                if (step <= 0f) continue;
                float nr = (p1.y - p0.y) / step, ny = -(p1.x - p0.x) / step;
                float v0 = run / total, v1 = (run + step) / total;
                Grid(mb, segments, 1, (i, j) =>
                {
                    float th = (float)i / segments * 2f * Mathf.PI, c = Mathf.Cos(th), s = Mathf.Sin(th);
                    Vector2 p = j == 0 ? p0 : p1;
                    return (new Vector3(p.x * c, p.y, p.x * s), new Vector3(nr * c, ny, nr * s),
                        new Vector2((float)i / segments * uvAround, (j == 0 ? v0 : v1) * uvAlong));
                });
                run += step;
            }
        }

        // A child object at a pose of its own, for parts that move.
        public static Transform Child(Transform parent, string name, Vector3 localPos, Quaternion localRot)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = localRot;
            return go.transform;
        }

        // A (cols+1) by (rows+1) sheet of vertices and its quads, each triangle wound to face its
        // vertices' normals; triangles that collapse to a point (at a pole) are left out.
        static void Grid(MeshBuilder mb, int cols, int rows, Func<int, int, (Vector3 p, Vector3 n, Vector2 uv)> at)
        {
            var v = new (int i, Vector3 p, Vector3 n)[cols + 1, rows + 1];
            for (int i = 0; i <= cols; i++)
                for (int j = 0; j <= rows; j++)
                {
                    var (p, n, uv) = at(i, j);
                    v[i, j] = (mb.Add(p, n, uv), p, n);
                }
            for (int i = 0; i < cols; i++)
                for (int j = 0; j < rows; j++)
                {
                    Tri(mb, v[i, j], v[i + 1, j], v[i + 1, j + 1]);
                    Tri(mb, v[i, j], v[i + 1, j + 1], v[i, j + 1]);
                }
        }

        static void Tri(MeshBuilder mb, (int i, Vector3 p, Vector3 n) a, (int i, Vector3 p, Vector3 n) b, (int i, Vector3 p, Vector3 n) c)
        {
            Vector3 face = Vector3.Cross(b.p - a.p, c.p - a.p);
            if (face.sqrMagnitude < 1e-16f) return;
            if (Vector3.Dot(face, a.n + b.n + c.n) >= 0f) mb.Tri(a.i, b.i, c.i);
            else mb.Tri(a.i, c.i, b.i);
        }
    }
}
