// Stand-in for the game's executable: boots to the start menu with the game's prefabs (the
// pieces the mod clones, the stations, the items and the creatures), and builds the world scene
// on entry. GameHost is this stand-in's own handle for the host program and the tests.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;

public static partial class GameHost
{
    /// <summary>Every prefab the scene knows: the game's own, then those mods add.</summary>
    public static readonly List<GameObject> Prefabs = new List<GameObject>();
    static GameObject _library;

    /// <summary>A fresh process at the start menu: the engine emptied, the game's prefabs made.</summary>
    public static void Boot()
    {
        Engine.Reset();
        ZNet.ResetUid();
        Heightmap.Reset();
        Game.ResetProfile();
        Prefabs.Clear();
        Player.InputBlocked = 0;
        Skills.Defs.Clear();
        BepInEx.Bootstrap.Chainloader.Reset();
        ZInput.Release();
        Application.logMessageReceived += (text, stack, type) =>
        {
            if (type == LogType.Exception || type == LogType.Error) MessageHud.Print($"[{type}] {text}\n{stack}");
        };

        Localization.instance = new Localization();
        foreach (var (token, word) in Words) Localization.instance.AddWord("English", token, word);

        _library = new GameObject("_GamePrefabs");
        _library.SetActive(false);
        BuildPrefabs();

        new GameObject("StartMenu").AddComponent<FejdStartup>();
        var menu = new GameObject("_GameRoot");
        menu.AddComponent<global::Menu>();
        menu.AddComponent<Chat>();
        var audio = menu.AddComponent<AudioMan>();
        audio.m_masterMixer = new AudioMixer { name = "Master" };
        audio.m_masterMixer.Groups.Add(new AudioMixerGroup { name = "SFX" });
        AudioMan.instance = audio;
        global::Menu.instance = menu.GetComponent<global::Menu>();
        Chat.instance = menu.GetComponent<Chat>();
        var db = menu.AddComponent<ObjectDB>();
        ObjectDB.instance = db;
        db.m_items.AddRange(Prefabs.Where(p => p.GetComponent<ItemDrop>() != null));
    }

    /// <summary>Adds a prefab to the game's list (mods add theirs through their library).</summary>
    public static void AddPrefab(GameObject prefab)
    {
        if (Prefabs.Contains(prefab)) return;
        Prefabs.Add(prefab);
        if (ZNetScene.instance != null && !ZNetScene.instance.m_prefabs.Contains(prefab)) ZNetScene.instance.m_prefabs.Add(prefab);
    }

    /// <summary>The world scene, and the local player in it at the origin.</summary>
    public static void EnterWorld(World world, string playerName)
    {
        var scene = new GameObject("_GameMain");
        ZNet.instance = scene.AddComponent<ZNet>();
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
        ZNetScene.instance = scene.AddComponent<ZNetScene>();
        ZNetScene.instance.m_prefabs.AddRange(Prefabs);
        WorldGenerator.instance = new WorldGenerator(world.m_seedName);
        ZoneSystem.instance = scene.AddComponent<ZoneSystem>();
        Pathfinding.instance = scene.AddComponent<Pathfinding>();
        EnvMan.instance = scene.AddComponent<EnvMan>();
        ClutterSystem.instance = scene.AddComponent<ClutterSystem>();
        scene.AddComponent<SpawnSystem>();
        MessageHud.instance = scene.AddComponent<MessageHud>();
        Hud.instance = scene.AddComponent<Hud>();
        EnemyHud.instance = scene.AddComponent<EnemyHud>();
        Minimap.instance = scene.AddComponent<Minimap>();
        var cam = new GameObject("Main Camera", typeof(Camera));
        GameCamera.instance = cam.AddComponent<GameCamera>();
        cam.AddComponent<CameraEffects>();
        var ear = new GameObject("Listener", typeof(AudioListener));
        ear.transform.SetParent(cam.transform, false);
        GameCamera.instance.m_listner = ear.GetComponent<AudioListener>();
        scene.AddComponent<Game>();
        ObjectDB.instance.UpdateRegisters();

        var at = new Vector3(0f, ZoneSystem.instance.GetGroundHeight(Vector3.zero), 0f);
        var p = Object.Instantiate(Prefab("Player"), at, Quaternion.identity).GetComponent<Player>();
        Player.m_localPlayer = p;
        p.SetPlayerID(ZNet.GetUID() * 7 + 1, string.IsNullOrEmpty(playerName) ? "Viking" : playerName);
        Game.instance.SpawnPoint = at;
        MessageHud.Print($"  world {world.m_name} entered; {p.GetPlayerName()} at {at}");
    }

    public static GameObject Prefab(string name) => Prefabs.FirstOrDefault(p => p != null && p.name == name);
}
