/*
 * Wraps four tile edits (changing height, changing slope, adding and removing a tile) as immutable
 * value types that convert to and from the generic EditOp envelope. Each constructor checks the
 * coordinates through EditOpValidation. ToEditOp serializes a private Payload record with the
 * shared EditOpJson.Options. FromEditOp checks the type tag, deserializes the payload and then
 * calls the constructor again, so every decoded op is validated just like a new one.
 */
namespace MegabonkLevels;

using System.Text.Json;

// Typed wrappers for the concrete tile edit ops. They emit and consume the generic
// EditOp envelopes: the op type tag, an empty base field, and a JSON payload.

// Tile-operation ops carry absolute values, no base field.

/// <summary>Replaces a tile's height.</summary>
public readonly record struct SetTileHeight
{
    /// <summary>
    /// FromEditOp compares this tag by exact, case-sensitive string equality, so an envelope tagged
    /// "tile.setheight" is rejected.
    /// </summary>
    public const string OpType = "tile.setHeight";

    public int X { get; }
    public int Z { get; }
    public int Height { get; }

    /// <summary>
    /// Only X and Z are checked. Height accepts any int, including negative values.
    /// </summary>
    public SetTileHeight(int X, int Z, int Height)
    {
        EditOpValidation.RequireNonNegative(X, nameof(X));
        EditOpValidation.RequireNonNegative(Z, nameof(Z));
        this.X = X;
        this.Z = Z;
        this.Height = Height;
    }

    public EditOp ToEditOp() => new(OpType, "", JsonSerializer.Serialize(new Payload(X, Z, Height), EditOpJson.Options));

    public static SetTileHeight FromEditOp(EditOp op)
    {
        RequireOpType(op, OpType);
        var payload = JsonSerializer.Deserialize<Payload>(op.Payload, EditOpJson.Options);
        // The value is rebuilt through the constructor rather than copied, so a payload with X =
        // -1 throws here just as direct construction would.
        return new SetTileHeight(payload.X, payload.Z, payload.Height);
    }

    /// <summary>
    /// The other three wrappers also call this method for their tag checks. A mismatch throws
    /// before any JSON is parsed.
    /// </summary>
    internal static void RequireOpType(EditOp op, string expected)
    {
        if (op.OpType != expected)
            throw new System.ArgumentException($"Expected opType '{expected}', got '{op.OpType}'.", nameof(op));
    }

    /// <summary>
    /// The names of these properties set the JSON shape together with EditOpJson.Options, so
    /// renaming one changes what is stored and read back.
    /// </summary>
    private readonly record struct Payload(int X, int Z, int Height);
}

/// <summary>Sets a tile's ramp direction.</summary>
public readonly record struct SetTileSlope
{
    public const string OpType = "tile.setSlope";

    public int X { get; }
    public int Z { get; }
    public SlopeDirection Direction { get; }

    public SetTileSlope(int X, int Z, SlopeDirection Direction)
    {
        EditOpValidation.RequireNonNegative(X, nameof(X));
        EditOpValidation.RequireNonNegative(Z, nameof(Z));
        // Enum.IsDefined rejects integers that are cast to SlopeDirection but have no named
        // member, such as (SlopeDirection)99. This also applies to values decoded in FromEditOp.
        if (!System.Enum.IsDefined(typeof(SlopeDirection), Direction))
            throw new System.ArgumentException($"Unknown {nameof(SlopeDirection)}: {Direction}.", nameof(Direction));
        this.X = X;
        this.Z = Z;
        this.Direction = Direction;
    }

    public EditOp ToEditOp() => new(OpType, "", JsonSerializer.Serialize(new Payload(X, Z, Direction), EditOpJson.Options));

    public static SetTileSlope FromEditOp(EditOp op)
    {
        SetTileHeight.RequireOpType(op, OpType);
        var payload = JsonSerializer.Deserialize<Payload>(op.Payload, EditOpJson.Options);
        return new SetTileSlope(payload.X, payload.Z, payload.Direction);
    }

    private readonly record struct Payload(int X, int Z, SlopeDirection Direction);
}

/// <summary>Adds a grid tile at the given height.</summary>
public readonly record struct AddTile
{
    public const string OpType = "tile.add";

    public int X { get; }
    public int Z { get; }
    public int Height { get; }

    /// <summary>
    /// This has the same payload shape as SetTileHeight; only OpType tells the two envelopes apart.
    /// </summary>
    public AddTile(int X, int Z, int Height)
    {
        EditOpValidation.RequireNonNegative(X, nameof(X));
        EditOpValidation.RequireNonNegative(Z, nameof(Z));
        this.X = X;
        this.Z = Z;
        this.Height = Height;
    }

    public EditOp ToEditOp() => new(OpType, "", JsonSerializer.Serialize(new Payload(X, Z, Height), EditOpJson.Options));

    public static AddTile FromEditOp(EditOp op)
    {
        SetTileHeight.RequireOpType(op, OpType);
        var payload = JsonSerializer.Deserialize<Payload>(op.Payload, EditOpJson.Options);
        return new AddTile(payload.X, payload.Z, payload.Height);
    }

    private readonly record struct Payload(int X, int Z, int Height);
}

/// <summary>Removes a grid tile.</summary>
public readonly record struct RemoveTile
{
    public const string OpType = "tile.remove";

    public int X { get; }
    public int Z { get; }

    /// <summary>
    /// The envelope holds only coordinates and no height.
    /// </summary>
    public RemoveTile(int X, int Z)
    {
        EditOpValidation.RequireNonNegative(X, nameof(X));
        EditOpValidation.RequireNonNegative(Z, nameof(Z));
        this.X = X;
        this.Z = Z;
    }

    public EditOp ToEditOp() => new(OpType, "", JsonSerializer.Serialize(new Payload(X, Z), EditOpJson.Options));

    public static RemoveTile FromEditOp(EditOp op)
    {
        SetTileHeight.RequireOpType(op, OpType);
        var payload = JsonSerializer.Deserialize<Payload>(op.Payload, EditOpJson.Options);
        return new RemoveTile(payload.X, payload.Z);
    }

    private readonly record struct Payload(int X, int Z);
}
