// Stand-in for the game's network layer. One process is the server and the local player's
// client: this peer owns every ZDO, and RPCs to any peer run here at once.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every machine and every run.</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            // The mixing here is its own, so these values differ from the game's stable hash, and
            // every key built from it, such as those in ZDOVars, differs from the game's as well.
            int h = 5381;
            foreach (char c in s ?? "") h = (h * 33) ^ c;
            return h;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID { get; set; }
    public uint ID { get; set; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static int s_health = "health".GetStableHashCode();
    public static int s_maxHealth = "max_health".GetStableHashCode();
    public static int s_playerID = "playerID".GetStableHashCode();
    public static int s_playerName = "playerName".GetStableHashCode();
    public static int s_follow = "follow".GetStableHashCode();
    public static int s_sleeping = "sleeping".GetStableHashCode();
    public static int s_tamed = "tamed".GetStableHashCode();
    public static int s_level = "level".GetStableHashCode();
}

public sealed class ZDO
{
    public ZDOID m_uid;
    internal int Prefab;
    internal long Owner;
    internal Vector3 Position;
    readonly Dictionary<int, object> _values = new Dictionary<int, object>();
    public uint DataRevision { get; set; }

    public int GetPrefab() => Prefab;
    public long GetOwner() => Owner;
    public Vector3 GetPosition() => Position;
    public void SetPosition(Vector3 p) => Position = p;

    T Get<T>(int key, T fallback) => _values.TryGetValue(key, out var v) && v is T t ? t : fallback;
    void Put(int key, object v)
    {
        if (_values.TryGetValue(key, out var had) && Equals(had, v)) return;
        _values[key] = v;
        DataRevision++;
    }

    public bool GetBool(int key, bool fallback = false) => Get(key, fallback);
    public float GetFloat(int key, float fallback = 0f) => Get(key, fallback);
    public int GetInt(int key, int fallback = 0) => Get(key, fallback);
    public long GetLong(int key, long fallback = 0L) => Get(key, fallback);
    public string GetString(int key, string fallback = "") => Get(key, fallback);
    public Vector3 GetVec3(int key, Vector3 fallback) => Get(key, fallback);
    public void Set(int key, bool v) => Put(key, v);
    public void Set(int key, float v) => Put(key, v);
    public void Set(int key, int v, bool okForNotOwner = false) => Put(key, v);
    public void Set(int key, long v) => Put(key, v);
    public void Set(int key, string v) => Put(key, v ?? "");
    public void Set(int key, Vector3 v) => Put(key, v);
}

public sealed class ZDOMan
{
    public static ZDOMan instance { get; set; }
    readonly Dictionary<ZDOID, ZDO> _zdos = new Dictionary<ZDOID, ZDO>();
    uint _next;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), ++_next), Prefab = prefab, Owner = ZNet.GetUID(), Position = position };
        _zdos[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => _zdos.TryGetValue(id, out var z) ? z : null;
    public void DestroyZDO(ZDO zdo) => _zdos.Remove(zdo.m_uid);
}

public sealed class ZNet : MonoBehaviour
{
    public sealed class PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    public static ZNet instance { get; set; }
    static long _uid;
    static readonly DateTime Epoch = new DateTime(2026, 1, 1, 8, 0, 0, DateTimeKind.Utc);

    /// <summary>This peer's id, drawn once from the seeded Random.</summary>
    public static long GetUID()
    {
        if (_uid == 0) _uid = 100000000L + UnityEngine.Random.Range(1, 1 << 30);
        return _uid;
    }

    float _begun;
    void Awake() => _begun = Time.time;

    /// <summary>Seconds of the world's time: it begins as the world is entered.</summary>
    internal float Seconds => Time.time - _begun;
    public DateTime GetTime() => Epoch.AddSeconds(Seconds);

    public List<PlayerInfo> GetPlayerList() => Player.GetAllPlayers()
        .Where(p => p != null && p.m_nview != null && p.m_nview.IsValid())
        .Select(p => new PlayerInfo { m_name = p.GetPlayerName(), m_characterID = p.GetZDOID() }).ToList();

    // This one process is the server already: nothing of a host's server is kept.
    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world) { }
    public static void ResetServerHost() { }
    internal static void ResetUid() => _uid = 0;
}

/// <summary>Handlers with more arguments than Action takes.</summary>
public static class RoutedMethod<T, U, V, B>
{
    public delegate void Method(long sender, T t, U u, V v, B b);
}

public static class RoutedMethod<T, U, V, B, K>
{
    public delegate void Method(long sender, T t, U u, V v, B b, K k);
}

public static class RoutedMethod<T, U, V, B, K, M>
{
    public delegate void Method(long sender, T t, U u, V v, B b, K k, M m);
}

/// <summary>RPC handlers by name; a call runs the handler here at once, as this peer is every peer.</summary>
public abstract class RpcTable
{
    readonly Dictionary<string, Delegate> _handlers = new Dictionary<string, Delegate>();

    protected void Add(string name, Delegate handler) => _handlers[name] = handler;

    protected void Run(string name, object[] args)
    {
        if (!_handlers.TryGetValue(name, out var h)) return;
        var all = new object[args.Length + 1];
        all[0] = ZNet.GetUID();
        Array.Copy(args, 0, all, 1, args.Length);
        try { h.DynamicInvoke(all); }
        catch (System.Reflection.TargetInvocationException e) { throw e.InnerException ?? e; }
    }
}

public sealed class ZRoutedRpc : RpcTable
{
    public static ZRoutedRpc instance { get; set; }

    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V, B, K>(string name, RoutedMethod<T, U, V, B, K>.Method f) => Add(name, f);
    public void Register<T, U, V, B, K, M>(string name, RoutedMethod<T, U, V, B, K, M>.Method f) => Add(name, f);

    /// <summary>To one peer or, with 0, to everybody: here, either way.</summary>
    public void InvokeRoutedRPC(long target, string name, params object[] args) => Run(name, args);
}

public sealed class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    public const long Everybody = 0L;
    ZDO _zdo;
    Handlers _rpc;

    sealed class Handlers : RpcTable
    {
        public void Put(string name, Delegate d) => Add(name, d);
        public void Call(string name, object[] args) => Run(name, args);
    }

    void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        _zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        _rpc = new Handlers();
        ZNetScene.instance?.AddInstance(_zdo, this);
    }

    void OnDestroy()
    {
        if (_zdo == null) return;
        ZNetScene.instance?.RemoveInstance(_zdo);
        ZDOMan.instance?.DestroyZDO(_zdo);
        _zdo = null;
    }

    public bool IsValid() => _zdo != null;
    public ZDO GetZDO() => _zdo;
    public bool IsOwner() => _zdo != null && _zdo.Owner == ZNet.GetUID();
    public void ClaimOwnership() { if (_zdo != null) _zdo.Owner = ZNet.GetUID(); }
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void Register<T>(string name, Action<long, T> f) => _rpc?.Put(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => _rpc?.Put(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => _rpc?.Put(name, f);
    public void Register<T, U, V, B>(string name, RoutedMethod<T, U, V, B>.Method f) => _rpc?.Put(name, f);
    public void Register<T, U, V, B, K, M>(string name, RoutedMethod<T, U, V, B, K, M>.Method f) => _rpc?.Put(name, f);

    /// <summary>To the owner: here.</summary>
    public void InvokeRPC(string name, params object[] args) => _rpc?.Call(name, args);
    /// <summary>To one peer or everybody: here.</summary>
    public void InvokeRPC(long target, string name, params object[] args) => _rpc?.Call(name, args);
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; set; }
    public List<GameObject> m_prefabs = new List<GameObject>();
    readonly Dictionary<int, GameObject> _named = new Dictionary<int, GameObject>();
    readonly Dictionary<ZDO, ZNetView> _instances = new Dictionary<ZDO, ZNetView>();

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (_named.Count != m_prefabs.Count)
        {
            _named.Clear();
            foreach (var p in m_prefabs) if (p != null) _named[p.name.GetStableHashCode()] = p;
        }
        return _named.TryGetValue(hash, out var g) ? g : null;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && _instances.TryGetValue(zdo, out var v) ? v : null;
    internal void AddInstance(ZDO zdo, ZNetView v) => _instances[zdo] = v;
    internal void RemoveInstance(ZDO zdo) => _instances.Remove(zdo);
    public IEnumerable<ZNetView> Instances => _instances.Values.ToList();

    public void Destroy(GameObject go)
    {
        var v = go.GetComponent<ZNetView>();
        if (v != null && v.GetZDO() != null) { RemoveInstance(v.GetZDO()); ZDOMan.instance.DestroyZDO(v.GetZDO()); }
        UnityEngine.Object.Destroy(go);
    }

    // The owner writes each object's place into its ZDO.
    void LateUpdate()
    {
        foreach (var kv in _instances.ToList())
            if (kv.Value != null) kv.Key.SetPosition(kv.Value.transform.position);
    }
}
