using System;

namespace MegabonkLevels;

/// <summary>What a brush stroke does to one cell, so it can be tested without a stage to click on.</summary>
public static class TileTools
{
    /// <remarks>
    /// Every step sets the result explicitly, so the cycle holds no state anywhere: the same tile slopes the same
    /// way no matter how many strokes came before it.
    /// </remarks>
    public static SlopeDirection NextSlope(SlopeDirection current) => current switch
    {
        SlopeDirection.None => SlopeDirection.North,
        SlopeDirection.North => SlopeDirection.East,
        SlopeDirection.East => SlopeDirection.South,
        SlopeDirection.South => SlopeDirection.West,
        _ => SlopeDirection.None,
    };

    /// <remarks>
    /// Lower builds nothing for a cell that is already at the lowest level.
    /// </remarks>
    public static EditOp? Build(EditorTool tool, int x, int z, TileState current, int lowestLevel) => tool switch
    {
        EditorTool.Raise => new SetTileHeight(x, z, current.Height + 1).ToEditOp(),
        EditorTool.Lower => current.Height > lowestLevel ? new SetTileHeight(x, z, current.Height - 1).ToEditOp() : null,
        EditorTool.Slope => new SetTileSlope(x, z, NextSlope(current.Slope)).ToEditOp(),
        EditorTool.Remove => new RemoveTile(x, z).ToEditOp(),
        _ => throw new ArgumentException($"{tool} is not a tile tool.", nameof(tool)),
    };
}
