namespace MegabonkLevels;

// Shared between HoverDelay instances: remembers the last time any of them
// showed its label, so moving straight from one target to the next skips the
// delay while within the grace period.
public sealed class HoverActivity
{
    /// <summary>
    /// Starts at negative infinity so the grace check never passes before any label has been shown.
    /// </summary>
    public float LastReadyAt { get; set; } = float.NegativeInfinity;
}
