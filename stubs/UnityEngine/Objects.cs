// Stand-in for the Unity engine's object model: objects, GameObjects with their transform
// hierarchy and components, Instantiate, Destroy and the lookups the mod calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum FindObjectsSortMode { None }

    public class Object
    {
        static int _nextId;
        readonly int _id = ++_nextId;
        string _name = "";
        internal bool Destroyed;

        /// <summary>
        /// Unity's HideFlags has more members than the two above; here the field is only stored,
        /// and no code in this stub reads it.
        /// </summary>
        public HideFlags hideFlags;
        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => _id;
        public override string ToString() => name;

        // A destroyed object compares equal to null, as in the engine.
        static bool Dead(Object o) => ReferenceEquals(o, null) || o.Destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o == null ? Dead(this) : ReferenceEquals(this, o);
        public override int GetHashCode() => _id;

        public static T Instantiate<T>(T original) where T : Object => Cloner.Clone(original, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Cloner.Clone(original, new Pose(position, rotation));

        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t) { if (!Dead(o)) Engine.DestroyLater(o, t); }
        public static void DestroyImmediate(Object o) { if (!Dead(o)) Engine.DestroyNow(o); }
        /// <summary>
        /// Empty in this stub, unlike Unity, where the object is kept when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            if (typeof(T) == typeof(GameObject))
                return Engine.Roots().SelectMany(g => g.Tree()).Where(g => g.activeInHierarchy).Cast<T>().ToArray();
            return Engine.Roots().SelectMany(g => g.Tree()).Where(g => g.activeInHierarchy)
                .SelectMany(g => g.Components).OfType<T>()
                .Where(c => !(c is Behaviour b) || b.enabled).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        bool _active = true;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var t = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            t.Owner = this;
            Components.Add(t);
            Engine.AddRoot(this);
            foreach (var c in components) if (!typeof(Transform).IsAssignableFrom(c)) AddComponent(c);
        }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy) Engine.ActiveChanged(this, activeInHierarchy);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(transform)) return transform;
                var rt = new RectTransform();
                transform.MoveTo(rt);
                Components[0] = rt;
                rt.Owner = this;
                return rt;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.Owner = this;
            Components.Add(c);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        internal IEnumerable<GameObject> Tree()
        {
            yield return this;
            foreach (var child in transform.Children.ToList())
                foreach (var g in child.gameObject.Tree()) yield return g;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => !c.Destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => Components.Where(c => !c.Destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
            => Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
    }

    public class Component : Object
    {
        internal GameObject Owner;
        public GameObject gameObject => Owner;
        public Transform transform => Owner?.transform;
        public override string name { get => Owner != null ? Owner.name : base.name; set { if (Owner != null) Owner.name = value; else base.name = value; } }
        public T GetComponent<T>() => Owner.GetComponent<T>();
        public Component GetComponent(Type type) => Owner.GetComponent(type);
        public T[] GetComponents<T>() => Owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => Owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => Owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => Owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Owner.GetComponentsInChildren<T>(includeInactive);
        /// <summary>
        /// This walk also looks at inactive parents and can return a component on one. Unity's
        /// GetComponentInParent&lt;T&gt;() without includeInactive skips inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public bool CompareTag(string t) => Owner.tag == t;
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        Transform _parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => _parent;
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, _parent)) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            bool was = gameObject.activeInHierarchy;
            if (_parent != null) _parent.Children.Remove(this); else Engine.RemoveRoot(gameObject);
            _parent = p;
            if (p != null) p.Children.Add(this); else Engine.AddRoot(gameObject);
            if (worldPositionStays)
            {
                rotation = rot;
                position = pos;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (was != gameObject.activeInHierarchy) Engine.ActiveChanged(gameObject, gameObject.activeInHierarchy);
        }

        static float Div(float a, float b) => Math.Abs(b) < 1e-8f ? a : a / b;

        // Hands this transform's place in the hierarchy to a replacement (a RectTransform).
        internal void MoveTo(Transform t)
        {
            t.localPosition = localPosition; t.localRotation = localRotation; t.localScale = localScale;
            t._parent = _parent;
            if (_parent != null) _parent.Children[_parent.Children.IndexOf(this)] = t;
            t.Children.AddRange(Children);
            foreach (var c in Children) c._parent = t;
            Children.Clear();
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return _parent != null ? _parent.localToWorldMatrix * m : m;
            }
        }

        public Vector3 position
        {
            get => _parent != null ? _parent.localToWorldMatrix.MultiplyPoint3x4(localPosition) : localPosition;
            set => localPosition = _parent != null ? _parent.localToWorldMatrix.inverse.MultiplyPoint3x4(value) : value;
        }

        public Quaternion rotation
        {
            get => _parent != null ? _parent.rotation * localRotation : localRotation;
            set => localRotation = _parent != null ? Quaternion.Inverse(_parent.rotation) * value : value;
        }

        public Vector3 lossyScale => _parent != null ? Vector3.Scale(_parent.lossyScale, localScale) : localScale;
        public Vector3 localEulerAngles => localRotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>
        /// These are only stored, and nothing in this stub lays out the rect from them. In Unity
        /// these values move and size the RectTransform.
        /// </summary>
        public Vector2 anchoredPosition, anchorMin, anchorMax, pivot, sizeDelta;
    }

    /// <summary>Copies a hierarchy with its components' fields, pointing references into the copy at the copy.</summary>
    internal static class Cloner
    {
        public static T Clone<T>(T original, Pose? at) where T : Object
        {
            GameObject root = original as GameObject ?? (original as Component)?.gameObject;
            if (root == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>());
                copy.name = original.name;
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>();
            var made = new List<GameObject>();
            var newRoot = Shell(root, null, map, made);
            newRoot.name = root.name + "(Clone)";
            foreach (var pair in map.ToList())
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Object)pair.Value, map);
            foreach (var pair in map.ToList())
                if (pair.Key is Transform t)
                {
                    var n = (Transform)pair.Value;
                    n.localPosition = t.localPosition; n.localRotation = t.localRotation; n.localScale = t.localScale;
                }
            if (at.HasValue) newRoot.transform.SetPositionAndRotation(at.Value.position, at.Value.rotation);
            foreach (var g in made)
                if (g.activeInHierarchy) foreach (var c in g.Components.ToList()) Engine.Wake(c);
            return original is GameObject ? (T)(Object)newRoot : (T)map[original];
        }

        static GameObject Shell(GameObject src, Transform parent, Dictionary<Object, Object> map, List<GameObject> made)
        {
            var types = src.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0];
            var g = new GameObject(src.name, types) { layer = src.layer, tag = src.tag };
            g.SetActive(src.activeSelf);
            if (parent != null) g.transform.SetParent(parent, false);
            map[src] = g;
            map[src.transform] = g.transform;
            made.Add(g);
            foreach (var c in src.Components.Skip(1).Where(c => !c.Destroyed))
            {
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.Owner = g;
                g.Components.Add(n);
                map[c] = n;
            }
            foreach (var child in src.transform.Children.ToList()) Shell(child.gameObject, g.transform, map, made);
            return g;
        }

        static readonly Dictionary<Type, FieldInfo[]> Fields = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] FieldsOf(Type t)
        {
            if (Fields.TryGetValue(t, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var b = t; b != null && b != typeof(Component) && b != typeof(Object) && b != typeof(object); b = b.BaseType)
                list.AddRange(b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(x => !x.IsInitOnly && !x.IsNotSerialized && !x.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute))));
            return Fields[t] = list.ToArray();
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (var f in FieldsOf(from.GetType()))
                if (f.IsPublic || f.IsDefined(typeof(SerializeField)))
                    f.SetValue(to, Copy(f.GetValue(from), map));
        }

        // As the engine serialises: engine objects by reference (remapped into the copy), arrays,
        // lists and [Serializable] classes by value, everything else as it is.
        static object Copy(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(Copy(a.GetValue(i), map), i);
                    return arr;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var list = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var x in l) list.Add(Copy(x, map));
                    return list;
            }
            var type = v.GetType();
            // A public field whose class lacks [Serializable] hands the clone the very same
            // instance here. Unity does not serialise such a field, so in Unity the clone keeps
            // the value the new component starts with.
            if (type.IsValueType || !type.IsSerializable || v is Delegate) return v;
            var copy = Activator.CreateInstance(type, true);
            CopyFields(v, copy, map);
            return copy;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
