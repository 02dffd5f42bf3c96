// Stand-in for Il2CppSystem.Collections.Generic.Dictionary<TKey, TValue>: the runtime's dictionary,
// over a managed one, with the Keys/Values collections and their enumerators.
namespace Il2CppSystem.Collections.Generic;

public class Dictionary<TKey, TValue> : Object, System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<TKey, TValue>>
{
    private System.Collections.Generic.Dictionary<TKey, TValue> _items;

    public Dictionary() => _items = new System.Collections.Generic.Dictionary<TKey, TValue>();

    /// <summary>
    /// A pointer that no earlier dictionary was made with gives an empty dictionary here, whereas
    /// the real interop type would show the contents of the native dictionary at that pointer.
    /// </summary>
    public Dictionary(IntPtr pointer) : base(pointer) => _items ??= new System.Collections.Generic.Dictionary<TKey, TValue>();

    public int Count => _items.Count;

    public TValue this[TKey key]
    {
        get => _items[key];
        set => _items[key] = value;
    }

    public KeyCollection Keys => new(this);

    public ValueCollection Values => new(this);

    public void Add(TKey key, TValue value) => _items.Add(key, value);
    public bool Remove(TKey key) => _items.Remove(key);
    public void Clear() => _items.Clear();
    public bool ContainsKey(TKey key) => _items.ContainsKey(key);
    public bool ContainsValue(TValue value) => _items.ContainsValue(value);
    public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);
    public bool TryAdd(TKey key, TValue value) => _items.TryAdd(key, value);

    public System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<TKey, TValue>> GetEnumerator() => _items.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    public sealed class KeyCollection : System.Collections.Generic.IEnumerable<TKey>
    {
        private readonly Dictionary<TKey, TValue> _owner;

        public KeyCollection(Dictionary<TKey, TValue> dictionary) => _owner = dictionary;

        public int Count => _owner.Count;

        /// <summary>
        /// Changing the dictionary while walking these keys never throws here, because the walk is
        /// over a copy; the runtime's key enumerator throws InvalidOperationException instead.
        /// </summary>
        public Enumerator GetEnumerator() => new(_owner._items.Keys.ToList());

        System.Collections.Generic.IEnumerator<TKey> System.Collections.Generic.IEnumerable<TKey>.GetEnumerator() => GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        // Walks a snapshot of the keys taken when the enumerator was made.
        public sealed class Enumerator : System.Collections.Generic.IEnumerator<TKey>
        {
            private readonly System.Collections.Generic.List<TKey> _snapshot;
            private int _index = -1;

            public Enumerator(System.Collections.Generic.List<TKey> snapshot) => _snapshot = snapshot;

            public TKey Current => _index >= 0 && _index < _snapshot.Count ? _snapshot[_index] : default;
            object System.Collections.IEnumerator.Current => Current;
            public bool MoveNext() => ++_index < _snapshot.Count;
            public void Reset() => _index = -1;
            public void Dispose() { }
        }
    }

    public sealed class ValueCollection : System.Collections.Generic.IEnumerable<TValue>
    {
        private readonly Dictionary<TKey, TValue> _owner;

        public ValueCollection(Dictionary<TKey, TValue> dictionary) => _owner = dictionary;

        public int Count => _owner.Count;

        public Enumerator GetEnumerator() => new(_owner._items.Values.ToList());

        System.Collections.Generic.IEnumerator<TValue> System.Collections.Generic.IEnumerable<TValue>.GetEnumerator() => GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        // Walks a snapshot of the values taken when the enumerator was made.
        public sealed class Enumerator : System.Collections.Generic.IEnumerator<TValue>
        {
            private readonly System.Collections.Generic.List<TValue> _snapshot;
            private int _index = -1;

            public Enumerator(System.Collections.Generic.List<TValue> snapshot) => _snapshot = snapshot;

            public TValue Current => _index >= 0 && _index < _snapshot.Count ? _snapshot[_index] : default;
            object System.Collections.IEnumerator.Current => Current;
            public bool MoveNext() => ++_index < _snapshot.Count;
            public void Reset() => _index = -1;
            public void Dispose() { }
        }
    }
}
