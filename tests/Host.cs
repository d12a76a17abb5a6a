using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using TerraHoe;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TerraHoe.Tests
{
    /// <summary>
    /// The plug-in and the game as the start joins them, once for the whole run: the plug-in keeps
    /// static state and its Harmony patches are process-wide.
    /// </summary>
    public sealed class Host
    {
        private readonly StringWriter m_output = new StringWriter();

        public Host()
        {
            string folder = Path.Combine(Path.GetTempPath(), "terrahoe-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            Console.SetOut(m_output);
            // Another mod's assembly, loaded before the plug-in starts.
            AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("NoHoeDust"), AssemblyBuilderAccess.Run);

            Plugin = new GameObject("BepInEx_Manager").AddComponent<TerraHoePlugin>();
            new GameObject("_NetScene").AddComponent<ZNetScene>();
            new GameObject("Terrain").AddComponent<TerrainComp>();
            new GameObject("Player").AddComponent<Player>();
            Scene = ZNetScene.instance;
            StartOutput = TakeOutput();
        }

        public TerraHoePlugin Plugin { get; }
        public ZNetScene Scene { get; }
        public string StartOutput { get; }

        public string TakeOutput()
        {
            string text = m_output.ToString();
            m_output.GetStringBuilder().Clear();
            return text;
        }

        /// <summary>
        /// Plays one frame and returns what it printed.
        /// </summary>
        public string Frame(float wheel, params KeyCode[] held)
        {
            PlayerLoop.RunFrame(held, wheel);
            return TakeOutput();
        }

        public string Frame(params KeyCode[] held)
        {
            return Frame(0f, held);
        }

        public TerrainOp.Settings Tool(string piece)
        {
            return Scene.m_prefabs.Find(p => p.name == piece).GetComponent<TerrainOp>().m_settings;
        }

        public static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<Host>
    {
    }

    /// <summary>
    /// Starts each test with the hoe unequipped, the player on the ground and fresh terrain, and puts
    /// back every setting that the test changed.
    /// </summary>
    [Collection("host")]
    public abstract class HostTest : IDisposable
    {
        private readonly List<Action> m_undo = new List<Action>();

        protected HostTest(Host host)
        {
            Host = host;
            if (Host.Field(Player.m_localPlayer, "m_buildPieces") != null)
            {
                host.Frame(KeyCode.Alpha1);
            }
            host.Frame();
            Player.m_localPlayer.transform.position = new Vector3(0f, TerrainComp.GroundHeight, 0f);
            new GameObject("Terrain").AddComponent<TerrainComp>();
            host.TakeOutput();
        }

        protected Host Host { get; }

        protected void Set<T>(string section, string key, T value)
        {
            ConfigEntry<T> entry = Host.Plugin.Config.Bind(section, key, value, string.Empty);
            T before = entry.Value;
            m_undo.Add(() => entry.Value = before);
            entry.Value = value;
        }

        public void Dispose()
        {
            m_undo.Reverse();
            m_undo.ForEach(undo => undo());
        }
    }
}
