/*
 * Starts a game host with the plugin loaded, then checks in one test that the plugin's config file
 * has its sections and recipe keys, its pieces are registered and on the hammer, its menu text and
 * German translation exist, its skill is defined, and a damage prefix is installed.
 */
using System.IO;
using System.Linq;
using BattleArena.Core;
using BattleArena.Gameplay;
using HarmonyLib;
using Jotunn.Managers;
using Xunit;

namespace BattleArena.Tests.Jobs
{
    public class StartTests
    {
        [Fact]
        public void ThePluginLoadsItsSettingsTextsSkillPatchesAndPieces()
        {
            using var host = Host.Start();
            // The config file is read from the host's config folder and is named after the plugin
            // GUID.
            var cfg = File.ReadAllText(Path.Combine(host.Dir, "config", BattleArenaPlugin.PluginGuid + ".cfg"));
            foreach (var section in new[] { "1 - Arena", "2 - Brawling", "3 - Recipes", "4 - Client", "5 - Watching", "6 - Shields", "7 - Experience", "8 - Betting" })
                Assert.Contains("[" + section + "]", cfg);
            // Each base piece needs both a recipe key and a station key set to its defaults.
            foreach (var b in ArenaPieces.Bases)
            {
                Assert.Contains($"{b.Prefab} = {b.DefaultRecipe}", cfg);
                Assert.Contains($"{b.Prefab}_Station = {b.DefaultStation}", cfg);
            }

            var hammer = GameHost.Prefab("Hammer").GetComponent<PieceTable>().m_pieces;
            foreach (var p in ArenaPieces.All)
            {
                Assert.NotNull(ZNetScene.instance.GetPrefab(p.Prefab));
                Assert.Contains(hammer, g => g.name == p.Prefab);
            }
            Assert.Equal("  Arena moderator | tab Arena | cost Wood:20, Bronze:2, LeatherScraps:4 | station Workbench", GameHost.Menu("ba_desk"));
            Assert.Equal("  Portcullis (small) (black marble) | tab ArenaStone | cost BlackMarble:12, Bronze:4 | station Forge", GameHost.Menu("ba_gate_s_marble"));

            var german = LocalizationManager.Instance.GetLocalization().TryTranslate("German", "ba_desk");
            Assert.False(string.IsNullOrEmpty(german));
            // If the translation fell back to the English text, this check would fail.
            Assert.NotEqual("Arena moderator", german);
            Assert.Contains(Skills.Defs, d => d.m_skill == Experience.Skill);

            var patched = Harmony.GetPatchInfo(typeof(Character).GetMethod(nameof(Character.RPC_Damage)));
            Assert.Contains(patched.Prefixes, p => p.owner == BattleArenaPlugin.PluginGuid);
            // A normal start must not attach the self-test component.
            Assert.Null(BattleArenaPlugin.Instance.GetComponent<Dev.SelfTest>());
        }
    }
}
