/*
 * Sets up the mod when the game loads it and drives its per-frame work. Awake stores the instance,
 * logger and plugin folder, runs the setup calls in order, then applies the Harmony patches.
 * Update does nothing until a ZNetScene exists; after that it scans contenders every frame and,
 * while a local player exists, ensures the HUD, spectator and board UI. OnDestroy removes the
 * patches.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace BattleArena
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("zap.cluckfighters", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class BattleArenaPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "zap.battlearena";
        public const string PluginName = "BattleArena";
        public const string PluginVersion = "1.0.0";

        public static BattleArenaPlugin Instance { get; private set; }
        public static string PluginDir { get; private set; }
        public static ManualLogSource Log { get; private set; }

        private Harmony _harmony;

        public static string AssetPath(string fileName)
        {
            // With PluginDir unset, the result falls back to the relative path Assets/fileName.
            return Path.Combine(PluginDir ?? "", "Assets", fileName);
        }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // PluginDir must be set before any later setup call can use AssetPath.
            PluginDir = Path.GetDirectoryName(Info.Location);

            Cfg.Bind(Config);
            Lang.Register();
            Gameplay.Experience.RegisterSkill();
            Gameplay.Prefabs.Init();
            // The instance is kept in a field so that OnDestroy can undo these patches, and
            // CluckCompat.Patch receives the same instance.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(BattleArenaPlugin).Assembly);
            Gameplay.CluckCompat.Patch(_harmony);
            Dev.SelfTest.TryStart(gameObject);
        }

        private void Update()
        {
            if (ZNetScene.instance == null)
            {
                return;
            }
            Gameplay.Contender.Scan();
            if (Player.m_localPlayer != null)
            {
                UI.ArenaHud.Ensure();
                UI.Spectator.Ensure();
                UI.FighterBoard.Ensure();
            }
        }

        private void OnDestroy()
        {
            // The null check covers Awake stopping before the Harmony instance was created.
            _harmony?.UnpatchSelf();
        }
    }
}
