using System;
using System.Collections.Generic;

namespace MegabonkLevels
{
    /// <summary>
    /// Bounds thumbnail rendering per frame. New requests replace the old queue:
    /// a user search or map change should render the latest result first, not preserve stale rows.
    /// </summary>
    public sealed class PaletteThumbnailQueue
    {
        private readonly List<CatalogId> _ids = new();
        private int _cursor;

        public PaletteThumbnailQueue(int budget = 4) => Budget = budget;

        public int Budget { get; }
        public bool IsEmpty => _cursor >= _ids.Count;
        /// <summary>
        /// A budget of zero or less means Step consumes nothing, and the queue never drains.
        /// </summary>
        public int PendingCount => Math.Max(0, _ids.Count - _cursor);

        public void Request(IReadOnlyList<CatalogId> ids)
        {
            _ids.Clear();
            var seen = new HashSet<CatalogId>();
            // Duplicates are dropped, and each id keeps the position of its first occurrence.
            foreach (CatalogId id in ids) if (seen.Add(id)) _ids.Add(id);
            _cursor = 0;
        }

        /// <summary>Consumes up to <see cref="Budget"/> fulfilled requests in queue order. Requests the
        /// render callback reports as not fulfilled are skipped without counting against the budget.</summary>
        public int Step(Func<CatalogId, bool> render)
        {
            int fulfilled = 0;
            // Failed renders are not retried. Queue A–F, budget 4, B failing: one step renders A,
            // C, D and E, and leaves F.
            while (_cursor < _ids.Count && fulfilled < Budget)
            {
                if (render(_ids[_cursor])) fulfilled++;
                _cursor++;
            }
            return fulfilled;
        }
    }
}
