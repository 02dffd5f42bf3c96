using System;
using System.Collections.Generic;
using System.Linq;

namespace MegabonkLevels;

/// <summary>The outcome of binding a verb's arguments. <see cref="Ok"/> iff <see cref="Error"/> is null.</summary>
public readonly record struct ConsoleBindResult(HarnessCommand? Command, string Reply, string Error, bool ListHistory = false)
{
    /// <summary>
    /// A bind succeeds only when Error is null, so an empty error string still counts as a failure.
    /// </summary>
    public bool Ok => Error is null;
}

/// <summary>
/// One console verb: its help line and how a call binds ("verb + args + toggles + levels") to the run's <see cref="HarnessCommand"/>.
/// </summary>
public sealed class ConsoleVerb
{
    private readonly Func<IReadOnlyList<string>, ConsoleToggleState, IReadOnlyList<string>, ConsoleBindResult> _bind;
    /// <summary>
    /// Stays null until WithCandidates is called; Candidates then yields an empty sequence.
    /// </summary>
    private Func<int, IReadOnlyList<string>, IEnumerable<string>>? _candidates;

    /// <summary>
    /// When no usage is given, it defaults to "usage: " followed by the verb name, for example
    /// "usage: tp".
    /// </summary>
    public ConsoleVerb(string name, string help, bool gated, Func<IReadOnlyList<string>, ConsoleToggleState, IReadOnlyList<string>, ConsoleBindResult> bind,
                       string? usage = null)
    { Name = name; Help = help; Gated = gated; _bind = bind; Usage = usage ?? ("usage: " + name); }

    /// <summary>
    /// Builder-style setters change this instance and return it, so they can be chained after the
    /// constructor.
    /// </summary>
    public ConsoleVerb WithRawError() { RawError = true; return this; }

    /// <summary>Alternate spellings the execute path matches alongside the primary.</summary>
    public ConsoleVerb WithAliases(params string[] aliases) { Aliases = aliases; return this; }

    /// <summary>
    /// The tab-completion candidates for an argument position (0 = first argument after the verb), given the run's level ids.
    /// </summary>
    public ConsoleVerb WithCandidates(Func<int, IReadOnlyList<string>, IEnumerable<string>> candidates)
    { _candidates = candidates; return this; }

    /// <summary>This verb's completion candidates for argument position <paramref name="argumentIndex"/>; empty when the verb takes none there.</summary>
    internal IEnumerable<string> Candidates(int argumentIndex, IReadOnlyList<string> levels) =>
        _candidates?.Invoke(argumentIndex, levels) ?? Enumerable.Empty<string>();

    public string Name { get; }
    public string Help { get; }
    public bool Gated { get; }
    /// <summary>Grammar shown when this verb draws the usage error.</summary>
    public string Usage { get; }
    public bool RawError { get; private set; }

    /// <summary>Alternate spellings the execute gate also matches.</summary>
    public string[] Aliases { get; private set; } = Array.Empty<string>();

    /// <summary>Bind the verb's arguments, at the given toggle state and levels, into its result.</summary>
    internal ConsoleBindResult Bind(IReadOnlyList<string> args, ConsoleToggleState toggles, IReadOnlyList<string> levels) =>
        _bind(args, toggles, levels);
}
