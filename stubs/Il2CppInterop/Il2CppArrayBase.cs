// Stand-in for the Il2Cpp interop layer's array wrapper (Il2CppInterop.Runtime): what Unity's
// GetComponents and FindObjectsOfType return to a mod. Not the interop layer: it wraps a managed array.
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] _items;

        public Il2CppArrayBase(T[] items) { _items = items; }

        public int Length => _items.Length;
        public T this[int index] => _items[index];

        public static implicit operator T[](Il2CppArrayBase<T> array) => array?._items;

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
