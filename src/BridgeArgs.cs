namespace MegabonkLevels;

using System.Text.Json;

// Arguments for the new_level action: the map, stage index, tier and size of the level.
public readonly record struct NewLevelArgs(int Map, int StageIndex, int Tier, int Size);

// A launch camera pose: a world position and a pitch/yaw/roll. Pure data with no Unity types.
public readonly record struct CameraPose(float X, float Y, float Z, float Rx, float Ry, float Rz);

// Arguments for the input action: a key with optional modifiers, an optional cursor position,
// a mouse button, text, a variant and a value. Modifiers default to an empty list.
public sealed class InputArgs
{
    public string? Action { get; init; }

    public string? Key { get; init; }

    /// <summary>
    /// An empty array rather than null lets callers iterate modifiers without a null check when
    /// none are given.
    /// </summary>
    public IReadOnlyList<string> Modifiers { get; init; } = Array.Empty<string>();

    public float? X { get; init; }

    public float? Y { get; init; }

    /// <summary>
    /// Button has no null state, so an unset button reads as zero.
    /// </summary>
    public int Button { get; init; }

    public string? Text { get; init; }

    public string? Variant { get; init; }

    public float? Value { get; init; }
}

// Arguments for the teleport action: an explicit world position or a grid cell.
public sealed class TeleportArgs
{
    /// <summary>
    /// Either Position or Cell may be set; both are nullable so an absent one stays null.
    /// </summary>
    public float[]? Position { get; init; }

    public int[]? Cell { get; init; }
}

// Arguments for the grant_item action.
public sealed class ItemArgs
{
    public string? Name { get; init; }

    public int? Amount { get; init; }
}

// Arguments for the interact action: an optional interactor type, range and force flag.
public sealed class InteractArgs
{
    public string? Type { get; init; }

    public float? MaxDistance { get; init; }

    public bool Force { get; init; }
}

// Arguments for the damage_player action.
public sealed class DamageArgs
{
    public int Amount { get; init; }

    /// <summary>
    /// Damage is nonlethal unless the caller sets this to false.
    /// </summary>
    public bool Nonlethal { get; init; } = true;
}

// Arguments for type query diagnostics.
public sealed class QueryArgs
{
    public string? TypeName { get; init; }

    public int Depth { get; init; }

    /// <summary>
    /// An empty array, not null, when no fields are requested.
    /// </summary>
    public IReadOnlyList<string> Fields { get; init; } = Array.Empty<string>();
}

// Arguments for the perf action.
public sealed class PerfArgs
{
    public string? Action { get; init; }

    public string? Target { get; init; }

    public int Count { get; init; }

    public float? Value { get; init; }

    /// <summary>
    /// Enabled defaults to true when the caller leaves it out.
    /// </summary>
    public bool Enabled { get; init; } = true;

    public int? Hp { get; init; }
}
