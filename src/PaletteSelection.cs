using System;
using System.Collections.Generic;
using System.Linq;

namespace MegabonkLevels
{
    /// <summary>
    /// The palette window's single selected entry, read as one value instead of each
    /// consumer holding its own CatalogId.
    /// </summary>
    public sealed class PaletteSelection
    {
        private IReadOnlyList<PaletteEntry> _entries = Array.Empty<PaletteEntry>();

        public IReadOnlyList<PaletteEntry> Entries => _entries;
        public CatalogId? Current { get; private set; }

        /// <summary>Fires when an entry is selected or when an existing selection is cleared.</summary>
        public event Action<CatalogId?>? Changed;

        /// <summary>Installs a fresh pool, dropping the selection if the Entry no longer appears.</summary>
        public void Replace(IReadOnlyList<PaletteEntry> entries)
        {
            _entries = entries;
            // A selection whose id is still in the new pool is kept, and Changed does not fire.
            if (Current is { } current && !entries.Any(e => e.Id.Equals(current))) Clear();
        }

        /// <summary>Selects an Entry that must exist in the current pool.</summary>
        public void Select(CatalogId id)
        {
            // Rejecting unknown ids keeps Current pointing at an entry that was in the pool when
            // it was chosen.
            if (!_entries.Any(e => e.Id.Equals(id)))
                throw new ArgumentException($"'{id.Serialize()}' is not in the palette.", nameof(id));
            Current = id;
            // Fires even when the same id is selected again.
            Changed?.Invoke(id);
        }

        public void Clear()
        {
            // Clearing an empty selection raises no event.
            if (Current == null) return;
            Current = null;
            Changed?.Invoke(null);
        }
    }
}
