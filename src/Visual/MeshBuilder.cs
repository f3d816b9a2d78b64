/*
 * Collects vertices, normals, UVs and triangle indices, transforming each point by a base matrix
 * times a stack of local matrices. Normals go through the inverse transpose of that same matrix.
 * SetBase, Push and Pop change the matrices and refresh the cached transform, and Add, Tri and
 * Quad append geometry. ToMesh turns the lists into a Unity mesh but does not clear them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BattleArena.Visual
{
    // Accumulates mesh data per material, transformed by the current stack —
    // so many cubes, posts and aprons collapse into a couple of meshes and
    // draw calls instead of hundreds of primitives.
    internal sealed class MeshBuilder
    {
        public readonly List<Vector3> Vertices = new List<Vector3>(256);
        public readonly List<Vector3> Normals = new List<Vector3>(256);
        public readonly List<Vector2> UVs = new List<Vector2>(256);
        public readonly List<int> Triangles = new List<int>(512);

        readonly Stack<Matrix4x4> _stack = new Stack<Matrix4x4>();
        Matrix4x4 _base = Matrix4x4.identity;
        /// <summary>
        /// _base is set by the owner, and _local is the product of the pushed matrices. Points are
        /// transformed by their product, _m.
        /// </summary>
        Matrix4x4 _local = Matrix4x4.identity;
        Matrix4x4 _m = Matrix4x4.identity;
        Matrix4x4 _n = Matrix4x4.identity;
        bool _flip;

        public bool IsEmpty => Triangles.Count == 0;

        public void SetBase(Matrix4x4 m)
        {
            if (m == _base) return;
            _base = m;
            Recalc();
        }

	        /// <summary>
	        /// Each push post-multiplies, so its matrix acts inside the frame of earlier pushes.
	        /// Popping an empty stack resets to identity instead of throwing.
	        /// </summary>
	        public void Push(Matrix4x4 m) { _stack.Push(_local); _local = _local * m; Recalc(); }
	        public void Push(Vector3 pos, Quaternion rot) => Push(Matrix4x4.TRS(pos, rot, Vector3.one));
	        public void Pop() { _local = _stack.Count > 0 ? _stack.Pop() : Matrix4x4.identity; Recalc(); }

        void Recalc()
        {
            _m = _base * _local;
            // The inverse transpose keeps normals perpendicular under non-uniform scale, which
            // plain _m would not.
            _n = _m.inverse.transpose;
            // A negative determinant means an odd number of axes are mirrored.
            _flip = _m.determinant < 0f;
        }

        public int Add(Vector3 p, Vector3 n, Vector2 uv)
        {
            Vertices.Add(_m.MultiplyPoint3x4(p));
            var wn = _n.MultiplyVector(n);
            float len = wn.magnitude;
            // A collapsed normal, for example under zero scale, falls back to straight up.
            Normals.Add(len > 1e-8f ? wn / len : Vector3.up);
            UVs.Add(uv);
            return Vertices.Count - 1;
        }

        public void Tri(int a, int b, int c)
        {
            // Reflective transforms invert winding; flip it back so nothing
            // is back-face culled.
            Triangles.Add(a);
            if (_flip) { Triangles.Add(c); Triangles.Add(b); }
            else { Triangles.Add(b); Triangles.Add(c); }
        }
        public void Quad(int a, int b, int c, int d) { Tri(a, b, c); Tri(a, c, d); }

        public Mesh ToMesh(string name)
        {
            var mesh = new Mesh { name = name };
            // 16-bit indices can address at most 65536 vertices, so larger meshes switch to 32-bit
            // indices.
            if (Vertices.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(Vertices);
            mesh.SetNormals(Normals);
            mesh.SetUVs(0, UVs);
            mesh.SetTriangles(Triangles, 0, true);
            // Tangents are derived from the normals and UV0, and normal-mapped materials need
            // them.
            mesh.RecalculateTangents();
            return mesh;
        }

        public void Clear()
        {
            Vertices.Clear(); Normals.Clear(); UVs.Clear(); Triangles.Clear();
        }
    }
}
