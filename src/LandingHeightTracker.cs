namespace MegabonkLevels;

/// <summary>
/// Remembers the height of the floor the player last stood on, so the next
/// landing's fall distance can be measured from it.
/// </summary>
public sealed class LandingHeightTracker
{
    private float? _groundedY;

    public float? GroundedHeight => _groundedY;

    /// <summary>
    /// Records the floor under a grounded body, ignoring a floor that lies clearly
    /// above the body or too far below its feet.
    /// </summary>
    public void ObserveContact(bool grounded, float bodyY, float? surfaceY, float bodyOffset)
    {
        // Non-finite heights are ignored so a NaN never becomes the recorded floor.
        if (!grounded || surfaceY is not { } surface || !float.IsFinite(bodyY) || !float.IsFinite(surface))
        {
            return;
        }

        var gap = bodyY - surface;
        // Rejects a floor more than 0.25 above the origin or more than 0.5 below the feet; with an
        // offset of 1.925 the accepted gap is -0.25 to 2.425.
        if (gap < -0.25f || gap > bodyOffset + 0.5f)
        {
            return;
        }

        Observe(true, surface);
    }

    /// <summary>
    /// Without the gap check, any finite grounded height replaces the recorded floor.
    /// </summary>
    public void Observe(bool grounded, float bodyY)
    {
        if (grounded && float.IsFinite(bodyY))
        {
            _groundedY = bodyY;
        }
    }

    /// <summary>Fall distance from the recorded floor down to <paramref name="bodyY"/>.</summary>
    public float? DropTo(float bodyY)
        => _groundedY is { } groundedY && float.IsFinite(bodyY) ? groundedY - bodyY : null;

    public void Reset() => _groundedY = null;
}
