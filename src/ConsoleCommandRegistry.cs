using System;
using System.Collections.Generic;
using System.Linq;

namespace MegabonkLevels;

// The in-game console's command set: every console verb is one entry here.
//
// A verb takes the words after its name and answers with the HarnessCommand they mean, a usage
// line, or nothing when the line was blank. Binding is pure - it changes no game state - so a
// binding test can pin the contract.
//
// Dev-gated verbs stay registered when MEGABONK_DEV is off, so a player who types one is told it
// requires the variable instead of the verb looking unknown.
public sealed class ConsoleCommandRegistry
{
    public IReadOnlyList<ConsoleVerb> Verbs => _verbs;

    public ConsoleVerb Find(string name)
    {
        // A null name yields no verb rather than throwing.
        return name != null && _byName.TryGetValue(name, out var verb) ? verb : null;
    }

    public ConsoleBindResult Bind(string line, ConsoleDevState dev, ConsoleToggleState toggles,
        IReadOnlyList<string> levels = null)
    {
        var tokens = ConsoleCommandTokenizer.Tokenize(line);
        // A null token list means the tokenizer rejected the line, for example an unclosed quote,
        // and its error is passed through as is.
        if (tokens.Tokens == null)
            return new ConsoleBindResult(null, null, tokens.Error, false);
        if (tokens.IsBlank)
            return new ConsoleBindResult(null, null, null, false);

        var verb = Find(tokens.Verb);
        if (verb == null)
            return new ConsoleBindResult(null, null, UnknownVerb(tokens.Verb), false);
        // The gate is checked before any argument, so a gated verb with bad arguments still gets
        // the gate reply, never its usage.
        if (verb.Gated && !dev.DevEnabled)
            return new ConsoleBindResult(null, null, GatedReply, false);

        // This compares the verb's Name rather than the typed word, so the "?" alias takes the
        // same path. Help is answered here because it needs the registry's verb list and the dev
        // flag.
        if (verb.Name == "help")
        {
            if (tokens.Arguments.Count > 1)
                return new ConsoleBindResult(null, null, verb.Usage, false);
            var about = tokens.Arguments.Count == 1 ? tokens.Arguments[0] : null;
            return new ConsoleBindResult(null, Help(about, dev.DevEnabled), null, false);
        }

        var result = verb.Bind(tokens.Arguments, toggles, levels);
        // "no match" answers with the verb's one-line usage.
        if (result.Error == "no match")
            return new ConsoleBindResult(null, null, verb.Usage, false);
        // A bad line gets the reason plus the usage. Raw-error verbs, and errors that already
        // start with a usage, are left alone.
        if (result.Error != null && !verb.RawError && !result.Error.StartsWith("usage:", StringComparison.Ordinal))
            return new ConsoleBindResult(null, null, result.Error + "\n" + verb.Usage, false);
        return result;
    }

    // The candidates for the word after `wordsBefore` earlier words on this line. A bare verb
    // completes to every console verb, and every later position completes to what its verb
    // knows, so level.load offers the saved levels it can load.
    IEnumerable<string> Candidates(string head, int wordsBefore, IReadOnlyList<string> levels)
    {
        if (wordsBefore == 0)
            return _verbs.SelectMany(VerbNames).OrderBy(name => name, StringComparer.Ordinal);
        // The verb is read back from the head, and an unknown verb offers nothing. wordsBefore - 1
        // is the argument index, where 0 is the first word after the verb.
        return Find(ConsoleCommandTokenizer.Tokenize(head).Verb)?.Candidates(wordsBefore - 1, levels)
            ?? Enumerable.Empty<string>();
    }

    // A verb's name, then its aliases.
    static IEnumerable<string> VerbNames(ConsoleVerb verb)
    {
        yield return verb.Name;
        foreach (var alias in verb.Aliases)
            yield return alias;
    }

    // The matches for the line's last word, each rebuilt into a whole line the way a person types
    // it - a level name holding a space goes back between quotes - because the console tokenizes
    // the line it rebuilds.
    public ConsoleCompletion Complete(string line, IReadOnlyList<string> levels = null)
    {
        line ??= "";
        var word = ConsoleCommandTokenizer.LastWord(line);
        // The head is kept verbatim, so each completion preserves exactly what was typed before
        // the word.
        var head = line[..word.Start];
        // Distinct keeps the first of names that differ only by case.
        var matches = Candidates(head, word.WordsBefore, levels)
            .Where(name => name.StartsWith(word.Text, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The selected index is -1 when nothing matched, otherwise 0 for the first match.
        return new ConsoleCompletion(matches, matches.Count == 0 ? -1 : 0, word.Text,
            matches.Select(m => head + QuoteWord(m)).ToList(), line);
    }

    // A name holding whitespace must come back quoted or the console retokenizes it into extra arguments.
    static string QuoteWord(string word) =>
        word.Any(char.IsWhiteSpace) ? "\"" + word + "\"" : word;

    // The reply for help: every verb or those whose name starts with the filter, padded so the names line up.
    string Help(string filter, bool dev)
    {
        var rows = _verbs
            .Where(verb => (dev || !verb.Gated) && (filter == null
                || verb.Name.StartsWith(filter, StringComparison.OrdinalIgnoreCase)
                || verb.Aliases.Any(a => a.StartsWith(filter, StringComparison.OrdinalIgnoreCase))))
            .Select(verb => (Label: verb.Name + (verb.Aliases.Length == 0 ? ""
                : ", " + string.Join(", ", verb.Aliases)), verb.Help))
            .ToList();
        if (rows.Count == 0)
            return "no verb matches " + filter;
        // The widest label plus two spaces sets the help column. For example, "player.teleport,
        // tp" is 19 characters, so the help starts at column 21.
        var width = rows.Max(row => row.Label.Length) + 2;
        return string.Join("\n", rows.Select(row => row.Label.PadRight(width) + row.Help));
    }

    // An unknown verb names the near misses, so a typo shows the closest verbs.
    string UnknownVerb(string typed)
    {
        var near = Suggest(typed);
        var text = "unknown verb '" + typed + "'";
        return near.Count == 0 ? text : text + "; did you mean " + string.Join(", ", near) + "?";
    }

    // Names within half the typed length is the whole match rule: enough for transpositions
    // and a missing letter, far too few to turn a wrong word into an unrelated verb, and verbs that
    // merely start with the typed text count so short prefixes still find what was meant.
    List<string> Suggest(string typed)
    {
        // Both sides are lowercased, so a difference in case costs no edits.
        var lower = typed.ToLowerInvariant();
        // For example, "stat" (4 letters) allows distance 2 and "teleprot" allows 4. No threshold
        // drops below 2, so a short typo still gets suggestions.
        var threshold = Math.Max(2, typed.Length / 2);
        return _verbs.SelectMany(VerbNames)
            .Select(name => (name, distance: Distance(lower, name.ToLowerInvariant())))
            .Where(row => row.distance <= threshold
                || row.name.StartsWith(typed, StringComparison.OrdinalIgnoreCase))
            .OrderBy(row => row.distance).ThenBy(row => row.name, StringComparer.Ordinal)
            .Select(row => row.name).Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(3).ToList();
    }

    // Edit distance: inserted, deleted and replaced letters cost one each.
    static int Distance(string a, string b)
    {
        // Two rolling rows keep memory at one row of b. For example, Distance("stae", "state") is
        // 1.
        var row = new int[b.Length + 1];
        var next = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++)
            row[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            next[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                next[j] = Math.Min(Math.Min(next[j - 1] + 1, row[j] + 1), row[j - 1] + cost);
            }
            (row, next) = (next, row);
        }
        // After the last swap, row holds the final computed row. If a is empty it is still the
        // 0..n row, so the distance is b.Length.
        return row[b.Length];
    }

    /// <summary>
    /// Names and aliases share one case-insensitive map, so "STATE" and "Tp" both resolve.
    /// </summary>
    private readonly Dictionary<string, ConsoleVerb> _byName =
        new Dictionary<string, ConsoleVerb>(StringComparer.OrdinalIgnoreCase);
    private readonly List<ConsoleVerb> _verbs = new List<ConsoleVerb>();

    ConsoleVerb Add(ConsoleVerb verb)
    {
        _verbs.Add(verb);
        // A later verb with the same name or alias takes over the lookup, while both stay in
        // _verbs for help and completion.
        _byName[verb.Name] = verb;
        foreach (var alias in verb.Aliases)
            _byName[alias] = verb;
        return verb;
    }

    // The load-path option set: which overrides are present and whether the trailing keyword sticks.
    // Bad means a token matched nothing or an override had a missing or out-of-range value, which the
    // verb reports as one usage line rather than binding a half-applied load.
    readonly record struct OptionSet(int? Map, int? Stage, int? Tier, int? Seed, int? Size, bool Unseeded, bool Bad)
    {
        /// <summary>
        /// Every override stays null; only Bad is set.
        /// </summary>
        public static OptionSet Rejected { get; } = new OptionSet { Bad = true };
    }

    static ConsoleCommandRegistry Build()
    {
        var registry = new ConsoleCommandRegistry();
        registry.Add(new ConsoleVerb("help", "list verbs, aliases and one line of help", false,
            (args, t, l) => args.Count > 1 ? NoMatch() : new ConsoleBindResult(null, null, null, false))
            .WithAliases("?"));
        registry.Add(new ConsoleVerb("clear", "clear the console scrollback", false,
            (a, t, l) => NoCommand()).WithAliases("cls"));
        registry.Add(new ConsoleVerb("history", "list the lines typed in earlier sessions and this one",
            false, (a, t, l) => new ConsoleBindResult(null, "", null, true)));
        registry.Add(new ConsoleVerb("state", "read the game's current state", false, (a, t, l) => Command(HarnessCommandKind.State)));
        registry.Add(new ConsoleVerb("player.teleport", "move the player to a world position", true,
            (args, t, l) =>
            {
                if (args.Count != 3 || !Floats(args, out var xyz)) return NoMatch();
                return Command(new HarnessCommand(HarnessCommandKind.Teleport, Teleport: new TeleportArgs { Position = xyz }));
            }, "usage: player.teleport x y z").WithAliases("tp"));
        registry.Add(new ConsoleVerb("player.teleport_cell", "move the player to a grid cell", true,
            (args, t, l) =>
            {
                if (args.Count != 2 || !Ints(args, out var cell)) return NoMatch();
                return Command(new HarnessCommand(HarnessCommandKind.Teleport, Teleport: new TeleportArgs { Cell = cell }));
            }));
        registry.Add(new ConsoleVerb("player.god", "make the player survive damage", true,
            (args, toggles, l) =>
            {
                // On binds the Invulnerable kind and off binds Vulnerable. A bare verb flips the
                // current toggle.
                var flag = Flag(args, toggles.Invulnerable);
                return flag.HasValue
                    ? Enabled(flag.Value ? HarnessCommandKind.Invulnerable : HarnessCommandKind.Vulnerable, flag.Value)
                    : NoMatch();
            }).WithAliases("tgm"));
        registry.Add(new ConsoleVerb("player.kill", "end the run at once", true, (a, t, l) => Command(HarnessCommandKind.Kill)));
        registry.Add(new ConsoleVerb("player.damage", "apply 1-99 damage, fatal with 'lethal'", true,
            (args, t, l) =>
            {
                // The amount must be 1-99, and an optional second word selects lethality.
                if (args.Count is < 1 or > 2 || !Int(args[0], MinDamageAmount, MaxDamageAmount, out var amount))
                    return NoMatch();
                // For example, "player.damage 50" is nonlethal, "50 lethal" or "50 off" is fatal,
                // and "50 on" is nonlethal.
                var nonlethal = Nonlethal(args);
                if (nonlethal is null) return NoMatch();
                return Command(new HarnessCommand(HarnessCommandKind.Damage,
                    Damage: new DamageArgs { Amount = amount, Nonlethal = nonlethal.Value }));
            }));
        registry.Add(new ConsoleVerb("player.add_item", "read or set an item amount", true,
            (args, t, l) =>
            {
                // The amount is read only from a second word, within 0-999. With one word the item
                // is read and Amount stays null.
                var amount = 0;
                if (args.Count is not (1 or 2) || args[0].Length == 0
                    || (args.Count == 2 && !Int(args[1], 0, HarnessCommand.MaxItemAmount, out amount)))
                    return NoMatch();
                return Command(new HarnessCommand(HarnessCommandKind.Item,
                    Item: new ItemArgs { Name = args[0], Amount = args.Count == 2 ? amount : null }));
            }));
        registry.Add(new ConsoleVerb("player.fall_damage", "read the live fall-damage inputs", true,
            (a, t, l) => Command(HarnessCommandKind.FallDamage)));
        registry.Add(new ConsoleVerb("enemies.kill", "kill nearest, all or bosses", true,
            (args, t, l) =>
            {
                // The target defaults to "all" and is lowercased before the lookup, so "BOSSES"
                // matches as "bosses" would.
                var target = args.Count == 0 ? "all" : args[0].ToLowerInvariant();
                return Array.IndexOf(EnemyKillTargets.Names, target) < 0
                    ? NoMatch()
                    : Command(new HarnessCommand(HarnessCommandKind.KillEnemies, KillTarget: target));
            }).WithAliases("killall"));
        registry.Add(new ConsoleVerb("enemies.spawns", "allow or stop new enemy spawns", true,
            (args, t, l) =>
            {
                // The bare verb passes true as the current state, so it always binds off. Only
                // "on" turns spawns back on.
                var flag = Flag(args, true);
                return flag.HasValue ? Enabled(HarnessCommandKind.Spawns, flag.Value) : NoMatch();
            }));
        registry.Add(new ConsoleVerb("run.freeze", "stop gameplay", true, (a, t, l) => Command(HarnessCommandKind.Freeze)));
        registry.Add(new ConsoleVerb("run.resume", "start gameplay again", true, (a, t, l) => Command(HarnessCommandKind.Resume)));
        registry.Add(new ConsoleVerb("run.restart", "run the death screen's Retry", true,
            (a, t, l) => Command(HarnessCommandKind.RestartRun)));
        registry.Add(new ConsoleVerb("run.dismiss_levelup", "pick an upgrade in the level-up dialog", true,
            (args, t, l) =>
            {
                var index = 0;
                // No word picks button 0, and a given index must be non-negative.
                if (args.Count > 1 || (args.Count == 1 && !Int(args[0], 0, int.MaxValue, out index)))
                    return NoMatch();
                return Command(new HarnessCommand(HarnessCommandKind.DismissLevelUp,
                    Choice: args.Count == 1 ? index : 0));
            }));
        registry.Add(new ConsoleVerb("run.dismiss_offers", "close, pick or skip the open reward window", true,
            (args, t, l) =>
            {
                switch (args.Count)
                {
                    case 0:
                        return Command(new HarnessCommand(HarnessCommandKind.DismissOffers));
                    // "skip" is matched case-sensitively and is checked before a number. "SKIP"
                    // then fails the integer parse and binds nothing.
                    case 1 when args[0] == "skip":
                        return Command(new HarnessCommand(HarnessCommandKind.DismissOffers, Skip: true));
                    case 1 when Int(args[0], 0, int.MaxValue, out var index):
                        return Command(new HarnessCommand(HarnessCommandKind.DismissOffers, Offer: index));
                    default:
                        return NoMatch();
                }
            }));
        registry.Add(new ConsoleVerb("run.interact", "activate the nearest interactable, or one type", true,
            (args, t, l) =>
            {
                // A quoted empty word is rejected rather than treated as no type.
                if (args.Count > 1 || (args.Count == 1 && args[0].Length == 0)) return NoMatch();
                return Command(new HarnessCommand(HarnessCommandKind.Interact, Interact: new InteractArgs
                {
                    Type = args.Count == 1 ? args[0] : null,
                }));
            }));
        registry.Add(new ConsoleVerb("run.press_death_confirm", "press the death screen's confirm", true,
            (a, t, l) => Command(HarnessCommandKind.PressDeathConfirm)));
        registry.Add(new ConsoleVerb("run.press_summary_restart", "press the run summary's restart", true,
            (a, t, l) => Command(HarnessCommandKind.PressSummaryRestart)));
        registry.Add(new ConsoleVerb("level.list", "list the saved custom-level files", false,
            (a, t, l) => Command(HarnessCommandKind.ListLevels)));
        registry.Add(new ConsoleVerb("level.load", "load a level by path or title, with map/stage/tier/seed/noseed", true,
            LoadLevel).WithAliases("coc").WithRawError()
            .WithCandidates(LevelTitles));
        // A whitespace-only name is rejected, not saved blank.
        registry.Add(new ConsoleVerb("level.save", "save the editor's level, optionally under a name", true,
            (args, t, l) => args.Count > 1 || (args.Count == 1 && args[0].Trim().Length == 0)
                ? NoMatch()
                : Command(new HarnessCommand(HarnessCommandKind.SaveLevel,
                    Path: args.Count == 1 ? args[0] : null))));
        registry.Add(new ConsoleVerb("level.new", "write a blank level and edit it, with map/stage/tier/size", true,
            (args, t, l) => NewLevel(args)));
        registry.Add(new ConsoleVerb("editor", "enter or leave editor mode", true,
            (args, toggles, l) =>
            {
                var flag = Flag(args, toggles.Editor);
                return flag.HasValue ? Enabled(HarnessCommandKind.Editor, flag.Value) : NoMatch();
            }).WithAliases("tfc"));
        registry.Add(new ConsoleVerb("camera.set", "hold the camera at a pose", true,
            (args, t, l) =>
            {
                return args.Count != 6 || !Floats(args, out var v) ? NoMatch()
                    : Command(new HarnessCommand(HarnessCommandKind.Camera,
                        Pose: new CameraPose(v[0], v[1], v[2], v[3], v[4], v[5])));
            }));
        registry.Add(new ConsoleVerb("camera.clear", "return the camera to the game", true,
            (a, t, l) => Command(HarnessCommandKind.CameraClear)));
        registry.Add(new ConsoleVerb("ui.hud", "show or hide the stock HUD", false,
            (args, toggles, l) =>
            {
                var flag = Flag(args, toggles.Hud);
                return flag.HasValue ? Enabled(HarnessCommandKind.Hud, flag.Value) : NoMatch();
            }).WithAliases("tm"));
        registry.Add(new ConsoleVerb("ui.coordinates", "show or hide coordinates", false,
            (args, toggles, l) =>
            {
                var flag = Flag(args, toggles.Coordinates);
                return flag.HasValue ? Enabled(HarnessCommandKind.Coordinates, flag.Value) : NoMatch();
            }));
        // A foreach variable is fresh on each pass, so each perf verb's lambda keeps its own
        // action rather than the last one.
        foreach (var action in PerfActions)
            registry.Add(new ConsoleVerb("perf." + action, PerfHelp(action), true,
                (args, t, l) => Perf(action, args), PerfUsage(action)));
        registry.Add(new ConsoleVerb("time_scale", "hold MyTime.timeScale, or release it with no value", true,
            (args, t, l) => Perf("timescale", args), "usage: time_scale [value]"));
        registry.Add(new ConsoleVerb("debug.screenshot", "save the rendered frame as a PNG", true,
            (args, t, l) => args.Count != 1 || args[0].Trim().Length == 0
                ? NoMatch()
                : Command(new HarnessCommand(HarnessCommandKind.Screenshot, Path: args[0]))));
        registry.Add(new ConsoleVerb("debug.query_objects", "list loaded objects of a type with chosen fields", true,
            (args, t, l) =>
            {
                // A type name is required, and every field name after it must be non-empty.
                if (args.Count < 1 || args[0].Length == 0 || !args.Skip(1).All(f => f.Length > 0))
                    return NoMatch();
                return Command(new HarnessCommand(HarnessCommandKind.QueryObjects, Query: new QueryArgs
                {
                    TypeName = args[0],
                    Fields = args.Skip(1).ToArray(),
                }));
            }));
        registry.Add(new ConsoleVerb("debug.material_dump", "dump the materials under the named objects", true,
            (args, t, l) => args.Count > 1 || (args.Count == 1 && args[0].Trim().Length == 0)
                ? NoMatch()
                : Command(new HarnessCommand(HarnessCommandKind.MaterialDump,
                    Path: args.Count == 1 ? args[0] : null))));
        registry.Add(new ConsoleVerb("debug.shader_report", "list the shaders the game ships and uses", true,
            (a, t, l) => Command(HarnessCommandKind.ShaderReport)));
        registry.Add(new ConsoleVerb("debug.heartbeat", "start or stop the kill-floor heartbeat", true,
            (args, t, l) =>
            {
                // As with enemies.spawns, the bare verb always binds off.
                var flag = Flag(args, true);
                return flag.HasValue ? Enabled(HarnessCommandKind.Heartbeat, flag.Value) : NoMatch();
            }));
        registry.Add(new ConsoleVerb("debug.cells", "start or stop the cell-change log", true,
            (args, t, l) =>
            {
                var flag = Flag(args, true);
                return flag.HasValue ? Enabled(HarnessCommandKind.Cells, flag.Value) : NoMatch();
            }));
        registry.Add(new ConsoleVerb("debug.ui_tree", "list the editor widgets, or the one at a pixel", true,
            (args, t, l) =>
            {
                if (args.Count == 0)
                    return Command(new HarnessCommand(HarnessCommandKind.UiTree, Input: new InputArgs { Action = "ui-tree" }));
                // A pixel needs both coordinates; one coordinate alone is no match.
                return args.Count != 2 || !Float(args[0], out var x) || !Float(args[1], out var y)
                    ? NoMatch()
                    : Command(new HarnessCommand(HarnessCommandKind.UiTree,
                        Input: new InputArgs { Action = "ui-tree", X = x, Y = y }));
            }));
        registry.Add(new ConsoleVerb("debug.click_widget", "click the named editor widget", true,
            (args, t, l) => args.Count != 1 || args[0].Length == 0
                ? NoMatch()
                : Command(new HarnessCommand(HarnessCommandKind.ClickWidget,
                    Input: new InputArgs { Action = "click-widget", Text = args[0] }))));
        registry.Add(new ConsoleVerb("app.quit", "quit the game", true, (a, t, l) => Command(HarnessCommandKind.Quit))
            .WithAliases("qqq"));
        // Player control for the game's own playlist; every music verb binds to the one Music command.
        registry.Add(new ConsoleVerb("music.play", "resume paused music, or play track n", false,
            (args, t, l) => args.Count == 0 ? MusicTransport(args, "play") : MusicTrack(args), "usage: music.play [n]"));
        registry.Add(new ConsoleVerb("music.pause", "pause the current music", false,
            (a, t, l) => MusicTransport(a, "pause")));
        registry.Add(new ConsoleVerb("music.next", "go to the next track", false,
            (a, t, l) => MusicTransport(a, "next")));
        registry.Add(new ConsoleVerb("music.prev", "go to the previous track", false,
            (a, t, l) => MusicTransport(a, "prev")));
        registry.Add(new ConsoleVerb("music.track", "jump to track n", false,
            (a, t, l) => MusicTrack(a), "usage: music.track n"));
        registry.Add(new ConsoleVerb("music.list", "list the tracks, marking the current one", false,
            (a, t, l) => MusicTransport(a, "list")));
        registry.Add(new ConsoleVerb("music.now", "show the current track", false,
            (a, t, l) => MusicTransport(a, "now")));
        return registry;
    }

    // A bare or out-of-range track number is no match, so the verb answers with its usage.
    static ConsoleBindResult MusicTrack(IReadOnlyList<string> args) =>
        args.Count == 1 && Int(args[0], 1, int.MaxValue, out var track)
            ? Command(new HarnessCommand(HarnessCommandKind.Music, Music: new MusicArgs { Action = "track", Track = track }))
            : NoMatch();

    /// <summary>
    /// Transport verbs take no arguments.
    /// </summary>
    static ConsoleBindResult MusicTransport(IReadOnlyList<string> args, string action) =>
        args.Count == 0
            ? Command(new HarnessCommand(HarnessCommandKind.Music, Music: new MusicArgs { Action = action }))
            : NoMatch();

    // The perf actions, each registered as a perf.<action> verb.
    static readonly string[] PerfActions =
        { "report", "status", "start", "reset", "spawn", "timescale", "toggle", "vsync", "render", "physics", "animation", "health", "census" };

    /// <summary>
    /// The reply is an empty string, not null, so the line counts as handled with nothing to print.
    /// </summary>
    static ConsoleBindResult NoCommand() => new(null, "", null, false);
    static ConsoleBindResult NoMatch() => new(null, null, "no match", false);
    static ConsoleBindResult Command(HarnessCommandKind kind) => new(new HarnessCommand(kind), null, null, false);
    static ConsoleBindResult Command(HarnessCommand command) => new(command, null, null, false);
    static ConsoleBindResult Enabled(HarnessCommandKind kind, bool enabled) => new(new HarnessCommand(kind, Enabled: enabled), null, null, false);

    // One line of help per perf action.
    static string PerfHelp(string action) => action switch
    {
        "report" => "frame percentiles for the last window",
        "status" => "the live profiler toggles",
        "start" => "clear the window and start measuring",
        "reset" => "restore every profiler setting",
        "spawn" => "add enemies around the player",
        "timescale" => "hold or release MyTime.timeScale",
        "toggle" => "switch one tick or patch probe",
        "vsync" => "lift or restore the vsync cap",
        "render" => "hide or show enemy renderers",
        "physics" => "freeze or unfreeze enemy rigidbodies",
        "animation" => "stop or resume enemy animation",
        "health" => "park the player's hit points",
        "census" => "count components by type",
        _ => "frame profiler",
    };

    // The usage line each perf action answers with when its arguments do not bind.
    static string PerfUsage(string action) => action switch
    {
        "toggle" => "usage: perf.toggle <target> <on|off>",
        "render" or "vsync" or "physics" or "animation" => "usage: perf." + action + " <on|off>",
        "spawn" => "usage: perf.spawn <1-300>",
        "timescale" => "usage: perf.timescale [value]",
        "health" => "usage: perf.health [hp]",
        _ => "usage: perf." + action,
    };

    // Binds one perf action's arguments; every action becomes a Perf command carrying its PerfArgs.
    static ConsoleBindResult Perf(string action, IReadOnlyList<string> args)
    {
        switch (action)
        {
            case "spawn":
                // The count range 1-300 matches the usage line perf.spawn prints.
                if (args.Count != 1 || !Int(args[0], 1, PerfSpawnPlan.MaxEnemies, out var count))
                    return NoMatch();
                return Command(new HarnessCommand(HarnessCommandKind.Perf,
                    Perf: new PerfArgs { Action = action, Count = count }));
            case "timescale":
                var scale = 0f;
                // With no value, Value stays null, which releases the held time scale. A given
                // value must also pass PerfLimits.ValidTimeScale.
                if (args.Count > 1 || (args.Count != 0 && (!Float(args[0], out scale) || !PerfLimits.ValidTimeScale(scale))))
                    return NoMatch();
                return Command(new HarnessCommand(HarnessCommandKind.Perf,
                    Perf: new PerfArgs { Action = action, Value = args.Count == 1 ? scale : null }));
            case "toggle":
                if (args.Count != 2 || args[0].Length == 0 || OnOff(args[1]) is not bool toggled)
                    return NoMatch();
                return Command(new HarnessCommand(HarnessCommandKind.Perf,
                    Perf: new PerfArgs { Action = action, Target = args[0], Enabled = toggled }));
            case "vsync":
            case "animation":
            case "render":
            case "physics":
                if (args.Count != 1 || OnOff(args[0]) is not bool enabled)
                    return NoMatch();
                return Command(new HarnessCommand(HarnessCommandKind.Perf,
                    Perf: new PerfArgs { Action = action, Enabled = enabled }));
            case "health":
                var hp = 0;
                // With no value, Hp stays null. A given value must lie in 1-100000000.
                if (args.Count > 1 || (args.Count != 0 && !Int(args[0], 1, PerfLimits.MaxPlayerHp, out hp)))
                    return NoMatch();
                return Command(new HarnessCommand(HarnessCommandKind.Perf,
                    Perf: new PerfArgs { Action = action, Hp = args.Count == 1 ? hp : null }));
            default:
                // Every other action takes no arguments.
                if (args.Count != 0)
                    return NoMatch();
                return Command(new HarnessCommand(HarnessCommandKind.Perf,
                    Perf: new PerfArgs { Action = action }));
        }
    }

    // The load-path option set: each map/stage/tier/seed/size names the wire field a console override
    // overwrites, and the keywords each arrive with their value immediately after, so size is accepted
    // only where NewLevel creates one - a stray size on level.load is a usage error, not a silent no-op.
    // A size must be at least the spawn-platform floor; anything smaller could not hold the platform
    // and is hostile input at an API boundary, so it is a usage error rather than a level made too small.
    static OptionSet ParseOverrides(IReadOnlyList<string> args, bool allowSize)
    {
        int? map = null, stage = null, tier = null, seed = null, size = null;
        var unseeded = false;
        for (var i = 0; i < args.Count; i++)
        {
            // Only noseed may be the last word. Any other last word would be a keyword with no
            // value, so "map 2 noseed" binds but "noseed map 2" is rejected, because noseed
            // anywhere else falls to the default arm.
            var lastWord = i == args.Count - 1;
            if (args[i] == "noseed" && lastWord) { unseeded = true; continue; }
            if (lastWord) return OptionSet.Rejected;
            // A repeated keyword keeps its last value, so "map 2 map 3" gives map 3. Stage and
            // tier must be at least 0, seed may be any int, and size must be at least 3. Without
            // allowSize, size falls to the default arm and rejects the whole set.
            var ok = args[i] switch
            {
                "map" => Int(args[i + 1], 0, int.MaxValue, out var v) && Set(v, x => map = x) && ValidMap(v),
                "stage" => Int(args[i + 1], 0, int.MaxValue, out var v) && Set(v, x => stage = x),
                "tier" => Int(args[i + 1], 0, int.MaxValue, out var v) && Set(v, x => tier = x),
                "seed" => Int(args[i + 1], int.MinValue, int.MaxValue, out var v) && Set(v, x => seed = x),
                "size" when allowSize => Int(args[i + 1], BlankLevel.MinimumSize, int.MaxValue, out var v) && Set(v, x => size = x),
                _ => false,
            };
            if (!ok) return OptionSet.Rejected;
            // This skips the value word the keyword just consumed.
            i++;
        }
        return new OptionSet { Map = map, Stage = stage, Tier = tier, Seed = seed, Size = size, Unseeded = unseeded };
    }

    /// <summary>
    /// This lets an assignment sit inside the boolean chain of a switch arm.
    /// </summary>
    static bool Set<T>(T value, Action<T> assign) { assign(value); return true; }

    // The memory write has no UI range to stop it, so an out-of-range map is rejected at the bind.
    // Any declared EMap value except 0 counts.
    static bool ValidMap(int value) =>
        System.Enum.GetValues<EMap>().Any(m => (int)m != 0 && (int)m == value);

    // level.load accepts a saved file by name or a path, and resolves a bare name case-insensitively
    // against level.list. A name that matches more than one saved file is rejected rather than
    // picking one.
    static ConsoleBindResult LoadLevel(IReadOnlyList<string> args, ConsoleToggleState toggles, IReadOnlyList<string> levels)
    {
        // The target must be present and non-blank.
        if (args.Count == 0 || string.IsNullOrWhiteSpace(args[0]))
            return NoMatch();
        var target = ResolveLevelTarget(args[0], levels, out var failure);
        if (target == null)
            return new ConsoleBindResult(null, null, failure, false);

        var optionSet = ParseOverrides(args.Skip(1).ToArray(), allowSize: false);
        // Bad options bind NoMatch, so the player sees the usage even though level.load is
        // raw-error.
        if (optionSet.Bad) return NoMatch();
        // This is tested on the resolved target, so a name that resolved to a saved entry is
        // judged by that entry.
        var bareName = !target.Contains('/') && !target.Contains('\\');
        var overriding = optionSet.Map != null || optionSet.Stage != null || optionSet.Tier != null
            || optionSet.Seed != null || optionSet.Unseeded;
        // In the editor a bare saved name without overrides is loaded by the editor; everything
        // else loads the file with the overrides applied.
        if (toggles.Editor && bareName && !overriding)
            return Command(new HarnessCommand(HarnessCommandKind.EditorLoad, Path: target));
        return Command(new HarnessCommand(HarnessCommandKind.LoadLevel,
            Path: target,
            Overrides: new LoadOverrides(optionSet.Map, optionSet.Stage, optionSet.Tier, optionSet.Seed, null, optionSet.Unseeded)));
    }

    // level.new takes an optional leading title (single token) then map/stage/tier/size; any
    // argument that is not a title or a recognised option is a usage error, not a title.
    static ConsoleBindResult NewLevel(IReadOnlyList<string> args)
    {
        // A non-blank first word is always taken as the title, so options can only follow it.
        var title = args.Count > 0 && args[0].Trim().Length > 0 ? args[0] : null;
        var optionSet = ParseOverrides(args.Skip(title != null ? 1 : 0).ToArray(), allowSize: true);
        if (optionSet.Bad) return NoMatch();
        // Defaults are map 1, stage 0, tier 0 and size 7. The unseeded keyword parses but is not
        // carried here.
        return Command(new HarnessCommand(HarnessCommandKind.NewLevel, Path: title,
            NewLevel: new NewLevelArgs(
                optionSet.Map ?? 1,
                optionSet.Stage ?? 0,
                optionSet.Tier ?? 0,
                optionSet.Size ?? BlankLevel.DefaultSize)));
    }

    // A path is used as declared; a bare name must resolve to exactly one saved file once case,
    // spaces and underscores are set aside, with the filename's .mblevel part ignored, or else
    // match a saved file name exactly.
    static string ResolveLevelTarget(string target, IReadOnlyList<string> levels, out string error)
    {
        error = null;
        var isJson = target.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
        // A path with a directory is used as declared; a bare name targets the saved-file suffix.
        if (target.Contains('/') || target.Contains('\\')) return target;
        // For example, "arena" becomes "arena.mblevel.json", while a name already ending in .json
        // is kept as typed.
        var fileName = isJson ? target : target + ".mblevel.json";
        // With no saved list there is nothing to check against, so the file name is returned
        // unverified.
        if (levels == null || levels.Count == 0) return fileName;

        var wanted = Normalize(target);
        // For example, "My_Arena" and "my arena" both normalize to "myarena" and match the file
        // "My Arena.mblevel.json", whose stem is "My Arena".
        var matches = levels.Where(l => Normalize(LevelStem(l)) == wanted).ToList();
        if (matches.Count == 1) return matches[0];
        if (matches.Count > 1)
        {
            // The error lists every match so the player can retype one exactly. It passes through
            // unchanged because level.load is a raw-error verb.
            error = "'" + target + "' is ambiguous: " + string.Join(", ", matches);
            return null;
        }
        // This catches a typed full file name, whose normalized text differs from any stem. For
        // example, "arena.mblevel.json" normalizes to "arenambleveljson", which never equals the
        // stem "arena".
        var exact = levels.FirstOrDefault(l => string.Equals(l, fileName, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;

        error = "no level named '" + target + "'; run level.list";
        return null;
    }

    // Completion candidates for level.load: the first argument offers every saved level by its
    // file stem, which the console accepts as a name; later words offer none.
    static IEnumerable<string> LevelTitles(int argumentIndex, IReadOnlyList<string> levels) =>
        argumentIndex == 0 && levels != null ? levels.Select(LevelStem) : Enumerable.Empty<string>();

    // Letters and digits only, lowercased: case, spaces, underscores and other marks are set aside,
    // while a non-Latin script's letters are kept.
    static string Normalize(string value) =>
        new string((value ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    static string LevelStem(string fileName)
    {
        // This drops the directory and the last extension, so "a/b.mblevel.json" becomes
        // "b.mblevel". The next line then strips the ".mblevel", ignoring case.
        var name = System.IO.Path.GetFileNameWithoutExtension(fileName);
        const string suffix = ".mblevel";
        return name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ? name[..^suffix.Length] : name;
    }

    // A verb's flag defaults to flipping and may be forced with an on/off word; more than one word is no match.
    static bool? Flag(IReadOnlyList<string> args, bool current) =>
        args.Count == 0 ? !current : args.Count == 1 ? OnOff(args[0]) : null;

    /// <summary>
    /// On and off match in any case; anything else is null, which its callers treat as no match.
    /// </summary>
    static bool? OnOff(string value) => value switch
    {
        _ when string.Equals(value, "on", StringComparison.OrdinalIgnoreCase) => true,
        _ when string.Equals(value, "off", StringComparison.OrdinalIgnoreCase) => false,
        _ => null,
    };

    // Damage is nonlethal unless the second word says lethal; on/off stands for nonlethal on/off.
    static bool? Nonlethal(IReadOnlyList<string> args) =>
        args.Count switch
        {
            1 => true,
            2 when string.Equals(args[1], "lethal", StringComparison.OrdinalIgnoreCase) => false,
            2 when string.Equals(args[1], "nonlethal", StringComparison.OrdinalIgnoreCase) => true,
            2 => OnOff(args[1]),
            _ => null,
        };

    // NumberStyles.Integer with the invariant culture: a fraction, an exponent or trailing text is
    // no number, and the value must lie within [min, max].
    static bool Int(string value, int min, int max, out int parsed) =>
        int.TryParse(value, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out parsed)
        && parsed >= min && parsed <= max;

    static bool Ints(IReadOnlyList<string> args, out int[] values)
    {
        values = null;
        // On a wrong count the values stay null.
        if (args.Count != 2) return false;
        values = new int[2];
        return Int(args[0], int.MinValue, int.MaxValue, out values[0])
            && Int(args[1], int.MinValue, int.MaxValue, out values[1]);
    }

    /// <summary>
    /// In .NET 6 an overflowing value such as "1e39" parses to infinity, so the infinity check
    /// rejects it along with "NaN". The invariant culture means "1,5" is not a number.
    /// </summary>
    static bool Float(string value, out float parsed) =>
        float.TryParse(value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out parsed)
            && !float.IsNaN(parsed)
            && !float.IsInfinity(parsed);

    // Every argument parses or the whole command is no match, rather than a guessed zero.
    static bool Floats(IReadOnlyList<string> args, out float[] values)
    {
        // On the first bad word the partial results are discarded and values is null.
        var parsed = new float[args.Count];
        for (var i = 0; i < args.Count; i++)
            if (!Float(args[i], out parsed[i]))
            {
                values = null;
                return false;
            }
        values = parsed;
        return true;
    }

    /// <summary>
    /// Add is private, so a registry built here stays empty. Only Build fills one.
    /// </summary>
    public ConsoleCommandRegistry() { }

    // Player-facing reply sent when a dev verb is invoked with MEGABONK_DEV off.
    public const string GatedReply = "requires MEGABONK_DEV";

    // The amount range player.damage accepts.
    const int MinDamageAmount = 1;
    const int MaxDamageAmount = 99;

    /// <summary>
    /// Static fields initialize in text order, so this must stay below PerfActions. Build reads
    /// that array, and declared above it, Build would meet a null array and the type would fail to
    /// initialize.
    /// </summary>
    public static ConsoleCommandRegistry Default { get; } = Build();
}
