using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BattleArena.Core;
using BattleArena.Gameplay;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BattleArena.Tests.Jobs
{
    /// <summary>
    /// The stand-in game started as the example starts it: booted at the start menu in a scratch
    /// folder, the mod (and with mods, the stand-in mods first) loaded through the chainloader,
    /// then into a world. Collects what the game shows and every exception logged.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "ba-test-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Shown = new List<string>();
        public readonly List<string> Errors = new List<string>();

        public static Host Start(bool mods = false) => new Host(mods);

        Host(bool mods)
        {
            // Each start is a new process to the mod: its once-a-process look-up of the leash mod is made anew.
            typeof(Gameplay.Contender).GetField("_leashLooked", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Paths.ConfigPath = Path.Combine(Dir, "config");
            Utils.SetSaveDataPath(Path.Combine(Dir, "save"));
            MessageHud.Print = Shown.Add;
            GameHost.Boot();
            Application.logMessageReceived += (text, stack, type) => { if (type == LogType.Exception) Errors.Add(text + "\n" + stack); };
            var plugins = new List<Type> { typeof(Jotunn.Main), typeof(BattleArenaPlugin) };
            if (mods) plugins.AddRange(typeof(GameHost).Assembly.GetTypes().Where(t => t.Namespace != null && t.Namespace.StartsWith("Mods.") && typeof(BaseUnityPlugin).IsAssignableFrom(t)));
            Chainloader.Load(plugins);
            Engine.Step();
            GameHost.Play();
        }

        public static Player Me => Player.m_localPlayer;

        /// <summary>A desk at (0, 6) with a red room at (5, 10) and a blue one at (-5, 10), under these rules or the default.</summary>
        public static Desk Arena(MatchRules? rules = null)
        {
            var desk = GameHost.Place("ba_desk", 0f, 6f, 0f).GetComponent<Desk>();
            GameHost.Place("ba_banner", 5f, 10f, 0f);
            GameHost.Place("ba_banner", -5f, 10f, 0f);
            if (rules.HasValue) desk.SendRules(rules.Value);
            return desk;
        }

        public void Dispose()
        {
            Engine.Reset();
            MessageHud.Print = Console.WriteLine;
            try { Directory.Delete(Dir, true); } catch (IOException) { }
            Assert.Empty(Errors);
        }
    }
}
