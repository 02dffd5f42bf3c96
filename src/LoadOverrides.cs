namespace MegabonkLevels;

/// <summary>
/// In-game overrides applied over the run settings a level file ships with.
/// </summary>
/// <remarks>
/// <para>A null field means "leave the file's value".</para>
/// <para>Character and Unseeded are not written back into the <see cref="LevelFile"/>; they ride
/// alongside it.</para>
/// </remarks>
/// <param name="Map">The map to build on.</param>
/// <param name="StageIndex">The run's stage counter.</param>
/// <param name="Tier">The run's difficulty tier.</param>
/// <param name="Seed">The run's seed.</param>
/// <param name="Character">The character to play; null means the selected one.</param>
/// <param name="Unseeded">True when an unseeded session was requested.</param>
public readonly record struct LoadOverrides(
    int? Map = null,
    int? StageIndex = null,
    int? Tier = null,
    int? Seed = null,
    string? Character = null,
    bool Unseeded = false)
{
    /// <summary>The level with every non-null override applied over <paramref name="level"/>.</summary>
    public LevelFile Apply(LevelFile level)
    {
        // The map is stored as a plain int and cast to EMap. The cast is not range-checked.
        // LevelFile is a value, so a changed copy is returned and the caller's level is unchanged.
        return level with
        {
            Map = Map is { } map ? (EMap)map : level.Map,
            StageIndex = StageIndex ?? level.StageIndex,
            Tier = Tier ?? level.Tier,
            Seed = Seed ?? level.Seed,
        };
    }
}
