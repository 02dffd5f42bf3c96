namespace MegabonkLevels
{
    // One instruction from the startup gate to the Unity-side cover, drained each frame.
    public readonly record struct StartupGateCommand(StartupGateCommandKind Kind, string Detail);
}
