// Stand-in for Il2CppSystem (the host's own copy of the .NET base library): Object and List<T>.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object
    {
        private readonly System.Collections.Generic.List<T> _items = new System.Collections.Generic.List<T>();

        public List() { }

        public int Count => _items.Count;

        /// <summary>
        /// Read-only here, while Il2CppSystem's List indexer can also set elements.
        /// </summary>
        public T this[int index] => _items[index];

        public void Add(T item) => _items.Add(item);
        public void Clear() => _items.Clear();
        public bool Contains(T item) => _items.Contains(item);
        public T[] ToArray() => _items.ToArray();

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    }
}
