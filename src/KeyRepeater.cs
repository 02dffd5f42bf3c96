namespace MegabonkLevels;

// Turns a held key into repeated fires: one on press, then one per interval
// after the initial delay.
public sealed class KeyRepeater
{
    readonly float _delay;
    readonly float _interval;
    float _timer;

    public KeyRepeater(float delay = 0.4f, float interval = 0.04f)
    {
        _delay = delay;
        _interval = interval;
    }

    /// <summary>
    /// Returns how many fires to emit this frame; a long frame can return several, one per interval
    /// elapsed.
    /// </summary>
    public int Step(bool pressed, bool held, float deltaTime)
    {
        // Not held resets the timer; a press without hold, such as one released the same frame,
        // still fires once.
        if (!held)
        {
            _timer = 0f;
            return pressed ? 1 : 0;
        }
        if (pressed)
        {
            // A press fires at once and waits the initial delay before repeating.
            _timer = _delay;
            return 1;
        }
        _timer -= deltaTime;
        var fired = 0;
        // Assumes a positive interval; with 0.04, a 0.1-second frame past the delay fires three
        // times.
        while (_timer <= 0f)
        {
            fired += 1;
            _timer += _interval;
        }
        return fired;
    }
}
