namespace MegabonkLevels;

// Gates a floating label behind how long something has been under the cursor.
// The clock is the caller's and the target comes from the caller's own ray hits,
// so this stays free of Unity types and owns nothing.
public sealed class HoverDelay
{
    private readonly float _delaySeconds;
    private readonly float _graceSeconds;
    private readonly HoverActivity _activity;
    private int? _target;
    private float _since;

    public HoverDelay(float delaySeconds, float graceSeconds, HoverActivity activity)
    {
        _delaySeconds = delaySeconds;
        _graceSeconds = graceSeconds;
        _activity = activity;
    }

    /// <summary>
    /// Returns whether to show the label this frame; a null target means nothing is hovered and
    /// always returns false.
    /// </summary>
    public bool Update(int? target, float now)
    {
        // A new target restarts the delay clock, so alternating between two targets never
        // accumulates time.
        if (target != _target)
        {
            _target = target;
            _since = now;
        }
        if (_target is null) return false;
        // Either the target has waited the full delay, or some label sharing this activity showed
        // within the grace window; e.g. delay 0.5, grace 0.2, last shown at 10.0, new target at
        // 10.1 shows at once.
        var show = now - _since >= _delaySeconds || now - _activity.LastReadyAt <= _graceSeconds;
        // Each shown frame refreshes the shared timestamp, keeping the grace window open while the
        // cursor moves across targets.
        if (show) _activity.LastReadyAt = now;
        return show;
    }
}
