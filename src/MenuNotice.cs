using TMPro;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Transient status line on the main menu, for feedback that has no run (and so no HUD) to
/// carry it. A standalone Canvas so it shows on either menu page.
/// </summary>
public static class MenuNotice
{
    private const float Seconds = 4f;
    private const float Width = 1400f;
    private const float Height = 70f;
    private const float FontSize = 30f;
    private const float TopOffset = 60f;

    private static GameObject _root = null!;
    private static TextMeshProUGUI _label = null!;
    private static float _expiry;

    public static void Show(string text)
    {
        // The canvas is built lazily on first use, so a notice that is never shown costs nothing.
        if (_root == null)
            Build();
        _label.text = text;
        _root.SetActive(true);
        // Each call restarts the four-second window, so a newer message replaces the old one with
        // a full duration.
        _expiry = Time.unscaledTime + Seconds;
    }

    /// <summary>Hides the notice once its time is up; uses unscaled time so it still expires while the game is paused.</summary>
    public static void Tick()
    {
        // Tick must run every frame for expiry to happen; without it a shown notice stays up.
        if (_root != null && _root.activeSelf && Time.unscaledTime >= _expiry)
            _root.SetActive(false);
    }

    private static void Build()
    {
        _root = EditorUi.NewCanvas("MenuNotice");
        var panel = EditorUi.Bordered("Panel", _root.transform, EditorUi.PanelBorder, EditorUi.Gray(0.08f, 0.95f)).Item1;
        // Anchored and pivoted at top centre, so the panel hangs TopOffset below the screen's top
        // edge at any resolution.
        panel.anchorMin = new Vector2(0.5f, 1f);
        panel.anchorMax = new Vector2(0.5f, 1f);
        panel.pivot = new Vector2(0.5f, 1f);
        panel.anchoredPosition = new Vector2(0f, -TopOffset);
        panel.sizeDelta = new Vector2(Width, Height);

        var text = EditorUi.NewRect("Text", panel);
        // Stretches the text rect over the whole panel with zero margins, so centring uses the
        // panel's full width.
        text.anchorMin = Vector2.zero;
        text.anchorMax = Vector2.one;
        text.offsetMin = Vector2.zero;
        text.offsetMax = Vector2.zero;
        _label = EditorUi.NewLabel(
            text,
            PositionLabel.FindFontAsset("RobotoMono"),
            TextAlignmentOptions.Center,
            FontSize
        );
    }
}
