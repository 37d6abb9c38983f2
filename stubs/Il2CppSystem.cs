// Stand-in for the game's own System.Collections.Generic as IL2CPP wraps it (Il2CppSystem.Collections.Generic):
// List, Dictionary and HashSet objects holding the BCL collections. Like every IL2CPP object they compare
// by reference, so a List can be a Dictionary key.

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        public int Count => _items.Count;

        public T this[int index] => _items[index];

        public void Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public bool Contains(T item) => _items.Contains(item);

        public System.Collections.Generic.List<T>.Enumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class Dictionary<TKey, TValue> : Il2CppSystem.Object
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();

        public int Count => _items.Count;

        public TValue this[TKey key] => _items[key];

        public void Add(TKey key, TValue value) => _items.Add(key, value);
        public bool ContainsKey(TKey key) => _items.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);
        public bool Remove(TKey key) => _items.Remove(key);

        /// <summary>Each pair, with Key and Value.</summary>
        public System.Collections.Generic.Dictionary<TKey, TValue>.Enumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class HashSet<T> : Il2CppSystem.Object
    {
        private readonly System.Collections.Generic.HashSet<T> _items = new();

        public bool Add(T item) => _items.Add(item);
        public bool Contains(T item) => _items.Contains(item);

        public System.Collections.Generic.HashSet<T>.Enumerator GetEnumerator() => _items.GetEnumerator();
    }
}
