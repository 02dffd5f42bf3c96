namespace MegabonkLevels;

/// <summary>The placement ghost's rules, kept apart from Unity so they run in tests: when it
/// shows, and how it is turned before the click that places it.</summary>
public static class PlacePreview
{
    /// <summary>Shown only with the Place tool, off the panels, and with everything a click
    /// would need to place: a palette item, its prefab, a camera and a position.</summary>
    public static bool IsVisible(bool placeTool, bool pointerOverPanel, bool hasSelection, bool hasPrefab, bool hasCamera, bool hasPosition) =>
        placeTool && !pointerOverPanel && hasSelection && hasPrefab && hasCamera && hasPosition;

    /// <summary>Until the ghost is turned it wears what <see cref="ObjectTools.Place"/> would
    /// give: the prefab's own pitch and roll with the yaw facing the camera. A pressed axis
    /// steps that rotation a quarter turn, as a placed object's rotation is stepped.</summary>
    public static Vector3Data Rotation(Vector3Data? current, Vector3Data prefabEuler, float cameraYaw, RotationAxis? axis, bool positive)
    {
        var rotation = current ?? prefabEuler with { Y = ObjectTools.FacingYaw(cameraYaw) };
        return axis is { } pressed ? ObjectTools.StepRotation(rotation, pressed, positive) : rotation;
    }
}
