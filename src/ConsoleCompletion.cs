using System.Collections.Generic;

namespace MegabonkLevels;

/// <summary>
/// The console's TAB-completion state: the list of matches for one prefix plus the cursor walking it across repeated TABs.
/// Pure state transitions, so the behaviour is testable off-console.
/// </summary>
public readonly record struct ConsoleCompletion(
    IReadOnlyList<string> Matches,
    int Index,
    string Prefix,
    IReadOnlyList<string> Lines = null,
    string Original = "")
{
    /// <summary>The candidate the cursor points at, or the empty string when there are none.</summary>
    public string Text => Matches is { Count: > 0 } m && Index >= 0 && Index < m.Count ? m[Index] : "";

    /// <summary>The suffix the TAB inserts: the candidate minus the typed prefix; empty when the candidate is shorter than the prefix.</summary>
    public string Completion => Text.Length >= Prefix.Length ? Text[Prefix.Length..] : "";

    /// <summary>The whole console line the focused candidate stands for, or the original line when there is none.</summary>
    public string Line => Lines is { Count: > 0 } m && Index >= 0 && Index < m.Count ? m[Index] : Original;

    /// <summary>Advance to the next candidate, wrapping.</summary>
    public ConsoleCompletion Next() =>
        Matches is not { Count: > 0 } m ? this : this with { Index = (Index + 1) % m.Count };

    /// <summary>Step to the previous candidate, wrapping.</summary>
    public ConsoleCompletion Prev() =>
        Matches is not { Count: > 0 } m ? this : this with { Index = (Index - 1 + m.Count) % m.Count };
}
