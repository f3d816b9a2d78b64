// Stand-in for the game's start and world: the start menu, profiles and worlds, the game object
// with its respawn, and the world entry that builds the scene and spawns the local player.
using System;
using System.Collections;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class FileHelpers
{
    public enum FileSource { Auto, Local, Cloud }
}

public sealed class World
{
    public string m_name, m_seedName;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    public World(string name, string seed) { m_name = name; m_seedName = seed; }

    /// <summary>
    /// Writes a plain text file of name, seed and time here, where the game writes a binary world
    /// file.
    /// </summary>
    public void SaveWorldFWLData(DateTime now)
    {
        var dir = Path.Combine(Utils.SaveDataPath, "worlds_local");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, m_name + ".fwl"), $"{m_name}\n{m_seedName}\n{now:O}\n");
    }
}

public sealed class PlayerProfile
{
    readonly string _file;
    string _name = "";
    public bool m_firstSpawn = true;
    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Auto) { _file = filename ?? "player"; _name = _file; }
    public void SetName(string name) => _name = name;
    public string GetName() => _name;

    /// <summary>
    /// Keeps only the name here, as text; the game saves a binary profile holding the character's
    /// data.
    /// </summary>
    public bool Save()
    {
        var dir = Path.Combine(Utils.SaveDataPath, "characters_local");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, _file + ".fch"), _name + "\n");
        return true;
    }

    /// <summary>A saved profile, or a new one of that name.</summary>
    public static PlayerProfile Load(string filename)
    {
        var p = new PlayerProfile(filename);
        var path = Path.Combine(Utils.SaveDataPath, "characters_local", filename + ".fch");
        if (File.Exists(path)) p._name = File.ReadAllText(path).Trim();
        return p;
    }
}

public sealed class Game : MonoBehaviour
{
    public static Game instance { get; set; }
    static PlayerProfile s_profile;
    public static PlayerProfile Profile => s_profile ?? (s_profile = new PlayerProfile("Viking"));
    public Vector3 SpawnPoint;

    public static void SetProfile(string filename, FileHelpers.FileSource fileSource) => s_profile = PlayerProfile.Load(filename);
    internal static void ResetProfile() => s_profile = null;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    /// <summary>Brings the local player back after the delay, at its spawn point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestRespawn(float delay, bool afterDeath = false, bool resetSpawnPoint = false)
        => StartCoroutine(Respawn(delay));

    IEnumerator Respawn(float delay)
    {
        yield return new WaitForSeconds(delay);
        var p = Player.m_localPlayer;
        if (p == null || !p.IsDead() && !p.InGhostMode()) yield break;
        var at = SpawnPoint;
        at.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
        p.Respawn(at);
    }
}

public sealed class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance { get; set; }
    public bool m_startingWorld;
    public World m_world;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Leaves the start menu for the chosen world.</summary>
    public void TransitionToMainScene()
    {
        var world = m_world ?? new World("Arena", "arena");
        GameHost.EnterWorld(world, Game.Profile.GetName());
        Destroy(gameObject);
    }
}
