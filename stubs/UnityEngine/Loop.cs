// Stand-in for the Unity engine's player loop: behaviours' life (Awake, OnEnable, Start,
// FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy), coroutines, Time and Application.
// Engine is this stand-in's own handle: the host (the example, the tests) steps the world with it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour m && m.Awoken && gameObject.activeInHierarchy) Engine.Call(m, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken, Started;
        internal readonly List<Coroutine> Routines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            Routines.Add(c);
            c.Step();
            return c;
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float Seconds; public WaitForSeconds(float seconds) { Seconds = seconds; } }
    /// <summary>
    /// In this stub WaitForSecondsRealtime is a plain class rather than a yield instruction, and it
    /// waits on the stepped game clock, unlike Unity, where it waits on unscaled real time.
    /// </summary>
    public sealed class WaitForSecondsRealtime { internal readonly float Seconds; public WaitForSecondsRealtime(float time) { Seconds = time; } }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour _owner;
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        float _until;
        Coroutine _waitFor;
        internal bool Done, EndOfFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; _stack.Push(routine); }

        internal bool Due => !Done && !EndOfFrame && Time.time >= _until && (_waitFor == null || _waitFor.Done);

        internal void Step()
        {
            EndOfFrame = false;
            while (!Done)
            {
                var top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Engine.LogException(e); Done = true; return; }
                if (!more)
                {
                    _stack.Pop();
                    if (_stack.Count == 0) { Done = true; return; }
                    continue;
                }
                _waitFor = null;
                _until = Time.time + 0.0001f;
                switch (top.Current)
                {
                    case IEnumerator nested: _stack.Push(nested); continue;
                    case Coroutine c: _waitFor = c; _until = 0; break;
                    case WaitForSeconds w: _until = Time.time + w.Seconds; break;
                    case WaitForSecondsRealtime w: _until = Time.time + w.Seconds; break;
                    case WaitForEndOfFrame _: EndOfFrame = true; break;
                }
                return;
            }
        }

        /// <summary>
        /// A coroutine on an inactive object is only skipped here and carries on once the object is
        /// active again, unlike Unity, which stops a GameObject's coroutines when it is
        /// deactivated.
        /// </summary>
        internal bool Alive => !Done && _owner != null && _owner.gameObject.activeInHierarchy;
    }

    public static class Time
    {
        public const float Step = 0.02f;
        public static float time { get; internal set; }
        /// <summary>
        /// Every frame lasts exactly Step seconds in this stub, unlike Unity, where deltaTime
        /// follows each frame's real length.
        /// </summary>
        public static float deltaTime => Step;
        public static float fixedDeltaTime => Step;
        public static float unscaledTime => time;
        /// <summary>
        /// This follows the stepped game clock, unlike Unity, where realtimeSinceStartup counts
        /// wall-clock time since the start.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; internal set; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static bool runInBackground;
        /// <summary>Set by Quit: the host ends its run.</summary>
        public static bool HasQuit { get; internal set; }
        public static void Quit() => HasQuit = true;
        internal static void Log(string condition, string stack, LogType type) => logMessageReceived?.Invoke(condition, stack, type);
        internal static void Reset() { logMessageReceived = null; HasQuit = false; }
    }

    /// <summary>The frame loop: each Step is one frame of Time.Step seconds.</summary>
    public static class Engine
    {
        static readonly List<GameObject> RootObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        static readonly List<(Object obj, float at)> Doomed = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Empties the world and restarts its random numbers; the clock runs on, as in one process.</summary>
        public static void Reset()
        {
            foreach (var g in RootObjects.ToList()) DestroyNow(g);
            RootObjects.Clear(); Live.Clear(); Doomed.Clear();
            Random.InitState(12345);
            Application.Reset();
        }

        public static void Step()
        {
            Time.time += Time.Step;
            Time.frameCount++;
            var now = Live.ToList();
            foreach (var b in now) if (Runs(b) && !b.Started) { b.Started = true; Call(b, "Start"); }
            // FixedUpdate runs exactly once per frame here, just before Update, unlike Unity,
            // which runs it as many times as fixed steps have fallen due, possibly none.
            foreach (var name in new[] { "FixedUpdate", "Update" })
                foreach (var b in now) if (Runs(b) && b.Started) Call(b, name);
            RunRoutines(false);
            foreach (var b in now) if (Runs(b) && b.Started) Call(b, "LateUpdate");
            RunRoutines(true);
            foreach (var d in Doomed.Where(d => d.at <= Time.time).ToList()) { Doomed.Remove(d); DestroyNow(d.obj); }
        }

        /// <summary>Steps the world for the given seconds of game time, or until <paramref name="stop"/> says so.</summary>
        public static void Run(float seconds, Func<bool> stop = null)
        {
            for (float t = 0; t < seconds - 1e-4f && !Application.HasQuit && (stop == null || !stop()); t += Time.Step) Step();
        }

        static bool Runs(MonoBehaviour b) => !b.Destroyed && b.enabled && b.gameObject.activeInHierarchy;

        static void RunRoutines(bool endOfFrame)
        {
            foreach (var b in Live.ToList())
            {
                if (b.Routines.Count == 0) continue;
                foreach (var c in b.Routines.ToList())
                {
                    if (!c.Alive) continue;
                    if (endOfFrame ? c.EndOfFrame : c.Due) c.Step();
                }
                b.Routines.RemoveAll(c => c.Done);
            }
        }

        internal static IEnumerable<GameObject> Roots() => RootObjects.Where(g => !g.Destroyed).ToList();
        internal static void AddRoot(GameObject g) { if (!RootObjects.Contains(g)) RootObjects.Add(g); }
        internal static void RemoveRoot(GameObject g) => RootObjects.Remove(g);

        internal static void Wake(Component c)
        {
            if (!(c is MonoBehaviour m) || m.Destroyed) return;
            if (!m.Awoken)
            {
                m.Awoken = true;
                Live.Add(m);
                Call(m, "Awake");
            }
            if (m.enabled && !m.Destroyed) Call(m, "OnEnable");
        }

        internal static void ActiveChanged(GameObject g, bool active)
        {
            foreach (var o in g.Tree().ToList())
                foreach (var c in o.Components.ToList())
                {
                    if (active && o.activeInHierarchy) Wake(c);
                    else if (!active && c is MonoBehaviour m && m.Awoken && m.enabled) Call(m, "OnDisable");
                }
        }

        internal static void DestroyLater(Object o, float t) => Doomed.Add((o, Time.time + t));

        internal static void DestroyNow(Object o)
        {
            if (o.Destroyed) return;
            switch (o)
            {
                case GameObject g:
                    foreach (var child in g.transform.Children.ToList()) DestroyNow(child.gameObject);
                    foreach (var c in g.Components.Skip(1).ToList()) DestroyNow(c);
                    if (g.transform.parent != null) g.transform.parent.Children.Remove(g.transform);
                    RootObjects.Remove(g);
                    g.transform.Destroyed = true;
                    g.Destroyed = true;
                    break;
                case Transform t:
                    DestroyNow(t.gameObject);
                    break;
                case Component c:
                    if (c is MonoBehaviour m && m.Awoken)
                    {
                        if (m.enabled && c.gameObject.activeInHierarchy) Call(m, "OnDisable");
                        Call(m, "OnDestroy");
                        Live.Remove(m);
                        foreach (var r in m.Routines) r.Done = true;
                    }
                    c.Destroyed = true;
                    c.gameObject?.Components.Remove(c);
                    break;
                default:
                    o.Destroyed = true;
                    break;
            }
        }

        internal static void Call(MonoBehaviour b, string name)
        {
            var key = (b.GetType(), name);
            if (!Methods.TryGetValue(key, out var mi))
            {
                for (var t = b.GetType(); t != null && mi == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = mi;
            }
            if (mi == null) return;
            try
            {
                var r = mi.Invoke(b, null);
                if (r is IEnumerator e) b.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { LogException(e.InnerException ?? e); }
        }

        internal static void LogException(Exception e) => Application.Log(e.GetType().Name + ": " + e.Message, e.StackTrace, LogType.Exception);
    }
}
