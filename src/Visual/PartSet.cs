/*
 * Groups geometry by material. The indexer hands out one MeshBuilder per material instance and
 * sets that builder's base to the set's current transform. Push and Pop move that transform, Bake
 * returns the merged meshes paired with their materials, and Emit creates child renderer objects
 * for them instead. Both Bake and Emit then reset the set for reuse.
 */
using System.Collections.Generic;
using BattleArena.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace BattleArena.Visual
{
    // One prefab's shapes, sorted by material, merged. The stack starts at the
    // identity so shapes can be written around their own origin and then
    // moved into place.
    internal sealed class PartSet
    {
        readonly List<Material> _mats = new List<Material>();
        readonly List<MeshBuilder> _builders = new List<MeshBuilder>();
        readonly Stack<Matrix4x4> _stack = new Stack<Matrix4x4>();
        Matrix4x4 _current = Matrix4x4.identity;

        public MeshBuilder this[Material mat]
        {
            get
            {
                MeshBuilder mb = null;
                for (int i = 0; i < _mats.Count; i++)
                    if (ReferenceEquals(_mats[i], mat)) { mb = _builders[i]; break; }
                if (mb == null)
                {
                    mb = new MeshBuilder();
                    _mats.Add(mat);
                    _builders.Add(mb);
                }
                // The base is applied only here, so a builder fetched before a PartSet Push keeps
                // the old transform. Fetch it again through the indexer after moving.
                mb.SetBase(_current);
                return mb;
            }
        }

	        public void Push(Matrix4x4 m) { _stack.Push(_current); _current *= m; }
	        public void Push(Vector3 pos, Quaternion rot) => Push(Matrix4x4.TRS(pos, rot, Vector3.one));
	        public void Push(Vector3 pos, Quaternion rot, Vector3 scale) => Push(Matrix4x4.TRS(pos, rot, scale));
	        /// <summary>
	        /// This stack is separate from each builder's own Push/Pop stack, and those local
	        /// transforms stack on top of the base set here.
	        /// </summary>
	        public void Pop() { _current = _stack.Count > 0 ? _stack.Pop() : Matrix4x4.identity; }

        public List<(Mesh, Material)> Bake(string name)
        {
            var pieces = new List<(Mesh, Material)>();
            for (int i = 0; i < _builders.Count; i++)
            {
                // A material that was indexed but never drawn with produces no mesh.
                if (_builders[i].IsEmpty) continue;
                // Meshes are named from the prefab and material, for example name_BA_iron.
                pieces.Add((_builders[i].ToMesh(name + "_" + (_mats[i] != null ? _mats[i].name : "Mat")), _mats[i]));
            }
            // After a reset, a second Bake or Emit without new shapes returns or creates nothing.
            _mats.Clear(); _builders.Clear(); _stack.Clear();
            _current = Matrix4x4.identity;
            return pieces;
        }

        public void Emit(Transform parent, string name)
        {
            for (int i = 0; i < _builders.Count; i++)
            {
                var mb = _builders[i];
                var mat = _mats[i];
                if (mb.IsEmpty) continue;
                var go = new GameObject(name + "_" + (mat != null ? mat.name.Replace("BattleArena_", "") : "Mat"));
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = mb.ToMesh(go.name);
                var r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = mat;
                r.shadowCastingMode = ShadowCastingMode.On;
                r.receiveShadows = true;
            }
            _mats.Clear(); _builders.Clear(); _stack.Clear();
            _current = Matrix4x4.identity;
        }
    }
}
