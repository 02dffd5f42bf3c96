namespace MegabonkLevels;

// Stage and final bosses draw from the boss pool; the boss and summoner-miniboss bits draw
// from the miniboss pool.
public static class BossPools
{
    public const int MaxEntries = 64;

    private const int BossBit = 1 << 1;
    private const int StageBossBit = 1 << 2;
    private const int SummonerMinibossBit = 1 << 4;
    private const int FinalBossBit = 1 << 5;

    public static BossPoolKind Classify(int flags)
    {
        // Stage and final boss bits take priority over the miniboss bits when both are set.
        if ((flags & (StageBossBit | FinalBossBit)) != 0) return BossPoolKind.Boss;
        return (flags & (BossBit | SummonerMinibossBit)) != 0 ? BossPoolKind.Miniboss : BossPoolKind.None;
    }

    // An empty pool altered nothing, so a pool still holding only used names returns null
    // rather than repeating the same enemy.
    public static string? Pick(IReadOnlyList<string>? pool, Random random, ISet<string>? used = null)
    {
        // Filtering first means a duplicated name is more likely to be drawn, but once used it is
        // excluded every time it appears.
        List<string>? offered = pool?.Where(name => used == null || !used.Contains(name)).ToList();
        if (offered == null || offered.Count <= 0) return null;
        string chosen = offered[random.Next(offered.Count)];
        // The chosen name is recorded in used, so later draws from the same set skip it.
        used?.Add(chosen);
        return chosen;
    }

    // The format caps a pool at MaxEntries names, none of them blank.
    public static void Validate(IReadOnlyList<string>? pool, string field)
    {
        if (pool == null) return;
        if (pool.Count > MaxEntries || pool.Any(string.IsNullOrWhiteSpace))
            throw new ArgumentException($"{field} lists up to {MaxEntries} enemy names, none blank.");
    }
}
