/*
 * Labels for performance ticks, one member per subsystem such as console or culling.
 */
namespace MegabonkLevels;

public enum PerfTick
{
	DevHarnessPoll,
	LoadPump,
	StartupCover,
	MaxSlopeAngle,
	KillFloor,
	GrindAssist,
	LevelMusic,
	MenuNotice,
	PositionLabel,
	EditorMode,
	Console,
	RenderCull,
	PhysicsFreeze,
	AnimationCull,
}
