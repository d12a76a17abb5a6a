/*
 * Checks start-up in two ways. A child process runs Example.dll in a fresh folder to show the
 * settings file it writes and then rereads. The shared Host's plug-in is checked for its Harmony
 * patches and its notes on other loaded mods.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Xunit;

namespace TerraHoe.Tests
{
    public class LoadTests : HostTest
    {
        public LoadTests(Host host)
            : base(host)
        {
        }

        private static string Start(string folder)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll"))
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using Process process = Process.Start(info);
            // Closing input and reading all output before WaitForExit keeps the child from waiting
            // on either pipe; a nonzero exit code fails the test.
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }

        [Fact]
        public void StartWritesEverySettingAndReadsTheEditedFile()
        {
            string folder = Directory.CreateTempSubdirectory("terrahoe-start").FullName;
            string output = Start(folder);
            Assert.Contains("[Info   :TerraHoe] TerraHoe v2.0.0 loaded. RadiusWire network sync active.", output);
            Assert.Contains("Radius: 0.5-100 m, step 0.5 m, modifier LeftControl", output);
            Assert.Contains("Terrain clamps: delta -200..200 m", output);
            Assert.Contains("Flatten-only toggle: F8", output);
            Assert.Contains("No dust-removal mod detected", output);

            string config = Path.Combine(folder, "BepInEx", "config", "terrahoe.cfg");
            string[] lines = File.ReadAllLines(config);
            // Sixteen "key = value" lines sit in five sections; the "## description" lines start
            // with # and are not counted.
            Assert.Equal(16, lines.Count(line => !line.StartsWith("#") && line.Contains(" = ")));
            Assert.Equal(new[] { "[General]", "[Radius]", "[FullTerraforming]", "[Effects]", "[Debug]" },
                lines.Where(line => line.StartsWith("[")));

            // Editing two values and starting again shows that the plug-in reads back the file it
            // wrote: a minimum radius of 2 and the LeftAlt modifier.
            File.WriteAllLines(config, lines.Select(line => line
                .Replace("MinRadius = 0.5", "MinRadius = 2")
                .Replace("ScrollModifier = LeftControl", "ScrollModifier = LeftAlt")));
            Assert.Contains("Radius: 2-100 m, step 0.5 m, modifier LeftAlt", Start(folder));
        }

        [Fact]
        public void AwakeAppliesEveryPatchAndNotesOtherMods()
        {
            Assert.Contains("NoHoeDust is loaded: Dust stays with NoHoeDust", Host.StartOutput);
            // Each name is declaring type plus method, sorted, so the seven patches are compared
            // whatever order Harmony returns them in.
            string[] patched = Harmony.GetAllPatchedMethods().Select(method => method.DeclaringType.Name + "." + method.Name).ToArray();
            Assert.Equal(new[] { "Player.PlacePiece", "Settings.Deserialize", "Settings.Serialize", "TerrainComp.ApplyToHeightmap",
                "TerrainComp.LevelTerrain", "TerrainComp.RaiseTerrain", "ZNetScene.Awake" }, patched.OrderBy(name => name));

            // Defines an assembly named MyDirtyHoe in the running domain. The conflict check,
            // rerun through reflection with dust suppression on, finds it and warns.
            AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("MyDirtyHoe"), AssemblyBuilderAccess.Run);
            Set("Effects", "SuppressHoeDust", true);
            typeof(TerraHoePlugin).GetMethod("LogModConflicts", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            string output = Host.TakeOutput();
            Assert.Contains("[Warning:TerraHoe] MyDirtyHoe is loaded", output);
            Assert.Contains("both mods strip the same dust vfx", output);
        }
    }
}
