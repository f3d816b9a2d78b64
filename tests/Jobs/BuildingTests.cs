/*
 * Drives arena pieces through the game host and checks the menu, the world and the message log.
 * Each test starts its own Host and places pieces by prefab name. Uses and hovers name a prefab
 * or, where several pieces share one, a '#' plus the ZDO id built by Id. Checks that depend on a
 * fight spawn one creature per banner room and pull the desk lever.
 */
using System.Collections.Generic;
using System.Linq;
using BattleArena.Core;
using BattleArena.Gameplay;
using UnityEngine;
using Xunit;

namespace BattleArena.Tests.Jobs
{
    /// <summary>Jobs 2 to 6: costs, pieces, banners and chambers, the ground stake, gates.</summary>
    public class BuildingTests
    {
        [Fact]
        public void ARecipeSettingRecostsItsPieceInEveryMaterialAndSkipsAnUnknownItem()
        {
            using var host = Host.Start();
            Cfg.Recipes["ba_desk"].Value = "Wood:3";
            Assert.Equal("  Arena moderator | tab Arena | cost Wood:3 | station Workbench", GameHost.Menu("ba_desk"));

            // A recipe value replaces the whole cost. The banner's unknown Nonsense item is
            // dropped, and its marble variant keeps BlackMarble:4 beside the new Wood:3.
            Cfg.Recipes["ba_banner"].Value = "Wood:3, Nonsense:2";
            Assert.Equal("  Side banner | tab Arena | cost Wood:3 | station Stonecutter", GameHost.Menu("ba_banner"));
            Assert.Equal("  Side banner (black marble) | tab Arena | cost Wood:3, BlackMarble:4 | station Stonecutter", GameHost.Menu("ba_banner_marble"));
        }

        [Fact]
        public void SixteenRingWallsRoundATwelveMetreCircleMeetAtTheirSnapPoints()
        {
            using var host = Host.Start();
            var centre = new Vector3(0f, 0f, 20f);
            var pieces = new List<GameObject>();
            for (int n = 0; n < 16; n++)
            {
                // Sixteen steps of 22.5° cover the circle; each wall sits 12 m from the centre and
                // is turned a further 180° to face it.
                var at = centre + Quaternion.Euler(0f, n * 22.5f, 0f) * Vector3.forward * 12f;
                pieces.Add(GameHost.Place("ba_ring_wood_tall_12", at.x, at.z, n * 22.5f + 180f));
            }
            // Collects the world positions of all children tagged snappoint, inactive ones
            // included.
            List<Vector3> Snaps(GameObject g) => g.GetComponentsInChildren<Transform>(true).Where(t => t.CompareTag("snappoint")).Select(t => t.position).ToList();
            for (int n = 0; n < 16; n++)
            {
                var mine = Snaps(pieces[n]);
                var next = Snaps(pieces[(n + 1) % 16]);
                Assert.NotEmpty(mine);
                // The nearest pair of snap points between neighbours must be under 0.05 m apart,
                // and piece 15 is checked against piece 0.
                Assert.True(mine.Min(a => next.Min(b => Utils.DistanceXZ(a, b))) < 0.05f, $"piece {n} meets piece {n + 1}");
            }
        }

        [Fact]
        public void BannersTakeFreeColoursAndUseCyclesColourAndRoomUnlessTheirDeskFights()
        {
            using var host = Host.Start();
            var desk = GameHost.Place("ba_desk", 0f, 6f, 0f).GetComponent<Desk>();
            var red = GameHost.Place("ba_banner", 5f, 10f, 0f).GetComponent<Banner>();
            var blue = GameHost.Place("ba_banner", -5f, 10f, 0f).GetComponent<Banner>();
            // New banners take the first free colours, 0 and then 1, and start at radius 4.
            Assert.Equal((0, 1), (red.Color, blue.Color));
            Assert.Equal(4f, red.Radius);

            // Use without the modifier steps the colour and use with it steps the room radius: 0
            // to 1 and 4 to 5.
            GameHost.Use(Id(red), false);
            GameHost.Use(Id(red), true);
            Assert.Equal((1, 5f), (red.Color, red.Radius));
            var chamber = GameHost.Place("ba_chamber", 0f, 14f, 0f).GetComponent<Banner>();
            float before = chamber.Radius;
            GameHost.Use(Id(chamber), false);
            // A chamber steps to the next larger entry of ChamberRadii.
            Assert.Equal(Banner.ChamberRadii.First(r => r > before), chamber.Radius);
            Assert.Contains("No desk within 50 m", GameHost.Hover(Id(GameHost.Place("ba_banner", 200f, 0f, 0f).GetComponent<Banner>())));

            GameHost.Spawn("Boar", 5f, 10f, false, 0);
            GameHost.Spawn("Wolf", -5f, 10f, false, 0);
            // With a creature in each room the lever starts the countdown; after that the same use
            // is refused and both values stay as they were.
            GameHost.Use("ba_desk", true);
            Assert.Equal(Phase.Countdown, desk.Phase);
            GameHost.Use(Id(red), true);
            Assert.Equal((1, 5f), (red.Color, red.Radius));
            Assert.Contains("  [center] Not while a fight is on", host.Shown);
        }

        [Fact]
        public void TheStakeStepsItsRadiusAndLevelsTheGroundWithinIt()
        {
            using var host = Host.Start();
            var stake = GameHost.Place("ba_ground", 30f, 30f, 0f).GetComponent<GroundStake>();
            var seen = new List<float> { stake.Radius };
            for (int i = 0; i < 5; i++) { GameHost.Use("ba_ground", false); seen.Add(stake.Radius); }
            // The radius starts at 12, steps through 16, 24 and 32, then wraps to 8.
            Assert.Equal(new[] { 12f, 16f, 24f, 32f, 8f, 12f }, seen);

            float Height(float x, float z) => ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z));
            // Twelve points lie 10 m out, inside the 12 m radius, and each is compared with the
            // centre's height.
            var ring = Enumerable.Range(0, 12).Select(i => Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward * 10f).ToList();
            Assert.True(ring.Max(p => Mathf.Abs(Height(30f + p.x, 30f + p.z) - Height(30f, 30f))) > 0.1f, "the ground rolls before");
            GameHost.Use("ba_ground", true);
            Assert.Contains("  [center] The ground is levelled 12 m around the stake", host.Shown);
            GameHost.Wait(3f);
            // After 3 s every point matches the centre's height to two decimals.
            Assert.All(ring, p => Assert.Equal(Height(30f, 30f), Height(30f + p.x, 30f + p.z), 2));
            GameHost.Hover("ba_ground");
            Assert.Contains("ring 12 m at (30.0, 30.0)", GameHost.Screen());
        }

        [Fact]
        public void GatesShutInTheCountdownAndOpenInTheFight()
        {
            using var host = Host.Start();
            var desk = Host.Arena();
            // The moving part is the child named ba_grid, and its local height at placement is the
            // shut level.
            var grid = GameHost.Place("ba_gate_s", 0f, 20f, 0f).GetComponentsInChildren<Transform>(true).First(t => t.name == "ba_grid");
            float shut = grid.localPosition.y;
            GameHost.Spawn("Boar", 5f, 10f, false, 0);
            GameHost.Spawn("Wolf", -5f, 10f, false, 0);

            GameHost.Use("ba_desk", true);
            // Once the countdown and 4.5 s more have passed, the grid must stand more than 2 m
            // higher.
            GameHost.Wait(desk.CountdownLength + 4.5f);
            Assert.True(grid.localPosition.y > shut + 2f, "open in the fight, though shut by hand");
            Assert.Contains("Open", GameHost.Hover("ba_gate_s"));
            Engine.Run(120f, () => desk.Phase == Phase.Idle);

            // After the first round ends, SendGates(true) is sent before the lever is pulled; 4.5
            // s into the next countdown the grid is back at the shut level.
            desk.SendGates(true);
            GameHost.Use("ba_desk", true);
            GameHost.Wait(4.5f);
            Assert.Equal(Phase.Countdown, desk.Phase);
            Assert.Equal(shut, grid.localPosition.y, 2);
            Assert.Contains("Shut", GameHost.Hover("ba_gate_s"));
        }

        /// <summary>
        /// Addresses one instance when several pieces share a prefab.
        /// </summary>
        static string Id(Component c) => "#" + c.GetComponent<ZNetView>().GetZDO().m_uid.ID;
    }
}
