using System.Text.Json;
using System.Text.Json.Nodes;

namespace MegabonkLevels;

/// <summary>Optional level fields for the custom level editor, and the 
/// single place that applies values to the schema.</summary>
public static class LevelSettings
{
    /// <summary>
    /// The editable field names, in JSON spelling; Change refuses anything not listed here.
    /// </summary>
    public static readonly string[] Fields =
    {
        "playerStart", "bossSpawnPosition", "killFloorY", "maxSlopeAngle",
        "grindRequiresSlide", "fallDamageCharacter", "fallDamageFreeHeight",
        "noGrass", "randomizeShadyGuy", "randomizeChests", "randomizeMoai",
        "extraShrines",
        "extraShrineKinds", "extraShrinesMax", "shrineSpots",
        "guaranteedShrineKinds", "shrineKindRanges", "shrineGuarantees",
        "shrineKindSpacing",
        "groundZones", "bossPool", "minibossPool", "lavaZones",
        "chestLuckRange", "music", "title", "description", "mapDescription", "allowedCharacters",
        "map", "stageIndex", "tier", "seed"
    };

    /// <summary>Kept as text. `music` may be an empty string; the others may 
    /// be absent.</summary>
    private static readonly string[] TextFields =
        { "music", "title", "description", "mapDescription", "fallDamageCharacter" };

    /// <remarks>An absent field reads as "null".</remarks>
    public static string Read(LevelFile level, string field)
    {
        // Reading through the serialized JSON gives each field the same spelling and shape that
        // Change writes back.
        var node = JsonNode.Parse(LevelFileSerializer.Serialize(level))![field];
        return TextFields.Contains(field) && node != null
            ? node.GetValue<string>()
            // Null is a real, settable state for bossSpawnPosition and 
            // killFloorY, so it, and an absent field, read as the word "null".
            : node?.ToJsonString() ?? "null";
    }

    /// <summary>Applies one editor field by editing the level's JSON, so the 
    /// change goes through exactly the validation a hand-written file gets. 
    /// Empty text clears a text field; anything else must be valid JSON.
    /// Throws ArgumentException with a message worth showing.</summary>
    public static LevelFile Change(LevelFile level, string field, string text)
    {
        // Nothing outside the editable fields may be touched through this: the
        // rest are either derived or would desynchronise the level from its
        // edits and its hints.
        if (!Fields.Contains(field))
            throw new ArgumentException("This field is derived or not editable.");
        try
        {
            // The whole level is round-tripped through JSON, so a rejected value leaves the passed
            // level untouched.
            JsonObject json = JsonNode.Parse(LevelFileSerializer.Serialize(level))!.AsObject();
            // Parsed rather than stored raw, so non-text fields keep their
            // JSON shape instead of becoming strings.
            json[field] = TextFields.Contains(field) ? (
                string.IsNullOrEmpty(text) ? null : JsonValue.Create(text)
            ) : JsonNode.Parse(text);
            // Deserializing again is where a value of the wrong JSON type fails, and that failure
            // becomes the field-named error below.
            var updated = LevelFileSerializer.Deserialize(json.ToJsonString());
            Validate(updated);
            // Any one of map, stage index, seed or tier counts as a generation change; other
            // fields may change freely while edits exist.
            if ((updated.Map != level.Map || updated.StageIndex != level.StageIndex
                || updated.Seed != level.Seed || updated.Tier != level.Tier)
                // Recorded edits carry absolute coordinates and target objects
                // by generation slot, so they make no sense on a different
                // terrain: discarding them silently would throw away the
                // person's work.
                && level.Edits.Count > 0)
                throw new ArgumentException(
                    "Generation changes require a fresh level: existing edits "
                    + "target this map and seed.");
            return updated;
        }
        catch (Exception caught) when (caught is JsonException
            or InvalidOperationException or FormatException)
        {
            // Naming the field turns "The JSON value could not be converted to
            // System.Nullable`1" into something a person can act on.
            throw new ArgumentException(
                $"Invalid value for {field}. Use JSON for numbers, booleans and arrays.", caught);
        }
    }

    /// <summary>Checks every optional setting and the generation settings. 
    /// NaN passes every plain range comparison, because each such comparison 
    /// is false for it, so finiteness is checked explicitly.</summary>
    public static void Validate(LevelFile level)
    {
        // Markers and the kill floor are coordinates, not ranges, so each gets
        // the same finiteness check.
        ValidatePosition(level.PlayerStart);
        ValidatePosition(level.BossSpawnPosition);
        // The kill floor check is skipped when the value is null; slope must be finite, and 90
        // itself is refused.
        if (level.KillFloorY is float kill && !float.IsFinite(kill) || level.MaxSlopeAngle is
            float slope && (!float.IsFinite(slope) || slope < 0 || slope >= 90))
            throw new ArgumentException(
                "Kill floor must be finite; slope angle must be in [0,90).");
        // The default map value is refused even though it is a defined member of the enum.
        if (!Enum.IsDefined(typeof(EMap), level.Map) || level.Map == default
            || level.StageIndex < 0 || level.Tier < 0)
            throw new ArgumentException("Invalid generation settings.");
        if (!string.IsNullOrEmpty(level.Music)
            && !LevelMusicReference.TryParse(level.Music, out _))
                throw new ArgumentException("Music must be a bundle: or track: reference.");
        // Names match ignoring case, so "Tony" passes; an empty list passes too.
        if (level.AllowedCharacters != null && level.AllowedCharacters.Any(
            name => !new[] { "calcium", "tony", "tonymczoom" }.Contains(name, StringComparer.OrdinalIgnoreCase)))
                throw new ArgumentException("Allowed characters are calcium, tony and tonymczoom.");
        // Only a real roster name resolves: a misspelling is an error here.
        if (!string.IsNullOrEmpty(level.FallDamageCharacter)
            && FallDamagePolicy.ReferenceCharacter(level.FallDamageCharacter) == null)
            throw new ArgumentException(
                "The fall damage character must be calcium, tony or tonymczoom.");
        if (level.FallDamageFreeHeight is float freeHeight
            && (!float.IsFinite(freeHeight) || freeHeight < 0))
            throw new ArgumentException(
                "The free fall height must be finite and non-negative.");
        // Both the count and the optional maximum are capped at 32, and the maximum may not be
        // below the count.
        if (level.ExtraShrines < 0 || level.ExtraShrines > ExtraShrines.MaxCount)
            throw new ArgumentException(
                $"Extra shrine count must be between 0 and {ExtraShrines.MaxCount}.");
        if (level.ExtraShrinesMax is int max
            && (max < level.ExtraShrines || max > ExtraShrines.MaxCount))
            throw new ArgumentException(
                $"The extra shrine maximum must be between the count and {ExtraShrines.MaxCount}.");
        if (level.ShrineSpots != null
            && level.ShrineSpots.Any(spot => spot.Count != 3 || spot.Any(v => !float.IsFinite(v))))
            throw new ArgumentException(
                "Each shrine spot is three finite coordinates.");
        if (level.GuaranteedShrineKinds != null && level.GuaranteedShrineKinds.Any(
            name => !ExtraShrines.IsKnownKind(name)))
            throw new ArgumentException(
                "Guaranteed shrine kinds are challenge, magnet, cursed, greed, balance, moai, charge and shadyGuy.");
        // Each range is a two-element list with 0 <= low <= high <= 32; a list of any other length
        // fails.
        if (level.ShrineKindRanges != null && level.ShrineKindRanges.Any(
            pair => !(ExtraShrines.IsKnownKind(pair.Key) && pair.Value is { Count: 2 }
                && pair.Value[0] is >= 0 and var low
                && pair.Value[1] is var high && low <= high && high <= ExtraShrines.MaxCount)))
            throw new ArgumentException(
                $"Shrine kind ranges name a known kind with a minimum and maximum between 0 and {ExtraShrines.MaxCount}.");
        // Guarantees, zones, pools and lava zones raise their own errors from these calls.
        ShrineGuarantees.Validate(level.ShrineGuarantees);
        // Every gap finite and non-negative, and every name unique ignoring case.
        if (level.ShrineKindSpacing != null && (level.ShrineKindSpacing.Any(pair =>
            !ExtraShrines.IsKnownKind(pair.Key) || !float.IsFinite(pair.Value)
            || pair.Value < 0)
            || level.ShrineKindSpacing.Keys.Distinct(StringComparer.OrdinalIgnoreCase).Count()
                != level.ShrineKindSpacing.Count))
            throw new ArgumentException("Shrine kind spacing names unique known kinds with finite non-negative horizontal gaps.");
        GroundZones.Validate(level.GroundZones);
        BossPools.Validate(level.BossPool, "bossPool");
        BossPools.Validate(level.MinibossPool, "minibossPool");
        LavaZones.Validate(level.LavaZones);
        // Equal bounds pass, so [1.5, 1.5] gives a fixed luck value.
        if (level.ChestLuckRange != null && (level.ChestLuckRange.Count != 2
            || level.ChestLuckRange.Any(v => !float.IsFinite(v))
            || level.ChestLuckRange[0] > level.ChestLuckRange[1]))
            throw new ArgumentException(
                "The chest luck range is two finite numbers, minimum then maximum.");
        // One unknown kind invalidates the whole list.
        if (level.ExtraShrineKinds != null && level.ExtraShrineKinds.Any(name => !ExtraShrines.IsKnownKind(name)))
            throw new ArgumentException(
                "Extra shrine kinds are challenge, magnet, cursed, greed, balance, moai, charge and shadyGuy.");
    }

    /// <summary>
    /// Null is allowed and means the default marker position is used.
    /// </summary>
    private static void ValidatePosition(IReadOnlyList<float>? position)
    {
        if (position != null && (position.Count != 3
            || position.Any(value => !float.IsFinite(value))))
            throw new ArgumentException(
                "A marker needs three finite coordinates, or null to use the default.");
    }

    /// <summary>Copies one level's settings and generation fields onto 
    /// another, keeping the destination's edits.</summary>
    public static LevelFile CopyTo(LevelFile settings, LevelFile destination)
    {
        // Every editable field is copied, so only the edits stay the destination's own.
        return destination with
        {
            NoGrass = settings.NoGrass,
            PlayerStart = settings.PlayerStart,
            BossSpawnPosition = settings.BossSpawnPosition,
            KillFloorY = settings.KillFloorY,
            MaxSlopeAngle = settings.MaxSlopeAngle,
            GrindRequiresSlide = settings.GrindRequiresSlide,
            FallDamageCharacter = settings.FallDamageCharacter,
            FallDamageFreeHeight = settings.FallDamageFreeHeight,
            RandomizeShadyGuy = settings.RandomizeShadyGuy,
            RandomizeChests = settings.RandomizeChests,
            RandomizeMoai = settings.RandomizeMoai,
            ExtraShrines = settings.ExtraShrines,
            ExtraShrineKinds = settings.ExtraShrineKinds,
            ExtraShrinesMax = settings.ExtraShrinesMax,
            ShrineSpots = settings.ShrineSpots,
            GuaranteedShrineKinds = settings.GuaranteedShrineKinds,
            ShrineKindRanges = settings.ShrineKindRanges,
            ShrineGuarantees = settings.ShrineGuarantees,
            ShrineKindSpacing = settings.ShrineKindSpacing,
            GroundZones = settings.GroundZones,
            BossPool = settings.BossPool,
            MinibossPool = settings.MinibossPool,
            LavaZones = settings.LavaZones,
            ChestLuckRange = settings.ChestLuckRange,
            Music = settings.Music,
            Title = settings.Title,
            Description = settings.Description,
            MapDescription = settings.MapDescription,
            AllowedCharacters = settings.AllowedCharacters,
            Map = settings.Map,
            StageIndex = settings.StageIndex,
            Tier = settings.Tier,
            Seed = settings.Seed
        };
    }
}
