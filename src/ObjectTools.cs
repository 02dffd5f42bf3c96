using System;
using System.Collections.Generic;
using System.Linq;
namespace MegabonkLevels;

/// <summary>Pure maths for scene objects. Plain tuples rather than UnityEngine's
/// structs, so it runs — and is tested — without Unity.</summary>
public static class ObjectTools
{
    private const float QuarterTurn = 90f;
    private const int GridDivisions = 4;
    private const float GimbalLimit = 0.99999f;
    private const float PositionTolerance = 0.01f;

    /// <summary>Half a tile up from a surface is still on it, so lifting upstairs
    /// still moves a stacked crate.</summary>
    private const float FloatingLift = 2f;

    /// <summary>How close the dragged point must come to surface to snap onto it.</summary>
    public const float SnapDistance = 1.5f;

    /// <summary>How high the stepped region rises, in world units per pixel of mouse
    /// travel — a constant sensitivity, with no screen or camera geometry involved.
    /// Four pixels per step was far too fast to land or confirm anywhere.</summary>
    private const float UnitsPerPixel = 0.05f;

    /// <summary>A press shorter than this reads as a click.</summary>
    private const float DragHoldSeconds = 0.2f;

    /// <summary>Padding around the placed object when fitting the grid, so it leaves visible ground.</summary>
    private const float FootprintClearance = 1.1f;

    /// <summary>Floors the ring so even a point-sized renderer gets a targetable disc.</summary>
    private const float MinRingRadius = 0.5f;

    /// <summary>World objects are the room's GameObjects, addressed by a
    /// per-room transform path.</summary>
    public static bool IsPickableGenId(string genId) =>
        genId.StartsWith("object:", StringComparison.Ordinal);

    /// <summary>Only enabled, non-particle, non-icon renderers count as the object's model.</summary>
    public static bool IsModelRenderer(string rendererName, bool enabled, bool isParticle) =>
        enabled && !isParticle && rendererName != "MinimapIcon";

    /// <summary>Renderer bounds pass under the floor; offline room assets can also disable game sizing scripts.</summary>
    public static float RingBaseY(float boundsMinY, float? surfaceY) =>
        MathF.Max(boundsMinY, surfaceY ?? boundsMinY);

    /// <summary>A floor the ray under the object found near its origin becomes the base,
    /// judged against the *origin* (pivot), not bounds.minY; far below origin is a pit.
    /// The base is also never above the actual bounds floor, so the ring sits on the
    /// object's lowest point when bounds extend below the found floor (otherwise it
    /// floats on small terrain deviations). Without a found floor the surface decides.</summary>
    public static float RingBaseY(float? groundY, float boundsMinY, float originY, float? surfaceY)
    {
        // The lower of bounds floor and pivot is the object's real bottom; the found ground is
        // never allowed above it.
        var actualFloor = MathF.Min(boundsMinY, originY);
        if (groundY.HasValue)
        {
            // A floor at most two units above the pivot still counts as support; anything higher
            // is treated as not under the object.
            if (groundY.Value - originY <= FloatingLift)
            {
                return MathF.Min(groundY.Value, actualFloor);
            }

            return actualFloor;
        }

        // With no ground hit, the surface height only ever raises the base to it, never lowers it
        // below bounds.
        return RingBaseY(boundsMinY, surfaceY);
    }

    /// <summary>The support floor nearest the object's origin decides how far above
    /// it the tile is; ties favour the first hit, so pass them in wall order.</summary>
    public static float? SupportY(float[] hitYs, float originY)
    {
        if (hitYs.Length == 0)
        {
            return null;
        }

        // The first hit seeds the search, and the strict less-than keeps the earlier hit on a tie.
        var bestY = hitYs[0];
        var bestDistance = MathF.Abs(bestY - originY);
        for (var i = 1; i < hitYs.Length; i++)
        {
            var distance = MathF.Abs(hitYs[i] - originY);
            if (distance < bestDistance)
            {
                bestY = hitYs[i];
                bestDistance = distance;
            }
        }
        return bestY;
    }

    /// <summary>Half-diagonal of the horizontal extent, padded: e.g. a 4×3 box gives
    /// sqrt((4/2)²+(3/2)²) = 2.5, ×1.1 = 2.75, so the ring opens past every corner.</summary>
    public static float RingRadius(float extentX, float extentZ) =>
        MathF.Max(MinRingRadius, MathF.Sqrt(extentX * extentX + extentZ * extentZ) * FootprintClearance);

    /// <summary>A closed loop at a constant height, so it stays level over a slope instead of
    /// lying on it like a floor decal.</summary>
    public static IReadOnlyList<Vector3Data> Ring(float centreX, float y, float centreZ, float radius, int segments)
    {
        var points = new Vector3Data[segments];
        for (var i = 0; i < segments; i++)
        {
            // Even spacing from angle zero; the last point stops one step short of a full turn, so
            // a closed loop must join it back to the first.
            var angle = (MathF.PI * 2f) * i / segments;
            points[i] = new Vector3Data(
                centreX + radius * MathF.Cos(angle),
                y,
                centreZ + radius * MathF.Sin(angle));
        }
        return points;
    }

    /// <summary>The tile stays on the grid; only the region lifts. A low lift keeps
    /// the tile where the player dropped it (landing spots go on top of blocks). A high
    /// uncorrected lift starts at the mouse-plane height instead of jumping back down.</summary>
    public static float DragY(
        float tileSurfaceY,
        float lift,
        float floatingY,
        IReadOnlyList<float> nearbySurfaceYs) =>
        IsFloating(lift) ? SnapY(floatingY, [.. nearbySurfaceYs, tileSurfaceY]) : tileSurfaceY + lift;

    /// <summary>The nearest surface within reach takes a small share of the remaining
    /// distance by the time the point is definitely on it, while a miss passes through
    /// untouched. The share is squared so the pull is weak from a distance and only
    /// arrives up close. Without this the stepped plane slices through ground and
    /// furniture that a point snap never touches.</summary>
    public static float SnapY(float y, IReadOnlyList<float> surfaceYs)
    {
        var bestSurface = float.NaN;
        // Starting at SnapDistance means only surfaces strictly closer than 1.5 can win.
        var bestDistance = SnapDistance;
        for (var i = 0; i < surfaceYs.Count; i++)
        {
            var distance = MathF.Abs(surfaceYs[i] - y);
            if (distance < bestDistance)
            {
                bestSurface = surfaceYs[i];
                bestDistance = distance;
            }
        }

        if (float.IsNaN(bestSurface))
        {
            return y;
        }

        // Worked example: a surface 0.75 away gives share 0.5, squared to 0.25, so y moves a
        // quarter of the gap; at 1.5 or more it does not move at all.
        var share = 1f - (bestDistance / SnapDistance);
        return y + ((bestSurface - y) * share * share);
    }

    /// <summary>How far a drag has to go before the lift stops corresponding to the
    /// tile, regardless of how tall the surface it lifts from is — stacked goods are
    /// further apart than half a tile, and measuring against that would near floating.</summary>
    public static bool IsFloating(float lift) => lift > FloatingLift;

    /// <summary>Where the pointer's ray crosses a horizontal plane. Null when the ray
    /// is (nearly) parallel with it or the plane is behind the origin. This plane is
    /// levitated, so tiles can be dropped beside the player, where a level one parallels.</summary>
    public static (float X, float Z)? RayPlaneXZ(Vector3Data origin, Vector3Data direction, float planeY)
    {
        // A near-horizontal ray would divide by almost zero and land arbitrarily far away.
        if (MathF.Abs(direction.Y) < 1e-6f)
        {
            return null;
        }

        var distance = (planeY - origin.Y) / direction.Y;
        // A negative distance means the plane lies behind the ray origin.
        if (distance < 0f)
        {
            return null;
        }

        return (origin.X + (distance * direction.X), origin.Z + (distance * direction.Z));
    }

    /// <summary>Mouse travel up is height up, independent of the camera angle.</summary>
    public static float RaiseBy(float y, float mouseDeltaPixels) =>
        y + (mouseDeltaPixels * UnitsPerPixel);

    /// <summary>Everything here is relative to the cell centre, so only one cell's
    /// surfaces are ever needed. Snapping happens after the lift, so a lifted tile
    /// meets neighbouring roofs instead of passing through them — which it does
    /// whenever the region's new height falls below a roof.</summary>
    public static Vector3Data PositionAt(
        int x, int z, TileState state, int width, int depth, float spacing, float tileHeight, float pointX, float pointZ)
    {
        var (centreX, centreZ) = PositionReadout.CellCentre(x, z, width, depth, spacing);
        var halfSpacing = spacing / 2f;
        // Clamping to half a cell keeps the point inside this cell, so only its own surface is
        // sampled.
        var offsetX = System.Math.Clamp(pointX - centreX, -halfSpacing, halfSpacing);
        var offsetZ = System.Math.Clamp(pointZ - centreZ, -halfSpacing, halfSpacing);
        return new Vector3Data(centreX + offsetX, SurfaceY(state, offsetX, offsetZ, spacing, tileHeight), centreZ + offsetZ);
    }

    /// <summary>Ramps rise towards their uphill edge; level tiles ignore the offsets.</summary>
    public static float SurfaceY(TileState state, float offsetX, float offsetZ, float spacing, float tileHeight)
    {
        var baseHeight = state.Height * tileHeight;
        if (state.Slope == SlopeDirection.None)
        {
            return baseHeight;
        }

        var (uphillX, uphillZ) = TilePlacement.UphillVector(state.Slope);
        // At the cell centre a ramp sits half a tile up; at the uphill edge, offset along the
        // uphill vector of spacing/2, it reaches a full tile above baseHeight.
        return baseHeight + (tileHeight * (0.5f + ((offsetX * uphillX) + (offsetZ * uphillZ)) / spacing));
    }

    /// <summary>The tile's own grid, shown while dragging. Vertices take the same
    /// lifted heights as the drag cursor, so the grid marks where the tile gets
    /// set down rather than where it sat before.</summary>
    public static IReadOnlyList<Vector3Data> GridLines(
        int x, int z, TileState state, int width, int depth, float spacing, float tileHeight, float lift)
    {
        var (centreX, centreZ) = PositionReadout.CellCentre(x, z, width, depth, spacing);
        Vector3Data At(float offsetX, float offsetZ) => new(
            centreX + offsetX,
            SurfaceY(state, offsetX, offsetZ, spacing, tileHeight) + lift,
            centreZ + offsetZ);

        var halfSpacing = spacing / 2f;
        var divisionSpacing = spacing / GridDivisions;
        var points = new List<Vector3Data>();
        for (var i = 0; i <= GridDivisions; i++)
        {
            var edge = -halfSpacing + (i * divisionSpacing);
            // Alternating the end each line starts from makes one continuous zig-zag path instead
            // of separate segments.
            points.Add(At(edge, i % 2 == 0 ? -halfSpacing : halfSpacing));
            points.Add(At(edge, i % 2 == 0 ? halfSpacing : -halfSpacing));
        }
        for (var i = GridDivisions; i >= 0; i--)
        {
            var edge = -halfSpacing + (i * divisionSpacing);
            // Counting the second pass downward continues the path from the corner where the first
            // pass ended.
            var end = GridDivisions - i;
            points.Add(At(end % 2 == 0 ? halfSpacing : -halfSpacing, edge));
            points.Add(At(end % 2 == 0 ? -halfSpacing : halfSpacing, edge));
        }
        return points;
    }

    /// <summary>Same kind within float tolerance — `PositionTolerance`, shared with
    /// `HasMoved` — rather than exact bits, lands a copy stacked on another never
    /// duplicated by a save round-trip — a tiny nudge dragged on still overlaps, one
    /// a whole item or so away (a few 10ths) doesn't, and, unlike overlapping x/z
    /// boxes, a target above or beside the thing being copied is free.</summary>
    public static bool IsStacked(string prefabName, Vector3Data position, IEnumerable<(string PrefabName, Vector3Data Position)> others)
    {
        return others.Any(o => o.PrefabName == prefabName && !HasMoved(o.Position, position));
    }

    /// <summary>A press only becomes a drag once it has been held this long.</summary>
    public static bool DragStarted(float heldSeconds) => heldSeconds >= DragHoldSeconds;

    /// <summary>Small moves are discarded when the object is deselected, so brushing
    /// a plot off the table doesn't write a move op.</summary>
    public static bool HasMoved(Vector3Data from, Vector3Data to) =>
        MathF.Abs(from.X - to.X) > PositionTolerance
        || MathF.Abs(from.Y - to.Y) > PositionTolerance
        || MathF.Abs(from.Z - to.Z) > PositionTolerance;

    /// <summary>Objects are flat, so this is level-height's counterpart to the tile
    /// rotation: the quarter turn nearest to facing the player.</summary>
    public static float FacingYaw(float cameraYaw) =>
        NormalizeAngle(MathF.Round((cameraYaw + 180f) / QuarterTurn) * QuarterTurn);

    /// <summary>Place's rotation is the prefab's own while the yaw is replaced by the
    /// camera's quarter turn, and only the yaw ever changes afterwards. When the
    /// active level's crossings have proportions they belong to the layers and are
    /// baked into the scale, so the data never overrides them.</summary>
    public static EditOp Place(CatalogId catalogId, Vector3Data position, Vector3Data prefabRotation, Vector3Data scale, float cameraYaw, IReadOnlyList<ObjectAttachmentSpec>? attachments = null)
    {
        // Only the yaw is overwritten; pitch and roll are the prefab's own.
        prefabRotation = prefabRotation with { Y = FacingYaw(cameraYaw) };
        return PlaceWithRotation(catalogId, position, prefabRotation, scale, attachments);
    }

    public static EditOp PlaceWithRotation(CatalogId catalogId, Vector3Data position, Vector3Data rotation, Vector3Data scale, IReadOnlyList<ObjectAttachmentSpec>? attachments = null) =>
        new PlaceObject(catalogId.Serialize(), position, rotation, scale, false, attachments).ToEditOp();

    /// <summary>The ops keep the whole transform, but only the position is replaced
    /// from `current`: its rotation and scale are kept as they are.</summary>
    public static EditOp Move(ObjectTarget target, TransformData current, Vector3Data position) =>
        new MoveObject(target, current with { Position = position }).ToEditOp();

    /// <summary>Unlike Fly's forward/up, no object axis is its own when the euler
    /// angles compose in yaw, pitch, roll order: a local pitch stops being pitch once
    /// the yaw has spun, and the roll that used to be z has rolled onto x too. So the
    /// rotation is composed in world space and re-decomposed, which makes an axis keep
    /// meaning the same thing however the prop is yawed. Decomposing the product is
    /// what lets the result pick up a pitch and a roll the prop never had.</summary>
    public static EditOp Rotate(ObjectTarget target, TransformData current, RotationAxis axis, bool positive) =>
        new MoveObject(target, current with { Rotation = StepRotation(current.Rotation, axis, positive) }).ToEditOp();

    public static Vector3Data StepRotation(Vector3Data euler, RotationAxis axis, bool positive)
    {
        // Yaw is the outermost factor of Ry·Rx·Rz, so it adds directly; the other axes need the
        // world-space composition.
        var degrees = positive ? QuarterTurn : -QuarterTurn;
        if (axis == RotationAxis.Yaw)
        {
            return euler with { Y = NormalizeAngle(euler.Y + degrees) };
        }
        return WorldStep(euler, axis, degrees);
    }

    /// <summary>The decomposition below covers all of SO3 everywhere but straight up
    /// and down, where the product's yaw and roll are only the difference of two
    /// angles. Falling back to yaw or roll by which the step edits first only ever
    /// hits the pitch axis, so a spin about the others still matches it.</summary>
    private static Vector3Data WorldStep(Vector3Data euler, RotationAxis axis, float degrees)
    {
        var u = Multiply(AxisMatrix(axis, degrees), EulerMatrix(euler));
        // For Ry·Rx·Rz, element [1,2] is -sin(pitch), giving pitch without any yaw or roll
        // involved.
        var pitchSin = -u[1, 2];
        // Near ±90° pitch the yaw and roll atan2 arguments go to zero and stop being reliable.
        if (MathF.Abs(pitchSin) < GimbalLimit)
        {
            return Snap(RadToDeg(MathF.Asin(pitchSin)), RadToDeg(MathF.Atan2(u[0, 2], u[2, 2])), RadToDeg(MathF.Atan2(u[1, 0], u[1, 1])));
        }
        // At the gimbal pole roll is pinned to zero and all the remaining turn is carried by yaw.
        return Snap(pitchSin > 0 ? 90 : -90, RadToDeg(MathF.Atan2(-u[2, 0], u[0, 0])), 0);
    }

    /// <summary>R = Ry·Rx·Rz — Unity applies local forward, then local right, then
    /// local up — with the matrix written out instead of built from axis angles, whose
    /// signs are easy to get backwards.</summary>
    private static float[,] EulerMatrix(Vector3Data euler) =>
        Multiply(Multiply(AxisMatrix(RotationAxis.Yaw, euler.Y), AxisMatrix(RotationAxis.Pitch, euler.X)), AxisMatrix(RotationAxis.Roll, euler.Z));

    /// <summary>What this editor offers are conjugates of Unity rotations by quarter
    /// turns, all of which are signed permutation matrices, so the sine and cosine are
    /// exactly 0, ±1 and the decomposition recovers them to the bit.</summary>
    private static float[,] AxisMatrix(RotationAxis axis, float degrees)
    {
        var radians = degrees * MathF.PI / 180f;
        var sin = MathF.Sin(radians);
        var cos = MathF.Cos(radians);
        return axis switch
        {
            RotationAxis.Pitch => new float[,] { { 1, 0, 0 }, { 0, cos, -sin }, { 0, sin, cos } },
            RotationAxis.Yaw => new float[,] { { cos, 0, sin }, { 0, 1, 0 }, { -sin, 0, cos } },
            _ => new float[,] { { cos, -sin, 0 }, { sin, cos, 0 }, { 0, 0, 1 } },
        };
    }

    private static float[,] Multiply(float[,] a, float[,] b)
    {
        var product = new float[3, 3];
        for (var row = 0; row < 3; row++)
        {
            for (var col = 0; col < 3; col++)
            {
                product[row, col] = (a[row, 0] * b[0, col]) + (a[row, 1] * b[1, col]) + (a[row, 2] * b[2, col]);
            }
        }
        return product;
    }

    private static float RadToDeg(float radians) => radians * 180f / MathF.PI;

    /// <summary>Steps like 105.00001 are the arithmetic's doing, not the player's, and
    /// without this the euler would drift by a fraction any number of times round.</summary>
    private static Vector3Data Snap(float x, float y, float z) => new(
        NormalizeAngle(MathF.Round(x, 3)), NormalizeAngle(MathF.Round(y, 3)), NormalizeAngle(MathF.Round(z, 3)));

    /// <summary>+0f folds the one wrap that lands on -0f into 0, so the same heading
    /// reached by stepping down always normalizes to the bit like the step up does.</summary>
    private static float NormalizeAngle(float angle)
    {
        var wrapped = angle % 360f;
        // The % operator keeps the sign of the dividend, so negative results are shifted up by
        // 360.
        return wrapped < 0 ? wrapped + 360f : wrapped + 0f;
    }

    public static EditOp Remove(ObjectTarget target) => new RemoveObject(target).ToEditOp();
}
