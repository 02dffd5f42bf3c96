/*
 * Named choices for the level editor: what Escape does, how a load runs or is guarded, which text
 * field or tool is active, and tile, slope, rotation, palette, property and console options.
 */
namespace MegabonkLevels;

public enum EditorEscapeAction
{
	GameMenu,
	Blur,
	Clear,
}

public enum EditorLoadAction
{
	InPlace,
	FreshRun,
	Refuse,
}

public enum EditorLoadGuardAction
{
	Warn,
	Load,
}

public enum EditorTextField
{
	None,
	Search,
	Save,
}

public enum EditorTool
{
	Raise,
	Lower,
	Slope,
	Remove,
	Place,
	Select,
}

public enum ObjectTargetKind
{
	GenId,
	PlacementId,
}

public enum TilePlacementKind
{
	MoveOnly,
	ReplaceWithFlat,
	ReplaceWithSlope,
	AddFlat,
	AddSlope,
}

public enum SlopeDirection
{
	/// <summary>
	/// Listed first, so a default SlopeDirection is None.
	/// </summary>
	None,
	North,
	South,
	East,
	West,
}

public enum RotationAxis
{
	Pitch,
	Yaw,
	Roll,
}

public enum PaletteCategory
{
	RandomObject,
	FlatTile,
	SpecificTile,
	Shrine,
	Interactable,
	Override,
	Pack,
}

public enum PropertyKind
{
	Texture,
	Color,
}

public enum ConsoleToggle
{
	Open,
	Close,
	Stay,
}
