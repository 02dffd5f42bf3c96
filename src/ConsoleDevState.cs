namespace MegabonkLevels;

/// <summary>What local dev enhancements the console's execute path should layer on a run. <paramref name="DevEnabled"/> is the gate.</summary>
public readonly record struct ConsoleDevState(bool DevEnabled);
