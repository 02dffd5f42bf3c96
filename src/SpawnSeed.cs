namespace MegabonkLevels
{
    // Which seed a run's .NET Random is built from.
    public static class SpawnSeed
    {
        // null: leave the game's own level seed alone.
        public static int? ForcedSeed(SeedForceMode mode, int fixedSeed, int levelSeedValue) =>
            mode switch
            {
                SeedForceMode.DebugSeed => fixedSeed,
                SeedForceMode.LevelSeed => levelSeedValue,
                _ => null,
            };

        // The per-spawner constant exists to decorrelate: spawners forced onto a shared seed must
        // still draw distinct streams. The phase is mixed into the seed by multiplication and
        // xor-shifts instead of added, so successive levels decorrelate even where the game's
        // seeds are consecutive.
        public static int PhaseSeed(int baseSeed, int phase)
        {
            // Overflow here is intended and wraps; a checked build context would throw without
            // this block.
            unchecked
            {
                // Multiplying by odd constants spreads nearby seeds apart, so consecutive base
                // seeds such as 7 and 8 give very different hashes.
                var hash = baseSeed * unchecked((int)0x9E3779B1) ^ phase * unchecked((int)0x85EBCA77);
                // The unsigned shift fills the top bits with zeros, and the xor-shift folds high
                // bits into low ones, which Random leans on.
                hash = (hash ^ (int)((uint)hash >> 15)) * unchecked((int)0x9E3779B1);
                return hash ^ (int)((uint)hash >> 13);
            }
        }
    }
}
