namespace MegabonkLevels;

/// <summary>
/// Edit op: remove an object from the staged set.
/// </summary>
public readonly record struct RemoveObject(ObjectTarget Target)
{
    public const string OpType = "object.remove";

    /// <summary>
    /// Removal needs nothing beyond the target, so the payload is always an empty JSON object.
    /// </summary>
    public EditOp ToEditOp() => new(OpType, Target.Serialize(), "{}");

    public static RemoveObject FromEditOp(EditOp op)
    {
        // The payload is never read, so any payload content is accepted on load.
        SetTileHeight.RequireOpType(op, OpType);
        return new RemoveObject(ObjectTarget.Parse(op.Target));
    }
}
