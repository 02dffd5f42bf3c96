/*
 * Checks how the harness files each dropped command: a valid one is answered ok and ends up in
 * done, while unparsable JSON or an unknown command name is answered not ok and lands in rejected.
 */
using Xunit;

namespace MegabonkLevels.Tests;

public class HarnessTests
{
    [Fact]
    public void CommandIsAnsweredAndFiledInDone()
    {
        var (result, name) = Game.Drop("""{"command":"state"}""");
        Assert.True(result!["ok"]!.GetValue<bool>());
        Assert.True(File.Exists(Path.Combine(Game.Harness, "done", name)));
        // With the line above, this shows the file left commands for done.
        Assert.False(File.Exists(Path.Combine(Game.Harness, "commands", name)));
    }

    [Fact]
    public void MalformedFileIsRejectedWithItsError()
    {
        var (result, name) = Game.Drop("{not json");
        Assert.False(result!["ok"]!.GetValue<bool>());
        // A missing error key gives null through ?., which fails this check as an empty message
        // would.
        Assert.False(string.IsNullOrEmpty(result["error"]?.ToString()));
        Assert.True(File.Exists(Path.Combine(Game.Harness, "rejected", name)));
    }

    [Fact]
    public void UnknownCommandIsRejected()
    {
        var (result, name) = Game.Drop("""{"command":"no-such-command"}""");
        Assert.False(result!["ok"]!.GetValue<bool>());
        Assert.True(File.Exists(Path.Combine(Game.Harness, "rejected", name)));
    }
}
