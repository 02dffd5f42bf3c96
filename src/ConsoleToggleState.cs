namespace MegabonkLevels;

/// <summary>Snapshot of the dev-overlay toggles, handed to the verb table when the verb line runs.</summary>
public readonly record struct ConsoleToggleState(bool Invulnerable, bool Editor, bool Hud, bool Coordinates);
