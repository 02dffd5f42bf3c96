using System.Collections.Generic;

namespace MegabonkLevels;

/// <summary>
/// One stat modifier row, flattened so the fall-damage sum is pure.
/// ModifyType follows the game's modification kinds (Addition = 0, Multiplication = 1,
/// Flat = 2); any other value contributes nothing.
/// </summary>
public readonly record struct StatModifierRow(int Stat, byte ModifyType, float Modification);

/// <summary>
/// Whether and how a custom level's landings are scored as a reference character,
/// and whether a landing is free. Pure logic: the caller passes in the game state.
/// </summary>
public static class FallDamagePolicy
{
    /// <summary>EStat.FallDamageReduction's value.</summary>
    public const int FallDamageReductionStat = 27;
    /// <summary>EStat.MaxHealth's value.</summary>
    public const int MaxHealthStat = 0;
    /// <summary>EStat.MoveSpeed's value.</summary>
    public const int MoveSpeedStat = 25;
    /// <summary>Modification kind of an additive modifier.</summary>
    public const byte Addition = 0;
    /// <summary>Modification kind of a multiplicative modifier.</summary>
    public const byte Multiplication = 1;
    /// <summary>Modification kind of a flat modifier.</summary>
    public const byte Flat = 2;

    /// <summary>
    /// Parse the option's raw value into a character id; null when nothing names a character.
    /// </summary>
    public static int? ReferenceCharacter(string? name)
        => CharacterOverride.TryParseName(name);

    /// <summary>
    /// Whether a landing now would be scored as the reference character: a custom
    /// level is open, a reference character is named, and it is not already the
    /// active character.
    /// </summary>
    public static bool Applies(bool customLevelActive, int? referenceCharacterId, int activeCharacterId)
        => customLevelActive && referenceCharacterId is { } referenceId && referenceId != activeCharacterId;

    /// <summary>
    /// Whether a landing with fall distance <paramref name="drop"/> is a free landing
    /// under the limit the caller passes (null = the option is absent), allowing
    /// 0.25 of slack above the limit.
    /// </summary>
    public static bool FreeDropApplies(bool customLevelActive, float? freeHeight, float? drop)
        => customLevelActive && freeHeight is { } limit && float.IsFinite(limit) && limit >= 0f
            && drop is { } measured && float.IsFinite(measured)
            && measured <= limit + 0.25f;

    /// <summary>
    /// The total over the given rows: base plus every additive and flat modifier of
    /// the stat, times every multiplicative one.
    /// </summary>
    public static float StatTotal(float baseValue, IEnumerable<StatModifierRow>? rows, int stat)
    {
        // Additive and flat rows are summed onto the base, then the sum is scaled by each
        // multiplier: base 1, +0.2 and x(1+0.5) gives 1.8.
        float additive = baseValue, multiplicative = 1f;
        if (rows != null)
        {
            foreach (var row in rows)
            {
                if (row.Stat != stat)
                {
                    continue;
                }

                switch (row.ModifyType)
                {
                    // Addition and Flat are treated the same here.
                    case Addition or Flat:
                        additive += row.Modification;
                        break;
                    case Multiplication:
                        // Multipliers compound: two rows of 0.1 give 1.21, not 1.2.
                        multiplicative *= 1f + row.Modification;
                        break;
                }
            }
        }

        return additive * multiplicative;
    }
}
