using System.Collections.Generic;

namespace MegabonkLevels;

// Chooses the object under the cursor from the hits of a ray.
public readonly record struct RayHit(
    float Distance,
    bool IsTrigger,
    bool ResolvesToObject,
    bool HitsModelBounds = false);

public static class ObjectPicker
{
    /// <summary>Nearest object mesh, allowing traversal of a containing pooling trigger volume.</summary>
    public static int NearestHit(IReadOnlyList<RayHit> hits)
    {
        var order = new List<int>(hits.Count);
        for (var i = 0; i < hits.Count; i++)
        {
            order.Add(i);
        }
        // Sorting a list of indices leaves the caller's list as it is, so the returned index
        // points into the original hits.
        order.Sort((a, b) => hits[a].Distance.CompareTo(hits[b].Distance));

        foreach (var index in order)
        {
            var hit = hits[index];
            if (hit.ResolvesToObject && (!hit.IsTrigger || hit.HitsModelBounds)) return index;
            // A solid surface that resolves to no object ends the search.
            if (!hit.IsTrigger && !hit.ResolvesToObject) return -1;
        }
        return -1;
    }

    /// <summary>
    /// Index of the nearest position on the XZ plane within maxDistance of the given point, or -1.
    /// </summary>
    public static int NearestIndex(IReadOnlyList<(float X, float Z)> positions, float x, float z, float maxDistance)
    {
        var found = -1;
        // Compared squared to avoid a square root. The test is <=, so among equal distances the
        // last one wins. A maxDistance of 0 matches exact points only.
        var best = maxDistance * maxDistance;
        for (var i = 0; i < positions.Count; i++)
        {
            var dx = positions[i].X - x;
            var dz = positions[i].Z - z;
            var distance = dx * dx + dz * dz;
            if (distance <= best) { found = i; best = distance; }
        }
        return found;
    }
}
