using System.Collections.Generic;

namespace MegabonkLevels;

public readonly record struct Toast(string Text, bool IsError, float Expiry);

/// <summary>
/// Timed notifications, newest first and capped in number, so failures stay visible long enough to read instead
/// of scrolling off the log.
/// </summary>
public sealed class ToastStack
{
    private readonly List<Toast> _items = new();
    private readonly float _lifetime;
    private readonly int _maxToasts;

    public ToastStack(float lifetime, int maxToasts)
    {
        _lifetime = lifetime;
        _maxToasts = maxToasts;
    }

    public IReadOnlyList<Toast> Items => _items;

    public void Push(string text, bool isError, float now)
    {
        _items.Insert(0, new Toast(text, isError, now + _lifetime));

        // Only one is removed per push, which is enough while the cap never changes; the oldest is
        // dropped.
        if (_items.Count > _maxToasts)
        {
            _items.RemoveAt(_items.Count - 1);
        }
    }

    public bool Expire(float now)
    {
        // Expiry is inclusive: a toast pushed at t with lifetime L is gone at exactly t + L.
        return _items.RemoveAll(toast => now >= toast.Expiry) > 0;
    }

    public void Dismiss(int index)
    {
        // An out-of-range index is ignored, so a stale click after expiry does nothing.
        if (index >= 0 && index < _items.Count)
        {
            _items.RemoveAt(index);
        }
    }

    public void Clear() => _items.Clear();
}
