namespace MegabonkLevels;

/// <summary>
/// The extras a level can place by name: the shrines the game has, a tale level never runs
/// <c>ShrineManager.SetShrines</c> for, plus the breakables whose item table the blessing changes.
/// The enum names match the decompiled classes exactly, so a level reads
/// <c>"GuaranteedShrines": ["Moai", "Balance", "Greed", "ShadyGuy"]</c> without an alias table.
/// </summary>
public enum ExtraShrineKind
{
    Challenge,
    Magnet,
    Cursed,
    Greed,
    Balance,
    Moai,
    Charge,
    ShadyGuy,
    Saw,
    ShrineRubble,
}

/// <summary>
/// Places the shrines a level guarantees and the ones it is allotted per seed.
///
/// A spot is accepted when it (a) sits on the floor at the height the generator authored and (b)
/// keeps every shrine, the run's own optional placements included, outside the reservoir: that is
/// the clear rule the game uses. Rejected draws retry a bounded number of times; a kind that runs
/// out of room is logged against its seed rather than stacked on top of something. Everything here
/// is a pure function of its inputs and of ONE caller-owned random source, so a seed replays
/// exactly and the tests pin the behaviour without a game.
/// </summary>
public static class ExtraShrines
{
    /// <summary>Safety ceiling across guaranteed and random kinds, so a config cannot seed a spot swarm.</summary>
    public const int MaxCount = 32;

    /// <summary>A shrine's charge zone. Not in SpawnZone because nothing in the harness reads it; it is the game's <c>ShrineBase.chargeRadius</c>, read from the 1.0.4 prefabs this pack was authored against.</summary>
    public const float ChargeZoneReach = 12.5f;

    /// <summary>
    /// Two shrines of one kind sitting this close apart read as one shrine, so a spot too near an
    /// existing one of its own kind is rejected rather than drawing a second. Other kinds may
    /// overlap: the generator's own guaranteed shrines already overlap by design.
    /// </summary>
    public const float MinSpotGap = 12.5f;

    /// <summary>Chance a placed shrine is its golden variant, which the game also weights 10% on its natural rolls.</summary>
    public const float GoldenChance = 0.1f;

    // The height band a spot must sit in. Above the chosen node: generated floor tops at the
    // node's height or just under it, and the +3 cap keeps the spot inside the band the reject
    // test may pass. Below: eight units is the deepest void the same test lets a node dangle over.
    public const float SpotFloorAbove = 3f;
    /// <summary>
    /// Example: authored height 10 gives the window (13, 2), top 13 and bottom 2.
    /// </summary>
    public const float SpotFloorBelow = 8f;

    /// <summary>A shrine above the floor drops onto it under gravity, so a spot that still rejects at its authored height is swept across a circular grid rather than discarded.</summary>
    public const float NudgeStep = 2.0f;
    /// <summary>
    /// With step 2 this tries 1 + 4 × 8 = 33 offsets, on rings of radius 2, 4, 6 and 8.
    /// </summary>
    public const int NudgeRings = 4;
    public const int NudgeDirections = 8;

    /// <summary>Which local axis a shrine's model treats as up: +Y for the two flat-stand kinds, +Z for every other kind.</summary>
    public static Vector3Data LocalUp(ExtraShrineKind kind) =>
        kind == ExtraShrineKind.ShadyGuy || kind == ExtraShrineKind.Charge
            ? new Vector3Data(0f, 1f, 0f)
            : new Vector3Data(0f, 0f, 1f);

    /// <summary>Whether a level asks for anything at all, so generated levels stay byte-for-byte what they were.</summary>
    public static bool Enabled(LevelFile level) =>
        level.ExtraShrines > 0
        || level.ExtraShrinesMax.GetValueOrDefault() > 0
        || (level.GuaranteedShrineKinds != null && level.GuaranteedShrineKinds.Count > 0)
        || (level.ShrineKindRanges != null && level.ShrineKindRanges.Count > 0);

    /// <summary>
    /// The kinds one seed places: guaranteed ones first, then each ranged kind's own count, then
    /// the random draw, shuffled together so which spot each kind gets is not a function of its
    /// list position.
    /// </summary>
    public static List<ExtraShrineKind> Plan(LevelFile settings, IReadOnlyList<ExtraShrineKind> randomKinds, Random random)
    {
        // An unknown guaranteed name throws here, before any random draw, so a bad level fails the
        // same way for every seed.
        List<ExtraShrineKind> kinds = ParseKinds(settings.GuaranteedShrineKinds);
        // The draw order is ranged counts, then the random count, then the picks, then the
        // shuffle. Reordering these steps changes what every existing seed places.
        kinds.AddRange(RangedKinds(settings.ShrineKindRanges, random));
        // An inclusive draw: min 2, max 4 gives 2, 3 or 4, and no max gives exactly min. It is
        // drawn even when randomKinds is empty, so that case consumes the same random value.
        int count = ShrineCount(settings.ExtraShrines, settings.ExtraShrinesMax, random);
        for (int i = 0; i < count && randomKinds.Count > 0; i++)
        {
            kinds.Add(randomKinds[random.Next(randomKinds.Count)]);
        }

        return Shuffled(kinds, random);
    }

    /// <summary>
    /// The kinds each ranged entry rolls, one independent count per kind in document order, so a
    /// seed's outcome is fixed by its file and its number alone. The entry's name is parsed like a
    /// <see cref="LevelFile.GuaranteedShrineKinds"/> entry. Split out of <see cref="Plan"/> so the
    /// roll is testable without deterministic spots.
    /// </summary>
    public static List<ExtraShrineKind> RangedKinds(IReadOnlyDictionary<string, IReadOnlyList<int>> ranges, Random random)
    {
        List<ExtraShrineKind> kinds = new();
        // Null ranges behave as none declared.
        foreach ((string name, IReadOnlyList<int> range) in ranges ?? new Dictionary<string, IReadOnlyList<int>>())
        {
            // An unknown name throws ArgumentException through ParseKinds.
            ExtraShrineKind kind = ParseKinds(new[] { name })[0];
            // range[0] is the minimum and range[1] the maximum. A list shorter than two entries
            // throws.
            kinds.AddRange(Enumerable.Repeat(kind, ShrineCount(range[0], range[1], random)));
        }

        return kinds;
    }

    /// <summary>One inclusive draw, collapsed to the plain value when no maximum is declared.</summary>
    public static int ShrineCount(int min, int? max, Random random) =>
        max is { } to ? random.Next(min, to + 1) : min;

    /// <summary>
    /// The spot to use: weighted across all of them by squared headroom above <paramref name="taken"/>,
    /// zero within <see cref="MinSpotGap"/>, or -1 when none qualifies. Weighting (rather than
    /// taking the best) is what stops several shrines of one seed landing on the centre spot and
    /// stacking above its node.
    /// </summary>
    public static int PickSpread(IReadOnlyList<Vector3Data> spots, IReadOnlyList<Vector3Data> taken, Random random)
    {
        // Example with one taken shrine: a spot 10 away weighs 0, one 20 away weighs 400, one 30
        // away weighs 900. The 30 spot is picked 900 times in 1300.
        List<float> weights = spots.Select(spot =>
        {
            // With nothing placed yet, every spot weighs 1, giving a uniform pick.
            if (taken.Count == 0)
            {
                return 1f;
            }

            // Full 3D distance, so height separation counts toward the gap.
            float headroom = taken.Min(other => Distance(spot, other));
            return headroom < MinSpotGap ? 0f : headroom * headroom;
        }).ToList();

        float total = weights.Sum();
        // Reached when spots is empty or every spot is within MinSpotGap of something taken.
        if (total <= 0f)
        {
            return -1;
        }

        // NextDouble is in [0, 1), so point starts below total.
        double point = random.NextDouble() * total;
        for (int i = 0; i < weights.Count; i++)
        {
            point -= weights[i];
            // Strictly below zero, so a zero-weight spot never takes the pick: subtracting 0
            // cannot carry point across zero.
            if (point < 0)
            {
                return i;
            }
        }

        // Floating point can leave a hair of point unspent; the last weighted spot takes it.
        return weights.FindLastIndex(weight => weight > 0f);
    }

    /// <summary>
    /// The horizontal offsets each spot is tried at, exhausted before the next spot is considered:
    /// the centre first, then <paramref name="rings"/> rings of <paramref name="directions"/> at
    /// growing radius. A rejected point is almost always under a platform lip, so one step past it
    /// is usually enough, but declared geometry is finite so a spot that still fails is discarded
    /// rather than adjusted without limit.
    /// </summary>
    public static List<(float X, float Z)> NudgeOffsets(float step, int rings, int directions)
    {
        // The centre comes first, so a spot that passes as authored is never moved.
        List<(float X, float Z)> offsets = new() { (0f, 0f) };
        for (int ring = 1; ring <= rings; ring++)
        {
            for (int direction = 0; direction < directions; direction++)
            {
                // Evenly spaced angles starting along +X; with 8 directions they are 45° apart.
                // With directions or rings at 0 the loops do not run and only the centre is
                // returned.
                float angle = direction * 2f * MathF.PI / directions;
                // Radius is ring × step, so each ring sits one step farther out than the last.
                offsets.Add((MathF.Cos(angle) * ring * step, MathF.Sin(angle) * ring * step));
            }
        }

        return offsets;
    }

    /// <summary>Parses level-file kind names by their enum name, ignoring case; an unknown name throws.</summary>
    public static List<ExtraShrineKind> ParseKinds(IReadOnlyList<string> names) =>
        (names ?? Array.Empty<string>()).Select(name =>
            Enum.TryParse(name, ignoreCase: true, out ExtraShrineKind kind)
                ? kind
                : throw new ArgumentException($"Unknown shrine kind '{name}'.")).ToList();

    /// <summary>A seeded Fisher-Yates copy: a given source replays one order.</summary>
    public static List<T> Shuffled<T>(IReadOnlyList<T> items, Random random)
    {
        // Shuffles a copy, leaving the caller's list in its order.
        List<T> copy = items.ToList();
        for (int i = copy.Count - 1; i > 0; i--)
        {
            // Next(i + 1) can return i, so an element may stay in place; Fisher-Yates needs that
            // for every order to be equally likely.
            int j = random.Next(i + 1);
            (copy[i], copy[j]) = (copy[j], copy[i]);
        }

        return copy;
    }

    /// <summary>The golden roll, from the same source as every other per-seed draw.</summary>
    public static bool RollGolden(Random random, float chance) => random.NextDouble() < chance;

    /// <summary>The height band a spot may trust, given the authored platform height.</summary>
    public static (float Top, float Bottom) SpotFloorWindow(float authoredHeight) =>
        (authoredHeight + SpotFloorAbove, authoredHeight - SpotFloorBelow);

    /// <summary>The kind of a game-owned pickup, or null when the component is not a shrine the harness places.</summary>
    public static ExtraShrineKind? KindOf(string componentName) =>
        ComponentKinds.TryGetValue(componentName, out ExtraShrineKind kind) ? kind : null;

    /// <summary>True when <paramref name="name"/> is a shrine kind this game can place.</summary>
    public static bool IsKnownKind(string name) => Enum.TryParse(name, ignoreCase: true, out ExtraShrineKind _);

    /// <summary>The shrine kinds a level's spawn pool may draw from, or null for "the entire enum" (the catalogue's own default).</summary>
    public static IReadOnlySet<ExtraShrineKind> AllowedKinds(IReadOnlyList<string> names)
    {
        // Null and empty both mean the whole enum. An empty list does not mean that no kind is
        // allowed.
        if (names == null || names.Count == 0)
        {
            return null;
        }

        HashSet<ExtraShrineKind> allowed = new();
        foreach (string name in names)
        {
            // An unknown name throws; duplicate names collapse in the set.
            if (!Enum.TryParse(name, ignoreCase: true, out ExtraShrineKind kind))
            {
                throw new ArgumentException($"Unknown shrine kind '{name}'.");
            }

            allowed.Add(kind);
        }

        return allowed;
    }

    /// <summary>True when <paramref name="point"/> clears every hot-path anchor and every run path's full width.</summary>
    public static bool HotPathClear(Vector3Data point, IReadOnlyList<Vector3Data> anchors,
        IReadOnlyList<(Vector3Data From, Vector3Data To)> routes, float clear) =>
        anchors.All(anchor => Distance(point, anchor) >= clear)
        && routes.All(route => SegmentDistance(point, route.From, route.To) >= clear);

    /// <summary>True when <paramref name="point"/> is at least <paramref name="keepClear"/> from every listed shrine position.</summary>
    public static bool ShrineClear(Vector3Data point, IReadOnlyList<Vector3Data> shrinePositions, float keepClear) =>
        shrinePositions.All(position => Distance(point, position) >= keepClear);

    /// <summary>
    /// True when <paramref name="point"/> clears every shrine already placed in this pass, by
    /// <see cref="ChargeZoneReach"/> regardless of kind and by the per-kind spacing for its own
    /// kind. Placed this pass only: the game's natural shrines in the level are not on this list,
    /// so a configured spacing governs what this pass adds, not their well-known positions.
    /// </summary>
    /// <param name="spacing">Horizontal spacing per kind name (for example "Moai" to 8), or null.</param>
    public static bool SpotClear(ExtraShrineKind kind, Vector3Data point,
        IReadOnlyList<(ExtraShrineKind Kind, Vector3Data Position)> placed,
        IReadOnlyDictionary<string, float> spacing)
    {
        // Matched case-insensitively. A null table and a missing kind both give a gap of 0, which
        // any horizontal distance passes.
        float gap = spacing?.FirstOrDefault(pair =>
            string.Equals(pair.Key, kind.ToString(), StringComparison.OrdinalIgnoreCase)).Value ?? 0f;
        // Empty placed passes. Example with Moai spacing 8: another Moai 6 apart horizontally and
        // 11.5 up is 12.97 away in 3D, which clears the charge zone. It still fails on the 6 < 8
        // horizontal gap.
        return placed.All(other =>
            Distance(point, other.Position) >= ChargeZoneReach
            && (other.Kind != kind || HorizontalDistance(point, other.Position) >= gap));
    }

    /// <summary>Euclidean distance with the vertical axis excluded, for shrine spacing that ignores height.</summary>
    public static float HorizontalDistance(Vector3Data a, Vector3Data b)
    {
        float dx = a.X - b.X;
        float dz = a.Z - b.Z;
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>Euclidean distance, for spawn-zone checks.</summary>
    public static float Distance(Vector3Data a, Vector3Data b)
    {
        float dx = a.X - b.X;
        float dy = a.Y - b.Y;
        float dz = a.Z - b.Z;
        return MathF.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>Shortest distance from <paramref name="point"/> to the segment between the two ends.</summary>
    public static float SegmentDistance(Vector3Data point, Vector3Data from, Vector3Data to)
    {
        float dx = to.X - from.X;
        float dy = to.Y - from.Y;
        float dz = to.Z - from.Z;
        float lengthSquared = dx * dx + dy * dy + dz * dz;
        // A zero-length segment is measured as a point, which also avoids dividing by zero below.
        if (lengthSquared <= float.Epsilon)
        {
            return Distance(point, from);
        }

        // The projection is clamped to [0, 1], so past either end the distance is to that end.
        // Example: segment (0,0,0)–(10,0,0) and point (15,3,0) give t = 1.5, clamped to 1,
        // distance √34 ≈ 5.83.
        float t = Math.Clamp(((point.X - from.X) * dx + (point.Y - from.Y) * dy + (point.Z - from.Z) * dz) / lengthSquared, 0f, 1f);
        return Distance(point, new Vector3Data(from.X + t * dx, from.Y + t * dy, from.Z + t * dz));
    }

    /// <summary>
    /// Keyed by exact component name using the default case-sensitive comparer. Saw and
    /// ShrineRubble have no entry, so KindOf never returns them.
    /// </summary>
    readonly static Dictionary<string, ExtraShrineKind> ComponentKinds = new()
    {
        ["InteractableShrineChallenge"] = ExtraShrineKind.Challenge,
        ["InteractableShrineMagnet"] = ExtraShrineKind.Magnet,
        ["InteractableShrineCursed"] = ExtraShrineKind.Cursed,
        ["InteractableShrineGreed"] = ExtraShrineKind.Greed,
        ["InteractableShrineBalance"] = ExtraShrineKind.Balance,
        ["InteractableShrineMoai"] = ExtraShrineKind.Moai,
        ["ChargeShrine"] = ExtraShrineKind.Charge,
        ["InteractableShadyGuy"] = ExtraShrineKind.ShadyGuy,
    };
}
