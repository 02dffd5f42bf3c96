using System;
using System.Linq;
using System.Text.Json.Nodes;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MegabonkLevels;

/// <summary>
/// Presses the death screen's confirm button and the run summary's Restart
/// button on the tester's behalf, refusing - naming why - whenever the button
/// is not open on screen to press.
/// </summary>
public static class DeathScreenPress
{
    private static ModLogger _logger;

    public static void Install(ModLogger logger) => _logger = logger;

    // Confirm - the death screen's Confirm, while the stats window is not
    // showing.
    public static JsonObject PressConfirm()
    {
        var screen = ActiveDeathScreen();
        var button = screen?.b_continue == null ? null : screen.b_continue.GetComponent<Button>();
        // False when no screen is found; Press then refuses with the missing screen first, since
        // the gate checks that before the window.
        var windowShowing = screen != null && !StatsShowing(screen);
        return Press("confirm", screen, windowShowing, button);
    }

    // Restart - restart the run from the run summary, which sits on top of the
    // death screen it was opened from.
    public static JsonObject PressSummaryRestart()
    {
        var screen = ActiveDeathScreen();
        var button = screen?.restartBtn == null ? null : screen.restartBtn.GetComponent<Button>();
        // The summary's Restart counts as showing only while the stats window is active, the
        // opposite of Confirm.
        return Press("summary-restart", screen, screen != null && StatsShowing(screen), button);
    }

    private static bool StatsShowing(DeathScreen screen) =>
        screen.statsWindow != null && screen.statsWindow.activeInHierarchy;

    // The active death screen: the first object of the type that is active in
    // the hierarchy.
    private static DeathScreen ActiveDeathScreen()
    {
        // FindObjectsOfTypeAll also returns inactive objects, so each result is checked for
        // activeInHierarchy below.
        var found = Resources.FindObjectsOfTypeAll(Il2CppType.From(typeof(DeathScreen)));
        foreach (var raw in found)
        {
            // TryCast yields null for an object that is not a DeathScreen, and the loop moves on.
            var screen = raw?.TryCast<DeathScreen>();
            if (screen != null && screen.gameObject.activeInHierarchy)
            {
                return screen;
            }
        }
        return null;
    }

    private static JsonObject Press(
        string press,
        DeathScreen screen,
        bool windowShowing,
        Button button)
    {
        // The decision lives in DeathScreenPressGate, so a refusal's wording
        // here is the gate's.
        var refusal = DeathScreenPressGate.Refusal(
            press,
            screen != null,
            windowShowing,
            button != null && button.gameObject.activeInHierarchy,
            button != null && button.interactable);
        if (refusal != null)
        {
            _logger.Msg($"DeathScreenPress: {press} refused: {refusal}.");
            // A refusal is thrown, not returned, so the caller receives the gate's wording as the
            // exception message.
            throw new InvalidOperationException(refusal);
        }

        // Name and label are read before the click, because the handler may change or close the
        // screen.
        var name = button.gameObject.name;
        var label = string.Join(
            " ",
            button.GetComponentsInChildren<TextMeshProUGUI>(false)
                .Select(t => t.text));
        button.onClick.Invoke();
        _logger.Msg($"DeathScreenPress: {press} pressed '{name}' (label '{label}').");
        return new JsonObject
        {
            ["screenWasOpen"] = true,
            ["button"] = name,
            ["label"] = label,
        };
    }
}
