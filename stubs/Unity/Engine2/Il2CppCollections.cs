// Stand-in for Il2CppSystem.Collections.Generic (interop layer): a List over a managed one.
using System.Collections.Generic;

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> items = new();
        public List() { }
        public int Count => items.Count;
        public T this[int i] { get => items[i]; set => items[i] = value; }
        public void Add(T x) => items.Add(x);
        public bool Remove(T x) => items.Remove(x);
        public bool Contains(T x) => items.Contains(x);
        public T[] ToArray() => items.ToArray();
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
