// Stand-in for Il2CppSystem.Collections.Generic.List<T>: the runtime's list, over a managed list.
using System.Collections;

namespace Il2CppSystem.Collections.Generic;

public class List<T> : Object, IEnumerable<T>
{
    private System.Collections.Generic.List<T> _items;

    public List() => _items = new System.Collections.Generic.List<T>();

    /// <summary>
    /// A pointer that no earlier list was made with gives an empty list here, whereas the real
    /// interop type would show the native list's elements.
    /// </summary>
    public List(IntPtr pointer) : base(pointer) => _items ??= new System.Collections.Generic.List<T>();

    public List(int capacity) => _items = new System.Collections.Generic.List<T>(capacity);

    public List(System.Collections.Generic.IEnumerable<T> collection) => _items = new System.Collections.Generic.List<T>(collection);

    public int Count => _items.Count;

    public int Capacity
    {
        get => _items.Capacity;
        set => _items.Capacity = value;
    }

    public T this[int index]
    {
        get => _items[index];
        set => _items[index] = value;
    }

    public void Add(T item) => _items.Add(item);
    public void AddRange(System.Collections.Generic.IEnumerable<T> items) => _items.AddRange(items);
    public void Insert(int index, T item) => _items.Insert(index, item);
    public bool Remove(T item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public void RemoveRange(int index, int count) => _items.RemoveRange(index, count);
    public void Clear() => _items.Clear();
    public bool Contains(T item) => _items.Contains(item);
    public int IndexOf(T item) => _items.IndexOf(item);
    public void Reverse() => _items.Reverse();
    public void Sort(Comparison<T> comparison) => _items.Sort(comparison);
    public T[] ToArray() => _items.ToArray();

    public System.Collections.Generic.IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
