/*
 * Commands a startup gate issues and the phases it moves through.
 */
namespace MegabonkLevels;

public enum StartupGateCommandKind
{
	ShowCover,
	HideCover,
	HoldPlayer,
	ReleaseHold,
	PlacePlayer,
	Log,
}

public enum StartupGatePhase
{
	Idle,
	Covering,
	Placing,
	Open,
}
