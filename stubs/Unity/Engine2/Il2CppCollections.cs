// Stand-in for Il2CppSystem.Collections(.Generic) (interop layer): List, Dictionary and the coroutine enumerator over managed ones.
using System.Collections.Generic;

namespace Il2CppSystem.Collections
{
    public interface IEnumerator : System.Collections.IEnumerator { }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> items = new();
        public List() { }
        public int Count => items.Count;
        public T this[int i] { get => items[i]; set => items[i] = value; }
        public void Add(T x) => items.Add(x);
        public void Insert(int i, T x) => items.Insert(i, x);
        public bool Remove(T x) => items.Remove(x);
        public void RemoveAt(int i) => items.RemoveAt(i);
        public bool Contains(T x) => items.Contains(x);
        public int IndexOf(T x) => items.IndexOf(x);
        public void Clear() => items.Clear();
        public T[] ToArray() => items.ToArray();
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class Dictionary<K, V> : Object, IEnumerable<System.Collections.Generic.KeyValuePair<K, V>>
    {
        private readonly System.Collections.Generic.Dictionary<K, V> items = new();
        public Dictionary() { }
        public int Count => items.Count;
        public V this[K k] { get => items[k]; set => items[k] = value; }
        public void Add(K k, V v) => items.Add(k, v);
        public bool Remove(K k) => items.Remove(k);
        public bool ContainsKey(K k) => items.ContainsKey(k);
        public bool TryGetValue(K k, out V v) => items.TryGetValue(k, out v);
        public void Clear() => items.Clear();
        public IEnumerator<System.Collections.Generic.KeyValuePair<K, V>> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
