// Stand-in for the IL2CPP interop layer (Il2CppInterop and the Il2CppSystem collections): plain
// managed objects with a pointer of their own, arrays and lists, and the type registry.
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>A wrapped native object; Pointer is its identity, unique for each object.</summary>
    public class Il2CppObjectBase
    {
        private static long _next = 0x1000;

        public Il2CppObjectBase() => Pointer = NewPointer();
        public Il2CppObjectBase(System.IntPtr pointer) => Pointer = pointer == System.IntPtr.Zero ? NewPointer() : pointer;

        public System.IntPtr Pointer { get; internal set; }

        internal static System.IntPtr NewPointer() => (System.IntPtr)System.Threading.Interlocked.Add(ref _next, 8);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>A fixed-length array of values.</summary>
    public class Il2CppStructArray<T> where T : struct
    {
        internal readonly T[] Items;
        public Il2CppStructArray(long length) => Items = new T[length];
        public int Length => Items.Length;
        public T this[int i] { get => Items[i]; set => Items[i] = value; }
    }

    /// <summary>A fixed-length array of object references.</summary>
    public class Il2CppReferenceArray<T> where T : class
    {
        internal readonly T[] Items;
        public Il2CppReferenceArray(long length) => Items = new T[length];
        public int Length => Items.Length;
        public T this[int i] { get => Items[i]; set => Items[i] = value; }
    }
}

namespace Il2CppInterop.Runtime
{
    /// <summary>The IL2CPP runtime's own helpers; the plug-in imports the namespace only.</summary>
    public static class IL2CPP
    {
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>Managed classes made known to the IL2CPP side before the game may create them.</summary>
    public static class ClassInjector
    {
        public static readonly HashSet<System.Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>The IL2CPP list: Add, Insert, RemoveAt, Clear, Count, the indexer and foreach.</summary>
    public class List<T> : System.Collections.Generic.List<T>
    {
    }
}
