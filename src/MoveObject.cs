using System.Text.Json;
using System.Text.Json.Serialization;

namespace MegabonkLevels;

/// <summary>
/// Edit op: move an object to a new transform.
/// <see cref="HiddenChildren"/> (empty for plain moves) carries the
/// group-hide descendant capture snapshotted at insert time so undoing a
/// group move back into a placed clone reproduces the original
/// hidden-descendant set.
/// </summary>
public readonly record struct MoveObject
{
    public const string OpType = "object.move";

    /// Validates like the UI: a non-positive scale component has no viable
    /// transform and stages carry none.
    public MoveObject(
        ObjectTarget Target,
        TransformData NewTransform,
        IReadOnlyList<string>? HiddenChildren = null)
    {
        // Only scale is checked; position and rotation accept any value.
        EditOpValidation.RequirePositiveScale(NewTransform.Scale);
        this.Target = Target;
        this.NewTransform = NewTransform;
        // A null capture becomes an empty list, so plain moves and moves without hidden
        // descendants look the same to consumers.
        this.HiddenChildren = HiddenChildren ?? Array.Empty<string>();
    }

    public ObjectTarget Target { get; }
    public TransformData NewTransform { get; }
    public IReadOnlyList<string> HiddenChildren { get; }

    /// <summary>
    /// An empty capture is sent as null and omitted, so plain moves keep the original payload
    /// shape.
    /// </summary>
    public EditOp ToEditOp() => new(
        OpType, Target.Serialize(), JsonSerializer.Serialize(new Payload(
            NewTransform, HiddenChildren.Count > 0 ? HiddenChildren : null), EditOpJson.Options));

    public static MoveObject FromEditOp(EditOp op)
    {
        SetTileHeight.RequireOpType(op, OpType);
        var target = ObjectTarget.Parse(op.Target);
        // A payload without HiddenChildren yields null here, which the constructor turns into an
        // empty list.
        var p = JsonSerializer.Deserialize<Payload>(op.Payload, EditOpJson.Options);
        return new MoveObject(target, p.NewTransform, p.HiddenChildren);
    }

    /// <summary>
    /// <c>HiddenChildren</c> rides as a benign extension: an older mod ignores
    /// it.
    /// </summary>
    private readonly record struct Payload(
        TransformData NewTransform,
        IReadOnlyList<string>? HiddenChildren = null)
    {
        public TransformData NewTransform { get; init; } = NewTransform;
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<string>? HiddenChildren { get; init; } = HiddenChildren;
    }
}
