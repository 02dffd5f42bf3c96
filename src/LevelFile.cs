/*
 * Defines the stored form of a level as an immutable record. The required fields give the map,
 * stage, tier, seed, content packs and edit list. The many optional settings default to null,
 * false or zero, and most nullable ones are left out of written JSON when null (BossRedirect when
 * false). Equals is rewritten so that lists and dictionaries compare by contents rather than by
 * reference, using the two private helpers plus inline checks for nested lists and keyed maps.
 * GetHashCode hashes only scalar fields and the counts of Packs and Edits, which stays consistent
 * because equal records always share those values. Packs and Edits are read without null checks,
 * so both must be non-null for Equals and GetHashCode to run.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace MegabonkLevels;

/// <summary>
/// On-disk level format. <c>Baseline</c> records how the level's terrain first
/// exists: absent or <c>"generated"</c> means the terrain comes from the map's
/// own generation, <c>"none"</c> marks a from-scratch level.
/// </summary>
public readonly record struct LevelFile(
    int SchemaVersion,
    string GameBuildId,
    EMap Map,
    int StageIndex,
    int Tier,
    int Seed,
    IReadOnlyDictionary<string, string> Packs,
    IReadOnlyList<EditOp> Edits,
    bool NoGrass = false,
    IReadOnlyList<float>? PlayerStart = null,
    float? MaxSlopeAngle = null,
    string? Music = null,
    string? Title = null,
    string? Description = null,
    IReadOnlyList<string>? AllowedCharacters = null,
    string? MapDescription = null,
    float? KillFloorY = null,
    IReadOnlyList<float>? BossSpawnPosition = null,
    bool GrindRequiresSlide = false,
    string? FallDamageCharacter = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyDictionary<string, string>? PackKitVersions = null,
    bool RandomizeShadyGuy = false,
    bool RandomizeChests = false,
    bool RandomizeMoai = false,
    int ExtraShrines = 0,
    IReadOnlyList<string>? ExtraShrineKinds = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ExtraShrinesMax = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<IReadOnlyList<float>>? ShrineSpots = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? GuaranteedShrineKinds = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyDictionary<string, IReadOnlyList<int>>? ShrineKindRanges = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<ShrineGuarantee>? ShrineGuarantees = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyDictionary<string, float>? ShrineKindSpacing = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<GroundZone>? GroundZones = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? BossPool = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? MinibossPool = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<LavaZone>? LavaZones = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<float>? ChestLuckRange = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Baseline = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] LevelGrid? Grid = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SpawnPoint? Spawn = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SpawnPoint? BossSpawner = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool BossRedirect = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] float? FallDamageFreeHeight = null)
{
    // Schema number of the current format. Equals compares SchemaVersion directly, so two records
    // whose other contents all match but whose versions differ are not equal.
    public const int CurrentSchemaVersion = 4;
    // Baseline value for terrain that comes from the map's own generation. Equals compares
    // Baseline as a plain string, so a record with a null Baseline and one with "generated" are
    // unequal, even though the format gives both the same meaning. IsFromScratch is false for
    // both.
    public const string GeneratedBaseline = "generated";
    // Baseline value that marks a from-scratch level. IsFromScratch tests for this exact,
    // case-sensitive string, so "None" or any other value reads as not from scratch.
    public const string NoBaseline = "none";

    /// <summary>True for a from-scratch level (Baseline is "none").</summary>
    public bool IsFromScratch => Baseline == NoBaseline;

    // IReadOnlyDictionary / IReadOnlyList have no value equality, so the
    // synthesized record equality would be reference equality; decide
    // membership and contents here instead.
    public bool Equals(LevelFile other)
        => SchemaVersion == other.SchemaVersion
        && GameBuildId == other.GameBuildId
        && Map == other.Map
        && StageIndex == other.StageIndex
        && Tier == other.Tier
        && Seed == other.Seed
        && PacksDictionaryEquals(Packs, other.Packs)
        && (PackKitVersions is null
            ? other.PackKitVersions is null
            : other.PackKitVersions is not null
              && PacksDictionaryEquals(PackKitVersions, other.PackKitVersions))
        && NoGrass == other.NoGrass
        && ListEquals(PlayerStart, other.PlayerStart)
        && MaxSlopeAngle == other.MaxSlopeAngle
        && KillFloorY == other.KillFloorY
        && GrindRequiresSlide == other.GrindRequiresSlide
        && FallDamageCharacter == other.FallDamageCharacter
        && FallDamageFreeHeight == other.FallDamageFreeHeight
        && RandomizeShadyGuy == other.RandomizeShadyGuy
        && RandomizeChests == other.RandomizeChests
        && RandomizeMoai == other.RandomizeMoai
        && ExtraShrines == other.ExtraShrines
        && ListEquals(ExtraShrineKinds, other.ExtraShrineKinds)
        && ExtraShrinesMax == other.ExtraShrinesMax
        && (ShrineSpots is null
            ? other.ShrineSpots is null
            : other.ShrineSpots is not null
              && ShrineSpots.Count == other.ShrineSpots.Count
              && ShrineSpots.Zip(other.ShrineSpots).All(pair => ListEquals(pair.First, pair.Second)))
        && ListEquals(GuaranteedShrineKinds, other.GuaranteedShrineKinds)
        && (ShrineKindRanges is null
            ? other.ShrineKindRanges is null
            : other.ShrineKindRanges is not null
              && ShrineKindRanges.Count == other.ShrineKindRanges.Count
              && ShrineKindRanges.All(pair =>
                  other.ShrineKindRanges.TryGetValue(pair.Key, out IReadOnlyList<int>? otherRange)
                  && ListEquals(pair.Value, otherRange)))
        && ListEquals(ShrineGuarantees, other.ShrineGuarantees)
        && (ShrineKindSpacing is null
            ? other.ShrineKindSpacing is null
            : other.ShrineKindSpacing is not null
              && ShrineKindSpacing.Count == other.ShrineKindSpacing.Count
              && ShrineKindSpacing.All(pair =>
                  other.ShrineKindSpacing.TryGetValue(pair.Key, out float otherSpacing)
                  && pair.Value == otherSpacing))
        && ListEquals(GroundZones, other.GroundZones)
        && ListEquals(BossPool, other.BossPool)
        && ListEquals(MinibossPool, other.MinibossPool)
        && ListEquals(LavaZones, other.LavaZones)
        && ListEquals(ChestLuckRange, other.ChestLuckRange)
        && ListEquals(BossSpawnPosition, other.BossSpawnPosition)
        && Music == other.Music
        && Title == other.Title
        && Description == other.Description
        && MapDescription == other.MapDescription
        && ListEquals(AllowedCharacters, other.AllowedCharacters)
        && Baseline == other.Baseline
        && Grid.Equals(other.Grid)
        && Spawn.Equals(other.Spawn)
        && BossSpawner.Equals(other.BossSpawner)
        && BossRedirect == other.BossRedirect
        && Edits.SequenceEqual(other.Edits);

    // Null matches only null, so a null list and an empty list are unequal. Two non-null lists
    // must match element by element, in order, under each element type's default equality, so [1,
    // 2] and [2, 1] differ. Items of ShrineSpots and values of ShrineKindRanges are themselves
    // lists, which default equality would compare by reference. Equals therefore matches those
    // outer structures by count, then zips or looks up each pair and calls this helper on the
    // inner lists.
    private static bool ListEquals<T>(IReadOnlyList<T>? a, IReadOnlyList<T>? b)
        => (a is null && b is null) || (a is not null && b is not null && a.SequenceEqual(b));

    // Count + full lookup is sufficient: dictionaries have unique keys per instance.
    private static bool PacksDictionaryEquals(
        IReadOnlyDictionary<string, string> a,
        IReadOnlyDictionary<string, string> b)
        => a.Count == b.Count
           && a.All(kvp => b.TryGetValue(kvp.Key, out string? otherValue) && otherValue == kvp.Value);

    // Hash paired with the content-based Equals above; the synthesized one
    // combined dictionary/list references.
    public override int GetHashCode()
        => System.HashCode.Combine(
            SchemaVersion,
            GameBuildId,
            Map,
            StageIndex,
            Tier,
            Seed,
            Packs.Count,
            Edits.Count);
}
