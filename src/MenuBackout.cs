using Assets.Scripts.Managers;
using HarmonyLib;
using UnityEngine.SceneManagement;

namespace MegabonkLevels;

/// <summary>
/// Back-out rules for the map-select screen, kept as pure functions over
/// captured values so they can be tested without a window open.
/// </summary>
public static class MenuBackout
{
    /// <summary>
    /// Whether a staged custom start should be cancelled: when it is held or
    /// restricted, unless the menu is moving on to the maps.
    /// </summary>
    public static bool ShouldCancel(bool held, bool restricted, bool movingToMaps)
        => (held || restricted) && !movingToMaps;
}
