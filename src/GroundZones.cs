namespace MegabonkLevels;


/// <summary>
/// Holds and resolves per-floor ground zones. A zone names a terrain material and a cell
/// rectangle; later zones take precedence where they overlap. Resolution is pure and
/// separate from spawning.
/// </summary>
public static class GroundZones
{
    // Resolves the terrain material for a grid cell, or null if no zone covers it.
    public static string? MaterialAt(IReadOnlyList<GroundZone>? zones, int x, int z)
    {
        if (zones == null)
        {
            return null;
        }

        // Scanning from the last zone backwards makes later zones win where zones overlap; the
        // first match found is returned.
        for (var i = zones.Count - 1; i >= 0; i--)
        {
            var zone = zones[i];
            // Bounds are inclusive on both ends, so a zone with MinX 2 and MaxX 4 covers cells 2,
            // 3 and 4.
            if (x >= zone.MinX && x <= zone.MaxX && z >= zone.MinZ && z <= zone.MaxZ)
            {
                return zone.Material;
            }
        }

        return null;
    }

    // Validates loaded zones: each names a material and a cell range that is non-empty.
    public static void Validate(IReadOnlyList<GroundZone>? zones)
    {
        if (zones == null)
        {
            return;
        }

        foreach (var zone in zones)
        {
            // Only minimums are checked against zero; a maximum below zero is rejected through the
            // min > max test.
            if (string.IsNullOrWhiteSpace(zone.Material)
                || zone.MinX < 0 || zone.MinZ < 0
                || zone.MinX > zone.MaxX || zone.MinZ > zone.MaxZ)
            {
                // The first bad zone stops validation, so later zones are not checked.
                throw new ArgumentException(
                    "Each ground zone names a material and a cell range with 0 <= min <= max on both axes.");
            }
        }
    }
}
