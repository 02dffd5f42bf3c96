namespace MegabonkLevels;

/// <summary>One rectangle in the game's overlay coordinate space - the same coordinates
/// IMGUI reports and <c>GUI.DrawTexture</c> receives, with the origin at the top left.
/// Consumers depend only on name and rectangle.</summary>
public readonly record struct UiWidget(string Name, float X, float Y, float Width, float Height,
    bool Enabled = true)
{
    /// <summary>
    /// Halves the extents, so a widget at (10, 20) sized 40 by 30 has its centre at (30, 35).
    /// </summary>
    public (float X, float Y) Centre => (X + Width / 2, Y + Height / 2);

    /// <summary>Half-open containment, so two widgets sharing an edge never both hit.</summary>
    public bool Contains(float x, float y)
        => x >= X && x < X + Width && y >= Y && y < Y + Height;
}

/// <summary>
/// Pure rectangle helpers with no Unity calls, so hit-testing can be checked without the game.
/// </summary>
public static class UiWidgets
{
    /// <summary>Converts Unity GUI rectangle edges, where y increases upward, into
    /// <see cref="UiWidget"/> coordinates with y increasing downward. Width and height are
    /// unchanged absolute extents; no mirroring or negative height is introduced.</summary>
    public static UiWidget FromScreenRect(
        string name,
        float xMin,
        float yMin,
        float xMax,
        float yMax,
        int screenHeight,
        bool enabled = true)
        => new(name, xMin, screenHeight - yMax, xMax - xMin, yMax - yMin, enabled);

    /// <summary>The (first) widget containing the point, in the order given - pass them
    /// innermost first.</summary>
    public static UiWidget? At(IEnumerable<UiWidget> widgets, float x, float y)
        => widgets.Cast<UiWidget?>().FirstOrDefault(widget => widget!.Value.Contains(x, y));

    /// <summary>
    /// Name matching ignores case and returns the first match in list order; on failure the error
    /// lists every known name to make a mistyped name easy to spot.
    /// </summary>
    public static bool TryFind(IReadOnlyList<UiWidget> widgets, string name,
        out UiWidget widget, out string? error)
    {
        foreach (var candidate in widgets)
            if (string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                widget = candidate;
                error = null;
                return true;
            }

        // The out widget is a zeroed default on failure and must not be used.
        widget = default;
        // An empty list yields "known: " followed by nothing.
        error = $"no widget named '{name}'; known: {string.Join(", ", widgets.Select(w => w.Name))}";
        return false;
    }
}
