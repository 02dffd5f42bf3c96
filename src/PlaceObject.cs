using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MegabonkLevels;

/// <summary>
/// Edit op: place a (possibly new) catalog object at a transform. <c>Hidden</c> marks the
/// placed object as hidden and <c>PlacementId</c> is an optional stable, non-negative id for
/// the placement.
/// The op carries an empty target; the catalog identity lives in the payload.
/// </summary>
public readonly record struct PlaceObject
{
    public const string OpType = "object.place";

    /// Validates like the UI: a blank catalog id or a non-positive scale
    /// component could not be a usable catalog id or a visible, valid-size
    /// placed object.
    public PlaceObject(
        string CatalogId,
        Vector3Data Position,
        Vector3Data Rotation,
        Vector3Data Scale,
        bool Hidden = false,
        IReadOnlyList<ObjectAttachmentSpec>? Attachments = null,
        int? PlacementId = null)
    {
        EditOpValidation.RequireNonBlankCatalogId(CatalogId);
        EditOpValidation.RequirePositiveScale(Scale);
        this.CatalogId = CatalogId;
        this.Position = Position;
        this.Rotation = Rotation;
        this.Scale = Scale;
        this.Hidden = Hidden;

        // Copies the caller's list so later changes to it cannot alter this op; a null list
        // becomes empty, so Attachments is never null.
        var attachments = new List<ObjectAttachmentSpec>(Attachments ?? Array.Empty<ObjectAttachmentSpec>());
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var attachment in attachments)
        {
            // Reconstructing through the record constructor reruns the same
            // catalog/path/name validation without duplicating those rules here.
            _ = new ObjectAttachmentSpec(
                attachment.Name,
                attachment.CatalogId,
                attachment.LocalTransform,
                attachment.Hidden);
            // Names compare ordinally, so "Arm" and "arm" count as distinct; the first repeated
            // name throws, and an empty list passes.
            if (!names.Add(attachment.Name))
            {
                throw new ArgumentException("Attachment names must be unique.", nameof(Attachments));
            }
        }
        this.Attachments = attachments.AsReadOnly();

        // A null placement id is allowed and round-trips as absent; only a supplied id must be
        // zero or greater.
        if (PlacementId is { } id)
        {
            EditOpValidation.RequireNonNegative(id, nameof(PlacementId));
        }
        this.PlacementId = PlacementId;
    }

    public string CatalogId { get; }
    public Vector3Data Position { get; }
    public Vector3Data Rotation { get; }
    public Vector3Data Scale { get; }
    public bool Hidden { get; }
    public IReadOnlyList<ObjectAttachmentSpec> Attachments { get; }
    public int? PlacementId { get; }

    /// <summary>
    /// An empty attachment list is written as null so the WhenWritingNull rule drops the field,
    /// keeping attachment-free payloads identical to those written before the field existed.
    /// </summary>
    public EditOp ToEditOp() => new(
        OpType, "", JsonSerializer.Serialize(new Payload(
            CatalogId, Position, Rotation, Scale, Hidden,
            Attachments.Count > 0 ? Attachments : null, PlacementId), EditOpJson.Options));

    /// Attachments compare element-wise rather than by list reference.
    public bool Equals(PlaceObject other) =>
        CatalogId == other.CatalogId
        && Position == other.Position
        && Rotation == other.Rotation
        && Scale == other.Scale
        && Hidden == other.Hidden
        && PlacementId == other.PlacementId
        && (Attachments ?? Array.Empty<ObjectAttachmentSpec>()).SequenceEqual(
            other.Attachments ?? Array.Empty<ObjectAttachmentSpec>());

    /// <summary>
    /// Mirrors Equals: attachments are hashed one by one, so ops with equal attachment sequences
    /// hash alike even when their lists are different instances.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(CatalogId);
        hash.Add(Position);
        hash.Add(Rotation);
        hash.Add(Scale);
        hash.Add(Hidden);
        hash.Add(PlacementId);
        foreach (var attachment in Attachments ?? Array.Empty<ObjectAttachmentSpec>())
        {
            hash.Add(attachment);
        }
        return hash.ToHashCode();
    }

    public static PlaceObject FromEditOp(EditOp op)
    {
        SetTileHeight.RequireOpType(op, OpType);
        // Rebuilding through the public constructor reruns every check, so a hand-edited or
        // corrupt ops file fails here instead of producing an invalid op.
        var p = JsonSerializer.Deserialize<Payload>(op.Payload, EditOpJson.Options);
        return new PlaceObject(
            p.CatalogId, p.Position, p.Rotation, p.Scale, p.Hidden, p.Attachments, p.PlacementId);
    }

    /// Benign ops-file extension fields: an older mod ignores them, and default-valued payloads
    /// serialize byte-identically to before.
    private readonly record struct Payload(
        string CatalogId,
        Vector3Data Position,
        Vector3Data Rotation,
        Vector3Data Scale,
        bool Hidden = false,
        IReadOnlyList<ObjectAttachmentSpec>? Attachments = null,
        int? PlacementId = null)
    {
        public string CatalogId { get; init; } = CatalogId;
        public Vector3Data Position { get; init; } = Position;
        public Vector3Data Rotation { get; init; } = Rotation;
        public Vector3Data Scale { get; init; } = Scale;
        /// <summary>
        /// Hidden is left out when false and PlacementId and Attachments when null, so a default
        /// placement serializes with only catalog id and the three vectors.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool Hidden { get; init; } = Hidden;
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<ObjectAttachmentSpec>? Attachments { get; init; } = Attachments;
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? PlacementId { get; init; } = PlacementId;
    }
}
