/*
 * Drives the hoe plug-in one frame at a time through the shared Host, holding keys and turning the
 * wheel, then checks each frame's printed text and the radii in the tools' TerrainOp settings. The
 * finally blocks matter because those settings objects and the plug-in's state carry over into
 * later tests.
 */
using UnityEngine;
using Xunit;

namespace TerraHoe.Tests
{
    public class HoeToolTests : HostTest
    {
        public HoeToolTests(Host host)
            : base(host)
        {
        }

        /// <summary>
        /// Reads the local player's private placement ghost through Host.Field and returns its
        /// _GhostOnly child, whose scale follows the radius.
        /// </summary>
        private static Transform GhostOnly()
        {
            return ((GameObject)Host.Field(Player.m_localPlayer, "m_placementGhost")).transform.Find("_GhostOnly");
        }

        [Fact]
        public void ModifierAndWheelScaleEveryRadiusAndTheGhost()
        {
            Host.Frame(KeyCode.Alpha1);
            // One wheel step with LeftControl held takes mud_road's radius from 3 to 3.5 m.
            Assert.Contains("[TopLeft] TerraHoe radius: 3.5 m", Host.Frame(1f, KeyCode.LeftControl));
            TerrainOp.Settings road = Host.Tool("mud_road");
            // Every radius scales by 3.5 / 3: level and raise go from 2 to 2.333, smooth from 3 to
            // 3.5, paint from 2.5 to 2.917, and the ghost to 1.167.
            Assert.Equal(2f * 3.5f / 3f, road.m_levelRadius, 3);
            Assert.Equal(2f * 3.5f / 3f, road.m_raiseRadius, 3);
            Assert.Equal(3.5f, road.m_smoothRadius, 3);
            Assert.Equal(2.5f * 3.5f / 3f, road.m_paintRadius, 3);
            Assert.Equal(3.5f / 3f, GhostOnly().localScale.x, 3);

            // Without the modifier the wheel leaves the radius alone and prints nothing.
            Assert.DoesNotContain("TerraHoe radius", Host.Frame(1f));
            Assert.Equal(3.5f, road.m_smoothRadius, 3);
        }

        [Fact]
        public void RadiusStaysWithinBoundsAndAbsorbedStepsShowNothing()
        {
            Host.Frame(KeyCode.Alpha1);
            // 200 steps would pass the 100 m bound, so the radius stops there, and a further step
            // is absorbed silently.
            Assert.Contains("TerraHoe radius: 100 m", Host.Frame(200f, KeyCode.LeftControl));
            Assert.DoesNotContain("TerraHoe radius", Host.Frame(1f, KeyCode.LeftControl));
            Assert.Equal(100f, Host.Tool("mud_road").m_smoothRadius, 3);
            Assert.Contains("TerraHoe radius: 0.5 m", Host.Frame(-400f, KeyCode.LeftControl));

            Set("Radius", "MinRadius", 2f);
            // From 0.5 m, one step down asks for 0 m, which is below the new MinRadius of 2, so
            // the radius becomes 2 m.
            Assert.Contains("TerraHoe radius: 2 m", Host.Frame(-1f, KeyCode.LeftControl));
        }

        [Fact]
        public void ToolWhoseEnabledModesHaveNoRadiusKeepsItsRadii()
        {
            TerrainOp.Settings cultivate = Host.Tool("cultivate");
            // With cultivate's paint radius zeroed, the wheel gives no message and its smooth
            // radius stays 3; the finally block puts the tool and the paint radius back.
            cultivate.m_paintRadius = 0f;
            try
            {
                Host.Frame(KeyCode.Alpha1);
                Host.Frame(KeyCode.Q);
                Assert.DoesNotContain("TerraHoe radius", Host.Frame(1f, KeyCode.LeftControl));
                Assert.Equal(3f, cultivate.m_smoothRadius);
            }
            finally
            {
                Host.Frame(KeyCode.Alpha1);
                Host.Frame();
                cultivate.m_paintRadius = 2.5f;
            }
        }

        [Fact]
        public void LeavingTheToolRestoresItsOwnRadii()
        {
            Host.Frame(KeyCode.Alpha1);
            // Two steps take the radius to 4 m before E changes tool; after the next frame
            // mud_road is back to its own 2, 2, 3 and 2.5.
            Host.Frame(2f, KeyCode.LeftControl);
            Host.Frame(KeyCode.E);
            Host.Frame();
            TerrainOp.Settings road = Host.Tool("mud_road");
            Assert.Equal(new[] { 2f, 2f, 3f, 2.5f }, new[] { road.m_levelRadius, road.m_raiseRadius, road.m_smoothRadius, road.m_paintRadius });

            Host.Frame(2f, KeyCode.LeftControl);
            // On the raise tool the same two steps take the raise radius from 2 to 3, and after
            // Alpha1 and an empty frame it is 2 again.
            Assert.Equal(3f, Host.Tool("raise").m_raiseRadius);
            Host.Frame(KeyCode.Alpha1);
            Host.Frame();
            Assert.Equal(2f, Host.Tool("raise").m_raiseRadius);

            Host.Frame(KeyCode.Alpha1);
            Assert.Contains("Captured settings: baseRadius=3, level=2, raise=2, smooth=3, paint=2.5", Host.Frame());
        }

        [Fact]
        public void FlattenOnlyToggleSwitchesOncePerPress()
        {
            Host.Frame(KeyCode.Alpha1);
            Host.Frame(KeyCode.E);
            // F8 turns the raise tool into a level-only tool, and holding F8 into the next frame
            // does not toggle it back.
            Assert.Contains("[TopLeft] TerraHoe full terraforming: ON", Host.Frame(KeyCode.F8));
            TerrainOp.Settings raise = Host.Tool("raise");
            Assert.Equal(new[] { true, false, false, false }, new[] { raise.m_level, raise.m_raise, raise.m_smooth, raise.m_paintCleared });
            Assert.DoesNotContain("full terraforming", Host.Frame(KeyCode.F8));

            Host.Frame();
            // After an empty frame releases F8, a new press turns the toggle off and the
            // raise-only modes return.
            Assert.Contains("[TopLeft] TerraHoe full terraforming: OFF", Host.Frame(KeyCode.F8));
            Assert.Equal(new[] { false, true, false, false }, new[] { raise.m_level, raise.m_raise, raise.m_smooth, raise.m_paintCleared });

            Set("General", "FullTerraformingEnabled", false);
            Host.Frame();
            // With FullTerraformingEnabled off, F8 only logs that it was ignored, shows nothing on
            // screen and leaves raise on.
            string ignored = Host.Frame(KeyCode.F8);
            Assert.Contains("Full terraforming toggle ignored", ignored);
            Assert.DoesNotContain("[TopLeft]", ignored);
            Assert.True(raise.m_raise);
        }

        [Fact]
        public void DebugLogsInputAndSelectionUntilTheDebugKey()
        {
            Host.Frame(KeyCode.Alpha1);
            // Debug output is on from the start: one modifier step logs the selected tool, the
            // modifier press, the wheel input and the captured settings.
            string debug = Host.Frame(1f, KeyCode.LeftControl);
            Assert.Contains("[Debug] selected TerrainOp=mud_road", debug);
            Assert.Contains("[Debug] modifier PRESSED", debug);
            Assert.Contains("[Debug] wheel=1, modifierHeld=True, radiusBefore=3", debug);
            Assert.Contains("[Debug] Captured settings: baseRadius=3", debug);

            Set("Debug", "EnableDebugLogging", true);
            // F9 turns debug logging off even though EnableDebugLogging was just set true, and the
            // two later frames log no [Debug] line.
            Assert.Contains("[TopLeft] TerraHoe debug logging: OFF", Host.Frame(KeyCode.F9));
            Assert.DoesNotContain("[Debug]", Host.Frame(1f, KeyCode.E, KeyCode.LeftControl) + Host.Frame(-1f));
        }
    }
}
