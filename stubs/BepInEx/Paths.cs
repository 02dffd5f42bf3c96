// Stand-in for BepInEx's Paths: where the game is installed (set by the host before plugins load).
namespace BepInEx;

public static class Paths
{
    public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();

    public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
}
