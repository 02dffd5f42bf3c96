using System.Collections.Generic;

namespace MegabonkLevels
{
    /// <summary>
    /// Pure reconciliation used by the visual editor's in-place load. Returns the
    /// live actions that restore every baseline tile the current state lacks or
    /// differs from, followed by removals of tiles painted beyond the baseline.
    /// Props, enemies and chests are not touched.
    /// </summary>
    public static class InPlaceLoadTileReset
    {
        /// <summary>
        /// Each baseline tile that is missing or different in the current state is set first, then
        /// current tiles outside the baseline are removed. Tiles that already match produce no
        /// action.
        /// </summary>
        public static IReadOnlyList<LiveAction> ComputeTileResets(LevelState baseline, LevelState current)
        {
            var resets = new List<LiveAction>();

            foreach (var kv in baseline.Tiles)
            {
                var (x, z) = kv.Key;
                var tile = kv.Value;
                var live = current.GetTile(x, z);
                // Uses value comparison of TileState, so any field difference triggers a reset.
                if (live == null || live.Value != tile)
                {
                    resets.Add(new LiveAction(
                        LiveActionKind.SetTile, x, z,
                        Tile: tile, Target: default, CatalogId: "", Transform: null));
                }
            }

            foreach (var kv in current.Tiles)
            {
                var (x, z) = kv.Key;
                if (baseline.GetTile(x, z) == null)
                {
                    resets.Add(new LiveAction(
                        LiveActionKind.ClearTile, x, z,
                        Tile: null, Target: default, CatalogId: "", Transform: null));
                }
            }

            return resets;
        }
    }
}
