using System.Collections.Generic;
using UnityEngine;

namespace MegabonkLevels;

// Shows and hides the game's HUD by setting its canvas group's alpha,
// restoring the saved alpha when shown again.
public static class HudControl
{
    static readonly HudVisibility Visibility = new();
    /// <summary>
    /// Keyed by Unity instance id, so each follow bar keeps its own saved alpha across hide and
    /// show.
    /// </summary>
    static readonly Dictionary<int, HudVisibility> FollowBars = new();

    public static void Set(bool visible, ModLogger logger)
    {
        var group = UiManager.Instance?.hudGroup;
        // Unity's overloaded equality treats destroyed objects as null here too, so a torn-down
        // HUD is also skipped.
        if (group == null)
        {
            logger.Warning("DevHarness: hud ignored, no HUD group in the scene.");
            return;
        }
        if (visible)
        {
            // A show without a prior hide leaves the alpha as it is, rather than forcing it to a
            // value.
            if (Visibility.Show() is { } saved) group.alpha = saved;
        }
        else
        {
            // Repeated hides keep the first saved alpha, so a second hide cannot save 0 and lose
            // the real value.
            group.alpha = Visibility.Hide(group.alpha);
        }
        SetFollowBars(visible);
        logger.Msg($"DevHarness: hud {(visible ? "shown" : "hidden")}.");
    }

    // Health bars that follow their owner have canvas groups of their own, so
    // the HUD group does not cover them; each gets the same saved-alpha
    // treatment as the HUD.
    static void SetFollowBars(bool visible)
    {
        // FindObjectsOfTypeAll also returns inactive and non-scene objects, hence the
        // active-in-hierarchy filter below.
        foreach (var bar in Resources.FindObjectsOfTypeAll<HealthUI>())
        {
            // Bars inactive at hide time are skipped and keep no saved state, so a later show
            // leaves them untouched.
            if (!bar.followPlayer || bar.canvasGroup == null || !bar.gameObject.activeInHierarchy) continue;
            var id = bar.GetInstanceID();
            if (!FollowBars.TryGetValue(id, out var state)) state = FollowBars[id] = new HudVisibility();
            if (visible)
            {
                if (state.Show() is { } saved) bar.canvasGroup.alpha = saved;
            }
            else
            {
                bar.canvasGroup.alpha = state.Hide(bar.canvasGroup.alpha);
            }
        }
    }
}
