// Stand-in for Il2CppInterop (the bridge between managed plug-ins and the game's native objects) and for
// the Il2CppSystem collections the game's fields hold. Here every object is managed: Pointer is a stable
// id per object, WasCollected tells a destroyed one.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next = 0x10000;
        private nint _pointer = (nint)Interlocked.Add(ref _next, 16);

        public nint Pointer => _pointer;

        /// <summary>True once the object behind the wrapper is gone (a destroyed engine object).</summary>
        public virtual bool WasCollected => false;

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
        public T Cast<T>() where T : Il2CppObjectBase => (T)(object)this;
        public Type GetIl2CppType() => GetType();

        /// <summary>A copy of this object with a pointer of its own.</summary>
        protected internal Il2CppObjectBase CloneObject()
        {
            var c = (Il2CppObjectBase)MemberwiseClone();
            c._pointer = (nint)Interlocked.Add(ref _next, 16);
            return c;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T> : IEnumerable<T> where T : struct
    {
        private readonly T[] _items;
        public Il2CppStructArray(long size) { _items = new T[size]; }
        public Il2CppStructArray(T[] items) { _items = (T[])items.Clone(); }
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
        public int Length => _items.Length;
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
        public static implicit operator T[](Il2CppStructArray<T> a) => a == null ? null : (T[])a._items.Clone();
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        /// <summary>The same method as a delegate of the native side's type.</summary>
        public static T ConvertDelegate<T>(Delegate d) where T : Delegate
            => (T)Delegate.CreateDelegate(typeof(T), d.Target, d.Method);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new();

        /// <summary>Makes a plug-in's own MonoBehaviour known to the game, so it can be added to objects.</summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));

        public static bool IsRegistered(Type t) => Registered.Contains(t);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>The game's list type: a plain list with the enumerator shape the game's code uses.</summary>
    public class List<T> : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new();
        public int Count => _items.Count;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
        public void Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public bool Contains(T item) => _items.Contains(item);
        public void Clear() => _items.Clear();
        public Enumerator GetEnumerator() => new Enumerator(_items.ToArray());
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => ((IEnumerable<T>)_items.ToArray()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.ToArray().GetEnumerator();

        public class Enumerator
        {
            private readonly T[] _items;
            private int _i = -1;
            public Enumerator(T[] items) { _items = items; }
            public T Current => _items[_i];
            public bool MoveNext() => ++_i < _items.Length;
        }
    }
}
