// Stand-in for Il2CppInterop (host runtime bridge): object base with pointers and casts, managed arrays.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer = 0x10000;
        private IntPtr _pointer;

        public Il2CppObjectBase() { NewPointer(); }

        public IntPtr Pointer => _pointer;

        // Memberwise clones must get their own native pointer.
        internal void NewPointer() { _pointer = (IntPtr)Interlocked.Add(ref _nextPointer, 16); }

        /// <summary>
        /// A plain managed as-cast; Il2CppInterop checks the native object's class and can return a
        /// wrapper of the derived type.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase
    {
        protected readonly T[] Items;

        protected Il2CppArrayBase(T[] items) { Items = items ?? Array.Empty<T>(); }

        /// <summary>
        /// Read-only here, while Il2CppInterop's array indexer can also set elements.
        /// </summary>
        public T this[int index] => Items[index];
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] items) : base(items) { }

        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
        public static implicit operator T[](Il2CppStructArray<T> array) => array?.Items;
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
        public static implicit operator T[](Il2CppReferenceArray<T> array) => array?.Items;
    }
}
