using Assets.Scripts.Actors.Player;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Decides whether the grind assist should act: a rail close under the player while the rider
/// holds no rail.
/// </summary>
/// <remarks>
/// The assist acts only while the grind gate is in force and Slide is held, and never while a
/// rail is already being ridden. Isolated so the rule can be checked without booting the game.
/// </remarks>
public static class GrindAssist
{
    /// <summary>World units between the player and a rail for the assist to act.</summary>
    public const float CatchRadius = 2f;

    /// <summary>How far above the feet a rail may stand and still be caught.</summary>
    public const float CatchRiseAboveFeet = 1f;

    /// <summary>
    /// Whether the assist should act this tick: not grinding, the gate in force, and Slide held.
    /// </summary>
    public static bool Assists(bool customLevelActive, bool levelOptsIn, bool slideHeld, bool grinding)
    {
        // Grinding is tested first, so the gate and input are not consulted while already on a
        // rail.
        return !grinding
            && GrindGate.UsesGate(customLevelActive, levelOptsIn) && slideHeld;
    }

    /// <summary>Whether a rail standing this far above the feet lies inside the catch band.</summary>
    public static bool WithinBand(float railY, float feetY)
    {
        // Only the rise above the feet is bounded; a rail any distance below passes, leaving the
        // sphere radius as the only limit there.
        return railY - feetY <= CatchRiseAboveFeet;
    }
}
