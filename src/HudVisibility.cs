namespace MegabonkLevels;

// Remembers the HUD's alpha across a hide so the same command toggles it back.
// Pure state, no Unity.
public sealed class HudVisibility
{
    float? _savedAlpha;

    /// <summary>
    /// Hidden means an alpha is saved, which stays true after repeated hides until Show clears it.
    /// </summary>
    public bool Hidden => _savedAlpha.HasValue;

    // Records the current alpha once; repeated hides keep the original.
    // Returns the alpha to apply: 0.
    public float Hide(float currentAlpha)
    {
        // Only the first hide records the alpha; later ones return 0 without overwriting the
        // original.
        _savedAlpha ??= currentAlpha;
        return 0f;
    }

    // Returns the alpha to restore and clears the saved one; null when the
    // HUD was never hidden by us.
    public float? Show()
    {
        var saved = _savedAlpha;
        // Clearing makes Show one-shot: a second show returns null and does not reapply a stale
        // alpha.
        _savedAlpha = null;
        return saved;
    }
}
