/*
 * Drives an on-screen position readout under the minimap and an optional cell-change log, all from
 * static state. Arm stores the grid geometry and resets the timers, tracker and label. Tick is
 * called repeatedly: it handles F7, checks that the player is alive and what should be visible,
 * then throttles the work. On each update it logs cell changes, rescans actors on a slower timer,
 * and renders text into a label. That label is created lazily by cloning a minimap direction
 * letter. Hide destroys the label, so the next visible Tick builds a fresh one.
 */
using System;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups;
using Assets.Scripts.Managers;
using Assets.Scripts.UI.Debug;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MegabonkLevels;

/// <summary>Snapshot of one observed actor for the position readout.</summary>
public readonly record struct ReadoutActor(string Label, uint Id, float X, float Y, float Z, string? TypeName = null);

/// <summary>
/// Shows the player's grid cell and height level, plus nearby bosses, elites and
/// enemies, under the minimap. The label is a clone of one of the minimap's direction
/// letters. Armed by the dev harness; display only.
/// </summary>
public static class PositionLabel
{
    /// <summary>
    /// Arm never touches this, so the on/off choice carries across re-arms.
    /// </summary>
    private static readonly CoordinateVisibility Visibility = new();

    /// <summary>
    /// There are two throttles on unscaled time. Text and the player's cell log update every 0.1 s,
    /// while the actor scan runs every 0.75 s, so actor lines can be up to 0.75 s stale.
    /// </summary>
    private const float UpdateIntervalSeconds = 0.1f;
    private const float ActorIntervalSeconds = 0.75f;
    private const float FontSize = 20f;
    private const float WidthMargin = 20f;
    private const float RightOffsetX = 0f;
    private const string MonoFontName = "RobotoMono";
    private const int MaxEliteLines = 3;
    private const int MaxEnemyLines = 3;

    private const string CellLogVariable = "MEGABONK_CELL_LOG";
    // Seeded from the environment; SetCellLog flips it at runtime.
    private static bool _cellLogEnabled = EnvFlag.IsSet(CellLogVariable);
    private static ModLogger? _logger;
    private static bool _armed;
    private static int _gridWidth;
    private static int _gridDepth;
    private static float _spacing;
    private static float _tileHeight;
    private static float _floorY;
    private static TextMeshProUGUI? _label;
    private static bool _warnedNoMinimap;
    /// <summary>
    /// A value of zero makes the next Tick update immediately.
    /// </summary>
    private static float _nextUpdate;
    private static float _nextActorUpdate;
    private static readonly NearbyEnemySelector EliteSelector = new(MaxEliteLines);
    private static readonly NearbyEnemySelector EnemySelector = new(MaxEnemyLines);
    /// <summary>
    /// This is shared between RefreshActors, which fills it, and Render, which reads it. It keeps
    /// its contents between actor scans.
    /// </summary>
    private static readonly System.Collections.Generic.List<ReadoutActor> Actors = new();
    private static readonly CellChangeTracker CellLog = new();

    /// <summary>True while coordinates are switched on.</summary>
    public static bool Enabled => Visibility.Enabled;

    /// <summary>True while the readout is actually on screen under the minimap.</summary>
    public static bool Visible => _label != null && _label!.gameObject.activeInHierarchy
        && (UiManager.Instance?.hudGroup?.alpha ?? 0f) > 0f;

    /// <summary>Remember the grid geometry and arm the readout when the dev harness is on.
    /// The label itself is created lazily in Tick.</summary>
    public static void Arm(int gridWidth, int gridDepth, float spacing, float tileHeight, float floorY, ModLogger logger)
    {
        _logger = logger;
        _gridWidth = gridWidth;
        _gridDepth = gridDepth;
        _spacing = spacing;
        _tileHeight = tileHeight;
        _floorY = floorY;
        // Hide destroys any label left from a previous arm. The cleared timers and tracker make
        // the first Tick update and log at once.
        Hide();
        _warnedNoMinimap = false;
        _nextUpdate = 0f;
        Actors.Clear();
        _nextActorUpdate = 0f;
        CellLog.Reset();
        // Arming only takes effect when the dev harness is on; otherwise Tick just keeps hiding.
        _armed = DevHarness.Enabled;
    }

    /// <summary>The readout's cell for a world position. Null while disarmed.</summary>
    public static GridCell? CellOf(float x, float z)
        => _armed
            ? PositionReadout.CellOf(x, z, _gridWidth, _gridDepth, _spacing)
            : null;

    public static void Disarm()
    {
        _armed = false;
        Hide();
    }

    /// <summary>Turn the cell log on or off. Clears the tracker so the first position
    /// after switching always prints.</summary>
    public static void SetCellLog(bool enabled, ModLogger logger)
    {
        _cellLogEnabled = enabled;
        // Clearing the tracker means the next Changed call for each id reports a change.
        CellLog.Reset();
        logger.Msg($"PositionLabel: cell log {(enabled ? "on" : "off")}");
    }

    /// <summary>Show or hide the readout without disarming (also toggled with F7).
    /// Takes effect on the next Tick; turning it off takes the label down immediately.</summary>
    public static void SetVisible(bool enabled, ModLogger logger)
    {
        Visibility.Set(enabled);
        // Zeroing the timer makes a switch to visible draw on the next Tick instead of waiting out
        // the interval.
        _nextUpdate = 0f;
        if (!enabled)
            Hide();
        logger.Msg($"PositionLabel: coordinates {(enabled ? "on" : "off")}");
    }

    public static void Tick()
    {
        if (!_armed)
        {
            Hide();
            return;
        }

        // F7 toggles visibility only if ShouldToggle agrees. It is given the debug console, editor
        // text input and overlay focus states along with the armed flag.
        if (_armed && EditorInput.GetKeyDown(KeyCode.F7)
            && PositionReadout.ShouldToggle(_armed, true,
                DebugConsole.Instance != null && DebugConsole.Instance.IsActive(),
                EditorTileTools.TextInputFocused, ConsoleOverlay.Focused))
            SetVisible(!Enabled, _logger!);

        var player = MyPlayer.Instance;
        var playerHealth = player?.inventory?.playerHealth;
        var playerAlive = playerHealth != null && !playerHealth.IsDead();
        var visible = Visibility.Visible(_armed, playerAlive);
        if (!visible) Hide();
        // The cell log keeps running while the label is hidden. With coordinates off but the log
        // on, positions are still tracked, but a dead or missing player stops both.
        if (!playerAlive || (!visible && !_cellLogEnabled)) return;
        if (Time.unscaledTime < _nextUpdate) return;
        _nextUpdate = Time.unscaledTime + UpdateIntervalSeconds;

        var playerPosition = player!.transform.position;
        // uint.MaxValue serves as the player's key in the change tracker.
        if (_cellLogEnabled)
            LogCellChange(uint.MaxValue, "me", playerPosition);

        if (Time.unscaledTime >= _nextActorUpdate)
        {
            _nextActorUpdate = Time.unscaledTime + ActorIntervalSeconds;
            RefreshActors(playerPosition);
        }

        // The actor refresh runs before this return so that boss-tier cell logging continues while
        // the label is hidden.
        if (!visible) return;
        // If TryCreate fails, creation is retried on the next update interval, unless it disarmed
        // the readout.
        if (_label == null && !TryCreate()) return;

        var text = PositionReadout.Render(playerPosition.x, playerPosition.y, playerPosition.z, _floorY, Actors);
        // The box is sized to the text plus a margin. Because the pivot is at the right edge, a
        // wider text grows the box leftward.
        var size = _label!.GetPreferredValues(text);
        _label.rectTransform.sizeDelta = new Vector2(size.x + WidthMargin, size.y);
        _label.text = text;
    }

    private static void RefreshActors(Vector3 player)
    {
        // Clearing first means the readout shows no actors when there is no enemy manager.
        Actors.Clear();
        var enemies = EnemyManager.Instance;
        if (enemies?.enemies == null) return;

        var bosses = enemies.stageBosses;
        // Stage bosses are listed first with no count limit, and each also goes to the cell log.
        for (var i = 0; bosses != null && i < bosses.Count; i++)
        {
            var boss = bosses[i];
            if (boss == null) continue;
            AddBossTier(boss);
        }

        // Both selectors restart around the player's x, z and the floor height. Which offered
        // enemies they keep, up to three each, is decided by NearbyEnemySelector.
        EliteSelector.Begin(player.x, player.z, _floorY);
        EnemySelector.Begin(player.x, player.z, _floorY);
        foreach (var enemy in enemies.enemies.Values)
        {
            // Stage bosses were already added above, so skipping them here avoids listing one
            // twice.
            if (enemy == null || IsBoss(bosses, enemy.id)) continue;

            var kind = ActorKinds.Of(RawFlags(enemy));

            // Other boss-tier enemies are listed in full, like stage bosses, rather than competing
            // for the nearby slots.
            if (ActorKinds.IsBossTier(kind))
                AddBossTier(enemy);
            else
            {
                var position = enemy.transform.position;
                var offered = new ActorPosition(enemy.id, position.x, position.y, position.z);
                (kind == ActorKind.Elite ? EliteSelector : EnemySelector).Offer(offered);
            }
        }

        // Elites are appended before ordinary enemies, so Actors ends up ordered as bosses, then
        // elites, then enemies.
        for (var i = 0; i < EliteSelector.Count; i++)
        {
            var enemy = EliteSelector[i];
            Actors.Add(new ReadoutActor(ActorKinds.Label(ActorKind.Elite),
                enemy.Id, enemy.X, enemy.Y, enemy.Z));
        }
        for (var i = 0; i < EnemySelector.Count; i++)
        {
            var enemy = EnemySelector[i];
            Actors.Add(new ReadoutActor(ActorKinds.Label(ActorKind.Enemy),
                enemy.Id, enemy.X, enemy.Y, enemy.Z));
        }
    }

    private static void AddBossTier(Enemy enemy)
    {
        var kind = ActorKinds.Of(RawFlags(enemy));
        var position = enemy.transform.position;
        // The type name is left null when the enemy has no data, and the log line then omits it.
        var typeName = enemy.enemyData != null ? enemy.enemyData.enemyName.ToString() : null;
        var label = ActorKinds.Label(kind);

        Actors.Add(new ReadoutActor(label, enemy.id, position.x, position.y, position.z, typeName));
        // Besides the player, only boss-tier actors reach the cell log.
        if (_cellLogEnabled)
            LogCellChange(enemy.id, $"{label} {enemy.id}{(typeName is null ? string.Empty : " " + typeName)}", position);
    }

    /// <summary>
    /// The enemy's flag checks are packed into a bit mask for ActorKinds.Of to classify.
    /// </summary>
    private static int RawFlags(Enemy enemy)
        => (enemy.IsElite() ? 1 : 0)
         | (enemy.IsBoss() ? 2 : 0)
         | (enemy.IsStageBoss() ? 4 : 0)
         | (enemy.IsFinalBoss() ? 32 : 0);

    private static bool IsBoss(Il2CppSystem.Collections.Generic.List<Enemy>? bosses, uint id)
    {
        for (var i = 0; bosses != null && i < bosses.Count; i++)
            if (bosses[i] != null && bosses[i].id == id)
                return true;
        return false;
    }

    private static void LogCellChange(uint id, string name, Vector3 position)
    {
        var cell = PositionReadout.CellOf(position.x, position.z, _gridWidth, _gridDepth, _spacing);
        var level = PositionReadout.LevelOf(position.y, _tileHeight);
        // A line is written only when the tracker reports a new cell or level for this id.
        if (CellLog.Changed(id, cell, level))
            _logger!.Msg($"PositionLabel: {PositionReadout.FormatCellLog(name, position.x, position.y, position.z, cell, level)}");
    }

    private static void Hide()
    {
        if (_label != null)
        {
            // Deactivating first takes the label off screen at once, since Unity's Destroy only
            // runs at the end of the frame.
            _label.gameObject.SetActive(false);
            Object.Destroy(_label.gameObject);
        }
        _label = null;
    }

    private static bool TryCreate()
    {
        var minimap = Object.FindObjectOfType<MinimapUi>();
        if (minimap?.directionLetters == null || minimap.directionLetters.Length == 0)
        {
            // The warning is printed once per arm, although TryCreate keeps retrying.
            if (!_warnedNoMinimap)
            {
                _warnedNoMinimap = true;
                _logger!.Warning("PositionLabel: no minimap found, readout not drawn");
            }
            return false;
        }

        // Clone a direction letter to inherit its font and styling, parented to the minimap root.
        var template = minimap.directionLetters[0];
        // Passing false keeps the template's local layout values under the new parent instead of
        // preserving world position.
        var clone = Object.Instantiate(template.gameObject, minimap.transform, false);
        clone.name = "MegabonkLevelsPosition";
        var text = clone.GetComponent<TextMeshProUGUI>();
        if (text == null)
        {
            Object.Destroy(clone);
            _logger!.Warning("PositionLabel: minimap direction letter has no TextMeshProUGUI, readout not drawn");
            // A template without text will not change, so the readout disarms; Tick then only
            // hides until the next Arm.
            _armed = false;
            return false;
        }

        var rect = clone.GetComponent<RectTransform>();
        // Anchored at the minimap's bottom-right with a top-right pivot, the box's top-right
        // corner sits 34 units below that corner.
        rect.anchorMin = rect.anchorMax = new Vector2(1f, 0f);
        rect.pivot = new Vector2(1f, 1f);
        rect.anchoredPosition = new Vector2(RightOffsetX, -34f);
        // The rotation and scale copied from the letter template are reset.
        rect.localRotation = Quaternion.identity;
        rect.localScale = Vector3.one;
        // Left-aligned text inside a box that is sized to fit and pinned at its right edge.
        text.alignment = TextAlignmentOptions.TopLeft;
        // With no wrapping and overflow allowed, each readout line stays on one line. The box size
        // comes from GetPreferredValues instead.
        text.enableWordWrapping = false;
        text.overflowMode = TextOverflowModes.Overflow;
        text.fontSize = FontSize;
        text.color = Color.yellow;
        // A monospace face keeps the readout's columns lined up.
        if (FindFontAsset(MonoFontName) is { } mono)
            text.font = mono;
        else
            _logger!.Warning($"PositionLabel: font asset '{MonoFontName}' not found, " +
                             "columns will not line up exactly");
        _label = text;
        _logger!.Msg("PositionLabel: created under the minimap");
        return true;
    }

    /// <summary>A loaded TMP font asset by name, or null when none is loaded.</summary>
    internal static TMP_FontAsset? FindFontAsset(string assetName)
    {
        // FindObjectsOfTypeAll also returns loaded assets that are not in the scene. The first
        // asset whose name matches is used.
        foreach (var candidate in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            if (candidate != null && candidate.name == assetName)
                return candidate;
        return null;
    }
}
