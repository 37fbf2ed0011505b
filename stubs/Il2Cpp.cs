// Stand-in for Il2CppInterop, which wraps the game's IL2CPP objects for managed code.
// Here the "native" objects are plain managed ones: a pointer is a unique id per object.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long lastPointer;

        public IntPtr Pointer { get; internal set; } = NewPointer();

        // True once the object was destroyed.
        public bool WasCollected { get; internal set; }

        internal static IntPtr NewPointer() => (IntPtr)Interlocked.Increment(ref lastPointer);

        public T TryCast<T>() where T : class => this as T;

        public Il2CppSystem.Type GetIl2CppType() => new(GetType());
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> : System.Collections.Generic.List<T>
    {
        public Il2CppReferenceArray(System.Collections.Generic.IEnumerable<T> items) : base(items) { }
    }
}

namespace Il2CppSystem
{
    public class Type
    {
        internal readonly System.Type Managed;

        public Type(System.Type managed) => Managed = managed;

        public string Name => Managed.Name;

        public string FullName => Managed.FullName;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}
