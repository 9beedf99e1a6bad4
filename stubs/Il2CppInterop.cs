// Stand-in for IL2CPP interop (Il2CppInterop and the runtime's Il2CppSystem): objects that carry a native pointer,
// the runtime's arrays and lists, and the registration that lets the runtime make the plug-in's own classes.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _last;

        public Il2CppObjectBase() : this(NewPointer()) { }

        public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;

        /// Unique per object.
        public IntPtr Pointer { get; }

        internal static IntPtr NewPointer() => (IntPtr)Interlocked.Increment(ref _last);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> where T : Il2CppObjectBase
    {
        private readonly T?[] _items;

        public Il2CppReferenceArray(T?[] items) => _items = items;

        public int Length => _items.Length;

        public T? this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        internal T?[] Copy() => (T?[])_items.Clone();
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        internal static readonly HashSet<Type> Registered = new();

        /// Until this runs, the runtime cannot make the class (see GameObject.AddComponent).
        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}
