using System;
using System.Collections.Generic;

namespace MegabonkLevels;

/// <summary>
/// Thumbnails are GPU objects and the catalogue can be large, so only identities that have been asked for are kept.
/// The renderer is injected so the bookkeeping is testable without a GPU.
/// </summary>
/// <remarks>
/// There is deliberately no usage counting. `Count` is every identity rendered since the last `Clear`, and eviction
/// is that explicit `Clear`, which the caller sequences.
/// </remarks>
public sealed class ThumbnailCache<T>
    where T : class
{
    private readonly Dictionary<CatalogId, T> _items = new();

    public int Count => _items.Count;

    public bool TryGet(CatalogId id, out T? value) =>
        _items.TryGetValue(id, out value);

    /// <summary>
    /// A render that throws stores nothing, so the next request tries again.
    /// </summary>
    public T GetOrRender(CatalogId id, Func<CatalogId, T> render)
    {
        if (!_items.TryGetValue(id, out var value))
        {
            value = render(id);
            // The renderer's result is stored even if null; later calls then return it without
            // rendering.
            _items[id] = value;
        }

        return value;
    }

    public void Clear() => _items.Clear();
}
