// Stand-in for the game's land: a gently rolling Meadows ground that terrain ops level and
// smooth, zones, navmesh tiles, the spawn check, clutter, and the day clock.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class WorldGenerator
{
    public static WorldGenerator instance { get; set; }
    readonly float _phase;
    public WorldGenerator(string seed) { _phase = (seed ?? "").GetStableHashCode() % 1000 / 100f; }

    /// <summary>Gentle swells a few decimetres high, some tens of metres across.</summary>
    public float GetHeight(float x, float z)
        => 34f + 0.6f * Mathf.Sin(x / 17f + _phase) * Mathf.Cos(z / 23f - _phase) + 0.3f * Mathf.Sin((x + z) / 41f);

    /// <summary>
    /// Always Meadows here, wherever the point lies, while the game's generator picks the biome
    /// from the point's position.
    /// </summary>
    public Heightmap.Biome GetBiome(Vector3 point) => Heightmap.Biome.Meadows;
}

public sealed class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset, ClearVegetation }
}

/// <summary>A one-shot change to the ground, applied where it is instanced.</summary>
public sealed class TerrainOp : MonoBehaviour
{
    [Serializable]
    public sealed class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square = true;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public bool m_smooth;
        public float m_smoothRadius = 2f, m_smoothPower = 3f;
        public bool m_paintCleared = true, m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f, m_paintStrength = 0.5f, m_paintExp;
    }

    public Settings m_settings = new Settings();

    public float GetRadius()
    {
        float r = 0f;
        if (m_settings.m_level) r = Mathf.Max(r, m_settings.m_levelRadius);
        if (m_settings.m_raise) r = Mathf.Max(r, m_settings.m_raiseRadius);
        if (m_settings.m_smooth) r = Mathf.Max(r, m_settings.m_smoothRadius);
        if (m_settings.m_paintCleared) r = Mathf.Max(r, m_settings.m_paintRadius);
        return r;
    }

    void Awake()
    {
        ZoneSystem.instance?.Apply(this);
        Destroy(gameObject);
    }
}

public sealed class TerrainComp : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_initialized;
    void Awake() => m_nview = GetComponent<ZNetView>();
    void Start() => m_initialized = true;
}

public sealed class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1 }
    public const float Size = 64f;
    static readonly Dictionary<(int, int), Heightmap> Maps = new Dictionary<(int, int), Heightmap>();
    TerrainComp _comp;

    /// <summary>The heightmaps under a circle: one for each 64 m square it touches.</summary>
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        for (int x = Mathf.FloorToInt((point.x - radius) / Size); x <= Mathf.FloorToInt((point.x + radius) / Size); x++)
            for (int z = Mathf.FloorToInt((point.z - radius) / Size); z <= Mathf.FloorToInt((point.z + radius) / Size); z++)
            {
                if (!Maps.TryGetValue((x, z), out var h) || h == null)
                {
                    var go = new GameObject($"Heightmap {x},{z}");
                    go.transform.position = new Vector3((x + 0.5f) * Size, 0f, (z + 0.5f) * Size);
                    Maps[(x, z)] = h = go.AddComponent<Heightmap>();
                }
                heightmaps.Add(h);
            }
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        if (_comp != null) return _comp;
        var go = new GameObject("TerrainComp", typeof(ZNetView));
        go.transform.position = transform.position;
        return _comp = go.AddComponent<TerrainComp>();
    }

    internal static void Reset() => Maps.Clear();
}

public sealed class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; set; }
    public float m_waterLevel = 30f;

    // The ops applied so far, each with the height it levels to.
    readonly List<(Vector3 at, TerrainOp.Settings s, float level)> _ops = new List<(Vector3, TerrainOp.Settings, float)>();

    internal void Apply(TerrainOp op)
    {
        // Each instanced op holds its own copy of the settings, so they can be kept as they are.
        var at = op.transform.position;
        float level = (op.m_settings.m_level ? at.y : GetGroundHeight(at)) + op.m_settings.m_levelOffset;
        _ops.Add((at, op.m_settings, level));
    }

    public float GetGroundHeight(Vector3 p)
    {
        float h = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
        foreach (var (at, s, level) in _ops)
        {
            // Only level and smooth change the height here: raise and paint settings have no
            // effect, while the game's terrain ops also raise ground and paint it.
            float d = s.m_square ? Mathf.Max(Mathf.Abs(p.x - at.x), Mathf.Abs(p.z - at.z)) : Utils.DistanceXZ(p, at);
            if (s.m_level && d <= s.m_levelRadius) h = level;
            else if (s.m_smooth && d <= s.m_smoothRadius)
                h = Mathf.Lerp(h, level, Mathf.Pow(1f - d / s.m_smoothRadius, 1f / Mathf.Max(0.1f, s.m_smoothPower)));
        }
        return h;
    }

    /// <summary>
    /// Always succeeds with the bare ground height here, whereas the game's version casts down onto
    /// solid objects and can return false.
    /// </summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = GetGroundHeight(p);
        return true;
    }

    /// <summary>
    /// Every zone counts as loaded here; the game answers false for a zone it has not loaded.
    /// </summary>
    public bool IsZoneLoaded(Vector3 point) => true;
}

public sealed class Pathfinding : MonoBehaviour
{
    public sealed class NavMeshTile
    {
        public Vector3 m_center;
        public float m_buildTime;
    }

    public static Pathfinding instance { get; set; }
    public Dictionary<Vector3Int, NavMeshTile> m_tiles = new Dictionary<Vector3Int, NavMeshTile>();

    void Awake()
    {
        for (int x = -2; x <= 2; x++)
            for (int z = -2; z <= 2; z++)
                m_tiles[new Vector3Int(x, 0, z)] = new NavMeshTile { m_center = new Vector3(x * 64f, 0f, z * 64f), m_buildTime = Time.time };
    }
}

public sealed class SpawnSystem : MonoBehaviour
{
    public sealed class SpawnData
    {
        public GameObject m_prefab;
        public float m_spawnDistance = 10f;
    }

    /// <summary>Whether a creature may appear here: above water, and out of every player's sight range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(spawnPoint) < ZoneSystem.instance.m_waterLevel) return false;
        foreach (var p in Player.GetAllPlayers())
            if (p != null && Vector3.Distance(p.transform.position, spawnPoint) < spawn.m_spawnDistance) return false;
        return true;
    }

    /// <summary>The world's spawn at a point: the creature appears where the point is good.</summary>
    public GameObject Spawn(SpawnData spawn, Vector3 spawnPoint)
        => IsSpawnPointGood(spawn, ref spawnPoint) ? Instantiate(spawn.m_prefab, spawnPoint, Quaternion.identity) : null;
}

public sealed class ClutterSystem : MonoBehaviour
{
    public enum Quality { Off, Low, Med, High }
    public static ClutterSystem instance { get; set; }
    public Quality m_quality = Quality.High;
    /// <summary>
    /// Does nothing here; the game's ClutterSystem removes the grass and clutter it has placed.
    /// </summary>
    public void ClearAll() { }
}

public sealed class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; set; }
    public const float DayLength = 1800f;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "";

    /// <summary>Game days since the world began, the first being day 1.</summary>
    public int GetDay() => (int)(ZNet.instance.Seconds / DayLength) + 1;
}
