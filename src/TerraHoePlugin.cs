/*
 * Extends the vanilla hoe in three ways: a mouse-wheel radius control, wider terrain-height clamps
 * and optional removal of hoe dust effects. Each frame, Update finds the TerrainOp on the selected
 * build piece and captures its original radii and mode flags. It then scales the radii while the
 * modifier is held, and puts the originals back when the selection changes or the mod is switched
 * off. Harmony transpilers send the terrain Mathf.Clamp calls through TerraformDelta and
 * TerraformHeight. Postfixes on Settings.Serialize and Deserialize carry the scaled radii across
 * the network in a tagged payload (RadiusWire).
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TerraHoe
{
    /// <summary>
    /// Unity calls Awake once and Update every frame. All state is held in static fields, so the
    /// nested Harmony patch classes can reach it without a plugin instance.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("valheim.exe")]
    public class TerraHoePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also serves as the Harmony instance id in Awake.
        /// </summary>
        public const string PluginGuid = "terrahoe";
        public const string PluginName = "TerraHoe";
        public const string PluginVersion = "2.0.0";

        // The vanilla terrain clamp bounds.
        internal const float VanillaDeltaLimit = 8f;
        internal const float VanillaHeightRange = 16f;
        /// <summary>
        /// Shared threshold with several uses. Wheel input below it counts as no scroll, and a
        /// radius change smaller than it is skipped. A base radius at or below it turns scaling
        /// off, and it is added to the 8 m limit before a clamp warning fires.
        /// </summary>
        internal const float Epsilon = 0.001f;

        // ---------------------------------------------------------------
        // Configuration.
        // ---------------------------------------------------------------
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<KeyboardShortcut> _scrollModifier;
        private static ConfigEntry<float> _scrollStep;
        private static ConfigEntry<float> _minRadius;
        private static ConfigEntry<float> _maxRadius;
        private static ConfigEntry<bool> _showMessage;
        /// <summary>
        /// Controls two things: whether ClampLow and ClampHigh widen past the vanilla limit, and
        /// whether the flatten-only key is allowed to toggle.
        /// </summary>
        private static ConfigEntry<bool> _fullTerraformingEnabled;
        private static ConfigEntry<KeyboardShortcut> _fullTerraformingToggle;

        // Configured limits for the per-vertex terraforming delta. Keep the
        // same values on the server and on every client.
        private static ConfigEntry<float> _minTerraformHeight;
        private static ConfigEntry<float> _maxTerraformHeight;

        /// <summary>
        /// Read without a null check by StripHoeDust and the ZNetScene postfix. Awake binds it
        /// before PatchAll, so it is assigned before either can run.
        /// </summary>
        private static ConfigEntry<bool> _suppressHoeDust;

        private static ConfigEntry<bool> _debugLogging;
        private static ConfigEntry<bool> _debugInput;
        private static ConfigEntry<bool> _debugSelection;
        private static ConfigEntry<bool> _debugNetwork;
        /// <summary>
        /// Only switches logging off. Update checks this key only while logging is on.
        /// </summary>
        private static ConfigEntry<KeyboardShortcut> _debugToggle;

        private static ManualLogSource _log;

        /// <summary>
        /// Resolved once in Awake. When a field name is not found, the handle stays null and both
        /// the selection lookup and the preview scaling become no-ops.
        /// </summary>
        private static FieldInfo _buildPieces;
        private static FieldInfo _placementGhost;
        /// <summary>
        /// The TerrainOp whose settings are currently being changed in place. The _base fields
        /// below hold its original values until RestoreActiveOperation writes them back.
        /// </summary>
        private static TerrainOp _activeOperation;
        /// <summary>
        /// Snapshot of the active operation's original radii, taken in EnsureActiveOperation.
        /// ChangeRadius scales from these values and never from the current ones, so repeated
        /// scrolling does not build up rounding error.
        /// </summary>
        private static float _baseLevel;
        private static float _baseRaise;
        private static float _baseSmooth;
        private static float _basePaint;
        private static float _baseRadius;
        /// <summary>
        /// Original mode flags. ApplyFullTerraformingMode writes them back every frame while
        /// flatten-only mode is off.
        /// </summary>
        private static bool  _baseLevelEnabled;
        private static bool  _baseRaiseEnabled;
        private static bool  _baseSmoothEnabled;
        private static bool  _basePaintEnabled;
        /// <summary>
        /// Radius the player has scrolled to. It is 0 while no operation is active.
        /// </summary>
        private static float _currentRadius;
        /// <summary>
        /// -1 can never equal a real radius, so the first change after a restore always shows the
        /// on-screen message.
        /// </summary>
        private static float _lastMessageRadius = -1f;
        /// <summary>
        /// Used only to log modifier changes. The wheel handling reads the live key state.
        /// </summary>
        private static bool  _lastModifierState;
        private static string _lastSelectionName;

        private static bool _fullTerraformingActive;
        /// <summary>
        /// Previous frame's toggle-key state, used to act only on the frame the key goes down.
        /// </summary>
        private static bool _lastToggleState;
        /// <summary>
        /// Lets the "full mode applied" debug line fire only on the transition into flatten-only
        /// mode, not every frame.
        /// </summary>
        private static bool _lastAppliedFullMode;
        /// <summary>
        /// Makes WarnNarrowClamp warn only once per session.
        /// </summary>
        private static bool _narrowClampWarned;
        private static bool _dustStripLogged;

        private void Awake()
        {
            // The logger is stored first because every later step, including the patches, logs
            // through _log.
            _log = Logger;

            _enabled = Config.Bind("General", "Enabled", true,
                "Enable TerraHoe radius control.");

            _fullTerraformingEnabled = Config.Bind("General", "FullTerraformingEnabled", true,
                "Allow terrain edits far beyond the vanilla +/-8 m limit. This is part of the " +
                "terrain data contract: use the same value (and the same FullTerraforming.MinHeight/" +
                "MaxHeight) on the server and on every client, otherwise the stored terrain cannot " +
                "match everywhere.");
            _fullTerraformingToggle = Config.Bind("General", "FullTerraformingToggle",
                new KeyboardShortcut(KeyCode.F8),
                "Local toggle: place the flatten (level) operation only, instead of the selected hoe mode.");

            _scrollModifier = Config.Bind("Radius", "ScrollModifier", new KeyboardShortcut(KeyCode.LeftControl),
                "Modifier held while scrolling the mouse wheel.");
            _scrollStep = Config.Bind("Radius", "ScrollStepMeters", 0.5f,
                "Radius change per mouse-wheel notch.");
            _minRadius = Config.Bind("Radius", "MinRadius", 0.5f, "Minimum radius in metres.");
            _maxRadius = Config.Bind("Radius", "MaxRadius", 100f, "Maximum radius in metres.");
            _showMessage = Config.Bind("Radius", "ShowRadiusMessage", true,
                "Show the current radius in the top-left corner.");

            _minTerraformHeight = Config.Bind("FullTerraforming", "MinHeight", -200f,
                "Lowest per-vertex terrain delta in metres (negative = dig down). " +
                "Values above -8 are ignored so the vanilla limit is never tightened.");
            _maxTerraformHeight = Config.Bind("FullTerraforming", "MaxHeight", 200f,
                "Highest per-vertex terrain delta in metres. Values below 8 are ignored so the " +
                "vanilla limit is never tightened.");

            _suppressHoeDust = Config.Bind("Effects", "SuppressHoeDust", false,
                "Strip the dust vfx from the vanilla hoe pieces (road/raise/path/paved). Leave this " +
                "OFF when NoHoeDust or MyDirtyHoe is installed: NoHoeDust does exactly the same work, " +
                "and MyDirtyHoe replaces those effect lists with its own.");

            _debugLogging = Config.Bind("Debug", "EnableDebugLogging", true,
                "Write TerraHoe diagnostic events to the BepInEx log.");
            _debugInput = Config.Bind("Debug", "LogInput", true,
                "When debug logging is enabled, log modifier and wheel events.");
            _debugSelection = Config.Bind("Debug", "LogSelection", true,
                "When debug logging is enabled, log selected TerrainOp changes.");
            _debugNetwork = Config.Bind("Debug", "LogNetwork", false,
                "Log the terrain settings that TerraHoe sends to and receives from the heightmap owner.");
            _debugToggle = Config.Bind("Debug", "DebugToggle", new KeyboardShortcut(KeyCode.F9),
                "Toggle diagnostic logging while playing.");

            // Both fields are private on Player, so reflection is used to reach the piece table
            // and the placement ghost.
            _buildPieces = AccessTools.Field(typeof(Player), "m_buildPieces");
            _placementGhost = AccessTools.Field(typeof(Player), "m_placementGhost");
            _currentRadius = 0f;
            _fullTerraformingActive = false;

            // Patching comes after all config binding, so that patched code reading the config
            // fields finds them assigned.
            new Harmony(PluginGuid).PatchAll(typeof(TerraHoePlugin).Assembly);
            _log.LogInfo($"{PluginName} v{PluginVersion} loaded. RadiusWire network sync active.");
            _log.LogInfo($"Radius: {_minRadius.Value:0.###}-{_maxRadius.Value:0.###} m, step {_scrollStep.Value:0.###} m, modifier {_scrollModifier.Value.MainKey}");
            _log.LogInfo($"Terrain clamps: delta {ClampLow():0.#}..{ClampHigh():0.#} m (FullTerraformingEnabled={_fullTerraformingEnabled.Value})");
            _log.LogInfo("Terrain clamps are a multiplayer contract: identical config on the server and on every client.");
            _log.LogInfo($"Flatten-only toggle: {_fullTerraformingToggle.Value.MainKey}, active={_fullTerraformingActive}");
            _log.LogInfo($"Dust suppression: {_suppressHoeDust.Value}");
            _log.LogInfo($"Debug config: enabled={_debugLogging.Value}, input={_debugInput.Value}, selection={_debugSelection.Value}, network={_debugNetwork.Value}");
            DebugLog($"Reflection: m_buildPieces={_buildPieces != null}, m_placementGhost={_placementGhost != null}");
            LogModConflicts();
        }

        /// <summary>
        /// Looks for two other mods by their loaded assembly names and logs how they overlap with
        /// this mod's patches and dust setting. It only writes to the log and changes no behaviour.
        /// </summary>
        private static void LogModConflicts()
        {
            bool myDirtyHoe = false;
            bool noHoeDust = false;
            // Only assemblies already loaded when Awake runs are seen. A mod loaded later is not
            // reported.
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                string name = asm.GetName().Name;
                if (name == "MyDirtyHoe") { myDirtyHoe = true; continue; }
                if (name == "NoHoeDust") { noHoeDust = true; continue; }
            }

            if (myDirtyHoe)
            {
                _log.LogWarning("MyDirtyHoe is loaded and patches the same terrain methods as TerraHoe " +
                    "(TerrainOp.Settings.Serialize/Deserialize, TerrainComp.ApplyOperation, " +
                    "TerrainOp.Awake). Terrain operations can be applied twice and the radius payloads " +
                    "compete. Run only one of the two mods.");
            }

            if (noHoeDust)
            {
                // When the other dust mod is present, the message depends on whether this mod's
                // own dust stripping is also on.
                string note = _suppressHoeDust.Value
                    ? "SuppressHoeDust is enabled as well, so both mods strip the same dust vfx. Drop one."
                    : "Dust stays with NoHoeDust, TerraHoe does not touch any effect list.";
                _log.LogInfo("NoHoeDust is loaded: " + note);
            }
            else if (!_suppressHoeDust.Value)
            {
                _log.LogInfo("No dust-removal mod detected and SuppressHoeDust is off: vanilla hoe dust stays active.");
            }
        }

        /// <summary>
        /// Returns false until Awake has bound the entry. Patched methods that run before that
        /// point do nothing.
        /// </summary>
        private static bool IsActive()
        {
            return _enabled != null && _enabled.Value;
        }

        private static void DebugLog(string message)
        {
            if (_debugLogging != null && _debugLogging.Value)
            {
                _log.LogInfo($"[Debug] {message}");
            }
        }

        private static void DebugWarning(string message)
        {
            if (_debugLogging != null && _debugLogging.Value)
            {
                _log.LogWarning($"[Debug] {message}");
            }
        }

        /// <summary>
        /// Network logging has its own switch, but it writes through DebugLog, so the general debug
        /// flag must also be on for anything to appear.
        /// </summary>
        internal static bool NetworkLogEnabled()
        {
            return _debugNetwork != null && _debugNetwork.Value;
        }

        internal static bool WideTerraforming()
        {
            return _fullTerraformingEnabled != null && _fullTerraformingEnabled.Value;
        }

        /// <summary>
        /// Lower bound for the per-vertex delta. With wide mode on and MinHeight -200 it returns
        /// min(-8, -200) = -200. With MinHeight -3 it returns -8, so the vanilla limit is never
        /// tightened. With wide mode off it is always -8.
        /// </summary>
        internal static float ClampLow()
        {
            if (!WideTerraforming() || _minTerraformHeight == null)
            {
                return -VanillaDeltaLimit;
            }
            return Mathf.Min(-VanillaDeltaLimit, _minTerraformHeight.Value);
        }

        /// <summary>
        /// Mirror of ClampLow. MaxHeight 200 gives 200, MaxHeight 5 gives max(8, 5) = 8, and wide
        /// mode off gives 8.
        /// </summary>
        internal static float ClampHigh()
        {
            if (!WideTerraforming() || _maxTerraformHeight == null)
            {
                return VanillaDeltaLimit;
            }
            return Mathf.Max(VanillaDeltaLimit, _maxTerraformHeight.Value);
        }

        /// <summary>
        /// Called from the clamp replacements, which run for each vertex. The flag keeps the log to
        /// a single warning.
        /// </summary>
        private static void WarnNarrowClamp(float delta)
        {
            if (_narrowClampWarned || _log == null)
            {
                return;
            }
            _narrowClampWarned = true;
            _log.LogWarning($"A terrain edit of {delta:0.#} m arrived while FullTerraformingEnabled is off, " +
                $"so the vanilla +/-{VanillaDeltaLimit:0.#} m clamp trims it on this machine. Enable " +
                "General.FullTerraformingEnabled and use the same FullTerraforming.MinHeight/MaxHeight " +
                "on the server and on every client, otherwise the terrain cannot match.");
        }

        // -----------------------------------------------------------------
        // Radius scroll control
        // -----------------------------------------------------------------
        private void Update()
        {
            if (!IsActive())
            {
                // Switching the mod off puts the original radii and flags back on the tool.
                RestoreActiveOperation();
                return;
            }

            // Exceptions are caught so one bad frame does not stop the behaviour. They are logged
            // only while debug logging is on.
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    return;
                }

                // Flatten-only toggle: place the level operation only on the next hoe use.
                bool toggleDown = _fullTerraformingToggle.Value.IsDown();
                if (toggleDown && !_lastToggleState)
                {
                    // With the global setting off, the key press is only logged and the mode stays
                    // as it was.
                    if (_fullTerraformingEnabled.Value)
                    {
                        _fullTerraformingActive = !_fullTerraformingActive;
                        string state = _fullTerraformingActive ? "ON" : "OFF";
                        player.Message(MessageHud.MessageType.TopLeft, $"TerraHoe full terraforming: {state}", 0, null);
                        _log.LogInfo($"Full terraforming toggled {state}.");
                    }
                    else
                    {
                        _log.LogInfo("Full terraforming toggle ignored: disabled by global config.");
                    }
                }
                _lastToggleState = toggleDown;

                // The debug key switches diagnostic logging off while playing.
                if (_debugLogging.Value && _debugToggle.Value.IsDown())
                {
                    _debugLogging.Value = false;
                    player.Message(MessageHud.MessageType.TopLeft, "TerraHoe debug logging: OFF", 0, null);
                    _log.LogInfo($"Debug logging toggled OFF by {_debugToggle.Value.MainKey}.");
                }

                // Read on every frame, so the PRESSED and RELEASED debug lines follow the key even
                // when the hoe is not selected.
                bool modifierPressed = _scrollModifier.Value.IsPressed();
                if (modifierPressed != _lastModifierState)
                {
                    _lastModifierState = modifierPressed;
                    if (_debugLogging.Value && _debugInput.Value)
                    {
                        _log.LogInfo($"[Debug] modifier {(modifierPressed ? "PRESSED" : "RELEASED")}");
                    }
                }

                TerrainOp operation = GetSelectedTerrainOp(player);
                TrackSelection(operation);
                // With no terrain piece selected, the previously scaled tool is restored right
                // away, so a stale radius is never left on a piece the player moved away from.
                if (operation == null)
                {
                    RestoreActiveOperation();
                    return;
                }

                // Order matters here. EnsureActiveOperation captures the base flags that
                // ApplyFullTerraformingMode then writes back when flatten-only mode is off.
                EnsureActiveOperation(operation);
                ApplyFullTerraformingMode(operation);

                // The vertical scroll value is read before the modifier check so the debug line
                // can report unmodified wheel use too.
                float wheel = Input.mouseScrollDelta.y;
                if (Mathf.Abs(wheel) < Epsilon)
                {
                    return;
                }

                if (_debugLogging.Value && _debugInput.Value)
                {
                    _log.LogInfo($"[Debug] wheel={wheel:0.###}, modifierHeld={modifierPressed}, radiusBefore={_currentRadius:0.###}");
                }

                if (!modifierPressed)
                {
                    return;
                }

                // One notch up with a 0.5 m step gives delta = 1 * 0.5 = +0.5 m. A notch down
                // gives -0.5 m.
                ChangeRadius(wheel * _scrollStep.Value);
            }
            catch (Exception exception)
            {
                DebugWarning("Update failed: " + exception);
            }
        }

        /// <summary>
        /// Returns null when the reflected field is missing, no piece table is found, nothing is
        /// selected, or the selected piece has no TerrainOp component.
        /// </summary>
        private static TerrainOp GetSelectedTerrainOp(Player player)
        {
            if (_buildPieces == null)
            {
                return null;
            }

            // The reflected value is cast with "as", so anything that is not a PieceTable is
            // treated as no selection.
            PieceTable table = _buildPieces.GetValue(player) as PieceTable;
            Piece selected = table != null ? table.GetSelectedPiece() : null;
            if (selected == null)
            {
                return null;
            }

            return selected.gameObject.GetComponent<TerrainOp>();
        }

        private static void TrackSelection(TerrainOp operation)
        {
            string operationName = operation == null ? "<none>" : operation.gameObject.name;
            if (operationName == _lastSelectionName)
            {
                return;
            }

            _lastSelectionName = operationName;
            if (_debugLogging != null && _debugLogging.Value && _debugSelection.Value)
            {
                _log.LogInfo($"[Debug] selected TerrainOp={operationName}");
            }
        }

        /// <summary>
        /// Runs every frame but does work only when the selection is a different TerrainOp object
        /// from the one already captured.
        /// </summary>
        private static void EnsureActiveOperation(TerrainOp operation)
        {
            if (_activeOperation == operation)
            {
                return;
            }

            // The previous tool gets its originals back before the new capture. Otherwise the old
            // base values would be lost and the old piece would keep its scaled radii.
            RestoreActiveOperation();
            _activeOperation = operation;

            TerrainOp.Settings settings = operation.m_settings;
            // With no settings there is nothing to scale, so the operation is dropped. The next
            // frame will try to capture it again.
            if (settings == null)
            {
                DebugWarning("Selected TerrainOp has null settings: " + operation.gameObject.name);
                _activeOperation = null;
                return;
            }

            _baseLevel = settings.m_levelRadius;
            _baseRaise = settings.m_raiseRadius;
            _baseSmooth = settings.m_smoothRadius;
            _basePaint = settings.m_paintRadius;
            _baseLevelEnabled = settings.m_level;
            _baseRaiseEnabled = settings.m_raise;
            _baseSmoothEnabled = settings.m_smooth;
            _basePaintEnabled = settings.m_paintCleared;
            // The largest enabled radius becomes the reference that the scroll value moves from.
            _baseRadius = PickRadius(settings);
            _currentRadius = _baseRadius;
            // The ghost is reset to unit scale, so a preview scaled for the previous tool does not
            // carry over.
            ScalePreview(1f);
            DebugLog($"Captured settings: baseRadius={_baseRadius:0.###}, level={_baseLevel:0.###}, raise={_baseRaise:0.###}, smooth={_baseSmooth:0.###}, paint={_basePaint:0.###}");
        }

        /// <summary>
        /// Flatten-only mode: only LevelTerrain is executed on the next hoe use.
        /// </summary>
        private static void ApplyFullTerraformingMode(TerrainOp operation)
        {
            TerrainOp.Settings settings = operation.m_settings;
            if (settings == null)
            {
                return;
            }

            // Flatten-only mode needs both the runtime toggle and the global setting. Turning the
            // setting off in the config falls through to the else branch and restores the base
            // flags.
            if (_fullTerraformingActive && _fullTerraformingEnabled.Value)
            {
                // Only the flags change, not the radii. A piece whose level radius is 0 keeps that
                // radius while level is forced on.
                settings.m_level = true;
                settings.m_raise = false;
                settings.m_smooth = false;
                settings.m_paintCleared = false;

                if (!_lastAppliedFullMode)
                {
                    DebugLog($"Full mode applied to {operation.gameObject.name}: LevelTerrain only");
                }
                _lastAppliedFullMode = true;
            }
            else
            {
                // Written every frame while the mode is off. These are the values captured for the
                // current active operation.
                settings.m_level = _baseLevelEnabled;
                settings.m_raise = _baseRaiseEnabled;
                settings.m_smooth = _baseSmoothEnabled;
                settings.m_paintCleared = _basePaintEnabled;
                _lastAppliedFullMode = false;
            }
        }

        /// <summary>
        /// Change the active radius and keep the per-mode proportions.
        /// </summary>
        private static void ChangeRadius(float delta)
        {
            // No active operation, or a base radius of zero (no mode enabled), leaves the radii
            // untouched. This also prevents a division by zero when computing the factor.
            if (_activeOperation == null || _baseRadius <= Epsilon)
            {
                return;
            }

            // Example: base level 2 m and raise 3 m give a base radius of 3. One notch of +0.5
            // gives 3.5 (within MinRadius..MaxRadius), factor 3.5 / 3 ≈ 1.167, level ≈ 2.333 m and
            // raise 3.5 m.
            float next = Mathf.Clamp(_currentRadius + delta, _minRadius.Value, _maxRadius.Value);
            // At a limit the clamp returns the same radius, so extra scrolling does nothing and
            // shows no message.
            if (Mathf.Abs(next - _currentRadius) < Epsilon)
            {
                return;
            }

            _currentRadius = next;
            TerrainOp.Settings settings = _activeOperation.m_settings;
            // Every radius is scaled by one common factor from its original value, so the ratios
            // between modes stay the same.
            float factor = _currentRadius / _baseRadius;
            settings.m_levelRadius = _baseLevel * factor;
            settings.m_raiseRadius = _baseRaise * factor;
            settings.m_smoothRadius = _baseSmooth * factor;
            settings.m_paintRadius = _basePaint * factor;

            ScalePreview(factor);
            // The 0.01 m gap keeps repeated messages from appearing for radii that would look
            // identical on screen.
            if (_showMessage.Value && Player.m_localPlayer != null && Mathf.Abs(_currentRadius - _lastMessageRadius) >= 0.01f)
            {
                _lastMessageRadius = _currentRadius;
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, $"TerraHoe radius: {_currentRadius:0.##} m", 0, null);
            }
            DebugLog($"radius changed: {_currentRadius:0.###} m, factor={factor:0.###}");
        }

        /// <summary>
        /// Scales the placement preview to match the radius factor. It looks for a child named
        /// "_GhostOnly", then "GhostOnly", and otherwise scales the whole ghost object.
        /// </summary>
        private static void ScalePreview(float factor)
        {
            object value = _placementGhost != null && Player.m_localPlayer != null ? _placementGhost.GetValue(Player.m_localPlayer) : null;
            GameObject ghost = value as GameObject;
            if (ghost == null)
            {
                return;
            }

            Transform target = ghost.transform.Find("_GhostOnly");
            if (target == null)
            {
                target = ghost.transform.Find("GhostOnly");
            }
            if (target == null)
            {
                target = ghost.transform;
            }

            // The scale is set outright rather than multiplied, so calling with 1 returns the
            // preview to its original size.
            target.localScale = new Vector3(factor, factor, factor);
        }

        /// <summary>
        /// Takes the largest radius among the enabled modes only. With no mode enabled it returns
        /// 0, which then turns off scaling in ChangeRadius.
        /// </summary>
        private static float PickRadius(TerrainOp.Settings s)
        {
            float radius = 0f;
            if (s.m_level && s.m_levelRadius > radius) radius = s.m_levelRadius;
            if (s.m_raise && s.m_raiseRadius > radius) radius = s.m_raiseRadius;
            if (s.m_smooth && s.m_smoothRadius > radius) radius = s.m_smoothRadius;
            if (s.m_paintCleared && s.m_paintRadius > radius) radius = s.m_paintRadius;
            return radius;
        }

        /// <summary>
        /// Puts the captured radii and flags back on the active tool and clears every piece of
        /// per-tool state. It is safe to call every frame because it returns at once when nothing
        /// is active.
        /// </summary>
        private static void RestoreActiveOperation()
        {
            if (_activeOperation == null)
            {
                return;
            }

            TerrainOp.Settings s = _activeOperation.m_settings;
            if (s != null)
            {
                s.m_levelRadius = _baseLevel;
                s.m_raiseRadius = _baseRaise;
                s.m_smoothRadius = _baseSmooth;
                s.m_paintRadius = _basePaint;
                s.m_level = _baseLevelEnabled;
                s.m_raise = _baseRaiseEnabled;
                s.m_smooth = _baseSmoothEnabled;
                s.m_paintCleared = _basePaintEnabled;
            }
            // Resets the preview even when the settings are gone, because the ghost is found on
            // the player and not through the settings.
            ScalePreview(1f);
            _activeOperation = null;
            _currentRadius = 0f;
            // Restoring the -1 sentinel makes the next radius change show its message again.
            _lastMessageRadius = -1f;
        }

        // =================================================================
        // Terrain clamp expansion. These two methods replace the vanilla
        // Mathf.Clamp calls inside TerrainComp.LevelTerrain / RaiseTerrain /
        // ApplyToHeightmap via Harmony transpilers.
        // =================================================================

        /// <summary>
        /// Replacement for <c>Mathf.Clamp(value, min, max)</c> on the per-vertex
        /// terrain delta (LevelTerrain / RaiseTerrain). Warns once when the
        /// vanilla clamp trims an edit while full terraforming is off.
        /// </summary>
        internal static float TerraformDelta(float value, float min, float max)
        {
            // The warning path runs only when wide mode is off, the bounds are the ones
            // TerrainClamp recognises as vanilla delta bounds, and the value lies more than 8.001
            // m from zero. Example: a delta of 12 m with wide mode off warns once.
            if (!WideTerraforming() && TerrainClamp.IsVanillaDeltaBounds(min, max) && Mathf.Abs(value) > VanillaDeltaLimit + Epsilon)
            {
                WarnNarrowClamp(value);
            }
            // The clamped result comes from TerrainClamp.Delta, which is given the original
            // bounds, the wide flag and the configured limits.
            return TerrainClamp.Delta(value, min, max, WideTerraforming(), ClampLow(), ClampHigh());
        }

        /// <summary>
        /// Replacement for the <c>Mathf.Clamp</c> calls inside
        /// <c>TerrainComp.ApplyToHeightmap</c>. The warning measures the distance
        /// from the center of the clamp window.
        /// </summary>
        internal static float TerraformHeight(float value, float min, float max)
        {
            // The height clamp window is not centred on zero, so the distance is measured from its
            // midpoint. Example: bounds 0..16 give a centre of 8, and a value of 30 is 22 m away,
            // which is past 8.001 and warns with 22.
            float center = (min + max) * 0.5f;
            if (!WideTerraforming() && TerrainClamp.IsVanillaHeightBounds(min, max) && Mathf.Abs(value - center) > VanillaDeltaLimit + Epsilon)
            {
                WarnNarrowClamp(value - center);
            }
            return TerrainClamp.Height(value, min, max, WideTerraforming(), ClampLow(), ClampHigh());
        }

        /// <summary>
        /// Matches only the float overload of Mathf.Clamp. Other Clamp overloads in the same method
        /// are left alone.
        /// </summary>
        private static bool IsFloatClamp(MethodInfo method)
        {
            if (method == null || method.Name != "Clamp" || method.DeclaringType != typeof(Mathf))
            {
                return false;
            }
            if (method.ReturnType != typeof(float))
            {
                return false;
            }
            ParameterInfo[] parameters = method.GetParameters();
            return parameters.Length == 3
                && parameters[0].ParameterType == typeof(float)
                && parameters[1].ParameterType == typeof(float)
                && parameters[2].ParameterType == typeof(float);
        }

        /// <summary>
        /// Rewrites every <c>Mathf.Clamp(float, float, float)</c> call inside a
        /// method into a call to this replacement.
        /// </summary>
        private static IEnumerable<CodeInstruction> RewriteClamp(IEnumerable<CodeInstruction> instructions, string replacement)
        {
            // The replacement is looked up by name. The patches pass nameof(...), so renaming a
            // replacement keeps the lookup working.
            MethodInfo target = AccessTools.Method(typeof(TerraHoePlugin), replacement);
            if (target == null)
            {
                _log.LogWarning($"TerraHoe could not resolve {replacement}; the terrain clamp stays vanilla.");
                // When the lookup fails, the original instructions pass through unchanged, so the
                // game method keeps its vanilla clamps.
                foreach (CodeInstruction instruction in instructions)
                {
                    yield return instruction;
                }
                yield break;
            }

            foreach (CodeInstruction instruction in instructions)
            {
                // The replacement takes the same three floats and returns a float. Swapping only
                // the call operand therefore leaves the stack layout exactly as it was.
                if (instruction.opcode == OpCodes.Call
                    && instruction.operand is MethodInfo callee
                    && IsFloatClamp(callee))
                {
                    yield return new CodeInstruction(OpCodes.Call, target);
                    continue;
                }
                yield return instruction;
            }
        }

        // =================================================================
        // Hoe dust suppression. OFF by default.
        // =================================================================

        /// <summary>
        /// Removes the dust vfx from the vanilla road/raise/path/paved pieces.
        /// The piece gameObject name must contain road/raise/path_/paved. Only
        /// <c>Piece.m_placeEffect</c> entries whose prefab name contains "vfx"
        /// are removed.
        /// </summary>
        private static int StripHoeDust(Piece piece)
        {
            // Returns how many entries were removed, so the ZNetScene postfix can add up a total.
            if (!_suppressHoeDust.Value || piece == null)
            {
                return 0;
            }

            string name = piece.gameObject != null ? piece.gameObject.name : string.Empty;
            // The substring checks ignore case. A piece whose name holds none of the four
            // substrings keeps its effects.
            if (name.IndexOf("road", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("raise", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("path_", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("paved", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return 0;
            }

            EffectList list = piece.m_placeEffect;
            if (list == null || list.m_effectPrefabs == null || list.m_effectPrefabs.Length == 0)
            {
                return 0;
            }

            // Entries that are null, or whose prefab is missing or has no "vfx" in its name, are
            // kept in their original order.
            List<EffectList.EffectData> kept = new List<EffectList.EffectData>(list.m_effectPrefabs.Length);
            int removed = 0;
            for (int i = 0; i < list.m_effectPrefabs.Length; i++)
            {
                EffectList.EffectData effect = list.m_effectPrefabs[i];
                GameObject effectPrefab = effect != null ? effect.m_prefab : null;
                if (effectPrefab != null && effectPrefab.name.IndexOf("vfx", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    removed++;
                }
                else
                {
                    kept.Add(effect);
                }
            }

            // The array is replaced only when something was removed. Later calls on the same piece
            // find no vfx entries and return 0.
            if (removed == 0)
            {
                return 0;
            }

            list.m_effectPrefabs = kept.ToArray();
            DebugLog($"Stripped {removed} dust vfx from {name}");
            return removed;
        }

        // =================================================================
        // Harmony patches.
        // =================================================================

        [HarmonyPatch(typeof(TerrainComp), "LevelTerrain")]
        private static class LevelTerrainPatch
        {
            /// <summary>
            /// Harmony passes in the original IL of LevelTerrain, and the returned sequence becomes
            /// its new body. Every float clamp in it is routed to TerraformDelta.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                return RewriteClamp(instructions, nameof(TerraformDelta));
            }
        }

        [HarmonyPatch(typeof(TerrainComp), "RaiseTerrain")]
        private static class RaiseTerrainPatch
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                // RaiseTerrain clamps the same per-vertex delta as LevelTerrain, so it uses the
                // same replacement.
                return RewriteClamp(instructions, nameof(TerraformDelta));
            }
        }

        [HarmonyPatch(typeof(TerrainComp), "ApplyToHeightmap")]
        private static class ApplyToHeightmapPatch
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                // ApplyToHeightmap clamps heights inside a window rather than around zero, so it
                // uses TerraformHeight with its centre-based warning.
                return RewriteClamp(instructions, nameof(TerraformHeight));
            }
        }

        // =================================================================
        // RadiusWire appends a tagged payload with the operation flags, radii,
        // square flag and level offset at the tail of the serialized settings.
        // The reader scans a bounded window for the magic and rebuilds the
        // settings from it; without a valid payload the vanilla settings stay.
        // =================================================================
        private static class RadiusWire
        {
            /// <summary>
            /// Marker that Read searches for. A mismatch means no payload starts at that position.
            /// </summary>
            internal const int Magic = 0x54455232; // "TER2"
            internal const int Version = 2;
            /// <summary>
            /// Used only to keep the scan from starting where a full payload could no longer fit
            /// before the end of the package.
            /// </summary>
            internal const int PayloadBytes = 33;  // magic + version + flags + 5 floats + bool
            /// <summary>
            /// The scan looks at most this many positions past where the vanilla fields ended.
            /// </summary>
            internal const int MaxScanBytes = 96;  // bounded forward search
            /// <summary>
            /// Received radii above 500 m and offsets beyond ±200 m make the whole payload get
            /// rejected.
            /// </summary>
            internal const float MaxSaneRadius = 500f;
            internal const float MaxSaneOffset = 200f;

            /// <summary>
            /// Bit positions of the packed flags int. Write and WithSettings must use the same
            /// bits.
            /// </summary>
            private const int FlagLevel   = 1 << 0;
            private const int FlagRaise   = 1 << 1;
            private const int FlagSmooth  = 1 << 2;
            private const int FlagPaint   = 1 << 3;
            private const int FlagSquare  = 1 << 4;

            /// <summary>
            /// Limits the RadiusWire failure warning to one per session across both patches.
            /// </summary>
            private static bool _failureLogged;

            // MemberwiseClone is protected, so it cannot be called directly on a
            // Settings instance. Resolve it once for the shallow clone.
            private static readonly MethodInfo _clone = typeof(object).GetMethod("MemberwiseClone",
                BindingFlags.Instance | BindingFlags.NonPublic);

            /// <summary>
            /// Called from Read and from both patch postfixes. Later failures are silently ignored.
            /// </summary>
            internal static void LogFailure(Exception ex)
            {
                if (_failureLogged)
                {
                    return;
                }
                _failureLogged = true;
                if (_log != null)
                {
                    _log.LogWarning("RadiusWire failed, terrain falls back to the vanilla radius sync: " + ex);
                }
            }

            /// <summary>
            /// Appends the payload after the vanilla fields. The write order here must match the
            /// read order in Read exactly.
            /// </summary>
            internal static void Write(TerrainOp.Settings settings, ZPackage pkg)
            {
                // When the clone method could not be found, nothing is written. A receiver could
                // not rebuild the settings without it anyway.
                if (settings == null || pkg == null || _clone == null)
                {
                    return;
                }

                pkg.Write(Magic);
                pkg.Write(Version);
                pkg.Write(FlagsOf(settings));
                pkg.Write(settings.m_levelRadius);
                pkg.Write(settings.m_raiseRadius);
                pkg.Write(settings.m_smoothRadius);
                pkg.Write(settings.m_paintRadius);
                pkg.Write(settings.m_square);
                pkg.Write(settings.m_levelOffset);

                if (NetworkLogEnabled())
                {
                    DebugLog($"wire sent: level={settings.m_level}/{settings.m_levelRadius:0.###}, " +
                             $"raise={settings.m_raise}/{settings.m_raiseRadius:0.###}, " +
                             $"smooth={settings.m_smooth}/{settings.m_smoothRadius:0.###}, " +
                             $"paint={settings.m_paintCleared}/{settings.m_paintRadius:0.###}, " +
                             $"square={settings.m_square}");
                }
            }

            /// <summary>
            /// Returns a rebuilt copy of fallback when a valid payload is found. In every other
            /// case it returns fallback and rewinds the package to where the vanilla fields ended.
            /// </summary>
            internal static TerrainOp.Settings Read(ZPackage pkg, TerrainOp.Settings fallback)
            {
                if (pkg == null || fallback == null || _clone == null)
                {
                    return fallback;
                }

                int posBefore = pkg.GetPos();
                int totalSize = pkg.Size();
                try
                {
                    // Example: the vanilla data ends at position 40 and the package size is 100,
                    // so the limit is min(40 + 96, 100 - 33) = 67 and positions 40..67 are tried.
                    // When size - 33 is below the start, the loop does not run.
                    int limit = Mathf.Min(posBefore + MaxScanBytes, totalSize - PayloadBytes);
                    for (int p = posBefore; p <= limit; p++)
                    {
                        pkg.SetPos(p);
                        // Each candidate position is read as an int. A mismatch moves the start
                        // forward by one byte and tries again.
                        if (pkg.ReadInt() != Magic)
                        {
                            continue;
                        }
                        int version = pkg.ReadInt();
                        if (version != Version)
                        {
                            DebugLog($"wire payload version {version} ignored, expected {Version}");
                            // A magic with the wrong version ends the search rather than scanning
                            // further, and the vanilla settings are kept.
                            break;
                        }

                        int flags = pkg.ReadInt();
                        float levelRadius = pkg.ReadSingle();
                        float raiseRadius = pkg.ReadSingle();
                        float smoothRadius = pkg.ReadSingle();
                        float paintRadius = pkg.ReadSingle();
                        bool square = pkg.ReadBool();
                        float levelOffset = pkg.ReadSingle();

                        if (!SaneRadius(levelRadius) || !SaneRadius(raiseRadius)
                            || !SaneRadius(smoothRadius) || !SaneRadius(paintRadius)
                            || !SaneOffset(levelOffset))
                        {
                            DebugWarning("wire payload rejected by validation, vanilla settings kept");
                            // One bad value rejects the whole payload, so settings with mixed
                            // vanilla and received values never come out.
                            break;
                        }

                        if (NetworkLogEnabled())
                        {
                            DebugLog($"wire received at +{p - posBefore}: level={levelRadius:0.###}, " +
                                     $"raise={raiseRadius:0.###}, smooth={smoothRadius:0.###}, " +
                                     $"paint={paintRadius:0.###}, square={square}, flags={flags}");
                        }

                        // On success the package position is left just after the payload and is
                        // not rewound.
                        return WithSettings(fallback, flags, levelRadius, raiseRadius, smoothRadius,
                            paintRadius, square, levelOffset);
                    }
                }
                catch (Exception ex)
                {
                    LogFailure(ex);
                }

                // The rewind leaves the package where vanilla deserialization ended, whether the
                // scan failed or threw.
                pkg.SetPos(posBefore);
                return fallback;
            }

            /// <summary>
            /// Packs the four mode flags and the square flag into one int.
            /// </summary>
            private static int FlagsOf(TerrainOp.Settings s)
            {
                int f = 0;
                if (s.m_level)        f |= FlagLevel;
                if (s.m_raise)        f |= FlagRaise;
                if (s.m_smooth)       f |= FlagSmooth;
                if (s.m_paintCleared) f |= FlagPaint;
                if (s.m_square)       f |= FlagSquare;
                return f;
            }

            /// <summary>
            /// Fills a shallow copy, so the fallback object from vanilla deserialization is not
            /// changed.
            /// </summary>
            private static TerrainOp.Settings WithSettings(TerrainOp.Settings src, int flags,
                float levelRadius, float raiseRadius, float smoothRadius, float paintRadius,
                bool square, float levelOffset)
            {
                // MemberwiseClone is called through reflection. If it returns null, the original
                // is returned unchanged.
                TerrainOp.Settings s = (TerrainOp.Settings)_clone.Invoke(src, null);
                if (s == null)
                {
                    return src;
                }

                s.m_level = (flags & FlagLevel) != 0;
                s.m_raise = (flags & FlagRaise) != 0;
                s.m_smooth = (flags & FlagSmooth) != 0;
                s.m_paintCleared = (flags & FlagPaint) != 0;
                s.m_square = square;
                s.m_levelRadius = levelRadius;
                s.m_raiseRadius = raiseRadius;
                s.m_smoothRadius = smoothRadius;
                s.m_paintRadius = paintRadius;
                s.m_levelOffset = levelOffset;
                return s;
            }

            /// <summary>
            /// NaN and infinity are rejected explicitly. Both are valid floats that would otherwise
            /// reach the terrain code.
            /// </summary>
            private static bool SaneRadius(float radius)
            {
                return !float.IsNaN(radius) && !float.IsInfinity(radius)
                    && radius >= 0f && radius <= MaxSaneRadius;
            }

            private static bool SaneOffset(float offset)
            {
                return !float.IsNaN(offset) && !float.IsInfinity(offset)
                    && offset >= -MaxSaneOffset && offset <= MaxSaneOffset;
            }
        }

        [HarmonyPatch(typeof(TerrainOp.Settings), "Serialize")]
        private static class SettingsSerializePatch
        {
            /// <summary>
            /// Runs after the vanilla Serialize, so the payload follows the vanilla fields. While
            /// the mod is off, nothing extra is written.
            /// </summary>
            private static void Postfix(TerrainOp.Settings __instance, ZPackage pkg)
            {
                if (!IsActive())
                {
                    return;
                }
                try
                {
                    RadiusWire.Write(__instance, pkg);
                }
                catch (Exception ex)
                {
                    RadiusWire.LogFailure(ex);
                }
            }
        }

        [HarmonyPatch(typeof(TerrainOp.Settings), "Deserialize")]
        private static class SettingsDeserializePatch
        {
            /// <summary>
            /// Replaces the result only when Read finds a valid payload. While the mod is off, the
            /// result stays vanilla and the trailing bytes are not read.
            /// </summary>
            private static void Postfix(ZPackage pkg, ref TerrainOp.Settings __result)
            {
                if (!IsActive())
                {
                    return;
                }
                try
                {
                    __result = RadiusWire.Read(pkg, __result);
                }
                catch (Exception ex)
                {
                    RadiusWire.LogFailure(ex);
                }
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetSceneAwakePatch
        {
            /// <summary>
            /// Priority Last makes this postfix run after other postfixes on ZNetScene.Awake.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ZNetScene __instance)
            {
                // Every registered prefab is walked once, and only those with a Piece component
                // are passed to StripHoeDust.
                if (!_suppressHoeDust.Value || __instance == null || __instance.m_prefabs == null)
                {
                    return;
                }

                int stripped = 0;
                for (int i = 0; i < __instance.m_prefabs.Count; i++)
                {
                    GameObject go = __instance.m_prefabs[i];
                    if (go == null)
                    {
                        continue;
                    }
                    Piece piece = go.GetComponent<Piece>();
                    if (piece != null)
                    {
                        stripped += StripHoeDust(piece);
                    }
                }

                // The total is logged only the first time it is above zero, even if
                // ZNetScene.Awake runs again.
                if (stripped > 0 && !_dustStripLogged)
                {
                    _dustStripLogged = true;
                    _log.LogInfo($"Dust suppression: removed {stripped} dust vfx entr(ies) from the hoe build pieces.");
                }
            }
        }

        [HarmonyPatch(typeof(Player), "PlacePiece")]
        private static class PlayerPlacePiecePatch
        {
            /// <summary>
            /// Strips again just before placement, which covers pieces whose effects were set after
            /// the ZNetScene pass. With suppression off it returns at once.
            /// </summary>
            private static void Prefix(ref Piece piece)
            {
                StripHoeDust(piece);
            }
        }
    }
}
