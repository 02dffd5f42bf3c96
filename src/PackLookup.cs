namespace MegabonkLevels;

/// <summary>
/// Result and prefab tied together. A missing bundle, a file left behind by an older
/// build of the pack, and an unknown class cannot come out in any other combination,
/// so resolving is one pattern match rather than three calls that must stay in step.
/// </summary>
public readonly record struct PackLookup<T>(PackResolution Result, T? Prefab) where T : class;
