namespace MegabonkLevels;

/// <summary>
/// Shrine and interactable variants beyond the standard ones. A name not listed is
/// never guessed.
/// </summary>
public enum ExtraShrineKind
{
	/// <summary>
	/// Only the listed names are accepted; unlisted variants are never guessed.
	/// </summary>
	Challenge,

	Magnet,

	Cursed,

	Greed,

	Balance,

	Moai,

	Charge,
	ShadyGuy,
}
