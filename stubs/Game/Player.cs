// Stand-in for the game's player, hoe pieces, effects, message HUD and prefab scene: only what the
// plug-in calls and what lets the start equip the hoe, select a piece and use it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
    }

    public void Create(Vector3 position)
    {
        foreach (EffectData effect in m_effectPrefabs)
        {
            Console.WriteLine($"[Effect] {effect.m_prefab.name} at {position}");
        }
    }
}

public class Piece : MonoBehaviour
{
    public EffectList m_placeEffect = new EffectList();
}

public class PieceTable
{
    public List<Piece> m_pieces = new List<Piece>();
    public int m_selected;

    public Piece GetSelectedPiece()
    {
        return m_pieces.Count > 0 ? m_pieces[m_selected] : null;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        // The hoe's pieces: which terrain modes each one runs.
        AddHoePiece("mud_road", true, false, true, true, false);
        AddHoePiece("raise", false, true, false, false, false);
        AddHoePiece("path_dirt", false, false, true, true, false);
        AddHoePiece("paved_road", true, false, true, true, true);
        AddHoePiece("cultivate", false, false, false, true, false);
    }

    private void AddHoePiece(string name, bool level, bool raise, bool smooth, bool paint, bool square)
    {
        GameObject prefab = new GameObject(name);
        Piece piece = prefab.AddComponent<Piece>();
        piece.m_placeEffect.m_effectPrefabs = new[]
        {
            new EffectList.EffectData { m_prefab = new GameObject("vfx_hoe_dust") },
            new EffectList.EffectData { m_prefab = new GameObject("sfx_hoe_dig") }
        };
        TerrainOp.Settings settings = prefab.AddComponent<TerrainOp>().m_settings;
        settings.m_level = level;
        settings.m_levelRadius = 2f;
        settings.m_raise = raise;
        settings.m_raiseRadius = 2f;
        settings.m_smooth = smooth;
        settings.m_smoothRadius = 3f;
        settings.m_paintCleared = paint;
        settings.m_paintRadius = 2.5f;
        settings.m_square = square;
        m_prefabs.Add(prefab);
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    private readonly PieceTable m_hoe = new PieceTable();
    // The hoe's pieces while the hoe is equipped, else null.
    private PieceTable m_buildPieces;
    private GameObject m_placementGhost;

    private void Awake()
    {
        m_localPlayer = this;
        transform.position = new Vector3(0f, TerrainComp.GroundHeight, 0f);
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            m_hoe.m_pieces.Add(prefab.GetComponent<Piece>());
        }
    }

    /// <summary>
    /// Alpha1 equips or unequips the hoe (equipping selects its first piece), E and Q select the
    /// next and previous piece, Mouse0 places the selected piece, and each frame with Space held
    /// lifts the player 1 m.
    /// </summary>
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Alpha1))
        {
            m_buildPieces = m_buildPieces == null ? m_hoe : null;
            m_hoe.m_selected = 0;
            SetupPlacementGhost();
        }
        if (m_buildPieces != null && (Input.GetKeyDown(KeyCode.E) || Input.GetKeyDown(KeyCode.Q)))
        {
            int count = m_hoe.m_pieces.Count;
            m_hoe.m_selected = (m_hoe.m_selected + (Input.GetKeyDown(KeyCode.E) ? 1 : count - 1)) % count;
            SetupPlacementGhost();
        }
        if (m_buildPieces != null && Input.GetKeyDown(KeyCode.Mouse0))
        {
            PlacePiece(m_buildPieces.GetSelectedPiece());
        }
        if (Input.GetKey(KeyCode.Space))
        {
            Vector3 position = transform.position;
            transform.position = new Vector3(position.x, position.y + 1f, position.z);
            Message(MessageHud.MessageType.TopLeft, $"Height {transform.position.y:0.##} m", 0, null);
        }
    }

    private void SetupPlacementGhost()
    {
        if (m_buildPieces == null)
        {
            m_placementGhost = null;
            Message(MessageHud.MessageType.TopLeft, "Hoe unequipped", 0, null);
            return;
        }
        Piece piece = m_buildPieces.GetSelectedPiece();
        m_placementGhost = new GameObject(piece.gameObject.name + "_ghost");
        new GameObject("_GhostOnly").transform.SetParent(m_placementGhost.transform);
        Message(MessageHud.MessageType.TopLeft, "Hoe: " + piece.gameObject.name, 0, null);
    }

    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon)
    {
        Console.WriteLine($"[{type}] {msg}");
    }

    /// <summary>
    /// Plays the piece's place effects and hands its terrain operation to the terrain here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlacePiece(Piece piece)
    {
        piece.m_placeEffect.Create(transform.position);
        TerrainOp operation = piece.gameObject.GetComponent<TerrainOp>();
        if (operation != null)
        {
            TerrainComp.m_instance.ApplyOperation(operation.m_settings, transform.position);
        }
    }
}
