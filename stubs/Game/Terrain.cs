// Stand-in for the game's terrain code: the network package, the hoe's terrain operation and the
// heightmap owner that applies it. The plug-in patches these methods, so none of them may be inlined.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
        : this(new byte[0])
    {
    }

    /// <summary>
    /// A package over received bytes, read from the start.
    /// </summary>
    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int data)
    {
        m_writer.Write(data);
    }

    public void Write(float data)
    {
        m_writer.Write(data);
    }

    public void Write(bool data)
    {
        m_writer.Write(data);
    }

    public int ReadInt()
    {
        return m_reader.ReadInt32();
    }

    public float ReadSingle()
    {
        return m_reader.ReadSingle();
    }

    public bool ReadBool()
    {
        return m_reader.ReadBoolean();
    }

    public int GetPos()
    {
        return (int)m_stream.Position;
    }

    public void SetPos(int pos)
    {
        m_stream.Position = pos;
    }

    public int Size()
    {
        return (int)m_stream.Length;
    }

    public byte[] GetArray()
    {
        return m_stream.ToArray();
    }
}

public class TerrainOp : MonoBehaviour
{
    public Settings m_settings = new Settings();

    public class Settings
    {
        public bool m_level;
        public float m_levelRadius;
        public float m_levelOffset;
        public bool m_raise;
        public float m_raiseRadius;
        public bool m_smooth;
        public float m_smoothRadius;
        public bool m_paintCleared;
        public float m_paintRadius;
        public bool m_square;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_level);
            pkg.Write(m_levelRadius);
            pkg.Write(m_levelOffset);
            pkg.Write(m_raise);
            pkg.Write(m_raiseRadius);
            pkg.Write(m_smooth);
            pkg.Write(m_smoothRadius);
            pkg.Write(m_paintCleared);
            pkg.Write(m_paintRadius);
            pkg.Write(m_square);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Settings Deserialize(ZPackage pkg)
        {
            Settings settings = new Settings();
            settings.m_level = pkg.ReadBool();
            settings.m_levelRadius = pkg.ReadSingle();
            settings.m_levelOffset = pkg.ReadSingle();
            settings.m_raise = pkg.ReadBool();
            settings.m_raiseRadius = pkg.ReadSingle();
            settings.m_smooth = pkg.ReadBool();
            settings.m_smoothRadius = pkg.ReadSingle();
            settings.m_paintCleared = pkg.ReadBool();
            settings.m_paintRadius = pkg.ReadSingle();
            settings.m_square = pkg.ReadBool();
            return settings;
        }
    }
}

/// <summary>
/// The heightmap owner: vertices 1 m apart around the origin, each a delta over flat ground.
/// </summary>
public class TerrainComp : MonoBehaviour
{
    public const float GroundHeight = 30f;
    private const int HalfWidth = 10;
    private const int Width = 2 * HalfWidth + 1;
    private const float RaiseStep = 1f;

    public static TerrainComp m_instance;

    private readonly float[,] m_delta = new float[Width, Width];
    private readonly float[,] m_heights = new float[Width, Width];

    private void Awake()
    {
        m_instance = this;
        for (int x = 0; x < Width; x++)
        {
            for (int z = 0; z < Width; z++)
            {
                m_heights[x, z] = GroundHeight;
            }
        }
    }

    /// <summary>
    /// Sends the operation as the game does and, as the owner receiving it, applies it.
    /// </summary>
    public void ApplyOperation(TerrainOp.Settings settings, Vector3 position)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(position.x);
        pkg.Write(position.y);
        pkg.Write(position.z);
        settings.Serialize(pkg);

        ZPackage received = new ZPackage(pkg.GetArray());
        Vector3 at = new Vector3(received.ReadSingle(), received.ReadSingle(), received.ReadSingle());
        TerrainOp.Settings op = TerrainOp.Settings.Deserialize(received);
        string applied = string.Empty;
        if (op.m_level)
        {
            LevelTerrain(op, at);
            applied += $"level {op.m_levelRadius:0.##}, ";
        }
        if (op.m_raise)
        {
            RaiseTerrain(op, at);
            applied += $"raise {op.m_raiseRadius:0.##}, ";
        }
        if (op.m_smooth)
        {
            // Smoothing is only logged in this stub and leaves the heights as they are, whereas
            // the game's smooth operation reshapes the terrain.
            applied += $"smooth {op.m_smoothRadius:0.##}, ";
        }
        if (op.m_paintCleared)
        {
            applied += $"paint {op.m_paintRadius:0.##}, ";
        }
        int changed = ApplyToHeightmap();

        float lowest = float.MaxValue;
        float highest = float.MinValue;
        foreach (float height in m_heights)
        {
            lowest = Mathf.Min(lowest, height);
            highest = Mathf.Max(highest, height);
        }
        Console.WriteLine($"[Terrain] {applied}square {op.m_square}: {changed} vertices changed, heights {lowest:0.##}..{highest:0.##} m");
    }

    private bool InRadius(int x, int z, Vector3 at, float radius, bool square)
    {
        float dx = Mathf.Abs(x - HalfWidth - at.x);
        float dz = Mathf.Abs(z - HalfWidth - at.z);
        return square ? dx <= radius && dz <= radius : dx * dx + dz * dz <= radius * radius;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LevelTerrain(TerrainOp.Settings settings, Vector3 at)
    {
        float target = at.y + settings.m_levelOffset;
        for (int x = 0; x < Width; x++)
        {
            for (int z = 0; z < Width; z++)
            {
                if (InRadius(x, z, at, settings.m_levelRadius, settings.m_square))
                {
                    m_delta[x, z] = Mathf.Clamp(target - GroundHeight, -8f, 8f);
                }
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RaiseTerrain(TerrainOp.Settings settings, Vector3 at)
    {
        for (int x = 0; x < Width; x++)
        {
            for (int z = 0; z < Width; z++)
            {
                if (InRadius(x, z, at, settings.m_raiseRadius, settings.m_square))
                {
                    m_delta[x, z] = Mathf.Clamp(m_delta[x, z] + RaiseStep, -8f, 8f);
                }
            }
        }
    }

    /// <summary>
    /// Writes the deltas into the heights and returns how many vertices changed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private int ApplyToHeightmap()
    {
        int changed = 0;
        for (int x = 0; x < Width; x++)
        {
            for (int z = 0; z < Width; z++)
            {
                float height = Mathf.Clamp(GroundHeight + m_delta[x, z], GroundHeight - 8f, GroundHeight + 8f);
                if (Mathf.Abs(height - m_heights[x, z]) > 0.001f)
                {
                    changed++;
                }
                m_heights[x, z] = height;
            }
        }
        return changed;
    }
}
