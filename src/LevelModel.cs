namespace MegabonkLevels;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Writes a slope as its camelCase name.
/// </summary>
public sealed class CamelCaseSlopeConverter : JsonStringEnumConverter
{
    /// <summary>
    /// Passing the camelCase policy writes SlopeDirection values with a lowercase first letter,
    /// matching the rest of the file.
    /// </summary>
    public CamelCaseSlopeConverter()
        : base(JsonNamingPolicy.CamelCase)
    {
    }
}

/// <summary>
/// One authored grid cell as it appears in the level file, flattened for serialization.
/// </summary>
public readonly record struct AuthoredCell(
    int X,
    int Z,
    int Height,
    [property: JsonConverter(typeof(CamelCaseSlopeConverter)),
     JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    SlopeDirection Slope = SlopeDirection.None);

/// <summary>
/// The authored grid that seeds a from-scratch level.
/// </summary>
public readonly record struct LevelGrid(int Width, int Depth, IReadOnlyList<AuthoredCell> Cells)
{
    /// <summary>
    /// Value equality, written out because a record would compare the list by reference.
    /// </summary>
    public bool Equals(LevelGrid other) =>
        Width == other.Width && Depth == other.Depth && (Cells ?? []).SequenceEqual(other.Cells ?? []);

    /// <summary>
    /// Only the count is hashed, which stays consistent with Equals: equal grids have equal counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Width, Depth, Cells?.Count);

    /// <summary>
    /// The grid as a level state.
    /// </summary>
    public LevelState ToLevelState() =>
        LevelState.FromTiles((Cells ?? []).Select(cell =>
            KeyValuePair.Create((cell.X, cell.Z), new TileState(cell.Height, cell.Slope))));
}

/// <summary>
/// The player spawn of a from-scratch level.
/// </summary>
public readonly record struct SpawnPoint(
    IReadOnlyList<float> Position,
    IReadOnlyList<float> Rotation,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<float>? Scale = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<string>? HiddenChildren = null)
{
    /// <summary>
    /// Value equality, written out because a record would compare the lists by reference.
    /// </summary>
    public bool Equals(SpawnPoint other) =>
        (Position ?? []).SequenceEqual(other.Position ?? [])
        && (Rotation ?? []).SequenceEqual(other.Rotation ?? [])
        && (Scale ?? []).SequenceEqual(other.Scale ?? [])
        && (HiddenChildren ?? []).SequenceEqual(other.HiddenChildren ?? []);

    /// <summary>
    /// Scale and hidden children are left out of the hash; equal values still hash alike, and a
    /// null and an empty list compare equal here.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Position?.Count, Rotation?.Count);
}
