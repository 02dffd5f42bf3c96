using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace MegabonkLevels;

/// The settled cursor state on entry, captured once before the overlay's console
/// requests change any of it.
public readonly record struct ConsoleEntryState(
    bool RunActive,
    bool Paused,
    bool CursorVisible,
    bool CursorLocked);

/// how far the overlay has travelled along its one evenly timed altitude line, and
/// whether that travel is still in progress
public readonly record struct ConsoleSlide(float Progress, bool Moving)
{
    /// fully hidden: parked below the view floor
    public static ConsoleSlide Parked { get; } = new(0f, false);

    /// fully open
    public static ConsoleSlide Shown { get; } = new(1f, false);
}

/// Transcript lines to print for one console line, plus the history and result flags.
public readonly record struct ConsoleLinePlan(
    IReadOnlyList<string> PrintLines,
    bool ClearScrollback,
    bool RememberHistory,
    bool Ok = true)
{
    /// nothing to print, nothing to remember
    public static ConsoleLinePlan Blank { get; } = new(Array.Empty<string>(), false, false);
}

/// The overlay's decisions, kept free of Time.timeScale, the cursor and the game's objects.
public static class ConsoleState
{
    /// <summary>
    /// At 0.12 seconds, a 60 fps frame (dt about 0.0167) advances progress by about 0.139, so a
    /// full travel takes about 8 frames.
    /// </summary>
    public const float SlideSeconds = 0.12f;

    /// <summary>
    /// Read by DevState; EnvFlag decides which values count as enabled.
    /// </summary>
    public const string DevVariable = "MEGABONK_DEV";

    /// `` ` `` opens or closes; either elsewhere so a closing press can never reopen;
    /// anything else belongs to the game's input field.
    public static ConsoleToggle Toggle(bool open, bool devConsoleActive, bool gameMenuOpen) =>
        devConsoleActive || gameMenuOpen
            ? ConsoleToggle.Stay
            : open ? ConsoleToggle.Close : ConsoleToggle.Open;

    /// Open pauses only a live run; opened on the main menu there is nothing to pause.
    /// Close takes the run back out only when the console put it there — a
    /// deliberately paused run stays paused.
    public static bool ShouldPauseOnOpen(bool runActive) => runActive;

    /// <summary>
    /// Unpauses only when a live run was unpaused at entry, so a run the player paused stays
    /// paused; no captured entry means no unpause.
    /// </summary>
    public static bool ShouldUnpauseOnClose(ConsoleEntryState? entry) =>
        entry is { RunActive: true, Paused: false };

    /// <summary>
    /// Any captured entry is enough, since the cursor fields are restored even when no run was
    /// active.
    /// </summary>
    public static bool ShouldRestoreCursor(ConsoleEntryState? entry) =>
        entry is not null;

    /// One easing step toward the open or closed state. The step is time based over
    /// SlideSeconds, so the travel takes the same time whatever the frame rate.
    /// A frame that advanced nothing reports Moving = false.
    public static ConsoleSlide StepSlide(ConsoleSlide slide, bool open, float dt)
    {
        // A zero, negative or NaN delta would leave progress unchanged or make it NaN, so the
        // frame is reported as not moving instead.
        if (dt <= 0f || float.IsNaN(dt))
        {
            return slide with { Moving = false };
        }

        var step = dt / SlideSeconds;
        if (open)
        {
            // Also clamps an overshoot above 1 back to exactly 1.
            if (slide.Progress >= 1f)
            {
                return slide with { Progress = 1f, Moving = false };
            }

            var raised = slide.Progress + step;
            // Landing on or past 1 snaps to Shown, so progress never exceeds 1 and Moving turns
            // false on the same frame.
            return raised >= 1f ? ConsoleSlide.Shown : new ConsoleSlide(raised, true);
        }

        // Also clamps a value below 0 back to exactly 0.
        if (slide.Progress <= 0f)
        {
            return slide with { Progress = 0f, Moving = false };
        }

        var dropped = slide.Progress - step;
        // Snaps to Parked so progress never goes negative; from 0.1 a 0.139 step lands on Parked
        // rather than -0.039.
        return dropped <= 0f ? ConsoleSlide.Parked : new ConsoleSlide(dropped, true);
    }

    /// The current dev state, read from the MEGABONK_DEV environment variable.
    public static ConsoleDevState DevState(Func<string, string?> readEnvironment) => new(
        EnvFlag.IsEnabled(readEnvironment(DevVariable)));

    /// The live toggle flags, sampled at the moment of a line.
    public static ConsoleToggleState Toggles(
        Func<bool> invulnerable, Func<bool> editor, Func<bool> hud, Func<bool> coordinates) =>
        new(invulnerable(), editor(), hud(), coordinates());

    /// Binds, executes and plans one line; Ok is false when the bind or the command failed.
    public static ConsoleLinePlan Execute(
        string line,
        ConsoleDevState dev,
        ConsoleToggleState toggles,
        Func<HarnessCommand, HarnessResult> runCommand,
        IReadOnlyList<string>? history = null,
        IReadOnlyList<string>? levels = null)
    {
        // ok starts from the bind and is overwritten only if the command delegate actually runs.
        var bind = ConsoleCommandRegistry.Default.Bind(line, dev, toggles, levels);
        var ok = bind.Ok;
        var plan = Plan(
            line,
            bind,
            command =>
            {
                var result = runCommand(command);
                // Captured here because Plan only sees the reply string, not the result.
                ok = result.Ok;
                return ReplyFor(result);
            },
            history);

        // Plan always builds Ok = true, so the real outcome is applied afterwards.
        return plan with { Ok = ok };
    }

    /// "what to print", given a bound line. On a bind error the delegate is never invoked;
    /// otherwise it runs the command once and its reply is printed after the echo.
    public static ConsoleLinePlan Plan(
        string line,
        ConsoleBindResult bind,
        Func<HarnessCommand, string> runCommand,
        IReadOnlyList<string>? history = null)
    {
        // Blank and whitespace lines print nothing and are not added to history.
        if (string.IsNullOrWhiteSpace(line))
        {
            return ConsoleLinePlan.Blank;
        }

        var echo = "> " + line.Trim();
        if (!bind.Ok)
        {
            // A failed bind is echoed with its error but not remembered, so history holds only
            // lines that bound.
            return new ConsoleLinePlan(new[] { echo, bind.Error! }, false, false);
        }

        if (bind.ListHistory)
        {
            // The history listing is printed without an echo.
            return new ConsoleLinePlan(HistoryLines(history), false, true);
        }

        if (bind.Command is not { } command)
        {
            // A command-less bind with no reply also clears the scrollback; with a reply, only
            // that reply prints, without an echo.
            var silent = string.IsNullOrEmpty(bind.Reply);
            return new ConsoleLinePlan(
                silent ? Array.Empty<string>() : new[] { bind.Reply! },
                silent,
                true);
        }

        return new ConsoleLinePlan(new[] { echo, runCommand(command) }, false, true);
    }

    /// <summary>
    /// Entries are numbered from 1 and right-aligned to three columns, as in "  1  entry".
    /// </summary>
    private static IReadOnlyList<string> HistoryLines(IReadOnlyList<string>? history) =>
        history is { Count: > 0 }
            ? history.Select((entry, index) => $"{index + 1,3}  {entry}").ToList()
            : new List<string> { "history is empty" };

    /// the single output line for an executed command: a top-level message is used
    /// as is; everything else falls back to the serialized value, or "ok" for commands with none.
    public static string ReplyFor(HarnessResult result)
    {
        if (!result.Ok)
        {
            return "error: " + result.Error;
        }

        // Only a string "message" property qualifies; a numeric message falls through to the full
        // JSON.
        if (result.Result is { } body && body["message"] is JsonValue {} message
            && message.TryGetValue<string>(out var text))
        {
            return text;
        }

        return result.Result?.ToJsonString() ?? "ok";
    }
}
