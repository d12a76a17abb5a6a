/*
 * Checks terrain edits end to end. The local player is moved to a height and the hoe is used; the
 * [Terrain] line then gives the changed vertex count and the height range. Other tests build raw
 * packages to check the payload the plug-in appends after the game's settings.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TerraHoe.Tests
{
    public class TerrainTests : HostTest
    {
        public TerrainTests(Host host)
            : base(host)
        {
        }

        /// <summary>
        /// Places the hoe with the player at the given height and returns that frame's output; the
        /// empty frame first releases every key, so Mouse0 counts as a new press.
        /// </summary>
        private string Place(float height)
        {
            Player.m_localPlayer.transform.position = new Vector3(0f, height, 0f);
            Host.Frame();
            return Host.Frame(KeyCode.Mouse0);
        }

        [Fact]
        public void LevelReachesPastEightMetresUpToTheConfiguredBounds()
        {
            Host.Frame(KeyCode.Alpha1);
            for (int i = 0; i < 20; i++)
            {
                Host.Frame(KeyCode.Space);
            }
            // After twenty Space frames the level reaches 50 m, which is 20 m over the 30 m ground
            // and past the stock 8 m clamp.
            Assert.Contains("heights 30..50 m", Host.Frame(KeyCode.Mouse0));

            Set("FullTerraforming", "MaxHeight", 10f);
            Set("FullTerraforming", "MinHeight", -3f);
            // With MaxHeight 10, Place(60) asks for 30 m over the ground and gets 30 + 10 = 40 m.
            // Place(0) asks for −30 m and reaches 22 m, 8 m under the ground.
            Assert.Contains("heights 30..40 m", Place(60f));
            Assert.Contains("heights 22..30 m", Place(0f));
        }

        [Fact]
        public void StockClampHoldsWithOneWarningWhenFullTerraformingIsOff()
        {
            Set("General", "FullTerraformingEnabled", false);
            Host.Frame(KeyCode.Alpha1);
            string first = Place(50f);
            Assert.Contains("heights 30..38 m", first);
            // With full terraforming off, a 50 m placement asks for 20 m and is held to 30 + 8 =
            // 38 m with one warning; later edits stay silent.
            Assert.Contains("[Warning:TerraHoe] A terrain edit of 20 m arrived while FullTerraformingEnabled is off", first);
            Assert.DoesNotContain("[Warning", Place(50f) + Place(10f));
        }

        [Fact]
        public void RaiseAddsOneMetreEachUse()
        {
            Host.Frame(KeyCode.Alpha1);
            Host.Frame(KeyCode.E);
            string output = string.Empty;
            for (int i = 0; i < 12; i++)
            {
                output = Place(TerrainComp.GroundHeight);
            }
            // Twelve 1 m raises give 42 m. The 13 changed vertices lie within radius 2: the
            // centre, four at 1 m, four at 2 m and four diagonals at 1.41 m.
            Assert.Contains("[Terrain] raise 2, square False: 13 vertices changed, heights 30..42 m", output);
        }

        [Fact]
        public void FlattenOnlyPlacesTheLevelAlone()
        {
            Host.Frame(KeyCode.Alpha1);
            Host.Frame(KeyCode.Q);
            Host.Frame();
            // With F8 on, the tool chosen by the Q presses logs only its square level; the finally
            // block releases keys and presses F8 again, so later tests start with it off.
            Host.Frame(KeyCode.Q);
            Host.Frame(KeyCode.F8);
            try
            {
                Assert.Contains("[Terrain] level 2, square True:", Place(35f));
            }
            finally
            {
                Host.Frame();
                Host.Frame(KeyCode.F8);
            }
        }

        [Fact]
        public void RadiusTravelsOnTheWire()
        {
            Set("Debug", "LogNetwork", true);
            Host.Frame(KeyCode.Alpha1);
            Host.Frame(1f, KeyCode.LeftControl);
            string output = Host.Frame(KeyCode.Mouse0);
            // One wheel step scales the radii as in the hoe tests, 2 to 2.333 and 2.5 to 2.917;
            // the wire log shows each mode's flag and radius, and the terrain line rounds them.
            Assert.Contains("[Debug] wire sent: level=True/2.333, raise=False/2.333, smooth=True/3.5, paint=True/2.917", output);
            Assert.Contains("[Debug] wire received at +0: level=2.333", output);
            Assert.Contains("[Terrain] level 2.33, smooth 3.5, paint 2.92, square False", output);
        }

        /// <summary>
        /// The stub's Serialize writes five one-byte bools and five four-byte floats: 5 + 20 = 25
        /// bytes.
        /// </summary>
        private const int VanillaBytes = 25;

        /// <summary>
        /// The settings of a level tool of radius 2 as the game sends them, then a payload cut to
        /// payloadBytes, as the heightmap owner receives them.
        /// </summary>
        private static ZPackage Received(int version, float levelRadius, float levelOffset, int payloadBytes = 33)
        {
            ZPackage pkg = new ZPackage();
            new TerrainOp.Settings { m_level = true, m_levelRadius = 2f }.Serialize(pkg);
            // The payload follows the 25 game bytes: a marker, the version, a flags int, four
            // floats, a bool and the level offset, 33 bytes in all. The last line cuts it to
            // payloadBytes.
            pkg.SetPos(VanillaBytes);
            pkg.Write(0x54455232);
            pkg.Write(version);
            pkg.Write(1 | 1 << 4);
            pkg.Write(levelRadius);
            pkg.Write(0f);
            pkg.Write(0f);
            pkg.Write(0f);
            pkg.Write(true);
            pkg.Write(levelOffset);
            return new ZPackage(pkg.GetArray().Take(VanillaBytes + payloadBytes).ToArray());
        }

        [Fact]
        public void DeserializeTakesAValidPayloadAndLeavesAnyOtherAlone()
        {
            TerrainOp.Settings settings = TerrainOp.Settings.Deserialize(Received(2, 7f, 1.5f));
            Assert.Equal((true, 7f, true, 1.5f), (settings.m_level, settings.m_levelRadius, settings.m_square, settings.m_levelOffset));

            // A wrong version, a radius of 501, an offset of 201, a payload cut to 20 bytes or no
            // payload is refused: the game's values stay and reading stops at byte 25.
            ZPackage[] refused = { Received(3, 7f, 0f), Received(2, 501f, 0f), Received(2, 7f, 201f), Received(2, 7f, 0f, 20), Received(2, 7f, 0f, 0) };
            foreach (ZPackage received in refused)
            {
                settings = TerrainOp.Settings.Deserialize(received);
                Assert.Equal((2f, false, 0f), (settings.m_levelRadius, settings.m_square, settings.m_levelOffset));
                Assert.Equal(VanillaBytes, received.GetPos());
            }
        }

        [Fact]
        public void DisabledPluginNeitherWritesNorReadsThePayload()
        {
            Set("General", "Enabled", false);
            ZPackage pkg = new ZPackage();
            new TerrainOp.Settings().Serialize(pkg);
            // With the plug-in disabled, Serialize writes only the game's 25 bytes and Deserialize
            // ignores a valid payload.
            Assert.Equal(VanillaBytes, pkg.Size());
            Assert.Equal(2f, TerrainOp.Settings.Deserialize(Received(2, 7f, 0f)).m_levelRadius);
        }

        [Fact]
        public void DustIsStrippedFromTheHoePiecesOnlyWhenSuppressed()
        {
            Host.Frame(KeyCode.Alpha1);
            Assert.Contains("[Effect] vfx_hoe_dust", Host.Frame(KeyCode.Mouse0));
            Host.Frame();

            Set("Effects", "SuppressHoeDust", true);
            EffectList road = Host.Scene.m_prefabs[0].GetComponent<Piece>().m_placeEffect;
            EffectList.EffectData[] effects = road.m_effectPrefabs;
            try
            {
                string placed = Host.Frame(KeyCode.Mouse0);
                // Suppression strips mud_road's dust vfx at placement and keeps its sound. A
                // second placement finds nothing left to strip, and the finally block restores the
                // shared effect array.
                Assert.Contains("Stripped 1 dust vfx from mud_road", placed);
                Assert.Contains("[Effect] sfx_hoe_dig", placed);
                Assert.DoesNotContain("[Effect] vfx", placed);
                Host.Frame();
                Assert.DoesNotContain("Stripped", Host.Frame(KeyCode.Mouse0));
            }
            finally
            {
                road.m_effectPrefabs = effects;
            }

            // A new ZNetScene's Awake strips dust from four prefabs at once and leaves the fifth
            // prefab's dust in place.
            ZNetScene scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
            Assert.Contains("Dust suppression: removed 4 dust vfx entr(ies)", Host.TakeOutput());
            Assert.Equal(new[] { "sfx_hoe_dig", "sfx_hoe_dig", "sfx_hoe_dig", "sfx_hoe_dig", "vfx_hoe_dust,sfx_hoe_dig" },
                scene.m_prefabs.Select(prefab => string.Join(",", prefab.GetComponent<Piece>().m_placeEffect.m_effectPrefabs.Select(e => e.m_prefab.name))));
        }
    }
}
