// Stand-ins for UnityEngine's Input (no keyboard or mouse is attached: every read is idle),
// Screen (1920x1080), Cursor and CursorLockMode (state kept), Application (Quit ends the host
// loop), QualitySettings and Debug (log lines to stdout).
namespace UnityEngine;

public static class Input
{
    public static Vector3 mousePosition => Vector3.zero;

    public static Vector2 mouseScrollDelta => Vector2.zero;

    public static string inputString => "";

    public static bool anyKey => false;

    public static bool anyKeyDown => false;

    public static bool mousePresent => false;

    public static bool GetKey(KeyCode key) => false;

    public static bool GetKeyDown(KeyCode key) => false;

    public static bool GetKeyUp(KeyCode key) => false;

    public static bool GetMouseButton(int button) => false;

    public static bool GetMouseButtonDown(int button) => false;

    public static bool GetMouseButtonUp(int button) => false;

    private static readonly string[] s_axes = { "Horizontal", "Vertical", "Mouse X", "Mouse Y", "Mouse ScrollWheel", "Jump", "Fire1", "Fire2", "Fire3", "Submit", "Cancel" };

    public static float GetAxisRaw(string axisName) => CheckAxis(axisName);

    public static float GetAxis(string axisName) => CheckAxis(axisName);

    private static float CheckAxis(string axisName)
    {
        if (Array.IndexOf(s_axes, axisName) < 0) throw new ArgumentException($"Input Axis {axisName} is not setup.");
        return 0f;
    }
}

public static class Screen
{
    public static int width => 1920;

    public static int height => 1080;

    public static float dpi => 96f;

    public static bool fullScreen { get; set; } = true;
}

public enum CursorLockMode
{
    None = 0,
    Locked = 1,
    Confined = 2,
}

public static class Cursor
{
    public static bool visible { get; set; } = true;

    public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
}

public static class Application
{
    public static int targetFrameRate { get; set; } = -1;

    public static bool isPlaying => true;

    public static bool isFocused => true;

    public static bool runInBackground { get; set; }

    /// <summary>
    /// This stub returns a fixed value, whereas Unity returns the version set in the project's
    /// player settings.
    /// </summary>
    public static string version => "1.0";

    public static void Quit() => HostLoop.RequestQuit();

    /// <summary>
    /// The exit code is ignored here, whereas a Unity standalone player exits with it.
    /// </summary>
    public static void Quit(int exitCode) => HostLoop.RequestQuit();
}

public static class QualitySettings
{
    public static int vSyncCount { get; set; } = 1;
}

public static class Debug
{
    public static void Log(object message) => Write("Info   ", message);

    public static void LogWarning(object message) => Write("Warning", message);

    public static void LogError(object message) => Write("Error  ", message);

    public static void LogException(Exception exception) => Write("Error  ", exception);

    private static void Write(string level, object message) => Console.WriteLine($"[{level}: Unity Log] {message}");
}
