using System;
using System.Collections.Generic;
using System.Linq;

namespace MegabonkLevels
{
    public static class PalettePick
    {
        private const string ObjectCategoryPrefix = "object:";

        /// Extracts the prefab name from an object generator id (the text between "object:" and the last ':').
        /// Returns null for ids of any other kind.
        public static string? PrefabNameOf(string genId)
        {
            // Ordinal comparison, so the prefix must match exactly, with no culture or case
            // folding.
            if (!genId.StartsWith(ObjectCategoryPrefix, StringComparison.Ordinal)) return null;
            int start = ObjectCategoryPrefix.Length;
            // Cuts at the last colon, so a name that itself holds colons stays whole:
            // "object:a:b:3" gives "a:b".
            return genId[start..genId.LastIndexOf(':')];
        }

        /// Finds the entry whose DisplayName equals the prefab name. Prefers a stage entry of the current stage
        /// and map, then any entry of the current stage, then a stage-independent entry of the current map,
        /// then any stage-independent entry.
        public static PaletteEntry? FindByPrefabName(IReadOnlyList<PaletteEntry> entries, string prefabName, int currentStage, EMap currentMap = EMap.None)
        {
            // The cast to a nullable makes FirstOrDefault return null when nothing matches,
            // instead of a default entry.
            List<PaletteEntry?> named = entries.Where(e => e.DisplayName == prefabName).Cast<PaletteEntry?>().ToList();
            // Each tier is tried only when the one before finds nothing. Within a tier, the first
            // match in palette order wins.
            return Pick(named, e => !IsStageIndependent(e) && e.Stage == currentStage && FromMap(e, currentMap))
                ?? Pick(named, e => !IsStageIndependent(e) && e.Stage == currentStage)
                ?? Pick(named, e => IsStageIndependent(e) && FromMap(e, currentMap))
                ?? Pick(named, IsStageIndependent);
        }

        /// Returns the entry with the given id, or null when the palette no longer holds it.
        public static PaletteEntry? FindByCatalogId(IReadOnlyList<PaletteEntry> entries, CatalogId id) =>
            entries.Cast<PaletteEntry?>().FirstOrDefault(e => e!.Value.Id.Equals(id));

        /// <summary>
        /// The non-null assertion holds because named only holds entries cast from real ones.
        /// </summary>
        private static PaletteEntry? Pick(List<PaletteEntry?> named, Func<PaletteEntry, bool> matches) =>
            named.FirstOrDefault(e => matches(e!.Value));

        /// <summary>
        /// EMap.None on either side matches any map. So does an unknown current map or an entry
        /// that belongs to no map.
        /// </summary>
        private static bool FromMap(PaletteEntry entry, EMap currentMap) =>
            currentMap == EMap.None || entry.Map == EMap.None || entry.Map == currentMap;

        /// <summary>
        /// Entries of these categories skip the stage test and are matched only by map: shrines,
        /// interactables and overrides are filed per map (PaletteGroupCatalog), packs per pack.
        /// </summary>
        private static bool IsStageIndependent(PaletteEntry entry) => entry.Category is
            PaletteCategory.Shrine or PaletteCategory.Interactable or
            PaletteCategory.Override or PaletteCategory.Pack;
    }
}
