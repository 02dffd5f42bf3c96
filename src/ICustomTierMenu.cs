/*
 * A tier menu whose tiers are enabled by index and navigated.
 */
namespace MegabonkLevels;

public interface ICustomTierMenu
{
	int TierCount { get; }

	void SetAvailable(int index, bool available);

	void RebuildNavigation();

	void SelectFirst();
}
