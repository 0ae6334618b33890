// Stand-in for Il2CppInterop (object base, Il2Cpp arrays, delegate conversion) and Il2CppSystem's List<T>.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long next;
        IntPtr pointer;

        public Il2CppObjectBase() { pointer = NextPointer(); }
        public Il2CppObjectBase(IntPtr pointer) { this.pointer = pointer; }

        /// <summary>
        /// A counter value in this stub, not the address of a native object as in Il2CppInterop.
        /// </summary>
        public IntPtr Pointer => pointer;
        internal static IntPtr NextPointer() => new IntPtr(Interlocked.Increment(ref next));
        internal void NewPointer() { pointer = NextPointer(); }

        /// <summary>
        /// A plain managed cast in this stub; Il2CppInterop instead checks the object's IL2CPP
        /// class and wraps its native object in a new T.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    using Il2CppInterop.Runtime.InteropTypes;

    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        internal T[] items;

        protected Il2CppArrayBase(T[] items) { this.items = items ?? Array.Empty<T>(); }

        public int Length => items.Length;
        public int Count => items.Length;
        public T this[int i] { get => items[i]; set => items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] arr) : base(arr) { }
        public static implicit operator Il2CppStructArray<T>(T[] arr) => arr == null ? null : new Il2CppStructArray<T>(arr);
        /// <summary>
        /// Returns the stub's own backing array, so writes through it change this array;
        /// Il2CppInterop copies the elements out instead.
        /// </summary>
        public static implicit operator T[](Il2CppStructArray<T> a) => a?.items;
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] arr) : base(arr) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] arr) => arr == null ? null : new Il2CppReferenceArray<T>(arr);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        // A T delegate that calls d (T must have d's signature).
        public static T ConvertDelegate<T>(Delegate d)
        {
            if (d == null) return default;
            if (d is T same) return same;
            return (T)(object)Delegate.CreateDelegate(typeof(T), d, d.GetType().GetMethod("Invoke"));
        }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    using Il2CppInterop.Runtime.InteropTypes;

    public class List<T> : Il2CppObjectBase, IEnumerable<T>
    {
        internal System.Collections.Generic.List<T> items = new System.Collections.Generic.List<T>();

        public List() { }

        public int Count => items.Count;
        public T this[int i] { get => items[i]; set => items[i] = value; }
        public void Add(T item) => items.Add(item);
        public bool Remove(T item) => items.Remove(item);
        public bool Contains(T item) => items.Contains(item);
        public void Clear() => items.Clear();
        public void Insert(int index, T item) => items.Insert(index, item);
        public int IndexOf(T item) => items.IndexOf(item);
        public void RemoveAt(int index) => items.RemoveAt(index);
        public T[] ToArray() => items.ToArray();
        public System.Collections.Generic.List<T>.Enumerator GetEnumerator() => items.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
