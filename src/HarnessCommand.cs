/*
 * Defines HarnessCommand as one flat value: Kind selects the command and the optional parameters
 * carry per-command arguments, defaulting to null, zero or false so each parser sets only what its
 * command uses.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MegabonkLevels;

/// <summary>
/// One command for the test harness, parsed from a single JSON object.
/// </summary>
public readonly partial record struct HarnessCommand(
    HarnessCommandKind Kind,
    string? Path = null,
    CameraPose Pose = default,
    bool Enabled = false,
    string? Name = null,
    InputArgs? Input = null,
    TeleportArgs? Teleport = null,
    int Choice = 0,
    QueryArgs? Query = null,
    LoadOverrides Overrides = default,
    ItemArgs? Item = null,
    bool? Held = null,
    DamageArgs? Damage = null,
    PerfArgs? Perf = null,
    int? Offer = null,
    bool Skip = false,
    InteractArgs? Interact = null,
    NewLevelArgs? NewLevel = null,
    string? KillTarget = null,
    MusicArgs? Music = null,
    string? Line = null) : IEquatable<HarnessCommand>
{
    /// <summary>
    /// Upper bounds the parser enforces: MaxTypeLength on the text of a 'type' command and
    /// MaxItemAmount on an item's amount.
    /// </summary>
    public const int MaxTypeLength = 200;
    public const int MaxItemAmount = 999;
}
