namespace MegabonkLevels;

/// <summary>
/// Azonossági rekord: név + pozíció (XYZ) + forgatás (quaternion) + méret (XYZ).
/// A hash-számítás egyetlen bemenete ez.
/// </summary>
public readonly record struct SpawnRecord(
    string Name,
    float X,
    float Y,
    float Z,
    float QX,
    float QY,
    float QZ,
    float QW,
    float SX,
    float SY,
    float SZ);
