/*
 * Checks that the plugin loads without logged errors, creates ModTick, advances Unity frames one
 * per request and answers a harness state command.
 */
using Xunit;

namespace MegabonkLevels.Tests;

public class StartTests
{
    [Fact]
    public void LoadInstallsEveryPartAndModTickTicks()
    {
        Game.Frames(1);
        string log = Game.Log();
        Assert.Contains("MegabonkLevels mod initialized.", log);
        Assert.DoesNotContain("Error loading", log);
        Assert.NotNull(ModTick.Instance);
        int before = UnityEngine.Time.frameCount;
        Game.Frames(3);
        // Each requested frame must tick exactly once: a count of 100 before three frames must
        // read 103.
        Assert.Equal(before + 3, UnityEngine.Time.frameCount);
        // The harness answers from ModTick's per-frame poll.
        Assert.True(Game.Run("""{"command":"state"}""")["ok"]!.GetValue<bool>());
    }
}
