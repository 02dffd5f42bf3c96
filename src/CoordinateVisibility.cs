namespace MegabonkLevels;

/// <summary>
/// Remembers whether coordinates should draw. Display state only: re-arming leaves it as it is.
/// </summary>
public sealed class CoordinateVisibility
{
    public bool Enabled { get; private set; }
    public void Set(bool enabled) => Enabled = enabled;
    public void Toggle() => Set(!Enabled);
    /// <summary>
    /// A dead player never sees coordinates, whatever Enabled or armed say.
    /// </summary>
    public bool Visible(bool armed, bool playerAlive) => playerAlive && PositionReadout.Visible(armed, Enabled);
}
