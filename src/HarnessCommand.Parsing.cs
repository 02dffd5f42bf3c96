/*
 * Turns one JSON text into a HarnessCommand or an error message. TryParse hands the text to
 * TryParseKnown, which parses a JsonObject, reads the string field 'command' and dispatches on it.
 * Argument-free commands are built directly; the rest go to a per-command parser. Those parsers
 * validate their fields through shared readers such as TryGetString, TryGetOptionalInt,
 * TryGetOptionalFloat, TryGetVector3 and TryReadCoordinate, and fill only the record members their
 * command uses. On failure each returns false with an error text and the default command; on
 * success it returns true with error null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MegabonkLevels;

public readonly partial record struct HarnessCommand
{
    /// <summary>
    /// Parses one JSON command; the command's name is recorded on the result.
    /// </summary>
    public static bool TryParse(string json, out HarnessCommand command, out string error)
    {
        // Only on success is the command copied with Name set; on failure the caller gets the
        // default command and the error from TryParseKnown unchanged.
        if (!TryParseKnown(json, out command, out error, out string? name))
            return false;
        // The with-expression overwrites Name with the 'command' string, so {"command":"quit"}
        // yields Kind Quit and Name "quit".
        command = command with { Name = name };
        return true;
    }

    /// <summary>
    /// Does the real work of TryParse and returns the matched command name separately through name
    /// so the caller can stamp it on the result. name stays null when the text is not a JSON object
    /// or lacks a string 'command' field.
    /// </summary>
    private static bool TryParseKnown(string json, out HarnessCommand command, out string error,
        out string? name)
    {
        command = default;
        name = null;
        JsonObject? root;

        // Malformed text makes JsonNode.Parse throw JsonException, and a null string throws
        // ArgumentNullException; both become an error result instead of escaping to the caller.
        try
        {
            root = JsonNode.Parse(json) as JsonObject;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentNullException)
        {
            error = "not valid JSON: " + exception.Message;
            return false;
        }

        // A valid JSON document that is not an object, such as an array, a number or the literal
        // null, ends up here because the 'as' cast yields null.
        if (root is null)
        {
            error = "expected a JSON object";
            return false;
        }
        // The field must be a JSON string; a number, an explicit null or a missing field all fail
        // here.
        if (!TryGetString(root, "command", out name))
        {
            error = "missing string field 'command'";
            return false;
        }

        // Matching is exact and case-sensitive, so "Quit" falls through to the default branch. The
        // argument-free commands below ignore any other fields in the object.
        switch (name)
        {
            case "console": return TryParseConsole(root, out command, out error);
            case "damage": return TryParseDamage(root, out command, out error);
            case "kill-enemies": return TryParseKillEnemies(root, out command, out error);
            case "music": return TryParseMusic(root, out command, out error);
            case "quit":
                command = new HarnessCommand(HarnessCommandKind.Quit, null);
                error = null;
                return true;
            case "freeze":
                command = new HarnessCommand(HarnessCommandKind.Freeze, null);
                error = null;
                return true;
            case "resume":
                command = new HarnessCommand(HarnessCommandKind.Resume, null);
                error = null;
                return true;
            case "invulnerable":
                command = new HarnessCommand(HarnessCommandKind.Invulnerable, null);
                error = null;
                return true;
            case "vulnerable":
                command = new HarnessCommand(HarnessCommandKind.Vulnerable, null);
                error = null;
                return true;
            case "kill":
                command = new HarnessCommand(HarnessCommandKind.Kill, null);
                error = null;
                return true;
            case "restart-run":
                command = new HarnessCommand(HarnessCommandKind.RestartRun, null);
                error = null;
                return true;
            case "press-death-confirm":
                command = new HarnessCommand(HarnessCommandKind.PressDeathConfirm, null);
                error = null;
                return true;
            case "press-summary-restart":
                command = new HarnessCommand(HarnessCommandKind.PressSummaryRestart, null);
                error = null;
                return true;
            case "steam-ready":
                command = new HarnessCommand(HarnessCommandKind.SteamReady, null);
                error = null;
                return true;
            case "state":
                command = new HarnessCommand(HarnessCommandKind.State, null);
                error = null;
                return true;
            case "camera-clear":
                command = new HarnessCommand(HarnessCommandKind.CameraClear, null);
                error = null;
                return true;
            // These seven commands share one shape: a required boolean 'enabled' stored in the
            // Enabled member.
            case "spawns":
                return TryParseEnabledFlag(root, HarnessCommandKind.Spawns, out command, out error);
            case "character-screen":
                return TryParseEnabledFlag(root, HarnessCommandKind.CharacterScreen, out command, out error);
            case "heartbeat":
                return TryParseEnabledFlag(root, HarnessCommandKind.Heartbeat, out command, out error);
            case "cells":
                return TryParseEnabledFlag(root, HarnessCommandKind.Cells, out command, out error);
            case "hud":
                return TryParseEnabledFlag(root, HarnessCommandKind.Hud, out command, out error);
            case "coordinates":
                return TryParseEnabledFlag(root, HarnessCommandKind.Coordinates, out command, out error);
            case "editor":
                return TryParseEnabledFlag(root, HarnessCommandKind.Editor, out command, out error);
            case "key":
                return TryParseKey(root, out command, out error);
            case "mouse":
                return TryParseMouse(root, out command, out error);
            case "type":
                return TryParseType(root, out command, out error);
            case "click-widget":
                return TryParseClickWidget(root, out command, out error);
            case "save-level":
                return TryParseSaveLevel(root, out command, out error);
            case "new-level":
                return TryParseNewLevel(root, out command, out error);
            case "list-levels":
                command = new HarnessCommand(HarnessCommandKind.ListLevels, null);
                error = null;
                return true;
            case "palette":
                command = new HarnessCommand(HarnessCommandKind.Palette, null);
                error = null;
                return true;
            case "query-objects":
                return TryParseQueryObjects(root, out command, out error);
            case "ui-tree":
                return TryParseUiTree(root, out command, out error);
            case "item":
                return TryParseItem(root, out command, out error);
            case "grind-slide":
                return TryParseGrindSlide(root, out command, out error);
            case "fall-damage":
                command = new HarnessCommand(HarnessCommandKind.FallDamage, null);
                error = null;
                return true;
            case "music-probe":
                return TryParseMusicProbe(root, out command, out error);
            case "perf":
                return TryParsePerf(root, out command, out error);
            case "teleport":
                return TryParseTeleport(root, out command, out error);
            case "dismiss-levelup":
                return TryParseDismissLevelUp(root, out command, out error);
            case "dismiss-offers":
                return TryParseDismissOffers(root, out command, out error);
            case "interact":
                return TryParseInteract(root, out command, out error);
            case "camera":
                return TryParseCamera(root, out command, out error);
            case "load-level":
                return TryParseLoadLevel(root, out command, out error);
            // load-bundle and screenshot carry only a required path, stored in the Path member;
            // load-level runs the same path check and then adds optional overrides.
            case "load-bundle":
                return TryParseWithPath(root, HarnessCommandKind.LoadBundle, out command, out error);
            case "material-dump":
                return TryParseMaterialDump(root, out command, out error);
            case "shader-report":
                command = new HarnessCommand(HarnessCommandKind.ShaderReport, null);
                error = null;
                return true;
            case "apply-pending-edits":
                command = new HarnessCommand(HarnessCommandKind.ApplyPendingEdits, null);
                error = null;
                return true;
            case "screenshot":
                return TryParseWithPath(root, HarnessCommandKind.Screenshot, out command, out error);
            // Unknown names are echoed back inside the error text.
            default:
                error = $"unknown command '{name}'";
                return false;
        }
    }

    /// <summary>
    /// Builds a Damage command from a required 'amount' and an optional 'nonlethal' flag. For
    /// {"amount":5} the result is Amount 5 with Nonlethal true.
    /// </summary>
    private static bool TryParseDamage(JsonObject root, out HarnessCommand command, out string error)
    {
        command = default;
        // The amount must be a JSON integer in 1..99; a fractional number such as 2.5 or a string
        // fails TryGetValue<int> and is refused just like an out-of-range value.
        if (root["amount"] is not JsonValue amountNode || !amountNode.TryGetValue(out int amount)
            || amount < 1 || amount > 99)
        {
            error = "field 'amount' must be an integer from 1 to 99";
            return false;
        }
        // Damage is nonlethal unless the request sets the flag to false.
        bool nonlethal = true;
        if (root.TryGetPropertyValue("nonlethal", out var nonlethalNode))
        {
            // An explicit null for 'nonlethal' is not treated as absent: the property exists, the
            // node is not a JsonValue, and the command is refused.
            if (nonlethalNode is not JsonValue nonlethalValue || !nonlethalValue.TryGetValue(out nonlethal))
            {
                error = "field 'nonlethal' must be a boolean";
                return false;
            }
        }

        command = new HarnessCommand(HarnessCommandKind.Damage, null,
            Damage: new DamageArgs { Amount = amount, Nonlethal = nonlethal });
        error = null;
        return true;
    }

    /// <summary>
    /// Builds a Music command; 'action' must be one of MusicActions.Names, compared
    /// case-sensitively.
    /// </summary>
    private static bool TryParseMusic(JsonObject root, out HarnessCommand command, out string error)
    {
        command = default;
        if (!TryGetString(root, "action", out string action) || Array.IndexOf(MusicActions.Names, action) < 0)
        {
            error = "field 'action' must be one of " + string.Join(", ", MusicActions.Names);
            return false;
        }
        int track = 0;
        // Only the 'track' action reads and requires a track number of at least 1; every other
        // action leaves Track at 0, and any 'track' field sent with them is ignored.
        if (action == "track")
        {
            if (root["track"] is not JsonValue trackNode || !trackNode.TryGetValue(out track) || track < 1)
            {
                error = "field 'track' must be an integer of at least 1";
                return false;
            }
        }
        command = new HarnessCommand(HarnessCommandKind.Music, null, Music: new MusicArgs { Action = action, Track = track });
        error = null;
        return true;
    }

    /// <summary>
    /// Validates 'target' against EnemyKillTargets.Names and stores the string itself in
    /// KillTarget.
    /// </summary>
    private static bool TryParseKillEnemies(JsonObject root, out HarnessCommand command, out string error)
    {
        command = default;
        if (!TryGetString(root, "target", out string target) || Array.IndexOf(EnemyKillTargets.Names, target) < 0)
        {
            error = "field 'target' must be one of " + string.Join(", ", EnemyKillTargets.Names);
            return false;
        }
        command = new HarnessCommand(HarnessCommandKind.KillEnemies, null, KillTarget: target);
        error = null;
        return true;
    }

    /// <summary>
    /// Shared by the seven toggle commands; the caller supplies the kind and this method reads only
    /// the flag.
    /// </summary>
    private static bool TryParseEnabledFlag(JsonObject root, HarnessCommandKind kind,
        out HarnessCommand command, out string error)
    {
        command = default;
        // Missing, null and non-boolean values such as 1 or "true" all give the same error.
        if (!root.TryGetPropertyValue("enabled", out var node)
            || node is not JsonValue value || !value.TryGetValue(out bool enabled))
        {
            error = "missing boolean field 'enabled'";
            return false;
        }
        command = new HarnessCommand(kind, null, Enabled: enabled);
        error = null;
        return true;
    }

    /// <summary>
    /// Requires both 'position' and 'rotation' as arrays of three numbers and packs them into one
    /// CameraPose.
    /// </summary>
    private static bool TryParseCamera(JsonObject root, out HarnessCommand command, out string error)
    {
        command = default;
        // The || short-circuits, so when 'position' is bad the error describes it and 'rotation'
        // is never read; on success the second call has already left error null.
        if (!TryGetVector3(root, "position", out var position, out error) ||
            !TryGetVector3(root, "rotation", out var rotation, out error))
            return false;

        // Each array is read as x, y, z, with the three position values passed first and the three
        // rotation values second.
        command = new HarnessCommand(HarnessCommandKind.Camera, null,
            Pose: new CameraPose(position[0], position[1], position[2],
                rotation[0], rotation[1], rotation[2]));
        return true;
    }

    /// <summary>
    /// Builds an Item command from a required non-empty 'name' and an optional 'amount'.
    /// </summary>
    private static bool TryParseItem(JsonObject root, out HarnessCommand command, out string error)
    {
        command = default;
        if (!TryGetString(root, "name", out string name) || name.Length == 0)
        {
            error = "missing non-empty string field 'name'";
            return false;
        }
        int? amount = null;
        // Missing and null 'amount' both count as absent and leave Amount null, which stays
        // distinct from an explicit 0. A given value must be an integer in 0..MaxItemAmount, that
        // is 0..999.
        if (root.TryGetPropertyValue("amount", out var node) && node is not null)
        {
            if (node is not JsonValue amountNode || !amountNode.TryGetValue(out int parsed)
                || parsed < 0 || parsed > MaxItemAmount)
            {
                error = $"field 'amount' must be an integer from 0 to {MaxItemAmount}";
                return false;
            }
            amount = parsed;
        }

        command = new HarnessCommand(HarnessCommandKind.Item, null, Item: new ItemArgs
        {
            Name = name,
            Amount = amount,
        });
        error = null;
        return true;
    }

    /// <summary>
    /// <c>held</c> is optional; when it is left out the command carries no held state.
    /// </summary>
    private static bool TryParseGrindSlide(JsonObject root, out HarnessCommand command, out string error)
    {
        command = default;
        // Missing and null both leave Held null; only a real boolean sets it.
        bool? held = null;
        if (root.TryGetPropertyValue("held", out var node) && node is not null)
        {
            if (node is not JsonValue value || !value.TryGetValue(out bool parsed))
            {
                error = "field 'held' must be a boolean";
                return false;
            }
            held = parsed;
        }
        command = new HarnessCommand(HarnessCommandKind.GrindSlide, null, Held: held);
        error = null;
        return true;
    }

    /// <summary>
    /// Builds a MusicProbe command; the action, variant and optional value travel in InputArgs and
    /// the optional asset path in the Path member.
    /// </summary>
    private static bool TryParseMusicProbe(JsonObject root, out HarnessCommand command, out string error)
    {
        command = default;
        if (!TryGetString(root, "action", out string action) || action.Length == 0)
        {
            error = "missing string field 'action' (decode, play, stop, status, detach)";
            return false;
        }

        // The full set of accepted actions, compared case-sensitively through Array.IndexOf.
        string[] actions =
        {
            "decode", "play", "stop", "status", "restart", "duck", "unduck", "pause", "unpause",
            "mute", "unmute", "clip-null", "pitch", "lowpass", "detach", "native-info", "native-tone",
            "native-play", "radio-next", "seek", "menu-music", "stage-music",
        };
        if (Array.IndexOf(actions, action) < 0)
        {
            error = $"unknown action '{action}'; expected {string.Join(", ", actions)}";
            return false;
        }

        // 'value' is optional for every action; null counts as absent, but a present non-number
        // fails the whole command.
        if (!TryGetOptionalFloat(root, "value", out float? value, out error))
            return false;

        // The bool result is ignored: a missing, null or non-string 'path' leaves assetPath null
        // rather than failing. The same holds for 'variant' below.
        string? assetPath = null;
        TryGetString(root, "path", out assetPath);

        string? variant = null;
        TryGetString(root, "variant", out variant);

        command = new HarnessCommand(HarnessCommandKind.MusicProbe, assetPath,
            Input: new InputArgs { Action = action, Variant = variant, Value = value });
        error = null;
        return true;
    }

    /// <summary>
    /// Builds a Perf command. After the action is checked, 'count' is read only for spawn, 'hp'
    /// only for health and 'enabled' only for the toggling actions, so those fields are ignored
    /// elsewhere; 'value' and 'target' are read for every action.
    /// </summary>
    private static bool TryParsePerf(JsonObject root, out HarnessCommand command, out string error)
    {
        command = default;
        if (!TryGetString(root, "action", out string action) || action.Length == 0)
        {
            error = "missing string field 'action' (report, status, start, reset, spawn, timescale, toggle, vsync, render, physics, animation, health, census)";
            return false;
        }
        // Accepted actions, compared case-sensitively.
        string[] actions =
        {
            "report", "status", "start", "reset", "spawn", "timescale", "toggle", "vsync", "render",
            "physics", "animation", "health", "census",
        };
        if (Array.IndexOf(actions, action) < 0)
        {
            error = $"unknown action '{action}'; expected {string.Join(", ", actions)}";
            return false;
        }

        // For 'spawn' a missing count becomes 0 and is then judged by PerfLimits.ValidSpawnCount;
        // an explicit null or a non-integer already fails inside TryGetOptionalInt. Other actions
        // keep Count at 0.
        int count = 0;
        if (action == "spawn")
        {
            if (!TryGetOptionalInt(root, "count", out int? countValue, out error))
                return false;
            count = countValue ?? 0;
            if (!PerfLimits.ValidSpawnCount(count))
            {
                error = "field 'count' must be an integer from 1 to 300";
                return false;
            }
        }

        // 'value' is parsed for every action and stored as Value, but only 'timescale'
        // range-checks it against PerfLimits; a timescale request without a value passes with
        // Value null.
        if (!TryGetOptionalFloat(root, "value", out float? scale, out error))
            return false;
        if (action == "timescale" && scale is float requestedScale
            && !PerfLimits.ValidTimeScale(requestedScale))
        {
            error = $"field 'value' must be a number from {PerfLimits.MinTimeScale} to {PerfLimits.MaxTimeScale}";
            return false;
        }

        // hp is optional even for 'health'; when given it must satisfy PerfLimits.ValidPlayerHp,
        // and for every other action it stays null.
        int? hp = null;
        if (action == "health")
        {
            if (!TryGetOptionalInt(root, "hp", out int? parsed, out error))
                return false;
            hp = parsed;
            if (hp is int requested && !PerfLimits.ValidPlayerHp(requested))
            {
                error = "field 'hp' must be an integer from 1 to 100000000";
                return false;
            }
        }

        string? target = null;
        TryGetString(root, "target", out target);

        // Enabled defaults to true and is only read for the toggling actions listed next, each of
        // which must then supply a boolean 'enabled'.
        bool enabled = true;
        bool toggles = action == "toggle" || action == "vsync" || action == "render"
            || action == "physics" || action == "animation";
        if (toggles)
        {
            // 'toggle' also needs a non-empty 'target' naming what to switch; vsync, render,
            // physics and animation may leave it out.
            if (action == "toggle" && string.IsNullOrEmpty(target))
            {
                error = "field 'target' must name a perf tick or a probe";
                return false;
            }
            if (!root.TryGetPropertyValue("enabled", out var node)
                || node is not JsonValue value || !value.TryGetValue(out enabled))
            {
                error = "missing boolean field 'enabled'";
                return false;
            }
        }

        command = new HarnessCommand(HarnessCommandKind.Perf, null, Perf: new PerfArgs
        {
            Action = action,
            Target = target,
            Enabled = enabled,
            Count = count,
            Value = scale,
            Hp = hp,
        });
        error = null;
        return true;
    }

    /// <summary>
    /// Takes exactly one of <c>position</c> (three numbers) or <c>cell</c> (two integers).
    /// </summary>
    private static bool TryParseTeleport(JsonObject root, out HarnessCommand command, out string error)
    {
        command = default;
        // ContainsKey is true even for an explicit null, so {"position": null} counts as given and
        // is then refused by TryGetVector3.
        bool hasPosition = root.ContainsKey("position");
        bool hasCell = root.ContainsKey("cell");
        // True when both keys or neither key are present; sending position and cell together, or
        // neither, is refused here.
        if (hasPosition == hasCell)
        {
            error = "give exactly one of 'position' (3 numbers) or 'cell' (2 integers)";
            return false;
        }

        TeleportArgs args;
        if (hasPosition)
        {
            if (!TryGetVector3(root, "position", out var position, out error))
                return false;
            args = new TeleportArgs { Position = position };
        }
        else
        {
            if (!TryGetCell(root, out var cell, out error))
                return false;
            args = new TeleportArgs { Cell = cell };
        }

        // error is already null here because whichever reader succeeded cleared it.
        command = new HarnessCommand(HarnessCommandKind.Teleport, null, Teleport: args);
        return true;
    }

    /// <summary>
    /// Reads 'cell' as exactly two JSON integers, for example [4, 7]; the array is allocated and
    /// the error text preset before any check so every early return reports the same message.
    /// </summary>
    private static bool TryGetCell(JsonObject root, out int[] cell, out string error)
    {
        cell = new int[2];
        error = "field 'cell' must be an array of 2 integers";
        if (root["cell"] is not JsonArray array || array.Count != 2)
            return false;

        for (int i = 0; i < 2; i++)
        {
            // A fractional element such as 4.5 fails TryGetValue<int> and stops the read.
            if (array[i] is not JsonValue number || !number.TryGetValue(out cell[i]))
                return false;
        }
        error = null;
        return true;
    }

    /// <summary>
    /// Builds a DismissLevelUp command whose Choice defaults to 0 when 'choice' is missing or null;
    /// a given value must be a non-negative integer.
    /// </summary>
    private static bool TryParseDismissLevelUp(JsonObject root, out HarnessCommand command, out string error)
    {
        command = default;
        int choice = 0;
        if (root.TryGetPropertyValue("choice", out var node) && node is not null)
        {
            if (node is not JsonValue value || !value.TryGetValue(out choice) || choice < 0)
            {
                error = "field 'choice' must be a non-negative integer";
                return false;
            }
        }

        command = new HarnessCommand(HarnessCommandKind.DismissLevelUp, null, Choice: choice);
        error = null;
        return true;
    }

    /// <summary>
    /// Builds a DismissOffers command. Unlike DismissLevelUp, the choice is kept nullable in Offer
    /// so a missing choice stays distinguishable from 0, and 'skip' defaults to false.
    /// </summary>
    private static bool TryParseDismissOffers(JsonObject root, out HarnessCommand command, out string error)
    {
        command = default;
        int? choice = null;
        if (root.TryGetPropertyValue("choice", out var node) && node is not null)
        {
            if (node is not JsonValue value || !value.TryGetValue(out int taken) || taken < 0)
            {
                error = "field 'choice' must be a non-negative integer";
                return false;
            }
            choice = taken;
        }

        bool skip = false;
        if (root.TryGetPropertyValue("skip", out var skipNode) && skipNode is not null)
        {
            if (skipNode is not JsonValue value || !value.TryGetValue(out skip))
            {
                error = "field 'skip' must be a boolean";
                return false;
            }
        }

        command = new HarnessCommand(HarnessCommandKind.DismissOffers, null, Offer: choice, Skip: skip);
        error = null;
        return true;
    }

    /// <summary>
    /// Builds an Interact command from three optional fields; each treats a missing or null value
    /// as absent and refuses a present value of the wrong shape.
    /// </summary>
    private static bool TryParseInteract(JsonObject root, out HarnessCommand command, out string error)
    {
        command = default;

        string? type = null;
        if (root.TryGetPropertyValue("type", out var typeNode) && typeNode is not null)
        {
            // A type made only of whitespace is refused; an accepted value is stored without
            // trimming.
            if (typeNode is not JsonValue value || !value.TryGetValue(out type) || string.IsNullOrWhiteSpace(type))
            {
                error = "field 'type' must be a non-empty string";
                return false;
            }
        }

        float? max = null;
        if (root.TryGetPropertyValue("maxDistance", out var maxNode) && maxNode is not null)
        {
            // maxDistance must be a finite number above zero, so 0, negative values, NaN and
            // infinities are refused; when absent MaxDistance stays null.
            if (maxNode is not JsonValue value || !value.TryGetValue(out float parsed)
                || float.IsNaN(parsed) || float.IsInfinity(parsed) || parsed <= 0f)
            {
                error = "field 'maxDistance' must be a positive number";
                return false;
            }
            max = parsed;
        }

        bool force = false;
        if (root.TryGetPropertyValue("force", out var forceNode) && forceNode is not null)
        {
            if (forceNode is not JsonValue value || !value.TryGetValue(out force))
            {
                error = "field 'force' must be a boolean";
                return false;
            }
        }

        command = new HarnessCommand(HarnessCommandKind.Interact, null, Interact: new InteractArgs
        {
            Type = type,
            MaxDistance = max,
            Force = force,
        });
        error = null;
        return true;
    }

    /// <summary>
    /// Builds a Key command by reading the action first, then the key name, then the modifiers,
    /// whose check depends on the action already read.
    /// </summary>
    private static bool TryParseKey(JsonObject root, out HarnessCommand command, out string error)
    {
        command = default;
        if (!TryReadAction(root, new[] { "tap", "down", "up" }, out var action, out error))
            return false;

        if (!TryGetString(root, "key", out string key))
        {
            error = "missing string field 'key'";
            return false;
        }
        // KeyNames.IsValid decides which names are accepted; the error text tells the caller that
        // names are case-sensitive UnityEngine.KeyCode members.
        if (!KeyNames.IsValid(key))
        {
            error = $"unknown key '{key}'; names are case-sensitive UnityEngine.KeyCode members from the documented list";
            return false;
        }

        if (!TryReadModifiers(root, action, out var modifiers, out error))
            return false;

        command = new HarnessCommand(HarnessCommandKind.Key, null, Input: new InputArgs
        {
            Action = action,
            Key = key,
            Modifiers = modifiers,
        });
        return true;
    }

    /// <summary>
    /// Reads the optional 'modifiers' list for a key command. Missing or null gives an empty array;
    /// any other value is allowed only with action 'tap' and must be an array of names
    /// KeyNames.IsValid accepts.
    /// </summary>
    private static bool TryReadModifiers(JsonObject root, string action, out string[] modifiers, out string? error)
    {
        modifiers = Array.Empty<string>();
        error = null;
        if (!root.TryGetPropertyValue("modifiers", out var node) || node is null)
            return true;
        // The action check comes before the shape check, so even an empty array is refused for
        // 'down' or 'up'.
        if (action != "tap")
        {
            error = "'modifiers' is only valid for action 'tap'";
            return false;
        }
        if (node is not JsonArray array)
        {
            error = "field 'modifiers' must be an array of key names";
            return false;
        }

        // Names keep their request order and duplicates are not removed; the first bad item stops
        // the read.
        var names = new List<string>();
        foreach (var item in array)
        {
            if (item is not JsonValue value || !value.TryGetValue(out string name))
            {
                error = "field 'modifiers' must be an array of key names";
                return false;
            }
            if (!KeyNames.IsValid(name))
            {
                error = $"unknown modifier key '{name}'";
                return false;
            }
            names.Add(name);
        }
        modifiers = names.ToArray();
        return true;
    }

    /// <summary>
    /// Builds a Mouse command; which fields are read and which are required depends on the action.
    /// </summary>
    private static bool TryParseMouse(JsonObject root, out HarnessCommand command, out string error)
    {
        command = default;
        if (!TryReadAction(root, new[] { "move", "click", "down", "up", "scroll", "clear" }, out var action, out error))
            return false;

        float? x = null;
        float? y = null;
        float? delta = null;
        int button = 0;
        // 'clear' reads no further fields, leaving X, Y and Value null and Button 0.
        if (action != "clear")
        {
            // 'move' requires both coordinates; for other actions they are optional but come as a
            // pair, since each becomes required once the other key is present. For
            // {"action":"click","x":10} x reads fine, then y is required because 'x' exists, and
            // the command fails with "missing number field 'y'".
            bool required = action == "move";
            if (!TryReadCoordinate(root, "x", required || root.ContainsKey("y"), out x, out error)
                || !TryReadCoordinate(root, "y", required || root.ContainsKey("x"), out y, out error))
            {
                return false;
            }
            // 'scroll' requires a 'delta' and never reads 'button'; 'click', 'down' and 'up' read
            // an optional button, while 'move' reads neither.
            if (action == "scroll")
            {
                if (!TryReadCoordinate(root, "delta", required: true, out delta, out error))
                    return false;
            }
            else if (action != "move" && !TryReadButton(root, out button, out error))
            {
                return false;
            }
        }

        // The scroll delta travels in InputArgs.Value.
        command = new HarnessCommand(HarnessCommandKind.Mouse, null, Input: new InputArgs
        {
            Action = action,
            X = x,
            Y = y,
            Button = button,
            Value = delta,
        });
        return true;
    }

    /// <summary>
    /// Shared action reader for key and mouse commands; a missing or non-string action and an
    /// unlisted one give different errors, both listing the allowed names.
    /// </summary>
    private static bool TryReadAction(JsonObject root, string[] allowed, out string action, out string? error)
    {
        if (!TryGetString(root, "action", out action))
        {
            error = "missing string field 'action' (" + string.Join(", ", allowed) + ")";
            return false;
        }
        if (Array.IndexOf(allowed, action) < 0)
        {
            error = $"unknown action '{action}'; expected " + string.Join(", ", allowed);
            return false;
        }
        error = null;
        return true;
    }

    /// <summary>
    /// Reads an optional or required float field. Missing and null are the same: with required
    /// false the call succeeds leaving value null, with required true it fails with a missing-field
    /// error.
    /// </summary>
    private static bool TryReadCoordinate(JsonObject root, string field, bool required,
        out float? value, out string? error)
    {
        value = null;
        error = null;
        if (!root.TryGetPropertyValue(field, out var node) || node is null)
        {
            if (required)
                error = $"missing number field '{field}'";
            return !required;
        }
        // JSON integers such as 10 also read as floats here; strings and booleans are refused.
        if (node is not JsonValue number || !number.TryGetValue(out float parsed))
        {
            error = $"field '{field}' must be a number";
            return false;
        }
        value = parsed;
        return true;
    }

    /// <summary>
    /// Optional mouse button: missing or null gives 0, otherwise it must be 0, 1 or 2.
    /// </summary>
    private static bool TryReadButton(JsonObject root, out int button, out string? error)
    {
        button = 0;
        error = null;
        if (!root.TryGetPropertyValue("button", out var node) || node is null)
            return true;
        if (node is not JsonValue value || !value.TryGetValue(out button) || button < 0 || button > 2)
        {
            error = "field 'button' must be 0 (left), 1 (right) or 2 (middle)";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Builds a ClickWidget command; the widget name travels in InputArgs.Text under the fixed
    /// action "click-widget".
    /// </summary>
    private static bool TryParseClickWidget(JsonObject root, out HarnessCommand command, out string error)
    {
        command = default;
        if (!TryGetString(root, "name", out var name) || name.Length == 0)
        {
            error = "missing non-empty string field 'name'";
            return false;
        }

        command = new HarnessCommand(HarnessCommandKind.ClickWidget, null, Input: new InputArgs
        {
            Action = "click-widget",
            Text = name,
        });
        error = null;
        return true;
    }

    /// <summary>
    /// Builds a MaterialDump command whose optional 'object' name goes into the Path member;
    /// missing or null leaves it null, and an empty or whitespace-only string is refused.
    /// </summary>
    private static bool TryParseMaterialDump(JsonObject root, out HarnessCommand command, out string error)
    {
        command = default;
        string? objectName = null;
        if (root.TryGetPropertyValue("object", out var node) && node is not null)
        {
            if (node is not JsonValue value || !value.TryGetValue(out objectName)
                || objectName.Trim().Length == 0)
            {
                error = "field 'object' must be a non-empty string";
                return false;
            }
        }

        command = new HarnessCommand(HarnessCommandKind.MaterialDump, objectName);
        error = null;
        return true;
    }

    /// <summary>
    /// Builds a SaveLevel command; the optional 'level' name is stored untrimmed in Path, stays
    /// null when missing or null, and is refused when blank.
    /// </summary>
    private static bool TryParseSaveLevel(JsonObject root, out HarnessCommand command, out string error)
    {
        command = default;
        string? name = null;
        if (root.TryGetPropertyValue("level", out var node) && node is not null)
        {
            if (node is not JsonValue value || !value.TryGetValue(out name)
                || name.Trim().Length == 0)
            {
                error = "field 'level' must be a non-empty string";
                return false;
            }
        }

        command = new HarnessCommand(HarnessCommandKind.SaveLevel, name);
        error = null;
        return true;
    }

    /// <summary>
    /// Builds a NewLevel command, resolving every optional number to a concrete value so
    /// NewLevelArgs never holds nulls.
    /// </summary>
    private static bool TryParseNewLevel(JsonObject root, out HarnessCommand command, out string error)
    {
        command = default;
        string? name = null;
        if (root.TryGetPropertyValue("level", out var node) && node is not null)
        {
            if (node is not JsonValue value || !value.TryGetValue(out name)
                || name.Trim().Length == 0)
            {
                error = "field 'level' must be a non-empty string";
                return false;
            }
        }

        // These readers treat an explicit null as an error rather than as absent, unlike the
        // 'level' check above.
        if (!TryGetOptionalInt(root, "map", out var map, out error)
            || !TryGetOptionalInt(root, "stageIndex", out var stageIndex, out error)
            || !TryGetOptionalInt(root, "tier", out var tier, out error)
            || !TryGetOptionalInt(root, "size", out var size, out error))
        {
            return false;
        }

        // A missing map defaults to Forest; None is a defined member but is still refused
        // here, unlike in load-level.
        int resolvedMap = map ?? (int)EMap.Forest;
        if (!Enum.IsDefined(typeof(EMap), resolvedMap) || resolvedMap == (int)EMap.None)
        {
            error = $"field 'map' must be one of {string.Join(", ", Enum.GetValues<EMap>().Where(m => m != EMap.None).Select(m => (int)m))}, got {resolvedMap}";
            return false;
        }
        // stageIndex and tier default to 0 and only negative values are refused; no upper bound is
        // checked here.
        if (stageIndex is { } requestedStage && requestedStage < 0)
        {
            error = "field 'stageIndex' must not be negative";
            return false;
        }
        if (tier is { } requestedTier && requestedTier < 0)
        {
            error = "field 'tier' must not be negative";
            return false;
        }
        // A missing size falls back to BlankLevel.DefaultSize, and the resolved value, default or
        // given, is checked against BlankLevel.MinimumSize.
        int resolvedSize = size ?? BlankLevel.DefaultSize;
        if (resolvedSize < BlankLevel.MinimumSize)
        {
            error = $"field 'size' must be at least 3, got {resolvedSize}";
            return false;
        }

        command = new HarnessCommand(HarnessCommandKind.NewLevel, name,
            NewLevel: new NewLevelArgs(resolvedMap, stageIndex ?? 0, tier ?? 0, resolvedSize));
        error = null;
        return true;
    }

    /// <summary>
    /// Builds a QueryObjects command from a required non-empty 'type', an optional list of field
    /// names and an optional depth.
    /// </summary>
    private static bool TryParseQueryObjects(JsonObject root, out HarnessCommand command, out string error)
    {
        command = default;
        if (!TryGetString(root, "type", out string typeName) || typeName.Length == 0)
        {
            error = "missing non-empty string field 'type'";
            return false;
        }

        var fields = new List<string>();
        if (root.TryGetPropertyValue("fields", out var fieldsNode) && fieldsNode is not null)
        {
            // The error is assigned before the checks so each early return inside the loop carries
            // it; a successful parse clears it at the end.
            error = "field 'fields' must be an array of non-empty field names";
            if (fieldsNode is not JsonArray array)
                return false;
            // An empty array is accepted and gives the same empty list as a missing or null
            // 'fields'; order and duplicates are kept.
            foreach (var item in array)
            {
                if (item is not JsonValue value || !value.TryGetValue(out string fieldName)
                    || fieldName.Length == 0)
                    return false;
                fields.Add(fieldName);
            }
        }

        // Depth defaults to 0 and must stay within 0..6 when given, so 7 or -1 is refused.
        int depth = 0;
        if (root.TryGetPropertyValue("depth", out var depthNode) && depthNode is not null)
        {
            error = "field 'depth' must be an integer from 0 to 6";
            if (depthNode is not JsonValue value || !value.TryGetValue(out depth)
                || depth < 0 || depth > 6)
            {
                return false;
            }
        }

        command = new HarnessCommand(HarnessCommandKind.QueryObjects, null,
            Query: new QueryArgs { TypeName = typeName, Fields = fields, Depth = depth });
        error = null;
        return true;
    }

    /// <summary>
    /// Builds a UiTree command whose point is optional but needs both x and y once either key is
    /// present; with neither, X and Y stay null.
    /// </summary>
    private static bool TryParseUiTree(JsonObject root, out HarnessCommand command, out string error)
    {
        command = default;
        if (!TryReadCoordinate(root, "x", root.ContainsKey("y"), out float? x, out error)
            || !TryReadCoordinate(root, "y", root.ContainsKey("x"), out float? y, out error))
        {
            return false;
        }

        command = new HarnessCommand(HarnessCommandKind.UiTree, null, Input: new InputArgs
        {
            Action = "ui-tree",
            X = x,
            Y = y,
        });
        return true;
    }

    /// <summary>
    /// The line must contain a non-whitespace character; it is stored as given, without trimming,
    /// in the Line member.
    /// </summary>
    private static bool TryParseConsole(JsonObject root, out HarnessCommand command, out string error)
    {
        command = default;
        if (!TryGetString(root, "line", out var line) || string.IsNullOrWhiteSpace(line))
        {
            error = "console needs a non-empty string field 'line'";
            return false;
        }
        command = new HarnessCommand(HarnessCommandKind.Console, null, Line: line);
        error = null;
        return true;
    }

    /// <summary>
    /// Builds a Type command whose text goes into InputArgs.Text under the fixed action "type".
    /// </summary>
    private static bool TryParseType(JsonObject root, out HarnessCommand command, out string error)
    {
        command = default;
        if (!TryGetString(root, "text", out var text) || text.Length == 0)
        {
            error = "missing non-empty string field 'text'";
            return false;
        }
        // Length counts UTF-16 code units; with MaxTypeLength at 200, a 201-character text is
        // refused with "field 'text' is 201 characters; the maximum is 200".
        if (text.Length > MaxTypeLength)
        {
            error = $"field 'text' is {text.Length} characters; the maximum is {MaxTypeLength}";
            return false;
        }

        command = new HarnessCommand(HarnessCommandKind.Type, null, Input: new InputArgs
        {
            Action = "type",
            Text = text,
        });
        error = null;
        return true;
    }

    /// <summary>
    /// Reads a field as an array of exactly three numbers. The array is allocated and the error
    /// preset first, so a missing field, a wrong length or any non-number element all report the
    /// same message; only full success clears the error.
    /// </summary>
    private static bool TryGetVector3(JsonObject root, string field, out float[] values, out string error)
    {
        values = new float[3];
        error = $"missing field '{field}' as an array of 3 numbers";

        if (!root.TryGetPropertyValue(field, out var node) || node is not JsonArray array || array.Count != 3)
            return false;

        for (int i = 0; i < 3; i++)
        {
            if (array[i] is not JsonValue number || !number.TryGetValue(out values[i]))
                return false;
        }
        error = null;
        return true;
    }

    /// <summary>
    /// Shared by load-bundle, screenshot and load-level: requires a 'path' with at least one
    /// non-whitespace character and builds a command of the given kind with it as Path.
    /// </summary>
    private static bool TryParseWithPath(JsonObject root, HarnessCommandKind kind,
        out HarnessCommand command, out string error)
    {
        command = default;
        if (!TryGetString(root, "path", out var path) || string.IsNullOrWhiteSpace(path))
        {
            error = "missing non-empty string field 'path'";
            return false;
        }

        command = new HarnessCommand(kind, path);
        error = null;
        return true;
    }

    /// <summary>
    /// Every field is optional over a bare path. <c>seed</c> may be given as <c>null</c> to ask for
    /// an unseeded run, which is kept apart from a seed that is simply missing.
    /// </summary>
    private static bool TryParseLoadLevel(JsonObject root, out HarnessCommand command, out string error)
    {
        // The path check runs first, so a request without a path fails before any override is
        // looked at.
        if (!TryParseWithPath(root, HarnessCommandKind.LoadLevel, out command, out error))
            return false;

        if (!TryGetOptionalInt(root, "map", out var map, out error)
            || !TryGetOptionalInt(root, "stageIndex", out var stageIndex, out error)
            || !TryGetOptionalInt(root, "tier", out var tier, out error)
            || !TryGetSeedField(root, out var seed, out bool unseeded, out error))
        {
            // TryParseWithPath has already built a command, so it is reset here to keep the
            // default command on every failed parse.
            command = default;
            return false;
        }

        // Only a given map is checked, against every defined EMap value; an undefined number is
        // refused with the list of valid values.
        if (map is int mapValue && !Enum.IsDefined(typeof(EMap), mapValue))
        {
            command = default;
            error = $"field 'map' must be one of {string.Join(", ", Enum.GetValues<EMap>().Select(m => (int)m))}, got {mapValue}";
            return false;
        }

        // 'character' is read without error handling, so a missing, null or non-string value
        // becomes null. Seed and unseeded come from TryGetSeedField and are passed together.
        command = command with
        {
            Overrides = new LoadOverrides(map, stageIndex, tier, seed,
                TryGetString(root, "character", out var character) ? character : null, unseeded),
        };
        return true;
    }

    /// <summary>
    /// Three outcomes for 'seed': missing leaves seed null and unseeded false, an explicit null
    /// sets unseeded true, and an integer sets seed; anything else, such as 1.5 or "42", is an
    /// error.
    /// </summary>
    private static bool TryGetSeedField(JsonObject root, out int? seed, out bool unseeded, out string? error)
    {
        seed = null;
        unseeded = false;
        error = null;
        if (!root.TryGetPropertyValue("seed", out var node))
            return true;
        if (node is null)
        {
            unseeded = true;
            return true;
        }
        if (node is JsonValue value && value.TryGetValue(out int parsed))
        {
            seed = parsed;
            return true;
        }
        error = "field 'seed' must be an integer or null";
        return false;
    }

    /// <summary>
    /// Missing gives null and success. Unlike TryGetOptionalFloat, an explicit JSON null is not
    /// treated as absent and fails, as do fractional numbers and integers outside the int range.
    /// </summary>
    private static bool TryGetOptionalInt(JsonObject root, string field, out int? value, out string? error)
    {
        value = null;
        error = null;
        if (!root.TryGetPropertyValue(field, out var node))
            return true;
        if (node is JsonValue valueNode && valueNode.TryGetValue(out int parsed))
        {
            value = parsed;
            return true;
        }
        error = $"field '{field}' must be an integer";
        return false;
    }

    /// <summary>
    /// Missing and null both give null with success; any other non-number fails.
    /// </summary>
    private static bool TryGetOptionalFloat(JsonObject root, string field, out float? value, out string? error)
    {
        value = null;
        error = null;
        if (!root.TryGetPropertyValue(field, out var node) || node is null)
            return true;
        if (node is JsonValue valueNode && valueNode.TryGetValue(out float parsed))
        {
            value = parsed;
            return true;
        }
        error = $"field '{field}' must be a number";
        return false;
    }

    /// <summary>
    /// Returns true only for a present JSON string; a missing field, null, number, boolean, array
    /// or object all return false with value null, despite the non-nullable out type.
    /// </summary>
    private static bool TryGetString(JsonObject root, string field, out string value)
    {
        value = null!;
        if (root.TryGetPropertyValue(field, out var node) && node is JsonValue valueNode)
            return valueNode.TryGetValue(out value!);
        return false;
    }
}
