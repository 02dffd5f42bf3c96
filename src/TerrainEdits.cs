namespace MegabonkLevels;

/// <summary>
/// Splits a batch of edits into object edits and terrain edits. The split is by op type, and
/// each part keeps the request order of its edits.
/// </summary>
public static class TerrainEdits
{
    public static (IReadOnlyList<EditOp> Remaining, IReadOnlyList<EditOp> Terrain) Split(
        IReadOnlyList<EditOp> edits)
    {
        // Anything that is not one of the three object ops, including unknown op types, goes into
        // the terrain batch.
        var objects = edits.Where(IsObjectOp).ToList();
        var terrain = edits.Where(op => !IsObjectOp(op)).ToList();
        return (objects, terrain);
    }

    private static bool IsObjectOp(EditOp op) =>
        op.OpType is "object.place" or "object.move" or "object.remove";
}
