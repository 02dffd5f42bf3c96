namespace MegabonkLevels;

/// <summary>
/// Decides whether a grind may start.
/// </summary>
/// <remarks>
/// The gate is in force only while a custom level is loaded and the level opts in; then a grind
/// may start only while Slide is held. Isolated from the patches so the rule runs without
/// booting the game.
/// </remarks>
public static class GrindGate
{
    /// <summary>
    /// Name of the input action the gate reads.
    /// </summary>
    public const string SlideAction = "Slide";

    /// <summary>
    /// Whether the slide read resolves to held when the action is missing or the read fails.
    /// True, so a read that cannot tell never keeps a rider off the rail. The failure stays in
    /// the log so the binding still gets fixed.
    /// </summary>
    public const bool SlideHeldWhenReadFails = true;

    /// <summary>
    /// Whether the gate is in force this instant: a custom level is loaded and the level
    /// raised its hand.
    /// </summary>
    public static bool UsesGate(bool customLevelActive, bool levelOptsIn)
    {
        // Both must hold; outside custom levels vanilla grinding is untouched.
        return customLevelActive && levelOptsIn;
    }

    /// <summary>
    /// Whether a grind may start this instant: the gate is not in force, or Slide is held.
    /// </summary>
    public static bool AllowsGrind(bool customLevelActive, bool levelOptsIn, bool slideHeld)
    {
        // Allowed whenever the gate is off, so the Slide read matters only inside an opted-in
        // custom level.
        return !UsesGate(customLevelActive, levelOptsIn) || slideHeld;
    }
}
