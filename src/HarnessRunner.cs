using System;
using System.Text.Json.Nodes;

namespace MegabonkLevels;

/// <summary>
/// Static entry point that wraps one harness command so its outcome always comes back as a result
/// rather than a throw.
/// </summary>
public static class HarnessRunner
{
    // Runs a command and converts any exception into a failed result, so one bad
    // command cannot take the whole Unity frame loop down with an unhandled throw.
    public static HarnessResult Run(HarnessCommand command, Func<HarnessCommand, JsonObject> execute)
    {
        try
        {
            return HarnessResult.Success(command.Name, execute(command));
        }
        catch (Exception ex)
        {
            // Only the exception message is kept; the stack trace is dropped from the result.
            return HarnessResult.Failure(command.Name, ex.Message);
        }
    }
}
