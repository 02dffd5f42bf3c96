using System;
using Rewired;

namespace MegabonkLevels;

/// <summary>
/// Reads the grind button through the game's own input system.
/// </summary>
/// <remarks>
/// Reads the held state of the Slide action of Rewired's first player.
/// A failed read resolves to held, so a read that cannot tell never keeps the rider off the rail;
/// the first failure is logged.
/// </remarks>
public static class GrindInput
{
    private static ModLogger? _logger;
    private static bool? _forced;
    private static Player? _player;
    private static bool _failureReported;

    public static void Install(ModLogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Test seam: reports slide as the given state instead of reading Rewired, and says so in the
    /// log; null returns to the real read.
    /// </summary>
    public static void Force(bool? held, ModLogger? logger = null)
    {
        _forced = held;

        var log = logger ?? _logger;
        log?.Msg("GrindInput: slide button " + (held is null ? "back on the real device"
            : held.Value ? "held" : "released") + ".");
    }

    /// <summary>The state the seam reports, for the status line; null when reading the device.</summary>
    public static bool? Forced => _forced;

    /// <summary>Whether the grind button is held this instant.</summary>
    public static bool IsSlideHeld()
    {
        // A forced state takes priority over the device in both directions.
        if (_forced is { } forced) return forced;

        try
        {
            // The player is resolved once and cached; it is cleared on failure so the next read
            // tries again.
            _player ??= ReInput.players.GetPlayer(0);
            return _player != null && _player.GetButton(GrindGate.SlideAction);
        }
        catch (Exception ex)
        {
            _player = null; // re-resolve once the failure is gone
            ReportFailure(ex);
            return GrindGate.SlideHeldWhenReadFails;
        }
    }

    private static void ReportFailure(Exception ex)
    {
        // Only the first failure is logged, since this read runs every tick.
        if (_failureReported) return;
        _failureReported = true;
        // The action id is looked up only when a failure is being reported, to tell a missing
        // binding from some other error.
        int actionId = ActionId();

        _logger?.Warning($"GrindInput: reading the '{GrindGate.SlideAction}' action failed " +
                         $"({ex.GetType().Name}: {ex.Message}); grind starts stay allowed. " +
                         $"Action id: {(actionId < 0 ? "not in the mapping" : actionId.ToString())}.");
    }

    private static int ActionId()
    {
        try
        {
            return ReInput.mapping.GetActionId(GrindGate.SlideAction);
        }
        catch (Exception ex)
        {
            _logger?.Warning($"GrindInput: the mapping could not be read either " +
                             $"({ex.GetType().Name}: {ex.Message}).");
            // -1 is reported as not in the mapping, the same as an action Rewired does not know.
            return -1;
        }
    }
}
