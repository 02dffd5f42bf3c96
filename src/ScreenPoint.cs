namespace MegabonkLevels;

/// <summary>IMGUI's y is zero at the top; Unity's mouse position is zero at the bottom.</summary>
public static class ScreenPoint
{
    /// <summary>
    /// For example, y = 100 on a 1080-high screen becomes 980.
    /// </summary>
    public static (float X, float Y) ToUnity(float x, float y, int screenHeight)
        => (x, screenHeight - y);
}
