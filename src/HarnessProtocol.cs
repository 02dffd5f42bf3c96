using System.Text.Json.Nodes;

namespace MegabonkLevels;

/// <summary>
/// The JSON result envelope sent to the harness:
/// <c>{"command":…, "ok":true|false, "result":…}</c>, with <c>ok</c>/<c>error</c> in
/// place of <c>result</c> on failure.
/// </summary>
public readonly record struct HarnessResult(string Command, bool Ok, JsonObject? Result, string? Error)
{
    /// <summary>
    /// Stores the caller's object as is; ToJson copies it, so the same instance can be reused
    /// elsewhere.
    /// </summary>
    public static HarnessResult Success(string command, JsonObject result) => new(command, true, result, null);

    public static HarnessResult Failure(string command, string error) => new(command, false, null, error);

    public string ToJson()
    {
        var envelope = new JsonObject { ["command"] = Command, ["ok"] = Ok };
        if (Ok)
        {
            // Round-trip through the string so a node can't be shared across two parents.
            envelope["result"] = Result is null ? null : JsonNode.Parse(Result.ToJsonString());
        }
        else
        {
            // On failure only "error" is written, even when Result is set; a null Error still
            // writes an explicit "error": null.
            envelope["error"] = Error;
        }
        return envelope.ToJsonString();
    }
}

/// <summary>The player's game position and its snapped grid cell.</summary>
public readonly record struct PlayerSnapshot(float X, float Y, float Z, GridCell? Cell);

/// <summary>The level-edit session's state: edit count, unsaved changes and save status.</summary>
public readonly record struct EditsSnapshot(int Count, bool Dirty, string LastSavedName, string SaveStatus)
{
    public JsonObject ToJson() => new()
    {
        ["count"] = Count,
        ["dirty"] = Dirty,
        ["lastSavedName"] = LastSavedName,
        ["saveStatus"] = SaveStatus,
    };
}

/// <summary>
/// The editor-state snapshot served over the harness channel, kept pure so it's testable
/// without Unity.
/// </summary>
public readonly record struct GameStateSnapshot(
    bool LevelLoaded,
    bool KillFloorArmed,
    bool Editor,
    bool Frozen,
    bool Invulnerable,
    bool SpawnsOff,
    PlayerSnapshot? Player,
    string EditorTool,
    string? Selected,
    int? PaletteEntries,
    EditsSnapshot? Edits,
    int ScreenWidth,
    int ScreenHeight,
    bool CoordinatesEnabled = false,
    bool CoordinatesVisible = false,
    bool CursorVisible = false,
    bool CursorLocked = false,
    (int X, int Z)? EditorTarget = null)
{
    /// <summary>
    /// Every key is written even when its value is absent, so nullable fields appear as JSON null
    /// rather than being omitted; screen is a two-number array, width then height.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["levelLoaded"] = LevelLoaded,
        ["killFloorArmed"] = KillFloorArmed,
        ["editor"] = Editor,
        ["frozen"] = Frozen,
        ["invulnerable"] = Invulnerable,
        ["spawnsOff"] = SpawnsOff,
        ["coordinatesEnabled"] = CoordinatesEnabled,
        ["coordinatesVisible"] = CoordinatesVisible,
        ["cursorVisible"] = CursorVisible,
        ["cursorLocked"] = CursorLocked,
        ["player"] = Player is { } player ? PlayerJson(player) : null,
        ["editorTool"] = EditorTool,
        ["editorTarget"] = EditorTarget is { } target ? new JsonArray(target.X, target.Z) : null,
        ["selected"] = Selected,
        ["paletteEntries"] = PaletteEntries,
        ["edits"] = Edits?.ToJson(),
        ["screen"] = new JsonArray(ScreenWidth, ScreenHeight),
    };

    /// <summary>
    /// Position is always a three-number array; the cell carries only X and Z, as a two-number
    /// array, or null when the player has no snapped cell.
    /// </summary>
    private static JsonObject PlayerJson(PlayerSnapshot player) => new()
    {
        ["position"] = new JsonArray(player.X, player.Y, player.Z),
        ["cell"] = player.Cell is { } cell ? new JsonArray(cell.X, cell.Z) : null,
    };
}
